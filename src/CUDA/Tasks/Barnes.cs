/*
 * Grids radar gate observations onto a regular 3-D grid in projected coordinates, run as a task of
 * the parallel task manager. The constructor checks that all volumes share one sweep type and
 * carry the requested products. For PPI input it also picks one cut per fixed angle and decides
 * whether every product can share one observation group. ExecutePrelaunch needs BaseTime, motion
 * and layer settings to be set first. It sizes the grid, gathers in-range gates into per-group
 * observation and position arrays, lays out the flat cell centres and builds the per-group skip
 * masks. Launch then runs BarnesCpu's first pass, back-interpolation and successive correction
 * passes one group at a time over shared flat arrays, copies each group's columns into GridValues
 * and invokes Callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using GURU2.Data;
using GURU2.GIS;
using GURU2.GIS.Projections;
using GURU2.Processing;
using GURU2.Tools;
using GURU2.Utilities;
using Gavaghan.Geodesy;
using Point = System.Windows.Point;

namespace GURU2.CUDA.Tasks
{
    /// <summary>
    /// Grid settings are public fields that callers set between construction and ExecutePrelaunch.
    /// The flat arrays are private working state handed to BarnesCpu. GridValues holds the result,
    /// indexed [x, y, layer, product], with products in the order of Products.
    /// </summary>
    public class Barnes : Task
    {
        public string  Name   = "Unnamed";
        /// <summary>
        /// Edge length of a square cell in projected units; ExecutePrelaunch rounds the grid width
        /// and height up to whole multiples of it.
        /// </summary>
        public double  CellSize = 100;
        /// <summary>
        /// ZLayers layers are laid out upward from LowestLayer, ZLayerSpacing apart; with IgnoreZ
        /// set, the base becomes 0 instead of LowestLayer.
        /// </summary>
        public int     ZLayers  = 1;
        public double  ZLayerSpacing = 100;
        /// <summary>
        /// Coarseness, SmoothingParameter, ConvergenceParameter and CutoffRadius reach BarnesCpu as
        /// floats, in the slot order convergence, coarseness, smoothing, cutoff.
        /// </summary>
        public double  Coarseness    = 250;
        public double  SmoothingParameter = 1.33;
        public double  ConvergenceParameter = 0.3;
        /// <summary>
        /// Passes counts the first pass, so 2 gives one successive correction pass; 1 or less skips
        /// back-interpolation and the second neighbour index.
        /// </summary>
        public int     Passes      = 2;
        /// <summary>
        /// CutoffRadius also widens the observation selection box, together with the first ray's
        /// gate size.
        /// </summary>
        public double  CutoffRadius = 1000;
        /// <summary>
        /// When set, each gate is shifted by MotionU and MotionV times its time relative to
        /// BaseTime, and the virtual radar used for ray selection and coverage moves the same way.
        /// </summary>
        public bool    MotionCorrect = true;
        public CoverageMaskOptions Mask = new CoverageMaskOptions();

        public DataSeries            DataSource;
        public List<RadarVolume>     inData;
        public BoundingBox           GridBounds;
        public CompletionCallback    Callback;
        /// <summary>
        /// Reference time for motion offsets and, for PPI input, the time that picks which repeated
        /// cut is kept; it must be set before ExecutePrelaunch.
        /// </summary>
        public DateTime              BaseTime;
        public Projection            CoordinateSystem;
        /// <summary>
        /// Lower-left corner of the grid in projected coordinates; stored observation and cell
        /// positions are relative to it.
        /// </summary>
        public double[]              ProjectedOrigin;
        public double[]              Dimensions;
        public double[]              LocalOrigin;
        public int[]                 CellCounts;
        /// <summary>
        /// Height of the first layer centre, in the same frame as the gate HeightMSL values it is
        /// compared with.
        /// </summary>
        public double                LowestLayer;
        public double                MotionU;
        public double                MotionV;
        public bool                  isSinglePPIVolume;
        public List<string>          InputProducts;
        /// <summary>
        /// Every column of the gridded result, group by group, including the trigonometric
        /// pseudo-products; its order fixes the fourth index of GridValues.
        /// </summary>
        public List<string>          Products;
        public Dictionary<string,string>
                                     Units;

        /// <summary>
        /// True when every gridded sweep carries all input products, so one observation set serves
        /// them all.
        /// </summary>
        private bool                 SingleGroup;
        private List<Cut>            GridCuts;

        /// <summary>
        /// One entry per observation group. Rows are gates; columns are the group's products here,
        /// and x, y, z in InputObservationPositions.
        /// </summary>
        private float[][,]           InputObservations;
        private float[][,]           InputObservationPositions;
        /// <summary>
        /// One row per cell, indexed i + j*nx + k*nx*ny; the value and weight columns span all
        /// groups' products side by side.
        /// </summary>
        private float[,]             FlatGridValues;
        private float[,]             FlatGridPositions;
        private float[,]             FlatGridWeights;
        /// <summary>
        /// One skip array per group, with one entry per flat cell, taken from the coverage mask.
        /// </summary>
        private int[][]              GroupSkip;

        public           float[,,,]  GridValues;
        /// <summary>
        /// Trigonometric pseudo-product values are multiplied by this, so an azimuth sine of 0.5 is
        /// stored as 5000.
        /// </summary>
        public readonly  double      TrigonometryScaler = 1e4;

        public bool IgnoreZ = false;

        /// <summary>
        /// Index into InputProducts of the product whose group also receives the four trigonometric
        /// pseudo-products when products are split into groups; -1 matches no product.
        /// </summary>
        public int VelocityProductID = -1;

        /// <summary>
        /// For PPI input this gives only the sweeps of the selected cuts; otherwise it gives all
        /// sweeps of every input volume.
        /// </summary>
        private List<Sweep> GridSweeps ()
        {
            if (GridCuts != null)
                 return GridCuts.SelectMany(c => c.Sweeps).ToList();
            else return inData.SelectMany(v => v.Sweeps).ToList();
        }


        /// <summary>
        /// Launch invokes Callback with this task at its end, so Callback must be assigned before
        /// then. FailureCallback is optional and is read only by OnFailed.
        /// </summary>
        public delegate void CompletionCallback (Barnes CompletedTask);
        public delegate void FailureCallbackDelegate (Barnes FailedTask, Exception Error);
        public FailureCallbackDelegate FailureCallback;

        /// <summary>
        /// The input lists are copied with ToList. For PPI input, cut selection here uses the first
        /// volume's start time, and ExecutePrelaunch repeats it later with BaseTime.
        /// </summary>
        public Barnes (DataSeries          inDataSeries, 
                       List<RadarVolume>   inVolumes, 
                       BoundingBox         inBounds, 
                       List<string>        inProducts,
                       int                 inVelocityProductID)
        {
            DataSource = inDataSeries;
            inData = inVolumes.ToList();
            GridBounds = inBounds.Clone();
            InputProducts = inProducts.ToList();
            VelocityProductID = inVelocityProductID;

            // The name comes from the first sweep's radar, so the first volume must hold at least
            // one sweep.
            Name = inVolumes[0].Sweeps[0].RadarInfo.Name + " Barnes";

            if (inVolumes.Count == 1 && inVolumes[0].Sweeps[0].Type == DatasetLayerType.GeoPPI)
                isSinglePPIVolume = true;

            // Mixed sweep types are rejected, because the gridding path below branches on the
            // first sweep's type alone.
            foreach (RadarVolume v in inData) {
                if (v.Sweeps[0].Type != inData[0].Sweeps[0].Type)
                    throw new Exception ("All inputs sweep types do not match.");
            }

            if (inData[0].Sweeps[0].Type == DatasetLayerType.GeoPPI)
                this.SelectCuts(inData[0].GetStartTime(), false);

            // Determine whether all products are in the same group
            if (inData[0].Sweeps[0].Type == DatasetLayerType.GeoPPI)
            {
                // Only one PPI volume is accepted. This check runs after SelectCuts, which reads
                // only inData[0].
                if (inData.Count > 1)
                    throw new Exception ("Too many input PPI volumes.");

                // Every chosen cut must offer all requested products across its sweeps, even when
                // no single sweep holds all of them.
                foreach (Cut c in GridCuts) {
                    if (!new HashSet<string>(c.GetAllProducts()).IsSupersetOf(InputProducts))
                        throw new Exception ("All cuts do not contain required products.");
                }

                SingleGroup = true;
                
                // SingleGroup stays true only if each individual sweep has every product;
                // otherwise ExecutePrelaunch splits the products into groups.
                foreach (Sweep s in GridSweeps()) {
                    if (!new HashSet<string>(s.GetProducts()).IsSupersetOf(InputProducts))
                        SingleGroup = false;
                }
            }
            else if (inData[0].Sweeps[0].Type == DatasetLayerType.GeoRHI
                  || inData[0].Sweeps[0].Type == DatasetLayerType.AirborneVertical)
            {
                SingleGroup = true;

                // Each RHI or airborne vertical volume must hold exactly one sweep that contains
                // every product, so a single group is enough.
                foreach (RadarVolume v in inData)
                    if (v.Sweeps.Count > 1)
                        throw new Exception ("Too many sweeps per volume.");

                foreach (RadarVolume v in inData) {
                    if (!new HashSet<string>(v.Sweeps[0].GetProducts()).IsSupersetOf(inProducts))
                        throw new Exception ("All sweeps do not contain required products.");
                }
            }
        }

        /// <summary>
        /// Groups the first volume's cuts by fixed angle and keeps, from each group, the cut whose
        /// mid time is closest to Reference; ties go to the earlier start time. Cuts are visited in
        /// ascending angle and join the first group whose first member lies within 0.125 of them.
        /// For angles 0.5, 0.6 and 0.7, the 0.6 cut joins the 0.5 group, but 0.7 is 0.2 from 0.5
        /// and starts a new group.
        /// </summary>
        private void SelectCuts (DateTime Reference, bool Report)
        {
            List<List<Cut>> groups = new List<List<Cut>>();

            foreach (Cut c in inData[0].Cuts.OrderBy(x => x.FixedAngle))
            {
                List<Cut> existing = groups.FirstOrDefault(k => Math.Abs(k[0].FixedAngle - c.FixedAngle) < 0.125);

                if (existing == null)
                     groups.Add(new List<Cut> { c });
                else existing.Add(c);
            }

            GridCuts = groups.Select(f => f.OrderBy(c => Math.Abs((CutMiddle(c) - Reference).TotalSeconds)).ThenBy(c => c.GetStartTime()).First()).ToList();

            // Every cut not kept counts as dropped, and the report is printed only when asked for.
            int dropped = inData[0].Cuts.Count - GridCuts.Count;
            if (Report && dropped > 0)
                Program.Print(Color.LightGoldenrodYellow, "Barnes", 
                    Name + ": using " + GridCuts.Count + " cuts; dropped " + dropped 
                    + " repeated cut(s) at an angle already used (kept the one nearest " 
                    + Reference.ToString("HH:mm:ss") + ").");
        }

        /// <summary>
        /// Returns the midpoint between the earliest and latest ray times across the cut's sweeps,
        /// so rays spanning t to t+10 s give t+5 s. A cut with no rays falls back to its start
        /// time. Half the tick span is added to the earliest time because two DateTime values
        /// cannot be added.
        /// </summary>
        private static DateTime CutMiddle (Cut c)
        {
            var rays = c.Sweeps.SelectMany(s => s.Rays).ToList();
            if (rays.Count == 0)
                return c.GetStartTime();

            DateTime early = rays.Min(r => r.Time);
            DateTime late  = rays.Max(r => r.Time);
            return early + TimeSpan.FromTicks((late - early).Ticks / 2);
        }

        /// <summary>
        /// Fills every array and field that Launch reads, so it must run first; it registers a
        /// status entry if none exists yet.
        /// </summary>
        public override void ExecutePrelaunch()
        {
            if (Status == null)
                Status = ParallelTaskManager.Register(Name);

            Status.SetOperation("Defining grid");

            // GridCuts is set only for PPI input. Selecting again with BaseTime may choose cuts
            // other than those picked in the constructor, so the product check and SingleGroup are
            // recomputed for them.
            if (GridCuts != null)
            {
                SelectCuts (BaseTime, true);

                foreach (Cut c in GridCuts)
                    if (!new HashSet<string>(c.GetAllProducts()).IsSupersetOf(InputProducts))
                        throw new Exception ("All cuts do not contain required products.");

                SingleGroup = GridSweeps().All(s => new HashSet<string>(s.GetProducts()).IsSupersetOf(InputProducts));
            }

            GeodeticCalculator calc = new GeodeticCalculator();
            TransverseMercator utm = GridBounds.GetProjection();
            CoordinateSystem = utm;
            
            // Only the second element of the projected rectangle is used, as the y origin. The x
            // origin is -width/2, which centres the grid's x span on projected x = 0.
            double[] UTMBox = GridBounds.GetProjectedRect(utm);

            // Width and height are rounded up to whole cells: a box 1050 wide with CellSize 100
            // becomes 1100 wide, giving 11 columns.
            double width = Math.Ceiling(GridBounds.Width / CellSize) * CellSize;
            double height = Math.Ceiling(GridBounds.Height / CellSize) * CellSize;

            ProjectedOrigin = new []{ -width/2, UTMBox[1] };
            LocalOrigin = new[] { -width/2, 0.0 };
            Dimensions = new[] { width, height };

            CellCounts = new []
            {
                (int) Math.Round(width / CellSize),
                (int) Math.Round(height / CellSize)
            };

            // Select observations
            double Radius = CutoffRadius + inData[0].Sweeps[0].Rays[0].GateSize;
            // Gates are taken from a box widened on every side by CutoffRadius plus the first
            // ray's gate size. A NaN, infinite or negative sum collapses that margin to zero.
            if (double.IsNaN(Radius) || double.IsInfinity(Radius) || Radius < 0)
                Radius = 0;

            double MinimumX = ProjectedOrigin[0] - Radius;
            double MaximumX = ProjectedOrigin[0] + Dimensions[0] + Radius;
            double MinimumY = ProjectedOrigin[1] - Radius;
            double MaximumY = ProjectedOrigin[1] + Dimensions[1] + Radius;

            // The same widened box is used as a polygon for the per-gate containment test.
            Point[] UTMPoly = new Point[4];
            UTMPoly[0] = new Point(MinimumX, MinimumY);
            UTMPoly[1] = new Point(MaximumX, MinimumY);
            UTMPoly[2] = new Point(MaximumX, MaximumY);
            UTMPoly[3] = new Point(MinimumX, MaximumY);

            List<List<float[]>> Observations = new List<List<float[]>>();
            List<List<float[]>> Positions = new List<List<float[]>>();
            List<List<Sweep>> ObservationSweeps = new List<List<Sweep>>();
            List<List<string>>  ObservationProducts = new List<List<string>>();

            // Each product's unit is taken from the first sweep of the first volume that lists it.
            // A product named twice in InputProducts makes Add throw, and a product with no unit
            // is left out.
            Units = new Dictionary<string, string>();
            foreach (string p in InputProducts)
            {
                foreach (Sweep s in inData[0].Sweeps)
                {
                    if (s.Units.ContainsKey(p))
                    {
                        Units.Add (p, s.Units [p]);
                        break;
                    }
                }
            }

            // In the single-group case, every gridded sweep feeds one observation set that carries
            // every product plus the four trigonometric pseudo-products.
            if (SingleGroup)
            {
                ObservationSweeps.Add(new List<Sweep>());
                foreach (Sweep sw in GridSweeps())
                    ObservationSweeps[0].Add (sw);
                ObservationProducts.Add(InputProducts.ToList());
                ObservationProducts[0].Add("% SIN_AZ %");
                ObservationProducts[0].Add("% COS_AZ %");
                ObservationProducts[0].Add("% SIN_EL %");
                ObservationProducts[0].Add("% COS_EL %");
            }
            else
            {
                // Otherwise each product collects, from every cut that has it, the sweep that
                // provides it, and products whose sweep lists match element by element share a
                // group. For example, A and B both from sweep set S1 and C from S2 give the groups
                // [A, B] and [C].
                for (int i = 0; i < InputProducts.Count; i++)
                {
                    List<Sweep> currentSweepList = new List<Sweep>();

                    foreach (Cut c in GridCuts)
                        if (c.GetAllProducts().Contains(InputProducts[i]))
                            currentSweepList.Add(c.GetLayer(InputProducts[i]) as Sweep);

                    int currentSweepListIndex = -1;
                    for (int j = 0; j < ObservationSweeps.Count; j++)
                    {
                        if (currentSweepList.SequenceEqual(ObservationSweeps[j]))
                        {
                            ObservationProducts[j].Add(InputProducts[i]);
                            currentSweepListIndex = j;
                            break;
                        }
                    }

                    if (currentSweepListIndex == -1)
                    {
                        ObservationSweeps.Add(currentSweepList);
                        ObservationProducts.Add(new List<string>());
                        ObservationProducts.Last().Add(InputProducts[i]);
                        currentSweepListIndex = ObservationProducts.Count - 1;
                    }

                    // The trigonometric pseudo-products join only the group of the product at
                    // VelocityProductID, at that point in the group's column list.
                    if (i == VelocityProductID)
                    {
                        ObservationProducts[currentSweepListIndex].Add("% SIN_AZ %");
                        ObservationProducts[currentSweepListIndex].Add("% COS_AZ %");
                        ObservationProducts[currentSweepListIndex].Add("% SIN_EL %");
                        ObservationProducts[currentSweepListIndex].Add("% COS_EL %");
                    }
                }
            }

            // Progress advances by one unit per sweep, counted across all groups.
            Status.BeginOperation("Selecting observations", ObservationSweeps.Sum(x => x.Count));
            for (int i = 0; i < ObservationSweeps.Count; i++)
            {
                Observations.Add(new List<float[]>());
                Positions.Add(new List<float[]>());
                for (int j = 0; j < ObservationSweeps[i].Count; j++)
                {
                    Status.ThrowIfCancellationRequested();
                    Status.AddUnits(1);

                    Sweep sw = ObservationSweeps[i][j];
                    List<Ray> Rays = new List<Ray>();
                    // For a PPI sweep whose radar lies outside the widened box, only rays in the
                    // azimuth sector facing the box are kept. All rays are used when the radar is
                    // inside the box, and for other sweep types.
                    if (sw.Type == DatasetLayerType.GeoPPI)
                    {
                        double[] swCoords = CoordinateSystem.Forward(sw.RadarInfo.Longitude, sw.RadarInfo.Latitude);
                        if (swCoords[0] > MinimumX && swCoords[0] < MaximumX && swCoords[1] > MinimumY && swCoords[1] < MaximumY) {
                            Rays = sw.Rays.ToList();
                        } else {
                            GeoreferencedPPI gSw = sw as GeoreferencedPPI;

                            // The sector is worked out from the motion-shifted virtual radar
                            // position, not from the radar site itself.
                            VirtualRadarPosition(sw, out double rPosLat, out double rPosLon);

                            // Find the corners of the grid relative to the virtual radar position
                            double[] tlXYNorth = CoordinateSystem.Inverse(MinimumX, MaximumY);
                            double[] trXYNorth = CoordinateSystem.Inverse(MaximumX, MaximumY);
                            double[] blXYNorth = CoordinateSystem.Inverse(MinimumX, MinimumY);
                            double[] brXYNorth = CoordinateSystem.Inverse(MaximumX, MinimumY);
                            GlobalCoordinates rPos = new GlobalCoordinates(new Angle(rPosLat), new Angle(rPosLon));
                            GlobalCoordinates tlPos = new GlobalCoordinates(new Angle(tlXYNorth[1]), new Angle(tlXYNorth[0]));
                            GlobalCoordinates trPos = new GlobalCoordinates(new Angle(trXYNorth[1]), new Angle(trXYNorth[0]));
                            GlobalCoordinates blPos = new GlobalCoordinates(new Angle(blXYNorth[1]), new Angle(blXYNorth[0]));
                            GlobalCoordinates brPos = new GlobalCoordinates(new Angle(brXYNorth[1]), new Angle(brXYNorth[0]));
                            GeodeticCurve tlCrv = calc.CalculateGeodeticCurve(Ellipsoid.WGS84, rPos, tlPos);
                            GeodeticCurve trCrv = calc.CalculateGeodeticCurve(Ellipsoid.WGS84, rPos, trPos);
                            GeodeticCurve blCrv = calc.CalculateGeodeticCurve(Ellipsoid.WGS84, rPos, blPos);
                            GeodeticCurve brCrv = calc.CalculateGeodeticCurve(Ellipsoid.WGS84, rPos, brPos);

                            // Geodesic azimuths on WGS84 from the virtual radar to each corner of
                            // the widened box.
                            double tl = tlCrv.Azimuth.Degrees;
                            double tr = trCrv.Azimuth.Degrees;
                            double bl = blCrv.Azimuth.Degrees;
                            double br = brCrv.Azimuth.Degrees;

                            double[] rPosXY = CoordinateSystem.Forward(rPosLon, rPosLat);
                            bool posBetween = rPosXY[0] > MinimumX && rPosXY[0] < MaximumX && rPosXY[1] > MinimumY && rPosXY[1] < MaximumY;
                            // vert and horz classify the virtual radar as above (T), below (B) or
                            // level with (M) the box, and as left of (L), right of (R) or within
                            // (M) its x span.
                            string vert = "";
                            string horz = "";
                            if (rPosXY[1] > MaximumY)      vert = "T";
                            else if (rPosXY[1] < MinimumY) vert = "B";
                            else                           vert = "M";
                            if (rPosXY[0] < MinimumX)      horz = "L";
                            else if (rPosXY[0] > MaximumX) horz = "R";
                            else                           horz = "M";
                            int startRay = -1;
                            int endRay = -1;
                            // Each case picks the two corners that bound the box as seen from that
                            // side. For a radar above and to the left (TL), those are the
                            // top-right and bottom-left corners.
                            switch (vert + horz)
                            {
                                case "TL":
                                    startRay = gSw.GetClosestRay(tr);
                                    endRay = gSw.GetClosestRay(bl);
                                    break;
                                case "TM":
                                    startRay = gSw.GetClosestRay(tr);
                                    endRay = gSw.GetClosestRay(tl);
                                    break;
                                case "TR":
                                    startRay = gSw.GetClosestRay(br);
                                    endRay = gSw.GetClosestRay(tl);
                                    break;
                                case "MR":
                                    startRay = gSw.GetClosestRay(br);
                                    endRay = gSw.GetClosestRay(tr);
                                    break;
                                case "MM":
                                    break;
                                case "ML":
                                    startRay = gSw.GetClosestRay(tl);
                                    endRay = gSw.GetClosestRay(bl);
                                    break;
                                case "BR":
                                    startRay = gSw.GetClosestRay(bl);
                                    endRay = gSw.GetClosestRay(tr);
                                    break;
                                case "BM":
                                    startRay = gSw.GetClosestRay(bl);
                                    endRay = gSw.GetClosestRay(br);
                                    break;
                                case "BL":
                                    startRay = gSw.GetClosestRay(tl);
                                    endRay = gSw.GetClosestRay(br);
                                    break;
                            }

                            if (posBetween) {
                                Rays = sw.Rays.ToList();
                            } else {
                                // When RotatesClockwise is 0 the sector ends are swapped, so the
                                // walk below, which always moves through increasing ray indices,
                                // starts from the other end.
                                if (gSw.RotatesClockwise == 0) {
                                    Memory.Swap(ref startRay, ref endRay);
                                }
                                // Each end is widened by one ray and then clamped to the valid
                                // index range.
                                startRay--;
                                endRay++;
                                if (startRay < 0) {
                                    startRay = 0;
                                }
                                if (endRay > gSw.Rays.Count-1) {
                                    endRay = gSw.Rays.Count-1;
                                }
                                // The walk wraps past the last ray to index 0 and stops before
                                // endRay. With 360 rays, start 350 and end 10, it takes rays 350
                                // to 359 and then 0 to 9.
                                int curRay = startRay;
                                while (curRay != endRay) {
                                    Rays.Add(sw.Rays[curRay]);
                                    curRay++;
                                    if (curRay >= sw.Rays.Count) {
                                        curRay = 0;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Rays = sw.Rays.ToList();
                    }

                    // Product codes are looked up once per sweep, and names the sweep lacks get
                    // -1. The trigonometric pseudo-products never reach the Moments lookup with
                    // that -1, because the switch below continues past them first.
                    int k = ObservationProducts[i].Count;
                    int[] inputProductCodes = new int[ObservationProducts[i].Count];
                    for (int x = 0; x < ObservationProducts[i].Count; x++)
                        inputProductCodes[x] = sw.Products.Contains(ObservationProducts[i][x]) ? sw.GetProductCode(ObservationProducts[i][x]) : -1;

                    double projectedX_1 = double.PositiveInfinity;
                    double projectedX_2 = double.NegativeInfinity;
                    double projectedY_1 = double.PositiveInfinity;
                    double projectedY_2 = double.NegativeInfinity;

                    // Gates are placed from the actual site position, and motion is applied per
                    // gate below. Airborne vertical sweeps instead take the platform location from
                    // each ray.
                    GlobalPosition virtualRadar = new GlobalPosition(new GlobalCoordinates(new Angle(sw.RadarInfo.Latitude), new Angle(sw.RadarInfo.Longitude)), sw.RadarInfo.AltitudeMSL + sw.RadarInfo.AntennaHeightAGL);
                    foreach (Ray r in Rays)
                    {
                        if (sw.Type == DatasetLayerType.AirborneVertical)
                            virtualRadar = r.RadarLocation;

                        // Each gate is moved against the motion by its time since BaseTime: a ray
                        // 30 s after BaseTime with MotionU 10 shifts x by -300.
                        double OffsetU = (r.Time - BaseTime).TotalSeconds * MotionU * -1;
                        double OffsetV = (r.Time - BaseTime).TotalSeconds * MotionV * -1;

                        double SinA = Math.Sin (AngleMath.Radians(r.Azimuth));
                        double CosA = Math.Cos (AngleMath.Radians(r.Azimuth));

                        bool observationWithinBounds = false;

                        for (int x = 0; x < r.GateCount; x++)
                        {
                            // The gate position comes from the ray's azimuth, raw elevation and
                            // gate range, and its LocalElevation feeds the elevation
                            // pseudo-products.
                            RefractedBeam.Gate g = RefractedBeam.ToGate(virtualRadar.Coordinates, virtualRadar.Elevation, r.Azimuth, r.RawElevation, r.GetGateRange(x));

                            float[] pos = new float[3];
                            float[] observation = new float[k];

                            double gateX, gateY;
                            CoordinateSystem.Forward(g.Longitude, g.Latitude, out gateX, out gateY);
                            pos[0] = (float)gateX;
                            pos[1] = (float)gateY;
                            pos[2] = (float)g.HeightMSL;

                            // With IgnoreZ set, every gate sits at height 0 to match the single
                            // layer base of 0.
                            if (IgnoreZ) {
                                pos[2] = 0;
                            }
                            if (MotionCorrect)
                            {
                                pos[0] += (float)OffsetU;
                                pos[1] += (float)OffsetV;
                            }

                            Point p = new Point (pos[0], pos[1]);

                            // Gates outside the widened box are skipped until the ray has entered
                            // it. After that, the first gate found outside ends the ray, so the
                            // later gates are not projected.
                            if (!Geometry.IsPointInPolygon(UTMPoly, p)) {
                                if (observationWithinBounds) {
                                    break;
                                }
                            }
                            else {
                                observationWithinBounds = true;
                                // Kept positions are made relative to ProjectedOrigin, the same
                                // frame as the grid cell centres.
                                pos[0] = (float)(pos[0] - ProjectedOrigin[0]);
                                pos[1] = (float)(pos[1] - ProjectedOrigin[1]);

                                if (pos[0] < projectedX_1) projectedX_1 = pos[0];
                                if (pos[0] > projectedX_2) projectedX_2 = pos[0];
                                if (pos[1] < projectedY_1) projectedY_1 = pos[1];
                                if (pos[1] > projectedY_2) projectedY_2 = pos[1];

                                // Trigonometric columns are filled from the ray azimuth or the
                                // gate's local elevation, and continue moves on to the next column
                                // without reading Moments.
                                for (int z = 0; z < ObservationProducts[i].Count; z++)
                                {
                                    switch (ObservationProducts[i][z])
                                    {
                                        case "% SIN_AZ %":
                                            observation[z] = (float)(SinA * TrigonometryScaler);
                                            continue;
                                        case "% COS_AZ %":
                                            observation[z] = (float)(CosA * TrigonometryScaler);
                                            continue;
                                        case "% SIN_EL %":
                                            observation[z] = (float)(Math.Sin(AngleMath.Radians(g.LocalElevation)) * TrigonometryScaler);
                                            continue;
                                        case "% COS_EL %":
                                            observation[z] = (float)(Math.Cos(AngleMath.Radians(g.LocalElevation)) * TrigonometryScaler);
                                            continue;
                                        default: break;
                                    }

                                    // NaN and negative-infinity moments are replaced by the fixed
                                    // fill value -1.23E37 before gridding.
                                    float value = r.Moments[inputProductCodes[z]][x];
                                    if (float.IsNaN(value) || float.IsNegativeInfinity(value))
                                        value = -1.23E37f;
                                    observation[z] = value;
                                }

                                Observations[i].Add(observation);
                                Positions[i].Add(pos);
                            }
                        }
                    }
                }
            }

            // Group product lists are concatenated in group order; Launch relies on this order
            // when it offsets each group's columns.
            Products = new List<string>();
            foreach (List<string> a in ObservationProducts)
                Products = Products.Concat(a).ToList();

            InputObservations = new float[Observations.Count][,];
            InputObservationPositions = new float[Positions.Count][,];

            // The per-gate lists are copied into rectangular arrays, one pair per group, for the
            // BarnesCpu routines.
            for (int i = 0; i < ObservationSweeps.Count; i++)
            {
                InputObservations[i] = new float[Observations[i].Count(), ObservationProducts[i].Count];
                InputObservationPositions[i] = new float[Positions[i].Count(), 3];

                for (int j = 0; j < Observations[i].Count(); j++)
                {
                    InputObservationPositions[i][j, 0] = Positions[i][j][0];
                    InputObservationPositions[i][j, 1] = Positions[i][j][1];
                    InputObservationPositions[i][j, 2] = Positions[i][j][2];

                    for (int k = 0; k < ObservationProducts[i].Count; k++)
                        InputObservations[i][j, k] = Observations[i][j][k];
                }
            }

            // Rows cover nx*ny*ZLayers cells; the value and weight arrays carry a column for every
            // product of every group.
            FlatGridPositions = new float[CellCounts[0] * CellCounts[1] * ZLayers, 3];
            FlatGridValues = new float[CellCounts[0] * CellCounts[1] * ZLayers, Products.Count];
            FlatGridWeights = new float[CellCounts[0] * CellCounts[1] * ZLayers, Products.Count];

            // Cell centres sit half a cell in from the grid edge, and heights step by
            // ZLayerSpacing from the base. With 11 columns and 8 rows, cell (3, 2) on layer 1 is
            // flat row 3 + 2*11 + 1*88 = 113, centred at (350, 250).
            double cx = CellSize / 2;
            double cy = CellSize / 2;
            double cz = IgnoreZ ? 0.0 : LowestLayer;

            for (int k = 0; k < ZLayers; k++)
            {
                for (int j = 0; j < CellCounts[1]; j++)
                {
                    for (int i = 0; i < CellCounts[0]; i++)
                    {
                        FlatGridPositions[i + j * CellCounts[0] + k * CellCounts[0] * CellCounts[1], 0] = (float)(cx + i * CellSize);
                        FlatGridPositions[i + j * CellCounts[0] + k * CellCounts[0] * CellCounts[1], 1] = (float)(cy + j * CellSize);
                        FlatGridPositions[i + j * CellCounts[0] + k * CellCounts[0] * CellCounts[1], 2] = (float)(cz + k * ZLayerSpacing);
                    }
                }
            }

            int FlatGridLength = CellCounts[0] * CellCounts[1] * ZLayers;

            GroupSkip = new int[ObservationSweeps.Count][];

            // The coverage mask is built only for PPI input with an enabled Mask; each group gets
            // its own mask from its own sweeps.
            if (inData[0].Sweeps[0].Type == DatasetLayerType.GeoPPI && Mask != null && Mask.Enabled)
            {
                Status.BeginOperation("Building coverage mask", CellCounts[1] * ObservationSweeps.Count);

                // Geographic centres of every column, shared by all groups' masks.
                ColumnCentres(out double[] columnLat, out double[] columnLon);

                for (int grp = 0; grp < ObservationSweeps.Count; grp++)
                {
                    // Sweeps without rays are left out of the coverage.
                    List<SweepCoverage> cover = ObservationSweeps[grp]
                        .Where(sw => sw.Rays.Count > 0)
                        .Select(sw => CoverageOf(sw)).ToList();

                    GroupSkip[grp] = CoverageMask.Build(columnLat, columnLon, CellCounts[0], CellCounts[1], ZLayers,
                        LowestLayer, ZLayerSpacing, IgnoreZ, cover, Mask,
                        n => Status.AddUnits(n), Status.Token);

                    // Entries equal to 1 are counted as skipped cells for the log.
                    int laid = GroupSkip[grp].Count(v => v == 1);
                    Logger.Log("Gridding", Name + ": group " + (grp + 1) + " coverage mask skips " + laid + " of " + FlatGridLength + " cells.");
                }
            }
            else
            {
                // Without a mask, each group gets a zeroed array of the flat grid's length, so no
                // cell carries the value 1 that the mask log counts as skipped.
                for (int grp = 0; grp < ObservationSweeps.Count; grp++)
                    GroupSkip[grp] = new int[FlatGridLength];
            }

            // Sized for every group's product columns; Launch fills it one group at a time.
            GridValues = new float[CellCounts[0], CellCounts[1], ZLayers, Products.Count];
        }

        /// <summary>
        /// Runs the observation groups in turn against the shared flat arrays. Each group writes
        /// only its own columns, starting at PreviousProductCount, so the results of earlier groups
        /// stay in place.
        /// </summary>
        public override void Launch ()
        {
            int FlatGridLength = CellCounts[0] * CellCounts[1] * ZLayers;
            int PreviousProductCount = 0;

            int GroupCount = InputObservations.Length;

            for (int inputSetNumber = 0; inputSetNumber < GroupCount; inputSetNumber++)
            {
                // The group prefix is added to status text only when there is more than one group.
                string Prefix = (GroupCount > 1) ? "Group " + (inputSetNumber + 1) + " of " + GroupCount + ": " : "";
                int CurrentProductCount = InputObservations[inputSetNumber].GetLength(1);
                
                Status.SetOperation(Prefix + "Indexing " + InputObservations[inputSetNumber].GetLength(0).ToString("N0") + " observations");
                // Built from this group's observation positions, the cell positions and
                // CutoffRadius, and reused by the first pass and by every correction pass.
                BarnesCpu.NeighbourIndex inputObsIndex = BarnesCpu.BuildIndex (InputObservationPositions[inputSetNumber], FlatGridPositions, CutoffRadius);

                float[] commonParameters = new float[4];
                commonParameters[0] = (float) ConvergenceParameter;
                commonParameters[1] = (float) Coarseness;
                commonParameters[2] = (float) SmoothingParameter;
                commonParameters[3] = (float) CutoffRadius;

                // Slot 0 holds the current pass number, 1 for the first pass. Slots 2 and 3 locate
                // this group's columns in the flat arrays, and slots 4 to 6 give the grid shape.
                int[] commonParameterIntegers = new int[7];
                commonParameterIntegers[0] = 1;
                commonParameterIntegers[1] = 0;
                commonParameterIntegers[2] = PreviousProductCount;
                commonParameterIntegers[3] = CurrentProductCount;
                commonParameterIntegers[4] = CellCounts[0];
                commonParameterIntegers[5] = CellCounts[1];
                commonParameterIntegers[6] = ZLayers;

                int[] groupSkip = GroupSkip[inputSetNumber];

                Status.BeginOperation(Prefix + "First pass", FlatGridLength);

                BarnesCpu.FirstPass (inputObsIndex, FlatGridPositions, FlatGridValues, FlatGridWeights, 
                                     InputObservationPositions[inputSetNumber], InputObservations[inputSetNumber],
                                     commonParameters, commonParameterIntegers, groupSkip, Status);

                BarnesCpu.NeighbourIndex gridCellIndex = null;
                // The reverse index, from observations to nearby cells, is needed only for
                // back-interpolation, so it is built only when correction passes follow.
                if (Passes > 1)
                {
                    Status.SetOperation(Prefix + "Indexing grid cells around observations");
                    gridCellIndex = BarnesCpu.BuildIndex(FlatGridPositions, InputObservationPositions[inputSetNumber], CutoffRadius);
                }

                for (int currentPass = 2; currentPass <= Passes; currentPass++)
                {
                    Status.SetOperation(Prefix + "Interpolating pass " + (currentPass - 1) + " to the observations");
                    // The previous pass's grid values are interpolated back to each observation
                    // position and passed to SuccessiveCorrection together with the observations.
                    float[,] interpolatedObservations = BarnesCpu.BackInterpolate (gridCellIndex, FlatGridPositions, FlatGridValues, InputObservationPositions[inputSetNumber],
                                                                                    commonParameters, PreviousProductCount, CurrentProductCount, currentPass-1, groupSkip, Status);

                    // A snapshot of the previous pass is passed separately, so the routine does
                    // not receive the same array it writes FlatGridValues into.
                    float[,] previousPassValues = (float[,])FlatGridValues.Clone();
                    commonParameterIntegers[0] = currentPass;

                    Status.BeginOperation(Prefix + "Successive correction pass " + (currentPass - 1), FlatGridLength);

                    BarnesCpu.SuccessiveCorrection (inputObsIndex, FlatGridPositions, previousPassValues, FlatGridValues, 
                                                    FlatGridWeights, InputObservationPositions[inputSetNumber], InputObservations[inputSetNumber],
                                                    interpolatedObservations, commonParameters, commonParameterIntegers,
                                                    groupSkip, Status);
                }

                // NaN cell values become negative infinity in GridValues. With 3 products in group
                // 1 and 2 in group 2, group 2 fills columns 3 and 4.
                for (int x = 0; x < CellCounts[0]; x++)
                {
                    for (int y = 0; y < CellCounts[1]; y++)
                    {
                        for (int z = 0; z < ZLayers; z++)
                        {
                            int gi = x + y * CellCounts[0] + z * CellCounts[0] * CellCounts[1];
                            for (int p = 0; p < CurrentProductCount; p++)
                            {
                                float value = FlatGridValues [gi, PreviousProductCount + p];
                                if (!float.IsNaN(value))
                                    GridValues [x, y, z, PreviousProductCount + p] = value;
                                else
                                    GridValues [x, y, z, PreviousProductCount + p] = float.NegativeInfinity;
                            }
                        }
                    }
                }

                PreviousProductCount += CurrentProductCount;
            }

            Status.SetOperation("Building grid layers");
            // The result is handed over through Callback once every group has been copied.
            Callback (this);
        }
        /// <summary>
        /// Moves the radar site against the motion by the mean time of the sweep's rays relative to
        /// BaseTime, matching the per-gate shift. With MotionU 10, MotionV 0 and a mean offset of
        /// 60 s, the projected x moves by -600. The site is returned unchanged when motion
        /// correction is off, when the sweep has no rays, or when both motion components are zero.
        /// </summary>
        private void VirtualRadarPosition(Sweep s, out double Latitude, out double Longitude)
        {
            Latitude = s.RadarInfo.Latitude;
            Longitude = s.RadarInfo.Longitude;

            if (!MotionCorrect || s.Rays.Count == 0 || (MotionU == 0 && MotionV == 0)) 
                return;

            double meanOffset = s.Rays.Average(r => (r.Time - BaseTime).TotalSeconds);

            CoordinateSystem.Forward(Longitude, Latitude, out double projX, out double projY);
            CoordinateSystem.Inverse(projX - MotionU * meanOffset, projY - MotionV * meanOffset,
                                     out Longitude, out Latitude);
        }

        /// <summary>
        /// Gives the geographic centre of each grid column in col + row*cols order, the same order
        /// as the flat grid's first layer. Positions are formed in absolute projected coordinates
        /// by adding ProjectedOrigin back to the half-cell-offset centres.
        /// </summary>
        private void ColumnCentres (out double[] Latitude, out double[] Longitude)
        {
            int cols = CellCounts[0];
            int rows = CellCounts[1];
            double[] lat = new double[cols * rows];
            double[] lon = new double[cols * rows];

            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                {
                    CoordinateSystem.Inverse(ProjectedOrigin[0] + (col + 0.5) * CellSize,
                                             ProjectedOrigin[1] + (row + 0.5) * CellSize,
                                             out double Lon, out double Lat);
                    lat[col + row * cols] = Lat;
                    lon[col + row * cols] = Lon;
                }

            Latitude  = lat;
            Longitude = lon;
        }

        /// <summary>
        /// Gives, for each ray, its azimuth, raw elevation and range extent from the near edge of
        /// the first gate to the far edge of the last; a first gate at 2000 with gate size 250
        /// gives near 1875. The extents are combined with the motion-shifted site and
        /// Mask.MaxRayGap.
        /// </summary>
        private SweepCoverage CoverageOf (Sweep s)
        {
            int count = s.Rays.Count;
            double[] az = new double[count];
            double[] el = new double[count];
            double[] near = new double[count];
            double[] far = new double[count];

            for (int i = 0; i < count; i++)
            {
                Ray r = s.Rays[i];
                az[i] = r.Azimuth;
                el[i] = r.RawElevation;
                near[i] = r.RangeToFirstGate - 0.5 * r.GateSize;
                far[i] = r.GetGateRange(r.GateCount - 1) + 0.5 * r.GateSize;
            }

            VirtualRadarPosition(s, out double Lat, out double Lon);
            return SweepCoverage.FromRays(Lat, Lon, s.RadarInfo.AltitudeMSL + s.RadarInfo.AntennaHeightAGL,
                                          s.RadarInfo.BeamWidth, az, el, near, far, Mask.MaxRayGap);
        }

        /// <summary>
        /// Failures go to FailureCallback only when one is assigned.
        /// </summary>
        public override void OnFailed(Exception Error)
        {
            if (FailureCallback != null)
                FailureCallback(this, Error);
        }

        public override string GetName()
        {
            return Name;
        }

    }
}
