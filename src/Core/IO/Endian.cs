using System;

namespace GURU.Core.IO
{
    /// <summary>Bit-cast and stream helpers shared by the binary readers' callers.</summary>
    public static class Endian
    {
        /// <summary>Fills buffer[offset..offset+count) from the reader's stream, or throws EndOfStreamException.</summary>
        public static void ReadExactly(System.IO.BinaryReader br, byte[] buffer, int offset, int count)
        {
            br.BaseStream.ReadExactly(buffer, offset, count);
        }

        public static float Int32BitsToSingle(int bits)
        {
            return BitConverter.Int32BitsToSingle(bits);
        }

        public static int SingleToInt32Bits(float value)
        {
            return BitConverter.SingleToInt32Bits(value);
        }
    }
}
