namespace GURU2.IO
{
    /// <summary>
    /// Origin of a DataSource.
    /// </summary>
    public enum RadarDataSource
    {
        Unknown
    }
}
