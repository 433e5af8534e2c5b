/*
 * Builds and draws the map shapes for a pair of deployed radars whose beams cross at a usable
 * angle. The constructor sorts the two radars by name and picks fill values. GenerateGeometry
 * works out one lobe polygon on each side of the line joining the radars and stores each lobe as
 * an outline and a fill GISGeometry. The static DrawOverlay walks Deployment.Duals and draws the
 * stored outlines, skipping any that are still null, so a region shows nothing until
 * GenerateGeometry has stored shapes for it. ToString writes the radar names, which FromString2
 * reads back, while FromString reads sequence numbers instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SlimDX;
using SlimDX.Direct3D11;
using GURU2.Data;
using GURU2.Rendering;
using SlimDX.DXGI;
using Gavaghan.Geodesy;
using GURU2.Utilities;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using Microsoft.Research.Science.Data;

namespace GURU2.Operations
{
    /// <summary>
    /// Instrument class for representing a dual doppler region
    /// </summary>
    public class DualDopplerRegion : DeployedInstrument
    {
        /// <summary>
        /// Radar A for the region ordered alphabetically with B
        /// </summary>
        public DeployedRadar RadarA;
        /// <summary>
        /// Radar B for the region ordered alphabetically with A
        /// </summary>
        public DeployedRadar RadarB;
        /// <summary>
        /// Instrument's name, which is a concatenation of the two radar names with a '/' seperator
        /// </summary>
        public string Name = "";
        /// <summary>
        /// Centripetal outline
        /// </summary>
        public GISGeometry RightOutline;
        /// <summary>
        /// Centripetol fill region
        /// </summary>
        public GISGeometry RightFill;
        /// <summary>
        /// Centrifugal outline
        /// </summary>
        public GISGeometry LeftOutline;
        /// <summary>
        /// Centrifugal fill
        /// </summary>
        public GISGeometry LeftFill;
        /// <summary>
        /// Red-value in fill color
        /// </summary>
        public float FillR = 1;
        /// <summary>
        /// Green-value in fill color
        /// </summary>
        public float FillG = 1;
        /// <summary>
        /// Blue-value in fill color
        /// </summary>
        public float FillB = 1;
        
        /// <summary>
        /// Draws all the dual Doppler regions to a render surface
        /// </summary>
        /// <param name="RenderSurface">Render surface to draw to</param>
        public static void DrawOverlay(RenderSurface RenderSurface)
        {
            // Without a surface or a viewport there is nothing to draw into, so the method returns
            // without drawing.
            if (RenderSurface == null) { return; }
            if (RenderSurface.viewport == null) { return; }

            // With no data binding or no selected layer, L stays null and the type below keeps its
            // GeoPPI default, so the overlay is still drawn.
            DatasetLayer L = null;
            if (RenderSurface.dataBinding != null)
            {
                L = RenderSurface.dataBinding.GetSelectedDatasetLayer(RenderSurface.Product);
            }
            DatasetLayerType DatasetType = DatasetLayerType.GeoPPI;
            if (L != null)
            {
                DatasetType = L.Type;
            }
            // Regions are drawn only over GeoPPI and GeoGrid layers; any other selected layer type
            // hides them entirely.
            if (DatasetType != DatasetLayerType.GeoPPI && DatasetType != DatasetLayerType.GeoGrid)
            {
                return;
            }

            for (int i = 0; i < Deployment.Duals.Count; i++)
            {
                var dual = Deployment.Duals[i];
                // These shader settings are applied again for every region before its outlines:
                // membership disabled, filter visibility off, a draw depth of 0.2 and no selected
                // index (-1).
                Renderer.SHP_DisableMembership.Set(1f);
                Renderer.SHP_FilterVisibility.Set(0f);
                Renderer.SHP_DrawDepth.Set(0.2f);
                Renderer.SHP_SelectedIndex.Set(-1);

                // Both lobes are handled alike. A null outline is skipped, as happens before
                // GenerateGeometry has run or when it returned early for distant radars. The fill
                // geometries are not drawn by this method.
                foreach (var Outline in new GISGeometry[] { dual.RightOutline, dual.LeftOutline })
                {
                    if (Outline != null)
                    {
                        // Each outline binds its own vertex and index buffers, topology and index
                        // format, so this binding must come before that outline's two draws.
                        Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayout;
                        Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = Outline.PrimitiveTopology;
                        Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(Outline.VertexBuffer, Outline.VertexSize, 0));
                        Renderer.device.ImmediateContext.InputAssembler.SetIndexBuffer(Outline.IndexBuffer, Outline.IndexBufferFormat, 0);
                        // First pass: an opaque black line. The 3.5-pixel half-width is turned
                        // into a fraction of the render texture size and scaled by DPI; for
                        // example, a 1000-pixel-wide texture at scale 1 gives 0.0035.
                        Renderer.SHP_A.Set(1f);
                        Renderer.SHP_R.Set(0f);
                        Renderer.SHP_G.Set(0f);
                        Renderer.SHP_B.Set(0f);
                        Renderer.SHP_XHalfLineWidth.Set((3.5f / RenderSurface.control.RenderEngine.TextureWidth) * (float)Renderer.DPIScale);
                        Renderer.SHP_YHalfLineWidth.Set((3.5f / RenderSurface.control.RenderEngine.TextureHeight) * (float)Renderer.DPIScale);
                        // For line geometry each primitive uses two indices, which is why the
                        // index count is PrimitiveCount times two.
                        Renderer.ExecuteTechniqueIndexed(Renderer.SHP_RenderLines, Outline.PrimitiveCount * 2);

                        // Second pass over the same bound buffers: a white line with a 1.5-pixel
                        // half-width drawn on top, so the wider black pass shows as a border
                        // around it.
                        Renderer.SHP_A.Set(1f);
                        Renderer.SHP_R.Set(1f);
                        Renderer.SHP_G.Set(1f);
                        Renderer.SHP_B.Set(1f);
                        Renderer.SHP_XHalfLineWidth.Set((1.5f / RenderSurface.control.RenderEngine.TextureWidth) * (float)Renderer.DPIScale);
                        Renderer.SHP_YHalfLineWidth.Set((1.5f / RenderSurface.control.RenderEngine.TextureHeight) * (float)Renderer.DPIScale);
                        Renderer.ExecuteTechniqueIndexed(Renderer.SHP_RenderLines, Outline.PrimitiveCount * 2);
                    }
                }
            }
        }
        /// <summary>
        /// Creates a string representation of the instrument
        /// </summary>
        /// <returns>String representation of the instrument</returns>
        public override string ToString()
        {
            // Writes the tag DUAL2 and both names in their sorted order, with a trailing comma.
            // FromString2, not FromString, reads this form back, taking the names from elements 1
            // and 2.
            return "DUAL2," + RadarA.Name + "," + RadarB.Name + ",";
        }

        /// <summary>
        /// Creates an instance of the Dual Doppler region from string-array representation
        /// </summary>
        /// <param name="Elements">String representation</param>
        /// <returns>Instance</returns>
        public static DualDopplerRegion FromString(string[] Elements)
        {
            // Any failure ends in a null return rather than an exception: a missing element, a
            // value that is not a number, or a lookup result that makes the constructor throw.
            try
            {
                // Element 0 is skipped; elements 1 and 2 hold the sequence numbers of the two
                // radars.
                int index = 1;
                DeployedRadar radarA = DeployedRadar.GetBySequenceNumber(Convert.ToInt32(Elements[index++]));
                DeployedRadar radarB = DeployedRadar.GetBySequenceNumber(Convert.ToInt32(Elements[index++]));
                var dual = new DualDopplerRegion(radarA, radarB);
                return dual;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates an instance of the Dual Doppler region from string-array representation
        /// </summary>
        /// <param name="Elements">String representation</param>
        /// <returns>Instance</returns>
        public static DualDopplerRegion FromString2(string[] Elements)
        {
            // Reads the same positions as FromString, but elements 1 and 2 are radar names,
            // matching what ToString writes; any exception gives null.
            try
            {
                int index = 1;
                DeployedRadar radarA = DeployedRadar.GetByName(Elements[index++]);
                DeployedRadar radarB = DeployedRadar.GetByName(Elements[index++]);
                var dual = new DualDopplerRegion(radarA, radarB);
                return dual;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Argument order does not matter: the radars are sorted by name, so (X, Y) and (Y, X) give
        /// the same RadarA, RadarB and Name. Neither argument may be null, since both names are
        /// read while sorting.
        /// </summary>
        public DualDopplerRegion(DeployedRadar A, DeployedRadar B)
        {
            var nl = new List<DeployedRadar>();
            nl.Add(A);
            nl.Add(B);
            nl = nl.OrderBy(x => x.Name).ToList();
            RadarA = nl[0];
            RadarB = nl[1];

            // The sorted names are joined with " / ", spaces included; radars named "B" and "A"
            // give "A / B".
            Name = RadarA.Name + " / " + RadarB.Name;

            // The fill is RGB 0.1, 0.7, 1 only when both names start with COW1, SR1 or SR2. In
            // every other case, including when just one of them matches, it is 1, 0.7, 0.1.
            if (RadarA.Name.StartsWith("COW1") || RadarA.Name.StartsWith("SR1") || RadarA.Name.StartsWith("SR2"))
            {
                if (RadarB.Name.StartsWith("COW1") || RadarB.Name.StartsWith("SR1") || RadarB.Name.StartsWith("SR2"))
                {
                    FillR = 0.1f;
                    FillG = 0.7f;
                    FillB = 1f;
                }
                else
                {
                    FillR = 1f;
                    FillG = 0.7f;
                    FillB = 0.1f;
                }
            }
            else
            {
                FillR = 1f;
                FillG = 0.7f;
                FillB = 0.1f;
            }

        }

        /// <summary>
        /// Generates the polygon used for rendering the region
        /// </summary>
        public void GenerateGeometry()
        {
            //Calculate crossing angle
            double CrossingAngle = App.DualDoppler_BeamCrossingAngle;

            //Create utility geodetic calculator
            GeodeticCalculator calculator = new GeodeticCalculator();

            //Create radar coordinates
            GlobalCoordinates RadarCoordinatesA = new GlobalCoordinates(new Angle((double)RadarA.Latitude), new Angle((double)RadarA.Longitude));
            // Every later distance and bearing is measured on the WGS84 ellipsoid from these two
            // positions, built from each radar's Latitude and Longitude as doubles.
            GlobalCoordinates RadarCoordinatesB = new GlobalCoordinates(new Angle((double)RadarB.Latitude), new Angle((double)RadarB.Longitude));

            //Calculate geodetic curve between radars
            GeodeticCurve CurveBetweenRadars = calculator.CalculateGeodeticCurve(Ellipsoid.WGS84, RadarCoordinatesA, RadarCoordinatesB);
            
            //Get midpoint
            GlobalCoordinates Midpoint = calculator.CalculateEndingGlobalCoordinates(Ellipsoid.WGS84, RadarCoordinatesA, new Angle(CurveBetweenRadars.Azimuth.Degrees), CurveBetweenRadars.EllipsoidalDistance / 2);

            //Calculate the 4 limiting points on the crossing curve
            GlobalCoordinates P1LimitPoint;
            GlobalCoordinates P2LimitPoint;
            GlobalCoordinates P3LimitPoint;
            GlobalCoordinates P4LimitPoint;                    
            GlobalCoordinates CurPoint = new GlobalCoordinates();

            // Radars more than 300 km apart get no new geometry: the method returns here, and any
            // shapes from an earlier call stay in place.
            var distance = CurveBetweenRadars.EllipsoidalDistance;
            if (distance > 300 * 1000)
            {
                return;
            }

            // lons/lats collect the boundary of the first lobe and lons2/lats2 that of the second;
            // each list ends up with 2000 points.
            List<double> lons = new List<double>();
            List<double> lats = new List<double>();
            List<double> lons2 = new List<double>();
            List<double> lats2 = new List<double>();

            // bestDif holds the angular error of the previous trial point. It starts at infinity,
            // so the first step of the first search never turns round.
            double bestDif = double.PositiveInfinity;

            {
                // Each of the four blocks walks along the perpendicular bisector of the baseline
                // from Midpoint, starting with 10 km steps. Whenever the bearing error seen from
                // radar A grows, the walk turns round and the step halves. It stops once the step
                // drops below 1 m, since 10000 m halved 14 times is about 0.6 m. CurPoint keeps
                // the last point tried.
                double Distance = 10000;
                double ddir = 1;
                double last = ddir;
                double ddist = 0;
                // Worked example: radar B due east of A (azimuth 90), crossing angle 30, and h
                // equal to half the baseline. This search goes north for bearing 75 from A. That
                // gives base angles of 15 and beams meeting at 150, so P1 lies about 0.27h (h
                // times tan 15) north of the midpoint.
                double TargetAngle = AngleMath.BoundAngle(CurveBetweenRadars.Azimuth.Degrees - CrossingAngle / 2.0);
                while (Distance >= 1)
                {
                    // The trial point lies ddist metres from Midpoint along bearing azimuth minus
                    // 90, which is one side of the bisector.
                    CurPoint = calculator.CalculateEndingGlobalCoordinates(Ellipsoid.WGS84, Midpoint, new Angle(CurveBetweenRadars.Azimuth.Degrees - 90), ddist);
                    // The error is the azimuthal separation between the bearing from radar A to
                    // the trial point and the target bearing.
                    double CurCalculatedAngle = calculator.CalculateGeodeticCurve(Ellipsoid.WGS84, RadarCoordinatesA, CurPoint).Azimuth.Degrees;
                    //Check closest
                    double cloverage = AngleMath.GetAzimuthalSeparation(CurCalculatedAngle, TargetAngle);
                    // A larger error than the last step means the walk has passed the target, so
                    // it turns back; the change of direction then triggers the halving below.
                    if (cloverage > bestDif)
                    {
                        ddir = ddir * -1;
                    }                    
                    if (ddir != last)
                    {
                        Distance = Distance / 2;
                    }
                    ddist = ddist + (Distance * ddir);
                    last = ddir;
                    bestDif = cloverage;
                }
                P1LimitPoint = new GlobalCoordinates(CurPoint.Latitude.Degrees, CurPoint.Longitude.Degrees);
            }

            {
                double Distance = 10000; //Start off with a 10km distance step.
                double ddir = 1;
                double last = ddir;
                double ddist = 0;
                // This search goes the other way along the bisector (azimuth plus 90). In the
                // example it looks for bearing 165, meaning base angles of 75 and beams meeting at
                // exactly 30, so P2 is about 3.73h (h times tan 75) on that side.
                double TargetAngle = AngleMath.BoundAngle(CurveBetweenRadars.Azimuth.Degrees + (90 - CrossingAngle / 2.0));
                while (Distance >= 1)
                {
                    CurPoint = calculator.CalculateEndingGlobalCoordinates(Ellipsoid.WGS84, Midpoint, new Angle(CurveBetweenRadars.Azimuth.Degrees + 90), ddist);
                    double CurCalculatedAngle = calculator.CalculateGeodeticCurve(Ellipsoid.WGS84, RadarCoordinatesA, CurPoint).Azimuth.Degrees;                                        
                    //Check closest
                    double cloverage = AngleMath.GetAzimuthalSeparation(CurCalculatedAngle, TargetAngle);
                    if (cloverage > bestDif)
                    {
                        ddir = ddir * -1;
                    }
                    if (ddir != last)
                    {
                        Distance = Distance / 2;
                    }
                    ddist = ddist + (Distance * ddir);
                    last = ddir;
                    bestDif = cloverage;
                }
                P2LimitPoint = new GlobalCoordinates(CurPoint.Latitude.Degrees, CurPoint.Longitude.Degrees);
            }

            {
                double Distance = 10000;
                double ddir = 1;
                double last = ddir;
                double ddist = 0;
                // P3 is the near point on P2's side, where the beams meet at 180 minus the
                // crossing angle; in the example it is 0.27h from the midpoint.
                double TargetAngle = AngleMath.BoundAngle(CurveBetweenRadars.Azimuth.Degrees + CrossingAngle / 2.0);
                while (Distance >=1)
                {
                    CurPoint = calculator.CalculateEndingGlobalCoordinates(Ellipsoid.WGS84, Midpoint, new Angle(CurveBetweenRadars.Azimuth.Degrees + 90), ddist);
                    double CurCalculatedAngle = calculator.CalculateGeodeticCurve(Ellipsoid.WGS84, RadarCoordinatesA, CurPoint).Azimuth.Degrees;                    
                    //Check closest
                    double cloverage = AngleMath.GetAzimuthalSeparation(CurCalculatedAngle, TargetAngle);
                    if(cloverage>bestDif)
                    {
                        ddir = ddir * -1;
                    }
                    if (ddir != last)
                    {
                        Distance = Distance / 2;
                    }
                    ddist = ddist + (Distance * ddir);
                    last = ddir;
                    bestDif = cloverage;
                }
                P3LimitPoint = new GlobalCoordinates(CurPoint.Latitude.Degrees, CurPoint.Longitude.Degrees);
            }

            {
                double Distance = 10000;
                double ddir = 1;
                double last = ddir;
                double ddist = 0;
                // P4 is the far point on P1's side, where the beams meet at the crossing angle; in
                // the example it is 3.73h from the midpoint.
                double TargetAngle = AngleMath.BoundAngle(CurveBetweenRadars.Azimuth.Degrees - (90 - CrossingAngle / 2.0));
                while (Distance >= 1)
                {
                    CurPoint = calculator.CalculateEndingGlobalCoordinates(Ellipsoid.WGS84, Midpoint, new Angle(CurveBetweenRadars.Azimuth.Degrees - 90), ddist);
                    double CurCalculatedAngle = calculator.CalculateGeodeticCurve(Ellipsoid.WGS84, RadarCoordinatesA, CurPoint).Azimuth.Degrees;
                    //Check closest
                    double cloverage = AngleMath.GetAzimuthalSeparation(CurCalculatedAngle, TargetAngle);
                    if (cloverage > bestDif)
                    {
                        ddir = ddir * -1;
                    }
                    if (ddir != last)
                    {
                        Distance = Distance / 2;
                    }
                    ddist = ddist + (Distance * ddir);
                    last = ddir;
                    bestDif = cloverage;
                }
                P4LimitPoint = new GlobalCoordinates(CurPoint.Latitude.Degrees, CurPoint.Longitude.Degrees);
            }

            GlobalCoordinates InterceptBetweenPointsOutside;
            GlobalCoordinates InterceptBetweenPointsCenter;
            {
                // In the example P1 and P2 are 4h apart. Walking 2h from P1 toward P2's side ends
                // 1.73h on that side, which is h divided by tan 30. That point is the centre of
                // the circle through both radars on which the beams meet at 30, and its radius is
                // 2h.
                double HalfLength = calculator.CalculateGeodeticCurve(Ellipsoid.WGS84, P1LimitPoint, P2LimitPoint).EllipsoidalDistance / 2;
                InterceptBetweenPointsOutside = calculator.CalculateEndingGlobalCoordinates(Ellipsoid.WGS84, P1LimitPoint, new Angle(CurveBetweenRadars.Azimuth.Degrees + 90), HalfLength);
                HalfLength = calculator.CalculateGeodeticCurve(Ellipsoid.WGS84, P4LimitPoint, P3LimitPoint).EllipsoidalDistance / 2;
                // The same construction from P3 toward P4 gives the matching circle centre on P1's
                // side.
                InterceptBetweenPointsCenter = calculator.CalculateEndingGlobalCoordinates(Ellipsoid.WGS84, P3LimitPoint, new Angle(CurveBetweenRadars.Azimuth.Degrees - 90), HalfLength);
            }

            //Calculate curve A
            GeodeticCurve CurveA = calculator.CalculateGeodeticCurve(Ellipsoid.WGS84, InterceptBetweenPointsOutside, RadarCoordinatesB);
            GeodeticCurve CurveB = calculator.CalculateGeodeticCurve(Ellipsoid.WGS84, InterceptBetweenPointsOutside, RadarCoordinatesA);
            // The sweep runs clockwise from the bearing to B to the bearing to A. In the example
            // these bearings from the first centre are 30 and 330, so the sweep is 300 degrees.
            // That is the long arc through P2, which forms the far boundary of the lobe on that
            // side.
            double CurveArc = AngleMath.GetClockwiseAzimuthalSeparation(CurveA.Azimuth.Degrees, CurveB.Azimuth.Degrees);
            int Resolution = 1000;
            double DOmega = CurveArc / Resolution;
            double CurrentBearing = CurveA.Azimuth.Degrees + DOmega;
            // Both radars lie on the circle, so the two distances are close and DDistance spreads
            // any difference evenly along the arc.
            double DDistance = (CurveB.EllipsoidalDistance - CurveA.EllipsoidalDistance) / Resolution;
            // Points are inserted at the front, so the finished list runs from radar A along the
            // arc to radar B: index 0 is A, indices 1 to 999 are arc points and index 1000 is B.
            lons.Insert(0, RadarCoordinatesB.Longitude.Degrees);
            lats.Insert(0, RadarCoordinatesB.Latitude.Degrees);
            // i runs from 1 to 999, so the sweep stops one step short of the bearing to A, and the
            // radars themselves are added separately.
            for (int i = 1; i < Resolution; i++)
            {
                GlobalCoordinates CurCoordinate = calculator.CalculateEndingGlobalCoordinates(Ellipsoid.WGS84, InterceptBetweenPointsOutside, new Angle(CurrentBearing), CurveA.EllipsoidalDistance + (DDistance * i));
                lons.Insert(0, CurCoordinate.Longitude.Degrees);
                lats.Insert(0, CurCoordinate.Latitude.Degrees);
                CurrentBearing = CurrentBearing + DOmega;
            }
            lons.Insert(0, RadarCoordinatesA.Longitude.Degrees);
            lats.Insert(0, RadarCoordinatesA.Latitude.Degrees);

            //Calculate curve C
            CurveA = calculator.CalculateGeodeticCurve(Ellipsoid.WGS84, InterceptBetweenPointsCenter, RadarCoordinatesB);
            CurveB = calculator.CalculateGeodeticCurve(Ellipsoid.WGS84, InterceptBetweenPointsCenter, RadarCoordinatesA);
            // Around the second centre the bearings to B and A are 150 and 210, so the clockwise
            // sweep is only 60 degrees. This short arc bulges onto P2's side of the baseline. It
            // cuts off the zone next to the baseline where the beams meet at more than 180 minus
            // the crossing angle.
            CurveArc = AngleMath.GetClockwiseAzimuthalSeparation(CurveA.Azimuth.Degrees, CurveB.Azimuth.Degrees);
            Resolution = 1000;
            DOmega = (CurveArc / Resolution);
            CurrentBearing = CurveA.Azimuth.Degrees + DOmega;
            DDistance = (CurveB.EllipsoidalDistance - CurveA.EllipsoidalDistance) / Resolution;
            // These 999 points are appended from near B to near A, so the boundary closes back to
            // index 0 at radar A; lons then holds 2000 points.
            for (int i = 1; i < Resolution; i++)
            {
                GlobalCoordinates CurCoordinate = calculator.CalculateEndingGlobalCoordinates(Ellipsoid.WGS84, InterceptBetweenPointsCenter, new Angle(CurrentBearing), CurveA.EllipsoidalDistance + (DDistance * i));
                lons.Add(CurCoordinate.Longitude.Degrees);
                lats.Add(CurCoordinate.Latitude.Degrees);
                CurrentBearing = CurrentBearing + DOmega;
            }


            CurveA = calculator.CalculateGeodeticCurve(Ellipsoid.WGS84, InterceptBetweenPointsCenter, RadarCoordinatesB);
            CurveB = calculator.CalculateGeodeticCurve(Ellipsoid.WGS84, InterceptBetweenPointsCenter, RadarCoordinatesA);
            // The second lobe reverses each sweep, going clockwise from the bearing to A to the
            // bearing to B. Around the second centre this gives a 300-degree long arc on P1's
            // side.
            CurveArc = AngleMath.GetClockwiseAzimuthalSeparation(CurveB.Azimuth.Degrees, CurveA.Azimuth.Degrees);
            Resolution = 1000;
            DOmega = (CurveArc / (double)Resolution);
            CurrentBearing = CurveB.Azimuth.Degrees + DOmega;
            DDistance = (CurveA.EllipsoidalDistance - CurveB.EllipsoidalDistance) / Resolution;
            // Built the same way with the radars swapped: index 0 is B, index 1000 is A, and the
            // appended short arc runs from near A back to near B.
            lons2.Insert(0, RadarCoordinatesA.Longitude.Degrees);
            lats2.Insert(0, RadarCoordinatesA.Latitude.Degrees);
            for (int i = 1; i < Resolution; i++)
            {
                GlobalCoordinates CurCoordinate = calculator.CalculateEndingGlobalCoordinates(Ellipsoid.WGS84, InterceptBetweenPointsCenter, new Angle(CurrentBearing), CurveB.EllipsoidalDistance + (DDistance * i));
                lons2.Insert(0, CurCoordinate.Longitude.Degrees);
                lats2.Insert(0, CurCoordinate.Latitude.Degrees);
                CurrentBearing = CurrentBearing + DOmega;
            }
            lons2.Insert(0, RadarCoordinatesB.Longitude.Degrees);
            lats2.Insert(0, RadarCoordinatesB.Latitude.Degrees);

            //Calculate curve C
            CurveA = calculator.CalculateGeodeticCurve(Ellipsoid.WGS84, InterceptBetweenPointsOutside, RadarCoordinatesB);
            CurveB = calculator.CalculateGeodeticCurve(Ellipsoid.WGS84, InterceptBetweenPointsOutside, RadarCoordinatesA);
            // In the example the bearings from the first centre to A and B are 330 and 30, so this
            // is the 60-degree short arc bulging onto P1's side.
            CurveArc = AngleMath.GetClockwiseAzimuthalSeparation(CurveB.Azimuth.Degrees, CurveA.Azimuth.Degrees);
            Resolution = 1000;
            DOmega = (CurveArc / Resolution);
            CurrentBearing = CurveB.Azimuth.Degrees + DOmega;
            DDistance = (CurveA.EllipsoidalDistance - CurveB.EllipsoidalDistance) / Resolution;
            for (int i = 1; i < Resolution; i++)
            {
                GlobalCoordinates CurCoordinate = calculator.CalculateEndingGlobalCoordinates(Ellipsoid.WGS84, InterceptBetweenPointsOutside, new Angle(CurrentBearing), CurveB.EllipsoidalDistance + (DDistance * i));
                lons2.Add(CurCoordinate.Longitude.Degrees);
                lats2.Add(CurCoordinate.Latitude.Degrees);
                CurrentBearing = CurrentBearing + DOmega;
            }

            //Calculates lat/lon geometry
            int[] CrossBeam1Lat = new int[Resolution * 2];
            int[] CrossBeam1Lon = new int[Resolution * 2];
            int[] CrossBeam2Lat = new int[Resolution * 2];
            int[] CrossBeam2Lon = new int[Resolution * 2];
            int[] Alt = new int[Resolution * 2];
            // Both lobes have exactly Resolution times two points, so one loop fills all four
            // arrays. Degrees are multiplied by fixed factors and truncated to integers before
            // being handed to GISGeometry.
            for (int i = 0; i < lons.Count; i++)
            {
                CrossBeam1Lat[i] = (int)(lats[i] * 23860929.422222223);
                CrossBeam2Lat[i] = (int)(lats2[i] * 23860929.422222223);
                CrossBeam1Lon[i] = (int)(lons[i] * 11930464.711111112);
                CrossBeam2Lon[i] = (int)(lons2[i] * 11930464.711111112);
            }
            // Line list: segment i joins vertex i to vertex i plus 1, and the last segment joins
            // 1999 back to 0 to close the loop. The 2000 segments take 4000 indices.
            int[] CrossIndicesLines = new int[Resolution * 4];
            for (int i = 0; i < Resolution * 2; i++)
            {
                int next = i + 1;
                if (next >= Resolution * 2)
                {
                    next = 0;
                }
                CrossIndicesLines[i * 2] = i;
                CrossIndicesLines[i * 2 + 1] = next;
            }
            // The 2000 triangles ladder across each lobe, joining vertex i on the first arc with
            // vertices 2000 minus i and 1999 minus i on the other. The first triangle (0, 1999, 1)
            // caps the end at index 0, and the last (1001, 1000, 999) caps the end at index 1000.
            int[] CrossIndicesTriangles = new int[Resolution * 2 * 3];
            CrossIndicesTriangles[0] = 0;
            CrossIndicesTriangles[1] = (Resolution * 2) - 1;
            CrossIndicesTriangles[2] = 1;
            CrossIndicesTriangles[CrossIndicesTriangles.Length - 3] = Resolution + 1;
            CrossIndicesTriangles[CrossIndicesTriangles.Length - 2] = Resolution ;
            CrossIndicesTriangles[CrossIndicesTriangles.Length - 1] = Resolution - 1;
            // For i = 1 the pair written at slots 9 to 14 is (1, 1999, 1998) and (1, 1998, 2). The
            // last i, 998, ends at slot 5996, just before the closing triangle at 5997.
            for (int i = 1; i < Resolution - 1; i++)
            {
                CrossIndicesTriangles[3 + (i * 6) + 0] = i;
                CrossIndicesTriangles[3 + (i * 6) + 1] = (Resolution * 2) - 1 - (i - 1);
                CrossIndicesTriangles[3 + (i * 6) + 2] = (Resolution * 2) - 1 - i;
                CrossIndicesTriangles[3 + (i * 6) + 3] = i;
                CrossIndicesTriangles[3 + (i * 6) + 4] = (Resolution * 2) - 1 - i;
                CrossIndicesTriangles[3 + (i * 6) + 5] = i + 1;

            }
            // Both lobes share the same index arrays, which works because their vertex lists have
            // the same length and the same layout.
            GISGeometry NewOutline1 = new GISGeometry(GISTopology.Lines, IndexBitWidth.int32, CrossBeam1Lat, CrossBeam1Lon, Alt, CrossIndicesLines);
            GISGeometry NewFill1 = new GISGeometry(GISTopology.Triangles, IndexBitWidth.int32, CrossBeam1Lat, CrossBeam1Lon, Alt, CrossIndicesTriangles);
            GISGeometry NewOutline2 = new GISGeometry(GISTopology.Lines, IndexBitWidth.int32, CrossBeam2Lat, CrossBeam2Lon, Alt, CrossIndicesLines);
            GISGeometry NewFill2 = new GISGeometry(GISTopology.Triangles, IndexBitWidth.int32, CrossBeam2Lat, CrossBeam2Lon, Alt, CrossIndicesTriangles);

            //Swap in new geometry and dispose of old
            GISGeometry OldCrossGeometry = RightOutline;
            GISGeometry OldCrossFillGeometry = RightFill;
            GISGeometry OldCrossGeometry2 = LeftOutline;
            GISGeometry OldCrossFillGeometry2 = LeftFill;
            // The new shapes are stored in the fields before the old ones are disposed, so after
            // this method the fields do not refer to disposed geometry.
            RightOutline = NewOutline1;
            RightFill = NewFill1;
            LeftOutline = NewOutline2;
            LeftFill = NewFill2;

            // Disposes each replaced shape that existed; on the first call all four are null and
            // nothing is disposed.
            new List<GISGeometry>(new GISGeometry[] { OldCrossGeometry, OldCrossFillGeometry, OldCrossGeometry2, OldCrossFillGeometry2 }).ForEach(x => { if (x != null) { x.Dispose(); } });
            GC.Collect();
        }



        /// <summary>
        /// Compares by reference, so a different DeployedRadar object with the same name does not
        /// match.
        /// </summary>
        public bool UsesRadar(DeployedRadar r)
        {
            return r == RadarA || r == RadarB;
        }
    }
}
