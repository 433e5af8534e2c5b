using System.Collections.Generic;
using System.IO;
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
            w.Write(version);
            w.Write((short)1);
            Text(w, "KOUN");
            w.Write(1.7e9); w.Write(1.7e9 + 300);
            w.Write(1); Text(w, "storm_u"); Text(w, "5.5");
            w.Write(-97.5);
            w.Write(1);
            w.Write(-2000.0); w.Write(3000.0); w.Write(1500.0);
            w.Write(500.0); w.Write(500.0); w.Write(1.0);
            w.Write(3); w.Write(2); w.Write(layers);
            w.Write(1500.0); w.Write(1); Text(w, "DBZ"); Text(w, "dBZ");
            for (int y = 0; y < 2; y++) for (int x = 0; x < 3; x++) w.Write(10f * x + y);
            return new DataFile("KOUN_20231114_221320.ggf", ms, FileFormat.GURUGridFile);
        }

        [Fact]
        public void ReadsHeaderProjectionAndCells()
        {
            GURUGridFile g = new GURUGridFile(Grid(2, 1));
            Assert.Equal(GridType.ConformalGrid, g.GridType);
            Assert.Equal("KOUN", g.SensorName);
            Assert.Equal(-97.5, g.LongitudeOrigin);
            Assert.Equal(5.5, g.GetMetadataDouble("storm_u", 0));
            Assert.Equal(new[] { 3, 2, 1 }, g.Dimensions);
            Assert.Equal(new[] { -2000.0, 3000.0, 1500.0 }, g.Origin);
            Assert.Equal("DBZ", g.LayerProducts[0][0]);
            Assert.Equal("dBZ", g.LayerUnits[0][0]);
            Assert.Equal(21f, g.Data[0][0][2, 1]);
        }

        [Fact]
        public void RejectsNewerVersionAndImpossibleLayerCount()
        {
            Assert.Throws<InvalidDataException>(() => new GURUGridFile(Grid(3, 1)));
            Assert.Throws<InvalidDataException>(() => new GURUGridFile(Grid(2, 1000)));
        }

        [Fact]
        public void WriteGridFileReadsBack()
        {
            // Built by hand: the grid loaders build their mesh in parallel under App's ingest
            // settings, which need WPF.
            ProjectedSquareGrid grid = new ProjectedSquareGrid();
            System.GC.SuppressFinalize(grid); // holds no textures or mesh to release
            grid.Generated = true;
            grid.GridType = GridType.ConformalGrid;
            grid.FileInfo = Grid(2, 1);
            grid.GeographicProjection = new TransverseMercator(-97.5, 6378137.0, 6356752.314245);
            grid.OriginCoordinates = new[] { -2000.0, 3000.0 };
            grid.AltitudeMSL = 1500;
            grid.StartTime = new System.DateTime(2023, 11, 14, 22, 13, 20);
            grid.EndTime = grid.StartTime.AddMinutes(5);
            grid.X_CellSize = grid.Y_CellSize = 500; grid.Z_CellSize = 1;
            grid.X_Dimension = 3; grid.Y_Dimension = 2;
            grid.Products = new List<string> { "DBZ" };
            grid.Units = new Dictionary<string, string> { { "DBZ", "dBZ" } };
            float[,] dbz = new float[3, 2];
            dbz[2, 1] = 21f;
            grid.Data = new List<float[,]> { dbz };

            string exports = Path.Combine(Path.GetTempPath(), "guru2-" + System.Guid.NewGuid()) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(exports);
            bool had = ApplicationData.Folders.TryGetValue("Exports", out string keep);
            ApplicationData.Folders["Exports"] = exports;
            try
            {
                ProjectedSquareGrid.WriteGridFile(new List<ProjectedSquareGrid> { grid });
                string path = Directory.GetFiles(exports, "*.ggf")[0];
                GURUGridFile back = new GURUGridFile(new DataFile(path, new MemoryStream(File.ReadAllBytes(path)), FileFormat.GURUGridFile));
                Assert.Equal("KOUN", back.SensorName);
                Assert.Equal(-97.5, back.LongitudeOrigin);
                Assert.Equal(grid.EndTime, back.EndTime);
                Assert.Equal(new[] { -2000.0, 3000.0, 1500.0 }, back.Origin);
                Assert.Equal(new[] { 3, 2, 1 }, back.Dimensions);
                Assert.Equal(1500.0, back.LayerAltitudesMSL[0]);
                Assert.Equal(21f, back.Data[0][0][2, 1]);
            }
            finally
            {
                if (had) ApplicationData.Folders["Exports"] = keep; else ApplicationData.Folders.Remove("Exports");
                Directory.Delete(exports, true);
            }
        }
    }
}
