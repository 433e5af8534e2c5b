namespace GURU2.Data
{
    /// <summary>
    /// Kind of a DataSeries. The names appear in series names ("KTLX / Live - 3").
    /// </summary>
    public enum DataSeriesType
    {
        Static,
        Analysis,
        Live,
        Perusal
    }
}
