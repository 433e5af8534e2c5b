namespace GURU2.Data.DataSources
{
    /// <summary>
    /// Format of an input file: DataFile.Format, a poller's expected format, and the case
    /// DataFileIngestor.ProcessFile decodes it with.
    /// </summary>
    public enum FileFormat
    {
        Unknown,
        DORADESweep,
        Swp,
        NEXRADMessage,
        CFRadial,
        SigmetRAW,
        UFVolume,
        ODIM,
        HRDGrid,
        GeoTIFF,
        MDVFile,
        GURUGridFile,
        SwathASCII,
        GPMSwath,
        GURU_PK,
        MRMS
    }
}
