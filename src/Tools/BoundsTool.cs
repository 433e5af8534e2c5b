/*
 * Implements an interactive map tool for drawing, resizing, naming and saving rectangular
 * geographic bounding boxes. One shared instance holds the list of boxes, loads it from a
 * line-based configuration file, and rewrites that file on each committed change. Holding Ctrl and
 * pressing the left button either starts a new box from an anchor point or starts a resize from a
 * corner handle; mouse moves then stretch the box from the fixed anchor to the cursor, and the
 * edit ends when the button or Ctrl is released. The selected box is mirrored into a combobox and
 * text boxes, and edits there flow back through the name and parameter update methods. Outline,
 * label and handle geometry are built only when drawn and rebuilt only after a dirty flag is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GURU2.Data;
using GURU2.Rendering;
using GURU2.Utilities;
using SlimDX.Direct3D11;
using Color = System.Drawing.Color;

namespace GURU2.Tools
{
    public class BoundsTool : Tool
    {
        /// <summary>
        /// Creating means the next Ctrl+left press starts a new box; None means a selected box is
        /// idle and its corners can be grabbed; Resizing means a corner drag is in progress.
        /// </summary>
        private BoundsToolState State = BoundsToolState.Creating;

        /// <summary>
        /// Index into BoundingBoxes of the selected box, or -1 for none. The combobox shows this
        /// index shifted by one, because its first item is the create entry.
        /// </summary>
        private int SelectedBoundingBox = -1;

        private List<BoundingBox> BoundingBoxes = new List<BoundingBox>();

        /// <summary>
        /// Screen-space offset from the mouse to the grabbed handle's centre. It is added to the
        /// mouse during a resize so the corner does not jump to the cursor.
        /// </summary>
        private Vector GrabOffset = new Vector(0.0, 0.0);

        private BoxCorner HoveredCorner = BoxCorner.None;

        /// <summary>
        /// Set whenever the selected box, the hover state or the tool state changes;
        /// EnsureHandleGeometry rebuilds HandleGeometry only while this is set or the geometry is
        /// missing.
        /// </summary>
        private bool HandleGeometryDirty = true;

        /// <summary>
        /// Set when the file on disk carries a version above 1; SaveToFile then does nothing for
        /// the rest of the session.
        /// </summary>
        private bool NewerConfigurationFile = false;

        public ComboBox cbBoundingBoxes;

        /// <summary>
        /// Raised around programmatic rebuilds of the combobox, so that a selection-changed handler
        /// can tell them apart from user choices.
        /// </summary>
        public bool IgnoreCBChange = false;

        public TextChangedEventHandler NameChanged;

        public TextBox txtBoundingBoxName;

        public TextChangedEventHandler ParametersChanged;

        public TextBox txtBoundingBoxLatitudeOrigin;

        public TextBox txtBoundingBoxLongitudeOrigin;

        public TextBox txtBoundingBoxWidth;

        public TextBox txtBoundingBoxHeight;

        private bool isDragging = false;

        /// <summary>
        /// Latitude and longitude of the box corner that stays fixed during a drag: the press point
        /// when creating, or the corner opposite the grabbed handle when resizing.
        /// </summary>
        private double AnchorLatitude;

        private double AnchorLongitude;

        /// <summary>
        /// Mouse position at the press, used by FinishDrag to tell a click from a real drag.
        /// </summary>
        private Point DragStartPixel = default(Point);

        /// <summary>
        /// Corner handle points for the selected box only; it is disposed and rebuilt rather than
        /// kept per box.
        /// </summary>
        private GISGeometry HandleGeometry = null;

        private const int OutlineSegmentsPerSide = 32;

        private const float OutlineWidth = 2f;

        private const double MaxHandleRadius = 12.0;

        private const double MinHandleRadius = 4.0;

        private const float HandleSize = 5f;

        private const double MinimumDragPixels = 3.0;

        private static BoundsTool Instance = new BoundsTool();

        public static bool ShowOnMap = false;

        public static Tool Get()
        {
            return Instance;
        }

        /// <summary>
        /// The folder value is joined to the file name by plain concatenation, so the configuration
        /// folder entry must end with a path separator.
        /// </summary>
        public static string ConfigurationFile => ApplicationData.Folders["Configuration"] + "BoundingBoxes.cfg";

        /// <summary>
        /// With no selection the tool resets to creation mode. Otherwise it reselects whatever the
        /// combobox shows, converting its item index back by subtracting one, and goes idle.
        /// </summary>
        public override void OnSelect()
        {
            ToolCursor = Cursors.Arrow;
            if (SelectedBoundingBox == -1)
            {
                SelectBoundingBox(-1);
                SetState(BoundsToolState.Creating);
            }
            else
            {
                SelectBoundingBox(cbBoundingBoxes.SelectedIndex - 1);
                SetState(BoundsToolState.None);
            }
        }

        public override void OnChangeDataset(DataBinding db, Dataset ds)
        {
        }

        /// <summary>
        /// Switching state always abandons any drag and hover highlight, and forces handle geometry
        /// to be rebuilt for the new mode.
        /// </summary>
        public void SetState(BoundsToolState inState)
        {
            State = inState;
            isDragging = false;
            HoveredCorner = BoxCorner.None;
            HandleGeometryDirty = true;
            Renderer.RerenderAll();
        }

        /// <summary>
        /// Performs no range check: idx must be -1 or a valid list index. It also rewrites the text
        /// boxes, with their handlers detached, to show the new selection.
        /// </summary>
        public BoundingBox SelectBoundingBox(int idx)
        {
            SelectedBoundingBox = idx;
            HandleGeometryDirty = true;
            UpdateTextBoxes(false);
            if (idx == -1)
            {
                return null;
            }

            return BoundingBoxes[idx];
        }

        public BoundingBox GetSelectedBoundingBox()
        {
            if (SelectedBoundingBox != -1)
            {
                return BoundingBoxes[SelectedBoundingBox];
            }

            return null;
        }

        /// <summary>
        /// Returns a new list, so callers can add or remove entries without affecting this tool's
        /// list; the box objects themselves are shared.
        /// </summary>
        public List<BoundingBox> GetAllBoundingBoxes()
        {
            return BoundingBoxes.ToList();
        }

        /// <summary>
        /// The display name is drawn as the box label, so the box's geometry is marked dirty to
        /// rebuild it. Both comboboxes are refreshed even when nothing is selected.
        /// </summary>
        public void UpdateBoundingBoxName(string NewName)
        {
            if (SelectedBoundingBox != -1)
            {
                BoundingBox boundingBox = BoundingBoxes[SelectedBoundingBox];
                boundingBox.Name = NewName;
                boundingBox.GeometryDirty = true;
                SaveToFile();
                Renderer.RerenderAll();
            }

            UpdateCombobox();
            (GriddingTool.Get() as GriddingTool).UpdateBoundsCombobox();
        }

        /// <summary>
        /// Reads all four text boxes with the invariant culture and applies them only if every
        /// value parses and falls in range; otherwise the box is left as it was, with no message
        /// shown.
        /// </summary>
        public void UpdateBoundingBoxFromText()
        {
            // Typed parameters only apply while no box is being created or resized.
            if (State != BoundsToolState.None)
            {
                return;
            }

            if (SelectedBoundingBox != -1)
            {
                BoundingBox boundingBox = BoundingBoxes[SelectedBoundingBox];
                CultureInfo invariantCulture = CultureInfo.InvariantCulture;
                if (!double.TryParse(txtBoundingBoxLatitudeOrigin.Text, NumberStyles.Float, invariantCulture, out var latitude))
                {
                    return;
                }

                if (!double.TryParse(txtBoundingBoxLongitudeOrigin.Text, NumberStyles.Float, invariantCulture, out var longitude))
                {
                    return;
                }

                if (!double.TryParse(txtBoundingBoxWidth.Text, NumberStyles.Float, invariantCulture, out var widthKm))
                {
                    return;
                }

                if (!double.TryParse(txtBoundingBoxHeight.Text, NumberStyles.Float, invariantCulture, out var heightKm))
                {
                    return;
                }

                // Written as a negated comparison so that a parsed NaN also fails the check and is
                // rejected.
                if (!(Math.Abs(latitude) <= 85.0))
                {
                    return;
                }

                if (!(Math.Abs(longitude) <= 360.0))
                {
                    return;
                }

                // Sizes are typed in kilometres and must lie in [0.001, 5000). For example "12.5"
                // passes and is stored below as 12500 metres.
                if (!(widthKm >= 0.001) || !(widthKm < 5000.0) || !(heightKm >= 0.001) || !(heightKm < 5000.0))
                {
                    return;
                }

                boundingBox.OriginLatitude = latitude;
                // Any longitude within ±360 is accepted here and then normalised by WrapLongitude
                // before it is stored.
                boundingBox.CentralMeridian = BoundingBox.WrapLongitude(longitude);
                boundingBox.Width = widthKm * 1000.0;
                boundingBox.Height = heightKm * 1000.0;
                boundingBox.GeometryDirty = true;
                HandleGeometryDirty = true;
                SaveToFile();
                Renderer.RerenderAll();
            }
        }

        public void DeleteSelectedBoundingBox()
        {
            if (SelectedBoundingBox != -1)
            {
                RemoveBoundingBoxAt(SelectedBoundingBox);
                SaveToFile();
            }
        }

        /// <summary>
        /// Besides removing the box, this disposes its GPU geometry and the shared handle geometry,
        /// clears the selection and returns the tool to creation mode. Both comboboxes are then
        /// refreshed through OnBoundingBoxCollectionChange.
        /// </summary>
        private void RemoveBoundingBoxAt(int idx)
        {
            BoundingBoxes[idx].DisposeGeometry();
            BoundingBoxes.RemoveAt(idx);
            if (HandleGeometry != null)
            {
                HandleGeometry.Dispose();
            }

            HandleGeometry = null;
            SelectedBoundingBox = -1;
            State = BoundsToolState.Creating;
            isDragging = false;
            HoveredCorner = BoxCorner.None;
            HandleGeometryDirty = true;
            ToolCursor = Cursors.Arrow;
            OnBoundingBoxCollectionChange();
            Renderer.RerenderAll();
        }

        /// <summary>
        /// Keeps this tool's combobox and the gridding tool's bounds combobox in step with the
        /// list.
        /// </summary>
        public void OnBoundingBoxCollectionChange()
        {
            UpdateCombobox();
            (GriddingTool.Get() as GriddingTool).UpdateBoundsCombobox();
        }

        public void DetachHandlers()
        {
            if (txtBoundingBoxLatitudeOrigin != null)
            {
                txtBoundingBoxName.TextChanged -= NameChanged;
                txtBoundingBoxLatitudeOrigin.TextChanged -= ParametersChanged;
                txtBoundingBoxLongitudeOrigin.TextChanged -= ParametersChanged;
                txtBoundingBoxWidth.TextChanged -= ParametersChanged;
                txtBoundingBoxHeight.TextChanged -= ParametersChanged;
            }
        }

        public void AttachHandlers()
        {
            if (txtBoundingBoxLatitudeOrigin != null)
            {
                txtBoundingBoxName.TextChanged += NameChanged;
                txtBoundingBoxLatitudeOrigin.TextChanged += ParametersChanged;
                txtBoundingBoxLongitudeOrigin.TextChanged += ParametersChanged;
                txtBoundingBoxWidth.TextChanged += ParametersChanged;
                txtBoundingBoxHeight.TextChanged += ParametersChanged;
            }
        }

        /// <summary>
        /// Handle false detaches the TextChanged handlers while writing and reattaches them
        /// afterwards, so programmatic text does not fire NameChanged or ParametersChanged. Only
        /// the latitude box is checked for null, so all five text boxes are assumed to be set
        /// together.
        /// </summary>
        public void UpdateTextBoxes(bool Handle)
        {
            if (txtBoundingBoxLatitudeOrigin != null)
            {
                if (!Handle)
                {
                    DetachHandlers();
                }

                if (SelectedBoundingBox > -1)
                {
                    CultureInfo invariantCulture = CultureInfo.InvariantCulture;
                    BoundingBox boundingBox = BoundingBoxes[SelectedBoundingBox];
                    txtBoundingBoxName.Text = boundingBox.Name;
                    txtBoundingBoxLatitudeOrigin.Text = boundingBox.OriginLatitude.ToString("0.000000", invariantCulture);
                    txtBoundingBoxLongitudeOrigin.Text = boundingBox.CentralMeridian.ToString("0.000000", invariantCulture);
                    // Width and height are stored in metres and shown in kilometres with three
                    // decimals, so 12345 m appears as "12.345".
                    txtBoundingBoxWidth.Text = (boundingBox.Width / 1000.0).ToString("0.000", invariantCulture);
                    txtBoundingBoxHeight.Text = (boundingBox.Height / 1000.0).ToString("0.000", invariantCulture);
                }
                else
                {
                    txtBoundingBoxName.Text = "";
                    txtBoundingBoxLatitudeOrigin.Text = "";
                    txtBoundingBoxLongitudeOrigin.Text = "";
                    txtBoundingBoxWidth.Text = "";
                    txtBoundingBoxHeight.Text = "";
                }

                if (!Handle)
                {
                    AttachHandlers();
                }
            }
        }

        /// <summary>
        /// Item 0 is always the create entry and box i sits at item i + 1, so a SelectedBoundingBox
        /// of -1 selects item 0.
        /// </summary>
        public void UpdateCombobox()
        {
            IgnoreCBChange = true;
            cbBoundingBoxes.Items.Clear();
            cbBoundingBoxes.Items.Add("Create new...");
            for (int i = 0; i < BoundingBoxes.Count; i++)
            {
                cbBoundingBoxes.Items.Add(BoundingBoxes[i].GetDisplayName());
            }

            cbBoundingBoxes.SelectedIndex = SelectedBoundingBox + 1;
            IgnoreCBChange = false;
            UpdateTextBoxes(false);
        }

        /// <summary>
        /// Boxes read from the file are appended to any already in the list. Their sequence numbers
        /// are checked against those already in use, and lines for which FromConfigLine returns
        /// null are skipped.
        /// </summary>
        public void LoadFromFile()
        {
            string configurationFile = ConfigurationFile;
            if (!File.Exists(configurationFile))
            {
                return;
            }

            try
            {
                // Seeded from boxes already present, so each loaded box is checked against every
                // sequence number taken so far, including ones loaded earlier in this loop.
                HashSet<int> usedNumbers = new HashSet<int>(BoundingBoxes.Select(x => x.SequenceNumber));
                foreach (string rawLine in File.ReadAllLines(configurationFile))
                {
                    string line = rawLine.TrimEnd('\r', '\n');
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }

                    if (line.StartsWith("VERSION,"))
                    {
                        // A version that does not parse as an integer is treated the same as one
                        // newer than 1.
                        if (int.TryParse(line.Substring("VERSION,".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int fileVersion) && fileVersion <= 1)
                        {
                            continue;
                        }

                        NewerConfigurationFile = true;
                        Program.Print(Color.Red, "Bounds", "BoundingBoxes.cfg was written by a newer GURU2; not loaded.");
                        // Returning here also skips the selection reset and combobox refresh
                        // below; boxes read before the version line stay in the list.
                        return;
                    }

                    BoundingBox boundingBox = BoundingBox.FromConfigLine(line, usedNumbers);
                    if (boundingBox != null)
                    {
                        usedNumbers.Add(boundingBox.SequenceNumber);
                        BoundingBoxes.Add(boundingBox);
                    }
                }
            }
            catch (Exception ex)
            {
                // On a read error, boxes loaded before the failure are kept and the selection
                // reset below still runs.
                Program.Print(Color.Red, "Bounds", "Could not read BoundingBoxes.cfg: " + ex.Message);
            }

            SelectedBoundingBox = -1;
            State = BoundsToolState.Creating;
            OnBoundingBoxCollectionChange();
        }

        public void SaveToFile()
        {
            string configurationFile = ConfigurationFile;
            string tempFile = configurationFile + ".tmp";
            // A file from a newer version is left untouched rather than overwritten.
            if (NewerConfigurationFile)
            {
                return;
            }
            try
            {
                List<string> lines = new List<string>();
                // The file holds comment lines, a version line and one line per box in the column
                // order given in the header.
                lines.Add("# GURU2 bounding boxes: BOX,sequence,origin latitude,central meridian,width m,height m,name");
                lines.Add("VERSION,1");
                foreach (BoundingBox boundingBox in BoundingBoxes)
                {
                    // Boxes with no area are not written, so a half-made box never reaches the
                    // file.
                    if (!boundingBox.IsDegenerate)
                    {
                        lines.Add(boundingBox.ToConfigLine());
                    }
                }

                // Write to a temporary file and move it into place, so an interruption mid-write cannot
                // truncate the existing configuration file.
                File.WriteAllLines(tempFile, lines);
                if (File.Exists(configurationFile))
                {
                    // The null argument requests no backup copy of the replaced file.
                    File.Replace(tempFile, configurationFile, null);
                }
                else
                {
                    File.Move(tempFile, configurationFile);
                }
            }
            catch (Exception ex)
            {
                Program.Print(Color.Red, "Bounds", "Could not save BoundingBoxes.cfg: " + ex.Message);
            }
        }

        /// <summary>
        /// Boxes are drawn and edited only when the surface has a viewport and shows a GeoPPI or
        /// GeoGrid dataset.
        /// </summary>
        private static bool IsGeographic(RenderSurface rs)
        {
            if (rs == null || rs.viewport == null)
            {
                return false;
            }

            DatasetLayerType selectedDatasetType = rs.GetSelectedDatasetType();
            return selectedDatasetType == DatasetLayerType.GeoPPI || selectedDatasetType == DatasetLayerType.GeoGrid;
        }

        /// <summary>
        /// Rebuilds the outline and label only when the box is marked dirty. New geometry is built
        /// first and installed, and only then is the old geometry disposed. A box with no area ends
        /// up with neither outline nor label.
        /// </summary>
        private void EnsureGeometry(BoundingBox bb)
        {
            if (!bb.GeometryDirty)
            {
                return;
            }

            GISGeometry newOutline = null;
            if (!bb.IsDegenerate)
            {
                List<double[]> outline = bb.GetOutline(OutlineSegmentsPerSide);
                int count = outline.Count;
                int[] latitudes = new int[count];
                int[] longitudes = new int[count];
                int[] elevations = new int[count];
                int[] indices = new int[count * 2];
                for (int i = 0; i < count; i++)
                {
                    latitudes[i] = ToFixedLatitude(outline[i][0]);
                    longitudes[i] = ToFixedLongitude(outline[i][1]);
                    elevations[i] = 0;
                    // Each point is joined to the next, and the modulo closes the loop back to
                    // point 0. With three points the index list is 0,1, 1,2, 2,0.
                    indices[i * 2] = i;
                    indices[i * 2 + 1] = (i + 1) % count;
                }

                newOutline = new GISGeometry(GISTopology.Lines, IndexBitWidth.int32, latitudes, longitudes, elevations, indices);
            }

            PlaceLabelGeometry newLabel = null;
            if (!bb.IsDegenerate)
            {
                string labelText = GetLabelText(bb);
                if (labelText.Length > 0)
                {
                    // The label is anchored at corner 3. Label positions are given as longitude
                    // then latitude, the reverse of corner order.
                    double[] labelCorner = bb.GetCorners()[3];
                    VectorLabelFactory labelFactory = Renderer.OpenSans.labelFactory;
                    List<double[]> positions = new List<double[]>();
                    positions.Add(new double[2] {
                        labelCorner[1],
                        labelCorner[0]
                    });
                    newLabel = labelFactory.GeneratePlaceLabelVBO(positions, new List<float>(1)
                    {
                        Renderer.BasePlaceLabelFontSize
                    }, new List<string>(1)
                    {
                        labelText
                    }, 0f, 4f);
                }
            }

            GISGeometry oldOutline = bb.OutlineGeometry;
            PlaceLabelGeometry oldLabel = bb.LabelGeometry;
            bb.OutlineGeometry = newOutline;
            bb.LabelGeometry = newLabel;
            bb.GeometryDirty = false;
            if (oldOutline != null)
            {
                oldOutline.Dispose();
            }

            if (oldLabel != null)
            {
                oldLabel.Dispose();
            }
        }

        /// <summary>
        /// While the selected box is being dragged, the label shows its size instead of its name;
        /// for example 12345 m by 8000 m reads "12.3 x 8.0 km". Characters the font has no glyph
        /// for are dropped, and if none remain EnsureGeometry builds no label.
        /// </summary>
        private string GetLabelText(BoundingBox bb)
        {
            string text = ((!isDragging || SelectedBoundingBox <= -1 || bb != BoundingBoxes[SelectedBoundingBox]) ? bb.GetDisplayName() : ((bb.Width / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " x " + (bb.Height / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " km"));
            VectorLabelFactory labelFactory = Renderer.OpenSans.labelFactory;
            return new string(text.Where((char c) => labelFactory.HasGlyph(c)).ToArray());
        }

        /// <summary>
        /// The hovered corner is moved to the front of the vertex order so that DrawHandles can
        /// highlight it by drawing just the first vertex. With corner 2 hovered, the order becomes
        /// 2, 0, 1, 3.
        /// </summary>
        private void EnsureHandleGeometry(BoundingBox bb)
        {
            if (!HandleGeometryDirty && HandleGeometry != null)
            {
                return;
            }

            GISGeometry newHandles = null;
            if (!bb.IsDegenerate)
            {
                double[][] Corners = bb.GetCorners();
                List<int> order = new List<int>(4) { 0, 1, 2, 3 };
                if (HoveredCorner != BoxCorner.None)
                {
                    order.Remove((int)HoveredCorner);
                    order.Insert(0, (int)HoveredCorner);
                }

                int[] latitudes = order.Select((int c) => ToFixedLatitude(Corners[c][0])).ToArray();
                int[] longitudes = order.Select((int c) => ToFixedLongitude(Corners[c][1])).ToArray();
                int[] Elevations = new int[4];
                newHandles = new GISGeometry(GISTopology.Points, IndexBitWidth.int32, latitudes, longitudes, Elevations, null);
            }

            GISGeometry oldHandles = HandleGeometry;
            HandleGeometry = newHandles;
            HandleGeometryDirty = false;
            if (oldHandles != null)
            {
                oldHandles.Dispose();
            }
        }

        private static int ToFixedLatitude(double Latitude)
        {
            // The factor is 2^31/90, so ±90° would map to the edges of the signed 32-bit range.
            // Clamping to ±89.9999 keeps the product just below int.MaxValue.
            return (int)(Math.Max(-89.9999, Math.Min(89.9999, Latitude)) * 23860929.422222223);
        }

        private static int ToFixedLongitude(double Longitude)
        {
            // The factor is half the latitude factor (2^31/180), so longitude is scaled to the
            // same integer range across ±180°.
            return (int)(BoundingBox.WrapLongitude(Longitude) * 11930464.711111112);
        }

        /// <summary>
        /// Unselected boxes are drawn grey first, and the selected box is drawn last so it sits on
        /// top: white when idle, red-tinted while being dragged. Handles appear while Ctrl is held
        /// over an idle box, or during a resize.
        /// </summary>
        public override void DrawOverlay(RenderSurface RenderSurface)
        {
            if (!IsGeographic(RenderSurface))
            {
                return;
            }

            for (int i = 0; i < BoundingBoxes.Count; i++)
            {
                if (i != SelectedBoundingBox)
                {
                    DrawBox(RenderSurface, BoundingBoxes[i], 0.65f, 0.65f, 0.65f);
                }
            }

            if (SelectedBoundingBox > -1)
            {
                BoundingBox boundingBox = BoundingBoxes[SelectedBoundingBox];
                if (isDragging)
                {
                    DrawBox(RenderSurface, boundingBox, 1f, 0.5f, 0.5f);
                }
                else
                {
                    DrawBox(RenderSurface, boundingBox, 1f, 1f, 1f);
                }

                if ((State == BoundsToolState.None && ControlKey) || State == BoundsToolState.Resizing)
                {
                    DrawHandles(RenderSurface, boundingBox);
                }
            }
        }

        /// <summary>
        /// Draws the given box only if it is found in this tool's list, so the outline and label
        /// come from that box's cached geometry.
        /// </summary>
        public void DrawBoundingBox(RenderSurface RenderSurface, BoundingBox inBoundingBox)
        {
            if (inBoundingBox == null || !IsGeographic(RenderSurface))
            {
                return;
            }

            if (!BoundingBoxes.Contains(inBoundingBox))
            {
                return;
            }

            DrawBox(RenderSurface, inBoundingBox, 1f, 1f, 1f);
        }

        // Shows every saved bounding box on the map as a grey outline with its name while a tool other than
        // this one, gridding or dual-Doppler is active.
        public void DrawSavedBoxes(RenderSurface RenderSurface)
        {
            if (!ShowOnMap || !IsGeographic(RenderSurface))
            {
                return;
            }

            Tool selectedTool = SelectedTool;
            if (selectedTool == Get() || selectedTool == GriddingTool.Get() || selectedTool == DualDopplerTool.Get())
            {
                return;
            }

            for (int i = 0; i < BoundingBoxes.Count; i++)
            {
                DrawBox(RenderSurface, BoundingBoxes[i], 0.65f, 0.65f, 0.65f);
            }
        }

        /// <summary>
        /// Draws the outline twice with the same buffers, first as a black underlay whose
        /// half-width is 1.57 times that of the coloured line, then in the given colour.
        /// Half-widths are divided by the client size and multiplied by DPIScale, so the on-screen
        /// thickness stays the same when the window is resized.
        /// </summary>
        private void DrawBox(RenderSurface rs, BoundingBox bb, float R, float G, float B)
        {
            EnsureGeometry(bb);
            GISGeometry outlineGeometry = bb.OutlineGeometry;
            if (outlineGeometry != null)
            {
                Size clientSize = rs.GetClientSize();
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayout;
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.LineList;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(outlineGeometry.VertexBuffer, outlineGeometry.VertexSize, 0));
                Renderer.device.ImmediateContext.InputAssembler.SetIndexBuffer(outlineGeometry.IndexBuffer, outlineGeometry.IndexBufferFormat, 0);
                Renderer.SHP_DisableMembership.Set(1f);
                Renderer.SHP_FilterVisibility.Set(0f);
                Renderer.SHP_SelectedIndex.Set(-1);
                Renderer.SHP_A.Set(1f);
                // Draw a slightly wider dark line first so the outline stays readable over coloured background data.
                Renderer.SHP_R.Set(0f);
                Renderer.SHP_G.Set(0f);
                Renderer.SHP_B.Set(0f);
                Renderer.SHP_XHalfLineWidth.Set(2f * 1.57f / (float)clientSize.Width * (float)Renderer.DPIScale);
                Renderer.SHP_YHalfLineWidth.Set(2f * 1.57f / (float)clientSize.Height * (float)Renderer.DPIScale);
                // A line list needs two indices per segment, hence PrimitiveCount times two.
                Renderer.ExecuteTechniqueIndexed(Renderer.SHP_RenderLines, outlineGeometry.PrimitiveCount * 2);
                Renderer.SHP_A.Set(1f);
                Renderer.SHP_R.Set(R);
                Renderer.SHP_G.Set(G);
                Renderer.SHP_B.Set(B);
                Renderer.SHP_XHalfLineWidth.Set(2f / (float)clientSize.Width * (float)Renderer.DPIScale);
                Renderer.SHP_YHalfLineWidth.Set(2f / (float)clientSize.Height * (float)Renderer.DPIScale);
                Renderer.ExecuteTechniqueIndexed(Renderer.SHP_RenderLines, outlineGeometry.PrimitiveCount * 2);
            }

            PlaceLabelGeometry labelGeometry = bb.LabelGeometry;
            if (labelGeometry != null)
            {
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalInputLayout;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(labelGeometry.VertexBuffer, labelGeometry.VertexSize, 0));
                Renderer.TXT_FilterVisibility.Set(0f);
                Renderer.TXT_FillColor.Set(new SlimDX.Vector4(R, G, B, 1f));
                Renderer.TXT_BorderColor.Set(new SlimDX.Vector4(0f, 0f, 0f, 1f));
                Renderer.ExecuteTechnique(Renderer.TXT_RenderGeographicalText, labelGeometry.VertexCount);
                // Restores a white fill and black border, so later text drawn with these shared
                // effect variables is not tinted with the box colour.
                Renderer.TXT_FillColor.Set(new SlimDX.Vector4(1f, 1f, 1f, 1f));
                Renderer.TXT_BorderColor.Set(new SlimDX.Vector4(0f, 0f, 0f, 1f));
            }
        }

        private void DrawHandles(RenderSurface rs, BoundingBox bb)
        {
            EnsureHandleGeometry(bb);
            GISGeometry handleGeometry = HandleGeometry;
            if (handleGeometry == null)
            {
                return;
            }

            Size clientSize = rs.GetClientSize();
            bool resizing = State == BoundsToolState.Resizing;
            Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayout;
            Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
            Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(handleGeometry.VertexBuffer, handleGeometry.VertexSize, 0));
            Renderer.SHP_DisableMembership.Set(1f);
            Renderer.SHP_FilterVisibility.Set(0f);
            Renderer.SHP_SelectedIndex.Set(-1);
            // Each handle is drawn as a black square first and then a smaller coloured square over
            // it, red-tinted while resizing and green when idle.
            DrawHandlePass(clientSize, handleGeometry.VertexCount, 7f, 0f, 0f, 0f);
            if (resizing)
            {
                DrawHandlePass(clientSize, handleGeometry.VertexCount, 5f, 1f, 0.5f, 0.5f);
            }
            else
            {
                DrawHandlePass(clientSize, handleGeometry.VertexCount, 5f, 0.5f, 1f, 0.5f);
            }

            // Highlight the handle under the cursor while idle; it is the first vertex.
            if (HoveredCorner != BoxCorner.None && !resizing)
            {
                DrawHandlePass(clientSize, 1, 10f, 0f, 0f, 0f);
                DrawHandlePass(clientSize, 1, 8f, 0.5f, 1f, 0.5f);
            }
        }

        private void DrawHandlePass(Size sz, int Count, float Size, float R, float G, float B)
        {
            Renderer.SHP_A.Set(1f);
            Renderer.SHP_R.Set(R);
            Renderer.SHP_G.Set(G);
            Renderer.SHP_B.Set(B);
            Renderer.SHP_XHalfLineWidth.Set(Size * 2f / (float)sz.Width * (float)Renderer.DPIScale);
            Renderer.SHP_YHalfLineWidth.Set(Size * 2f / (float)sz.Height * (float)Renderer.DPIScale);
            Renderer.ExecuteTechnique(Renderer.SHP_RenderPoints2D, Count);
        }

        /// <summary>
        /// Projects the four corners to client pixels and returns the nearest one within a radius
        /// of one third of the shortest on-screen side, clamped to [4, 12] px. A 90 px side gives
        /// 12 px, an 18 px side gives 6 px, and a 6 px side gives 4 px. Because the comparison uses
        /// &lt;=, a later corner wins at equal distance. HandlePosition receives that corner's
        /// pixel position.
        /// </summary>
        private BoxCorner HitTestCorner(RenderSurface rs, BoundingBox bb, Point Mouse, out Point HandlePosition)
        {
            HandlePosition = default(Point);
            if (bb.IsDegenerate)
            {
                return BoxCorner.None;
            }

            Size clientSize = rs.GetClientSize();
            double[][] corners = bb.GetCorners();
            Point[] screenCorners = new Point[4];
            for (int i = 0; i < 4; i++)
            {
                // Viewport points are longitude then latitude, the reverse of the [lat, lon]
                // corner arrays.
                double[] client = rs.viewport.SpatialToClient(DatasetLayerType.GeoPPI, clientSize, new Point(corners[i][1], corners[i][0]));
                screenCorners[i] = new Point(client[0], client[1]);
            }

            double shortestSide = double.PositiveInfinity;
            for (int j = 0; j < 4; j++)
            {
                shortestSide = Math.Min(shortestSide, (screenCorners[(j + 1) % 4] - screenCorners[j]).Length);
            }

            double radius = Math.Max(4.0, Math.Min(12.0, shortestSide / 3.0));
            BoxCorner hit = BoxCorner.None;
            double bestDistance = radius;
            for (int k = 0; k < 4; k++)
            {
                double length = (screenCorners[k] - Mouse).Length;
                if (length <= bestDistance)
                {
                    hit = (BoxCorner)k;
                    bestDistance = length;
                    HandlePosition = screenCorners[k];
                }
            }

            return hit;
        }

        /// <summary>
        /// Hit-testing only happens over an idle selected box with Ctrl held. The cursor shows the
        /// resize diagonal that matches the corner. Handle geometry is rebuilt only when the
        /// hovered corner actually changes, so plain mouse moves do not rebuild it.
        /// </summary>
        private void UpdateHover()
        {
            BoxCorner boxCorner = BoxCorner.None;
            RenderSurface renderSurface = RenderSurface;
            if (State == BoundsToolState.None && SelectedBoundingBox > -1 && ControlKey && !isDragging && IsGeographic(renderSurface))
            {
                boxCorner = HitTestCorner(renderSurface, BoundingBoxes[SelectedBoundingBox], MousePosition, out var _);
            }

            if (boxCorner == BoxCorner.SouthWest || boxCorner == BoxCorner.NorthEast)
            {
                ToolCursor = Cursors.SizeNESW;
            }
            else if (boxCorner == BoxCorner.SouthEast || boxCorner == BoxCorner.NorthWest)
            {
                ToolCursor = Cursors.SizeNWSE;
            }
            else if (!isDragging)
            {
                ToolCursor = Cursors.Arrow;
            }

            if (boxCorner != HoveredCorner)
            {
                HoveredCorner = boxCorner;
                HandleGeometryDirty = true;
                Renderer.RerenderAll();
            }
        }

        /// <summary>
        /// Ends an edit. A new box that has no area, or whose drag moved less than 3 px from the
        /// press, is discarded, so a plain Ctrl+click creates nothing. Any other edit is marked
        /// dirty so the label switches from size back to name, then saved, and the tool goes idle.
        /// </summary>
        private void FinishDrag()
        {
            if (!isDragging)
            {
                return;
            }

            isDragging = false;
            if (SelectedBoundingBox > -1)
            {
                BoundingBox boundingBox = BoundingBoxes[SelectedBoundingBox];
                bool movedFarEnough = (MousePosition - DragStartPixel).Length >= 3.0;
                if (State == BoundsToolState.Creating && (boundingBox.IsDegenerate || !movedFarEnough))
                {
                    RemoveBoundingBoxAt(SelectedBoundingBox);
                    return;
                }

                boundingBox.GeometryDirty = true;
                SaveToFile();
            }

            State = BoundsToolState.None;
            HandleGeometryDirty = true;
            UpdateTextBoxes(false);
            UpdateHover();
            Renderer.RerenderAll();
        }

        /// <summary>
        /// Returns true under the same conditions in which mouse drags create or resize boxes.
        /// </summary>
        public override bool SuppressDrag()
        {
            return ControlKey || isDragging;
        }

        public override bool SuppressMouseWheel()
        {
            return ControlKey;
        }

        /// <summary>
        /// Only a Ctrl+left press over a valid geographic point is handled. In creation mode it
        /// adds a zero-size box at the press point and selects it. When idle, it starts a resize if
        /// a handle was hit. It always returns false.
        /// </summary>
        public override bool MouseDown()
        {
            RenderSurface renderSurface = RenderSurface;
            if (!IsGeographic(renderSurface))
            {
                return false;
            }

            if (PressedButton != MouseButton.Left || !ControlKey)
            {
                return false;
            }

            double[] spatial = renderSurface.viewport.ClientToSpatial(DatasetLayerType.GeoPPI, renderSurface.GetClientSize(), MousePosition);
            if (double.IsNaN(spatial[0]) || double.IsNaN(spatial[1]))
            {
                return false;
            }

            if (State == BoundsToolState.Creating)
            {
                // ClientToSpatial returns longitude in element 0 and latitude in element 1.
                AnchorLatitude = spatial[1];
                AnchorLongitude = spatial[0];
                DragStartPixel = MousePosition;
                BoundingBox boundingBox = new BoundingBox();
                boundingBox.SetFromCorners(AnchorLatitude, AnchorLongitude, AnchorLatitude, AnchorLongitude);
                BoundingBoxes.Add(boundingBox);
                SelectedBoundingBox = BoundingBoxes.Count - 1;
                isDragging = true;
                OnBoundingBoxCollectionChange();
                Renderer.RerenderAll();
            }
            else if (State == BoundsToolState.None && SelectedBoundingBox > -1)
            {
                BoundingBox boundingBox2 = BoundingBoxes[SelectedBoundingBox];
                BoxCorner boxCorner = HitTestCorner(renderSurface, boundingBox2, MousePosition, out var HandlePosition);
                if (boxCorner != BoxCorner.None)
                {
                    // Corners are numbered so that the opposite corner is two steps around;
                    // grabbing corner 1 keeps corner 3 fixed.
                    double[] anchor = boundingBox2.GetCorners()[((int)boxCorner + 2) % 4];
                    AnchorLatitude = anchor[0];
                    AnchorLongitude = anchor[1];
                    // With the handle at (100, 50) and the mouse at (103, 48), the offset is (-3,
                    // 2). A later mouse position of (203, 148) then places the corner at (200,
                    // 150).
                    GrabOffset = HandlePosition - MousePosition;
                    DragStartPixel = MousePosition;
                    State = BoundsToolState.Resizing;
                    isDragging = true;
                    HandleGeometryDirty = true;
                    Renderer.RerenderAll();
                }
            }

            UpdateTextBoxes(false);
            return false;
        }

        public override bool MouseUp()
        {
            if (ReleasedButton == MouseButton.Left)
            {
                FinishDrag();
            }

            return false;
        }

        /// <summary>
        /// Takes the surface from the static Tool.RenderSurface rather than from the parameter.
        /// Reshaping continues only while Ctrl is held; otherwise the move just updates the hover
        /// state.
        /// </summary>
        public override bool MouseMove(RenderSurface RenderSurface)
        {
            RenderSurface renderSurface = Tool.RenderSurface;
            if (!IsGeographic(renderSurface))
            {
                return false;
            }

            // MouseUp is not always delivered for a handle release, which would leave the box
            // following the mouse. Finish the edit if no button is held.
            if (isDragging && !LeftButtonDown)
            {
                FinishDrag();
                return false;
            }

            if (isDragging && ControlKey && SelectedBoundingBox > -1)
            {
                BoundingBox boundingBox = BoundingBoxes[SelectedBoundingBox];
                Point mouse = MousePosition;
                if (State == BoundsToolState.Resizing)
                {
                    // Creation drags use the raw mouse position, because GrabOffset applies only
                    // to handle resizes.
                    mouse += GrabOffset;
                }

                double[] spatial = renderSurface.viewport.ClientToSpatial(DatasetLayerType.GeoPPI, renderSurface.GetClientSize(), mouse);
                if (double.IsNaN(spatial[0]) || double.IsNaN(spatial[1]))
                {
                    return false;
                }

                // The box is always rebuilt from the fixed anchor and the current point, so
                // dragging past the anchor flips the box instead of inverting it.
                boundingBox.SetFromCorners(AnchorLatitude, AnchorLongitude, spatial[1], spatial[0]);
                HandleGeometryDirty = true;
                UpdateTextBoxes(false);
                Renderer.RerenderAll();
            }
            else
            {
                UpdateHover();
            }

            return false;
        }

        public override bool MouseWheel()
        {
            return false;
        }

        public override bool MouseEnter(RenderSurface RenderSurface)
        {
            Renderer.RerenderAll();
            return false;
        }

        public override bool MouseLeave(RenderSurface RenderSurface)
        {
            // Do not cancel an edit that is still in progress.
            if (!isDragging)
            {
                ToolCursor = Cursors.Arrow;
                HoveredCorner = BoxCorner.None;
                HandleGeometryDirty = true;
            }

            Renderer.RerenderAll();
            return false;
        }

        /// <summary>
        /// Pressing Ctrl can make handles and hover appear without any mouse motion, so the hover
        /// state is recomputed here.
        /// </summary>
        public override bool KeyDown()
        {
            UpdateHover();
            Renderer.RerenderAll();
            return false;
        }

        /// <summary>
        /// Releasing Ctrl ends an edit in progress just as a button release would; FinishDrag does
        /// nothing when no drag is active.
        /// </summary>
        public override bool KeyUp()
        {
            if (!ControlKey)
            {
                FinishDrag();
            }

            UpdateHover();
            Renderer.RerenderAll();
            return false;
        }
    }
}
