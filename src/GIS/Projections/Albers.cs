/*
 * Projects latitude and longitude in degrees to planar X/Y with the Albers equal-area conic and
 * back again. The ellipsoid is approximated by a sphere of equal surface area (the authalic
 * radius). Geodetic latitudes are mapped to authalic latitudes before the forward projection, and
 * mapped back after the inverse. The constructor computes every constant the two projection
 * methods read, so all of them depend on the values passed at construction.
 */
using GURU2.Utilities;
using System;

namespace GURU2.GIS.Projections
{
    class Albers : Projection
    {
        #region "Parameters"

        /// <summary>
        /// The degree values are only read inside the constructor, so changing these fields
        /// afterwards does not affect any projection, because the radian and trigonometric values
        /// cached from them are what the methods use.
        /// </summary>
        public double LatitudeOrigin = Double.NegativeInfinity;
        public double LongitudeOrigin = Double.NegativeInfinity;
        public double StandardParallel_1 = Double.NegativeInfinity;
        public double StandardParallel_2 = Double.NegativeInfinity;

        private double RadLatitudeOrigin = Double.NegativeInfinity;
        private double RadLongitudeOrigin = Double.NegativeInfinity;
        private double RadStandardParallel_1 = Double.NegativeInfinity;
        private double RadStandardParallel_2 = Double.NegativeInfinity;
        private double SinLatitudeOrigin = Double.NegativeInfinity;
        private double CosLatitudeOrigin = Double.NegativeInfinity;
        private double SinLongitudeOrigin = Double.NegativeInfinity;
        private double CosLongitudeOrigin = Double.NegativeInfinity;
        private double SinStandardParallel_1 = Double.NegativeInfinity;
        private double CosStandardParallel_1 = Double.NegativeInfinity;
        private double SinStandardParallel_2 = Double.NegativeInfinity;
        private double CosStandardParallel_2 = Double.NegativeInfinity;

        private double n = Double.NegativeInfinity;
        private double C = Double.NegativeInfinity;
        private double p0 = Double.NegativeInfinity;

        private double SemiMajorAxis = Double.NegativeInfinity;
        private double SemiMinorAxis = Double.NegativeInfinity;
        private double InverseFlattening = Double.NegativeInfinity;
        private double Flattening = Double.NegativeInfinity;
        private double AuthalicRadius = Double.NegativeInfinity;

        private double qp = Double.NegativeInfinity;
        #endregion

        public Albers(double inLatitudeOrigin,
            double inLongitudeOrigin,
            double inStandardParallel_1,
            double inStandardParallel_2,
            double inSemiMajorAxis,
            double inInverseFlattening)
        {
            LatitudeOrigin = inLatitudeOrigin;
            LongitudeOrigin = inLongitudeOrigin;
            StandardParallel_1 = inStandardParallel_1;
            StandardParallel_2 = inStandardParallel_2;

            RadLatitudeOrigin = AngleMath.Radians(LatitudeOrigin);
            RadLongitudeOrigin = AngleMath.Radians(LongitudeOrigin);
            RadStandardParallel_1 = AngleMath.Radians(StandardParallel_1);
            RadStandardParallel_2 = AngleMath.Radians(StandardParallel_2);
            SinLatitudeOrigin = Math.Sin(RadLatitudeOrigin);
            CosLatitudeOrigin = Math.Cos(RadLatitudeOrigin);
            SinLongitudeOrigin = Math.Sin(RadLongitudeOrigin);
            CosLongitudeOrigin = Math.Cos(RadLongitudeOrigin);
            SinStandardParallel_1 = Math.Sin(RadStandardParallel_1);
            CosStandardParallel_1 = Math.Cos(RadStandardParallel_1);
            SinStandardParallel_2 = Math.Sin(RadStandardParallel_2);
            CosStandardParallel_2 = Math.Cos(RadStandardParallel_2);

            // The cone constant n is the mean of the sines of the two standard parallels.
            // Parallels symmetric about the equator give n = 0, and p0 and the projected radius
            // divide by n.
            n = 0.5 * (SinStandardParallel_1 + SinStandardParallel_2);
            C = CosStandardParallel_1 * CosStandardParallel_1 + 2 * n * SinStandardParallel_1;

            SemiMajorAxis = inSemiMajorAxis;
            InverseFlattening = inInverseFlattening;
            Flattening = 1.0 / InverseFlattening;
            // b = a(1 - f). With f = 0, a*a - b*b is zero, and the authalic radius and
            // eccentricity formulas below divide by its square root, so the ellipsoid must be
            // flattened.
            SemiMinorAxis = SemiMajorAxis - Flattening * SemiMajorAxis;

            double a = SemiMajorAxis;
            double b = SemiMinorAxis;
            double ApprRadius = a * a;
            // R = sqrt((a^2 + a*b^2/sqrt(a^2-b^2) * ln((a+sqrt(a^2-b^2))/b)) / 2), the radius of a
            // sphere with the ellipsoid's surface area.
            ApprRadius += a * b * b / Math.Sqrt(a * a - b * b) * Math.Log((a + Math.Sqrt(a * a - b * b)) / b);
            ApprRadius /= 2;
            ApprRadius = Math.Sqrt(ApprRadius);
            AuthalicRadius = ApprRadius;

            // p0 is the arc radius of the origin latitude. Projected Y is measured from it, so the
            // origin point maps to Y = 0.
            p0 = AuthalicRadius * Math.Sqrt(C - 2 * n * SinLatitudeOrigin) / n;

            double lat = AngleMath.Radians(90);
            double temp = Math.Sin(lat);
            double e = Math.Sqrt(a * a - b * b) / a;

            // qp is the q function at 90 degrees, where sin = 1. GetAuthalicLatitude divides by it
            // so the arcsine argument stays within -1 to 1 and reaches exactly 1 at the pole.
            qp = temp / (1 - e * e * temp * temp);
            qp -= 1.0 / (2 * e) * Math.Log((1.0 - e * temp) / (1.0 + e * temp));
            qp *= (1.0 - e * e);
        }

        public override double[] GetProjectedCoordinates(double Latitude, double Longitude)
        {
            // Latitude is replaced by its authalic value, still in degrees, before entering the
            // spherical formulas.
            Latitude = GetAuthalicLatitude(Latitude);
            // The angle is n times the longitude offset, so at the origin longitude it is 0,
            // giving X = 0 and Y = p0 - rho.
            double temp = n * (AngleMath.Radians(Longitude) - RadLongitudeOrigin);
            double temp2 = AuthalicRadius * Math.Sqrt(C - 2 * n * Math.Sin(AngleMath.Radians(Latitude))) / n;
            double temp3 = temp2 * Math.Sin(temp);
            double temp4 = p0 - temp2 * Math.Cos(temp);
            // The result is ordered as {X, Y}.
            return new double[] { temp3, temp4 };
        }

        public override double[] GetGeographicCoordinates(double X, double Y)
        {
            double temp = Math.Sqrt(X * X + (p0 - Y) * (p0 - Y));
            // Math.Atan of the ratio returns the angle within -90 to 90 degrees, and dividing by n
            // turns it back into a longitude offset.
            double temp2 = Math.Atan(X / (p0 - Y));
            double temp3 = temp * n / AuthalicRadius;

            // Reverses the radius formula: (rho*n/R)^2 = C - 2n*sin(beta), so this gives the
            // authalic latitude beta in radians.
            double temp4 = Math.Asin((C - temp3 * temp3) / (2 * n));

            double lon = AngleMath.Degrees(RadLongitudeOrigin + temp2 / n);
            temp4 = GetGeodeticLatitude(AngleMath.Degrees(temp4));
            // The result is ordered latitude first, {lat, lon}, in degrees, matching the argument
            // order of GetProjectedCoordinates.
            return new double[] { temp4, lon };
        }

        /// <summary>
        /// Takes and returns degrees. The same q expression as qp is evaluated at the given
        /// latitude, then asin(q/qp) is taken.
        /// </summary>
        public double GetAuthalicLatitude(double Latitude)
        {
            double temp = AngleMath.Radians(Latitude);

            double temp2 = Math.Sin(temp);

            double e = Math.Sqrt(SemiMajorAxis * SemiMajorAxis - SemiMinorAxis * SemiMinorAxis) / SemiMajorAxis;
            double temp3 = Double.NegativeInfinity;
            temp3 = temp2 / (1 - e * e * temp2 * temp2);
            temp3 -= 1.0 / (2 * e) * Math.Log((1.0 - e * temp2) / (1.0 + e * temp2));
            temp3 *= (1.0 - e * e);
            return AngleMath.Degrees(Math.Asin(temp3 / qp));
        }

        /// <summary>
        /// Takes an authalic latitude in degrees and returns the geodetic one, using a series in
        /// e^2, e^4 and e^6 with sin 2x, 4x and 6x. At 0 or 90 degrees every sine term is zero, so
        /// the input is returned unchanged.
        /// </summary>
        public double GetGeodeticLatitude(double Latitude)
        {
            double a = SemiMajorAxis;
            double b = SemiMinorAxis;
            double Squared_ECC = (a * a - b * b) / (a * a);
            double ECC = Math.Sqrt(Squared_ECC);
            double ECC2 = Squared_ECC * Squared_ECC;
            double ECC3 = Squared_ECC * Squared_ECC * Squared_ECC;

            double temp = AngleMath.Radians(Latitude);
            double Lat = temp;

            double c0 = Squared_ECC / 3 + 31 * ECC2 / 180 + 517 * ECC3 / 5040;
            double c2 = 23 * ECC2 / 360 + 251 * ECC3 / 3780;
            double c4 = 761 * ECC3 / 45360;

            double term1 = c0 * Math.Sin(2 * temp);
            double term2 = c2 * Math.Sin(4 * temp);
            double term3 = c4 * Math.Sin(6 * temp);

            return AngleMath.Degrees(Lat + term1 + term2 + term3);
        }
    }
}
