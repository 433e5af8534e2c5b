/*
 * Checks DataFile's detection of format and sensor name across radar and grid formats, including
 * inside gzip, bzip2 and zip wrappers, HDF5 variants and package manifests. Inputs are short
 * synthetic byte patterns in a per-test temp folder, with only the marker bytes a detector reads
 * filled in. Other tests drive CompleteDecompress on Level II records, including a resumed read
 * from a saved compressed offset. They also confirm that unknown, missing, truncated or
 * mislabelled files are not ingestible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using GURU2.Data.DataSources;
using ICSharpCode.SharpZipLib.BZip2;
using PureHDF;
using Xunit;

namespace GURU2.Tests.Data
{
    public class DataFileTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
        /// removes it with its contents.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "guru2-datafile-" + Guid.NewGuid().ToString("N"));

        public DataFileTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        string Write(string name, byte[] content)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        static byte[] Ascii(string s)
        {
            // Latin1 maps every char up to \xFF to one byte, so markers such as the \x89 of the
            // HDF5 signature survive, where ASCII would replace them.
            return Encoding.Latin1.GetBytes(s);
        }

        /// <summary>
        /// Copies in place and returns the same array, so calls can chain.
        /// </summary>
        static byte[] Put(byte[] b, int offset, byte[] value)
        {
            Array.Copy(value, 0, b, offset, value.Length);
            return b;
        }

        static byte[] BE32(int v)
        {
            return new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }

        static byte[] BZip2(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            // The compressor must be disposed before ToArray to write its end of stream, and
            // IsStreamOwner false keeps the MemoryStream open for that read.
            using (BZip2OutputStream bz = new BZip2OutputStream(ms) { IsStreamOwner = false })
                bz.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        static byte[] GZip(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            // leaveOpen true keeps the MemoryStream usable after the gzip stream is disposed and
            // flushed.
            using (GZipStream gz = new GZipStream(ms, CompressionLevel.Fastest, true))
                gz.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        static byte[] Dorade()
        {
            // Only the SSWB, VOLD and RADD markers are set; the expected sensor DOW7high is the
            // text 8 bytes after RADD.
            byte[] b = new byte[200];
            Put(b, 0, Ascii("SSWB"));
            Put(b, 60, Ascii("VOLD"));
            return Put(b, 120, Ascii("RADD\0\0\0\0DOW7high"));
        }

        [Fact]
        public void PicksTheFormatAndSensorOfEachKind()
        {
            byte[] sigmet = RadarFiles.SigmetBytes(false);
            // The expected sensor RSX (C) is built from the name at offset 406, not the one at
            // 332.
            Put(sigmet, 332, Ascii("RADARSITE1"));
            Put(sigmet, 406, Ascii("RSX"));

            byte[] uf = Put(new byte[64], 0, Ascii("UF"));
            // The expected name drops the trailing space. The case list bzip2-compresses these
            // bytes, so detection works on decompressed content.
            Put(uf, 20, Ascii("UFRADAR "));

            byte[] mdv = Put(new byte[1100], 4, BE32(14142));
            Put(mdv, 764, Ascii("MDVSET"));

            byte[] ggf = Put(new byte[40], 0, Ascii("GURUGridFile"));
            // Little-endian int from BitConverter, unlike the BE32 fields of other formats.
            Put(ggf, 16, BitConverter.GetBytes(4));
            Put(ggf, 20, Ascii("KOUN"));

            byte[] hrd = Put(new byte[300], 0, BE32(256));
            Put(hrd, 8, Ascii("240601I1"));
            Put(hrd, 28, Ascii("TAIL"));

            // Sensors come from different places. Some sit at fixed byte offsets, SwathASCII uses
            // its sn line, and cfrad takes the name token after the time range. The TIFF carries
            // none, so it uses the file name without extension.
            var cases = new List<(string name, byte[] content, FileFormat format, string sensor)>
            {
                ("KTLX20240101_000000_V06", Put(new byte[40], 0, Ascii("AR2V0006.001\0\0\0\0\0\0\0\0KTLX")), FileFormat.NEXRADMessage, "KTLX"),
                ("swp.1240101000000.DOW7high.1.0.5_PPI_v2.gz", GZip(Dorade()), FileFormat.DORADESweep, "DOW7high"),
                ("sweep.raw", sigmet, FileFormat.SigmetRAW, "RSX (C)"),
                ("vol.uf.bz2", BZip2(uf), FileFormat.UFVolume, "UFRADAR"),
                ("120000.mdv", mdv, FileFormat.MDVFile, "MDVSET"),
                ("KOUN_20240101.ggf", ggf, FileFormat.GURUGridFile, "KOUN"),
                ("mosaic.tif", Ascii("II*\0\0\0\0\0"), FileFormat.GeoTIFF, "mosaic"),
                ("cfrad.20240101_000000.000_to_20240101_000500.000_KTLX_SUR.nc", Ascii("CDF\x01\0\0\0\0"), FileFormat.CFRadial, "KTLX"),
                ("240601I1.hrd", hrd, FileFormat.HRDGrid, "TAIL"),
                ("swath.txt", Ascii("ut 1700000000\nsn N42RF\nnx 2\nny 1\ndx 1000\ndy 1000\n1 2 3\n"), FileFormat.SwathASCII, "N42RF"),
            };

            foreach (var c in cases)
            {
                DataFile df = new DataFile(Write(c.name, c.content));
                // Assert.True with a message reports the detected format when it differs from the
                // expected one.
                Assert.True(c.format == df.Format, c.name + ": " + df.Format);
                Assert.True(df.isIngestible, c.name);
                Assert.Equal(c.sensor, df.SensorName);
                Assert.Equal(c.name, df.FileName);
                df.Free();
            }
        }

        [Fact]
        public void TellsHDF5FilesApartAndNamesTheirSensor()
        {
            string odim = Path.Combine(dir, "pvol.h5");
            new H5File
            {
                ["what"] = new H5Group { Attributes = new Dictionary<string, object> { ["source"] = "WMO:02588,NOD:sehuv" } },
                ["dataset1"] = new H5Group()
            }.Write(odim);
            string gpm = Path.Combine(dir, "2A.GPM.DPR.V9.HDF5");
            new H5File { ["FS"] = new H5Group() }.Write(gpm);
            string cfrad = Path.Combine(dir, "cfrad.20240101_000000.000_SR1_SUR.nc");
            // A bare HDF5 file with a sweep_number dataset counts as CFRadial, and its sensor SR1
            // comes from the name token after the time.
            new H5File { ["sweep_number"] = new int[] { 0 } }.Write(cfrad);

            Assert.Equal(FileFormat.ODIM, new DataFile(odim).Format);
            // The sensor is the NOD value from the what group's source attribute.
            Assert.Equal("sehuv", new DataFile(odim).SensorName);
            Assert.Equal(FileFormat.GPMSwath, new DataFile(gpm).Format);
            DataFile cf = new DataFile(cfrad);
            Assert.Equal(FileFormat.CFRadial, cf.Format);
            Assert.Equal("SR1", cf.SensorName);
        }

        [Fact]
        public void ExpandsLevelIIRecordsAndStopsBeforeAnIncompleteOne()
        {
            byte[] header = Put(new byte[24], 0, Ascii("AR2V0006.001"));
            Put(header, 20, Ascii("KOUN"));
            byte[] messages1 = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            byte[] messages2 = Enumerable.Range(0, 500).Select(i => (byte)(i * 7)).ToArray();
            byte[] rec1 = BZip2(messages1), rec2 = BZip2(messages2);

            // Each record is a 4-byte big-endian length followed by bzip2 data. The second length
            // is negated and only half its data is written, so decoding stops before it.
            byte[] file = header.Concat(BE32(rec1.Length)).Concat(rec1).Concat(BE32(-rec2.Length)).Concat(rec2.Take(rec2.Length / 2)).ToArray();
            DataFile df = new DataFile(Write("KOUN20240101_000000_V06", file));
            df.CompleteDecompress();

            Assert.Equal(FileFormat.NEXRADMessage, df.Format);
            // The 24-byte header passes through uncompressed, ahead of the first record's 3000
            // bytes.
            Assert.Equal(header.Concat(messages1).ToArray(), df.DecompressedStream.ToArray());
            // The saved position is the start of the incomplete record's length word: 24 + 4 +
            // rec1.Length.
            Assert.Equal(24 + 4 + rec1.Length, df.LastCompressedPosition);

            // The file has grown: read on from where the last read stopped, as a live volume does.
            long last = df.LastCompressedPosition;
            file = header.Concat(BE32(rec1.Length)).Concat(rec1).Concat(BE32(-rec2.Length)).Concat(rec2).ToArray();
            df = new DataFile(Write("KOUN20240101_000000_V06", file)) { AllowParallelDecompress = false };
            df.DecompressedStream = new MemoryStream();
            // Resuming here with an empty output yields only messages2 with no header, and the
            // reader takes the negative length by its magnitude to reach the file end.
            df.CompressedStream.Position = last;
            df.CompleteDecompress();

            Assert.Equal(messages2, df.DecompressedStream.ToArray());
            Assert.Equal(file.Length, df.LastCompressedPosition);
        }

        [Fact]
        public void UnpacksAZippedSweepAndReadsAPackageManifest()
        {
            byte[] sweep = Dorade();
            MemoryStream zip = new MemoryStream();
            using (ZipArchive za = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (Stream e = za.CreateEntry("swp.1240101000000.DOW7high.1.0.5_PPI_v2").Open())
                e.Write(sweep, 0, sweep.Length);
            DataFile df = new DataFile(Write("sweep.zip", zip.ToArray()));
            df.CompleteDecompress();
            Assert.Equal(FileFormat.DORADESweep, df.Format);
            Assert.Equal(sweep, df.DecompressedStream.ToArray());
            // DecompressedSize counts the unzipped 200 bytes, not the archive.
            Assert.Equal(sweep.Length, df.DecompressedSize);

            MemoryStream gpk = new MemoryStream();
            using (ZipArchive za = new ZipArchive(gpk, ZipArchiveMode.Create, true))
            using (StreamWriter w = new StreamWriter(za.CreateEntry("guru-pk.txt").Open()))
                w.Write("FRMT gpx-01\r\nNAME Truck 3\r\nDATA *\r\n");
            DataFile pk = new DataFile(Write("track.gpk", gpk.ToArray()));
            Assert.Equal(FileFormat.GURU_PK, pk.Format);
            Assert.Equal("Truck 3", pk.SensorName);
        }

        [Fact]
        public void UnknownMissingAndDamagedFilesAreNotIngestible()
        {
            Assert.False(new DataFile(Write("notes.csv", Ascii("a,b,c\n1,2,3\n"))).isIngestible);
            // A Sigmet product header that is not a RAW product.
            Assert.False(new DataFile(Write("other.raw", RadarFiles.SigmetBytes(true))).isIngestible);
            // Missing and empty paths are handled without throwing, and the empty one reports
            // Unknown.
            Assert.False(new DataFile(Path.Combine(dir, "missing.nc")).isIngestible);
            DataFile empty = new DataFile("");
            Assert.Equal(FileFormat.Unknown, empty.Format);
            empty.Free();

            // A gzip file cut short after its header gives nothing to recognise.
            byte[] gz = GZip(Dorade());
            // The first 10 bytes are only the gzip header, so nothing can be inflated.
            DataFile cut = new DataFile(Write("swp.cut.gz", gz.Take(10).ToArray()));
            Assert.False(cut.isIngestible);
            // An HDF5 signature on a file that is not HDF5.
            Assert.False(new DataFile(Write("bad.h5", Ascii("\x89HDF\r\n\x1a\n garbage"))).isIngestible);
        }
    }
}
