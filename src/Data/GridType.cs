namespace GURU2.Data
{
    /// <summary>
    /// Kind of gridded layer. ConformalGrid and ConformalDualDopplerGrid keep the codes written to
    /// .ggf files (1 and 2).
    /// </summary>
    public enum GridType
    {
        Unknown = 0,
        ConformalGrid = 1,
        ConformalDualDopplerGrid = 2,
        ProjectedSquare,
        ProjectedPolar,
        Tangential,
        KavvasOnly,
        Regular
    }
}
