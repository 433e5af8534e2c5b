/*
 * Collects user-drawn map annotations (freehand scribbles, polylines, polygons, paired icons,
 * labels and an alert banner) and turns them into GPU geometry that DrawOverlay paints over the
 * map. Mouse handlers on the UI thread convert clicks and drags to fixed-point lon/lat triples,
 * push them into pt_queue, and launch a background job that drains the queue into working_pts
 * under GeometryLock. That job rebuilds the in-progress preview and builds geometry for finished
 * shapes that still lack it. Icons, labels and the alert sit in parallel lists under IconLabelLock
 * and a second job rebuilds all of their geometry at once. undo_queue records each action in order
 * so Undo and Clear can remove them newest first, and FinalizeAnnotation hands everything to an
 * Annotation and resets the tool.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Input;

using GURU2.Data;
using GURU2.Operations;
using GURU2.Rendering;

using GURU.Core.Threading;

namespace GURU2.Tools
{
    /// <summary>
    /// A single shared instance serves every render surface, so all fields below hold one
    /// annotation in progress at a time.
    /// </summary>
    public class AnnotationTool : Tool
    {
        /// <summary>
        /// Created once at type load and returned by Get, so every caller sees the same lists,
        /// locks and undo history.
        /// </summary>
        private static AnnotationTool Instance = new AnnotationTool();

        public static Tool Get()
        {
            return AnnotationTool.Instance;
        }

        #region User Functionality

        /// <summary>
        /// Mode picked by SetCreationState. It decides which MouseDown branch runs, which shape
        /// UpdateWorkingGeometry builds, and which type FinalizeUserGeometry records for a finished
        /// shape.
        /// </summary>
        private AnnotationCreationType CurrentCreation = AnnotationCreationType.None;
        /// <summary>
        /// One entry per user-visible action, appended in creation order. Undo and Clear read from
        /// the end, so the last action is removed first. An icon or label pair has a single entry
        /// even though it adds two rows to every icon and label list.
        /// </summary>
        private List<AnnotationCreationType> undo_queue = new List<AnnotationCreationType>();

        /// <summary>
        /// True only between a left press and the matching left release in Scribble mode. While
        /// set, mouse moves feed points and a right click does not finalize.
        /// </summary>
        private bool Scribbling = false;

        /// <summary>
        /// Hand-off from UI-thread mouse handlers to the geometry worker. Each item is {lon, lat,
        /// 0} scaled to 32-bit fixed point, and the worker moves them into working_pts.
        /// </summary>
        private ConcurrentQueue<int[]> pt_queue = new ConcurrentQueue<int[]>();
        /// <summary>
        /// Points of the shape being drawn. FinalizeUserGeometry gives this list to final_pts and
        /// replaces it with a fresh one rather than copying it.
        /// </summary>
        private List<int[]> working_pts = new List<int[]>();
        /// <summary>
        /// Preview of the shape in progress, rebuilt by UpdateWorkingGeometry and drawn after the
        /// finished shapes. The old instance is disposed each time it is replaced.
        /// </summary>
        private GISGeometry WorkingGeometry = null;

        /// <summary>
        /// Line thickness in screen pixels. It is turned into meters at the moment a shape starts,
        /// so a finished line keeps its ground width as the zoom changes.
        /// </summary>
        public float AssignedThickness = 3.5f;

        /// <summary>
        /// Thickness of the current shape in meters, computed as AssignedThickness times
        /// meters-per-pixel when the shape begins. For example, 3.5 px at 100 m/px stores 350 m.
        /// </summary>
        private float WorkingThickness;
        /// <summary>
        /// Colors are stored in A, R, G, B order, matching the SHP_A/R/G/B order in DrawOverlay and
        /// Color.FromArgb in GetColor. The default is opaque white.
        /// </summary>
        private volatile float[] WorkingFG = new float[] { 1.0f, 1.0f, 1.0f, 1.0f };
        public volatile float[] AssignedFG = new float[] { 1.0f, 1.0f, 1.0f, 1.0f };
        /// <summary>
        /// The background color is drawn as a wider halo under each line and as the larger icon of
        /// each pair. The default is opaque black.
        /// </summary>
        private volatile float[] WorkingBG = new float[] { 1.0f, 0.0f, 0.0f, 0.0f };
        public volatile float[] AssignedBG = new float[] { 1.0f, 0.0f, 0.0f, 0.0f };

        /// <summary>
        /// Parallel lists with one row per finished line or polygon, indexed alike: points,
        /// creation type, colors, thickness in meters and built geometry. FinalGeometry is filled
        /// later by the worker, so it can be shorter than the others.
        /// </summary>
        private List<List<int[]>> final_pts = new List<List<int[]>>();
        private List<AnnotationCreationType> FinalGeometryTypes = new List<AnnotationCreationType>();
        private List<float[]> FinalGeometryFGColors = new List<float[]>();
        private List<float[]> FinalGeometryBGColors = new List<float[]>();
        private List<float> FinalGeometryThicknesses = new List<float>();
        private List<GISGeometry> FinalGeometry = new List<GISGeometry>();

        /// <summary>
        /// Parallel lists with one row per drawn icon. Each icon or label action adds two rows at
        /// the same position: a background icon at 1.25 times the size, then a foreground icon at
        /// the chosen size.
        /// </summary>
        private List<double[]> IconLonLat = new List<double[]>();
        private List<PolygonDefinitionType> IconType = new List<PolygonDefinitionType>();
        private List<float> IconSizes = new List<float>();
        private List<float[]> IconColors = new List<float[]>();
        private PolygonGeometry IconGeometry = null;

        /// <summary>
        /// Label lists are kept the same length and order as the icon lists so that label i anchors
        /// to icon i. Rows with no text use an empty string.
        /// </summary>
        private List<LabelAnchorPoint> LabelAnchors = new List<LabelAnchorPoint>();
        private List<float> LabelSizes = new List<float>();
        private List<float[]> LabelColors = new List<float[]>();
        private List<string> LabelContents = new List<string>();
        private PlaceLabelGeometry LabelGeometry = null;
        /// <summary>
        /// Alert banner text. A null or empty value means no banner is built.
        /// </summary>
        private string AlertText = null;
        private StaticLabelGeometry AlertGeometry = null;
        
        /// <summary>
        /// Guards the point lists, final-shape lists and WorkingGeometry across the UI thread, the
        /// geometry worker and DrawOverlay.
        /// </summary>
        private object GeometryLock = new object();
        /// <summary>
        /// Guards the icon, label and alert state while it is changed or rebuilt.
        /// </summary>
        private object IconLabelLock = new object();

        /// <summary>
        /// Last cursor position in degrees, used as the trailing rubber-band point for polylines
        /// and polygons. It is set to null to hide that point.
        /// </summary>
        private double[] LastMouseLonLat = null;

        /// <summary>
        /// Selecting the tool drops any half-started mode and scribble, so the next click does not
        /// continue an earlier shape.
        /// </summary>
        public override void OnSelect()
        {
            Tool.ToolCursor = System.Windows.Input.Cursors.Arrow;

            SetCreationState(AnnotationCreationType.None);
            Scribbling = false;
        }

        public override void OnChangeTab(int NewTab, string Tab)
        {
        }

        public override void OnChangeDataset(DataBinding db, Dataset ds)
        {
        }

        /// <summary>
        /// Maps the mode to a cursor: a pen for scribbling, an arrow for none and a cross for every
        /// click-to-place mode. It also clears the rubber-band point so a new shape does not start
        /// with a stale segment.
        /// </summary>
        public void SetCreationState(AnnotationCreationType act)
        {
            switch (act)
            {
                case AnnotationCreationType.Scribble: { Tool.ToolCursor = System.Windows.Input.Cursors.Pen; break; }
                case AnnotationCreationType.None: { Tool.ToolCursor = System.Windows.Input.Cursors.Arrow; break; }
                default: { Tool.ToolCursor = System.Windows.Input.Cursors.Cross; break; }
            }
            LastMouseLonLat = null;
            CurrentCreation = act;
        }

        /// <summary>
        /// Based only on the undo history, so a successful Undo or Clear back to empty reports no
        /// changes, and ClearWorkingAnnotation resets it too.
        /// </summary>
        public bool HasUnsavedChanges()
        {
            return undo_queue.Count > 0;
        }

        /// <summary>
        /// Reverts the newest undo_queue entry, then pops it. Only the lists for that entry's kind
        /// are touched, and a rebuild is launched for the affected geometry. Nothing happens when
        /// the history is empty.
        /// </summary>
        public void Undo()
        {
            bool IconLabelChanged = false;

            // When the matching lists are already empty, the entry is still popped, so history and
            // data fall back into step.
            if (undo_queue.Count > 0)
            {
                AnnotationCreationType x = undo_queue.Last();
                switch (x)
                {
                    case AnnotationCreationType.Label:
                    case AnnotationCreationType.Icon:
                    {
                        // Label and Icon entries are undone the same way because both add two rows
                        // to all eight icon and label lists. Removing the last row twice removes
                        // the whole pair.
                        lock (IconLabelLock)
                        {
                            //need to delete them in pairs, since the symbol is 2 icons
                            if (IconLonLat.Count > 0)
                            {
                                int idx = IconLonLat.Count - 1;
                                IconLonLat.RemoveAt(idx);
                                IconType.RemoveAt(idx);
                                IconSizes.RemoveAt(idx);
                                IconColors.RemoveAt(idx);
                                LabelAnchors.RemoveAt(idx);
                                LabelSizes.RemoveAt(idx);
                                LabelColors.RemoveAt(idx);
                                LabelContents.RemoveAt(idx);
                                idx = IconLonLat.Count - 1;
                                IconLonLat.RemoveAt(idx);
                                IconType.RemoveAt(idx);
                                IconSizes.RemoveAt(idx);
                                IconColors.RemoveAt(idx);
                                LabelAnchors.RemoveAt(idx);
                                LabelSizes.RemoveAt(idx);
                                LabelColors.RemoveAt(idx);
                                LabelContents.RemoveAt(idx);
                                IconLabelChanged = true;
                            }
                        }
                        if (IconLabelChanged) BeginIconLabelUpdate();
                        break;
                    }
                    case AnnotationCreationType.Scribble:
                    case AnnotationCreationType.Polygon:
                    case AnnotationCreationType.Polyline:
                    {
                        // The shape lists are changed under the same lock the worker and
                        // DrawOverlay hold, so neither can index a row between the removals.
                        lock (GeometryLock)
                        {
                            if(final_pts.Count > 0)
                            {
                                int idx = final_pts.Count - 1;
                                // FinalGeometry may still trail final_pts. The worker appends to
                                // it in the same order.
                                GISGeometry g = idx < FinalGeometry.Count ? FinalGeometry[idx] : null;
                                final_pts.RemoveAt(idx);
                                FinalGeometryTypes.RemoveAt(idx);
                                FinalGeometryFGColors.RemoveAt(idx);
                                FinalGeometryBGColors.RemoveAt(idx);
                                FinalGeometryThicknesses.RemoveAt(idx);
                                if (idx < FinalGeometry.Count) FinalGeometry.RemoveAt(idx);
                                if (g != null) g.Dispose();
                                // Launched inside the lock. The worker takes the same lock, so it
                                // runs only after these removals are done.
                                BeginGeometryUpdate();
                            }
                        }
                        break;
                    }
                    case AnnotationCreationType.Alert:
                    {
                        lock (IconLabelLock)
                        {
                            // Setting the text to empty means the next icon and label rebuild
                            // produces no alert geometry. The current geometry is disposed right
                            // away.
                            AlertText = "";
                            StaticLabelGeometry oldAlert = AlertGeometry;
                            AlertGeometry = null;
                            if (oldAlert != null) oldAlert.Dispose();
                        }
                        BeginIconLabelUpdate();
                        break;
                    }
                }

                undo_queue.RemoveAt(undo_queue.Count - 1);
            }
        }

        /// <summary>
        /// Applies the Undo steps to every entry from newest to oldest, but launches the two
        /// geometry rebuilds once at the end instead of once per entry.
        /// </summary>
        public void Clear()
        {
            while(undo_queue.Count > 0)
            {
                AnnotationCreationType x = undo_queue.Last();
                switch(x)
                {
                    case AnnotationCreationType.Label:
                    case AnnotationCreationType.Icon:
                    {
                        lock (IconLabelLock)
                        {
                            //need to delete them in pairs, since the symbol is 2 icons
                            if (IconLonLat.Count > 0)
                            {
                                int idx = IconLonLat.Count-1;
                                IconLonLat.RemoveAt(idx);
                                IconType.RemoveAt(idx);
                                IconSizes.RemoveAt(idx);
                                IconColors.RemoveAt(idx);
                                LabelAnchors.RemoveAt(idx);
                                LabelSizes.RemoveAt(idx);
                                LabelColors.RemoveAt(idx);
                                LabelContents.RemoveAt(idx);
                                idx = IconLonLat.Count - 1;
                                IconLonLat.RemoveAt(idx);
                                IconType.RemoveAt(idx);
                                IconSizes.RemoveAt(idx);
                                IconColors.RemoveAt(idx);
                                LabelAnchors.RemoveAt(idx);
                                LabelSizes.RemoveAt(idx);
                                LabelColors.RemoveAt(idx);
                                LabelContents.RemoveAt(idx);
                            }
                        }
                        break;
                    }
                    case AnnotationCreationType.Scribble:
                    case AnnotationCreationType.Polygon:
                    case AnnotationCreationType.Polyline:
                    {
                        lock (GeometryLock)
                        {
                            if (final_pts.Count > 0)
                            {
                                int idx = final_pts.Count - 1;
                                GISGeometry g = idx < FinalGeometry.Count ? FinalGeometry[idx] : null;
                                final_pts.RemoveAt(idx);
                                FinalGeometryTypes.RemoveAt(idx);
                                FinalGeometryFGColors.RemoveAt(idx);
                                FinalGeometryBGColors.RemoveAt(idx);
                                FinalGeometryThicknesses.RemoveAt(idx);
                                if (idx < FinalGeometry.Count) FinalGeometry.RemoveAt(idx);
                                if (g != null) g.Dispose();
                            }
                        }
                        break;
                    }
                    case AnnotationCreationType.Alert:
                    {
                        AlertText = "";
                        StaticLabelGeometry oldAlert = AlertGeometry;
                        AlertGeometry = null;
                        if (oldAlert != null) oldAlert.Dispose();
                        break;
                    }
                }
                undo_queue.RemoveAt(undo_queue.Count - 1);
            }
            // After the loop every list is empty, so these rebuilds set the icon, label and alert
            // geometry to null and build no new shapes.
            BeginIconLabelUpdate();
            BeginGeometryUpdate();
        }

        /// <summary>
        /// Draws finished lines and the preview under GeometryLock, then icons, labels and the
        /// alert. Each line is drawn twice: first in the background color at 1.57 times the half
        /// width, then in the foreground color at the normal half width, which leaves a colored
        /// line with a halo.
        /// </summary>
        public override void DrawOverlay(RenderSurface RenderSurface)
        {
            lock (GeometryLock)
            {
            int NumGeometry = FinalGeometry.Count;
            Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayout;
            Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.LineList;
            for (int i = 0; i < NumGeometry; i++)
            {
                GISGeometry thisGeometry = FinalGeometry[i];
                // MakePolylineGeometry yields null for fewer than two points. Such entries stay
                // in the lists but are not drawn.
                if (thisGeometry == null) continue;
                GISGeometry geometry = thisGeometry;
                // Thickness is stored in meters, so dividing by the current meters-per-pixel gives
                // pixels at this zoom. Example: 350 m at 50 m/px gives 7.
                float HalfPixelWidth = (float)(FinalGeometryThicknesses[i] / RenderSurface.viewport.GeoVP.MetersPerPixel);
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new SlimDX.Direct3D11.VertexBufferBinding(geometry.VertexBuffer, geometry.VertexSize, 0));
                Renderer.device.ImmediateContext.InputAssembler.SetIndexBuffer(geometry.IndexBuffer, geometry.IndexBufferFormat, 0);
                Renderer.SHP_A.Set(FinalGeometryBGColors[i][0]);
                Renderer.SHP_R.Set(FinalGeometryBGColors[i][1]);
                Renderer.SHP_G.Set(FinalGeometryBGColors[i][2]);
                Renderer.SHP_B.Set(FinalGeometryBGColors[i][3]);
                // The pixel width is divided by the render texture size and scaled by DPIScale
                // before it goes to the shader. The X and Y values differ when the texture is not
                // square.
                Renderer.SHP_XHalfLineWidth.Set((HalfPixelWidth * 1.57f) / (float)RenderSurface.control.RenderEngine.TextureWidth * (float)Renderer.DPIScale);
                Renderer.SHP_YHalfLineWidth.Set((HalfPixelWidth * 1.57f) / (float)RenderSurface.control.RenderEngine.TextureHeight * (float)Renderer.DPIScale);
                // The index count is two per line segment, matching the index pairs built by
                // MakePolylineGeometry and UpdateWorkingGeometry.
                Renderer.ExecuteTechniqueIndexed(Renderer.SHP_RenderLines, geometry.PrimitiveCount * 2);
                Renderer.SHP_A.Set(FinalGeometryFGColors[i][0]);
                Renderer.SHP_R.Set(FinalGeometryFGColors[i][1]);
                Renderer.SHP_G.Set(FinalGeometryFGColors[i][2]);
                Renderer.SHP_B.Set(FinalGeometryFGColors[i][3]);
                Renderer.SHP_XHalfLineWidth.Set((HalfPixelWidth) / (float)RenderSurface.control.RenderEngine.TextureWidth * (float)Renderer.DPIScale);
                Renderer.SHP_YHalfLineWidth.Set((HalfPixelWidth) / (float)RenderSurface.control.RenderEngine.TextureHeight * (float)Renderer.DPIScale);
                Renderer.ExecuteTechniqueIndexed(Renderer.SHP_RenderLines, geometry.PrimitiveCount * 2);
            }
            // The preview is drawn last under the same lock, so it sits on top of finished shapes
            // and cannot be disposed by the worker while it is in use.
            if (WorkingGeometry != null)
            {
                GISGeometry geometry = WorkingGeometry;
                float HalfPixelWidth = (float)(WorkingThickness / RenderSurface.viewport.GeoVP.MetersPerPixel);
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new SlimDX.Direct3D11.VertexBufferBinding(geometry.VertexBuffer, geometry.VertexSize, 0));
                Renderer.device.ImmediateContext.InputAssembler.SetIndexBuffer(geometry.IndexBuffer, geometry.IndexBufferFormat, 0);
                Renderer.SHP_A.Set(WorkingBG[0]);
                Renderer.SHP_R.Set(WorkingBG[1]);
                Renderer.SHP_G.Set(WorkingBG[2]);
                Renderer.SHP_B.Set(WorkingBG[3]);
                Renderer.SHP_XHalfLineWidth.Set((HalfPixelWidth * 1.57f) / (float)RenderSurface.control.RenderEngine.TextureWidth * (float)Renderer.DPIScale);
                Renderer.SHP_YHalfLineWidth.Set((HalfPixelWidth * 1.57f) / (float)RenderSurface.control.RenderEngine.TextureHeight * (float)Renderer.DPIScale);
                Renderer.ExecuteTechniqueIndexed(Renderer.SHP_RenderLines, geometry.PrimitiveCount * 2);
                Renderer.SHP_A.Set(WorkingFG[0]);
                Renderer.SHP_R.Set(WorkingFG[1]);
                Renderer.SHP_G.Set(WorkingFG[2]);
                Renderer.SHP_B.Set(WorkingFG[3]);
                Renderer.SHP_XHalfLineWidth.Set((HalfPixelWidth) / (float)RenderSurface.control.RenderEngine.TextureWidth * (float)Renderer.DPIScale);
                Renderer.SHP_YHalfLineWidth.Set((HalfPixelWidth) / (float)RenderSurface.control.RenderEngine.TextureHeight * (float)Renderer.DPIScale);
                Renderer.ExecuteTechniqueIndexed(Renderer.SHP_RenderLines, geometry.PrimitiveCount * 2);
            }
            }
            // The icon and label references are read into locals once, so a rebuild that swaps the
            // fields mid-draw does not make the null check and the use see different objects.
            PolygonGeometry IconGeom = IconGeometry;
            PlaceLabelGeometry LabelGeom = LabelGeometry;
            if (IconGeom != null)
            {
                // Icons are drawn as a point list with the geographic ellipse-fill technique,
                // sized by the viewport's meters-per-point scale.
                Renderer.TXT_MetersPerPoint.Set((float)RenderSurface.viewport.GetScale(DatasetLayerType.GeoPPI));
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.PointList;
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalEllipseInputLayout;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new SlimDX.Direct3D11.VertexBufferBinding(IconGeom.VertexBuffer, IconGeom.VertexSize, 0));
                Renderer.TXT_RenderGeographicalEllipseFill.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                Renderer.device.ImmediateContext.Draw(IconGeom.VertexCount, 0);
            }
            if (LabelGeom != null)
            {
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.PointList;
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalInputLayout;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new SlimDX.Direct3D11.VertexBufferBinding(LabelGeom.VertexBuffer, LabelGeom.VertexSize, 0));
                // Labels are drawn with white fill and a black border regardless of the colors
                // stored in LabelColors.
                Renderer.TXT_FillColor.Set(new SlimDX.Vector4(1.0f, 1.0f, 1.0f, 1.0f));
                Renderer.TXT_BorderColor.Set(new SlimDX.Vector4(0.0f, 0.0f, 0.0f, 1.0f));
                Renderer.ExecuteTechnique(Renderer.TXT_RenderGeographicalText, LabelGeom.VertexCount);
            }
            if (AlertGeometry != null)
            {
                SlimDX.Vector4 fg = new SlimDX.Vector4(1.0f, 1.0f, 1.0f, 1.0f);
                SlimDX.Vector4 bg = new SlimDX.Vector4(0.0f, 0.0f, 0.0f, 1.0f);
                SlimDX.Vector4 red = new SlimDX.Vector4(1f, 0f, 0f, 1f);
                // The alert is drawn with red fill and a white border. The fill and border are
                // then reset to white and black so later text draws get the usual colors.
                Renderer.TXT_FillColor.Set(red);
                Renderer.TXT_BorderColor.Set(fg);
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.PointList;
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_StaticInputLayout;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new SlimDX.Direct3D11.VertexBufferBinding(AlertGeometry.VertexBuffer, AlertGeometry.VertexSize, 0));
                Renderer.ExecuteTechnique(Renderer.TXT_RenderStaticText, AlertGeometry.VertexCount);
                Renderer.TXT_FillColor.Set(fg);
                Renderer.TXT_BorderColor.Set(bg);
            }
        }

        /// <summary>
        /// While any creation mode is active, map panning is blocked so clicks and drags go to the
        /// annotation instead.
        /// </summary>
        public override bool SuppressDrag()
        {
            return (CurrentCreation != AnnotationCreationType.None);
        }

        public override bool SuppressMouseWheel()
        {
            return (CurrentCreation != AnnotationCreationType.None);
        }

        /// <summary>
        /// Handles a press according to CurrentCreation and the button. The cursor is converted to
        /// lon/lat first because every branch places something at that spot. It returns true only
        /// when a right click finalizes a shape.
        /// </summary>
        public override bool MouseDown()
        {
            double[] LonLat = Tool.RenderSurface.viewport.ClientToSpatial(DatasetLayerType.GeoPPI, Tool.RenderSurface.GetClientSize(), Tool.MousePosition);
            // A scribble starts only on a left press when none is running. Leftover queued and
            // working points are dropped, and the thickness and colors in effect at this moment
            // are captured for the whole stroke.
            if (CurrentCreation == AnnotationCreationType.Scribble && Tool.PressedButton == MouseButton.Left && !Scribbling)
            {
                while (pt_queue.Count > 0) pt_queue.TryDequeue(out _);
                working_pts.Clear();
                Scribbling = true;
                WorkingThickness = (float)(AssignedThickness * Tool.RenderSurface.viewport.GeoVP.MetersPerPixel);
                WorkingFG = new float[] { AssignedFG[0], AssignedFG[1], AssignedFG[2], AssignedFG[3] };
                WorkingBG = new float[] { AssignedBG[0], AssignedBG[1], AssignedBG[2], AssignedBG[3] };
            }
            else if(CurrentCreation == AnnotationCreationType.Icon && Tool.PressedButton == MouseButton.Left)
            {
                // The dialog is modal, so nothing is added until it closes, and a cancel leaves
                // every list unchanged.
                List<PromptWindowInput> inps = new List<PromptWindowInput>();
                inps.Add(new PromptWindowInput("dot", "Dot Type", PromptWindowInputType.Dropdown, new string[] { "circle", "triangle", "square", "star", "rhombus" }));
                inps.Add(new PromptWindowInput("size", "Size", PromptWindowInputType.Float, 5.0f));
                DynamicPromptWindow dpw = new DynamicPromptWindow("Create Icon", inps);
                dpw.ShowDialog();
                if (dpw.UserAccepted)
                {
                    lock (IconLabelLock)
                    {
                        // The background copy goes first at 1.25 times the size and the foreground
                        // copy second, so the smaller icon is drawn on top. Example: size 5 gives
                        // 6.25 and 5.
                        AddIcon(LonLat, dpw.ReturnValues["dot"] as string, (float)dpw.ReturnValues["size"]*1.25f, AssignedBG[0], AssignedBG[1], AssignedBG[2], AssignedBG[3]);
                        AddIcon(LonLat, dpw.ReturnValues["dot"] as string, (float)dpw.ReturnValues["size"], AssignedFG[0], AssignedFG[1], AssignedFG[2], AssignedFG[3]);
                        // One Icon undo entry is kept, since Undo removes the whole pair.
                        undo_queue.RemoveAt(undo_queue.Count - 1);
                    }
                    BeginIconLabelUpdate();
                }
                // Icon mode lasts for one click whether the dialog was accepted or cancelled.
                SetCreationState(AnnotationCreationType.None);
            }
            else if (CurrentCreation == AnnotationCreationType.Label && Tool.PressedButton == MouseButton.Left)
            {
                List<PromptWindowInput> inps = new List<PromptWindowInput>();
                inps.Add(new PromptWindowInput("text", "Text", PromptWindowInputType.Text, null));
                inps.Add(new PromptWindowInput("fontsize", "Font Size", PromptWindowInputType.Float, 14.0f));
                inps.Add(new PromptWindowInput("dot", "Marker Type", PromptWindowInputType.Dropdown, new string[] { "circle", "triangle", "square", "star", "rhombus" }));
                inps.Add(new PromptWindowInput("size", "Marker Size", PromptWindowInputType.Float, 5.0f));
                DynamicPromptWindow dpw = new DynamicPromptWindow("Create Label", inps);
                dpw.ShowDialog();
                if (dpw.UserAccepted)
                {
                    lock (IconLabelLock)
                    {
                        // Adds the same two-row layout as the two AddIcon calls, but only the
                        // first row carries the text. The background icon gets 1.25 times the
                        // marker size.
                        IconLonLat.Add(LonLat);
                        IconLonLat.Add(LonLat);
                        IconColors.Add(new float[] { AssignedBG[0], AssignedBG[1], AssignedBG[2], AssignedBG[3] });
                        IconSizes.Add((float)dpw.ReturnValues["size"]*1.25f);
                        IconColors.Add(new float[] { AssignedFG[0], AssignedFG[1], AssignedFG[2], AssignedFG[3] });
                        IconSizes.Add((float)dpw.ReturnValues["size"]);
                        // A value outside the five names adds no IconType rows, leaving IconType
                        // shorter than the other icon lists.
                        switch (dpw.ReturnValues["dot"] as string)
                        {
                            case "circle":
                                {
                                    IconType.Add(PolygonDefinitionType.Triacontagon);
                                    IconType.Add(PolygonDefinitionType.Triacontagon);
                                    break;
                                }
                            case "triangle":
                                {
                                    IconType.Add(PolygonDefinitionType.Triangle);
                                    IconType.Add(PolygonDefinitionType.Triangle);
                                    break;
                                }
                            case "square":
                                {
                                    IconType.Add(PolygonDefinitionType.Square);
                                    IconType.Add(PolygonDefinitionType.Square);
                                    break;
                                }
                            case "star":
                                {
                                    IconType.Add(PolygonDefinitionType.Star);
                                    IconType.Add(PolygonDefinitionType.Star);
                                    break;
                                }
                            case "rhombus":
                                {
                                    IconType.Add(PolygonDefinitionType.Rhombus);
                                    IconType.Add(PolygonDefinitionType.Rhombus);
                                    break;
                                }
                        }
                        LabelContents.Add(dpw.ReturnValues["text"].ToString());
                        LabelAnchors.Add(LabelAnchorPoint.BottomRight);
                        LabelColors.Add(new float[] { 1.0f, 1.0f, 1.0f, 1.0f });
                        // Converted with the invariant culture, so the dialog value is read the
                        // same way whatever the machine's locale.
                        LabelSizes.Add(Convert.ToSingle(dpw.ReturnValues["fontsize"], System.Globalization.CultureInfo.InvariantCulture));
                        LabelContents.Add(""); //ensures that icons and labels match up
                        LabelAnchors.Add(LabelAnchorPoint.BottomRight);
                        LabelColors.Add(new float[] { 1.0f, 1.0f, 1.0f, 1.0f });
                        LabelSizes.Add(Convert.ToSingle(dpw.ReturnValues["fontsize"], System.Globalization.CultureInfo.InvariantCulture));
                        // One Label undo entry, since Undo removes the whole pair.
                        undo_queue.Add(AnnotationCreationType.Label);
                        SetCreationState(AnnotationCreationType.None);
                    }
                    BeginIconLabelUpdate();
                }
            }
            else if (CurrentCreation == AnnotationCreationType.Polyline && Tool.PressedButton == MouseButton.Left)
            {
                // Thickness and colors are captured whenever the queue is empty at click time,
                // which includes the first click of a shape.
                if(pt_queue.Count == 0)
                {
                    WorkingThickness = (float)(AssignedThickness * Tool.RenderSurface.viewport.GeoVP.MetersPerPixel);
                    WorkingFG = new float[] { AssignedFG[0], AssignedFG[1], AssignedFG[2], AssignedFG[3] };
                    WorkingBG = new float[] { AssignedBG[0], AssignedBG[1], AssignedBG[2], AssignedBG[3] };
                }
                // Degrees become 32-bit fixed point: longitude uses 2^32/360 units per degree and
                // latitude uses 2^32/180. For example, 90° of longitude and 45° of latitude each
                // become 1073741824.
                pt_queue.Enqueue(new int[] { (int)(LonLat[0] * (4294967296.0 / 360.0)), (int)(LonLat[1] * (4294967296.0 / 180.0)), 0});
                // Each click launches a worker that moves the point into working_pts and redraws
                // the preview.
                BeginGeometryUpdate();
            }
            else if (CurrentCreation == AnnotationCreationType.Polygon && Tool.PressedButton == MouseButton.Left)
            {
                if (pt_queue.Count == 0)
                {
                    WorkingThickness = (float)(AssignedThickness * Tool.RenderSurface.viewport.GeoVP.MetersPerPixel);
                    WorkingFG = new float[] { AssignedFG[0], AssignedFG[1], AssignedFG[2], AssignedFG[3] };
                    WorkingBG = new float[] { AssignedBG[0], AssignedBG[1], AssignedBG[2], AssignedBG[3] };
                }
                pt_queue.Enqueue(new int[] { (int)(LonLat[0] * (4294967296.0 / 360.0)), (int)(LonLat[1] * (4294967296.0 / 180.0)), 0 });
                BeginGeometryUpdate();
            }
            else if ((CurrentCreation == AnnotationCreationType.Mesonet || CurrentCreation == AnnotationCreationType.Nonmesonet || CurrentCreation == AnnotationCreationType.Pod) && Tool.PressedButton == MouseButton.Left)
            {
                // Asset modes only ask for a name. The item goes to Deployment with latitude
                // before longitude, is shared through the main window, and the mode ends after one
                // click.
                List<PromptWindowInput> inps = new List<PromptWindowInput>();
                inps.Add(new PromptWindowInput("name", "Asset Name", PromptWindowInputType.Text, null));
                DynamicPromptWindow dpw = new DynamicPromptWindow("Name Asset", inps);
                dpw.ShowDialog();
                if (dpw.UserAccepted)
                {
                    Deployment.AddItem(CurrentCreation, dpw.ReturnValues["name"].ToString(), LonLat[1], LonLat[0]);
                    Renderer.RerenderAll();
                    Program.winMain.ShareDeploymentAction(CurrentCreation, dpw.ReturnValues["name"].ToString(), LonLat[1], LonLat[0]);
                }
                SetCreationState(AnnotationCreationType.None);
            }
            else if (CurrentCreation != AnnotationCreationType.None && Tool.PressedButton == MouseButton.Right && !Scribbling)
            {
                FinalizeCreation();
                SetCreationState(AnnotationCreationType.None);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds one icon row plus an empty label row so the icon and label lists stay aligned. It
        /// records an Icon undo entry, so a caller adding a pair must drop one entry, as MouseDown
        /// does.
        /// </summary>
        public void AddIcon(double[] LonLat, string Type, float Size, float A, float R, float G, float B)
        {
            IconLonLat.Add(LonLat);
            IconColors.Add(new float[] { A, R, G, B });
            IconSizes.Add(Size);
            // Unknown type names add no IconType row. The label and other icon rows are still
            // added.
            switch (Type)
            {
                case "circle": { IconType.Add(PolygonDefinitionType.Triacontagon); break; }
                case "triangle": { IconType.Add(PolygonDefinitionType.Triangle); break; }
                case "square": { IconType.Add(PolygonDefinitionType.Square); break; }
                case "star": { IconType.Add(PolygonDefinitionType.Star); break; }
                case "rhombus": { IconType.Add(PolygonDefinitionType.Rhombus); break; }
            }
            LabelContents.Add("");
            LabelAnchors.Add(LabelAnchorPoint.BottomRight);
            LabelColors.Add(new float[] { 1.0f, 1.0f, 1.0f, 1.0f });
            LabelSizes.Add(14.0f);
            undo_queue.Add(AnnotationCreationType.Icon);
        }

        /// <summary>
        /// Only polygons and polylines are finalized here. Scribbles finish in MouseUp, and other
        /// modes commit when their dialog is accepted.
        /// </summary>
        private void FinalizeCreation()
        {
            switch (CurrentCreation)
            {
                case AnnotationCreationType.Polygon:
                {
                    FinalizeUserGeometry();
                    break;
                }
                case AnnotationCreationType.Polyline:
                {
                    FinalizeUserGeometry();
                    break;
                }
            }
        }

        /// <summary>
        /// Each call adds its own Alert undo entry. Undo clears the text outright instead of
        /// restoring earlier text.
        /// </summary>
        public void SetAlertText(string Text)
        {
            AlertText = Text;
            undo_queue.Add(AnnotationCreationType.Alert);
            BeginIconLabelUpdate();
        }

        /// <summary>
        /// Releasing the left button ends the scribble. The finalize step must run before the queue
        /// is drained, so points the worker already moved into working_pts are kept and later
        /// queued ones are dropped.
        /// </summary>
        public override bool MouseUp()
        {
            if (CurrentCreation == AnnotationCreationType.Scribble && Tool.ReleasedButton == MouseButton.Left && Scribbling)
            {
                Scribbling = false;
                FinalizeUserGeometry();
                while (pt_queue.Count > 0) pt_queue.TryDequeue(out _);
                working_pts.Clear();
                Renderer.RerenderAll();
                LastMouseLonLat = null;
            }
            return false;
        }

        /// <summary>
        /// Moves the in-progress shape into the final lists with its type, thickness and a copy of
        /// its colors, and records one undo entry. Its geometry is built later by the worker, which
        /// is why FinalGeometry can trail final_pts. An empty shape is skipped with no undo entry.
        /// </summary>
        public void FinalizeUserGeometry()
        {
            if (working_pts.Count() == 0) return;
            lock (GeometryLock)
            {
                // The list is handed over, not copied, so final_pts owns these exact point arrays
                // and working_pts starts fresh.
                List<int[]> pts = working_pts;
                working_pts = new List<int[]>();
                final_pts.Add(pts);
                FinalGeometryTypes.Add(CurrentCreation);
                FinalGeometryThicknesses.Add(WorkingThickness);
                FinalGeometryFGColors.Add(new float[] { WorkingFG[0], WorkingFG[1], WorkingFG[2], WorkingFG[3] });
                FinalGeometryBGColors.Add(new float[] { WorkingBG[0], WorkingBG[1], WorkingBG[2], WorkingBG[3] });
                GISGeometry old = WorkingGeometry;
                undo_queue.Add(CurrentCreation);
                //this causes a race condition if the scribble geometry is still rendering
                WorkingGeometry = null;
                if (old != null) old.Dispose();
            }
            Renderer.ForceRerenderAll();
            // The worker then builds geometry for the new final_pts row and, with working_pts
            // empty, sets the preview to null.
            BeginGeometryUpdate();
        }

        /// <summary>
        /// During a scribble each move adds a point. In polyline and polygon modes a move only
        /// updates the rubber-band end and rebuilds the preview. The position is recorded in every
        /// mode.
        /// </summary>
        public override bool MouseMove(RenderSurface RenderSurface)
        {
            double[] LonLat = RenderSurface.viewport.ClientToSpatial(DatasetLayerType.GeoPPI, RenderSurface.GetClientSize(), Tool.MousePosition);
            if (CurrentCreation == AnnotationCreationType.Scribble && Scribbling)
            {
                pt_queue.Enqueue(new int[] { (int)(LonLat[0] * (4294967296.0 / 360.0)), (int)(LonLat[1] * (4294967296.0 / 180.0)), 0 });
                BeginGeometryUpdate();
            }
            else if (CurrentCreation == AnnotationCreationType.Polyline)
            {
                LastMouseLonLat = LonLat;
                BeginGeometryUpdate();
            }
            else if (CurrentCreation == AnnotationCreationType.Polygon)
            {
                LastMouseLonLat = LonLat;
                BeginGeometryUpdate();
            }
            LastMouseLonLat = LonLat;
            return false;
        }

        /// <summary>
        /// Each call launches a new job. Overlapping jobs return early from AsyncUpdateGeometry
        /// while one is already running.
        /// </summary>
        private void BeginGeometryUpdate()
        {
            ThreadStart job;
            Wrapper<bool> status = new Wrapper<bool>();
            job = new ThreadStart(AsyncUpdateGeometry);
            ThreadManager.LaunchThread(job, ref status, "geometry");
        }

        private bool GeometryUpdateRunning = false;

        /// <summary>
        /// Under GeometryLock it repeatedly drains pt_queue into working_pts, rebuilding the
        /// preview after each batch. It then rebuilds once more so changes to the mouse point alone
        /// are shown, and finally builds geometry for every final row past the end of
        /// FinalGeometry.
        /// </summary>
        private void AsyncUpdateGeometry()
        {
            if (GeometryUpdateRunning) return;
            lock (GeometryLock)
            {
                GeometryUpdateRunning = true;
                while (pt_queue.Count > 0)
                {
                    while (pt_queue.TryDequeue(out int[] pt))
                    {
                        working_pts.Add(pt);
                    }
                    UpdateWorkingGeometry();
                    Renderer.RerenderAll();
                }
                UpdateWorkingGeometry();
                Renderer.RerenderAll();
                // Rows are appended in final_pts order, so FinalGeometry[i] matches final_pts[i]
                // for every index already built.
                if (FinalGeometry.Count < final_pts.Count)
                {
                    for (int i = FinalGeometry.Count; i < final_pts.Count; i++)
                    {
                        // Scribbles and polylines become open line strips and polygons get a
                        // closing segment. MakePolylineGeometry may add null for short shapes, and
                        // DrawOverlay skips those.
                        if (FinalGeometryTypes[i] == AnnotationCreationType.Scribble || FinalGeometryTypes[i] == AnnotationCreationType.Polyline)
                        {
                            FinalGeometry.Add(MakePolylineGeometry(final_pts[i]));
                        }
                        else if (FinalGeometryTypes[i] == AnnotationCreationType.Polygon)
                        {
                            FinalGeometry.Add(MakePolygonGeometry(final_pts[i]));
                        }
                    }
                    Renderer.ForceRerenderAll();
                }
                GeometryUpdateRunning = false;
            }
        }

        private bool IconLabelUpdateRunning = false;

        public void BeginIconLabelUpdate()
        {
            ThreadStart job;
            Wrapper<bool> status = new Wrapper<bool>();
            job = new ThreadStart(AsyncUpdateIconLabelGeometry);
            ThreadManager.LaunchThread(job, ref status, "icons");
        }

        /// <summary>
        /// Rebuilds icon, label and alert geometry from the full lists under IconLabelLock. The new
        /// objects are swapped into the fields before the old ones are disposed.
        /// </summary>
        private void AsyncUpdateIconLabelGeometry()
        {
            if (IconLabelUpdateRunning) return;
            lock (IconLabelLock)
            {
                IconLabelUpdateRunning = true;
                List<PolygonDefinition> defs = new List<PolygonDefinition>();
                for (int i = 0; i < IconType.Count; i++)
                {
                    switch (IconType[i])
                    {
                        // Latitude is passed before longitude, and sizes are passed negated. The
                        // rhombus gets 0.6 times the size for its first dimension.
                        case PolygonDefinitionType.Triacontagon: { defs.Add(PolygonDefinition.GenerateTriacontagon(IconLonLat[i][1], IconLonLat[i][0], IconSizes[i]*-1f, IconSizes[i]*-1f, GetColor(IconColors[i]))); break; }
                        case PolygonDefinitionType.Triangle: { defs.Add(PolygonDefinition.GenerateTriangle(IconLonLat[i][1], IconLonLat[i][0], IconSizes[i] * -1f, GetColor(IconColors[i]))); break; }
                        case PolygonDefinitionType.Square: { defs.Add(PolygonDefinition.GenerateSquare(IconLonLat[i][1], IconLonLat[i][0], IconSizes[i] * -1f, IconSizes[i] * -1f, GetColor(IconColors[i]))); break; }
                        case PolygonDefinitionType.Star: { defs.Add(PolygonDefinition.GenerateStar(IconLonLat[i][1], IconLonLat[i][0], IconSizes[i] * -1f, GetColor(IconColors[i]))); break; }
                        case PolygonDefinitionType.Rhombus: { defs.Add(PolygonDefinition.GenerateRhombus(IconLonLat[i][1], IconLonLat[i][0], IconSizes[i] * -1f * 0.6, IconSizes[i] * -1f, GetColor(IconColors[i]))); break; }
                    }
                }
                PolygonGeometry IconGeometry = null;
                if (defs.Count > 0)
                {
                    IconGeometry = new PolygonGeometry(defs);
                }
                PlaceLabelGeometry LabelGeometry = null;
                // Label geometry is built only when some label has text, so icons alone produce no
                // label geometry.
                if (LabelContents.Select(x => x.Length).Sum() > 0)
                {
                    // Each label is offset by half its icon's size in both directions, using the
                    // row at the same index.
                    List<float> LabelOffsets = IconSizes.Select(x => x / 2.0f).ToList();
                    LabelGeometry = Renderer.OpenSans.labelFactory.GeneratePlaceLabelVBO(IconLonLat, LabelSizes, LabelContents, LabelOffsets, LabelOffsets);
                }
                StaticLabelGeometry AlertGeometry = null;
                if (AlertText != null && AlertText.Length > 0)
                {
                    // The alert is a screen-fixed label at size 60, centered on its anchor.
                    AlertGeometry = Renderer.OpenSans.labelFactory.GenerateStaticLabelVBO(new float[] { 0.0f, 0.66f }, new float[] { 0.0f, -2f }, AlertText, 60f, LabelAnchorPoint.MiddleCenter);
                }
                PolygonGeometry oldIcons = this.IconGeometry;
                PlaceLabelGeometry oldLabels = this.LabelGeometry;
                StaticLabelGeometry oldAlert = this.AlertGeometry;
                this.IconGeometry = IconGeometry;
                this.LabelGeometry = LabelGeometry;
                this.AlertGeometry = AlertGeometry;
                if (oldIcons != null) oldIcons.Dispose();
                if (oldLabels != null) oldLabels.Dispose();
                if (oldAlert != null) oldAlert.Dispose();
                Renderer.RerenderAll();
                IconLabelUpdateRunning = false;
            }
        }

        /// <summary>
        /// Builds a System.Drawing color from an A, R, G, B float array.
        /// </summary>
        private System.Drawing.Color GetColor(float[] color)
        {
            return System.Drawing.Color.FromArgb(ConvertComponent(color[0]), ConvertComponent(color[1]), ConvertComponent(color[2]), ConvertComponent(color[3]));
        }

        /// <summary>
        /// Scales to 0–255 by truncation and clamps out-of-range values. For example, 0.5 gives
        /// 127, 1.2 gives 255 and -0.1 gives 0.
        /// </summary>
        private int ConvertComponent(float component)
        {
            int x = (int)(component * 255.0f);
            if (x < 0) return 0;
            if (x > 255) return 255;
            return x;
        }

        private void UpdateMousingGeometry()
        {
        }

        /// <summary>
        /// Builds the preview from working_pts for the current mode. A scribble needs two points. A
        /// polyline or polygon needs one point and gets the cursor position appended as a
        /// rubber-band end. Any other case sets the preview to null, disposing the old one.
        /// </summary>
        private void UpdateWorkingGeometry()
        {
            GISGeometry NewWorkingGeometry = null;
            if (working_pts.Count() >= 2 && CurrentCreation == AnnotationCreationType.Scribble)
            {
                // Consecutive points are joined as index pairs: three points give 0,1,1,2.
                int[] data_lines = new int[((working_pts.Count() - 1) * 2)];
                for (int i = 0; i < working_pts.Count() - 1; i++)
                {
                    data_lines[i * 2] = i;
                    data_lines[(i * 2) + 1] = i + 1;
                }
                NewWorkingGeometry = new GISGeometry(GISTopology.Lines, IndexBitWidth.int32, working_pts.Select(x => x[1]).ToArray(), working_pts.Select(x => x[0]).ToArray(), working_pts.Select(x => x[2]).ToArray(), data_lines);
            }
            else if (working_pts.Count() > 0 && CurrentCreation == AnnotationCreationType.Polyline)
            {
                List<int[]> data_pts = working_pts.ToList();
                // With one placed point and the cursor inside the view, the preview is a single
                // segment to the cursor.
                if (LastMouseLonLat != null) data_pts.Add(new int[] { (int)(LastMouseLonLat[0] * (4294967296.0 / 360.0)), (int)(LastMouseLonLat[1] * (4294967296.0 / 180.0)), 0 });
                int[] data_lines = new int[((data_pts.Count() - 1) * 2)];
                for (int i = 0; i < data_pts.Count() - 1; i++)
                {
                    data_lines[i * 2] = i;
                    data_lines[(i * 2) + 1] = i + 1;
                }
                NewWorkingGeometry = new GISGeometry(GISTopology.Lines, IndexBitWidth.int32, data_pts.Select(x => x[1]).ToArray(), data_pts.Select(x => x[0]).ToArray(), data_pts.Select(x => x[2]).ToArray(), data_lines);
            }
            else if (working_pts.Count() > 0 && CurrentCreation == AnnotationCreationType.Polygon)
            {
                int num_extra_idx = 2;
                List<int[]> data_pts = working_pts.ToList();
                if (LastMouseLonLat != null) data_pts.Add(new int[] { (int)(LastMouseLonLat[0] * (4294967296.0 / 360.0)), (int)(LastMouseLonLat[1] * (4294967296.0 / 180.0)), 0 });
                // The array has two more slots than the filled pairs need, and the last two close
                // the ring from vertex 0 to the last vertex. For example, four points fill
                // 0,1,1,2,2,3, slots 6 and 7 stay 0,0, and then 0,3.
                int[] data_lines = new int[(data_pts.Count() * 2) + num_extra_idx];
                for (int i = 0; i < data_pts.Count() - 1; i++)
                {
                    data_lines[i * 2] = i;
                    data_lines[(i * 2) + 1] = i + 1;
                }
                data_lines[data_lines.Length - 2] = 0;
                data_lines[data_lines.Length - 1] = data_pts.Count() - 1;
                NewWorkingGeometry = new GISGeometry(GISTopology.Lines, IndexBitWidth.int32, data_pts.Select(x => x[1]).ToArray(), data_pts.Select(x => x[0]).ToArray(), data_pts.Select(x => x[2]).ToArray(), data_lines);
            }
            // The new preview is published before the old one is disposed.
            GISGeometry oldWorkingGeometry = WorkingGeometry;
            WorkingGeometry = NewWorkingGeometry;
            if (oldWorkingGeometry != null) oldWorkingGeometry.Dispose();
        }

        private GISGeometry MakePolylineGeometry(List<int[]> in_pts)
        {
            // Needs at least two points, so a one-point line yields null. Four points give
            // indices 0,1,1,2,2,3.
            if (in_pts.Count() >= 2)
            {
                int[] data_lines = new int[((in_pts.Count() - 1) * 2)];
                for (int i = 0; i < in_pts.Count() - 1; i++)
                {
                    data_lines[i * 2] = i;
                    data_lines[(i * 2) + 1] = i + 1;
                }
                return new GISGeometry(GISTopology.Lines, IndexBitWidth.int32, in_pts.Select(x => x[1]).ToArray(), in_pts.Select(x => x[0]).ToArray(), in_pts.Select(x => x[2]).ToArray(), data_lines);
            }
            return null;
        }

        private GISGeometry MakePolygonGeometry(List<int[]> in_pts)
        {
            // The points are copied first, so appending the closing point does not change the
            // stored final_pts row.
            List<int[]> data_pts = in_pts.ToList();
            // Closes the ring by repeating the first point, so a one-point polygon becomes two
            // points and yields a zero-length segment. in_pts is never empty here, since FinalizeUserGeometry skips
            // empty shapes.
            data_pts.Add(data_pts[0]);
            return MakePolylineGeometry(data_pts);
        }

        #pragma warning disable IDE1006 // Naming Styles
        /// <summary>
        /// Copies every list into a new Annotation, passing the current icon, label, shape and
        /// alert geometry objects by reference. It then resets the tool, so the Annotation becomes
        /// the only holder of that geometry.
        /// </summary>
        public Annotation FinalizeAnnotation(string Name)
        #pragma warning restore IDE1006 // Naming Styles
        {
            // The polygon flag list is true for Polygon rows and false for scribble and polyline
            // rows, in final_pts order.
            Annotation OutputAnnotation = new Annotation(Name, IconLonLat.ToList(), IconType.ToList(), IconSizes.ToList(), IconColors.ToList(), IconGeometry, LabelContents.ToList(), LabelSizes.ToList(), LabelColors.ToList(), LabelAnchors.ToList(), LabelGeometry, FinalGeometryTypes.Select(x => x == AnnotationCreationType.Polygon).ToList(), final_pts.ToList(), FinalGeometry.ToList(), FinalGeometryFGColors.ToList(), FinalGeometryBGColors.ToList(), FinalGeometryThicknesses.ToList(), AlertText, AlertGeometry);
            ClearWorkingAnnotation();
            return OutputAnnotation;
        }

        /// <summary>
        /// Clears the fields without disposing any geometry, because FinalizeAnnotation has already
        /// passed those objects on. Clearing the undo history makes HasUnsavedChanges return false.
        /// </summary>
        private void ClearWorkingAnnotation()
        {
            IconLonLat.Clear();
            IconType.Clear();
            IconSizes.Clear();
            IconColors.Clear();
            IconGeometry = null;
            LabelContents.Clear();
            LabelSizes.Clear();
            LabelColors.Clear();
            LabelAnchors.Clear();
            LabelGeometry = null;
            FinalGeometryTypes.Clear();
            final_pts.Clear();
            FinalGeometry.Clear();
            FinalGeometryFGColors.Clear();
            FinalGeometryBGColors.Clear();
            FinalGeometryThicknesses.Clear();
            undo_queue.Clear();
            AlertText = "";
            AlertGeometry = null;
        }

        /// <summary>
        /// Reports the wheel as handled only during a scribble.
        /// </summary>
        public override bool MouseWheel()
        {
            return (CurrentCreation == AnnotationCreationType.Scribble && Scribbling);
        }

        public override bool MouseEnter(RenderSurface RenderSurface)
        {
            return false;
        }

        /// <summary>
        /// Leaving the surface hides the rubber-band segment, so the preview is rebuilt without the
        /// cursor point.
        /// </summary>
        public override bool MouseLeave(RenderSurface RenderSurface)
        {
            LastMouseLonLat = null;
            if (CurrentCreation != AnnotationCreationType.None) BeginGeometryUpdate();
            return false;
        }

        public override bool KeyDown()
        {
            switch (Tool.KeyAction)
            {
                case Key.LeftCtrl: break;
            }
            return false;
        }

        public override bool KeyUp()
        {
            return false;
        }

        #endregion
    }
}
