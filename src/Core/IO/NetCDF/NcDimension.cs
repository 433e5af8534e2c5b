namespace GURU.Core.IO.NetCDF
{
    /// <summary>
    /// A named dimension. A file holds one object per dimension, so dimensions compare by identity.
    /// </summary>
    public class NcDimension
    {
        public string Name { get; }
        public long Length { get; internal set; }

        internal NcDimension(string name, long length)
        {
            Name = name;
            Length = length;
        }
    }
}
