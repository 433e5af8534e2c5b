using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GURU.Core.IO.NetCDF
{
    /// <summary>
    /// One variable of a netCDF file. Its data is read from the open file on each call.
    /// </summary>
    public class NcVariable
    {
        private readonly Func<double[]> readNumbers;
        private readonly Func<char[]> readChars;
        private readonly Func<string[]> readStrings;

        public string Name { get; }
        public NcType Type { get; }
        public IReadOnlyList<NcDimension> Dimensions { get; }
        public NcAttributeCollection Attributes { get; }
        public long ElementCount { get; }
        public int Rank { get { return Dimensions.Count; } }

        /// <summary>
        /// Numeric variables give readNumbers, char variables readChars, string variables
        /// readStrings.
        /// </summary>
        internal NcVariable(string name, NcType type, IReadOnlyList<NcDimension> dimensions, long count,
            NcAttributeCollection attributes, Func<double[]> readNumbers, Func<char[]> readChars, Func<string[]> readStrings)
        {
            Name = name;
            Type = type;
            Dimensions = dimensions;
            ElementCount = count;
            Attributes = attributes;
            this.readNumbers = readNumbers;
            this.readChars = readChars;
            this.readStrings = readStrings;
        }

        /// <summary>
        /// True when a signed integer type holds unsigned values (the _Unsigned = "true"
        /// convention).
        /// </summary>
        internal static bool IsUnsigned(NcType type, NcAttributeCollection attributes)
        {
            bool signedInteger = type == NcType.Byte || type == NcType.Short || type == NcType.Int || type == NcType.Int64;
            return signedInteger && attributes.GetString("_Unsigned", "").Trim().ToLowerInvariant() == "true";
        }

        /// <summary>The stored values widened to double, flat in row-major order.</summary>
        public double[] ReadDoubles()
        {
            if (readNumbers == null)
                throw new InvalidDataException(Name + " is not a numeric variable (" + Type + ")");
            return readNumbers();
        }

        /// <summary>
        /// The values with scale_factor and add_offset applied; values equal to _FillValue or
        /// missing_value become <paramref name="fill"/>.
        /// </summary>
        public double[] ReadUnpacked(double fill)
        {
            double[] v = ReadDoubles();
            double scale = Attributes.GetDouble("scale_factor", 1);
            double offset = Attributes.GetDouble("add_offset", 0);
            double fillValue = AsStored(Attributes.GetDouble("_FillValue", double.NaN));
            double missingValue = AsStored(Attributes.GetDouble("missing_value", double.NaN));
            for (int i = 0; i < v.Length; i++)
                v[i] = v[i] == fillValue || v[i] == missingValue ? fill : v[i] * scale + offset;
            return v;
        }

        public float[] ReadFloats(float fill)
        {
            return ReadUnpacked(fill).Select(x => (float)x).ToArray();
        }

        /// <summary>
        /// A char variable's rows along its last dimension, or a string variable's values, each
        /// cut at the first NUL and trimmed.
        /// </summary>
        public string[] ReadStrings()
        {
            string[] s;
            if (readStrings != null)
                s = readStrings();
            else if (readChars != null)
            {
                char[] c = readChars();
                int len = Rank == 0 ? c.Length : (int)Dimensions[Rank - 1].Length;
                int rows = len == 0 ? 0 : c.Length / len;
                s = new string[Rank <= 1 ? 1 : rows];
                if (Rank <= 1) s[0] = new string(c);
                else for (int i = 0; i < rows; i++) s[i] = new string(c, i * len, len);
            }
            else
                throw new InvalidDataException(Name + " is not a text variable (" + Type + ")");
            for (int i = 0; i < s.Length; i++)
            {
                string x = s[i] ?? "";
                int nul = x.IndexOf('\0');
                s[i] = (nul >= 0 ? x.Substring(0, nul) : x).Trim();
            }
            return s;
        }

        /// <summary>A fill attribute as the data holds it (negative becomes unsigned).</summary>
        private double AsStored(double a)
        {
            if (a < 0 && IsUnsigned(Type, Attributes))
                return a + Math.Pow(2, 8 * NcTypes.Size(Type));
            return a;
        }
    }
}
