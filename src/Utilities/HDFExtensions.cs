using HDF.PInvoke;
using PureHDF;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GURU2.Utilities
{
    /// <summary>
    /// Reads of datasets and root attributes of an HDF5 file opened with H5F.open.
    /// </summary>
    public static class HDFExtensions
    {
        public static T[] Read1DArray<T>(long fileId, string name)
        {
            return Read<T>(H5F.GetNativeFile(fileId).Dataset(name));
        }

        /// <summary>
        /// A two-dimensional dataset, row after row.
        /// </summary>
        public static T[] Read2DArray<T>(long fileId, string name, out int rows, out int cols)
        {
            IH5Dataset ds = H5F.GetNativeFile(fileId).Dataset(name);
            ulong[] dims = ds.Space.Dimensions;
            if (dims.Length != 2)
                throw new ArgumentException(name + " has " + dims.Length + " dimensions, not 2.");
            rows = (int)dims[0];
            cols = (int)dims[1];
            return Read<T>(ds);
        }

        /// <summary>
        /// Root attribute names with their values as text.
        /// </summary>
        public static Dictionary<string, List<string>> ReadMetadataKeys(long fileId)
        {
            Dictionary<string, List<string>> result = new Dictionary<string, List<string>>();
            foreach (IH5Attribute a in H5F.GetNativeFile(fileId).Attributes())
                result[a.Name] = Values(a);
            return result;
        }

        /// <summary>
        /// A root attribute as a NUL-terminated character array.
        /// </summary>
        public static string ReadMetadata(long fileId, string name)
        {
            return string.Join(",", Values(H5F.GetNativeFile(fileId).Attribute(name))) + "\0";
        }

        static T[] Read<T>(IH5Dataset ds)
        {
            // Character data (NetCDF char variables) are fixed-length strings in HDF5.
            if (typeof(T) == typeof(byte) && ds.Type.Class == H5DataTypeClass.String)
            {
                int size = ds.Type.Size;
                byte[] bytes = ds.Read<string[]>().SelectMany(s => Encoding.UTF8.GetBytes(s ?? "").Concat(new byte[size]).Take(size)).ToArray();
                return (T[])(object)bytes;
            }
            if (typeof(T) == typeof(double) && ds.Type.Class == H5DataTypeClass.FloatingPoint && ds.Type.Size == 4)
                return (T[])(object)ds.Read<float[]>().Select(x => (double)x).ToArray();
            return (T[])(object)ds.Read<T[]>();
        }

        static List<string> Values(IH5Attribute a)
        {
            switch (a.Type.Class)
            {
                case H5DataTypeClass.String:
                case H5DataTypeClass.VariableLength:
                    return a.Read<string[]>().Select(s => (s ?? "").TrimEnd('\0')).ToList();
                case H5DataTypeClass.FloatingPoint:
                    return (a.Type.Size == 4 ? a.Read<float[]>().Select(x => (double)x) : a.Read<double[]>())
                        .Select(x => x.ToString(CultureInfo.InvariantCulture)).ToList();
                case H5DataTypeClass.FixedPoint:
                    IEnumerable<long> v = a.Type.Size == 1 ? a.Read<sbyte[]>().Select(x => (long)x)
                        : a.Type.Size == 2 ? a.Read<short[]>().Select(x => (long)x)
                        : a.Type.Size == 4 ? a.Read<int[]>().Select(x => (long)x) : a.Read<long[]>();
                    return v.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToList();
            }
            return new List<string>();
        }
    }
}
