using System;
using System.Collections.Generic;
using System.IO;
using GURU2.Data;
using GURU2.Data.DataSources;
using GURU2.Utilities;
using Xunit;

namespace GURU2.Tests.Data
{
    [Collection("Shared settings")]
    public class Msg31ExportTests
    {
        [Fact]
        public void ExportedSweepReadsBackAsLevelII()
        {
            Radar radar = new Radar(2.8e9) { Name = "KTLX", Latitude = 35.333, Longitude = -97.278, AltitudeMSL = 370 };
            DateTime time = new DateTime(2024, 5, 6, 23, 10, 0);
            // Every sweep constructor also builds render geometry and labels, which need the
            // renderer's fonts; the export reads only the radar, products and rays.
            GeoreferencedPPI ppi = (GeoreferencedPPI)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(GeoreferencedPPI));
            GC.SuppressFinalize(ppi);
            ppi.RadarInfo = radar;
            ppi.Products = new List<string> { "REF" };
            ppi.Rays = new List<Ray>();
            for (int r = 0; r < 2; r++)
            {
                Ray ray = new Ray(10.5 + r, 0.5, time.AddSeconds(r), 2125, 250, new List<float[]> { new float[] { 12.5f, float.NegativeInfinity, 40f + r } });
                ray.NyquistVelocity.Add(28.5f);
                ray.UnambiguousRange.Add(466000f);
                ppi.Rays.Add(ray);
            }

            string exports = Path.Combine(Path.GetTempPath(), "guru2-" + Guid.NewGuid()) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(exports);
            bool had = ApplicationData.Folders.TryGetValue("Exports", out string keep);
            ApplicationData.Folders["Exports"] = exports;
            try
            {
                Legacy.ExportToMsg31_Radarscope(ppi, "REF", "REF");
                string path = Directory.GetFiles(exports, "*.msg31")[0];
                NEXRADVolume v = new NEXRADVolume(new DataFile(path, new MemoryStream(File.ReadAllBytes(path)), FileFormat.NEXRADMessage), true);
                Assert.Equal("KTLX", v.StationID);
                Assert.Equal(2, v.RadarDataGenericMessages.Count);
                Message31 m = v.RadarDataGenericMessages[1];
                Assert.Equal(11.5f, m.Azimuth);
                MomentData refl = m.Moments["REF"];
                Assert.Equal(3, refl.GateCount);
                Assert.Equal(2125, refl.RangeToFirstGate);
                Assert.Equal(12.5f, refl.Data[0], 3);
                Assert.Equal(41f, refl.Data[2], 3);
            }
            finally
            {
                if (had) ApplicationData.Folders["Exports"] = keep; else ApplicationData.Folders.Remove("Exports");
                Directory.Delete(exports, true);
            }
        }
    }
}
