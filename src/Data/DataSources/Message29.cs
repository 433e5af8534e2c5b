/*
 * Carries only the shared header fields; Write always throws NotSupportedException.
 */
using GURU.Core.IO;

namespace GURU2.Data.DataSources
{
    // message 29: clutter filter bypass map
    public class Message29 : NEXRADMessage
    {
        public override void Write(BinaryWriterBE bw)
        {
            throw new System.NotSupportedException();
        }
    }
}
