namespace GURU.Core.Data.IQ
{
    /// <summary>
    /// Local TCP ports of the two RPG time-series streams.
    /// </summary>
    public enum IQPortService
    {
        RPG_TRACKING = 3828,
        RPG_DEPLOYMENT = 3829
    }
}
