using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GURU2
{
    /// <summary>
    /// Integrity of a GURU package (zip): its entry "md5" lists the MD5 and name of every other
    /// entry, one "hash  name" line each, in ordinal name order.
    /// </summary>
    public static class GURUPK
    {
        /// <summary>
        /// Adds the md5 entry; the archive must be open for update and hold no md5 entry yet.
        /// </summary>
        public static void GenerateMD5(ZipArchive Archive)
        {
            string list = Checksums(Archive);
            using (StreamWriter w = new StreamWriter(Archive.CreateEntry("md5").Open()))
            {
                w.Write(list);
            }
        }

        /// <summary>
        /// False when the md5 entry is missing or no longer matches the other entries.
        /// </summary>
        public static bool ValidateMD5(ZipArchive Archive)
        {
            ZipArchiveEntry md5 = Archive.GetEntry("md5");
            if (md5 == null) return false;
            using (StreamReader r = new StreamReader(md5.Open()))
            {
                return r.ReadToEnd() == Checksums(Archive);
            }
        }

        private static string Checksums(ZipArchive Archive)
        {
            StringBuilder sb = new StringBuilder();
            foreach (ZipArchiveEntry e in Archive.Entries.Where(x => x.FullName != "md5").OrderBy(x => x.FullName, StringComparer.Ordinal))
            {
                using (Stream s = e.Open())
                {
                    sb.Append(Convert.ToHexStringLower(MD5.HashData(s))).Append("  ").Append(e.FullName).Append('\n');
                }
            }
            return sb.ToString();
        }
    }
}
