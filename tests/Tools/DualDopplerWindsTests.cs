/*
 * Tests dual-Doppler wind retrieval on a synthetic uniform wind. Synthetic fills every level of an
 * 8 × 8 × 3 grid with the radial velocity each of two radars would measure. Run should then
 * recover u, v, zero w and the horizontal speed, and it should leave points missing when the two
 * beams are too close to parallel.
 */
using System;
using GURU2.Analysis.DualDoppler;
using GURU2.Data;
using Xunit;

namespace GURU2.Tests.Tools
{
    public class DualDopplerWindsTests
    {
        // Radial velocities of a uniform wind seen at elevation 0 by radars at (x1, y1) and (x2, y2) km.
        private static DualDopplerWinds.Input Synthetic(double u, double v, double x1, double y1, double x2, double y2)
        {
            // With Dx and Dy at 1000 m, grid index i or j equals kilometres, which matches the
            // radar positions given in km.
            int nx = 8, ny = 8, nz = 3;
            var d = new DualDopplerWinds.Input
            {
                Nx = nx, Ny = ny, Nz = nz, Dx = 1000, Dy = 1000, Dz = 500,
                LevelMSL = new double[] { 500, 1000, 1500 }, Rho = new double[] { 1.17, 1.11, 1.06 }, RhoGround = 1.22,
                Vr1 = new float[nz][,], Az1 = new float[nz][,], El1 = new float[nz][,],
                Vr2 = new float[nz][,], Az2 = new float[nz][,], El2 = new float[nz][,]
            };
            // Every level gets the same fields, and El stays zero, so vertical motion adds nothing
            // to the radial velocities.
            for (int k = 0; k < nz; k++)
            {
                d.Vr1[k] = new float[nx, ny]; d.Az1[k] = new float[nx, ny]; d.El1[k] = new float[nx, ny];
                d.Vr2[k] = new float[nx, ny]; d.Az2[k] = new float[nx, ny]; d.El2[k] = new float[nx, ny];
                for (int i = 0; i < nx; i++)
                    for (int j = 0; j < ny; j++)
                    {
                        // Atan2(east offset, north offset) gives the azimuth clockwise from north,
                        // and the radial speed is then u·sin(az) + v·cos(az).
                        double a1 = Math.Atan2(i - x1, j - y1), a2 = Math.Atan2(i - x2, j - y2);
                        d.Az1[k][i, j] = (float)(a1 * 180 / Math.PI);
                        d.Az2[k][i, j] = (float)(a2 * 180 / Math.PI);
                        d.Vr1[k][i, j] = (float)(u * Math.Sin(a1) + v * Math.Cos(a1));
                        d.Vr2[k][i, j] = (float)(u * Math.Sin(a2) + v * Math.Cos(a2));
                    }
            }
            return d;
        }

        [Fact]
        public void TwoRadialVelocityFieldsGiveTheUniformWind()
        {
            // Radars 20 km west and 20 km south of the grid.
            var r = DualDopplerWinds.Run(Synthetic(10, 5, -20, 4, 4, -20), new DualDopplerParameters());

            // Radar 1 at (-20, 4) looks due east at point (4, 4) with an azimuth of 90°, so it
            // measures u alone, 10. Radar 2 at (4, -20) looks due north and measures v, 5.
            Assert.Equal(10.0, r.U[1][4, 4], 2);
            Assert.Equal(5.0, r.V[1][4, 4], 2);
            Assert.Equal(0.0, r.W[2][4, 4], 2);
            // The horizontal speed is √(10² + 5²) = √125 ≈ 11.18.
            Assert.Equal(Math.Sqrt(125), r.HSpd[0][3, 3], 2);
        }

        [Fact]
        public void NearlyParallelBeamsAreLeftMissing()
        {
            // Both radars lie west of the grid on nearly the same line: the beams cross at under 30 degrees.
            var r = DualDopplerWinds.Run(Synthetic(10, 5, -40, 4, -20, 3.5), new DualDopplerParameters());

            // A point left missing reads as negative infinity, and the log must say why.
            Assert.True(float.IsNegativeInfinity(r.U[1][4, 4]));
            Assert.Contains(r.Log, line => line.Contains("rejected for beam geometry"));
        }
    }
}
