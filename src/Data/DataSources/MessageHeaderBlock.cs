/*
 * Reads seven big-endian header fields from the caller's reader, 18 bytes in all, and leaves the
 * reader at the next block. The field order here is the order in the stream.
 */
using System;
namespace GURU2.Data.DataSources
{
    public class MessageHeaderBlock
    {
        public Int16 MessageCode;
        public UInt16 MessageJulianDate;
        public UInt32 MessageSecondSinceMidnight;
        public UInt32 MessageLength;
        public UInt16 SourceID;
        public UInt16 DestinationID;
        public UInt16 BlockCount;
        public MessageHeaderBlock(GURU.Core.IO.DualBinaryReader br)
        {
            MessageCode = br.ReadInt16BE();
            MessageJulianDate = br.ReadUInt16BE();
            MessageSecondSinceMidnight = br.ReadUInt32BE();
            MessageLength = br.ReadUInt32BE();
            SourceID = br.ReadUInt16BE();
            DestinationID = br.ReadUInt16BE();
            BlockCount = br.ReadUInt16BE();
        }
    }
}
