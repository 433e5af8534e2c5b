/*
 * Declares header size constants but parses nothing; Write always throws NotSupportedException, so
 * this message type cannot be written.
 */
using GURU.Core.IO;

namespace GURU2.Data.DataSources
{
    // message 14: digital wind shear reference
    public class Message14 : NEXRADMessage
    {
        const int FILE_HEADER_SIZE = 24;
        const int CTM_HEADER_SIZE = 12;

        public override void Write(BinaryWriterBE bw)
        {
            throw new System.NotSupportedException();
        }
    }
}
