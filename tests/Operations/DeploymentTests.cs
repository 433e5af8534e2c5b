/*
 * Writes one DeployedMesonet's ToString as a line of a temporary config file, loads that file with
 * Deployment.LoadFromFile, and checks that Deployment.Mesonets then holds exactly one mesonet
 * whose transect end points and label offset came back unchanged.
 */
using System;
using System.IO;
using GURU2.Operations;
using Xunit;

namespace GURU2.Tests.Operations
{
    public class DeploymentTests
    {
        [Fact]
        public void SavedMesonetLineLoadsBackWithItsTransectAndLabelOffset()
        {
            DeployedMesonet m = new DeployedMesonet { Name = "Probe 1", Latitude = 35.2, Longitude = -97.4, TSBgnLat = 35.1, TSBgnLon = -97.5, TSEndLat = 35.3, TSEndLon = -97.3, LabelOffset = 12 };
            string path = Path.Combine(Path.GetTempPath(), "guru2-" + Guid.NewGuid().ToString("N") + ".cfg");
            File.WriteAllText(path, m.ToString() + "\n");
            try
            {
                // Loading fills Deployment.Mesonets, which the next line reads.
                Deployment.LoadFromFile(path);
                DeployedMesonet back = Assert.Single(Deployment.Mesonets);
                Assert.Equal(new[] { 35.1, -97.5, 35.3, -97.3, 12 }, new[] { back.TSBgnLat, back.TSBgnLon, back.TSEndLat, back.TSEndLon, back.LabelOffset });
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
