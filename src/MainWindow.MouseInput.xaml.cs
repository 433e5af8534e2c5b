/*
 * Handles the main window's menu, window and mouse events for its grid of render surfaces. Menu
 * handlers change the panel layout, toggle live plot streaming per host, and assign data bindings
 * through a miniature copy of the grid. Mouse-down picks the clicked surface and captures the
 * mouse. Mouse-move pans that surface's viewport, updates the coordinate, road-name and data
 * readouts, and positions indicators. Mouse-up releases the capture. Window_Loaded restores the
 * saved layout and then signals ShowSplash, which spins until the SplashClose flag is set.
 */
using GURU.Core;
using GURU.Core.Threading;
using GURU2.DirectX;
using GURU2.Events;
using GURU2.Exports;
using GURU2.GIS;
using GURU2.Rendering;
using GURU2.Tools;
using Gavaghan.Geodesy;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

using E = GURU2.Events;

namespace GURU2
{
    public unsafe partial class MainWindow : Window, GURUApplication
    {
        /// <summary>
        /// Toggles streaming for one host. If listeners are already stored under Host, they are
        /// unregistered and the entry is removed; otherwise two listeners are created and stored.
        /// Calling it twice with the same host therefore turns streaming on and then off.
        /// </summary>
        void StreamPlots(Data.LiveDataSeries lds, int Host, int Sensor)
        {
            if (lds.PlottingListeners.ContainsKey(Host))
            {
                foreach (Listener l in lds.PlottingListeners[Host])
                    E.Dispatcher.UnregisterListener(l);
                lds.PlottingListeners.Remove(Host);
            }
            else
            {
                // Runs an image-stream task each time a radar volume loads.
                Listener l1 = E.Dispatcher.CreateListener(EventType.RadarVolumeLoaded,
                    new E.Tasks.ImageStreamTask(lds, StreamingTargetManager.Hosts[Host], Sensor));
                // Runs a web plot configuration update each time the data source is polled. Both
                // listeners go into one list so that the next call can unregister them together.
                Listener l2 = E.Dispatcher.CreateListener(EventType.DataSourcePolled,
                    new E.Tasks.UpdateWebPlotConfigTask(lds, StreamingTargetManager.Hosts[Host], Sensor));
                lds.PlottingListeners.Add(Host, new List<Listener>());
                lds.PlottingListeners[Host].Add(l1);
                lds.PlottingListeners[Host].Add(l2);
            }
        }

        /// <summary>
        /// The clicked menu item's Tag must hold the LiveDataSeries whose poller fetches the
        /// archive.
        /// </summary>
        private void RunArchiver_Click(object sender, RoutedEventArgs e)
        {
            ((sender as MenuItem).Tag as Data.LiveDataSeries).Poller.GetArchive(60);
        }

        /// <summary>
        /// Opens a modal layer-grouping dialog for the DataSeries carried in the menu item's Tag.
        /// </summary>
        private void CreateVolumes_Click(object sender, RoutedEventArgs e)
        {
            LayerGroupingWindow lgw = new LayerGroupingWindow((sender as MenuItem).Tag as Data.DataSeries);
            lgw.ShowDialog();
        }

        /// <summary>
        /// Snapshots the current binding of each surface in the active Rows × Columns layout.
        /// DataBindingRect_MouseLeftButtonUp reverts to this snapshot when a surface's binding is
        /// clicked a second time.
        /// </summary>
        public void SetPreviousDataBindings()
        {
            for (int i = 0; i < Rows * Columns; i++)
                RenderSurfaces[i].prevDataBinding = RenderSurfaces[i].dataBinding;
        }

        #region Data Binding Menu Events

        private void DataBindingAttach_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Rebuilds a miniature of the panel grid inside the menu item, with one clickable cell per
        /// surface. Cells whose binding name matches the binding in the menu item's Tag are
        /// highlighted.
        /// </summary>
        private void SetupBindingSelector(MenuItem mi)
        {
            mi.Width = 300;
            // Keeps the DataGrid's aspect ratio at a fixed width of 300. For example, a 1200×800
            // DataGrid gives a height of 800 × (300 / 1200) = 200.
            mi.Height = DataGrid.ActualHeight * (mi.Width / DataGrid.ActualWidth);
            ControlTemplate ct = (ControlTemplate)this.FindResource("GridDefinition");
            mi.Template = ct;
            mi.ApplyTemplate();

            // LayoutGrid exists only after the template is applied, so ApplyTemplate must run
            // before this lookup.
            Grid g = (Grid)mi.Template.FindName("LayoutGrid", mi);

            g.Children.Clear();
            // Integer division gives the number of template rows that one panel row spans. For
            // example, 12 template rows with Rows = 3 gives 4 rows per panel. Columns are handled
            // the same way on the next line.
            int threfor_multiplier = g.RowDefinitions.Count() / Rows;
            int twofor_multiplier = g.ColumnDefinitions.Count() / Columns;

            // A white backing rectangle spans the whole grid, so the gaps left by the cell margins
            // show white.
            Rectangle fullRect = new Rectangle();
            fullRect.Visibility = System.Windows.Visibility.Visible;
            fullRect.Fill = Brushes.White;

            g.Children.Add(fullRect);
            Grid.SetColumn(fullRect, 0);
            Grid.SetColumnSpan(fullRect, g.ColumnDefinitions.Count());
            Grid.SetRow(fullRect, 0);
            Grid.SetRowSpan(fullRect, g.RowDefinitions.Count());

            // iter walks RenderSurfaces in row-major order, matching the panel order. It assumes
            // at least Rows × Columns surfaces exist.
            int iter = 0;
            for (int i = 0; i < Rows; i++)
            {
                for (int j = 0; j < Columns; j++)
                {
                    RenderSurface localrs = RenderSurfaces[iter];
                    Brush b = Brushes.LightGray;
                    if (localrs.dataBinding != null && localrs.dataBinding.Name.Equals((mi.Tag as Data.DataBinding).Name))
                        b = Brushes.DeepSkyBlue;

                    Rectangle r = new Rectangle();
                    r.Visibility = System.Windows.Visibility.Visible;
                    r.Margin = new Thickness(1, 1, 1, 1);
                    r.StrokeThickness = 1;
                    r.Stroke = Brushes.DarkGray;
                    r.Fill = b;
                    // The surface is stored on the rectangle so the click handler knows which
                    // panel was picked.
                    r.Tag = localrs;
                    r.MouseLeftButtonUp += DataBindingRect_MouseLeftButtonUp;

                    Label l = new Label();
                    l.Content = "n/a";
                    if (localrs.dataBinding != null) l.Content = localrs.dataBinding.Name;
                    l.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                    l.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                    l.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
                    l.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                    // The label ignores hit testing, so clicks on the text still reach the
                    // rectangle underneath.
                    l.IsHitTestVisible = false;

                    g.Children.Add(r);
                    Grid.SetColumn(r, j * twofor_multiplier);
                    Grid.SetColumnSpan(r, twofor_multiplier);
                    Grid.SetRow(r, i * threfor_multiplier);
                    Grid.SetRowSpan(r, threfor_multiplier);

                    g.Children.Add(l);
                    Grid.SetColumn(l, j * twofor_multiplier);
                    Grid.SetColumnSpan(l, twofor_multiplier);
                    Grid.SetRow(l, i * threfor_multiplier);
                    Grid.SetRowSpan(l, threfor_multiplier);

                    iter++;
                }
            }
        }

        /// <summary>
        /// The menu item is recovered through the rectangle's parent grid, whose TemplatedParent is
        /// the MenuItem that SetupBindingSelector templated.
        /// </summary>
        private void DataBindingRect_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Rectangle r = sender as Rectangle;
            MenuItem mi = (r.Parent as Grid).TemplatedParent as MenuItem;
            Data.DataBinding db = mi.Tag as Data.DataBinding;
            RenderSurface rs = r.Tag as RenderSurface;
            // Binding names are compared. A surface that does not yet show this binding takes it.
            // A surface that already shows it reverts to its previous binding if it has one, and
            // otherwise keeps it.
            if (rs.dataBinding == null || !rs.dataBinding.Name.Equals(db.Name))
            {
                rs.SetDataBinding(db);
            }
            else if (rs.prevDataBinding != null)
            {
                rs.SetDataBinding(rs.prevDataBinding);
            }
            // Whatever the branch, the surface is resized, the miniature is rebuilt so the
            // highlight follows the change, and every surface is rerendered.
            UpdateRenderSurfaceSize(rs);
            SetupBindingSelector(mi);
            Renderer.RerenderAll();
        }

        #endregion Data Binding Menu Events

        #region Events

        private void Panels_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // The menu item's Tag is a numeric code. Negative codes set both dimensions, 11–14 set
            // the row count to 1–4, and 21–24 set the column count to 1–4. The other listed codes,
            // and any unlisted ones, leave the layout unchanged but still fall through to the save
            // and re-layout below.
            switch (Convert.ToInt32((sender as MenuItem).Tag))
            {
                #region MultiRows

                case -1:
                    Rows = 1;
                    Columns = 1;
                    break;

                case -2:
                    Rows = 1;
                    Columns = 2;
                    break;

                case -4:
                    Rows = 2;
                    Columns = 2;
                    break;

                #endregion MultiRows

                #region MultiRow

                case 11: Rows = 1; break;

                case 12: Rows = 2; break;

                case 13: Rows = 3; break;

                case 14: Rows = 4; break;

                #endregion MultiRows

                #region MultiColumn

                case 21: Columns = 1; break;

                case 22: Columns = 2; break;

                case 23: Columns = 3; break;

                case 24: Columns = 4; break;

                #endregion MultiColumns

                case -3: break;

                case 15: break;

                case 16: break;

                case 17: break;

                case 18: break;

                case 19: break;

                case 20: break;
            }
            //Save the rows and columsn we're using just in case...
            App.PanelRows = Rows;
            App.PanelCols = Columns;
            // Clearing UseCustomLayout makes the next startup use the plain Rows × Columns grid
            // instead of a saved custom layout.
            App.UseCustomLayout = 0;
            App.WriteGeneralSettings();

            // The surfaces are re-laid out last, after the settings have been written.
            LayoutRenderSurfaces();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateRenderSurfaceSizes();

            Renderer.RerenderAll();

            // Geometry is saved only in the Normal state, so a maximized or minimized size never
            // becomes the startup size.
            if (WindowState == System.Windows.WindowState.Normal)
            {
                App.WindowStartupTop = Top;
                App.WindowStartupLeft = Left;
                App.WindowStartupWidth = this.Width;
                App.WindowStartupHeight = this.Height;
            }
        }

        private void Window_Activated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// ShowDialog blocks until the splash closes. The loop then waits for Window_Loaded to set
        /// SplashClose, which happens after it has asked the splash to close. splash stays assigned
        /// until that point because Window_Loaded dereferences it.
        /// </summary>
        private void ShowSplash()
        {
            SplashClose.Value = false;
            splash = new SplashScreen();
            splash.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            splash.mw = this;
            splash.ShowDialog();
            while (!SplashClose.Value) { Thread.Sleep(1); }
            splash = null;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Settings are written every 30 seconds in addition to the writes done on layout
            // changes.
            ViewSaveTimer = new DispatcherTimer();
            ViewSaveTimer.Interval = new TimeSpan(0, 0, 30);
            ViewSaveTimer.Tick += ViewSaveTimer_Tick;
            ViewSaveTimer.Start();

            Rows = App.PanelRows;
            Columns = App.PanelCols;

            // A saved custom layout is used only when it is both enabled and present; otherwise
            // the grid from the saved rows and columns is used.
            if (App.UseCustomLayout == 1 && App.CustomLayout != null)
            {
                LayoutRenderSurfaces(App.CustomLayout);
            }
            else
            {
                LayoutRenderSurfaces();
            }

            // A DockChatFrame of -1 means no frame, so chat is not docked even when DockChat is
            // set.
            if (App.DockChat > 0 && App.DockChatFrame != -1)
            {
                DockChat(App.DockChatFrame);
            }

            // Plotter mode overrides the layout restored above. It forces a single panel at
            // minimum window size, disables panel selection, lays out again and starts auto
            // plotting.
            if (App.PlotterMode)
            {
                Rows = 1;
                Columns = 1;
                lbPanels.IsEnabled = false;
                Width = MinWidth;
                Height = MinHeight;
                LayoutRenderSurfaces();
                StartAutoPlotting();
            }

            // The splash must be closed and the flag set last, so that ShowSplash's wait loop ends
            // only after loading finishes.
            Activate();
            splash.InvokeClose();
            SplashClose.Value = true;
        }

        private void ViewSaveTimer_Tick(object sender, EventArgs e)
        {
            App.WriteGeneralSettings();
        }

        private void SelectRenderSurface(RenderSurface rs)
        {
            // With no surfaces the selection is left unchanged.
            if (RenderSurfaces.Count() == 0) return;
            SelectedRenderSurface = rs;
        }

        private void RenderSurface_MouseDown(object sender, MouseEventArgs e)
        {
            // A drag starts only if the left button is down and the current tool permits dragging.
            // RenderSurface_MouseMove reads this flag.
            if (e.LeftButton == MouseButtonState.Pressed && Tool.AllowDrag())
                DisplayDrag = true;
            else
                DisplayDrag = false;

            // The control's TabIndex is used as the index into RenderSurfaces, so each control's
            // TabIndex must match its surface's position.
            ClickedSurface = RenderSurfaces[((D3DControl)sender).TabIndex];
            SelectRenderSurface(ClickedSurface);
            // Capturing the mouse keeps move and up events on this control even when the pointer
            // crosses into other frames during a drag.
            ClickedSurface.control.CaptureMouse();
            txtDummyFocus.Focus();

            if (Tool.ToolCursor != System.Windows.Input.Cursors.Arrow)
                ClickedSurface.control.Cursor = Tool.ToolCursor;
            else
                ClickedSurface.control.Cursor = System.Windows.Input.Cursors.Arrow;

            Point p = e.GetPosition(ClickedSurface.control);

            //Log the clicked position for use in a chooser.
            if (ClickedSurface.dataBinding == null)
            {
                ClickedSurface.viewport.RegisterClick(Data.DatasetLayerType.GeoPPI,
                    ClickedSurface.GetClientSize(), p);
            }
            else if (ClickedSurface.dataBinding.GetSelectedDataset() != null && ClickedSurface.GetSelectedDatasetLayer(ClickedSurface.Product) != null)
            {
                ClickedSurface.viewport.RegisterClick(ClickedSurface.GetSelectedDatasetLayer(ClickedSurface.Product).Type,
                    ClickedSurface.GetClientSize(), p);
            }

            // A true result means the tool consumed the press. The context menu is then removed
            // and the event marked handled; otherwise the panel menu is restored.
            if (Tool.MouseDown(e, (sender as Control).Tag as RenderSurface))
            {
                ClickedSurface.control.ContextMenu = null;
                e.Handled = true;
            }
            else
            {
                ClickedSurface.control.ContextMenu = PanelContextMenu;
            }

            UpdateContextMenu();
            // The press position becomes the starting point for the first drag delta in
            // RenderSurface_MouseMove.
            LastMouseX = p.X;
            LastMouseY = p.Y;
            LastMouse = p;
        }

        private void RenderSurface_MouseUp(object sender, MouseEventArgs e)
        {
            DisplayDrag = false;
            // ClickedSurface is checked because an up event can arrive without an earlier down on
            // a surface.
            if(ClickedSurface != null)
            ClickedSurface.control.ReleaseMouseCapture();
            // The tool's surface comes from the sender's Tag, whereas the capture and cursor use
            // ClickedSurface.
            Tool.MouseUp(e, (sender as Control).Tag as RenderSurface);
            if (ClickedSurface != null)
            {
                if (Tool.ToolCursor != System.Windows.Input.Cursors.Arrow)
                    ClickedSurface.control.Cursor = Tool.ToolCursor;
                else
                    ClickedSurface.control.Cursor = System.Windows.Input.Cursors.Arrow;

                Point p = e.GetPosition(ClickedSurface.control);
                LastMouseX = p.X;
                LastMouseY = p.Y;
                LastMouse = p;
            }
        }

        private void RenderSurface_MouseMove(object sender, MouseEventArgs e)
        {
            // p starts out relative to the control under the event.
            Point p = e.GetPosition((D3DControl)sender);

            // If the tool stops permitting drags while the button is still held, the drag ends and
            // stays off until the next press.
            if (e.LeftButton == MouseButtonState.Pressed && !Tool.AllowDrag() && DisplayDrag)
                DisplayDrag = false;

            //Take control of the image here, because the mouse pointer can wander into other frames.
            if (DisplayDrag && e.LeftButton == MouseButtonState.Pressed &&
                ClickedSurface != null && !AwaitCursorMove)
            {
                // While dragging, p is taken relative to the clicked surface. The viewport pans by
                // the step from LastMouse to p, and because LastMouse is saved from this same p at
                // the end, each move pans only by the newest step.
                p = e.GetPosition(ClickedSurface.control);
                ClickedSurface.viewport.Move(ClickedSurface.GetSelectedDatasetType(),
                    ClickedSurface.GetClientSize(), LastMouse, p);
                // Indicators are hidden during a pan, and UpdateMouseIndicators is skipped below,
                // so no markers are drawn while the view moves.
                ClearMouseIndicators();
                Renderer.RerenderAll();
            }

            if (MousedRenderSurface != null && !AwaitCursorMove)
            {
                if (Tool.ToolCursor != System.Windows.Input.Cursors.Arrow)
                {
                    MousedRenderSurface.control.Cursor = Tool.ToolCursor;
                }
                else
                {
                    MousedRenderSurface.control.Cursor = System.Windows.Input.Cursors.Arrow;
                }

                if (!DisplayDrag)
                {
                    UpdateMouseIndicators(e);
                }

                Data.DatasetLayerType t = MousedRenderSurface.GetSelectedDatasetType();
                // The status-bar coordinates use p as computed above, which during a drag is
                // relative to the clicked surface.
                LblCoordinates.Content = MousedRenderSurface.viewport.GetCoordinateString(t,
                    MousedRenderSurface.GetClientSize(), p);

                // A road name is looked up only when a sampling panel is set, shares this
                // surface's viewport, and has the same texture size. Under those conditions, a
                // pixel offset in this control addresses the same spot in the sampling texture.
                if (OpenStreetMap.SamplingPanel > -1 && Renderer.RenderSurfaces[OpenStreetMap.SamplingPanel].viewport == MousedRenderSurface.viewport &&
                    MousedRenderSurface.control.RenderEngine.TextureWidth == Renderer.RenderSurfaces[OpenStreetMap.SamplingPanel].control.RenderEngine.TextureWidth &&
                    MousedRenderSurface.control.RenderEngine.TextureHeight == Renderer.RenderSurfaces[OpenStreetMap.SamplingPanel].control.RenderEngine.TextureHeight)
                {
                    // The difference between two PointToScreen results gives the pointer's
                    // screen-space offset from the control's top-left corner.
                    Point fp = MousedRenderSurface.control.PointToScreen(p);
                    Point np = MousedRenderSurface.control.PointToScreen(new Point());

                    string rn = OpenStreetMap.GetRoadName(fp.X - np.X, fp.Y - np.Y);

                    if (App.OSM_LookupStatusBar > 0) lblOSMRoadName.Content = rn;
                    else
                        lblOSMRoadName.Content = "";

                    if (App.OSM_LookupDataFrame > 0)
                    {
                        // The road label is placed at the pointer's spatial position, in a font 2
                        // larger than the base place-label size.
                        double[] ar = MousedRenderSurface.viewport.ClientToSpatial(Data.DatasetLayerType.GeoPPI,
                            MousedRenderSurface.GetClientSize(), p);
                        PlaceLabelGeometry plgg = Renderer.OpenSans.labelFactory.GeneratePlaceLabelVBO(
                            new List<double[]>() { ar },
                            new List<float>() { App.BasePlaceLabelFontSize + 2 },
                            new List<string>() { rn }, 0, 0);

                        // The new label is published before the old one is disposed, and only this
                        // control is rerendered.
                        var old = OpenStreetMap.OSM_RoadLabel;
                        OpenStreetMap.OSM_RoadLabel = plgg;
                        if (old != null) old.Dispose();

                        MousedRenderSurface.control.Rerender();
                    }
                }

                if (MousedRenderSurface.dataBinding != null)
                {
                    // By default, values come from the effective binding and its selected layer.
                    Data.DataBinding db = MousedRenderSurface.GetEffectiveBinding();
                    Data.DatasetLayer l = null;
                    if (MousedRenderSurface.RenderMode == RenderMode.RadarMosaic && MousedRenderSurface.Mosaic != null)
                    {
                        Data.MosaicBinding mb = MousedRenderSurface.Mosaic;

                        double[] ar = MousedRenderSurface.viewport.ClientToSpatial(Data.DatasetLayerType.GeoPPI,
                            MousedRenderSurface.GetClientSize(), p);

                        // Spatial arrays are ordered longitude then latitude, so ar[1], ar[0]
                        // passes latitude first. -1 means no mosaic member covers the point, and
                        // the effective binding is kept.
                        int ind = mb.GetMemberIndexAt(ar[1], ar[0]);
                        if (ind != -1)
                        {
                            db = mb.GetMemberBinding(ind);
                            // The member's layer for the current product is used if it exists;
                            // otherwise the member's PPI is used.
                            l = mb.GetMemberLayer(ind, MousedRenderSurface.Product);
                            if (l == null)
                                l = mb.GetMemberPPI(ind);
                        }
                    }

                    Data.Dataset d = db.GetSelectedDataset();
                    if (d != null)
                    {
                        Data.DatasetLayerGroup lg = db.GetSelectedDatasetLayerGroup();
                        // The selected layer is used only if the mosaic lookup did not already
                        // supply one.
                        if (l == null)
                            l = db.GetSelectedDatasetLayer(MousedRenderSurface.Product);
                        if (l != null)
                        {
                            try
                            {
                                Data.DatasetLayerType t1 = l.Type;
                                // Each layer type updates its own data explorer view. Gridded
                                // layers are handled only for projected square or polar grids that
                                // cast to ProjectedSquareGrid.
                                switch (t1)
                                {
                                    case Data.DatasetLayerType.GeoPPI:
                                        Data.RadarVolume rv = d as Data.RadarVolume;
                                        Data.Cut c = lg as Data.Cut;
                                        Data.GeoreferencedPPI gg = l as Data.GeoreferencedPPI;
                                        UpdateDataExplorerGPPI(rv, c, gg, p);
                                        break;

                                    case Data.DatasetLayerType.GeoRHI:
                                        rv = d as Data.RadarVolume;
                                        c = lg as Data.Cut;
                                        Data.RHI gr = l as Data.RHI;
                                        UpdateDataExplorerGRHI(rv, c, gr, p);
                                        break;

                                    case Data.DatasetLayerType.AirborneVertical:
                                        rv = d as Data.RadarVolume;
                                        c = lg as Data.Cut;
                                        Data.AirborneVerticalSweep av = l as Data.AirborneVerticalSweep;
                                        UpdateDataExplorerAIR(rv, c, av, p);
                                        break;

                                    case Data.DatasetLayerType.GeoGrid:
                                        Data.GriddedDataset gd = d as Data.GriddedDataset;
                                        Data.DataGridLayerGroup grp = lg as Data.DataGridLayerGroup;
                                        Data.DataGridLayer dgl = l as Data.DataGridLayer;
                                        switch (dgl.GridType)
                                        {
                                            case Data.GridType.ProjectedSquare:
                                            case Data.GridType.ProjectedPolar:
                                                Data.ProjectedSquareGrid sg = dgl as Data.ProjectedSquareGrid;
                                                if (sg != null)
                                                    UpdateDataExplorerProjectedGrid(gd, grp, sg, p);
                                                break;
                                        }
                                        break;
                                }
                            }
                            catch (Exception Ex)
                            {
                                // Failures while reading values are printed in red under "RS" and
                                // do not escape the mouse handler.
                                Program.Print(System.Drawing.Color.Red, "RS", Ex.Message);
                                Program.Print(System.Drawing.Color.Red, "RS", Ex.StackTrace);
                            }
                        }
                    }
                }
            }

            // The tool receives every move, including during a drag, and the final p becomes
            // LastMouse for the next delta.
            Tool.MouseMove(e, (sender as Control).Tag as RenderSurface);

            LastMouseX = p.X;
            LastMouseY = p.Y;
            LastMouse = p;
        }

        /// <summary>
        /// The mouse indicator marks the pointer's place in every other visible frame of the same
        /// kind; the data inspector shows the readout beside the pointer in the moused frame.
        /// </summary>
        private void UpdateMouseIndicators(MouseEventArgs e)
        {
            // Nothing is done when there is no moused surface or when both the indicator and the
            // inspector are off.
            if (MousedRenderSurface == null || (!ShowMouseIndicator && !ShowDataInspector)) return;

            Data.DatasetLayerType t = MousedRenderSurface.GetSelectedDatasetType();
            Point p = e.GetPosition(MousedRenderSurface.control);
            double[] spatial = MousedRenderSurface.viewport.ClientToSpatial(t, MousedRenderSurface.GetClientSize(), p);

            foreach (RenderSurface rs in RenderSurfaces)
            {
                // Indicator, tooltip and label share the frame's grid cell, so their margins are
                // offsets from the cell's corner.
                Thickness frame = rs.control.Margin;
                // Only visible surfaces showing the same layer type get the indicator, because the
                // spatial point is mapped back with that type.
                if (ShowMouseIndicator && rs != MousedRenderSurface && rs.control.IsVisible && rs.GetSelectedDatasetType() == t)
                {
                    double[] c = rs.viewport.SpatialToClient(t, rs.GetClientSize(), new Point(spatial[0], spatial[1]));
                    // The indicator is centered on the mapped point. For example, with a frame
                    // margin of (5, 5), a mapped point of (200, 150) and a 10×10 indicator, the
                    // margin becomes (200, 150).
                    rs.MouseIndicator.Margin = new Thickness(frame.Left + c[0] - rs.MouseIndicator.Width / 2, frame.Top + c[1] - rs.MouseIndicator.Height / 2, 0, 0);
                    rs.MouseIndicator.Visibility = Visibility.Visible;
                }
                else
                {
                    rs.MouseIndicator.Visibility = Visibility.Hidden;
                }

                // Short-circuiting means the tooltip text is rebuilt only for the moused surface
                // with the inspector on. The readout shows only if that rebuild succeeds.
                bool inspect = ShowDataInspector && rs == MousedRenderSurface && UpdateRenderSurfaceTooltip(rs, e);
                if (inspect)
                {
                    // The readout sits 12 units right of and below the pointer.
                    Thickness at = new Thickness(frame.Left + p.X + 12, frame.Top + p.Y + 12, 0, 0);
                    rs.ToolTip.Margin = at;
                    rs.ToolTipLabel.Margin = at;
                }
                rs.ToolTip.Visibility = inspect ? Visibility.Visible : Visibility.Hidden;
                rs.ToolTipLabel.Visibility = inspect ? Visibility.Visible : Visibility.Hidden;
            }
        }

        private void ClearMouseIndicators()
        {
            // All MaxRenderSurfaces surfaces are cleared, not only those in the current layout.
            for (int i = 0; i < MaxRenderSurfaces; i++)
            {
                RenderSurfaces[i].MouseIndicator.Visibility = System.Windows.Visibility.Hidden;
                RenderSurfaces[i].ToolTip.Visibility = System.Windows.Visibility.Hidden;
                RenderSurfaces[i].ToolTipLabel.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        #region Coordinate Information Tooltip Window

        /// <summary>
        /// Builds the inspector text for the gate under the pointer. It returns true only when a
        /// GeoPPI ray and gate are found and the label has been filled; every other case, including
        /// non-PPI layers, returns false.
        /// </summary>
        private bool UpdateRenderSurfaceTooltip(RenderSurface rs, MouseEventArgs e)
        {
            Data.DatasetLayer l;
            if (rs.RenderMode == RenderMode.RadarMosaic && rs.Mosaic != null)
            {
                double[] ar = rs.viewport.ClientToSpatial(Data.DatasetLayerType.GeoPPI,
                    rs.GetClientSize(), e.GetPosition(rs.control));

                // In mosaic mode, the layer is whichever member covers the pointer's latitude and
                // longitude.
                l = rs.Mosaic.GetLayerAt(rs.Product, ar[1], ar[0]);
            }
            else
            {
                l = rs.GetSelectedDatasetLayer(rs.Product);
            }

            if (l == null) return false;

            // A product code of -1 leaves the value line as just "Val: ".
            int plcode = l.GetProductCode(rs.Product);

            Point p = e.GetPosition(MousedRenderSurface.control);
            string s = "";
            if (l.Type == Data.DatasetLayerType.GeoPPI)
            {
                Data.GeoreferencedPPI gpp = l as Data.GeoreferencedPPI;
                GeodeticCalculator geoCalc = new GeodeticCalculator();
                GlobalCoordinates source = new GlobalCoordinates(
                    gpp.RadarInfo.Latitude, gpp.RadarInfo.Longitude);

                double[] ar = rs.viewport.ClientToSpatial(Data.DatasetLayerType.GeoPPI,
                    rs.GetClientSize(), p);
                GlobalCoordinates target = new GlobalCoordinates(ar[1], ar[0]);
                // Doubling the underscores keeps WPF's Label from treating an underscore as an
                // access-key marker.
                string bt = gpp.RadarInfo.Name.Replace("_", "__");

                geoCalc.CalculateGeodeticCurve(Ellipsoid.WGS84, source, target);
                // The radar-to-pointer azimuth selects the ray. GetRay returns -1 when no ray
                // matches.
                double az = Haversine.GetGreatCircleAzimuth(source.Latitude.Degrees, source.Longitude.Degrees,
                    target.Latitude.Degrees, target.Longitude.Degrees);

                int plind = gpp.GetRay(az);
                if (plind != -1 && gpp.Products.Contains(MousedRenderSurface.Product))
                {
                    BeamGeometry bg = gpp.GeometryFromTarget(ar[0], ar[1]);
                    double azimuth = gpp.Rays[plind].Azimuth;
                    string strazi = azimuth.ToString("0.00");
                    double rawel = gpp.Rays[plind].RawElevation;
                    string strel = rawel.ToString("0.00");
                    double cel = gpp.Rays[plind].Elevation;
                    string strcel = cel.ToString("0.00");
                    // The beam range to the pointer is converted to a gate index on that ray; -1
                    // means no gate, and false is returned.
                    int gateind = gpp.Rays[plind].GetGateIndex((float)bg.BeamRange, true);
                    if (gateind != -1)
                    {
                        double range = gpp.Rays[plind].GetGateRange(gateind);
                        string strrng = range.ToString("0.00") + " m";
                        // Values above 10000 m are shown in kilometres. For example, 12345 m shows
                        // as "12.35 km", while 9500 m stays "9500.00 m".
                        if (range > 10000)
                            strrng = (range / 1000.0).ToString("0.00") + " km";
                        // Geometry is recomputed from the ray's own azimuth and elevation at the
                        // gate's range, so the altitudes describe the gate rather than the
                        // pointer.
                        bg = gpp.GeometryToTarget(gpp.Rays[plind].Azimuth,
                            gpp.Rays[plind].Elevation, range);
                        double alt = bg.BeamHeightASL;
                        string stralt = alt.ToString("0.00") + " m";
                        if (alt > 10000) stralt = (alt / 1000).ToString("0.00") + " km";
                        double earlt = bg.BeamHeightARL;
                        string strearlt = earlt.ToString("0.00") + " m";
                        if (earlt > 10000) strearlt = (earlt / 1000).ToString("0.00") + " km";

                        string datavalue = "Val: ";
                        if (plcode != -1)
                        {
                            // NaN is shown as "RF" and negative infinity as "ND". Any other value
                            // is formatted with two decimals and the product's units.
                            if (float.IsNaN(gpp.Rays[plind].Moments[plcode][gateind]))
                                datavalue += "RF";
                            else if (float.IsNegativeInfinity(gpp.Rays[plind].Moments[plcode][gateind]))
                                datavalue += "ND";
                            else datavalue += gpp.Rays[plind].Moments[plcode][gateind].ToString("0.00") + " " + gpp.Units[rs.Product];
                        }


                        s += bt + "\n";
                        s += "Az: " + strazi + " / Rng: " + strrng + "\n";
                        s += "El: " + strel + " / CEl: " + strcel + "\n";
                        s += "Alt MSL: " + stralt + "\n";
                        s += "Alt ARL: " + strearlt + "\n";
                        s += datavalue;
                        rs.ToolTipLabel.Content = s;
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion Coordinate Information Tooltip Window

        #endregion Events
    }
}
