/*
 * Turns the mouse position over a render surface into a readout of radar metadata, beam geometry
 * and the data value under the cursor, with one routine for each layer kind: georeferenced PPI,
 * RHI, airborne vertical sweep, tangential grid and projected grid. Each routine converts the
 * client point to spatial coordinates through the moused surface's viewport and fills the header
 * labels first. It then resolves a ray and gate, or a grid cell, and either fills or blanks the
 * per-beam labels. Mouse handlers keep MousedRenderSurface current and pass events on to Tool. The
 * public update methods post their work to the UI dispatcher, where the _Threadsafe counterparts
 * change the controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GURU.Core;
using GURU2.DirectX;
using GURU2.Rendering;
using GURU2.Data;
using GURU2.Tools;
using GURU2.GIS;
using GURU2.Data.DataSources;
using GURU2.Utilities;
using GURU2.Settings;
using GURU2.Structures.KML;
using System.Linq;
using System.Windows.Media.Animation;
using System.Windows.Forms;
using SlimDX;
using GURU2.Geometry;
using GURU2.Data.Playback;
using Gavaghan.Geodesy;

namespace GURU2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window, GURUApplication
    {
        /// <summary>
        /// Expects MousedRenderSurface to be set and to show this PPI, since the product name and
        /// viewport come from it. The cursor becomes a longitude/latitude, then an azimuth from the
        /// radar, then a ray. The beam range to the cursor gives a gate, and the geometry is then
        /// recomputed at that gate.
        /// </summary>
        private void UpdateDataExplorerGPPI(RadarVolume rv, Cut c, GeoreferencedPPI ppi, System.Windows.Point MousePosition)
        {
            // prod indexes the per-ray NyquistVelocity, UnambiguousRange and Moments arrays. It is
            // computed before the Products check, but those arrays are indexed only inside the
            // branches guarded by ppi.Products.Contains.
            int prod = ppi.GetProductCode(MousedRenderSurface.Product);

            GeodeticCalculator gc = new GeodeticCalculator();
            GlobalCoordinates rcoords = new GlobalCoordinates(ppi.RadarInfo.Latitude, ppi.RadarInfo.Longitude);

            double[] spatial = MousedRenderSurface.viewport.ClientToSpatial(DatasetLayerType.GeoPPI, MousedRenderSurface.GetClientSize(), MousePosition);
            // GlobalCoordinates takes latitude first, so spatial[1] is the latitude and spatial[0]
            // the longitude.
            GlobalCoordinates tcoords = new GlobalCoordinates(spatial[1], spatial[0]);

            // Frequency is in Hz and shown in GHz, with one decimal above 10 GHz and two
            // otherwise. For example, 9.41e9 gives "9.41 GHz" and 3.5e10 gives "35.0 GHz".
            string decimalf = "00";
            if (ppi.RadarInfo.Frequency > 1e10) decimalf = "0";
            // A WPF Label treats a single underscore as an access-key marker, so underscores are
            // doubled to show literally.
            LblRadar.Content = ppi.RadarInfo.Name.Replace("_", "__");
            LblFreq.Content = (ppi.RadarInfo.Frequency / 1e9).ToString("0." + decimalf) + " GHz (" + ppi.RadarInfo.Band + ")";
            // The shown altitude is the site altitude plus the antenna height above ground.
            LblRadarAlt.Content = (ppi.RadarInfo.AltitudeMSL + ppi.RadarInfo.AntennaHeightAGL).ToString("0.0") + " m";
            LblRadarLat.Content = ppi.RadarInfo.Latitude.ToString("0.000000");
            LblRadarLon.Content = ppi.RadarInfo.Longitude.ToString("0.000000");

            // In .NET custom formats "/" and ":" are the current culture's date and time
            // separators, and the quoted parts add a literal space and a literal Z.
            LblVolumeTime.Content = rv.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
            LblScanType.Content = "PPI " + ppi.FixedTiltAngle.ToString("0.00") + "°";
            LblSweepTime.Content = ppi.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
            LblSweep.Content = ppi.Index.ToString();
            LblCut.Content = c.Index.ToString();

            // The great-circle azimuth from radar to cursor, in degrees, picks the ray. A ray of
            // -1 means no ray matched, and every beam label is then blanked in the final else.
            double ang = Haversine.GetGreatCircleAzimuth(rcoords.Latitude.Degrees, rcoords.Longitude.Degrees, tcoords.Latitude.Degrees, tcoords.Longitude.Degrees);
            int ray = ppi.GetRay(ang);
            LblAngle.Content = ang.ToString("0.00") + "°";

            if (ray != -1)
            {
                // GeometryFromTarget takes the same longitude/latitude order as spatial. Its slant
                // BeamRange selects the gate, and -1 means no gate matched.
                BeamGeometry geo = ppi.GeometryFromTarget(spatial[0], spatial[1]);
                int gate = ppi.Rays[ray].GetGateIndex((float)geo.BeamRange, true);

                if (gate != -1)
                {
                    // The range is snapped to the gate's own range, so range and heights describe
                    // the sampled gate rather than the exact cursor point.
                    double rng = ppi.Rays[ray].GetGateRange(gate);
                    string srng = rng.ToString("0.00") + " m";
                    // Above 10 km the text switches to kilometres. For example, 12345.6 m gives
                    // "12.35 km" and 9000 m stays "9000.00 m". The same rule is used for both
                    // heights below.
                    if (rng > 10000) srng = (rng / 1000).ToString("0.00") + " km";

                    // The geometry is rebuilt from the ray's own azimuth and elevation at the
                    // snapped range. EffectiveAngle and the heights therefore belong to the gate,
                    // replacing the cursor-based geometry.
                    geo = ppi.GeometryToTarget(ppi.Rays[ray].Azimuth, ppi.Rays[ray].Elevation, rng);
                    double doARL = geo.BeamHeightARL;
                    string oARL = doARL.ToString("0.00") + " m";
                    if (doARL > 10000)
                        oARL = (doARL / 1000).ToString("0.00") + " km";

                    double doASL = geo.BeamHeightASL;
                    string oASL = doASL.ToString("0.00") + " m";
                    if (doASL > 10000)
                        oASL = (doASL / 1000).ToString("0.00") + " km";

                    LblBeamTime.Content = ppi.Rays[ray].Time.ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
                    LblRay.Content = ray.ToString();
                    LblAzimuth.Content = ppi.Rays[ray].Azimuth.ToString("0.00") + "°";
                    // LblTilt shows the ray's raw elevation, while LblCorrTilt shows the effective
                    // angle computed by the beam geometry.
                    LblTilt.Content = ppi.Rays[ray].RawElevation.ToString("0.00") + "°";
                    LblCorrTilt.Content = geo.EffectiveAngle.ToString("0.00") + "°";
                    // The sweep may not carry the product shown on the surface. In that case prod
                    // cannot index these arrays, so the labels are blanked instead.
                    if (ppi.Products.Contains(MousedRenderSurface.Product))
                    {
                        LblNyquist.Content = ppi.Rays[ray].NyquistVelocity[prod].ToString("0.00") + " m/s";
                        // UnambiguousRange is divided by 1000 and labelled km.
                        LblUnambRange.Content = (ppi.Rays[ray].UnambiguousRange[prod] / 1000).ToString("0.00") + " km";
                    }
                    else
                    {
                        LblNyquist.Content = "";
                        LblUnambRange.Content = "";
                    }
                    // gate is assigned as an int, and the Label renders it through ToString.
                    LblGate.Content = gate;
                    LblRange.Content = srng;
                    LblARL.Content = oARL;
                    LblASL.Content = oASL;
                    if (ppi.Products.Contains(MousedRenderSurface.Product))
                    {
                        LblLblValue.Content = MousedRenderSurface.Product.Replace("_", "__") + " Value";
                        // NaN is shown as "RF" and negative infinity as "ND". Any other value gets
                        // two decimals plus the unit stored in Units under the product name.
                        if (float.IsNaN(ppi.Rays[ray].Moments[prod][gate])) LblValue.Content = "RF";
                        else if (float.IsNegativeInfinity(ppi.Rays[ray].Moments[prod][gate])) LblValue.Content = "ND";
                        else LblValue.Content = ppi.Rays[ray].Moments[prod][gate].ToString("0.00") + " " + ppi.Units[MousedRenderSurface.Product];
                    }
                    else
                    {
                        LblValue.Content = "";
                    }
                }
                else
                {
                    // The cursor is on a ray but has no matching gate. Only the per-beam labels
                    // are blanked; the radar and sweep header labels set above stay filled.
                    LblBeamTime.Content = "";
                    LblRay.Content = "";
                    LblAzimuth.Content = "";
                    LblTilt.Content = "";
                    LblCorrTilt.Content = "";
                    LblNyquist.Content = "";
                    LblUnambRange.Content = "";
                    LblGate.Content = "";
                    LblRange.Content = "";
                    LblARL.Content = "";
                    LblASL.Content = "";
                    LblLblValue.Content = "";
                    LblValue.Content = "";
                }
            }
            else
            {
                // No ray covers the azimuth, so the per-beam labels are blanked in the same way.
                LblBeamTime.Content = "";
                LblRay.Content = "";
                LblAzimuth.Content = "";
                LblTilt.Content = "";
                LblCorrTilt.Content = "";
                LblNyquist.Content = "";
                LblUnambRange.Content = "";
                LblGate.Content = "";
                LblRange.Content = "";
                LblARL.Content = "";
                LblASL.Content = "";
                LblLblValue.Content = "";
                LblValue.Content = "";
            }
        }

        /// <summary>
        /// Follows the PPI routine, but for an RHI shown in a plane. The spatial pair is printed as
        /// X/Y metres, the ray comes from the geometry's emitter angle, and LblCoordinates is
        /// filled as well.
        /// </summary>
        private void UpdateDataExplorerGRHI(RadarVolume rv, Cut c, RHI rhi, System.Windows.Point MousePosition)
        {
            int prod = rhi.GetProductCode(MousedRenderSurface.Product);

            GeodeticCalculator gc = new GeodeticCalculator();
            GlobalCoordinates rcoords = new GlobalCoordinates(rhi.RadarInfo.Latitude, rhi.RadarInfo.Longitude);

            double[] spatial = MousedRenderSurface.viewport.ClientToSpatial(DatasetLayerType.GeoRHI, MousedRenderSurface.GetClientSize(), MousePosition);
            GlobalCoordinates tcoords = new GlobalCoordinates(spatial[1], spatial[0]);

            string decimalf = "00";
            if (rhi.RadarInfo.Frequency > 1e10) decimalf = "0";
            LblRadar.Content = rhi.RadarInfo.Name.Replace("_", "__");
            LblFreq.Content = (rhi.RadarInfo.Frequency / 1e9).ToString("0." + decimalf) + " GHz (" + rhi.RadarInfo.Band + ")";
            LblRadarAlt.Content = (rhi.RadarInfo.AltitudeMSL + rhi.RadarInfo.AntennaHeightAGL).ToString("0.0") + " m";
            LblRadarLat.Content = rhi.RadarInfo.Latitude.ToString("0.000000");
            LblRadarLon.Content = rhi.RadarInfo.Longitude.ToString("0.000000");

            LblVolumeTime.Content = rv.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
            LblScanType.Content = "RHI " + rhi.FixedTiltAngle.ToString("0.00") + "°";
            LblSweepTime.Content = rhi.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
            LblSweep.Content = rhi.Index.ToString();
            LblCut.Content = c.Index.ToString();

            BeamGeometry geo = rhi.GeometryFromTarget(spatial[0], spatial[1]);
            // When the cursor has no beam geometry, the method returns after filling the header.
            // LblCoordinates, LblAngle and the per-beam labels then keep whatever the previous
            // call wrote.
            if (geo == null) return;

            // The ray is looked up by the emitter angle from the geometry, not by a great-circle
            // azimuth as in the PPI routine.
            double ang = geo.EmitterAngle;
            int ray = rhi.GetRay(ang);

            double divi = 1;
            string cor = "m";

            // If either coordinate exceeds 10000, both are shown in km. For example, (12000, 500)
            // gives "X 12.00km / Y 0.50km". The test is ">", so negative coordinates never switch
            // the unit.
            if (spatial[0] > 10000 || spatial[1] > 10000)
            {
                divi = 1000;
                cor = "km";
            }

            LblCoordinates.Content = "X " + (spatial[0] / divi).ToString("0.00") + cor + " / Y " + (spatial[1] / divi).ToString("0.00") + cor;

            LblAngle.Content = ang.ToString("0.00") + "°";

            if (ray != -1)
            {
                geo = rhi.GeometryFromTarget(spatial[0], spatial[1]);
                // The slant range from the cursor's geometry picks the gate along the ray, and -1
                // sends control to the blanking branch.
                int gate = rhi.Rays[ray].GetGateIndex((float)geo.BeamRange, true);

                if (gate != -1)
                {
                    double rng = rhi.Rays[ray].GetGateRange(gate);
                    string srng = rng.ToString("0.00") + " m";
                    if (rng > 10000) srng = (rng / 1000).ToString("0.00") + " km";

                    // The sweep's FixedTiltAngle fills the first argument, where the PPI routine
                    // passes the ray's azimuth, and the ray's raw elevation fills the second.
                    // Heights are evaluated at the snapped gate range.
                    geo = rhi.GeometryToTarget(rhi.FixedTiltAngle, rhi.Rays[ray].RawElevation, rng);

                    double doARL = geo.BeamHeightARL;
                    string oARL = doARL.ToString("0.00") + " m";
                    if (doARL > 10000)
                        oARL = (doARL / 1000).ToString("0.00") + " km";

                    double doASL = geo.BeamHeightASL;
                    string oASL = doASL.ToString("0.00") + " m";
                    if (doASL > 10000)
                        oASL = (doASL / 1000).ToString("0.00") + " km";

                    LblBeamTime.Content = rhi.Rays[ray].Time.ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
                    LblRay.Content = ray.ToString();
                    LblAzimuth.Content = rhi.Rays[ray].Azimuth.ToString("0.00") + "°";
                    LblTilt.Content = rhi.Rays[ray].RawElevation.ToString("0.00") + "°";
                    LblCorrTilt.Content = geo.EffectiveAngle.ToString("0.00") + "°";
                    if (rhi.Products.Contains(MousedRenderSurface.Product))
                    {
                        LblNyquist.Content = rhi.Rays[ray].NyquistVelocity[prod].ToString("0.00") + " m/s";
                        LblUnambRange.Content = (rhi.Rays[ray].UnambiguousRange[prod] / 1000).ToString("0.00") + " km";
                    }
                    else
                    {
                        LblNyquist.Content = "";
                        LblUnambRange.Content = "";
                    }
                    LblGate.Content = gate;
                    LblRange.Content = srng;
                    LblARL.Content = oARL;
                    LblASL.Content = oASL;
                    if (rhi.Products.Contains(MousedRenderSurface.Product))
                    {
                        LblLblValue.Content = MousedRenderSurface.Product.Replace("_", "__") + " Value";
                        if (float.IsNaN(rhi.Rays[ray].Moments[prod][gate])) LblValue.Content = "RF";
                        else if (float.IsNegativeInfinity(rhi.Rays[ray].Moments[prod][gate])) LblValue.Content = "ND";
                        else LblValue.Content = rhi.Rays[ray].Moments[prod][gate].ToString("0.00") + " " + rhi.Units[MousedRenderSurface.Product];
                    }
                    else
                    {
                        LblValue.Content = "";
                    }
                }
                else
                {
                    LblBeamTime.Content = "";
                    LblRay.Content = "";
                    LblAzimuth.Content = "";
                    LblTilt.Content = "";
                    LblCorrTilt.Content = "";
                    LblNyquist.Content = "";
                    LblUnambRange.Content = "";
                    LblGate.Content = "";
                    LblRange.Content = "";
                    LblARL.Content = "";
                    LblASL.Content = "";
                    LblLblValue.Content = "";
                    LblValue.Content = "";
                }
            }
            else
            {
                LblBeamTime.Content = "";
                LblRay.Content = "";
                LblAzimuth.Content = "";
                LblTilt.Content = "";
                LblCorrTilt.Content = "";
                LblNyquist.Content = "";
                LblUnambRange.Content = "";
                LblGate.Content = "";
                LblRange.Content = "";
                LblARL.Content = "";
                LblASL.Content = "";
                LblLblValue.Content = "";
                LblValue.Content = "";
            }
        }

        /// <summary>
        /// Handles an airborne vertical sweep. The radar position is read from each ray rather than
        /// from RadarInfo, so the radar altitude, latitude and longitude labels are filled only
        /// once a ray and gate match, and are blanked otherwise. The header sets no radar position.
        /// </summary>
        private void UpdateDataExplorerAIR(RadarVolume rv, Cut c, AirborneVerticalSweep rhi, System.Windows.Point MousePosition)
        {
            int prod = rhi.GetProductCode(MousedRenderSurface.Product);

            GeodeticCalculator gc = new GeodeticCalculator();
            GlobalCoordinates rcoords = new GlobalCoordinates(rhi.RadarInfo.Latitude, rhi.RadarInfo.Longitude);

            double[] spatial = MousedRenderSurface.viewport.ClientToSpatial(DatasetLayerType.AirborneVertical, MousedRenderSurface.GetClientSize(), MousePosition);

            string decimalf = "00";
            if (rhi.RadarInfo.Frequency > 1e10) decimalf = "0";
            LblRadar.Content = rhi.RadarInfo.Name.Replace("_", "__");
            LblFreq.Content = (rhi.RadarInfo.Frequency / 1e9).ToString("0." + decimalf) + " GHz (" + rhi.RadarInfo.Band + ")";

            LblVolumeTime.Content = rv.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
            LblScanType.Content = "AIR " + rhi.FixedTiltAngle.ToString("0.00") + "°";
            LblSweepTime.Content = rhi.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
            LblSweep.Content = rhi.Index.ToString();
            LblCut.Content = c.Index.ToString();

            // The sweep computes the pointing angle straight from the spatial pair, and that angle
            // picks the ray.
            double ang = rhi.GetPointingAngle(spatial[0], spatial[1]);
            int ray = rhi.GetRay(ang);

            double divi = 1;
            string cor = "m";

            if (spatial[0] > 10000 || spatial[1] > 10000)
            {
                divi = 1000;
                cor = "km";
            }

            // Coordinates use one unit for both values, switching to km when either exceeds 10000,
            // as in the RHI routine.
            LblCoordinates.Content = "X " + (spatial[0] / divi).ToString("0.00") + cor + " / Y " + (spatial[1] / divi).ToString("0.00") + cor;

            LblAngle.Content = ang.ToString("0.00") + "°";

            // Both a ray and a geometry are needed to continue. A null geometry takes the same
            // blanking path as a missing ray.
            BeamGeometry geo = rhi.GeometryFromTarget(spatial[0], spatial[1]);
            if (ray != -1 && geo != null)
            {
                // The in-plane distance is stretched by the tilt to estimate the slant range. For
                // example, x = 3000 and y = 4000 give 5000; a tilt of 60° has a cosine of 0.5, so
                // the range is 10000 m. Abs keeps the result positive for tilts whose cosine is
                // negative.
                double expr = Math.Sqrt(spatial[0] * spatial[0] + spatial[1] * spatial[1]) / Math.Abs(Math.Cos(AngleMath.Radians(rhi.FixedTiltAngle)));
                int gate = rhi.Rays[ray].GetGateIndex((float)expr, true);

                if (gate != -1)
                {
                    // The altitude shown is the elevation of this ray's radar location, given with
                    // two decimals.
                    LblRadarAlt.Content = (rhi.Rays[ray].RadarLocation.Elevation).ToString("0.00") + " m";
                    LblRadarLat.Content = rhi.Rays[ray].RadarLocation.Latitude.Degrees.ToString("0.000000");
                    LblRadarLon.Content = rhi.Rays[ray].RadarLocation.Longitude.Degrees.ToString("0.000000");

                    // Only the range is snapped to the gate here. The heights and EffectiveAngle
                    // below come from the cursor-based geometry, unlike the PPI and RHI routines,
                    // which recompute it at the gate.
                    double rng = rhi.Rays[ray].GetGateRange(gate);
                    string srng = rng.ToString("0.00") + " m";
                    if (rng > 10000) srng = (rng / 1000).ToString("0.00") + " km";

                    double doARL = geo.BeamHeightARL;
                    string oARL = doARL.ToString("0.00") + " m";
                    if (doARL > 10000)
                        oARL = (doARL / 1000).ToString("0.00") + " km";

                    double doASL = geo.BeamHeightASL;
                    string oASL = doASL.ToString("0.00") + " m";
                    if (doASL > 10000)
                        oASL = (doASL / 1000).ToString("0.00") + " km";

                    LblBeamTime.Content = rhi.Rays[ray].Time.ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
                    LblRay.Content = ray.ToString();
                    LblAzimuth.Content = rhi.Rays[ray].Azimuth.ToString("0.00") + "°";
                    LblTilt.Content = rhi.Rays[ray].RawElevation.ToString("0.00") + "°";
                    LblCorrTilt.Content = geo.EffectiveAngle.ToString("0.00") + "°";
                    if (rhi.Products.Contains(MousedRenderSurface.Product))
                    {
                        LblNyquist.Content = rhi.Rays[ray].NyquistVelocity[prod].ToString("0.00") + " m/s";
                        LblUnambRange.Content = (rhi.Rays[ray].UnambiguousRange[prod] / 1000).ToString("0.00") + " km";
                    }
                    else
                    {
                        LblNyquist.Content = "";
                        LblUnambRange.Content = "";
                    }
                    LblGate.Content = gate;
                    LblRange.Content = srng;
                    LblARL.Content = oARL;
                    LblASL.Content = oASL;
                    if (rhi.Products.Contains(MousedRenderSurface.Product))
                    {
                        LblLblValue.Content = MousedRenderSurface.Product.Replace("_", "__") + " Value";
                        if (float.IsNaN(rhi.Rays[ray].Moments[prod][gate])) LblValue.Content = "RF";
                        else if (float.IsNegativeInfinity(rhi.Rays[ray].Moments[prod][gate])) LblValue.Content = "ND";
                        else LblValue.Content = rhi.Rays[ray].Moments[prod][gate].ToString("0.00") + " " + rhi.Units[MousedRenderSurface.Product];
                    }
                    else
                    {
                        LblValue.Content = "";
                    }
                }
                else
                {
                    // This blanking branch also clears the radar position labels, because they are
                    // filled per ray in this routine.
                    LblBeamTime.Content = "";
                    LblRay.Content = "";
                    LblAzimuth.Content = "";
                    LblTilt.Content = "";
                    LblCorrTilt.Content = "";
                    LblRadarAlt.Content = "";
                    LblRadarLat.Content = "";
                    LblRadarLon.Content = "";
                    LblNyquist.Content = "";
                    LblUnambRange.Content = "";
                    LblGate.Content = "";
                    LblRange.Content = "";
                    LblARL.Content = "";
                    LblASL.Content = "";
                    LblLblValue.Content = "";
                    LblValue.Content = "";
                }
            }
            else
            {
                LblBeamTime.Content = "";
                LblRay.Content = "";
                LblAzimuth.Content = "";
                LblTilt.Content = "";
                LblCorrTilt.Content = "";
                LblRadarAlt.Content = "";
                LblRadarLat.Content = "";
                LblRadarLon.Content = "";
                LblNyquist.Content = "";
                LblUnambRange.Content = "";
                LblGate.Content = "";
                LblRange.Content = "";
                LblARL.Content = "";
                LblASL.Content = "";
                LblLblValue.Content = "";
                LblValue.Content = "";
            }
        }

        /// <summary>
        /// For a tangential grid layer, the cursor latitude/longitude is mapped to a grid cell, and
        /// the value is read from the two-dimensional Data array of the product. The cell's two
        /// indices reuse the Ray and Gate labels.
        /// </summary>
        private void UpdateDataExplorerTangentialGrid(GriddedDataset rv, DataGridLayerGroup c, TangentialGridLayer ppi, System.Windows.Point MousePosition)
        {
            int prod = ppi.GetProductCode(MousedRenderSurface.Product);

            GeodeticCalculator gc = new GeodeticCalculator();
            GlobalCoordinates rcoords = new GlobalCoordinates(ppi.RadarInfo.Latitude, ppi.RadarInfo.Longitude);

            double[] spatial = MousedRenderSurface.viewport.ClientToSpatial(DatasetLayerType.GeoGrid, MousedRenderSurface.GetClientSize(), MousePosition);
            GlobalCoordinates tcoords = new GlobalCoordinates(spatial[1], spatial[0]);

            string decimalf = "00";
            if (ppi.RadarInfo.Frequency > 1e10) decimalf = "0";
            LblRadar.Content = ppi.RadarInfo.Name.Replace("_", "__");
            LblFreq.Content = (ppi.RadarInfo.Frequency / 1e9).ToString("0." + decimalf) + " GHz (" + ppi.RadarInfo.Band + ")";
            LblRadarAlt.Content = (ppi.RadarInfo.AltitudeMSL + ppi.RadarInfo.AntennaHeightAGL).ToString("0.0") + " m";
            LblRadarLat.Content = ppi.RadarInfo.Latitude.ToString("0.000000");
            LblRadarLon.Content = ppi.RadarInfo.Longitude.ToString("0.000000");

            LblVolumeTime.Content = rv.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
            // The scan type shows the layer altitude in km. For example, AltitudeMSL 1500 gives
            // "GRID 1.5km".
            LblScanType.Content = "GRID " + (ppi.AltitudeMSL / 1000).ToString("0.0") + "km";
            LblSweepTime.Content = ppi.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
            LblSweep.Content = ppi.Index.ToString();
            LblCut.Content = c.Index.ToString();

            // CellFromCoordinates returns null when the point has no cell. Otherwise the two
            // entries are used directly as the first and second index into Data[prod].
            int[] cell = ppi.CellFromCoordinates(tcoords.Latitude.Degrees, tcoords.Longitude.Degrees);

            if (cell != null)
            {
                LblRay.Content = cell[0].ToString();
                LblGate.Content = cell[1].ToString();
                if (ppi.Products.Contains(MousedRenderSurface.Product))
                {
                    LblLblValue.Content = MousedRenderSurface.Product.Replace("_", "__") + " Value";
                    if (float.IsNaN(ppi.Data[prod][cell[0], cell[1]])) LblValue.Content = "RF";
                    else if (float.IsNegativeInfinity(ppi.Data[prod][cell[0], cell[1]])) LblValue.Content = "ND";
                    else LblValue.Content = ppi.Data[prod][cell[0], cell[1]].ToString("0.00") + " " + ppi.Units[MousedRenderSurface.Product];
                }
                else LblValue.Content = "";
            }
            else
            {
                // Off the grid, only the Ray and Gate labels are cleared. LblValue and LblLblValue
                // keep their previous contents.
                LblRay.Content = "";
                LblGate.Content = "";
            }
        }

        /// <summary>
        /// Mirrors the tangential-grid routine for a projected square grid. The one difference is
        /// how the altitude label is formatted.
        /// </summary>
        private void UpdateDataExplorerProjectedGrid(GriddedDataset rv, DataGridLayerGroup c, ProjectedSquareGrid ppi, System.Windows.Point MousePosition)
        {
            int prod = ppi.GetProductCode(MousedRenderSurface.Product);

            GeodeticCalculator gc = new GeodeticCalculator();
            GlobalCoordinates rcoords = new GlobalCoordinates(ppi.RadarInfo.Latitude, ppi.RadarInfo.Longitude);

            double[] spatial = MousedRenderSurface.viewport.ClientToSpatial(DatasetLayerType.GeoGrid, MousedRenderSurface.GetClientSize(), MousePosition);
            GlobalCoordinates tcoords = new GlobalCoordinates(spatial[1], spatial[0]);

            string decimalf = "00";
            if (ppi.RadarInfo.Frequency > 1e10) decimalf = "0";
            LblRadar.Content = ppi.RadarInfo.Name.Replace("_", "__");
            LblFreq.Content = (ppi.RadarInfo.Frequency / 1e9).ToString("0." + decimalf) + " GHz (" + ppi.RadarInfo.Band + ")";
            // For a name starting with "GOES", the altitude sum is printed with no decimals and
            // the suffix km, with no scaling applied. Other names get one decimal and the suffix
            // m.
            if (ppi.RadarInfo.Name.StartsWith("GOES"))
                LblRadarAlt.Content = (ppi.RadarInfo.AltitudeMSL + ppi.RadarInfo.AntennaHeightAGL).ToString("0") + " km";
            else LblRadarAlt.Content = (ppi.RadarInfo.AltitudeMSL + ppi.RadarInfo.AntennaHeightAGL).ToString("0.0") + " m";
            LblRadarLat.Content = ppi.RadarInfo.Latitude.ToString("0.000000");
            LblRadarLon.Content = ppi.RadarInfo.Longitude.ToString("0.000000");

            LblVolumeTime.Content = rv.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
            LblScanType.Content = "GRID " + (ppi.AltitudeMSL / 1000).ToString("0.0") + "km";
            LblSweepTime.Content = ppi.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
            LblSweep.Content = ppi.Index.ToString();
            LblCut.Content = c.Index.ToString();

            // The cell lookup and the value display follow the tangential-grid routine. A null
            // cell clears only the Ray and Gate labels.
            int[] cell = ppi.CellFromCoordinates(tcoords.Latitude.Degrees, tcoords.Longitude.Degrees);

            if (cell != null)
            {
                LblRay.Content = cell[0].ToString();
                LblGate.Content = cell[1].ToString();
                if (ppi.Products.Contains(MousedRenderSurface.Product))
                {
                    LblLblValue.Content = MousedRenderSurface.Product.Replace("_", "__") + " Value";
                    if (float.IsNaN(ppi.Data[prod][cell[0], cell[1]])) LblValue.Content = "RF";
                    else if (float.IsNegativeInfinity(ppi.Data[prod][cell[0], cell[1]])) LblValue.Content = "ND";
                    else LblValue.Content = ppi.Data[prod][cell[0], cell[1]].ToString("0.00") + " " + ppi.Units[MousedRenderSurface.Product];
                }
                else LblValue.Content = "";
            }
            else
            {
                LblRay.Content = "";
                LblGate.Content = "";
            }
        }


        /// <summary>
        /// Converts wheel movement into a zoom step centred on the cursor, lets the active tool
        /// react, then redraws every surface. Relies on MousedRenderSurface having been set by
        /// MouseEnter.
        /// </summary>
        private void RenderSurface_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            System.Windows.Point MousePosition = e.GetPosition((D3DControl)sender);
            // One standard notch of 120 gives -0.2, so scrolling forward yields a negative step.
            double Count = e.Delta / -600.0;

            // The step is limited to a magnitude of 0.5 with its sign kept: multiplying by
            // 0.5/|Count| gives ±0.5. For example, a Delta of -480 gives 0.8, which is scaled to
            // 0.5.
            if (Math.Abs(Count) > 0.5)
            {
                Count *= 1 / (Math.Abs(Count) / 0.5);
            }

            // Zoom depends on whether the tool allows it. The tool's own MouseWheel call is made
            // either way.
            if (Tool.AllowMouseWheel()) MousedRenderSurface.viewport.Zoom(MousedRenderSurface.GetSelectedDatasetType(), MousedRenderSurface.GetClientSize(), MousePosition, Count);
            Tool.MouseWheel(e, (sender as System.Windows.Controls.Control).Tag as RenderSurface);
            Renderer.RerenderAll();
        }

        private void RenderSurface_MouseEnter(object sender, EventArgs e)
        {
            // The control's TabIndex is used as its index into RenderSurfaces. The Tag holds the
            // same RenderSurface and is what the tool receives.
            MousedRenderSurface = RenderSurfaces[((D3DControl)sender).TabIndex];

            // Just in case window lost focus from D3D
            if (System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Released)
            {
                // The drag flag is reset and mouse capture is released on the clicked surface.
                // This stops a drag that started before focus moved elsewhere from staying active.
                DisplayDrag = false;
                if (ClickedSurface != null) ClickedSurface.control.ReleaseMouseCapture();
            }
            Tool.MouseEnter(e, (sender as System.Windows.Controls.Control).Tag as RenderSurface);
        }

        private void RenderSurface_MouseLeave(object sender, EventArgs e)
        {
            // MousedRenderSurface is cleared only when the surface being left is the current one.
            // If another surface's MouseEnter has already run, its assignment stays.
            if (MousedRenderSurface != null && (sender as D3DControl).TabIndex == MousedRenderSurface.control.TabIndex)
            {
                MousedRenderSurface = null;
            }

            // Cursor indicators are cleared before the tool is told, whichever surface was left.
            ClearMouseIndicators();
            Tool.MouseLeave(e, (sender as System.Windows.Controls.Control).Tag as RenderSurface);
        }

        /// <summary>
        /// Accepts files dragged onto the data grid. Entries whose path contains the temp
        /// drag-and-drop folder, and entries that do not exist as files, are dropped.
        /// </summary>
        private void DataGrid_Drop(object sender, System.Windows.DragEventArgs e)
        {
            string[] FilesDropped = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
            int oldLen = FilesDropped.Length;
            // Exclude files inside windows' temporary drag-n-drop directory
            FilesDropped = FilesDropped.Where(x => !x.Contains(@"\AppData\Local\Temp")).Where(x => File.Exists(x)).ToArray();
            // The user is told how many entries were removed. For example, with 5 dropped and 2
            // removed the message reads "2 file(s) dropped from invalid location."
            if (FilesDropped.Length < oldLen) System.Windows.MessageBox.Show((oldLen - FilesDropped.Length).ToString() + " file(s) dropped from invalid location.");
            // Only the remaining files are queued for loading, and nothing is queued when none
            // remain.
            if (FilesDropped.Length != 0) fld.QueueFiles(FilesDropped, true);
        }

        /// <summary>
        /// BeginInvoke posts the update to the window's dispatcher and returns at once. The method
        /// can be called from any thread, but the label changes later on the UI thread.
        /// </summary>
        public void UpdateStatusLabel(string text)
        {
            this.Dispatcher.BeginInvoke(new UpdateStatusLabel_Delegate(UpdateStatusLabel_Threadsafe), text);
        }

        private void UpdateStatusLabel_Threadsafe(string text)
        {
            StatusLabel.Content = text;
        }

        /// <summary>
        /// Posts the change of any given label to the UI thread in the same asynchronous way as
        /// UpdateStatusLabel.
        /// </summary>
        public void UpdateLabel(System.Windows.Controls.Label lbl, string text)
        {
            this.Dispatcher.BeginInvoke(new UpdateLabel_Delegate(UpdateLabel_Threadsafe), lbl, text);
        }

        public void UpdateLabel_Threadsafe(System.Windows.Controls.Label lbl, string text)
        {
            lbl.Content = text;
        }

        /// <summary>
        /// Entry point for the file loader. The dictionary is handed to the UI thread, which
        /// handles it in DataFilesLoaded_Threadsafe after this call returns.
        /// </summary>
        public void DataFilesLoaded(Dictionary<string, List<DataFile>> DataFiles)
        {
            this.Dispatcher.BeginInvoke(new DataFilesLoaded_Delegate(DataFilesLoaded_Threadsafe), DataFiles);
        }

        /// <summary>
        /// Each key is passed to DataManager to find eligible analysis series. If none exist, a new
        /// series is created from the key's files and shown. If some exist, the files are held in
        /// ToIngest under that key.
        /// </summary>
        private void DataFilesLoaded_Threadsafe(Dictionary<string, List<DataFile>> DataFiles)
        {
            foreach (KeyValuePair<string,List<DataFile>> kvp in DataFiles)
            {
                List<DataSeries> eligible = DataManager.GetEligibleAnalysisSeries(kvp.Key);

                // No series can take these files, so a new one is created. Its first binding is
                // attached to each surface that has none, and that binding becomes the selected
                // one.
                if (eligible.Count() == 0)
                {
                    DataSeries ds = DataManager.CreateAnalysisDataSeries(kvp.Key, kvp.Value, this);
                    // Rows * Columns is the number of surfaces in the layout, and this many
                    // entries of RenderSurfaces are visited.
                    int nL = Rows * Columns;
                    for (int iL = 0; iL < nL; iL++)
                    {
                        // Surfaces that already have a binding keep it, so a new series never
                        // replaces what is already displayed.
                        if (RenderSurfaces[iL].dataBinding == null) RenderSurfaces[iL].SetDataBinding(ds.Bindings[0]);
                    }
                    DataManager.SetSelectedDataBinding(ds.Bindings[0]);
                }
                else
                {
                    // A repeated key appends to the pending list. Concat builds a new list instead
                    // of changing the old one, so earlier files stay ahead of the new ones.
                    if (!ToIngest.ContainsKey(kvp.Key)) ToIngest.Add(kvp.Key, kvp.Value);
                    else ToIngest[kvp.Key] = ToIngest[kvp.Key].Concat(kvp.Value).ToList();
                }
            }
            // The overlay is refreshed once, after every key has been handled.
            RefreshDataSeriesOverlay();
        }
    }
}
