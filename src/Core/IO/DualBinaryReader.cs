/*
 * Extends BinaryReader, whose reads stay little-endian, with BE methods that read the same number
 * of bytes and reverse their order, for fields stored big-endian.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace GURU.Core.IO
{
    /// <summary>Little-endian reader with extra big-endian reads, for formats that mix byte orders.</summary>
    public class DualBinaryReader : System.IO.BinaryReader
    {
        public DualBinaryReader(Stream input) : base(input)
        {
        }

        public short ReadInt16BE()
        {
            return BinaryPrimitives.ReverseEndianness(ReadInt16());
        }

        public ushort ReadUInt16BE()
        {
            return BinaryPrimitives.ReverseEndianness(ReadUInt16());
        }

        public int ReadInt32BE()
        {
            return BinaryPrimitives.ReverseEndianness(ReadInt32());
        }

        public uint ReadUInt32BE()
        {
            return BinaryPrimitives.ReverseEndianness(ReadUInt32());
        }

        public ulong ReadUInt64BE()
        {
            return BinaryPrimitives.ReverseEndianness(ReadUInt64());
        }

        public float ReadSingleBE()
        {
            // Reads the four bytes as a big-endian int and reinterprets the bits, so 3F 80 00 00
            // gives 1.0f.
            return BitConverter.Int32BitsToSingle(ReadInt32BE());
        }
    }
}
