/*
 * Names the TIFF tag numbers, field types and coded tag values that a TIFF or GeoTIFF reader
 * needs. TIFFTag and TIFFDataType are 16-bit because an IFD entry stores both as two-byte fields.
 * The other enums are ints compared against decoded tag values, and their Unknown member stands
 * for a tag that is absent.
 */
namespace GURU2.Data.DataSources
{
    /// <summary>
    /// TIFF 6.0 and GeoTIFF tag numbers, as stored in an IFD entry.
    /// </summary>
    public enum TIFFTag : ushort
    {
        ImageWidth = 256,
        ImageLength = 257,
        BitsPerSample = 258,
        Compression = 259,
        PhotometricInterpretation = 262,
        StripOffsets = 273,
        SamplesPerPixel = 277,
        RowsPerStrip = 278,
        StripByteCounts = 279,
        PlanarConfiguration = 284,
        Predictor = 317,
        ColorMap = 320,
        TileWidth = 322,
        TileLength = 323,
        TileOffsets = 324,
        TileByteCounts = 325,
        SampleFormat = 339,
        /// <summary>
        /// Tags from 33550 up are the GeoTIFF extension, and the GeoKey directory tag holds the ids
        /// that GeoKeyType names.
        /// </summary>
        GT_ModelPixelScaleTag = 33550,
        GT_ModelTiepointTag = 33922,
        GT_GeoKeyDirectoryTag = 34735,
        GT_GeoDoubleParamsTag = 34736,
        GT_GeoAsciiParamsTag = 34737,
        GT_GDALMetadata = 42112
    }

    /// <summary>
    /// TIFF field types.
    /// </summary>
    public enum TIFFDataType : ushort
    {
        /// <summary>
        /// One value's byte size follows from its type: 1 for BYTE, ASCII, SBYTE and UNDEFINED, 2
        /// for SHORT and SSHORT, 4 for LONG, SLONG and FLOAT, and 8 for RATIONAL, SRATIONAL and
        /// DOUBLE.
        /// </summary>
        BYTE = 1,
        ASCII = 2,
        SHORT = 3,
        LONG = 4,
        RATIONAL = 5,
        SBYTE = 6,
        UNDEFINED = 7,
        SSHORT = 8,
        SLONG = 9,
        SRATIONAL = 10,
        FLOAT = 11,
        DOUBLE = 12
    }

    /// <summary>
    /// Compression tag values; Unknown marks a file without the tag.
    /// </summary>
    public enum TIFFCompression
    {
        Unknown = 0,
        Uncompressed = 1,
        LZW = 5
    }

    public enum TIFFPhotometricInterpretation
    {
        /// <summary>
        /// Unknown is -1 here because 0 is a real value, WhiteIsZero.
        /// </summary>
        Unknown = -1,
        WhiteIsZero = 0,
        BlackIsZero = 1,
        RGB = 2,
        RGBPalette = 3
    }

    public enum TIFFPlanarConfiguration
    {
        Unknown = 0,
        Chunky = 1,
        Planar = 2
    }

    public enum TIFFSampleFormat
    {
        Unknown = 0,
        UnsignedInteger = 1,
        SignedInteger = 2,
        FloatingPoint = 3,
        Undefined = 4
    }
}
