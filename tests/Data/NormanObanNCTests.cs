/*
 * Builds radar packages in a per-test temp folder and checks that ingest turns them into sweeps.
 * Each ingest test writes HDF5-backed NetCDF files with PureHDF and zips them with a guru-pk.txt
 * manifest. It then points the shared "Staging" folder at the temp folder, runs FileIngest.Ingest
 * and restores the folder in a finally block. The last test calls the NormanNC and ObanNC loaders
 * directly on a file with no attributes. The constructor makes the folder and Dispose deletes it
 * recursively, so every test starts with an empty folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using GURU2.Data;
using GURU2.Utilities;
using GURU2.Data.DataSources;
using PureHDF;
using Xunit;

namespace GURU2.Tests.Data
{
    /// <summary>
    /// xUnit does not run tests in the same collection in parallel, which matters here because the
    /// ingest tests rewrite the process-wide ApplicationData.Folders entry.
    /// </summary>
    [Collection("Shared settings")]
    public class NormanObanNCTests : IDisposable
    {
        /// <summary>
        /// The GUID in the name keeps every test instance, including those of other classes, out of
        /// each other's folders.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "guru2-norman-" + Guid.NewGuid().ToString("N"));

        public NormanObanNCTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Writes the PureHDF file under the temp folder and returns its full path, so callers can
        /// zip it or load it directly.
        /// </summary>
        string Write(string name, H5File f)
        {
            string path = Path.Combine(dir, name);
            f.Write(path);
            return path;
        }

        // A 2-ray, 3-gate reflectivity sweep as the denormanizer packages it: one missing and one
        // range-folded gate.
        [Fact]
        public void NormanPackageBecomesASweep()
        {
            // Two rays of three gates: ray 0 holds the missing marker -99900 at gate 1, and ray 1
            // holds the range-folded marker -99901 at gate 0; the attributes below name both
            // markers.
            H5File f = new H5File
            {
                ["Azimuth"] = new float[] { -10f, 1f },
                ["GateWidth"] = new float[] { 75f, 75f },
                ["BeamWidth"] = new float[] { 0.9f, 0.9f },
                ["Reflectivity"] = new float[,] { { 10f, -99900f, 12f }, { -99901f, 21f, 22f } }
            };
            // Time is seconds since the Unix epoch and must match the start time asserted below;
            // Elevation becomes the sweep's fixed tilt.
            f.Attributes = new Dictionary<string, object>
            {
                ["radarName-value"] = "KOUN", ["Latitude"] = 35.2, ["Longitude"] = -97.4, ["Height"] = 370.0, ["Elevation"] = 0.5,
                ["RangeToFirstGate"] = 2000.0, ["Time"] = 1717243200.0, ["TypeName"] = "Reflectivity",
                ["MissingData"] = -99900.0, ["RangeFolded"] = -99901.0, ["Nyquist_Vel-value"] = 28.5
            };
            // The .nc file is written to disk first and then copied into the zip under its bare
            // file name.
            string nc = Write("KOUN_20240601-120000_Reflectivity.nc", f), path = Path.Combine(dir, "GPK.NORMAN.KOUN.zip");
            using (ZipArchive za = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                za.CreateEntryFromFile(nc, Path.GetFileName(nc));
                // The manifest is a second zip entry, written as text with the format line and a
                // DATA line.
                using (StreamWriter w = new StreamWriter(za.CreateEntry("guru-pk.txt").Open())) w.Write("FRMT denormanized-01\nDATA *\n");
            }

            // Any existing Staging entry is remembered so the finally block can put it back, or
            // remove the key if there was none.
            bool had = ApplicationData.Folders.TryGetValue("Staging", out string keep);
            // Staging points at the temp folder, with a trailing separator, only for the duration
            // of the ingest.
            ApplicationData.Folders["Staging"] = dir + Path.DirectorySeparatorChar;
            try
            {
                RadarVolume v = Assert.IsType<RadarVolume>(Assert.Single(FileIngest.Ingest(path)));
                Sweep s = Assert.Single(v.Sweeps);
                Assert.Equal("KOUN", s.RadarInfo.Name);
                Assert.Equal(35.2, s.RadarInfo.Latitude);
                Assert.Equal(0.5, s.FixedTiltAngle, 3);
                // Azimuth -10 comes back as 350, so negative azimuths are wrapped into 0 to 360,
                // while 1 stays 1.
                Assert.Equal(new[] { 350f, 1f }, s.Rays.Select(r => (float)r.Azimuth));
                Assert.Equal(new DateTime(2024, 6, 1, 12, 0, 0), s.GetStartTime());
                // 10 passes through unchanged, and the MissingData value -99900 at ray 0 gate 1
                // becomes negative infinity.
                Assert.Equal(10f, s.Rays[0].Moments[0][0]);
                Assert.Equal(float.NegativeInfinity, s.Rays[0].Moments[0][1]);
                // The RangeFolded value -99901 becomes NaN; Assert.Equal on floats counts NaN as
                // equal to NaN, so this line checks the marker.
                Assert.Equal(float.NaN, s.Rays[1].Moments[0][0]);
                Assert.Equal(22f, s.Rays[1].Moments[0][2]);
            }
            finally
            {
                // Restores the shared setting even when an assertion above throws.
                if (had) ApplicationData.Folders["Staging"] = keep; else ApplicationData.Folders.Remove("Staging");
            }
        }

        // A moment with no product code is left out of the rays, and a second reflectivity keeps
        // its own name.
        [Fact]
        public void NormanPackageWithExtraMomentsBecomesASweep()
        {
            // Three one-moment files go into one zip, with gate values 10 (Kdp), 20 (Reflectivity)
            // and 30 (ReflectivityLowPRF), so each gate value shows which file it came from.
            string path = Path.Combine(dir, "GPK.NORMAN.KOUN.zip");
            using (ZipArchive za = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                float v = 10f;
                foreach (string m in new[] { "Kdp", "Reflectivity", "ReflectivityLowPRF" })
                {
                    H5File f = new H5File
                    {
                        ["Azimuth"] = new float[] { 0f, 1f }, ["GateWidth"] = new float[] { 75f, 75f }, ["BeamWidth"] = new float[] { 0.9f, 0.9f },
                        [m] = new float[,] { { v, v }, { v, v } }
                    };
                    f.Attributes = new Dictionary<string, object>
                    {
                        ["radarName-value"] = "KOUN", ["Latitude"] = 35.2, ["Longitude"] = -97.4, ["Height"] = 370.0, ["Elevation"] = 0.5,
                        ["RangeToFirstGate"] = 2000.0, ["Time"] = 1717243200.0, ["TypeName"] = m,
                        ["MissingData"] = -99900.0, ["RangeFolded"] = -99901.0, ["Nyquist_Vel-value"] = 28.5
                    };
                    string nc = Write("KOUN_20240601-120000_" + m + ".nc", f);
                    za.CreateEntryFromFile(nc, Path.GetFileName(nc));
                    // Stepping v after each file gives every moment its own value.
                    v += 10f;
                }
                using (StreamWriter w = new StreamWriter(za.CreateEntry("guru-pk.txt").Open())) w.Write("FRMT denormanized-01\nDATA *\n");
            }

            bool had = ApplicationData.Folders.TryGetValue("Staging", out string keep);
            ApplicationData.Folders["Staging"] = dir + Path.DirectorySeparatorChar;
            try
            {
                Sweep s = Assert.Single(Assert.IsType<RadarVolume>(Assert.Single(FileIngest.Ingest(path))).Sweeps);
                // Kdp is dropped, Reflectivity is listed as REF, and ReflectivityLowPRF keeps its
                // own name rather than becoming a second REF.
                Assert.Equal(new[] { "REF", "ReflectivityLowPRF" }, s.Products);
                // Gate 0 of ray 0 reads 20, then 30, so the moment order in each ray matches the
                // Products order.
                Assert.Equal(new[] { 20f, 30f }, s.Rays[0].Moments.Select(x => x[0]));
            }
            finally
            {
                if (had) ApplicationData.Folders["Staging"] = keep; else ApplicationData.Folders.Remove("Staging");
            }
        }

        /// <summary>
        /// Both loaders report a missing attribute by throwing KeyNotFoundException.
        /// </summary>
        [Fact]
        public void MissingAttributesAreReportedByTheLoaders()
        {
            // A file holding only an Azimuth dataset and no attributes at all.
            string bare = Write("bare.nc", new H5File { ["Azimuth"] = new float[] { 1f } });
            // For NormanNC, the message names the first attribute it needs, radarName-value; the
            // next line shows that the constructor alone already throws.
            Assert.Contains("radarName-value", Assert.Throws<KeyNotFoundException>(() => new NormanNC(bare).LoadNetCDF(bare)).Message);
            Assert.Throws<KeyNotFoundException>(() => new NormanNC(bare));
            // ObanNC throws with the fixed text "start_date not found".
            Assert.Equal("start_date not found", Assert.Throws<KeyNotFoundException>(() => new ObanNC(bare).LoadNetCDF(bare)).Message);
        }
    }
}
