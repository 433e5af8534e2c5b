/*
 * Keeps the rendered track of one ALPACAS group current and draws it. The constructor registers
 * PositionsUpdated as the tracker callback and adds the overlay to
 * OverlayManager.ALPACASCellOverlays. Each callback rebuilds the point buffer, an optional polygon
 * buffer and two label buffers from the tracker's positions, then swaps them in under DrawLock.
 * Draw reads the same buffers under that lock: it uses polygon markers when polygon geometry
 * exists and point sprites otherwise, with optional breadcrumb trails and blink inversion. Stop
 * takes the overlay out of the shared collection and disposes every buffer; callbacks that arrive
 * later discard whatever they build.
 */
using GURU.Core.ALPACAS;
using GURU2.Data;
using GURU2.GIS;
using GURU2.Rendering;
using SlimDX;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace GURU2.Operations
{
    public class ALPACASCellTracker : VehicleOverlay
    {
        /// <summary>
        /// PositionsUpdated does nothing while this is null.
        /// </summary>
        Tracker GroupTracker;

        // 4D polygon geometry for the tracked positions, used when the polygon renderer is available.
        PolygonGeometry4D Polygons4D;

        /// <summary>
        /// For MarkerSize 10 this gives min(12.5, 30) / 2 = 6.25. For MarkerSize 100 the cap
        /// applies: min(125, 120) / 2 = 60.
        /// </summary>
        static double IconBorderRadiusPt(float MarkerSize)
        {
            //Border radius of the polygon icon: 1.25 times the marker size, at most MarkerSize + 20, halved.
            return Math.Min(MarkerSize * 1.25, MarkerSize + 20f) / 2.0;
        }

        object DrawLock = new object(); // for synchronizing rendering and ALPACAS position change events

        bool Stopped; // set by Stop; later position changes are ignored

        /// <summary>
        /// UpdateGeometry is called right after the tracker is created. The constructor then asks
        /// for a full rerender and adds itself to the shared cell-overlay collection, which Stop
        /// later rebuilds without it.
        /// </summary>
        public ALPACASCellTracker(long GroupID) : base()
        {
            //Register to receive ALPACAS position changes for the selected group.
            GroupTracker = Tracker.CreateTracker(GroupID, PositionsUpdated);
            GroupTracker.UpdateGeometry();

            Renderer.RerenderAll();
            OverlayManager.ALPACASCellOverlays.Add(this);
        }

        /// <summary>
        /// Stays at 1 until the first style arrives; Draw and the polygon style both size markers
        /// from it.
        /// </summary>
        float MarkerSize = 1;
        /// <summary>
        /// tps is used only for the emptiness check and the group style. The geometry is built from
        /// the full GroupTracker.Positions list, so each call replaces the whole track rather than
        /// appending to it.
        /// </summary>
        public void PositionsUpdated(ALPACASPositionSet tps)
        {
            //Order the positions by label first, then by time and sequence number, so that the
            //positions of each label form one contiguous, time ordered track.

            if (GroupTracker == null || Stopped || tps.Positions.Count() == 0)
            {
                return;
            }

            List<ALPACASPosition> sortedList = GroupTracker.Positions.OrderBy(x => x.LabelIndex).ThenBy(x => x.Time).ThenBy(x => x.SequenceNumber).ToList();

            // The tracker's list can be empty even when tps is not. Returning here also keeps the
            // end index below from becoming −1.
            if (sortedList.Count == 0)
            {
                return;
            }

            // Takes the first style whose GroupID matches this tracker. ElementAt(0) throws if
            // none matches, so each callback must carry this group's style.
            ALPACASGroupStyle gs = tps.Styles.Where(x => x.GroupID == GroupTracker.GroupID).ElementAt(0);
            FileName = "";
            Name = GroupTracker.GroupID.ToString();
            // FromArgb takes alpha first, and each cast component must lie in 0–255 or FromArgb
            // throws.
            Fill = Color.FromArgb((int)(gs.FG_A), (int)(gs.FG_R), (int)(gs.FG_G), (int)(gs.FG_B));
            Border = Color.FromArgb((int)(gs.BG_A), (int)(gs.BG_R), (int)(gs.BG_G), (int)(gs.BG_B));
            MarkerSize = gs.MarkerSize;

            // Seconds a position stays visible when no later sample of the same label follows it.
            double LocationUpdateInterval = 3600.0;

            uint min_time = sortedList.Select(x => x.Time).Min();
            uint max_time = sortedList.Select(x => x.Time).Max();

            // The overlay's time window runs from the earliest sample to one interval past the
            // latest: min 1000 and max 5000 give a Duration of 5000 + 3600 − 1000 = 7600.
            UnixTime = min_time;
            Duration = (uint)(max_time + LocationUpdateInterval - min_time);

            int[] coordx = new int[sortedList.Count];
            int[] coordy = new int[sortedList.Count];
            double[][] rawcoords = new double[sortedList.Count][];
            int[] indices = new int[sortedList.Count];
            uint[] timestamps = new uint[sortedList.Count];
            uint[] durations = new uint[sortedList.Count];
            string[] labels = new string[sortedList.Count];
            string[] slabels = new string[sortedList.Count];
            float[] fsizes = new float[sortedList.Count];
            // The loop stops one short of the end because each pass compares a position with the
            // next one. The last position is filled after the loop.
            for (int i = 0; i < sortedList.Count - 1; i++)
            {
                // Maps degrees to fixed point so that 180° of latitude, or 360° of longitude,
                // spans 2^32 units; latitude 45 and longitude 90 both map to 1,073,741,824. coordx
                // holds latitude and coordy holds longitude, while rawcoords stores longitude
                // first.
                coordx[i] = (int)(sortedList[i].Latitude * (4294967296.0 / 180.0));
                coordy[i] = (int)(sortedList[i].Longitude * (4294967296.0 / 360.0));
                rawcoords[i] = new double[2] { sortedList[i].Longitude, sortedList[i].Latitude };
                indices[i] = (int)(i);
                timestamps[i] = sortedList[i].Time;
                durations[i] = (uint)(LocationUpdateInterval);
                // Inside one label the list is time-ordered, so the gap is non-negative. A
                // position shows until its successor replaces it: times 100 and 160 give 60, and
                // equal times give 0. The last position of each label keeps the full 3600.
                if (sortedList[i].LabelIndex == sortedList[i + 1].LabelIndex)
                {
                    //this represents the period between sampling times
                    durations[i] = (uint)(sortedList[i + 1].Time - sortedList[i].Time);
                }
                labels[i] = sortedList[i].Label;
                slabels[i] = sortedList[i].ShortLabel;
                fsizes[i] = App.BasePlaceLabelFontSize;

            }
            // At least one position exists here, so end ≥ 0. With a single position the loop never
            // runs and only this block fills the arrays.
            int end = coordx.Length - 1;
            coordx[end] = (int)(sortedList[end].Latitude * (4294967296.0 / 180.0));
            coordy[end] = (int)(sortedList[end].Longitude * (4294967296.0 / 360.0));
            rawcoords[end] = new double[2] { sortedList[end].Longitude, sortedList[end].Latitude };
            indices[end] = (int)(end);
            timestamps[end] = sortedList[end].Time;
            durations[end] = (uint)(Math.Ceiling(LocationUpdateInterval));
            labels[end] = sortedList[end].Label;
            slabels[end] = sortedList[end].ShortLabel;
            fsizes[end] = App.BasePlaceLabelFontSize;

            // Each position becomes one point vertex. Its index runs from 0 to n−1, and the same
            // timestamp and duration arrays drive the label buffers below.
            GISGeometry4D ggeometry = new GISGeometry4D(GISTopology.Points, IndexBitWidth.int32, coordx, coordy, indices, timestamps, durations);


            // Stays null when the polygon renderer is missing, which makes Draw fall back to point
            // sprites.
            PolygonGeometry4D newPolygons4D = null;

            if (Renderer.Polygon4DAvailable)
            {
                List<TrackFix> fixes = sortedList.Select(p => new TrackFix(p.LabelIndex, p.Time, p.SequenceNumber, p.Latitude, p.Longitude)).ToList();

                // With MarkerSize 10 the fill radius is 5 pt and the border radius 6.25 pt.
                PolygonTrackStyle ptstyle = new PolygonTrackStyle { Shape = PolygonShapes.Triacontagon, FillRadiusPt = MarkerSize / 2, BorderRadiusPt = IconBorderRadiusPt(MarkerSize), Fill = Fill, Border = Border, InvertOnBlink = true };
                //The polygon track uses the same 3600-second location update interval as the point geometry.
                newPolygons4D = PolygonTrackBuilder.Build(fixes, ptstyle, (uint)Math.Ceiling(LocationUpdateInterval));
            }

            // Both label buffers share the markers' timestamps and durations, so labels appear and
            // vanish with their positions. Building full and short versions lets Draw switch on
            // App.ALPACAS_UseShortLabels without rebuilding.
            TemporalPlaceLabelGeometry newLabelGeometry = Renderer.OpenSans.labelFactory.GenerateTemporalPlaceLabelVBO(rawcoords.ToList(), fsizes.ToList(), labels.ToList(), timestamps.ToList(), durations.ToList());
            TemporalPlaceLabelGeometry newShortLabelGeometry = Renderer.OpenSans.labelFactory.GenerateTemporalPlaceLabelVBO(rawcoords.ToList(), fsizes.ToList(), slabels.ToList(), timestamps.ToList(), durations.ToList());
            // Everything is built outside the lock, so Draw waits only for the swap.
            lock (DrawLock)
            {
                // If Stop ran while the buffers were being built, they are disposed instead of
                // installed, because Stop has already cleared the fields.
                if (Stopped)
                {
                    ggeometry.Dispose();
                    if (newPolygons4D != null)
                    {
                        newPolygons4D.Dispose();
                    }
                    if (newLabelGeometry != null)
                    {
                        newLabelGeometry.Dispose();
                    }
                    if (newShortLabelGeometry != null)
                    {
                        newShortLabelGeometry.Dispose();
                    }
                    return;
                }

                // The old buffers are captured before the swap and disposed after it. While the
                // lock is held, the fields therefore never refer to a disposed buffer.
                GISGeometry4D oldgeometry = PointGeometry;
                PolygonGeometry4D oldPolygons4D = Polygons4D;
                TemporalPlaceLabelGeometry oldLabelGeometry = LabelGeometry;
                TemporalPlaceLabelGeometry oldShortLabelGeometry = ShortLabelGeometry;

                PointGeometry = ggeometry;
                Polygons4D = newPolygons4D;
                LabelGeometry = newLabelGeometry;
                ShortLabelGeometry = newShortLabelGeometry;

                if (oldgeometry != null)
                {
                    oldgeometry.Dispose();
                }
                if (oldPolygons4D != null)
                {
                    oldPolygons4D.Dispose();
                }
                if (oldLabelGeometry != null)
                {
                    oldLabelGeometry.Dispose();
                }
                if (oldShortLabelGeometry != null)
                {
                    oldShortLabelGeometry.Dispose();
                }
            }
        }

        /// <summary>
        /// The UnixTime parameter hides the inherited UnixTime property. DrawLock is held for the
        /// whole pass, so no buffer can be swapped or disposed mid-draw.
        /// </summary>
        public override void Draw(float WindowWidth, float WindowHeight, int UnixTime, RenderSurface rs)
        {
            lock (DrawLock)
            {
                // Half the marker size in pixels, scaled for DPI: a scale of 1.5 and MarkerSize 10
                // give 7.5.
                float px_size = (float)rs.render_geo.GetDPIScale().DpiScaleX * MarkerSize / 2;

                int unixTimeIn = UnixTime;
                int temporalFilterMode = 0; //current position
                // With breadcrumbs on, the current-marker and label passes use the wall-clock
                // second. The trail passes keep the passed UnixTime with filter mode 1.
                if (App.ALPACAS_PositionBreadcrumbs > 0)
                {
                    unixTimeIn = (int)(System.DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalSeconds;
                    temporalFilterMode = 1; //time range
                }

                // Clip space spans 2 units across the window, so dividing a pixel half-size by
                // half the window size gives clip units. For example, px_size 5 on a 1000 px
                // window gives 0.01.
                float w2 = WindowWidth / 2;
                float h2 = WindowHeight / 2;

                //Use the polygon renderer when polygon geometry is available, otherwise the point renderer.
                bool polygon4DAvailable = (Polygons4D != null && Renderer.Polygon4DAvailable);

                // PointGeometry is null before the first update and after Stop, and then every
                // point pass is skipped.
                if (PointGeometry != null)
                {
                    Renderer.SHP_DisableMembership.Set(1.0f);
                    Renderer.SHP_FilterVisibility.Set(0f);
                    Renderer.SHP_DrawDepth.Set(0);

                    // The point-based trail is drawn only when polygons are unavailable: a black
                    // sprite at 0.45 × size, then a white one at 0.4 × size, giving white dots
                    // with a thin black ring. The second pass reuses the layout, topology and
                    // vertex buffer bound by the first.
                    if (App.ALPACAS_PositionBreadcrumbs > 0 && !polygon4DAvailable)
                    {
                        //---- full track -- black border with time filter
                        Renderer.SHP_SelectedIndex.Set(-1);
                        Renderer.SHP_CurrentTime.Set(UnixTime);
                        Renderer.SHP_TemporalFilterMode.Set(temporalFilterMode);
                        Renderer.SHP_A.Set(1);
                        Renderer.SHP_R.Set(0);
                        Renderer.SHP_G.Set(0);
                        Renderer.SHP_B.Set(0);
                        Renderer.SHP_XHalfLineWidth.Set(px_size / w2 * 0.45f);
                        Renderer.SHP_YHalfLineWidth.Set(px_size / h2 * 0.45f);
                        Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
                        Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.PointList;
                        Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new SlimDX.Direct3D11.VertexBufferBinding(PointGeometry.VertexBuffer, PointGeometry.VertexSize, 0));
                        Renderer.SHP_RenderPoints2DT.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                        Renderer.device.ImmediateContext.Draw(PointGeometry.VertexCount, 0);

                        //---- fill color with time filter
                        Renderer.SHP_SelectedIndex.Set(-1);
                        Renderer.SHP_CurrentTime.Set(UnixTime);
                        Renderer.SHP_TemporalFilterMode.Set(temporalFilterMode);
                        Renderer.SHP_A.Set(1);
                        Renderer.SHP_R.Set(1);
                        Renderer.SHP_G.Set(1);
                        Renderer.SHP_B.Set(1);
                        Renderer.SHP_XHalfLineWidth.Set(px_size / w2 * 0.4f);
                        Renderer.SHP_YHalfLineWidth.Set(px_size / h2 * 0.4f);
                        Renderer.SHP_RenderPoints2DT.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                        Renderer.device.ImmediateContext.Draw(PointGeometry.VertexCount, 0);
                    }

                    // Mode 0 makes the following passes show only the positions current at the
                    // chosen time.
                    Renderer.SHP_TemporalFilterMode.Set(0); //current position

                    //invert colors if blinking this cell tracker
                    float Alpha = Border.A / 255f;
                    float Red = Border.R / 255f;
                    float Green = Border.G / 255f;
                    float Blue = Border.B / 255f;
                    float A = Fill.A / 255f;
                    float R = Fill.R / 255f;
                    float G = Fill.G / 255f;
                    float B = Fill.B / 255f;

                    if (App.ALPACAS_BlinkTrackingAssets > 0 && App.ALPACAS_BlinkState > 0)
                    {
                        Red = 1.0f - Red;
                        Green = 1.0f - Green;
                        Blue = 1.0f - Blue;
                        R = 1.0f - R;
                        G = 1.0f - G;
                        B = 1.0f - B;
                    }

                    // The border sprite is 1.3 times the fill sprite and is drawn first, so the
                    // fill on top leaves a ring of 0.3 × px_size; px_size 5 gives a 1.5 px ring.
                    if (!polygon4DAvailable)
                    {
                        //----render the border color as a larger point
                        Renderer.SHP_SelectedIndex.Set(-1);
                        Renderer.SHP_CurrentTime.Set(unixTimeIn);
                        Renderer.SHP_A.Set(Alpha);
                        Renderer.SHP_R.Set(Red);
                        Renderer.SHP_G.Set(Green);
                        Renderer.SHP_B.Set(Blue);
                        Renderer.SHP_XHalfLineWidth.Set(px_size / w2 * 1.3f);
                        Renderer.SHP_YHalfLineWidth.Set(px_size / h2 * 1.3f);
                        Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
                        Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.PointList;
                        Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new SlimDX.Direct3D11.VertexBufferBinding(PointGeometry.VertexBuffer, PointGeometry.VertexSize, 0));
                        Renderer.SHP_RenderPoints2DT.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                        Renderer.device.ImmediateContext.Draw(PointGeometry.VertexCount, 0);

                        //----render the fill color on top...
                        Renderer.SHP_SelectedIndex.Set(-1);
                        Renderer.SHP_CurrentTime.Set(unixTimeIn);
                        Renderer.SHP_A.Set(A);
                        Renderer.SHP_R.Set(R);
                        Renderer.SHP_G.Set(G);
                        Renderer.SHP_B.Set(B);
                        Renderer.SHP_XHalfLineWidth.Set(px_size / w2);
                        Renderer.SHP_YHalfLineWidth.Set(px_size / h2);
                        Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
                        Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.PointList;
                        Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new SlimDX.Direct3D11.VertexBufferBinding(PointGeometry.VertexBuffer, PointGeometry.VertexSize, 0));
                        Renderer.SHP_RenderPoints2DT.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                        Renderer.device.ImmediateContext.Draw(PointGeometry.VertexCount, 0);
                    }
                }

                //---- render the labels
                Renderer.TXT_MetersPerPoint.Set((float)rs.viewport.GetScale(DatasetLayerType.GeoPPI));
                Renderer.TXT_CurrentTime.Set(unixTimeIn);
                Renderer.TXT_FilterVisibility.Set(0f);
                Renderer.TXT_DrawDepth.Set(0);

                //---- render the polygon markers
                if (polygon4DAvailable)
                {
                    PolygonGeometry4D pg = Polygons4D;
                    Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.PointList;
                    Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalPolygon4DInputLayout;
                    Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new SlimDX.Direct3D11.VertexBufferBinding(pg.VertexBuffer, pg.VertexSize, 0));

                    // The trail pass uses filter mode 1 with the passed time and replaces the
                    // track colours with white and black. For MarkerSize 10, WhiteFillScale = 0.45
                    // × 5 / 6.25 = 0.36. The zero test keeps MarkerSize 0 from dividing by zero.
                    if (App.ALPACAS_PositionBreadcrumbs > 0)
                    {
                        //Full-track trail: all positions in the time range, drawn with white fill
                        //and black border override colors.
                        double BorderRadiusPt = IconBorderRadiusPt(MarkerSize);
                        float WhiteFillScale = BorderRadiusPt > 0.0 ? (float)(0.45 * (MarkerSize / 2.0) / BorderRadiusPt) : 0.0f;
                        Renderer.ResetPolygon4DVariables();
                        Renderer.TXT_CurrentTime.Set(UnixTime);
                        Renderer.TXT_PolyTemporalFilterMode.Set(1.0f);
                        Renderer.TXT_PolyFillScale.Set(0.4f);
                        Renderer.TXT_PolyBorderScale.Set(WhiteFillScale);
                        Renderer.TXT_PolyOverrideColors.Set(1.0f);
                        Renderer.TXT_PolyOverrideFill.Set(new SlimDX.Vector4(1.0f, 1.0f, 1.0f, 1.0f));
                        Renderer.TXT_PolyOverrideBorder.Set(new SlimDX.Vector4(0.0f, 0.0f, 0.0f, 1.0f));
                        Renderer.TXT_RenderGeographicalPolygon4DFill.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                        Renderer.device.ImmediateContext.Draw(pg.VertexCount, 0);
                    }

                    //Current marker in the track colors, inverted while blinking.
                    Renderer.ResetPolygon4DVariables();
                    Renderer.TXT_CurrentTime.Set(unixTimeIn);
                    Renderer.TXT_PolyInvertColors.Set((App.ALPACAS_BlinkTrackingAssets > 0 && App.ALPACAS_BlinkState > 0) ? 1.0f : 0.0f);
                    Renderer.TXT_RenderGeographicalPolygon4DFill.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.Draw(pg.VertexCount, 0);

                    Renderer.ResetPolygon4DVariables();
                }

                // Short labels are used when the flag is positive. A null buffer, before the first
                // update or after Stop, skips the label pass.
                TemporalPlaceLabelGeometry cellLabelGeometry = LabelGeometry;
                if (App.ALPACAS_UseShortLabels > 0)
                {
                    cellLabelGeometry = ShortLabelGeometry;
                }
                if (cellLabelGeometry != null)
                {
                    Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.PointList;
                    Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalTemporalInputLayout;
                    Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new SlimDX.Direct3D11.VertexBufferBinding(cellLabelGeometry.VertexBuffer, cellLabelGeometry.VertexSize, 0));
                    Renderer.TXT_RenderGeographicalTextTemporal.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.Draw(cellLabelGeometry.VertexCount, 0);
                }

                Renderer.TXT_CurrentTime.Set(UnixTime); //set back time to shared value for all
            }
        }

        /// <summary>
        /// ConcurrentBag cannot remove one chosen item, so the bag is copied without this overlay
        /// and the copy is swapped in with Interlocked.Exchange.
        /// </summary>
        public void Stop()
        {
            List<Overlay> oldList = OverlayManager.ALPACASCellOverlays.ToList();
            oldList.Remove(this);
            ConcurrentBag<Overlay> newBag = new ConcurrentBag<Overlay>(oldList);
            System.Threading.Interlocked.Exchange(ref OverlayManager.ALPACASCellOverlays, newBag);

            // Taken so the buffers are not disposed in the middle of a Draw.
            lock (DrawLock)
            {
                // Setting Stopped first makes later callbacks return at entry or dispose what they
                // built. Each field is nulled after disposal, so Draw skips it and a second Stop
                // disposes nothing twice.
                Stopped = true;
                if (Polygons4D != null)
                {
                    Polygons4D.Dispose();
                }
                Polygons4D = null;
                if (PointGeometry != null)
                {
                    PointGeometry.Dispose();
                }
                PointGeometry = null;
                if (LabelGeometry != null)
                {
                    LabelGeometry.Dispose();
                }
                LabelGeometry = null;
                if (ShortLabelGeometry != null)
                {
                    ShortLabelGeometry.Dispose();
                }
                ShortLabelGeometry = null;
            }
        }
    }
}
