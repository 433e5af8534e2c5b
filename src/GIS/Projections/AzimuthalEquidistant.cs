/*
 * Maps longitude and latitude to planar metres about a fixed origin so that distance and azimuth
 * from that origin are kept, and maps back. On a sphere both directions use closed-form
 * great-circle formulas; on an ellipsoid Forward solves Vincenty's inverse problem and places the
 * point at (s·sin az, s·cos az), while Inverse reads distance and azimuth from (x, y) and solves
 * the direct problem. The constructor precomputes the origin's trigonometry and reduced latitude,
 * which both Vincenty routines share. Forward returns NaN coordinates for latitudes outside ±90 or
 * NaN, for spherical antipodes and for a geodesic that does not converge.
 */
using System;

namespace GURU2.GIS.Projections
{
    /// <summary>
    /// Azimuthal Equidistant: true distance and azimuth from the origin point.
    /// Ellipsoidal forward is Vincenty's inverse problem, ellipsoidal inverse is Vincenty's direct problem.
    /// </summary>
    public sealed class AzimuthalEquidistant : Projection
    {
        public readonly double LatitudeOrigin, LongitudeOrigin;
        public readonly Spheroid Ellipsoid;

        // Origin constants computed once instead of per point.
        private readonly double phi0, lam0, sinPhi0, cosPhi0;
        /// <summary>
        /// R is the semi-major axis, so the spherical branches take the ellipsoid's A as the sphere
        /// radius.
        /// </summary>
        private readonly double a, b, f, R;
        private readonly double U1, sinU1, cosU1; // reduced latitude of the origin
        private readonly bool sphere;

        public AzimuthalEquidistant(double latitudeOrigin, double longitudeOrigin, Spheroid ellipsoid)
        {
            LatitudeOrigin = latitudeOrigin; LongitudeOrigin = longitudeOrigin;
            Ellipsoid = ellipsoid;
            phi0 = latitudeOrigin * Deg2Rad; lam0 = longitudeOrigin * Deg2Rad;
            sinPhi0 = Math.Sin(phi0); cosPhi0 = Math.Cos(phi0);
            a = ellipsoid.A; b = ellipsoid.B; f = ellipsoid.F; R = ellipsoid.A;
            sphere = ellipsoid.IsSphere;
            // Reduced latitude of the origin on the auxiliary sphere, computed once here and used
            // by both VincentyInverse and VincentyDirect.
            U1 = Math.Atan((1 - f) * Math.Tan(phi0));
            sinU1 = Math.Sin(U1); cosU1 = Math.Cos(U1);
        }

        public override void Forward(double lon, double lat, out double x, out double y)
        {
            // The negated comparisons also reject a NaN latitude, because every comparison with
            // NaN is false.
            if (!(lat >= -90) || !(lat <= 90)) { x = y = double.NaN; return; }
            double phi = lat * Deg2Rad, lam = WrapRadians(lon * Deg2Rad - lam0);

            if (sphere)
            {
                double sp = Math.Sin(phi), cp = Math.Cos(phi), dl = Math.Cos(lam);
                double cosc = sinPhi0 * sp + cosPhi0 * cp * dl;
                // Clamping keeps Acos defined when rounding pushes the cosine slightly past ±1.
                cosc = Math.Max(-1.0, Math.Min(1.0, cosc));
                double c = Math.Acos(cosc);
                if (c > Math.PI - 1e-12) { x = y = double.NaN; return; } // antipode reached
                // k = c/sin c stretches the direction components to the true arc length; as c
                // approaches 0 the ratio tends to 1, which is used directly to avoid 0/0. For
                // example, c = π/2 gives k ≈ 1.571.
                double k = c < 1e-15 ? 1.0 : c / Math.Sin(c);
                x = R * k * cp * Math.Sin(lam);
                y = R * k * (cosPhi0 * sp - sinPhi0 * cp * dl);
                return;
            }

            if (!VincentyInverse(phi, lam, out double s, out double phi1)) { x = y = double.NaN; return; }
            // The azimuth is measured clockwise from north, so sin gives the east component and
            // cos the north component: az = 90° with s = 1000 gives x = 1000, y ≈ 0.
            x = s * Math.Sin(phi1); y = s * Math.Cos(phi1);
        }

        public override void Inverse(double x, double y, out double lon, out double lat)
        {
            double rho = Math.Sqrt(x * x + y * y);
            // At the origin itself the azimuth is undefined, so the origin is returned directly.
            if (rho == 0) { lon = LongitudeOrigin; lat = LatitudeOrigin; return; }
            // The arguments are swapped from the usual atan2(y, x) so that the angle is measured
            // from north towards east, undoing the placement done in Forward.
            double phi1 = Math.Atan2(x, y); // azimuth at the origin

            if (sphere)
            {
                double cc = rho / R;
                // Points farther than half a great circle (πR) lie outside the projected disc.
                if (cc > Math.PI) { lon = lat = double.NaN; return; }
                double sc = Math.Sin(cc), cosc = Math.Cos(cc);
                double phi = Math.Asin(cosc * sinPhi0 + sc * Math.Cos(phi1) * cosPhi0);
                double lam = Math.Atan2(Math.Sin(phi1) * sc * cosPhi0, cosc - sinPhi0 * Math.Sin(phi));
                lat = phi * Rad2Deg; lon = WrapLongitude((lam0 + lam) * Rad2Deg);
                return;
            }

            // The ellipsoidal branch has no range check, and lamD is a longitude difference that
            // is added to lam0 below.
            VincentyDirect(rho, phi1, out double phiD, out double lamD);
            lat = phiD * Rad2Deg; lon = WrapLongitude((lam0 + lamD) * Rad2Deg);
        }

        /// <summary>
        /// Vincenty inverse (Vincenty 1975): geodesic distance s and azimuth from the origin
        /// to (phi2, L) where L = lambda2 - lambda1. Returns false on (near-)antipodal failure.
        /// </summary>
        private bool VincentyInverse(double phi2, double L, out double s, out double az1)
        {
            // Reduced latitude of the target
            double U2 = Math.Atan((1 - f) * Math.Tan(phi2));
            double sinU2 = Math.Sin(U2), cosU2 = Math.Cos(U2);

            // The iteration starts with lambda equal to the ellipsoidal longitude difference and
            // refines it until a step changes it by no more than 1e-13 rad, for at most 200
            // passes.
            double lambda = L;
            double sinLambda = 0, cosLambda = 0, sinSigma = 0, cosSigma = 0, sigma = 0;
            double cosSqAlpha = 0, cos2SigmaM = 0, lambdaP = 0;
            int iter = 0;
            do
            {
                sinLambda = Math.Sin(lambda); cosLambda = Math.Cos(lambda);
                double t1 = cosU2 * sinLambda;
                double t2 = cosU1 * sinU2 - sinU1 * cosU2 * cosLambda;
                sinSigma = Math.Sqrt(t1 * t1 + t2 * t2);
                if (sinSigma == 0) { s = 0; az1 = 0; return true; } // coincident
                cosSigma = sinU1 * sinU2 + cosU1 * cosU2 * cosLambda;
                sigma = Math.Atan2(sinSigma, cosSigma);
                double sinAlpha = cosU1 * cosU2 * sinLambda / sinSigma;
                cosSqAlpha = 1 - sinAlpha * sinAlpha;
                cos2SigmaM = cosSqAlpha != 0 ? cosSigma - 2 * sinU1 * sinU2 / cosSqAlpha : 0; // 0 on equatorial line
                double C = f / 16 * cosSqAlpha * (4 + f * (4 - 3 * cosSqAlpha));
                lambdaP = lambda;
                lambda = L + (1 - C) * f * sinAlpha * (sigma + C * sinSigma * (cos2SigmaM + C * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
                // The negated test also ends the loop if lambda becomes NaN.
                if (!(Math.Abs(lambda - lambdaP) > 1e-13)) break;
            } while (++iter < 200);

            // Only a loop that never hit the break reaches 200, as happens near the antipode where
            // lambda fails to settle.
            if (iter >= 200) { s = az1 = double.NaN; return false; }

            // u² = cos²α(a² − b²)/b²; A and B are Vincenty's series coefficients, computed the
            // same way in VincentyDirect.
            double u2 = cosSqAlpha * (a * a - b * b) / (b * b);
            double A = 1 + u2 / 16384 * (4096 + u2 * (-768 + u2 * (320 - 175 * u2)));
            double B = u2 / 1024 * (256 + u2 * (-128 + u2 * (74 - 47 * u2)));
            double deltaSigma = B * sinSigma * (cos2SigmaM + B / 4 * (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)
                              - B / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) * (-3 + 4 * cos2SigmaM * cos2SigmaM)));
            s = b * A * (sigma - deltaSigma);
            az1 = Math.Atan2(cosU2 * sinLambda, cosU1 * sinU2 - sinU1 * cosU2 * cosLambda);
            return true;
        }

        /// <summary>Vincenty direct: given distance s and initial azimuth az1, the destination (phi2, lambda2→L relative to origin handled by caller).</summary>
        private void VincentyDirect(double s, double az1, out double phi2, out double L)
        {
            double sinAz = Math.Sin(az1), cosAz = Math.Cos(az1);

            // s1 is the angular distance on the auxiliary sphere from the equator crossing of the
            // geodesic to the origin.
            double s1 = Math.Atan2(Math.Tan(U1), cosAz);
            double sinAlpha = cosU1 * sinAz;
            double cosSq = 1 - sinAlpha * sinAlpha;
            double u2 = cosSq * (a * a - b * b) / (b * b);
            double A = 1 + u2 / 16384 * (4096 + u2 * (-768 + u2 * (320 - 175 * u2)));
            double B = u2 / 1024 * (256 + u2 * (-128 + u2 * (74 - 47 * u2)));

            // The first guess ignores the ellipsoid correction. The loop stops after a change of
            // no more than 1e-13 or after 200 passes, and it gives no sign of failure.
            double sigma = s / (b * A);
            double sinSigma, cosSigma, cos2SigmaM, prev;
            int iter = 0;
            do
            {
                cos2SigmaM = Math.Cos(2 * s1 + sigma);
                sinSigma = Math.Sin(sigma);
                cosSigma = Math.Cos(sigma);
                double delta = B * sinSigma * (cos2SigmaM + B / 4 * (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)
                             - B / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) * (-3 + 4 * cos2SigmaM * cos2SigmaM)));
                prev = sigma;
                sigma = s / (b * A) + delta;
            } while (Math.Abs(sigma - prev) > 1e-13 && ++iter < 200);

            // The trigonometric terms are recomputed because the values from the loop belong to
            // the previous sigma.
            cos2SigmaM = Math.Cos(2 * s1 + sigma);
            sinSigma = Math.Sin(sigma); cosSigma = Math.Cos(sigma);
            double tmp = sinU1 * sinSigma - cosU1 * cosSigma * cosAz;
            phi2 = Math.Atan2(sinU1 * cosSigma + cosU1 * sinSigma * cosAz,
                              (1 - f) * Math.Sqrt(sinAlpha * sinAlpha + tmp * tmp));
            double lambda = Math.Atan2(sinSigma * sinAz, cosU1 * cosSigma - sinU1 * sinSigma * cosAz);
            double C = f / 16 * cosSq * (4 + f * (4 - 3 * cosSq));
            // L is the longitude difference from the origin; Inverse adds lam0 and wraps the
            // result.
            L = lambda - (1 - C) * f * sinAlpha * (sigma + C * sinSigma * (cos2SigmaM + C * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
        }

        /// <summary>
        /// Both false easting and false northing are written as 0 because this class applies no
        /// offset.
        /// </summary>
        public override string GetPRJ()
            => $"PROJCS[\"GURU2_Azimuthal_Equidistant\",{GeogCS(Ellipsoid)},PROJECTION[\"Azimuthal_Equidistant\"],PARAMETER[\"False_Easting\",0.0],PARAMETER[\"False_Northing\",0.0],PARAMETER[\"Central_Meridian\",{Num(LongitudeOrigin)}],PARAMETER[\"Latitude_Of_Origin\",{Num(LatitudeOrigin)}],UNIT[\"Meter\",1.0]]";
    }
}
