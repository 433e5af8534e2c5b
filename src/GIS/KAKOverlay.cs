/*
 * Builds and draws a point-and-label overlay from timestamped positions, with red fill and black
 * border colors. Each position becomes a vertex that stays visible until the next position's time.
 * The last vertex is held for a fixed tolerance. The constructor swaps the new point and label
 * geometry in. Draw renders the points twice, first a wider border pass and then a narrower grey
 * pass, and finally calls the base draw.
 */
using GURU.Core.ALPACAS;
using GURU2.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GURU2.GIS
{
    public class KAKOverlay : VehicleOverlay
    {
        /// <summary>
        /// Copy of the input positions in the order given; vertex i matches positions[i].
        /// </summary>
        public ALPACASPosition[] positions;

        public KAKOverlay(ALPACASPosition[] positions)
        {
            List<ALPACASPosition> pos = positions.ToList();

            this.positions = pos.ToArray();
            FileName = "";

            Name = "KAK";
            Fill = System.Drawing.Color.Red;
            Border = System.Drawing.Color.Black;
            Radius = 8;

            // Seconds the last position stays visible; the same amount is added to the overlay's
            // end time.
            double ALPACASToleranceSeconds = 1200;

            // Min and Max throw on an empty array. The window runs from the earliest time to the
            // latest plus the tolerance, so times 1000 and 1600 give UnixTime 1000 and Duration
            // 1800.
            uint minTime = pos.Select(x => x.Time).Min();
            uint maxTime = pos.Select(x => x.Time).Max();

            UnixTime = minTime;
            Duration = (uint)(maxTime + ALPACASToleranceSeconds - minTime);

            int[] latvals = new int[pos.Count];
            int[] lonvals = new int[pos.Count];
            double[][] coordVals = new double[pos.Count][];
            int[] vertexIDs = new int[pos.Count];
            uint[] vertexUT = new uint[pos.Count];
            uint[] vertexFade = new uint[pos.Count];
            string[] vertexText = new string[pos.Count];
            float[] vertexScale = new float[pos.Count];
            // Every vertex except the last fades when the next position in array order begins. The
            // last vertex has no successor, so it is filled in separately below.
            for (int i = 0; i < pos.Count - 1; ++i)
            {
                latvals[i] = (int)(pos[i].Latitude * 23860929.422222223);
                lonvals[i] = (int)(pos[i].Longitude * 11930464.711111112);
                coordVals[i] = new double[] { pos[i].Longitude, pos[i].Latitude };
                vertexIDs[i] = i;
                vertexUT[i] = pos[i].Time;
                vertexFade[i] = pos[i + 1].Time - pos[i].Time;
                vertexText[i] = pos[i].Label;
                vertexScale[i] = 14;
            }
            int last = latvals.Length - 1;

            latvals[last] = (int)(pos[last].Latitude * 23860929.422222223);
            lonvals[last] = (int)(pos[last].Longitude * 11930464.711111112);
            coordVals[last] = new double[] { pos[last].Longitude, pos[last].Latitude };
            vertexIDs[last] = last;
            vertexUT[last] = pos[last].Time;
            // Ceiling turns the tolerance into whole seconds for the uint fade.
            vertexFade[last] = (uint)Math.Ceiling(ALPACASToleranceSeconds);
            vertexText[last] = pos[last].Label;
            vertexScale[last] = 14;

            GISGeometry4D gISGeometry4D = new GISGeometry4D(GISTopology.Points, IndexBitWidth.int32, latvals, lonvals, vertexIDs, vertexUT, vertexFade);
            TemporalPlaceLabelGeometry temporalPlaceLabelGeometry = Renderer.OpenSans.labelFactory.GenerateTemporalPlaceLabelVBO(coordVals.ToList(), vertexScale.ToList(), vertexText.ToList(), vertexUT.ToList(), vertexFade.ToList());

            // Any geometry already held is disposed only after the new geometry is assigned, so
            // the fields never refer to disposed buffers.
            GISGeometry4D markedForDispose = PointGeometry;
            TemporalPlaceLabelGeometry labelMarkedForDispose = LabelGeometry;

            PointGeometry = gISGeometry4D;
            LabelGeometry = temporalPlaceLabelGeometry;

            if (markedForDispose != null) markedForDispose.Dispose();
            if (labelMarkedForDispose != null) labelMarkedForDispose.Dispose();
        }

        public override void Draw(float WindowWidth, float WindowHeight, int UnixTime, RenderSurface rs)
        {
            // Membership and visibility filtering are turned off, and both passes set current time
            // to 0.
            Renderer.SHP_DisableMembership.Set(1f);
            Renderer.SHP_FilterVisibility.Set(0f);
            Renderer.SHP_DrawDepth.Set(0);

            Renderer.SHP_SelectedIndex.Set(-1);
            Renderer.SHP_CurrentTime.Set(0);
            Renderer.SHP_A.Set((float)Border.A / 255);
            Renderer.SHP_R.Set((float)Border.R / 255);
            Renderer.SHP_G.Set((float)Border.G / 255);
            Renderer.SHP_B.Set((float)Border.B / 255);

            // The border pass draws each point at half the radius plus 2 in the border color.
            // Widths are divided by window size and scaled by DPI to give normalized half-widths;
            // Radius 8 gives 6 before scaling.
            Renderer.SHP_XHalfLineWidth.Set(((float)Radius * 0.5f + 2) / WindowWidth * (float)Renderer.DPIScale);
            Renderer.SHP_YHalfLineWidth.Set(((float)Radius * 0.5f + 2) / WindowHeight * (float)Renderer.DPIScale);
            Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
            Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.PointList;
            Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0,
                new SlimDX.Direct3D11.VertexBufferBinding(PointGeometry.VertexBuffer, PointGeometry.VertexSize, 0));

            for (int i = 0; i < Renderer.SHP_RenderPoints2DT.Description.PassCount; ++i)
            {
                Renderer.SHP_RenderPoints2DT.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);

                Renderer.device.ImmediateContext.Draw(PointGeometry.VertexCount, 0);
            }

            // The second pass draws over the first at plain half radius in opaque light grey,
            // which leaves a border ring 2 wide around each point.
            Renderer.SHP_SelectedIndex.Set(-1);
            Renderer.SHP_CurrentTime.Set(0);
            Renderer.SHP_A.Set(1f);
            Renderer.SHP_R.Set(0.75f);
            Renderer.SHP_G.Set(0.75f);
            Renderer.SHP_B.Set(0.75f);

            Renderer.SHP_XHalfLineWidth.Set(((float)Radius * 0.5f) / WindowWidth * (float)Renderer.DPIScale);
            Renderer.SHP_YHalfLineWidth.Set(((float)Radius * 0.5f) / WindowHeight * (float)Renderer.DPIScale);
            Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
            Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.PointList;
            Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0,
                new SlimDX.Direct3D11.VertexBufferBinding(PointGeometry.VertexBuffer, PointGeometry.VertexSize, 0));

            for (int i = 0; i < Renderer.SHP_RenderPoints2DT.Description.PassCount; ++i)
            {
                Renderer.SHP_RenderPoints2DT.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);

                Renderer.device.ImmediateContext.Draw(PointGeometry.VertexCount, 0);
            }

            // Called last, so anything the base draws comes after both point passes.
            base.Draw(WindowWidth, WindowHeight, UnixTime, rs);
        }
    }
}
