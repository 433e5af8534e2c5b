namespace GURU.Core.IO.NetCDF
{
    /// <summary>
    /// netCDF external types, numbered as the format numbers them (classic files use 1 to 6).
    /// </summary>
    public enum NcType
    {
        Byte = 1, Char = 2, Short = 3, Int = 4, Float = 5, Double = 6,
        UByte = 7, UShort = 8, UInt = 9, Int64 = 10, UInt64 = 11, String = 12
    }

    public static class NcTypes
    {
        public static bool IsNumeric(NcType t)
        {
            return t != NcType.Char && t != NcType.String;
        }

        /// <summary>Bytes per element of a numeric or char type.</summary>
        internal static int Size(NcType t)
        {
            switch (t)
            {
                case NcType.Byte: case NcType.UByte: case NcType.Char: return 1;
                case NcType.Short: case NcType.UShort: return 2;
                case NcType.Int: case NcType.UInt: case NcType.Float: return 4;
                default: return 8;
            }
        }
    }
}
