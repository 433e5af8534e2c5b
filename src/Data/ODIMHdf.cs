/*
 * ODIMHdf turns PureHDF attributes and numeric datasets into plain long, double and string values,
 * and decodes big-endian data itself from raw bytes obtained through the PureHDFText helpers. It
 * also finds the HDF5 signature in a stream, even after a leading prefix. FindHDF5Signature feeds
 * OpenableHDF5, which returns a zero-based stream that PureHDF can open, and DescribePrefix
 * renders the skipped bytes. Date helpers turn what/date and what/time strings and epoch seconds
 * into UTC. ODIMSource parses the comma-separated what/source list, while the remaining classes
 * are holders for one dataset's values, scaling and what/where/how attribute groups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GURU.Core.IO;
using PureHDF;
using PureHDF.Selections;

namespace GURU2.Data
{
    public static class ODIMHdf
    {
        /// <summary>
        /// Compared against eight stream bytes both by the offset probe and by the fallback byte
        /// scan in FindHDF5Signature.
        /// </summary>
        public static readonly byte[] HDF5Signature = { 137, 72, 68, 70, 13, 10, 26, 10 };
        /// <summary>
        /// Unix epoch in UTC, the base for FromEpoch and ToEpoch.
        /// </summary>
        public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public const int MaxTextPrefix = 1024;

        // -------- attributes --------

        public static object ReadAttribute(IH5Attribute attr)
        {
            // Returns a single string, long or double when the dataspace is scalar or holds
            // exactly one element, and the whole array otherwise. Any type class other than
            // string, variable-length, fixed-point or floating-point yields null.
            PureHDF.IH5DataType t = attr.Type;
            bool isScalar = attr.Space.Type == H5DataspaceType.Scalar;
            switch (t.Class)
            {
                case H5DataTypeClass.String:
                case H5DataTypeClass.VariableLength:
                {
                    // Fixed-length strings go through PureHDFText.ReadFixedStrings and
                    // variable-length ones through PureHDF's own reader. Both are then cut at the
                    // first NUL and trimmed.
                    string[] ss = t.Class == H5DataTypeClass.String
                        ? GURU.Core.IO.PureHDFText.ReadFixedStrings(attr)
                        : attr.Read<string[]>();
                    for (int i = 0; i < ss.Length; i++) ss[i] = CleanString(ss[i]);
                    // A one-element array ["DBZH"] comes back as the string "DBZH"; an empty
                    // scalar read gives "".
                    return isScalar || ss.Length == 1 ? (ss.Length > 0 ? ss[0] : "") : (object)ss;
                }
                case H5DataTypeClass.FixedPoint:
                {
                    // Big-endian integers are decoded from the raw bytes and all others are read
                    // with a typed array. Both paths widen every value to long.
                    long[] vs = PureHDFText.IsBigEndian(t)
                        ? DecodeIntegers(RawAttribute(attr), t.Size, t.FixedPoint.IsSigned, bigEndian: true)
                        : ReadIntegerAttribute(attr, t.Size, t.FixedPoint.IsSigned);
                    // The (object) casts let the conditional mix a boxed long with null; an empty
                    // numeric array yields null.
                    return isScalar || vs.Length == 1 ? (vs.Length > 0 ? (object)vs[0] : null) : (object)vs;
                }
                case H5DataTypeClass.FloatingPoint:
                {
                    // Four-byte floats are widened to double; every other size is read as
                    // double[].
                    double[] vs = PureHDFText.IsBigEndian(t)
                        ? DecodeFloats(RawAttribute(attr), t.Size, bigEndian: true)
                        : t.Size == 4
                            ? attr.Read<float[]>().Select(x => (double)x).ToArray()
                            : attr.Read<double[]>();
                    return isScalar || vs.Length == 1 ? (vs.Length > 0 ? (object)vs[0] : null) : (object)vs;
                }
            }
            return null;
        }

        /// <summary>Raw attribute bytes, cut to the attribute's data size.</summary>
        private static byte[] RawAttribute(IH5Attribute a)
        {
            // RawAttributeBytes may return null, which is turned into NotSupportedException. The
            // expected length is the element count times the element size, with a scalar counting
            // as one element: dims [3] of size 4 gives 12, so a 16-byte buffer is trimmed to 12.
            // Shorter buffers are kept, and the decoders read only whole elements.
            byte[] raw = PureHDFText.RawAttributeBytes(a);
            if (raw == null)
                throw new NotSupportedException("big-endian attribute and raw bytes unavailable");
            long expected = (a.Space.Type == H5DataspaceType.Scalar
                ? 1L
                : a.Space.Dimensions.Aggregate(1L, (x, y) => x * (long)y)) * a.Type.Size;
            if (raw.Length > expected) Array.Resize(ref raw, (int)expected); // drop any padding
            return raw;
        }

        /// <summary>
        /// Builds each value most significant byte first. For big-endian data src walks the bytes
        /// in order; for little-endian it mirrors them. Trailing bytes that do not fill a whole
        /// element are ignored because n = raw.Length / size.
        /// </summary>
        public static long[] DecodeIntegers(byte[] raw, int size, bool signed, bool bigEndian)
        {
            if (size != 1 && size != 2 && size != 4 && size != 8)
                throw new NotSupportedException("integer size " + size);
            var n = raw.Length / size;
            var r = new long[n];
            for (int i = 0; i < n; i++)
            {
                ulong u = 0;
                for (int k = 0; k < size; k++)
                {
                    int src = bigEndian ? k : size - 1 - k;
                    u = (u << 8) | raw[i * size + src];
                }
                // Sign extension for narrow signed types. With size 2 and big-endian bytes FF FE,
                // u is 0xFFFE; bit 15 is set, so every bit above 16 is filled in and the result is
                // -2.
                if (signed && size < 8)
                {
                    long sb = 1L << (size * 8 - 1);
                    if (((long)u & sb) != 0)
                        u |= ulong.MaxValue << (size * 8);
                }
                // Unsigned 8-byte values of 2^63 or more wrap to negative longs here;
                // ReadNumericDataset undoes this for its own big-endian path.
                r[i] = unchecked((long)u);
            }
            return r;
        }

        public static double[] DecodeFloats(byte[] raw, int size, bool bigEndian)
        {
            if (size != 4 && size != 8) throw new NotSupportedException("float size " + size);
            int n = raw.Length / size;
            var r = new double[n];
            var tmp = new byte[size];
            // A swap is needed only when the file's byte order differs from the host's, e.g.
            // big-endian data on a little-endian machine. tmp is reused for every element.
            bool swap = bigEndian == BitConverter.IsLittleEndian;
            for (int i = 0; i < n; i++)
            {
                Buffer.BlockCopy(raw, i * size, tmp, 0, size);
                if (swap) Array.Reverse(tmp);
                r[i] = size == 4 ? BitConverter.ToSingle(tmp, 0) : BitConverter.ToDouble(tmp, 0);
            }
            return r;
        }

        /// <summary>
        /// Little-endian integer attributes are read with PureHDF's typed reader matching the size
        /// and signedness, then widened to long.
        /// </summary>
        private static long[] ReadIntegerAttribute(IH5Attribute a, int size, bool signed)
        {
            switch (size)
            {
                case 1: return signed ? a.Read<sbyte[]>().Select(x => (long)x).ToArray()
                                      : a.Read<byte[]>().Select(x => (long)x).ToArray();
                case 2: return signed ? a.Read<short[]>().Select(x => (long)x).ToArray()
                                      : a.Read<ushort[]>().Select(x => (long)x).ToArray();
                case 4: return signed ? a.Read<int[]>().Select(x => (long)x).ToArray()
                                      : a.Read<uint[]>().Select(x => (long)x).ToArray();
                case 8: return signed ? a.Read<long[]>() : a.Read<ulong[]>().Select(x => (long)x).ToArray();
            }
            throw new NotSupportedException("integer size " + size);
        }

        // -------- datasets --------

        /// <summary>Read a numeric dataset as double[] (row-major), with its dims. Big-endian data is
        /// decoded from the raw bytes; other data is read directly.</summary>
        public static double[] ReadNumericDataset(IH5Dataset ds, out ulong[] dims)
        {
            // dims comes straight from the dataspace. The returned values are one flat array, so
            // for 2-D data element (r, c) sits at r * dims[1] + c.
            dims = ds.Space.Dimensions;
            var t = ds.Type;
            int size = t.Size;

            // Big-endian numbers bypass PureHDF's typed reads and are decoded from the dataset's
            // raw bytes.
            if ((t.Class == H5DataTypeClass.FixedPoint || t.Class == H5DataTypeClass.FloatingPoint) && PureHDFText.IsBigEndian(t))
            {
                byte[] raw = PureHDFText.RawDatasetBytes(ds);
                if (t.Class == H5DataTypeClass.FloatingPoint)
                    return DecodeFloats(raw, size, bigEndian: true);
                long[] iv = DecodeIntegers(raw, size, t.FixedPoint.IsSigned, bigEndian: true);
                var dv = new double[iv.Length];
                // DecodeIntegers wrapped unsigned 8-byte values of 2^63 or more into negative
                // longs. Casting back to ulong before widening restores them: long.MinValue
                // becomes 9223372036854775808 and then about 9.22e18 as a double.
                bool unsignedEight = size == 8 && !t.FixedPoint.IsSigned;
                for (int i = 0; i < iv.Length; i++)
                    dv[i] = unsignedEight ? unchecked((double)(ulong)iv[i]) : iv[i];
                return dv;
            }

            // Native-order integers are read as the matching typed array and converted element by
            // element through Widen.
            if (t.Class == H5DataTypeClass.FixedPoint)
            {
                bool signed = t.FixedPoint.IsSigned;
                switch (size)
                {
                    case 1:
                        if (signed) { sbyte[] r = ds.Read<sbyte[]>(); return Widen(r.Length, i => r[i]); }
                        else { byte[] r = ds.Read<byte[]>(); return Widen(r.Length, i => r[i]); }
                    case 2:
                        if (signed) { short[] r = ds.Read<short[]>(); return Widen(r.Length, i => r[i]); }
                        else { ushort[] r = ds.Read<ushort[]>(); return Widen(r.Length, i => r[i]); }
                    case 4:
                        if (signed) { int[] r = ds.Read<int[]>(); return Widen(r.Length, i => r[i]); }
                        else { uint[] r = ds.Read<uint[]>(); return Widen(r.Length, i => r[i]); }
                    case 8:
                        if (signed) { long[] r = ds.Read<long[]>(); return Widen(r.Length, i => r[i]); }
                        else { ulong[] r = ds.Read<ulong[]>(); return Widen(r.Length, i => r[i]); }
                }
            }
            else if (t.Class == H5DataTypeClass.FloatingPoint)
            {
                if (size == 4) { float[] r = ds.Read<float[]>(); return Widen(r.Length, i => r[i]); }
                if (size == 8) return ds.Read<double[]>();
            }
            // Reached for any other type class and for integer or float sizes not handled above.
            throw new NotSupportedException("Unsupported ODIM data type: " + t.Class + " size " + size);
        }

        /// <summary>
        /// The lambda indexes the typed array, so one helper serves every element type through its
        /// implicit conversion to double.
        /// </summary>
        private static double[] Widen(int n, Func<int, double> get)
        {
            var r = new double[n];
            for (int i = 0; i < n; i++) r[i] = get(i);
            return r;
        }

        /// <summary>
        /// Accepts the shapes ReadAttribute returns and takes the first element of a non-empty
        /// array. Strings are trimmed and parsed with the invariant culture, so " 0.5 " gives 0.5.
        /// Null, empty arrays, unparsable text and any other type return def.
        /// </summary>
        public static double ToDouble(object v, double def)
        {
            if (v == null) return def;
            if (v is double d) return d;
            if (v is long l) return l;
            if (v is double[] da && da.Length > 0) return da[0];
            if (v is long[] la && la.Length > 0) return la[0];
            if (v is string s && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double x))
                return x;
            return def;
        }

        /// <summary>
        /// Fixed-length HDF5 strings may carry NUL padding, so text is cut at the first NUL before
        /// trimming. Null becomes "".
        /// </summary>
        public static string CleanString(string s)
        {
            if (s == null) return "";
            int i = s.IndexOf('\0');
            return (i >= 0 ? s.Substring(0, i) : s).Trim();
        }

        // -------- HDF5 signature search --------

        public static bool HasHDF5Signature(Stream s) => FindHDF5Signature(s) >= 0;

        /// <summary>Offset of the HDF5 signature, looked for first at byte 0 and at 512 x 2^n bytes,
        /// then at any offset in the first KB; -1 when not found.</summary>
        public static long FindHDF5Signature(Stream s)
        {
            // Returns -1 for a null or non-seekable stream. The caller's position is restored in
            // the finally block on every exit.
            if (s == null || !s.CanSeek) return -1;
            long saved = s.Position;
            try
            {
                var buf = new byte[8];
                // Probes offsets 0, 512, 1024, 2048 and so on, each doubling the last, as long as
                // eight bytes fit in the stream. The size test runs after the read, so 1 MiB
                // passes and 2 MiB is still probed before the loop stops.
                for (long cand = 0; cand + 8 <= s.Length; cand = cand == 0 ? 512 : cand * 2)
                {
                    s.Position = cand;
                    if (s.Read(buf, 0, 8) == 8 && buf.SequenceEqual(HDF5Signature))
                        return cand;
                    if (cand > (1 << 20)) break;
                }
                // Fall back to a byte scan of the first KB for files with a garbage prefix.
                int span = (int)Math.Min(s.Length, 1024 + 8);
                // Reads up to 1032 bytes so that a signature starting anywhere in the first 1024
                // bytes fits completely. Shorter streams give a smaller span.
                var head = new byte[span];
                s.Position = 0;
                int got = 0, r;
                while (got < span && (r = s.Read(head, got, span - got)) > 0) got += r;
                // Starts at 1 because offset 0 was already probed. The first match wins and may
                // sit at a non-standard offset such as 37.
                for (int i = 1; i + 8 <= got; i++)
                {
                    if (head[i] != HDF5Signature[0]) continue;
                    bool ok = true;
                    for (int j = 1; j < 8 && ok; j++) ok = head[i + j] == HDF5Signature[j];
                    if (ok) return i;
                }
                return -1;
            }
            finally { s.Position = saved; }
        }

        /// <summary>
        /// Standard offsets are 0 or a power of two of at least 512; off &amp; (off - 1) is zero
        /// only for powers of two. 1536 &amp; 1535 = 1024, so 1536 is not standard.
        /// </summary>
        public static bool IsStandardSignatureOffset(long off) =>
            off == 0 || (off >= 512 && (off & (off - 1)) == 0);

        /// <summary>The HDF5 portion of a stream, suitable for PureHDF. Standard-offset files pass
        /// through unchanged; garbage-prefixed files are mapped to a 0-based window.</summary>
        public static Stream OpenableHDF5(Stream s, out long prefixBytes)
        {
            // Returns null when no signature is found. For a standard offset the caller's own
            // stream is rewound to 0 and returned itself, and prefixBytes stays 0.
            prefixBytes = 0;
            long off = FindHDF5Signature(s);
            if (off < 0) return null;
            if (IsStandardSignatureOffset(off))
            {
                s.Position = 0;
                return s;
            }
            prefixBytes = off;
            // A MemoryStream with an accessible buffer gets a non-writable view over the same
            // array starting at the signature, with no copying. The offset and length are cast to
            // int.
            if (s is MemoryStream ms && ms.TryGetBuffer(out ArraySegment<byte> seg))
                return new MemoryStream(seg.Array, seg.Offset + (int)off, (int)(ms.Length - off), false);
            // Any other stream is copied from the signature onward into a new MemoryStream that
            // starts at position 0. The source position is restored afterwards.
            long saved = s.Position;
            try
            {
                s.Position = off;
                var m = new MemoryStream((int)Math.Max(0, s.Length - off));
                s.CopyTo(m);
                m.Position = 0;
                return m;
            }
            finally { s.Position = saved; }
        }

        /// <summary>Short text of the first bytes of a garbage prefix, empty when there is none.</summary>
        public static string DescribePrefix(Stream s, long prefixBytes)
        {
            // Reads at most 80 bytes from the start of the stream, using only the count Read
            // actually returns. Bytes outside printable ASCII become spaces, runs of spaces
            // collapse and the ends are trimmed: "AB\r\n\0CD" gives "AB CD". The stream position
            // is restored.
            if (prefixBytes <= 0) return "";
            long saved = s.Position;
            try
            {
                var buf = new byte[Math.Min(prefixBytes, 80)];
                s.Position = 0;
                int n = s.Read(buf, 0, buf.Length);
                string t = new string(buf.Take(n).Select(c => c >= 32 && c < 127 ? (char)c : ' ').ToArray());
                return System.Text.RegularExpressions.Regex.Replace(t, " +", " ").Trim();
            }
            finally { s.Position = saved; }
        }

        // -------- date/time --------

        /// <summary>ODIM what/date (yyyyMMdd) and what/time (HHmmss) to UTC.
        /// Anything after the first six characters of the time is dropped.</summary>
        public static DateTime? ParseDateTime(string date, string time)
        {
            // Returns null for an empty date or unparsable text, and a missing time means
            // midnight. Time text is cut to six characters and right-padded with zeros: "120000.5"
            // becomes "120000" and "0930" becomes "093000".
            if (string.IsNullOrEmpty(date)) return null;
            date = date.Trim();
            time = string.IsNullOrEmpty(time) ? "000000" : time.Trim();
            if (time.Length > 6) time = time.Substring(0, 6);
            time = time.PadRight(6, '0');
            // AssumeUniversal with AdjustToUniversal keeps the digits as UTC; SpecifyKind then
            // marks the result's Kind as Utc explicitly.
            if (DateTime.TryParseExact(date + time, "yyyyMMddHHmmss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime dt))
                return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            return null;
        }

        /// <summary>
        /// FromEpoch rounds to the nearest 100 ns tick. ToEpoch subtracts Epoch regardless of
        /// t.Kind, since DateTime subtraction ignores Kind.
        /// </summary>
        public static DateTime FromEpoch(double seconds) => Epoch.AddTicks((long)Math.Round(seconds * 1e7));
        public static double ToEpoch(DateTime t) => (t - Epoch).TotalSeconds;
    }

    /// <summary>The what/source attribute: WMO=...,NOD=...,RAD=...,PLC=... and friends.</summary>
    public class ODIMSource
    {
        public readonly string Raw;
        /// <summary>
        /// Keys are matched case-insensitively, so "nod" and "NOD" refer to the same field.
        /// </summary>
        public readonly Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ODIMSource(string raw)
        {
            Raw = raw ?? "";
            // Each comma-separated part is split at its first ':'. Parts with no ':' or starting
            // with ':' are skipped, later duplicates are ignored, and a value keeps any further
            // colons: "A:1,B:x:y,A:2" gives A=1 and B=x:y.
            foreach (var part in Raw.Split(','))
            {
                int i = part.IndexOf(':');
                if (i <= 0) continue;
                string k = part.Substring(0, i).Trim(), v = part.Substring(i + 1).Trim();
                if (k.Length > 0 && !Fields.ContainsKey(k)) Fields[k] = v; // keep first
            }
        }

        /// <summary>
        /// Null when the key is absent; present but empty values come back as "".
        /// </summary>
        public string Get(string key) => Fields.TryGetValue(key, out string v) ? v : null;

        public string WMO { get { return Get("WMO"); } }
        public string WIGOS { get { return Get("WIGOS"); } }
        public string RAD { get { return Get("RAD"); } }
        public string NOD { get { return Get("NOD"); } }
        public string PLC { get { return Get("PLC"); } }
        public string ORG { get { return Get("ORG"); } }
        public string CTY { get { return Get("CTY"); } }
        public string CMT { get { return Get("CMT"); } }

        /// <summary>The first usable identifier of the radar, "ODIM" when there is none.</summary>
        public string BestName
        {
            get
            {
                // Keys are tried in this priority order. Empty values and the placeholders "00000"
                // and "0" are passed over.
                foreach (string k in new[] { "NOD", "RAD", "PLC", "WMO", "WIGOS", "ORG", "CMT" })
                {
                    string v = Get(k);
                    if (!string.IsNullOrEmpty(v) && v != "00000" && v != "0") return v;
                }
                return "ODIM";
            }
        }

        /// <summary>The leading alphanumeric token of a file name ("nostr_2024...", "dewrad_2024..."),
        /// or null when there is none.</summary>
        public static string NameFromFileName(string fileName)
        {
            // The file name is cut at the first of _ @ . - or space. A name that starts with one
            // of these is kept whole and then fails the letter-or-digit check. The result must be
            // 2 to 12 letters or digits with at least one letter: "ab12_x.h5" gives "ab12", while
            // "2024_x" gives null.
            if (string.IsNullOrEmpty(fileName)) return null;
            string name = Path.GetFileName(fileName);
            int cut = name.IndexOfAny(new[] { '_', '@', '.', '-', ' ' });
            string prefix = cut > 0 ? name.Substring(0, cut) : name;
            if (prefix.Length < 2 || prefix.Length > 12) return null;
            if (!prefix.Any(char.IsLetter)) return null;
            if (!prefix.All(char.IsLetterOrDigit)) return null;
            return prefix;
        }
    }

    /// <summary>A quality dataset attached to a quantity or dataset group.</summary>
    public class ODIMQuality
    {
        public string Path;
        public string Task;
        public ODIMAttributes What;
        public ODIMAttributes How;
        /// <summary>
        /// Defaults 1 and 0 leave stored values unchanged under ODIM's offset + gain × value
        /// scaling.
        /// </summary>
        public double Gain = 1.0;
        public double Offset = 0.0;
        public float[][] Values;
    }

    /// <summary>One quantity of one dataset: DBZH, VRADH, ...</summary>
    public class ODIMMoment
    {
        public string Path;                    // /dataset1/data2
        public string Quantity;                // DBZH, VRADH, ...
        public string Units;
        public double Gain = 1.0;
        public double Offset = 0.0;
        /// <summary>
        /// NaN means no nodata or undetect code has been set.
        /// </summary>
        public double NoData = double.NaN;
        public double Undetect = double.NaN;
        public int Rows;
        public int Columns;
        public string StorageType;
        public float[][] Data;
        public List<ODIMQuality> Quality = new List<ODIMQuality>();
        public ODIMAttributes What;
        public ODIMAttributes How;

        /// <summary>
        /// An estimate of Rows × Columns four-byte floats, taken whenever Data is non-null rather
        /// than measured from the jagged arrays.
        /// </summary>
        public long GetDataMemoryBytes() => Data != null ? (long)Rows * Columns * 4L : 0;

        public override string ToString()
        {
            return $"{Quantity} [{Rows}x{Columns}] {StorageType} gain={Gain} offset={Offset}";
        }
    }

    /// <summary>One polar dataset group of a /dataset1.../ structure.</summary>
    public class ODIMPolarScan
    {
        public int DatasetIndex;               // N of /dataset<N>
        public string Path;                    // /dataset1
        public string Product;
        public ODIMScanMode ScanMode;

        public double ElevationAngle;          // degrees
        /// <summary>
        /// NaN marks angles the file did not supply.
        /// </summary>
        public double AzimuthAngle = double.NaN;   // degrees
        public double SectorStartAz = double.NaN;
        public double SectorStopAz = double.NaN;
        public bool Clockwise = true;

        public int NRays;
        public int NBins;
        public double RangeStartM;
        public double RangeScaleM;
        public int A1Gate;

        public bool IsSector;

        public DateTime StartTime;             // UTC
        public DateTime EndTime;               // UTC
        public double[] RayAzimuth;            // per ray, deg
        public double[] RayElevation;          // per ray, deg
        public DateTime[] RayTime;             // per ray, UTC

        public bool RayAnglesFromFile;
        public bool RayTimesFromFile;

        public double NyquistVelocity = double.NaN;
        public double HighPRF = double.NaN;
        public double LowPRF = double.NaN;
        public double UnambiguousRangeM = double.NaN;
        public List<ODIMMoment> Moments = new List<ODIMMoment>();
        public List<ODIMQuality> Quality = new List<ODIMQuality>();

        public ODIMAttributes What;
        public ODIMAttributes Where;
        public ODIMAttributes How;

        /// <summary>
        /// Start of range plus half a bin: 0 m with 500 m bins gives 250 m.
        /// </summary>
        public double RangeToFirstGateCenterM => RangeStartM + RangeScaleM / 2.0;

        /// <summary>0..N-1 in ray-time order; identity when ray times are missing.</summary>
        public int[] RowsInTimeOrder()
        {
            // Array.Sort permutes idx together with the tick keys, so idx[0] is the row of the
            // earliest ray: ticks [30, 10, 20] give [1, 2, 0]. The sort is not stable, so rays
            // with equal times may come out in any order.
            var idx = Enumerable.Range(0, NRays).ToArray();
            if (RayTime != null)
            {
                Array.Sort(RayTime.Select(t => t.Ticks).ToArray(), idx);
            }
            return idx;
        }

        /// <summary>
        /// Case-insensitive match on Quantity; returns the first match, or null when there is none.
        /// </summary>
        public ODIMMoment GetMoment(string quantity) =>
            Moments.FirstOrDefault(m => string.Equals(m.Quantity, quantity, StringComparison.OrdinalIgnoreCase));

        public override string ToString()
        {
            // Only the elevation is formatted with the invariant culture; the other numbers follow
            // the current culture.
            return $"dataset{DatasetIndex} {ScanMode} el={ElevationAngle.ToString("0.00", CultureInfo.InvariantCulture)} " +
                   $"rays={NRays} bins={NBins} r0={RangeStartM}m dr={RangeScaleM}m " +
                   $"moments={string.Join(",", Moments.Select(m => m.Quantity))}";
        }
    }

    /// <summary>One gridded dataset group of /dataset1.../, e.g. product=CAPPI / PCAPPI.
    /// The CAPPI height is the product parameter.</summary>
    public class ODIMCartesianProduct
    {
        public int DatasetIndex;
        public string Path;                    // /dataset1
        public string Product;                 // CAPPI, PCAPPI
        public string ProductName;

        public string ProjDef;
        public int XSize;
        public int YSize;
        public double XScale;
        public double YScale;
        public double ProductParameter = double.NaN;

        public double LL_Lon, LL_Lat;
        public double UL_Lon, UL_Lat;
        public double UR_Lon, UR_Lat;
        public double LR_Lon, LR_Lat;

        public DateTime StartTime;
        public DateTime EndTime;

        public List<ODIMMoment> Moments = new List<ODIMMoment>();

        public ODIMAttributes What;
        public ODIMAttributes Where;
        public ODIMAttributes How;

        /// <summary>
        /// The comparison is case-sensitive; any other product yields NaN.
        /// </summary>
        public double LayerHeightM => Product == "CAPPI" || Product == "PCAPPI" ? ProductParameter : double.NaN;

        public override string ToString()
        {
            return $"dataset{DatasetIndex} {Product} {XSize}x{YSize} @{XScale}x{YScale} prodpar={ProductParameter} " +
                   $"moments={string.Join(",", Moments.Select(m => m.Quantity))}";
        }
    }
}
