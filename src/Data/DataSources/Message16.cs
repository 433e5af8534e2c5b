/*
 * Has no fields beyond the shared header; Write always throws NotSupportedException.
 */
using GURU.Core.IO;

namespace GURU2.Data.DataSources
{
    // message 16: RDA build number
    public class Message16 : NEXRADMessage
    {
        public override void Write(BinaryWriterBE bw)
        {
            throw new System.NotSupportedException();
        }
    }
}
