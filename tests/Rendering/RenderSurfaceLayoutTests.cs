using System.Collections.Generic;
using System.IO;
using GURU2.Rendering;
using Xunit;

namespace GURU2.Tests.Rendering
{
    public class RenderSurfaceLayoutTests
    {
        private static PlacedRenderSurface Cell(int col, int row, int colspan, int rowspan)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write(col);
            bw.Write(row);
            bw.Write(colspan);
            bw.Write(rowspan);
            ms.Position = 0;
            return new PlacedRenderSurface(new BinaryReader(ms));
        }

        [Fact]
        public void SavedLayoutIsReadBack()
        {
            RenderSurfaceLayout layout = new RenderSurfaceLayout("Split °", new List<PlacedRenderSurface> { Cell(0, 0, 6, 12), Cell(6, 0, 6, 12) });
            MemoryStream ms = new MemoryStream();
            layout.ToStream(new BinaryWriter(ms));
            ms.Position = 0;

            RenderSurfaceLayout read = new RenderSurfaceLayout(new BinaryReader(ms));
            Assert.Equal("Split °", read.Name);
            Assert.Equal(2, read.Surfaces.Count);
            Assert.Equal(new[] { 6, 0, 6, 12 }, new[] { read.Surfaces[1].col, read.Surfaces[1].row, read.Surfaces[1].colspan, read.Surfaces[1].rowspan });
            Assert.Equal(ms.Length, ms.Position);
        }

        [Fact]
        public void CutShortLayoutThrows()
        {
            MemoryStream ms = new MemoryStream();
            new RenderSurfaceLayout("One", new List<PlacedRenderSurface> { Cell(0, 0, 12, 12) }).ToStream(new BinaryWriter(ms));
            byte[] cut = ms.ToArray()[..^4];
            Assert.Throws<EndOfStreamException>(() => new RenderSurfaceLayout(new BinaryReader(new MemoryStream(cut))));
        }
    }
}
