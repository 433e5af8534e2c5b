/*
 * Lets the user measure a circle on a geographic PPI view. A Control plus left press fixes a
 * center. Dragging with both held sets the radius to the WGS84 ellipsoidal distance from that
 * center, and releasing the mouse or the Control key removes the circle. Each update rebuilds GPU
 * geometry for a black outline, a colored outline and a radius label, and DrawOverlay draws
 * whichever of these exist on GeoPPI and GeoGrid surfaces. A non-null CreationLonLat marks an
 * active measurement and is the state the handlers check.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Drawing;
using System.Windows;
using GURU2.Rendering;
using GURU2.Data;
using SlimDX;
using SlimDX.D3DCompiler;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using GURU2.Utilities;
using System.Collections.Generic;
using Gavaghan.Geodesy;


namespace GURU2.Tools
{
    public class AxisymmetricAnalysisTool : Tool
    {
        static AxisymmetricAnalysisTool Instance = new AxisymmetricAnalysisTool();
        public static Tool Get()
        {
            return Instance;
        }

        /// <summary>
        /// Center as {longitude, latitude}; null whenever no circle is being drawn.
        /// </summary>
        double[] CreationLonLat = null;
        /// <summary>
        /// Radius in meters of the current circle; negative infinity until the first update.
        /// </summary>
        double CreationRadius = double.NegativeInfinity;
        PlaceLabelGeometry CreationLabel = null;
        PolygonGeometry polyFG = null;
        PolygonGeometry polyBG = null;

        public AxisymmetricAnalysisTool()
        {
        }

        public override void OnSelect()
        {
            ToolCursor = System.Windows.Input.Cursors.Arrow;
        }

        public override void OnChangeTab(int NewTab, string Tab)
        {
        }

        public override void OnChangeDataset(DataBinding db, Dataset ds)
        {
        }

        public override void DrawOverlay(RenderSurface RenderSurface)
        {
            // Only geographic layer types get the overlay, and the meters-per-point scale is
            // always taken for GeoPPI.
            DatasetLayerType dlt = RenderSurface.GetSelectedDatasetType();
            if(dlt == DatasetLayerType.GeoPPI || dlt == DatasetLayerType.GeoGrid)
            {
                // Each outline takes two passes. First the polygon's points are expanded into
                // TXT_StreamBuffer by a stream-output effect; then that buffer is rebound as
                // line-list-with-adjacency input with a 32-byte stride and widened into lines.
                // DrawAuto draws however many vertices the first pass wrote.
                if (polyBG != null)
                {
                    Renderer.TXT_LineWeight.Set((float)3.5);
                    Renderer.TXT_MetersPerPoint.Set((float)RenderSurface.viewport.GetScale(DatasetLayerType.GeoPPI));
                    Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                    Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalEllipseInputLayout;
                    Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(polyBG.VertexBuffer, polyBG.VertexSize, 0));
                    Renderer.device.ImmediateContext.StreamOutput.SetTargets(new StreamOutputBufferBinding(Renderer.TXT_StreamBuffer, 0));
                    Renderer.TXT_RenderGeographicalEllipseSB.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.Draw(polyBG.VertexCount, 0);
                    // Stream output is unbound before the same buffer is bound as vertex input,
                    // since Direct3D 11 does not allow one buffer in both roles at once.
                    Renderer.device.ImmediateContext.StreamOutput.SetTargets((StreamOutputBufferBinding[])null);
                    Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.LineListWithAdjacency;
                    Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_LinePrimitiveInputLayout;
                    Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(Renderer.TXT_StreamBuffer, 32, 0));
                    Renderer.TXT_ExpandLinePrimitives.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.DrawAuto();
                }
                // Drawn after the 3.5-weight background outline and thinner, so the black shows as
                // a border around the colored line.
                if (polyFG != null)
                {
                    Renderer.TXT_LineWeight.Set((float)2);
                    Renderer.TXT_MetersPerPoint.Set((float)RenderSurface.viewport.GetScale(DatasetLayerType.GeoPPI));
                    Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                    Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalEllipseInputLayout;
                    Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(polyFG.VertexBuffer, polyFG.VertexSize, 0));
                    Renderer.device.ImmediateContext.StreamOutput.SetTargets(new StreamOutputBufferBinding(Renderer.TXT_StreamBuffer, 0));
                    Renderer.TXT_RenderGeographicalEllipseSB.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.Draw(polyFG.VertexCount, 0);
                    Renderer.device.ImmediateContext.StreamOutput.SetTargets((StreamOutputBufferBinding[])null);
                    Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.LineListWithAdjacency;
                    Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_LinePrimitiveInputLayout;
                    Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(Renderer.TXT_StreamBuffer, 32, 0));
                    Renderer.TXT_ExpandLinePrimitives.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.DrawAuto();
                }
                if (CreationLabel != null)
                {
                    Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                    Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalInputLayout;
                    Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(CreationLabel.VertexBuffer, CreationLabel.VertexSize, 0));
                    // A radius above 1000 m gives red text with a white border; otherwise white
                    // text with a black border.
                    if(CreationRadius > 1000)
                    {
                        Renderer.TXT_FillColor.Set(new Vector4(1, 0, 0, 1));
                        Renderer.TXT_BorderColor.Set(new Vector4(1, 1, 1, 1));
                    }
                    else
                    {
                        Renderer.TXT_FillColor.Set(new Vector4(1, 1, 1, 1));
                        Renderer.TXT_BorderColor.Set(new Vector4(0, 0, 0, 1));
                    }
                    for (int pass = 0; pass < Renderer.TXT_RenderGeographicalText.Description.PassCount; pass++)
                    {
                        Renderer.TXT_RenderGeographicalText.GetPassByIndex(pass).Apply(Renderer.device.ImmediateContext);
                        Renderer.device.ImmediateContext.Draw(CreationLabel.VertexCount, 0);
                    }

                    // Restores white-on-black text colors so later text drawing starts from them.
                    Renderer.TXT_FillColor.Set(new Vector4(1, 1, 1, 1));
                    Renderer.TXT_BorderColor.Set(new Vector4(0, 0, 0, 1));
                }
            }
        }

        /// <summary>
        /// Records center and radius, rebuilds all three geometries and requests a redraw. Each new
        /// object is stored before the old one is disposed, so a field never points to a disposed
        /// object.
        /// </summary>
        private void UpdateCreationEllipse(double[] LonLat, double Radius)
        {
            CreationLonLat = LonLat;
            CreationRadius = Radius;
            List<PolygonDefinition> pdl = new List<PolygonDefinition>();
            // GenerateEllipse takes latitude first, hence index 1 then 0; equal radii make a
            // circle.
            pdl.Add(PolygonDefinition.GenerateEllipse(LonLat[1], LonLat[0], Radius, Radius, System.Drawing.Color.Black, 0, 0));
            var nbg = new PolygonGeometry(pdl);
            var obg = polyBG;
            polyBG = nbg;
            if (obg != null)
                obg.Dispose();
            // The one definition is black when the background geometry is built and is recolored
            // only afterwards for the foreground: white below 1000 m, red at 1000 m and above.
            if (Radius < 1000)
            {
                pdl[0].Color = System.Drawing.Color.White;
            }
            else
            {
                pdl[0].Color = System.Drawing.Color.Red;
            }
            var nfg = new PolygonGeometry(pdl);
            var ofg = polyFG;
            polyFG = nfg;
            if (ofg != null)
                ofg.Dispose();

            List<double[]> lll = new List<double[]>();
            lll.Add(LonLat);
            List<float> fontsize = new List<float>();
            fontsize.Add(16f);
            List<string> strings = new List<string>();
            // Rounded to whole meters, so 1234.6 gives "r = 1235m".
            strings.Add("r = " + Radius.ToString("0") + "m");
            List<LabelAnchorPoint> anchors = new List<LabelAnchorPoint>();
            anchors.Add(LabelAnchorPoint.MiddleCenter);
            var labelGeometry = Renderer.OpenSans.labelFactory.GeneratePlaceLabelVBO(lll, fontsize, strings, anchors);
            var Olabel = CreationLabel;
            CreationLabel = labelGeometry;
            if (Olabel != null)
                Olabel.Dispose();
            Renderer.RerenderAll();
        }

        /// <summary>
        /// Keeps the stored center and changes only the radius, so a center must already be set.
        /// </summary>
        private void UpdateCreationEllipse(double Radius)
        {
            UpdateCreationEllipse(CreationLonLat, Radius);
        }

        /// <summary>
        /// Clearing the center ends the measurement for every handler; the three geometries are
        /// unhooked, then disposed, and the views redrawn.
        /// </summary>
        private void ClearCreationEllipse()
        {
            CreationLonLat = null;
            var nbg = (PolygonGeometry)null;
            var obg = polyBG;
            polyBG = nbg;
            if (obg != null)
                obg.Dispose();
            var nfg = (PolygonGeometry)null;
            var ofg = polyFG;
            polyFG = nfg;
            if (ofg != null)
                ofg.Dispose();
            var nlbl = (PlaceLabelGeometry)null;
            var olbl = CreationLabel;
            CreationLabel = nlbl;
            if (olbl != null)
                olbl.Dispose();
            Renderer.RerenderAll();
        }

        public override bool SuppressDrag()
        {
            // Returns true only while a center is set, that is, during a measurement.
            if(CreationLonLat != null)
                return true;
            return false;
        }

        public override bool SuppressMouseWheel()
        {
            return false;
        }

        public override bool MouseDown()
        {
            DatasetLayer dl = Tool.RenderSurface.GetSelectedDatasetLayer(Tool.RenderSurface.Product);
            // Starts a measurement only for a Control plus left press over a GeoPPI layer, with
            // radius 0 at the pointer; it returns false either way.
            if (Tool.ControlKey && Tool.PressedButton == MouseButton.Left && dl != null && dl.Type == DatasetLayerType.GeoPPI)
            {
                double[] LonLat = Tool.RenderSurface.viewport.ClientToSpatial(DatasetLayerType.GeoPPI, Tool.RenderSurface.GetClientSize(), Tool.MousePosition);
                double Radius = 0.0;
                UpdateCreationEllipse(LonLat, Radius);
            }
            return false;
        }

        public override bool MouseUp()
        {
            // Any button release ends an active measurement.
            if (CreationLonLat != null)
            {
                ClearCreationEllipse();
            }
            return false;
        }

        public override bool MouseMove(RenderSurface RenderSurface)
        {
            double[] LonLat = RenderSurface.viewport.ClientToSpatial(DatasetLayerType.GeoPPI, RenderSurface.GetClientSize(), Tool.MousePosition);
            double Radius = 0.0;
            // The radius is the WGS84 ellipsoidal distance in meters between pointer and center,
            // and GlobalCoordinates takes latitude first. The method returns true only when the
            // radius was updated.
            if(CreationLonLat != null && Tool.ControlKey && Tool.LeftButtonDown)
            {
                var calc = new GeodeticCalculator();
                Radius = calc.CalculateGeodeticCurve(
                    Ellipsoid.WGS84,
                    new GlobalCoordinates(LonLat[1], LonLat[0]),
                    new GlobalCoordinates(CreationLonLat[1], CreationLonLat[0])
                ).EllipsoidalDistance;
                UpdateCreationEllipse(Radius);
                return true;
            }
            return false;
        }

        public override bool MouseWheel()
        {
            return false;
        }

        public override bool MouseEnter(RenderSurface RenderSurface)
        {
            return false;
        }
        public override bool MouseLeave(RenderSurface RenderSurface)
        {
            return false;
        }

        public override bool KeyDown()
        {
            return false;
        }

        public override bool KeyUp()
        {
            // Releasing any key while Control is no longer held ends the measurement.
            if (CreationLonLat != null && !Tool.ControlKey)
            {
                ClearCreationEllipse();
            }
            return false;
        }

    }
}
