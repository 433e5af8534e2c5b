/*
 * Builds the main window's grid of DirectX render surfaces, runs application startup, and drives
 * the toolbar context menus. Both LayoutRenderSurfaces overloads empty DataGrid, re-add seven
 * stacked elements for each active surface at its cell and span, and hide the remaining surfaces
 * with zero spans. They then call UpdateRenderSurfaceSizes, which turns spans into pixel sizes,
 * refreshes each viewport's map, triggers OpenStreetMap sampling and rerenders. Initialize runs a
 * fixed sequence: Direct3D device, folders, logger and settings first, then XAML components and
 * surfaces, then renderer, palettes, monitors and network clients, reporting progress on the
 * splash screen. Operations_PreviewMouseUp rereads settings and ALPACAS client state each time its
 * menu opens, and DockChatInFrame_Click docks chat and saves the choice.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GURU.Core;
using ALPACAS = GURU.Core.ALPACAS;

namespace GURU2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, GURUApplication
    {
        #region Layout

        /// <summary>
        /// Lays the first Rows × Columns surfaces out as equal blocks of DataGrid cells. Block size
        /// is the integer division of the grid's row and column definitions. With 12 row
        /// definitions and Rows = 3, h = 4, and the surface in row i = 2 starts at grid row 8 and
        /// spans 4. With 10 definitions and Rows = 3, h = 3 and the last grid row stays empty. Rows
        /// or Columns of zero throws a divide-by-zero exception here.
        /// </summary>
        private void LayoutRenderSurfaces()
        {
            // A DockedChatFrame other than -1 means chat is docked, and it is undocked before the
            // grid's children are rebuilt.
            if (DockedChatFrame != -1)
                UndockChat();

            int h = Enumerable.Count(DataGrid.RowDefinitions) / Rows;
            int w = Enumerable.Count(DataGrid.ColumnDefinitions) / Columns;

            // Removes every child, including the elements of surfaces that the previous layout
            // showed; only the surfaces placed below are added back.
            DataGrid.Children.Clear();

            // ix walks the surfaces row-major, so with Columns = 2 the surface at row i, column j
            // is RenderSurfaces[i * 2 + j]. RenderSurfaces must hold at least Rows × Columns
            // entries.
            int ix = 0;
            for (int i = 0; i < Rows; i++)
                for (int j = 0; j < Columns; j++)
                {
                    DirectX.D3DControl control = RenderSurfaces[ix].control;
                    // The control's 2-pixel margin sits inside the border rectangle's 1-pixel
                    // margin, so exactly the rectangle's 1-pixel stroke shows as a frame around
                    // each surface.
                    control.Margin = new Thickness(2, 2, 2, 2);
                    control.Visibility = Visibility.Visible;
                    control.UseLayoutRounding = true;
                    control.SnapsToDevicePixels = true;

                    System.Windows.Shapes.Rectangle rect = RenderSurfaces[ix].rect;
                    rect.Visibility = Visibility.Visible;
                    rect.Margin = new Thickness(1, 1, 1, 1);
                    rect.StrokeThickness = 1;
                    rect.Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 51, 51));
                    rect.UseLayoutRounding = true;
                    rect.SnapsToDevicePixels = true;

                    System.Windows.Shapes.Ellipse mouseellipse = RenderSurfaces[ix].MouseIndicator;
                    // The overlay elements start hidden and are anchored to the cell's top-left
                    // corner. Hit testing is off, so mouse input passes through them to the render
                    // control underneath.
                    mouseellipse.Visibility = Visibility.Hidden;
                    mouseellipse.Width = 6;
                    mouseellipse.Height = 6;
                    mouseellipse.Fill = System.Windows.Media.Brushes.White;
                    mouseellipse.Stroke = System.Windows.Media.Brushes.Black;
                    mouseellipse.StrokeThickness = 1;
                    mouseellipse.HorizontalAlignment = HorizontalAlignment.Left;
                    mouseellipse.VerticalAlignment = VerticalAlignment.Top;
                    mouseellipse.IsHitTestVisible = false;

                    System.Windows.Shapes.Rectangle tooltiprect = RenderSurfaces[ix].ToolTip;
                    tooltiprect.Visibility = Visibility.Hidden;
                    tooltiprect.Width = 165;
                    tooltiprect.Height = 100;
                    tooltiprect.Fill = System.Windows.Media.Brushes.White;
                    tooltiprect.Stroke = System.Windows.Media.Brushes.Black;
                    tooltiprect.StrokeThickness = 1;
                    tooltiprect.HorizontalAlignment = HorizontalAlignment.Left;
                    tooltiprect.VerticalAlignment = VerticalAlignment.Top;
                    tooltiprect.IsHitTestVisible = false;

                    System.Windows.Controls.Label tooltiplabel = RenderSurfaces[ix].ToolTipLabel;
                    tooltiplabel.Visibility = Visibility.Hidden;
                    tooltiplabel.Width = 165;
                    tooltiplabel.Height = 100;
                    tooltiplabel.HorizontalAlignment = HorizontalAlignment.Left;
                    tooltiplabel.VerticalAlignment = VerticalAlignment.Top;
                    tooltiplabel.IsHitTestVisible = false;
                    tooltiplabel.Padding = new Thickness(0, 0, 0, 0);

                    // The frame-time and scale labels are placed in the cell as they are, without
                    // restyling here.
                    System.Windows.Controls.Label timelabel = RenderSurfaces[ix].FrameTimeLabel;
                    System.Windows.Controls.Label scalelabel = RenderSurfaces[ix].ScaleLabel;

                    // The surface keeps its own copy of its cell and spans, matching the Grid
                    // attached properties set below.
                    RenderSurfaces[ix].Row = i * h;
                    RenderSurfaces[ix].Col = j * w;
                    RenderSurfaces[ix].RowSpan = h;
                    RenderSurfaces[ix].ColSpan = w;

                    // Grid draws later children over earlier ones. This add order therefore stacks
                    // the border at the bottom, the render control over it, and the indicator,
                    // tooltip and labels on top.
                    DataGrid.Children.Add(rect);
                    Grid.SetColumn(rect, j * w);
                    Grid.SetColumnSpan(rect, w);
                    Grid.SetRow(rect, i * h);
                    Grid.SetRowSpan(rect, h);

                    DataGrid.Children.Add(control);
                    Grid.SetColumn(control, j * w);
                    Grid.SetColumnSpan(control, w);
                    Grid.SetRow(control, i * h);
                    Grid.SetRowSpan(control, h);

                    DataGrid.Children.Add(mouseellipse);
                    Grid.SetColumn(mouseellipse, j * w);
                    Grid.SetColumnSpan(mouseellipse, w);
                    Grid.SetRow(mouseellipse, i * h);
                    Grid.SetRowSpan(mouseellipse, h);

                    DataGrid.Children.Add(tooltiprect);
                    Grid.SetColumn(tooltiprect, j * w);
                    Grid.SetColumnSpan(tooltiprect, w);
                    Grid.SetRow(tooltiprect, i * h);
                    Grid.SetRowSpan(tooltiprect, h);

                    DataGrid.Children.Add(tooltiplabel);
                    Grid.SetColumn(tooltiplabel, j * w);
                    Grid.SetColumnSpan(tooltiplabel, w);
                    Grid.SetRow(tooltiplabel, i * h);
                    Grid.SetRowSpan(tooltiplabel, h);

                    DataGrid.Children.Add(timelabel);
                    Grid.SetColumn(timelabel, j * w);
                    Grid.SetColumnSpan(timelabel, w);
                    Grid.SetRow(timelabel, i * h);
                    Grid.SetRowSpan(timelabel, h);

                    DataGrid.Children.Add(scalelabel);
                    Grid.SetColumn(scalelabel, j * w);
                    Grid.SetColumnSpan(scalelabel, w);
                    Grid.SetRow(scalelabel, i * h);
                    Grid.SetRowSpan(scalelabel, h);

                    ix++;
                }

            // Continues from the first unused index, hiding each surface up to MaxRenderSurfaces
            // and zeroing its recorded spans. Only the control and border are hidden, because the
            // overlays of these surfaces were not added back to the grid. RenderSurfaces must hold
            // MaxRenderSurfaces entries.
            for (; ix < MaxRenderSurfaces; ix++)
            {
                DirectX.D3DControl control = RenderSurfaces[ix].control;
                control.Visibility = Visibility.Hidden;

                System.Windows.Shapes.Rectangle rect = RenderSurfaces[ix].rect;
                rect.Visibility = Visibility.Hidden;

                RenderSurfaces[ix].Row = 0;
                RenderSurfaces[ix].Col = 0;
                RenderSurfaces[ix].RowSpan = 0;
                RenderSurfaces[ix].ColSpan = 0;
            }

            // Pixel sizes follow the new spans, so the surfaces are resized before being redrawn.
            UpdateRenderSurfaceSizes();
            Rendering.Renderer.RerenderAll();
        }

        /// <summary>
        /// Places surfaces at the cells and spans given by a layout object instead of an even grid;
        /// entry k of rsl.Surfaces positions RenderSurfaces[k].
        /// </summary>
        private void LayoutRenderSurfaces(Tools.RenderSurfaceLayout rsl)
        {
            if (DockedChatFrame != -1)
                UndockChat();

            DataGrid.Children.Clear();

            int ix = 0;
            // The count is the smaller of the layout's entries and the available surfaces, so
            // extra layout entries are ignored. ix is declared outside the loop so the hiding loop
            // below resumes where this one stops. For example, a 3-entry layout with 4 surfaces
            // and MaxRenderSurfaces = 4 places surfaces 0 to 2 and hides surface 3.
            for (ix = 0; ix < Math.Min(rsl.Surfaces.Count, RenderSurfaces.Count); ix++)
            {
                DirectX.D3DControl control = RenderSurfaces[ix].control;
                control.Margin = new Thickness(2, 2, 2, 2);
                control.Visibility = Visibility.Visible;
                control.UseLayoutRounding = true;
                control.SnapsToDevicePixels = true;

                System.Windows.Shapes.Rectangle rect = RenderSurfaces[ix].rect;
                rect.Visibility = Visibility.Visible;
                rect.Margin = new Thickness(1, 1, 1, 1);
                rect.StrokeThickness = 1;
                rect.Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 51, 51));
                rect.UseLayoutRounding = true;
                rect.SnapsToDevicePixels = true;

                System.Windows.Shapes.Ellipse mouseellipse = RenderSurfaces[ix].MouseIndicator;
                mouseellipse.Visibility = Visibility.Hidden;
                mouseellipse.Width = 6;
                mouseellipse.Height = 6;
                mouseellipse.Fill = System.Windows.Media.Brushes.White;
                mouseellipse.Stroke = System.Windows.Media.Brushes.Black;
                mouseellipse.StrokeThickness = 1;
                mouseellipse.HorizontalAlignment = HorizontalAlignment.Left;
                mouseellipse.VerticalAlignment = VerticalAlignment.Top;
                mouseellipse.IsHitTestVisible = false;

                System.Windows.Shapes.Rectangle tooltiprect = RenderSurfaces[ix].ToolTip;
                tooltiprect.Visibility = Visibility.Hidden;
                tooltiprect.Width = 165;
                tooltiprect.Height = 100;
                tooltiprect.Fill = System.Windows.Media.Brushes.White;
                tooltiprect.Stroke = System.Windows.Media.Brushes.Black;
                tooltiprect.StrokeThickness = 1;
                tooltiprect.HorizontalAlignment = HorizontalAlignment.Left;
                tooltiprect.VerticalAlignment = VerticalAlignment.Top;
                tooltiprect.IsHitTestVisible = false;

                System.Windows.Controls.Label tooltiplabel = RenderSurfaces[ix].ToolTipLabel;
                tooltiplabel.Visibility = Visibility.Hidden;
                tooltiplabel.Width = 165;
                tooltiplabel.Height = 100;
                tooltiplabel.HorizontalAlignment = HorizontalAlignment.Left;
                tooltiplabel.VerticalAlignment = VerticalAlignment.Top;
                tooltiplabel.IsHitTestVisible = false;
                tooltiplabel.Padding = new Thickness(0, 0, 0, 0);

                System.Windows.Controls.Label timelabel = RenderSurfaces[ix].FrameTimeLabel;
                System.Windows.Controls.Label scalelabel = RenderSurfaces[ix].ScaleLabel;

                // Cell and spans are taken from the layout as given, with no range check against
                // DataGrid's row and column definitions.
                int col = rsl.Surfaces[ix].col;
                int row = rsl.Surfaces[ix].row;
                int colspan = rsl.Surfaces[ix].colspan;
                int rowspan = rsl.Surfaces[ix].rowspan;

                RenderSurfaces[ix].Row = row;
                RenderSurfaces[ix].Col = col;
                RenderSurfaces[ix].RowSpan = rowspan;
                RenderSurfaces[ix].ColSpan = colspan;

                DataGrid.Children.Add(rect);
                Grid.SetColumn(rect, col);
                Grid.SetColumnSpan(rect, colspan);
                Grid.SetRow(rect, row);
                Grid.SetRowSpan(rect, rowspan);

                DataGrid.Children.Add(control);
                Grid.SetColumn(control, col);
                Grid.SetColumnSpan(control, colspan);
                Grid.SetRow(control, row);
                Grid.SetRowSpan(control, rowspan);

                DataGrid.Children.Add(mouseellipse);
                Grid.SetColumn(mouseellipse, col);
                Grid.SetColumnSpan(mouseellipse, colspan);
                Grid.SetRow(mouseellipse, row);
                Grid.SetRowSpan(mouseellipse, rowspan);

                DataGrid.Children.Add(tooltiprect);
                Grid.SetColumn(tooltiprect, col);
                Grid.SetColumnSpan(tooltiprect, colspan);
                Grid.SetRow(tooltiprect, row);
                Grid.SetRowSpan(tooltiprect, rowspan);

                DataGrid.Children.Add(tooltiplabel);
                Grid.SetColumn(tooltiplabel, col);
                Grid.SetColumnSpan(tooltiplabel, colspan);
                Grid.SetRow(tooltiplabel, row);
                Grid.SetRowSpan(tooltiplabel, rowspan);

                DataGrid.Children.Add(timelabel);
                Grid.SetColumn(timelabel, col);
                Grid.SetColumnSpan(timelabel, colspan);
                Grid.SetRow(timelabel, row);
                Grid.SetRowSpan(timelabel, rowspan);

                DataGrid.Children.Add(scalelabel);
                Grid.SetColumn(scalelabel, col);
                Grid.SetColumnSpan(scalelabel, colspan);
                Grid.SetRow(scalelabel, row);
                Grid.SetRowSpan(scalelabel, rowspan);
            }

            // Same hiding step as in the even-grid overload: surfaces beyond the layout's entries
            // get zero spans.
            for (; ix < MaxRenderSurfaces; ix++)
            {
                DirectX.D3DControl control = RenderSurfaces[ix].control;
                control.Visibility = Visibility.Hidden;

                System.Windows.Shapes.Rectangle rect = RenderSurfaces[ix].rect;
                rect.Visibility = Visibility.Hidden;

                RenderSurfaces[ix].Row = 0;
                RenderSurfaces[ix].Col = 0;
                RenderSurfaces[ix].RowSpan = 0;
                RenderSurfaces[ix].ColSpan = 0;
            }

            UpdateRenderSurfaceSizes();
            Rendering.Renderer.RerenderAll();
        }

        /// <summary>
        /// Pushes a pixel size to each visible surface, refreshes map viewports, then redraws.
        /// Width is the column span times column 0's actual width, minus the control's left and
        /// right margins, which treats every column as being as wide as column 0. For example, a
        /// span of 4 columns at 100 pixels with 2-pixel margins gives 4 × 100 − 2 − 2 = 396.
        /// </summary>
        private void UpdateRenderSurfaceSizes()
        {
            foreach (Rendering.RenderSurface rs in RenderSurfaces)
            {
                // IsVisible is false for surfaces hidden by the layout and also for any control
                // not yet shown on screen; those keep their previous client size.
                if (!rs.control.IsVisible)
                    continue;

                double width = Grid.GetColumnSpan(rs.control) * DataGrid.ColumnDefinitions[0].ActualWidth -
                               rs.control.Margin.Left - rs.control.Margin.Right;
                double height = Grid.GetRowSpan(rs.control) * DataGrid.RowDefinitions[0].ActualHeight -
                                rs.control.Margin.Top - rs.control.Margin.Bottom;

                rs.SetClientSize(width, height);
            }

            // Viewport refreshes run only after every surface has its new size. This pass tests
            // the Visibility property rather than IsVisible, so a surface set Visible is refreshed
            // even if it is not yet on screen.
            foreach (Rendering.RenderSurface rs in RenderSurfaces)
            {
                if (rs.control.Visibility == Visibility.Visible)
                {
                    rs.viewport.GeoVP.Refresh();
                }
            }

            // A SamplingPanel of -1 means no panel is sampled; otherwise sampling restarts after
            // any resize, whichever surface changed.
            if (GIS.OpenStreetMap.SamplingPanel > -1)
                GIS.OpenStreetMap.TriggerSampling();

            Rendering.Renderer.RerenderAll();
        }

        /// <summary>
        /// Sizes rs from the row and column spans it holds in the grid, using surface 0's
        /// margins.
        /// </summary>
        private void UpdateRenderSurfaceSize(Rendering.RenderSurface rs)
        {
            // Spans come from the control's Grid attached properties, so a layout method must have
            // placed the control first.
            int h = Grid.GetRowSpan(rs.control);
            int w = Grid.GetColumnSpan(rs.control);

            double width = DataGrid.ColumnDefinitions[0].ActualWidth * w -
                           RenderSurfaces[0].control.Margin.Left - RenderSurfaces[0].control.Margin.Right;
            double height = DataGrid.RowDefinitions[0].ActualHeight * h -
                            RenderSurfaces[0].control.Margin.Top - RenderSurfaces[0].control.Margin.Bottom;

            rs.SetClientSize(width, height);

            // The object casts force a reference comparison, so sampling restarts only when rs is
            // the very surface at the SamplingPanel index.
            if (GIS.OpenStreetMap.SamplingPanel > -1 && (object)rs == (object)Rendering.Renderer.RenderSurfaces[GIS.OpenStreetMap.SamplingPanel])
                GIS.OpenStreetMap.TriggerSampling();
        }

        #endregion

        // === Initialization and event handling ===

        private void Initialize()
        {
            // Retrieve DirectX 11.0 device
            Rendering.Renderer.device = new SlimDX.Direct3D11.Device(SlimDX.Direct3D11.DriverType.Hardware, SlimDX.Direct3D11.DeviceCreationFlags.BgraSupport, SlimDX.Direct3D11.FeatureLevel.Level_11_0);

            // Later steps read Utilities.ApplicationData.Folders for the palette directory and the
            // ALPACAS configuration path, so folder setup comes early.
            Utilities.ApplicationData.SetupFolders();

            Utilities.Logger.Initialize();

            // Retrieve general settings
            App.LoadGeneralSettings();
            App.ApplyGeneralSettings();

            configWindow = new ConfigurationWindow();

            // Load all shaders
            Rendering.Renderer.LoadAssets();

            // Initialize form elements
            InitializeComponent();
            // SetupRenderSurfaces and InitializeTools run after InitializeComponent, which builds
            // the window's XAML-named elements.
            SetupRenderSurfaces();
            InitializeTools();

            // Initialize renderer
            Rendering.Renderer.Initialize(Rendering.Renderer.device);

            // Initialize geography
            Rendering.Viewports.Viewport.Initialize();

            // Load saved viewports
            Rendering.Viewports.ViewportSet.LoadSavedViewports();

            // initialize palettes
            var files = Directory.GetFiles(Utilities.ApplicationData.Folders["Palettes"]).Where(x => x.EndsWith(".pal")).ToList();
            // Only file names that end in ".pal" are loaded, matched case-sensitively, and the
            // splash text shows the part after the last backslash. LoadNonFile and VerifyDefault
            // run only after every file palette is in.
            foreach (string file in files)
            {
                splash.UpdateText("Loading palette: " + file.Substring(file.LastIndexOf('\\') + 1));
                Rendering.ColorPaletteManager.Load(file);
            }
            Rendering.ColorPaletteManager.LoadNonFile();

            Rendering.ColorPaletteManager.VerifyDefault();

            // Initialize topo
            GURU2.GIS.Terrain.HeightRetriever.Initialize();

            // Initialize metadata index
            Data.Metadata.RadarIndex.Ingest(basePath + "Resources\\known_radars.gis");

            splash.UpdateText("Reading palette configuration...");
            // The palette configuration is read once all palettes, from files and otherwise, have
            // been loaded.
            Rendering.ColorPaletteManager.ReadConfiguration();

            // Initialize windows

            winCoprocessor = new CoprocessorWindow();
            winCoprocessor.Setup();

            // Initialize pulse reference library

            Utilities.Pulses.Initialize();

            // Clear off JIT & cache memory

            GC.Collect();

            fld = new IO.FileLoaderDaemon(this);
            md = new Utilities.MonitorDaemon(this);

            StatusLabel.Content = "";

            winConsole.Initialize();

            // Initialize tools

            splash.UpdateText("Initializing GIS...");

            // GIS tools
            winDeployment = new DeploymentWindow();
            winPlacemarks = new PlacemarkWindow();
            winShapefiles = new ShapefileWindow();

            splash.UpdateText("Initializing OpenStreetMap...");
            GIS.OpenStreetMap.Initialize();

            // Initialize external data sources
            splash.UpdateText("Initializing live data sources...");
            Data.DataSourceManager.Initialize();

            // Initialize streaming targets
            splash.UpdateText("Initializing streaming targets...");
            Exports.StreamingTargetManager.Initialize();

            // Initialize real-time geometry chat
            splash.UpdateText("Initializing ALPACAS...");
            // EnableChat is set before Initialize, so in plotter mode the client starts with chat
            // off. ALPACASChatMessagesReceived is handed to the client as its message callback,
            // and the chat window is created once the client exists.
            ALPACAS.Client.EnableChat = !App.PlotterMode;
            ALPACAS.Client.Initialize(Utilities.ApplicationData.Folders["Configuration"] + "ALPACAS.cfg", ALPACASChatMessagesReceived);
            chatWindow = new ChatWindow();

            // Initialize layout manager
            Tools.LayoutManager.Initialize(UserLayoutGrid);

            // Initialize event dispatching engine
            Events.Dispatcher.Initialize();

            // SPARV monitor
            splash.UpdateText("Initializing Winsond data monitor...");
            // Each monitor's poll setting is an integer where any value above 0 turns the monitor
            // on; the menu check marks in Operations_PreviewMouseUp use the same convention.
            GIS.WinsondMonitor.SetStatus(App.Winsond_PollData > 0);

            // LSR monitor
            splash.UpdateText("Initializing LSR monitor...");
            GIS.LSRMonitor.SetStatus(App.LSR_PollIAState > 0);

            // NWS warning monitor
            splash.UpdateText("Initializing NWS warning monitor...");
            GIS.WarningMonitor.SetStatus(App.WW_PollIAState > 0);

            // GNSS tracking
            splash.UpdateText("Initializing local GNSS...");
            GIS.LocalGNSS.Initialize();

            // Console window
            if (App.ShowConsole > 0)
            {
                // A ShowConsole value above 0 opens the console at startup, and the menu check
                // mirrors that choice either way.
                winConsole.Show();
                ConsoleMenuItem.IsChecked = true;
            }
            else
            {
                ConsoleMenuItem.IsChecked = false;
            }

            splash.UpdateText("Retrieving system notification sound...");
            // If no sound is loaded, PlayNotificationSound falls back to the system beep.
            GetNotificationSound();
        }

        /// <summary>
        /// Loads into memory the sound file named by the default value of the current user's
        /// notification-sound registry key. A missing key, a missing value, a non-string value or
        /// an unreadable file leaves Alert unchanged, because every exception is swallowed.
        /// </summary>
        private void GetNotificationSound()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"AppEvents\Schemes\Apps\.Default\Notification.Default\.Current"))
                {
                    if (key != null)
                    {
                        object o = key.GetValue(null);
                        if (o != null)
                        {
                            string fileLacation = (string)o;

                            // The whole file is read into a MemoryStream, so the player does not
                            // hold the file open after this call.
                            Alert = new System.Media.SoundPlayer(new System.IO.MemoryStream(File.ReadAllBytes(fileLacation)));
                        }
                    }
                }
            }
            catch { }
        }

        private void PlayNotificationSound()
        {
            // SoundPlayer.Play plays asynchronously; when no sound was loaded, the system beep
            // plays instead.
            if (Alert != null)
                Alert.Play();
            else
                System.Media.SystemSounds.Beep.Play();
        }

        private void InitializeOpenStreetMapMenu()
        {
        }

        /// <summary>
        /// Opens the render panel's context menu below the panel when a mouse button is released.
        /// It returns without opening if the right button is still held when the event fires, such
        /// as when the left button is released while the right is down.
        /// </summary>
        private void Panel_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Pressed)
                return;

            // The handler expects sender to be a D3DControl with a ContextMenu attached.
            DirectX.D3DControl panel = (sender as DirectX.D3DControl);

            panel.ContextMenu.IsEnabled = true;
            panel.ContextMenu.PlacementTarget = panel as UIElement;
            panel.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            panel.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Opens the label's context menu directly below the label on release of any mouse button.
        /// </summary>
        private void Menu_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            (sender as Label).ContextMenu.IsEnabled = true;
            (sender as Label).ContextMenu.PlacementTarget = sender as Label;
            (sender as Label).ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            (sender as Label).ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Opens the operations menu, then syncs every check mark and ALPACAS item with current
        /// settings and client state, so changes made elsewhere show each time the menu opens.
        /// </summary>
        private void Operations_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            (sender as Label).ContextMenu.IsEnabled = true;
            (sender as Label).ContextMenu.PlacementTarget = sender as Label;
            (sender as Label).ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            (sender as Label).ContextMenu.IsOpen = true;

            // Deployment check marks read the render flags directly from Operations.Deployment.
            miDeplRadars.IsChecked = Operations.Deployment.RenderRadars;
            miDeplDuals.IsChecked = Operations.Deployment.RenderDuals;
            miDeplMesonets.IsChecked = Operations.Deployment.RenderMesonetVehicles;
            miDeplNonmesonets.IsChecked = Operations.Deployment.RenderNonmesonetVehicles;
            miDeplDeployableMesonet.IsChecked = Operations.Deployment.RenderDeployableMesonet;

            // These settings are integers; any value above 0 shows as checked.
            miPollLSR.IsChecked = App.LSR_PollIAState > 0;
            miLSRShowTorn.IsChecked = App.LSR_ShowTorn > 0;
            miLSRShowHail.IsChecked = App.LSR_ShowHail > 0;
            miLSRShowWind.IsChecked = App.LSR_ShowWind > 0;
            miLSRShowFlood.IsChecked = App.LSR_ShowFlood > 0;

            miPollWW.IsChecked = App.WW_PollIAState > 0;
            miWWShowTornadoWarning.IsChecked = App.WW_ShowTornadoWarn > 0;
            miWWShowTornadoWatch.IsChecked = App.WW_ShowTornadoWtch > 0;
            miWWShowSvrTstmWarning.IsChecked = App.WW_ShowSvrTstmWarn > 0;
            miWWShowSvrTstmWatch.IsChecked = App.WW_ShowSvrTstmWtch > 0;
            miWWShowFlFloodWarning.IsChecked = App.WW_ShowFlFloodWarn > 0;

            miPollSparv.IsChecked = App.Winsond_PollData > 0;
            miSparvShowBalloon.IsChecked = App.Winsond_ShowBalloons > 0;
            miSparvShowTrail.IsChecked = App.Winsond_ShowTrails > 0;

            // When signed in, the sign-in item is collapsed and the chat, tracking, settings, user
            // and sign-out items are shown.
            if (ALPACAS.Client.Authenticated)
            {
                miALPACAS_SignIn.Visibility = Visibility.Collapsed;
                miALPACAS_ShowChat.Visibility = Visibility.Visible;
                miALPACAS_AssetTracking.Visibility = Visibility.Visible;
                miALPACAS_Settings.Visibility = Visibility.Visible;
                miALPACAS_User.Visibility = Visibility.Visible;
                miALPACAS_SignOut.Visibility = Visibility.Visible;

                miALPACAS_User.Header = "Signed in as: " + ALPACAS.Client.Username;

                // Chat is enabled only when the client permits it and at least one chat group
                // exists.
                miALPACAS_ShowChat.IsEnabled = ALPACAS.Client.CanChat && (ALPACAS.Client.ChatGroupNames.Count > 0);

                // The dock submenu is rebuilt on each opening, so it tracks how many surfaces are
                // currently visible.
                miDockChat.Items.Clear();

                // Adds one item per visible surface, labelled and tagged 0 to n−1. With three
                // visible surfaces, the items are "0", "1" and "2".
                for (int i = 0; i < Enumerable.Count(Enumerable.Where(RenderSurfaces, x => x.control.IsVisible)); i++)
                {
                    System.Windows.Controls.MenuItem item = new System.Windows.Controls.MenuItem();
                    item.Header = i.ToString();
                    // Tag holds the boxed int that DockChatInFrame_Click unboxes.
                    item.Tag = i;
                    item.Click += DockChatInFrame_Click;

                    miDockChat.Items.Add(item);
                }
                    
                // While chat is docked, the whole dock submenu is disabled.
                if (chatWindow.isDocked)
                    miDockChat.IsEnabled = false;

                miALPACAS_AssetTracking.IsEnabled = ALPACAS.Client.CanTrack;

                // With no tracking groups, the submenu shows one disabled placeholder item
                // instead.
                if (ALPACAS.Client.TrackingGroupNames.Count == 0)
                {
                    miALPACAS_AssetTracking.Items.Clear();

                    System.Windows.Controls.MenuItem mi = new System.Windows.Controls.MenuItem();
                    mi.Header = "no groups available";
                    mi.IsEnabled = false;

                    miALPACAS_AssetTracking.Items.Add(mi);
                }
                else
                {
                    miALPACAS_AssetTracking.Items.Clear();

                    for (int i = 0; i < ALPACAS.Client.TrackingGroupNames.Count; i++)
                    {
                        System.Windows.Controls.MenuItem mi = new System.Windows.Controls.MenuItem();
                        mi.Header = ALPACAS.Client.TrackingGroupNames[i];
                        // TrackingGroupIDs is read at the same index as TrackingGroupNames, so the
                        // two lists must have the same length and order.
                        mi.Tag = ALPACAS.Client.TrackingGroupIDs[i];
                        // Items stay open on click so several groups can be toggled at once. A
                        // group is shown checked when OperationsManager already has a tracker for
                        // its ID.
                        mi.StaysOpenOnClick = true;
                        mi.IsCheckable = true;
                        mi.Click += MiALPACASTracking_Click;

                        if (Operations.OperationsManager.ALPACASTrackers.ContainsKey(ALPACAS.Client.TrackingGroupIDs[i]))
                            mi.IsChecked = true;

                        miALPACAS_AssetTracking.Items.Add(mi);
                    }
                }
            }
            else
            {
                // When signed out, the sign-in and chat items show, while the tracking, user and
                // sign-out items are collapsed.
                miALPACAS_SignIn.Visibility = Visibility.Visible;
                miALPACAS_ShowChat.Visibility = Visibility.Visible;
                miALPACAS_AssetTracking.Visibility = Visibility.Collapsed;
                miALPACAS_Settings.Visibility = Visibility.Visible;
                miALPACAS_User.Visibility = Visibility.Collapsed;
                miALPACAS_SignOut.Visibility = Visibility.Collapsed;

                // Chat stays subject to the same permission and group check as when signed in.
                miALPACAS_ShowChat.IsEnabled = ALPACAS.Client.CanChat && (ALPACAS.Client.ChatGroupNames.Count > 0);

                miDockChat.Items.Clear();

                for (int i = 0; i < Enumerable.Count(Enumerable.Where(RenderSurfaces, x => x.control.IsVisible)); i++)
                {
                    System.Windows.Controls.MenuItem item = new System.Windows.Controls.MenuItem();
                    item.Header = i.ToString();
                    item.Tag = i;
                    item.Click += DockChatInFrame_Click;

                    miDockChat.Items.Add(item);
                }
                    
                if (chatWindow.isDocked)
                    miDockChat.IsEnabled = false;
            }

            // The settings items are refreshed whichever branch ran.
            miALPACAS_Settings.IsEnabled = true;
            miALPACAS_UseShortLabels.IsChecked = App.ALPACAS_UseShortLabels > 0;
            miALPACAS_AutoDownloadDeployments.IsChecked = App.ALPACAS_DownloadDeployment > 0;
            miALPACAS_AutoDownloadAnnotations.IsChecked = App.ALPACAS_DownloadAnnotation > 0;
            miALPACAS_PositionBreadCrumbs.IsChecked = App.ALPACAS_PositionBreadcrumbs > 0;
            miALPACAS_BlinkAssets.IsChecked = App.ALPACAS_BlinkTrackingAssets > 0;
        }

        /// <summary>
        /// Docks chat in the surface numbered by the clicked item's Tag and saves the choice:
        /// App.DockChat = 1 and App.DockChatFrame are written out by WriteGeneralSettings.
        /// </summary>
        private void DockChatInFrame_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.MenuItem mi = sender as System.Windows.Controls.MenuItem;
            int frame = (int)mi.Tag;

            DockChat(frame);

            App.DockChat = 1;
            App.DockChatFrame = frame;
            App.WriteGeneralSettings();
        }
    }
}
