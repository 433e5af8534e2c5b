/*
 * Carries only the shared header fields; Write always throws NotSupportedException.
 */
using GURU.Core.IO;

namespace GURU2.Data.DataSources
{
    // message 25: RDA clutter filter map
    public class Message25 : NEXRADMessage
    {
        public override void Write(BinaryWriterBE bw)
        {
            throw new System.NotSupportedException();
        }
    }
}
