/*
 * Implements the ellipsoidal transverse Mercator projection with sixth-order Krüger series in the
 * third flattening n. The constructor derives all series coefficients once. Forward converts
 * geodetic to conformal latitude, forms spherical transverse Mercator coordinates ξ′, η′, and adds
 * the α series. Inverse subtracts the β series and converts conformal latitude back with a second
 * series. SeriesSum and Step evaluate Σ cⱼ sin(2jζ) for complex ζ by repeated angle addition, and
 * northings are measured from the latitude origin via the precomputed y0.
 */
using System;
using System.Runtime.CompilerServices;

namespace GURU2.GIS.Projections
{
    public sealed class TransverseMercator : Projection
    {
        public readonly double LongitudeOrigin;
        public readonly double LatitudeOrigin;
        public readonly double ScaleFactor;
        public readonly double FalseEasting;
        public readonly double FalseNorthing;
        public readonly Spheroid Ellipsoid;

        public double SemiMajorAxis { get { return Ellipsoid.A; } }
        public double SemiMinorAxis { get { return Ellipsoid.B; } }
        public double Eccentricity2 { get { return Ellipsoid.E2; } }

        // Construction-time precomputations: series coefficients in powers of n,
        // the scaled rectifying radius k0·A and the northing of the latitude origin.
        private readonly double lon0, kA, y0;
        /// <summary>
        /// α coefficients for the forward series from ξ′, η′ to ξ, η.
        /// </summary>
        private readonly double a1, a2, a3, a4, a5, a6;
        /// <summary>
        /// β coefficients for the inverse series, applied with a negative sign.
        /// </summary>
        private readonly double b1, b2, b3, b4, b5, b6;
        /// <summary>
        /// Coefficients taking conformal latitude χ to geodetic latitude φ in Inverse.
        /// </summary>
        private readonly double g1, g2, g3, g4, g5, g6;
        /// <summary>
        /// Coefficients taking φ to χ in ForwardCore; h1 starts at −2n, the opposite sign of g1.
        /// </summary>
        private readonly double h1, h2, h3, h4, h5, h6;

        /// <summary>Convenience ctor for a custom ellipsoid given by its semi-axes.</summary>
        public TransverseMercator(double longitudeOrigin, double semiMajorAxis, double semiMinorAxis)
            : this(longitudeOrigin, Spheroid.FromAxes("Custom", semiMajorAxis, semiMinorAxis)) { }

        public TransverseMercator(double longitudeOrigin, Spheroid ellipsoid,
                                  double scaleFactor = 0.9996, double latitudeOrigin = 0.0,
                                  double falseEasting = 0.0, double falseNorthing = 0.0)
        {
            LongitudeOrigin = longitudeOrigin;
            LatitudeOrigin = latitudeOrigin;
            ScaleFactor = scaleFactor;
            FalseEasting = falseEasting;
            FalseNorthing = falseNorthing;
            Ellipsoid = ellipsoid;
            // Only the central meridian is kept in radians; the other public fields stay in the
            // units given.
            lon0 = longitudeOrigin * Deg2Rad;

            // Third flattening n = f/(2−f). An ellipsoid with f ≈ 1/298.257 gives n ≈ 0.00168, so
            // the n⁶ terms are around 2e-17.
            double n = ellipsoid.F / (2.0 - ellipsoid.F), n2 = n * n, n3 = n2 * n, n4 = n3 * n, n5 = n4 * n, n6 = n5 * n;
            // Rectifying radius: meridian arc length equals A times the rectifying latitude. For a
            // sphere, n = 0 and A is simply the radius.
            double A = ellipsoid.A / (1.0 + n) * (1.0 + n2 / 4.0 + n4 / 64.0 + n6 / 256.0);
            // Folding in the scale factor here means every output is kA times ξ or η.
            kA = scaleFactor * A;

            a1 = n / 2 - 2.0 / 3 * n2 + 5.0 / 16 * n3 + 41.0 / 180 * n4 - 127.0 / 288 * n5 + 7891.0 / 37800 * n6;
            a2 = 13.0 / 48 * n2 - 3.0 / 5 * n3 + 557.0 / 1440 * n4 + 281.0 / 630 * n5 - 1983433.0 / 1935360 * n6;
            a3 = 61.0 / 240 * n3 - 103.0 / 140 * n4 + 15061.0 / 26880 * n5 + 167603.0 / 181440 * n6;
            a4 = 49561.0 / 161280 * n4 - 179.0 / 168 * n5 + 6601661.0 / 7257600 * n6;
            a5 = 34729.0 / 80640 * n5 - 3418889.0 / 1995840 * n6;
            a6 = 212378941.0 / 319334400 * n6;

            b1 = n / 2 - 2.0 / 3 * n2 + 37.0 / 96 * n3 - 1.0 / 360 * n4 - 81.0 / 512 * n5 + 96199.0 / 604800 * n6;
            b2 = n2 / 48 + n3 / 15 - 437.0 / 1440 * n4 + 46.0 / 105 * n5 - 1118711.0 / 3870720 * n6;
            b3 = 17.0 / 480 * n3 - 37.0 / 840 * n4 - 209.0 / 4480 * n5 + 5569.0 / 90720 * n6;
            b4 = 4397.0 / 161280 * n4 - 11.0 / 504 * n5 - 830251.0 / 7257600 * n6;
            b5 = 4583.0 / 161280 * n5 - 108847.0 / 3991680 * n6;
            b6 = 20648693.0 / 638668800 * n6;

            g1 = 2 * n - 2.0 / 3 * n2 - 2 * n3 + 116.0 / 45 * n4 + 26.0 / 45 * n5 - 2854.0 / 675 * n6;
            g2 = 7.0 / 3 * n2 - 8.0 / 5 * n3 - 227.0 / 45 * n4 + 2704.0 / 315 * n5 + 2323.0 / 945 * n6;
            g3 = 56.0 / 15 * n3 - 136.0 / 35 * n4 - 1262.0 / 105 * n5 + 73814.0 / 2835 * n6;
            g4 = 4279.0 / 630 * n4 - 332.0 / 35 * n5 - 399572.0 / 14175 * n6;
            g5 = 4174.0 / 315 * n5 - 144838.0 / 6237 * n6;
            g6 = 601676.0 / 22275 * n6;

            h1 = -2 * n + 2.0 / 3 * n2 + 4.0 / 3 * n3 - 82.0 / 45 * n4 + 32.0 / 45 * n5 + 4642.0 / 4725 * n6;
            h2 = 5.0 / 3 * n2 - 16.0 / 15 * n3 - 13.0 / 9 * n4 + 904.0 / 315 * n5 - 1522.0 / 945 * n6;
            h3 = -26.0 / 15 * n3 + 34.0 / 21 * n4 + 8.0 / 5 * n5 - 12686.0 / 2835 * n6;
            h4 = 1237.0 / 630 * n4 - 12.0 / 5 * n5 - 24832.0 / 14175 * n6;
            h5 = -734.0 / 315 * n5 + 109598.0 / 31185 * n6;
            h6 = 444337.0 / 155925 * n6;

            double dummyE, dummyN;
            // Evaluates the series at the latitude origin on the central meridian; the first out
            // argument receives ξ, and η is zero there.
            ForwardCore(latitudeOrigin * Deg2Rad, 0.0, out dummyE, out dummyN);
            // With a latitude origin of 0, ξ is 0 and so is y0. Otherwise y0 is the scaled
            // meridian distance, subtracted in Forward and added back in Inverse.
            y0 = kA * dummyE;
        }

        /// <summary>Krüger series sum.</summary>
        private static void SeriesSum(double xp, double etap, double sx, double cx, double sh, double ch, double s,
                                      double c1, double c2, double c3, double c4, double c5, double c6,
                                      out double xi, out double eta)
        {
            // Seeds the sine and cosine of 2ζ for ζ = ξ′ + iη′ from real inputs: sin 2ζ =
            // sin2ξ′·cosh2η′ + i·cos2ξ′·sinh2η′ and cos 2ζ = cos2ξ′·cosh2η′ − i·sin2ξ′·sinh2η′.
            double skr = sx * ch, ski = cx * sh, ckr = cx * ch, cki = -sx * sh;
            // w and v run through sin and cos of 2jζ for j = 1…6, while skr through cki stay fixed
            // as the 2ζ step.
            double wr = skr, wi = ski, vr = ckr, vi = cki;
            double sxi = c1 * wr, sE = c1 * wi;

            // Each Step advances w and v from 2jζ to 2(j+1)ζ, so six terms need no further
            // trigonometric calls.
            Step(ref wr, ref wi, ref vr, ref vi, skr, ski, ckr, cki);
            sxi += c2 * wr; sE += c2 * wi;
            Step(ref wr, ref wi, ref vr, ref vi, skr, ski, ckr, cki);
            sxi += c3 * wr; sE += c3 * wi;
            Step(ref wr, ref wi, ref vr, ref vi, skr, ski, ckr, cki);
            sxi += c4 * wr; sE += c4 * wi;
            Step(ref wr, ref wi, ref vr, ref vi, skr, ski, ckr, cki);
            sxi += c5 * wr; sE += c5 * wi;
            Step(ref wr, ref wi, ref vr, ref vi, skr, ski, ckr, cki);
            sxi += c6 * wr; sE += c6 * wi;

            // Real parts of the sum correct ξ and imaginary parts correct η; s is +1 for the
            // forward α series and −1 for the inverse β series.
            xi = xp + s * sxi;
            eta = etap + s * sE;
        }

        /// <summary>Complex angle addition: s ← s·v + c·w; c ← c·v − s·w.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void Step(ref double skr, ref double ski, ref double ckr, ref double cki,
                                 double wr, double wi, double vr, double vi)
        {
            // Real and imaginary parts of s·v + c·w, i.e. sin(A+B) with the complex products
            // written out.
            double nsr = skr * vr - ski * vi + ckr * wr - cki * wi;
            double nsi = skr * vi + ski * vr + ckr * wi + cki * wr;
            // cos(A+B) = c·v − s·w. The results are stored only after all four are computed,
            // because each formula reads the old s and c.
            double ncr = ckr * vr - cki * vi - (skr * wr - ski * wi);
            double nci = ckr * vi + cki * vr - (skr * wi + ski * wr);
            skr = nsr; ski = nsi; ckr = ncr; cki = nci;
        }

        /// <summary>Conformal-space series shared by Forward and the lat0 normalisation.</summary>
        private void ForwardCore(double phi, double lam, out double xi, out double eta)
        {
            // t will hold tan χ, the tangent of conformal latitude.
            double s = Math.Sin(phi), cphi = Math.Cos(phi), c = Math.Cos(lam), sl = Math.Sin(lam), t;
            // A cosine within 1e-300 of zero is treated as a pole, giving t = ±∞ by the sign of
            // sin φ.
            if (Math.Abs(cphi) < 1e-300)
                t = s > 0 ? double.PositiveInfinity : double.NegativeInfinity;
            else
            {
                // sh and ch are sin 2φ and cos 2φ from the double-angle formulas. Each following
                // line rotates (skr, ski) by 2φ to the next multiple, while p accumulates Σ hⱼ
                // sin(2jφ), which equals χ − φ.
                double sh = 2 * s * cphi, ch = cphi * cphi - s * s, skr = sh, ski = ch, p = h1 * sh,
                       r = skr * ch + ski * sh; ski = ski * ch - skr * sh; skr = r; p += h2 * skr;
                r = skr * ch + ski * sh; ski = ski * ch - skr * sh; skr = r; p += h3 * skr;
                r = skr * ch + ski * sh; ski = ski * ch - skr * sh; skr = r; p += h4 * skr;
                r = skr * ch + ski * sh; ski = ski * ch - skr * sh; skr = r; p += h5 * skr;
                r = skr * ch + ski * sh; ski = ski * ch - skr * sh; skr = r; p += h6 * skr;
                // χ = φ + p, so t = tan χ.
                t = Math.Tan(phi + p);
            }
            // ξ′ = atan2(tan χ, cos λ). Forward keeps |λ| ≤ π/2, so cos λ ≥ 0 and ξ′ stays within
            // ±π/2.
            double xip = Math.Atan2(t, c), sc, tr, ti, sn;
            // The else branch computes sinh η′ = sin λ / √(t² + cos²λ), and sin 2ξ′, cos 2ξ′ from
            // tan ξ′ = t / cos λ. At a pole these are set directly to 0, 0 and −1.
            if (double.IsInfinity(t)) { sc = 0; tr = 0; ti = -1; }
            else { sn = t * t + c * c; sc = sl / Math.Sqrt(sn); tr = 2 * t * c / sn; ti = (c * c - t * t) / sn; }
            // ec = cosh η′, and η′ = asinh(sc) is taken in a cancellation-free form: −log(ec − sc)
            // for negative sc instead of log(sc + ec).
            double ec = Math.Sqrt(1 + sc * sc), etap = sc >= 0 ? Math.Log(sc + ec) : -Math.Log(ec - sc);
            // sinh 2η′ = 2 sinh η′ cosh η′ and cosh 2η′ = 1 + 2 sinh²η′, so no exponential is
            // needed here.
            SeriesSum(xip, etap, tr, ti, 2 * sc * ec, 1 + 2 * sc * sc, 1,
                      a1, a2, a3, a4, a5, a6, out xi, out eta);
        }

        public override void Forward(double lon, double lat, out double x, out double y)
        {
            // Written as a negated range test so a NaN latitude also yields NaN output.
            if (!(lat >= -90.0 && lat <= 90.0)) { x = y = double.NaN; return; }

            // Longitude difference from the central meridian. Beyond 90° the series gives no valid
            // result, so NaN is returned.
            double lam = WrapRadians(lon * Deg2Rad - lon0);
            if (Math.Abs(lam) > Math.PI / 2) { x = y = double.NaN; return; }
            ForwardCore(lat * Deg2Rad, lam, out double xi, out double eta);
            // Example: a point on the central meridian at the latitude origin gives η = 0 and the
            // same ξ used for y0, so it maps exactly to (FalseEasting, FalseNorthing).
            x = FalseEasting + kA * eta;
            y = FalseNorthing + kA * xi - y0;
        }

        public override void Inverse(double x, double y, out double lon, out double lat)
        {
            // Undoes Forward's offsets and scaling to recover ξ and η.
            double xi = (y - FalseNorthing + y0) / kA, eta = (x - FalseEasting) / kA;

            double e2e, sh;
            // sinh 2η and cosh 2η come from exp(2η). The −1 sign subtracts the β series, leaving
            // ξ′ in e2e and η′ in sh.
            SeriesSum(xi, eta,
                Math.Sin(2 * xi), Math.Cos(2 * xi), 0.5 * (Math.Exp(2 * eta) - 1 / Math.Exp(2 * eta)), 0.5 * (Math.Exp(2 * eta) + 1 / Math.Exp(2 * eta)), -1,
                b1, b2, b3, b4, b5, b6,
                out e2e, out sh);

            // t is sinh η′.
            double eC = Math.Exp(sh), t = 0.5 * (eC - 1 / eC);
            // sp = sin ξ′ / √(sinh²η′ + cos²ξ′) is tan χ, and λ = atan2(sinh η′, cos ξ′).
            double cE = Math.Cos(e2e), sp = Math.Sin(e2e) / Math.Sqrt(t * t + cE * cE);
            double lam = Math.Atan2(t, cE);
            // Degenerate at the poles.
            if (double.IsInfinity(sp) || double.IsNaN(sp)) { lat = double.IsNaN(sp) ? double.NaN : (sp > 0 ? 90.0 : -90.0); lon = double.IsNaN(sp) ? double.NaN : LongitudeOrigin; return; }

            // φ = χ + Σ gₗ sin(2lχ), with tan χ = sp.
            double ss = sp * sp, den = 1 + ss;
            // s2 and c2 are sin 2χ and cos 2χ derived from tan χ. The rotation lines then add the
            // g series the same way ForwardCore adds its h series.
            double s2 = 2 * sp / den, c2 = (1 - ss) / den, skr = s2, ski = c2, cur = g1 * s2, r;
            r = skr * c2 + ski * s2; ski = ski * c2 - skr * s2; skr = r; cur += g2 * skr;
            r = skr * c2 + ski * s2; ski = ski * c2 - skr * s2; skr = r; cur += g3 * skr;
            r = skr * c2 + ski * s2; ski = ski * c2 - skr * s2; skr = r; cur += g4 * skr;
            r = skr * c2 + ski * s2; ski = ski * c2 - skr * s2; skr = r; cur += g5 * skr;
            r = skr * c2 + ski * s2; ski = ski * c2 - skr * s2; skr = r; cur += g6 * skr;
            // Atan of tan χ returns χ within ±π/2, the range latitude needs.
            double phi = Math.Atan(sp) + cur;

            lat = phi * Rad2Deg;
            // λ is relative to the central meridian, so lon0 is added back before WrapLongitude.
            lon = WrapLongitude((lam + lon0) * Rad2Deg);
        }

        public override string GetPRJ()
        {
            // Builds a WKT PROJCS string using GeogCS for the geographic part and Num for each
            // parameter. The linear unit is declared as metres, which describes x and y when the
            // ellipsoid's semi-axes are in metres.
            return "PROJCS[\"GURU2_Transverse_Mercator\"," +
                GeogCS(Ellipsoid) + "," +
                $"PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"False_Easting\",{Num(FalseEasting)}],PARAMETER[\"False_Northing\",{Num(FalseNorthing)}],PARAMETER[\"Central_Meridian\",{Num(LongitudeOrigin)}],PARAMETER[\"Scale_Factor\",{Num(ScaleFactor)}],PARAMETER[\"Latitude_Of_Origin\",{Num(LatitudeOrigin)}],UNIT[\"Meter\",1.0]]";
        }
    }
}
