using System;

namespace GURU2.GIS.Projections
{
    /// <summary>
    /// Albers Equal Area Conic (EPSG method 9822).
    /// Equal-area: true areas preserved everywhere.
    /// Series formulation (Snyder p.101) with qs guarded for the pole (latitude_origin=±90).
    /// </summary>
    public sealed class AlbersEqualArea : Projection
    {
        public readonly double LatitudeOrigin, LongitudeOrigin;
        public readonly double StandardParallel1, StandardParallel2;
        public readonly double FalseEasting, FalseNorthing;
        public readonly Spheroid Ellipsoid;

        private readonly double a, e, e2, lon0, n, C, rho0, qp, invN, signN, aOverN;
        private readonly bool sphere;
        private readonly double S1, S2, S3; // inverse latitude series (Snyder eq. 3-18)

        public AlbersEqualArea(double latitudeOrigin, double longitudeOrigin,
                               double standardParallel1, double standardParallel2,
                               Spheroid ellipsoid, double falseEasting = 0, double falseNorthing = 0)
        {
            LatitudeOrigin = latitudeOrigin; LongitudeOrigin = longitudeOrigin;
            StandardParallel1 = standardParallel1; StandardParallel2 = standardParallel2;
            FalseEasting = falseEasting; FalseNorthing = falseNorthing;
            Ellipsoid = ellipsoid;
            a = ellipsoid.A; e = ellipsoid.E; e2 = ellipsoid.E2; sphere = ellipsoid.IsSphere;
            lon0 = longitudeOrigin * Deg2Rad;

            double phi1 = standardParallel1 * Deg2Rad, phi2 = standardParallel2 * Deg2Rad;
            double m1 = M(phi1), m2 = M(phi2), q1 = Q(Math.Sin(phi1)), q2 = Q(Math.Sin(phi2));
            // With equal standard parallels the general formula is 0/0, so its limit sin φ1 is
            // used instead; for example, parallels both at 30° give n = 0.5.
            n = Math.Abs(phi1 - phi2) < 1e-10 ? Math.Sin(phi1) : (m1 * m1 - m2 * m2) / (q2 - q1);
            C = m1 * m1 + n * q1;
            // signN lets Inverse flip dx and dy when n is negative (a cone opening south), so that
            // atan2 returns the same theta that Forward built.
            invN = 1 / n; signN = n < 0 ? -1 : 1; aOverN = a / n;
            // rho0 is the radius of the origin latitude, so that latitude maps to y =
            // FalseNorthing on the central meridian.
            rho0 = aOverN * Math.Sqrt(C - n * Q(Math.Sin(latitudeOrigin * Deg2Rad)));
            // qp is q at the pole and scales q into [-1, 1]; for the sphere Q(sinφ) = 2 sinφ, so
            // qp = 2.
            qp = Q(1.0); // = 2 for the sphere

            // Snyder (3-18): φ = β + S1 sin2β + S2 sin4β + S3 sin6β from qs = Q(sinφ)/qp.
            double e4 = e2 * e2, e6 = e4 * e2;
            S1 = e2 / 3 + 31 * e4 / 180 + 517 * e6 / 5040;
            S2 = 23 * e4 / 360 + 251 * e6 / 3780;
            S3 = 761 * e6 / 45360;
        }

        /// <summary>NAD83 / Conus Albers: origin 23°N 96°W, standard parallels 29.5° and 45.5°, GRS80.</summary>
        public static AlbersEqualArea ConusNAD83()
            => new AlbersEqualArea(23, -96, 29.5, 45.5, Spheroid.GRS80);

        private double M(double phi)
        { double s = Math.Sin(phi); return Math.Cos(phi) / Math.Sqrt(1 - e2 * s * s); }

        /// <summary>q auxiliary quantity; q(1)=2 for sphere, spheroid uses the guarded Snyder form.</summary>
        private double Q(double sinPhi)
        {
            if (sphere) return 2 * sinPhi;
            double esp = e * sinPhi;
            return (1 - e2) * (sinPhi / (1 - esp * esp) - (0.5 / e) * Math.Log((1 - esp) / (1 + esp)));
        }

        public override void Forward(double lon, double lat, out double x, out double y)
        {
            // The negated comparisons make a NaN latitude produce NaN output as well as
            // out-of-range values.
            if (!(lat >= -90) || !(lat <= 90)) { x = y = double.NaN; return; }
            double rho = aOverN * Math.Sqrt(C - n * Q(Math.Sin(lat * Deg2Rad)));
            // The longitude difference is wrapped before scaling by n, so theta is the angle
            // within the cone's wedge.
            double theta = n * WrapRadians(lon * Deg2Rad - lon0);
            x = FalseEasting + rho * Math.Sin(theta);
            y = FalseNorthing + rho0 - rho * Math.Cos(theta);
        }

        public override void Inverse(double x, double y, out double lon, out double lat)
        {
            double dx = x - FalseEasting, dy = rho0 - (y - FalseNorthing);
            double rho = Math.Sqrt(dx * dx + dy * dy);
            double theta = Math.Atan2(signN * dx, signN * dy);
            double rqn = rho * n / a;
            // This solves rho = (a/n)·sqrt(C − n·q) for q.
            double qq = (C - rqn * rqn) * invN; // = qs for the actual latitude
            double phi;
            if (sphere)
            {
                double t = 0.5 * qq;
                // A tolerance of 1e-12 absorbs rounding just past a pole; anything further lies
                // outside the projected area and gives NaN.
                if (t > 1 + 1e-12 || t < -1 - 1e-12) { lon = lat = double.NaN; return; }
                phi = Math.Asin(Math.Max(-1, Math.Min(1, t)));
            }
            else
            {
                double qs = qq / qp;
                if (qs > 1 + 1e-12 || qs < -1 - 1e-12) { lon = lat = double.NaN; return; }
                qs = Math.Max(-1, Math.Min(1, qs));
                // φ = β + S1 sin2β + S2 sin4β + S3 sin6β where β = asin(qs) is the authalic latitude.
                // The sin of 2β / 4β / 6β never needs a transcendental call: with s = sinβ, c = cosβ,
                // sin2β = 2sc, sin4β = 2sin2β(1-2s²), sin6β = (3-4sin²2β)sin2β.
                double beta = Math.Asin(qs);
                // sinβ equals qs because β = asin(qs); c is non-negative because β lies in [-π/2,
                // π/2].
                double s = qs, c = Math.Sqrt(1 - qs * qs);
                double s2 = 2 * s * c;
                double s4 = 2 * s2 * (1 - 2 * s * s);
                double s6 = (3 - 4 * s2 * s2) * s2;
                phi = beta + S1 * s2 + S2 * s4 + S3 * s6;
                // One Newton-Raphson step on φ itself refines the series result.
                double sp = Math.Sin(phi), cp = Math.Cos(phi);
                // At a pole cos φ is zero and the Newton step would divide by it, so the series
                // result is kept.
                if (Math.Abs(cp) > 1e-12)
                {
                    double esp = e * sp, one_minus_e2sp2 = 1 - esp * esp;
                    phi += (one_minus_e2sp2 * one_minus_e2sp2) / (2 * cp)
                         * (qq / (1 - e2) - sp / one_minus_e2sp2 + (0.5 / e) * Math.Log((1 - esp) / (1 + esp)));
                }
            }
            lat = phi * Rad2Deg;
            // Dividing theta by n recovers the longitude difference from the central meridian.
            lon = WrapLongitude((theta * invN + lon0) * Rad2Deg);
        }

        public override string GetPRJ()
            => $"PROJCS[\"GURU2_Albers_Equal_Area\",{GeogCS(Ellipsoid)},PROJECTION[\"Albers\"],PARAMETER[\"False_Easting\",{Num(FalseEasting)}],PARAMETER[\"False_Northing\",{Num(FalseNorthing)}],PARAMETER[\"Central_Meridian\",{Num(LongitudeOrigin)}],PARAMETER[\"Standard_Parallel_1\",{Num(StandardParallel1)}],PARAMETER[\"Standard_Parallel_2\",{Num(StandardParallel2)}],PARAMETER[\"Latitude_Of_Origin\",{Num(LatitudeOrigin)}],UNIT[\"Meter\",1.0]]";
    }
}
