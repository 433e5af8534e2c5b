using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using GURU2.Data.DataSources;
using ICSharpCode.SharpZipLib.BZip2;
using Xunit;

namespace GURU2.Tests.Data
{
    public class NEXRADVolumeTests
    {
        static void BE(Stream s, long v, int bytes)
        {
            for (int i = bytes - 1; i >= 0; i--) s.WriteByte((byte)(v >> (8 * i)));
        }

        static void Chars(Stream s, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            s.Write(b, 0, b.Length);
        }

        // One LDM record: a 12-byte CTM header and a message 31 radial with four REF gates.
        static byte[] Record(float azimuth, byte status, bool last)
        {
            MemoryStream m = new MemoryStream();
            m.Write(new byte[12], 0, 12);
            BE(m, 58, 2); m.WriteByte(0); m.WriteByte(31); BE(m, 1, 2); BE(m, 19000, 2); BE(m, 0, 4); BE(m, 1, 2); BE(m, 1, 2);
            Chars(m, "KTLX"); BE(m, 0, 4); BE(m, 19000, 2); BE(m, 1, 2);
            BE(m, BitConverter.SingleToInt32Bits(azimuth), 4);
            m.WriteByte(0); m.WriteByte(0); BE(m, 116, 2); m.WriteByte(1); m.WriteByte(status); m.WriteByte(1); m.WriteByte(0);
            BE(m, BitConverter.SingleToInt32Bits(0.5f), 4);
            m.WriteByte(0); m.WriteByte(0); BE(m, 1, 2);
            BE(m, 68, 4); for (int i = 0; i < 8; i++) BE(m, 0, 4);
            Chars(m, "DREF"); BE(m, 0, 4); BE(m, 4, 2); BE(m, 2125, 2); BE(m, 250, 2); BE(m, 0, 2); BE(m, 0, 2); m.WriteByte(0); m.WriteByte(8);
            BE(m, BitConverter.SingleToInt32Bits(2f), 4); BE(m, BitConverter.SingleToInt32Bits(66f), 4);
            m.Write(new byte[] { 2, 106, 0, 1 }, 0, 4);

            MemoryStream bz = new MemoryStream();
            using (BZip2OutputStream o = new BZip2OutputStream(bz) { IsStreamOwner = false })
                o.Write(m.ToArray(), 0, (int)m.Length);
            MemoryStream rec = new MemoryStream();
            BE(rec, last ? -bz.Length : bz.Length, 4);
            bz.WriteTo(rec);
            return rec.ToArray();
        }

        static DataFile Write(string magic, int cut)
        {
            MemoryStream f = new MemoryStream();
            Chars(f, magic + "007"); BE(f, 19000, 4); BE(f, 0, 4); Chars(f, "KTLX");
            byte[] r1 = Record(0.5f, 3, false), r2 = Record(1.5f, 4, true);
            f.Write(r1, 0, r1.Length);
            f.Write(r2, 0, r2.Length - cut);
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "KTLX20240101_000000_V06");
            File.WriteAllBytes(path, f.ToArray());
            DataFile df = new DataFile(path);
            df.CompleteDecompress();
            return df;
        }

        [Fact]
        public void ReadsHeaderAndRadials()
        {
            NEXRADVolume nv = new NEXRADVolume(Write("AR2V0006.", 0), true);

            Assert.Equal("KTLX", nv.StationID);
            Assert.Equal(7, nv.VolumeNumber);
            Assert.Equal(2, nv.RadarDataGenericMessages.Count);
            Assert.Equal(0.5f, nv.RadarDataGenericMessages[0].Elevation);
            Assert.Equal(1.5f, nv.RadarDataGenericMessages[1].Azimuth);
            Assert.Equal(20f, nv.RadarDataGenericMessages[1].Moments["REF"].Data[1]);
            Assert.True(float.IsNegativeInfinity(nv.RadarDataGenericMessages[1].Moments["REF"].Data[2]));
        }

        [Fact]
        public void TruncatedRecordIsLeftOut()
        {
            NEXRADVolume nv = new NEXRADVolume(Write("AR2V0006.", 5), true);

            Assert.Single(nv.Messages);
        }

        [Fact]
        public void WrongMagicThrows()
        {
            Assert.Throws<InvalidDataException>(() => new NEXRADVolume(Write("XXXX0006.", 0), true));
        }
    }
}
