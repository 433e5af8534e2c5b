/*
 * Records a radar data source's path, its source type and an untyped source object; both size
 * fields start at -1.
 */
using GURU.Core;
using Microsoft.Research.Science.Data.NetCDF4;
using System;

namespace GURU2.IO
{
    public class DataSource
    {
        public RadarDataSource SourceType;
        public string FilePath;
        public string FileName;
        public object Source;
        public long CompressedFileSize = -1;
        public long FileSize = -1;

        public DataSource(string path, RadarDataSource Type)
        {
            FilePath = path;
            // The name is the text after the last backslash, or the whole path when it has none.
            FileName = path.Substring(path.LastIndexOf('\\') + 1);
            SourceType = Type;
        }
    }
}
