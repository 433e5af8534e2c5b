/*
 * Reads big-endian binary data by overriding BinaryReader's multi-byte reads: each one lets the
 * base class read the bytes as little-endian, then reverses them. Floats and doubles are read as
 * same-sized integers, swapped, then reinterpreted as floating point. ReadBytesScratch returns raw
 * bytes through a single reused buffer.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace GURU.Core.IO
{
    /// <summary>Reader whose multi-byte reads are big-endian, also when called through BinaryReader.</summary>
    public class BinaryReaderBE : System.IO.BinaryReader
    {
        /// <summary>
        /// Empty until the first ReadBytesScratch call, then only grows, so it keeps the largest
        /// size asked for.
        /// </summary>
        private byte[] scratch = new byte[0];

        public BinaryReaderBE(Stream input) : base(input)
        {
        }

        public override short ReadInt16()
        {
            return BinaryPrimitives.ReverseEndianness(base.ReadInt16());
        }

        public override ushort ReadUInt16()
        {
            return BinaryPrimitives.ReverseEndianness(base.ReadUInt16());
        }

        public override int ReadInt32()
        {
            return BinaryPrimitives.ReverseEndianness(base.ReadInt32());
        }

        public override uint ReadUInt32()
        {
            return BinaryPrimitives.ReverseEndianness(base.ReadUInt32());
        }

        public override float ReadSingle()
        {
            // Bytes 3F 80 00 00 read as 0x0000803F, reverse to 0x3F800000 and give 1.0f.
            return BitConverter.Int32BitsToSingle(BinaryPrimitives.ReverseEndianness(base.ReadInt32()));
        }

        public override double ReadDouble()
        {
            return BitConverter.Int64BitsToDouble(BinaryPrimitives.ReverseEndianness(base.ReadInt64()));
        }

        /// <summary>Reads the next count bytes into a reused buffer (valid until the next call; may be longer than count).</summary>
        public byte[] ReadBytesScratch(int count)
        {
            // Requests for 100 and then 40 bytes both return the same 100-byte array, so callers
            // must use only the first count bytes.
            if (scratch.Length < count)
            {
                scratch = new byte[count];
            }
            BaseStream.ReadExactly(scratch, 0, count);
            return scratch;
        }
    }
}
