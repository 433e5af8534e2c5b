/*
 * Adds big-endian writes to a BinaryWriter by byte-swapping the value and passing it to the
 * inherited little-endian Write, which then emits the bytes in reversed order.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace GURU.Core.IO
{
    /// <summary>Little-endian writer with extra big-endian writes, for formats that mix byte orders.</summary>
    public class DualBinaryWriter : System.IO.BinaryWriter
    {
        public DualBinaryWriter(Stream output) : base(output)
        {
        }

        public void WriteInt16BE(short value)
        {
            Write(BinaryPrimitives.ReverseEndianness(value));
        }

        public void WriteUInt16BE(ushort value)
        {
            Write(BinaryPrimitives.ReverseEndianness(value));
        }

        public void WriteInt32BE(int value)
        {
            Write(BinaryPrimitives.ReverseEndianness(value));
        }

        public void WriteSingleBE(float value)
        {
            // Floats go out as their raw IEEE bit pattern in big-endian order.
            WriteInt32BE(BitConverter.SingleToInt32Bits(value));
        }
    }
}
