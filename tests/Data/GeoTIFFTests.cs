using System;
using System.Collections.Generic;
using System.IO;
using GURU2.Data.DataSources;
using GURU2.GIS.Projections;
using Xunit;

namespace GURU2.Tests.Data
{
    public class GeoTIFFTests
    {
        // A little-endian 4 x 3 palette GeoTIFF in two uncompressed strips (or a big-endian one in a
        // single strip), pixel (x, y) = 10y + x, 30 m cells, tie point (0, 0) at (-1000, 2000) on CONUS Albers (EPSG 5070).
        static string Write(ushort photometric, ushort projectedCS, bool bigEndianOneStrip = false)
        {
            MemoryStream data = new MemoryStream();
            BinaryWriter w = bigEndianOneStrip ? new GURU.Core.IO.BinaryWriterBE(data) : new BinaryWriter(data);
            char order = bigEndianOneStrip ? 'M' : 'I';
            w.Write((byte)order); w.Write((byte)order); w.Write((ushort)42); w.Write(0u);
            uint strip0 = (uint)data.Position;
            for (int y = 0; y < 2; y++) for (int x = 0; x < 4; x++) w.Write((byte)(10 * y + x));
            uint strip1 = (uint)data.Position;
            for (int x = 0; x < 4; x++) w.Write((byte)(20 + x));
            uint offsets = (uint)data.Position; w.Write(strip0); w.Write(strip1);
            uint counts = (uint)data.Position; w.Write(8u); w.Write(4u);
            uint colormap = (uint)data.Position; for (int i = 0; i < 768; i++) w.Write((ushort)(i * 85));
            uint scale = (uint)data.Position; w.Write(30.0); w.Write(30.0); w.Write(0.0);
            uint tie = (uint)data.Position; foreach (double d in new[] { 0, 0, 0, -1000.0, 2000.0, 0 }) w.Write(d);
            uint keys = (uint)data.Position;
            foreach (ushort s in new ushort[] { 1, 1, 0, 3, 1024, 0, 1, 1, 1025, 0, 1, 1, 3072, 0, 1, projectedCS }) w.Write(s);

            var entries = new List<(ushort tag, ushort type, uint count, uint payload)>
            {
                (256, 3, 1, 4), (257, 3, 1, 3), (258, 3, 1, 8), (259, 3, 1, 1), (262, 3, 1, photometric),
                (273, 4, 2, offsets), (277, 3, 1, 1), (278, 3, 1, 2), (279, 4, 2, counts), (320, 3, 768, colormap),
                (339, 3, 1, 1), (33550, 12, 3, scale), (33922, 12, 6, tie), (34735, 3, 16, keys)
            };
            if (bigEndianOneStrip)
            {
                entries[5] = (273, 4, 1, strip0); entries[7] = (278, 3, 1, 3); entries[8] = (279, 4, 1, 12);
            }
            uint ifd = (uint)data.Position;
            w.Write((ushort)entries.Count);
            foreach (var e in entries) { w.Write(e.tag); w.Write(e.type); w.Write(e.count);
                if (e.type == 3 && e.count == 1) { w.Write((ushort)e.payload); w.Write((ushort)0); } else w.Write(e.payload); }
            w.Write(0u);
            data.Position = 4; w.Write(ifd);

            string path = Path.Combine(Path.GetTempPath(), "guru2-" + Guid.NewGuid() + ".tif");
            File.WriteAllBytes(path, data.ToArray());
            return path;
        }

        [Fact]
        public void ReadsPaletteRasterProjectionAndCorner()
        {
            string path = Write(3, 5070);
            try
            {
                GeoTIFF g = new GeoTIFF(path);
                Assert.Equal(4, g.TIFF.Width);
                Assert.Equal(3, g.TIFF.Height);
                Assert.Equal(12, g.TIFF.Bands_8U[0][2, 1]);
                Assert.Equal(23, g.TIFF.Bands_8U[0][3, 2]);
                Assert.Equal(85, g.TIFF.ColorMap_16[1][0]);
                Assert.Equal(30.0, g.ModelPixelScale[0]);
                Assert.IsType<AlbersEqualArea>(g.GeographicProjection);
                Assert.Equal(new[] { -1000.0, 2000.0 - 3 * 30.0 }, g.GetLowerLeftCorner());
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void ReadsBigEndianSingleStripImage()
        {
            string path = Write(3, 5070, true);
            try
            {
                GeoTIFF g = new GeoTIFF(path);
                Assert.Equal(4, g.TIFF.Width);
                Assert.Equal(3, g.TIFF.Height);
                Assert.Equal(12, g.TIFF.Bands_8U[0][2, 1]);
                Assert.Equal(23, g.TIFF.Bands_8U[0][3, 2]);
                Assert.Equal(new[] { -1000.0, 2000.0 - 3 * 30.0 }, g.GetLowerLeftCorner());
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void RejectsNonPaletteImageAndUnknownProjection()
        {
            string grey = Write(1, 5070), other = Write(3, 32614);
            try
            {
                Assert.Throws<NotImplementedException>(() => new GeoTIFF(grey));
                Assert.Throws<NotSupportedException>(() => new GeoTIFF(other));
            }
            finally { File.Delete(grey); File.Delete(other); }
        }
    }
}
