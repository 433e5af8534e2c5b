/*
 * Builds a sounding track overlay from time-ordered positions and draws it as a trail of line
 * segments, bordered and filled balloon points, and text labels of altitude and, when present,
 * ThetaE. The constructor derives each point's time window from the gaps between samples. It uses
 * the median gap for the overall span and for the last point, and builds the point, trail and
 * label geometries from the same parallel arrays. Draw uses the App trail and balloon settings to
 * decide which parts appear, and uses ExecuteTechniqueIndexed for the indexed trail passes.
 */
using GURU2.Data;
using GURU2.Rendering;
using GURU.Core.ALPACAS;
using SlimDX;
using SlimDX.Direct3D11;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;

namespace GURU2.GIS
{
    public class WinsondOverlay : VehicleOverlay
    {
        /// <summary>
        /// Needs at least two positions in ascending time order. With one position DT is empty and
        /// reading the median throws, and because the times are unsigned a decreasing pair cannot
        /// give a negative gap.
        /// </summary>
        public WinsondOverlay(string Name, ALPACASPosition[] bls)
        {
            FileName = "";
            this.Name = Name;
            Radius = 15;

            //Compute median difference between time samples
            List<double> DT = new List<double>(bls.Length);
            // Gaps between consecutive samples, so n positions give n - 1 gaps.
            for (int i = 0; i < bls.Length - 1; i++)
            {
                DT.Add(bls[i + 1].Time - bls[i].Time);
            }

            DT = DT.OrderBy(x => x).ToList();

            // Index Count / 2 picks the middle gap, or the upper of the two middle gaps for an
            // even count. For example, times 0, 10, 20, 50 give sorted gaps 10, 10, 30 and a
            // median of 10.
            double MedianDT = DT[DT.Count / 2];

            UnixTime = bls[0].Time;
            // The overlay spans one median gap past the last sample; with the times above this is
            // 50 + 10 - 0 = 60. The this qualifier is needed because the local Duration array
            // shadows the field.
            this.Duration = (uint)(bls[bls.Length - 1].Time + MedianDT - bls[0].Time);

            // Latest sample time, used so that every trail segment stays visible until 600 seconds
            // after it.
            uint MaxTime = bls[bls.Length - 1].Time;

            int[] Lat = new int[bls.Length];
            int[] Lon = new int[bls.Length];
            double[][] LonLat = new double[bls.Length][];
            int[] Height = new int[bls.Length];
            uint[] Time = new uint[bls.Length];
            uint[] Duration = new uint[bls.Length];
            uint[] Trail_Duration = new uint[bls.Length];
            string[] Labels = new string[bls.Length];
            float[] Size = new float[bls.Length];


            // Two indices per segment, joining each point to the next, which forms a line list of
            // n - 1 segments.
            int[] Indices = new int[(bls.Length - 1) * 2];
            for (int i = 0; i < bls.Length - 1; i++)
            {
                Lat[i] = (int)(bls[i].Latitude * 23860929.4222222222222);
                Lon[i] = (int)(bls[i].Longitude * 11930464.71111111111);
                LonLat[i] = new double[] { bls[i].Longitude, bls[i].Latitude };
                Height[i] = (int)bls[i].Altitude;
                Time[i] = bls[i].Time;
                // Each point is shown until the next sample arrives; a zero gap is raised to 1 so
                // that no point gets an empty window.
                Duration[i] = Math.Max(bls[i + 1].Time - bls[i].Time, 1);
                // All trail windows end at MaxTime + 600. For example, a point at time 20 with
                // MaxTime 50 gets 50 - 20 + 600 = 630.
                Trail_Duration[i] = MaxTime - bls[i].Time + 600;
                // The label is the altitude rounded to whole metres, with ThetaE to one decimal
                // appended unless ThetaE is negative infinity.
                Labels[i] = bls[i].Altitude.ToString("0") + "m";
                if (!float.IsNegativeInfinity(bls[i].ThetaE))
                    Labels[i] += " / " + bls[i].ThetaE.ToString("0.0") + "K";
                Size[i] = 14;
                Indices[i * 2] = i;
                Indices[i * 2 + 1] = i + 1;
            }
            // The last point has no next sample, so its window is the median gap rounded up, with
            // a minimum of 1; a median of 2.5 gives 3.
            int idx = Lat.Length - 1;
            Lat[idx] = (int)(bls[idx].Latitude * 23860929.4222222222222);
            Lon[idx] = (int)(bls[idx].Longitude * 11930464.71111111111);
            LonLat[idx] = new double[] { bls[idx].Longitude, bls[idx].Latitude };
            Height[idx] = (int)bls[idx].Altitude;
            Time[idx] = bls[idx].Time;
            Duration[idx] = (uint)Math.Max(Math.Ceiling(MedianDT), 1);
            Trail_Duration[idx] = MaxTime - bls[idx].Time + 600;
            Labels[idx] = bls[idx].Altitude.ToString("0") + "m";
            if (!float.IsNegativeInfinity(bls[idx].ThetaE))
                Labels[idx] += " / " + bls[idx].ThetaE.ToString("0.0") + "K";
            Size[idx] = 14;

            // Points use integer heights and no draw-order array. The trail adds the segment
            // indices and the longer trail windows.
            PointGeometry = new GISGeometry4D(GISTopology.Points, IndexBitWidth.int32, Lon, Lat, Height, Time, Duration, null);
            // Built only when there is at least one segment.
            if (Indices.Length > 0)
                TrailGeometry = new GISGeometry4D(GISTopology.Lines, IndexBitWidth.int32, Lon, Lat, Height, Time, Trail_Duration, Indices);

            // Labels share the points' positions, times and windows, so each label appears and
            // disappears with its point.
            LabelGeometry = Rendering.Renderer.OpenSans.labelFactory.GenerateTemporalPlaceLabelVBO(
                                            LonLat.ToList(), Size.ToList(), Labels.ToList(), Time.ToList(), Duration.ToList());
        }

        /// <summary>
        /// Draws in the order trail, border, fill, labels. The trail setting gates the trail, and
        /// the balloon setting gates the border, fill and labels together.
        /// </summary>
        public override void Draw(float WindowWidth, float WindowHeight, int UnixTime, RenderSurface rs)
        {
            // Trail width comes from the X DPI scale. At scale 1 it is 1.5, and dividing by half
            // the window size (500 for a 1000-wide window) gives a half-width of 0.003.
            float OrbLineWidth = (float)rs.render_geo.GetDPIScale().DpiScaleX * 1.5f;
            float hw = WindowWidth / 2;
            float hh = WindowHeight / 2;

            //Trail
            Renderer.SHP_DisableMembership.Set(1.0f);
            Renderer.SHP_FilterVisibility.Set(0.0f);
            Renderer.SHP_DrawDepth.Set(0);
            Renderer.SHP_SelectedIndex.Set(-1);
            Renderer.SHP_CurrentTime.Set(UnixTime);

            if (TrailGeometry != null && App.Winsond_ShowTrails > 0)
            {
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.LineList;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(TrailGeometry.VertexBuffer, TrailGeometry.VertexSize, 0));
                Renderer.device.ImmediateContext.InputAssembler.SetIndexBuffer(TrailGeometry.IndexBuffer, TrailGeometry.IndexBufferFormat, 0);

                // An opaque black underlay is drawn 1.8 times wider first, so the Winsond
                // technique drawn on top at normal width shows with a dark edge.
                Renderer.SHP_A.Set(1);
                Renderer.SHP_R.Set(0);
                Renderer.SHP_G.Set(0);
                Renderer.SHP_B.Set(0);

                Renderer.SHP_XHalfLineWidth.Set(OrbLineWidth / hw * 1.8f);
                Renderer.SHP_YHalfLineWidth.Set(OrbLineWidth / hh * 1.8f);
                // PrimitiveCount * 2 is the index count for a line list, at two indices per
                // segment.
                ExecuteTechniqueIndexed(Renderer.SHP_RenderLines2DT,
                                TrailGeometry.PrimitiveCount * 2);

                Renderer.SHP_XHalfLineWidth.Set(OrbLineWidth / hw);
                Renderer.SHP_YHalfLineWidth.Set(OrbLineWidth / hh);
                ExecuteTechniqueIndexed(Renderer.SHP_RenderLines2DT_Winsond,
                                TrailGeometry.PrimitiveCount * 2);
            }

            //Border
            if (App.Winsond_ShowBalloons > 0)
            {
                Renderer.SHP_DisableMembership.Set(1.0f);
                Renderer.SHP_FilterVisibility.Set(0.0f);
                Renderer.SHP_DrawDepth.Set(0);
                Renderer.SHP_SelectedIndex.Set(-1);
                Renderer.SHP_CurrentTime.Set(UnixTime);

                Renderer.SHP_A.Set(this.Border.A / 255f);
                Renderer.SHP_R.Set(this.Border.R / 255f);
                Renderer.SHP_G.Set(this.Border.G / 255f);
                Renderer.SHP_B.Set(this.Border.B / 255f);

                // The border uses Radius + 2 and the fill below uses the bare Radius, leaving a
                // two-unit ring. Unlike the trail widths, these divide by the full window size.
                Renderer.SHP_XHalfLineWidth.Set((Radius + 2) / WindowWidth * (float)Renderer.DPIScale);
                Renderer.SHP_YHalfLineWidth.Set((Radius + 2) / WindowHeight * (float)Renderer.DPIScale);

                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(PointGeometry.VertexBuffer, PointGeometry.VertexSize, 0));

                for (int i = 0; i < Renderer.SHP_RenderPoints2DT.Description.PassCount; i++)
                {
                    Renderer.SHP_RenderPoints2DT.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.Draw(PointGeometry.VertexCount, 0);
                }

                //Fill
                Renderer.SHP_SelectedIndex.Set(-1);
                Renderer.SHP_CurrentTime.Set(UnixTime);

                Renderer.SHP_A.Set(this.Fill.A / 255f);
                Renderer.SHP_R.Set(this.Fill.R / 255f);
                Renderer.SHP_G.Set(this.Fill.G / 255f);
                Renderer.SHP_B.Set(this.Fill.B / 255f);

                Renderer.SHP_XHalfLineWidth.Set((Radius) / WindowWidth * (float)Renderer.DPIScale);
                Renderer.SHP_YHalfLineWidth.Set((Radius) / WindowHeight * (float)Renderer.DPIScale);

                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(PointGeometry.VertexBuffer, PointGeometry.VertexSize, 0));

                for (int i = 0; i < Renderer.SHP_RenderPoints2DT.Description.PassCount; i++)
                {
                    Renderer.SHP_RenderPoints2DT.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.Draw(PointGeometry.VertexCount, 0);
                }

                //Labels
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalTemporalInputLayout;

                // Text scale always comes from the GeoPPI viewport, whatever dataset is selected.
                Renderer.TXT_MetersPerPoint.Set((float)rs.viewport.GetScale(DatasetLayerType.GeoPPI));
                Renderer.TXT_CurrentTime.Set(UnixTime);
                Renderer.TXT_FilterVisibility.Set(0.0f);
                Renderer.TXT_DrawDepth.Set(0);

                // Returning here skips only the labels, since they are the last step.
                if (LabelGeometry == null)
                    return;

                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(LabelGeometry.VertexBuffer, LabelGeometry.VertexSize, 0));
                for (int i = 0; i < Renderer.TXT_RenderGeographicalTextTemporal.Description.PassCount; i++)
                {
                    Renderer.TXT_RenderGeographicalTextTemporal.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.Draw(LabelGeometry.VertexCount, 0);
                }
            }
        }

        /// <summary>
        /// Applies each pass of T and draws Indices indices from the start of the bound index
        /// buffer. The caller must bind the input layout, topology, vertex buffer and index buffer
        /// first.
        /// </summary>
        public static void ExecuteTechniqueIndexed(EffectTechnique T, int Indices)
        {
            for (int i = 0; i < T.Description.PassCount; i++)
            {
                T.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
                Renderer.device.ImmediateContext.DrawIndexed(Indices, 0, 0);
            }
        }
    }
}
