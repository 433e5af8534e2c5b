/*
 * Reads the product request block from a reader that is already past the message header and
 * divider. In stream order it reads seven unsigned 16-bit fields, one signed 32-bit seconds value
 * and five signed 16-bit product-dependent values, 28 bytes in all.
 */
using System;
namespace GURU2.Data.DataSources
{
    public class ProductRequestMessageBlock
    {
        public ushort BlockLength;
        public ushort ProductCode;
        public ushort Flags;
        public ushort SequenceNumber;
        public ushort ProductCount;
        public ushort RequestInterval;
        public ushort VolumeJulianDate;
        public int VolumeSecondsAfterMidnight;
        public short[] ProductDependentValues;


        public ProductRequestMessageBlock(GURU.Core.IO.DualBinaryReader br)
        {
            BlockLength = br.ReadUInt16BE();
            ProductCode = br.ReadUInt16BE();
            Flags = br.ReadUInt16BE();
            SequenceNumber = br.ReadUInt16BE();
            ProductCount = br.ReadUInt16BE();
            RequestInterval = br.ReadUInt16BE();
            VolumeJulianDate = br.ReadUInt16BE();
            VolumeSecondsAfterMidnight = br.ReadInt32BE();
            // The count of values is fixed at five and is not taken from BlockLength.
            ProductDependentValues = new short[5];
            for (int i = 0; i < ProductDependentValues.Length; i++)
            {
                ProductDependentValues[i] = br.ReadInt16BE();
            }
        }
    }
}
