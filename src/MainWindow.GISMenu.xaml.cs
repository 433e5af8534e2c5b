/*
 * Builds the main window's GIS context menu and handles its toggles. It also drives the live GOES
 * data-series menu, the looper time slider and the perusal file list. The GIS menu is rebuilt on
 * every click from Geographer, OpenStreetMap and App state, and each GIS item carries its model
 * object in Tag. A few window fields carry state between handlers: MousedGISItem remembers the
 * last GIS item the pointer entered, LiveDataSource/Sector/Product remember the last hovered
 * live-data choices, and SliderDrag marks a slider drag. The slider's ValueChanged handler is
 * attached on press and detached on release, so slider values only move the looper cursor during a
 * drag.
 */
using GURU.Core;
using GURU2.Data;
using GURU2.Data.Datasets;
using GURU2.GIS;
using GURU2.Rendering;
using GURU2.Utilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace GURU2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, GURUApplication
    {
        /////////////////////////////////////////////////////////////////////////////
        /// GIS menu
        /// /////////////////////////////////////////////////////////////////////////

        private void GISMenu_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // The menu is cleared and rebuilt on each click so it matches the current layers and
            // settings; without the Clear the old items would pile up.
            ContextMenu cm = (sender as Label).ContextMenu;
            cm.Items.Clear();

            // The loop below builds a three-level tree: each GIS layer holds its shapefile
            // metadata entries, and each of those holds its feature layers. Every item keeps its
            // model object in Tag, so one shared handler can tell which object to toggle.
            // StaysOpenOnClick lets several layers be toggled without reopening the menu.
            if (Geographer.GISLayers.Count > 0)
            {
                for (int i = 0; i < Geographer.GISLayers.Count; i++)
                {
                    MenuItem miSouceLayer = new MenuItem();
                    miSouceLayer.Header = Geographer.GISLayers[i].Name;
                    miSouceLayer.StaysOpenOnClick = true;
                    miSouceLayer.IsChecked = Geographer.GISLayers[i].Render;
                    miSouceLayer.Tag = Geographer.GISLayers[i];
                    // MouseEnter records this item as MousedGISItem before any press. The press
                    // handler then acts only on that item, so a press that also reaches parent
                    // items' handlers toggles just the item under the pointer.
                    miSouceLayer.MouseEnter += GISLayer_MouseEnter;
                    miSouceLayer.PreviewMouseDown += GISLayerShowHide_PreviewMouseUp;
                    cm.Items.Add(miSouceLayer);

                    for (int j = 0; j < Geographer.GISLayers[i].SHPMetadata.Count; j++)
                    {
                        ShapefileMetadata sm = Geographer.GISLayers[i].SHPMetadata[j];
                        MenuItem miSHPMetadata = new MenuItem();
                        miSHPMetadata.Header = sm.Name;
                        miSHPMetadata.StaysOpenOnClick = true;
                        miSHPMetadata.IsChecked = sm.Render;
                        miSHPMetadata.Tag = sm;
                        miSHPMetadata.PreviewMouseDown += GISLayerShowHide_PreviewMouseUp;
                        miSHPMetadata.MouseEnter += GISLayer_MouseEnter;
                        miSouceLayer.Items.Add(miSHPMetadata);

                        for (int k = 0; k < sm.FeatureLayers.Count; k++)
                        {
                            FeatureLayerMetadata fm = sm.FeatureLayers[k];
                            MenuItem miFeatureLayerMetadata = new MenuItem();
                            miFeatureLayerMetadata.Header = fm.Name;
                            miFeatureLayerMetadata.StaysOpenOnClick = true;
                            miFeatureLayerMetadata.IsChecked = fm.Render;
                            miFeatureLayerMetadata.Tag = fm;
                            miFeatureLayerMetadata.PreviewMouseDown += GISLayerShowHide_PreviewMouseUp;
                            miFeatureLayerMetadata.MouseEnter += GISLayer_MouseEnter;
                            miSHPMetadata.Items.Add(miFeatureLayerMetadata);
                        }
                    }
                }
            }
            else
            {
                // With no layers, a disabled placeholder is shown, and the manage and
                // OpenStreetMap entries below still follow.
                MenuItem mi = new MenuItem();
                mi.Header = "No GIS Layers";
                mi.IsEnabled = false;
                cm.Items.Add(mi);
            }

            cm.Items.Add(new Separator());

            MenuItem miManageShapefiles = new MenuItem();
            miManageShapefiles.Header = "Manage GIS Layers";
            miManageShapefiles.PreviewMouseUp += ManageShapefiles_PreviewMouseUp;
            cm.Items.Add(miManageShapefiles);


            MenuItem miOSM = new MenuItem();
            miOSM.Header = "OpenStreetMap";

            MenuItem miShow = new MenuItem();
            miShow.Header = "Show";
            miShow.IsCheckable = true;
            // App.OSM_ShowLayer is an integer flag where any positive value counts as shown.
            // Checked and Unchecked share one handler, which reads IsChecked.
            miShow.IsChecked = App.OSM_ShowLayer > 0;
            miShow.Checked += ShowOpenStreetMap_CheckChanged;
            miShow.Unchecked += ShowOpenStreetMap_CheckChanged;
            miOSM.Items.Add(miShow);

            MenuItem miClear = new MenuItem();
            miClear.Header = "Clear";
            miClear.Click += ClearOpenStreetMap_Click;
            miOSM.Items.Add(miClear);

            miOSM.Items.Add(new Separator());
            if (OpenStreetMap.Domains != null && OpenStreetMap.Domains.Count > 0)
            {
                // One item is added per domain key, with the dictionary value in Tag;
                // OpenStreetMapItem_Click later passes that Tag's ToString() to
                // BeginLayerGeneration.
                var keys = OpenStreetMap.Domains.Keys.ToArray();
                foreach (String k in keys)
                {
                    MenuItem miOSMLayer = new MenuItem();
                    miOSMLayer.Header = k;
                    miOSMLayer.Click += OpenStreetMapItem_Click;
                    miOSMLayer.Tag = OpenStreetMap.Domains[k];
                    miOSM.Items.Add(miOSMLayer);
                }
            }
            else
            {
                MenuItem miOSMLayer = new MenuItem();
                miOSMLayer.Header = "no layers";
                miOSMLayer.IsEnabled = false;
                miOSM.Items.Add(miOSMLayer);
            }
            cm.Items.Add(miOSM);
            cm.Items.Add(new Separator());

            //placemarks

            MenuItem miPlacemarks = new MenuItem();
            miPlacemarks.Header = "Placemarks";
            miPlacemarks.IsCheckable = true;
            miPlacemarks.IsEnabled = true;
            miPlacemarks.StaysOpenOnClick = true;
            // Placemarks reads a static flag on Placemark. Cities and the distance scale below
            // read integer App settings, where a value above zero means on.
            miPlacemarks.IsChecked = Placemark.Render;
            miPlacemarks.Checked += Placemarks_Checked;
            miPlacemarks.Unchecked += Placemarks_Unchecked;
            cm.Items.Add(miPlacemarks);


            MenuItem miCitiesTowns = new MenuItem();
            miCitiesTowns.Header = "Cities and Towns";
            miCitiesTowns.IsCheckable = true;
            miCitiesTowns.IsEnabled = true;
            miCitiesTowns.StaysOpenOnClick = true;
            miCitiesTowns.IsChecked = App.ShowCities > 0;
            miCitiesTowns.Checked += CitiesTowns_Checked;
            miCitiesTowns.Unchecked += CitiesTowns_Unchecked;
            cm.Items.Add(miCitiesTowns);


            cm.Items.Add(new Separator());

            MenuItem miManagePlaces = new MenuItem();
            miManagePlaces.Header = "Manage Places";
            miManagePlaces.PreviewMouseUp += ManagePlacemarks_PreviewMouseUp;
            cm.Items.Add(miManagePlaces);

            cm.Items.Add(new Separator());


            //scales
            MenuItem miScales = new MenuItem();
            miScales.Header = "Distance Scale";
            miScales.IsCheckable = true;
            miScales.IsEnabled = true;
            miScales.StaysOpenOnClick = true;
            // Checking and unchecking set App.ShowDistanceScale to 1 or 0, save the general
            // settings and rerender.
            miScales.IsChecked = App.ShowDistanceScale > 0;
            miScales.Checked += RenderDistanceScale_Checked;
            miScales.Unchecked += RenderDistanceScale_Unchecked;
            cm.Items.Add(miScales);

            MenuItem miScaleType = new MenuItem();
            miScaleType.Header = "Scale Type";
            miScaleType.IsCheckable = false;
            miScaleType.IsEnabled = false;
            miScaleType.StaysOpenOnClick = true;
            miScaleType.Checked += RenderDistanceScale_Checked;
            miScaleType.Unchecked += RenderDistanceScale_Unchecked;
            cm.Items.Add(miScaleType);

            MenuItem miStaticScale = new MenuItem();
            miStaticScale.Header = "Ticks";
            miStaticScale.IsCheckable = true;
            miStaticScale.IsEnabled = true;
            miStaticScale.StaysOpenOnClick = true;
            miStaticScale.IsChecked = true;
            miStaticScale.Checked += RenderDistanceScale_Checked;
            miStaticScale.Unchecked += RenderDistanceScale_Unchecked;
            miScaleType.Items.Add(miStaticScale);

            MenuItem miTimeScales = new MenuItem();
            miTimeScales.Header = "Bar";
            miTimeScales.IsCheckable = true;
            miTimeScales.IsEnabled = true;
            miTimeScales.StaysOpenOnClick = true;
            miTimeScales.IsChecked = false;
            miTimeScales.Checked += RenderDistanceScale_Checked;
            miTimeScales.Unchecked += RenderDistanceScale_Unchecked;
            miScaleType.Items.Add(miTimeScales);            

            // The menu is attached to the clicked label and opened below it by code, because it is
            // shown on mouse up rather than by the normal right-click behaviour.
            cm.IsEnabled = true;
            cm.PlacementTarget = sender as Label;
            cm.Placement = PlacementMode.Bottom;
            cm.IsOpen = true;
        }

        /// <summary>
        /// Clears through OpenStreetMap.Clear.
        /// </summary>
        private void ClearOpenStreetMap_Click(object sender, RoutedEventArgs e)
        {
            OpenStreetMap.Clear();
        }
        /// <summary>
        /// Stores the Show checkbox state as 1 or 0 in App.OSM_ShowLayer.
        /// </summary>
        private void ShowOpenStreetMap_CheckChanged(object sender, RoutedEventArgs e)
        {
            App.OSM_ShowLayer = (sender as MenuItem).IsChecked ? 1 : 0;
        }
        /// <summary>
        /// Starts generating the OpenStreetMap layer for the clicked item, using the domain value
        /// stored in its Tag.
        /// </summary>
        private void OpenStreetMapItem_Click(object sender, RoutedEventArgs e)
        {
            OpenStreetMap.BeginLayerGeneration((sender as MenuItem).Tag.ToString());
        }


        /// <summary>
        /// Each of these setting handlers writes the flag and then calls Renderer.RerenderAll, so
        /// every surface shows the change at once. The distance-scale and cities flags are also
        /// saved through WriteGeneralSettings.
        /// </summary>
        private void RenderDistanceScale_Unchecked(object sender, RoutedEventArgs e)
        {
            App.ShowDistanceScale = 0;
            App.WriteGeneralSettings();
            Renderer.RerenderAll();
        }

        private void RenderDistanceScale_Checked(object sender, RoutedEventArgs e)
        {
            App.ShowDistanceScale = 1;
            App.WriteGeneralSettings();
            Renderer.RerenderAll();
        }

        private void Placemarks_Unchecked(object sender, RoutedEventArgs e)
        {
            // The placemark flag is only changed in memory here; it is not written to the general
            // settings.
            Placemark.Render = false;
            Renderer.RerenderAll();
        }

        private void Placemarks_Checked(object sender, RoutedEventArgs e)
        {
            Placemark.Render = true;
            Renderer.RerenderAll();
        }

        private void CitiesTowns_Unchecked(object sender, RoutedEventArgs e)
        {
            App.ShowCities = 0;
            App.WriteGeneralSettings();
            Renderer.RerenderAll();
        }

        private void CitiesTowns_Checked(object sender, RoutedEventArgs e)
        {
            App.ShowCities = 1;
            App.WriteGeneralSettings();
            Renderer.RerenderAll();
        }

        private void CitiesTowns_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {

        }

        private void GISLayerShowHide_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Stores the item the pointer last entered. GISLayerShowHide_PreviewMouseUp compares
        /// against it to ignore presses meant for another item.
        /// </summary>
        private void GISLayer_MouseEnter(object sender, MouseEventArgs e)
        {
            MousedGISItem = sender as MenuItem;
        }

        /// <summary>
        /// The Tag is tested against three model types in turn, and the first match toggles that
        /// item and returns. The GIS items are not IsCheckable, so the check mark is flipped by
        /// hand and copied into Render. Setting e.Handled stops the press from being routed any
        /// further. If the Tag matches none of the types, or the item is not MousedGISItem, nothing
        /// changes.
        /// </summary>
        private void GISLayerShowHide_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            MenuItem mi = sender as MenuItem;

            GISLayerMetadata lm = mi.Tag as GISLayerMetadata;
            if (lm != null)
            {
                if (mi == MousedGISItem)
                {
                    mi.IsChecked = !mi.IsChecked;
                    lm.Render = mi.IsChecked;
                    Rendering.Renderer.RerenderAll();
                    // Layer-level visibility is saved right away through SaveGISLayerSettings.
                    Geographer.SaveGISLayerSettings();
                    e.Handled = true;
                    return;
                }
            }

            ShapefileMetadata sm = mi.Tag as ShapefileMetadata;
            if (sm != null)
            {
                if (mi == MousedGISItem)
                {
                    mi.IsChecked = !mi.IsChecked;
                    sm.Render = mi.IsChecked;
                    Rendering.Renderer.RerenderAll();
                    // Shapefile changes are first marked as uncommitted on the metadata, then
                    // TriggerShapefileMetadataSave is asked to save them.
                    sm.UncommittedChanges = true;
                    Geographer.TriggerShapefileMetadataSave();
                    e.Handled = true;
                    return;
                }
            }

            FeatureLayerMetadata fm = mi.Tag as FeatureLayerMetadata;
            if (fm != null)
            {
                if (mi == MousedGISItem)
                {
                    mi.IsChecked = !mi.IsChecked;
                    fm.Render = mi.IsChecked;
                    Rendering.Renderer.RerenderAll();
                    // A feature layer marks its owning shapefile metadata (fm.sm) as uncommitted,
                    // because the save works on shapefile metadata.
                    fm.sm.UncommittedChanges = true;
                    Geographer.TriggerShapefileMetadataSave();
                    e.Handled = true;
                    return;
                }
            }
        }

        /////////////////////////////////////////////////////////////////////////////
        /// Data source menu
        /// /////////////////////////////////////////////////////////////////////////

        private void DataMenu_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        private void IAState_SelectSite_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the site-selection window as a modal dialog.
            winIAState.ShowDialog();
        }

        private void GOES_CreateLiveSeries_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {            
            // Works as a toggle for the source, sector and product last hovered in the menu. All
            // three must have been set by the MouseEnter handlers below. They are joined with
            // single spaces into the short name that is looked up in the live series dictionary.
            if (LiveDataSource != null && LiveDataSector != null && LiveDataProduct != null)
            {
                LiveDataSeries ds = DataManager.GetDataseriesByShortname(LiveDataSource + " " + LiveDataSector + " " + LiveDataProduct, DataManager.LiveDataSeriesDict) as LiveDataSeries;
                if (ds != null)
                {
                    // If the selected binding belongs to the series being removed, it is cleared
                    // first, so the selection does not point at a removed series.
                    if (DataManager.GetSelectedDataBinding() != null && DataManager.GetSelectedDataBinding().GetDataSeries() == ds)
                    {
                        DataManager.SetSelectedDataBinding(null);
                    }
                    DataManager.RemoveDataSeries(ds);                    
                    return;
                }
                else 
                {
                    // A new series gets its first binding attached to every visible render surface
                    // that has no binding yet. That binding is also selected, but only when no
                    // binding is selected already.
                    DataSeries sds = DataManager.CreateAWSGOESLiveDataSeries(LiveDataSource, LiveDataSector, LiveDataProduct, this);
                    var g = Renderer.RenderSurfaces.Where(x => x.control.IsVisible && x.dataBinding == null).ToList();
                    if (g.Count > 0) g.ForEach(x => x.SetDataBinding(sds.Bindings[0]));
                    if (DataManager.GetSelectedDataBinding() == null) DataManager.SetSelectedDataBinding(sds.Bindings[0]);
                }
            }
        }
        /// <summary>
        /// These three handlers record the hovered item's Tag as a string. Items without a Tag
        /// leave the earlier value in place, so whatever was hovered last is what
        /// GOES_CreateLiveSeries uses.
        /// </summary>
        private void DataMenu_Source_MouseEnter(object sender, MouseEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            if (mi.Tag != null) LiveDataSource = mi.Tag.ToString();
            e.Handled = true;
        }
        private void DataMenu_GOESSector_MouseEnter(object sender, MouseEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            if (mi.Tag != null) LiveDataSector = mi.Tag.ToString();
            e.Handled = true;
        }
        private void DataMenu_GOESProduct_MouseEnter(object sender, MouseEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            if (mi.Tag != null) LiveDataProduct = mi.Tag.ToString();
            e.Handled = true;
        }

        /// ////////////////////////////////////////////////////////////////////////
        /// Looper controls
        /// ////////////////////////////////////////////////////////////////////////
        public void UpdateLooperControls()
        {
            // Refreshes the looper panel from the selected binding: the name, the cursor time
            // label, the slider position and the play/pause glyph. The time and slider are updated
            // only when the start time's tick count is above 1000.
            DataBinding db = DataManager.GetSelectedDataBinding();
            if (db != null)
            {                
                lblDBNameLooper.Content = db.Name;

                if (db.DataLooper.DataStart.Ticks > 1000)
                {
                    UpdateLooperLabel();     
                    // This is the cursor's fraction of the data span. For example, a start of
                    // 12:00, a cursor at 12:30 and a 1 h duration give 0.5. A zero duration gives
                    // NaN, or infinity with the cursor after the start; both are skipped.
                    double pos = (db.DataLooper.CursorTime - db.DataLooper.DataStart).TotalSeconds / db.DataLooper.DataDuration.TotalSeconds;
                    // The slider is not moved while SliderDrag is set, so the thumb does not jump
                    // under the user's pointer during a drag.
                    if (!Double.IsNaN(pos) && !Double.IsInfinity(pos) && !SliderDrag) sldLooper.Value = pos;                
                }
                // While looping, the two rectangles are shown and the polygon is hidden; otherwise
                // the polygon is shown and the rectangles are hidden.
                if (db.DataLooper.isLooping)
                {
                    polyPlayPause.Visibility = Visibility.Hidden;
                    rectAPlayPause.Visibility = Visibility.Visible;
                    rectBPlayPause.Visibility = Visibility.Visible;
                }
                else
                {
                    polyPlayPause.Visibility = Visibility.Visible;
                    rectAPlayPause.Visibility = Visibility.Hidden;
                    rectBPlayPause.Visibility = Visibility.Hidden;
                }

            }
            else
            {
                // With no selected binding, both looper labels are blanked.
                lblDBNameLooper.Content = "";
                lblLooperTime.Content = "";
            }
        }
        
        public void UpdateLooperLabel()
        {
            DataBinding db = DataManager.GetSelectedDataBinding();
            if (db != null)
            {
                lblDBNameLooper.Content = db.Name;

                if (db.DataLooper.DataStart.Ticks > 1000)
                {                    
                    // The cursor time is shown as year/month/day with a 24-hour clock and seconds.
                    lblLooperTime.Content = db.DataLooper.CursorTime.ToString("yyyy/MM/dd HH:mm:ss");
                }
            }            
        }

        private void sldLooper_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {            
            // The mouse is captured so that move and up events still reach the slider when the
            // pointer leaves it. The looper is suspended so it does not move the cursor during the
            // drag.
            sldLooper.CaptureMouse();
            double mouseX = e.GetPosition(sldLooper).X;
            DataBinding db = DataManager.GetSelectedDataBinding();

            if (db != null)
            {
                Looper lv = db.DataLooper;
                lv.Suspend = true;
                // The track is taken as inset 4 pixels on each side. For example, with a width of
                // 208, mouseX 104 gives 100/200 = 0.5, and mouseX 2 gives a negative value that is
                // clamped to 0.
                double newPosition = (mouseX - 4) / (sldLooper.ActualWidth - 8);
                if (newPosition < 0) newPosition = 0;
                if (newPosition > 1) newPosition = 1;
                // The fraction is turned back into a time. With a 1 h duration and 0.5, the new
                // time is the start plus 1800 s.
                DateTime newTime = lv.DataStart.AddSeconds(lv.DataDuration.TotalSeconds * newPosition);
                lv.SetCursorTime(newTime, false);
                // The slider value is set before ValueChanged is attached at the end of this
                // method, so this first value does not trigger sldLooper_ValueChanged.
                sldLooper.Value = newPosition;
                SliderDrag = true;
                foreach (BasicLocationSet dblv in BasicLocationSet.All)
                { 
                    dblv.SetSelected(newTime);
                }
                // If LoopMovement gives a position for this time, the first render surface's
                // viewport is moved there. Elements 1, 0 and 2 are passed in that order.
                double[] Coords = LoopMovement.GetPosition(newTime);
                if (Coords != null) 
                { 
                    RenderSurfaces[0].viewport.GeoVP.SetLocation(Coords[1], Coords[0], Coords[2]);
                }
            }

            sldLooper.ValueChanged += new RoutedPropertyChangedEventHandler<double>(sldLooper_ValueChanged);
        }

        /// <summary>
        /// Handles moves only while SliderDrag is set. It uses the same 4-pixel inset and clamping
        /// as the press handler, but it does not set the cursor time itself. Setting
        /// sldLooper.Value fires sldLooper_ValueChanged, which is attached during the drag and
        /// moves the looper cursor whenever the value changes.
        /// </summary>
        private void sldLooper_MouseMove(object sender, MouseEventArgs e)
        {
            DataBinding db = DataManager.GetSelectedDataBinding();

            if (db != null)
            {                
                if (SliderDrag)
                {
                    Looper lv = db.DataLooper;                    
                    double mouseX = e.GetPosition(sldLooper).X;
                    double newPosition = (mouseX - 4) / (sldLooper.ActualWidth - 8);
                    if (newPosition < 0) newPosition = 0;
                    if (newPosition > 1) newPosition = 1;                    
                    DateTime newTime = lv.DataStart.AddSeconds(lv.DataDuration.TotalSeconds * newPosition);
                    sldLooper.Value = newPosition;                    
                    foreach (BasicLocationSet dblv in BasicLocationSet.All)
                    {
                        dblv.SetSelected(newTime);
                    }
                    double[] Coords = LoopMovement.GetPosition(newTime);
                    if (Coords != null)
                    {
                        RenderSurfaces[0].viewport.GeoVP.SetLocation(Coords[1], Coords[0], Coords[2]);
                        
                    }
                    // A full rerender follows each move so the surfaces show the new time while
                    // dragging.
                    Renderer.RerenderAll();
                }
            }
        }

        private void sldLooper_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Ends the drag and releases the capture taken on press. The handler is detached with
            // a new delegate, which still removes it because delegates with the same target and
            // method compare equal. This keeps one ValueChanged subscription per press and
            // release.
            SliderDrag = false;
            sldLooper.ReleaseMouseCapture();
            sldLooper.ValueChanged -= new RoutedPropertyChangedEventHandler<double>(sldLooper_ValueChanged);
            DataBinding db = DataManager.GetSelectedDataBinding();
            if (db != null)
            {
                // The looper resumes only if a binding is still selected. A binding that was
                // selected on press but not on release stays suspended.
                db.DataLooper.Suspend = false;
            }
        }

        private void sldLooper_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            DataBinding db = DataManager.GetSelectedDataBinding();

            if (db != null)
            {
                Looper lv = db.DataLooper;
                // Maps the slider's 0–1 value onto the data span and moves the cursor there.
                // UpdateLooperControls then refreshes the labels; it leaves the slider alone
                // because SliderDrag is set.
                DateTime newTime = lv.DataStart.AddSeconds(lv.DataDuration.TotalSeconds * sldLooper.Value);
                lv.SetCursorTime(newTime, false);                
                UpdateLooperControls();
            }
        }

        ////////////////////////////////////////////////////////////////
        /// Perusal
        ////////////////////////////////////////////////////////////////

        private void mi_PeruseDORADE_Click(object sender, MouseButtonEventArgs e)
        {
            // Uses the Windows Forms folder picker; a series is created only when the dialog
            // returns OK.
            System.Windows.Forms.FolderBrowserDialog win = new System.Windows.Forms.FolderBrowserDialog();
            if (win.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                DataManager.CreateDORADEPerusalDataSeries(win.SelectedPath, this);
            }
        }


        private void lbPerusal_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataBinding db = DataManager.GetSelectedDataBinding();
            PerusalDataBinding pdb = db as PerusalDataBinding;

            // For a perusal binding, the list index picks the file to load, with -1 (no selection)
            // treated as file 0. Other bindings get the index as is, including -1.
            int v = lbPerusal.SelectedIndex;
            if (db != null)
            {
                if (pdb != null)
                {
                    PerusalDataSeries ds = pdb.GetDataSeries() as PerusalDataSeries;                    

                    if (v == -1) v = 0;
                    ds.RequestedFile = v;
                    ds.UpdateLoadedFile();
                }
                else
                {
                    db.SelectByIndex(v);
                }
            }
            else
            {
                // With no selected binding, the perusal tab is hidden and emptied.
                tabPerusal.Visibility = Visibility.Hidden;
                lblPerusalBinding.Content = "";
                lbPerusal.Items.Clear();
            }
        }

        public void UpdatePerusalControls()
        {
            // Fills the perusal list from the selected binding and selects the current entry: the
            // requested file for a perusal binding, or the selected dataset's index otherwise.
            // SelectedIndex stays -1 when neither applies, which leaves nothing selected.
            DataBinding db = DataManager.GetSelectedDataBinding();
            PerusalDataBinding pdb = db as PerusalDataBinding;

            if (db != null)
            {                
                tabPerusal.Visibility = Visibility.Visible;
                lblPerusalBinding.Content = db.Name;

                List<string> PerusalItems = db.GetPerusalItems();
                // The selection handler is detached while the list is cleared and refilled, and
                // while SelectedIndex is set. Otherwise those changes would call
                // lbPerusal_SelectionChanged and send an index back to the series. It is attached
                // again afterwards.
                lbPerusal.SelectionChanged -= lbPerusal_SelectionChanged;
                lbPerusal.Items.Clear();
                foreach (String s in PerusalItems) lbPerusal.Items.Add(s);
                int SelectedIndex = -1;
                if (pdb != null)
                {
                    PerusalDataSeries ds = pdb.GetDataSeries() as PerusalDataSeries;

                    SelectedIndex = ds.RequestedFile;
                }
                else if (db.GetSelectedDataset() != null)
                {
                    SelectedIndex = db.GetSelectedDataset().Index;
                }

                lbPerusal.SelectedIndex = SelectedIndex;
                lbPerusal.SelectionChanged += lbPerusal_SelectionChanged;
            }
            else
            {
                tabPerusal.Visibility = Visibility.Hidden;
                // With no binding, the perusal tab is hidden and the upper-right tabs switch to
                // index 0, away from the hidden tab.
                tabsUpperRight.SelectedIndex = 0;
                lblPerusalBinding.Content = "";
                lbPerusal.Items.Clear();
            }
        }

        private void ManageDataSourcesMenuItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Sets the data sources window to stay on top, then shows it modally.
            DataSourceManager.winDataSources.Topmost = true;
            DataSourceManager.winDataSources.ShowDialog();
        }
    }
}
