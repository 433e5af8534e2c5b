/*
 * Writes small palette GeoTIFFs byte by byte in the layouts described on Write, then reads them
 * back either through FileIngest as a GriddedDataset or directly through GeoTIFF. Write lays out
 * the header, the strip or tile data (optionally through Lzw), any out-of-line tables, the
 * colormap and GeoTIFF tags, and last the directory, whose offset is patched into the header. Each
 * test deletes the file it gets from Write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GURU2.Data;
using GURU2.Data.DataSources;
using GURU2.GIS.Projections;
using Xunit;

namespace GURU2.Tests.Data
{
    public class GeoTIFFTests
    {
        // A palette GeoTIFF, pixel (x, y) = 10y + x, 30 m cells, tie point (0, 0) at (-1000, 2000)
        // on CONUS Albers (EPSG 5070). Layout 0: 4 x 3, little-endian, two strips, LONG tables;
        // 1: big-endian, one strip; 2 (as GDAL writes): three one-row strips, SHORT tables;
        // 3 (as GDAL writes): 20 x 3 in two 16 x 16 tiles, SHORT tables held in their entries;
        // 4: one strip, no SampleFormat or RowsPerStrip tag (their defaults hold); 5: as 4, RowsPerStrip 2^32-1.
        // With lzw each strip or tile is LZW-compressed after horizontal differencing (Predictor 2).
        static string Write(ushort photometric, ushort projectedCS, int layout = 0, bool lzw = false)
        {
            // Width is 20 only for tiles; rows per strip is 2 for layout 0 (strips of 2 and 1
            // rows), 1 for layouts 2 and 3, and 3 otherwise; size is the tile edge.
            int width = layout == 3 ? 20 : 4, rows = layout == 0 ? 2 : layout == 2 || layout == 3 ? 1 : 3, size = layout == 3 ? 16 : 0;
            // Offset and byte-count tables are TIFF SHORT (type 3) from layout 2 on, and LONG
            // (type 4) before that.
            ushort table = (ushort)(layout >= 2 ? 3 : 4);
            MemoryStream data = new MemoryStream();
            BinaryWriter w = layout == 1 ? new GURU.Core.IO.BinaryWriterBE(data) : new BinaryWriter(data);
            char order = layout == 1 ? 'M' : 'I';
            // II or MM byte order, the magic 42, then a zero IFD offset that is overwritten once
            // the directory's position is known.
            w.Write((byte)order); w.Write((byte)order); w.Write((ushort)42); w.Write(0u);

            List<uint> offsets = new List<uint>(), counts = new List<uint>();
            // Two tiles, or ceil(3 / rows) strips: 2 for layout 0, 3 for layout 2 and 1 otherwise.
            for (int s = 0; s < (layout == 3 ? 2 : (3 + rows - 1) / rows); s++)
            {
                offsets.Add((uint)data.Position);
                List<byte> pixels = new List<byte>();
                if (layout == 3)
                    for (int y = 0; y < size; y++) for (int x = s * size; x < (s + 1) * size; x++) pixels.Add((byte)(x < width && y < 3 ? 10 * y + x : 0));
                else
                    for (int y = s * rows; y < Math.Min(3, (s + 1) * rows); y++) for (int x = 0; x < width; x++) pixels.Add((byte)(10 * y + x));
                // Differencing restarts at each row of the block, which is the tile width for
                // tiles and the image width for strips.
                w.Write(lzw ? Lzw(pixels, layout == 3 ? size : width) : pixels.ToArray());
                counts.Add((uint)data.Position - offsets[s]);
            }
            // A table of up to four bytes sits in its entry, a longer one behind the data.
            (ushort, ushort, uint, uint[]) Table(ushort tag, List<uint> values)
            {
                // Values fit in the 4-byte field for one LONG or up to two SHORTs: layout 3's two
                // SHORT offsets stay inline, while layout 2's three are written here behind the
                // data and the entry holds their offset.
                if ((table == 3 ? 2 : 4) * values.Count <= 4) return (tag, table, (uint)values.Count, values.ToArray());
                uint at = (uint)data.Position;
                foreach (uint v in values) if (table == 3) w.Write((ushort)v); else w.Write(v);
                return (tag, table, (uint)values.Count, new[] { at });
            }
            var offsetTable = Table((ushort)(layout == 3 ? 324 : 273), offsets);
            var countTable = Table((ushort)(layout == 3 ? 325 : 279), counts);
            // 768 SHORTs, three 256-entry colormap channels, written behind the data.
            uint colormap = (uint)data.Position; for (int i = 0; i < 768; i++) w.Write((ushort)(i * 85));
            uint scale = (uint)data.Position; w.Write(30.0); w.Write(30.0); w.Write(0.0);
            uint tie = (uint)data.Position; foreach (double d in new[] { 0, 0, 0, -1000.0, 2000.0, 0 }) w.Write(d);
            uint keys = (uint)data.Position;
            // A GeoKey directory header announcing three keys, then keys 1024, 1025 and 3072, the
            // last carrying the projected CS code passed in.
            foreach (ushort s in new ushort[] { 1, 1, 0, 3, 1024, 0, 1, 1, 1025, 0, 1, 1, 3072, 0, 1, projectedCS }) w.Write(s);

            // Each entry is a tag, a TIFF type (3 SHORT, 4 LONG, 12 DOUBLE), a count, and either
            // inline values or one offset.
            var entries = new List<(ushort tag, ushort type, uint count, uint[] v)>
            {
                (256, 3, 1, new[] { (uint)width }), (257, 3, 1, new[] { 3u }), (258, 3, 1, new[] { 8u }), (259, 3, 1, new[] { lzw ? 5u : 1u }),
                (262, 3, 1, new uint[] { photometric }), offsetTable, (277, 3, 1, new[] { 1u }), countTable, (320, 3, 768, new[] { colormap }),
                (33550, 12, 3, new[] { scale }), (33922, 12, 6, new[] { tie }), (34735, 3, 16, new[] { keys })
            };
            // Tiles add TileWidth and TileLength; strip layouts below 4 add a SHORT RowsPerStrip,
            // layout 5 a LONG one of 2^32-1, and layout 4 none.
            if (layout == 3) { entries.Add((322, 3, 1, new[] { (uint)size })); entries.Add((323, 3, 1, new[] { (uint)size })); }
            else if (layout < 4) entries.Add((278, 3, 1, new[] { (uint)rows }));
            else if (layout == 5) entries.Add((278, 4, 1, new[] { uint.MaxValue }));
            if (layout < 4) entries.Add((339, 3, 1, new[] { 1u }));
            if (lzw) entries.Add((317, 3, 1, new[] { 2u }));
            // TIFF readers expect directory entries in ascending tag order.
            entries.Sort((a, b) => a.tag.CompareTo(b.tag));
            uint ifd = (uint)data.Position;
            w.Write((ushort)entries.Count);
            foreach (var e in entries)
            {
                int bytes = e.type == 3 ? 2 : e.type == 4 ? 4 : 8;
                w.Write(e.tag); w.Write(e.type); w.Write(e.count);
                // A value longer than 4 bytes is stored elsewhere, so the field holds its offset,
                // taken from v[0].
                if (bytes * e.count > 4) { w.Write(e.v[0]); continue; }
                foreach (uint v in e.v) if (bytes == 2) w.Write((ushort)v); else w.Write(v);
                // Pads inline values to 4 bytes: one SHORT gets one zero SHORT, while two SHORTs
                // or one LONG get none.
                for (int i = bytes * e.v.Length; i < 4; i += 2) w.Write((ushort)0);
            }
            // A zero next-IFD offset ends the directory chain; the placeholder at byte 4 then gets
            // the directory's offset.
            w.Write(0u);
            data.Position = 4; w.Write(ifd);

            string path = Path.Combine(Path.GetTempPath(), "guru2-" + Guid.NewGuid() + ".tif");
            File.WriteAllBytes(path, data.ToArray());
            return path;
        }

        // Rows of width bytes differenced horizontally, then as the body of a Unix compress stream (the
        // reader prepends its header): each byte its own 9-bit code, packed LSB-first. The code width stays
        // at 9 bits for up to 257 codes, and a 16 x 16 tile takes 256.
        static byte[] Lzw(List<byte> pixels, int width)
        {
            // bits holds the bits not yet written and n how many there are; each 9-bit code is
            // ORed in above them, and whole bytes are emitted from the bottom.
            List<byte> packed = new List<byte>();
            int bits = 0, n = 0;
            for (int i = 0; i < pixels.Count; i++)
            {
                // The difference wraps as a byte, so a tile's padding 0 after 19 gives 237; the
                // first byte of each row is kept as it is.
                bits |= (byte)(pixels[i] - (i % width == 0 ? 0 : pixels[i - 1])) << n;
                for (n += 9; n >= 8; n -= 8, bits >>= 8) packed.Add((byte)bits);
            }
            // Flushes the last partial byte; a 4-byte row takes 36 bits, four whole bytes plus
            // this fifth.
            if (n > 0) packed.Add((byte)bits);
            return packed.ToArray();
        }

        [Fact]
        public void GeoTIFFBecomesAProjectedGrid()
        {
            // A palette image (photometric 3) in EPSG 5070, in uncompressed layout 0.
            string path = Write(3, 5070);
            try
            {
                GriddedDataset gd = Assert.IsType<GriddedDataset>(Assert.Single(FileIngest.Ingest(path)));
                ProjectedSquareGrid g = Assert.IsType<ProjectedSquareGrid>(Assert.Single(gd.Layers));
                Assert.Equal(new[] { 4, 3 }, new[] { g.X_Dimension, g.Y_Dimension });
                Assert.Equal(30.0, g.X_CellSize);
                // Rows are flipped to run from the south.
                Assert.Equal(12f, g.Data[0][2, 1]);
                // Pixel x = 3 in the last file row (10 x 2 + 3) lands in grid row 0.
                Assert.Equal(23f, g.Data[0][3, 0]);
                Assert.IsType<AlbersEqualArea>(g.GeographicProjection);
                // The origin is the south-west corner: 2000 minus three 30 m rows gives 1910.
                Assert.Equal(new[] { -1000.0, 2000.0 - 3 * 30.0 }, g.OriginCoordinates);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void ReadsEachStripAndTileLayout()
        {
            foreach (bool lzw in new[] { false, true })
            foreach (int layout in new[] { 1, 2, 3, 4, 5 })
            {
                string path = Write(3, 5070, layout, lzw);
                try
                {
                    // Read directly, bands keep file row order, so [3, 2] is 23 with no flip.
                    GeoTIFF g = new GeoTIFF(path);
                    Assert.Equal(3, g.TIFF.Height);
                    Assert.Equal(12, g.TIFF.Bands_8U[0][2, 1]);
                    Assert.Equal(23, g.TIFF.Bands_8U[0][3, 2]);
                    // Column 17 lies in the second tile: 10 x 2 + 17 = 37.
                    if (layout == 3) Assert.Equal(37, g.TIFF.Bands_8U[0][17, 2]);
                }
                finally { File.Delete(path); }
            }
        }

        [Fact]
        public void RejectsNonPaletteImageAndUnknownProjection()
        {
            // Photometric 1 is not a palette image, and 32614 is a projection code other than
            // 5070.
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
