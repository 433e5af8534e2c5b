/*
 * Tests the ingest of packed single-band satellite imagery stored as HDF5/NetCDF. Write builds one
 * small file per band with a packed image, x and y coordinate scales, and projection and
 * satellite-position attributes. The first test zips four such files with a manifest and checks
 * that FileIngest turns them into one geostationary grid. The second test calls
 * SatelliteDataset.FromNetCDFFile directly on files that lack the image or have a mismatched x
 * length. Each instance gets its own temporary folder, so tests never share files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using GURU2.Data;
using GURU2.GIS.Projections;
using GURU2.Utilities;
using GURU2.Data.DataSources;
using PureHDF;
using Xunit;

namespace GURU2.Tests.Data
{
    [Collection("Shared settings")]
    public class SatelliteDatasetTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh, uniquely named
        /// folder. Dispose deletes it recursively after the test.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "guru2-goes-" + Guid.NewGuid().ToString("N"));

        public SatelliteDatasetTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Makes a coordinate variable tagged as a dimension scale. A reader unpacks each stored
        /// short v as v × scale + offset.
        /// </summary>
        static H5Dataset Scale(string name, short[] values, float scale, float offset)
        {
            H5Dataset d = new H5Dataset(values);
            d.Attributes["CLASS"] = "DIMENSION_SCALE";
            d.Attributes["NAME"] = name;
            d.Attributes["scale_factor"] = scale;
            d.Attributes["add_offset"] = offset;
            return d;
        }

        // A 3 x 2 CMI grid of one band in kelvin, packed shorts with scale 0.1 and offset 200, one fill cell.
        string Write(string variable, int nx, byte band = 13)
        {
            // The x shorts 0, 10, 20 unpack to -0.1, -0.09 and -0.08. That spacing of 0.01 is what
            // the first test expects as X_CellSize. The y shorts 2 and 1 unpack to 0.052 and
            // 0.051, so y runs downward.
            short[] xs = new short[nx];
            for (int i = 0; i < nx; i++) xs[i] = (short)(10 * i);
            H5Dataset x = Scale("x", xs, 0.001f, -0.1f), y = Scale("y", new short[] { 2, 1 }, 0.001f, 0.05f);
            // The -1 equals _FillValue, so that cell (first row, third column) must come back as
            // missing, not as 199.9 K.
            H5Dataset cmi = new H5Dataset(new short[,] { { 1000, 1010, -1 }, { 1020, 1030, 1040 } });
            cmi.Attributes["scale_factor"] = 0.1f;
            cmi.Attributes["add_offset"] = 200f;
            cmi.Attributes["_FillValue"] = (short)-1;
            cmi.Attributes["units"] = "K";
            // With another x length the image is left on its own (phony) dimensions.
            if (nx == 3) cmi.Attributes["DIMENSION_LIST"] = new H5ObjectReference[][] { new H5ObjectReference[] { y }, new H5ObjectReference[] { x } };
            // The projection variable is a scalar whose value is unused; only its attributes
            // describe the fixed-grid geometry.
            H5Dataset proj = new H5Dataset(0);
            proj.Attributes["longitude_of_projection_origin"] = -75.0;
            proj.Attributes["perspective_point_height"] = 35786023.0;
            proj.Attributes["semi_major_axis"] = 6378137.0;
            proj.Attributes["semi_minor_axis"] = 6356752.31414;
            proj.Attributes["sweep_angle_axis"] = "x";
            // The variable parameter names the image entry. Passing something other than "CMI"
            // produces a file with no image at all, for the rejection test.
            H5File f = new H5File
            {
                ["x"] = x, ["y"] = y, [variable] = cmi, ["band_id"] = new byte[] { band }, ["goes_imager_projection"] = proj,
                ["nominal_satellite_height"] = new H5Dataset(35786.023f),
                ["nominal_satellite_subpoint_lat"] = new H5Dataset(0f), ["nominal_satellite_subpoint_lon"] = new H5Dataset(-75.2f)
            };
            // The band goes into the name as two digits, so each band in a package gets its own
            // file and its own zip entry.
            string path = Path.Combine(dir, "OR_ABI-L2-CMIPC-M6C" + band.ToString("00") + "_G16_s20241531201171_e20241531203544_c20241531204021.nc");
            f.Write(path);
            return path;
        }

        /// <summary>
        /// Checks that a package of four bands becomes one grid. Band 13 is kept as the single
        /// product, and the other bands only feed the colour-channel products.
        /// </summary>
        [Fact]
        public void BandPackageBecomesAGeostationaryGridWithColourChannels()
        {
            // Named and described as GOESBandPoller packages them.
            string path = Path.Combine(dir, "GPK.SAT.G16C.CMIP.20240601.120117.zip");
            using (ZipArchive za = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // The manifest starts with its header lines, and the loop appends one DATA line
                // per entry. It is written last, as guru-pk.txt inside the zip.
                string manifest = "[GURU-PK]\nVRSN 1\nFRMT satellite-multiproduct-01\nSNSR GOES-East C CMIP\n";
                foreach (byte band in new byte[] { 1, 2, 3, 13 })
                {
                    string nc = Write("CMI", 3, band);
                    za.CreateEntryFromFile(nc, Path.GetFileName(nc));
                    manifest += "DATA " + Path.GetFileName(nc) + "\n";
                }
                using (StreamWriter w = new StreamWriter(za.CreateEntry("guru-pk.txt").Open())) w.Write(manifest);
            }

            // Staging is pointed at the test folder for the ingest. The finally block puts back
            // the old value, or removes the key if there was none, so later tests in the shared
            // collection see the original setting.
            bool had = ApplicationData.Folders.TryGetValue("Staging", out string keep);
            ApplicationData.Folders["Staging"] = dir + Path.DirectorySeparatorChar;
            try
            {
                // The ingest must yield exactly one dataset holding one layer, even though the
                // package carries four band files.
                GriddedDataset gd = Assert.IsType<GriddedDataset>(Assert.Single(FileIngest.Ingest(path)));
                ProjectedSquareGrid g = Assert.IsType<ProjectedSquareGrid>(Assert.Single(gd.Layers));
                Assert.Equal("G16C", g.RadarInfo.Name);
                Assert.Equal("CMI (13)", Assert.Single(g.Products));
                Assert.Equal(new[] { "R+IR", "RGB+IR", "RGB" }, g.MultiChannelProducts);
                Assert.Equal(new[] { 3, 2 }, new[] { g.X_Dimension, g.Y_Dimension });
                Assert.Equal(0.01, g.X_CellSize, 5);
                Assert.Equal(27.0, g.Data[0][0, 1], 3);
                // The fill cell from the file's first row appears at y index 1. So the grid stores
                // rows bottom-up, and the file's top row becomes the highest y.
                Assert.Equal(float.NegativeInfinity, g.Data[0][2, 1]);
                Assert.Equal(-75.0, Assert.IsType<GeostationarySatellite>(g.GeographicProjection).LongitudeOrigin);
                // The expected start time is the one carried in both the package name and the band
                // file names.
                Assert.Equal(new DateTime(2024, 6, 1, 12, 1, 17), g.StartTime);
            }
            finally
            {
                if (had) ApplicationData.Folders["Staging"] = keep; else ApplicationData.Folders.Remove("Staging");
            }
        }

        [Fact]
        public void RejectsMissingImageAndMismatchedGrid()
        {
            // With the image stored as "DQF", there is no CMI variable to look up, so the reader
            // throws KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => SatelliteDataset.FromNetCDFFile(Write("DQF", 3)));
            // With nx = 4, the image keeps its own dimensions of length 3 and no DIMENSION_LIST.
            // The x scale of length 4 then cannot describe it, and the reader rejects the file.
            Assert.Throws<InvalidDataException>(() => SatelliteDataset.FromNetCDFFile(Write("CMI", 4)));
        }
    }
}
