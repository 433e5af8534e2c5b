/*
 * Part of the main window that links the menus, the panel grid and the render surfaces. Menu
 * handlers read their target object from the clicked item's Tag and start streaming listeners,
 * archive pulls or dialogs. A small clickable grid lets the user attach or detach a data binding
 * per panel. Window handlers persist layout and geometry and close the splash once loading is
 * done. Mouse handlers on each render surface share the fields ClickedSurface,
 * MousedRenderSurface, DisplayDrag and LastMouse to drive tools, panning, coordinate and road-name
 * readouts, the data explorer and the hover tooltip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GURU.Core;
using GURU2.Events;
using GURU2.Events.Tasks;
using GURU2.Audio;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ICSharpCode.SharpZipLib.Zip;
using System.Windows.Threading;
using System.Threading;
using GURU2.Rendering;
using GURU2.Tools;
using GURU2.Digital;
using GURU2.DirectX;


namespace GURU2
{
    public partial class MainWindow : Window, GURUApplication
    {
        #region Plotting Engine

        /// <summary>
        /// Toggles streaming of plots for one entry of Exports.StreamingTargetManager.Hosts. If
        /// listeners for Host are already stored on the series, they are unregistered and removed.
        /// Otherwise two are created and stored, so a second call with the same Host undoes the
        /// first.
        /// </summary>
        void StreamPlots(Data.LiveDataSeries lds, int Host, int Sensor)
        {
            if (lds.PlottingListeners.ContainsKey(Host))
            {
                // Every listener kept for this host must be unregistered before the entry is
                // dropped, or the dispatcher would keep firing tasks for a host that is no longer
                // tracked.
                foreach (var v in lds.PlottingListeners[Host])
                    Events.Dispatcher.UnregisterListerner(v);

                lds.PlottingListeners.Remove(Host);
            }
            else
            {
                // One listener pushes images when a radar volume loads. The other updates the web
                // plot configuration each time the data source is polled. Both receive the same
                // series, host and sensor.
                var l1 = Events.Dispatcher.CreateListener(EventType.RadarVolumeLoaded, new ImageStreamTask(lds, Exports.StreamingTargetManager.Hosts[Host], Sensor));
                var l2 = Events.Dispatcher.CreateListener(EventType.DataSourcePolled, new UpdateWebPlotConfigTask(lds, Exports.StreamingTargetManager.Hosts[Host], Sensor));

                // The list is stored under Host so the next call can find both listeners and
                // unregister them.
                lds.PlottingListeners.Add(Host, new List<Listener>());

                lds.PlottingListeners[Host].Add(l1);
                lds.PlottingListeners[Host].Add(l2);
            }
        }

        #endregion

        #region Data Source Support

        /// <summary>
        /// The menu item's Tag must hold a LiveDataSeries; any other Tag makes the cast throw.
        /// </summary>
        private void RunArchiver_Click(object sender, RoutedEventArgs e)
        {
            Data.LiveDataSeries lds = (Data.LiveDataSeries)((MenuItem)sender).Tag;
            lds.Poller.GetArchive(60);
        }

        /// <summary>
        /// Opens the layer grouping dialog modally for the DataSeries held in the menu item's Tag,
        /// so the window waits until it closes.
        /// </summary>
        private void CreateVolumes_Click(object sender, RoutedEventArgs e)
        {
            Data.DataSeries ds = (Data.DataSeries)((MenuItem)sender).Tag;

            LayerGroupingWindow lgw = new LayerGroupingWindow(ds);
            lgw.ShowDialog();
        }

        #endregion

        #region Data Binding Support

        /// <summary>
        /// Snapshots each visible panel's current binding (the first Rows*Columns surfaces) into
        /// prevDataBinding. DataBindingRect_MouseLeftButtonUp restores from that snapshot when a
        /// panel is toggled off.
        /// </summary>
        public void SetPreviousDataBindings()
        {
            for (int i = 0; i < Rows * Columns; i++)
            {
                RenderSurfaces[i].prevDataBinding = RenderSurfaces[i].dataBinding;
            }
        }

        private void DataBindingAttach_Click(object sender, RoutedEventArgs e)
        {
 
        }

        /// <summary>
        /// Rebuilds the menu item into a miniature of the panel grid, with one clickable cell per
        /// visible panel. Cells whose surface is bound to the item's DataBinding (matched by Name)
        /// are highlighted.
        /// </summary>
        private void SetupBindingSelector(MenuItem mi)
        {
            mi.Width = 300;
            // Keeps the miniature at the aspect ratio of DataGrid. For example, a 1200x800 grid
            // gives a height of 300*800/1200 = 200.
            mi.Height = DataGrid.ActualHeight * (mi.Width / DataGrid.ActualWidth);

            ControlTemplate ct = (ControlTemplate)FindResource("GridDefinition");
            mi.Template = ct;
            // The template must be applied before FindName can locate LayoutGrid inside it.
            mi.ApplyTemplate();

            Grid LayoutGrid = (Grid)mi.Template.FindName("LayoutGrid", mi);
            LayoutGrid.Children.Clear();

            // Each panel spans a whole number of the template's rows and columns, computed with
            // integer division. For example, 12 template rows and 3 panel rows give 4 rows per
            // panel; any remainder is left unused.
            int RHeight = LayoutGrid.RowDefinitions.Count() / Rows;
            int CWidth = LayoutGrid.ColumnDefinitions.Count() / Columns;

            // The white background is added first so it sits beneath the cells and spans the full
            // grid.
            Rectangle InnerRect = new Rectangle();
            InnerRect.Visibility = Visibility.Visible;
            InnerRect.Fill = System.Windows.Media.Brushes.White;

            LayoutGrid.Children.Add(InnerRect);
            Grid.SetColumn(InnerRect, 0);
            Grid.SetColumnSpan(InnerRect, LayoutGrid.ColumnDefinitions.Count());
            Grid.SetRow(InnerRect, 0);
            Grid.SetRowSpan(InnerRect, LayoutGrid.RowDefinitions.Count());

            int CurPanel = 0;

            // Walks the cells in row-major order, so CurPanel matches the index order of
            // RenderSurfaces.
            for (int i = 0; i < Rows; i++)
            {
                for (int j = 0; j < Columns; j++)
                {
                    RenderSurface rs = RenderSurfaces[CurPanel];

                    System.Windows.Media.Brush br = System.Windows.Media.Brushes.LightGray;
                    // Bindings are compared by Name, not by reference.
                    if(rs.dataBinding != null && rs.dataBinding.Name.Equals(((DataBinding)mi.Tag).Name))
                    {
                        br = System.Windows.Media.Brushes.DeepSkyBlue;
                    }

                    Rectangle r = new Rectangle();
                    r.Visibility = Visibility.Visible;
                    
                    r.Margin = new Thickness(1, 1, 1, 1);
                    r.StrokeThickness = 1;
                    r.Stroke = System.Windows.Media.Brushes.DarkGray;
                    r.Fill = br;
                    // The click handler reads the surface back from this Tag.
                    r.Tag = rs;

                    r.MouseLeftButtonUp += new MouseButtonEventHandler(DataBindingRect_MouseLeftButtonUp);

                    Label l = new Label();
                    l.Content = "n/a";
                    if(rs.dataBinding != null) l.Content = rs.dataBinding.Name;

                    l.HorizontalAlignment = HorizontalAlignment.Stretch;
                    l.VerticalAlignment = VerticalAlignment.Stretch;

                    l.HorizontalContentAlignment = HorizontalAlignment.Center;
                    l.VerticalContentAlignment = VerticalAlignment.Center;

                    // The label lies over the rectangle, so it must ignore hits or it would
                    // swallow clicks meant for the cell.
                    l.IsHitTestVisible = false;

                    LayoutGrid.Children.Add(r);
                    Grid.SetColumn(r, j * CWidth);
                    Grid.SetColumnSpan(r, CWidth);
                    Grid.SetRow(r, i * RHeight);
                    Grid.SetRowSpan(r, RHeight);

                    LayoutGrid.Children.Add(l);
                    Grid.SetColumn(l, j * CWidth);
                    Grid.SetColumnSpan(l, CWidth);
                    Grid.SetRow(l, i * RHeight);
                    Grid.SetRowSpan(l, RHeight);

                    CurPanel++;
                }
            }
        }

        /// <summary>
        /// Finds its context by walking up the visual tree: rectangle, then LayoutGrid, then the
        /// templated MenuItem, whose Tag holds the binding.
        /// </summary>
        private void DataBindingRect_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Rectangle r = (sender as Rectangle);
            Grid g = (Grid)r.Parent;
            MenuItem mi = (MenuItem)g.TemplatedParent;
            DataBinding db = (DataBinding)mi.Tag;
            RenderSurface rs = (RenderSurface)r.Tag;

            // Clicking a panel that lacks this binding attaches it. Clicking one that already has
            // it reverts to prevDataBinding, if one exists, so repeated clicks toggle.
            if (rs.dataBinding == null || !rs.dataBinding.Name.Equals(db.Name))
            {
                rs.SetDataBinding(db);
            }
            else
            {
                if (rs.prevDataBinding != null)
                    rs.SetDataBinding(rs.prevDataBinding);
            }

            UpdateRenderSurfaceSize(rs);
            // The selector is rebuilt so the highlight reflects the new binding.
            SetupBindingSelector(mi);

            Renderer.RerenderAll();
        }

        #endregion

        #region General UI Support

        /// <summary>
        /// The menu item's Tag is parsed as an integer code; a non-numeric Tag makes
        /// Convert.ToInt32 throw. Negative codes set both dimensions (-1 gives 1x1, -2 gives 1x2,
        /// -4 gives 2x2). Codes 11 to 14 set only Rows to 1 to 4, and 21 to 24 set only Columns.
        /// Every other listed code changes nothing, but the layout is still saved and rebuilt.
        /// </summary>
        private void Panels_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            int val = Convert.ToInt32(((MenuItem)sender).Tag);

            switch (val)
            {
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
                case 11:
                    Rows = 1;
                    break;
                case 12:
                    Rows = 2;
                    break;
                case 13:
                    Rows = 3;
                    break;
                case 14:
                    Rows = 4;
                    break;
                case 21:
                    Columns = 1;
                    break;
                case 22:
                    Columns = 2;
                    break;
                case 23:
                    Columns = 3;
                    break;
                case 24:
                    Columns = 4;
                    break;
                case -3:
                    break;
                case 15:
                    break;
                case 16:
                    break;
                case 17:
                    break;
                case 18:
                    break;
                case 19:
                    break;
                case 20:
                    break;
            }

            App.PanelRows = Rows;
            App.PanelCols = Columns;
            // Choosing a preset turns off the custom layout, so Window_Loaded will use Rows and
            // Columns on the next start.
            App.UseCustomLayout = 0;
            App.WriteGeneralSettings();

            LayoutRenderSurfaces();
        }

        /// <summary>
        /// Bounds are recorded only in the Normal state, so a maximized or minimized size never
        /// becomes the startup geometry. They reach disk when ViewSaveTimer next writes the
        /// settings.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateRenderSurfaceSizes();
            Renderer.RerenderAll();

            if (WindowState == WindowState.Normal)
            {
                App.WindowStartupTop = Top;
                App.WindowStartupLeft = Left;
                App.WindowStartupWidth = Width;
                App.WindowStartupHeight = Height;
            }
        }

        private void Window_Activated(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Shows the splash modally, then spins until Window_Loaded sets SplashClose.Value, so this
        /// method does not return before the main window has finished loading.
        /// </summary>
        void ShowSplash()
        {
            SplashClose.Value = false;

            splash = new SplashScreen();
            splash.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            splash.mw = this;

            splash.ShowDialog();

            while (!SplashClose.Value)
            {
                Thread.Sleep(1);
            }

            splash = null;
        }

        /// <summary>
        /// Runs once the window is loaded. It starts periodic saving of settings, restores the
        /// layout, optionally docks chat and enters plotter mode. Last, it releases the splash.
        /// splash must already be set by ShowSplash, because it is dereferenced without a check.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Writes the general settings every 30 seconds, which persists the window geometry
            // captured in Window_SizeChanged.
            ViewSaveTimer = new DispatcherTimer();
            ViewSaveTimer.Interval = new TimeSpan(0, 0, 30);
            ViewSaveTimer.Tick += new EventHandler(ViewSaveTimer_Tick);
            ViewSaveTimer.Start();

            Rows = App.PanelRows;
            Columns = App.PanelCols;

            // The saved custom layout is used only when its flag is 1 and a layout exists;
            // otherwise the grid is built from Rows and Columns.
            if (App.UseCustomLayout == 1 && App.CustomLayout != null)
                LayoutRenderSurfaces(App.CustomLayout);
            else
                LayoutRenderSurfaces();
    
            if(App.DockChat > 0 && App.DockChatFrame != -1)
            {
                DockChat(App.DockChatFrame);
            }

            // Plotter mode overrides the restored layout with a single panel and a minimum-size
            // window. It disables panel selection and then starts automatic plotting.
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

            this.Activate();

            // The splash is closed before the flag is set, and setting the flag ends the wait loop
            // in ShowSplash.
            splash.InvokeClose();
            SplashClose.Value = true;
        }

        private void ViewSaveTimer_Tick(object sender, EventArgs e)
        {
            App.WriteGeneralSettings();
        }

        #endregion

        #region UI Control Support

        /// <summary>
        /// Ignores the request when no surfaces exist, leaving the current selection unchanged.
        /// </summary>
        private void SelectRenderSurface(RenderSurface rs)
        {
            if (RenderSurfaces.Count() == 0)
                return;

            SelectedRenderSurface = rs;
        }

        /// <summary>
        /// Starts a mouse interaction on a render surface. It decides whether this press can pan
        /// and records the clicked surface. It registers the click with the viewport and lets the
        /// active tool claim the event. It also saves the press position as the origin for panning
        /// in RenderSurface_MouseMove.
        /// </summary>
        private void RenderSurface_MouseDown(object sender, MouseEventArgs e)
        {
            // Panning is enabled only for a left press while the current tool allows dragging.
            if (e.LeftButton == MouseButtonState.Pressed && Tool.AllowDrag())
                DisplayDrag = true;
            else
                DisplayDrag = false;

            // The surface is found by the control's TabIndex, so TabIndex must equal the surface's
            // position in RenderSurfaces.
            ClickedSurface = RenderSurfaces[((D3DControl)sender).TabIndex];
            SelectRenderSurface(ClickedSurface);
            // Capturing the mouse keeps move and up events coming to this control even after the
            // pointer leaves it.
            ClickedSurface.control.CaptureMouse();
            this.txtDummyFocus.Focus();

            if (Tool.ToolCursor != Cursors.Arrow)
                ClickedSurface.control.Cursor = Tool.ToolCursor;
            else
                ClickedSurface.control.Cursor = Cursors.Arrow;

            Point p = e.GetPosition(ClickedSurface.control);
            // With no binding, the click is registered as GeoPPI. With a binding, it uses the
            // selected layer's type and is skipped when no dataset or layer is selected.
            if (ClickedSurface.dataBinding == null)
                ClickedSurface.viewport.RegisterClick(Data.DatasetLayerType.GeoPPI, ClickedSurface.GetClientSize(), p);
            else 
            { 
                Data.Dataset ds = ClickedSurface.dataBinding.GetSelectedDataset(); 
                
                if(ds != null && ClickedSurface.dataBinding.GetSelectedDatasetLayer(ClickedSurface.Product) != null)
                    ClickedSurface.viewport.RegisterClick(ClickedSurface.dataBinding.GetSelectedDatasetLayer(ClickedSurface.Product).Type, ClickedSurface.GetClientSize(), p); 
            }

            // When the tool consumes the press, the context menu is removed and the event marked
            // handled, so a right press used by a tool does not open the panel menu.
            if(Tool.MouseDown(e, (sender as Control).Tag as RenderSurface))
            {
                ClickedSurface.control.ContextMenu = null;
                e.Handled = true;
            }
            else
            {
                ClickedSurface.control.ContextMenu = PanelContextMenu;
            }

            UpdateContextMenu();
            LastMouseX = p.X;
            LastMouseY = p.Y;
            LastMouse = p;
        }

        /// <summary>
        /// Ends any pan, releases capture and passes the release to the tool. It then stores the
        /// final position as LastMouse.
        /// </summary>
        private void RenderSurface_MouseUp(object sender, MouseEventArgs e)
        {
            DisplayDrag = false;

            if (ClickedSurface != null)
                ClickedSurface.control.ReleaseMouseCapture();

            Tool.MouseUp(e, (sender as Control).Tag as RenderSurface);
            if (ClickedSurface != null)
            {
                if (Tool.ToolCursor != Cursors.Arrow)
                    ClickedSurface.control.Cursor = Tool.ToolCursor;
                else
                    ClickedSurface.control.Cursor = Cursors.Arrow;

                Point p = e.GetPosition(ClickedSurface.control);
                LastMouseX = p.X;
                LastMouseY = p.Y;
                LastMouse = p;
            }
        }

        /// <summary>
        /// Handles every pointer move. It pans when dragging, updates the cursor, indicators and
        /// coordinate readout, and looks up road names. It feeds the data explorer, forwards the
        /// move to the tool and stores the position. While AwaitCursorMove is set, both panning and
        /// readouts are skipped.
        /// </summary>
        private void RenderSurface_MouseMove(object sender, MouseEventArgs e)
        {
            Point p = e.GetPosition(sender as D3DControl);

            // Cancels a pan in progress if the tool stops allowing drags while the button is held.
            if (e.LeftButton == MouseButtonState.Pressed && !Tool.AllowDrag() && DisplayDrag)
                DisplayDrag = false;

            if (DisplayDrag && e.LeftButton == MouseButtonState.Pressed && ClickedSurface != null && !AwaitCursorMove)
            {
                p = e.GetPosition(ClickedSurface.control);
                // Pans the clicked surface's viewport from the last stored position to the current
                // one. Both points are relative to ClickedSurface.control, because LastMouse was
                // stored relative to that control.
                ClickedSurface.viewport.Move(ClickedSurface.GetSelectedDatasetType(), ClickedSurface.GetClientSize(), LastMouse, p);

                // Indicators are hidden during a pan because their positions would be stale.
                ClearMouseIndicators();
                Renderer.RerenderAll();                
            }

            if (MousedRenderSurface != null && !AwaitCursorMove)
            {
                
                if (Tool.ToolCursor != Cursors.Arrow)
                    MousedRenderSurface.control.Cursor = Tool.ToolCursor;
                else
                    MousedRenderSurface.control.Cursor = Cursors.Arrow;

                if (!DisplayDrag)
                {
                    UpdateMouseIndicators(e);
                }

                Data.DatasetLayerType Dependence = MousedRenderSurface.GetSelectedDatasetType();
                this.LblCoordinates.Content = MousedRenderSurface.viewport.GetCoordinateString(Dependence, MousedRenderSurface.GetClientSize(), p);

                #region Road Text Render

                // The road lookup runs only when a sampling panel is set. That panel must share
                // the moused surface's viewport and texture size, so a pixel offset in one maps to
                // the same place in the other.
                if (GIS.OpenStreetMap.SamplingPanel > -1)
                {
                    if (Renderer.RenderSurfaces[GIS.OpenStreetMap.SamplingPanel].viewport == MousedRenderSurface.viewport &&
                    MousedRenderSurface.control.RenderEngine.TextureWidth == Renderer.RenderSurfaces[GIS.OpenStreetMap.SamplingPanel].control.RenderEngine.TextureWidth
                    && MousedRenderSurface.control.RenderEngine.TextureHeight == Renderer.RenderSurfaces[GIS.OpenStreetMap.SamplingPanel].control.RenderEngine.TextureHeight)
                    {
                        // Both points are converted to screen coordinates and subtracted, which
                        // gives the cursor offset in device pixels rather than WPF
                        // device-independent units.
                        Point PlacePoint = MousedRenderSurface.control.PointToScreen(p);
                        Point ZeroPoint = MousedRenderSurface.control.PointToScreen(new Point(0, 0));
                        string RoadName = GIS.OpenStreetMap.GetRoadName(PlacePoint.X - ZeroPoint.X, PlacePoint.Y - ZeroPoint.Y);

                        if (App.OSM_LookupStatusBar > 0)
                            lblOSMRoadName.Content = RoadName;
                        else
                            lblOSMRoadName.Content = "";

                        if (App.OSM_LookupDataFrame > 0)
                        {
                            // A label for the road name is placed at the cursor's spatial
                            // position, two points larger than the base place-label font size.
                            double[] lla = MousedRenderSurface.viewport.ClientToSpatial(Data.DatasetLayerType.GeoPPI, MousedRenderSurface.GetClientSize(), p);

                            List<double[]> pnts = new List<double[]>() { lla };
                            List<float> szs = new List<float>() { App.BasePlaceLabelFontSize + 2 };
                            List<string> str = new List<string>() { RoadName };

                            PlaceLabelGeometry plg = Rendering.Renderer.OpenSans.labelFactory.GeneratePlaceLabelVBO(pnts, szs, str, 0, 0);
                            // The new geometry is installed before the old one is disposed, so
                            // OSM_RoadLabel never refers to a disposed object.
                            PlaceLabelGeometry prev = GIS.OpenStreetMap.OSM_RoadLabel;
                            GIS.OpenStreetMap.OSM_RoadLabel = plg;
                            if (prev != null)
                                prev.Dispose();

                            MousedRenderSurface.control.Rerender();
                        }
                    }                         
                }

                #endregion

                #region Update Data Explorer

                // Passes the hovered position to the data explorer routine for the selected
                // layer's type. The dataset, group and layer are cast with as, so a mismatched
                // type arrives as null. Only the projected-grid branch checks for null before
                // calling.
                if (MousedRenderSurface.dataBinding != null)
                {

                    Data.Dataset ds = MousedRenderSurface.dataBinding.GetSelectedDataset();
                    if (ds != null)
                    {
                        Data.DatasetLayerGroup dslg = MousedRenderSurface.dataBinding.GetSelectedDatasetLayerGroup();
                        Data.DatasetLayer DatasetLayer = MousedRenderSurface.dataBinding.GetSelectedDatasetLayer(MousedRenderSurface.Product);
                        if (DatasetLayer != null)
                        {
                            try
                            {
                                switch (DatasetLayer.Type)
                                {
                                    case Data.DatasetLayerType.GeoPPI:
                                        {
                                            Data.RadarVolume ra = ds as Data.RadarVolume;
                                            Data.Cut cut = dslg as Data.Cut;
                                            Data.GeoreferencedPPI gppi = DatasetLayer as Data.GeoreferencedPPI;
                                            UpdateDataExplorerGPPI(ra, cut, gppi, p);
                                            break;
                                        }
                                    case Data.DatasetLayerType.GeoRHI:
                                        {
                                            Data.RadarVolume ra = ds as Data.RadarVolume;
                                            Data.Cut cut = dslg as Data.Cut;
                                            Data.RHI rhi = DatasetLayer as Data.RHI;
                                            UpdateDataExplorerGRHI(ra, cut, rhi, p);
                                            break;
                                        }
                                    case Data.DatasetLayerType.AirborneVertical:
                                        {
                                            Data.RadarVolume ra = ds as Data.RadarVolume;
                                            Data.Cut cut = dslg as Data.Cut;
                                            Data.AirborneVerticalSweep rhi = DatasetLayer as Data.AirborneVerticalSweep;
                                            UpdateDataExplorerAIR(ra, cut, rhi, p);
                                            break;
                                        }
                                    case Data.DatasetLayerType.GeoGrid:
                                        {
                                            Data.GriddedDataset gd = ds as Data.GriddedDataset;
                                            Data.DataGridLayerGroup dgs = dslg as Data.DataGridLayerGroup;
                                            Data.DataGridLayer dg = DatasetLayer as Data.DataGridLayer;
                                            switch (dg.GridType)
                                            {
                                                case Data.GridType.Tangential:
                                                    {
                                                        Data.TangentialGridLayer tan = dg as Data.TangentialGridLayer;
                                                        UpdateDataExplorerTangentialGrid(gd, dgs, tan, p);
                                                        break;
                                                    }
                                                case Data.GridType.KavvasOnly:
                                                case Data.GridType.Regular:
                                                    {
                                                        Data.ProjectedSquareGrid sg = dg as Data.ProjectedSquareGrid;
                                                        if (sg != null)
                                                            UpdateDataExplorerProjectedGrid(gd, dgs, sg, p);
                                                        break;
                                                    }
                                            }
                                            break;
                                        }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Exceptions from the explorer updates are printed in red under
                                // the RS tag instead of being thrown, so one bad layer does not
                                // stop mouse handling.
                                Program.Print(System.Drawing.Color.Red, "RS", ex.Message);
                                Program.Print(System.Drawing.Color.Red, "RS", ex.StackTrace);
                            }
                        }
                    }
                }

                #endregion
            }

            // The tool always receives the move, whether or not a pan or readout happened.
            Tool.MouseMove(e, (sender as Control).Tag as RenderSurface);

            LastMouseX = p.X;
            LastMouseY = p.Y;
            LastMouse = p;
        }

        /// <summary>
        /// Hides the indicator and tooltip on all MaxRenderSurfaces surfaces, not only those in the
        /// current layout.
        /// </summary>
        private void ClearMouseIndicators()
        {
            for (int i = 0; i < MaxRenderSurfaces; i++)
            {
                RenderSurfaces[i].MouseIndicator.Visibility = Visibility.Hidden;
                RenderSurfaces[i].ToolTip.Visibility = Visibility.Hidden;
                RenderSurfaces[i].ToolTipLabel.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Builds the hover tooltip text for rs and returns true only when it was set. It returns
        /// false when there is no layer, the layer is not GeoPPI, no ray covers the azimuth, the
        /// product is missing from the layer or no gate is found. The position is taken relative to
        /// MousedRenderSurface.control, so rs is expected to be the surface under the cursor.
        /// </summary>
        private bool UpdateRenderSurfaceTooltip(RenderSurface rs, MouseEventArgs e)
        {
            Data.DatasetLayer DatasetLayer = rs.GetSelectedDatasetLayer(rs.Product);
            if (DatasetLayer == null)
                return false;

            int ProdCode = DatasetLayer.GetProductCode(rs.Product);

            Point p = e.GetPosition(MousedRenderSurface.control);

            #region Update Text Box
            string s = "";
            if (DatasetLayer.Type == Data.DatasetLayerType.GeoPPI)
            {
                Data.GeoreferencedPPI gppi = DatasetLayer as Data.GeoreferencedPPI;
                Gavaghan.Geodesy.GeodeticCalculator g = new Gavaghan.Geodesy.GeodeticCalculator();

                Gavaghan.Geodesy.GlobalCoordinates gcStart = new Gavaghan.Geodesy.GlobalCoordinates(gppi.RadarInfo.Latitude, gppi.RadarInfo.Longitude);
                // ClientToSpatial returns longitude in element 0 and latitude in element 1, which
                // is why the end coordinate is built from lla[1] and lla[0].
                double[] lla = rs.viewport.ClientToSpatial(Data.DatasetLayerType.GeoPPI, rs.GetClientSize(), p);
                Gavaghan.Geodesy.GlobalCoordinates gcEnd = new Gavaghan.Geodesy.GlobalCoordinates(lla[1], lla[0]);

                // Underscores are doubled because a WPF Label treats a single underscore as an
                // access-key marker and would hide it.
                string RadarName = gppi.RadarInfo.Name.Replace("_", "__");
                Gavaghan.Geodesy.GeodeticCurve gc = g.CalculateGeodeticCurve(Gavaghan.Geodesy.Ellipsoid.WGS84, gcStart, gcEnd);

                // The azimuth from the radar site to the cursor picks the ray; GetRay returns -1
                // when none matches.
                double Azimuth = GIS.Haversine.GetGreatCircleAzimuth(gcStart.Latitude.Degrees, gcStart.Longitude.Degrees, gcEnd.Latitude.Degrees, gcEnd.Longitude.Degrees);

                int RayIndex = gppi.GetRay(Azimuth);
                if (RayIndex != -1 && gppi.Products.Contains(MousedRenderSurface.Product))
                {
                    GIS.BeamGeometry b = gppi.GeometryFromTarget(lla[0], lla[1]);

                    double rAz = gppi.Rays[RayIndex].Azimuth;              string AzSt = rAz.ToString("0.00");
                    double rEl = gppi.Rays[RayIndex].RawElevation;         string ElSt = rEl.ToString("0.00");
                    double rCe = gppi.Rays[RayIndex].Elevation;            string CeSt = rCe.ToString("0.00");

                    // The gate is found from the beam range to the cursor target.
                    int Gate = gppi.Rays[RayIndex].GetGateIndex(Convert.ToSingle(b.BeamRange), true);

                    if (Gate != -1)
                    {
                        // The beam geometry is recomputed at the gate's own range along the ray's
                        // azimuth and elevation, so altitudes describe the gate, not the exact
                        // cursor point. Ranges above 10000 m switch to km; for example, 12345
                        // gives "12.35 km" and 9500 gives "9500.00 m".
                        double rRng = gppi.Rays[RayIndex].GetGateRange(Gate); string RngSt = rRng.ToString("0.00") + " m"; if (rRng > 10000) RngSt = (rRng / 1000).ToString("0.00") + " km";
                        b = gppi.GeometryToTarget(gppi.Rays[RayIndex].Azimuth, gppi.Rays[RayIndex].Elevation, rRng);
                        // Heights above mean sea level and above radar level follow the same 10000
                        // m rule as the range.
                        double AltMSL = b.BeamHeightASL; string Alt1 = AltMSL.ToString("0.00") + " m"; if (AltMSL > 10000) Alt1 = (AltMSL / 1000).ToString("0.00") + " km";
                        double AltARL = b.BeamHeightARL; string AltA = AltARL.ToString("0.00") + " m"; if (AltARL > 10000) AltA = (AltARL / 1000).ToString("0.00") + " km";

                        string rts = gppi.Rays[RayIndex].Time.ToString("yyyy/MM/dd' 'HH:mm:ss' ''Z'");

                        string vs = "Val: ";
                        // With no product code, the line stays "Val: ". Otherwise NaN prints RF,
                        // negative infinity prints ND, and any other value prints with two
                        // decimals and the product's units.
                        if (ProdCode != -1)
                        {
                            if (float.IsNaN(gppi.Rays[RayIndex].Moments[ProdCode][Gate]))
                                vs += "RF";
                            else if (float.IsNegativeInfinity(gppi.Rays[RayIndex].Moments[ProdCode][Gate]))
                                vs += "ND";
                            else
                                vs += gppi.Rays[RayIndex].Moments[ProdCode][Gate].ToString("0.00") + " " + gppi.Units[rs.Product];
                        }
                        s += RadarName + "\n";
                        s += "Az: " + AzSt + " / Rng: " + RngSt + "\n";
                        s += "El: " + ElSt + " / CEl: " + CeSt +"\n";
                        s += "Alt MSL: " + Alt1 + "\n";
                        s += "Alt ARL: " + AltA + "\n";
                        s += vs;
                        rs.ToolTipLabel.Content = s;
                        return true;
                    }
                }
            }
            #endregion

            return false;
        }

        #endregion
    }
}
