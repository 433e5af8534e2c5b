using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GURU2.GIS
{
    /// <summary>
    /// Checksum of a package zip: the "md5" entry holds the hex MD5 of every other entry's name
    /// and contents, taken in name order.
    /// </summary>
    public static class GURUPK
    {
        public static void GenerateMD5(ZipArchive zip)
        {
            string hash = ComputeMD5(zip);
            using (StreamWriter sw = new StreamWriter(zip.CreateEntry("md5").Open()))
                sw.Write(hash);
        }

        public static bool ValidateMD5(ZipArchive zip)
        {
            ZipArchiveEntry entry = zip.GetEntry("md5");
            if (entry == null)
                return false;
            using (StreamReader sr = new StreamReader(entry.Open()))
                return sr.ReadToEnd().Trim() == ComputeMD5(zip);
        }

        private static string ComputeMD5(ZipArchive zip)
        {
            using (MD5 md5 = MD5.Create())
            {
                foreach (ZipArchiveEntry e in zip.Entries.Where(x => x.FullName != "md5").OrderBy(x => x.FullName, StringComparer.Ordinal).ToList())
                {
                    byte[] name = Encoding.UTF8.GetBytes(e.FullName);
                    md5.TransformBlock(name, 0, name.Length, null, 0);
                    MemoryStream ms = new MemoryStream();
                    using (Stream s = e.Open())
                        s.CopyTo(ms);
                    byte[] data = ms.ToArray();
                    md5.TransformBlock(data, 0, data.Length, null, 0);
                }
                md5.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(md5.Hash).Replace("-", "");
            }
        }
    }
}
