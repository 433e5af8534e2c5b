/*
 * Tests that a glyph record read from a binary stream gives its ID, character, ten float metrics
 * and a signed distance grid. GlyphRecord builds that record in memory, and each test passes it to
 * SignedDistanceField.FromReader with the same resolution it was built at.
 */
using System;
using System.IO;
using GURU2.Rendering;
using Xunit;

namespace GURU2.Tests.Rendering
{
    public class SignedDistanceFieldTests
    {
        /// <summary>
        /// The record holds an int ID, a ushort character, ten floats and then resolution ×
        /// resolution ink bytes, 255 for ink and 0 for none, with rows of y outermost. A cutBytes
        /// value above zero drops that many bytes from the end.
        /// </summary>
        private static byte[] GlyphRecord(int resolution, Func<int, int, bool> ink, int cutBytes = 0)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write(7);
            bw.Write((ushort)'A');
            // The floats run 0.5, 1.0, … 5.0, so Width gets the first (0.5), Height the second
            // (1.0), x1v the third (1.5) and y2t the tenth (5.0).
            for (int i = 1; i <= 10; i++)
                bw.Write(i * 0.5f);
            for (int y = 0; y < resolution; y++)
                for (int x = 0; x < resolution; x++)
                    bw.Write((byte)(ink(x, y) ? 255 : 0));
            byte[] bytes = ms.ToArray();
            return bytes.AsSpan(0, bytes.Length - cutBytes).ToArray();
        }

        [Fact]
        public void GlyphRecordGivesMetricsAndSignedDistances()
        {
            // A 3 x 3 block of ink in the middle of a 5 x 5 bitmap.
            byte[] record = GlyphRecord(5, (x, y) => x >= 1 && x <= 3 && y >= 1 && y <= 3);
            SignedDistanceField sdf = SignedDistanceField.FromReader(new BinaryReader(new MemoryStream(record)), 5);

            Assert.Equal(7, sdf.ID);
            Assert.Equal('A', sdf.Character);
            Assert.Equal(0.5f, sdf.Width);
            Assert.Equal(1.0f, sdf.Height);
            Assert.Equal(1.5f, sdf.x1v);
            Assert.Equal(5.0f, sdf.y2t);

            // Negative inside, positive outside, in pixels from the ink's edge.
            Assert.Equal(-1.5f, sdf.Distances[2, 2], 5);
            Assert.Equal(-0.5f, sdf.Distances[1, 2], 5);
            Assert.Equal(0.5f, sdf.Distances[0, 2], 5);
            Assert.Equal(0.5f, sdf.Distances[2, 4], 5);
            // Pixel (0, 0) is √2 from the nearest ink pixel (1, 1), minus half a pixel to reach
            // the ink's edge.
            Assert.Equal((float)Math.Sqrt(2) - 0.5f, sdf.Distances[0, 0], 5);
        }

        [Fact]
        public void GlyphWithoutInkIsFarAwayEverywhere()
        {
            // With no ink anywhere, no pixel has an edge to measure to.
            byte[] record = GlyphRecord(4, (x, y) => false);
            SignedDistanceField sdf = SignedDistanceField.FromReader(new BinaryReader(new MemoryStream(record)), 4);
            foreach (float d in sdf.Distances)
                Assert.True(d >= 500);
        }

        [Fact]
        public void CutShortRecordThrows()
        {
            // Dropping three bytes leaves the bitmap short, so the read must run past the end of
            // the stream.
            byte[] record = GlyphRecord(4, (x, y) => x == y, cutBytes: 3);
            Assert.Throws<EndOfStreamException>(() => SignedDistanceField.FromReader(new BinaryReader(new MemoryStream(record)), 4));
        }
    }
}
