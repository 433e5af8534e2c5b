namespace GURU2.Data
{
    /// <summary>
    /// Geometry of a DatasetLayer; also the key of a ViewportSet's viewports.
    /// </summary>
    public enum DatasetLayerType
    {
        NONE,
        Unset,
        PPI,
        RHI,
        Grid,
        GeoPPI,
        GeoRHI,
        GeoGrid,
        AirborneVertical
    }
}
