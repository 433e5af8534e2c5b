using System;

namespace GURU2.GIS.Projections {

    /// <summary>
    /// Lambert Conformal Conic projection on a sphere, tangent at a single
    /// standard parallel.
    ///
    /// Longitudes are east positive throughout. A standard parallel closer
    /// than 2.5 deg to the equator is moved out to +/-2.5 deg, since 0 has
    /// no meaning for a conic and would divide by zero.
    /// </summary>
    public sealed class Lambert : Projection {

        //  Reference sphere
        public const double EarthRadius = 6371000.0;

        public readonly double ReferenceLatitude;    //  degrees
        public readonly double ReferenceLongitude;   //  degrees, east positive
        public readonly double StandardParallel0;    //  degrees, |SP0| never under 2.5

        public readonly double RLat;                 //  reference latitude, radians
        public readonly double RLon;                 //  reference longitude, radians
        public readonly double SP0;                  //  standard parallel, radians
        public readonly double p0;                   //  ordinate of reference latitude
        public readonly double F;                    //  COS(SP0) * TAN_TO_POW_N / N
        public readonly double n;

        readonly double RF;                          //  R * F
        readonly double InvN;
        readonly double SignN;

        /// <param name="standardParallel">degrees; 0 exactly is nudged to +2.5,
        /// small negative to -2.5, small positive to +2.5</param>
        public Lambert(double referenceLatitude, double referenceLongitude, double standardParallel) {

            ReferenceLatitude    = referenceLatitude;
            ReferenceLongitude   = referenceLongitude;

            var sp0deg = standardParallel;
            // Examples: -1 becomes -2.5, and 0 and 1 become 2.5. Values of -2.5, 2.5 and anything
            // beyond are kept.
            if (sp0deg > -2.5 && sp0deg < 0.0) sp0deg = -2.5;
            if (sp0deg < 2.5 && sp0deg >= 0.0) sp0deg = 2.5;
            StandardParallel0 = sp0deg;

            RLat = referenceLatitude  * Deg2Rad;
            RLon = referenceLongitude * Deg2Rad;
            SP0  = sp0deg * Deg2Rad;
            // Cone constant; at 2.5 degrees it is about 0.0436.
            n    = Math.Sin(SP0);

            F = Math.Cos(SP0) * Math.Pow(Math.Tan(Math.PI / 4.0 + 0.5 * SP0), n) / n;

            RF    = EarthRadius * F;
            InvN  = 1.0 / n;
            // SignN gives Inverse's r and theta the sign of n, so southern cones (n < 0) invert
            // onto the right side.
            SignN = n < 0 ? -1.0 : 1.0;

            // The reference latitude and longitude therefore map to (0, 0), since r = p0 and theta
            // = 0 there.
            p0 = Rho(RLat);
        }

        //  Common factors:  r = R*F / (tan(pi/4 + phi/2))^n
        double Rho(double phi) =>
            RF / Math.Pow(Math.Tan(Math.PI / 4.0 + 0.5 * phi), n);

        /// <summary>r for a latitude in radians</summary>
        public double GetRho(double phiRadians) => Rho(phiRadians);

        // -------------------------------------------------------------------
        // forward

        public override void Forward(double lon, double lat, out double x, out double y) {

            if (!(lat >= -90) || !(lat <= 90)) { x = y = double.NaN; return; }

            var phi    = lat * Deg2Rad;
            var lambda = lon * Deg2Rad;

            // For n > 0, latitude -90 gives tan 0 and an infinite r, while +90 gives r near 0, the
            // cone apex.
            var r     = Rho(phi);
            // Wrapping before scaling by n puts the cut at the meridian opposite RLon.
            var theta = n * WrapRadians(lambda - RLon);

            x =  r * Math.Sin(theta);
            y = p0 - r * Math.Cos(theta);
        }

        // -------------------------------------------------------------------
        // inverse

        public override void Inverse(double x, double y, out double lon, out double lat) {

            var dy = p0 - y;

            //  r = +SQRT(x^2 + (p0 - y)^2), signed by n's sign
            var r = SignN * Math.Sqrt(x * x + dy * dy);

            //  theta, with both arguments signed by n's sign
            var theta = Math.Atan2(SignN * x, SignN * dy);

            // r is zero only at the cone apex, where RF / r would be infinite.
            if (r == 0) {
                //  on the pole
                lat = SignN * 90.0;
            } else {
                // Inverts Rho. With n < 0 both RF and r are negative, so RF / r stays positive for
                // Pow.
                lat = (2.0 * Math.Atan(Math.Pow(RF / r, InvN)) - Math.PI / 2.0) * Rad2Deg;
            }

            // Dividing by n recovers the longitude offset from the reference meridian.
            lon = WrapLongitude( (theta * InvN + RLon) * Rad2Deg );
        }

        public override string GetPRJ() {

            //  Reference sphere, so the spatial reference agrees with where
            //  Forward() places the points.
            var sphere = Spheroid.Sphere(EarthRadius);

            return "PROJCS[\"GURU2_Lambert_Conformal_Conic\"," +
                    GeogCS(sphere) + "," +
                    "PROJECTION[\"Lambert_Conformal_Conic\"]," +
                    "PARAMETER[\"False_Easting\",0.0]," +
                    "PARAMETER[\"False_Northing\",0.0]," +
                    "PARAMETER[\"Central_Meridian\"," + Num(ReferenceLongitude) + "]," +
                    "PARAMETER[\"Standard_Parallel_1\"," + Num(StandardParallel0) + "]," +
                    "PARAMETER[\"Standard_Parallel_2\"," + Num(StandardParallel0) + "]," +
                    "PARAMETER[\"Latitude_Of_Origin\"," + Num(ReferenceLatitude) + "]," +
                    "UNIT[\"Meter\",1.0]]";
        }
    }
}
