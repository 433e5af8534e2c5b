/*
 * Tests terrain lookup from height tiles. A 3 × 3 tile of big-endian shorts is written under a
 * temporary GIS folder, and Initialize is called after the folder setting points there. Points
 * inside the tile return the nearest sample. A void sample or a point with no tile returns 0.
 */
using System;
using System.IO;
using GURU2.GIS.Terrain;
using GURU2.Utilities;
using Xunit;

namespace GURU2.Tests.GIS
{
    // Tests that change ApplicationData.Folders run one at a time.
    [Collection("Shared settings")]
    public class HeightRetrieverTests
    {
        [Fact]
        public void ReadsTheNearestSampleOfTheCoveringTile()
        {
            // The trailing separator matters because the folder is joined to later paths by plain
            // concatenation.
            string gis = Path.Combine(Path.GetTempPath(), "guru2-gis-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(gis + "Terrain");
            // A 3 x 3 tile for 35..36N, 98..97W: rows north to south, big-endian heights.
            short[] heights = { 300, 310, 320, 400, 410, -32768, 500, 510, 520 };
            byte[] b = new byte[heights.Length * 2];
            for (int i = 0; i < heights.Length; i++)
            {
                // Big-endian order: the high byte comes first. For example, 300 = 0x012C is
                // written as 0x01, 0x2C, and -32768 as 0x80, 0x00.
                b[2 * i] = (byte)(heights[i] >> 8);
                b[2 * i + 1] = (byte)heights[i];
            }
            File.WriteAllBytes(gis + "Terrain" + Path.DirectorySeparatorChar + "N35W098.hgt", b);
            string keep;
            bool had = ApplicationData.Folders.TryGetValue("GIS", out keep);
            ApplicationData.Folders["GIS"] = gis;
            try
            {
                // Initialize must run after GIS points at the temporary folder, or it would look
                // for tiles elsewhere.
                HeightRetriever.Initialize();
                // Near the north-west corner, the nearest sample is row 0, column 0.
                Assert.Equal(300f, HeightRetriever.GetValue(35.99, -97.99));
                // The tile centre maps to row 1, column 1.
                Assert.Equal(410f, HeightRetriever.GetValue(35.5, -97.5));
                Assert.Equal(520f, HeightRetriever.GetValue(35.01, -97.01));
                // The nearest sample at row 1, column 2 is -32768, the void value, which reads as
                // 0.
                Assert.Equal(0f, HeightRetriever.GetValue(35.5, -97.01));   // void sample
                Assert.Equal(0f, HeightRetriever.GetValue(10.0, 10.0));     // no tile
            }
            finally
            {
                // The GIS folder setting is restored before the folder is deleted, so later tests
                // never see a missing path.
                if (had) ApplicationData.Folders["GIS"] = keep; else ApplicationData.Folders.Remove("GIS");
                Directory.Delete(gis, true);
            }
        }
    }
}
