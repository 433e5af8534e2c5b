/*
 * Builds and draws lightning flash overlays from a list of flashes, each a list of events with
 * position, altitude and time. Every event becomes one point vertex, tagged with its flash index,
 * its index within the flash and how far through the flash it occurs. One constructor works in
 * Unix seconds with a fixed window around each event. The other uses millisecond offsets from a
 * time base and keeps events visible until their flash ends plus a hold. Draw renders a border
 * pass and then a fill pass, choosing the shader by the selected dataset's layer type, and then
 * draws any labels.
 */
using GURU2.Data;
using GURU2.Rendering;
using GURU2.Utilities;
using System.Collections.Generic;
using System.Linq;
using SlimDX.Direct3D11;
using System;

namespace GURU2.GIS
{
    public class LMAFlashOverlay : VehicleOverlay
    {
        /// <summary>
        /// Expects at least one flash, and each flash must hold at least one event. UnixTime and
        /// Duration come from the first event of the first flash and the last event of the last
        /// flash, so the flashes are read as already in time order.
        /// </summary>
        public LMAFlashOverlay(List<List<LMA_Event>> events)
        {
            FileName = "";
            Name = "";
            Radius = 8;
            UnixTime = (uint)events[0][0].time;
            Duration = (uint)(events[events.Count - 1][events[events.Count - 1].Count - 1].time - events[0][0].time);
            // Total events across all flashes; count below is the running offset where each
            // flash's events start in the flat arrays.
            int flashcount = events.Select(x => x.Count).Sum();
            int[] LatVals = new int[flashcount];
            int[] LonVals = new int[flashcount];
            float[] AltVals = new float[flashcount];
            int[] FlashVals = new int[flashcount];
            uint[] TimeVals = new uint[flashcount];
            uint[] FadeVals = new uint[flashcount];
            string[] Labels = new string[flashcount];
            float[] ScaleVals = new float[flashcount];
            uint[] HeightVals = new uint[flashcount];
            float[] FadeFactorVals = new float[flashcount];

            int count = 0;
            for (int i = 0; i < events.Count; i++)
            {
                // Time from the first to the last event of the flash, used to place each event
                // within it.
                double FlashDuration = events[i][events[i].Count - 1].time - events[i][0].time;
                for (int k = 0; k < events[i].Count; k++)
                {
                    LatVals[count + k] = (int)(events[i][k].lat * 23860929.422222223);
                    LonVals[count + k] = (int)(events[i][k].lon * 11930464.711111112);
                    AltVals[count + k] = events[i][k].alt;
                    FlashVals[count + k] = i;
                    // Each event is visible from 60 seconds before its time for 120 seconds, a
                    // window centered on the event; an event at 1000 shows from 940 to 1060.
                    TimeVals[count + k] = (uint)events[i][k].time - 60;
                    FadeVals[count + k] = 120;
                    Labels[count + k] = "";
                    ScaleVals[count + k] = 14;
                    HeightVals[count + k] = (uint)k;
                    // Fraction of the flash elapsed at this event, from 0 at the first event to 1
                    // at the last; a flash from 100.0 to 100.5 gives 0.5 for an event at 100.25. A
                    // single-event or zero-length flash gives 0 instead of dividing by zero.
                    FadeFactorVals[count + k] = FlashDuration > 0.0 ? (float)(((double)events[i][k].time - events[i][0].time) / FlashDuration) : 0f;
                }
                count += events[i].Count;
            }
            PointGeometry = new GISGeometry4D(GISTopology.Points, IndexBitWidth.int32, LatVals, LonVals, AltVals, FlashVals, HeightVals, FadeFactorVals, TimeVals, FadeVals);

        }

        /// <summary>
        /// Millisecond variant: times become offsets from TimeBase. The overlay window comes from
        /// scanning every event, so flash order does not matter here. No labels or scales are
        /// built.
        /// </summary>
        public LMAFlashOverlay(List<List<LMA_Event>> events, HighResolutionTimeBase TimeBase, long HoldMs)
        {
            FileName = "";
            Name = "";
            Radius = 8;

            int flashcount = events.Select(x => x.Count).Sum();
            int[] LatVals = new int[flashcount];
            int[] LonVals = new int[flashcount];
            float[] AltVals = new float[flashcount];
            int[] FlashVals = new int[flashcount];
            uint[] TimeVals = new uint[flashcount];
            uint[] FadeVals = new uint[flashcount];
            uint[] HeightVals = new uint[flashcount];
            float[] FadeFactorVals = new float[flashcount];

            long firstOffset = long.MaxValue;
            long lastOffset = long.MinValue;
            int count = 0;
            for (int i = 0; i < events.Count; i++)
            {
                double FlashDuration = events[i][events[i].Count - 1].time - events[i][0].time;
                // Offset of the flash's last event; every event in the flash ends relative to it.
                long flashEnd = TimeBase.OffsetFromUnixSeconds(events[i][events[i].Count - 1].time);
                for (int k = 0; k < events[i].Count; k++)
                {
                    long start = TimeBase.OffsetFromUnixSeconds(events[i][k].time);
                    // Every event stays until HoldMs after its flash's last event, capped at
                    // int.MaxValue - 1, with a window of at least 1 ms. Events at offsets 1000,
                    // 1200 and 1500 with HoldMs 500 all end at 2000, with windows 1000, 800 and
                    // 500.
                    long end = Math.Min(flashEnd + HoldMs, int.MaxValue - 1L);
                    LatVals[count + k] = (int)(events[i][k].lat * 23860929.422222223);
                    LonVals[count + k] = (int)(events[i][k].lon * 11930464.711111112);
                    AltVals[count + k] = events[i][k].alt;
                    FlashVals[count + k] = i;
                    TimeVals[count + k] = HighResolutionTimeBase.ToGpuTime(start);
                    FadeVals[count + k] = (uint)Math.Max(1L, end - start);
                    HeightVals[count + k] = (uint)k;
                    FadeFactorVals[count + k] = FlashDuration > 0.0 ? (float)(((double)events[i][k].time - events[i][0].time) / FlashDuration) : 0f;
                    // The earliest start and latest end over all events set UnixTime and Duration
                    // below.
                    if (start < firstOffset) firstOffset = start;
                    if (end > lastOffset) lastOffset = end;
                }
                count += events[i].Count;
            }
            UnixTime = HighResolutionTimeBase.ToGpuTime(firstOffset);
            Duration = (uint)(lastOffset - firstOffset);
            PointGeometry = new GISGeometry4D(GISTopology.Points, IndexBitWidth.int32, LatVals, LonVals, AltVals, FlashVals, HeightVals, FadeFactorVals, TimeVals, FadeVals);
        }

        public override void Draw(float WindowWidth, float WindowHeight, int UnixTime, RenderSurface rs)
        {
            // The depth buffer is bound for both point passes and unbound again before the labels.
            Renderer.device.ImmediateContext.OutputMerger.SetTargets((rs.control).DepthView, (rs.control).MSAAView);
            DatasetLayerType type = rs.GetSelectedDatasetType();
            Renderer.SHP_DisableMembership.Set(1f);
            Renderer.SHP_FilterVisibility.Set(0f);
            Renderer.SHP_DrawDepth.Set(0.1f);
            Renderer.SHP_SelectedIndex.Set(-1);
            Renderer.SHP_CurrentTime.Set(UnixTime);

            // The border pass draws each point at Radius + 2 in the border color; the fill pass
            // below draws at Radius on top, leaving a ring 2 wide.
            Renderer.SHP_A.Set((float)Border.A / 255);
            Renderer.SHP_R.Set((float)Border.R / 255);
            Renderer.SHP_G.Set((float)Border.G / 255);
            Renderer.SHP_B.Set((float)Border.B / 255);

            Renderer.SHP_XHalfLineWidth.Set((Radius + 2) / WindowWidth * (float)Renderer.DPIScale);
            Renderer.SHP_YHalfLineWidth.Set((Radius + 2) / WindowHeight * (float)Renderer.DPIScale);
            Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayout3DTemporalFlash;
            Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
            Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0,
                new VertexBufferBinding(PointGeometry.VertexBuffer, PointGeometry.VertexSize, 0));
            RHI gRHI = null;
            int ray = 0;
            // Only GeoPPI, GeoGrid and GeoRHI layers draw points; any other selected type skips
            // the pass.
            switch (type)
            {
                case DatasetLayerType.GeoPPI:
                case DatasetLayerType.GeoGrid:

                    for (int i = 0; i < Renderer.SHP_RenderPoints3DTFlash.Description.PassCount; ++i)
                    {
                        Renderer.SHP_RenderPoints3DTFlash.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);

                        Renderer.device.ImmediateContext.Draw(PointGeometry.VertexCount, 0);
                    }
                    break;
                case DatasetLayerType.GeoRHI:
                    {
                        // RHI layers send the RHI shader the radar position, the fixed angle and
                        // the range of the ray closest to 0.0, which is gate count times gate
                        // size. A tolerance of 2500 is also sent, along with the layer's
                        // projection and the RHI viewport origin. The as cast yields null if the
                        // selected layer is not an RHI.
                        gRHI = rs.GetSelectedDatasetLayer(rs.Product) as RHI;
                        ray = gRHI.GetClosestRay(0.0);
                        Renderer.SHP_RHIRadarLat.Set((int)(gRHI.RadarInfo.Latitude * 23860929.422222223));
                        Renderer.SHP_RHIRadarLon.Set((int)(gRHI.RadarInfo.Longitude * 11930464.711111112));
                        Renderer.SHP_RHIRadarAzi.Set((float)gRHI.FixedTiltAngle);
                        Renderer.SHP_RHIRange.Set((float)(gRHI.Rays[ray].GateCount * gRHI.Rays[ray].GateSize));
                        Renderer.SHP_RHITolerance.Set(2500f);

                        Renderer.SHP_SP0.Set((float)gRHI.projection.SP0);
                        Renderer.SHP_RLon.Set((int)(gRHI.projection.ReferenceLongitude * 11930464.711111112));
                        Renderer.SHP_p0.Set((float)gRHI.projection.p0);
                        Renderer.SHP_n.Set((float)gRHI.projection.n);
                        Renderer.SHP_F.Set((float)gRHI.projection.F);
                        Renderer.SHP_Local.Set(LocalProjectionUniforms.From(gRHI.projection));

                        Renderer.SHP_CenterX.Set((float)rs.viewport.Viewports[DatasetLayerType.GeoRHI].Origin.X);
                        Renderer.SHP_CenterY.Set((float)rs.viewport.Viewports[DatasetLayerType.GeoRHI].Origin.Y);
                        for (int i = 0; i < Renderer.SHP_RenderPoints3DTFlash_RHI.Description.PassCount; ++i)
                        {
                            Renderer.SHP_RenderPoints3DTFlash_RHI.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);

                            Renderer.device.ImmediateContext.Draw(PointGeometry.VertexCount, 0);
                        }
                        break;
                    }
            }



            // The fill pass repeats the same layer selection, using the Fill color and the plain
            // radius.
            Renderer.SHP_SelectedIndex.Set(-1);
            Renderer.SHP_CurrentTime.Set(UnixTime);

            Renderer.SHP_A.Set((float)Fill.A / 255);
            Renderer.SHP_R.Set((float)Fill.R / 255);
            Renderer.SHP_G.Set((float)Fill.G / 255);
            Renderer.SHP_B.Set((float)Fill.B / 255);

            Renderer.SHP_XHalfLineWidth.Set((float)Radius / WindowWidth * (float)Renderer.DPIScale);
            Renderer.SHP_YHalfLineWidth.Set((float)Radius / WindowHeight * (float)Renderer.DPIScale);
            Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayout3DTemporalFlash;
            Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
            Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0,
                new VertexBufferBinding(PointGeometry.VertexBuffer, PointGeometry.VertexSize, 0));

            switch (type)
            {
                case DatasetLayerType.GeoPPI:
                case DatasetLayerType.GeoGrid:

                    for (int i = 0; i < Renderer.SHP_RenderPoints3DTFlash.Description.PassCount; ++i)
                    {
                        Renderer.SHP_RenderPoints3DTFlash.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);

                        Renderer.device.ImmediateContext.Draw(PointGeometry.VertexCount, 0);
                    }
                    break;
                case DatasetLayerType.GeoRHI:
                    // Reuses gRHI and ray from the first switch, which took the same GeoRHI branch
                    // because type is unchanged.
                    Renderer.SHP_RHIRadarLat.Set((int)(gRHI.RadarInfo.Latitude * 23860929.422222223));
                    Renderer.SHP_RHIRadarLon.Set((int)(gRHI.RadarInfo.Longitude * 11930464.711111112));
                    Renderer.SHP_RHIRadarAzi.Set((float)gRHI.FixedTiltAngle);
                    Renderer.SHP_RHIRange.Set((float)(gRHI.Rays[ray].GateCount * gRHI.Rays[ray].GateSize));
                    Renderer.SHP_RHITolerance.Set(2500f);

                    Renderer.SHP_SP0.Set((float)gRHI.projection.SP0);
                    Renderer.SHP_RLon.Set((int)(gRHI.projection.ReferenceLongitude * 11930464.711111112));
                    Renderer.SHP_p0.Set((float)gRHI.projection.p0);
                    Renderer.SHP_n.Set((float)gRHI.projection.n);
                    Renderer.SHP_F.Set((float)gRHI.projection.F);
                    Renderer.SHP_Local.Set(LocalProjectionUniforms.From(gRHI.projection));

                    Renderer.SHP_CenterX.Set((float)rs.viewport.Viewports[DatasetLayerType.GeoRHI].Origin.X);
                    Renderer.SHP_CenterY.Set((float)rs.viewport.Viewports[DatasetLayerType.GeoRHI].Origin.Y);
                    for (int i = 0; i < Renderer.SHP_RenderPoints3DTFlash_RHI.Description.PassCount; ++i)
                    {
                        Renderer.SHP_RenderPoints3DTFlash_RHI.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);

                        Renderer.device.ImmediateContext.Draw(PointGeometry.VertexCount, 0);
                    }
                    break;
            }
            // Rebinds the color target alone, so labels draw without the depth buffer.
            Renderer.device.ImmediateContext.OutputMerger.SetTargets((rs.control).MSAAView);

            // Labels are optional, and neither constructor here assigns LabelGeometry. When
            // present, they are drawn only over GeoPPI and GeoGrid layers and scaled by the
            // viewport's meters per point.
            if (LabelGeometry == null) return;
            Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
            Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalTemporalInputLayout;
            Renderer.TXT_MetersPerPoint.Set((float)rs.viewport.GetScale(rs.GetSelectedDatasetType()));
            Renderer.TXT_CurrentTime.Set(UnixTime);

            Renderer.TXT_FilterVisibility.Set(0f);
            Renderer.TXT_DrawDepth.Set(0);
            if (type == DatasetLayerType.GeoPPI || type == DatasetLayerType.GeoGrid)
            {
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0,
                    new VertexBufferBinding(LabelGeometry.VertexBuffer, LabelGeometry.VertexSize, 0));
                for (int pass = 0; pass < Renderer.TXT_RenderGeographicalTextTemporal.Description.PassCount; ++pass)
                {
                    Renderer.TXT_RenderGeographicalTextTemporal.GetPassByIndex(pass).Apply(Renderer.device.ImmediateContext);

                    Renderer.device.ImmediateContext.Draw(LabelGeometry.VertexCount, 0);
                }
            }
        }
    }
}
