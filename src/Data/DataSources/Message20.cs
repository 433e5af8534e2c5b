/*
 * Carries only the shared header fields; Write always throws NotSupportedException.
 */
using GURU.Core.IO;

namespace GURU2.Data.DataSources
{
    // message 20: loopback test - transmitter channel 1 (H)
    public class Message20 : NEXRADMessage
    {
        public override void Write(BinaryWriterBE bw)
        {
            throw new System.NotSupportedException();
        }
    }
}
