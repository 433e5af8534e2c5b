/*
 * Parses a PROJ.4 parameter string into a case-insensitive key/value table. From that table it
 * derives the ellipsoid, origin, scale and offsets, caches per-projection constants, and projects
 * between degrees and metres. Constructor order matters: parameters first, then the ellipsoid (A,
 * E), then angles and scale, then Precompute, which reads all of them and can overwrite K0 and
 * LatTs. Forward and Inverse dispatch on the lowercased proj name. Ellipsoidal aeqd calls the
 * Vincenty geodesic routines, while the other projections use closed forms plus fixed-point
 * helpers for t, q and conformal latitude.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GURU2.GIS.Projections
{
    /// <summary>
    /// PROJ.4 projection parameters as given in an ODIM_H5 projdef string, projected with
    /// PROJ.4-style algorithms (aeqd/laea/stere/sterea/lcc/merc/eqc).
    /// Units: distances are in metres, angles are converted to radians.
    /// </summary>
    public class ODIMProjection
    {
        /// <summary>
        /// Never null: a null projdef is stored as the empty string, which parses to no parameters
        /// and then fails the supported check.
        /// </summary>
        public readonly string ProjDef;
        public readonly string Proj;

        /// <summary>
        /// Origin latitude and longitude are in radians, false easting and northing in metres.
        /// These are writable, but the cached constants are computed only in the constructor from
        /// the values seen there.
        /// </summary>
        public double Lat0, Lon0, X0, Y0;

        // ----------------------------------------------------------------- setup
        public ODIMProjection(string projdef)
        {
            ProjDef = projdef ?? "";
            ParseParameters();

            string pr;
            // A missing proj gives the empty name, which is not in Supported and so throws below.
            Proj = Parameters.TryGetValue("proj", out pr) ? pr.ToLowerInvariant() : "";
            if (!Supported.Contains(Proj))
                throw new NotSupportedException("ODIM projection '+proj=" + Proj + "' is not supported (projdef: " + ProjDef + ")");

            // Must run before Precompute, which reads A and E; Deg and Num only read Parameters.
            SetupEllipsoid();
            Lat0 = Deg("lat_0", 0.0);
            Lon0 = Deg("lon_0", 0.0);
            LatTs = Deg("lat_ts", double.NaN);
            Lat1 = Deg("lat_1", double.NaN);
            Lat2 = Deg("lat_2", double.NaN);
            // k_0 takes precedence over k; with neither present, the scale is 1.
            K0 = Num("k_0", Num("k", 1.0));
            X0 = Num("x_0", 0.0);
            Y0 = Num("y_0", 0.0);
            // Runs last, since it needs A, E, Lat0, LatTs, Lat1, Lat2 and K0.
            Precompute();
        }

        /// <summary>Supported projections: stere, sterea, laea, aeqd, lcc (1SP and 2SP), merc, eqc,
        /// and the geographic identities (longlat/latlong/lonlat/latlon).</summary>
        public static readonly HashSet<string> Supported = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "stere", "sterea", "laea", "aeqd", "lcc", "merc", "eqc", "longlat", "latlong", "lonlat", "latlon"
        };

        /// <summary>
        /// Filled by ParseParameters. Field initializers run before the constructor body, so the
        /// dictionary already exists there even though it is declared below the constructor.
        /// </summary>
        public readonly Dictionary<string, string> Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private void ParseParameters()
        {
            // Tokens are separated by whitespace. A leading '+' is dropped, and a token with no
            // '=' (for example +no_defs) is stored with an empty value. A repeated key keeps its
            // last value.
            foreach (string tok in ProjDef.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = tok.TrimStart('+');
                int idx = t.IndexOf('=');
                if (idx < 0) Parameters[t] = "";
                else Parameters[t.Substring(0, idx)] = t.Substring(idx + 1);
            }
        }

        private double Num(string key, double def)
        {
            string s;
            double v;
            // Parsed with the invariant culture, so '52.5' reads the same under any locale; a
            // missing or unparseable value falls back to def.
            if (Parameters.TryGetValue(key, out s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return v;
            return def;
        }

        private double Deg(string key, double def)
        {
            // def is returned as given, not converted, so callers pass it already in radians or as
            // NaN. For example, lat_0=60 gives 60·π/180 ≈ 1.0472.
            double v = Num(key, double.NaN);
            return double.IsNaN(v) ? def : v * D2R;
        }

        private const double D2R = Math.PI / 180.0;
        private const double R2D = 180.0 / Math.PI;
        private const double HalfPi = Math.PI / 2.0;
        private const double QuarterPi = Math.PI / 4.0;

        /// <summary>
        /// These defaults are replaced by SetupEllipsoid. E is the first eccentricity, not squared;
        /// E2 squares it.
        /// </summary>
        public double A = 6378137.0;
        public double E = 0.0818191908426215;
        /// <summary>
        /// NaN marks an absent lat_ts, lat_1 or lat_2; Precompute and GetPRJ test for it to choose
        /// fallbacks.
        /// </summary>
        public double LatTs = double.NaN, Lat1 = double.NaN, Lat2 = double.NaN;
        public double K0 = 1.0;

        private void SetupEllipsoid()
        {
            double a = double.NaN, b = double.NaN, rf = double.NaN, f = double.NaN, e2 = double.NaN;
            string ell;
            if (!Parameters.TryGetValue("ellps", out ell))
            {
                // +datum=WGS84 implies the WGS84 ellipsoid, as PROJ.4 does.
                string datum;
                // Without ellps, only datum=WGS84 (in any case) picks WGS84; anything else,
                // including no datum, falls to GRS80.
                ell = Parameters.TryGetValue("datum", out datum) && datum.ToUpperInvariant() == "WGS84" ? "WGS84" : "GRS80";
            }
            // Unknown ellipsoid names are not rejected; they take the GRS80 values in the default
            // case.
            switch (ell.ToLowerInvariant())
            {
                case "wgs84": a = 6378137.0; rf = 298.257223563; break;
                case "grs80": a = 6378137.0; rf = 298.257222101; break;
                case "bessel": a = 6377397.155; rf = 299.1528128; break;
                case "intl": a = 6378388.0; rf = 297.0; break;
                case "clrk66": a = 6378206.4; b = 6356583.8; break;
                case "krass": a = 6378245.0; rf = 298.3; break;
                case "sphere": a = 6370997.0; e2 = 0.0; break;
                default: a = 6378137.0; rf = 298.257222101; break;
            }
            // explicit parameters override the named ellipsoid.
            double t;
            // R makes a sphere and clears b and rf, but a b, rf or f handled below still sets e2
            // back to NaN and so makes it ellipsoidal.
            if (!double.IsNaN((t = Num("R", double.NaN))))
            {
                a = t;
                e2 = 0.0;
                rf = double.NaN;
                b = double.NaN;
            }
            if (!double.IsNaN((t = Num("a", double.NaN))))
            {
                a = t;
                // A bare +a with no b, rf, f or ellps means a sphere of radius a; e2 = 0 keeps the
                // named ellipsoid's rf from being used.
                if (double.IsNaN(Num("b", double.NaN)) && double.IsNaN(Num("rf", double.NaN)) && double.IsNaN(Num("f", double.NaN)) && !Parameters.ContainsKey("ellps"))
                    e2 = 0.0;
            }
            // These three checks run in order and each clears the others, so when several are
            // given, f beats rf and rf beats b.
            if (!double.IsNaN((t = Num("b", double.NaN)))) { b = t; rf = double.NaN; e2 = double.NaN; }
            if (!double.IsNaN((t = Num("rf", double.NaN)))) { rf = t; b = double.NaN; e2 = double.NaN; }
            if (!double.IsNaN((t = Num("f", double.NaN)))) { f = t; rf = double.NaN; b = double.NaN; e2 = double.NaN; }

            // An axis below 10 km is taken as kilometres, so +R=6371 becomes a = 6371000 m.
            if (a < 10000.0)   // kilometres
            {
                a *= 1000.0;
                if (!double.IsNaN(b)) b *= 1000.0;
            }

            // e2 is still NaN unless R, a bare a or the sphere ellipsoid set it to 0. Otherwise it
            // comes from b, then rf, then f. Example: rf = 298.257223563 gives f ≈ 0.0033528 and
            // e2 ≈ 0.0066944.
            if (double.IsNaN(e2))
            {
                if (!double.IsNaN(b)) e2 = 1.0 - (b * b) / (a * a);
                else if (!double.IsNaN(rf)) { f = 1.0 / rf; e2 = 2.0 * f - f * f; }
                else if (!double.IsNaN(f)) e2 = 2.0 * f - f * f;
                else e2 = 0.0;
            }
            A = a;
            // A negative e2 (b larger than a) is floored at 0, which gives a sphere.
            E = Math.Sqrt(Math.Max(e2, 0.0));
        }

        /// <summary>Precomputes the per-projection constants.</summary>
        private void Precompute()
        {
            switch (Proj)
            {
                case "stere":
                    // The projection is polar when lat_0 is within 1e-10 rad of ±90°; c_sign folds
                    // the south pole onto the north-pole formulas.
                    c_polar = Math.Abs(Math.Abs(Lat0) - HalfPi) < 1e-10;
                    c_sign = Lat0 < 0 ? -1.0 : 1.0;
                    if (c_polar)
                    {
                        // A lat_ts that is not itself polar sets the scale through m and t at that
                        // parallel. Otherwise c_mc is NaN, c_tc holds the pole constant
                        // √((1+e)^(1+e)(1−e)^(1−e)), which is 1 on a sphere, and K0 sets the
                        // scale.
                        if (!double.IsNaN(LatTs) && Math.Abs(Math.Abs(LatTs) - HalfPi) > 1e-10)
                        {
                            c_mc = MFn(c_sign * LatTs);
                            c_tc = TFn(c_sign * LatTs);
                        }
                        else
                        {
                            c_mc = double.NaN;
                            c_tc = Math.Sqrt(Math.Pow(1 + E, 1 + E) * Math.Pow(1 - E, 1 - E));
                        }
                    }
                    else
                        c_R = GaussianRadius(Lat0);
                    break;
                case "sterea":
                case "aeqd":
                    c_R = GaussianRadius(Lat0);
                    break;
                case "laea":
                    // c_qp is q at the pole and c_Rq is the radius of the equal-area sphere. On a
                    // sphere QFn(π/2) = 2, so c_Rq = A.
                    c_qp = QFn(HalfPi);
                    c_Rq = A * Math.Sqrt(c_qp / 2.0);
                    c_polar = Math.Abs(Math.Abs(Lat0) - HalfPi) < 1e-10;
                    c_sign = Lat0 < 0 ? -1.0 : 1.0;
                    if (!c_polar)
                    {
                        // beta1 is the authalic latitude of the origin. c_D is the factor Forward
                        // multiplies x by and divides y by. Clamp keeps asin's argument from
                        // rounding just past 1.
                        c_beta1 = Math.Asin(Clamp(QFn(Lat0) / c_qp));
                        c_sinB1 = Math.Sin(c_beta1);
                        c_cosB1 = Math.Cos(c_beta1);
                        c_D = A * MFn(Lat0) / (c_Rq * c_cosB1);
                    }
                    break;
                case "lcc":
                    {
                        // lat_1 falls back to lat_0 and lat_2 to lat_1. Equal parallels give the
                        // one-parallel cone n = sin(lat_1), so 45° gives n ≈ 0.7071; otherwise n
                        // comes from the log ratio of m and t at both parallels.
                        double p1 = double.IsNaN(Lat1) ? Lat0 : Lat1;
                        double p2 = double.IsNaN(Lat2) ? p1 : Lat2;
                        double m1 = MFn(p1), t1 = TFn(p1);
                        if (Math.Abs(p1 - p2) > 1e-10) c_n = (Math.Log(m1) - Math.Log(MFn(p2))) / (Math.Log(t1) - Math.Log(TFn(p2)));
                        else c_n = Math.Sin(p1);
                        c_F = m1 / (c_n * Math.Pow(t1, c_n));
                        // c_rho0 is the radius of the origin parallel, so Forward's y is measured
                        // from the origin.
                        c_rho0 = A * K0 * c_F * Math.Pow(TFn(Lat0), c_n);
                        break;
                    }
                case "merc":
                    // With lat_ts the scale factor becomes m(lat_ts), replacing any k_0. On a
                    // sphere lat_ts=60° gives K0 = cos 60° = 0.5.
                    if (!double.IsNaN(LatTs)) K0 = MFn(LatTs);
                    break;
                case "eqc":
                    // Stored back so that Forward, Inverse and GetPRJ see 0 and cos(LatTs) = 1.
                    if (double.IsNaN(LatTs)) LatTs = 0.0;
                    break;
            }
        }

        // cached values
        private double c_rho0, c_n, c_F, c_mc, c_tc, c_R, c_qp, c_beta1, c_Rq, c_D, c_sinB1, c_cosB1, c_sign;
        private bool c_polar;

        // ------------------------------------------------------ ellipsoidal tsfn
        private double TFn(double phi)
        {
            double sphi = Math.Sin(phi);
            // This is t(φ) = tan(π/4 − φ/2) / ((1 − e sinφ)/(1 + e sinφ))^(e/2). It is 1 at the
            // equator and falls toward 0 at the north pole.
            return Math.Tan(QuarterPi - phi / 2.0) / Math.Pow((1.0 - E * sphi) / (1.0 + E * sphi), E / 2.0);
        }

        private double MFn(double phi)
        {
            double s = Math.Sin(phi);
            // m(φ) = cosφ / √(1 − e² sin²φ); on a sphere this is just cosφ.
            return Math.Cos(phi) / Math.Sqrt(1.0 - E2 * s * s);
        }

        private double PhiFromT(double t)
        {
            // Fixed-point inverse of TFn, started from the spherical value. On a sphere the first
            // step repeats the start and returns. After 15 steps without a change below 1e-12 rad,
            // the last estimate is returned.
            double phi = HalfPi - 2.0 * Math.Atan(t);
            for (int i = 0; i < 15; i++)
            {
                double s = Math.Sin(phi);
                double next = HalfPi - 2.0 * Math.Atan(t * Math.Pow((1.0 - E * s) / (1.0 + E * s), E / 2.0));
                if (Math.Abs(next - phi) < 1e-12) return next;
                phi = next;
            }
            return phi;
        }

        /// <summary>Authalic q function (unit ellipsoid form, as in PROJ.4 qsfn), and its inverse.</summary>
        private double QFn(double phi)
        {
            double s = Math.Sin(phi);
            // On a sphere q = 2 sinφ, the e → 0 limit of the ellipsoidal form, which would
            // otherwise divide by zero in 1/(2e).
            if (IsSphere) return 2.0 * s;
            return (1.0 - E2) * (s / (1.0 - E2 * s * s) - (1.0 / (2 * E)) * Math.Log((1.0 - E * s) / (1.0 + E * s)));
        }

        private double PhiFromQ(double q)
        {
            if (IsSphere) return Math.Asin(Clamp(q / 2.0));
            // Newton steps on q from the authalic-latitude guess. The loop stops when cosφ nears 0
            // (the step divides by it), after a step below 1e-12, or after 20 steps.
            double phi = Math.Asin(Clamp(q / 2.0));   // initial guess (beta)
            for (int i = 0; i < 20; i++)
            {
                double sphi = Math.Sin(phi), cphi = Math.Cos(phi);
                if (Math.Abs(cphi) < 1e-12) break;
                double con = 1.0 - E2 * sphi * sphi;
                double dphi = con * con / (2.0 * cphi) * (q / (1.0 - E2) - sphi / con + (1.0 / (2 * E)) * Math.Log((1.0 - E * sphi) / (1.0 + E * sphi)));
                phi += dphi;
                if (Math.Abs(dphi) < 1e-12) break;
            }
            return phi;
        }

        /// <summary>
        /// Keeps asin and acos arguments inside [−1, 1] when rounding pushes them just outside.
        /// </summary>
        private static double Clamp(double v) { return v > 1.0 ? 1.0 : (v < -1.0 ? -1.0 : v); }

        /// <summary>
        /// An eccentricity below 1e-12 counts as a sphere, which selects the spherical branches and
        /// avoids the 1/e terms in QFn and PhiFromQ.
        /// </summary>
        public bool IsSphere { get { return E < 1e-12; } }
        public double E2 { get { return E * E; } }

        public bool IsGeographic
        {
            // Proj is lowercased in the constructor, so exact comparison matches any input case.
            get { return Proj == "longlat" || Proj == "latlong" || Proj == "lonlat" || Proj == "latlon"; }
        }

        private static double WrapPi(double l)
        {
            while (l > Math.PI) l -= 2 * Math.PI;
            while (l < -Math.PI) l += 2 * Math.PI;
            return l;
        }

        /// <summary>Gaussian mean radius of curvature of the ellipsoid at a given latitude.</summary>
        private double GaussianRadius(double phi)
        {
            double s = Math.Sin(phi);
            // √(M·N) = a√(1−e²)/(1−e² sin²φ); on a sphere this equals A.
            return A * Math.Sqrt(1.0 - E2) / (1.0 - E2 * s * s);
        }

        // ----------------------------------------------------------- forward
        public double[] Forward(double latDeg, double lonDeg)
        {
            // Geographic definitions return {lon, lat} in degrees unchanged, without false easting
            // or northing.
            if (IsGeographic) return new double[] { lonDeg, latDeg };

            double phi = latDeg * D2R;
            // Longitude is taken relative to lon_0 and wrapped, so 179° with lon_0 = −179° lies
            // −2° from the central meridian, not 358°.
            double dl = WrapPi(lonDeg * D2R - Lon0);
            double x, y;

            switch (Proj)
            {
                case "stere":
                    if (c_polar)
                    {
                        double t = TFn(c_sign * phi);
                        // With lat_ts, the radius scales by m at that parallel; otherwise it
                        // scales by 2·K0 and the pole constant. On a sphere with K0 = 1, the
                        // equator has t = 1 and c_tc = 1, so ρ = 2A.
                        double rho = double.IsNaN(c_mc) ? 2.0 * A * K0 * t / c_tc : A * c_mc * t / c_tc;
                        // Multiplying by c_sign mirrors the south-pole case; for the north pole,
                        // the lon_0 meridian runs along negative y.
                        x = rho * Math.Sin(c_sign * dl) * c_sign;
                        y = -rho * Math.Cos(c_sign * dl) * c_sign;
                    }
                    else
                        ObliqueStereoFwd(phi, dl, out x, out y);
                    break;

                case "sterea":
                    ObliqueStereoFwd(phi, dl, out x, out y);
                    break;

                case "laea":
                    {
                        double q = QFn(phi);
                        if (c_polar)
                        {
                            // ρ = A√(q_p − c_sign·q). On a sphere at the equator q = 0, so ρ =
                            // A√2. The Max with 0 absorbs rounding at the pole itself.
                            double rho = A * Math.Sqrt(Math.Max(c_qp - c_sign * q, 0.0));
                            x = rho * Math.Sin(dl);
                            y = -c_sign * rho * Math.Cos(dl);
                        }
                        else
                        {
                            double beta = Math.Asin(Clamp(q / c_qp));
                            double sB = Math.Sin(beta), cB = Math.Cos(beta);
                            double den = 1.0 + c_sinB1 * sB + c_cosB1 * cB * Math.Cos(dl);
                            // Near the antipode of the origin the denominator vanishes and the
                            // point has no finite image, so both coordinates are NaN and no
                            // offsets are added.
                            if (den < 1e-12) return new double[] { double.NaN, double.NaN };
                            double B = c_Rq * Math.Sqrt(2.0 / den);
                            x = B * c_D * cB * Math.Sin(dl);
                            y = (B / c_D) * (c_cosB1 * sB - c_sinB1 * cB * Math.Cos(dl));
                        }
                        break;
                    }

                case "aeqd":
                    {
                        double s, az;
                        // On an ellipsoid the point is placed at its geodesic distance and azimuth
                        // from the origin, with azimuth clockwise from north, so x = s·sinα and y
                        // = s·cosα. A sphere, or a Vincenty run that does not converge, uses the
                        // spherical formula on the Gaussian radius at lat_0.
                        if (!IsSphere && VincentyInverse(Lat0, Lon0, phi, Lon0 + dl, out s, out az))
                        {
                            x = s * Math.Sin(az);
                            y = s * Math.Cos(az);
                        }
                        else
                        {
                            double sP = Math.Sin(Lat0), cP = Math.Cos(Lat0);
                            double sF = Math.Sin(phi), cF = Math.Cos(phi);
                            double cosd = Math.Acos(Clamp(sP * sF + cP * cF * Math.Cos(dl)));
                            // kk = c/sin c rescales the orthographic terms to arc length; at the
                            // origin c is 0 and the limit 1 is used.
                            double kk = cosd < 1e-12 ? 1.0 : cosd / Math.Sin(cosd);
                            x = c_R * kk * cF * Math.Sin(dl);
                            y = c_R * kk * (cP * sF - sP * cF * Math.Cos(dl));
                        }
                        break;
                    }

                case "lcc":
                    {
                        double rho = A * K0 * c_F * Math.Pow(TFn(phi), c_n);
                        // The angle around the cone is the longitude difference times n.
                        double th = c_n * dl;
                        x = rho * Math.Sin(th);
                        y = c_rho0 - rho * Math.Cos(th);
                    }
                    break;

                case "merc":
                    // The poles map to infinity, so NaN is returned instead.
                    if (Math.Abs(Math.Abs(phi) - HalfPi) < 1e-10) return new double[] { double.NaN, double.NaN };
                    x = A * K0 * dl;
                    // y = −A·K0·ln t(φ); at the equator t = 1, so y = 0.
                    y = -A * K0 * Math.Log(TFn(phi));
                    break;

                case "eqc":
                    // x shrinks by cos(lat_ts), while y follows the latitude difference from
                    // lat_0.
                    x = A * dl * Math.Cos(LatTs);
                    y = A * (phi - Lat0);
                    break;

                default: throw new NotSupportedException(Proj);
            }

            // False easting and northing are added only here; the NaN and geographic early returns
            // skip them.
            return new double[] { x + X0, y + Y0 };
        }

        /// <summary>
        /// Conformal latitude; with E = 0 it reduces to φ.
        /// </summary>
        private double Chi(double phi) { return 2.0 * Math.Atan(Math.Tan(QuarterPi + phi / 2.0) * Math.Pow((1.0 - E * Math.Sin(phi)) / (1.0 + E * Math.Sin(phi)), E / 2.0)) - HalfPi; }

        private void ObliqueStereoFwd(double phi, double dl, out double x, out double y)
        {
            // Only ellipsoidal stere uses the conformal-sphere form with scale m(lat_0). sterea,
            // and stere on a sphere, use the spherical formula on radius c_R with geodetic
            // latitudes.
            if (Proj == "stere" && !IsSphere)
            {
                double chi1 = Chi(Lat0);
                double chi2 = Chi(phi);
                double mc = MFn(Lat0);
                // The denominator is 1 plus the cosine of the angular distance between origin and
                // point on the conformal sphere, so it tends to 0 at the antipode.
                double A4 = 2.0 * A * K0 * mc / (Math.Cos(chi1) * (1.0 + Math.Sin(chi1) * Math.Sin(chi2) + Math.Cos(chi1) * Math.Cos(chi2) * Math.Cos(dl)));
                x = A4 * Math.Cos(chi2) * Math.Sin(dl);
                y = A4 * (Math.Cos(chi1) * Math.Sin(chi2) - Math.Sin(chi1) * Math.Cos(chi2) * Math.Cos(dl));
                return;
            }
            double sP = Math.Sin(Lat0), cP = Math.Cos(Lat0);
            double sF = Math.Sin(phi), cF = Math.Cos(phi);
            double B = 2.0 * K0 / (1.0 + sP * sF + cP * cF * Math.Cos(dl));
            x = c_R * B * cF * Math.Sin(dl);
            y = c_R * B * (cP * sF - sP * cF * Math.Cos(dl));
        }

        // ----------------------------------------------------------- inverse
        public double[] Inverse(double xIn, double yIn)
        {
            // Mirrors Forward: for geographic definitions, y is returned as latitude and x as
            // longitude.
            if (IsGeographic) return new double[] { yIn, xIn };

            // Offsets are removed first, so every branch below works relative to the origin.
            double X = xIn - X0, Y = yIn - Y0;
            double phi, lam;

            switch (Proj)
            {
                case "stere":
                    if (c_polar)
                    {
                        double rho = Math.Sqrt(X * X + Y * Y);
                        // Inverts the two radius formulas in Forward, then PhiFromT recovers the
                        // latitude from t.
                        double T = double.IsNaN(c_mc) ? rho * c_tc / (2.0 * A * K0) : rho * c_tc / (A * c_mc);
                        phi = c_sign * PhiFromT(T);
                        // At the pole itself the angle is undefined, so lon_0 is returned.
                        lam = rho < 1e-9 ? Lon0 : Lon0 + c_sign * Math.Atan2(c_sign * X, -c_sign * Y);
                    }
                    else
                        ObliqueStereoInv(X, Y, out phi, out lam);
                    break;

                case "sterea":
                    ObliqueStereoInv(X, Y, out phi, out lam);
                    break;

                case "laea":
                    if (c_polar)
                    {
                        double rho = Math.Sqrt(X * X + Y * Y);
                        // Inverts ρ = A√(q_p − c_sign·q). Sphere check: ρ = A√2 gives q = 0, the
                        // equator.
                        double q = c_sign * (c_qp - (rho * rho) / (A * A));
                        phi = PhiFromQ(q);
                        lam = Lon0 + Math.Atan2(X, -c_sign * Y);
                    }
                    else
                    {
                        // Undoes the c_D scaling from Forward; a radius of 0 is the origin.
                        double aa = X / c_D;
                        double bb = c_D * Y;
                        double rho = Math.Sqrt(aa * aa + bb * bb);
                        if (rho < 1e-9) { phi = Lat0; lam = Lon0; }
                        else
                        {
                            // Clamp maps radii past the 2·c_Rq disc onto its rim, the antipode,
                            // rather than producing NaN.
                            double cS = 2.0 * Math.Asin(Clamp(rho / (2.0 * c_Rq)));
                            double sC = Math.Sin(cS), cC = Math.Cos(cS);
                            double q = c_qp * (cC * c_sinB1 + c_D * Y * sC * c_cosB1 / rho);
                            phi = PhiFromQ(q);
                            lam = Lon0 + Math.Atan2(X * sC, c_D * rho * c_cosB1 * cC - c_D * c_D * Y * c_sinB1 * sC);
                        }
                    }
                    break;

                case "aeqd":
                    {
                        double rho = Math.Sqrt(X * X + Y * Y);
                        // The origin is returned directly. Otherwise an ellipsoid walks the
                        // geodesic of length ρ at azimuth atan2(X, Y) with the direct method, and
                        // a sphere uses the closed-form inverse on c_R.
                        if (rho < 1e-9) { phi = Lat0; lam = Lon0; }
                        else if (!IsSphere)
                            VincentyDirect(Lat0, Lon0, Math.Atan2(X, Y), rho, out phi, out lam);
                        else
                        {
                            double cc = rho / c_R;
                            double sC = Math.Sin(cc), cC = Math.Cos(cc);
                            double sP = Math.Sin(Lat0), cP = Math.Cos(Lat0);
                            phi = Math.Asin(Clamp(cC * sP + (Y * sC * cP) / rho));
                            lam = Lon0 + Math.Atan2(X * sC, rho * cP * cC - Y * sP * sC);
                        }
                        break;
                    }

                case "lcc":
                    {
                        double n = c_n;
                        // A negative n flips the signs of ρ and the angle so the same formulas
                        // apply. ρ = 0 is the cone apex, the pole on the side of n's sign.
                        double sgn = Math.Sign(n);
                        double rho = sgn * Math.Sqrt(X * X + (c_rho0 - Y) * (c_rho0 - Y));
                        double th = Math.Atan2(sgn * X, sgn * (c_rho0 - Y));
                        if (Math.Abs(rho) < 1e-9) { phi = sgn * HalfPi; lam = Lon0; }
                        else
                        {
                            // Inverts Forward's ρ = A·K0·F·t^n, giving t = (ρ/(A·K0·F))^(1/n).
                            double t = Math.Pow(rho / (A * K0 * c_F), 1.0 / n);
                            phi = PhiFromT(t);
                            lam = Lon0 + th / n;
                        }
                        break;
                    }

                case "merc":
                    // Inverts y = −A·K0·ln t, then PhiFromT finds the latitude.
                    phi = PhiFromT(Math.Exp(-Y / (A * K0)));
                    lam = Lon0 + X / (A * K0);
                    break;

                case "eqc":
                    phi = Lat0 + Y / A;
                    lam = Lon0 + X / (A * Math.Cos(LatTs));
                    break;

                default: throw new NotSupportedException(Proj);
            }

            // Results are degrees in {lat, lon} order, with longitude wrapped into [−180°, 180°].
            return new double[] { phi * R2D, WrapPi(lam) * R2D };
        }

        private void ObliqueStereoInv(double x, double y, out double phi, out double lam)
        {
            double rho = Math.Sqrt(x * x + y * y);
            // At the origin the azimuth is undefined, so lat_0 and lon_0 are returned.
            if (rho < 1e-9) { phi = Lat0; lam = Lon0; return; }

            if (Proj == "stere" && !IsSphere)
            {
                double chi1 = Chi(Lat0);
                double mc = MFn(Lat0);
                // Angular distance on the conformal sphere, from ρ = 2·A·K0·m(lat_0)·tan(A4/2)/cos
                // χ1, the inverse of the forward radius.
                double A4 = 2.0 * Math.Atan(rho * Math.Cos(chi1) / (2.0 * A * K0 * mc));
                double chi2 = Math.Asin(Clamp(Math.Cos(A4) * Math.Sin(chi1) + (y * Math.Sin(A4) * Math.Cos(chi1)) / rho));
                // iterate from the conformal latitude back to the geodetic latitude.
                phi = chi2;
                // Fixed-point steps from conformal χ to geodetic φ, at most 15, stopping once a
                // step is below 1e-12 rad.
                for (int it = 0; it < 15; it++)
                {
                    double sphi = Math.Sin(phi);
                    double pNext = 2.0 * Math.Atan(Math.Tan(QuarterPi + chi2 / 2.0) * Math.Pow((1.0 + E * sphi) / (1.0 - E * sphi), E / 2.0)) - HalfPi;
                    if (Math.Abs(pNext - phi) < 1e-12) { phi = pNext; break; }
                    phi = pNext;
                }
                lam = Lon0 + Math.Atan2(x * Math.Sin(A4), rho * Math.Cos(chi1) * Math.Cos(A4) - y * Math.Sin(chi1) * Math.Sin(A4));
                return;
            }

            // Spherical inverse: the angular distance c comes from ρ = 2·R·K0·tan(c/2).
            double C = 2.0 * Math.Atan(rho / (2.0 * c_R * K0));
            double sC = Math.Sin(C), cC = Math.Cos(C);
            double sP = Math.Sin(Lat0), cP = Math.Cos(Lat0);
            phi = Math.Asin(Clamp(cC * sP + (y * sC * cP) / rho));
            lam = Lon0 + Math.Atan2(x * sC, rho * cP * cC - y * sP * sC);
        }

        // ----------------------------------------------------------- geodesics
        /// <summary>Vincenty inverse: distance and initial azimuth between two points (radians).
        /// Returns false when the iteration does not converge.</summary>
        private bool VincentyInverse(double phi1, double lam1, double phi2, double lam2, out double s, out double az1)
        {
            // Flattening is recovered from e² as f = 1 − √(1 − e²), and b = a(1 − f).
            double flat = 1.0 - Math.Sqrt(1.0 - E2);
            double bAxis = A * (1.0 - flat);
            double L = WrapPi(lam2 - lam1);
            double U1 = Math.Atan((1.0 - flat) * Math.Tan(phi1));
            double U2 = Math.Atan((1.0 - flat) * Math.Tan(phi2));
            double sU1 = Math.Sin(U1), cU1 = Math.Cos(U1);
            double sU2 = Math.Sin(U2), cU2 = Math.Cos(U2);
            double lambda = L;
            s = 0.0;
            az1 = 0.0;

            // Iterates the longitude on the auxiliary sphere until it changes by less than 1e-13
            // rad, at most 200 times. Failing that, it returns false with s and az1 left at 0.
            for (int it = 0; it < 200; it++)
            {
                double sL = Math.Sin(lambda), cL = Math.Cos(lambda);
                double p = cU2 * sL;
                double q = cU1 * sU2 - sU1 * cU2 * cL;
                double sSig = Math.Sqrt(p * p + q * q);
                // Coincident points give zero distance and azimuth, reported as converged.
                if (sSig < 1e-15)
                {
                    s = 0.0;
                    az1 = 0.0;
                    return true;
                }
                double cSig = sU1 * sU2 + cU1 * cU2 * cL;
                double sig = Math.Atan2(sSig, cSig);
                double sAlpha = cU1 * cU2 * sL / sSig;
                double c2Alpha = 1.0 - sAlpha * sAlpha;
                // Along the equator cos²α is 0, and the term is set to 0 to avoid dividing by it.
                double c2SigM = c2Alpha != 0.0 ? cSig - 2.0 * sU1 * sU2 / c2Alpha : 0.0;
                double C = flat / 16.0 * c2Alpha * (4.0 + flat * (4.0 - 3.0 * c2Alpha));
                double prev = lambda;
                lambda = L + (1.0 - C) * flat * sAlpha * (sig + C * sSig * (c2SigM + C * cSig * (-1.0 + 2.0 * c2SigM * c2SigM)));
                if (Math.Abs(lambda - prev) < 1e-13)
                {
                    double uSq = c2Alpha * (A * A - bAxis * bAxis) / (bAxis * bAxis);
                    double kA = 1.0 + uSq / 16384.0 * (4096.0 + uSq * (-768.0 + uSq * (320.0 - 175.0 * uSq)));
                    double kB = uSq / 1024.0 * (256.0 + uSq * (-128.0 + uSq * (74.0 - 47.0 * uSq)));
                    double dSig = kB * sSig * (c2SigM + kB / 4.0 * (cSig * (-1.0 + 2.0 * c2SigM * c2SigM) - kB / 6.0 * c2SigM * (-3.0 + 4.0 * sSig * sSig) * (-3.0 + 4.0 * c2SigM * c2SigM)));
                    s = bAxis * kA * (sig - dSig);
                    // Initial azimuth clockwise from north, as Forward's aeqd branch expects.
                    az1 = Math.Atan2(cU2 * sL, cU1 * sU2 - sU1 * cU2 * cL);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Vincenty direct: destination point from a start point, azimuth and distance (radians).</summary>
        private void VincentyDirect(double phi1, double lam1, double az1, double s, out double phi2, out double lam2)
        {
            double flat = 1.0 - Math.Sqrt(1.0 - E2);
            double bAxis = A * (1.0 - flat);
            double sA1 = Math.Sin(az1), cA1 = Math.Cos(az1);
            double tU1 = (1.0 - flat) * Math.Tan(phi1);
            double cU1 = 1.0 / Math.Sqrt(1.0 + tU1 * tU1);
            double sU1 = tU1 * cU1;
            double sig1 = Math.Atan2(tU1, cA1);
            double sAlpha = cU1 * sA1;
            double c2Alpha = 1.0 - sAlpha * sAlpha;
            double uSq = c2Alpha * (A * A - bAxis * bAxis) / (bAxis * bAxis);
            double kA = 1.0 + uSq / 16384.0 * (4096.0 + uSq * (-768.0 + uSq * (320.0 - 175.0 * uSq)));
            double kB = uSq / 1024.0 * (256.0 + uSq * (-128.0 + uSq * (74.0 - 47.0 * uSq)));
            double sig = s / (bAxis * kA);
            double c2SigM, sSig, cSig;

            // Refines the angular distance on the auxiliary sphere until it changes by less than
            // 1e-13, at most 200 times. The negated test also exits when the difference is NaN.
            for (int it = 0; it < 200; it++)
            {
                c2SigM = Math.Cos(2.0 * sig1 + sig);
                sSig = Math.Sin(sig);
                cSig = Math.Cos(sig);
                double dSig = kB * sSig * (c2SigM + kB / 4.0 * (cSig * (-1.0 + 2.0 * c2SigM * c2SigM) - kB / 6.0 * c2SigM * (-3.0 + 4.0 * sSig * sSig) * (-3.0 + 4.0 * c2SigM * c2SigM)));
                double prev = sig;
                sig = s / (bAxis * kA) + dSig;
                if (!(Math.Abs(sig - prev) > 1e-13)) break;
            }

            c2SigM = Math.Cos(2.0 * sig1 + sig);
            sSig = Math.Sin(sig);
            cSig = Math.Cos(sig);
            double tmp = sU1 * sSig - cU1 * cSig * cA1;
            phi2 = Math.Atan2(sU1 * cSig + cU1 * sSig * cA1, (1.0 - flat) * Math.Sqrt(sAlpha * sAlpha + tmp * tmp));
            double lambda = Math.Atan2(sSig * sA1, cU1 * cSig - sU1 * sSig * cA1);
            double C = flat / 16.0 * c2Alpha * (4.0 + flat * (4.0 - 3.0 * c2Alpha));
            double L = lambda - (1.0 - C) * flat * sAlpha * (sig + C * sSig * (c2SigM + C * cSig * (-1.0 + 2.0 * c2SigM * c2SigM)));
            // lam2 is not wrapped here; Inverse wraps it.
            lam2 = lam1 + L;
        }

        public override string ToString()
        {
            // Returns the raw definition string, which is empty when the constructor received
            // null.
            return ProjDef;
        }
    }
}
