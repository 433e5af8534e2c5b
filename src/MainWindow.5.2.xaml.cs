/*
 * Handles the main window's data-frame menus, chat docking and plot streaming. The chat tabs can
 * take over one frame's grid cells in place of its render surface. Each time the view or data menu
 * opens, its dynamic items are rebuilt from the current viewport sets, saved sets, data series,
 * bindings and mosaic options, and each item's Tag holds the object its click handler acts on. A
 * small grid palette draws one rectangle per frame, in row-major order over RenderSurfaces.
 * Clicking a rectangle moves that frame onto the palette's viewport set, or back to the viewport
 * saved in prevViewport when the menu opened. Streaming resolves a host and sensor by name to
 * numeric IDs before starting a stream.
 */
using GURU.Core;
using GURU2.Alerting;
using GURU2.Bookmarks;
using GURU2.Data;
using GURU2.Exports;
using GURU2.IO;
using GURU2.IO.Geometry;
using GURU2.Layers;
using GURU2.Network;
using GURU2.Operations;
using GURU2.Plotting;
using GURU2.Rendering;
using GURU2.Rendering.MapSources;
using GURU2.Rendering.Viewports;
using GURU2.Sensors;
using GURU2.Sensors.Animation;
using GURU2.Sensors.Animation.AnimationTriggers;
using GURU2.Sensors.Animation.RotatePresets;
using GURU2.Sensors.BinaryData.NEXRAD;
using GURU2.Sensors.BinaryData.NEXRAD.Level2;
using GURU2.Sensors.BinaryData.NEXRAD.Level3;
using GURU2.Sensors.BinaryData.NOAA.Level2;
using GURU2.Sensors.Data.Streaming;
using GURU2.Storage.Filesystem;
using GURU2.Utilities;
using Microsoft.CSharp;
using Microsoft.VisualBasic;
using SlimDX;
using SlimDX.Direct3D9;
using SlimDX.Windows;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;

namespace GURU2
{
    public partial class MainWindow : Window, GURUApplication
    {
        #region DATA FRAME MOUSE MANAGEMENT
        /// <summary>
        /// Puts the chat tabs over the given frame's grid cells and hides that frame's render
        /// surface. Any existing dock is undone first, so at most one frame holds the chat at a
        /// time.
        /// </summary>
        private void DockChat(int Frame)
        {
            if (chatWindow.isDocked) UndockChat();
            // Frame indexes RenderSurfaces, and the surface's Row, Col and spans give the cells
            // the tabs must cover.
            RenderSurface rs = RenderSurfaces[Frame];
            rs.control.Visibility = System.Windows.Visibility.Hidden;
            // The frame index is stored so UndockChat can find which surface to show again.
            DockedChatFrame = Frame;
            DockedChatTabs = chatWindow.Dock();
            Grid.SetColumn(DockedChatTabs, rs.Col);
            Grid.SetColumnSpan(DockedChatTabs, rs.ColSpan);
            Grid.SetRow(DockedChatTabs, rs.Row);
            Grid.SetRowSpan(DockedChatTabs, rs.RowSpan);
            DataGrid.Children.Add(DockedChatTabs);
        }
        /// <summary>
        /// Reverses DockChat. It uses DockedChatFrame as an index, so it must only run while the
        /// chat is docked.
        /// </summary>
        private void UndockChat()
        {
            RenderSurface rs = RenderSurfaces[DockedChatFrame];
            rs.control.Visibility = System.Windows.Visibility.Visible;
            // Gets the tabs element from the chat window so it can be removed from the grid and
            // handed back through Undock.
            DockedChatTabs = chatWindow.Dock();
            // Grid attached properties stay on the element after removal, so they are reset to a
            // single cell at the origin before the tabs leave DataGrid.
            Grid.SetColumn(DockedChatTabs, 0);
            Grid.SetColumnSpan(DockedChatTabs, 1);
            Grid.SetRow(DockedChatTabs, 0);
            Grid.SetRowSpan(DockedChatTabs, 1);
            DataGrid.Children.Remove(DockedChatTabs);
            // A value of -1 marks that no frame holds the chat.
            DockedChatFrame = -1;
            chatWindow.Undock(DockedChatTabs);
            DockedChatTabs = null;
            // Clears the dock setting and writes it to the general settings.
            App.DockChat = 0;
            App.WriteGeneralSettings();
        }

        private void MiALPACASTracking_Click(object sender, RoutedEventArgs e)
        {
            // The Tag holds a boxed long, and the explicit cast throws if the Tag holds any other
            // type.
            long ALPACASID = (long)((MenuItem)sender).Tag;
            OperationsManager.ToggleALPACASTracker(ALPACASID);
        }
        private void View_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            ((Label)sender).ContextMenu.IsEnabled = true;
            ((Label)sender).ContextMenu.PlacementTarget = (Label)sender;
            ((Label)sender).ContextMenu.Placement = PlacementMode.Bottom;
            ((Label)sender).ContextMenu.IsOpen = true;
            // Records every frame's current viewport first, so that a palette click on an
            // already-bound frame can restore it.
            SetPreviousDataViewports();
            AssignViewportsMenuItem.Items.Clear();
            // Builds one assign entry per viewport set. Each entry gets a single child item that
            // the palette template turns into the frame grid.
            foreach (ViewportSet vps in ViewportSet.AllSets)
            {
                MenuItem mi = new MenuItem();
                mi.Header = vps.ID.ToString();
                AssignViewportsMenuItem.Items.Add(mi);
                mi.Click += ViewportBind_Click;
                MenuItem miPalette = new MenuItem();
                mi.Items.Add(miPalette);
                miPalette.Tag = vps;
                // StaysOpenOnClick keeps the palette open while several frames are toggled.
                miPalette.StaysOpenOnClick = true;
                SetupViewportSelector(miPalette);
                miPalette.IsVisibleChanged += DataViewportSelector_IsVisibleChanged;
            }
            MenuItem miAllViewports = SaveViewMenuItem;
            miAllViewports.Items.Clear();
            // Save entries are numbered from 1, so set index 0 is shown as "Viewport 1".
            for (int i = 0; i < ViewportSet.AllSets.Count; i++)
            {
                MenuItem m = new MenuItem();
                m.Header = "Viewport " + (i + 1).ToString();
                m.Tag = ViewportSet.AllSets[i];
                m.PreviewMouseUp += SaveViewport_PreviewMouseUp;
                miAllViewports.Items.Add(m);
            }
            MenuItem miRecallViewports = RecallViewMenuItem;
            miRecallViewports.Items.Clear();
            List<KeyValuePair<string, ViewportSet>> keyValuePairs = ViewportSet.SavedSets.ToList();
            // Builds one recall entry per saved name, with one sub-item for each current viewport
            // set.
            for (int i = 0; i < keyValuePairs.Count(); i++)
            {
                MenuItem m = new MenuItem();
                string name = keyValuePairs[i].Key;
                m.Header = name;
                miRecallViewports.Items.Add(m);
                for (int j = 0; j < ViewportSet.AllSets.Count(); j++)
                {
                    MenuItem mm = new MenuItem();
                    mm.Header = "Viewport " + (j + 1).ToString();
                    // Every sub-item under a name is tagged with that name's saved set, and j only
                    // numbers the header.
                    mm.Tag = ViewportSet.SavedSets[name];
                    mm.Click += RecallSavedViewport_Click;
                    m.Items.Add(mm);
                }
            }
            // The recall menu is disabled when no saved sets exist, so it never opens empty.
            if (miRecallViewports.Items.Count == 0)
                miRecallViewports.IsEnabled = false;
            else
                miRecallViewports.IsEnabled = true;

            MenuItem miSetStartupViewport = SetStartupLocationMenuItem;
            miSetStartupViewport.Items.Clear();
            for (int i = 0; i < ViewportSet.AllSets.Count; i++)
            {
                MenuItem m = new MenuItem();
                m.Header = "Viewport " + (i + 1).ToString();
                m.Tag = ViewportSet.AllSets[i];
                m.PreviewMouseUp += SetStartupLocation_PreviewMouseUp;
                miSetStartupViewport.Items.Add(m);
            }
        }
        private void SetStartupLocation_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            MenuItem m = sender as MenuItem;
            ViewportSet vp = m.Tag as ViewportSet;
            // The latitude comes from the origin's Y and the longitude from its X. The scale is
            // stored with them, and all three are written to the general settings at once.
            App.StartupLatitude = vp.GeoVP.Origin.Y;
            App.StartupLongitude = vp.GeoVP.Origin.X;
            App.StartupMetersPerPixel = vp.GeoVP.MetersPerPixel;
            App.WriteGeneralSettings();
        }

        /// <summary>
        /// Runs when the palette is shown and again when it is hidden. Both times it takes a fresh
        /// viewport snapshot and redraws the palette, so the highlights match the current bindings.
        /// </summary>
        private void DataViewportSelector_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SetPreviousDataViewports();
            SetupViewportSelector((MenuItem)sender);
        }
        public void SetPreviousDataViewports()
        {
            // Only the first Rows*Columns surfaces are visited, so RenderSurfaces must hold at
            // least that many.
            for (int i = 0; i < Rows * Columns; i++)
            {
                RenderSurfaces[i].prevViewport = RenderSurfaces[i].viewport;
            }
        }
        private void ViewportBind_Click(object sender, RoutedEventArgs e)
        {
        }
        private void SetupViewportSelector(MenuItem mi)
        {
            // Fixes the palette width and scales its height by the data grid's aspect ratio. For
            // example, a 1200x800 grid gives a 300x200 palette.
            mi.Width = 300;
            mi.Height = DataGrid.ActualHeight * (mi.Width / DataGrid.ActualWidth);
            ControlTemplate ct = (ControlTemplate)FindResource("GridDefinition");
            mi.Template = ct;
            // The template must be applied before FindName, or the named LayoutGrid part would not
            // exist yet.
            mi.ApplyTemplate();
            Grid g = (Grid)mi.Template.FindName("LayoutGrid", mi);
            g.Children.Clear();
            // Each frame gets an equal share of the template's rows and columns. For example, 12
            // template rows and 3 frame rows give each frame 4 rows, starting at rows 0, 4 and 8.
            // Integer division leaves any remainder unused.
            int RowSpan = g.RowDefinitions.Count() / Rows;
            int ColSpan = g.ColumnDefinitions.Count() / Columns;


            // A white rectangle spanning the whole template grid fills the gaps between the frame
            // margins.
            Rectangle rectBackground = new Rectangle();
            rectBackground.Visibility = Visibility.Visible;
            rectBackground.Fill = Brushes.White;
            g.Children.Add(rectBackground);
            Grid.SetColumn(rectBackground, 0);
            Grid.SetColumnSpan(rectBackground, g.ColumnDefinitions.Count());
            Grid.SetRow(rectBackground, 0);
            Grid.SetRowSpan(rectBackground, g.RowDefinitions.Count());
            // FrameCount walks RenderSurfaces in row-major order, matching how r and c place each
            // rectangle.
            int FrameCount = 0;
            for (int r = 0; r < Rows; r++)
            {
                for (int c = 0; c < Columns; c++)
                {
                    RenderSurface rs = RenderSurfaces[FrameCount];
                    Brush b = Brushes.LightGray;
                    // Frames already bound to this palette's viewport set are drawn in blue, and
                    // the rest are drawn in gray.
                    if (rs.viewport.ID == ((mi.Tag) as ViewportSet).ID)
                    {
                        b = Brushes.DeepSkyBlue;
                    }
                    Rectangle rect = new Rectangle();
                    rect.Visibility = Visibility.Visible;
                    rect.Margin = new Thickness(1, 1, 1, 1);
                    rect.StrokeThickness = 1;
                    rect.Stroke = Brushes.DarkGray;
                    rect.Fill = b;
                    // The rectangle carries its surface so the click handler knows which frame to
                    // rebind.
                    rect.Tag = rs;
                    rect.MouseLeftButtonUp += ViewportRect_MouseLeftButtonUp;
                    Label l = new Label();
                    l.Content = rs.viewport.ID.ToString();
                    l.HorizontalAlignment = HorizontalAlignment.Stretch;
                    l.VerticalAlignment = VerticalAlignment.Stretch;
                    l.HorizontalContentAlignment = HorizontalAlignment.Center;
                    l.VerticalContentAlignment = VerticalAlignment.Center;
                    // The label lets clicks pass through so the rectangle beneath receives them.
                    l.IsHitTestVisible = false;
                    g.Children.Add(rect);
                    Grid.SetColumn(rect, c * ColSpan);
                    Grid.SetColumnSpan(rect, ColSpan);
                    Grid.SetRow(rect, r * RowSpan);
                    Grid.SetRowSpan(rect, RowSpan);
                    g.Children.Add(l);
                    Grid.SetColumn(l, c * ColSpan);
                    Grid.SetColumnSpan(l, ColSpan);
                    Grid.SetRow(l, r * RowSpan);
                    Grid.SetRowSpan(l, RowSpan);
                    FrameCount++;
                }
            }
        }
        private void ViewportRect_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Climbs from the rectangle to its grid, then to the templated MenuItem, whose Tag
            // holds the palette's viewport set.
            Rectangle r = sender as Rectangle;
            Grid g = r.Parent as Grid;
            MenuItem mi = g.TemplatedParent as MenuItem;
            ViewportSet vps = mi.Tag as ViewportSet;
            RenderSurface rs = r.Tag as RenderSurface;

            // Works as a toggle. An unbound frame joins this set, and a frame already on it
            // returns to the viewport recorded in its last snapshot.
            if (rs.viewport.ID != vps.ID)
            {
                rs.viewport = vps;
            }
            else
            { 
                rs.viewport = rs.prevViewport;
            }
            // The surface is resized for its new viewport, the palette is redrawn to move the
            // highlight, and every surface is re-rendered.
            UpdateRenderSurfaceSize(rs);
            SetupViewportSelector(mi);
            Renderer.RerenderAll();
        }
        #endregion

        #region DATA FRAME MENU POPULATION

        // -- DATA SERIES -- //
        private void Data_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            ((Label)sender).ContextMenu.IsEnabled = true;
            ((Label)sender).ContextMenu.PlacementTarget = (Label)sender;
            ((Label)sender).ContextMenu.Placement = PlacementMode.Bottom;
            ((Label)sender).ContextMenu.IsOpen = true;

            //Update all the binding names such that they always reflect real latest time
            DataManager.UpdateBindingNames();


            // Start by removing all menu items in this dynamic data menu (the don't-know-how-many ones at the top)
            PopulateLiveDataSources();

            // Removes every item above CreateDataSeriesMenuItem by deleting index 0 until that
            // item reaches the top. If the item were missing, IndexOf would return -1 and nothing
            // would be removed.
            while (
                DataMenu.Items.IndexOf(CreateDataSeriesMenuItem) >
                0
                )
                DataMenu.Items.RemoveAt(0);

            // New series items are inserted from the top in order, followed by a separator above
            // the fixed items.
            int MenuLocation = 0;
            List<DataSeries> AllDataSeries = DataManager.GetAllSeries();
            if (AllDataSeries.Count > 0)
            {
                foreach (DataSeries ds in AllDataSeries)
                {
                    MenuItem mi = new MenuItem();
                    mi.Header = ds.Name;
                    SetupDataSeriesManagementMenu(mi, ds);
                    DataMenu.Items.Insert(MenuLocation++, mi);
                }
            } else
            {
                MenuItem mi = new MenuItem();
                mi.Header = "no active data series";
                mi.IsEnabled = false;
                DataMenu.Items.Insert(MenuLocation++, mi);
            }
            DataMenu.Items.Insert(MenuLocation++, new Separator());

            ManageDataSeriesMenuItem.Items.Clear();
            // The manage menu collects live, perusal and analysis series in that order. It is
            // enabled if any of the three dictionaries has entries.
            bool HaveData = false;
            List<DataSeries> lds = DataManager.LiveDataSeriesDict.Values.ToList();
            if (lds.Count() > 0)
            {
                HaveData = true;
                foreach (DataSeries ds in lds)
                {
                    MenuItem mi = new MenuItem();
                    SetupDataSeriesManagementMenu(mi, ds);
                    ManageDataSeriesMenuItem.Items.Add(mi);
                }
            }
            List<DataSeries> pds = DataManager.PerusalDataSeriesDict.Values.ToList();
            if (pds.Count() > 0)
            {
                HaveData = true;
                foreach (DataSeries ds in pds)
                {
                    MenuItem mi = new MenuItem();
                    SetupDataSeriesManagementMenu(mi, ds);
                    ManageDataSeriesMenuItem.Items.Add(mi);
                }
            }
            List<DataSeries> ads = DataManager.AnalysisDataSeriesDict.Values.ToList();
            if (ads.Count() > 0)
            {
                HaveData = true;
                foreach (DataSeries ds in ads)
                {
                    MenuItem mi = new MenuItem();
                    SetupDataSeriesManagementMenu(mi, ds);
                    ManageDataSeriesMenuItem.Items.Add(mi);
                }
            }
            if (HaveData) ManageDataSeriesMenuItem.IsEnabled = true;
            else ManageDataSeriesMenuItem.IsEnabled = false;

            SelectDataBindingMenuItem.Items.Clear();
            List<DataBinding> dataBindings = DataManager.GetBindings();
            if (dataBindings.Count > 0)
            {
                SelectDataBindingMenuItem.IsEnabled = true;
                foreach (DataBinding db in dataBindings)
                {
                    MenuItem fp = new MenuItem();
                    fp.Header = db.Name;
                    SelectDataBindingMenuItem.Items.Add(fp);
                    // Only the binding whose name matches the selected binding gets a check mark,
                    // and the selected binding is looked up again for each entry.
                    if (DataManager.GetSelectedDataBinding() != null && db.Name == DataManager.GetSelectedDataBinding().Name)
                        fp.IsChecked = true;
                    fp.Tag = db;
                    fp.Click += SelectDataBinding_Click;
                }
            }
            else
            {
                SelectDataBindingMenuItem.IsEnabled = false;
            }

            // Records each frame's current binding before the binding selector palettes are built.
            SetPreviousDataBindings();
            List<DataBinding> AllBindings = new List<DataBinding>();
            // Merges the bindings of every series into one list, so each binding can be attached
            // from a single menu.
            foreach (DataSeries ds in AllDataSeries) AllBindings = AllBindings.Concat(ds.Bindings).ToList();

            // Add ability to attach data elements onto frames
            AttachDataBindingMenuItem.Items.Clear();
            foreach (DataBinding db in AllBindings)
            {
                MenuItem mi = new MenuItem();
                mi.Header = db.Name;
                AttachDataBindingMenuItem.Items.Add(mi);
                mi.Click += DataBindingAttach_Click;

                //And add a sub menu item that allows rendersurface assignment
                MenuItem miSelector = new MenuItem();
                // As with viewports, each binding gets a child item that becomes a frame-selector
                // palette. It is refreshed whenever it is shown or hidden.
                mi.Items.Add(miSelector);
                miSelector.Tag = db;
                miSelector.StaysOpenOnClick = true;
                SetupBindingSelector(miSelector);
                miSelector.IsVisibleChanged += DataBindingSelector_IsVisibleChanged;
            }

            //Show the symbols (options) for merging several scans together (each layer has it's own menu)
            BindMosaicMenuItem.Items.Clear();
            var Options = DataManager.MosaicOptions;
            foreach (KeyValuePair<string, List<string>> kvp in Options)
            {
                // Each key maps to short names of scans that could be merged. Keys with fewer than
                // two names are skipped, since a mosaic needs at least two.
                if (kvp.Value.Count < 2) continue; //Don't show single-layer options

                MenuItem miLayer = new MenuItem();
                miLayer.Header = kvp.Key;
                List<MenuItem> miChecks = new List<MenuItem>();
                foreach(string ShortName in kvp.Value)
                {
                    //Add all the checkboxes to select which scans we want to mosaic
                    MenuItem mi = new MenuItem();
                    mi.Header = ShortName;
                    mi.IsCheckable = true;
                    mi.StaysOpenOnClick = true;
                    mi.Tag = ShortName;
                    miChecks.Add(mi);
                    miLayer.Items.Add(mi);
                }
                miLayer.Items.Add(new Separator());

                //And add a run button
                MenuItem RunMergeButton = new MenuItem();
                RunMergeButton.Header = "Create Mosaic";
                RunMergeButton.Click += CreateMosaicOption_Click;
                // The button's Tag holds the checkable items, so the click handler can read which
                // scans were ticked.
                RunMergeButton.Tag = miChecks;
                miLayer.Items.Add(RunMergeButton);

                BindMosaicMenuItem.Items.Add(miLayer);
            }
            // When no option qualifies, the item gets a lone separator and is disabled.
            if(BindMosaicMenuItem.Items.Count == 0)
            {
                BindMosaicMenuItem.Items.Add(new Separator());
                BindMosaicMenuItem.IsEnabled = false;
            }
            else
            {
                BindMosaicMenuItem.IsEnabled = true;
            }
        }
        private void CreateMosaicOption_Click(object sender, RoutedEventArgs e)
        {
            // Resolves each ticked short name to a series from a single GetAllSeries snapshot.
            List<MenuItem> miChecks = (sender as MenuItem).Tag as List<MenuItem>;
            var AllDataSeries = DataManager.GetAllSeries();
            List<DataSeries> SelectedDataSeries = new List<DataSeries>();
            foreach(MenuItem mi in miChecks)
            {
                if (mi.IsChecked)
                {
                    SelectedDataSeries.Add(DataManager.GetDataseriesByShortname(mi.Tag as string, AllDataSeries));
                }
            }
            // A mosaic is created only if more than one scan is ticked, all of them resolve, and
            // all share one Tag. For example, two series both tagged "NEXRAD-L2" pass, while a
            // mixed pair does nothing.
            if (SelectedDataSeries.Count > 1 && SelectedDataSeries.Where(x => x == null).Count() == 0 && SelectedDataSeries.Select(x => x.Tag).Distinct().Count() == 1)
            {
                var x = MosaicBinding.Create(SelectedDataSeries);
            }
        }
        private void SelectDataBinding_Click(object sender, RoutedEventArgs e)
        {
            DataManager.SetSelectedDataBinding((sender as MenuItem).Tag as DataBinding);
        }
        private void DataBindingSelector_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SetPreviousDataBindings();
            SetupBindingSelector(sender as MenuItem);
        }
        /// <summary>
        /// Fills a series' submenu with actions, each of which carries the series in its Tag. Live
        /// series also get archive, limit and streaming items, and analysis series also get a clear
        /// item.
        /// </summary>
        private void SetupDataSeriesManagementMenu(MenuItem mi, DataSeries ds)
        {
            mi.Header = ds.Name;

            MenuItem miCreate = new MenuItem();
            miCreate.Header = "Add Binding";
            miCreate.Tag = ds;
            miCreate.Click += AddBinding_Click;
            mi.Items.Add(miCreate);

            MenuItem miShow = new MenuItem();
            miShow.Header = "Show in all Frames";
            miShow.Tag = ds;
            miShow.Click += ShowInAllFrames_Click;
            mi.Items.Add(miShow);

            // For certain data series, allow users to create volumes for them.
            if (ds.Tag != "NEXRAD-L2")
            {
                MenuItem miVolumize = new MenuItem();
                miVolumize.Header = "Create Volumes";
                miVolumize.Tag = ds;
                miVolumize.Click += CreateVolumes_Click;
                // The volume item is always added for non-"NEXRAD-L2" series but is only enabled
                // when CanCreateVolumes allows it.
                if (ds.CanCreateVolumes())
                    miVolumize.IsEnabled = true;
                else
                    miVolumize.IsEnabled = false;
                mi.Items.Add(miVolumize);
            }

            
            switch (ds.Type)
            {
                case DataSeriesType.Live:
                    LiveDataSeries datasource = (LiveDataSeries)ds;
                    MenuItem noatimer = new MenuItem();
                    noatimer.Header = "Get Archive";
                    noatimer.Tag = datasource;
                    noatimer.Click += RunArchiver_Click;
                    // The archive item is disabled while the poller's archiver is active, so a
                    // second run cannot be started from the menu.
                    if (!datasource.Poller.ArchiverActive)
                        noatimer.IsEnabled = true;
                    else
                        noatimer.IsEnabled = false;
                    mi.Items.Add(noatimer);

                    if(datasource.nmp != null)
                    {
                        MenuItem LimitBasedOnPreviousScan = new MenuItem();
                        LimitBasedOnPreviousScan.Header = "Ignore >0.5";
                        LimitBasedOnPreviousScan.Tag = ds;
                        LimitBasedOnPreviousScan.Click += LoadingLimit_Click;
                        LimitBasedOnPreviousScan.IsCheckable = true;
                        // The check state mirrors nmp.DiscardAboveBase, which LoadingLimit_Click
                        // flips. The item only appears when nmp is set.
                        LimitBasedOnPreviousScan.IsChecked = datasource.nmp.DiscardAboveBase;
                        mi.Items.Add(LimitBasedOnPreviousScan);
                    }

                    // Each target is an array of host index, sensor ID and display name. Those
                    // values are copied into the streaming item's Tag for Stream_Click.
                    var targets = StreamingTargetManager.GetTargetCandidates(ds.SensorName);
                    foreach (var target in targets)
                    {
                        // A listener keyed by the host index means the series already streams
                        // there, so the item offers to stop instead of start.
                        bool StreamHere = datasource.PlottingListeners.ContainsKey((int)target[0]);
                        // The host label drops the first seven characters of the host string.
                        string Host = StreamingTargetManager.Hosts[(int)target[0]].Substring(7);
                        MenuItem menuItemPlotStreamer = new MenuItem();
                        if (!StreamHere)
                            menuItemPlotStreamer.Header = "Stream to '" + target[2] + "' on " + Host;
                        else
                            menuItemPlotStreamer.Header = "Stop streaming to " + Host;
                        menuItemPlotStreamer.Tag = new object[] { ds, target[0], target[1] };
                        menuItemPlotStreamer.Click += Stream_Click;
                        mi.Items.Add(menuItemPlotStreamer);
                    }
                    break;

                default:
                    break;
            }

            // Add ability to clear out data series... can happen if people create alerts and automatically get lk,cmn,mvmt, etc. And,/or change the selected payload.
            if(DataManager.AnalysisDataSeriesDict.Values.Contains(ds))
            {
                MenuItem miClearSeries = new MenuItem();
                miClearSeries.Header = "Clear Data";
                miClearSeries.Tag = ds;
                miClearSeries.Click += ClearSeries_Click;
                mi.Items.Add(miClearSeries);
            }
        }

        private void ClearSeries_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            if (mi != null)
            {
                DataSeries dataSeries = mi.Tag as DataSeries;
                // Removes datasets from the front until the list is empty. A Tag that is not a
                // DataSeries leaves this loop and the next step without effect.
                while (dataSeries != null && dataSeries.Datasets.Count > 0)
                {
                    dataSeries.RemoveDataset(dataSeries.Datasets[0]);
                }
                AnalysisDataSeries ads = dataSeries as AnalysisDataSeries;
                // Analysis series also empty their ingestor's LoadedFiles list.
                if (ads != null)
                    ads.Ingestor.LoadedFiles.Clear();
            }
        }

        /// <summary>
        /// Creates another binding on the series. Bindings[0] must exist, and its selected
        /// dataset's start time becomes the new binding's time. If nothing is selected, the new
        /// binding keeps its initial selection.
        /// </summary>
        private void AddBinding_Click(object sender, RoutedEventArgs e)
        {
            DataSeries ds = (sender as MenuItem).Tag as DataSeries;
            DataBinding db = new DataBinding(ds);

            //By default, proceed to update the new binding to reflected the newest time 
            Dataset dataset = ds.Bindings[0].GetSelectedDataset();
            if (dataset != null)
                db.SelectByTime(dataset.GetStartTime(), false);
        }
        private void ShowInAllFrames_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem mi = sender as MenuItem;
                DataSeries ds = mi.Tag as DataSeries;
                // The series' first binding becomes the selected binding and is set on each
                // visible frame.
                DataBinding db = ds.Bindings[0];
                DataManager.SetSelectedDataBinding(db);
                foreach (RenderSurface rs in RenderSurfaces)
                {
                    if (!rs.control.IsVisible) continue; //Skip those that are not visible (then the binding won't update)
                    rs.SetDataBinding(db);
                }

                //Attempt to display some products from the product group
                var DLG = db.GetSelectedDatasetLayerGroup();
                int i = 0;
                // A null layer group gives no products, and the loop below is skipped.
                var prods = DLG?.GetAllProducts();
                if (DLG != null && prods.Count > 0)
                {
                    // Assigns products to all surfaces round-robin, including hidden ones. For
                    // example, two products over four frames give p0, p1, p0, p1.
                    foreach (RenderSurface rs in RenderSurfaces) //Go through all frames
                    {
                        rs.SelectProduct(prods[i++]); //Pull the numerical product value for the RS
                        if (i == prods.Count)
                            i = 0; //If we reach the end (e.g. just one product in a N-frame setup, restart the product-frame cycle
                    }
                }
            }
            catch { }
        }
        private void LoadingLimit_Click(object sender, RoutedEventArgs e)
        {
            MenuItem miHere = sender as MenuItem;
            LiveDataSeries Data = miHere.Tag as LiveDataSeries;
            // Tag holds the series set up for this item, and each click flips its discard flag.
            Data.nmp.DiscardAboveBase = !Data.nmp.DiscardAboveBase;
        }
        private void Stream_Click(object sender, RoutedEventArgs e)
        {
            // Unpacks the series, host index and sensor ID that SetupDataSeriesManagementMenu
            // stored, then calls the ID-based StreamPlots overload.
            object[] plotData = (sender as MenuItem).Tag as object[];
            LiveDataSeries data = plotData[0] as LiveDataSeries;
            int ID = (int)plotData[1];
            int SensorID = (int)plotData[2];
            StreamPlots(data, ID, SensorID);

        }
        /// <summary>
        /// Builds a live series named after the configured plotter sensor. It fills any unassigned
        /// frames, selects the series' first binding, and then starts streaming by host and sensor
        /// name.
        /// </summary>
        private void StartAutoPlotting()
        {
            string DataSource = App.PlotterDataSource;
            string Sensor = App.PlotterSensor;
            string Host = App.PlotterHost;
            string FeedName = Sensor;
            List<LiveDataSeries> DataSources = new List<LiveDataSeries>();

            LiveDataSeries data = DataManager.CreateGURULiveDataSeries(FeedName, this) as LiveDataSeries;
            data.OverrideSensorName = FeedName;
            DataSources.Add(data);

            DataManager.AssignUnassignedFrames(DataSources);
            DataManager.SetSelectedDataBinding(data.Bindings[0]);

            StreamPlots(data, Host, Sensor);
        }
        /// <summary>
        /// Turns names into IDs. The host is the first entry whose text contains Host, ignoring
        /// case. The sensor must equal Sensor, ignoring case, among that host's sensors. If either
        /// lookup finds nothing, it returns without streaming.
        /// </summary>
        private void StreamPlots(LiveDataSeries lds, string Host, string Sensor)
        {
            int HostID = -1;
            List<string> hosts = StreamingTargetManager.Hosts.Where(x => x.ToLower().Contains(Host.ToLower())).ToList();
            if (hosts.Count == 0) return;
            // The host ID is the matched host's position in the Hosts list, and it indexes the
            // per-host sensor tables.
            HostID = StreamingTargetManager.Hosts.IndexOf(hosts[0]);

            int SensorID = -1;
            List<string> sensors = StreamingTargetManager.HostSensorsByID[HostID].Values.Where(x => x.ToLower() == Sensor.ToLower()).ToList();
            if (sensors.Count == 0) return;
            SensorID = StreamingTargetManager.HostSensorIDsByName[HostID][sensors[0]];

            StreamPlots(lds, HostID, SensorID);

        }
        #endregion
    }
}
