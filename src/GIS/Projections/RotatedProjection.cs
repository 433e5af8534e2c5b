using System;

namespace GURU2.GIS.Projections {

    /// <summary>
    /// Rigid in-plane rotation of another projection about a fixed pivot point.
    ///
    /// x : forward to the inner projection, then rotate anticlockwise by
    ///     RotationDegrees about (PivotX, PivotY).
    /// i : rotate back, then inverse of the inner projection.
    /// </summary>
    public sealed class RotatedProjection : Projection {

        public readonly Projection Inner;
        public readonly double     PivotX;       //  coordinates of the pivot, in the
        public readonly double     PivotY;       //  inner projection's own x/y units
        public readonly double     RotationDegrees;
        readonly double            Cos;
        readonly double            Sin;

        public RotatedProjection(Projection inner, double pivotX, double pivotY, double rotationDegrees) {
            if (inner == null) throw new ArgumentNullException(nameof(inner));

            Inner           = inner;
            PivotX          = pivotX;
            PivotY          = pivotY;
            RotationDegrees = rotationDegrees;

            // Cos and Sin are fixed here and shared by Forward and Inverse, so the angle cannot
            // change after construction. 90 degrees gives Sin 1 and a Cos of about 6e-17, not
            // exactly 0.
            var a = rotationDegrees * Deg2Rad;
            Cos   = Math.Cos(a);
            Sin   = Math.Sin(a);
        }

        public override void Forward(double lon, double lat, out double x, out double y) {
            double ix, iy;
            Inner.Forward(lon, lat, out ix, out iy);
            // A NaN from the inner projection makes both outputs NaN, so an unprojectable point
            // never gets half a rotated position.
            if (double.IsNaN(ix) || double.IsNaN(iy)) { x = y = double.NaN; return; }

            var dx = ix - PivotX;
            var dy = iy - PivotY;

            // Example: pivot (0, 0), 90 degrees, inner point (1, 0) becomes about (0, 1).
            x = PivotX + dx * Cos - dy * Sin;
            y = PivotY + dx * Sin + dy * Cos;
        }

        public override void Inverse(double x, double y, out double lon, out double lat) {
            var ox = x - PivotX;
            var oy = y - PivotY;

            //  inverse rotation is the transpose
            Inner.Inverse(PivotX +  ox * Cos + oy * Sin,
                          PivotY - ox * Sin + oy * Cos,
                          out lon, out lat);
        }

        //  A rotated projection has no standard WKT mapping.
        public override string GetPRJ() => null;
    }
}
