/*
 * Opens a netCDF file read-only and presents its dimensions, global attributes and variables in
 * one model for both encodings. Open sniffs the first bytes and either parses the classic header,
 * walking dimension, attribute and variable lists on the FileStream, or hands the path to PureHDF,
 * mapping dimension-scale datasets to dimensions and the other root datasets to variables. Each
 * NcVariable gets reader delegates that capture this object's stream or dataset, so values are
 * read only when a caller asks. Recoverable problems, such as missing records or unreadable
 * attributes, go to Warnings instead of throwing.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using PureHDF;
using PureHDF.VOL.Native;

namespace GURU.Core.IO.NetCDF
{
    /// <summary>
    /// A read-only netCDF file: classic (CDF-1, CDF-2) or netCDF-4 (HDF5, root group). Headers
    /// are read on Open; variable data is read when asked for, so the file stays open until
    /// Dispose.
    /// </summary>
    public sealed class NetCDFFile : IDisposable
    {
        private static readonly byte[] HDF5Signature = { 137, 72, 68, 70, 13, 10, 26, 10 };
        /// <summary>
        /// Dimension scales whose NAME attribute begins with this text only carry a dimension, so
        /// they are added to the dimensions but not to the variables.
        /// </summary>
        private const string DimensionOnly = "This is a netCDF dimension but not a netCDF variable";

        private readonly string path;
        private readonly List<NcDimension> dimensions = new List<NcDimension>();
        private readonly List<NcVariable> variables = new List<NcVariable>();
        private readonly List<string> warnings = new List<string>();
        /// <summary>
        /// After Open, only one of stream and h5 is set: stream for classic files, h5 for HDF5.
        /// </summary>
        private FileStream stream;
        private NativeFile h5;

        public NcAttributeCollection Attributes { get; private set; }
        public NcGroup Root { get; }
        public IReadOnlyList<NcVariable> Variables { get { return variables; } }
        public IEnumerable<string> Warnings { get { return warnings; } }

        private NetCDFFile(string path)
        {
            this.path = path;
            Root = new NcGroup(dimensions);
        }

        /// <summary>
        /// Opens a netCDF file; throws InvalidDataException when the file is neither classic
        /// netCDF nor HDF5.
        /// </summary>
        public static NetCDFFile Open(string path)
        {
            var f = new NetCDFFile(path);
            try
            {
                f.stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                byte[] magic = new byte[8];
                // Read may return fewer than 8 bytes for a short file, so each test checks n
                // before looking at the bytes.
                int n = f.stream.Read(magic, 0, 8);
                if (n >= 4 && magic[0] == 'C' && magic[1] == 'D' && magic[2] == 'F' && (magic[3] == 1 || magic[3] == 2))
                    f.ReadClassic(magic[3]);
                else if (n == 8 && magic.SequenceEqual(HDF5Signature))
                {
                    // PureHDF opens the path itself, so the sniffing stream is closed rather than
                    // kept.
                    f.stream.Dispose();
                    f.stream = null;
                    f.ReadHdf5();
                }
                else if (n >= 4 && magic[0] == 'C' && magic[1] == 'D' && magic[2] == 'F')
                    throw new InvalidDataException(Path.GetFileName(path) + ": netCDF format version " + magic[3] + " is not supported");
                else
                    throw new InvalidDataException(Path.GetFileName(path) + " is not a netCDF file");
            }
            catch
            {
                // Any failure, a malformed header included, releases the handles before the
                // exception propagates, so a caller never receives a half-built object.
                f.Dispose();
                throw;
            }
            return f;
        }

        /// <summary>A global attribute as text, or null when absent.</summary>
        public string GetText(string name)
        {
            NcAttribute a = Attributes[name];
            return a == null ? null : a.GetString();
        }

        /// <summary>The variable of that name, or null.</summary>
        public NcVariable Variable(string name)
        {
            // Linear search returning the first variable whose name matches exactly, case
            // included.
            return variables.FirstOrDefault(v => v.Name == name);
        }

        public NcVariable RequireVariable(string name)
        {
            NcVariable v = Variable(name);
            if (v == null)
                throw new KeyNotFoundException("variable '" + name + "' not found in " + Path.GetFileName(path));
            return v;
        }

        public void Dispose()
        {
            if (stream != null) stream.Dispose();
            if (h5 != null) h5.Dispose();
            // Nulling both fields makes a repeated Dispose do nothing.
            stream = null;
            h5 = null;
        }

        // -------- classic format (big-endian; CDF-2 has 64-bit variable offsets) --------

        private const int NC_DIMENSION = 10, NC_VARIABLE = 11, NC_ATTRIBUTE = 12;

        private void ReadClassic(int version)
        {
            // Skips the four magic bytes; numrecs is read as unsigned, so the all-ones streaming
            // marker becomes uint.MaxValue rather than -1.
            stream.Position = 4;
            long numrecs = (uint)ReadInt();
            NcDimension recordDim = null;

            int count = ReadListHeader(NC_DIMENSION);
            for (int i = 0; i < count; i++)
            {
                string name = ReadName();
                int length = ReadInt();
                var d = new NcDimension(name, length);
                // The header gives the record dimension a length of 0; its real length is set from
                // numrecs further down.
                if (length == 0) recordDim = d;
                dimensions.Add(d);
            }
            Attributes = ReadClassicAttributes();

            var layouts = new List<ClassicLayout>();
            count = ReadListHeader(NC_VARIABLE);
            for (int i = 0; i < count; i++)
            {
                var l = new ClassicLayout();
                l.Name = ReadName();
                int rank = ReadInt();
                l.Dimensions = new NcDimension[rank];
                for (int k = 0; k < rank; k++)
                {
                    int id = ReadInt();
                    if (id < 0 || id >= dimensions.Count)
                        throw new InvalidDataException(l.Name + ": dimension id " + id + " out of range");
                    l.Dimensions[k] = dimensions[id];
                }
                l.Attributes = ReadClassicAttributes();
                l.Type = ReadType();
                ReadInt(); // vsize: recomputed below, since it cannot hold sizes over 4 GiB
                l.Begin = version == 1 ? (uint)ReadInt() : ReadLong();
                // A variable is a record variable when its first dimension is the record
                // dimension; Bytes is then one record's slice, skipping that dimension. A float
                // variable over (time, 3, 5) has Bytes = 3 * 5 * 4 = 60.
                l.IsRecord = rank > 0 && l.Dimensions[0] == recordDim;
                long n = 1;
                for (int k = l.IsRecord ? 1 : 0; k < rank; k++) n *= l.Dimensions[k].Length;
                l.Bytes = n * NcTypes.Size(l.Type);
                layouts.Add(l);
            }

            // Records hold every record variable, each padded to 4 bytes, except that a lone
            // record variable is not padded.
            var records = layouts.Where(l => l.IsRecord).ToList();
            // Record variables of 6 and 4 bytes give 8 + 4 = 12 bytes per record, while a lone
            // 6-byte record variable gives 6.
            long recordSize = records.Count == 1 ? records[0].Bytes : records.Sum(l => (l.Bytes + 3) & ~3L);
            if (records.Count > 0 && recordSize > 0)
            {
                // A streamed file (numrecs all ones) or a file cut short holds fewer records.
                long first = records.Min(l => l.Begin);
                // Records present are counted from the earliest record variable's offset: a
                // 1000-byte file with first = 400 and recordSize 12 holds 50.
                long present = Math.Max(0, (stream.Length - first) / recordSize);
                if (numrecs == uint.MaxValue) numrecs = present;
                else if (numrecs > present)
                {
                    warnings.Add(Path.GetFileName(path) + ": " + numrecs + " records in the header, " + present + " in the file");
                    numrecs = present;
                }
            }
            if (recordDim != null) recordDim.Length = numrecs;

            foreach (ClassicLayout l in layouts)
            {
                ClassicLayout layout = l;
                // Record variables read numrecs slices, others their one block; elements divides
                // back by the type size, so it counts values, not bytes.
                long n = layout.IsRecord ? numrecs : 1;
                long elements = n * layout.Bytes / NcTypes.Size(layout.Type);
                bool unsigned = NcVariable.IsUnsigned(layout.Type, layout.Attributes);
                // Each delegate captures this iteration's layout and record count plus the shared
                // recordSize, and reads from the stream only when invoked.
                Func<byte[]> raw = () => ReadClassicData(layout, n, recordSize);
                // Char variables get only a text reader decoding one byte per character as
                // Latin-1, other types only a numeric reader; classic files have no string type,
                // so the string reader is null.
                variables.Add(new NcVariable(layout.Name, layout.Type, layout.Dimensions, elements, layout.Attributes,
                    layout.Type == NcType.Char ? null : (Func<double[]>)(() => DecodeBigEndian(raw(), layout.Type, unsigned)),
                    layout.Type == NcType.Char ? () => Encoding.Latin1.GetChars(raw()) : (Func<char[]>)null,
                    null));
            }
        }

        private class ClassicLayout
        {
            public string Name;
            public NcType Type;
            public NcDimension[] Dimensions;
            public NcAttributeCollection Attributes;
            public long Begin, Bytes;
            public bool IsRecord;
        }

        private byte[] ReadClassicData(ClassicLayout l, long records, long recordSize)
        {
            // Record slices sit recordSize apart from Begin and are packed back to back into b; a
            // non-record variable is a single read of Bytes at Begin.
            byte[] b = new byte[records * l.Bytes];
            for (long r = 0; r < records; r++)
            {
                stream.Position = l.Begin + (l.IsRecord ? r * recordSize : 0);
                stream.ReadExactly(b, (int)(r * l.Bytes), (int)l.Bytes);
            }
            return b;
        }

        private NcAttributeCollection ReadClassicAttributes()
        {
            var attributes = new NcAttributeCollection();
            int count = ReadListHeader(NC_ATTRIBUTE);
            for (int i = 0; i < count; i++)
            {
                string name = ReadName();
                NcType type = ReadType();
                int n = ReadInt();
                // Values are padded to a 4-byte boundary; char attributes become UTF-8 text and
                // all others numbers decoded as signed.
                byte[] b = ReadPadded((long)n * NcTypes.Size(type));
                attributes.Add(name, type == NcType.Char
                    ? new NcAttribute(Encoding.UTF8.GetString(b))
                    : new NcAttribute(DecodeBigEndian(b, type, false)));
            }
            return attributes;
        }

        /// <summary>Element count of a dimension, attribute or variable list; 0 when ABSENT.</summary>
        private int ReadListHeader(int tag)
        {
            int t = ReadInt();
            int n = ReadInt();
            // ABSENT is written as two zero words; otherwise the tag must match the expected list
            // kind, and the error reports the offset where the tag began.
            if (t == 0 && n == 0) return 0;
            if (t != tag || n < 0)
                throw new InvalidDataException(Path.GetFileName(path) + ": bad netCDF header at byte " + (stream.Position - 8));
            return n;
        }

        private NcType ReadType()
        {
            int t = ReadInt();
            // Only codes 1 to 6 are accepted and the value is cast straight to NcType, so those
            // enum values must equal the classic header codes.
            if (t < 1 || t > 6)
                throw new InvalidDataException(Path.GetFileName(path) + ": bad netCDF type " + t);
            return (NcType)t;
        }

        private string ReadName()
        {
            int n = ReadInt();
            // Bounding the length by the file size keeps a corrupt header from requesting an
            // enormous allocation.
            if (n < 0 || n > stream.Length)
                throw new InvalidDataException(Path.GetFileName(path) + ": bad netCDF name length " + n);
            return Encoding.UTF8.GetString(ReadPadded(n));
        }

        private byte[] ReadPadded(long n)
        {
            byte[] b = new byte[n];
            stream.ReadExactly(b, 0, b.Length);
            // Skips to the next multiple of four: n = 5 skips 3 bytes, n = 8 skips none.
            stream.Position += (4 - n % 4) % 4;
            return b;
        }

        private int ReadInt()
        {
            Span<byte> b = stackalloc byte[4];
            stream.ReadExactly(b);
            return BinaryPrimitives.ReadInt32BigEndian(b);
        }

        private long ReadLong()
        {
            Span<byte> b = stackalloc byte[8];
            stream.ReadExactly(b);
            return BinaryPrimitives.ReadInt64BigEndian(b);
        }

        private static double[] DecodeBigEndian(byte[] b, NcType type, bool unsigned)
        {
            int size = NcTypes.Size(type);
            // Trailing bytes short of a whole value are dropped by the integer division; char data
            // never reaches this method, and a type not listed leaves its values at 0.
            var v = new double[b.Length / size];
            for (int i = 0; i < v.Length; i++)
            {
                ReadOnlySpan<byte> s = new ReadOnlySpan<byte>(b, i * size, size);
                switch (type)
                {
                    // For one-byte types the element index equals the byte index, so b[i] is read
                    // directly; unsigned reinterprets the same bits, so byte 0xFF is 255 instead
                    // of -1.
                    case NcType.Byte: v[i] = unsigned ? b[i] : (sbyte)b[i]; break;
                    case NcType.Short: v[i] = unsigned ? BinaryPrimitives.ReadUInt16BigEndian(s) : BinaryPrimitives.ReadInt16BigEndian(s); break;
                    case NcType.Int: v[i] = unsigned ? BinaryPrimitives.ReadUInt32BigEndian(s) : BinaryPrimitives.ReadInt32BigEndian(s); break;
                    case NcType.Float: v[i] = BinaryPrimitives.ReadSingleBigEndian(s); break;
                    case NcType.Double: v[i] = BinaryPrimitives.ReadDoubleBigEndian(s); break;
                }
            }
            return v;
        }

        // -------- netCDF-4 (HDF5 through PureHDF): root group only --------

        private void ReadHdf5()
        {
            h5 = H5File.OpenRead(path);
            // Global attributes get an empty warning prefix; only the root group's children are
            // considered below.
            Attributes = ReadHdf5Attributes(h5, "");
            List<IH5Dataset> datasets = h5.Children().OfType<IH5Dataset>().ToList();

            // Dimensions are the dimension scales; a scale's length is its current size.
            var scales = new Dictionary<string, NcDimension>();
            foreach (IH5Dataset ds in datasets.Where(IsDimensionScale))
            {
                // A scale's current first extent becomes the dimension length; a scalar scale
                // gives 0.
                var d = new NcDimension(ds.Name, ds.Space.Rank > 0 ? (long)ds.Space.Dimensions[0] : 0);
                scales[ds.Name] = d;
                dimensions.Add(d);
            }

            foreach (IH5Dataset ds in datasets)
            {
                bool scale = IsDimensionScale(ds);
                if (scale && ds.AttributeExists("NAME") && ReadHdf5Text(ds.Attribute("NAME")).StartsWith(DimensionOnly, StringComparison.Ordinal))
                    continue;
                NcType? type = Hdf5Type(ds.Type);
                if (type == null)
                {
                    warnings.Add(ds.Name + ": HDF5 type " + ds.Type.Class + " is not read");
                    continue;
                }
                ulong[] shape = ds.Space.Dimensions;
                NcDimension[] dims = new NcDimension[shape.Length];
                // A one-dimensional scale uses its own dimension; other datasets resolve each axis
                // through the first object reference in DIMENSION_LIST, matched by root-relative
                // name against the scales.
                if (scale && shape.Length == 1)
                    dims[0] = scales[ds.Name];
                else if (ds.AttributeExists("DIMENSION_LIST"))
                {
                    NativeObjectReference1[][] refs = ds.Attribute("DIMENSION_LIST").Read<NativeObjectReference1[][]>();
                    for (int k = 0; k < dims.Length; k++)
                    {
                        string name = k < refs.Length && refs[k].Length > 0 ? h5.Get(refs[k][0]).Name.TrimStart('/') : null;
                        if (name == null || !scales.TryGetValue(name, out dims[k]))
                        {
                            warnings.Add(ds.Name + ": dimension " + k + " has no dimension scale in the root group");
                            // A missing reference or scale is warned about and replaced by a
                            // placeholder with the dataset's own extent on that axis, so the
                            // variable keeps one dimension per axis.
                            dims[k] = new NcDimension(name ?? "phony_dim_" + k, (long)shape[k]);
                        }
                    }
                }
                else
                {
                    for (int k = 0; k < dims.Length; k++)
                        dims[k] = new NcDimension("phony_dim_" + k, (long)shape[k]);
                }

                NcAttributeCollection attributes = ReadHdf5Attributes(ds, ds.Name + ": ");
                NcType t = type.Value;
                // The element count is the product of the extents, 1 for a scalar dataset with no
                // axes.
                long count = shape.Aggregate(1L, (a, b) => a * (long)b);
                bool unsigned = NcVariable.IsUnsigned(t, attributes);
                IH5Dataset dataset = ds;
                // Exactly one reader matches the type: numeric types read as doubles, one-byte
                // strings become one char each ('\0' for an empty element), and longer strings are
                // returned unchanged.
                variables.Add(new NcVariable(ds.Name, t, dims, count, attributes,
                    NcTypes.IsNumeric(t) ? () => ReadHdf5Numbers(dataset, t, unsigned) : (Func<double[]>)null,
                    t == NcType.Char ? () => dataset.Read<string[]>().Select(c => c.Length > 0 ? c[0] : '\0').ToArray() : (Func<char[]>)null,
                    t == NcType.String ? () => dataset.Read<string[]>() : (Func<string[]>)null));
            }
        }

        private static bool IsDimensionScale(IH5Dataset ds)
        {
            return ds.AttributeExists("CLASS") && ReadHdf5Text(ds.Attribute("CLASS")) == "DIMENSION_SCALE";
        }

        /// <summary>A one-byte string is netCDF char; longer and variable-length strings are netCDF string.</summary>
        private static NcType? Hdf5Type(IH5DataType t)
        {
            // Fixed-point and floating types map by signedness and byte size; any other size gives
            // null, so that dataset or attribute is skipped.
            switch (t.Class)
            {
                case H5DataTypeClass.FixedPoint:
                    bool signed = t.FixedPoint.IsSigned;
                    switch (t.Size)
                    {
                        case 1: return signed ? NcType.Byte : NcType.UByte;
                        case 2: return signed ? NcType.Short : NcType.UShort;
                        case 4: return signed ? NcType.Int : NcType.UInt;
                        case 8: return signed ? NcType.Int64 : NcType.UInt64;
                    }
                    return null;
                case H5DataTypeClass.FloatingPoint:
                    return t.Size == 4 ? NcType.Float : t.Size == 8 ? NcType.Double : (NcType?)null;
                case H5DataTypeClass.String:
                    return t.Size == 1 ? NcType.Char : NcType.String;
                case H5DataTypeClass.VariableLength:
                    // Variable-length data built on references, as in DIMENSION_LIST, is dropped;
                    // other variable-length data is treated as strings.
                    return t.VariableLength.BaseType.Class == H5DataTypeClass.Reference ? (NcType?)null : NcType.String;
            }
            return null;
        }

        /// <summary>
        /// Text and numeric attributes; others (references, compounds) are left out. An attribute
        /// PureHDF cannot read is left out with a warning.
        /// </summary>
        private NcAttributeCollection ReadHdf5Attributes(IH5Object o, string where)
        {
            var attributes = new NcAttributeCollection();
            foreach (IH5Attribute a in o.Attributes())
            {
                NcType? type = Hdf5Type(a.Type);
                // Null dataspaces carry no value and are skipped silently, as are types Hdf5Type
                // does not map.
                if (type == null || a.Space.Type == H5DataspaceType.Null) continue;
                try
                {
                    // Numeric attributes are read without the unsigned reinterpretation that
                    // variable data may get.
                    attributes.Add(a.Name, NcTypes.IsNumeric(type.Value)
                        ? new NcAttribute(ReadHdf5Numbers(a, type.Value, false))
                        : new NcAttribute(ReadHdf5Text(a)));
                }
                catch (Exception ex)
                {
                    warnings.Add(where + "attribute " + a.Name + " not read: " + ex.Message);
                }
            }
            return attributes;
        }

        private static string ReadHdf5Text(IH5Attribute a)
        {
            // Fixed-length strings come back padded with NUL characters, which are trimmed;
            // several strings are joined, so {"a", "b"} becomes "a, b".
            return string.Join(", ", a.Read<string[]>().Select(s => s.TrimEnd('\0')));
        }

        private static double[] ReadHdf5Numbers(IH5Attribute a, NcType t, bool unsigned)
        {
            return ReadNumbers(t, unsigned, new AttributeSource(a));
        }

        private static double[] ReadHdf5Numbers(IH5Dataset ds, NcType t, bool unsigned)
        {
            return ReadNumbers(t, unsigned, new DatasetSource(ds));
        }

        /// <summary>
        /// Lets one ReadNumbers serve both attributes and datasets, which expose Read separately.
        /// </summary>
        private interface ISource
        {
            T[] Read<T>();
        }

        private class AttributeSource : ISource
        {
            private readonly IH5Attribute a;
            public AttributeSource(IH5Attribute a) { this.a = a; }
            public T[] Read<T>() { return a.Read<T[]>(); }
        }

        private class DatasetSource : ISource
        {
            private readonly IH5Dataset ds;
            public DatasetSource(IH5Dataset ds) { this.ds = ds; }
            public T[] Read<T>() { return ds.Read<T[]>(); }
        }

        /// <summary>Reads as the stored type (or its unsigned twin) and widens to double.</summary>
        private static double[] ReadNumbers(NcType t, bool unsigned, ISource s)
        {
            switch (t)
            {
                // With unsigned set, a signed type is read through its unsigned twin of the same
                // width, so a stored short of -1 becomes 65535.
                case NcType.Byte: return unsigned ? Widen(s.Read<byte>()) : Widen(s.Read<sbyte>());
                case NcType.UByte: return Widen(s.Read<byte>());
                case NcType.Short: return unsigned ? Widen(s.Read<ushort>()) : Widen(s.Read<short>());
                case NcType.UShort: return Widen(s.Read<ushort>());
                case NcType.Int: return unsigned ? Widen(s.Read<uint>()) : Widen(s.Read<int>());
                case NcType.UInt: return Widen(s.Read<uint>());
                case NcType.Int64: return unsigned ? Widen(s.Read<ulong>()) : Widen(s.Read<long>());
                case NcType.UInt64: return Widen(s.Read<ulong>());
                case NcType.Float: return Widen(s.Read<float>());
                default: return s.Read<double>();
            }
        }

        private static double[] Widen<T>(T[] a) where T : INumberBase<T>
        {
            // CreateTruncating converts each value to double; 64-bit integers beyond 2^53 lose
            // low-order digits on the way.
            return Array.ConvertAll(a, x => double.CreateTruncating(x));
        }
    }
}
