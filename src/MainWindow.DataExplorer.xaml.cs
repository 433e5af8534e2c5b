/*
 * Fills the data explorer panel with details about the radar or grid sample under the mouse, for
 * four layer kinds: georeferenced PPI, RHI, airborne vertical sweep and projected grid. Each
 * updater converts the mouse point through the moused render surface's viewport into spatial
 * coordinates. It then fills the site and sweep labels, finds the ray and gate (or grid cell)
 * under the point, and shows its value, blanking the per-sample labels when nothing is found. The
 * mouse handlers keep MousedRenderSurface current, and the updaters depend on it being set. The
 * remaining methods filter dropped files and marshal label and loaded-file updates to the UI
 * thread through the Dispatcher. Loaded files either start a new analysis series or wait in
 * ToIngest while an overlay blocks further drops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.IO;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using GURU.Core;
using GURU2.IO;
using GURU2.Rendering;
using GURU2.Tools;
using GURU2.Utilities;
using HDF.PInvoke;
using Gavaghan.Geodesy;

namespace GURU2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, GURUApplication
    {
        /// <summary>
        /// Updates the radar data explorer window when the mouse enters a PPI
        /// </summary>
        void UpdateDataExplorerGPPI(GURU2.Data.RadarVolume rv, GURU2.Data.Cut c, GURU2.Data.GeoreferencedPPI ppi, System.Windows.Point MousePosition)
        {
            // Resolves the product shown on the moused surface to an index into each ray's
            // NyquistVelocity, UnambiguousRange and Moments arrays. It is only used after
            // ppi.Products is checked to contain that product.
            int ProductIndex = ppi.GetProductCode(MousedRenderSurface.Product);
            GeodeticCalculator calc = new GeodeticCalculator();

            // Get a coordinate list for the site's position
            GlobalCoordinates SiteLocation = new GlobalCoordinates(new Angle(ppi.RadarInfo.Latitude), new Angle(ppi.RadarInfo.Longitude));
            // Index 1 is passed as latitude and index 0 as longitude just below, so for GeoPPI the
            // returned pair is read as (longitude, latitude) despite the variable name.
            double[] Range_Azimuth = MousedRenderSurface.viewport.ClientToSpatial(Data.DatasetLayerType.GeoPPI, MousedRenderSurface.GetClientSize(), MousePosition);
            GlobalCoordinates MousePositionCoordinates = new GlobalCoordinates(new Angle(Range_Azimuth[1]), new Angle(Range_Azimuth[0]));
            // Fill out the common labels
            string decString = "00";
            // Frequencies above 10 GHz get one decimal and the rest two. For example, 9.41e9 shows
            // as "9.41 GHz" and 35.5e9 as "35.5 GHz".
            if (ppi.RadarInfo.Frequency > 10e9) decString = "0";
            // WPF Label treats a single underscore as an access-key marker, so underscores are
            // doubled to display literally.
            LblRadar.Content = ppi.RadarInfo.Name.Replace("_", "__");
            LblFreq.Content = (ppi.RadarInfo.Frequency / 1e9).ToString("0." + decString) + " GHz (" + ppi.RadarInfo.Band + ")";
            // The displayed altitude is the site altitude above mean sea level plus the antenna
            // height above ground.
            LblRadarAlt.Content = (ppi.RadarInfo.AltitudeMSL + ppi.RadarInfo.AntennaHeightAGL).ToString("0.0") + " m";
            LblRadarLat.Content = ppi.RadarInfo.Latitude.ToString("0.000000");
            LblRadarLon.Content = ppi.RadarInfo.Longitude.ToString("0.000000");
            // The quoted literals in the format put a space between date and time and append a
            // literal Z.
            LblVolumeTime.Content = rv.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
            LblScanType.Content = "PPI " + ppi.FixedTiltAngle.ToString("0.00") + "°";
            LblSweepTime.Content = ppi.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
            LblSweep.Content = ppi.Index.ToString();
            LblCut.Content = c.Index.ToString();

            // The great-circle bearing from the radar site to the mouse point is what selects the
            // ray, because PPI rays are ordered by azimuth.
            double AzimuthToPoint = GIS.Haversine.GetGreatCircleAzimuth(SiteLocation.Latitude.Degrees, SiteLocation.Longitude.Degrees, MousePositionCoordinates.Latitude.Degrees, MousePositionCoordinates.Longitude.Degrees);

            // GetRay yields -1 when no ray covers the bearing, and then all per-ray and per-gate
            // labels are blanked.
            int RayIndex = ppi.GetRay(AzimuthToPoint);
            LblAngle.Content = AzimuthToPoint.ToString("0.00") + "°";
            if (RayIndex != -1)
            {
                // The beam geometry at the mouse point supplies BeamRange, which is then mapped to
                // a gate along the chosen ray.
                GIS.BeamGeometry BG = ppi.GeometryFromTarget(Range_Azimuth[0], Range_Azimuth[1]);
                int GateIndex = ppi.Rays[RayIndex].GetGateIndex((float)BG.BeamRange, true);

                // A -1 gate means the range falls outside the ray's gates, and the same labels are
                // blanked as for a missing ray.
                if (GateIndex != -1)
                {
                    // The gate's own range replaces the mouse range. Ranges over 10000 m switch to
                    // km, so 12345.6 becomes "12.35 km" while 9000 stays "9000.00 m".
                    double Range = ppi.Rays[RayIndex].GetGateRange(GateIndex);
                    string RangeString = Range.ToString("0.00") + " m";
                    if (Range > 10000) RangeString = (Range / 1000.0).ToString("0.00") + " km";
                    // BG is recomputed from the ray's actual azimuth and elevation at the gate
                    // range, so the heights and corrected tilt describe the sampled gate rather
                    // than the exact mouse point.
                    BG = ppi.GeometryToTarget(ppi.Rays[RayIndex].Azimuth, ppi.Rays[RayIndex].Elevation, Range);

                    double Alt_ARL = BG.BeamHeightARL;
                    string Alt_ARL_String = Alt_ARL.ToString("0.00") + " m";
                    if (Alt_ARL > 10000) Alt_ARL_String = (Alt_ARL / 1000.0).ToString("0.00") + " km";
                    double Alt_ASL = BG.BeamHeightASL;
                    string Alt_ASL_String = Alt_ASL.ToString("0.00") + " m";
                    if (Alt_ASL > 10000) Alt_ASL_String = (Alt_ASL / 1000.0).ToString("0.00") + " km";

                    // Populate the labels with the data sourced above
                    LblBeamTime.Content = ppi.Rays[RayIndex].Time.ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
                    LblRay.Content = RayIndex.ToString();
                    LblAzimuth.Content = ppi.Rays[RayIndex].Azimuth.ToString("0.00") + "°";
                    // LblTilt shows the ray's raw elevation, while LblCorrTilt shows the effective
                    // angle from the beam geometry.
                    LblTilt.Content = ppi.Rays[RayIndex].RawElevation.ToString("0.00") + "°";
                    LblCorrTilt.Content = BG.EffectiveAngle.ToString("0.00") + "°";

                    // ProductIndex is only meaningful when the sweep actually carries the
                    // displayed product, so the per-product labels are cleared otherwise.
                    if ((ppi.Products.Contains(MousedRenderSurface.Product)))
                    {
                        LblNyquist.Content = ppi.Rays[RayIndex].NyquistVelocity[ProductIndex].ToString("0.00") + " m/s";
                        // The unambiguous range is divided by 1000 and labelled in km.
                        LblUnambRange.Content = (ppi.Rays[RayIndex].UnambiguousRange[ProductIndex] / 1000.0).ToString("0.00") + " km";
                    }
                    else
                    {
                        LblNyquist.Content = "";
                        LblUnambRange.Content = "";
                    }

                    // The gate index is assigned as an int, because Label.Content accepts any
                    // object.
                    LblGate.Content = GateIndex;
                    LblRange.Content = RangeString;
                    LblARL.Content = Alt_ARL_String;
                    LblASL.Content = Alt_ASL_String;

                    if ((ppi.Products.Contains(MousedRenderSurface.Product)))
                    {
                        LblLblValue.Content = MousedRenderSurface.Product.Replace("_", "__") + " Value";
                        // NaN is shown as "RF" and negative infinity as "ND". NaN is tested first,
                        // and any other value is printed with two decimals and the product's unit
                        // from ppi.Units.
                        if (float.IsNaN(ppi.Rays[RayIndex].Moments[ProductIndex][GateIndex])) LblValue.Content = "RF";
                        else if (float.IsNegativeInfinity(ppi.Rays[RayIndex].Moments[ProductIndex][GateIndex])) LblValue.Content = "ND";
                        else LblValue.Content = ppi.Rays[RayIndex].Moments[ProductIndex][GateIndex].ToString("0.00") + " " + ppi.Units[MousedRenderSurface.Product];
                    }
                    else LblValue.Content = "";
                }
                else
                {
                    // Blank all the labels
                    LblBeamTime.Content = "";
                    LblRay.Content = "";
                    LblAzimuth.Content = "";
                    LblTilt.Content = "";
                    LblCorrTilt.Content = "";
                    // NYquist and Unamb
                    LblNyquist.Content = "";
                    LblUnambRange.Content = "";
                    LblGate.Content = ""; // Range Bin
                    LblRange.Content = "";
                    LblARL.Content = "";
                    LblASL.Content = "";
                    LblLblValue.Content = "";
                    LblValue.Content = "";
                }
            }
            else
            {
                // Blank all the labels
                LblBeamTime.Content = "";
                // The site, sweep and angle labels set above stay filled, and only the per-ray and
                // per-gate labels are cleared.
                LblRay.Content = "";
                LblAzimuth.Content = "";
                LblTilt.Content = "";
                LblCorrTilt.Content = "";
                // NYquist and Unamb
                LblNyquist.Content = "";
                LblUnambRange.Content = "";
                LblGate.Content = ""; // Range Bin
                LblRange.Content = "";
                LblARL.Content = "";
                LblASL.Content = "";
                LblLblValue.Content = "";
                LblValue.Content = "";
            }
        }

        /// <summary>
        /// Updates the radar data explorer window when the mouse enters a RHI
        /// </summary>
        void UpdateDataExplorerGRHI(GURU2.Data.RadarVolume rv, GURU2.Data.Cut c, GURU2.Data.RHI rhi, System.Windows.Point MousePosition)
        {
            // The product index is resolved the same way as in the PPI updater and indexes the
            // same per-ray arrays.
            int ProductIndex = rhi.GetProductCode(MousedRenderSurface.Product);
            GeodeticCalculator calc = new GeodeticCalculator();

            // Get a coordinate list for the site's position
            GlobalCoordinates SiteLocation = new GlobalCoordinates(new Angle(rhi.RadarInfo.Latitude), new Angle(rhi.RadarInfo.Longitude));
            // For GeoRHI the pair is used as X and Y distances in metres within the RHI plane, as
            // the coordinate label below shows.
            double[] Range_Azimuth = MousedRenderSurface.viewport.ClientToSpatial(Data.DatasetLayerType.GeoRHI, MousedRenderSurface.GetClientSize(), MousePosition);
            GlobalCoordinates MousePositionCoordinates = new GlobalCoordinates(new Angle(Range_Azimuth[1]), new Angle(Range_Azimuth[0]));
            // Fill out the common labels
            string decString = "00";
            if (rhi.RadarInfo.Frequency > 10e9) decString = "0";
            LblRadar.Content = rhi.RadarInfo.Name.Replace("_", "__");
            LblFreq.Content = (rhi.RadarInfo.Frequency / 1e9).ToString("0." + decString) + " GHz (" + rhi.RadarInfo.Band + ")";
            LblRadarAlt.Content = (rhi.RadarInfo.AltitudeMSL + rhi.RadarInfo.AntennaHeightAGL).ToString("0.0") + " m";
            LblRadarLat.Content = rhi.RadarInfo.Latitude.ToString("0.000000");
            LblRadarLon.Content = rhi.RadarInfo.Longitude.ToString("0.000000");
            LblVolumeTime.Content = rv.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
            LblScanType.Content = "RHI " + rhi.FixedTiltAngle.ToString("0.00") + "°";
            LblSweepTime.Content = rhi.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
            LblSweep.Content = rhi.Index.ToString();
            LblCut.Content = c.Index.ToString();
            // Convert mouse coordinates to radar-relative polar coordinates
            GIS.BeamGeometry BG = rhi.GeometryFromTarget(Range_Azimuth[0], Range_Azimuth[1]);
            // When no geometry exists for the point, the method returns after the common labels.
            // LblCoordinates, LblAngle and the per-ray labels keep whatever the previous call
            // wrote.
            if(BG == null)
            {
                return;
            }
            // RHI rays are chosen by the emitter angle of the point rather than by azimuth.
            double EmitterAngle = BG.EmitterAngle;
            int RayIndex = rhi.GetRay(EmitterAngle);

            // Output the mouse's relative position to the RHI volume in meters
            double XYDivider = 1;
            string DistanceLabel = "m";
            // Either coordinate above 10000 switches both to km. For example, X=12000 and Y=3000
            // gives "X 12.00km / Y 3.00km".
            if (Range_Azimuth[0] > 10000 || Range_Azimuth[1] > 10000)
            {
                XYDivider = 1000;
                DistanceLabel = "km";
            }
            LblCoordinates.Content = "X " + (Range_Azimuth[0] / XYDivider).ToString("0.00") + DistanceLabel + " / Y " + (Range_Azimuth[1] / XYDivider).ToString("0.00") + DistanceLabel;

            LblAngle.Content = EmitterAngle.ToString("0.00") + "°";
            if (RayIndex != -1)
            {
                GIS.BeamGeometry Location = rhi.GeometryFromTarget(Range_Azimuth[0], Range_Azimuth[1]);
                // BeamRange from the point's geometry is the slant range used to pick the gate on
                // the selected ray.
                int GateIndex = rhi.Rays[RayIndex].GetGateIndex((float)Location.BeamRange, true);

                if (GateIndex != -1)
                {
                    double Range = rhi.Rays[RayIndex].GetGateRange(GateIndex);
                    string RangeString = Range.ToString("0.00") + " m";
                    if (Range > 10000) RangeString = (Range / 1000.0).ToString("0.00") + " km";
                    // Here the sweep's FixedTiltAngle fills the argument the PPI path gives the
                    // ray azimuth, and the ray's raw elevation fills the elevation argument,
                    // evaluated at the gate range.
                    Location = rhi.GeometryToTarget(rhi.FixedTiltAngle, rhi.Rays[RayIndex].RawElevation, Range);

                    double Alt_ARL = Location.BeamHeightARL;
                    string Alt_ARL_String = Alt_ARL.ToString("0.00") + " m";
                    if (Alt_ARL > 10000) Alt_ARL_String = (Alt_ARL / 1000.0).ToString("0.00") + " km";
                    double Alt_ASL = Location.BeamHeightASL;
                    string Alt_ASL_String = Alt_ASL.ToString("0.00") + " m";
                    if (Alt_ASL > 10000) Alt_ASL_String = (Alt_ASL / 1000.0).ToString("0.00") + " km";

                    // Populate the labels with the data sourced above
                    LblBeamTime.Content = rhi.Rays[RayIndex].Time.ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
                    LblRay.Content = RayIndex.ToString();
                    LblAzimuth.Content = rhi.Rays[RayIndex].Azimuth.ToString("0.00") + "°";
                    LblTilt.Content = rhi.Rays[RayIndex].RawElevation.ToString("0.00") + "°";
                    LblCorrTilt.Content = Location.EffectiveAngle.ToString("0.00") + "°";

                    // As in the PPI path, per-product labels are filled only if this sweep carries
                    // the displayed product.
                    if ((rhi.Products.Contains(MousedRenderSurface.Product)))
                    {
                        LblNyquist.Content = rhi.Rays[RayIndex].NyquistVelocity[ProductIndex].ToString("0.00") + " m/s";
                        LblUnambRange.Content = (rhi.Rays[RayIndex].UnambiguousRange[ProductIndex] / 1000.0).ToString("0.00") + " km";
                    }
                    else
                    {
                        LblNyquist.Content = "";
                        LblUnambRange.Content = "";
                    }

                    LblGate.Content = GateIndex;
                    LblRange.Content = RangeString;
                    LblARL.Content = Alt_ARL_String;
                    LblASL.Content = Alt_ASL_String;

                    if ((rhi.Products.Contains(MousedRenderSurface.Product)))
                    {
                        LblLblValue.Content = MousedRenderSurface.Product.Replace("_", "__") + " Value";
                        // The same NaN-then-negative-infinity order decides between "RF", "ND" and
                        // a formatted value.
                        if (float.IsNaN(rhi.Rays[RayIndex].Moments[ProductIndex][GateIndex])) LblValue.Content = "RF";
                        else if (float.IsNegativeInfinity(rhi.Rays[RayIndex].Moments[ProductIndex][GateIndex])) LblValue.Content = "ND";
                        else LblValue.Content = rhi.Rays[RayIndex].Moments[ProductIndex][GateIndex].ToString("0.00") + " " + rhi.Units[MousedRenderSurface.Product];
                    }
                    else LblValue.Content = "";
                }
                else
                {
                    // Blank all the labels
                    LblBeamTime.Content = "";
                    LblRay.Content = "";
                    LblAzimuth.Content = "";
                    LblTilt.Content = "";
                    LblCorrTilt.Content = "";
                    // NYquist and Unamb
                    LblNyquist.Content = "";
                    LblUnambRange.Content = "";
                    LblGate.Content = ""; // Range Bin
                    LblRange.Content = "";
                    LblARL.Content = "";
                    LblASL.Content = "";
                    LblLblValue.Content = "";
                    LblValue.Content = "";
                }
            }
            else
            {
                // Blank all the labels
                LblBeamTime.Content = "";
                // The common labels and the coordinate and angle labels stay filled when no ray
                // matches the emitter angle.
                LblRay.Content = "";
                LblAzimuth.Content = "";
                LblTilt.Content = "";
                LblCorrTilt.Content = "";
                // NYquist and Unamb
                LblNyquist.Content = "";
                LblUnambRange.Content = "";
                LblGate.Content = ""; // Range Bin
                LblRange.Content = "";
                LblARL.Content = "";
                LblASL.Content = "";
                LblLblValue.Content = "";
                LblValue.Content = "";
            }
        }

        /// <summary>
        /// Updates the radar data explorer window when the mouse enters a AIR Analytic
        /// </summary>
        void UpdateDataExplorerAIR(GURU2.Data.RadarVolume rv, GURU2.Data.Cut c, GURU2.Data.AirborneVerticalSweep rhi, System.Windows.Point MousePosition)
        {
            // The product index selects the per-ray product arrays, as in the other updaters.
            int ProductIndex = rhi.GetProductCode(MousedRenderSurface.Product);
            GeodeticCalculator calc = new GeodeticCalculator();

            // Get a coordinate list for the site's position
            GlobalCoordinates SiteLocation = new GlobalCoordinates(new Angle(rhi.RadarInfo.Latitude), new Angle(rhi.RadarInfo.Longitude));
            // The AirborneVertical layer type makes the viewport return X and Y distances. The
            // radar position labels are not set here, because each ray carries its own
            // RadarLocation, which is written once a gate is found.
            double[] Range_Azimuth = MousedRenderSurface.viewport.ClientToSpatial(Data.DatasetLayerType.AirborneVertical, MousedRenderSurface.GetClientSize(), MousePosition);
            // Fill out the common labels
            string decString = "00";
            if (rhi.RadarInfo.Frequency > 10e9) decString = "0";
            LblRadar.Content = rhi.RadarInfo.Name.Replace("_", "__");
            LblFreq.Content = (rhi.RadarInfo.Frequency / 1e9).ToString("0." + decString) + " GHz (" + rhi.RadarInfo.Band + ")";
            LblVolumeTime.Content = rv.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
            LblScanType.Content = "AIR " + rhi.FixedTiltAngle.ToString("0.00") + "°";
            LblSweepTime.Content = rhi.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
            LblSweep.Content = rhi.Index.ToString();
            LblCut.Content = c.Index.ToString();
            // Convert mouse coordinates to radar-relative polar coordinates
            double PointingAngle = rhi.GetPointingAngle(Range_Azimuth[0], Range_Azimuth[1]);
            int RayIndex = rhi.GetRay(PointingAngle);

            // Output the mouse's relative position to the RHI volume in meters
            double XYDivider = 1;
            string DistanceLabel = "m";
            if (Range_Azimuth[0] > 10000 || Range_Azimuth[1] > 10000)
            {
                XYDivider = 1000;
                DistanceLabel = "km";
            }
            LblCoordinates.Content = "X " + (Range_Azimuth[0] / XYDivider).ToString("0.00") + DistanceLabel + " / Y " + (Range_Azimuth[1] / XYDivider).ToString("0.00") + DistanceLabel;

            LblAngle.Content = PointingAngle.ToString("0.00") + "°";
            // The geometry is computed before the ray check, and both a valid ray and non-null
            // geometry are required to continue.
            GIS.BeamGeometry BG = rhi.GeometryFromTarget(Range_Azimuth[0], Range_Azimuth[1]);
            if (RayIndex != -1 && BG != null)
            {
                // The slant range is the X/Y distance divided by the absolute cosine of the fixed
                // tilt. For example, X=3000 and Y=4000 at a 20° tilt gives 5000/0.9397, which is
                // about 5321 m.
                double radarRange = Math.Sqrt(Range_Azimuth[0] * Range_Azimuth[0] + Range_Azimuth[1] * Range_Azimuth[1]) / Math.Abs(Math.Cos(AngleMath.Radians(rhi.FixedTiltAngle)));
                int GateIndex = rhi.Rays[RayIndex].GetGateIndex((float)radarRange, true);

                if (GateIndex != -1)
                {
                    // The radar position comes from the selected ray, with altitude formatted to
                    // two decimals, unlike the one decimal of the site-based updaters.
                    LblRadarAlt.Content = rhi.Rays[RayIndex].RadarLocation.Elevation.ToString("0.00") + " m";
                    LblRadarLat.Content = rhi.Rays[RayIndex].RadarLocation.Latitude.Degrees.ToString("0.000000");
                    LblRadarLon.Content = rhi.Rays[RayIndex].RadarLocation.Longitude.Degrees.ToString("0.000000");

                    double Range = rhi.Rays[RayIndex].GetGateRange(GateIndex);
                    string RangeString = Range.ToString("0.00") + " m";
                    if (Range > 10000) RangeString = (Range / 1000.0).ToString("0.00") + " km";

                    // The heights come from the geometry at the mouse point and are not recomputed
                    // at the gate range as in the PPI and RHI paths.
                    double Alt_ARL = BG.BeamHeightARL;
                    string Alt_ARL_String = Alt_ARL.ToString("0.00") + " m";
                    if (Alt_ARL > 10000) Alt_ARL_String = (Alt_ARL / 1000.0).ToString("0.00") + " km";
                    double Alt_ASL = BG.BeamHeightASL;
                    string Alt_ASL_String = Alt_ASL.ToString("0.00") + " m";
                    if (Alt_ASL > 10000) Alt_ASL_String = (Alt_ASL / 1000.0).ToString("0.00") + " km";

                    // Populate the labels with the data sourced above
                    LblBeamTime.Content = rhi.Rays[RayIndex].Time.ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
                    LblRay.Content = RayIndex.ToString();
                    LblAzimuth.Content = rhi.Rays[RayIndex].Azimuth.ToString("0.00") + "°";
                    LblTilt.Content = rhi.Rays[RayIndex].RawElevation.ToString("0.00") + "°";
                    LblCorrTilt.Content = BG.EffectiveAngle.ToString("0.00") + "°";

                    if ((rhi.Products.Contains(MousedRenderSurface.Product)))
                    {
                        LblNyquist.Content = rhi.Rays[RayIndex].NyquistVelocity[ProductIndex].ToString("0.00") + " m/s";
                        LblUnambRange.Content = (rhi.Rays[RayIndex].UnambiguousRange[ProductIndex] / 1000.0).ToString("0.00") + " km";
                    }
                    else
                    {
                        LblNyquist.Content = "";
                        LblUnambRange.Content = "";
                    }

                    LblGate.Content = GateIndex;
                    LblRange.Content = RangeString;
                    LblARL.Content = Alt_ARL_String;
                    LblASL.Content = Alt_ASL_String;

                    if ((rhi.Products.Contains(MousedRenderSurface.Product)))
                    {
                        LblLblValue.Content = MousedRenderSurface.Product.Replace("_", "__") + " Value";
                        if (float.IsNaN(rhi.Rays[RayIndex].Moments[ProductIndex][GateIndex])) LblValue.Content = "RF";
                        else if (float.IsNegativeInfinity(rhi.Rays[RayIndex].Moments[ProductIndex][GateIndex])) LblValue.Content = "ND";
                        else LblValue.Content = rhi.Rays[RayIndex].Moments[ProductIndex][GateIndex].ToString("0.00") + " " + rhi.Units[MousedRenderSurface.Product];
                    }
                    else LblValue.Content = "";
                }
                else
                {
                    // Blank all the labels
                    LblBeamTime.Content = "";
                    LblRay.Content = "";
                    LblAzimuth.Content = "";
                    LblTilt.Content = "";
                    LblCorrTilt.Content = "";
                    // The radar position labels are cleared here too, since in this path they
                    // describe a particular ray.
                    LblRadarAlt.Content = "";
                    LblRadarLat.Content = "";
                    LblRadarLon.Content = "";
                    // NYquist and Unamb
                    LblNyquist.Content = "";
                    LblUnambRange.Content = "";
                    LblGate.Content = ""; // Range Bin
                    LblRange.Content = "";
                    LblARL.Content = "";
                    LblASL.Content = "";
                    LblLblValue.Content = "";
                    LblValue.Content = "";
                }
            }
            else
            {
                // Blank all the labels
                LblBeamTime.Content = "";
                LblRay.Content = "";
                LblAzimuth.Content = "";
                LblTilt.Content = "";
                LblCorrTilt.Content = "";
                // The radar position labels are blanked in this no-ray branch as well, for the
                // same reason as in the no-gate branch above.
                LblRadarAlt.Content = "";
                LblRadarLat.Content = "";
                LblRadarLon.Content = "";
                // NYquist and Unamb
                LblNyquist.Content = "";
                LblUnambRange.Content = "";
                LblGate.Content = ""; // Range Bin
                LblRange.Content = "";
                LblARL.Content = "";
                LblASL.Content = "";
                LblLblValue.Content = "";
                LblValue.Content = "";
            }
        }

        /// <summary>
        /// Updates the radar data explorer window when the mouse enters a projected GridData
        /// </summary>
        void UpdateDataExplorerProjectedGrid(GURU2.Data.GriddedDataset rv, GURU2.Data.DataGridLayerGroup c, GURU2.Data.ProjectedSquareGrid ppi, System.Windows.Point MousePosition)
        {
            // A product missing from the grid returns before any label is changed.
            int ProductIndex = ppi.GetProductCode(MousedRenderSurface.Product);
            if (ProductIndex == -1) return;
            GeodeticCalculator calc = new GeodeticCalculator();

            // Get a coordinate list for the site's position
            GlobalCoordinates SiteLocation = new GlobalCoordinates(new Angle(ppi.RadarInfo.Latitude), new Angle(ppi.RadarInfo.Longitude));
            // As in the PPI path, index 0 is read as longitude and index 1 as latitude.
            double[] Range_Azimuth = MousedRenderSurface.viewport.ClientToSpatial(Data.DatasetLayerType.GeoGrid, MousedRenderSurface.GetClientSize(), MousePosition);
            GlobalCoordinates MousePositionCoordinates = new GlobalCoordinates(new Angle(Range_Azimuth[1]), new Angle(Range_Azimuth[0]));
            // Fill out the common labels
            string decString = "00";
            if (ppi.RadarInfo.Frequency > 10e9) decString = "0";
            LblRadar.Content = ppi.RadarInfo.Name.Replace("_", "__");
            LblFreq.Content = (ppi.RadarInfo.Frequency / 1e9).ToString("0." + decString) + " GHz (" + ppi.RadarInfo.Band + ")";
            // For names starting with "GOES", the same altitude sum is shown with no decimals and
            // a "km" unit. Other sources show one decimal in metres, and no conversion is applied
            // in either case.
            if (ppi.RadarInfo.Name.StartsWith("GOES"))
            {
                LblRadarAlt.Content = (ppi.RadarInfo.AltitudeMSL + ppi.RadarInfo.AntennaHeightAGL).ToString("0") + " km";
            }
            else
            {
                LblRadarAlt.Content = (ppi.RadarInfo.AltitudeMSL + ppi.RadarInfo.AntennaHeightAGL).ToString("0.0") + " m";
            }
            LblRadarLat.Content = ppi.RadarInfo.Latitude.ToString("0.000000");
            LblRadarLon.Content = ppi.RadarInfo.Longitude.ToString("0.000000");
            LblVolumeTime.Content = rv.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
            // The scan type shows the grid level in km, so an AltitudeMSL of 2500 reads "GRID
            // 2.5km".
            LblScanType.Content = "GRID " + (ppi.AltitudeMSL / 1000.0).ToString("0.0") + "km";
            LblSweepTime.Content = ppi.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");
            LblSweep.Content = ppi.Index.ToString();
            LblCut.Content = c.Index.ToString();

            // The returned cell is bounds-checked against X_Dimension and Y_Dimension before Data
            // is indexed with it, and a null cell fails the first test.
            int[] Cell = ppi.CellFromCoordinates(MousePositionCoordinates.Latitude.Degrees, MousePositionCoordinates.Longitude.Degrees);
            if (Cell != null && Cell[0] >= 0 & Cell[1] >= 0 && Cell[0] < ppi.X_Dimension && Cell[1] < ppi.Y_Dimension)
            {
                // The ray and gate labels are reused to show the cell's X and Y indices.
                LblRay.Content = Cell[0].ToString();
                LblGate.Content = Cell[1].ToString();
                LblLblValue.Content = MousedRenderSurface.Product.Replace("_", "__") + " Value";
                if (float.IsNaN(ppi.Data[ProductIndex][Cell[0], Cell[1]])) LblValue.Content = "RF";
                else if (float.IsNegativeInfinity(ppi.Data[ProductIndex][Cell[0], Cell[1]])) LblValue.Content = "ND";
                else LblValue.Content = ppi.Data[ProductIndex][Cell[0], Cell[1]].ToString("0.00") + " " + ppi.Units[MousedRenderSurface.Product];
            }
            else
            {
                // Outside the grid only the cell index labels are cleared.
                LblRay.Content = "";
                LblGate.Content = "";
            }
        }

        #region Mouse Monitoring
        private void RenderSurface_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // The position is taken relative to the D3DControl that raised the event.
            System.Windows.Point Mouse = e.GetPosition((GURU2.DirectX.D3DControl)sender);
            // One standard wheel notch (Delta 120) gives -0.2, so scrolling up gives negative zoom
            // steps.
            double Zoom = 1 * (e.Delta / -600.0);
            if (Math.Abs(Zoom) > 0.5)
            {
                // The step is clamped to a magnitude of 0.5 while keeping its sign. For example,
                // Delta 600 gives -1.0, which is scaled by 0.5 to -0.5.
                Zoom *= (1.0 / (Math.Abs(Zoom) / 0.5));
            }
            // The active tool can veto the viewport zoom but still receives the wheel event, and
            // all surfaces are rerendered either way.
            if (Tool.AllowMouseWheel())
            {
                // The zoom is applied to MousedRenderSurface, which RenderSurface_MouseEnter sets.
                MousedRenderSurface.viewport.Zoom(MousedRenderSurface.GetSelectedDatasetType(), MousedRenderSurface.GetClientSize(), Mouse, Zoom);
            }
            Tool.MouseWheel(e, ((sender as Control).Tag as RenderSurface));
            Renderer.RerenderAll();
        }

        private void RenderSurface_MouseEnter(object sender, EventArgs e)
        {
            // The control's TabIndex is used as the index into RenderSurfaces, so the two must
            // stay in step.
            MousedRenderSurface = RenderSurfaces[((sender as GURU2.DirectX.D3DControl)).TabIndex];
            // Entering without the left button held ends any display drag and releases the clicked
            // surface's mouse capture, so a drag released elsewhere does not carry on.
            if (Mouse.LeftButton != MouseButtonState.Pressed)
            {
                DisplayDrag = false;
                if (ClickedSurface != null) ClickedSurface.control.ReleaseMouseCapture();
            }
            Tool.MouseEnter(e, ((sender as Control).Tag as RenderSurface));
        }

        private void RenderSurface_MouseLeave(object sender, EventArgs e)
        {
            // MousedRenderSurface is cleared only when the leaving control is the current one, so
            // a leave from a different surface does not clear the surface just entered.
            if (MousedRenderSurface != null && (sender as GURU2.DirectX.D3DControl).TabIndex == MousedRenderSurface.control.TabIndex) MousedRenderSurface = null;
            ClearMouseIndicators();
            Tool.MouseLeave(e, ((sender as Control).Tag as RenderSurface));
        }

        private void DataGrid_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // GetData returns null when the drop carries no file list, and the method then does
            // nothing.
            string[] Files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
            if (Files == null) return;
            int LengthBeforeProcessing = Files.Length;
            // Paths under a local temp folder and paths for which File.Exists is false, including
            // directories, are removed. For example, dropping 5 files with 2 from temp reports 2
            // rejected and queues 3.
            Files = Files.Where(x => !x.Contains("\\AppData\\Local\\Temp")).Where(x => File.Exists(x)).ToArray();
            if (Files.Length < LengthBeforeProcessing)
            {
                System.Windows.MessageBox.Show((LengthBeforeProcessing - Files.Length).ToString() + " file(s) dropped from invalid location.");
            }

            if (Files.Length > 0)
            {
                fld.QueueFiles(Files, true);
            }
        }
        #endregion

        public void UpdateStatusLabel(string text)
        {
            // BeginInvoke queues the update on the UI thread and returns at once, so this can be
            // called from worker threads.
            Dispatcher.BeginInvoke(new UpdateStatusLabel_Delegate(UpdateStatusLabel_Threadsafe), text);
        }

        private void UpdateStatusLabel_Threadsafe(string text)
        {
            StatusLabel.Content = text;
        }

        public void UpdateLabel(System.Windows.Controls.Label lbl, string text)
        {
            // Any label can be updated from a worker thread this way, and the Content assignment
            // runs later on the UI thread.
            Dispatcher.BeginInvoke(new UpdateLabel_Delegate(UpdateLabel_Threadsafe), lbl, text);
        }

        public void UpdateLabel_Threadsafe(System.Windows.Controls.Label lbl, string text)
        {
            lbl.Content = text;
        }

        public void DataFilesLoaded(Dictionary<string, List<GURU2.Data.DataSources.DataFile>> DataFiles)
        {
            // The dictionary is handed over by reference and read on the UI thread when the queued
            // call runs.
            Dispatcher.BeginInvoke(new DataFilesLoaded_Delegate(DataFilesLoaded_Threadsafe), DataFiles);
        }

        void DataFilesLoaded_Threadsafe(Dictionary<string, List<GURU2.Data.DataSources.DataFile>> DataFiles)
        {
            foreach (var item in DataFiles)
            {
                // A key with no eligible analysis series gets a new series. Otherwise its files
                // wait in ToIngest until they are handled elsewhere.
                if (GURU2.Data.DataManager.GetEligibleAnalysisSeries(item.Key).Count() == 0)
                {
                    GURU2.Data.DataSeries NewSeries = GURU2.Data.DataManager.CreateAnalysisDataSeries(item.Key, item.Value, this);
                    // Only the Rows*Columns surfaces of the current layout are checked, and each
                    // one without a binding gets the new series' first binding.
                    int MaxIndex = Rows * Columns;
                    for (int i = 0; i < MaxIndex; i++)
                    {
                        if (RenderSurfaces[i].dataBinding == null)
                        {
                            RenderSurfaces[i].SetDataBinding(NewSeries.Bindings[0]);
                        }
                    }
                    GURU2.Data.DataManager.SetSelectedDataBinding(NewSeries.Bindings[0]);
                }
                else
                {
                    if (!ToIngest.ContainsKey(item.Key))
                    {
                        ToIngest.Add(item.Key, item.Value);
                    }
                    else
                    {
                        // Concat followed by ToList builds a new list holding the earlier files
                        // and then the new ones, instead of changing the stored list.
                        ToIngest[item.Key] = ToIngest[item.Key].Concat(item.Value).ToList();
                    }
                }
            }
            // The overlay is refreshed once after all keys are processed, and it reflects whether
            // anything is left in ToIngest.
            RefreshDataSeriesOverlay();
        }

        private void RefreshDataSeriesOverlay()
        {
            // While ToIngest has entries, the overlay is shown and drops onto DataGrid are
            // refused. Drops are allowed again once it is empty.
            lock (DataGrid)
            {
                // Clearing first keeps repeated refreshes from stacking more than one overlay in
                // DataGrid.
                ClearDataSeriesOverlay();
                if (ToIngest.Count() > 0)
                {
                    SetupDataSeriesOverlay();
                    DataGrid.AllowDrop = false;
                }
                else
                {
                    DataGrid.AllowDrop = true;
                }
            }
        }

        private void ClearDataSeriesOverlay()
        {
            // The overlay is removed from DataGrid only if one exists, but the field is reset to
            // null in every case.
            if (DataSeriesOverlay != null)
            {
                DataGrid.Children.Remove(DataSeriesOverlay);
            }
            DataSeriesOverlay = null;
        }
    }
}
