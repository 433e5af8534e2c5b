/*
 * Ingests a Level II volume, exports it as one message 31 file per product into a temporary
 * exports folder, and reads each file back as the ingest reads a dropped file. The test swaps the
 * shared "Exports" setting and the console writer, restoring both in the finally block, so it sits
 * in the "Shared settings" collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        public void ExportedSweepReadsBackAsLevelIIOneFilePerProduct()
        {
            RadarVolume rv = Assert.IsType<RadarVolume>(Assert.Single(FileIngest.Ingest(RadarFiles.Level2(0))));

            // The folder is given with a trailing separator.
            string exports = Directory.CreateTempSubdirectory().FullName + Path.DirectorySeparatorChar;
            bool had = ApplicationData.Folders.TryGetValue("Exports", out string keep);
            ApplicationData.Folders["Exports"] = exports;
            TextWriter console = Console.Out;
            // Console output is caught here to check what fingerprinting prints.
            StringWriter printed = new StringWriter();
            try
            {
                Legacy.ExportToMsg31_RadarScope(rv);
                string[] files = Directory.GetFiles(exports, "*.msg31").OrderBy(x => x).ToArray();
                // File names carry the station, volume time, a V06 tag and the product.
                Assert.Equal(new[] { "KTLX_20220107_000000_V06_REF.msg31", "KTLX_20220107_000000_V06_VEL.msg31" }, files.Select(Path.GetFileName));

                // Read back as the ingest reads a dropped file, which also fingerprints it.
                Console.SetOut(printed);
                // Each exported file must give exactly one volume holding exactly one sweep.
                List<Sweep> back = files.Select(x => Assert.Single(Assert.IsType<RadarVolume>(Assert.Single(FileIngest.Ingest(new DataFile(x)))).Sweeps)).ToList();
                Assert.Equal(new[] { "REF" }, back[0].Products);
                Assert.Equal(new[] { "VEL" }, back[1].Products);
                Assert.All(back, x => Assert.Equal(2, x.Rays.Count));
                Assert.Equal(1.5, back[0].Rays[1].Azimuth, 3);
                Assert.Equal(2125, back[0].Rays[1].RangeToFirstGate);
                Assert.Equal(20f, back[0].Rays[1].Moments[0][1], 3);
                Assert.Equal(-11.5f, back[1].Rays[1].Moments[0][1], 3);
                // The REF and VEL files, and the volume they came from, hold different data.
                Assert.DoesNotContain(".msg31 holds the same data", printed.ToString());
            }
            finally
            {
                // The console is restored before the shared setting and the folder are cleaned up.
                Console.SetOut(console);
                if (had) ApplicationData.Folders["Exports"] = keep; else ApplicationData.Folders.Remove("Exports");
                Directory.Delete(exports, true);
            }
        }
    }
}
