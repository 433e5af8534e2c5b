/*
 * Has no fields beyond the shared header; Write always throws NotSupportedException.
 */
using GURU.Core.IO;

namespace GURU2.Data.DataSources
{
    // message 26: end of data transmission
    public class Message26 : NEXRADMessage
    {
        public override void Write(BinaryWriterBE bw)
        {
            throw new System.NotSupportedException();
        }
    }
}
