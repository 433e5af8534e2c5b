/*
 * Overrides BinaryWriter's 16- and 32-bit integer, float and double writes to byte-swap before the
 * little-endian base write, so values land big-endian even through a plain BinaryWriter reference.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace GURU.Core.IO
{
    /// <summary>Writer whose multi-byte writes are big-endian, also when called through BinaryWriter.</summary>
    public class BinaryWriterBE : System.IO.BinaryWriter
    {
        public BinaryWriterBE(Stream output) : base(output)
        {
        }

        public override void Write(short value)
        {
            // Calls base.Write, not Write, because the latter would dispatch back into this
            // override and recurse.
            base.Write(BinaryPrimitives.ReverseEndianness(value));
        }

        public override void Write(ushort value)
        {
            base.Write(BinaryPrimitives.ReverseEndianness(value));
        }

        public override void Write(int value)
        {
            base.Write(BinaryPrimitives.ReverseEndianness(value));
        }

        public override void Write(uint value)
        {
            base.Write(BinaryPrimitives.ReverseEndianness(value));
        }

        public override void Write(float value)
        {
            // Float and double are swapped through their raw bit patterns, which the base then
            // writes as int and long.
            base.Write(BinaryPrimitives.ReverseEndianness(BitConverter.SingleToInt32Bits(value)));
        }

        public override void Write(double value)
        {
            base.Write(BinaryPrimitives.ReverseEndianness(BitConverter.DoubleToInt64Bits(value)));
        }
    }
}
