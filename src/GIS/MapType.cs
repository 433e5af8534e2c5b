namespace GURU2.GIS
{
    /// <summary>Kind of map layer a Shapefile or GeographyVBO draws.</summary>
    public enum MapType
    {
    }
}
