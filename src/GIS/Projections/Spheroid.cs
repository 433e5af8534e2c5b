/*
 * Models a reference ellipsoid or sphere from its equatorial radius and flattening. Every factory
 * goes through the one private constructor, which derives the polar radius, inverse flattening and
 * eccentricity from those two values, so the fields stay consistent with each other.
 */
using System;

namespace GURU2.GIS.Projections {

    /// <summary>
    /// Reference ellipsoid / sphere.
    /// Flattening f = (ra - rp) / ra.
    /// </summary>
    public sealed class Spheroid {
        public readonly string Name;
        public readonly double A;            //  equatorial radius, metres
        public readonly double B;            //  polar radius, metres
        public readonly double F;            //  flattening, 0 for spheres
        public readonly double InverseFlattening;
        public readonly double E2;           //  first eccentricity squared
        public readonly double E;

        public bool IsSphere => F == 0;

        private Spheroid(string name, double a, double f) {
            Name              = name;
            A                 = a;
            F                 = f;
            // A sphere has f = 0. Its inverse flattening is reported as 0 instead of infinity, and
            // IsSphere tests for that exact zero.
            InverseFlattening = f == 0 ? 0 : 1.0 / f;
            B                 = a * (1.0 - f);
            // f(2 - f) equals 1 - (b/a)^2; for WGS-84, f ≈ 0.0033528 gives E2 ≈ 0.0066944.
            E2                = f * (2.0 - f);
            E                 = Math.Sqrt(E2);
        }

        /// <summary>
        /// An invF of 0 is read as a sphere, the same convention the constructor uses when it
        /// reports a sphere's inverse flattening.
        /// </summary>
        public static Spheroid FromInverseFlattening(string name, double a, double invF) =>
            new Spheroid(name, a, invF == 0 ? 0 : 1.0 / invF);

        /// <summary>
        /// Passing b equal to a gives f = 0, so the result is a sphere.
        /// </summary>
        public static Spheroid FromAxes(string name, double a, double b) =>
            new Spheroid(name, a, (a - b) / a);

        public static Spheroid Sphere(double radius) => new Spheroid("Sphere", radius, 0.0);

        //  Common ellipsoids ------------------------------------------------

        /// <summary>WGS-84</summary>
        public static readonly Spheroid WGS84 =
            FromInverseFlattening("WGS_1984", 6378137.0, 298.257223563);

        /// <summary>GRS-80, flattening 1/298.257222101, re 6378137.0 m.</summary>
        public static readonly Spheroid GRS80 =
            FromInverseFlattening("GRS_1980", 6378137.0, 298.257222101);
    }
}
