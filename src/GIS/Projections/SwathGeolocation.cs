using System;
using System.Collections.Generic;

namespace GURU2.GIS.Projections {
    /// <summary>
    /// Projection derived from a swath's own 2D geolocation fields
    /// (Latitude / Longitude) rather than synthesised.
    ///
    /// x is the fractional ray number, y the fractional scan number.
    /// Samples holding the fill value are NaN.
    ///
    /// Inverse is a bilinear interpolation in 3D unit-vector space
    /// rather than interpolation of lat/lon: linearly interpolating latitude
    /// and longitude separately would degenerate near the poles and across
    /// the antimeridian. The unit vector has no such singularity.
    ///
    /// Forward projects the corners of a candidate cell onto the tangent
    /// plane at the point and solves the bilinear blend for (u, v) by
    /// Newton iteration; the point is in the cell when both lie in [0, 1].
    /// Candidate cells are found through a spatial hash keyed on a uniform
    /// 3D grid, built at construction from about 2 x the median neighbour
    /// spacing. The last hit is remembered and tried first on the next
    /// call - swath neighbours are overwhelmingly in the same cell.
    /// </summary>
    public sealed class SwathGeolocation : Projection {

        public readonly int NScan;                       //  along track extent
        public readonly int NRay;                        //  across track extent

        readonly double[] ux;                            //  unit vector of every
        readonly double[] uy;                            //  geolocated sample,
        readonly double[] uz;                            //  NaN where unusable

        //  spatial hash over the 3D integer cells
        readonly double hashCell;
        readonly Dictionary<long, List<int>> hash = new Dictionary<long, List<int>>();
        /// <summary>
        /// Key packs each cell index plus Off into 21-bit fields at shifts 0, 21 and 42. Indices
        /// must stay in [-2^20, 2^20), which holds while hashCell exceeds about 1e-6, since
        /// unit-vector components lie in [-1, 1].
        /// </summary>
        const long Off = 1L << 20;                        //  shift makes negatives hashable

        /// <summary>
        /// Written only by Forward and always the top-left sample of a cell, so the hint decodes to
        /// a valid cell. A stale value costs one failed SolveCell.
        /// </summary>
        int lastCell = 0;                                 //  forward() last-hit hint

        public SwathGeolocation(float[,] latitude, float[,] longitude, float fillValue = -9999f) {
            NScan = latitude.GetLength(0);
            NRay  = latitude.GetLength(1);

            if (longitude.GetLength(0) != NScan || longitude.GetLength(1) != NRay)
                throw new ArgumentException("Latitude and Longitude arrays differ in shape.");
            // Every cell needs the samples at s + 1 and r + 1, so a swath narrower than 2 has no
            // cell.
            if (NScan < 2 || NRay < 2)
                throw new ArgumentException("Swath must be at least 2 x 2.");

            var n = NScan * NRay;
            ux = new double[n];
            uy = new double[n];
            uz = new double[n];

            for (var s = 0; s < NScan; s++)
            for (var r = 0; r < NRay;  r++) {
                var k = s * NRay + r;
                // Anything at or below fillValue counts as fill, not only an exact match.
                // Longitude needs no range test because cos and sin take any angle.
                var lat = latitude [s, r];
                var lon = longitude[s, r];

                //  fill value, out-of-range latitude or NaN - all unusable
                if (lat <= fillValue || lon <= fillValue ||
                    lat < -90f || lat > 90f ||
                    float.IsNaN(lat) || float.IsNaN(lon)) {
                    ux[k] = uy[k] = uz[k] = double.NaN;
                    continue;
                }

                var phi    = lat * Deg2Rad;
                var lambda = lon * Deg2Rad;
                var cp     = Math.Cos(phi);

                ux[k] = cp * Math.Cos(lambda);
                uy[k] = cp * Math.Sin(lambda);
                uz[k] = Math.Sin(phi);
            }

            //  cell at about 2 x the median neighbour spacing: forward()'s
            //  3 x 3 x 3 search then reaches the nearest sample.
            hashCell = 2.0 * Math.Max(MedianSpacing(1, 0), MedianSpacing(0, 1));
            // This also catches NaN: MedianSpacing is NaN when no usable neighbour pair exists,
            // and Math.Max passes NaN on. 1e-2 is a unit-sphere chord, about 64 km on Earth.
            if (!(hashCell > 0)) hashCell = 1e-2;

            for (var k = 0; k < n; k++) {
                if (double.IsNaN(ux[k])) continue;
                var key = Key(Cell(ux[k]), Cell(uy[k]), Cell(uz[k]));
                List<int> bucket;
                if (!hash.TryGetValue(key, out bucket)) { bucket = new List<int>(4); hash[key] = bucket; }
                bucket.Add(k);
            }
        }

        double MedianSpacing(int dRay, int dScan) {
            // Example: 4000 scans and 400 rays give steps of 20 and 20, so about 200 x 20 pairs
            // are measured whatever the swath size.
            var d = new List<double>();

            //  subsample so this costs O(small) regardless of swath size
            var stepS = Math.Max(1, NScan / 200);
            var stepR = Math.Max(1, NRay  /  20);

            for (var s = 0; s + dScan < NScan; s += stepS)
            for (var r = 0; r + dRay  < NRay;  r += stepR) {
                var a = s * NRay + r;
                var b = (s + dScan) * NRay + r + dRay;
                if (double.IsNaN(ux[a]) || double.IsNaN(ux[b])) continue;
                var ex = ux[a] - ux[b];
                var ey = uy[a] - uy[b];
                var ez = uz[a] - uz[b];
                d.Add(Math.Sqrt(ex*ex + ey*ey + ez*ez));
            }

            if (d.Count == 0) return double.NaN;
            d.Sort();
            return d[d.Count / 2];
        }

        long Cell(double v) => (long)Math.Floor(v / hashCell);

        static long Key(long i, long j, long k) => ((i + Off) << 42) | ((j + Off) << 21) | (k + Off);

        // -------------------------------------------------------------------
        // inverse : fractional (x=ray, y=scan) -> unit vector

        public override void Inverse(double x, double y, out double lon, out double lat) {

            // Negated tests reject NaN too. The domain reaches half a pixel beyond the first and
            // last sample centres.
            if (!(x >= -0.5) || !(x <= NRay - 0.5) || !(y >= -0.5) || !(y <= NScan - 0.5)) {
                lon = lat = double.NaN;
                return;
            }

            //  clamp to the last valid cell: outermost rows and rays are
            //  bilinear over their neighbouring cell
            var rc = (int)Math.Floor(x); if (rc < 0) rc = 0; if (rc > NRay  - 2) rc = NRay  - 2;
            var sc = (int)Math.Floor(y); if (sc < 0) sc = 0; if (sc > NScan - 2) sc = NScan - 2;

            // Example with NRay 10: x = 9.3 clamps rc to 8 and gives fx 1.3, extrapolating the
            // last cell. x = -0.4 gives rc 0 and fx -0.4.
            var fx = x - rc;
            var fy = y - sc;

            var i00 = sc * NRay + rc;   var i01 = i00 + 1;
            var i10 = i00 + NRay;       var i11 = i10 + 1;

            var w00 = (1-fx) * (1-fy);  var w01 = fx * (1-fy);
            var w10 = (1-fx) * fy;      var w11 = fx * fy;

            var vx = w00*ux[i00] + w01*ux[i01] + w10*ux[i10] + w11*ux[i11];
            var vy = w00*uy[i00] + w01*uy[i01] + w10*uy[i10] + w11*uy[i11];
            var vz = w00*uz[i00] + w01*uz[i01] + w10*uz[i10] + w11*uz[i11];

            // Any fill corner makes the sum NaN even where its weight is 0, since 0 * NaN is NaN.
            if (double.IsNaN(vx + vy + vz)) { lon = lat = double.NaN; return; }

            var mag = Math.Sqrt(vx*vx + vy*vy + vz*vz);
            lat = Math.Asin(vz / mag) * Rad2Deg;
            lon = Math.Atan2(vy, vx)  * Rad2Deg;
        }

        // -------------------------------------------------------------------
        // forward : unit vector -> fractional (x=ray, y=scan)

        public override void Forward(double lon, double lat, out double x, out double y) {
            x = y = double.NaN;

            if (!(lat >= -90) || !(lat <= 90)) return;

            var phi    = lat * Deg2Rad;
            var lambda = lon * Deg2Rad;

            var cp = Math.Cos(phi);
            var px = cp * Math.Cos(lambda);       //  point p = unit(v)
            var py = cp * Math.Sin(lambda);
            var pz = Math.Sin(phi);

            //  Local East/North tangent basis (undefined at the pole -
            //  pick a fixed direction there)
            var ex = -py;                          //  East = normalise(z x p)
            var ey =  px;
            var ez =  0.0;

            var en = Math.Sqrt(ex*ex + ey*ey);
            // At a pole, p lies on z and z x p vanishes. East is then fixed to +x so that North
            // and the tangent plane stay defined.
            if (en < 1e-12) { ex = 1.0; ey = 0.0; ez = 0.0; en = 1.0; }
            ex /= en; ey /= en; ez /= en;

            //  North = p x East
            var nx = py * ez - pz * ey;
            var ny = pz * ex - px * ez;
            var nz = px * ey - py * ex;

            //  ---- last hit cell first (hint), then a 3x3x3 hash neighbourhood ----

            var gc = lastCell;
            var gs = gc / NRay;
            var gr = gc % NRay;

            double u, v;
            if (gs <= NScan - 2 && gr <= NRay - 2 &&
                SolveCell(gs, gr, px, py, pz, ex, ey, ez, nx, ny, nz, out u, out v) &&
                u >= -1e-9 && u <= 1 + 1e-9 && v >= -1e-9 && v <= 1 + 1e-9) {
                x = gr + u; y = gs + v;
                return;
            }

            var ci = Cell(px);
            var cj = Cell(py);
            var ck = Cell(pz);

            var best     = -1;
            var bestDot2 = double.MaxValue;

            for (long di = -1; di <= 1; di++)
            for (long dj = -1; dj <= 1; dj++)
            for (long dk = -1; dk <= 1; dk++) {
                List<int> bucket;
                if (!hash.TryGetValue(Key(ci + di, cj + dj, ck + dk), out bucket)) continue;
                for (var b = 0; b < bucket.Count; b++) {
                    var k = bucket[b];
                    var dxA = ux[k] - px;
                    var dyA = uy[k] - py;
                    var dzA = uz[k] - pz;
                    var d2 = dxA*dxA + dyA*dyA + dzA*dzA;
                    if (d2 < bestDot2) { bestDot2 = d2; best = k; }
                }
            }

            if (best < 0) return;                   //  nowhere near any swath

            var s0 = best / NRay;
            var r0 = best % NRay;

            // The nearest sample is a corner of up to four cells. The loops stop at the first cell
            // that contains the point and record it as the next hint.
            double uu = double.NaN, vv = double.NaN;

            //  try the four cells that share the nearest sample as a corner
            for (var ds = -1; ds <= 0 && double.IsNaN(uu); ds++)
            for (var dr = -1; dr <= 0 && double.IsNaN(uu); dr++) {
                var s = s0 + ds;
                var r = r0 + dr;
                if (s < 0 || r < 0 || s > NScan - 2 || r > NRay - 2) continue;
                if (SolveCell(s, r, px, py, pz, ex, ey, ez, nx, ny, nz, out u, out v) &&
                    u >= -1e-9 && u <= 1 + 1e-9 && v >= -1e-9 && v <= 1 + 1e-9) {
                    uu = r + u;
                    vv = s + v;
                    lastCell = s * NRay + r;
                }
            }

            if (double.IsNaN(uu)) {
                //  Fallback: walk from the nearest sample's cell in the direction
                //  of the (u,v) solution until it settles - handles points just
                //  outside an edge.
                var s = Math.Min(Math.Max(s0, 0), NScan - 2);
                var r = Math.Min(Math.Max(r0, 0), NRay  - 2);

                // s and r are clamped because a nearest sample on the last scan or ray is a corner
                // only of the cell before it. If three moves do not settle, uu stays NaN.
                for (var it = 0; it < 3; it++) {
                    if (!SolveCell(s, r, px, py, pz, ex, ey, ez, nx, ny, nz, out u, out v)) return;

                    // Floor(u) is 0 for u in [0, 1); 1.3 moves one ray on and -0.2 one ray back.
                    // At the swath edge the clamp stops the move, accepting u outside [0, 1].
                    var dr = (int)Math.Floor(u);
                    var ds = (int)Math.Floor(v);

                    var sn = Math.Min(Math.Max(s + ds, 0), NScan - 2);
                    var rn = Math.Min(Math.Max(r + dr, 0), NRay  - 2);

                    if (sn == s && rn == r) {
                        uu = r + u;
                        vv = s + v;
                        break;
                    }

                    s = sn; r = rn;
                }
            }

            if (!(uu >= -0.5) || !(uu <= NRay - 0.5) || !(vv >= -0.5) || !(vv <= NScan - 0.5)) return;

            x = uu;
            y = vv;
        }

        //  Project the corners of cell (s0,r0)
        //
        //         [s0,r0]     --u-->  [s0,r0+1]
        //           |                     |
        //           v                     v
        //         [s0+1,r0]   --u-->  [s0+1,r0+1]
        //
        //  onto the tangent plane at the point, then solve the bilinear blend
        //  for the (u,v) that lands on the point (the origin of that plane) by
        //  Newton iteration. Writes u (ray), v (scan); they lie in [0,1] when
        //  the point is inside the cell. False when a corner is unusable or
        //  the iteration breaks down.

        bool SolveCell(int s0, int r0,
                       double px, double py, double pz,
                       double ex, double ey, double ez,
                       double nx, double ny, double nz,
                       out double u, out double v) {

            // Here the first index digit is the ray offset and the second the scan offset, the
            // reverse of i01 / i10 in Inverse.
            var t00 =  s0      * NRay + r0;            //  sample NW (ul)
            var t10 =  t00     + 1;                    //  sample NE (ur)
            var t01 = (s0 + 1) * NRay + r0;            //  sample SW (ll)
            var t11 =  t01     + 1;                    //  sample SE (lr)

            double p00x, p00y, p10x, p10y, p01x, p01y, p11x, p11y;

            if (!Plane(t00, px,py,pz, ex,ey,ez, nx,ny,nz, out p00x, out p00y)) { u = v = double.NaN; return false; }
            if (!Plane(t10, px,py,pz, ex,ey,ez, nx,ny,nz, out p10x, out p10y)) { u = v = double.NaN; return false; }
            if (!Plane(t01, px,py,pz, ex,ey,ez, nx,ny,nz, out p01x, out p01y)) { u = v = double.NaN; return false; }
            if (!Plane(t11, px,py,pz, ex,ey,ez, nx,ny,nz, out p11x, out p11y)) { u = v = double.NaN; return false; }

            u = 0.5;  v = 0.5;

            // After 12 steps the last (u, v) is returned even if unconverged; callers decide with
            // their [0, 1] test.
            for (var it = 0; it < 12; it++) {

                var fx = (1-u)*(1-v)*p00x + u*(1-v)*p10x + (1-u)*v*p01x + u*v*p11x;
                var fy = (1-u)*(1-v)*p00y + u*(1-v)*p10y + (1-u)*v*p01y + u*v*p11y;

                //  d/du, d/dv of the bilinear blend
                var du_x = (1-v)*(p10x - p00x) + v*(p11x - p01x);
                var du_y = (1-v)*(p10y - p00y) + v*(p11y - p01y);
                var dv_x = (1-u)*(p01x - p00x) + u*(p11x - p10x);
                var dv_y = (1-u)*(p01y - p00y) + u*(p11y - p10y);

                var det = du_x*dv_y - dv_x*du_y;
                // Only an exactly zero determinant stops here, when the projected corners are
                // degenerate. A near-zero one gives a large step instead.
                if (det == 0) return false;

                var ddu = (fx*dv_y - fy*dv_x) / det;
                var ddv = (du_x*fy - du_y*fx) / det;

                u -= ddu;
                v -= ddv;

                if (Math.Abs(ddu) + Math.Abs(ddv) < 1e-12) break;
            }

            return !double.IsNaN(u) && !double.IsNaN(v);
        }

        //  Coordinates of sample k in the East/North tangent basis at the
        //  point; false when the sample is unusable or on the far hemisphere
        bool Plane(int k, double px, double py, double pz,
                   double ex, double ey, double ez,
                   double nx, double ny, double nz,
                   out double p0x, out double p0y) {

            double cx = ux[k], cy = uy[k], cz = uz[k];
            // den is the cosine of the angle between sample and point. At 90 degrees or more, the
            // orthographic image of the sample folds back, so the cell is refused.
            var den = cx*px + cy*py + cz*pz;
            if (double.IsNaN(den) || den <= 0) { p0x = p0y = double.NaN; return false; }

            p0x = cx*ex + cy*ey + cz*ez;
            p0y = cx*nx + cy*ny + cz*nz;
            return true;
        }

        public override string GetPRJ() => null;
    }
}
