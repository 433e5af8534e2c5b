/*
 * Holds one plan-position radar sweep as a map layer and turns it into GPU resources for drawing
 * on geographic coordinates. The constructors and the static FromNEXRAD factories fill Rays,
 * Products, Units, extrema and an azimuth bucket table, RayLookupTable, and then call
 * GenerateGeometry, which builds the mesh through BuildGeometry and one float texture per product.
 * GetRay, GetCloseRay and GetClosestRay share one search: they bucket an azimuth through
 * RayLookupTable, then step through neighbouring rays while the azimuthal distance keeps
 * shrinking. Mesh rings and texture rows are both laid out with Rays sorted by azimuth, and each
 * builder restores the Index order afterwards, so the two stay aligned. Render binds the mesh and
 * the product textures chosen by product name and draws with one of three effects; Rotate rebuilds
 * the table, mesh and textures, and Dispose releases them.
 */
using System;
using System.Collections.Generic;
using Gavaghan.Geodesy;
using System.Diagnostics;
using GURU2.Rendering;
using GURU2.Data.DataSources;
using GURU2.Utilities;
using GURU2.GIS;
using System.Linq;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using GURU2.Events;
using Device = SlimDX.Direct3D11.Device;

namespace GURU2.Data
{
    /// <summary>
    /// A Sweep whose vertices are absolute fixed-point latitude and longitude values, so the mesh
    /// depends on the radar position, the ray elevations and the ray azimuths, and has to be
    /// rebuilt whenever any of them changes, as Rotate does through RegenerateGeometry.
    /// </summary>
    public class GeoreferencedPPI : Sweep
    {
        /// <summary>
        /// Mesh produced by BuildGeometry. It stays null when GenerateGeometry runs with skip set,
        /// and Render, RegenerateGeometry and the adjacency bindings read it directly, so drawing
        /// or rotating needs a sweep whose geometry was built.
        /// </summary>
        public MeshDatasetGeometry vbo;
        /// <summary>
        /// Set on every BuildGeometry call to the number of rays times GateCount, the size of one
        /// product texture in cells.
        /// </summary>
        int TotalGates;
        /// <summary>
        /// One entry per product, in the same order as Products, so an index returned by
        /// GetProductCode selects both a product and its texture. GenerateGeometry appends a null
        /// entry for each product when skip is set, which keeps the indices aligned even though
        /// nothing was uploaded.
        /// </summary>
        public List<TextureObject2D> TextureData = new List<TextureObject2D>();

        /// <summary>
        /// Builds the label as the start time in the yyyy/MM/dd HH:mm:ss form, the radar name, the
        /// fixed tilt with two decimals, a degree sign and the word PPI. GetStartTime reads
        /// Rays.First(), so this throws on a sweep with no rays.
        /// </summary>
        public override string GetDescription()
        {
            return this.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss") + " " + RadarInfo.Name + " " + this.FixedTiltAngle.ToString("0.00") + "° PPI";
        }

        public override List<string> GetProducts()
        {
            return this.Products;
        }

        /// <summary>
        /// Time of the first ray in the current list order. The geometry builders sort by azimuth
        /// only temporarily and always reorder by Index before returning, so outside them this is
        /// the first ray in load order. An empty Rays list makes First() throw.
        /// </summary>
        public override DateTime GetStartTime()
        {
            return this.Rays.First().Time;
        }

        /// <summary>
        /// Time of the last ray in the current list order, normally the last ray loaded; Last()
        /// throws on an empty list.
        /// </summary>
        public override DateTime GetEndTime()
        {
            return this.Rays.Last().Time;
        }

        /// <summary>
        /// Returns the index into Rays of the ray nearest Angle, or -1 when that ray is not
        /// strictly within RayTolerance. It finds a starting ray through RayLookupTable, looks one
        /// bucket up and then one down if the bucket is empty, then walks ray by ray toward the
        /// nearer neighbour while the distance drops. Every exception inside, such as an index
        /// outside the table or an empty Rays list, is caught and turned into -1.
        /// </summary>
        public override int GetRay(double Angle)
        {
            int result = -1;
            try
            {
                // Adding 0.5 before the int cast rounds to the nearest bucket. With AngleDivisor 2
                // an angle of 91 gives 45.5 + 0.5 = 46, so bucket 46 is read; an angle of 90.9
                // gives 45.95 and also lands in 46.
                int angleIndex = (int)(Angle / this.AngleDivisor + 0.5);
                result = RayLookupTable[angleIndex];

                // The value -1 marks a bucket that no ray mapped into. Only the buckets directly
                // above and below are tried before the search gives up.
                if (result == -1)
                {
                    //Lets try one angle above and below.
                    int tryRay = angleIndex + 1;

                    // The bucket above the last one wraps to bucket 0, so an angle near 360 can
                    // still find a ray stored near 0.
                    if (tryRay == this.RayLookupTable.Length) { tryRay = 0; }

                    result = this.RayLookupTable[tryRay];
                    if (result == -1)
                    {
                        tryRay = angleIndex - 1;
                        // The bucket below 0 wraps to the last bucket, which mirrors the wrap
                        // above.
                        if (tryRay < 0)
                        {
                            tryRay = this.RayLookupTable.Length - 1;
                        }

                        result = this.RayLookupTable[tryRay];

                        if (result == -1)
                        {
                            //Give up
                            return -1;
                        }
                    }
                }

                // The walk direction is fixed once, from whichever neighbour of the starting ray
                // is closer to Angle; -1 walks down the list and +1 up it.
                int MovingInRadials;

                int minus = result - 1;
                int plus = result + 1;

                // Neighbour indices wrap around the list, so the first and last rays count as
                // adjacent. This treats the list as a closed circle, which fits a full sweep.
                if (minus < 0)
                {
                    minus = (this.Rays.Count - 1);
                }

                if (plus == this.Rays.Count)
                {
                    plus = 0;
                }

                double DistMinus = AngleMath.GetAzimuthalSeparation(Angle, Rays[minus].Azimuth);
                double DistPlus = AngleMath.GetAzimuthalSeparation(Angle, Rays[plus].Azimuth);
                // A tie between the two neighbours goes to +1, since only a strictly smaller
                // DistMinus chooses -1.
                if (DistMinus < DistPlus)
                {
                    MovingInRadials = -1;
                }
                else
                {
                    MovingInRadials = 1;
                }

                // Test is always the candidate one step ahead of result, wrapped onto the list the
                // same way as minus and plus.
                int Test = result + MovingInRadials;

                if (Test < 0)
                {
                    Test = this.Rays.Count - 1;
                }

                if (Test == this.Rays.Count)
                {
                    Test = 0;
                }

                double Distance = AngleMath.GetAzimuthalSeparation(Angle, Rays[result].Azimuth);
                double Distancetest = AngleMath.GetAzimuthalSeparation(Angle, Rays[Test].Azimuth);

                // The walk stops at the first ray that is not strictly closer than the current
                // one, which is a local minimum of the distance. Each step needs a strict
                // decrease, so it cannot cycle. Example: rays at 10, 11 and 12 with Angle 11.8 and
                // a start at 10 move to 11 and then to 12, and stop there.
                while (Distancetest < Distance)
                {
                    result = Test;
                    Test = Test + MovingInRadials;

                    if (Test < 0)
                    {
                        Test = this.Rays.Count - 1;
                    }

                    if (Test == this.Rays.Count)
                    {
                        Test = 0;
                    }

                    Distance = AngleMath.GetAzimuthalSeparation(Angle, Rays[result].Azimuth);
                    Distancetest = AngleMath.GetAzimuthalSeparation(Angle, Rays[Test].Azimuth);
                }

                // The final match needs a distance strictly below RayTolerance. A ray exactly at
                // the tolerance is rejected and the method returns -1.
                if (AngleMath.GetAzimuthalSeparation(Angle, Rays[result].Azimuth) < this.RayTolerance)
                {
                    return result;
                }
                else
                {
                    return -1;
                }
            }
            catch
            {
            }

            // Reached only when an exception was swallowed above, so every failure inside the
            // search comes out as -1.
            return -1;
        }

        /// <summary>
        /// Same search as GetRay, but the acceptance limit is the caller's Tolerance rather than
        /// RayTolerance. GeometryFromTarget calls it with RayTolerance, which gives the same result
        /// as GetRay.
        /// </summary>
        public override int GetCloseRay(double Angle, double Tolerance)
        {
            int result = -1;
            try
            {
                // Same rounding into a bucket as in GetRay: with AngleDivisor 1, an angle of 270.4
                // gives 270.9, which truncates to bucket 270.
                int angleIndex = (int)(Angle / this.AngleDivisor + 0.5);
                result = RayLookupTable[angleIndex];

                if (result == -1)
                {
                    //Lets try one angle above and below.
                    int tryRay = angleIndex + 1;

                    if (tryRay == this.RayLookupTable.Length)
                    {
                        tryRay = 0;
                    }

                    result = this.RayLookupTable[tryRay];
                    if (result == -1)
                    {
                        tryRay = angleIndex - 1;
                        if (tryRay < 0)
                        {
                            tryRay = this.RayLookupTable.Length - 1;
                        }

                        result = this.RayLookupTable[tryRay];

                        if (result == -1)
                        {
                            //Give up
                            return -1;
                        }
                    }
                }

                // From here the neighbour walk is the same as in GetRay; only the closing
                // tolerance test differs.
                int MovingInRadials;

                int minus = result - 1;
                int plus = result + 1;

                if (minus < 0)
                {
                    minus = (this.Rays.Count - 1);
                }

                if (plus == this.Rays.Count)
                {
                    plus = 0;
                }

                double DistMinus = AngleMath.GetAzimuthalSeparation(Angle, Rays[minus].Azimuth);
                double DistPlus = AngleMath.GetAzimuthalSeparation(Angle, Rays[plus].Azimuth);
                if (DistMinus < DistPlus)
                {
                    MovingInRadials = -1;
                }
                else
                {
                    MovingInRadials = 1;
                }

                int Test = result + MovingInRadials;

                if (Test < 0)
                {
                    Test = this.Rays.Count - 1;
                }

                if (Test == this.Rays.Count)
                {
                    Test = 0;
                }

                double Distance = AngleMath.GetAzimuthalSeparation(Angle, Rays[result].Azimuth);
                double Distancetest = AngleMath.GetAzimuthalSeparation(Angle, Rays[Test].Azimuth);

                // The loop ends at the first local minimum of azimuthal distance, found by walking
                // in the direction chosen above.
                while (Distancetest < Distance)
                {
                    result = Test;
                    Test = Test + MovingInRadials;

                    if (Test < 0)
                    {
                        Test = this.Rays.Count - 1;
                    }

                    if (Test == this.Rays.Count)
                    {
                        Test = 0;
                    }

                    Distance = AngleMath.GetAzimuthalSeparation(Angle, Rays[result].Azimuth);
                    Distancetest = AngleMath.GetAzimuthalSeparation(Angle, Rays[Test].Azimuth);
                }

                // The comparison is strict, so a Tolerance of 0 always gives -1.
                if (AngleMath.GetAzimuthalSeparation(Angle, Rays[result].Azimuth) < Tolerance)
                {
                    return result;
                }
                else
                {
                    return -1;
                }
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// Returns the nearest ray with no tolerance check. Empty buckets are handled by widening
        /// the search one bucket at a time on both sides rather than giving up after one step. The
        /// widening loop ends only when some bucket holds a ray, so it needs at least one filled
        /// entry in RayLookupTable.
        /// </summary>
        public override int GetClosestRay(double Angle)
        {
            int result = -1;
            try
            {
                // Rounds Angle into its bucket exactly as GetRay does.
                int angleIndex = (int)(Angle / this.AngleDivisor + 0.5);
                result = RayLookupTable[angleIndex];

                if (result == -1)
                {
                    //Lets try nearby angle above and below.
                    int offset = 1;

                    while (result == -1)
                    {
                        // Both probes wrap around the table. With a table of 181 buckets,
                        // angleIndex 180 and offset 2, the plus probe becomes 182 - 181 = 1 and
                        // the minus probe is 178.
                        int tryRayPlus = angleIndex + offset;
                        int tryRayMinus = angleIndex - offset;

                        if (tryRayPlus >= this.RayLookupTable.Length)
                        {
                            tryRayPlus -= this.RayLookupTable.Length;
                        }

                        if (tryRayMinus < 0)
                        {
                            tryRayMinus += this.RayLookupTable.Length;
                        }

                        //Check plus first
                        if (RayLookupTable[tryRayPlus] > -1)
                        {
                            result = RayLookupTable[tryRayPlus];
                            continue;
                        }
                        else
                        {
                            if (RayLookupTable[tryRayMinus] > -1)
                            {
                                result = RayLookupTable[tryRayMinus];
                                continue;
                            }
                        }

                        // Reached only when neither probe found a ray, so the search widens by one
                        // bucket on each side.
                        offset++;
                    }
                }

                // The bucket search only gives a starting ray; the walk below refines it to the
                // local nearest ray, exactly as in GetRay.
                int MovingInRadials;

                int minus = result - 1;
                int plus = result + 1;

                if (minus < 0)
                {
                    minus = (this.Rays.Count - 1);
                }

                if (plus == this.Rays.Count)
                {
                    plus = 0;
                }

                double DistMinus = AngleMath.GetAzimuthalSeparation(Angle, Rays[minus].Azimuth);
                double DistPlus = AngleMath.GetAzimuthalSeparation(Angle, Rays[plus].Azimuth);
                if (DistMinus < DistPlus)
                {
                    MovingInRadials = -1;
                }
                else
                {
                    MovingInRadials = 1;
                }

                int Test = result + MovingInRadials;

                if (Test < 0)
                {
                    Test = this.Rays.Count - 1;
                }

                if (Test == this.Rays.Count)
                {
                    Test = 0;
                }

                double Distance = AngleMath.GetAzimuthalSeparation(Angle, Rays[result].Azimuth);
                double Distancetest = AngleMath.GetAzimuthalSeparation(Angle, Rays[Test].Azimuth);

                // The walk reaches a local minimum and returns it with no tolerance test, so any
                // non-empty sweep yields an index unless an exception occurs.
                while (Distancetest < Distance)
                {
                    result = Test;
                    Test = Test + MovingInRadials;

                    if (Test < 0)
                    {
                        Test = this.Rays.Count - 1;
                    }

                    if (Test == this.Rays.Count)
                    {
                        Test = 0;
                    }

                    Distance = AngleMath.GetAzimuthalSeparation(Angle, Rays[result].Azimuth);
                    Distancetest = AngleMath.GetAzimuthalSeparation(Angle, Rays[Test].Azimuth);
                }
                return result;
            }
            catch
            {
            }
            return -1;
        }

        /// <summary>
        /// Takes the signed separation between each ray and the next one in the current list order
        /// and returns 1 when the median is positive, otherwise 0. It also stores the result in
        /// RotatesClockwise. The median keeps a single large step, such as the jump where the sweep
        /// crosses north, from deciding the result. Fewer than two rays give an empty list for
        /// Statistics.Median.
        /// </summary>
        public override int GetRotationDirection()
        {
            int result = 0;
            //We measure rotation direction with azimuth separations first.
            List<double> AzimuthSeparations = new List<double>();
            for (int i = 0; i < Rays.Count - 1; i++)
            {
                AzimuthSeparations.Add(AngleMath.GetSignedAzimuthalSeparation(Rays[i].Azimuth, Rays[i + 1].Azimuth));
            }

            //Measure median azimuth separations.
            if (Statistics.Median(AzimuthSeparations) > 0)
            {
                result = 1;
            }
            else
            {
                result = 0;
            }

            this.RotatesClockwise = result;
            return result;
        }
        
        /// <summary>
        /// Marks, for each ray, whether it touches its neighbours. NextAdjacency[i] is 1 when half
        /// the separation to the following ray (the last ray wraps to ray 0) is below RayTolerance,
        /// and PrevAdjacency[i] does the same toward the preceding ray. Example: with RayTolerance
        /// 0.71, rays 1° apart give 0.5 and are marked 1, while a 3° gap gives 1.5 and is marked 0.
        /// The result depends on list order, so BuildGeometry calls this only after sorting the
        /// rays by azimuth.
        /// </summary>
        public override void GetBeamAdjacency(out List<byte> NextAdjacency, out List<byte> PrevAdjacency)
        {
            NextAdjacency = new List<byte>();
            PrevAdjacency = new List<byte>();
            for (int i = 0; i < Rays.Count; i++)
            {
                // Despite the names, inext is ray i and iprev is ray i + 1, so this first pass
                // compares each ray with the ray after it.
                int inext = i;
                int iprev = i + 1;
                if (iprev == Rays.Count)
                {
                    iprev = 0;
                }

                byte NextAdj = 0;
                if ((AngleMath.GetAzimuthalSeparation(Rays[inext].Azimuth, Rays[iprev].Azimuth) / 2) < RayTolerance)
                {
                    NextAdj = 1;
                }
                NextAdjacency.Add(NextAdj);
            }

            // The second pass compares each ray with the one before it; ray 0 wraps to the last
            // ray.
            for (int i = 0; i < Rays.Count; i++)
            {
                int iprev = i;
                int inext = i - 1;
                if (inext == -1)
                {
                    inext = Rays.Count - 1;
                }

                byte PrevAdj = 0;
                if ((AngleMath.GetAzimuthalSeparation(Rays[iprev].Azimuth, Rays[inext].Azimuth) / 2) < RayTolerance)
                {
                    PrevAdj = 1;
                }

                PrevAdjacency.Add(PrevAdj);
            }
        }

        /// <summary>
        /// Height used for the beam is the site altitude above sea level plus the antenna height
        /// above ground. Every geometry helper in this class uses the same sum, so positions stay
        /// consistent between lookups and rendering.
        /// </summary>
        public override BeamGeometry GeometryToTarget(double Azimuth, double Elevation, double Range)
        {
            GlobalCoordinates RadarLocation = new GlobalCoordinates(RadarInfo.Latitude, RadarInfo.Longitude);
            double Altitude = RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL;

            return BeamGeometry.ToTarget(RadarLocation, Altitude, Azimuth, Elevation, Range);
        }

        /// <summary>
        /// Geographic position reached by a beam at the given azimuth, elevation and range from
        /// this sweep's radar.
        /// </summary>
        public GlobalCoordinates PositionOfTarget(double Azimuth, double Elevation, double Range)
        {
            GlobalCoordinates RadarLocation = new GlobalCoordinates(RadarInfo.Latitude, RadarInfo.Longitude);
            double Altitude = RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL;
            return BeamGeometry.GetFinalPosition(RadarLocation, Altitude, Azimuth, Elevation, Range);
        }

        /// <summary>
        /// Same as the overload above, but the pointing is taken from a BeamInfo.
        /// </summary>
        public GlobalCoordinates PositionOfTarget(BeamInfo Beam, double Range)
        {
            GlobalCoordinates RadarLocation = new GlobalCoordinates(RadarInfo.Latitude, RadarInfo.Longitude);
            double Altitude = RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL;
            return BeamGeometry.GetFinalPosition(RadarLocation, Altitude, Beam, Range);
        }

        /// <summary>
        /// Uses the caller's position and altitude instead of RadarInfo, for targets measured from
        /// another origin.
        /// </summary>
        public GlobalCoordinates PositionOfTarget(GlobalCoordinates RadarPosition, double Altitude, BeamInfo Beam, double Range)
        {
            return BeamGeometry.GetFinalPosition(RadarPosition, Altitude, Beam, Range);
        }

        /// <summary>
        /// X is longitude and Y is latitude, the order in which GlobalCoordinates takes them
        /// swapped. The great-circle azimuth from the radar to the point picks a ray within
        /// RayTolerance, and that ray's measured elevation sets the beam geometry. Null means no
        /// ray covers that azimuth.
        /// </summary>
        public override BeamGeometry GeometryFromTarget(double X, double Y)
        {
            GlobalCoordinates Target = new GlobalCoordinates(Y, X);
            double Azimuth = Haversine.GetGreatCircleAzimuth(RadarInfo.Latitude, RadarInfo.Longitude, Target.Latitude.Degrees, Target.Longitude.Degrees);
            int ray = GetCloseRay(Azimuth, RayTolerance);
            if (ray != -1)
            {
                double Elevation = Rays[ray].Elevation;

                return BeamGeometry.FromSweepTarget(new GlobalCoordinates(RadarInfo.Latitude, RadarInfo.Longitude), Target, RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL, Elevation);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Mesh vertices are placed with this overload: the beam is projected along its real
        /// elevation, from the same antenna height used elsewhere in the class.
        /// </summary>
        protected override GlobalCoordinates GeometryToRender(double Azimuth, double Elevation, double Range)
        {
            GlobalCoordinates RadarLocation = new GlobalCoordinates(RadarInfo.Latitude, RadarInfo.Longitude);
            double Altitude = RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL;
            return BeamGeometry.GetFinalPosition(RadarLocation, Altitude, Azimuth, Elevation, Range);
        }

        /// <summary>
        /// This variant first converts the slant range to a tangential range with BeamGeometry,
        /// then projects that range at elevation 0 from the given location. The result is a
        /// ground-level position along the azimuth rather than the point at beam height.
        /// </summary>
        protected GlobalCoordinates GeometryToRender(GlobalCoordinates location, double Azimuth, double Elevation, double Range)
        {
            double altitude = RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL;

            var radialRange = BeamGeometry.GetTangentialRange(location, altitude, Azimuth, Elevation, Range);

            return BeamGeometry.GetFinalPosition(location, altitude, Azimuth, 0, radialRange);
        }

        /// <summary>
        /// Used by the static factories, which fill every field themselves and then build the
        /// lookup table and geometry in the required order.
        /// </summary>
        protected GeoreferencedPPI()
        {

        }

        /// <summary>
        /// The base constructor loads rays, products and extrema from the source; this constructor
        /// only builds GPU resources and the name. The name follows the pattern yyyyMMdd_HHmmss,
        /// then the tilt with one decimal, then the radar name, for example a tilt of 0.48 is
        /// written as 0.5.
        /// </summary>
        public GeoreferencedPPI(DORADESweep swp, DataFile df) : base(swp, df)
        {
            this.Type = DatasetLayerType.GeoPPI;
            GenerateGeometry(Renderer.device, this.Rays.Count, this.Rays[0].GateCount, this.Minima.Count);
            this.Name = GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + this.FixedTiltAngle.ToString("0.0") + "_" + this.RadarInfo.Name;
        }

        /// <summary>
        /// Same steps as the other file-based constructors: the base call does the loading, and
        /// geometry generation needs at least one ray because it reads Rays[0].
        /// </summary>
        public GeoreferencedPPI(List<NormanNC> NCFiles, DataFile df) : base(NCFiles, df)
        {
            this.Type = DatasetLayerType.GeoPPI;
            GenerateGeometry(Renderer.device, this.Rays.Count, this.Rays[0].GateCount, this.Minima.Count);
            this.Name = GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + this.FixedTiltAngle.ToString("0.0") + "_" + this.RadarInfo.Name;
        }

        /// <summary>
        /// SweepIndex chooses which sweep of the multi-sweep source the base constructor loads.
        /// </summary>
        public GeoreferencedPPI (SigmetRAWFile swp, DataFile df, int SweepIndex) : base(swp, df, SweepIndex)
        {
            this.Type = DatasetLayerType.GeoPPI;
            GenerateGeometry(Renderer.device, this.Rays.Count, this.Rays[0].GateCount, this.Minima.Count);
            this.Name = GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + this.FixedTiltAngle.ToString("0.0") + "_" + this.RadarInfo.Name;
        }

        /// <summary>
        /// Same as the other multi-sweep constructors: the base loads sweep SweepIndex, and
        /// geometry and name follow.
        /// </summary>
        public GeoreferencedPPI(UFVolume swp, DataFile df, int SweepIndex) : base(swp, df, SweepIndex)
        {
            this.Type = DatasetLayerType.GeoPPI;
            GenerateGeometry(Renderer.device,this.Rays.Count, this.Rays[0].GateCount, this.Minima.Count);
            this.Name = GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + this.FixedTiltAngle.ToString("0.0") + "_" + this.RadarInfo.Name;
        }

        /// <summary>
        /// Builds from an already decoded polar sweep; the rest of the setup matches the other
        /// constructors.
        /// </summary>
        public GeoreferencedPPI(PolarSweepData psd, DataFile df) : base(psd, df)
        {
            this.Type = DatasetLayerType.GeoPPI;
            GenerateGeometry(Renderer.device, this.Rays.Count, this.Rays[0].GateCount, this.Minima.Count);
            this.Name = GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + this.FixedTiltAngle.ToString("0.0") + "_" + this.RadarInfo.Name;
        }

        /// <summary>
        /// SweepIndex picks the sweep within the volume; geometry and name are built from whatever
        /// rays the base loaded.
        /// </summary>
        public GeoreferencedPPI(CFRadialVolume swp, DataFile df, int SweepIndex) : base(swp, df, SweepIndex)
        {
            this.Type = DatasetLayerType.GeoPPI;
            GenerateGeometry(Renderer.device,this.Rays.Count, this.Rays[0].GateCount, this.Minima.Count);
            this.Name = GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + this.FixedTiltAngle.ToString("0.0") + "_" + this.RadarInfo.Name;
        }

        /// <summary>
        /// Builds a synthetic 360-ray sweep from clutter maps rather than from measured data. There
        /// are 512 gates of 1000 per ray, ray r sits at azimuth r + 0.5, and each product appears
        /// only when its map has a segment for SweepIndex. Gates the maps mark are stored as
        /// negative infinity and the rest as 1, so the mask can be drawn with the usual no-data
        /// handling.
        /// </summary>
        public GeoreferencedPPI(Radar RadarInfo, DateTime Time, double Elevation, NEXRADClutterMap ncm, NEXRADClutterBypassMap ncbm, int SweepIndex)
        {
            this.Type = DatasetLayerType.GeoPPI;
            this.RadarInfo = RadarInfo;
            this.FixedTiltAngle = Elevation;
            RayTolerance = 1.0f;
            Products = new List<string>();

            // Products are added in a fixed order, map first and bypass second, and the per-ray
            // Data lists below are filled in the same order, so moment index and product index
            // match.
            if (ncm != null)
            {
                if (SweepIndex < ncm.ElevationSegments)
                {
                    Products.Add("cltr-map");
                }
            }

            if (ncbm != null)
            {
                if (SweepIndex < ncbm.ElevationSegments)
                {
                    Products.Add("cltr-byp");
                }
            }

            Maxima = new Dictionary<string, float>();
            Minima = new Dictionary<string, float>();
            // Extrema start at the opposite infinities so that UpdateExtrema can widen them from
            // real values.
            foreach (string s in Products)
            {
                Maxima.Add(s, float.NegativeInfinity);
                Minima.Add(s, float.PositiveInfinity);
                Units.Add(s, "");
            }
            this.GateCount = 512;
            
            Rays = new List<Ray>();
            //Create Rays
            for (int r = 0; r < 360; r++)
            {
                // Centres each synthetic ray in its 1° slot: ray 0 at 0.5, ray 359 at 359.5.
                double Azimuth = r + 0.5;
                List<float[]> Data = new List<float[]>();
                if (ncm != null)
                    if (SweepIndex < ncm.ElevationSegments)
                    {
                        float[] sweepdata = new float[this.GateCount];
                        // Run-length decoding. Each run holds a value in run[0] and the last gate
                        // it covers in run[1], inclusive, and gatenum carries over from one run to
                        // the next. Example: runs (0, 9) and (1, 19) give gates 0 to 9 the value 1
                        // and gates 10 to 19 negative infinity. Gates past the final run keep the
                        // array's default 0.
                        int gatenum = 0;
                        for (int i = 0; i < ncm.MapData[SweepIndex][r].Count; i++)
                        {
                            ushort[] run = ncm.MapData[SweepIndex][r][i];
                            while (gatenum <= run[1])
                            {
                                sweepdata[gatenum] = (int)run[0];
                                // The code value 1 is stored as negative infinity (no data), and
                                // every other code becomes 1.
                                if(sweepdata[gatenum] == 1)
                                {
                                    sweepdata[gatenum] = float.NegativeInfinity;
                                }
                                else
                                {
                                    sweepdata[gatenum] = 1;
                                }

                                gatenum += 1;

                            }
                        }
                        Data.Add(sweepdata);
                    }
                if (ncbm != null)
                    if (SweepIndex < ncbm.ElevationSegments)
                    {
                        // Bit-packed decoding: each 16-bit word covers 16 gates, most significant
                        // bit first, so bit j of word i lands on gate i * 16 + j. A word with only
                        // its top bit set marks the first gate of its block as negative infinity
                        // and leaves the other 15 at 1.
                        float[] data = new float[this.GateCount];
                        for (int i = 0; i < ncbm.BypassMapData[SweepIndex][r].Count; i++)
                        {
                            ushort Word = ncbm.BypassMapData[SweepIndex][r][i];
                            for (int j = 0; j < 16; j++)
                            {
                                data[i * 16 + j] = (Word >> (15 - j)) & 1;
                                if(data[i * 16 + j] == 1)
                                {
                                    data[i * 16 + j] = float.NegativeInfinity;
                                }
                                else
                                {
                                    data[i * 16 + j] = 1;
                                }
                            }
                        }
                        Data.Add(data);
                    }
                
                
                // Ray arguments: azimuth, the fixed tilt, the supplied time, first-gate range 0,
                // gate size 1000, and the decoded product arrays.
                Ray newray = new Ray(Azimuth, this.FixedTiltAngle, Time, 0, 1000, Data);
                // One zero entry per product in NyquistVelocity and UnambiguousRange keeps these
                // lists indexed like Products, which Render depends on when it reads
                // NyquistVelocity by product index.
                Products.ForEach(x => newray.NyquistVelocity.Add(0));
                Products.ForEach(x => newray.UnambiguousRange.Add(0));
                newray.SourceRay = r;
                newray.Index = r;
                newray.GateCount = this.GateCount;
                newray.GateSize = 1000;
                newray.MaxGates = 512;
                newray.RotationAngle = Azimuth;
                // Every ray carries the antenna position, at site altitude plus antenna height.
                newray.RadarLocation = new GlobalPosition(new GlobalCoordinates(RadarInfo.Latitude, RadarInfo.Longitude), RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL);

                Rays.Add(newray);
            }

            // Extrema are computed before geometry, because later steps read Maxima.
            UpdateExtrema();

            // With 2° buckets, the table has (int)(180 + 0.5) + 1 = 181 entries. Azimuth 359.5
            // maps to 179.75 + 0.5, which truncates to 180, the last slot.
            this.AngleDivisor = 2.0f;

            this.RayLookupTable = new int[(int)(360 / AngleDivisor + 0.5) + 1];

            for (int i = 0; i < RayLookupTable.Length; i++)
            {
                RayLookupTable[i] = -1;
            }

            for (int i = 0; i < this.Rays.Count(); i++)
            {
                // Two 1° rays can share a bucket, and the later index overwrites the earlier one:
                // azimuths 1.5 and 2.5 both map to bucket 1, which keeps ray 2. The neighbour walk
                // in the lookups then moves to the nearer ray.
                int index = (int)(this.Rays[i].Azimuth / AngleDivisor + 0.5);

                RayLookupTable[index] = i;
            }

            // Geometry is built only after the lookup table and extrema are ready. A sweep with no
            // products still gets a mesh but no textures.
            this.GenerateGeometry(Renderer.device, this.Rays.Count, this.Rays[0].GateCount, this.Maxima.Count);
            this.Name = GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + this.FixedTiltAngle.ToString("0.0") + "_" + this.RadarInfo.Name;
            // The label and product labels are generated from the name and products set above, so
            // they come last.
            this.GenerateDescriptionLabel();
            this.UpdateProductLabels();
        }

        /// <summary>
        /// Builds one sweep for each distinct pair of first-gate range and gate size among the
        /// moments of the first message, so moments sampled differently become separate layers. It
        /// trims rays that wrap past a full circle, builds per-group rays padded to a common gate
        /// count, fills the lookup table and geometry, sets volume markers on the first and last
        /// results, and can send a loaded event for the first sweep. DataMessages is the caller's
        /// list and is shortened in place when rays are trimmed.
        /// </summary>
        public static List<Sweep> FromNEXRAD(DataSeries ds, List<Message31> DataMessages, double FixedAngle, double MaxRangeKilometers = double.PositiveInfinity, bool SendLoadedEvent = true)
        {
            Message31 msg = DataMessages[0];

            // Grouping is two-level, by first-gate range and then gate size. Each leaf list holds
            // the moment names, trimmed of surrounding spaces, in the order they appear in the
            // first message.
            var GateSets = new Dictionary<float, Dictionary<float, List<string>>>();

            foreach (string s in msg.Moments.Keys)
            {
                MomentData md = msg.Moments[s];
                float RangeToFirstGate = md.RangeToFirstGate;

                if (!GateSets.ContainsKey(RangeToFirstGate)) { GateSets.Add(RangeToFirstGate, new Dictionary<float, List<string>>()); }

                float GateSize = md.GateSize;

                if (!GateSets[RangeToFirstGate].ContainsKey(GateSize)) { GateSets[RangeToFirstGate].Add(GateSize, new List<string>()); }

                GateSets[RangeToFirstGate][GateSize].Add(s.Trim());
            }

            //Check for wrapping in the sweep
            double[] AzimuthSeparations = new double[DataMessages.Count() - 1];

            double AzSepMedian = double.NegativeInfinity;
            double AzSum = double.NegativeInfinity;

            // Separation between each pair of consecutive messages, cast through float. With N
            // messages there are N - 1 values.
            for (int i = 0; i < DataMessages.Count() - 1; i++)
            {
                AzimuthSeparations[i] = (float)AngleMath.GetAzimuthalSeparation(DataMessages[i].Azimuth, DataMessages[i + 1].Azimuth);
            }

            AzSepMedian = (float)Statistics.Median(AzimuthSeparations);
            AzSum = AzimuthSeparations.Sum();

            //Number of rays to remove.
            int raysToRemove = 0;

            // The separations adding up to more than 360 means the sweep covers more than a full
            // circle. Trailing messages are dropped until the sum is below 360. Example: 362
            // separations of 1° sum to 362; removing three messages brings it to 361, then 360,
            // then 359, and the loop stops.
            if (AzSum > 360)
            {
                //Sweep is wrapping. Remove rays until the first ray is within the tolerance of becoming the second.
                while (AzSum >= 360)
                {
                    AzSum = AzSum - AngleMath.GetAzimuthalSeparation(DataMessages[DataMessages.Count - 2].Azimuth, DataMessages[DataMessages.Count - 1].Azimuth);
                    DataMessages.RemoveAt(DataMessages.Count - 1);
                    raysToRemove++;
                }
            }

            //Recompute AzSepMedian and AzSum in case we removed some rays.
            AzimuthSeparations = new double[DataMessages.Count() - 1];

            AzSepMedian = double.NegativeInfinity;
            AzSum = double.NegativeInfinity;

            for (int i = 0; i < DataMessages.Count() - 1; i++)
            {
                AzimuthSeparations[i] = (float)AngleMath.GetAzimuthalSeparation(DataMessages[i].Azimuth, DataMessages[i + 1].Azimuth);
            }

            AzSepMedian = (float)Statistics.Median(AzimuthSeparations);
            AzSum = AzimuthSeparations.Sum();

            List<Sweep> result = new List<Sweep>();

            foreach (float rangetofirstgate in GateSets.Keys)
            {
                foreach (float gatesize in GateSets[rangetofirstgate].Keys)
                {
                    GeoreferencedPPI ppi = new GeoreferencedPPI();
                    ppi.Type = DatasetLayerType.GeoPPI;
                    // Radar metadata is taken from the first message for every group, so all
                    // sweeps built from one call share the site position and name.
                    ppi.RadarInfo = new Radar(double.NegativeInfinity);
                    ppi.RadarInfo.AltitudeMSL = msg.RadarSiteElevation;
                    ppi.RadarInfo.AntennaHeightAGL = msg.RadarEmitterElevation;
                    ppi.RadarInfo.AntennaHeading = 0;
                    ppi.RadarInfo.AntennaSpeed = 0;
                    ppi.RadarInfo.BeamWidth = 0.92;
                    ppi.RadarInfo.Latitude = msg.RadarLat;
                    ppi.RadarInfo.Longitude = msg.RadarLon;
                    ppi.RadarInfo.Name = msg.StationID;
                    // The fixed tilt is the angular average of the remaining messages' elevations.
                    ppi.FixedTiltAngle = AngleMath.AverageAngles(DataMessages.Select(x => x.Elevation));
                    Dictionary<string, float> Mins = new Dictionary<string, float>();
                    Dictionary<string, float> Maxs = new Dictionary<string, float>();
                    int RayGateCount = 0;
                    int MaxGates = -1;
                    ppi.Products = new List<string>();
                    ppi.Units = new Dictionary<string, string>();

                    // Units follow the moment name; names not listed get unk, and a group with an
                    // unrecognized name still loads.
                    foreach (string p in GateSets[rangetofirstgate][gatesize])
                    {
                        switch (p)
                        {
                            case "REF":
                            case "CFP":
                                ppi.Units.Add(p, "dBZ");
                                break;
                            case "VEL":
                                ppi.Units.Add(p, "m/s");
                                break;
                            case "SW":
                                ppi.Units.Add(p, "m/s");
                                break;
                            case "ZDR":
                                ppi.Units.Add(p, "dB");
                                break;
                            case "PHI":
                                ppi.Units.Add(p, "deg");
                                break;
                            case "RHO":
                                ppi.Units.Add(p, "");
                                break;
                            default:
                                ppi.Units.Add(p, "unk");
                                break;
                        }
                        ppi.Products.Add(p);
                    }

                    //First see which gate counts correspond to the products
                    int GateCount = -1;
                    // The widest gate count among the group's moments in the first message becomes
                    // the common row length. Every moment array of every ray is padded or trimmed
                    // to this length.
                    foreach (string s in GateSets[rangetofirstgate][gatesize])
                    {
                        if (DataMessages[0].Moments[s].GateCount > GateCount)
                        {
                            GateCount = DataMessages[0].Moments[s].GateCount;
                        }
                    }
                    MaxGates = GateCount;
                    int NumGates = GateSets[rangetofirstgate][gatesize].Count;
                    string[] Keys = GateSets[rangetofirstgate][gatesize].ToArray();
                    // Half of median ray spacing plus beam width. Example: spacing 0.5 and beam
                    // width 0.92 give (0.5 + 0.92) / 2 = 0.71. The same value caps the beam bounds
                    // in BuildGeometry and sets the adjacency test.
                    ppi.RayTolerance = (float)(AzSepMedian + ppi.RadarInfo.BeamWidth) / 2;

                    for (int m = 0; m < DataMessages.Count; m++)
                    {
                        Message31 rentry = DataMessages[m];
                        List<float[]> MomentData = new List<float[]>(NumGates);

                        for (int i = 0; i < NumGates; i++)
                        {
                            var gate = rentry.Moments[Keys[i]];
                            float[] data = gate.Data;

                            //Get an accurate view into the data by the length of the array and the Gatecount of the moment.
                            int validSize = Math.Min(Math.Min((int)gate.GateCount, data.Length), GateCount);

                            //Create a trimmed version of the sweep
                            float[] TrimmedData = new float[GateCount];

                            //Copy up to validSize gates in.
                            Array.Copy(data, TrimmedData, validSize);

                            //Fill the rest with noData
                            for (int i1 = validSize; i1 < GateCount; i1++)
                            {
                                TrimmedData[i1] = float.NegativeInfinity;
                            }

                            MomentData.Add(TrimmedData);
                        }

                        //Create ray
                        DateTime BaseTime = new DateTime(1970, 1, 1);
                        // The message day number counts from 1, so day 1 is the base date itself
                        // and each later day adds one day. Milliseconds since midnight are then
                        // added on top.
                        BaseTime = BaseTime.AddDays((int)(rentry.DataJulianDate - 1));
                        DateTime Time = BaseTime.AddMilliseconds((int)rentry.DataMillisecondsSinceMidnight);
                        Ray raylayer = new Ray(rentry.Azimuth, rentry.Elevation, Time, rangetofirstgate, gatesize, MomentData);

                        RayGateCount += raylayer.GatesWithData;
                        raylayer.RadarLocation = new GlobalPosition(new GlobalCoordinates(ppi.RadarInfo.Latitude, ppi.RadarInfo.Longitude), ppi.RadarInfo.AltitudeMSL + ppi.RadarInfo.AntennaHeightAGL);

                        // One Nyquist and one unambiguous range entry is added per moment, so the
                        // lists line up with Products. The range is scaled by 1000 before it is
                        // stored.
                        for (int i = 0; i < MomentData.Count; i++)
                        {
                            raylayer.NyquistVelocity.Add(rentry.NyquistVelocity);
                            raylayer.UnambiguousRange.Add(rentry.UnambiguousRange * 1000);
                        }

                        // Every ray reports the padded group width, matching its trimmed arrays.
                        raylayer.GateCount = GateCount;
                        raylayer.MaxGates = GateCount;
                        ppi.AddRay(raylayer);
                    }

                    ppi.PopulateRGB();
                    ppi.GateCount = MaxGates;

                    // Buckets are twice the median spacing. A median of 0.5 gives a divisor of 1,
                    // so (int)(360.5) + 1 = 361 slots.
                    ppi.AngleDivisor = (float)AzSepMedian * 2;

                    ppi.RayLookupTable = new int[(int)(360 / ppi.AngleDivisor + 0.5) + 1];
                    for (int i = 0; i < ppi.RayLookupTable.Length; i++)
                    {
                        ppi.RayLookupTable[i] = -1;
                    }

                    for (int i = 0; i < ppi.Rays.Count(); i++)
                    {
                        // Rays whose azimuths round into the same bucket overwrite each other, and
                        // the later index wins; the lookups correct for this by walking
                        // neighbours.
                        int index = (int)(ppi.Rays[i].Azimuth / ppi.AngleDivisor + 0.5);

                        ppi.RayLookupTable[index] = i;
                    }

                    using (var it = IngestProfiler.Measure("ppi.extrema"))
                        ppi.UpdateExtrema();

                    // Mesh and texture building is skipped when App.Msg31_IgnoreAbove is finite
                    // and the tilt is at or above it. With a threshold of 10, a 19.5° sweep is
                    // skipped and a 0.5° sweep is built; an infinite threshold never skips.
                    bool skipGeom = !(float.IsPositiveInfinity(App.Msg31_IgnoreAbove) || ppi.FixedTiltAngle < App.Msg31_IgnoreAbove);
                    using (var it = IngestProfiler.Measure("ppi.geometry"))
                        ppi.GenerateGeometry(Renderer.device, ppi.Rays.Count, ppi.Rays[0].GateCount, ppi.Maxima.Count, skipGeom);
                    ppi.Name = ppi.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + ppi.FixedTiltAngle.ToString("0.0") + "_" + ppi.RadarInfo.Name;

                    // GateSets.Count counts distinct first-gate ranges only. Two gate sizes
                    // sharing one range therefore add no suffix, while two ranges add the range
                    // and gate size to every name.
                    if (GateSets.Count > 1)
                    {
                        ppi.Name += "_" + rangetofirstgate.ToString("0") + "_" + gatesize.ToString("0");
                    }

                    ppi.GenerateDescriptionLabel();
                    ppi.UpdateProductLabels();

                    if (ppi.Products.Contains("REF"))
                    {
                        ppi.ReflectivityProduct = "REF";
                    }

                    result.Add(ppi);
                }
            }

            // The start marker goes on the first sweep produced and the end marker on the last.
            // Both are read from the trimmed message list.
            if (DataMessages.First().isVolumeStart())
            {
                result.First().isVolumeStart = true;
            }

            if (DataMessages.Last().isVolumeEnd())
            {
                result.Last().isVolumeEnd = true;
            }

            // Only the first sweep is announced, even when several groups were built.
            if (SendLoadedEvent)
            {
                Dispatcher.SendEvent(new SweepLoadedEvent(ds, result[0]));
            }

            return result;
        }


        /// <summary>
        /// Builds sweeps from Message1 records, which carry at most reflectivity and the two
        /// Doppler moments. The radar and fixed angle come from the caller instead of the messages.
        /// Grouping, trimming, padding and lookup-table steps match the Message31 overload, and the
        /// loaded event is always sent.
        /// </summary>
        public static List<Sweep> FromNEXRAD(DataSeries ds, Radar RadarInfo, List<Message1> DataMessages, double FixedAngle)
        {
            Message1 msg = DataMessages[0];

            var GateSets = new Dictionary<float, Dictionary<float, List<string>>>();

            // A moment is grouped only when its pointer is positive and its gate count in the
            // first message is positive. Reflectivity uses the surveillance range and gate size.
            if (msg.ReflectivityPointer > 0)
            {
                if (msg.SurveillanceGateCount > 0)
                {
                    float RangeToFirstGate = msg.SurveillanceRangeToFirstGate;

                    if (!GateSets.ContainsKey(RangeToFirstGate)) { GateSets.Add(RangeToFirstGate, new Dictionary<float, List<string>>()); }

                    float GateSize = msg.SurveillanceGateSize;

                    if (!GateSets[RangeToFirstGate].ContainsKey(GateSize)) { GateSets[RangeToFirstGate].Add(GateSize, new List<string>()); }

                    GateSets[RangeToFirstGate][GateSize].Add("REF");
                }
            }

            // A_VEL and SW both use the Doppler range and gate size under the same
            // velocity-pointer condition, so they always fall into the same group.
            if (msg.VelocityPointer > 0)
            {
                if (msg.DopplerGateCount > 0)
                {
                    float RangeToFirstGate = msg.DopplerRangeToFirstGate;

                    if (!GateSets.ContainsKey(RangeToFirstGate)) { GateSets.Add(RangeToFirstGate, new Dictionary<float, List<string>>()); }

                    float GateSize = msg.DopplerGateSize;

                    if (!GateSets[RangeToFirstGate].ContainsKey(GateSize)) { GateSets[RangeToFirstGate].Add(GateSize, new List<string>()); }

                    GateSets[RangeToFirstGate][GateSize].Add("A_VEL");
                }
            }

            if (msg.VelocityPointer > 0)
            {
                if (msg.DopplerGateCount > 0)
                {
                    float RangeToFirstGate = msg.DopplerRangeToFirstGate;

                    if (!GateSets.ContainsKey(RangeToFirstGate)) { GateSets.Add(RangeToFirstGate, new Dictionary<float, List<string>>()); }

                    float GateSize = msg.DopplerGateSize;

                    if (!GateSets[RangeToFirstGate].ContainsKey(GateSize)) { GateSets[RangeToFirstGate].Add(GateSize, new List<string>()); }

                    GateSets[RangeToFirstGate][GateSize].Add("SW");
                }
            }

            //Check for wrapping in the sweep
            double[] AzimuthSeparations = new double[DataMessages.Count() - 1];

            double AzSepMedian = double.NegativeInfinity;
            double AzSum = double.NegativeInfinity;

            for (int i = 0; i < DataMessages.Count() - 1; i++)
            {
                AzimuthSeparations[i] = (float)AngleMath.GetAzimuthalSeparation(DataMessages[i].Azimuth, DataMessages[i + 1].Azimuth);
            }

            AzSepMedian = (float)Statistics.Median(AzimuthSeparations);
            AzSum = AzimuthSeparations.Sum();

            //Number of rays to remove.
            int raysToRemove = 0;

            // The same wrap trimming as the Message31 overload: trailing messages are removed in
            // place until the summed separation is below 360.
            if (AzSum > 360)
            {
                //Sweep is wrapping. Remove rays until the first ray is within the tolerance of becoming the second.
                while (AzSum >= 360)
                {
                    AzSum = AzSum - AngleMath.GetAzimuthalSeparation(DataMessages[DataMessages.Count - 2].Azimuth, DataMessages[DataMessages.Count - 1].Azimuth);
                    DataMessages.RemoveAt(DataMessages.Count - 1);
                    raysToRemove++;
                }
            }

            //Recompute AzSepMedian and AzSum in case we removed some rays.
            AzimuthSeparations = new double[DataMessages.Count() - 1];

            AzSepMedian = double.NegativeInfinity;
            AzSum = double.NegativeInfinity;

            for (int i = 0; i < DataMessages.Count() - 1; i++)
            {
                AzimuthSeparations[i] = (float)AngleMath.GetAzimuthalSeparation(DataMessages[i].Azimuth, DataMessages[i + 1].Azimuth);
            }

            AzSepMedian = (float)Statistics.Median(AzimuthSeparations);
            AzSum = AzimuthSeparations.Sum();

            List<Sweep> result = new List<Sweep>();

            foreach (float rangetofirstgate in GateSets.Keys)
            {
                foreach (float gatesize in GateSets[rangetofirstgate].Keys)
                {
                    GeoreferencedPPI ppi = new GeoreferencedPPI();
                    ppi.Type = DatasetLayerType.GeoPPI;
                    // The caller's Radar instance is shared by every sweep built here and is not
                    // copied.
                    ppi.RadarInfo = RadarInfo;
                    ppi.FixedTiltAngle = FixedAngle;
                    int RayGateCount = 0;
                    int MaxGates = -1;
                    ppi.Products = new List<string>();
                    ppi.Units = new Dictionary<string, string>();

                    foreach (string p in GateSets[rangetofirstgate][gatesize])
                    {
                        ppi.Products.Add(p);
                        switch (p)
                        {
                            case "REF":
                                ppi.Units.Add(p, "dBZ");
                                break;
                            case "A_VEL":
                                ppi.Units.Add(p, "m/s");
                                break;
                            case "SW":
                                ppi.Units.Add(p, "m/s");
                                break;
                            case "ZDR":
                                ppi.Units.Add(p, "dB");
                                break;
                            case "PHI":
                                ppi.Units.Add(p, "deg");
                                break;
                            case "RHO":
                                ppi.Units.Add(p, "");
                                break;
                            default:
                                ppi.Units.Add(p, "unk");
                                break;
                        }
                    }
                    // Row length is the larger of the surveillance and Doppler gate counts in the
                    // first message, whatever the group. A reflectivity-only group is therefore
                    // also padded out to the Doppler count when that is larger.
                    int MaxReflectivityGateCount = -1;
                    if (DataMessages[0].SurveillanceGateCount > MaxReflectivityGateCount) { MaxReflectivityGateCount = DataMessages[0].SurveillanceGateCount; }
                    if (DataMessages[0].DopplerGateCount > MaxReflectivityGateCount) { MaxReflectivityGateCount = DataMessages[0].DopplerGateCount; }
                    MaxGates = MaxReflectivityGateCount;
                    string[] Keys = GateSets[rangetofirstgate][gatesize].ToArray();
                    int NumGates = Keys.Length;
                    ppi.RayTolerance = (float)(AzSepMedian + ppi.RadarInfo.BeamWidth) / 2;

                    for (int m = 0; m < DataMessages.Count; m++)
                    {
                        Message1 rentry = DataMessages[m];
                        List<float[]> MomentData = new List<float[]>(NumGates);

                        for (int i = 0; i < NumGates; i++)
                        {
                            // A key with no matching case leaves data null, so validSize is 0 and
                            // the whole row is filled with negative infinity.
                            float[] data = null;
                            int maxCount = 0;
                            switch (Keys[i])
                            {
                                case "REF":
                                    data = rentry.Reflectivity;
                                    maxCount = rentry.SurveillanceGateCount;
                                    break;
                                case "A_VEL":
                                    data = rentry.Velocity;
                                    maxCount = rentry.DopplerGateCount;
                                    break;
                                case "SW":
                                    data = rentry.SpectrumWidth;
                                    maxCount = rentry.DopplerGateCount;
                                    break;
                            }

                            //Get an accurate view into the data by the length of the array and the Gatecount of the moment.
                            int validSize = data == null ? 0 : Math.Min(Math.Min(maxCount, data.Length), MaxGates);

                            //Create a trimmed version of the sweep
                            float[] TrimmedData = new float[MaxGates];

                            //Copy up to validSize gates in.
                            if (validSize > 0)
                            {
                                Array.Copy(data, TrimmedData, validSize);
                            }

                            //Fill the rest with noData
                            for (int i1 = validSize; i1 < MaxGates; i1++)
                            {
                                TrimmedData[i1] = float.NegativeInfinity;
                            }

                            MomentData.Add(TrimmedData);
                        }

                        //Create ray
                        DateTime BaseTime = new DateTime(1970, 1, 1);
                        // Same time reconstruction as the Message31 overload, using this record's
                        // millisecond field.
                        BaseTime = BaseTime.AddDays((int)(rentry.DataJulianDate - 1));
                        DateTime Time = BaseTime.AddMilliseconds((int)rentry.DataMilliseconds);
                        Ray raylayer = new Ray(rentry.Azimuth, rentry.ElevationAngle, Time, rangetofirstgate, gatesize, MomentData);

                        RayGateCount += raylayer.GatesWithData;
                        raylayer.RadarLocation = new GlobalPosition(new GlobalCoordinates(ppi.RadarInfo.Latitude, ppi.RadarInfo.Longitude), ppi.RadarInfo.AltitudeMSL + ppi.RadarInfo.AntennaHeightAGL);

                        for (int i = 0; i < MomentData.Count; i++)
                        {
                            raylayer.NyquistVelocity.Add(rentry.NyquistVelocity);
                            raylayer.UnambiguousRange.Add(rentry.UnambiguousRange * 1000);
                        }

                        raylayer.GateCount = MaxGates;
                        raylayer.MaxGates = MaxGates;
                        ppi.AddRay(raylayer);
                    }

                    ppi.GateCount = MaxGates;
                    // Products is replaced by a fresh list of the same keys in the same order, so
                    // the Units entries added above still match.
                    ppi.Products = new List<string>(Keys);
                    ppi.AngleDivisor = (float)AzSepMedian * 2;

                    ppi.RayLookupTable = new int[(int)(360 / ppi.AngleDivisor + 0.5) + 1];
                    for (int i = 0; i < ppi.RayLookupTable.Length; i++)
                    {
                        ppi.RayLookupTable[i] = -1;
                    }

                    for (int i = 0; i < ppi.Rays.Count(); i++)
                    {
                        int index = (int)(ppi.Rays[i].Azimuth / ppi.AngleDivisor + 0.5);


                        // The last ray mapped to a bucket owns it, as in the other builders.
                        ppi.RayLookupTable[index] = i;
                    }

                    using (var it = IngestProfiler.Measure("ppi.extrema"))
                        ppi.UpdateExtrema();

                    // The same tilt threshold decides whether mesh and textures are built for
                    // these sweeps.
                    bool skipGeom = !(float.IsPositiveInfinity(App.Msg31_IgnoreAbove) || ppi.FixedTiltAngle < App.Msg31_IgnoreAbove);
                    using (var it = IngestProfiler.Measure("ppi.geometry"))
                        ppi.GenerateGeometry(Renderer.device, ppi.Rays.Count, ppi.Rays[0].GateCount, ppi.Minima.Count, skipGeom);
                    ppi.Name = ppi.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + ppi.FixedTiltAngle.ToString("0.0") + "_" + ppi.RadarInfo.Name;

                    if (GateSets.Count > 1)
                    {
                        ppi.Name += "_" + rangetofirstgate.ToString("0") + "_" + gatesize.ToString("0");
                    }

                    ppi.GenerateDescriptionLabel();
                    ppi.UpdateProductLabels();

                    if (ppi.Products.Contains("REF"))
                    {
                        ppi.ReflectivityProduct = "REF";
                    }

                    result.Add(ppi);
                }
            }

            // The start marker is read from the first message and the end marker from the last
            // remaining message; both are set on the first sweep.
            if (DataMessages[0].isVolumeStart())
            {
                result[0].isVolumeStart = true;
            }

            if (DataMessages[DataMessages.Count - 1].isVolumeEnd())
            {
                result[0].isVolumeEnd = true;
            }

            // Sent for the first sweep without checking a flag.
            Dispatcher.SendEvent(new SweepLoadedEvent(ds, result[0]));

            return result;
        }

        /// <summary>
        /// When skip is false, builds the mesh and then one texture per product, with rows ordered
        /// by azimuth to match the mesh rings. When skip is true it only appends a null per
        /// product, so TextureData stays indexed like Products. Textures are appended rather than
        /// replacing earlier entries, so TextureData is expected to be empty on entry.
        /// </summary>
        protected void GenerateGeometry(Device device = null, int n_rays = 0, int n_gates = 0, int n_products = 0, bool skip = false)
        {
            if (!skip)
            {
                vbo = BuildGeometry();
            }

            int nrays = this.Rays.Count;
            int ngates = this.GateCount;

            //Create a space to hold the buffers.
            int array_count = nrays * ngates;

            // Rows must come in the same azimuth order that BuildGeometry uses for its rings,
            // because each vertex's AzimuthBin addresses a texture row.
            this.Rays = this.Rays.OrderBy(x => x.Azimuth).ToList();

            for (int c = 0; c < this.Products.Count; c++)
            {
                TextureObject2D thistex = null;

                if (!skip)
                {
                    //First parse the data into buffers to push out to textures
                    float[] coredata_array = new float[array_count];
                    int curprod = c;
                    for (int r = 0; r < this.Rays.Count; r++)
                    {
                        float[] velray = this.Rays[r].Moments[curprod];
                        for (int g = 0; g < this.GateCount; g++)
                        {
                            // Rays shorter than GateCount are padded with the no-data sentinel, so
                            // rays of different lengths can share one texture.
                            if (g < velray.Length)
                            {
                                //Get the value for gate g in ray r.
                                float GateValue = velray[g];

                                // Negative infinity becomes -2e38 and NaN becomes -3.0E38. These
                                // are the same values Render passes as DAT_NoData and DAT_RF, so
                                // the shader can tell the two apart.
                                if (float.IsNegativeInfinity(GateValue))
                                {
                                    GateValue = -2e38f;
                                }

                                if (float.IsNaN(GateValue))
                                {
                                    GateValue = -3.0E38f;
                                }

                                // Row-major layout with one row per ray and one column per gate:
                                // with GateCount 500, gate 7 of ray 3 goes to 3 * 500 + 7 = 1507.
                                coredata_array[r * this.GateCount + g] = GateValue;
                            }
                            else
                            {
                                coredata_array[r * this.GateCount + g] = -2e38f;
                            }
                        }
                    }

                    thistex = TextureObject2D.FromSweepData(coredata_array, this.Rays.Count, this.GateCount);
                }
                TextureData.Add(thistex);


            }

            //Set radial order back to original order.
            this.Rays = this.Rays.OrderBy(x => x.Index).ToList();
        }

        /// <summary>
        /// Rebuilds the mesh and every product texture in place, for example after Rotate changes
        /// azimuths. It needs an existing mesh, TextureData holding a non-null texture per product,
        /// and every moment array at least GateCount long, because gates are read without a length
        /// check.
        /// </summary>
        protected void RegenerateGeometry(Device device)
        {
            //Get rid of the old geometry.
            MeshDatasetGeometry temp = vbo;
            // The new mesh is built before the old one is disposed, so vbo never points at a
            // released mesh.
            vbo = BuildGeometry();
            temp.Dispose();

            int nrays = this.Rays.Count;
            int ngates = this.GateCount;

            //Create a space to hold the buffers.
            int array_count = nrays * ngates;

            // Azimuth order again, so texture rows match the rebuilt rings.
            this.Rays = this.Rays.OrderBy(x => x.Azimuth).ToList();

            for (int c = 0; c < this.Products.Count; c++)
            {
                //First parse the data into buffers to push out to textures
                float[] coredata_array = new float[array_count];
                int curprod = c;
                for (int r = 0; r < this.Rays.Count; r++)
                {
                    float[] velray = this.Rays[r].Moments[curprod];
                    for (int g = 0; g < this.GateCount; g++)
                    {

                        //Get the value for gate g in ray r.
                        float GateValue = velray[g];

                        if (float.IsNegativeInfinity(GateValue))
                        {
                            GateValue = -2e38f;
                        }

                        if (float.IsNaN(GateValue))
                        {
                            GateValue = -3.0E38f;
                        }

                        coredata_array[r * this.GateCount + g] = GateValue;
                    }
                }

                TextureObject2D thistex = TextureObject2D.FromSweepData(coredata_array, this.Rays.Count, this.GateCount);
                // The old texture is swapped out first and disposed after, keeping the slot valid
                // throughout.
                TextureObject2D temp1 = TextureData[c];
                TextureData[c] = thistex;
                temp1.Dispose();
            }

            //Set radial order back to original order.
            this.Rays = this.Rays.OrderBy(x => x.Index).ToList();
        }

        /// <summary>
        /// Turns the rays into a triangle mesh on the map. Rays are sorted by azimuth and each gets
        /// left and right angular bounds; then a ring of vertices is emitted at every VertBoxSize
        /// gates along each ray's left bound, with an extra ring at the right bound where a ray
        /// does not touch its successor. Each ray's own wedge is triangulated between its ring and
        /// the next ring. Adjacency is stored in two 1D textures, and ray order is restored before
        /// returning.
        /// </summary>
        protected MeshDatasetGeometry BuildGeometry()
        {
            //Measure the direction of rotation...
            this.GetRotationDirection();

            TotalGates = this.Rays.Count * this.GateCount;

            //Index gives the order in the data structure from which it came.
            //SourceRay gives the position in the parent structure from which this was cut.

            //We assign beamwidth bounds...
            //Initial assignment is dependent on the completeness of the scan. You cant properly rig beamwidth bounds on an incomplete scan without nominal data.

            //This implementation will spread the reception of energy for the beampoint evenly between the previous and next ray. This will prevent overlap,
            //but is not strictly correct.

            Stopwatch timer = new Stopwatch();
            // Sorting here is what makes neighbours in the list neighbours in angle, which the
            // bound and adjacency passes need.
            this.Rays = this.Rays.OrderBy(x => x.Azimuth).ToList();
            // Since the cap used below is BeamWidth * ScanCompleteness / 2, it reduces to exactly
            // RayTolerance, so beam bounds never extend more than RayTolerance from a ray's
            // azimuth. Example: RayTolerance 0.71 and BeamWidth 0.92 give ScanCompleteness of
            // about 1.54 and a cap of 0.71.
            double ScanCompleteness = RayTolerance * 2 / this.RadarInfo.BeamWidth;

            for (int i = 0; i < this.Rays.Count; i++)
            {
                int iplus = (i + 1 < this.Rays.Count) ? i + 1 : 0;

                // The right bound sits halfway to the next ray clockwise, capped at RayTolerance.
                // Rays at 10 and 11 give 10.5; rays at 10 and 14 give half of 4, which is 2,
                // capped to 0.71, so the bound is 10.71.
                double distance = AngleMath.GetClockwiseAzimuthalSeparation(this.Rays[i].Azimuth, this.Rays[iplus].Azimuth) / 2;

                distance = Math.Min(distance, this.RadarInfo.BeamWidth * ScanCompleteness / 2);

                // Bounds past 360 wrap, so a ray at 359.8 with distance 0.5 gets a right bound of
                // 0.3.
                double rightbound = this.Rays[i].Azimuth + distance < 360 ? this.Rays[i].Azimuth + distance : this.Rays[i].Azimuth + distance - 360;

                this.Rays[i].RightBound = rightbound;
            }

            for (int i = 0; i < this.Rays.Count; i++)
            {
                int iminus = (i - 1 >= 0) ? i - 1 : Rays.Count - 1;

                // A ray shares its predecessor's right bound as its left bound when that bound is
                // within RayTolerance counterclockwise, so touching wedges meet without overlap.
                // Continuing the example: ray 11 sees 10.5 at 0.5 and reuses it; ray 14 sees 10.71
                // at 3.29 and falls back to its own bound.
                double distance = AngleMath.GetCounterclockwiseAzimuthalSeparation(this.Rays[i].Azimuth, this.Rays[iminus].RightBound);

                if (distance < this.RadarInfo.BeamWidth * ScanCompleteness / 2)
                {
                    this.Rays[i].LeftBound = this.Rays[iminus].RightBound;
                }
                else
                {
                    //Unpaired beam direction. Notice:
                    //Our Beamwidth Adjust affects the Overlap and Separation.
                    distance = this.RadarInfo.BeamWidth * ScanCompleteness / 2;

                    // An isolated ray extends RayTolerance to its left: 14 - 0.71 = 13.29, with
                    // negative results wrapped up by 360.
                    double leftbound = this.Rays[i].Azimuth - distance;
                    if (leftbound < 0) { leftbound += 360; }
                    this.Rays[i].LeftBound = leftbound;
                }
            }
            timer.Stop();

            // Computed on the azimuth-sorted list, so NextAdj[ray_i] refers to the same ray as
            // ray_i in the loops below.
            this.GetBeamAdjacency(out List<byte> NextAdj, out List<byte> PrevAdj);

            double nearmost = Rays[0].RangeToFirstGate;
            double GateSize = Rays[0].GateSize;
            // Range to the first gate measured in gates. A first gate at 2000 with gate size 250
            // gives 8, which is subtracted from each ring's level so that RangeBin counts from the
            // first gate.
            float nearmostnlevels = (float)(nearmost / GateSize);

            //Vertical resolution
            double GateSeparationInMeters = 25000;

            //Gates per unit
            int VertBoxSize = Math.Max(1, (int)(GateSeparationInMeters / GateSize) + 1);

            //Above, below, and includes nearmost index.
            int DiscontinuousEntry = NextAdj.Where(x => x == 0).Count();

            // One slot more than rays plus gaps. The last slot is filled by the closing copy of
            // ring 0 only when the last ray touches the first; otherwise that ray's gap ring
            // closes it, and the spare slot keeps zeros that no triangle index references.
            int nAzimuths = Rays.Count + DiscontinuousEntry + 1;
            // Rings along range: GateCount 1000 with VertBoxSize 101 gives ceil(9.9) + 1 = 11
            // levels, covering gates 0 to 1010, so the last ring lies at or beyond the data's end.
            int nLevels = (int)Math.Ceiling(((double)this.GateCount / (double)VertBoxSize)) + 1;

            //Prep
            int[,] Latitudes = new int[nAzimuths, nLevels];
            int[,] Longitudes = new int[nAzimuths, nLevels];
            float[,] RangeBin = new float[nAzimuths, nLevels];
            float[,] AzimuthBin = new float[nAzimuths, nLevels];
            int[,] IndexNumber = new int[nAzimuths, nLevels];

            //Generate Mesh
            int Attributes = 4;
            int nVertices = nAzimuths * nLevels;

            int index = 0, rayIndex = 0;

            //PART 1 : Generate Vertices

            for (int ray_i = 0; ray_i < Rays.Count; ray_i++)
            {
                for (int nLevel = 0; nLevel < nLevels; nLevel++)
                {
                    int level = nLevel * VertBoxSize;
                    // Distance runs from the radar itself: level times gate size, without the
                    // first-gate offset. The offset shows up only in RangeBin.
                    double distance = level * GateSize;
                    float levelmapped = level - nearmostnlevels;
                    // The left-edge ring of ray ray_i sits at texture row coordinate ray_i - 0.5
                    // and the right edge at ray_i + 0.5, so the ray's row spans its whole wedge.
                    float azimuthbin = ray_i - 0.5f;
                    GlobalCoordinates gc = GeometryToRender(Rays[ray_i].LeftBound, Rays[ray_i].Elevation, distance);
                    //Wrap-around longitudes
                    int glat = (int)(gc.Latitude.Degrees * int.MaxValue / 90.0);
                    int glon = (int)(gc.Longitude.Degrees * int.MaxValue / 180.0);
                    // Near ±180° the scaled longitude can exceed the int range, and the cast may
                    // then come out with the opposite sign. These checks clamp such values to the
                    // extreme on the correct side.
                    if ((glon < 0) && (gc.Longitude.Degrees > 0)) { glon = int.MaxValue; }
                    if ((glon > 0) && (gc.Longitude.Degrees < 0)) { glon = int.MinValue; }

                    Latitudes[rayIndex, nLevel] = glat;
                    Longitudes[rayIndex, nLevel] = glon;
                    RangeBin[rayIndex, nLevel] = levelmapped;
                    AzimuthBin[rayIndex, nLevel] = azimuthbin;
                    IndexNumber[rayIndex, nLevel] = index;
                    index++;
                }
                rayIndex++;

                // A gap after this ray gets its own ring at RightBound, with the same ray's row
                // coordinate + 0.5. The triangle pass below joins this ray only to that ring, so
                // the wedge up to the next ray is left empty.
                if (NextAdj[ray_i] == 0)
                {
                    //We need to generate an extra ray that is offset only slightly,
                    //and assign it the adjacent ranges while keeping the slant values.
                    for (int nLevel = 0; nLevel < nLevels; nLevel++)
                    {
                        int level = nLevel * VertBoxSize;
                        double distance = level * GateSize;
                        float levelmapped = level - nearmostnlevels;
                        float azimuthbin = ray_i + 0.5f;
                        GlobalCoordinates gc = GeometryToRender(Rays[ray_i].RightBound, Rays[ray_i].Elevation, distance);
                        int glat = (int)(gc.Latitude.Degrees * int.MaxValue / 90.0);
                        int glon = (int)(gc.Longitude.Degrees * int.MaxValue / 180.0);
                        //Wrap-around longitudes
                        if ((glon < 0) && (gc.Longitude.Degrees > 0)) { glon = int.MaxValue; }
                        if ((glon > 0) && (gc.Longitude.Degrees < 0)) { glon = int.MinValue; }

                        Latitudes[rayIndex, nLevel] = glat;
                        Longitudes[rayIndex, nLevel] = glon;
                        RangeBin[rayIndex, nLevel] = levelmapped;
                        AzimuthBin[rayIndex, nLevel] = azimuthbin;
                        IndexNumber[rayIndex, nLevel] = index;
                        index++;
                    }
                    rayIndex++;
                }
                else if (ray_i == Rays.Count - 1)
                {
                    //There is a wrapping issue on the final ray...
                    //Therefore we need to produce the final ray by rebuilding 0 with this.Rays.Count, but this is the last vertex ring of data.
                    for (int nLevel = 0; nLevel < nLevels; nLevel++)
                    {
                        // The closing ring reuses ring 0's positions but keeps AzimuthBin at ray_i
                        // + 0.5, so the last wedge samples the last row instead of jumping back to
                        // row -0.5.
                        float levelmapped = nLevel * VertBoxSize - nearmostnlevels;
                        float azimuthbin = ray_i + 0.5f;
                        int glat = Latitudes[0, nLevel];
                        int glon = Longitudes[0, nLevel];

                        Latitudes[rayIndex, nLevel] = glat;
                        Longitudes[rayIndex, nLevel] = glon;
                        RangeBin[rayIndex, nLevel] = levelmapped;
                        AzimuthBin[rayIndex, nLevel] = azimuthbin;
                        IndexNumber[rayIndex, nLevel] = index;
                        index++;
                    }
                    rayIndex++;
                }

            }

            // Sized for every slot including the spare one, at 16 bytes per vertex.
            SlimDX.DataStream vdata = new SlimDX.DataStream(nVertices * Attributes * sizeof(int), false, true);
            // Two triangles of three 4-byte indices for each of the nLevels - 1 range steps of
            // each real ray; gap rings add no triangles of their own.
            SlimDX.DataStream idata = new SlimDX.DataStream(this.Rays.Count * (nLevels - 1) * (2 * 3 * sizeof(int)), false, true);

            // Slots are written ring by ring, so vertex number rayIndex * nLevels + nLevel matches
            // the IndexNumber values assigned above.
            for (int ray_i = 0; ray_i < nAzimuths; ray_i++)
            {
                for (int nLevel = 0; nLevel < nLevels; nLevel++)
                {
                    vdata.Write<int>(Longitudes[ray_i, nLevel]);
                    vdata.Write<int>(Latitudes[ray_i, nLevel]);
                    vdata.Write<float>(RangeBin[ray_i, nLevel]);
                    vdata.Write<float>(AzimuthBin[ray_i, nLevel]);
                }
            }

            int TrueTriCount = 0;
            //Generate Triangles
            index = 0; rayIndex = 0;
            for (var ray_i = 0; ray_i < Rays.Count; ray_i++)
            {
                // Each ray is joined to the slot right after its own, which is either the next
                // ray's ring, its gap ring or the closing ring; the spare slot keeps this from
                // wrapping to 0.
                int nextRay = (rayIndex + 1 == nAzimuths) ? 0 : rayIndex + 1;

                for (int nLevel = 0; nLevel < nLevels - 1; nLevel++)
                {
                    // Each range step forms the quad (ray, level), (ray, level + 1), (next, level
                    // + 1), (next, level), split along its diagonal. Winding does not matter
                    // because Render turns off culling.
                    idata.Write<int>(IndexNumber[rayIndex, nLevel]);
                    idata.Write<int>(IndexNumber[rayIndex, nLevel + 1]);
                    idata.Write<int>(IndexNumber[nextRay, nLevel + 1]);
                    idata.Write<int>(IndexNumber[rayIndex, nLevel]);
                    idata.Write<int>(IndexNumber[nextRay, nLevel + 1]);
                    idata.Write<int>(IndexNumber[nextRay, nLevel]);
                    TrueTriCount += 2;
                }

                rayIndex++;
                // Steps past this ray's gap ring so that the next ray starts from its own ring.
                if (NextAdj[ray_i] == 0)
                {
                    rayIndex++;
                }
            }

            // Both streams are rewound so the mesh reads them from the start.
            vdata.Position = 0;
            idata.Position = 0;

            // Restores load order, which the lookup table's indices refer to.
            this.Rays = this.Rays.OrderBy(x => x.Index).ToList();

            MeshDatasetGeometry result = new MeshDatasetGeometry(Attributes * sizeof(float), nVertices, TrueTriCount, vdata, idata);

            // Adjacency bytes in azimuth order, one per ray, matching texture rows.
            result.NextBeamAdjacency = TextureObject1D.FromArray(NextAdj.ToArray());
            result.PrevBeamAdjacency = TextureObject1D.FromArray(PrevAdj.ToArray());
            return result;
        }

        /// <summary>
        /// Builds a standalone R32_Float texture for one product, GateCount wide and one row per
        /// ray, using the same sentinels as GenerateGeometry. Rows follow the current list order,
        /// not azimuth order. The caller owns the returned object, which is not added to
        /// TextureData.
        /// </summary>
        public TextureObject2D GenerateProductTexture(Device device, int prod)
        {
            float[] coredata_array = new float[this.Rays.Count * this.GateCount];
            for (int r = 0; r < this.Rays.Count; r++)
            {
                for (int g = 0; g < this.GateCount; g++)
                {
                    //Get the value for gate g in ray r.
                    float GateValue = this.Rays[r].GetValue(prod, g);

                    if (float.IsNegativeInfinity(GateValue))
                    {
                        GateValue = -2e38f;
                    }

                    if (float.IsNaN(GateValue))
                    {
                        GateValue = -3.0E38f;
                    }

                    coredata_array[r * this.GateCount + g] = GateValue;
                }
            }


            Texture2DDescription t = new Texture2DDescription()
            {
                ArraySize = 1,
                BindFlags = BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = Format.R32_Float,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                Usage = ResourceUsage.Default,

                Width = this.GateCount,
                Height = this.Rays.Count,

                SampleDescription = new SampleDescription(1, 0)
            };

            Texture2D thistexture;
            using (SlimDX.DataStream ps = new SlimDX.DataStream(coredata_array, true, true))
            {
                // Row pitch in bytes is GateCount times 4, one float per gate. Direct3D copies the
                // initial data when the texture is created, so the stream can be disposed right
                // after.
                thistexture = new Texture2D(Renderer.device, t, new SlimDX.DataRectangle(this.GateCount * 4, ps));
            }
            var srvdesc = new ShaderResourceViewDescription()
            {
                Format = t.Format,
                Dimension = ShaderResourceViewDimension.Texture2D,
                MipLevels = t.MipLevels,
                MostDetailedMip = 0,
            };
            // The view exposes the single mip level to shaders; TextureObject2D holds both the
            // texture and the view.
            var thisTextureSRV = new ShaderResourceView(Renderer.device, thistexture, srvdesc);



            TextureObject2D thistex = new TextureObject2D();
            thistex.Device = Renderer.device;
            thistex.Texture = thistexture;
            thistex.TextureSRV = thisTextureSRV;
            thistex.RayLength = this.GateCount;
            return thistex;
        }

        /// <summary>
        /// Adds Angle to every ray's azimuth and bounds the result, then rebuilds RayLookupTable
        /// and the mesh and textures. Any code holding ray indices from the lookups should fetch
        /// them again, because the bucket contents change.
        /// </summary>
        public void Rotate(double Angle)
        {
            var s = this;
            for (int i = 0; i < s.Rays.Count; i++)
            {
                Ray thisray = s.Rays[i];
                thisray.Azimuth = AngleMath.BoundAngle(thisray.Azimuth + Angle);
            }

            // The table size depends only on AngleDivisor, which rotation leaves as it was.
            s.RayLookupTable = new int[(int)(360 / s.AngleDivisor + 0.5) + 1];

            for (int i = 0; i < s.RayLookupTable.Length; i++)
            {
                s.RayLookupTable[i] = -1;
            }

            for (int i = 0; i < s.Rays.Count(); i++)
            {
                int index = (int)(s.Rays[i].Azimuth / s.AngleDivisor + 0.5);

                // A negative bucket is skipped rather than stored.
                if (index >= 0)
                {
                    if (index <= s.RayLookupTable.Length)
                    {
                        s.RayLookupTable[index] = i;
                    }
                }
            }

            //Now regenerate the geometry.

            s.Rays = s.Rays.OrderBy(x => x.Azimuth).ToList();
            // Rebuilding needs the existing mesh and a full set of textures; the surrounding sorts
            // leave the rays in load order afterwards.
            s.RegenerateGeometry(Renderer.device);
            s.Rays = s.Rays.OrderBy(x => x.Index).ToList();
        }

        /// <summary>
        /// Binds the mesh and swaps in a no-cull rasterizer state, then draws one product. Names of
        /// composite products bind up to three textures as R, G and B inputs with a numeric mode
        /// through DAT_EnableRGB; every other name is drawn through its palette. The previous
        /// rasterizer state is restored and the temporary one disposed on every call.
        /// </summary>
        public override void Render(string prod, string filter)
        {
            Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.DAT_InputLayout;
            Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(vbo.VertexBuffer, vbo.VertexSize, 0));
            Renderer.device.ImmediateContext.InputAssembler.SetIndexBuffer(vbo.IndexBuffer, vbo.IndexBufferFormat, 0);

            RasterizerState currentState = Renderer.device.ImmediateContext.Rasterizer.State;
            RasterizerStateDescription rasterizerStateDescription = new RasterizerStateDescription();
            // Culling is disabled so triangles draw whatever their winding in BuildGeometry.
            rasterizerStateDescription.CullMode = CullMode.None;
            rasterizerStateDescription.FillMode = FillMode.Solid;
            RasterizerState rasterizerState = RasterizerState.FromDescription(Renderer.device, rasterizerStateDescription);
            Renderer.device.ImmediateContext.Rasterizer.State = rasterizerState;

            Renderer.DAT_TextureGates.Set(this.GateCount);
            Renderer.DAT_TextureRays.Set(this.Rays.Count);
            // These sentinels match what the texture builders write for NaN and negative infinity.
            Renderer.DAT_RF.Set(-3.0E38f);
            Renderer.DAT_NoData.Set(-2e38f);
            // The shader is always given 1 here, independent of the RotatesClockwise value that
            // GetRotationDirection stores.
            Renderer.DAT_RotatesClockwise.Set(1);

            // The filter texture is bound only when the filter name matches a product; otherwise
            // the previous binding stays in place.
            int ProductIndex = GetProductCode(filter);

            if (ProductIndex != -1)
            {
                Renderer.DAT_filterData.SetResource(TextureData[ProductIndex].TextureSRV);
            }

            // This test and the next one are independent ifs, not part of the else-if chain below.
            // After drawing here, execution reaches the final else of that chain, which draws
            // again only if GetProductCode finds a product by this name.
            if (prod == "CPSD-88D")
            {
                int CP = GetProductCode("RHO");
                int Z = GetProductCode("REF");
                int ZDR = GetProductCode("ZDR");

                // Composite products index TextureData directly with the looked-up codes; they
                // need each named product present.
                Renderer.DAT_valueData.SetResource(TextureData[CP].TextureSRV);
                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                Renderer.DAT_EnableRGB.Set(1);
                Renderer.DAT_RData.SetResource(TextureData[CP].TextureSRV);
                Renderer.DAT_GData.SetResource(TextureData[Z].TextureSRV);
                Renderer.DAT_BData.SetResource(TextureData[ZDR].TextureSRV);

                ColorPaletteInstance mypalette = GURU2.Rendering.ColorPaletteManager.Get(prod);
                for (int i = 0; i < Renderer.DAT_RenderGeographicalMeshRGB.Description.PassCount; i++)
                {
                    EffectPass pass = Renderer.DAT_RenderGeographicalMeshRGB.GetPassByIndex(i);
                    pass.Apply(Renderer.device.ImmediateContext);

                    // Three indices per triangle; the count comes from the mesh's stored primitive
                    // count.
                    int itris = vbo.PrimitiveCount * 3;
                    Renderer.device.ImmediateContext.DrawIndexed(itris, 0, 0);
                }
            }

            if (prod == "RLSD-88D")
            {
                int RHO = GetProductCode("RHO");
                int Z = GetProductCode("REF");
                int ZDR = GetProductCode("ZDR");

                Renderer.DAT_valueData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                // Mode 7 differs from the CPSD-88D branch's mode 1 while the same three textures
                // are bound; the shader decides how each mode combines them.
                Renderer.DAT_EnableRGB.Set(7);
                Renderer.DAT_RData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_GData.SetResource(TextureData[Z].TextureSRV);
                Renderer.DAT_BData.SetResource(TextureData[ZDR].TextureSRV);

                ColorPaletteInstance mypalette = GURU2.Rendering.ColorPaletteManager.Get(prod);
                for (int i = 0; i < Renderer.DAT_RenderGeographicalMeshRGB.Description.PassCount; i++)
                {
                    EffectPass pass = Renderer.DAT_RenderGeographicalMeshRGB.GetPassByIndex(i);
                    pass.Apply(Renderer.device.ImmediateContext);

                    int itris = vbo.PrimitiveCount * 3;
                    Renderer.device.ImmediateContext.DrawIndexed(itris, 0, 0);
                }
            }

            // From here on a single else-if chain chooses the branch, ending in the palette path.
            if (prod == "CPSD-RaXP")
            {
                int RHO = GetProductCode("RHOHV");
                int Z = GetProductCode("DBZ");
                int ZDR = GetProductCode("ZDR");

                Renderer.DAT_valueData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                Renderer.DAT_EnableRGB.Set(2);
                Renderer.DAT_RData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_GData.SetResource(TextureData[Z].TextureSRV);
                Renderer.DAT_BData.SetResource(TextureData[ZDR].TextureSRV);

                ColorPaletteInstance mypalette = GURU2.Rendering.ColorPaletteManager.Get(prod);
                for (int i = 0; i < Renderer.DAT_RenderGeographicalMeshRGB.Description.PassCount; i++)
                {
                    EffectPass pass = Renderer.DAT_RenderGeographicalMeshRGB.GetPassByIndex(i);
                    pass.Apply(Renderer.device.ImmediateContext);

                    int itris = vbo.PrimitiveCount * 3;
                    Renderer.device.ImmediateContext.DrawIndexed(itris, 0, 0);
                }
            }
            else if (prod == "CPSDC-W-DOW")
            {
                // The corrected-moment variant uses DBZHCC and ZDRC and mode 4.
                int RHO = GetProductCode("RHOHV");
                int Z = GetProductCode("DBZHCC");
                int ZDR = GetProductCode("ZDRC");

                Renderer.DAT_valueData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                Renderer.DAT_EnableRGB.Set(4);
                Renderer.DAT_RData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_GData.SetResource(TextureData[Z].TextureSRV);
                Renderer.DAT_BData.SetResource(TextureData[ZDR].TextureSRV);

                ColorPaletteInstance mypalette = GURU2.Rendering.ColorPaletteManager.Get(prod);
                for (int i = 0; i < Renderer.DAT_RenderGeographicalMeshRGB.Description.PassCount; i++)
                {
                    EffectPass pass = Renderer.DAT_RenderGeographicalMeshRGB.GetPassByIndex(i);
                    pass.Apply(Renderer.device.ImmediateContext);

                    int itris = vbo.PrimitiveCount * 3;
                    Renderer.device.ImmediateContext.DrawIndexed(itris, 0, 0);
                }
            }
            else if (prod == "CPSDC-W2-DOW")
            {
                // KDPC takes the green channel in this variant, with mode 5.
                int RHO = GetProductCode("RHOHV");
                int Z = GetProductCode("KDPC");
                int ZDR = GetProductCode("ZDRC");

                Renderer.DAT_valueData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                Renderer.DAT_EnableRGB.Set(5);
                Renderer.DAT_RData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_GData.SetResource(TextureData[Z].TextureSRV);
                Renderer.DAT_BData.SetResource(TextureData[ZDR].TextureSRV);

                ColorPaletteInstance mypalette = GURU2.Rendering.ColorPaletteManager.Get(prod);
                for (int i = 0; i < Renderer.DAT_RenderGeographicalMeshRGB.Description.PassCount; i++)
                {
                    EffectPass pass = Renderer.DAT_RenderGeographicalMeshRGB.GetPassByIndex(i);
                    pass.Apply(Renderer.device.ImmediateContext);

                    int itris = vbo.PrimitiveCount * 3;
                    Renderer.device.ImmediateContext.DrawIndexed(itris, 0, 0);
                }
            }
            else if (prod == "CPSDC-W3-DOW")
            {
                // This variant puts DBZHCC in the red slot, with KDPC and ZDRC, under mode 6.
                int RHO = GetProductCode("DBZHCC");
                int Z = GetProductCode("KDPC");
                int ZDR = GetProductCode("ZDRC");

                Renderer.DAT_valueData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                Renderer.DAT_EnableRGB.Set(6);
                Renderer.DAT_RData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_GData.SetResource(TextureData[Z].TextureSRV);
                Renderer.DAT_BData.SetResource(TextureData[ZDR].TextureSRV);

                ColorPaletteInstance mypalette = GURU2.Rendering.ColorPaletteManager.Get(prod);
                for (int i = 0; i < Renderer.DAT_RenderGeographicalMeshRGB.Description.PassCount; i++)
                {
                    EffectPass pass = Renderer.DAT_RenderGeographicalMeshRGB.GetPassByIndex(i);
                    pass.Apply(Renderer.device.ImmediateContext);

                    int itris = vbo.PrimitiveCount * 3;
                    Renderer.device.ImmediateContext.DrawIndexed(itris, 0, 0);
                }
            }
            else if (prod == "RSWC-88D")
            {
                // REF_D is preferred and REF is the fallback. The draw happens only when both a
                // reflectivity and an SW product exist, unlike most composite branches.
                int Ref = GetProductCode("REF_D");

                if (Ref == -1)
                {
                    Ref = GetProductCode("REF");
                }
                int SW = GetProductCode("SW");

                if (Ref >= 0 && SW >= 0)
                {
                    Renderer.DAT_valueData.SetResource(TextureData[Ref].TextureSRV);
                    Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                    Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                    Renderer.DAT_EnableRGB.Set(1);

                    // The first ray's Nyquist value at SW's product index. This relies on
                    // NyquistVelocity holding one entry per product in product order, as the
                    // factories fill it.
                    Renderer.DAT_Nyquist.Set(Rays[0].NyquistVelocity[SW]);

                    Renderer.DAT_RData.SetResource(TextureData[Ref].TextureSRV);
                    Renderer.DAT_GData.SetResource(TextureData[SW].TextureSRV);

                    for (int i = 0; i < Renderer.DAT_RenderGeographicalMeshRG.Description.PassCount; i++)
                    {
                        EffectPass pass = Renderer.DAT_RenderGeographicalMeshRG.GetPassByIndex(i);
                        pass.Apply(Renderer.device.ImmediateContext);

                        int itris = vbo.PrimitiveCount * 3;
                        Renderer.device.ImmediateContext.DrawIndexed(itris, 0, 0);
                    }
                }
            }
            else if (prod == "RGB-XPDR")
            {
                // Mode 3 combines LDRHM, DBZHCC and ZDRM.
                int LDR = GetProductCode("LDRHM");
                int Z = GetProductCode("DBZHCC");
                int ZDR = GetProductCode("ZDRM");

                Renderer.DAT_valueData.SetResource(TextureData[LDR].TextureSRV);
                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                Renderer.DAT_EnableRGB.Set(3);
                Renderer.DAT_RData.SetResource(TextureData[LDR].TextureSRV);
                Renderer.DAT_GData.SetResource(TextureData[Z].TextureSRV);
                Renderer.DAT_BData.SetResource(TextureData[ZDR].TextureSRV);

                ColorPaletteInstance mypalette = GURU2.Rendering.ColorPaletteManager.Get(prod);
                for (int i = 0; i < Renderer.DAT_RenderGeographicalMeshRGB.Description.PassCount; i++)
                {
                    EffectPass pass = Renderer.DAT_RenderGeographicalMeshRGB.GetPassByIndex(i);
                    pass.Apply(Renderer.device.ImmediateContext);

                    int itris = vbo.PrimitiveCount * 3;
                    Renderer.device.ImmediateContext.DrawIndexed(itris, 0, 0);
                }
            }
            else if (prod == "RGB-CPSD")
            {
                // The same three products and mode as CPSDC-DOW.
                int RHO = GetProductCode("RHOHV");
                int Z = GetProductCode("DBZHCC");
                int ZDR = GetProductCode("ZDRC");

                Renderer.DAT_valueData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                Renderer.DAT_EnableRGB.Set(2);
                Renderer.DAT_RData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_GData.SetResource(TextureData[Z].TextureSRV);
                Renderer.DAT_BData.SetResource(TextureData[ZDR].TextureSRV);

                ColorPaletteInstance mypalette = GURU2.Rendering.ColorPaletteManager.Get(prod);
                for (int i = 0; i < Renderer.DAT_RenderGeographicalMeshRGB.Description.PassCount; i++)
                {
                    EffectPass pass = Renderer.DAT_RenderGeographicalMeshRGB.GetPassByIndex(i);
                    pass.Apply(Renderer.device.ImmediateContext);

                    int itris = vbo.PrimitiveCount * 3;
                    Renderer.device.ImmediateContext.DrawIndexed(itris, 0, 0);
                }
            }
            else if (prod == "CPSD-DOW")
            {
                int RHO = GetProductCode("RHOHV");
                int Z = GetProductCode("DBZHC");
                int ZDR = GetProductCode("ZDR");

                Renderer.DAT_valueData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                Renderer.DAT_EnableRGB.Set(2);
                Renderer.DAT_RData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_GData.SetResource(TextureData[Z].TextureSRV);
                Renderer.DAT_BData.SetResource(TextureData[ZDR].TextureSRV);

                ColorPaletteInstance mypalette = GURU2.Rendering.ColorPaletteManager.Get(prod);
                for (int i = 0; i < Renderer.DAT_RenderGeographicalMeshRGB.Description.PassCount; i++)
                {
                    EffectPass pass = Renderer.DAT_RenderGeographicalMeshRGB.GetPassByIndex(i);
                    pass.Apply(Renderer.device.ImmediateContext);

                    int itris = vbo.PrimitiveCount * 3;
                    Renderer.device.ImmediateContext.DrawIndexed(itris, 0, 0);
                }
            }
            else if (prod == "RLSD-DOW")
            {
                int RHO = GetProductCode("RHOHV");
                int Z = GetProductCode("DBZHC");
                int ZDR = GetProductCode("ZDR");

                Renderer.DAT_valueData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                Renderer.DAT_EnableRGB.Set(8);
                Renderer.DAT_RData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_GData.SetResource(TextureData[Z].TextureSRV);
                Renderer.DAT_BData.SetResource(TextureData[ZDR].TextureSRV);

                ColorPaletteInstance mypalette = GURU2.Rendering.ColorPaletteManager.Get(prod);
                for (int i = 0; i < Renderer.DAT_RenderGeographicalMeshRGB.Description.PassCount; i++)
                {
                    EffectPass pass = Renderer.DAT_RenderGeographicalMeshRGB.GetPassByIndex(i);
                    pass.Apply(Renderer.device.ImmediateContext);

                    int itris = vbo.PrimitiveCount * 3;
                    Renderer.device.ImmediateContext.DrawIndexed(itris, 0, 0);
                }
            }
            else if (prod == "CPSDM-DOW")
            {
                int RHO = GetProductCode("RHOHV");
                int Z = GetProductCode("DBZHC");
                int ZDR = GetProductCode("ZDRM");

                Renderer.DAT_valueData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                Renderer.DAT_EnableRGB.Set(2);
                Renderer.DAT_RData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_GData.SetResource(TextureData[Z].TextureSRV);
                Renderer.DAT_BData.SetResource(TextureData[ZDR].TextureSRV);

                ColorPaletteInstance mypalette = GURU2.Rendering.ColorPaletteManager.Get(prod);
                for (int i = 0; i < Renderer.DAT_RenderGeographicalMeshRGB.Description.PassCount; i++)
                {
                    EffectPass pass = Renderer.DAT_RenderGeographicalMeshRGB.GetPassByIndex(i);
                    pass.Apply(Renderer.device.ImmediateContext);

                    int itris = vbo.PrimitiveCount * 3;
                    Renderer.device.ImmediateContext.DrawIndexed(itris, 0, 0);
                }
            }
            else if (prod == "RLSDM-DOW")
            {
                int RHO = GetProductCode("RHOHV");
                int Z = GetProductCode("DBZHC");
                int ZDR = GetProductCode("ZDRM");

                Renderer.DAT_valueData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                Renderer.DAT_EnableRGB.Set(8);
                Renderer.DAT_RData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_GData.SetResource(TextureData[Z].TextureSRV);
                Renderer.DAT_BData.SetResource(TextureData[ZDR].TextureSRV);

                ColorPaletteInstance mypalette = GURU2.Rendering.ColorPaletteManager.Get(prod);
                for (int i = 0; i < Renderer.DAT_RenderGeographicalMeshRGB.Description.PassCount; i++)
                {
                    EffectPass pass = Renderer.DAT_RenderGeographicalMeshRGB.GetPassByIndex(i);
                    pass.Apply(Renderer.device.ImmediateContext);

                    int itris = vbo.PrimitiveCount * 3;
                    Renderer.device.ImmediateContext.DrawIndexed(itris, 0, 0);
                }
            }
            else if (prod == "CPSDC-DOW")
            {
                int RHO = GetProductCode("RHOHV");
                int Z = GetProductCode("DBZHCC");
                int ZDR = GetProductCode("ZDRC");

                Renderer.DAT_valueData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                Renderer.DAT_EnableRGB.Set(2);
                Renderer.DAT_RData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_GData.SetResource(TextureData[Z].TextureSRV);
                Renderer.DAT_BData.SetResource(TextureData[ZDR].TextureSRV);

                ColorPaletteInstance mypalette = GURU2.Rendering.ColorPaletteManager.Get(prod);
                for (int i = 0; i < Renderer.DAT_RenderGeographicalMeshRGB.Description.PassCount; i++)
                {
                    EffectPass pass = Renderer.DAT_RenderGeographicalMeshRGB.GetPassByIndex(i);
                    pass.Apply(Renderer.device.ImmediateContext);

                    int itris = vbo.PrimitiveCount * 3;
                    Renderer.device.ImmediateContext.DrawIndexed(itris, 0, 0);
                }
            }
            else if (prod == "RLSDC-DOW")
            {
                int RHO = GetProductCode("RHOHV");
                int Z = GetProductCode("DBZHCC");
                int ZDR = GetProductCode("ZDRC");

                Renderer.DAT_valueData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                Renderer.DAT_EnableRGB.Set(8);
                Renderer.DAT_RData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_GData.SetResource(TextureData[Z].TextureSRV);
                Renderer.DAT_BData.SetResource(TextureData[ZDR].TextureSRV);

                ColorPaletteInstance mypalette = GURU2.Rendering.ColorPaletteManager.Get(prod);
                for (int i = 0; i < Renderer.DAT_RenderGeographicalMeshRGB.Description.PassCount; i++)
                {
                    EffectPass pass = Renderer.DAT_RenderGeographicalMeshRGB.GetPassByIndex(i);
                    pass.Apply(Renderer.device.ImmediateContext);

                    int itris = vbo.PrimitiveCount * 3;
                    Renderer.device.ImmediateContext.DrawIndexed(itris, 0, 0);
                }
            }
            else if (prod == "RSWC-DOW")
            {
                // No presence check here: both codes must resolve for TextureData to be indexed.
                int Ref = GetProductCode("DBZHC");
                int Width = GetProductCode("WIDTH");

                Renderer.DAT_valueData.SetResource(TextureData[Ref].TextureSRV);
                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                Renderer.DAT_EnableRGB.Set(2);
                // The shader's Nyquist input is half the sweep's WIDTH maximum; Maxima must hold a
                // WIDTH entry.
                Renderer.DAT_Nyquist.Set(Maxima["WIDTH"] / 2);
                Renderer.DAT_RData.SetResource(TextureData[Ref].TextureSRV);
                Renderer.DAT_GData.SetResource(TextureData[Width].TextureSRV);

                ColorPaletteInstance mypalette = GURU2.Rendering.ColorPaletteManager.Get(prod);
                for (int i = 0; i < Renderer.DAT_RenderGeographicalMeshRG.Description.PassCount; i++)
                {
                    EffectPass pass = Renderer.DAT_RenderGeographicalMeshRG.GetPassByIndex(i);
                    pass.Apply(Renderer.device.ImmediateContext);

                    int itris = vbo.PrimitiveCount * 3;
                    Renderer.device.ImmediateContext.DrawIndexed(itris, 0, 0);
                }
            }
            else if (prod == "CPSD-DOW-F")
            {
                // The filtered variant uses the _F products with mode 2.
                int RHO = GetProductCode("RHOHV_F");
                int Z = GetProductCode("DBZHC_F");
                int ZDR = GetProductCode("ZDR_F");

                Renderer.DAT_valueData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                Renderer.DAT_EnableRGB.Set(2);
                Renderer.DAT_RData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_GData.SetResource(TextureData[Z].TextureSRV);
                Renderer.DAT_BData.SetResource(TextureData[ZDR].TextureSRV);

                ColorPaletteInstance mypalette = GURU2.Rendering.ColorPaletteManager.Get(prod);
                for (int i = 0; i < Renderer.DAT_RenderGeographicalMeshRGB.Description.PassCount; i++)
                {
                    EffectPass pass = Renderer.DAT_RenderGeographicalMeshRGB.GetPassByIndex(i);
                    pass.Apply(Renderer.device.ImmediateContext);

                    int itris = vbo.PrimitiveCount * 3;
                    Renderer.device.ImmediateContext.DrawIndexed(itris, 0, 0);
                }
            }
            else if (prod == "RSWC-DOW-F")
            {
                int Ref = GetProductCode("DBZHC_F");
                int Width = GetProductCode("WIDTH_F");

                Renderer.DAT_valueData.SetResource(TextureData[Ref].TextureSRV);
                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                Renderer.DAT_EnableRGB.Set(2);
                // The filtered branch still reads the unfiltered WIDTH maximum for its Nyquist
                // input.
                Renderer.DAT_Nyquist.Set(Maxima["WIDTH"] / 2);
                Renderer.DAT_RData.SetResource(TextureData[Ref].TextureSRV);
                Renderer.DAT_GData.SetResource(TextureData[Width].TextureSRV);

                ColorPaletteInstance mypalette = GURU2.Rendering.ColorPaletteManager.Get(prod);
                for (int i = 0; i < Renderer.DAT_RenderGeographicalMeshRG.Description.PassCount; i++)
                {
                    EffectPass pass = Renderer.DAT_RenderGeographicalMeshRG.GetPassByIndex(i);
                    pass.Apply(Renderer.device.ImmediateContext);

                    int itris = vbo.PrimitiveCount * 3;
                    Renderer.device.ImmediateContext.DrawIndexed(itris, 0, 0);
                }
            }
            else if (prod == "CPSD-X")
            {
                // These product names belong to another source format, with mode 1.
                int RHO = GetProductCode("DB_RHOHV");
                int Z = GetProductCode("DZ");
                int ZDR = GetProductCode("DB_ZDR");

                Renderer.DAT_valueData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                Renderer.DAT_EnableRGB.Set(1);
                Renderer.DAT_RData.SetResource(TextureData[RHO].TextureSRV);
                Renderer.DAT_GData.SetResource(TextureData[Z].TextureSRV);
                Renderer.DAT_BData.SetResource(TextureData[ZDR].TextureSRV);

                ColorPaletteInstance mypalette = GURU2.Rendering.ColorPaletteManager.Get(prod);
                for (int i = 0; i < Renderer.DAT_RenderGeographicalMeshRGB.Description.PassCount; i++)
                {
                    EffectPass pass = Renderer.DAT_RenderGeographicalMeshRGB.GetPassByIndex(i);
                    pass.Apply(Renderer.device.ImmediateContext);

                    int itris = vbo.PrimitiveCount * 3;
                    Renderer.device.ImmediateContext.DrawIndexed(itris, 0, 0);
                }
            }
            else
            {
                // Palette path for any single product. An unknown name draws nothing, and the
                // rasterizer state is still restored below.
                int ProdIndex = GetProductCode(prod);

                if (ProdIndex != -1)
                {
                    ColorPaletteInstance mypalette = GURU2.Rendering.ColorPaletteManager.Get(prod);

                    Renderer.DAT_valueData.SetResource(TextureData[ProdIndex].TextureSRV);
                    Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                    Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                    Renderer.DAT_EnableRGB.Set(0);

                    // Palette size and its texture, plus the user and base scale and offset, let
                    // the shader map values to colours.
                    Renderer.DAT_nSteps.Set(mypalette.ColorPalette.Values.Count);
                    Renderer.DAT_ColorSteps.SetResource(mypalette.ColorPalette.PaletteTexture.TextureSRV);

                    Renderer.DAT_UserScaler.Set((float)mypalette.UserScaler);
                    Renderer.DAT_UserOffset.Set((float)mypalette.UserOffset);
                    Renderer.DAT_Scaler.Set((float)mypalette.Scaler);
                    Renderer.DAT_Offset.Set((float)mypalette.Offset);

                    for (int i = 0; i < Renderer.DAT_RenderGeographicalMeshPalette.Description.PassCount; i++)
                    {
                        EffectPass pass = Renderer.DAT_RenderGeographicalMeshPalette.GetPassByIndex(i);
                        pass.Apply(Renderer.device.ImmediateContext);

                        int itris = vbo.PrimitiveCount * 3;
                        Renderer.device.ImmediateContext.DrawIndexed(itris, 0, 0);
                    }
                }
            }

            // Runs on every path, so the caller's rasterizer state is always back in place and the
            // temporary state is freed.
            Renderer.device.ImmediateContext.Rasterizer.State = currentState;
            rasterizerState.Dispose();
        }

        /// <summary>
        /// Sum of ray data, mesh and non-null textures, the same as the three totals below added
        /// together.
        /// </summary>
        public override long GetTotalMemoryUsageBytes()
        {
            long Result = 0;
            foreach (Ray r in this.Rays)
            {
                Result += r.GetMemoryUsageBytes();
            }

            // The mesh is null when geometry was skipped, so it counts only when present.
            if (this.vbo != null)
            {
                Result += this.vbo.GetMemoryUsageBytes();
            }

            foreach (TextureObject2D v in this.TextureData)
            {
                if (v != null)
                {
                    Result += v.GetMemoryUsageBytes();
                }
            }

            return Result;
        }

        /// <summary>
        /// Mesh bytes only; 0 when geometry was skipped.
        /// </summary>
        public override long GetGeometryMemoryUsageBytes()
        {
            long result = 0;

            if (vbo != null)
            {
                result += vbo.GetMemoryUsageBytes();
            }

            return result;
        }

        /// <summary>
        /// Null texture slots from skipped sweeps add nothing.
        /// </summary>
        public override long GetTextureMemoryUsageBytes()
        {
            long result = 0;

            foreach (TextureObject2D v in TextureData)
            {
                if (v != null)
                {
                    result += v.GetMemoryUsageBytes();
                }
            }

            return result;
        }

        /// <summary>
        /// Ray data only, summed over every ray.
        /// </summary>
        public override long GetDataMemoryUsageBytes()
        {
            long result = 0;

            foreach (Ray r in Rays)
            {
                result += r.GetMemoryUsageBytes();
            }

            return result;
        }

        #region IDisposable Support
        /// <summary>
        /// The disposed flag makes repeat calls do nothing. The handle is released only on an
        /// explicit Dispose, while ray arrays are dropped and textures and mesh are disposed on
        /// both the explicit and the finaliser path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    handle.Dispose();
                }

                for (int i = 0; i < Rays.Count; i++)
                {
                    var ray = Rays[i];
                    // Clearing the arrays lets the ray data be collected even if Ray objects stay
                    // referenced elsewhere.
                    ray.Moments = null;
                    ray.HasData = null;
                }

                foreach (var t in TextureData)
                {
                    if (t != null)
                    {
                        t.Dispose();
                    }
                }

                if (vbo != null)
                {
                    vbo.Dispose();
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called, since Dispose suppresses finalisation.
        /// </summary>
        ~GeoreferencedPPI()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        public override void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // The finaliser is suppressed after the explicit cleanup, so cleanup does not run
            // twice.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
