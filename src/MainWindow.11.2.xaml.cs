/*
 * Builds and handles the main window's GIS context menu, the live GOES data-series menu, the
 * time-looper slider and the perusal list. The GIS menu is rebuilt from scratch on each click of
 * its label from the Geographer layers with their shapefiles and feature layers, the OpenStreetMap
 * domains and a set of display toggles. Most toggles write an App setting or a Render flag and
 * then call Renderer.RerenderAll. The live-data handlers record source, sector and product as the
 * pointer enters each submenu item, and a later click adds or removes the matching series. The
 * slider handlers share SliderDrag and the looper's Suspend flag across press, move and release,
 * with ValueChanged attached only between press and release.
 */
using Cudafy;
using Cudafy.Host;

using Microsoft.Win32;

using GURU;
using GURU.Core;
using GURU2.Data;
using GURU2.Data.Datasets;
using GURU2.GIS;
using GURU2.Rendering;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Point = System.Windows.Point;

namespace GURU2
{
    public partial class MainWindow : Window, GURUApplication
    {
        /// <summary>
        /// Clears and refills the label's context menu on every mouse-up, so each item shows the
        /// current layer and setting state and repeated clicks don't pile up duplicate items. The
        /// sender must be a Label with a ContextMenu, since the as-cast gives null otherwise and
        /// reading ContextMenu from it throws.
        /// </summary>
        private void GISMenu_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            ContextMenu mnuData = (sender as Label).ContextMenu;
            mnuData.Items.Clear();

            if (Geographer.GISLayers.Count > 0)
            {
                // Three levels are built: one item per GIS layer, a child per shapefile in it, and
                // a grandchild per feature layer in that shapefile. Each Tag holds the metadata
                // object, so the shared show/hide handler can tell by type which level was
                // pressed.
                for(int i=0; i< Geographer.GISLayers.Count; i++)
                {

                    var item = new MenuItem();
                    item.Header = Geographer.GISLayers[i].Name;
                    // StaysOpenOnClick keeps the menu open so several layers can be toggled in one
                    // visit. IsChecked is set from Render without IsCheckable, so the item never
                    // flips its own check mark and the show/hide handler flips it by hand.
                    item.StaysOpenOnClick = true;
                    item.IsChecked = Geographer.GISLayers[i].Render;
                    item.Tag = Geographer.GISLayers[i];
                    // MouseEnter records the item under the pointer, and the show/hide handler
                    // acts only on that item. As the preview event passes through the items that
                    // contain the pressed one, their handlers see a different sender and do
                    // nothing, so only one level toggles.
                    item.MouseEnter += GISLayer_MouseEnter;
                    item.PreviewMouseDown += GISLayerShowHide_PreviewMouseUp;
                    mnuData.Items.Add(item);

                    for(int s=0; s < Geographer.GISLayers[i].SHPMetadata.Count; s++)
                    {
                        ShapefileMetadata sm = Geographer.GISLayers[i].SHPMetadata[s];
                        var itemSHP = new MenuItem();
                        itemSHP.Header = sm.Name;
                        itemSHP.StaysOpenOnClick = true;
                        itemSHP.IsChecked = sm.Render;
                        itemSHP.Tag = sm;
                        itemSHP.PreviewMouseDown += GISLayerShowHide_PreviewMouseUp;
                        itemSHP.MouseEnter += GISLayer_MouseEnter;
                        item.Items.Add(itemSHP);

                        for (int f = 0; f < sm.FeatureLayers.Count; f++)
                        {
                            FeatureLayerMetadata flm = sm.FeatureLayers[f];
                            var itemSHPF = new MenuItem();
                            itemSHPF.Header = flm.Name;
                            itemSHPF.StaysOpenOnClick = true;
                            itemSHPF.IsChecked = flm.Render;
                            itemSHPF.Tag = flm;
                            itemSHPF.PreviewMouseDown += GISLayerShowHide_PreviewMouseUp;
                            itemSHPF.MouseEnter += GISLayer_MouseEnter;
                            itemSHP.Items.Add(itemSHPF);
                        }
                    }
                }
            }
            else
            {
                // With no layers, a single disabled placeholder takes the place of the list, and
                // the remaining items are added in either case.
                MenuItem item = new MenuItem();
                item.Header = "No GIS Layers";
                item.IsEnabled = false;
                mnuData.Items.Add(item);
            }
            mnuData.Items.Add(new Separator());

            var itemMSF = new MenuItem();
            itemMSF.Header = "Manage GIS Layers";
            itemMSF.PreviewMouseUp += ManageShapefiles_PreviewMouseUp;
            mnuData.Items.Add(itemMSF);

            var mnuOpenStreetMap = new MenuItem();
            mnuOpenStreetMap.Header = "OpenStreetMap";

            var mnuOSMShow = new MenuItem();
            mnuOSMShow.Header = "Show";
            mnuOSMShow.IsCheckable = true;
            // OSM_ShowLayer is an integer flag, and any positive value shows as checked. Checked
            // and Unchecked both go to one handler that reads the new IsChecked state.
            mnuOSMShow.IsChecked = App.OSM_ShowLayer > 0;
            mnuOSMShow.Checked += ShowOpenStreetMap_CheckChanged;
            mnuOSMShow.Unchecked += ShowOpenStreetMap_CheckChanged;
            mnuOpenStreetMap.Items.Add(mnuOSMShow);

            var mnuOSMClear = new MenuItem();
            mnuOSMClear.Header = "Clear";
            mnuOSMClear.Click += ClearOpenStreetMap_Click;
            mnuOpenStreetMap.Items.Add(mnuOSMClear);

            mnuOpenStreetMap.Items.Add(new Separator());
            // Domains is tested for null as well as for being empty. Each key becomes an item
            // whose Tag holds that key's dictionary value, which the click handler passes on as a
            // string.
            if (OpenStreetMap.Domains != null && OpenStreetMap.Domains.Count > 0)
            {
                string[] keys = OpenStreetMap.Domains.Keys.ToArray();
                foreach (string key in keys)
                {
                    var mnuDomainItem = new MenuItem();
                    mnuDomainItem.Header = key;
                    mnuDomainItem.Click += OpenStreetMapItem_Click;
                    mnuDomainItem.Tag = OpenStreetMap.Domains[key];
                    mnuOpenStreetMap.Items.Add(mnuDomainItem);
                }
            }
            else
            {
                var mnuNoOpenStreetMaps = new MenuItem();
                mnuNoOpenStreetMaps.Header = "no layers";
                mnuNoOpenStreetMaps.IsEnabled = false;
                mnuOpenStreetMap.Items.Add(mnuNoOpenStreetMaps);
            }

            mnuData.Items.Add(mnuOpenStreetMap);
            

            mnuData.Items.Add(new Separator());

            var mnuPlacemarks = new MenuItem();
            mnuPlacemarks.Header = "Placemarks";
            mnuPlacemarks.IsCheckable = true;
            mnuPlacemarks.IsEnabled = true;
            mnuPlacemarks.StaysOpenOnClick = true;
            // Placemark visibility lives in the static Placemark.Render, and its handlers don't
            // write it to the general settings the way the cities and scale toggles do.
            mnuPlacemarks.IsChecked = Placemark.Render;
            mnuPlacemarks.Checked += Placemarks_Checked;
            mnuPlacemarks.Unchecked += Placemarks_Unchecked;
            mnuData.Items.Add(mnuPlacemarks);

            var mnuCitiesTowns = new MenuItem();
            mnuCitiesTowns.Header = "Cities and Towns";
            mnuCitiesTowns.IsCheckable = true;
            mnuCitiesTowns.IsEnabled = true;
            mnuCitiesTowns.StaysOpenOnClick = true;
            mnuCitiesTowns.IsChecked = (App.ShowCities > 0);
            mnuCitiesTowns.Checked += CitiesTowns_Checked;
            mnuCitiesTowns.Unchecked += CitiesTowns_Unchecked;
            mnuData.Items.Add(mnuCitiesTowns);

            mnuData.Items.Add(new Separator());

            var mnuManageGIS = new MenuItem();
            mnuManageGIS.Header = "Manage Places";
            mnuManageGIS.PreviewMouseUp += ManagePlacemarks_PreviewMouseUp;
            mnuData.Items.Add(mnuManageGIS);

            mnuData.Items.Add(new Separator());
            var mnuRenderDistanceScale = new MenuItem();
            mnuRenderDistanceScale.Header = "Distance Scale";
            mnuRenderDistanceScale.IsCheckable = true;
            mnuRenderDistanceScale.IsEnabled = true;
            mnuRenderDistanceScale.StaysOpenOnClick = true;
            mnuRenderDistanceScale.IsChecked = (App.ShowDistanceScale > 0);
            mnuRenderDistanceScale.Checked += RenderDistanceScale_Checked;
            mnuRenderDistanceScale.Unchecked += RenderDistanceScale_Unchecked;
            mnuData.Items.Add(mnuRenderDistanceScale);

            // Scale Type is neither checkable nor enabled, so it only groups its children, and
            // WPF's inherited IsEnabled leaves Ticks and Bar disabled as well. Ticks starts
            // checked and Bar unchecked whatever the stored settings are.
            var mnuScaleType = new MenuItem();
            mnuScaleType.Header = "Scale Type";
            mnuScaleType.IsCheckable = false;
            mnuScaleType.IsEnabled = false;
            mnuScaleType.StaysOpenOnClick = true;
            mnuScaleType.Checked += RenderDistanceScale_Checked;
            mnuScaleType.Unchecked += RenderDistanceScale_Unchecked;

            var mnuScaleTypeTicks = new MenuItem();
            mnuScaleTypeTicks.Header = "Ticks";
            mnuScaleTypeTicks.IsCheckable = true;
            mnuScaleTypeTicks.IsEnabled = true;
            mnuScaleTypeTicks.StaysOpenOnClick = true;
            mnuScaleTypeTicks.IsChecked = true;
            mnuScaleTypeTicks.Checked += RenderDistanceScale_Checked;
            mnuScaleTypeTicks.Unchecked += RenderDistanceScale_Unchecked;
            mnuScaleType.Items.Add(mnuScaleTypeTicks);
            var mnuScaleTypeBar = new MenuItem();
            mnuScaleTypeBar.Header = "Bar";
            mnuScaleTypeBar.IsCheckable = true;
            mnuScaleTypeBar.IsEnabled = true;
            mnuScaleTypeBar.StaysOpenOnClick = true;
            mnuScaleTypeBar.IsChecked = false;
            mnuScaleTypeBar.Checked += RenderDistanceScale_Checked;
            mnuScaleTypeBar.Unchecked += RenderDistanceScale_Unchecked;
            mnuScaleType.Items.Add(mnuScaleTypeBar);
            mnuData.Items.Add(mnuScaleType);

            
            // The menu is opened in code and anchored below the label, so the mouse-up that ran
            // this handler is what shows it.
            mnuData.IsEnabled = true;
            mnuData.PlacementTarget = sender as Label;
            mnuData.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            mnuData.IsOpen = true;

            
        }

        private void ClearOpenStreetMap_Click(object sender, RoutedEventArgs e)
        {
            OpenStreetMap.Clear();
        }

        private void ShowOpenStreetMap_CheckChanged(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing it with true maps both null and false to
            // 0. This handler does not persist the value and does not request a rerender.
            App.OSM_ShowLayer = (((sender as MenuItem).IsChecked) == true) ? 1 : 0;  
        }

        private void OpenStreetMapItem_Click(object sender, RoutedEventArgs e)
        {
            // The Tag holds the value stored under the clicked domain key. It must be non-null
            // because ToString is called on it to get the argument for layer generation.
            OpenStreetMap.BeginLayerGeneration((sender as MenuItem).Tag.ToString());
        }

        private void RenderDistanceScale_Unchecked(object sender, RoutedEventArgs e)
        {
            // Each toggle sets the flag, writes it with WriteGeneralSettings so it survives a
            // restart, and then rerenders so the change shows at once.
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
            // Only the static flag changes here, followed by a rerender, and nothing is written to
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
            // Same pattern as the distance-scale toggles: set ShowCities, persist, rerender.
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
        private void GISLayer_MouseEnter(object sender, MouseEventArgs e)
        {
            // MousedGISItem is the window field that the show/hide handler compares against. A
            // sender that isn't a MenuItem stores null.
            MousedGISItem = sender as System.Windows.Controls.MenuItem;
        }

        /// <summary>
        /// Finds the item's level by trying its Tag as each metadata type, and the first branch
        /// that matches wins. The pressed item must also be the one last entered, and setting
        /// e.Handled stops the event from routing any further.
        /// </summary>
        private void GISLayerShowHide_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            var mnuSender = (sender as System.Windows.Controls.MenuItem);
            GISLayerMetadata lm = mnuSender.Tag as GISLayerMetadata;
            ShapefileMetadata sm = mnuSender.Tag as ShapefileMetadata;
            FeatureLayerMetadata flm = mnuSender.Tag as FeatureLayerMetadata;
            if (lm != null && mnuSender == MousedGISItem)
            {
                mnuSender.IsChecked = !mnuSender.IsChecked;
                // For a GIS layer, the new flag is saved straight away with SaveGISLayerSettings.
                lm.Render = mnuSender.IsChecked;
                Renderer.RerenderAll();
                Geographer.SaveGISLayerSettings();
                e.Handled = true;
            }
            else if(sm != null && mnuSender == MousedGISItem)
            {
                mnuSender.IsChecked = !mnuSender.IsChecked;
                sm.Render = mnuSender.IsChecked;
                Renderer.RerenderAll();
                // For shapefiles and feature layers, UncommittedChanges is set first (on sm, or on
                // flm.sm for a feature layer) and only then is TriggerShapefileMetadataSave
                // called.
                sm.UncommittedChanges = true;
                Geographer.TriggerShapefileMetadataSave();
                e.Handled = true;
            }
            else if (flm != null && mnuSender == MousedGISItem)
            {
                mnuSender.IsChecked = !mnuSender.IsChecked;
                flm.Render = mnuSender.IsChecked;
                Renderer.RerenderAll();
                flm.sm.UncommittedChanges = true;
                Geographer.TriggerShapefileMetadataSave();
                e.Handled = true;
            }
        }

        private void DataMenu_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            
        }

        private void IAState_SelectSite_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // ShowDialog is modal and blocks until winIAState is closed.
            winIAState.ShowDialog();
        }
        private void GOES_CreateLiveSeries_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Acts as a toggle on the series named by the three live-data fields joined with
            // spaces. With source "A", sector "B" and product "C", the short name looked up is "A
            // B C": if it exists in LiveDataSeriesDict it is removed, and otherwise it is created.
            // Nothing happens until all three fields have been set by the MouseEnter handlers.
            if (LiveDataSource != null && LiveDataSector != null && LiveDataProduct != null)
            {
                string name = LiveDataSource + " " + LiveDataSector + " " + LiveDataProduct;
                LiveDataSeries et = DataManager.GetDataseriesByShortname(LiveDataSource + " " + LiveDataSector + " " + LiveDataProduct, DataManager.LiveDataSeriesDict) as LiveDataSeries;
                if (et != null)
                {
                    // The selection is cleared first when the selected binding belongs to this
                    // series, so after removal it doesn't refer to a series that is gone.
                    if (DataManager.GetSelectedDataBinding() != null && DataManager.GetSelectedDataBinding().GetDataSeries() == et)
                        DataManager.SetSelectedDataBinding(null);
                    DataManager.RemoveDataSeries(et);
                }
                else
                {
                    // The new series' first binding goes to every visible render surface that has
                    // no binding. It becomes the selected binding only when nothing is selected,
                    // so an existing selection is kept, and Bindings must hold at least one entry.
                    DataSeries sds = DataManager.CreateAWSGOESLiveDataSeries(LiveDataSource, LiveDataSector, LiveDataProduct, this);
                    // check to see if any renderers need a default volume selected
                    var renderSurfa = Renderer.RenderSurfaces.Where(x=>x.control.IsVisible && x.dataBinding == null).ToList();
                    if(renderSurfa.Count > 0)
                    {
                        renderSurfa.ForEach(x => x.SetDataBinding(sds.Bindings[0]));
                    }
                    if (DataManager.GetSelectedDataBinding() == null)
                    {
                        DataManager.SetSelectedDataBinding(sds.Bindings[0]);
                    }
                }
            }
        }

        private void DataMenu_Source_MouseEnter(object sender, MouseEventArgs e)
        {
            // The source, sector and product handlers each copy the hovered item's Tag text into a
            // field. Moving down the nested menus therefore builds up the choice that the create
            // click reads, and items without a Tag leave the field as it was.
            var mnuSender = (sender as System.Windows.Controls.MenuItem);
            if (mnuSender.Tag != null)
            {
                LiveDataSource = mnuSender.Tag.ToString();
            }
            e.Handled = true;
        }
        private void DataMenu_GOESSector_MouseEnter(object sender, MouseEventArgs e)
        {
            var mnuSender = (sender as System.Windows.Controls.MenuItem);
            if (mnuSender.Tag != null)
            {
                LiveDataSector = mnuSender.Tag.ToString();
            }
            e.Handled = true;
        }
        
        private void DataMenu_GOESProduct_MouseEnter(object sender, MouseEventArgs e)
        {
            var mnuSender = (sender as System.Windows.Controls.MenuItem);
            if (mnuSender.Tag != null)
            {
                LiveDataProduct = mnuSender.Tag.ToString();
            }
            e.Handled = true;
        }

        #region design controls
        public void UpdateLooperControls()
        {
            // Refreshes the looper panel from the selected binding: name, time label, slider
            // position and play/pause shapes. With nothing selected, both labels are blanked, but
            // the slider and the shapes keep their last state.
            var db = DataManager.GetSelectedDataBinding(); // data system selected binding
            if (db != null)
            {
                lblDBNameLooper.Content = db.Name;
                // When DataStart has 1000 ticks or fewer, the time label and slider are not
                // touched, though the name and the play/pause shapes are still updated.
                if (db.DataLooper.DataStart.Ticks > 1000)
                {
                    UpdateLooperLabel();
                    var looper_slider = db.DataLooper.CursorTime - db.DataLooper.DataStart;
                    // This is the fraction of the loop elapsed. For example, a 60-minute loop with
                    // the cursor 15 minutes in gives 900 / 3600 = 0.25. A zero duration yields
                    // NaN or infinity, which is skipped. The slider is also left alone while the
                    // user drags it.
                    double becv = looper_slider.TotalSeconds / db.DataLooper.DataDuration.TotalSeconds;
                    if (!Double.IsNaN(becv) && !Double.IsInfinity(becv) && !SliderDrag)
                        sldLooper.Value = becv;
                }
                // While looping, the two rectangles are shown and the polygon hidden. When stopped
                // it is the reverse.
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
                lblDBNameLooper.Content = "";
                lblLooperTime.Content = "";
            }
        }

        public void UpdateLooperLabel()
        {
            // Updates only the name and the cursor-time label, which uses a fixed year/month/day
            // 24-hour format. When DataStart has 1000 ticks or fewer, the time label keeps its
            // previous text.
            var db = DataManager.GetSelectedDataBinding(); // data system selected binding
            if (db != null)
            {
                lblDBNameLooper.Content = db.Name;
                if (db.DataLooper.DataStart.Ticks > 1000)
                {
                    lblLooperTime.Content = db.DataLooper.CursorTime.ToString("yyyy/MM/dd HH:mm:ss");
                }
            }
        }
        #endregion

        #region Perusal

        private void sldLooper_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Starts a drag. Capturing the mouse means moves and the release still reach the
            // slider after the pointer leaves it. Suspend is set so the looper doesn't move the
            // cursor during the drag, and the cursor then jumps to the pressed spot.
            sldLooper.CaptureMouse();
            double x = e.GetPosition(sldLooper).X;
            var db = DataManager.GetSelectedDataBinding();
            if (db != null)
            {
                var looper = db.DataLooper;
                looper.Suspend = true;

                // The pixel x becomes a fraction by subtracting 4 from x and 8 from the width, and
                // the result is clamped to 0–1. With ActualWidth 208, x 108 gives 104 / 200 =
                // 0.52, and x 2 gives a negative value clamped to 0. The cursor time is DataStart
                // plus that fraction of DataDuration, so 0.52 of a 60-minute loop is 31.2 minutes
                // in.
                double val = ((x - 4) / (sldLooper.ActualWidth - 8));
                if (val < 0) val = 0;
                if (val > 1) val = 1;

                var move_time = looper.DataStart.AddSeconds(looper.DataDuration.TotalSeconds * val);
                looper.SetCursorTime(move_time, false);
                sldLooper.Value = val;
                // SliderDrag gates the move handler and keeps UpdateLooperControls from
                // overwriting the slider mid-drag. Every location set is moved to the same time,
                // and when LoopMovement has a position for that time, the first render surface's
                // view is moved to it.
                SliderDrag = true;
                foreach (var set in BasicLocationSet.All)
                    set.SetSelected(move_time);

                var position = Utilities.LoopMovement.GetPosition(move_time);
                if (position != null)
                    RenderSurfaces[0].viewport.GeoVP.SetLocation(position[1], position[0], position[2]);
            }
            // ValueChanged is attached here and detached on release. Slider updates that
            // UpdateLooperControls makes outside a drag therefore don't feed back into
            // SetCursorTime.
            sldLooper.ValueChanged += sldLooper_ValueChanged;
        }
        private void sldLooper_MouseMove(object sender, MouseEventArgs e)
        {
            // Repeats the press mapping for every move while dragging. Setting Value fires
            // ValueChanged, which moves the cursor time and refreshes the panel, and then
            // everything is rerendered.
            var db = DataManager.GetSelectedDataBinding();
            if (db != null && SliderDrag)
            {
                var looper = db.DataLooper;

                double x = e.GetPosition(sldLooper).X;

                double val = ((x - 4) / (sldLooper.ActualWidth - 8));
                if (val < 0) val = 0;
                if (val > 1) val = 1;

                var move_time = looper.DataStart.AddSeconds(looper.DataDuration.TotalSeconds * val);
                sldLooper.Value = val;
                foreach (var set in BasicLocationSet.All)
                    set.SetSelected(move_time);

                var position = Utilities.LoopMovement.GetPosition(move_time);
                if (position != null)
                    RenderSurfaces[0].viewport.GeoVP.SetLocation(position[1], position[0], position[2]);

                Renderer.RerenderAll();
            }
        }

        private void sldLooper_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Ends the drag in reverse order of the press: clear the flag, release capture, detach
            // ValueChanged and resume the looper. Suspend is cleared only if a binding is still
            // selected.
            SliderDrag = false;
            sldLooper.ReleaseMouseCapture();
            sldLooper.ValueChanged -= sldLooper_ValueChanged;
            var db = DataManager.GetSelectedDataBinding();
            if (db != null)
            {
                var looper = db.DataLooper;
                looper.Suspend = false;
            }
        }

        private void sldLooper_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Turns the slider's 0–1 value back into a cursor time the same way the press handler
            // does, then refreshes the panel. Because SliderDrag is set, that refresh leaves the
            // slider value alone.
            var db = DataManager.GetSelectedDataBinding();
            if (db != null)
            {
                var looper = db.DataLooper;
                var move_time = looper.DataStart.AddSeconds(looper.DataDuration.TotalSeconds * sldLooper.Value);
                looper.SetCursorTime(move_time, false);
                UpdateLooperControls();
            }
        }

        private void mi_PeruseDORADE_Click(object sender, MouseButtonEventArgs e)
        {
            // Uses the Windows Forms folder dialog. Cancelling does nothing, and a chosen folder
            // becomes a DORADE perusal series.
            var dia = new System.Windows.Forms.FolderBrowserDialog();
            if (dia.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var dir = dia.SelectedPath;
                DataManager.CreateDORADEPerusalDataSeries(dir, this);
            }
        }
        //Perusal
        private void lbPerusal_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A perusal binding is driven by file index: a cleared selection (-1) is treated as
            // the first file, and the series then loads the requested file. Other bindings pass
            // the index to SelectByIndex unchanged, including -1. With no binding selected, the
            // perusal tab is hidden and emptied.
            var db = DataManager.GetSelectedDataBinding();
            var pdb = db as PerusalDataBinding;
            int idx = lbPerusal.SelectedIndex;
            if (db != null)
            {
                if (pdb != null)
                {
                    var psd = pdb.GetDataSeries() as PerusalDataSeries;
                    if (idx == -1) idx = 0;
                    psd.RequestedFile = idx;
                    psd.UpdateLoadedFile();
                }
                else
                {
                    db.SelectByIndex(idx);
                }
            }
            else
            {
                tabPerusal.Visibility = Visibility.Hidden;
                lblPerusalBinding.Content = "";
                lbPerusal.Items.Clear();
            }
        }

        public void UpdatePerusalControls()
        {
            // Refills the perusal list from the selected binding. The selection handler is
            // detached while the items are replaced and the index restored, so the rebuild doesn't
            // trigger file loads or dataset selection, and it is reattached afterwards.
            var db = DataManager.GetSelectedDataBinding(); // data system selected binding
            var pdb = db as PerusalDataBinding;
            if (db != null)
            {
                tabPerusal.Visibility = Visibility.Visible;
                lblPerusalBinding.Content = db.Name;
                var items = db.GetPerusalItems();
                lbPerusal.SelectionChanged -= lbPerusal_SelectionChanged;
                lbPerusal.Items.Clear();
                foreach (string item in items)
                {
                    lbPerusal.Items.Add(item);
                }
                // The restored index is the requested file for a perusal binding or the selected
                // dataset's Index otherwise. It stays -1, meaning no selection, when there is no
                // selected dataset.
                int selectedIDX = -1;
                if (pdb != null)
                {
                    selectedIDX = (pdb.GetDataSeries() as PerusalDataSeries).RequestedFile;
                }
                else
                {
                    if (db.GetSelectedDataset() != null)
                    {
                        selectedIDX = db.GetSelectedDataset().Index;
                    }
                }
                lbPerusal.SelectedIndex = selectedIDX;
                lbPerusal.SelectionChanged += lbPerusal_SelectionChanged;
            }
            else
            {
                tabPerusal.Visibility = Visibility.Hidden;
                // The tab control goes back to its first tab so the hidden perusal tab is not left
                // selected.
                tabsUpperRight.SelectedIndex = 0;
                lblPerusalBinding.Content = "";
                lbPerusal.Items.Clear();
            }
        }
        #endregion

        #region GUTS
        private void ManageDataSourcesMenuItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var ds = DataSourceManager.winDataSources;
            // The shared data-sources window is made Topmost before ShowDialog, which blocks until
            // the window is closed.
            ds.Topmost = true;
            DataSourceManager.winDataSources.ShowDialog();
        }
        #endregion
    }
}
