/*
 * Builds small radar files in the DORADE, NEXRAD Level II, Sigmet RAW, UF, ODIM and CfRadial
 * formats for the ingest tests, either byte by byte or through PureHDF. Small helpers write
 * big-endian fields (BE, Chars, Name) or little-endian ones (LE16, LE32, BinaryWriter). Each
 * builder lays out its format's headers, then the rays, then any trailing index. Some builders
 * take a cut or badMagic argument, so tests can feed in a truncated stream or a wrong signature.
 * Builders that return a DataFile or a path write into a fresh temp subfolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GURU2.Data;
using GURU2.Data.DataSources;
using ICSharpCode.SharpZipLib.BZip2;
using PureHDF;

namespace GURU2.Tests.Data
{
    /// <summary>
    /// Small radar files of each polar format, written by the tests.
    /// </summary>
    static class RadarFiles
    {
        /// <summary>
        /// A DORADE block starts with a four-character ASCII id and an int32 length that counts
        /// these eight header bytes too, so each length below is 8 plus the bytes of its fields.
        /// </summary>
        static void Block(BinaryWriter w, string id, int length)
        {
            w.Write(Encoding.ASCII.GetBytes(id));
            w.Write(length);
        }

        /// <summary>
        /// Writes a fixed-width ASCII field padded with NULs; a longer string would be written in
        /// full and shift every later field.
        /// </summary>
        static void Text(BinaryWriter w, string s, int n)
        {
            w.Write(Encoding.ASCII.GetBytes(s.PadRight(n, '\0')));
        }

        // A little-endian surveillance sweep at 1.5 deg: three rays of four DBZ gates (INT16,
        // scale 100), closed by NULL and RKTB blocks. The stream is cut short by cut bytes.
        public static MemoryStream Dorade(int cut)
        {
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            // COMM is 8 + 500 = 508 bytes.
            Block(w, "COMM", 508); Text(w, "test sweep", 500);
            Block(w, "VOLD", 72); w.Write((short)1); w.Write((short)3); w.Write(0); Text(w, "TEST", 20);
            foreach (short v in new short[] { 2024, 5, 20, 21, 30, 15 }) w.Write(v);
            Text(w, "", 16); w.Write(new byte[8]);

            Block(w, "RADD", 144); Text(w, "DOW7", 8);
            for (int i = 0; i < 6; i++) w.Write(0f);
            w.Write(0.95f); w.Write(0.95f);
            w.Write((short)0); w.Write((short)8);
            w.Write(0f); w.Write(0f); w.Write(0f);
            w.Write((short)1); w.Write((short)1); w.Write((short)0); w.Write((short)0);
            w.Write(0f); w.Write(0f);
            w.Write(-97.5f); w.Write(35.2f); w.Write(0.4f); w.Write(25f); w.Write(60f);
            w.Write((short)1); w.Write((short)1);
            w.Write(9.4f); for (int i = 0; i < 4; i++) w.Write(0f);
            w.Write(1f); w.Write(1f); for (int i = 0; i < 3; i++) w.Write(0f);

            Block(w, "PARM", 104); Text(w, "DBZ", 8); Text(w, "reflectivity", 40); Text(w, "dBZ", 8);
            w.Write((short)0); w.Write((short)0); w.Write(0f); w.Write((short)0); w.Write((short)0); w.Write((short)64);
            w.Write((short)BinaryFormat.INT16); Text(w, "", 8); w.Write(0f); w.Write(100f); w.Write(0f); w.Write(-32768);

            // CELV is 28 bytes: 8 for the header, 4 for the count and four floats giving gates at
            // 150 to 375 m in 75 m steps.
            Block(w, "CELV", 28); w.Write(4); foreach (float r in new[] { 150f, 225f, 300f, 375f }) w.Write(r);
            // SWIB carries the 1.5 degree fixed angle that the test reads back.
            Block(w, "SWIB", 40); Text(w, "DOW7", 8); w.Write(2); w.Write(3); w.Write(10f); w.Write(12f); w.Write(1.5f); w.Write(0);

            // The start offset of each ray is kept for the RKTB table written after the rays.
            long[] rayOffsets = new long[3];
            for (int ray = 0; ray < 3; ray++)
            {
                rayOffsets[ray] = m.Position;
                // Each ray is RYIB 44 + ASIB 80 + RDAT 24 = 148 bytes, the size stored for it in
                // RKTB.
                Block(w, "RYIB", 44); w.Write(2); w.Write(141);
                foreach (short v in new short[] { 21, 30, 15, (short)(ray * 500) }) w.Write(v);
                w.Write(10f + ray); w.Write(1.5f); w.Write(0f); w.Write(0f); w.Write(1);
                Block(w, "ASIB", 80); w.Write(-97.5f); w.Write(35.2f); for (int i = 0; i < 16; i++) w.Write(0f);
                Block(w, "RDAT", 24); Text(w, "DBZ", 8);
                // With the INT16 scale of 100 from PARM, 1000 reads as 10 and 2550 as 25.5; -32768
                // matches the bad-data value in PARM and reads as negative infinity.
                foreach (short v in new short[] { 1000, -32768, 2550, 0 }) w.Write(v);
            }
            Block(w, "NULL", 8);
            // The RKTB length is 28 + 4 * 4 + 12 * 3 = 80: fixed fields, a four-entry index of
            // zeros, then one 12-byte entry per ray holding angle, offset and size.
            Block(w, "RKTB", 28 + 4 * 4 + 12 * 3); w.Write(4 / 360f); w.Write(4); w.Write(28 + 16); w.Write(28); w.Write(3);
            for (int i = 0; i < 4; i++) w.Write(0);
            for (int ray = 0; ray < 3; ray++) { w.Write(10f + ray); w.Write((int)rayOffsets[ray]); w.Write(148); }

            // Returns a view of the first Length - cut bytes; NULL and RKTB take 88 bytes, so a
            // cut of 90 also removes the last two bytes of the third ray's RDAT.
            return new MemoryStream(m.ToArray(), 0, (int)m.Length - cut);
        }

        /// <summary>
        /// Writes the low bytes of v, most significant first; a negative v keeps its
        /// two's-complement bytes, which Level2 uses for the last record's length.
        /// </summary>
        static void BE(Stream s, long v, int bytes)
        {
            for (int i = bytes - 1; i >= 0; i--) s.WriteByte((byte)(v >> (8 * i)));
        }

        static void Chars(Stream s, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            s.Write(b, 0, b.Length);
        }

        // One LDM record: a 12-byte CTM header and a message 31 radial with four REF and four
        // VEL gates.
        static byte[] Record(float azimuth, byte status, bool last)
        {
            MemoryStream m = new MemoryStream();
            // The 12-byte CTM header is all zeros; the message 31 header and radial fields follow,
            // big-endian.
            m.Write(new byte[12], 0, 12);
            BE(m, 74, 2); m.WriteByte(0); m.WriteByte(31); BE(m, 1, 2); BE(m, 19000, 2); BE(m, 0, 4); BE(m, 1, 2); BE(m, 1, 2);
            Chars(m, "KTLX"); BE(m, 0, 4); BE(m, 19000, 2); BE(m, 1, 2);
            // Azimuth and elevation are written as the raw IEEE bits of the float.
            BE(m, BitConverter.SingleToInt32Bits(azimuth), 4);
            m.WriteByte(0); m.WriteByte(0); BE(m, 148, 2); m.WriteByte(1); m.WriteByte(status); m.WriteByte(1); m.WriteByte(0);
            BE(m, BitConverter.SingleToInt32Bits(0.5f), 4);
            m.WriteByte(0); m.WriteByte(0); BE(m, 2, 2);
            // Two data blocks, at pointers 68 and 100; the 32 bytes between them are exactly the
            // size of one moment block below.
            BE(m, 68, 4); BE(m, 100, 4); for (int i = 0; i < 7; i++) BE(m, 0, 4);
            foreach (string moment in new[] { "DREF", "DVEL" })
            {
                Chars(m, moment); BE(m, 0, 4); BE(m, 4, 2); BE(m, 2125, 2); BE(m, 250, 2); BE(m, 0, 2); BE(m, 0, 2); m.WriteByte(0); m.WriteByte(8);
                // Scale 2 with offset 66 for REF or 129 for VEL decodes raw 106 as (106 - 66) / 2
                // = 20 and (106 - 129) / 2 = -11.5; the tests read raw 0 as negative infinity.
                BE(m, BitConverter.SingleToInt32Bits(2f), 4); BE(m, BitConverter.SingleToInt32Bits(moment == "DREF" ? 66f : 129f), 4);
                m.Write(new byte[] { 2, 106, 0, 1 }, 0, 4);
            }

            // Each message is bzip2-compressed separately; IsStreamOwner = false keeps bz open
            // after the compressor is disposed, so its length can still be read.
            MemoryStream bz = new MemoryStream();
            using (BZip2OutputStream o = new BZip2OutputStream(bz) { IsStreamOwner = false })
                o.Write(m.ToArray(), 0, (int)m.Length);
            MemoryStream rec = new MemoryStream();
            // The four-byte length prefix is negated for the last record of the file.
            BE(rec, last ? -bz.Length : bz.Length, 4);
            bz.WriteTo(rec);
            return rec.ToArray();
        }

        public static DataFile Level2(int cut)
        {
            MemoryStream f = new MemoryStream();
            // The volume header holds the version string, two 4-byte fields and the site id.
            Chars(f, "AR2V0006.007"); BE(f, 19000, 4); BE(f, 0, 4); Chars(f, "KTLX");
            byte[] r1 = Record(0.5f, 3, false), r2 = Record(1.5f, 4, true);
            f.Write(r1, 0, r1.Length);
            // cut trims bytes off the end of the second and last record only.
            f.Write(r2, 0, r2.Length - cut);
            // Directory.CreateTempSubdirectory gives each file a new folder, so fixed file names
            // never clash.
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "KTLX20240101_000000_V06");
            File.WriteAllBytes(path, f.ToArray());
            return new DataFile(path);
        }

        /// <summary>
        /// Sigmet RAW records are 6144 bytes; the file is three of them: product header, ingest
        /// header and one data record.
        /// </summary>
        const int SigmetBlock = 6144;

        static void LE16(byte[] b, int at, int v) { b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); }
        static void LE32(byte[] b, int at, int v) { LE16(b, at, v); LE16(b, at + 2, v >> 16); }
        /// <summary>
        /// Fills only year, month and day at offsets 6, 8 and 10 of a time field; the other parts
        /// stay zero.
        /// </summary>
        static void Time(byte[] b, int at) { LE16(b, at + 6, 2024); LE16(b, at + 8, 5); LE16(b, at + 10, 20); }

        // A product header record (site PERTH at -31.9456, 115.9767, hardware name blank), an
        // ingest header record (DB_DBZ unless types are given, PPI task) and one data record
        // holding a sweep of two rays with four 8-bit gates each, the same for every type.
        public static DataFile Sigmet(params DataType[] types)
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "TEST240520213015.RAW");
            File.WriteAllBytes(path, SigmetBytes(false, types));
            return new DataFile(path);
        }

        public static byte[] SigmetBytes(bool badMagic, params DataType[] types)
        {
            if (types.Length == 0) types = new[] { DataType.DB_DBZ };
            byte[] f = new byte[3 * SigmetBlock];
            LE16(f, 0, 27);
            // badMagic writes 1 in place of both the file size and the product type, so a reader
            // checking either one rejects the bytes.
            LE32(f, 4, badMagic ? 1 : f.Length);
            LE16(f, 12 + 12, badMagic ? 1 : (int)ProductType.RAW);
            Time(f, 32); Time(f, 44); Time(f, 56); Time(f, 364);
            Encoding.ASCII.GetBytes("PERTH".PadRight(16)).CopyTo(f, 332); Encoding.ASCII.GetBytes("".PadRight(16)).CopyTo(f, 406);
            // Coordinates are 32-bit binary angles (a fraction of 360 scaled by 2^32); the
            // southern latitude is first moved into 0 to 360 by adding 360, and the test reads it
            // back as -31.9456.
            LE32(f, 440, unchecked((int)(uint)((360 - 31.9456) / 360 * 4294967296.0))); LE32(f, 444, (int)(115.9767 / 360 * 4294967296.0));
            LE32(f, 452, 1000); LE32(f, 480, 530); LE32(f, 488, 100000); LE32(f, 492, 175000); LE32(f, 496, 4);

            int ih = SigmetBlock;
            Time(f, ih + 100);
            int mask = 0;
            // One bit is set per requested data type, at the bit position given by its enum value.
            foreach (DataType t in types) mask |= 1 << (int)t;
            LE32(f, ih + 628, mask);
            LE16(f, ih + 1424, 1);
            Time(f, ih + 2168);

            int d = 2 * SigmetBlock;
            LE16(f, d, 1); LE16(f, d + 2, 1);
            int h = d + 12;
            // One 76-byte header per type; 0x0100 at offset 34 is the tilt as a 16-bit binary
            // angle, 256 / 65536 * 360 = 1.40625 degrees.
            for (int k = 0; k < types.Length; k++, h += 76)
            {
                LE16(f, h + 30, 2); LE16(f, h + 34, 0x0100); LE16(f, h + 36, 8);
            }
            int r = h;
            for (int ray = 0; ray < 2; ray++)
            foreach (DataType t in types)
            {
                // Each ray of each type is a run word 0x8008, whose low bits count the eight words
                // (16 bytes) after it, followed by a closing word of 1.
                LE16(f, r, unchecked((short)0x8008)); r += 2;
                // Start and end azimuth and elevation, then gate count 4 and the ray number as its
                // time.
                LE16(f, r, (ray * 256) << 4); LE16(f, r + 2, 0x0100); LE16(f, r + 4, ((ray * 256) + 128) << 4); LE16(f, r + 6, 0x0100);
                LE16(f, r + 8, 4); LE16(f, r + 10, ray);
                // The four 8-bit gates are the same for every type; the tests decode 104 as 20 and
                // 0 as negative infinity.
                f[r + 12] = 64; f[r + 13] = 104; f[r + 14] = 0; f[r + 15] = 124;
                r += 16;
                LE16(f, r, 1); r += 2;
            }
            return f;
        }

        // One UF ray of 73 words: mandatory header, data header at word 46, one DZ field.
        static short[] UFRay(double azimuth, short sweep, double tilt)
        {
            // Word 0 is unused, so indexes match UF's one-based word numbers; only words 1 to 73
            // are written.
            short[] w = new short[74];
            w[1] = ('U' << 8) | 'F'; w[2] = 73; w[3] = 46; w[4] = 46; w[5] = 46;
            w[11] = ('K' << 8) | 'O'; w[12] = ('U' << 8) | 'N';
            // Latitude and longitude are stored as degrees, minutes and seconds, so -97 and -30
            // give -97.5.
            w[19] = 35; w[20] = 10; w[22] = -97; w[23] = -30; w[25] = 370;
            w[26] = 24; w[27] = 5; w[28] = 20; w[29] = 21; w[30] = 30; w[31] = 15;
            // Angles are stored times 64, so 10 degrees is 640; word 45 holds the missing-data
            // value -32768.
            w[10] = sweep; w[33] = (short)(azimuth * 64); w[34] = (short)(tilt * 64); w[35] = 1; w[36] = (short)(tilt * 64); w[45] = -32768;
            w[46] = 1; w[47] = 1; w[48] = 1; w[49] = ('D' << 8) | 'Z'; w[50] = 51;
            // The DZ field header at word 51 puts the data at word 70 with scale factor 100, so
            // 1000 reads as 10 and 2550 as 25.5.
            w[51] = 70; w[52] = 100; w[53] = 2; w[54] = 0; w[55] = 250; w[56] = 4; w[62] = 685; w[68] = 1000; w[69] = 16;
            w[70] = 1000; w[71] = -32768; w[72] = 2550; w[73] = 0;
            return w;
        }

        // Sweeps of two UF rays (azimuths 10 and 11) of one DZ field, at 0.5 deg, 1.5 deg, ...
        public static byte[] UFBytes(bool badMagic, int sweeps = 1)
        {
            MemoryStream f = new MemoryStream();
            for (short sweep = 1; sweep <= sweeps; sweep++)
            foreach (double az in new[] { 10.0, 11.0 })
            {
                // Sweep n has tilt n - 0.5, giving 0.5 and 1.5 for two sweeps.
                short[] w = UFRay(az, sweep, sweep - 0.5);
                // Zeroing word 1 removes the "UF" tag that starts every ray.
                if (badMagic) w[1] = 0;
                // Each word is written high byte first.
                for (int i = 1; i < w.Length; i++) { f.WriteByte((byte)(w[i] >> 8)); f.WriteByte((byte)w[i]); }
            }
            return f.ToArray();
        }

        public static DataFile UF()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "KOUN_test.uf");
            File.WriteAllBytes(path, UFBytes(false, 2));
            return new DataFile(path);
        }

        /// <summary>
        /// Builds an attributes-only group from name/value pairs; a later duplicate name overwrites
        /// an earlier one.
        /// </summary>
        static H5Group Attrs(params (string, object)[] values)
        {
            Dictionary<string, object> a = new Dictionary<string, object>();
            foreach ((string name, object value) in values) a[name] = value;
            return new H5Group { Attributes = a };
        }

        // An ODIM polar volume of one 2.5 deg scan: three rays of four DBZH gates (gain 0.5,
        // offset -32, nodata 255).
        public static string Odim()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "T_PAGZ41_C_ESWI_20240520213015.h5");
            // With gain 0.5 and offset -32, raw 104 reads as 20; 255 is nodata and 0 is undetect.
            new H5File
            {
                ["what"] = Attrs(("object", "PVOL"), ("version", "H5rad 2.3"), ("date", "20240520"), ("time", "213015"), ("source", "WMO:02588,NOD:sehuv")),
                ["where"] = Attrs(("lat", 59.65), ("lon", 17.26), ("height", 53.0)),
                ["dataset1"] = new H5Group
                {
                    ["what"] = Attrs(("product", "SCAN"), ("startdate", "20240520"), ("starttime", "213015"), ("enddate", "20240520"), ("endtime", "213030")),
                    ["where"] = Attrs(("elangle", 2.5), ("nbins", 4L), ("nrays", 3L), ("rstart", 0.0), ("rscale", 500.0), ("a1gate", 0L)),
                    ["data1"] = new H5Group
                    {
                        ["what"] = Attrs(("quantity", "DBZH"), ("gain", 0.5), ("offset", -32.0), ("nodata", 255.0), ("undetect", 0.0)),
                        ["data"] = new byte[,] { { 64, 104, 255, 0 }, { 70, 110, 120, 0 }, { 64, 64, 64, 64 } }
                    }
                }
            }.Write(path);
            return path;
        }

        static void Name(Stream s, string name)
        {
            // A NetCDF name is its 4-byte length, then its bytes padded with NULs to a multiple of
            // four, so "range" takes 4 + 8 bytes.
            BE(s, name.Length, 4);
            Chars(s, name.PadRight((name.Length + 3) / 4 * 4, '\0'));
        }

        // A CfRadial 1.x file in NetCDF-3 (CDF-1) from a site at 35.18, -97.44: one sweep at
        // 1.5 deg of two rays with four float DBZ gates each.
        public static string CfRadial()
        {
            // Types are NetCDF codes: 4 int, 5 float, 6 double; dims index the dimension list (0
            // time, 1 range, 2 sweep).
            var vars = new (string name, int[] dims, int type, double[] values)[]
            {
                ("time", new[] { 0 }, 6, new double[] { 0, 1 }),
                ("range", new[] { 1 }, 5, new double[] { 150, 300, 450, 600 }),
                ("latitude", new int[0], 6, new double[] { 35.18 }),
                ("longitude", new int[0], 6, new double[] { -97.44 }),
                ("altitude", new int[0], 6, new double[] { 370 }),
                ("azimuth", new[] { 0 }, 5, new double[] { 10, 11 }),
                ("elevation", new[] { 0 }, 5, new double[] { 1.5, 1.5 }),
                ("fixed_angle", new[] { 2 }, 5, new double[] { 1.5 }),
                ("sweep_start_ray_index", new[] { 2 }, 4, new double[] { 0 }),
                ("sweep_end_ray_index", new[] { 2 }, 4, new double[] { 1 }),
                ("DBZ", new[] { 0, 1 }, 5, new double[] { 1, 2, 3, 4, 10, 20, 30, 40 }),
            };
            // Builds the header with each variable's data offset counted up from begin.
            Func<int, MemoryStream> header = begin =>
            {
                MemoryStream h = new MemoryStream();
                // The CDF-1 magic, then a record count of 0, since no variable uses a record
                // dimension.
                Chars(h, "CDF\u0001"); BE(h, 0, 4);
                // 10 tags the dimension list and 12 the global attribute list, whose two entries
                // are of char type 2; 11 tags the variable list.
                BE(h, 10, 4); BE(h, 3, 4);
                foreach ((string d, int n) in new[] { ("time", 2), ("range", 4), ("sweep", 1) }) { Name(h, d); BE(h, n, 4); }
                BE(h, 12, 4); BE(h, 2, 4); Name(h, "instrument_name"); BE(h, 2, 4); BE(h, 4, 4); Chars(h, "KOUN");
                Name(h, "time_coverage_start"); BE(h, 2, 4); BE(h, 20, 4); Chars(h, "2024-05-20T21:30:15Z");
                BE(h, 11, 4); BE(h, vars.Length, 4);
                foreach (var v in vars)
                {
                    int size = v.values.Length * (v.type == 6 ? 8 : 4);
                    Name(h, v.name); BE(h, v.dims.Length, 4);
                    foreach (int d in v.dims) BE(h, d, 4);
                    // Each variable has an empty attribute list (tag 0, count 0), then its type,
                    // its byte size and its begin offset.
                    BE(h, 0, 4); BE(h, 0, 4); BE(h, v.type, 4); BE(h, size, 4); BE(h, begin, 4);
                    begin += size;
                }
                return h;
            };
            // The header is built twice: the first pass with begin 0 only measures its length,
            // which does not depend on begin because every field has a fixed width. The second
            // pass then places each variable's data right after the header.
            MemoryStream f = header((int)header(0).Length);
            foreach (var v in vars)
                foreach (double x in v.values)
                    BE(f, v.type == 6 ? BitConverter.DoubleToInt64Bits(x) : v.type == 5 ? BitConverter.SingleToInt32Bits((float)x) : (long)x, v.type == 6 ? 8 : 4);
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "cfrad.20240520_213015.000_to_20240520_213016.000_KOUN_SUR.nc");
            File.WriteAllBytes(path, f.ToArray());
            return path;
        }
    }
}
