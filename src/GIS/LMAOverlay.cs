/*
 * Builds a point overlay from a time-ordered array of positions and draws it each frame as filled
 * circles with a border. The constructor converts each position into fixed-point longitude and
 * latitude, height, a draw order and a time window, and packs them into one temporal point
 * geometry. Draw renders that geometry twice: first in the border color at a larger half-width,
 * then in the fill color at the base radius on top. The shader technique is chosen from the
 * selected dataset type. For RHI datasets, the radar and projection constants looked up during the
 * border pass are reused for the fill pass.
 */
using GURU2.Data;
using GURU2.Rendering;
using GURU.Core.ALPACAS;
using SlimDX;
using SlimDX.Direct3D11;
using System.Windows;
using System.Windows.Media.Media3D;

namespace GURU2.GIS
{
    public class LMAOverlay : VehicleOverlay
    {
        /// <summary>
        /// Requires at least one position, because bls[0] and the last element are read directly;
        /// an empty array throws IndexOutOfRangeException. Positions are used in array order, and
        /// the first one's time becomes the overlay's start time.
        /// </summary>
        public LMAOverlay(ALPACASPosition[] bls)
        {
            FileName = "";
            Name = "";
            Radius = 8;
            UnixTime = bls[0].Time;

            // The overlay spans from the first sample to one second past the last: samples at
            // times 100 and 160 give 160 + 1 - 100 = 61. The this qualifier is required because
            // the local Duration array declared below is in scope for the whole block and shadows
            // the inherited field.
            this.Duration = bls[bls.Length - 1].Time + 1 - bls[0].Time;

            // Parallel per-point arrays with one entry per position, so index i in each array
            // describes position i.
            int[] Lat = new int[bls.Length];
            int[] Lon = new int[bls.Length];
            double[][] LonLat = new double[bls.Length][];
            float[] Height = new float[bls.Length];
            int[] ZOrder = new int[bls.Length];
            uint[] Time = new uint[bls.Length];
            uint[] Duration = new uint[bls.Length];
            string[] Labels = new string[bls.Length];
            float[] Size = new float[bls.Length];

            // Fills every point except the last, each visible for 120 seconds from its own time;
            // the last point is handled separately below with a shorter window. Latitude and
            // longitude are multiplied by fixed factors and truncated to int, the same factors
            // Draw applies to the radar and reference coordinates.
            for (int i = 0; i < bls.Length - 1; i++)
            {
                Lat[i] = (int)(bls[i].Latitude * 23860929.4222222222222);
                Lon[i] = (int)(bls[i].Longitude * 11930464.71111111111);
                LonLat[i] = new double[] { bls[i].Longitude, bls[i].Latitude };
                Height[i] = bls[i].Altitude;
                // Draw order follows array order, so later positions get higher values.
                ZOrder[i] = i;
                Time[i] = bls[i].Time;
                Duration[i] = 120;
                Labels[i] = Name;
                Size[i] = 14;
            }

            // The last point uses the same conversions but a one-second window, which matches the
            // end of the overlay's Duration. With a single position the loop above does nothing,
            // and only this block fills index 0.
            int idx = Lat.Length - 1;
            Lat[idx] = (int)(bls[idx].Latitude * 23860929.4222222222222);
            Lon[idx] = (int)(bls[idx].Longitude * 11930464.71111111111);
            LonLat[idx] = new double[] { bls[idx].Longitude, bls[idx].Latitude };
            Height[idx] = bls[idx].Altitude;
            ZOrder[idx] = idx;
            Time[idx] = bls[idx].Time;
            Duration[idx] = 1;
            Labels[idx] = Name;
            Size[idx] = 14;

            // No index array is passed, because the points are drawn straight from the vertex
            // buffer.
            PointGeometry = new GISGeometry4D(GISTopology.Points, IndexBitWidth.int32, Lon, Lat, Height, ZOrder, Time, Duration, null);
        }

        /// <summary>
        /// Draws a border pass, then a fill pass, with the same geometry, so the fill covers the
        /// centre and leaves a ring four units wide around it. The UnixTime parameter shadows the
        /// inherited field and is passed to the shaders as the current time.
        /// </summary>
        public override void Draw(float WindowWidth, float WindowHeight, int UnixTime, RenderSurface rs)
        {
            // Read once so that both passes and the label step take the same branch.
            DatasetLayerType PType = rs.GetSelectedDatasetType();

            //Border
            Renderer.SHP_DisableMembership.Set(1.0f);
            Renderer.SHP_FilterVisibility.Set(0.0f);
            Renderer.SHP_DrawDepth.Set(0);
            Renderer.SHP_SelectedIndex.Set(-1);
            Renderer.SHP_CurrentTime.Set(UnixTime);

            // Color bytes from 0 to 255 are scaled to the 0 to 1 floats the shader constants take.
            Renderer.SHP_A.Set(this.Border.A / 255f);
            Renderer.SHP_R.Set(this.Border.R / 255f);
            Renderer.SHP_G.Set(this.Border.G / 255f);
            Renderer.SHP_B.Set(this.Border.B / 255f);

            // Half-widths are fractions of the window size scaled by DPI. With Radius 8, a
            // 1200-wide window and DPIScale 1, the border half-width is (8 + 4) / 1200 = 0.01.
            Renderer.SHP_XHalfLineWidth.Set((Radius + 4) / WindowWidth * (float)Renderer.DPIScale);
            Renderer.SHP_YHalfLineWidth.Set((Radius + 4) / WindowHeight * (float)Renderer.DPIScale);

            // The input layout, topology and vertex buffer must be bound before any pass is
            // applied and drawn.
            Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayout3DTemporal;
            Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
            Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(PointGeometry.VertexBuffer, PointGeometry.VertexSize, 0));

            // Declared outside the switch so the fill pass below can reuse the RHI layer and the
            // ray index found here.
            Data.RHI rhi = null; int ClosestRayIdx = 0;
            switch (PType)
            {
                case DatasetLayerType.GeoPPI:
                case DatasetLayerType.GeoGrid:
                    // Each pass of the technique is applied in turn, and the full vertex count is
                    // drawn once per pass.
                    for (int i = 0; i < Renderer.SHP_RenderPoints3DT.Description.PassCount; i++)
                    {
                        Renderer.SHP_RenderPoints3DT.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
                        Renderer.device.ImmediateContext.Draw(PointGeometry.VertexCount, 0);
                    }
                    break;
                case DatasetLayerType.GeoRHI:
                    // The selected layer for the current product is cast to an RHI, and the ray
                    // returned by GetClosestRay(0) supplies the range.
                    rhi = rs.GetSelectedDatasetLayer(rs.Product) as Data.RHI;
                    ClosestRayIdx = rhi.GetClosestRay(0);
                    Renderer.SHP_RHIRadarLat.Set((int)(rhi.RadarInfo.Latitude * 23860929.4222222222222));
                    Renderer.SHP_RHIRadarLon.Set((int)(rhi.RadarInfo.Longitude * 11930464.71111111111));
                    Renderer.SHP_RHIRadarAzi.Set((float)rhi.FixedTiltAngle);
                    // The range is the ray's gate count times its gate size; for example, 400
                    // gates of 250 give 100000.
                    Renderer.SHP_RHIRange.Set((float)(rhi.Rays[ClosestRayIdx].GateCount * rhi.Rays[ClosestRayIdx].GateSize));
                    Renderer.SHP_RHITolerance.Set(2500f);

                    {
                        // The RHI layer's projection parameters and the origin of the GeoRHI
                        // viewport are passed to the RHI point technique.
                        Renderer.SHP_SP0.Set((float)rhi.projection.SP0);
                        Renderer.SHP_RLon.Set((int)(rhi.projection.ReferenceLongitude * 11930464.71111111111));
                        Renderer.SHP_p0.Set((float)rhi.projection.p0);
                        Renderer.SHP_n.Set((float)rhi.projection.n);
                        Renderer.SHP_F.Set((float)rhi.projection.F);
                        Renderer.SHP_Local.Set(LocalProjectionUniforms.From(rhi.projection));
                        Renderer.SHP_CenterX.Set((float)rs.viewport.Viewports[DatasetLayerType.GeoRHI].Origin.X);
                        Renderer.SHP_CenterY.Set((float)rs.viewport.Viewports[DatasetLayerType.GeoRHI].Origin.Y);
                        for (int i = 0; i < Renderer.SHP_RenderPoints3DT_RHI.Description.PassCount; i++)
                        {
                            Renderer.SHP_RenderPoints3DT_RHI.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
                            Renderer.device.ImmediateContext.Draw(PointGeometry.VertexCount, 0);
                        }
                    }


                    break;
            }


            //Fill
            Renderer.SHP_SelectedIndex.Set(-1);
            Renderer.SHP_CurrentTime.Set(UnixTime);

            Renderer.SHP_A.Set(this.Fill.A / 255f);
            Renderer.SHP_R.Set(this.Fill.R / 255f);
            Renderer.SHP_G.Set(this.Fill.G / 255f);
            Renderer.SHP_B.Set(this.Fill.B / 255f);

            // The fill uses the bare radius, so it is four units narrower than the border drawn
            // before it.
            Renderer.SHP_XHalfLineWidth.Set((Radius) / WindowWidth * (float)Renderer.DPIScale);
            Renderer.SHP_YHalfLineWidth.Set((Radius) / WindowHeight * (float)Renderer.DPIScale);

            
            // The full input state is bound again before the fill draws.
            Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayout3DTemporal;
            Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
            Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(PointGeometry.VertexBuffer, PointGeometry.VertexSize, 0));

            switch (PType)
            {
                case DatasetLayerType.GeoPPI:
                case DatasetLayerType.GeoGrid:
                    for (int i = 0; i < Renderer.SHP_RenderPoints3DT.Description.PassCount; i++)
                    {
                        Renderer.SHP_RenderPoints3DT.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
                        Renderer.device.ImmediateContext.Draw(PointGeometry.VertexCount, 0);
                    }
                    break;
                case DatasetLayerType.GeoRHI:


                    // Reuses rhi and ClosestRayIdx from the border pass; this works because PType
                    // sends both switches into the same GeoRHI branch.
                    Renderer.SHP_RHIRadarLat.Set((int)(rhi.RadarInfo.Latitude * 23860929.4222222222222));
                    Renderer.SHP_RHIRadarLon.Set((int)(rhi.RadarInfo.Longitude * 11930464.71111111111));
                    Renderer.SHP_RHIRadarAzi.Set((float)rhi.FixedTiltAngle);
                    Renderer.SHP_RHIRange.Set((float)(rhi.Rays[ClosestRayIdx].GateCount * rhi.Rays[ClosestRayIdx].GateSize));
                    Renderer.SHP_RHITolerance.Set(2500f);

                    {
                        Renderer.SHP_SP0.Set((float)rhi.projection.SP0);
                        Renderer.SHP_RLon.Set((int)(rhi.projection.ReferenceLongitude * 11930464.71111111111));
                        Renderer.SHP_p0.Set((float)rhi.projection.p0);
                        Renderer.SHP_n.Set((float)rhi.projection.n);
                        Renderer.SHP_F.Set((float)rhi.projection.F);
                        Renderer.SHP_Local.Set(LocalProjectionUniforms.From(rhi.projection));
                        Renderer.SHP_CenterX.Set((float)rs.viewport.Viewports[DatasetLayerType.GeoRHI].Origin.X);
                        Renderer.SHP_CenterY.Set((float)rs.viewport.Viewports[DatasetLayerType.GeoRHI].Origin.Y);
                        for (int i = 0; i < Renderer.SHP_RenderPoints3DT_RHI.Description.PassCount; i++)
                        {
                            Renderer.SHP_RenderPoints3DT_RHI.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
                            Renderer.device.ImmediateContext.Draw(PointGeometry.VertexCount, 0);
                        }
                    }

                    break;
            }

            // Without a label geometry nothing more is drawn, and this class's constructor does
            // not build one.
            if (LabelGeometry == null)
                return;

            //Labels
            Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
            Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalTemporalInputLayout;

            // Text scale comes from the viewport of the selected dataset type.
            Renderer.TXT_MetersPerPoint.Set((float)rs.viewport.GetScale(rs.GetSelectedDatasetType()));
            Renderer.TXT_CurrentTime.Set(UnixTime);
            Renderer.TXT_FilterVisibility.Set(0.0f);
            Renderer.TXT_DrawDepth.Set(0);

            // Labels are drawn only for PPI and grid datasets; for RHI the method ends after the
            // fill pass.
            if (PType == DatasetLayerType.GeoPPI || PType == DatasetLayerType.GeoGrid)
            {
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(LabelGeometry.VertexBuffer, LabelGeometry.VertexSize, 0));
                for (int i = 0; i < Renderer.TXT_RenderGeographicalTextTemporal.Description.PassCount; i++)
                {
                    Renderer.TXT_RenderGeographicalTextTemporal.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.Draw(LabelGeometry.VertexCount, 0);
                }
            }
        }
    }
}
