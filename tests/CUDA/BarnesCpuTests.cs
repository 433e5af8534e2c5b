using System;
using GURU2.CUDA.Tasks;
using Xunit;

namespace GURU2.Tests.CUDA
{
    public class BarnesCpuTests
    {
        // The first pass as Barnes runs it: the index, then BarnesCpu.FirstPass.
        private static void FirstPass(float[,] obs, float[,] values, float[,] grid, float[,] gridValues, int[] skip)
        {
            float[] fp = { 0.3f, 250f, 1.33f, 1000f };
            int[] ip = { 1, 0, 0, 1, 0, 0, 1 };
            BarnesCpu.NeighbourIndex index = BarnesCpu.BuildIndex(obs, grid, fp[3]);
            BarnesCpu.FirstPass(index, grid, gridValues, new float[grid.GetLength(0), 1], obs, values, fp, ip, skip, null);
        }

        [Fact]
        public void ScatteredGatesAreGriddedByGaussianWeights()
        {
            // Gates every 100 m along radials every 2 degrees from a radar 8 km south-west; the
            // field rises 1 per km eastward, and one gate in ten is missing.
            const int radials = 180, gates = 160;
            float[,] obs = new float[radials * gates, 3];
            float[,] values = new float[radials * gates, 1];
            for (int a = 0; a < radials; a++)
                for (int g = 0; g < gates; g++)
                {
                    int i = a * gates + g;
                    double az = a * 2 * Math.PI / radials, r = 100.0 * (g + 1);
                    obs[i, 0] = (float)(-8000 + r * Math.Sin(az));
                    obs[i, 1] = (float)(-8000 + r * Math.Cos(az));
                    values[i, 0] = i % 10 == 0 ? -9.9e37f : obs[i, 0] / 1000f;
                }
            // Nodes 500 m apart along x = -4000..0, then one 50 km away and one skipped.
            float[,] grid = new float[11, 3];
            for (int n = 0; n < 9; n++) { grid[n, 0] = -4000 + 500 * n; grid[n, 1] = -8000; }
            grid[9, 0] = 50000;
            int[] skip = new int[11];
            skip[10] = 1;
            float[,] gridValues = new float[11, 1];

            FirstPass(obs, values, grid, gridValues, skip);

            for (int n = 0; n < 9; n++)
                Assert.Equal(grid[n, 0] / 1000f, gridValues[n, 0], 0.05f);
            Assert.True(float.IsNaN(gridValues[9, 0]));
            Assert.True(float.IsNaN(gridValues[10, 0]));
        }
    }
}
