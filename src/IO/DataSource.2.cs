/*
 * Stores where a radar data item came from: the full path, the file name after the last backslash,
 * its source type, and two size fields that start at -1.
 */
using System;

namespace GURU2.IO
{
    public class DataSource
    {
        public RadarDataSource SourceType = RadarDataSource.Unknown;
        public string FilePath = null;
        public string FileName = null;
        public long CompressedFileSize = -1;
        public long FileSize = -1;
        public System.Object Source = null;
        public DataSource(string path, RadarDataSource Type)
        {
            FilePath = path;
            // When the path has no backslash, LastIndexOf returns -1, so the whole path becomes
            // FileName.
            FileName = path.Substring(path.LastIndexOf('\\') + 1);
            SourceType = Type;
        }
    }
}
