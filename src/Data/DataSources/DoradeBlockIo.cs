/*
 * Moves a reader to the end of a fixed-length block after parsing, which skips any unread bytes,
 * and throws if parsing already read past that end.
 */
using System;
using System.IO;

namespace GURU2.Data.DataSources {
    /// <summary>Shared post-parse seek for fixed-length DORADE blocks.</summary>
    internal static class DoradeBlockIO {
        public static void SkipToBlockEnd(BinaryReader r, long blockEnd) {
            if (r.BaseStream.Position > blockEnd) {
                throw new Exception("Read byte count does not match intended value!");
            }
            r.BaseStream.Position = blockEnd;
        }
    }
}
