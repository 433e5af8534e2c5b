/*
 * Reads one clutter map segment from a fixed-size record and writes it back in the same layout.
 * The constructor records where the message header starts, reads the shared header fields and a
 * 0x960-byte payload, then skips the rest of the record. Write rebuilds the layout in a
 * zero-filled buffer of TOTAL_MESSAGE_SIZE bytes. NEXRADClutterMap joins the MapSegment arrays of
 * several instances into one stream.
 */
using System.IO;
using GURU.Core.IO;

namespace GURU2.Data.DataSources
{
    //clutter map
    public class Message15 : NEXRADMessage
    {
        const int FILE_HEADER_SIZE = 24;
        const int CTM_HEADER_SIZE = 12;
        const int TOTAL_MESSAGE_SIZE = 0x980;
        long MessageOffset;
        public byte[] MapSegment;

        public Message15(BinaryReaderBE din)
        {
            MessageOffset = din.BaseStream.Position;

            MessageSize = din.ReadUInt16();
            ChannelID = din.ReadByte();
            MessageType = din.ReadByte();
            SequenceNumber = din.ReadUInt16();
            JulianDate = din.ReadUInt16();
            MillisecondsSinceMidnight = din.ReadInt32();
            MessageSegments = din.ReadUInt16();
            SegmentNumber = din.ReadUInt16();
            MapSegment = din.ReadBytes(0x960);

            // TOTAL_MESSAGE_SIZE includes the CTM header that comes before MessageOffset, so the
            // skip is 0x980 - (16 + 0x960) - 12 = 4 bytes, which leaves the reader 0x980 - 12
            // bytes past MessageOffset.
            din.BaseStream.Position += TOTAL_MESSAGE_SIZE - (din.BaseStream.Position - MessageOffset) - CTM_HEADER_SIZE;
        }

        public override void Write(BinaryWriterBE bw)
        {
            // Bytes that no field writes, such as the tail after MapSegment, stay zero, and the
            // whole fixed-size buffer is always sent to bw.
            byte[] buffer = new byte[TOTAL_MESSAGE_SIZE];
            BinaryWriter mem = new BinaryWriterBE(new MemoryStream(buffer));

            // ctm header
            mem.Write(new char[CTM_HEADER_SIZE]);

            // message header
            mem.Write(MessageSize);
            mem.Write(ChannelID);
            mem.Write(MessageType);
            mem.Write(SequenceNumber);
            mem.Write(JulianDate);
            mem.Write(MillisecondsSinceMidnight);
            mem.Write(MessageSegments);
            mem.Write(SegmentNumber);

            mem.Write(MapSegment);

            bw.Write(buffer);
        }
    }
}
