using System;
using System.Collections.Generic;
using System.IO;
using GURU2.Data.DataSources;
using PureHDF;
using Xunit;

namespace GURU2.Tests.Data
{
    public class SatelliteDatasetTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "guru2-goes-" + Guid.NewGuid().ToString("N"));

        public SatelliteDatasetTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        static H5Dataset Scale(string name, short[] values, float scale, float offset)
        {
            H5Dataset d = new H5Dataset(values);
            d.Attributes["CLASS"] = "DIMENSION_SCALE";
            d.Attributes["NAME"] = name;
            d.Attributes["scale_factor"] = scale;
            d.Attributes["add_offset"] = offset;
            return d;
        }

        // A 3 x 2 band 13 CMI grid in kelvin, packed shorts with scale 0.1 and offset 200, one fill cell.
        string Write(string variable, int nx)
        {
            short[] xs = new short[nx];
            for (int i = 0; i < nx; i++) xs[i] = (short)(10 * i);
            H5Dataset x = Scale("x", xs, 0.001f, -0.1f), y = Scale("y", new short[] { 2, 1 }, 0.001f, 0.05f);
            H5Dataset cmi = new H5Dataset(new short[,] { { 1000, 1010, -1 }, { 1020, 1030, 1040 } });
            cmi.Attributes["scale_factor"] = 0.1f;
            cmi.Attributes["add_offset"] = 200f;
            cmi.Attributes["_FillValue"] = (short)-1;
            cmi.Attributes["units"] = "K";
            // With another x length the image is left on its own (phony) dimensions.
            if (nx == 3) cmi.Attributes["DIMENSION_LIST"] = new H5ObjectReference[][] { new H5ObjectReference[] { y }, new H5ObjectReference[] { x } };
            H5Dataset proj = new H5Dataset(0);
            proj.Attributes["longitude_of_projection_origin"] = -75.0;
            proj.Attributes["perspective_point_height"] = 35786023.0;
            proj.Attributes["semi_major_axis"] = 6378137.0;
            proj.Attributes["semi_minor_axis"] = 6356752.31414;
            proj.Attributes["sweep_angle_axis"] = "x";
            H5File f = new H5File
            {
                ["x"] = x, ["y"] = y, [variable] = cmi, ["band_id"] = new byte[] { 13 }, ["goes_imager_projection"] = proj,
                ["nominal_satellite_height"] = new H5Dataset(35786.023f),
                ["nominal_satellite_subpoint_lat"] = new H5Dataset(0f), ["nominal_satellite_subpoint_lon"] = new H5Dataset(-75.2f)
            };
            string path = Path.Combine(dir, "OR_ABI-L2-CMIPC-M6C13_G16_s20241531201171_e20241531203544_c20241531204021.nc");
            f.Write(path);
            return path;
        }

        [Fact]
        public void ReadsCloudMoistureImageryGridProjectionAndTimes()
        {
            SatelliteDataset s = SatelliteDataset.FromNetCDFFile(Write("CMI", 3));
            Assert.Equal("CMI", s.Product);
            Assert.Equal("C", s.Units);
            Assert.Equal(13, s.Band);
            Assert.Equal(-75.2, s.Longitude, 4);
            Assert.Equal(-75.0, s.ProjectionOrigin);
            Assert.Equal(new[] { 3, 2 }, new[] { s.Data.GetLength(0), s.Data.GetLength(1) });
            Assert.Equal(0.01, s.X_CellSize, 5);
            Assert.Equal(0.001, s.Y_CellSize, 5);
            Assert.Equal(27.0, s.Data[0, 1], 3);
            Assert.Equal(float.NegativeInfinity, s.Data[2, 1]);
            Assert.Equal(31.0, s.Data[2, 0], 3);
            Assert.Equal(new DateTime(2024, 6, 1, 12, 1, 17), s.StartTime);
        }

        [Fact]
        public void RejectsMissingImageAndMismatchedGrid()
        {
            Assert.Throws<KeyNotFoundException>(() => SatelliteDataset.FromNetCDFFile(Write("DQF", 3)));
            Assert.Throws<InvalidDataException>(() => SatelliteDataset.FromNetCDFFile(Write("CMI", 4)));
        }
    }
}
