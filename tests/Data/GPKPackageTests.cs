/*
 * Builds .gpk zip packages in a per-test temporary folder, feeds them through FileIngest and
 * checks what comes back. A recognised package returns an empty dataset list and instead appends
 * an overlay to OverlayManager.TestOverlays, which each test reads at the count taken before
 * ingesting. Broken packages give null or an empty list and add no overlay. The last test drives
 * GURUPK's MD5 list directly on an open archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using GURU2.Data;
using GURU2.Data.DataSources;
using GURU2.GIS;
using GURU2.Rendering;
using GURU2.Utilities;
using PureHDF;
using Xunit;

namespace GURU2.Tests.Data
{
    /// <summary>
    /// Shares its collection with ColorPaletteTests, so xUnit runs these apart from other tests
    /// that rewrite ApplicationData.Folders; LmaBundleBecomesAFlashOverlay swaps the Staging entry.
    /// </summary>
    [Collection("Shared settings")]
    public class GPKPackageTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own GUID-named folder,
        /// made by the constructor and removed with all its contents by Dispose.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "guru2-gpk-" + Guid.NewGuid().ToString("N"));

        public GPKPackageTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Writes a zip at dir/name holding each key as an entry whose text is the value; the
        /// archive is disposed before returning, so the finished file can be read from the path.
        /// </summary>
        string Package(string name, Dictionary<string, string> entries)
        {
            string path = Path.Combine(dir, name);
            using (ZipArchive za = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var e in entries)
                    using (StreamWriter w = new StreamWriter(za.CreateEntry(e.Key).Open()))
                        w.Write(e.Value);
            return path;
        }

        [Fact]
        public void LmaBundleBecomesAFlashOverlay()
        {
            // 101 events of one flash, 10 ms apart from 43200 s, which is 12:00:00 and matches the
            // time in the file name.
            LMA_Event[] events = Enumerable.Range(0, 101).Select(i => new LMA_Event { alt = 5000, flash_id = 0, lat = 35.2f, lon = -97.4f, time = 43200 + i * 0.01 }).ToArray();
            string h5 = Path.Combine(dir, "LMA_240601_120000_600.h5");
            new H5File
            {
                // Both groups hold a dataset named like the file's stem, written by PureHDF as
                // arrays of the LMA_Flash and LMA_Event structs.
                ["flashes"] = new H5Group { ["LMA_240601_120000_600"] = new[] { new LMA_Flash { duration = 1, flash_id = 0 } } },
                ["events"] = new H5Group { ["LMA_240601_120000_600"] = events }
            }.Write(h5);
            string path = Path.Combine(dir, "lma.gpk");
            using (ZipArchive za = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                za.CreateEntryFromFile(h5, Path.GetFileName(h5));
                using (StreamWriter w = new StreamWriter(za.CreateEntry("guru-pk.txt").Open()))
                    w.Write("FRMT lma-iop-h5-bundle-v1\nDATA *\n");
            }

            bool had = ApplicationData.Folders.TryGetValue("Staging", out string keep);
            // Points Staging at the test folder; the finally block restores the earlier entry, or
            // removes it if there was none.
            ApplicationData.Folders["Staging"] = dir + Path.DirectorySeparatorChar;
            try
            {
                // Counting first makes TestOverlays[before] the overlay this ingest appends.
                int before = OverlayManager.TestOverlays.Count;
                Assert.Empty(FileIngest.Ingest(path));
                LMAFlashOverlay o = Assert.IsType<LMAFlashOverlay>(OverlayManager.TestOverlays[before]);
                // Whole seconds from the Unix epoch to the time stamped in the file name.
                Assert.Equal((uint)(new DateTime(2024, 6, 1, 12, 0, 0) - new DateTime(1970, 1, 1)).TotalSeconds, o.UnixTime);
                // The staged copy is closed before it is deleted.
                Assert.DoesNotContain(Directory.GetFiles("/proc/self/fd"), fd => (new FileInfo(fd).LinkTarget ?? "").StartsWith(dir));
            }
            finally
            {
                if (had) ApplicationData.Folders["Staging"] = keep; else ApplicationData.Folders.Remove("Staging");
            }
        }

        [Fact]
        public void DroneSoundingLabelsCarryTheVirtualPotentialTemperature()
        {
            // Seconds, temperature (C), pressure (hPa), humidity (%), -, lat, lon, alt: at 20 C,
            // 1000 hPa and 50 % the virtual potential temperature is 294.5 K.
            string path = Package("drone.gpk", new Dictionary<string, string>
            {
                ["guru-pk.txt"] = "FRMT drone-csv-02\nDATA *\n",
                ["20180822-043800.csv"] = "t,T,P,RH,x,lat,lon,alt\n0,20,1000,50,0,35.2,-97.4,150\n1,20,1000,50,0,35.2,-97.4,150\n"
            });
            int before = OverlayManager.TestOverlays.Count;
            Assert.Empty(FileIngest.Ingest(path));
            SoundingOverlay o = Assert.IsType<SoundingOverlay>(OverlayManager.TestOverlays[before]);
            // Builds, with the same font, the label geometry for a first sample carrying the
            // computed temperature and a second with altitude only, and compares vertex counts
            // rather than vertex data.
            var expected = Renderer.OpenSans.labelFactory.GenerateTemporalPlaceLabelVBO(new List<double[]> { new[] { -97.4, 35.2 }, new[] { -97.4, 35.2 } },
                new List<float> { 14, 14 }, new List<string> { "150m / 294.5K", "150m" }, new List<uint> { 0, 1 }, new List<uint> { 1, 1 });
            Assert.Equal(expected.VertexCount, o.LabelGeometry.VertexCount);
        }

        [Fact]
        public void BadPackagesYieldNothing()
        {
            // Without guru-pk.txt the ingest returns null rather than an empty list.
            Assert.Null(FileIngest.Ingest(Package("nomanifest.gpk", new Dictionary<string, string> { ["a.txt"] = "x" })));
            Assert.Empty(FileIngest.Ingest(Package("unknown.gpk", new Dictionary<string, string> { ["guru-pk.txt"] = "FRMT no-such-01\nDATA *\n" })));
            int before = OverlayManager.TestOverlays.Count;
            // A TIME value that does not parse also gives an empty list, and the unchanged overlay
            // count shows nothing was added.
            Assert.Empty(FileIngest.Ingest(Package("time.gpk", new Dictionary<string, string> { ["guru-pk.txt"] = "FRMT hrt-track-01\nVRSN 2\nTIME soon\nDATA *\n", ["t.csv"] = "1,2" })));
            Assert.Equal(before, OverlayManager.TestOverlays.Count);
        }

        [Fact]
        public void Md5ListValidatesUntilAnEntryChanges()
        {
            string path = Package("pk.gpk", new Dictionary<string, string> { ["guru-pk.txt"] = "FRMT gpx-01\n", ["b.gpx"] = "<gpx/>" });
            using (ZipArchive za = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                // A fresh package has no MD5 list, so validation fails until GenerateMD5 writes
                // one for the current entries.
                Assert.False(GURUPK.ValidateMD5(za));
                GURUPK.GenerateMD5(za);
                Assert.True(GURUPK.ValidateMD5(za));
                // An entry added after the list was made fails validation.
                using (StreamWriter w = new StreamWriter(za.CreateEntry("c.gpx").Open())) w.Write("<gpx/>");
                Assert.False(GURUPK.ValidateMD5(za));
                // Deleting c.gpx restores the listed names, so when b.gpx is rewritten with other
                // bytes, only a content change is left, and that fails too.
                za.GetEntry("c.gpx").Delete();
                za.GetEntry("b.gpx").Delete();
                using (StreamWriter w = new StreamWriter(za.CreateEntry("b.gpx").Open())) w.Write("<gpx></gpx>");
                Assert.False(GURUPK.ValidateMD5(za));
            }
        }
    }
}
