/*
 * Builds the main window's live-data menu and toggles live data series on and off from its items,
 * and drives the editor for custom render-surface layouts. PopulateLiveDataSources rebuilds the
 * menu from the sources in DataSourceManager. Each item's checked state comes from the series
 * currently in DataManager.LiveDataSeriesDict, and its Tag carries what its click handler needs.
 * Each toggle handler reads that Tag back, looks for an existing series, and removes it if there
 * is one; otherwise it creates a series and hands it to frames that have no binding. The layout
 * editor turns pointer positions into grid cells for LayoutManager, and the saved-layout buttons
 * reorder or delete entries in LayoutManager.SavedLayouts, save the list and rebuild the list box.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls;
using GURU.Core;
using GURU2.Data;
using GURU2.Data.Metadata;
using GURU2.Exports;
using GURU2.Exports.Servers;
using GURU2.Notifications;
using GURU2.Rendering;
using GURU2.Rendering.GPUWork;
using GURU2.Tools;
using GURU2.Types;
using GURU2.Types.Helpers;
using GURU2.UI.Windows;
using Microsoft.Win32;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using GURU2.GURU.Core;
using Triangle;
using GURU2.Misc;
using System.Security.Cryptography;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Triangle;
using GURU2.Rendering.Overlays;
using System.Linq;
using Newtonsoft.Json;
using System.Linq;


namespace GURU2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window, GURUApplication
    {

        /// <summary>
        /// Rebuilds the whole live-source menu on each call. The Tag shapes are what the handlers
        /// below rely on: object[]{source, site} for FARM, GRLevelX and FTP sites, and
        /// object[]{product suffix, four ints} for MRMS. StaysOpenOnClick is set on the toggles so
        /// several sources can be switched without the menu closing.
        /// </summary>
        private void PopulateLiveDataSources()
        {
            // Clearing first keeps repeated calls from stacking duplicate entries.
            this.CreateDataSeriesMenuItem.Items.Clear();

            MenuItem mi, split;

            MenuItem FARM = new MenuItem();
            FARM.Header = "FARM quicklooks";
            FARM.Tag = "FARM";
            FARM.MouseEnter += DataMenu_Source_MouseEnter;
            CreateDataSeriesMenuItem.Items.Add(FARM);

            // One checkable item per FARM site, toggled by FARMData_PreviewMouseUp through the
            // {source, site} Tag.
            foreach (string site in DataSourceManager.FARMDataSource.Sites)
            {
                MenuItem site_mi = new MenuItem();
                site_mi.IsCheckable = true;
                site_mi.StaysOpenOnClick = true;
                site_mi.PreviewMouseUp += FARMData_PreviewMouseUp;
                site_mi.Header = site;
                site_mi.Tag = new object[] { DataSourceManager.FARMDataSource, site};
                // Checked only when exactly one live series polled by the FARM source has a sensor
                // name starting with the site. Zero matches, or two or more, leave it unchecked.
                // The match is by prefix, not by equality.
                if (DataManager.LiveDataSeriesDict.Values.Where(x => (x as LiveDataSeries).PollingSource == DataSourceManager.FARMDataSource && x.SensorName.StartsWith(site)).Count() == 1) site_mi.IsChecked = true;
                FARM.Items.Add(site_mi);
            }

            // With no sites the FARM entry is disabled rather than shown as an empty submenu.
            if(DataSourceManager.FARMDataSource.Sites.Count == 0) FARM.IsEnabled = false;

            CreateDataSeriesMenuItem.Items.Add(new Separator());

            MenuItem MFORECAST = new MenuItem();
            MFORECAST.Header = "NOAA MRMS";

            mi = new MenuItem();
            mi.Header = "Reflectivity";
            // The handler unboxes tag[1]..tag[4] with (int) casts, so these four values must stay
            // int literals. The first entry becomes the "MRMS-" name suffix.
            mi.Tag = new object[] { "field", 0, 0, 7000, 3500 };
            mi.IsCheckable = true;
            mi.StaysOpenOnClick = true;
            // Checked when a live series is registered under this short name, so the menu shows
            // which MRMS products are already running.
            mi.IsChecked = DataManager.GetDataseriesByShortname("MRMS-field / Live", DataManager.LiveDataSeriesDict) != null;
            mi.Click += MRMS_DataSource_Click;
            MFORECAST.Items.Add(mi);

            mi = new MenuItem();
            mi.Header = "Severe Weather";
            mi.Tag = new object[] { "ops", 0, 0, 7000, 3500 };
            mi.IsCheckable = true;
            mi.StaysOpenOnClick = true;
            mi.IsChecked = DataManager.GetDataseriesByShortname("MRMS-ops / Live", DataManager.LiveDataSeriesDict) != null;
            mi.Click += MRMS_DataSource_Click;
            MFORECAST.Items.Add(mi);

            mi = new MenuItem();
            mi.Header = "Reflectivity (ICECHIP)";
            // The ICECHIP variants differ from the plain products only in the suffix and the four
            // bounds passed on to CreateMRMSLiveDataSeries.
            mi.Tag = new object[] { "ICECHIP-field", 2000, 500, 4250, 3000 };
            mi.IsCheckable = true;
            mi.StaysOpenOnClick = true;
            mi.IsChecked = DataManager.GetDataseriesByShortname("MRMS-ICECHIP-field / Live", DataManager.LiveDataSeriesDict) != null;
            mi.Click += MRMS_DataSource_Click;
            MFORECAST.Items.Add(mi);

            mi = new MenuItem();
            mi.Header = "Severe Weather (ICECHIP)";
            mi.Tag = new object[] { "ICECHIP-ops", 2000, 500, 4250, 3000 };
            mi.IsCheckable = true;
            mi.StaysOpenOnClick = true;
            mi.IsChecked = DataManager.GetDataseriesByShortname("MRMS-ICECHIP-ops / Live", DataManager.LiveDataSeriesDict) != null;
            mi.Click += MRMS_DataSource_Click;
            MFORECAST.Items.Add(mi);

            CreateDataSeriesMenuItem.Items.Add(MFORECAST);

            CreateDataSeriesMenuItem.Items.Add(new Separator());

            MenuItem GOESE = new MenuItem();
            GOESE.Header = "GOES-E (AWS)";
            GOESE.Tag = "GOES-E";
            GOESE.MouseEnter += DataMenu_Source_MouseEnter;
            CreateDataSeriesMenuItem.Items.Add(GOESE);

            MenuItem GOESW = new MenuItem();
            GOESW.Header = "GOES-W (AWS)";
            GOESW.Tag = "GOES-W";
            GOESW.MouseEnter += DataMenu_Source_MouseEnter;
            CreateDataSeriesMenuItem.Items.Add(GOESW);



            // These are parallel arrays, where index i pairs a tag with its label. GOES-W reuses
            // SectorBtags for its Tags and takes only its headers from SectorWtags, so both
            // satellites hand the same sector codes to the GOES handlers.
            string[] SectorBtags = new string[] { "C", "M1", "M2" };
            string[] SectorBlabels = new string[] { "CONUS", "Mesoscale 1", "Mesoscale 2" };
            string[] SectorWtags = new string[] { "PACUS", "Mesoscale 1", "Mesoscale 2" };

            string[] ProductBtags = new string[] { "VIS+IR" };
            string[] ProductBlabels = new string[] { "L1b Visible + IR" };

            GOESE.Items.Clear();

            for (int i=0;i<SectorBtags.Length;i++)
            {
                MenuItem sector = new MenuItem();
                sector.Header = SectorBlabels[i];
                sector.Tag = SectorBtags[i];
                sector.MouseEnter += DataMenu_GOESSector_MouseEnter;
                for (int j = 0; j < ProductBtags.Length; j++)
                {
                    MenuItem product = new MenuItem();
                    product.Header = ProductBlabels[j];
                    product.Tag = ProductBtags[j];
                    product.MouseEnter += DataMenu_GOESProduct_MouseEnter;
                    // Series creation goes through this PreviewMouseDown handler. This method only
                    // reflects the existing state in IsChecked.
                    product.PreviewMouseDown += GOES_CreateLiveSeries_PreviewMouseDown;

                    product.IsCheckable = true;
                    product.StaysOpenOnClick = true;

                    sector.Items.Add(product);

                    // The checked state comes from a short-name lookup. For example, i = 0 and j =
                    // 0 give "GOES-E C VIS+IR".
                    LiveDataSeries creds = DataManager.GetDataseriesByShortname("GOES-E " + SectorBtags[i] + " " + ProductBtags[j], DataManager.LiveDataSeriesDict) as LiveDataSeries;
                    if (creds != null) product.IsChecked = true;
                }
                GOESE.Items.Add(sector);
            }

            GOESW.Items.Clear();

            for (int i = 0; i < SectorBtags.Length; i++)
            {
                MenuItem sector = new MenuItem();
                sector.Header = SectorWtags[i];
                sector.Tag = SectorBtags[i];
                sector.MouseEnter += DataMenu_GOESSector_MouseEnter;
                for (int j = 0; j < ProductBtags.Length; j++)
                {
                    MenuItem product = new MenuItem();
                    product.Header = ProductBlabels[j];
                    product.Tag = ProductBtags[j];
                    product.MouseEnter += DataMenu_GOESProduct_MouseEnter;
                    product.PreviewMouseDown += GOES_CreateLiveSeries_PreviewMouseDown;

                    product.IsCheckable = true;
                    product.StaysOpenOnClick = true;

                    sector.Items.Add(product);

                    // The GOES-W lookup uses the same composition with the "GOES-W " prefix, so
                    // "PACUS" shows as the header while the name uses "C".
                    LiveDataSeries creds = DataManager.GetDataseriesByShortname("GOES-W " + SectorBtags[i] + " " + ProductBtags[j], DataManager.LiveDataSeriesDict) as LiveDataSeries;
                    if (creds != null) product.IsChecked = true;
                }
                GOESW.Items.Add(sector);
            }

            // The GRLevelX block, and its separator, are added only when at least one such source
            // is configured.
            if (DataSourceManager.GRLevelXSources.Count > 0)
            {
                CreateDataSeriesMenuItem.Items.Add(new Separator());
                foreach (NEXRADL2DataSource grx in DataSourceManager.GRLevelXSources)
                {
                    MenuItem GRLevelX = new MenuItem();
                    GRLevelX.Header = grx.Name;
                    CreateDataSeriesMenuItem.Items.Add(GRLevelX);

                    // A source with fewer than 10 sites lists every site directly. A larger source
                    // gets a "Select site..." entry plus its favorites.
                    if (grx.Sites.Count < 10)
                    {
                        foreach (string site in grx.Sites)
                        {
                            MenuItem site_mi = new MenuItem();
                            site_mi.IsCheckable = true;
                            site_mi.StaysOpenOnClick = true;
                            site_mi.PreviewMouseUp += GRXFavorite_PreviewMouseUp;

                            // When the radar index knows the site, the header reads "Name -
                            // Location" and the Tag carries the radar's Name. Otherwise the raw
                            // site string is used for both. GRXFavorite_PreviewMouseUp treats
                            // tag[1] as the site for matching and creation.
                            Radar favradar = RadarIndex.getRadar(site);
                            if(favradar != null)
                            {
                                site_mi.Header = favradar.Name + " - " + favradar.Location;
                                site_mi.Tag = new object[] { grx, favradar.Name };
                            }
                            else
                            {
                                site_mi.Header = site;
                                site_mi.Tag = new object[] { grx, site };
                            }

                            // The checked test uses the raw site string from grx.Sites, not the
                            // radar Name placed in the Tag. It needs exactly one matching series.
                            if (DataManager.LiveDataSeriesDict.Values.Where(x => (x as LiveDataSeries).PollingSource == grx && x.SensorName.StartsWith(site)).Count() == 1) site_mi.IsChecked = true;
                            
                            GRLevelX.Items.Add(site_mi);
                        }
                    }
                    else
                    {
                        mi = new MenuItem();
                        mi.Header = "Select site...";
                        // This Tag is the source object itself, not an object[], because
                        // GRLevelXSiteSelect_Click casts it directly.
                        mi.Tag = grx;
                        mi.Click += GRLevelXSiteSelect_Click;
                        GRLevelX.Items.Add(mi);

                        GRLevelX.Items.Add(new Separator());

                        // Without favorites, a disabled "(no favorites)" placeholder is shown so
                        // the submenu is never empty.
                        if(grx.Favorites.Count > 0)
                        {
                            foreach (string site in grx.Favorites)
                            {
                                MenuItem site_mi = new MenuItem();
                                site_mi.IsCheckable = true;
                                site_mi.StaysOpenOnClick = true;
                                site_mi.PreviewMouseUp += GRXFavorite_PreviewMouseUp;
                                Radar favradar = RadarIndex.getRadar(site);
                                if (favradar != null)
                                {
                                    site_mi.Header = favradar.Name + " - " + favradar.Location;
                                    site_mi.Tag = new object[] { grx, favradar.Name };
                                }
                                else
                                {
                                    site_mi.Header = site;
                                    site_mi.Tag = new object[] { grx, site };
                                }



                                if (DataManager.LiveDataSeriesDict.Values.Where(x => (x as LiveDataSeries).PollingSource == grx && x.SensorName.StartsWith(site)).Count() == 1) site_mi.IsChecked = true;
                                GRLevelX.Items.Add(site_mi);
                            }
                        }
                        else
                        {
                            mi = new MenuItem();
                            mi.Header = "(no favorites)";
                            mi.IsEnabled = false;
                            GRLevelX.Items.Add(mi);
                        }
                    }
                }
            }

            // FTP sources follow the same pattern but toggle through Click. They are marked
            // checked when any matching series exists (count > 0), not exactly one.
            if (DataSourceManager.FTPSources.Count > 0)
            {
                CreateDataSeriesMenuItem.Items.Add(new Separator());

                foreach(FTPDataSource ftp in DataSourceManager.FTPSources)
                {
                    MenuItem FTP = new MenuItem();
                    FTP.Header = ftp.Name;
                    CreateDataSeriesMenuItem.Items.Add(FTP);

                    if (ftp.Sites.Count == 0) FTP.IsEnabled = false;

                    foreach (string site in ftp.Sites)
                    {
                        MenuItem site_mi = new MenuItem();
                        site_mi.Header = site;
                        site_mi.Tag = new object[] { ftp, site };
                        site_mi.StaysOpenOnClick = true;
                        site_mi.IsCheckable = true;
                        site_mi.Click += FTPSite_Click;

                        if (DataManager.LiveDataSeriesDict.Values.Where(x => x.SensorName.StartsWith(site) && (x as LiveDataSeries).PollingSource == ftp).Count() > 0)
                        {
                            site_mi.IsChecked = true;
                        }

                        FTP.Items.Add(site_mi);
                    }
                }
            }

            CreateDataSeriesMenuItem.Items.Add(new Separator());

            MenuItem manage = new MenuItem();
            manage.Header = "Manage...";
            // The Manage entry runs its handler on mouse up, even though the handler's name says
            // PreviewMouseDown.
            manage.PreviewMouseUp += ManageDataSourcesMenuItem_PreviewMouseDown;
            CreateDataSeriesMenuItem.Items.Add(manage);
        }

        /// <summary>
        /// Toggles an MRMS product. The short name is "MRMS-" plus tag[0], for example
        /// "MRMS-ICECHIP-ops". If a live series with that name exists, it is removed. Otherwise a
        /// new series is created with the product info and the four bounds from the Tag.
        /// </summary>
        private void MRMS_DataSource_Click(object sender, RoutedEventArgs e)
        {
            object[] tag = (sender as MenuItem).Tag as object[];

            string ds = tag[0].ToString();
            // For "Reflectivity (ICECHIP)" this yields bounds {2000, 500, 4250, 3000}, in the
            // Tag's order.
            int[] bounds = new int[] { (int)tag[1], (int)tag[2], (int)tag[3], (int)tag[4] };

            

            string shortname = "MRMS-" +  ds;

            // Product info is fetched before the branch, so it is requested even when the click
            // removes the series.
            List<MRMSProduct> prod = MRMSGRIB2.GetProductInfo(shortname, verbose: false);

            LiveDataSeries og = DataManager.GetDataseriesByShortname(shortname, DataManager.LiveDataSeriesDict) as LiveDataSeries;

            if (og != null)
            {
                // The selection is cleared before removal when it points at this series, so the
                // selected binding never refers to a removed series.
                if (DataManager.GetSelectedDataBinding() != null && DataManager.GetSelectedDataBinding().GetDataSeries() == og) DataManager.SetSelectedDataBinding(null);
                DataManager.RemoveDataSeries(og);
            }
            else
            {
                DataSeries sds = DataManager.CreateMRMSLiveDataSeries(shortname, prod, shortname, this, bounds);
                // Only visible surfaces with no binding are collected. Every one of them receives
                // the same first binding of the new series.
                List<RenderSurface> unassigned = Renderer.RenderSurfaces.Where(x => x.control.IsVisible && x.dataBinding == null).ToList();

                if (unassigned.Count > 0)
                {
                    unassigned.ForEach(x => x.SetDataBinding(sds.Bindings[0]));                    
                }

                // The new series becomes the selection only when nothing is selected yet, so an
                // existing selection is kept.
                if (DataManager.GetSelectedDataBinding() == null)
                {
                    DataManager.SetSelectedDataBinding(sds.Bindings[0]);
                }
            }

            
            

        }

        /// <summary>
        /// Toggles an FTP site series. Matching is by sensor-name prefix plus polling source. When
        /// several series match, only the first is removed per click.
        /// </summary>
        private void FTPSite_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            object[] tag = mi.Tag as object[];
            FTPDataSource ftp = tag[0] as FTPDataSource;
            string site = tag[1] as string;
            List<LiveDataSeries> og = DataManager.LiveDataSeriesDict.Values.Where(x => x.SensorName.StartsWith(site) && (x as LiveDataSeries).PollingSource == ftp).Select(x => x as LiveDataSeries).ToList();

            if (og.Count() > 0)
            {
                DataManager.RemoveDataSeries(og[0]);
            }
            else
            {
                
                
                List<LiveDataSeries> sds = new List<LiveDataSeries>();
                // The result is cast with 'as', so it must be a LiveDataSeries for the next line
                // to work.
                LiveDataSeries temp = DataManager.CreateFTPLiveDataSeries(ftp, site, this) as LiveDataSeries;
                temp.OverrideSensorName = site;
                sds.Add(temp);
    
                
                // The new series goes to AssignUnassignedFrames as a one-item list, which places
                // it on frames that have no data yet.
                DataManager.AssignUnassignedFrames(sds);
                
            }
        }

        /// <summary>
        /// Same toggle pattern for GRLevelX sites. The site here is the radar Name when RadarIndex
        /// knew the site, otherwise the raw site string.
        /// </summary>
        private void GRXFavorite_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            object[] tag = mi.Tag as object[];
            NEXRADL2DataSource grx = tag[0] as NEXRADL2DataSource;
            string site = tag[1] as string;
            List<LiveDataSeries> og = DataManager.LiveDataSeriesDict.Values.Where(x => x.SensorName.StartsWith(site) && (x as LiveDataSeries).PollingSource == grx).Select(x => x as LiveDataSeries).ToList();

            if (og.Count() > 0)
            {
                DataManager.RemoveDataSeries(og[0]);
            }
            else
            {

                
                List<LiveDataSeries> sds = new List<LiveDataSeries>();
                LiveDataSeries temp = DataManager.CreateGRLevelXLiveDataSeries(grx, site, this) as LiveDataSeries;
                temp.OverrideSensorName = site;
                sds.Add(temp);
                

                DataManager.AssignUnassignedFrames(sds);
                 
            }
        }

        /// <summary>
        /// Same toggle pattern for FARM sites. The source from the Tag is used only to find an
        /// existing series. Creation goes through CreateGURULiveDataSeries with just the site.
        /// </summary>
        private void FARMData_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            object[] tag = mi.Tag as object[];
            GURUDataSource grx = tag[0] as GURUDataSource;
            string site = tag[1] as string;
            List<LiveDataSeries> og = DataManager.LiveDataSeriesDict.Values.Where(x => x.SensorName.StartsWith(site) && (x as LiveDataSeries).PollingSource == grx).Select(x => x as LiveDataSeries).ToList();

            if (og.Count() > 0)
            {
                DataManager.RemoveDataSeries(og[0]);
            }
            else
            {

                List<LiveDataSeries> sds = new List<LiveDataSeries>();
                LiveDataSeries temp = DataManager.CreateGURULiveDataSeries(site, this) as LiveDataSeries;
                temp.OverrideSensorName = site;
                sds.Add(temp);


                DataManager.AssignUnassignedFrames(sds);

            }
        }

        /// <summary>
        /// Opens the source's own site-selection window modally and on top of other windows. The
        /// Tag must be the NEXRADL2DataSource set in PopulateLiveDataSources.
        /// </summary>
        private void GRLevelXSiteSelect_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            NEXRADL2DataSource grx = mi.Tag as NEXRADL2DataSource;
            grx.selectWindow.Topmost = true;
            grx.selectWindow.ShowDialog();
        }

        /// <summary>
        /// Enters layout editing by filling the saved-layout list, showing the editing grid and its
        /// tab, and switching to that tab.
        /// </summary>
        private void DefineFrameLayout_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            PopulateLayoutListbox();

            UserLayoutGrid.Visibility = Visibility.Visible;
            tbpCreateLayout.Visibility = Visibility.Visible;
            tabsUpperRight.SelectedItem = tbpCreateLayout;
        }

        /// <summary>
        /// Shows a hint while the name is empty. The focus handlers call it with null arguments, so
        /// it must not use sender or e.
        /// </summary>
        private void txtLayoutName_TextChanged(object sender, TextChangedEventArgs e)
        {
            string name = txtLayoutName.Text;
            if(name == "")
            {
                lblLayoutNameError.Content = "name layout";
            }
            else
            {
                lblLayoutNameError.Content = "";
            }
        }

        private void btnRemoveRenderSurface_Click(object sender, RoutedEventArgs e)
        {
            LayoutManager.RemoveLast();
        }

        /// <summary>
        /// Leaves layout editing by hiding the grid, collapsing the tab and returning to the
        /// metadata tab.
        /// </summary>
        private void btnLayoutDone_Click(object sender, RoutedEventArgs e)
        {
            UserLayoutGrid.Visibility = Visibility.Hidden;
            tbpCreateLayout.Visibility = Visibility.Collapsed;
            tabsUpperRight.SelectedItem = tbpMetadata;
        }

        /// <summary>
        /// Converts the pointer's pixel position into a cell index by scaling it by the column and
        /// row counts. For example, with a 600-pixel width and 12 columns, x = 275 gives 5.5, which
        /// truncates to cell 5.
        /// </summary>
        private void UserLayoutGrid_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            Point pos = e.GetPosition(UserLayoutGrid);
            pos.X = pos.X / UserLayoutGrid.ActualWidth * UserLayoutGrid.ColumnDefinitions.Count;
            pos.Y = pos.Y / UserLayoutGrid.ActualHeight * UserLayoutGrid.RowDefinitions.Count;
            // The clamps keep indexes within 0..11. With 12 columns, a pointer exactly on the
            // right edge gives 12.0, which is clamped to 11.
            if (pos.X < 0) pos.X = 0;
            if (pos.X > 11) pos.X = 11;
            if (pos.Y < 0) pos.Y = 0;
            if (pos.Y > 11) pos.Y = 11;

            LayoutManager.UpdateMousedCell((int)pos.X, (int)pos.Y);
            
            
        }

        private void UserLayoutGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Capturing the mouse keeps move and up events coming to the grid when the pointer
            // leaves it mid-drag, so EndPlacement still pairs with this BeginPlacement.
            UserLayoutGrid.CaptureMouse();
            LayoutManager.BeginPlacement();
        }

        private void UserLayoutGrid_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            UserLayoutGrid.ReleaseMouseCapture();
            LayoutManager.EndPlacement();
        }

        private void UserLayoutGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            // -1, -1 tells LayoutManager that no cell is under the pointer.
            LayoutManager.UpdateMousedCell(-1, -1);
        }

        /// <summary>
        /// Moves the selected layout one place earlier, with clamping at the top. For example,
        /// index 0 clamps to 0, and the remove-then-insert puts it back in the same place. The
        /// reordered list is then saved and the list box rebuilt from it.
        /// </summary>
        private void btnLayoutUp_Click(object sender, RoutedEventArgs e)
        {
            int idx = lbSavedLayouts.SelectedIndex;
            if (idx == -1) return;

            int newIdx = idx - 1;
            if (newIdx < 0) newIdx = 0;
            if (newIdx >= LayoutManager.SavedLayouts.Count) newIdx = LayoutManager.SavedLayouts.Count - 1;

            RenderSurfaceLayout tomove = LayoutManager.SavedLayouts[idx];

            LayoutManager.SavedLayouts.RemoveAt(idx);
            LayoutManager.SavedLayouts.Insert(newIdx, tomove);
            LayoutManager.SaveLayouts();
            PopulateLayoutListbox();
        }

        /// <summary>
        /// Moves the selected layout one place later. For example, with 3 layouts, index 2 gives 3,
        /// which is clamped to 2, so the last entry stays last.
        /// </summary>
        private void btnLayoutDown_Click(object sender, RoutedEventArgs e)
        {
            int idx = lbSavedLayouts.SelectedIndex;
            if (idx == -1) return;

            int newIdx = idx + 1;
            if (newIdx < 0) newIdx = 0;
            if (newIdx >= LayoutManager.SavedLayouts.Count) newIdx = LayoutManager.SavedLayouts.Count - 1;

            RenderSurfaceLayout tomove = LayoutManager.SavedLayouts[idx];

            LayoutManager.SavedLayouts.RemoveAt(idx);
            LayoutManager.SavedLayouts.Insert(newIdx, tomove);
            LayoutManager.SaveLayouts();
            PopulateLayoutListbox();
        }

        /// <summary>
        /// Deletes the selected layout, saves the shortened list and rebuilds the list box. Nothing
        /// happens when no row is selected.
        /// </summary>
        private void btnLayoutDelete_Click(object sender, RoutedEventArgs e)
        {
            int idx = lbSavedLayouts.SelectedIndex;
            if (idx == -1) return;

            RenderSurfaceLayout tomove = LayoutManager.SavedLayouts[idx];
            LayoutManager.SavedLayouts.RemoveAt(idx);
            LayoutManager.SaveLayouts();
            PopulateLayoutListbox();
        }

        private void txtLayoutName_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            txtLayoutName_TextChanged(null, null);
        }

        private void txtLayoutName_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            txtLayoutName_TextChanged(null, null);
        }

        /// <summary>
        /// Clears the name box and every surface placed in the editor.
        /// </summary>
        private void btnClearLayout_Click(object sender, RoutedEventArgs e)
        {
            txtLayoutName.Text = "";
            LayoutManager.RemoveAll();
        }

        /// <summary>
        /// The name box is cleared and the list refreshed only when CreateLayout reports success.
        /// On failure the typed name is kept.
        /// </summary>
        private void btnSaveLayout_Click(object sender, RoutedEventArgs e)
        {
            bool success = LayoutManager.CreateLayout(txtLayoutName.Text);

            if(success)
            {
                txtLayoutName.Text = "";
                PopulateLayoutListbox();
            }

        }

        private void PopulateLayoutListbox()
        {
            lbSavedLayouts.Items.Clear();
            foreach (RenderSurfaceLayout layout in LayoutManager.SavedLayouts) lbSavedLayouts.Items.Add(layout.Name);
        }

        /// <summary>
        /// Keeps the menu's first two fixed entries, removes everything after them, and then
        /// appends one item per saved layout with the layout itself as the Tag.
        /// ContextMenu_IsVisibleChanged also calls it with null arguments.
        /// </summary>
        private void miCustomFrameLayouts_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            while (miCustomFrameLayouts.Items.Count > 2) miCustomFrameLayouts.Items.RemoveAt(2);

            if (LayoutManager.SavedLayouts.Count > 0)
            {
                MenuItem mi;
                foreach (RenderSurfaceLayout layout in LayoutManager.SavedLayouts)
                {
                    mi = new MenuItem();
                    mi.Header = layout.Name;
                    mi.Tag = layout;
                    mi.Click += CustomRenderSurfaceLayout_Click;
                    miCustomFrameLayouts.Items.Add(mi);
                }
            }
        }

        /// <summary>
        /// Stores the chosen layout as the custom layout, turns custom layouts on, writes the
        /// general settings and then applies the layout to the render surfaces.
        /// </summary>
        private void CustomRenderSurfaceLayout_Click(object sender, RoutedEventArgs e)
        {
            App.CustomLayout = (sender as MenuItem).Tag as GURU2.Tools.RenderSurfaceLayout;
            App.UseCustomLayout = 1;
            App.WriteGeneralSettings();
            LayoutRenderSurfaces(App.CustomLayout);
        }

        /// <summary>
        /// Refreshes the layout entries whenever the context menu's visibility changes, so saved
        /// layouts added since the last opening appear.
        /// </summary>
        private void ContextMenu_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            miCustomFrameLayouts_PreviewMouseDown(null, null);
        }

        private void StreamingSettingsMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            StreamingTargetManager.winStreaming.ShowDialog();
        }

        private void miALPACASSignIn_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // The sign-in dialog opens pre-filled with the client's stored username and
            // remember-me choice.
            ALPACASLoginWindow signin = new ALPACASLoginWindow(ALPACAS.Client.Username, ALPACAS.Client.RememberMe);
            signin.ShowDialog();
        }

        public void ALPACASChatMessagesReceived(List<GURU.Core.ALPACAS.ChatMessage> Messages)
        {
            
        }

        private void miALPACASSignOut_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            ALPACAS.Client.SignOut();
        }
    }
}
