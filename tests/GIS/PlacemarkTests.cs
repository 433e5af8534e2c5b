/*
 * Tests placemark handling. This covers user placemarks saved to and read back from the
 * configuration folder, the city list read from a CSV with a population ranking and a spatial
 * index, and how GIS layer settings line up with the shapefile packages present. Tests that swap
 * ApplicationData.Folders entries or the Geographer's static lists restore them in finally. Shared
 * state, from the folder settings to the label font, makes the class run in the serial collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GURU2.GIS;
using GURU2.Rendering;
using GURU2.Utilities;
using Xunit;

namespace GURU2.Tests.GIS
{
    // Tests that change ApplicationData.Folders run one at a time.
    [Collection("Shared settings")]
    public class PlacemarkTests
    {
        private static readonly string Resources = Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>
        /// Labels need the shared font, so it is loaded once and left set for other tests.
        /// </summary>
        private static void LoadFont()
        {
            if (Renderer.OpenSans == null)
                Renderer.OpenSans = new VectorFont(Path.Combine(Resources, "OpenSans.bin"));
        }

        [Fact]
        public void PlacemarksAreSavedAndReadBack()
        {
            LoadFont();
            string cfg = Path.Combine(Path.GetTempPath(), "guru2-pm-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(cfg);
            string keep;
            bool had = ApplicationData.Folders.TryGetValue("Configuration", out keep);
            ApplicationData.Folders["Configuration"] = cfg;
            try
            {
                Placemark.CurrentMarks.Clear();
                Placemark.CurrentMarks.Add(new Placemark { Name = "Home", Latitude = 35.2226, Longitude = -97.4395 });
                Placemark.CurrentMarks.Add(new Placemark { Name = "Site B", Latitude = 36.15, Longitude = -95.99 });
                // The saved sequence number must come back unchanged on load, not be renumbered.
                int seq = Placemark.CurrentMarks[1].SequenceNumber;
                Placemark.SaveToFile();
                // Two malformed lines are appended: a placemark with a non-numeric latitude and a
                // box with a non-numeric last field. The load must skip both and still yield
                // exactly two marks.
                File.AppendAllLines(cfg + "Placemarks.cfg", new[] { "PLACEMARK,9,Broken,north,-97", "BOX,1,35,-97,1000,1000,x" });

                Placemark.CurrentMarks.Clear();
                Placemark.LoadFromFile();

                Assert.Equal(2, Placemark.CurrentMarks.Count);
                Placemark b = Placemark.CurrentMarks[1];
                Assert.Equal((seq, "Site B", 36.15, -95.99), (b.SequenceNumber, b.Name, b.Latitude, b.Longitude));
                Assert.NotNull(Placemark.PlacemarkGeometry);
            }
            finally
            {
                Placemark.CurrentMarks.Clear();
                if (had) ApplicationData.Folders["Configuration"] = keep; else ApplicationData.Folders.Remove("Configuration");
                Directory.Delete(cfg, true);
            }
        }

        [Fact]
        public void CitiesListIsReadRankedAndIndexed()
        {
            LoadFont();
            PlacemarkSet cities = new PlacemarkSet(Path.Combine(Resources, "uscities.csv"));

            // Every line but the CSV header must become one entry.
            Assert.Equal(File.ReadAllLines(Path.Combine(Resources, "uscities.csv")).Length - 1, cities.Entries.Count);
            // Ascending population, each ID its position; the biggest city gets the largest label.
            PlacemarkEntry ny = cities.Entries.Last();
            Assert.Equal(("New York", 40.6943f, -73.9249f, 18908608), (ny.Name, ny.Latitude, ny.Longitude, ny.Population));
            Assert.Equal(cities.Entries.Count - 1, ny.ID);
            Assert.True(cities.Entries.Zip(cities.Entries.Skip(1), (a, b) => a.Population <= b.Population).All(x => x));
            // With thresholds of 10, 5 and 1 million, the biggest city passes the first threshold
            // and gets 12 × 1.45. The smallest city passes none and keeps the base size 12.
            Assert.Equal(12f * 1.45f, ny.GetFontSize(new[] { 10_000_000, 5_000_000, 1_000_000 }));
            Assert.Equal(12f, cities.Entries[0].GetFontSize(new[] { 10_000_000, 5_000_000, 1_000_000 }));
            Assert.NotNull(cities.LabelGeometry);

            // The rectangle is given as min longitude, min latitude, max longitude, max latitude,
            // then two zeros. It covers one degree around the largest city.
            List<PlacemarkEntry> near = cities.SpatialIndex.Intersects(new GURU2.GIS.RTree.Rectangle(-74.5f, 40f, -73.5f, 41f, 0, 0));
            Assert.Contains(ny, near);
            Assert.DoesNotContain(cities.Entries.First(x => x.Name == "Chicago"), near);
        }

        [Fact]
        public void GISLayerVisibilityStaysWithItsFeatureWhenAPackageIsGone()
        {
            LoadFont();
            string root = Path.Combine(Path.GetTempPath(), "guru2-gis-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(root + "Resources");
            // LoadGISSettings reads Executable + "Resources\\uscities.csv" first.
            File.Copy(Path.Combine(Resources, "uscities.csv"), root + "Resources\\uscities.csv");
            // One layer, Roads, with features A, B and C whose visibility flags are true, true and
            // false.
            File.WriteAllLines(root + "GIS.cfg", new[] { "DATA 0", "LAYR Roads", "INDX 0", "GVIS True", "SVIS True True False", "FEAT A", "FEAT B", "FEAT C" });
            string keepCfg, keepExe;
            bool hadCfg = ApplicationData.Folders.TryGetValue("Configuration", out keepCfg);
            bool hadExe = ApplicationData.Folders.TryGetValue("Executable", out keepExe);
            // LoadGISSettings also adds placemark sets. The old package list and the set count are
            // kept so finally can remove only what this test added.
            List<ShapefileMetadata> keepPackages = Geographer.ShapefilePackages;
            int sets = Geographer.PlacemarkSets.Count;
            ApplicationData.Folders["Configuration"] = root;
            ApplicationData.Folders["Executable"] = root;
            try
            {
                Geographer.GISLayers.Clear();
                // Package B is gone. If flags were matched by position, C would wrongly take B's
                // true.
                Geographer.ShapefilePackages = new List<ShapefileMetadata> { new ShapefileMetadata("A") { Name = "A" }, new ShapefileMetadata("C") { Name = "C" } };

                Geographer.LoadGISSettings();

                // Package B is gone: C keeps its own (hidden) flag.
                GISLayerMetadata layer = Assert.Single(Geographer.GISLayers);
                Assert.Equal(new[] { "A", "C" }, layer.SHPNames);
                Assert.Equal(new[] { true, false }, layer.SHPVisibility);
            }
            finally
            {
                Geographer.GISLayers.Clear();
                Geographer.ShapefilePackages = keepPackages;
                Geographer.PlacemarkSets.RemoveRange(sets, Geographer.PlacemarkSets.Count - sets);
                if (hadCfg) ApplicationData.Folders["Configuration"] = keepCfg; else ApplicationData.Folders.Remove("Configuration");
                if (hadExe) ApplicationData.Folders["Executable"] = keepExe; else ApplicationData.Folders.Remove("Executable");
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void BadCitiesFilesThrow()
        {
            string path = Path.Combine(Path.GetTempPath(), "guru2-cities-" + Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                File.WriteAllText(path, "city,city_ascii,state_id,state_name,county_fips,county_name,county_fips_all,county_name_all,lat,lng,population\n");
                // A file with only a header fails when the empty list is used.
                Assert.Throws<ArgumentOutOfRangeException>(() => new PlacemarkSet(path));
                // A row with fields only up to latitude has no longitude or population, so
                // indexing past its end throws.
                File.AppendAllText(path, "\"Nowhere\",\"Nowhere\",\"OK\",\"Oklahoma\",\"\",\"\",\"\",\"\",\"35.0\"\n");
                Assert.Throws<IndexOutOfRangeException>(() => new PlacemarkSet(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
