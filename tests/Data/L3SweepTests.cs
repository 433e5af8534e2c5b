/*
 * Builds a base reflectivity Level III product and packs it, with a guru-pk.txt manifest, into a
 * GPK zip archive that the ingest reads. Only the block divider changes between the two packages.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using GURU2.Data.DataSources;
using Xunit;

namespace GURU2.Tests.Data
{
    public class L3SweepTests
    {
        static void BE(Stream s, long v, int bytes)
        {
            for (int i = bytes - 1; i >= 0; i--) s.WriteByte((byte)(v >> (8 * i)));
        }

        // A base reflectivity (code 94) product from KTLX: WMO text header, message header, divider, request block.
        static MemoryStream Product(short divider)
        {
            MemoryStream m = new MemoryStream();
            // Ten zero bytes precede the 30-byte WMO text header.
            m.Write(new byte[10], 0, 10);
            m.Write(Encoding.ASCII.GetBytes("SDUS54 KOUN 011200\r\r\nN0QTLX\r\r\n".PadRight(30)), 0, 30);
            // Message header fields, starting with product code 94.
            BE(m, 94, 2); BE(m, 19876, 2); BE(m, 43200, 4); BE(m, 1234, 4); BE(m, 41, 2); BE(m, 0, 2); BE(m, 3, 2);
            // The divider is -1 in a well-formed product and 0 in the mangled one.
            BE(m, divider, 2);
            BE(m, 28, 2); BE(m, 94, 2); BE(m, 0, 2); BE(m, 7, 2); BE(m, 1, 2); BE(m, 0, 2); BE(m, 19876, 2); BE(m, 43195, 4);
            foreach (short v in new short[] { 5, -3, 0, 1, 2 }) BE(m, v, 2);
            m.Position = 0;
            return m;
        }

        // A GPK package of Level III products, as the ingest takes them.
        static DataFile Package(short divider)
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ktlx-l3.gpk");
            using (ZipArchive za = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // The manifest names the format, the sensor and every entry as data.
                using (StreamWriter w = new StreamWriter(za.CreateEntry("guru-pk.txt").Open()))
                    w.Write("FRMT L3-RECOMB\nNAME KTLX\nDATA *\n");
                using (Stream e = za.CreateEntry("N0QTLX").Open())
                    Product(divider).CopyTo(e);
            }
            return new DataFile(path);
        }

        [Fact]
        public void PackagedProductsAreReadAndMangledOnesRefused()
        {
            // The products are read but make no dataset yet.
            Assert.Empty(FileIngest.Ingest(Package(-1)));
            // A refused product makes the ingest return null rather than throw.
            Assert.Null(FileIngest.Ingest(Package(0)));
        }
    }
}
