using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;

namespace GURU.Core.IO
{
    /// <summary>Reader whose byte order is chosen at run time (little-endian until switched).</summary>
    public class VariableBinaryReader : System.IO.BinaryReader
    {
        public bool isBigEndian;
        private byte[] scratch = new byte[0];

        public VariableBinaryReader(Stream input) : base(input)
        {
        }

        public void SetEndianness(bool bigEndian)
        {
            isBigEndian = bigEndian;
        }

        public override short ReadInt16()
        {
            short value = base.ReadInt16();
            return isBigEndian ? BinaryPrimitives.ReverseEndianness(value) : value;
        }

        public override int ReadInt32()
        {
            int value = base.ReadInt32();
            return isBigEndian ? BinaryPrimitives.ReverseEndianness(value) : value;
        }

        public override float ReadSingle()
        {
            return BitConverter.Int32BitsToSingle(ReadInt32());
        }

        public override double ReadDouble()
        {
            long value = base.ReadInt64();
            return BitConverter.Int64BitsToDouble(isBigEndian ? BinaryPrimitives.ReverseEndianness(value) : value);
        }

        /// <summary>Reads the next count bytes into a reused buffer (valid until the next call; may be longer than count).</summary>
        public byte[] ReadBytesScratch(int count)
        {
            if (scratch.Length < count)
            {
                scratch = new byte[count];
            }
            BaseStream.ReadExactly(scratch, 0, count);
            return scratch;
        }

        /// <summary>Reads count 16-bit values into destination in the current byte order.</summary>
        public void ReadInt16Array(short[] destination, int count)
        {
            Span<short> values = destination.AsSpan(0, count);
            BaseStream.ReadExactly(MemoryMarshal.AsBytes(values));
            if (isBigEndian == BitConverter.IsLittleEndian)
            {
                BinaryPrimitives.ReverseEndianness(values, values);
            }
        }
    }
}
