/*
 * Passes degrees straight through as x = lon and y = lat, and writes its PRJ as a geographic
 * system on the chosen spheroid, WGS84 by default.
 */
namespace GURU2.GIS.Projections
{
    public sealed class PlateCarree : Projection
    {
        public readonly Spheroid Datum;

        public PlateCarree()
            : this(Spheroid.WGS84)
        { }

        public PlateCarree(Spheroid datum)
        {
            Datum = datum;
        }

        public override void Forward(double lon, double lat, out double x, out double y)
        {
            // The negated comparisons also send NaN latitudes to the NaN result; longitude is
            // never range-checked.
            if (!(lat >= -90) || !(lat <= 90)) { x = y = double.NaN; return; }
            x = lon;
            y = lat;
        }

        public override void Inverse(double x, double y, out double lon, out double lat)
        {
            if (!(y >= -90) || !(y <= 90)) { lon = lat = double.NaN; return; }
            lon = x;
            lat = y;
        }

        public override string GetPRJ()
        {
            return GeogCS(Datum);
        }
    }
}
