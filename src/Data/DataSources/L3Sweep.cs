/*
 * Parses a product from a memory stream by reading, in a fixed order through one big-endian
 * reader, a skipped 10-byte prefix, a 30-character text header, the message header, a divider and
 * then the request block.
 */
using System;
using System.IO;
namespace GURU2.Data.DataSources
{
    public class L3Sweep
    {
        public char[] TextHeader;
        public MessageHeaderBlock MessageHeader;
        public ProductRequestMessageBlock ProductRequestMessage;
        public L3Sweep(MemoryStream m)
        {
            GURU.Core.IO.DualBinaryReader br = new GURU.Core.IO.DualBinaryReader(m);
            br.ReadBytes(10);
            TextHeader = br.ReadChars(30);
            MessageHeader = new MessageHeaderBlock(br);
            // The two bytes after the message header must read as -1 (0xFFFF), or parsing stops
            // with an exception.
            if (!ReadDivider(br))
                throw new Exception("mangled file");
            ProductRequestMessage = new ProductRequestMessageBlock(br);
        }

        private static bool ReadDivider(GURU.Core.IO.DualBinaryReader br)
        {
            if (br.ReadInt16BE() != -1)
                return false;
            return true;
        }
    }
}
