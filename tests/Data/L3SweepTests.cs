using System;
using System.IO;
using System.Text;
using GURU2.Data.DataSources;
using Xunit;

namespace GURU2.Tests.Data
{
    public class L3SweepTests
    {
        static void BE(Stream s, long v, int bytes)
        {
            for (int i = bytes - 1; i >= 0; i--) s.WriteByte((byte)(v >> (8 * i)));
        }

        // A base reflectivity (code 94) product from KTLX: WMO text header, message header, divider, request block.
        static MemoryStream Product(short divider)
        {
            MemoryStream m = new MemoryStream();
            m.Write(new byte[10], 0, 10);
            m.Write(Encoding.ASCII.GetBytes("SDUS54 KOUN 011200\r\r\nN0QTLX\r\r\n".PadRight(30)), 0, 30);
            BE(m, 94, 2); BE(m, 19876, 2); BE(m, 43200, 4); BE(m, 1234, 4); BE(m, 41, 2); BE(m, 0, 2); BE(m, 3, 2);
            BE(m, divider, 2);
            BE(m, 28, 2); BE(m, 94, 2); BE(m, 0, 2); BE(m, 7, 2); BE(m, 1, 2); BE(m, 0, 2); BE(m, 19876, 2); BE(m, 43195, 4);
            foreach (short v in new short[] { 5, -3, 0, 1, 2 }) BE(m, v, 2);
            m.Position = 0;
            return m;
        }

        [Fact]
        public void ReadsTextMessageAndRequestBlocks()
        {
            L3Sweep s = new L3Sweep(Product(-1));
            Assert.StartsWith("SDUS54 KOUN", new string(s.TextHeader));
            Assert.Equal(94, s.MessageHeader.MessageCode);
            Assert.Equal(19876, s.MessageHeader.MessageJulianDate);
            Assert.Equal(43200u, s.MessageHeader.MessageSecondSinceMidnight);
            Assert.Equal(3, s.MessageHeader.BlockCount);
            Assert.Equal(94, s.ProductRequestMessage.ProductCode);
            Assert.Equal(43195, s.ProductRequestMessage.VolumeSecondsAfterMidnight);
            Assert.Equal(new short[] { 5, -3, 0, 1, 2 }, s.ProductRequestMessage.ProductDependentValues);
        }

        [Fact]
        public void RejectsMissingDivider()
        {
            Assert.Equal("mangled file", Assert.Throws<Exception>(() => new L3Sweep(Product(0))).Message);
        }
    }
}
