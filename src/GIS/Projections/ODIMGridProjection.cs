/*
 * Adapts an ODIMProjection to the Projection base type. Forward and Inverse reorder values between
 * the base's out-parameters and Inner's array results. GetPRJ rebuilds an Esri-style WKT string
 * from Inner's parsed, radian-valued parameters. All computation stays in Inner, and this class
 * keeps no state of its own.
 */
using System;
using System.IO.Compression;
using GURU2.GIS.Projections;
using ICSharpCode.SharpZipLib.Zip;

namespace GURU2.GIS.Projections
{
    public sealed class ODIMGridProjection : Projection
    {
        public readonly ODIMProjection Inner;

        public ODIMGridProjection(ODIMProjection inner)
        {
            if (inner == null) throw new ArgumentNullException("inner");
            this.Inner = inner;
        }

        public ODIMGridProjection(string projdef) : this(new ODIMProjection(projdef)) { }

        public override void Forward(double lon, double lat, out double x, out double y)
        {
            // Inner.Forward takes latitude first and returns {x, y} in metres with false easting
            // and northing already added.
            double[] xy = this.Inner.Forward(lat, lon);
            x = xy[0];
            y = xy[1];
        }

        public override void Inverse(double x, double y, out double lon, out double lat)
        {
            // Inner.Inverse returns {lat, lon} in degrees, which is the reverse of Forward's
            // order.
            double[] ll = this.Inner.Inverse(x, y);
            lat = ll[0];
            lon = Projection.WrapLongitude(ll[1]);
        }

        /// <summary>Esri-style PRJ on the projection's own datum.</summary>
        public override string GetPRJ()
        {
            // b = a·√(1 − e²); a sphere takes the single-radius branch instead.
            double b = Inner.A * Math.Sqrt(1.0 - Inner.E2);
            string geogcs = GeogCS(Inner.IsSphere ? Spheroid.Sphere(Inner.A) : Spheroid.FromAxes("ODIM", Inner.A, b));

            if (Inner.IsGeographic) return geogcs;

            // Converts radians to degrees rounded to 9 decimals, so conversion noise does not
            // reach the text.
            Func<double, string> Ang = r => Projection.Num(Math.Round(r * Projection.Rad2Deg, 9));
            string phi0 = Ang(Inner.Lat0);
            string lon0 = Ang(Inner.Lon0);
            string fe = ",PARAMETER[\"False_Easting\"," + Projection.Num(Inner.X0) + "]";
            string fn = ",PARAMETER[\"False_Northing\"," + Projection.Num(Inner.Y0) + "]";
            string cm = ",PARAMETER[\"Central_Meridian\"," + lon0 + "]";
            string lo = ",PARAMETER[\"Latitude_Of_Origin\"," + phi0 + "]";
            string linUnit = ",UNIT[\"Meter\",1.0]]";
            string head = "PROJCS[\"ODIM_" + Inner.Proj + "\"," + geogcs + ",PROJECTION[\"";
            double lt1 = double.IsNaN(Inner.LatTs) ? Inner.Lat0 : Inner.LatTs;

            switch (Inner.Proj)
            {
                case "stere":
                    // Lat0 within 1e-9° of ±90 selects the polar variants, with lat_ts (else
                    // lat_0) as Standard_Parallel_1; any other latitude is written as oblique
                    // Stereographic.
                    if (Math.Abs(Math.Abs(Inner.Lat0 * Projection.Rad2Deg) - 90.0) < 1e-9)
                        return head + (Inner.Lat0 > 0 ? "Stereographic_North_Pole" : "Stereographic_South_Pole") + "\"]" + fe + fn + cm + ",PARAMETER[\"Standard_Parallel_1\"," + Ang(lt1) + "]" + linUnit;
                    return head + "Stereographic\"]" + fe + fn + cm + ",PARAMETER[\"Scale_Factor\"," + Projection.Num(Inner.K0) + "]" + lo + linUnit;
                case "laea":
                    return head + "Lambert_Azimuthal_Equal_Area\"]" + fe + fn + cm + lo + linUnit;
                case "aeqd":
                    return head + "Azimuthal_Equidistant\"]" + fe + fn + cm + lo + linUnit;
                case "merc":
                    // A missing lat_ts is written as 0; a given lat_ts already replaced Inner.K0
                    // during setup.
                    return head + "Mercator\"]" + fe + fn + cm + ",PARAMETER[\"Standard_Parallel_1\"," + (double.IsNaN(Inner.LatTs) ? "0" : Ang(Inner.LatTs)) + "]" + linUnit;
                case "eqc":
                    return head + "Equidistant_Cylindrical\"]" + fe + fn + cm + ",PARAMETER[\"Standard_Parallel_1\"," + (double.IsNaN(Inner.LatTs) ? "0" : Ang(Inner.LatTs)) + "]" + linUnit;
                case "lcc":
                    // Uses the same fallbacks as ODIMProjection's lcc setup, so a single parallel
                    // is written twice.
                    double l1 = double.IsNaN(Inner.Lat1) ? Inner.Lat0 : Inner.Lat1;
                    double l2 = double.IsNaN(Inner.Lat2) ? l1 : Inner.Lat2;
                    return head + "Lambert_Conformal_Conic\"]" + fe + fn + cm + ",PARAMETER[\"Standard_Parallel_1\"," + Ang(l1) + "],PARAMETER[\"Standard_Parallel_2\"," + Ang(l2) + "],PARAMETER[\"Scale_Factor\"," + Projection.Num(Inner.K0) + "]" + lo + linUnit;
                // sterea reaches this case and yields null; geographic definitions returned
                // earlier.
                default:
                    return null;
            }
        }
    }
}
