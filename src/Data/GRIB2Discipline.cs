namespace GURU2.Data
{
    /// <summary>
    /// GRIB2 code table 0.0; MRMS fields use the local discipline 209.
    /// </summary>
    public enum GRIB2Discipline : byte
    {
        Meteorological = 0,
        Hydrological = 1,
        LandSurface = 2,
        SatelliteRemoteSensing = 3,
        SpaceWeather = 4,
        Oceanographic = 10,
        MRMS = 209
    }
}
