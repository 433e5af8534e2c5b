/*
 * Reads the start of a big-endian binary message from a memory stream in a fixed order: 10 skipped
 * bytes, 30 characters of text, a message header, a divider that must equal -1, and then a product
 * request block. Each block constructor takes its fields straight from the one DualBinaryReader
 * that L3Sweep passes along, so the order of assignments in each constructor is the byte layout,
 * and reordering them shifts every later field.
 */
using GURU.Core.IO;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;

namespace GURU2.Data.DataSources
{
    /// <summary>
    /// Consumes 18 bytes: one Int16, one UInt16, two UInt32 and three UInt16 values, all
    /// big-endian.
    /// </summary>
    public class MessageHeaderBlock
    {
        public short MessageCode;
        public ushort MessageJulianDate;
        public UInt32 MessageSecondSinceMidnight;
        public UInt32 MessageLength;
        public ushort SourceID;
        public ushort DestinationID;
        public ushort BlockCount;

        public MessageHeaderBlock(DualBinaryReader br)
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


    public class ProductDescriptionBlock
    {
        public ProductDescriptionBlock()
        {

        }
    }

    /// <summary>
    /// Consumes 28 bytes: seven UInt16 values, one Int32 and five Int16 values, with the trailing
    /// count fixed at five whatever BlockLength holds.
    /// </summary>
    public class ProductRequestMessageBlock
    {
        public ushort BlockLength;
        public ushort ProductCode;
        public ushort Flags;
        public ushort SequenceNumber;
        public ushort ProductCount;
        public ushort RequestInterval;
        public ushort VolumeJulianDate;
        public Int32 VolumeSecondsAfterMidnight;
        public Int16[] ProductDependentValues;


        public ProductRequestMessageBlock(DualBinaryReader br)
        {
            BlockLength = br.ReadUInt16BE();
            ProductCode = br.ReadUInt16BE();
            Flags = br.ReadUInt16BE();
            SequenceNumber = br.ReadUInt16BE();
            ProductCount = br.ReadUInt16BE();
            RequestInterval = br.ReadUInt16BE();
            VolumeJulianDate = br.ReadUInt16BE();
            VolumeSecondsAfterMidnight = br.ReadInt32BE();
            ProductDependentValues = new Int16[5];
            for (int i = 0; i < ProductDependentValues.Length; i++)
                ProductDependentValues[i] = br.ReadInt16BE();
        }
    }
    public class L3Sweep
    {
        public char[] TextHeader;
        public MessageHeaderBlock MessageHeader;
        public ProductRequestMessageBlock ProductRequestMessage;

        public L3Sweep(MemoryStream m )
        {
            DualBinaryReader br = new DualBinaryReader(m);
            br.ReadBytes(10);

            TextHeader = br.ReadChars(30);

            MessageHeader = new MessageHeaderBlock(br);

            // The divider sits between the message header and the product request block, and any
            // value other than -1 stops construction with an exception.
            if (!ReadDivider(br)) throw new Exception("mangled file");

            ProductRequestMessage = new ProductRequestMessageBlock(br);

        }

        private static bool ReadDivider(DualBinaryReader br)
        {
            short div = br.ReadInt16BE();
            if (div != -1)
                return false;

            return true;
        }
    }

}
