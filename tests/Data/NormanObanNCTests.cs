using System;
using System.Collections.Generic;
using System.IO;
using GURU2.Data.DataSources;
using PureHDF;
using Xunit;

namespace GURU2.Tests.Data
{
    public class NormanObanNCTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "guru2-norman-" + Guid.NewGuid().ToString("N"));

        public NormanObanNCTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        string Write(string name, H5File f)
        {
            string path = Path.Combine(dir, name);
            f.Write(path);
            return path;
        }

        // A 2-ray, 3-gate reflectivity sweep: one missing and one range-folded gate.
        [Fact]
        public void ReadsNormanSweepAndObanStartDate()
        {
            H5File f = new H5File
            {
                ["Azimuth"] = new float[] { -10f, 1f },
                ["GateWidth"] = new float[] { 75f, 75f },
                ["BeamWidth"] = new float[] { 0.9f, 0.9f },
                ["Reflectivity"] = new float[,] { { 10f, -99900f, 12f }, { -99901f, 21f, 22f } }
            };
            f.Attributes = new Dictionary<string, object>
            {
                ["radarName-value"] = "KOUN", ["Latitude"] = 35.2, ["Longitude"] = -97.4, ["Height"] = 370.0, ["Elevation"] = 0.5,
                ["RangeToFirstGate"] = 2000.0, ["Time"] = 1717243200.0, ["TypeName"] = "Reflectivity",
                ["MissingData"] = -99900.0, ["RangeFolded"] = -99901.0, ["Nyquist_Vel-value"] = 28.5
            };
            NormanNC n = new NormanNC(Write("norman.nc", f));
            Assert.Equal("KOUN", n.RadarName);
            Assert.Equal(35.2, n.Latitude);
            Assert.Equal(0.5f, n.FixedAngle);
            Assert.Equal(new[] { 350f, 1f }, n.Azimuths);
            Assert.Equal(new[] { 0.5f, 0.5f }, n.Elevations);
            Assert.Equal(28.5f, n.NyquistVelocity);
            Assert.Equal(new DateTime(2024, 6, 1, 12, 0, 0, 1), n.Times[1]);
            Assert.Equal(10f, n.Data[0][0]);
            Assert.Equal(float.NegativeInfinity, n.Data[0][1]);
            Assert.Equal(float.NaN, n.Data[1][0]);
            Assert.Equal(22f, n.Data[1][2]);

            ObanNC o = new ObanNC(Write("oban.nc", new H5File { Attributes = new Dictionary<string, object> { ["start_date"] = "2024-06-01_12:00:00" } }));
            Assert.EndsWith("oban.nc", o.path);
        }

        [Fact]
        public void MissingAttributesAreReportedByTheLoaders()
        {
            string bare = Write("bare.nc", new H5File { ["Azimuth"] = new float[] { 1f } });
            Assert.Contains("radarName-value", Assert.Throws<KeyNotFoundException>(() => new NormanNC(bare).LoadNetCDF(bare)).Message);
            Assert.Null(new NormanNC(bare).Data);
            Assert.Equal("start_date not found", Assert.Throws<KeyNotFoundException>(() => new ObanNC(bare).LoadNetCDF(bare)).Message);
        }
    }
}
