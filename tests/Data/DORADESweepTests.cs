using System;
using System.IO;
using System.Text;
using GURU2.Data.DataSources;
using Xunit;

namespace GURU2.Tests.Data
{
    public class DORADESweepTests
    {
        static void Block(BinaryWriter w, string id, int length)
        {
            w.Write(Encoding.ASCII.GetBytes(id));
            w.Write(length);
        }

        static void Text(BinaryWriter w, string s, int n)
        {
            w.Write(Encoding.ASCII.GetBytes(s.PadRight(n, '\0')));
        }

        // A little-endian surveillance sweep at 1.5 deg: two rays of four DBZ gates (INT16,
        // scale 100), closed by NULL and RKTB blocks. The stream is cut short by cut bytes.
        static MemoryStream Write(int cut)
        {
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            Block(w, "COMM", 508); Text(w, "test sweep", 500);
            Block(w, "VOLD", 72); w.Write((short)1); w.Write((short)3); w.Write(0); Text(w, "TEST", 20);
            foreach (short v in new short[] { 2024, 5, 20, 21, 30, 15 }) w.Write(v);
            Text(w, "", 16); w.Write(new byte[8]);

            Block(w, "RADD", 144); Text(w, "DOW7", 8);
            for (int i = 0; i < 6; i++) w.Write(0f);
            w.Write(0.95f); w.Write(0.95f);
            w.Write((short)0); w.Write((short)8);
            w.Write(0f); w.Write(0f); w.Write(0f);
            w.Write((short)1); w.Write((short)1); w.Write((short)0); w.Write((short)0);
            w.Write(0f); w.Write(0f);
            w.Write(-97.5f); w.Write(35.2f); w.Write(0.4f); w.Write(25f); w.Write(60f);
            w.Write((short)1); w.Write((short)1);
            w.Write(9.4f); for (int i = 0; i < 4; i++) w.Write(0f);
            w.Write(1f); w.Write(1f); for (int i = 0; i < 3; i++) w.Write(0f);

            Block(w, "PARM", 104); Text(w, "DBZ", 8); Text(w, "reflectivity", 40); Text(w, "dBZ", 8);
            w.Write((short)0); w.Write((short)0); w.Write(0f); w.Write((short)0); w.Write((short)0); w.Write((short)64);
            w.Write((short)BinaryFormat.INT16); Text(w, "", 8); w.Write(0f); w.Write(100f); w.Write(0f); w.Write(-32768);

            Block(w, "CELV", 28); w.Write(4); foreach (float r in new[] { 150f, 225f, 300f, 375f }) w.Write(r);
            Block(w, "SWIB", 40); Text(w, "DOW7", 8); w.Write(2); w.Write(2); w.Write(10f); w.Write(11f); w.Write(1.5f); w.Write(0);

            long[] rayOffsets = new long[2];
            for (int ray = 0; ray < 2; ray++)
            {
                rayOffsets[ray] = m.Position;
                Block(w, "RYIB", 44); w.Write(2); w.Write(141);
                foreach (short v in new short[] { 21, 30, 15, (short)(ray * 500) }) w.Write(v);
                w.Write(10f + ray); w.Write(1.5f); w.Write(0f); w.Write(0f); w.Write(1);
                Block(w, "ASIB", 80); w.Write(-97.5f); w.Write(35.2f); for (int i = 0; i < 16; i++) w.Write(0f);
                Block(w, "RDAT", 24); Text(w, "DBZ", 8);
                foreach (short v in new short[] { 1000, -32768, 2550, 0 }) w.Write(v);
            }
            Block(w, "NULL", 8);
            Block(w, "RKTB", 28 + 4 * 4 + 12 * 2); w.Write(4 / 360f); w.Write(4); w.Write(28 + 16); w.Write(28); w.Write(2);
            for (int i = 0; i < 4; i++) w.Write(0);
            for (int ray = 0; ray < 2; ray++) { w.Write(10f + ray); w.Write((int)rayOffsets[ray]); w.Write(148); }

            return new MemoryStream(m.ToArray(), 0, (int)m.Length - cut);
        }

        [Fact]
        public void ReadsSurveillanceSweep()
        {
            DORADESweep swp = new DORADESweep(Write(0));

            Assert.Equal(1.5f, swp.RadarInfo.FixedAngle);
            Assert.Equal(0, swp.RadarInfo.ScanType);
            Assert.Equal(DORADEScanMode.Surveillance, swp.RadarDescriptionBlocks[0].ScanMode);
            Assert.Equal(2, swp.PublicRays.Count);
            Assert.Equal(25.5f, swp.DataByProduct["DBZ"][1].Data[2]);
            Assert.True(float.IsNegativeInfinity(swp.DataByProduct["DBZ"][1].Data[1]));
            Assert.NotNull(swp.CommentBlock);
            Assert.Single(swp.NullBlocks);
            Assert.Equal(11f, swp.RotationAngleBlock.RotationAngles[1]);
        }

        [Fact]
        public void TruncatedSweepKeepsBlocksBeforeTheCut()
        {
            DORADESweep swp = new DORADESweep(Write(90));

            Assert.Null(swp.RotationAngleBlock);
            Assert.Single(swp.DataByProduct["DBZ"]);
        }
    }
}
