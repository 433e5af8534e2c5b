/*
 * Checks the netCDF reader against two hand-built files: a classic CDF-1 file assembled byte by
 * byte with a big-endian writer, and a netCDF-4 file written as HDF5 with dimension scales. Each
 * test writes its bytes to a unique temp path, opens it with NetCDFFile.Open, and checks shared
 * dimensions, attributes and values after scale, offset and fill handling. The third test cuts the
 * classic file's last record. It checks that the short record section shrinks the record dimension
 * and produces one warning instead of an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GURU.Core.IO.NetCDF;
using PureHDF;
using Xunit;

namespace GURU2.Tests.Core
{
    public class NetCDFFileTests
    {
        private static string TempFile(string name)
        {
            // Files share one temp subfolder, and the 32-hex-digit GUID prefix keeps each path
            // apart from the others.
            string dir = Path.Combine(Path.GetTempPath(), "guru2-netcdf-tests");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, Guid.NewGuid().ToString("N") + name);
        }

        /// <summary>
        /// A CDF-1 file: dimensions time (record, 2 records) and range (3); global site_name and
        /// Elevation; range(range) float; time(time) double and DBZ(time, range) short as record
        /// variables, DBZ packed with scale_factor 0.5 and _FillValue -32768.
        /// </summary>
        private static byte[] ClassicFile()
        {
            // The header is a function of the data offset because the variable begin fields sit
            // inside it. It is first built with 0 only to measure its length, which does not
            // depend on begin since every field is four bytes. It is then rebuilt with that length
            // so range starts right after the header.
            Func<int, byte[]> header = begin =>
            {
                var h = new BigEndianBytes();
                // Magic, then the record count 2; time's length comes from this count because time
                // is declared with length 0 below.
                h.Text("CDF\u0001").Int(2);
                // Tag 10 opens the dimension list, and length 0 marks time as the record
                // dimension.
                h.Int(10).Int(2).Name("time").Int(0).Name("range").Int(3);
                h.Int(12).Int(2);
                h.Name("site_name").Int(2).Int(4).Text("KTLX");
                h.Name("Elevation").Int(5).Int(1).Float(0.5f);
                h.Int(11).Int(3);
                // Variable entry: name, dimension count, dimension ids, two zeros for no attribute
                // list, type code (5 float), size, then begin.
                h.Name("range").Int(1).Int(1).Int(0).Int(0).Int(5).Int(12).Int(begin);
                // time and DBZ share the record section at begin+12. A record is time's 8 bytes,
                // then DBZ's 3 shorts padded to 8, so DBZ starts at begin+20 and each record spans
                // 16 bytes.
                h.Name("time").Int(1).Int(0).Int(0).Int(0).Int(6).Int(8).Int(begin + 12);
                h.Name("DBZ").Int(2).Int(0).Int(1).Int(12).Int(3);
                h.Name("scale_factor").Int(5).Int(1).Float(0.5f);
                // The short fill value is followed by a zero short so the attribute value fills a
                // whole four-byte word.
                h.Name("_FillValue").Int(3).Int(1).Short(-32768).Short(0);
                h.Name("units").Int(2).Int(3).Text("dBZ\0");
                h.Int(3).Int(8).Int(begin + 20);
                return h.ToArray();
            };
            int length = header(0).Length;
            var b = new BigEndianBytes();
            b.Bytes(header(length));
            b.Float(100).Float(200).Float(300);
            // Records: time, then DBZ padded from 6 to 8 bytes.
            b.Double(10).Short(2).Short(-32768).Short(6).Short(0);
            b.Double(20).Short(8).Short(10).Short(12).Short(0);
            return b.ToArray();
        }

        [Fact]
        public void ClassicFileGivesDimensionsAttributesAndRecordData()
        {
            string path = TempFile(".nc");
            File.WriteAllBytes(path, ClassicFile());

            using (NetCDFFile nc = NetCDFFile.Open(path))
            {
                Assert.Equal("KTLX", nc.GetText("site_name"));
                Assert.Equal(0.5, nc.Attributes.GetDouble("Elevation", double.NaN));
                Assert.Null(nc.GetText("missing"));

                NcDimension time = nc.Root.FindDimension("time");
                NcVariable dbz = nc.RequireVariable("DBZ");
                Assert.Equal(2, time.Length);
                Assert.Same(time, dbz.Dimensions[0]);
                Assert.Same(nc.Root.FindDimension("range"), dbz.Dimensions[1]);
                Assert.True(NcTypes.IsNumeric(dbz.Type));
                Assert.Equal(6, dbz.ElementCount);
                Assert.Equal("dBZ", dbz.Attributes.GetString("units", null));

                // Packed 2, -32768, 6, 8, 10, 12 times scale 0.5 give 1, fill, 3, 4, 5, 6. The
                // fill is matched on the packed value and replaced by the argument.
                Assert.Equal(new float[] { 1, float.NegativeInfinity, 3, 4, 5, 6 }, dbz.ReadFloats(float.NegativeInfinity));
                Assert.Equal(new double[] { 10, 20 }, nc.Variable("time").ReadDoubles());
                Assert.Equal(new double[] { 100, 200, 300 }, nc.Variable("range").ReadDoubles());
                Assert.Empty(nc.Warnings);
                Assert.Throws<KeyNotFoundException>(() => nc.RequireVariable("VEL"));
            }
        }

        [Fact]
        public void NetCDF4FileMapsDimensionScalesToSharedDimensions()
        {
            var time = new H5Dataset(new double[] { 1, 2, 3 });
            time.Attributes["CLASS"] = "DIMENSION_SCALE";
            time.Attributes["NAME"] = "time";
            var range = new H5Dataset(new float[] { 100, 200 });
            range.Attributes["CLASS"] = "DIMENSION_SCALE";
            // This NAME value marks range as a dimension with no variable of its own. That is why
            // Variable("range") is null while FindDimension("range") still resolves with length 2.
            range.Attributes["NAME"] = "This is a netCDF dimension but not a netCDF variable.         2";
            var dbz = new H5Dataset(new short[,] { { 1, 2 }, { 3, -1 }, { 5, 6 } });
            dbz.Attributes["scale_factor"] = 0.5f;
            dbz.Attributes["add_offset"] = 10f;
            dbz.Attributes["_FillValue"] = (short)-1;
            dbz.Attributes["units"] = "dBZ";
            // DIMENSION_LIST holds one reference list per axis in axis order, and each referenced
            // scale maps to one shared NcDimension object.
            dbz.Attributes["DIMENSION_LIST"] = new H5ObjectReference[][] { new H5ObjectReference[] { time }, new H5ObjectReference[] { range } };
            var file = new H5File { ["time"] = time, ["range"] = range, ["DBZ"] = dbz, ["band_id"] = new H5Dataset((byte)7) };
            file.Attributes["instrument_name"] = "DOW7";
            string path = TempFile(".nc");
            file.Write(path);

            using (NetCDFFile nc = NetCDFFile.Open(path))
            {
                Assert.Equal("DOW7", nc.GetText("instrument_name"));
                Assert.Null(nc.Variable("range"));
                NcVariable v = nc.RequireVariable("DBZ");
                Assert.Equal(2, v.Rank);
                Assert.Same(nc.Root.FindDimension("time"), v.Dimensions[0]);
                Assert.Same(nc.Root.FindDimension("range"), v.Dimensions[1]);
                Assert.Same(v.Dimensions[0], nc.Variable("time").Dimensions[0]);
                Assert.Equal(2, v.Dimensions[1].Length);
                // Packed 1, 2, 3, -1, 5, 6 become value times 0.5 plus 10: 10.5, 11, 11.5, NaN for
                // the -1 fill, 12.5, 13.
                Assert.Equal(new double[] { 10.5, 11, 11.5, double.NaN, 12.5, 13 }, v.ReadUnpacked(double.NaN));
                Assert.Equal(7, nc.RequireVariable("band_id").ReadDoubles()[0]);
                Assert.Equal(0, nc.RequireVariable("band_id").Rank);
            }
        }

        [Fact]
        public void TextFileIsRejectedAndCutRecordsAreWarnedAbout()
        {
            string text = TempFile(".nc");
            File.WriteAllText(text, "not a netCDF file");
            Assert.Throws<InvalidDataException>(() => NetCDFFile.Open(text));

            // The last record is cut: one of two records remains.
            byte[] full = ClassicFile();
            string cut = TempFile(".nc");
            // Dropping 4 bytes cuts into the second record's DBZ. Only the first full 16-byte
            // record remains, although the header still counts 2.
            File.WriteAllBytes(cut, full.Take(full.Length - 4).ToArray());
            using (NetCDFFile nc = NetCDFFile.Open(cut))
            {
                Assert.Single(nc.Warnings);
                Assert.Equal(1, nc.Root.FindDimension("time").Length);
                Assert.Equal(new double[] { 10 }, nc.Variable("time").ReadDoubles());
            }
        }

        /// <summary>
        /// Accumulates big-endian bytes, as classic netCDF stores numbers; every writer returns
        /// this so calls chain.
        /// </summary>
        private class BigEndianBytes
        {
            private readonly List<byte> b = new List<byte>();

            public BigEndianBytes Bytes(byte[] x) { b.AddRange(x); return this; }
            public BigEndianBytes Int(int x) { return Swap(BitConverter.GetBytes(x)); }
            public BigEndianBytes Short(short x) { return Swap(BitConverter.GetBytes(x)); }
            public BigEndianBytes Float(float x) { return Swap(BitConverter.GetBytes(x)); }
            public BigEndianBytes Double(double x) { return Swap(BitConverter.GetBytes(x)); }
            public BigEndianBytes Text(string s) { b.AddRange(Encoding.ASCII.GetBytes(s)); return this; }
            /// <summary>
            /// Padding is measured on the whole buffer, which works only because every earlier
            /// field ends on a four-byte boundary. Text never pads, so callers pass strings of
            /// aligned length.
            /// </summary>
            public BigEndianBytes Name(string s) { Int(s.Length).Text(s); while (b.Count % 4 != 0) b.Add(0); return this; }
            public byte[] ToArray() { return b.ToArray(); }

            private BigEndianBytes Swap(byte[] x)
            {
                // BitConverter follows host byte order, so bytes are reversed only on
                // little-endian machines.
                if (BitConverter.IsLittleEndian) Array.Reverse(x);
                return Bytes(x);
            }
        }
    }
}
