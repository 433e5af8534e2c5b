/*
 * Writes a one-layer ODIM_H5 Cartesian composite with PureHDF and checks that FileIngest.Ingest
 * returns a gridded dataset. Its single projected grid must carry the expected time, altitude,
 * size, origin and decoded values. A second test checks that the ODIM reader rejects a file
 * without the HDF5 signature. Each test instance gets its own temp folder, made in the constructor
 * and deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GURU2.Data;
using PureHDF;
using Xunit;

namespace GURU2.Tests.Data
{
    public class ODIMCartesianTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "guru2-odim-" + Guid.NewGuid().ToString("N"));

        public ODIMCartesianTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// ODIM keeps metadata as attributes of its what and where groups; this wraps a dictionary
        /// in a group that has only attributes.
        /// </summary>
        static H5Group Attrs(Dictionary<string, object> a) { return new H5Group { Attributes = a }; }

        [Fact]
        public void CompositeBecomesAGriddedCappi()
        {
            string path = Path.Combine(dir, "comp.h5");
            // The 3 by 2 grid of 1000 m cells is centred on the aeqd origin, so its lower-left
            // corner sits 1500 m west and 1000 m south of it, matching the LL and UR corners.
            new H5File
            {
                Attributes = new Dictionary<string, object> { ["Conventions"] = "ODIM_H5/V2_2" },
                ["what"] = Attrs(new Dictionary<string, object> { ["object"] = "COMP", ["date"] = "20240601", ["time"] = "120000", ["source"] = "NOD:sehuv" }),
                ["dataset1"] = new H5Group
                {
                    ["what"] = Attrs(new Dictionary<string, object> { ["product"] = "CAPPI", ["prodpar"] = 500.0 }),
                    ["where"] = Attrs(new Dictionary<string, object>
                    {
                        ["projdef"] = "+proj=aeqd +lat_0=59 +lon_0=18", ["xsize"] = 3L, ["ysize"] = 2L, ["xscale"] = 1000.0, ["yscale"] = 1000.0,
                        ["LL_lon"] = 17.9739, ["LL_lat"] = 58.99102, ["UR_lon"] = 18.0261, ["UR_lat"] = 59.00898
                    }),
                    ["data1"] = new H5Group
                    {
                        ["what"] = Attrs(new Dictionary<string, object> { ["quantity"] = "DBZH", ["gain"] = 0.5, ["offset"] = -32.0, ["nodata"] = 255.0, ["undetect"] = 0.0 }),
                        ["data"] = new byte[,] { { 100, 255, 0 }, { 64, 84, 104 } }
                    }
                }
            }.Write(path);

            GriddedDataset gd = Assert.IsType<GriddedDataset>(Assert.Single(FileIngest.Ingest(path)));
            ProjectedSquareGrid g = Assert.IsType<ProjectedSquareGrid>(Assert.Single(gd.Layers));
            Assert.Equal(new DateTime(2024, 6, 1, 12, 0, 0), g.StartTime);
            Assert.Equal(500.0, g.AltitudeMSL);
            Assert.Equal(new[] { 3, 2 }, new[] { g.X_Dimension, g.Y_Dimension });
            Assert.Equal(1000.0, g.X_CellSize);
            // The origin is about (-1500, -1000) projected metres: half of 3 * 1000 and half of 2
            // * 1000.
            Assert.InRange(g.OriginCoordinates[0], -1505.0, -1495.0);
            Assert.InRange(g.OriginCoordinates[1], -1005.0, -995.0);
            Assert.Equal("DBZH", Assert.Single(g.Products));
            // The grid is read as [x, y] with y counting up from the south, so the first stored
            // row becomes y = 1; its raw 100 decodes as 0.5 * 100 - 32 = 18.
            Assert.Equal(18f, g.Data[0][0, 1]);
            // Raw 255 at [1, 1] is the nodata value and comes back as negative infinity.
            Assert.Equal(float.NegativeInfinity, g.Data[0][1, 1]);
            // Raw 104 at x 2 of the second stored row (y 0) decodes as 0.5 * 104 - 32 = 20.
            Assert.Equal(20f, g.Data[0][2, 0]);
        }

        [Fact]
        public void RejectsNonHDF5File()
        {
            string path = Path.Combine(dir, "bad.h5");
            // The ODIM constructor itself must throw, with a message starting "Not an HDF5 file".
            File.WriteAllText(path, "plain text, no HDF5 signature");
            Assert.StartsWith("Not an HDF5 file", Assert.Throws<InvalidDataException>(() => new ODIM(path)).Message);
        }
    }
}
