/*
 * Checks the static RadarIndex. Loading the shipped known_radars.gis fills it with sites that can
 * be looked up by id. Loading a file that does not exist empties the index and sets Error to 1.
 * Each test reloads the index first, because it is shared process-wide state.
 */
using System;
using System.IO;
using GURU2.Data.Metadata;
using Xunit;

namespace GURU2.Tests.Data
{
    public class RadarIndexTests
    {
        [Fact]
        public void ShippedRadarListReadsWithSitesAndCoordinates()
        {
            // The list is read from the Resources folder copied next to the test binaries.
            RadarIndex.Ingest(Path.Combine(AppContext.BaseDirectory, "Resources", "known_radars.gis"));

            Assert.True(RadarIndex.All.Count > 10);
            var ktlx = RadarIndex.getRadar("KTLX");
            Assert.NotNull(ktlx);
            Assert.Equal("OUN", ktlx.WFO);
            Assert.Equal(35.3331, ktlx.Latitude, 4);
            Assert.Equal(-97.2778, ktlx.Longitude, 4);
            Assert.Equal("OK", ktlx.State);
            Assert.Equal("Oklahoma City", ktlx.Location);
        }

        [Fact]
        public void MissingFileLeavesAnEmptyIndexAndSetsTheError()
        {
            RadarIndex.Ingest(Path.Combine(Path.GetTempPath(), "guru2-" + Guid.NewGuid().ToString("N") + ".gis"));

            // A missing file sets Error to 1 instead of throwing, and lookups then return null.
            Assert.Equal(1, RadarIndex.Error);
            Assert.Empty(RadarIndex.All);
            Assert.Null(RadarIndex.getRadar("KTLX"));
        }
    }
}
