namespace GURU2.Data.DataSources
{
    /// <summary>
    /// MDV buffer compression, named by the magic cookie that opens each level buffer.
    /// </summary>
    public enum CompressionScheme : uint
    {
        ZLibCompressed = 0xf5f5f5f5
    }
}
