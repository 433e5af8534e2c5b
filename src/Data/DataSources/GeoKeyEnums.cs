/*
 * Names the GeoKey ids and the coded values those keys carry, so code that reads or writes a
 * GeoTIFF key directory can switch on names instead of bare numbers. GeoKeyType is 16-bit to match
 * the stored key ids, while the value enums are plain ints that hold what a key's value field
 * holds.
 */
namespace GURU2.Data.DataSources
{
    /// <summary>
    /// GeoTIFF 1.0 GeoKey ids, as stored in the GeoKey directory.
    /// </summary>
    public enum GeoKeyType : ushort
    {
        /// <summary>
        /// Ids fall in blocks by prefix: GT keys from 1024, Geog keys from 2048 and Proj keys from
        /// 3072. Casting an id outside this list gives an unnamed enum value, not an error.
        /// </summary>
        GTModelTypeGeoKey = 1024,
        GTRasterTypeGeoKey = 1025,
        GTCitationGeoKey = 1026,
        GeographicTypeGeoKey = 2048,
        GeogCitationGeoKey = 2049,
        GeogAngularUnitsGeoKey = 2054,
        GeogSemiMajorAxisGeoKey = 2057,
        GeogInvFlatteningGeoKey = 2059,
        ProjectedCSTypeGeoKey = 3072,
        ProjectionGeoKey = 3074,
        ProjCoordTransGeoKey = 3075,
        ProjLinearUnitsGeoKey = 3076,
        ProjStdParallel1GeoKey = 3078,
        ProjStdParallel2GeoKey = 3079,
        ProjNatOriginLongGeoKey = 3080,
        ProjNatOriginLatGeoKey = 3081,
        ProjFalseEastingGeoKey = 3082,
        ProjFalseNorthingGeoKey = 3083,
        ProjFalseOriginLongGeoKey = 3084,
        ProjFalseOriginLatGeoKey = 3085,
        ProjFalseOriginEastingGeoKey = 3086,
        ProjFalseOriginNorthingGeoKey = 3087
    }

    public enum GTModelType
    {
        /// <summary>
        /// Read from GTModelTypeGeoKey, this value decides whether the Geog keys or the Proj keys
        /// describe the coordinates.
        /// </summary>
        ModelTypeProjected = 1,
        ModelTypeGeographic = 2,
        ModelTypeGeocentric = 3
    }

    public enum GTRasterType
    {
        RasterPixelIsArea = 1,
        RasterPixelIsPoint = 2
    }

    /// <summary>
    /// EPSG geographic CS codes.
    /// </summary>
    public enum GTGeographicCS
    {
        GCS_WGS_84 = 4326
    }

    /// <summary>
    /// EPSG projected CS codes.
    /// </summary>
    public enum GTProjectedCS
    {
        PCS_NAD83_CONUS_Albers = 5070
    }

    /// <summary>
    /// EPSG projection (coordinate operation) codes; 32767 is user-defined.
    /// </summary>
    public enum GTProjection
    {
        UserDefined = 32767
    }

    public enum GTCoordinateTransform
    {
        CT_AlbersEqualArea = 11
    }

    public enum GTAngularUnit
    {
        Angular_Radian = 9101,
        Angular_Degree = 9102
    }

    public enum GTLinearUnit
    {
        Linear_Meter = 9001
    }
}
