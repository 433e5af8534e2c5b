namespace GURU.Core.Data.IQ
{
    /// <summary>
    /// Byte order of an RPG stream: deployment streams are little-endian, IQ streams network order.
    /// </summary>
    public enum TimeSeriesFormat
    {
        IQ,
        deployment
    }
}
