namespace GURU2.Utilities
{
    /// <summary>
    /// Which NetCDF reader the NetCDF users take: the program's own (New), the SDS/HDF one
    /// (Legacy), or both with their results compared.
    /// </summary>
    public enum NetCDFPath
    {
        New,
        Legacy,
        Compare
    }
}
