// Stand-in for Microsoft.Research.Science.Data (SDS) and its NetCDF4 provider (not served here):
// reads NetCDF-4 files, which are HDF5, through PureHDF. Values come back as stored (no scale_factor or
// add_offset applied: the callers unpack them). NetCDF-3 classic files are not read.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using PureHDF;
using PureHDF.VOL.Native;

namespace Microsoft.Research.Science.Data
{
    public enum ResourceOpenMode
    {
        ReadOnly
    }

    public struct Dimension
    {
        internal Dimension(int length)
        {
            Length = length;
        }

        public int Length { get; }
    }

    public class ReadOnlyDimensionList : ReadOnlyCollection<Dimension>
    {
        internal ReadOnlyDimensionList(IList<Dimension> list) : base(list) { }
    }

    public class MetadataDictionary
    {
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        // HDF5 attributes the netCDF-4 format uses for its own bookkeeping; netCDF hides them.
        private static readonly HashSet<string> Hidden = new HashSet<string>
        {
            "CLASS", "NAME", "DIMENSION_LIST", "REFERENCE_LIST", "_Netcdf4Dimid", "_Netcdf4Coordinates", "_NCProperties", "_nc3_strict", "_IsNetcdf4"
        };

        internal MetadataDictionary(IH5Object owner)
        {
            foreach (IH5Attribute attribute in owner.Attributes())
            {
                if (!Hidden.Contains(attribute.Name))
                    entries[attribute.Name] = ReadAttribute(attribute);
            }
        }

        public object this[string key] { get { return entries[key]; } }

        public Dictionary<string, object> AsDictionary()
        {
            return new Dictionary<string, object>(entries);
        }

        // A single value is boxed as its own CLR type (float, short, string, ...); longer lists stay arrays.
        private static object ReadAttribute(IH5Attribute attribute)
        {
            Array values = Values.Read(attribute, attribute.Type);
            if (values is sbyte[] chars && attribute.Type.Class == H5DataTypeClass.String)
                return new string(chars.Select(c => (char)(byte)c).ToArray()).TrimEnd('\0');
            return values.Length == 1 ? values.GetValue(0) : values;
        }
    }

    public class Variable
    {
        private readonly IH5Dataset dataset;

        internal Variable(IH5Dataset dataset, string name, int id)
        {
            this.dataset = dataset;
            Name = name;
            ID = id;
            Metadata = new MetadataDictionary(dataset);
            ulong[] dims = dataset.Space.Type == H5DataspaceType.Scalar ? new ulong[0] : dataset.Space.Dimensions;
            Dimensions = new ReadOnlyDimensionList(dims.Select(d => new Dimension((int)d)).ToList());
        }

        public string Name { get; }

        public int ID { get; }

        public MetadataDictionary Metadata { get; }

        public ReadOnlyDimensionList Dimensions { get; }

        public object MissingValue { get; set; }

        /// <summary>CLR element type; netCDF char is sbyte.</summary>
        public Type TypeOfData { get { return Values.ElementType(dataset.Type); } }

        /// <summary>All values, as an array of rank Dimensions.Count (a scalar as one element); numbers and chars.</summary>
        public Array GetData()
        {
            Array flat = Values.Read(dataset, dataset.Type);
            if (Dimensions.Count < 2)
                return flat;
            Array shaped = Array.CreateInstance(flat.GetType().GetElementType(), Dimensions.Select(d => d.Length).ToArray());
            Buffer.BlockCopy(flat, 0, shaped, 0, Buffer.ByteLength(flat));
            return shaped;
        }
    }

    public class ReadOnlyVariableCollection : ReadOnlyCollection<Variable>
    {
        internal ReadOnlyVariableCollection(IList<Variable> list) : base(list) { }

        public Variable GetByID(int id)
        {
            Variable variable = this.FirstOrDefault(v => v.ID == id);
            if (variable == null)
                throw new KeyNotFoundException("No variable with ID " + id);
            return variable;
        }
    }

    internal static class Values
    {
        internal static Type ElementType(IH5DataType type)
        {
            switch (type.Class)
            {
                case H5DataTypeClass.FixedPoint:
                    bool signed = type.FixedPoint.IsSigned;
                    switch (type.Size)
                    {
                        case 1: return signed ? typeof(sbyte) : typeof(byte);
                        case 2: return signed ? typeof(short) : typeof(ushort);
                        case 4: return signed ? typeof(int) : typeof(uint);
                        case 8: return signed ? typeof(long) : typeof(ulong);
                    }
                    break;
                case H5DataTypeClass.FloatingPoint:
                    if (type.Size == 4) return typeof(float);
                    if (type.Size == 8) return typeof(double);
                    break;
                case H5DataTypeClass.String:
                    return type.Size == 1 ? typeof(sbyte) : typeof(string);
                case H5DataTypeClass.VariableLength:
                    return typeof(string);
            }
            throw new NotSupportedException("HDF5 type " + type.Class + " of size " + type.Size + " has no netCDF counterpart here");
        }

        /// <summary>All values of a dataset or attribute, flat, through its Read&lt;T[]&gt;.</summary>
        internal static Array Read<TReader>(TReader reader, IH5DataType type)
        {
            MethodInfo read = typeof(TReader).GetMethods().Where(m => m.Name == "Read").OrderBy(m => m.GetParameters().Length).First();
            Type element = ElementType(type);
            bool chars = element == typeof(sbyte) && type.Class == H5DataTypeClass.String;
            Array values = (Array)read.MakeGenericMethod((chars ? typeof(string) : element).MakeArrayType())
                .Invoke(reader, new object[read.GetParameters().Length]);
            return chars ? ((string[])values).Select(s => s.Length == 0 ? (sbyte)0 : (sbyte)s[0]).ToArray() : values;
        }
    }
}

namespace Microsoft.Research.Science.Data.NetCDF4
{
    public class NetCDFDataSet : IDisposable
    {
        private readonly NativeFile file;

        public NetCDFDataSet(string uri) : this(uri, ResourceOpenMode.ReadOnly) { }

        /// <summary>
        /// openMode is not read here, and the file is always opened read-only through PureHDF.
        /// </summary>
        public NetCDFDataSet(string uri, ResourceOpenMode openMode)
        {
            file = H5File.OpenRead(uri);
            Metadata = new MetadataDictionary(file);
            List<Variable> variables = new List<Variable>();
            foreach (IH5Object child in file.Children())
            {
                // Dimensions without a coordinate variable are datasets marked by their NAME attribute.
                if (!(child is IH5Dataset dataset) || (dataset.AttributeExists("NAME") && dataset.Attribute("NAME").Type.Class == H5DataTypeClass.String
                    && dataset.Attribute("NAME").Read<string>().StartsWith("This is a netCDF dimension but not a netCDF variable")))
                    continue;
                string name = child.Name.StartsWith("_nc4_non_coord_") ? child.Name.Substring("_nc4_non_coord_".Length) : child.Name;
                variables.Add(new Variable(dataset, name, variables.Count + 1));
            }
            Variables = new ReadOnlyVariableCollection(variables);
        }

        public MetadataDictionary Metadata { get; }

        public ReadOnlyVariableCollection Variables { get; }

        public void Dispose()
        {
            file.Dispose();
        }
    }
}
