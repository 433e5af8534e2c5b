/*
 * Builds a grid file byte by byte in memory and checks that the ingest turns it into one projected
 * square grid layer with the sensor, size, altitude, product, cell values and projection that were
 * written. The same bytes, with a raised version or an impossible layer count, must be refused by
 * the reader. A round trip ingests the file, writes it back through the grid writer into a
 * temporary exports folder and ingests the result again. The class sits in the "Shared settings"
 * collection, which xUnit runs serially, because it swaps the global "Exports" folder setting and
 * restores it afterwards.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GURU2.GIS.Projections;
using GURU2.Utilities;
using GURU2.Data;
using GURU2.Data.DataSources;
using Xunit;

namespace GURU2.Tests.Data
{
    [Collection("Shared settings")]
    public class GURUGridFileTests
    {
        /// <summary>
        /// Writes a length-prefixed text whose length is rounded up to a multiple of four and
        /// padded with spaces, e.g. "storm_u" (7) becomes 8 characters and "5.5" (3) becomes 4.
        /// </summary>
        static void Text(BinaryWriter w, string s)
        {
            int len = (s.Length + 3) / 4 * 4;
            w.Write(len);
            w.Write(s.PadRight(len, ' ').ToCharArray());
        }

        // A version-2 grid file laid out as ProjectedSquareGrid.WriteGridFile writes it: one 3 x 2
        // layer at 1500 m holding DBZ(x, y) = 10x + y.
        static DataFile Grid(short version, int layers)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write("GURUGridFile".ToCharArray());
            // The version goes first; the reader throws for a version above 2.
            w.Write(version);
            w.Write((short)1);
            Text(w, "KOUN");
            // Two times 300 apart; the round trip reads the later one back as EndTime 22:18:20,
            // 300 s after the 22:13:20 in the file name.
            w.Write(1.7e9); w.Write(1.7e9 + 300);
            // One count-prefixed pair of texts.
            w.Write(1); Text(w, "storm_u"); Text(w, "5.5");
            // Comes back as the Transverse Mercator longitude origin.
            w.Write(-97.5);
            w.Write(1);
            // The first two of these three values come back as the grid's origin coordinates.
            w.Write(-2000.0); w.Write(3000.0); w.Write(1500.0);
            w.Write(500.0); w.Write(500.0); w.Write(1.0);
            // Columns, rows, then the layer count, which the rejection test raises to 1000 while
            // only one layer follows.
            w.Write(3); w.Write(2); w.Write(layers);
            // Layer altitude, product count, product name and unit.
            w.Write(1500.0); w.Write(1); Text(w, "DBZ"); Text(w, "dBZ");
            // Rows are written with x running fastest, so cell (2, 1) holds 10 * 2 + 1 = 21.
            for (int y = 0; y < 2; y++) for (int x = 0; x < 3; x++) w.Write(10f * x + y);
            return new DataFile("KOUN_20231114_221320.ggf", ms, FileFormat.GURUGridFile);
        }

        /// <summary>
        /// Writes the grid to a file with a sensor_date_time name so the ingest reads it from disk
        /// as it would a dropped file.
        /// </summary>
        static string Write(string dir)
        {
            string path = Path.Combine(dir, "KOUN_20231114_221320.ggf");
            File.WriteAllBytes(path, Grid(2, 1).DecompressedStream.ToArray());
            return path;
        }

        /// <summary>
        /// Fails the test unless the ingest gave exactly one gridded dataset with exactly one
        /// projected square grid layer, and returns that layer.
        /// </summary>
        static ProjectedSquareGrid Layer(List<Dataset> ingested)
        {
            GriddedDataset gd = Assert.IsType<GriddedDataset>(Assert.Single(ingested));
            return Assert.IsAssignableFrom<ProjectedSquareGrid>(Assert.Single(gd.Layers));
        }

        [Fact]
        public void GridFileBecomesATransverseMercatorGrid()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                ProjectedSquareGrid g = Layer(FileIngest.Ingest(Write(dir)));
                Assert.Equal("KOUN", g.FileInfo.SensorName);
                Assert.Equal(new[] { 3, 2 }, new[] { g.X_Dimension, g.Y_Dimension });
                Assert.Equal(1500.0, g.AltitudeMSL);
                Assert.Equal("DBZ", Assert.Single(g.Products));
                Assert.Equal(21f, g.Data[0][2, 1]);
                Assert.Equal(-97.5, Assert.IsType<TransverseMercator>(g.GeographicProjection).LongitudeOrigin);
                Assert.Equal(new[] { -2000.0, 3000.0 }, g.OriginCoordinates.Take(2));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void RejectsNewerVersionAndImpossibleLayerCount()
        {
            // Grid(3, 1) has a version newer than 2; Grid(2, 1000) claims more layers than its
            // bytes can hold.
            Assert.Throws<InvalidDataException>(() => new GURUGridFile(Grid(3, 1)));
            Assert.Throws<InvalidDataException>(() => new GURUGridFile(Grid(2, 1000)));
        }

        [Fact]
        public void IngestedGridWritesBackAsAGridFile()
        {
            // The exports folder is given with a trailing separator and lives inside the temporary
            // folder, so deleting that folder removes the export too.
            string dir = Directory.CreateTempSubdirectory().FullName, exports = Path.Combine(dir, "exports") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(exports);
            // The old "Exports" entry, or its absence, is remembered so the finally block can put
            // the shared setting back.
            bool had = ApplicationData.Folders.TryGetValue("Exports", out string keep);
            ApplicationData.Folders["Exports"] = exports;
            try
            {
                ProjectedSquareGrid.WriteGridFile(new List<ProjectedSquareGrid> { Layer(FileIngest.Ingest(Write(dir))) });
                // Exactly one .ggf file must appear in the exports folder.
                ProjectedSquareGrid back = Layer(FileIngest.Ingest(Assert.Single(Directory.GetFiles(exports, "*.ggf"))));
                Assert.Equal("KOUN", back.FileInfo.SensorName);
                Assert.Equal(new System.DateTime(2023, 11, 14, 22, 18, 20), back.EndTime);
                Assert.Equal(new[] { 3, 2 }, new[] { back.X_Dimension, back.Y_Dimension });
                Assert.Equal(1500.0, back.AltitudeMSL);
                Assert.Equal(21f, back.Data[0][2, 1]);
                Assert.Equal(new[] { -2000.0, 3000.0 }, back.OriginCoordinates.Take(2));
            }
            finally
            {
                if (had) ApplicationData.Folders["Exports"] = keep; else ApplicationData.Folders.Remove("Exports");
                Directory.Delete(dir, true);
            }
        }
    }
}
