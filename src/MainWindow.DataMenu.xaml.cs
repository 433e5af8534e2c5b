/*
 * Builds and drives the main window's View and Data drop-down menus, and docks the chat panel into
 * a render frame. Clicking the View or Data label opens its context menu and rebuilds the dynamic
 * submenus from current state: viewport sets, saved viewports, data series, bindings, mosaic
 * groups and streaming targets. Each generated item carries the object it acts on in its Tag, and
 * the click handlers read that Tag back. Viewport selectors draw a miniature of the frame grid.
 * Before they are built, each surface's current viewport is copied to prevViewport, so a second
 * click on a highlighted cell can restore it.
 */
using Amazon.S3;
using Amazon.S3.Model;
using GURU.Core;
using Newtonsoft.Json;
using GURU2.Data;
using GURU2.Exports;
using GURU2.Operations;
using GURU2.Rendering;
using GURU2.Rendering.Viewports;
using HDF.PInvoke;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace GURU2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, GURUApplication
    {
        /// <summary>
        /// Puts the chat tabs into the grid cell of render surface Frame and hides that surface
        /// underneath. Any existing dock is undone first, so at most one frame is replaced at a
        /// time. The frame index is kept in DockedChatFrame so UndockChat knows which surface to
        /// show again.
        /// </summary>
        private void DockChat(int Frame)
        {
            if (chatWindow.isDocked)
            {
                UndockChat();
            }

            RenderSurface RS = RenderSurfaces[Frame];

            RS.control.Visibility = Visibility.Hidden;

            DockedChatFrame = Frame;
            DockedChatTabs = chatWindow.Dock();

            // Copies the surface's row and column placement and spans, so the tabs cover exactly
            // the area of the hidden surface. For example, a surface at Row 1, Col 0 with ColSpan
            // 2 gives the tabs the same cell and width.
            Grid.SetColumn(DockedChatTabs, RS.Col);
            Grid.SetColumnSpan(DockedChatTabs, RS.ColSpan);

            Grid.SetRow(DockedChatTabs, RS.Row);
            Grid.SetRowSpan(DockedChatTabs, RS.RowSpan);

            DataGrid.Children.Add(DockedChatTabs);
        }

        /// <summary>
        /// Reverses DockChat: it shows the hidden surface again, takes the tabs out of DataGrid and
        /// hands them back to the chat window. It then sets App.DockChat to 0 and writes settings,
        /// so the undocked state persists. It indexes RenderSurfaces with DockedChatFrame, so it
        /// must run only while a frame is docked; afterwards DockedChatFrame is -1.
        /// </summary>
        private void UndockChat()
        {
            RenderSurfaces[DockedChatFrame].control.Visibility = Visibility.Visible;

            DockedChatTabs = chatWindow.Dock();

            // Grid attached properties stay on the element, so they are reset to the first cell
            // before it leaves DataGrid and is handed back.
            Grid.SetColumn(DockedChatTabs, 0);
            Grid.SetColumnSpan(DockedChatTabs, 1);

            Grid.SetRow(DockedChatTabs, 0);
            Grid.SetRowSpan(DockedChatTabs, 1);

            DataGrid.Children.Remove(DockedChatTabs);
            DockedChatFrame = -1;
            chatWindow.Undock(DockedChatTabs);
            DockedChatTabs = null;

            App.DockChat = 0;
            App.WriteGeneralSettings();
        }


        /// <summary>
        /// The menu item's Tag must hold the tracker ID as a boxed long; a boxed int would make the
        /// unboxing cast throw.
        /// </summary>
        private void MiALPACASTracking_Click(object sender, RoutedEventArgs e)
        {
            OperationsManager.ToggleALPACASTracker((long)(sender as MenuItem).Tag);
        }

        /// <summary>
        /// Opens the View label's context menu directly beneath the label. It then rebuilds the
        /// four viewport submenus (assign, save, recall, startup) from the current ViewportSet
        /// lists, so the menu includes sets added or saved since it was last shown.
        /// </summary>
        private void View_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            (sender as Label).ContextMenu.IsEnabled = true;
            (sender as Label).ContextMenu.PlacementTarget = sender as Label;
            (sender as Label).ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            (sender as Label).ContextMenu.IsOpen = true;

            // Snapshots each frame's viewport before any selector is built; clicking an
            // already-highlighted cell in a selector restores this snapshot.
            SetPreviousDataViewports();

            AssignViewportsMenuItem.Items.Clear();

            // make the list of items which indicate the viewports to which the selected view can be bound
            foreach (ViewportSet VS in ViewportSet.AllSets)
            {
                // Each set gets a parent entry labeled by its ID, whose single child is a grid
                // selector for that set.
                MenuItem View = new MenuItem();
                View.Header = VS.ID.ToString();
                AssignViewportsMenuItem.Items.Add(View);
                View.Click += ViewportBind_Click;

                // make viewport selector
                MenuItem mi = new MenuItem();
                View.Items.Add(mi);
                mi.Tag = VS;
                // Keeps the submenu open so several cells can be toggled in a row.
                mi.StaysOpenOnClick = true;

                SetupViewportSelector(mi);
                // The selector is redrawn whenever it becomes visible or hidden, so reopening it
                // shows assignments changed elsewhere.
                mi.IsVisibleChanged += DataViewportSelector_IsVisibleChanged;
            }

            // make the list of items which allow the user to save a current viewport
            MenuItem SaveVP = SaveViewMenuItem;
            SaveVP.Items.Clear();
            // Entries are numbered from one, so AllSets[0] appears as Viewport 1.
            for (int i = 0; i < ViewportSet.AllSets.Count; i++)
            {
                MenuItem View = new MenuItem();
                View.Header = "Viewport " + (i + 1).ToString();
                View.Tag = ViewportSet.AllSets[i];
                View.PreviewMouseUp += SaveViewport_PreviewMouseUp;
                SaveVP.Items.Add(View);
            }

            // make the list of items which allow the user to recall that viewport in each frame
            MenuItem RecallVP = RecallViewMenuItem;
            RecallVP.Items.Clear();

            // SavedSets is enumerated as key/value pairs; the key is the name shown in the menu
            // and is used again to fetch the set.
            var SavedViewports = ViewportSet.SavedSets.ToList();
            for (int i = 0; i < SavedViewports.Count(); i++)
            {
                MenuItem View = new MenuItem();
                String SetName = SavedViewports[i].Key;
                View.Header = SetName;

                RecallVP.Items.Add(View);

                // Under each saved name there is one entry per current viewport set index. Every
                // entry in this inner loop carries the same saved set as its Tag; only the header
                // text differs between them.
                for (int j = 0; j < ViewportSet.AllSets.Count(); j++)
                {
                    MenuItem SubView = new MenuItem();
                    SubView.Header = "Viewport " + (j + 1).ToString();
                    SubView.Tag = ViewportSet.SavedSets[SetName];
                    SubView.Click += RecallSavedViewport_Click;
                    View.Items.Add(SubView);
                }
            }

            // With no saved sets, the Recall submenu is disabled rather than left empty.
            if (RecallVP.Items.Count == 0)
            {
                RecallVP.IsEnabled = false;
            }
            else
            {
                RecallVP.IsEnabled = true;
            }

            // make the list of items which cause the application to start with the given viewport
            MenuItem StartVP = SetStartupLocationMenuItem;
            StartVP.Items.Clear();
            for (int i = 0; i < ViewportSet.AllSets.Count; i++)
            {
                MenuItem View = new MenuItem();
                View.Header = "Viewport " + (i + 1).ToString();
                View.Tag = ViewportSet.AllSets[i];
                View.PreviewMouseUp += SetStartupLocation_PreviewMouseUp;
                StartVP.Items.Add(View);
            }
        }

        /// <summary>
        /// Stores the chosen set's geographic viewport as the startup view: Origin.Y is saved as
        /// latitude, Origin.X as longitude, and the current MetersPerPixel as zoom. Settings are
        /// then written immediately.
        /// </summary>
        private void SetStartupLocation_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            ViewportSet VS = (sender as MenuItem).Tag as ViewportSet;

            App.StartupLatitude = VS.GeoVP.Origin.Y;
            App.StartupLongitude = VS.GeoVP.Origin.X;
            App.StartupMetersPerPixel = VS.GeoVP.MetersPerPixel;

            App.WriteGeneralSettings();
        }

        /// <summary>
        /// Captures fresh previous viewports and redraws this selector on each visibility change.
        /// </summary>
        private void DataViewportSelector_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SetPreviousDataViewports();
            SetupViewportSelector(sender as MenuItem);
        }

        /// <summary>
        /// Copies viewport to prevViewport for the first Rows * Columns surfaces. RenderSurfaces
        /// must hold at least that many entries; for example, a 2 by 3 layout touches indices 0 to
        /// 5.
        /// </summary>
        public void SetPreviousDataViewports()
        {
            for (int i = 0; i < Rows * Columns; i++)
            {
                RenderSurfaces[i].prevViewport = RenderSurfaces[i].viewport;
            }
        }

        private void ViewportBind_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Draws the frame layout into mi as a grid of rectangles, one per render surface in
        /// row-major order. Each cell is labeled with its viewport ID and filled blue when that
        /// surface is already bound to the set in mi.Tag. The item is 300 wide with DataGrid's
        /// aspect ratio; for example, an 800 by 600 data grid gives a height of 225.
        /// </summary>
        private void SetupViewportSelector(MenuItem mi)
        {
            mi.Width = 300;
            mi.Height = DataGrid.ActualHeight * (mi.Width / DataGrid.ActualWidth);
            ControlTemplate CT = (ControlTemplate)FindResource("GridDefinition");
            mi.Template = CT;
            mi.ApplyTemplate();

            // The GridDefinition template must contain an element named LayoutGrid. Its old
            // children are cleared so that repeated calls do not stack rectangles.
            Grid LG = (Grid)mi.Template.FindName("LayoutGrid", mi);
            LG.Children.Clear();

            // Integer division shares the template's rows and columns among frames. With 12
            // template rows and Rows of 2, each frame spans 6 rows; any remainder rows are left
            // unused.
            int RowSpan = LG.RowDefinitions.Count() / Rows;
            int ColSpan = LG.ColumnDefinitions.Count() / Columns;

            // A white rectangle spanning the whole grid sits behind the cells, so the gaps left by
            // each cell's one-pixel margin show white.
            Rectangle BackRect = new Rectangle();
            BackRect.Visibility = Visibility.Visible;
            BackRect.Fill = Brushes.White;
            LG.Children.Add(BackRect);
            Grid.SetColumn(BackRect, 0);
            Grid.SetColumnSpan(BackRect, LG.ColumnDefinitions.Count());
            Grid.SetRow(BackRect, 0);
            Grid.SetRowSpan(BackRect, LG.RowDefinitions.Count());

            // RSI walks RenderSurfaces in the same row-major order as the nested loops, so cell
            // (i, j) shows surface i * Columns + j.
            int RSI = 0;
            for (int i = 0; i < Rows; i++)
                for (int j = 0; j < Columns; j++)
                {
                    RenderSurface RS = RenderSurfaces[RSI];

                    Brush Fill = Brushes.LightGray;
                    if (RS.viewport.ID == (mi.Tag as ViewportSet).ID)
                    {
                        Fill = Brushes.DeepSkyBlue;
                    }

                    Rectangle R = new Rectangle();
                    R.Visibility = Visibility.Visible;
                    R.Margin = new Thickness(1, 1, 1, 1);
                    R.StrokeThickness = 1;
                    R.Stroke = Brushes.DarkGray;
                    R.Fill = Fill;
                    R.Tag = RS;
                    R.MouseLeftButtonUp += ViewportRect_MouseLeftButtonUp;

                    Label L = new Label();
                    L.Content = RS.viewport.ID.ToString();
                    L.HorizontalAlignment = HorizontalAlignment.Stretch;
                    L.VerticalAlignment = VerticalAlignment.Stretch;
                    L.HorizontalContentAlignment = HorizontalAlignment.Center;
                    L.VerticalContentAlignment = VerticalAlignment.Center;
                    // The label ignores hit testing, so clicks fall through to the rectangle
                    // underneath, whose handler does the rebinding.
                    L.IsHitTestVisible = false;

                    LG.Children.Add(R);
                    Grid.SetColumn(R, j * ColSpan);
                    Grid.SetColumnSpan(R, ColSpan);
                    Grid.SetRow(R, i * RowSpan);
                    Grid.SetRowSpan(R, RowSpan);

                    LG.Children.Add(L);
                    Grid.SetColumn(L, j * ColSpan);
                    Grid.SetColumnSpan(L, ColSpan);
                    Grid.SetRow(L, i * RowSpan);
                    Grid.SetRowSpan(L, RowSpan);

                    RSI++;
                }
        }

        /// <summary>
        /// Toggles a surface's binding to the selector's set, which is found through the
        /// rectangle's parent grid and that grid's templated parent MenuItem. If the surface shows
        /// another set, it is switched to this one. If it already shows this set, it reverts to
        /// prevViewport, captured when the menu or selector was last shown. The surface is then
        /// resized, the selector redrawn to move the highlight, and Renderer.RerenderAll called.
        /// </summary>
        private void ViewportRect_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Rectangle R = sender as Rectangle;
            MenuItem OriginalMi = ((R.Parent as Grid).TemplatedParent as MenuItem);
            ViewportSet OriginalVS = OriginalMi.Tag as ViewportSet;

            RenderSurface RS = R.Tag as RenderSurface;

            if (RS.viewport.ID != OriginalVS.ID)
            {
                RS.viewport = OriginalVS;
            }
            else
            {
                RS.viewport = RS.prevViewport;
            }

            UpdateRenderSurfaceSize(RS);

            SetupViewportSelector(OriginalMi);
            Renderer.RerenderAll();
        }

        /// <summary>
        /// Opens the Data label's context menu beneath it and rebuilds its dynamic parts: the
        /// series list at the top, and the Manage, Select Binding, Attach Binding and Bind Mosaic
        /// submenus. Binding names are refreshed first, so headers built below use current names.
        /// </summary>
        private void Data_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            ((sender as Label).ContextMenu).IsEnabled = true;
            ((sender as Label).ContextMenu).PlacementTarget = (sender as Label);
            ((sender as Label).ContextMenu).Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            ((sender as Label).ContextMenu).IsOpen = true;

            DataManager.UpdateBindingNames();

            PopulateLiveDataSources();

            // Items above CreateDataSeriesMenuItem are the series list from the previous opening,
            // so index 0 is removed until that item reaches the top. If the item is missing,
            // IndexOf returns -1 and nothing is removed.
            while (DataMenu.Items.IndexOf(CreateDataSeriesMenuItem) > 0)
            {
                DataMenu.Items.RemoveAt(0);
            }

            // i is the insertion point, so series entries appear in GetAllSeries order, followed
            // by a separator just above CreateDataSeriesMenuItem.
            int i = 0;

            List<DataSeries> AllDataSeries = DataManager.GetAllSeries();

            if (AllDataSeries.Count > 0)
            {
                foreach (DataSeries DS in AllDataSeries)
                {
                    MenuItem mi = new MenuItem();
                    mi.Header = DS.Name;

                    SetupDataSeriesManagementMenu(mi, DS);

                    DataMenu.Items.Insert(i++, mi);
                }
            }
            else
            {
                // With no series, a disabled placeholder entry is shown instead.
                MenuItem miNoSeries = new MenuItem();
                miNoSeries.Header = "no active data series";
                miNoSeries.IsEnabled = false;
                DataMenu.Items.Insert(i++, miNoSeries);
            }

            DataMenu.Items.Insert(i++, new Separator());

            // setup the ManageDataSeriesMenuItem for each type of data series

            ManageDataSeriesMenuItem.Items.Clear();
            // Manage lists live, perusal and analysis series, in that order. It is enabled only if
            // at least one of the three dictionaries is non-empty.
            bool hasItems = false;

            List<DataSeries> LiveDataSeries = DataManager.LiveDataSeriesDict.Values.ToList();
            if (LiveDataSeries.Count > 0)
            {
                hasItems = true;
                foreach (DataSeries DS in LiveDataSeries)
                {
                    MenuItem mi = new MenuItem();

                    SetupDataSeriesManagementMenu(mi, DS);

                    ManageDataSeriesMenuItem.Items.Add(mi);
                }
            }

            List<DataSeries> PerusalDataSeries = DataManager.PerusalDataSeriesDict.Values.ToList();
            if (PerusalDataSeries.Count > 0)
            {
                hasItems = true;
                foreach (DataSeries DS in PerusalDataSeries)
                {
                    MenuItem mi = new MenuItem();

                    SetupDataSeriesManagementMenu(mi, DS);

                    ManageDataSeriesMenuItem.Items.Add(mi);
                }
            }

            List<DataSeries> AnalysisDataSeries = DataManager.AnalysisDataSeriesDict.Values.ToList();
            if (AnalysisDataSeries.Count > 0)
            {
                hasItems = true;
                foreach (DataSeries DS in AnalysisDataSeries)
                {
                    MenuItem mi = new MenuItem();

                    SetupDataSeriesManagementMenu(mi, DS);

                    ManageDataSeriesMenuItem.Items.Add(mi);
                }
            }

            if (hasItems)
            {
                ManageDataSeriesMenuItem.IsEnabled = true;
            }
            else
            {
                ManageDataSeriesMenuItem.IsEnabled = false;
            }

            // update the data binding menu

            SelectDataBindingMenuItem.Items.Clear();

            // The currently selected binding, if any, is shown checked. The comparison is by Name,
            // so bindings sharing a name would all be checked.
            List<DataBinding> DBs = DataManager.GetBindings();
            if (DBs.Count > 0)
            {
                SelectDataBindingMenuItem.IsEnabled = true;
                foreach (DataBinding DB in DBs)
                {
                    MenuItem mi = new MenuItem();
                    mi.Header = DB.Name;
                    SelectDataBindingMenuItem.Items.Add(mi);
                    if ((DataManager.GetSelectedDataBinding() != null) && (DB.Name == DataManager.GetSelectedDataBinding().Name))
                    {
                        mi.IsChecked = true;
                    }
                    mi.Tag = DB;
                    mi.Click += SelectDataBinding_Click;
                }
            }
            else
            {
                SelectDataBindingMenuItem.IsEnabled = false;
            }

            // Called before the binding selectors below are built, just as the View menu captures
            // previous viewports before building its selectors.
            SetPreviousDataBindings();

            // load the AttachBinding option

            List<DataBinding> AllBindings = new List<DataBinding>();

            // Attach Binding offers every binding of every series. Each entry's single child is a
            // selector for that binding, redrawn on visibility changes like the viewport
            // selectors.
            foreach (DataSeries ds in AllDataSeries)
                AllBindings = AllBindings.Concat(ds.Bindings).ToList();

            AttachDataBindingMenuItem.Items.Clear();
            foreach (DataBinding db in AllBindings)
            {
                MenuItem mi = new MenuItem();
                mi.Header = db.Name;
                AttachDataBindingMenuItem.Items.Add(mi);
                mi.Click += DataBindingAttach_Click;

                MenuItem smi = new MenuItem();
                mi.Items.Add(smi);
                smi.Tag = db;
                smi.StaysOpenOnClick = true;

                SetupBindingSelector(smi);
                smi.IsVisibleChanged += DataBindingSelector_IsVisibleChanged;
            }

            // load the BindMosaic option
            BindMosaicMenuItem.Items.Clear();

            // MosaicOptions maps a group name to series short names. Groups with fewer than two
            // names are skipped, since CreateMosaicOption_Click acts only when more than one
            // series is ticked.
            var MosaicDatasetTable = DataManager.MosaicOptions;

            foreach (KeyValuePair<string, List<string>> kvp in MosaicDatasetTable)
            {
                if (kvp.Value.Count >= 2)
                {
                    MenuItem mosaicGroupItem = new MenuItem();

                    mosaicGroupItem.Header = kvp.Key;

                    List<MenuItem> dataSeriesItems = new List<MenuItem>();

                    // Short names become checkable items that stay open, so several can be ticked
                    // before Create Mosaic. The Create item's Tag holds this group's item list, so
                    // its click handler can read which items are checked.
                    foreach (string ShortName in kvp.Value)
                    {
                        MenuItem mi = new MenuItem();
                        mi.Header = ShortName;
                        mi.IsCheckable = true;
                        mi.StaysOpenOnClick = true;
                        mi.Tag = ShortName;
                        dataSeriesItems.Add(mi);
                        mosaicGroupItem.Items.Add(mi);
                    }

                    mosaicGroupItem.Items.Add(new Separator());

                    var CreateMosaicItem = new MenuItem();

                    CreateMosaicItem.Header = "Create Mosaic";

                    CreateMosaicItem.Click += CreateMosaicOption_Click;

                    CreateMosaicItem.Tag = dataSeriesItems;

                    mosaicGroupItem.Items.Add(CreateMosaicItem);

                    BindMosaicMenuItem.Items.Add(mosaicGroupItem);
                }

            }

            if (BindMosaicMenuItem.Items.Count == 0)
            {
                BindMosaicMenuItem.Items.Add(new Separator());
                BindMosaicMenuItem.IsEnabled = false;
            }
            else { BindMosaicMenuItem.IsEnabled = true; }
        }

        /// <summary>
        /// Builds a mosaic from the ticked series only when more than one is ticked, every short
        /// name resolves to a series, and all of them share a single Tag value. Any other
        /// combination does nothing and shows no message. For example, ticking two series with the
        /// same Tag creates the mosaic, while ticking one, or two with different Tags, is ignored.
        /// </summary>
        private void CreateMosaicOption_Click(object sender, RoutedEventArgs e)
        {
            var CheckBoxes = (sender as MenuItem).Tag as List<MenuItem>;
            var AllSeries = DataManager.GetAllSeries();
            var SelectedSeries = new List<DataSeries>();

            foreach (MenuItem mi in CheckBoxes)
            {
                if (mi.IsChecked)
                {
                    SelectedSeries.Add(DataManager.GetDataseriesByShortname(mi.Tag as String, AllSeries));
                }
            }

            if (SelectedSeries.Count > 1)
            {
                if (SelectedSeries.Where(x => x == null).Count() == 0)
                {
                    var UniqueTags = SelectedSeries.Select(x => x.Tag).Distinct();

                    if (UniqueTags.Count() == 1)
                    {
                        MosaicBinding.Create(SelectedSeries);
                    }
                }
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
        /// Fills mi with actions for ds. Add Binding and Show in all Frames are always present.
        /// Create Volumes appears for every series except NEXRAD-L2 and is disabled when
        /// CanCreateVolumes is false. Live series also get Get Archive (disabled while the poller's
        /// archiver is active), an optional loading-limit toggle and one streaming entry per
        /// target. Analysis series get Clear Data.
        /// </summary>
        private void SetupDataSeriesManagementMenu(MenuItem mi, DataSeries ds)
        {
            mi.Header = ds.Name;

            MenuItem AddBinding = new MenuItem();
            AddBinding.Header = "Add Binding";
            AddBinding.Tag = ds;
            AddBinding.Click += AddBinding_Click;
            mi.Items.Add(AddBinding);

            MenuItem ShowInAllFrames = new MenuItem();
            ShowInAllFrames.Header = "Show in all Frames";
            ShowInAllFrames.Tag = ds;
            ShowInAllFrames.Click += ShowInAllFrames_Click;
            mi.Items.Add(ShowInAllFrames);

            if (ds.Tag != "NEXRAD-L2")
            {
                MenuItem CreateVolumeUpdate = new MenuItem();
                CreateVolumeUpdate.Header = "Create Volumes";
                CreateVolumeUpdate.Tag = ds;
                CreateVolumeUpdate.Click += CreateVolumes_Click;
                if (ds.CanCreateVolumes())
                {
                    CreateVolumeUpdate.IsEnabled = true;
                }
                else
                {
                    CreateVolumeUpdate.IsEnabled = false;
                }

                mi.Items.Add(CreateVolumeUpdate);
            }

            if (ds.Type == DataSeriesType.Live)
            {
                LiveDataSeries lds = ds as LiveDataSeries;

                MenuItem RunArchiver = new MenuItem();
                RunArchiver.Header = "Get Archive";
                RunArchiver.Tag = lds;
                RunArchiver.Click += RunArchiver_Click;
                if (!lds.Poller.ArchiverActive)
                {
                    RunArchiver.IsEnabled = true;
                }
                else
                {
                    RunArchiver.IsEnabled = false;
                }
                mi.Items.Add(RunArchiver);

                if (lds.nmp != null)
                {
                    MenuItem NMPLoadingLimit = new MenuItem();
                    NMPLoadingLimit.Header = "Ignore >0.5";
                    NMPLoadingLimit.Tag = ds;
                    NMPLoadingLimit.Click += LoadingLimit_Click;
                    NMPLoadingLimit.IsCheckable = true;
                    NMPLoadingLimit.IsChecked = lds.nmp.DiscardAboveBase;
                    mi.Items.Add(NMPLoadingLimit);
                }

                // Each candidate is an object array: element 0 is the host ID (an int index into
                // Hosts and a key of PlottingListeners), element 1 is the sensor ID passed on to
                // Stream_Click, and element 2 is the display name. The header becomes a stop
                // action when this host already listens to the series.
                var AvailablePlotStreams = StreamingTargetManager.GetTargetCandidates(ds.SensorName);
                foreach (object[] AvailablePlotStream in AvailablePlotStreams)
                {
                    var IsListener = lds.PlottingListeners.ContainsKey((int)AvailablePlotStream[0]);

                    // The first seven characters of the host string are dropped for display; a
                    // host string shorter than seven characters makes Substring throw.
                    var HostName = StreamingTargetManager.Hosts[(int)AvailablePlotStream[0]].Substring(7);

                    MenuItem StreamToAutoPlotter = new MenuItem();
                    if (IsListener)
                    {
                        StreamToAutoPlotter.Header = "Stop streaming to " + HostName;
                    }
                    else
                    {
                        StreamToAutoPlotter.Header = "Stream to '" + AvailablePlotStream[2]?.ToString() + "' on " + HostName;
                    }
                    // The Tag packs the series with both IDs for Stream_Click to unpack; both IDs
                    // must be boxed ints, or its casts throw.
                    StreamToAutoPlotter.Tag = new object[] { lds, AvailablePlotStream[0], AvailablePlotStream[1] };
                    StreamToAutoPlotter.Click += Stream_Click;
                    mi.Items.Add(StreamToAutoPlotter);
                }
            }

            if (DataManager.AnalysisDataSeriesDict.Values.Contains(ds))
            {
                MenuItem ClearSeriesDataSetList = new MenuItem();
                ClearSeriesDataSetList.Header = "Clear Data";
                ClearSeriesDataSetList.Tag = ds;
                ClearSeriesDataSetList.Click += ClearSeries_Click;
                mi.Items.Add(ClearSeriesDataSetList);
            }
        }

        /// <summary>
        /// Removes datasets one at a time from index 0 until none remain, then, for analysis
        /// series, also clears the ingestor's loaded-file list. A Tag that is not a DataSeries
        /// leaves everything untouched.
        /// </summary>
        private void ClearSeries_Click(object sender, RoutedEventArgs e)
        {
            var mi = sender as MenuItem;
            if (mi != null)
            {
                var ds = mi.Tag as DataSeries;
                while ((ds != null) && (ds.Datasets.Count > 0))
                {
                    ds.RemoveDataset(ds.Datasets[0]);
                }
                var ads = ds as AnalysisDataSeries;
                if (ads != null)
                {
                    ads.Ingestor.LoadedFiles.Clear();
                }
            }
        }

        /// <summary>
        /// Creates another binding on ds. When the first binding has a dataset selected, the new
        /// binding is moved to that dataset's start time. ds.Bindings must already contain at least
        /// one binding.
        /// </summary>
        private void AddBinding_Click(object sender, RoutedEventArgs e)
        {
            DataSeries ds = (sender as MenuItem).Tag as DataSeries;

            DataBinding db = new DataBinding(ds);

            Dataset ars = ds.Bindings[0].GetSelectedDataset();

            if (ars != null)
            {
                db.SelectByTime(ars.GetStartTime(), false);
            }
        }

        /// <summary>
        /// Selects the series' first binding, assigns it to every visible render surface, then
        /// spreads the binding's products across all surfaces round-robin. For example, products A,
        /// B, C and four surfaces give A, B, C, A. Any exception ends the handler quietly, and the
        /// steps that already ran stay in place.
        /// </summary>
        private void ShowInAllFrames_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DataSeries ds = (sender as MenuItem).Tag as DataSeries;

                DataBinding db = ds.Bindings[0];

                DataManager.SetSelectedDataBinding(db);

                foreach (RenderSurface rs in RenderSurfaces)
                {
                    if (rs.control.IsVisible)
                    {
                        rs.SetDataBinding(db);
                    }
                }

                DatasetLayerGroup DLG = db.GetSelectedDatasetLayerGroup();

                int i = 0;

                // DLG may be null, so the product list is fetched through the null-conditional
                // call and checked before use.
                List<string> ProductNames = DLG?.GetAllProducts();

                if (DLG != null && ProductNames.Count > 0)
                {
                    foreach (RenderSurface rs in RenderSurfaces)
                    {
                        rs.SelectProduct(ProductNames[i++]);
                        if (i == ProductNames.Count)
                        {
                            i = 0;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Flips the series' DiscardAboveBase flag. The checkable item flips its own check mark,
        /// which stays in step because it was built from the flag's current value.
        /// </summary>
        private void LoadingLimit_Click(object sender, RoutedEventArgs e)
        {
            LiveDataSeries ds = (sender as MenuItem).Tag as LiveDataSeries;

            ds.nmp.DiscardAboveBase = !ds.nmp.DiscardAboveBase;
        }

        private void Stream_Click(object sender, RoutedEventArgs e)
        {
            var items = (sender as MenuItem).Tag as object[];
            var lds = items[0] as LiveDataSeries;
            var hostID = (int)items[1];
            var sensorID = (int)items[2];

            StreamPlots(lds, hostID, sensorID);
        }

        /// <summary>
        /// Starts a live series for App.PlotterSensor, using that name as the sensor override, and
        /// gives it any unassigned frames. It then selects the series' first binding and resolves
        /// App.PlotterHost and the sensor to IDs through the string overload of StreamPlots.
        /// </summary>
        private void StartAutoPlotting()
        {
            var DataSource = App.PlotterDataSource;
            var Sensor = App.PlotterSensor;
            var Host = App.PlotterHost;

            var overrideSensor = Sensor;
            List<LiveDataSeries> created = new List<LiveDataSeries>();

            DataSeries ds = DataManager.CreateGURULiveDataSeries(overrideSensor, this);
            LiveDataSeries lds = ds as LiveDataSeries;
            lds.OverrideSensorName = overrideSensor;
            created.Add(lds);

            DataManager.AssignUnassignedFrames(created);

            DataManager.SetSelectedDataBinding(lds.Bindings[0]);

            StreamPlots(lds, Host, Sensor);
        }

        /// <summary>
        /// Resolves names to IDs. The first host whose text contains Host, ignoring case, wins; for
        /// example, Host 'beta' against hosts 'alpha-01' and 'beta-02' gives ID 1. The sensor must
        /// equal a name listed for that host, ignoring case, and its ID comes from
        /// HostSensorIDsByName. If either lookup finds nothing, the method returns without
        /// streaming.
        /// </summary>
        private void StreamPlots(LiveDataSeries lds, String Host, String Sensor)
        {
            int HostID = -1; int SensorID = -1;

            var possibleHosts = StreamingTargetManager.Hosts.Where(x => x.ToLower().Contains(Host.ToLower())).ToList();

            if (possibleHosts.Count == 0) { return; }

            HostID = StreamingTargetManager.Hosts.IndexOf(possibleHosts[0]);

            var possibleSensors = StreamingTargetManager.HostSensorsByID[HostID].Values.Where(x => x.ToLower() == Sensor.ToLower()).ToList();

            if (possibleSensors.Count() == 0) { return; }

            SensorID = StreamingTargetManager.HostSensorIDsByName[HostID][possibleSensors[0]];

            StreamPlots(lds, HostID, SensorID);
        }
    }
}
