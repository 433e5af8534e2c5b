/*
 * Converts between degrees and radians and does azimuth arithmetic on a 0–360° circle: directed
 * and shortest separations, wrapping, haversine and its inverse, and circular means taken from
 * summed sines and cosines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GURU2.Utilities
{
    public class AngleMath
    {
        public static double Degrees(double Radians) { return (Radians / Math.PI) * 180d; }
        public static double Radians(double Degrees) { return (Degrees / 180d) * Math.PI; }
        /// <summary>
        /// Clockwise turn from A to B for inputs in [0, 360). Example: A=350 and B=10 give -340,
        /// which falls through to 360 - 350 + 10 = 20.
        /// </summary>
        public static double GetClockwiseAzimuthalSeparation(double AngleA, double AngleB)
        {
            double UnboundClockwiseSeparation = AngleB - AngleA;
            if (UnboundClockwiseSeparation >= 0 && UnboundClockwiseSeparation <= 360) return UnboundClockwiseSeparation;
            return 360 - AngleA + AngleB;
        }
        /// <summary>
        /// Shortest separation in [0, 180]. Example: A=10 and B=350 give |−340| = 340, then 340 −
        /// 180 = 160, then 180 − 160 = 20.
        /// </summary>
        public static double GetAzimuthalSeparation(double A, double B)
        {
            return 180 - Math.Abs(Math.Abs(A - B) - 180);
        }
        /// <summary>
        /// The result is negative when the shorter way from A to B is counterclockwise. Example:
        /// A=10 and B=350 give a clockwise turn of 340, which is over 180, so the result is -20.
        /// </summary>
        public static double GetSignedAzimuthalSeparation(double A, double B)
        {
            double Sep = 180 - Math.Abs(Math.Abs(A - B) - 180);
            if(AngleMath.GetClockwiseAzimuthalSeparation(A,B) > 180) Sep *= -1;
            return Sep;
        }
        /// <summary>
        /// Example: A=10 and B=350 give 10 − 350 = −340, so the result is 360 − 350 + 10 = 20.
        /// </summary>
        public static double GetCounterclockwiseAzimuthalSeparation(double AngleA, double AngleB)
        {
            double UnboundCounterClockwiseSeparation = AngleA - AngleB;
            if (UnboundCounterClockwiseSeparation >= 0 && UnboundCounterClockwiseSeparation <= 360) return UnboundCounterClockwiseSeparation;
            return 360 - AngleB + AngleA;
        }
        /// <summary>
        /// The vector sum handles wraparound: 350 and 10 average to 0, not 180. Atan2 returns
        /// results in (−180, 180].
        /// </summary>
        public static double AverageAngles(double DegreesA, double DegreesB)
        {
            double RadA = Radians(DegreesA);
            double RadB = Radians(DegreesB);
            return Degrees(Math.Atan2(Math.Sin(RadA) + Math.Sin(RadB), Math.Cos(RadA) + Math.Cos(RadB)));
        }
        /// <summary>
        /// Only one wrap step is applied: -10 becomes 350 and 370 becomes 10, but 730 becomes 370.
        /// Inputs must lie in [−360, 720).
        /// </summary>
        public static double BoundAngle(double Angle)
        {
            if (Angle < 0) return Angle + 360;
            if (Angle >= 360) return Angle - 360;
            return Angle;
        }
        /// <summary>
        /// (1 − cos θ)/2 equals sin²(θ/2).
        /// </summary>
        public static double Haversine(double Radians)
        {
            return (1 - Math.Cos(Radians)) / 2;
        }

        public static double HaversineDeg(double Degrees)
        {
            return (1 - Math.Cos(Radians(Degrees))) / 2;
        }

        /// <summary>
        /// Valid for inputs in 0–1 and returns radians in 0–π; inputs outside that range make Acos
        /// return NaN.
        /// </summary>
        public static double Arc_Haversine( double Haversine)
        {
            double cosTheta = 1 - 2 * Haversine;
            return Math.Acos(cosTheta);
        }
        public static double Arc_HaversineDeg(double Haversine)
        {
            double cosTheta = 1 - 2 * Haversine;
            return Degrees(Math.Acos(cosTheta));
        }

        /// <summary>
        /// An empty input returns negative infinity as a marker. Angles is enumerated three times,
        /// so a lazy sequence is evaluated three times.
        /// </summary>
        public static double AverageAngles(IEnumerable<double> Angles)
        {
            if(Angles.Count() > 0) { 
                List<double> SinThetas = new List<double>();
                SinThetas = Angles.Select(x => Math.Sin(Radians(x))).ToList();
                List<double> CosThetas = new List<double>();
                CosThetas = Angles.Select(x => Math.Cos(Radians(x))).ToList();

                return Degrees(Math.Atan2(SinThetas.Sum(), CosThetas.Sum()));
            }
            else return double.NegativeInfinity;
        }

        /// <summary>
        /// Float version of the circular mean; it returns float negative infinity for empty input.
        /// </summary>
        public static float AverageAngles(IEnumerable<float> Angles)
        {
            if (Angles.Count() > 0)
            {
                List<double> SinThetas = new List<double>();
                SinThetas = Angles.Select(x => Math.Sin(Radians(x))).ToList();
                List<double> CosThetas = new List<double>();
                CosThetas = Angles.Select(x => Math.Cos(Radians(x))).ToList();

                return (float)Degrees(Math.Atan2(SinThetas.Sum(), CosThetas.Sum()));
            }
            else return float.NegativeInfinity;
        }
    }
}
