using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Gavaghan.Geodesy;
using GURU2.GIS.Projections;
using GURU2.Rendering;
using GURU2.Utilities;

namespace GURU2.Tools
{
    /// <summary>
    /// A user-defined bounding box: a named rectangle in the projected (meter) plane, geodetically
    /// anchored by the latitude/longitude of the center of its bottom edge.
    /// </summary>
    public class BoundingBox
    {
        /// <summary>
        /// Next number for a new box. Loading raises it past every loaded number, so new boxes
        /// never reuse one.
        /// </summary>
        private static int CurrentSequenceNumber = 1;

        /// <summary>
        /// When on (the default), ReferenceMeridian refines the midpoint meridian so that the two
        /// corners sit symmetrically about it; when off, the midpoint longitude is used as is.
        /// </summary>
        public static bool UseEquidistantMeridian = true;

        /// <summary>
        /// Points farther than this many degrees of longitude from the central meridian are never
        /// inside the box.
        /// </summary>
        private const double MaximumMeridianOffset = 60.0;

        /// <summary>
        /// Identifies the box. Assigned when the box is created or loaded and never renumbered.
        /// </summary>
        public readonly int SequenceNumber = -1;

        /// <summary>
        /// Display name; may be empty.
        /// </summary>
        public string Name = "";

        /// <summary>
        /// Geodetic latitude (degrees) of the center of the box's bottom edge.
        /// </summary>
        public double OriginLatitude;

        /// <summary>
        /// Longitude (degrees) of the box's central meridian. Recomputed from the corner longitudes
        /// whenever the box is set from corners (see ReferenceMeridian).
        /// </summary>
        public double CentralMeridian;

        /// <summary>
        /// Width in projected meters, centered on the central meridian.
        /// </summary>
        public double Width;

        /// <summary>
        /// Height in projected meters, measured north from the bottom edge.
        /// </summary>
        public double Height;

        // Render state.
        internal bool GeometryDirty = true;
        internal GISGeometry OutlineGeometry;
        internal PlaceLabelGeometry LabelGeometry;

        public BoundingBox()
        {
            SequenceNumber = CurrentSequenceNumber++;
        }

        private BoundingBox(int inSequenceNumber)
        {
            SequenceNumber = inSequenceNumber;

            if (inSequenceNumber >= CurrentSequenceNumber)
            {
                CurrentSequenceNumber = inSequenceNumber + 1;
            }
        }

        /// <summary>
        /// Keeps the sequence number and copies only the geometry fields. The clone's render state
        /// starts empty and dirty.
        /// </summary>
        public BoundingBox Clone()
        {
            return new BoundingBox(SequenceNumber)
            {
                Name = Name,
                CentralMeridian = CentralMeridian,
                OriginLatitude = OriginLatitude,
                Width = Width,
                Height = Height
            };
        }

        /// <summary>
        /// How a box is named to a person: its name (or "Unnamed") followed by its sequence number.
        /// </summary>
        public string GetDisplayName()
        {
            return (Name == "" ? "Unnamed" : Name) + " (" + SequenceNumber + ")";
        }

        public bool IsDegenerate
        {
            // Uses negated comparisons so that a NaN width or height counts as degenerate.
            get { return !(Width >= 1.0) || !(Height >= 1.0); }
        }

        public TransverseMercator GetProjection()
        {
            return CreateProjection(CentralMeridian);
        }

        /// <summary>
        /// Projected northing (meters) of the bottom edge: the origin latitude projected on the central
        /// meridian.
        /// </summary>
        public double GetOriginNorthing(TransverseMercator tm)
        {
            return tm.Forward(CentralMeridian, OriginLatitude)[1];
        }

        /// <returns>Projected rectangle as {west, south, east, north} in meters.</returns>
        public double[] GetProjectedRect(TransverseMercator tm)
        {
            double originNorthing = GetOriginNorthing(tm);
            return new double[] { -Width / 2.0, originNorthing, Width / 2.0, originNorthing + Height };
        }

        /// <returns>Corners (latitude, longitude) in the winding order bottom-left, bottom-right, top-right, top-left.</returns>
        public double[][] GetCorners()
        {
            TransverseMercator tm = GetProjection();
            double[] rect = GetProjectedRect(tm);

            return new double[][]
            {
                Unproject(tm, rect[0], rect[1]),
                Unproject(tm, rect[2], rect[1]),
                Unproject(tm, rect[2], rect[3]),
                Unproject(tm, rect[0], rect[3])
            };
        }

        public bool ContainsPoint(double Latitude, double Longitude)
        {
            // Rejects far points before projecting. Wrapping makes 179 and -179 two degrees apart,
            // not 358.
            if (Math.Abs(WrapLongitude(Longitude - CentralMeridian)) > MaximumMeridianOffset)
            {
                return false;
            }

            TransverseMercator tm = GetProjection();
            double[] rect = GetProjectedRect(tm);
            double[] point = Project(tm, Latitude, Longitude);

            // Strict comparisons: points exactly on an edge are outside.
            return point[0] > rect[0] && point[0] < rect[2] && point[1] > rect[1] && point[1] < rect[3];
        }

        /// <summary>
        /// Samples the rectangle's boundary with SegmentsPerSide points per side, beginning at the
        /// bottom-left corner.
        /// </summary>
        public List<double[]> GetOutline(int SegmentsPerSide)
        {
            TransverseMercator tm = GetProjection();
            double[] rect = GetProjectedRect(tm);

            double[][] cornersM = new double[][]
            {
                new double[] { rect[0], rect[1] },
                new double[] { rect[2], rect[1] },
                new double[] { rect[2], rect[3] },
                new double[] { rect[0], rect[3] }
            };

            // Returns 4 * SegmentsPerSide points. t stops at (n-1)/n, so each corner appears once
            // and the start is not repeated. Zero gives an empty list, and a negative value
            // throws.
            List<double[]> outline = new List<double[]>(SegmentsPerSide * 4);

            for (int side = 0; side < 4; side++)
            {
                double[] a = cornersM[side];
                double[] b = cornersM[(side + 1) % 4];

                for (int i = 0; i < SegmentsPerSide; i++)
                {
                    double t = i / (double)SegmentsPerSide;
                    outline.Add(Unproject(tm, a[0] + (b[0] - a[0]) * t, a[1] + (b[1] - a[1]) * t));
                }
            }

            return outline;
        }

        /// <summary>
        /// Sets the box from two opposite corners. Width and height are the corners' projected
        /// separations under the meridian chosen by ReferenceMeridian.
        /// </summary>
        public void SetFromCorners(double AnchorLat, double AnchorLon, double CursorLat, double CursorLon)
        {
            double meridian = ReferenceMeridian(AnchorLat, AnchorLon, CursorLat, CursorLon);
            TransverseMercator tm = CreateProjection(meridian);

            double[] anchor = Project(tm, AnchorLat, AnchorLon);
            double[] cursor = Project(tm, CursorLat, CursorLon);

            CentralMeridian = meridian;
            // Absolute values make the result independent of which corner is the anchor.
            Width = Math.Abs(cursor[0] - anchor[0]);
            Height = Math.Abs(cursor[1] - anchor[1]);

            // Latitude of the bottom edge on the central meridian.
            OriginLatitude = tm.Inverse(0.0, Math.Min(anchor[1], cursor[1]))[1];

            GeometryDirty = true;
        }

        /// <summary>
        /// Longitude of a central meridian about which the two points lie symmetrically in projected
        /// easting. Starts from the midpoint longitude and, when UseEquidistantMeridian is on, refines
        /// it in a few iterations.
        /// </summary>
        public static double ReferenceMeridian(double LatA, double LonA, double LatB, double LonB)
        {
            // The midpoint uses the wrapped difference, so boxes across the antimeridian work. For
            // example, 170 and -170 give a difference of 20 and a midpoint of 180, which wraps to
            // -180.
            double meridian = WrapLongitude(LonA + WrapLongitude(LonB - LonA) / 2.0);
            if (!UseEquidistantMeridian) return meridian;

            TransverseMercator tm = CreateProjection(meridian);
            // Easting is roughly 0.9996 * N * cos(lat) per radian of longitude. This sum is how
            // fast the two eastings together change per radian of meridian shift.
            double target = 0.9996 * (PrimeVerticalRadius(tm, LatA) * Math.Cos(AngleMath.Radians(LatA))
                                    + PrimeVerticalRadius(tm, LatB) * Math.Cos(AngleMath.Radians(LatB)));

            // At most four refinements. At the poles cos is 0, so target is 0 and refinement is
            // skipped.
            for (int it = 0; it < 4 && target > 0.0; it++)
            {
                double offset = Project(tm, LatA, LonA)[0] + Project(tm, LatB, LonB)[0];

                // The eastings balance to within 0.1 mm.
                if (Math.Abs(offset) < 1.0e-4)
                {
                    break;
                }

                // Shift the meridian by the easting imbalance converted to degrees.
                meridian = WrapLongitude(meridian + AngleMath.Degrees(offset / target));
                tm = CreateProjection(meridian);
            }

            return meridian;
        }

        /// <summary>
        /// Wraps a longitude into the half-open interval [-180, 180) degrees.
        /// </summary>
        public static double WrapLongitude(double Longitude)
        {
            // For example, 190 gives -170, and 180 gives -180.
            return Longitude - 360.0 * Math.Floor((Longitude + 180.0) / 360.0);
        }

        private static TransverseMercator CreateProjection(double Meridian)
        {
            return new TransverseMercator(Meridian, Ellipsoid.WGS84.SemiMajorAxis, Ellipsoid.WGS84.SemiMinorAxis);
        }

        /// <summary>
        /// Radius of curvature in the prime vertical at a latitude.
        /// </summary>
        private static double PrimeVerticalRadius(TransverseMercator tm, double Latitude)
        {
            double sinLat = Math.Sin(AngleMath.Radians(Latitude));
            // N = a / sqrt(1 - e² sin²(lat)).
            return tm.SemiMajorAxis / Math.Sqrt(1.0 - tm.Eccentricity2 * sinLat * sinLat);
        }

        // Projection geometry is X = easting (m), Y = northing (m); geographic points are {latitude, longitude}.
        private static double[] Project(TransverseMercator tm, double Lat, double Lon)
        {
            // Forward takes longitude first.
            return tm.Forward(Lon, Lat);
        }

        private static double[] Unproject(TransverseMercator tm, double X, double Y)
        {
            double[] r = tm.Inverse(X, Y);
            // Reorders to {latitude, longitude}.
            return new double[] { r[1], r[0] };
        }

        internal void DisposeGeometry()
        {
            // Marks the box dirty so the next render rebuilds its geometry.
            if (OutlineGeometry != null) OutlineGeometry.Dispose();
            if (LabelGeometry != null) LabelGeometry.Dispose();

            OutlineGeometry = null;
            LabelGeometry = null;
            GeometryDirty = true;
        }

        // ------------------------------------------------------------------
        // Persistence
        //
        // One BOX,{number},{latitude},{meridian},{width},{height},{name} line per box. The name is
        // last because it is the only field that may contain commas.
        //
        // A line that does not parse, or holds values out of range, yields no box.
        // ------------------------------------------------------------------
        public string ToConfigLine()
        {
            CultureInfo inv = CultureInfo.InvariantCulture;

            // The numeric fields use the invariant culture; line breaks in the name become spaces.
            string name = Name.Replace('\r', ' ').Replace('\n', ' ');
            // G17 writes enough digits that doubles parse back to the same value.
            return "BOX," + SequenceNumber.ToString(inv) + "," + OriginLatitude.ToString("G17", inv)
                + "," + CentralMeridian.ToString("G17", inv) + "," + Width.ToString("G17", inv)
                + "," + Height.ToString("G17", inv) + "," + name;
        }

        public static BoundingBox FromConfigLine(string Line, ICollection<int> UsedSequenceNumbers)
        {
            // The split limit of 7 leaves any commas in the name inside the last field.
            string[] fields = Line.Split(new char[] { ',' }, 7);

            if (fields.Length < 7 || fields[0] != "BOX")
            {
                return null;
            }

            CultureInfo inv = CultureInfo.InvariantCulture;
            int inSequenceNumber;
            double originLatitude, centralMeridian, width, height;

            if (!int.TryParse(fields[1], NumberStyles.Integer, inv, out inSequenceNumber))
                return null;
            if (!double.TryParse(fields[2], NumberStyles.Float, inv, out originLatitude))
                return null;
            if (!double.TryParse(fields[3], NumberStyles.Float, inv, out centralMeridian))
                return null;
            if (!double.TryParse(fields[4], NumberStyles.Float, inv, out width))
                return null;
            if (!double.TryParse(fields[5], NumberStyles.Float, inv, out height))
                return null;

            // The origin latitude must stay within 85 degrees of the equator and the meridian must be finite.
            if (!(Math.Abs(originLatitude) <= 85.0) || double.IsNaN(centralMeridian) || double.IsInfinity(centralMeridian))
                return null;
            // Width and height must be at least one meter and below 5,000 km.
            if (!(width >= 1.0) || !(width < 5.0e6) || !(height >= 1.0) || !(height < 5.0e6))
                return null;

            // Keeps the stored number when it is positive and unused; otherwise a fresh one is
            // assigned. The number is not added to UsedSequenceNumbers here.
            BoundingBox box = (inSequenceNumber > 0 && !UsedSequenceNumbers.Contains(inSequenceNumber))
                ? new BoundingBox(inSequenceNumber)
                : new BoundingBox();
            box.Name = fields[6];
            box.OriginLatitude = originLatitude;
            // Any finite meridian is brought into [-180, 180).
            box.CentralMeridian = WrapLongitude(centralMeridian);
            box.Width = width;
            box.Height = height;

            return box;
        }
    }
}
