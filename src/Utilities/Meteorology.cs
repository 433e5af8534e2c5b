/*
 * Converts wind between U/V components and speed with a from-direction in degrees clockwise from
 * north, and converts knots to metres per second.
 */
using System;

namespace GURU2.Utilities
{
    public static class Meteorology
    {
        public static double[] UV2SD(double U, double V)
        {
            // Example: U=0, V=−5 give Atan2 = −90°, then 90 + 90 + 180 = 360, which wraps to 0
            // (from the north), and a speed of 5.
            double D = AngleMath.BoundAngle((90d - AngleMath.Degrees(Math.Atan2(V, U)) + 180));
            double S = Math.Sqrt(U * U + V * V);
            return new double[] { S, D };
        }
        public static double[] SD2UV(double S, double D)
        {
            // Adding 180 turns the from-direction into the direction the wind blows toward, before
            // it is converted to a math angle.
            double IntDir = AngleMath.BoundAngle(D + 180);
            double NewDir = AngleMath.Radians(90 - IntDir);
            double U = Math.Cos(NewDir) * S;
            double V = Math.Sin(NewDir) * S;
            return new double[] { U, V };
        }
        public static double KnotsToMS(double knots)
        {
            // One knot is 0.514444 m/s.
            return knots * 0.514444;
        }
    }
}
