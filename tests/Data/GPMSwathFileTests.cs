/*
 * Checks GPMSwathFile through FileIngest and direct Read. A swath group of 2 scans by 3 rays, with
 * per-scan time parts and a precipitation field, becomes one ProjectedSquareGrid on swath
 * geolocation. Other cases check the error messages for a non-HDF5 file, an unknown group name, a
 * group without coordinates and a group without a supported product.
 */
using System;
using System.IO;
using GURU2.Data;
using GURU2.Data.DataSources;
using GURU2.GIS.Projections;
using PureHDF;
using Xunit;

namespace GURU2.Tests.Data
{
    public class GPMSwathFileTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "guru2-gpm-" + Guid.NewGuid().ToString("N"));

        public GPMSwathFileTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        string Write(string name, H5File file)
        {
            string path = Path.Combine(dir, name);
            file.Write(path);
            return path;
        }

        /// <summary>
        /// Latitude and Longitude are [scan, ray]. ScanTime holds one value per scan for each time
        /// part, so the first and last scans give the start and end times.
        /// </summary>
        static H5Group Swath(bool withProduct)
        {
            H5Group g = new H5Group
            {
                ["Latitude"] = new float[,] { { 10f, 10.1f, 10.2f }, { 10.5f, 10.6f, 10.7f } },
                ["Longitude"] = new float[,] { { 20f, 20.1f, 20.2f }, { 20.5f, 20.6f, 20.7f } },
                ["ScanTime"] = new H5Group
                {
                    ["Year"] = new short[] { 2024, 2024 }, ["Month"] = new byte[] { 6, 6 }, ["DayOfMonth"] = new byte[] { 1, 1 },
                    ["Hour"] = new byte[] { 12, 12 }, ["Minute"] = new byte[] { 0, 1 }, ["Second"] = new byte[] { 30, 0 },
                    ["MilliSecond"] = new short[] { 250, 0 }
                }
            };
            if (withProduct)
                g["SLV"] = new H5Group { ["precipRateNearSurface"] = new double[,] { { 0, 1.5, 2 }, { 3, 4, 5 } } };
            return g;
        }

        [Fact]
        public void SwathBecomesAGridOnItsGeolocation()
        {
            GriddedDataset gd = Assert.IsType<GriddedDataset>(Assert.Single(FileIngest.Ingest(Write("2A.GPM.DPR.V9-20211125.HDF5", new H5File { ["FS"] = Swath(true) }))));
            ProjectedSquareGrid g = Assert.IsType<ProjectedSquareGrid>(Assert.Single(gd.Layers));
            Assert.Equal("GPM DPR", g.RadarInfo.Name);
            // X counts the 3 rays and Y the 2 scans.
            Assert.Equal(new[] { 3, 2 }, new[] { g.X_Dimension, g.Y_Dimension });
            Assert.Equal("precipRateNearSurface", Assert.Single(g.Products));
            // Fields are [scan, ray] in the file and [ray, scan] on the grid.
            Assert.Equal(1.5f, g.Data[0][1, 0]);
            Assert.Equal(5f, g.Data[0][2, 1]);
            Assert.IsType<SwathGeolocation>(g.GeographicProjection);
            // Start comes from the first scan's parts including its 250 ms; end comes from the
            // last scan.
            Assert.Equal(new DateTime(2024, 6, 1, 12, 0, 30, 250, DateTimeKind.Utc), g.StartTime);
            Assert.Equal(new DateTime(2024, 6, 1, 12, 1, 0, DateTimeKind.Utc), g.EndTime);
        }

        [Fact]
        public void RejectsNonHDF5MissingSwathAndNoProduct()
        {
            string text = Path.Combine(dir, "x.HDF5");
            File.WriteAllText(text, "not hdf5");
            // Assert.Throws<Exception> requires the thrown type to be exactly Exception, and only
            // message prefixes are checked.
            Assert.StartsWith("Cannot open HDF5 file", Assert.Throws<Exception>(() => GPMSwathFile.Read(text)).Message);
            // FS and NS are accepted as swath group names, XX is not.
            Assert.StartsWith("No swath group", Assert.Throws<Exception>(() => GPMSwathFile.Read(Write("a.HDF5", new H5File { ["XX"] = Swath(true) }))).Message);
            Assert.StartsWith("Latitude/Longitude missing", Assert.Throws<Exception>(() => GPMSwathFile.Read(Write("b.HDF5", new H5File { ["NS"] = new H5Group() }))).Message);
            Assert.StartsWith("No supported 2-D product", Assert.Throws<Exception>(() => GPMSwathFile.Read(Write("c.HDF5", new H5File { ["NS"] = Swath(false) }))).Message);
        }
    }
}
