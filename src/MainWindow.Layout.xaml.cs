/*
 * Arranges the main window's Direct3D render surfaces in the DataGrid, sizes them, runs the
 * startup sequence and drives several context menus. LayoutRenderSurfaces places each surface's
 * panel, border and overlays in the grid, either as an even Rows by Columns split or at cells
 * given by a RenderSurfaceLayout. It then hides the surfaces left over and calls
 * UpdateRenderSurfaceSizes, which turns grid spans into pixel sizes, refreshes the viewports and
 * rerenders. Initialize brings up devices, settings, assets, windows and data monitors in a fixed
 * order, updating the splash text as it goes. The menu handlers open context menus; the operations
 * handler also copies the App settings into check marks and rebuilds the chat docking and
 * tracking-group submenus on each opening.
 */
using GURU.Core;
using GURU2.Data;
using GURU2.Events;
using GURU2.Exports;
using GURU2.Rendering;
using GURU2.Rendering.Viewports;
using GURU2.Utilities;
using SlimDX.Direct3D11;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GURU2.DirectX;
using System.Windows.Media;
using System.Windows.Shapes;
using GURU2.GIS;
using GURU2.GIS.Terrain;
using GURU2.Operations;
using Microsoft.Win32;
using ALPACAS = GURU.Core.ALPACAS;

namespace GURU2
{
    public partial class MainWindow : Window, GURUApplication
    {
        /// <summary>
        /// Lays out an even grid of Rows by Columns surfaces, filling rows left to right and top to
        /// bottom. Surface j takes the j-th cell, so Rows times Columns must not exceed the number
        /// of entries in RenderSurfaces.
        /// </summary>
        private void LayoutRenderSurfaces()
        {
            // DockedChatFrame of -1 means no frame holds the docked chat; any docked chat is
            // undocked before the grid's children are cleared and rebuilt.
            if (DockedChatFrame != -1) UndockChat();
            // Each surface spans a block of grid cells, found by integer division. With 12 row
            // definitions and Rows = 3, r = 4, so the surfaces in row i start at grid row 4 * i.
            // With Rows = 5, r = 2 and rows 10 and 11 stay unused.
            int r = DataGrid.RowDefinitions.Count() / Rows;
            int c = DataGrid.ColumnDefinitions.Count() / Columns;
            // Every child is removed, and each visible surface's elements are added again below,
            // so no element from an earlier layout stays in the grid.
            DataGrid.Children.Clear();
            int j = 0;
            for (int i = 0; i < Rows; i++)
                for (int k = 0; k < Columns; k++)
                {
                    // The panel gets a 2-pixel margin and the border a 1-pixel margin, so the dark
                    // grey outline shows just outside the rendered area in the same cell block.
                    D3DControl panel = RenderSurfaces[j].control;
                    panel.Margin = new Thickness(2, 2, 2, 2);
                    panel.Visibility = Visibility.Visible;
                    panel.UseLayoutRounding = true;
                    panel.SnapsToDevicePixels = true;
                    Rectangle border = RenderSurfaces[j].rect;
                    border.Visibility = Visibility.Visible;
                    border.Margin = new Thickness(1, 1, 1, 1);
                    border.StrokeThickness = 1;
                    border.Stroke = new SolidColorBrush(Color.FromRgb(51, 51, 51));
                    border.UseLayoutRounding = true;
                    border.SnapsToDevicePixels = true;
                    Ellipse indicator = RenderSurfaces[j].MouseIndicator;
                    // The overlays are anchored at the top-left of the surface's cell block and
                    // start hidden. IsHitTestVisible is false, so mouse input passes through them
                    // to the panel underneath.
                    indicator.Visibility = Visibility.Hidden;
                    indicator.Width = 6;
                    indicator.Height = 6;
                    indicator.Fill = Brushes.White;
                    indicator.Stroke = Brushes.Black;
                    indicator.StrokeThickness = 1;
                    indicator.HorizontalAlignment = HorizontalAlignment.Left;
                    indicator.VerticalAlignment = VerticalAlignment.Top;
                    indicator.IsHitTestVisible = false;
                    Rectangle tooltip = RenderSurfaces[j].ToolTip;
                    tooltip.Visibility = Visibility.Hidden;
                    tooltip.Width = 165;
                    tooltip.Height = 100;
                    tooltip.Fill = Brushes.White;
                    tooltip.Stroke = Brushes.Black;
                    tooltip.StrokeThickness = 1;
                    tooltip.HorizontalAlignment = HorizontalAlignment.Left;
                    tooltip.VerticalAlignment = VerticalAlignment.Top;
                    tooltip.IsHitTestVisible = false;
                    Label label = RenderSurfaces[j].ToolTipLabel;
                    label.Visibility = Visibility.Hidden;
                    label.Width = 165;
                    label.Height = 100;
                    label.HorizontalAlignment = HorizontalAlignment.Left;
                    label.VerticalAlignment = VerticalAlignment.Top;
                    label.IsHitTestVisible = false;
                    label.Padding = new Thickness(0, 0, 0, 0);
                    // The frame-time and scale labels keep the settings they already have; here
                    // they are only placed in the grid.
                    Label frametime_label = RenderSurfaces[j].FrameTimeLabel;
                    Label scale_label = RenderSurfaces[j].ScaleLabel;
                    // The surface records its own cell block so the same position can be read back
                    // without querying the grid.
                    RenderSurfaces[j].Row = i * r;
                    RenderSurfaces[j].Col = k * c;
                    RenderSurfaces[j].RowSpan = r;
                    RenderSurfaces[j].ColSpan = c;
                    // Children are added in this order: border, panel, mouse indicator, tooltip
                    // box, tooltip text, frame-time label, scale label. With equal z-index a Grid
                    // draws later children on top, so the overlays sit above the panel. Every
                    // element gets the same row, column and spans.
                    DataGrid.Children.Add(border);
                    Grid.SetColumn(border, k * c);
                    Grid.SetColumnSpan(border, c);
                    Grid.SetRow(border, i * r);
                    Grid.SetRowSpan(border, r);
                    DataGrid.Children.Add(panel);
                    Grid.SetColumn(panel, k * c);
                    Grid.SetColumnSpan(panel, c);
                    Grid.SetRow(panel, i * r);
                    Grid.SetRowSpan(panel, r);
                    DataGrid.Children.Add(indicator);
                    Grid.SetColumn(indicator, k * c);
                    Grid.SetColumnSpan(indicator, c);
                    Grid.SetRow(indicator, i * r);
                    Grid.SetRowSpan(indicator, r);
                    DataGrid.Children.Add(tooltip);
                    Grid.SetColumn(tooltip, k * c);
                    Grid.SetColumnSpan(tooltip, c);
                    Grid.SetRow(tooltip, i * r);
                    Grid.SetRowSpan(tooltip, r);
                    DataGrid.Children.Add(label);
                    Grid.SetColumn(label, k * c);
                    Grid.SetColumnSpan(label, c);
                    Grid.SetRow(label, i * r);
                    Grid.SetRowSpan(label, r);
                    DataGrid.Children.Add(frametime_label);
                    Grid.SetColumn(frametime_label, k * c);
                    Grid.SetColumnSpan(frametime_label, c);
                    Grid.SetRow(frametime_label, i * r);
                    Grid.SetRowSpan(frametime_label, r);
                    DataGrid.Children.Add(scale_label);
                    Grid.SetColumn(scale_label, k * c);
                    Grid.SetColumnSpan(scale_label, c);
                    Grid.SetRow(scale_label, i * r);
                    Grid.SetRowSpan(scale_label, r);
                    // j counts the surfaces placed so far, and the loop below carries on from it.
                    j++;
                }
            // Surfaces beyond the laid-out count have their panel and border hidden and their grid
            // position set to zero.
            for (; j < MaxRenderSurfaces; j++)
            {
                RenderSurfaces[j].control.Visibility = Visibility.Hidden;
                RenderSurfaces[j].rect.Visibility = Visibility.Hidden;
                RenderSurfaces[j].Row = 0;
                RenderSurfaces[j].Col = 0;
                RenderSurfaces[j].RowSpan = 0;
                RenderSurfaces[j].ColSpan = 0;
            }
            // Sizing and refreshing run after the grid assignments, because the sizes are read
            // from the spans set above.
            UpdateRenderSurfaceSizes();
            Renderer.RerenderAll();
        }

        /// <summary>
        /// Same as the even layout, except that each surface's cell, row span and column span come
        /// from the matching entry in rsl.Surfaces, so surfaces can differ in size.
        /// </summary>
        private void LayoutRenderSurfaces(Rendering.RenderSurfaceLayout rsl)
        {
            if (DockedChatFrame != -1) UndockChat();
            DataGrid.Children.Clear();
            int j = 0;

            // Only as many surfaces are laid out as both the layout and RenderSurfaces hold. Extra
            // layout entries are ignored, and surfaces without an entry are hidden below.
            for (j = 0; j < Math.Min(rsl.Surfaces.Count, RenderSurfaces.Count); j++)
            {
                D3DControl panel = RenderSurfaces[j].control;
                panel.Margin = new Thickness(2, 2, 2, 2);
                panel.Visibility = Visibility.Visible;
                panel.UseLayoutRounding = true;
                panel.SnapsToDevicePixels = true;
                Rectangle border = RenderSurfaces[j].rect;
                border.Visibility = Visibility.Visible;
                border.Margin = new Thickness(1, 1, 1, 1);
                border.StrokeThickness = 1;
                border.Stroke = new SolidColorBrush(Color.FromRgb(51, 51, 51));
                border.UseLayoutRounding = true;
                border.SnapsToDevicePixels = true;
                Ellipse indicator = RenderSurfaces[j].MouseIndicator;
                indicator.Visibility = Visibility.Hidden;
                indicator.Width = 6;
                indicator.Height = 6;
                indicator.Fill = Brushes.White;
                indicator.Stroke = Brushes.Black;
                indicator.StrokeThickness = 1;
                indicator.HorizontalAlignment = HorizontalAlignment.Left;
                indicator.VerticalAlignment = VerticalAlignment.Top;
                indicator.IsHitTestVisible = false;
                Rectangle tooltip = RenderSurfaces[j].ToolTip;
                tooltip.Visibility = Visibility.Hidden;
                tooltip.Width = 165;
                tooltip.Height = 100;
                tooltip.Fill = Brushes.White;
                tooltip.Stroke = Brushes.Black;
                tooltip.StrokeThickness = 1;
                tooltip.HorizontalAlignment = HorizontalAlignment.Left;
                tooltip.VerticalAlignment = VerticalAlignment.Top;
                tooltip.IsHitTestVisible = false;
                Label label = RenderSurfaces[j].ToolTipLabel;
                label.Visibility = Visibility.Hidden;
                label.Width = 165;
                label.Height = 100;
                label.HorizontalAlignment = HorizontalAlignment.Left;
                label.VerticalAlignment = VerticalAlignment.Top;
                label.IsHitTestVisible = false;
                label.Padding = new Thickness(0, 0, 0, 0);
                Label frametime_label = RenderSurfaces[j].FrameTimeLabel;
                Label scale_label = RenderSurfaces[j].ScaleLabel;
                // Layout values are in grid cells, not pixels. For example, col 2, row 0, colspan
                // 2 and rowspan 4 place the surface at column 2 of row 0, two cells wide and four
                // tall.
                int c = rsl.Surfaces[j].col;
                int r = rsl.Surfaces[j].row;
                int cs = rsl.Surfaces[j].colspan;
                int rs = rsl.Surfaces[j].rowspan;
                RenderSurfaces[j].Row = r;
                RenderSurfaces[j].Col = c;
                RenderSurfaces[j].RowSpan = rs;
                RenderSurfaces[j].ColSpan = cs;
                DataGrid.Children.Add(border);
                Grid.SetColumn(border, c);
                Grid.SetColumnSpan(border, cs);
                Grid.SetRow(border, r);
                Grid.SetRowSpan(border, rs);
                DataGrid.Children.Add(panel);
                Grid.SetColumn(panel, c);
                Grid.SetColumnSpan(panel, cs);
                Grid.SetRow(panel, r);
                Grid.SetRowSpan(panel, rs);
                DataGrid.Children.Add(indicator);
                Grid.SetColumn(indicator, c);
                Grid.SetColumnSpan(indicator, cs);
                Grid.SetRow(indicator, r);
                Grid.SetRowSpan(indicator, rs);
                DataGrid.Children.Add(tooltip);
                Grid.SetColumn(tooltip, c);
                Grid.SetColumnSpan(tooltip, cs);
                Grid.SetRow(tooltip, r);
                Grid.SetRowSpan(tooltip, rs);
                DataGrid.Children.Add(label);
                Grid.SetColumn(label, c);
                Grid.SetColumnSpan(label, cs);
                Grid.SetRow(label, r);
                Grid.SetRowSpan(label, rs);
                DataGrid.Children.Add(frametime_label);
                Grid.SetColumn(frametime_label, c);
                Grid.SetColumnSpan(frametime_label, cs);
                Grid.SetRow(frametime_label, r);
                Grid.SetRowSpan(frametime_label, rs);
                DataGrid.Children.Add(scale_label);
                Grid.SetColumn(scale_label, c);
                Grid.SetColumnSpan(scale_label, cs);
                Grid.SetRow(scale_label, r);
                Grid.SetRowSpan(scale_label, rs);
            }

            // Hides the surfaces that have no layout entry and zeroes their stored position, as
            // the even layout does. j still holds the count from the loop above.
            for (; j < MaxRenderSurfaces; j++)
            {
                RenderSurfaces[j].control.Visibility = Visibility.Hidden;
                RenderSurfaces[j].rect.Visibility = Visibility.Hidden;
                RenderSurfaces[j].Row = 0;
                RenderSurfaces[j].Col = 0;
                RenderSurfaces[j].RowSpan = 0;
                RenderSurfaces[j].ColSpan = 0;
            }

            UpdateRenderSurfaceSizes();
            Renderer.RerenderAll();
        }

        /// <summary>
        /// Gives every shown surface a client size in pixels, then refreshes the geographic
        /// viewport of each visible surface, triggers OpenStreetMap sampling if a panel is chosen,
        /// and rerenders.
        /// </summary>
        private void UpdateRenderSurfaceSizes()
        {
            foreach (RenderSurface rs in RenderSurfaces)
            {
                // IsVisible is true only when the panel is actually shown, so surfaces hidden by
                // layout, or not yet on screen, are not resized.
                if (rs.control.IsVisible)
                {
                    // The size is the span times the actual size of column 0 (or row 0), less this
                    // panel's margins. This assumes every column has the same width and every row
                    // the same height. For example, colspan 4 with column 0 at 100 pixels and
                    // 2-pixel margins gives 400 - 2 - 2 = 396.
                    double cs = Grid.GetColumnSpan(rs.control) * DataGrid.ColumnDefinitions[0].ActualWidth - rs.control.Margin.Left - rs.control.Margin.Right;
                    double rs_ = Grid.GetRowSpan(rs.control) * DataGrid.RowDefinitions[0].ActualHeight - rs.control.Margin.Top - rs.control.Margin.Bottom;
                    rs.SetClientSize(cs, rs_);
                }
            }
            // A second pass refreshes the viewports only after every surface has its new size.
            // This pass checks the Visibility property rather than IsVisible.
            foreach (RenderSurface rs in RenderSurfaces)
            {
                if (rs.control.Visibility == Visibility.Visible)
                {
                    rs.viewport.GeoVP.Refresh();
                }
            }
            // SamplingPanel of -1 means no panel is chosen for OpenStreetMap sampling; otherwise
            // sampling runs again for the new sizes.
            if (OpenStreetMap.SamplingPanel > -1) OpenStreetMap.TriggerSampling();
            Renderer.RerenderAll();
        }

        /// <summary>
        /// Resizes a single surface without a full layout pass and re-samples OpenStreetMap only if
        /// this surface is the sampling panel.
        /// </summary>
        private void UpdateRenderSurfaceSize(RenderSurface rs)
        {
            // Reads back the spans set by LayoutRenderSurfaces, so the surface must already be in
            // the grid.
            int r = Grid.GetRowSpan(rs.control), c = Grid.GetColumnSpan(rs.control);
            // The size comes from the span this surface holds in the grid and the margins of
            // surface 0.
            rs.SetClientSize((DataGrid.ColumnDefinitions[0].ActualWidth * c - RenderSurfaces[0].control.Margin.Left - RenderSurfaces[0].control.Margin.Right),
                (DataGrid.RowDefinitions[0].ActualHeight * r - RenderSurfaces[0].control.Margin.Top - RenderSurfaces[0].control.Margin.Bottom));
            // Compares against Renderer's own surface list, indexed by the sampling panel number.
            if (OpenStreetMap.SamplingPanel > -1 && rs == Renderer.RenderSurfaces[OpenStreetMap.SamplingPanel])
                OpenStreetMap.TriggerSampling();
        }

        /// <summary>
        /// Startup sequence. Later steps use what earlier ones set up: the device is created before
        /// Renderer.Initialize receives it, and settings are loaded and applied before the windows
        /// and monitors that read them.
        /// </summary>
        private void Initialize()
        {
            // A hardware Direct3D 11 device at feature level 11_0, with BGRA support enabled.
            Renderer.device = new Device(SlimDX.Direct3D11.DriverType.Hardware, DeviceCreationFlags.BgraSupport, SlimDX.Direct3D11.FeatureLevel.Level_11_0);
            ApplicationData.SetupFolders();
            Logger.Initialize();
            GURU2.App.LoadGeneralSettings();
            GURU2.App.ApplyGeneralSettings();
            configWindow = new ConfigurationWindow();
            Renderer.LoadAssets();
            // Named XAML elements such as DataGrid exist only after InitializeComponent, so the
            // render surface setup must come after it.
            InitializeComponent();
            SetupRenderSurfaces();
            InitializeTools();
            Renderer.Initialize(Renderer.device);
            Rendering.Viewports.Viewport.Initialize();
            ViewportSet.LoadSavedViewports();
            // Loads every file in the Palettes folder whose name ends in ".pal", in the order
            // GetFiles returns them. The splash shows the part of each path after its last
            // backslash.
            foreach (string pfn in System.IO.Directory.GetFiles(ApplicationData.Folders["Palettes"]).Where(x => x.EndsWith(".pal")).ToList())
            {
                splash.UpdateText("Loading palette: " + pfn.Substring(pfn.LastIndexOf('\\') + 1));
                ColorPaletteManager.Load(pfn);
            }
            // Non-file palettes are added and the default is checked only after all file palettes
            // are loaded.
            ColorPaletteManager.LoadNonFile();
            ColorPaletteManager.VerifyDefault();
            HeightRetriever.Initialize();
            // Known radar sites are read from a file in the Resources folder under basePath.
            Data.Metadata.RadarIndex.Ingest(basePath + @"Resources\known_radars.gis");
            splash.UpdateText("Reading palette configuration...");
            ColorPaletteManager.ReadConfiguration();
            winCoprocessor = new CoprocessorWindow();
            winCoprocessor.Setup();
            Utilities.Pulses.Initialize();
            GC.Collect();
            fld = new IO.FileLoaderDaemon(this);
            md = new MonitorDaemon(this);
            StatusLabel.Content = "";
            winConsole.Initialize();
            splash.UpdateText("Initializing GIS...");
            winDeployment = new DeploymentWindow();
            winPlacemarks = new PlacemarkWindow();
            winShapefiles = new ShapefileWindow();
            splash.UpdateText("Initializing OpenStreetMap...");
            OpenStreetMap.Initialize();
            splash.UpdateText("Initializing live data sources...");
            Data.DataSourceManager.Initialize();
            winIAState = CreateIAStateWindow();
            splash.UpdateText("Initializing streaming targets...");
            StreamingTargetManager.Initialize();
            splash.UpdateText("Initializing ALPACAS...");
            // Chat is turned off in plotter mode. The flag is set before the client is initialized
            // with its configuration file and chat message callback.
            ALPACAS.Client.EnableChat = !GURU2.App.PlotterMode;
            ALPACAS.Client.Initialize(ApplicationData.Folders["Configuration"] + "ALPACAS.cfg", ALPACASChatMessagesReceived);
            chatWindow = new ChatWindow();
            Rendering.LayoutManager.Initialize(UserLayoutGrid);
            Events.Dispatcher.Initialize();
            splash.UpdateText("Initializing Winsond data monitor...");
            // Each monitor is turned on only when its poll setting is greater than zero; the same
            // settings drive the check marks in the operations menu.
            GIS.WinsondMonitor.SetStatus(GURU2.App.Winsond_PollData > 0);
            splash.UpdateText("Initializing LSR monitor...");
            GIS.LSRMonitor.SetStatus(GURU2.App.LSR_PollIAState > 0);
            splash.UpdateText("Initializing NWS warning monitor...");
            GIS.WarningMonitor.SetStatus(GURU2.App.WW_PollIAState > 0);
            splash.UpdateText("Initializing local GNSS...");
            GIS.LocalGNSS.Initialize();
            // The console window's visibility and its menu check mark are set together from the
            // ShowConsole setting.
            if (GURU2.App.ShowConsole > 0) { winConsole.Show(); ConsoleMenuItem.IsChecked = true; }
            else ConsoleMenuItem.IsChecked = false;
            splash.UpdateText("Retrieving system notification sound...");
            GetNotificationSound();
        }

        /// <summary>
        /// Loads the current user's default notification sound from the registry into memory. If
        /// the key or its value is missing, or reading fails, the exception is caught and Alert
        /// stays unset.
        /// </summary>
        private void GetNotificationSound()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"AppEvents\Schemes\Apps\.Default\Notification.Default\.Current"))
                {
                    if (key != null)
                    {
                        Object o = key.GetValue(null); // pass null to get the default value
                        if (o != null)
                        {
                            // The whole WAV file is read into a memory stream, so later playback
                            // does not open the file again.
                            string wavPath = (string)o;
                            Alert = new System.Media.SoundPlayer(new System.IO.MemoryStream(System.IO.File.ReadAllBytes(wavPath)));
                        }
                    }
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Plays the loaded notification sound, or the system beep when none was loaded.
        /// </summary>
        private void PlayNotificationSound()
        {
            if (Alert != null) Alert.Play();
            else System.Media.SystemSounds.Beep.Play();
        }

        private void InitializeOpenStreetMapMenu()
        {
        }

        /// <summary>
        /// Opens the panel's context menu just below the panel when a mouse button is released.
        /// While the right button is still held, the event is ignored.
        /// </summary>
        private void Panel_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Pressed) return;
            var panel = sender as D3DControl;
            panel.ContextMenu.IsEnabled = true;
            panel.ContextMenu.PlacementTarget = panel;
            panel.ContextMenu.Placement = PlacementMode.Bottom;
            panel.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Opens the label's own context menu just below the label.
        /// </summary>
        private void Menu_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            (sender as Label).ContextMenu.IsEnabled = true;
            (sender as Label).ContextMenu.PlacementTarget = (sender as Label);
            (sender as Label).ContextMenu.Placement = PlacementMode.Bottom;
            (sender as Label).ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Opens the operations menu, then copies the current settings into its check marks so they
        /// match the present values each time it opens.
        /// </summary>
        private void Operations_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            (sender as Label).ContextMenu.IsEnabled = true;
            (sender as Label).ContextMenu.PlacementTarget = (sender as Label);
            (sender as Label).ContextMenu.Placement = PlacementMode.Bottom;
            (sender as Label).ContextMenu.IsOpen = true;

            // Deployment check marks come from the Deployment render flags; the items further down
            // come from App settings, which are true when greater than zero.
            miDeplRadars.IsChecked = GURU2.Operations.Deployment.RenderRadars;
            miDeplDuals.IsChecked = GURU2.Operations.Deployment.RenderDuals;
            miDeplMesonets.IsChecked = GURU2.Operations.Deployment.RenderMesonetVehicles;
            miDeplNonmesonets.IsChecked = GURU2.Operations.Deployment.RenderNonmesonetVehicles;
            miDeplDeployableMesonet.IsChecked = GURU2.Operations.Deployment.RenderDeployableMesonet;

            miPollLSR.IsChecked = GURU2.App.LSR_PollIAState > 0;
            miLSRShowTorn.IsChecked = GURU2.App.LSR_ShowTorn > 0;
            miLSRShowHail.IsChecked = GURU2.App.LSR_ShowHail > 0;
            miLSRShowWind.IsChecked = GURU2.App.LSR_ShowWind > 0;
            miLSRShowFlood.IsChecked = GURU2.App.LSR_ShowFlood > 0;
            miPollWW.IsChecked = GURU2.App.WW_PollIAState > 0;

            miWWShowTornadoWarning.IsChecked = GURU2.App.WW_ShowTornadoWarn > 0;
            miWWShowTornadoWatch.IsChecked = GURU2.App.WW_ShowTornadoWtch > 0;
            miWWShowSvrTstmWarning.IsChecked = GURU2.App.WW_ShowSvrTstmWarn > 0;
            miWWShowSvrTstmWatch.IsChecked = GURU2.App.WW_ShowSvrTstmWtch > 0;
            miWWShowFlFloodWarning.IsChecked = GURU2.App.WW_ShowFlFloodWarn > 0;

            miPollSparv.IsChecked = GURU2.App.Winsond_PollData > 0;
            miSparvShowBalloon.IsChecked = GURU2.App.Winsond_ShowBalloons > 0;
            miSparvShowTrail.IsChecked = GURU2.App.Winsond_ShowTrails > 0;

            // Signed-in users see the chat, tracking, user and sign-out items, and the user item
            // shows the username. Signed-out users see sign-in, chat and settings only.
            if (GURU.Core.ALPACAS.Client.Authenticated)
            {
                miALPACAS_SignIn.Visibility = Visibility.Collapsed;
                miALPACAS_ShowChat.Visibility = Visibility.Visible;
                miALPACAS_AssetTracking.Visibility = Visibility.Visible;
                miALPACAS_Settings.Visibility = Visibility.Visible;
                miALPACAS_User.Visibility = Visibility.Visible;
                miALPACAS_SignOut.Visibility = Visibility.Visible;
                miALPACAS_User.Header = "Signed in as: " + GURU.Core.ALPACAS.Client.Username;
                // Chat is enabled only when the client allows chat and at least one chat group
                // exists.
                miALPACAS_ShowChat.IsEnabled = GURU.Core.ALPACAS.Client.CanChat && GURU.Core.ALPACAS.Client.ChatGroupNames.Count > 0;
                miDockChat.Items.Clear();
                // One dock item per currently visible surface, headed and tagged with its index
                // from 0. DockChatInFrame_Click reads the index back from the tag.
                for (int i = 0; i < RenderSurfaces.Where(x => x.control.IsVisible).Count(); i++)
                {
                    MenuItem mi = new MenuItem();
                    mi.Header = i.ToString();
                    mi.Tag = i;
                    mi.Click += DockChatInFrame_Click;
                    miDockChat.Items.Add(mi);
                }
                // Docking stays unavailable while the chat window is already docked.
                if (chatWindow.isDocked) miDockChat.IsEnabled = false;
                miALPACAS_AssetTracking.IsEnabled = ALPACAS.Client.CanTrack;
                // With no tracking groups the submenu holds a single disabled placeholder item.
                if (ALPACAS.Client.TrackingGroupNames.Count == 0)
                {
                    miALPACAS_AssetTracking.Items.Clear();
                    MenuItem gr = new MenuItem();
                    gr.Header = "no groups available";
                    gr.IsEnabled = false;
                    miALPACAS_AssetTracking.Items.Add(gr);
                }
                else
                {
                    miALPACAS_AssetTracking.Items.Clear();
                    // TrackingGroupNames and TrackingGroupIDs are read with the same index, so
                    // they must have the same length and order. Each item stores its group ID in
                    // Tag and stays open on click, so several groups can be toggled in one go.
                    for (int i=0;i< ALPACAS.Client.TrackingGroupNames.Count;i++)
                    {
                        MenuItem gr = new MenuItem();
                        gr.Header = ALPACAS.Client.TrackingGroupNames[i];
                        gr.Tag = ALPACAS.Client.TrackingGroupIDs[i];
                        gr.StaysOpenOnClick = true;
                        gr.IsCheckable = true;
                        gr.Click += MiALPACASTracking_Click;
                        // A group is shown as checked when OperationsManager already has a tracker
                        // for its ID.
                        if (OperationsManager.ALPACASTrackers.ContainsKey(ALPACAS.Client.TrackingGroupIDs[i])) gr.IsChecked = true;
                        miALPACAS_AssetTracking.Items.Add(gr);
                    }
                }
            }
            else
            {
                // The signed-out branch rebuilds the dock submenu the same way but leaves the
                // tracking submenu untouched and hidden.
                miALPACAS_SignIn.Visibility = Visibility.Visible;
                miALPACAS_ShowChat.Visibility = Visibility.Visible;
                miALPACAS_AssetTracking.Visibility = Visibility.Collapsed;
                miALPACAS_Settings.Visibility = Visibility.Visible;
                miALPACAS_User.Visibility = Visibility.Collapsed;
                miALPACAS_SignOut.Visibility = Visibility.Collapsed;
                miALPACAS_ShowChat.IsEnabled = GURU.Core.ALPACAS.Client.CanChat && GURU.Core.ALPACAS.Client.ChatGroupNames.Count > 0;
                miDockChat.Items.Clear();
                for (int i = 0; i < RenderSurfaces.Where(x => x.control.IsVisible).Count(); i++)
                {
                    MenuItem mi = new MenuItem();
                    mi.Header = i.ToString();
                    mi.Tag = i;
                    mi.Click += DockChatInFrame_Click;
                    miDockChat.Items.Add(mi);
                }
                if (chatWindow.isDocked) miDockChat.IsEnabled = false;
            }
            // The settings item and the ALPACAS display options are updated whether or not the
            // user is signed in.
            miALPACAS_Settings.IsEnabled = true;
            miALPACAS_UseShortLabels.IsChecked = GURU2.App.ALPACAS_UseShortLabels > 0;
            miALPACAS_AutoDownloadDeployments.IsChecked = GURU2.App.ALPACAS_DownloadDeployment > 0;
            miALPACAS_AutoDownloadAnnotations.IsChecked = GURU2.App.ALPACAS_DownloadAnnotation > 0;
            miALPACAS_PositionBreadCrumbs.IsChecked = GURU2.App.ALPACAS_PositionBreadcrumbs > 0;
            miALPACAS_BlinkAssets.IsChecked = GURU2.App.ALPACAS_BlinkTrackingAssets > 0;
        }

        // All of the dockchat submenus share this same Click handler to dock it in the correct frame
        private void DockChatInFrame_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds the surface index as a boxed int, set when the dock submenu was built.
            int f = (int)((MenuItem)sender).Tag;
            DockChat(f);
            // The docked state and frame are written to the general settings so the choice is
            // saved.
            GURU2.App.DockChat = 1;
            GURU2.App.DockChatFrame = f;
            GURU2.App.WriteGeneralSettings();
        }
    }
}
