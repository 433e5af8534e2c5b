/*
 * Builds the "create data series" menu of live sources (FARM quicklooks, NOAA MRMS, GOES-E and
 * GOES-W, any NEXRAD level 2 sources and any FTP sources) and handles the clicks on it. Each
 * checkable item is checked if a matching live series already exists in
 * DataManager.LiveDataSeriesDict. Each click toggles: a matching series is removed, or a new one
 * is created and handed to unbound frames. The file also drives the custom frame-layout editor:
 * mouse positions over UserLayoutGrid become cell coordinates for LayoutManager, saved layouts are
 * reordered, deleted and persisted, and the context menu lists saved layouts so one can be
 * applied. Streaming settings and ALPACAS sign-in and sign-out are opened from here as well.
 */
using GURU.Core;
using GURU.Core.ALPACAS;
using GURU2.Data;
using GURU2.Exports;
using GURU2.Rendering;
using GURU2.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GURU2
{
    public partial class MainWindow : Window, GURUApplication
    {
        /// <summary>
        /// Rebuilds the menu from scratch on each call, so check states reflect the dictionary only
        /// as it was at build time. Items appear in this order: FARM, separator, MRMS, separator,
        /// GOES-E, GOES-W, an optional NEXRAD group, an optional FTP group, a separator and
        /// "Manage...".
        /// </summary>
        private void PopulateLiveDataSources()
        {
            // Clearing first keeps repeated calls from stacking duplicate entries.
            CreateDataSeriesMenuItem.Items.Clear();

            #region FARM
            MenuItem mi;
            MenuItem parentMenu = new MenuItem();
            parentMenu.Header = "FARM quicklooks";
            parentMenu.Tag = "FARM";
            parentMenu.MouseEnter += DataMenu_Source_MouseEnter;
            CreateDataSeriesMenuItem.Items.Add(parentMenu);

            CreateDataSeriesMenuItem.Items.Add(new Separator());

            foreach (string site in DataSourceManager.FARMDataSource.Sites)
            {
                mi = new MenuItem();
                mi.IsCheckable = true;
                mi.StaysOpenOnClick = true;
                mi.PreviewMouseUp += FARMData_PreviewMouseUp;
                mi.Header = site;
                // The two-element tag {source, site} is unpacked by FARMData_PreviewMouseUp at
                // index 0 and index 1.
                mi.Tag = new object[] { DataSourceManager.FARMDataSource, site };

                // check if there is already a dataseries for this
                int count = DataManager.LiveDataSeriesDict.Values.Where(x => ((LiveDataSeries)x).PollingSource == DataSourceManager.FARMDataSource
                                                    && x.SensorName.StartsWith(site)).Count();
                // A series matches when it has the same polling source and its SensorName starts
                // with the site text. The item is checked only when exactly one series matches;
                // zero matches, or two or more, leave it unchecked.
                if (count == 1)
                    mi.IsChecked = true;

                parentMenu.Items.Add(mi);
            }

            // With no sites, the parent is disabled instead of opening an empty submenu.
            if (DataSourceManager.FARMDataSource.Sites.Count == 0)
                parentMenu.IsEnabled = false;
            #endregion

            #region MRMS

            parentMenu = new MenuItem();
            parentMenu.Header = "NOAA MRMS";
            mi = new MenuItem();
            mi.Header = "Reflectivity";
            // The tag is {band, four ints}. MRMS_DataSource_Click builds the title "MRMS-" + band
            // from it and unboxes the four ints as extents, so they must stay boxed ints. The
            // check state looks the shortname up with " / Live" appended.
            mi.Tag = new object[] { "field", 0, 0, 7000, 3500 };
            mi.IsCheckable = true;
            mi.StaysOpenOnClick = true;
            mi.IsChecked = DataManager.GetDataseriesByShortname("MRMS-field / Live", DataManager.LiveDataSeriesDict) != null;
            mi.Click += MRMS_DataSource_Click;
            parentMenu.Items.Add(mi);

            mi = new MenuItem();
            mi.Header = "Severe Weather";
            mi.Tag = new object[] { "ops", 0, 0, 7000, 3500 };
            mi.IsCheckable = true;
            mi.StaysOpenOnClick = true;
            mi.IsChecked = DataManager.GetDataseriesByShortname("MRMS-ops / Live", DataManager.LiveDataSeriesDict) != null;
            mi.Click += MRMS_DataSource_Click;
            parentMenu.Items.Add(mi);

            mi = new MenuItem();
            mi.Header = "Reflectivity (ICECHIP)";
            // The ICECHIP items differ only in band text and in the four extent numbers, which
            // reach CreateMRMSLiveDataSeries unchanged.
            mi.Tag = new object[] { "ICECHIP-field", 2000, 500, 4250, 3000 };
            mi.IsCheckable = true;
            mi.StaysOpenOnClick = true;
            mi.IsChecked = DataManager.GetDataseriesByShortname("MRMS-ICECHIP-field / Live", DataManager.LiveDataSeriesDict) != null;
            mi.Click += MRMS_DataSource_Click;
            parentMenu.Items.Add(mi);

            mi = new MenuItem();
            mi.Header = "Severe Weather (ICECHIP)";
            mi.Tag = new object[] { "ICECHIP-ops", 2000, 500, 4250, 3000 };
            mi.IsCheckable = true;
            mi.StaysOpenOnClick = true;
            mi.IsChecked = DataManager.GetDataseriesByShortname("MRMS-ICECHIP-ops / Live", DataManager.LiveDataSeriesDict) != null;
            mi.Click += MRMS_DataSource_Click;
            parentMenu.Items.Add(mi);

            CreateDataSeriesMenuItem.Items.Add(parentMenu);

            #endregion

            CreateDataSeriesMenuItem.Items.Add(new Separator());

            #region GOES
            parentMenu = new MenuItem();
            parentMenu.Header = "GOES-E (AWS)";
            parentMenu.Tag = "GOES-E";
            parentMenu.MouseEnter += DataMenu_Source_MouseEnter;
            CreateDataSeriesMenuItem.Items.Add(parentMenu);

            MenuItem parentMenu2 = new MenuItem();
            parentMenu2.Header = "GOES-W (AWS)";
            parentMenu2.Tag = "GOES-W";
            parentMenu2.MouseEnter += DataMenu_Source_MouseEnter;
            CreateDataSeriesMenuItem.Items.Add(parentMenu2);

            // sectors, sectorDescs and sectorDescs2 are parallel arrays indexed by i, and prods
            // and prodDescs are indexed by j, so each group must keep equal lengths. Both
            // satellites share the sector codes; only the first label differs, CONUS versus PACUS.
            string[] sectors = new string[] { "C", "M1", "M2" };
            string[] sectorDescs,
                     sectorDescs2;
            string[] prods = new string[] { "VIS+IR" };
            string[] prodDescs;

            sectorDescs = new string[] { "CONUS", "Mesoscale 1", "Mesoscale 2" };
            sectorDescs2 = new string[] { "PACUS", "Mesoscale 1", "Mesoscale 2" };
            prodDescs = new string[] { "L1b Visible + IR" };

            parentMenu.Items.Clear();
            for (int i = 0; i < sectors.Length; i++)
            {
                mi = new MenuItem();
                mi.Header = sectorDescs[i];
                mi.Tag = sectors[i];
                mi.MouseEnter += DataMenu_GOESSector_MouseEnter;

                for (int j = 0; j < prods.Length; j++)
                {
                    MenuItem mi2 = new MenuItem();
                    mi2.Header = prodDescs[j];
                    // The product code goes in this tag and the sector code in the parent's tag.
                    // The check looks up a shortname such as "GOES-E C VIS+IR", built from
                    // satellite, sector and product.
                    mi2.Tag = prods[j];
                    mi2.MouseEnter += DataMenu_GOESProduct_MouseEnter;
                    mi2.PreviewMouseDown += GOES_CreateLiveSeries_PreviewMouseDown;
                    mi2.IsCheckable = true;
                    mi2.StaysOpenOnClick = true;
                    mi.Items.Add(mi2);

                    // An `is` test is false both for null and for a series that is not a
                    // LiveDataSeries, so neither case checks the item.
                    if (DataManager.GetDataseriesByShortname("GOES-E " + sectors[i] + " " + prods[j], DataManager.LiveDataSeriesDict) is LiveDataSeries)
                        mi2.IsChecked = true;
                }

                parentMenu.Items.Add(mi);
            }

            parentMenu2.Items.Clear();
            for (int i = 0; i < sectors.Length; i++)
            {
                mi = new MenuItem();
                mi.Header = sectorDescs2[i];
                mi.Tag = sectors[i];
                mi.MouseEnter += DataMenu_GOESSector_MouseEnter;

                for (int j = 0; j < prods.Length; j++)
                {
                    MenuItem mi2 = new MenuItem();
                    mi2.Header = prodDescs[j];
                    mi2.Tag = prods[j];
                    mi2.MouseEnter += DataMenu_GOESProduct_MouseEnter;
                    mi2.PreviewMouseDown += GOES_CreateLiveSeries_PreviewMouseDown;
                    mi2.IsCheckable = true;
                    mi2.StaysOpenOnClick = true;
                    mi.Items.Add(mi2);

                    if (DataManager.GetDataseriesByShortname("GOES-W " + sectors[i] + " " + prods[j], DataManager.LiveDataSeriesDict) is LiveDataSeries)
                        mi2.IsChecked = true;
                }

                parentMenu2.Items.Add(mi);
            }
            #endregion GOES

            #region NEXRAD
            // The NEXRAD group, with its leading separator, is added only when at least one source
            // exists.
            if (DataSourceManager.GRLevelXSources.Count > 0)
            {
                CreateDataSeriesMenuItem.Items.Add(new Separator());
                foreach (NEXRADL2DataSource grx in DataSourceManager.GRLevelXSources)
                {
                    MenuItem nexradMenu = new MenuItem();
                    nexradMenu.Header = grx.Name;
                    CreateDataSeriesMenuItem.Items.Add(nexradMenu);

                    // Fewer than 10 sites are listed directly as checkable items. With 10 or more,
                    // the submenu shows a "Select site..." entry followed by the source's
                    // favorites.
                    if (grx.Sites.Count < 10)
                    {
                        foreach (string site in grx.Sites)
                        {
                            mi = new MenuItem();
                            mi.IsCheckable = true;
                            mi.StaysOpenOnClick = true;
                            mi.PreviewMouseUp += GRXFavorite_PreviewMouseUp;
                            // When the radar index knows the site, the header is "name - location"
                            // and the tag carries r.Name. Otherwise the raw site string is used
                            // for both. The existing-series check below always matches on the raw
                            // site string.
                            Radar r = Data.Metadata.RadarIndex.getRadar(site);
                            if (r != null)
                            {
                                mi.Header = r.Name + " - " + r.Location;
                                mi.Tag = new object[] { grx, r.Name };
                            }
                            else
                            {
                                mi.Header = site;
                                mi.Tag = new object[] { grx, site };
                            }

                            // check if there is already a dataseries for this
                            int count = DataManager.LiveDataSeriesDict.Values.Where(x => ((LiveDataSeries)x).PollingSource == grx
                                                                && x.SensorName.StartsWith(site)).Count();
                            if (count == 1)
                                mi.IsChecked = true;

                            nexradMenu.Items.Add(mi);
                        }
                    }
                    else
                    {
                        mi = new MenuItem();
                        mi.Header = "Select site...";
                        // This tag is the source itself, not an array, because
                        // GRLevelXSiteSelect_Click casts it straight to NEXRADL2DataSource.
                        mi.Tag = grx;
                        mi.Click += GRLevelXSiteSelect_Click;
                        nexradMenu.Items.Add(mi);
                        nexradMenu.Items.Add(new Separator());

                        if (grx.Favorites.Count > 0)
                        {
                            foreach (string site in grx.Favorites)
                            {
                                mi = new MenuItem();
                                mi.IsCheckable = true;
                                mi.StaysOpenOnClick = true;
                                mi.PreviewMouseUp += GRXFavorite_PreviewMouseUp;
                                Radar r = Data.Metadata.RadarIndex.getRadar(site);
                                if (r != null)
                                {
                                    mi.Header = r.Name + " - " + r.Location;
                                    mi.Tag = new object[] { grx, r.Name };
                                }
                                else
                                {
                                    mi.Header = site;
                                    mi.Tag = new object[] { grx, site };
                                }

                                // check if there is already a dataseries for this
                                int count = DataManager.LiveDataSeriesDict.Values.Where(x => ((LiveDataSeries)x).PollingSource == grx
                                                                    && x.SensorName.StartsWith(site)).Count();
                                if (count == 1)
                                    mi.IsChecked = true;

                                nexradMenu.Items.Add(mi);
                            }
                        }
                        else
                        {
                            // A disabled placeholder stands in when the site list is too long and
                            // there are no favorites.
                            mi = new MenuItem();
                            mi.Header = "(no favorites)";
                            mi.IsEnabled = false;
                            nexradMenu.Items.Add(mi);
                        }
                    }
                }
            }
            #endregion NEXRAD

            #region FTP
            // FTP sources are disabled when they have no sites. Unlike FARM and NEXRAD, an FTP
            // item is checked when one or more series match, not exactly one.
            if (DataSourceManager.FTPSources.Count > 0)
            {
                CreateDataSeriesMenuItem.Items.Add(new Separator());
                foreach (FTPDataSource ftp in DataSourceManager.FTPSources)
                {
                    MenuItem ftpMenu = new MenuItem();
                    ftpMenu.Header = ftp.Name;
                    CreateDataSeriesMenuItem.Items.Add(ftpMenu);

                    if (ftp.Sites.Count == 0)
                        ftpMenu.IsEnabled = false;

                    foreach (string site in ftp.Sites)
                    {
                        mi = new MenuItem();
                        mi.Header = site;
                        mi.Tag = new object[] { ftp, site };
                        mi.StaysOpenOnClick = true;
                        mi.IsCheckable = true;
                        // FTP items toggle on Click, while FARM and NEXRAD items toggle on
                        // PreviewMouseUp.
                        mi.Click += FTPSite_Click;

                        if (DataManager.LiveDataSeriesDict.Values.Where(x => x.SensorName.StartsWith(site)
                                                                            && ((LiveDataSeries)x).PollingSource == ftp).Count() > 0)
                            mi.IsChecked = true;

                        ftpMenu.Items.Add(mi);
                    }
                }
            }
            #endregion

            CreateDataSeriesMenuItem.Items.Add(new Separator());

            mi = new MenuItem();
            mi.Header = "Manage...";
            mi.PreviewMouseUp += ManageDataSourcesMenuItem_PreviewMouseDown;
            CreateDataSeriesMenuItem.Items.Add(mi);
        }

        /// <summary>
        /// Toggles an MRMS series by its title, e.g. band "ICECHIP-ops" gives "MRMS-ICECHIP-ops".
        /// Product info is fetched before the branch but is used only when creating a series.
        /// </summary>
        private void MRMS_DataSource_Click(object sender, RoutedEventArgs e)
        {
            object[] tag = ((MenuItem)sender).Tag as object[];
            string bandname = tag[0].ToString();
            // Unboxing with (int) throws InvalidCastException if a tag slot holds any other type.
            // "Reflectivity" yields extents {0, 0, 7000, 3500}.
            int[] extents = new int[] { (int)tag[1], (int)tag[2], (int)tag[3], (int)tag[4] };
            string title = "MRMS-" + bandname;
            List<MRMSProduct> products = MRMSGRIB2.GetProductInfo(title, false);

            LiveDataSeries lds = DataManager.GetDataseriesByShortname(title, DataManager.LiveDataSeriesDict) as LiveDataSeries;
            if (lds != null)
            {
                // If the selected binding belongs to this series, the selection is cleared before
                // removal, so it is not left pointing at a removed series.
                if (DataManager.GetSelectedDataBinding() != null && DataManager.GetSelectedDataBinding().GetDataSeries() == lds)
                    DataManager.SetSelectedDataBinding(null);

                DataManager.RemoveDataSeries(lds);
            }
            else
            {
                // create a new one
                DataSeries sds = DataManager.CreateMRMSLiveDataSeries(title, products, title, this, extents);

                // Only visible surfaces with no binding are filled, and all of them share the new
                // series' first binding. Surfaces that are already bound keep their data.
                List<RenderSurface> unassigned = Renderer.RenderSurfaces.Where(x => x.control.IsVisible == true && x.dataBinding == null).ToList();
                if (unassigned.Count > 0)
                    unassigned.ForEach(x => x.SetDataBinding(sds.Bindings[0]));

                // The new binding is selected only when nothing was selected before.
                if (DataManager.GetSelectedDataBinding() == null)
                    DataManager.SetSelectedDataBinding(sds.Bindings[0]);
            }
        }

        /// <summary>
        /// Toggles an FTP site series using the tag {ftp, site}. The site matches by SensorName
        /// prefix plus polling source, and when several series match, only the first is removed.
        /// </summary>
        private void FTPSite_Click(object sender, RoutedEventArgs e)
        {
            object[] tag = ((MenuItem)sender).Tag as object[];
            FTPDataSource ftp = tag[0] as FTPDataSource;
            string site = tag[1] as string;
            List<LiveDataSeries> lds = DataManager.LiveDataSeriesDict.Values.Where(x => x.SensorName.StartsWith(site)
                                                && ((LiveDataSeries)x).PollingSource == ftp).Select(x => x as LiveDataSeries).ToList();
            if (lds.Count() > 0)
            {
                DataManager.RemoveDataSeries(lds[0]);
            }
            else
            {
                List<LiveDataSeries> changed = new List<LiveDataSeries>();

                // The new series gets the site as its override sensor name. It is passed in a
                // one-element list so AssignUnassignedFrames can bind it to free frames.
                LiveDataSeries mgds = DataManager.CreateFTPLiveDataSeries(ftp, site, this) as LiveDataSeries;
                mgds.OverrideSensorName = site;
                changed.Add(mgds);

                DataManager.AssignUnassignedFrames(changed);
            }
        }

        /// <summary>
        /// The same toggle pattern as the FTP handler, but new series are created through the
        /// NEXRAD level 2 source.
        /// </summary>
        private void GRXFavorite_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            object[] tag = ((MenuItem)sender).Tag as object[];
            NEXRADL2DataSource grx = tag[0] as NEXRADL2DataSource;
            string site = tag[1] as string;
            List<LiveDataSeries> lds = DataManager.LiveDataSeriesDict.Values.Where(x => x.SensorName.StartsWith(site)
                                                                && ((LiveDataSeries)x).PollingSource == grx).Select(x => x as LiveDataSeries).ToList();
            if (lds.Count() > 0)
            {
                DataManager.RemoveDataSeries(lds[0]);
            }
            else
            {
                List<LiveDataSeries> changed = new List<LiveDataSeries>();

                LiveDataSeries mgds = DataManager.CreateGRLevelXLiveDataSeries(grx, site, this) as LiveDataSeries;
                mgds.OverrideSensorName = site;
                changed.Add(mgds);

                DataManager.AssignUnassignedFrames(changed);
            }
        }

        private void FARMData_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            object[] tag = ((MenuItem)sender).Tag as object[];
            // The source is used only to match existing series. Creation takes just the site, not
            // this source.
            GURUDataSource grx = tag[0] as GURUDataSource;
            string site = tag[1] as string;
            List<LiveDataSeries> lds = DataManager.LiveDataSeriesDict.Values.Where(x => x.SensorName.StartsWith(site)
                                                                && ((LiveDataSeries)x).PollingSource == grx).Select(x => x as LiveDataSeries).ToList();
            if (lds.Count() > 0)
            {
                DataManager.RemoveDataSeries(lds[0]);
            }
            else
            {
                List<LiveDataSeries> changed = new List<LiveDataSeries>();

                LiveDataSeries mgds = DataManager.CreateGURULiveDataSeries(site, this) as LiveDataSeries;
                mgds.OverrideSensorName = site;
                changed.Add(mgds);

                DataManager.AssignUnassignedFrames(changed);
            }
        }

        /// <summary>
        /// Opens the source's own site window as a topmost modal dialog; the call blocks until it
        /// closes.
        /// </summary>
        private void GRLevelXSiteSelect_Click(object sender, RoutedEventArgs e)
        {
            NEXRADL2DataSource ds = ((MenuItem)sender).Tag as NEXRADL2DataSource;
            ds.selectWindow.Topmost = true;
            ds.selectWindow.ShowDialog();
        }

        #region Render_Surfaces

        /// <summary>
        /// Refreshes the saved-layout list before showing the editor grid and switching to its tab.
        /// </summary>
        private void DefineFrameLayout_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            PopulateLayoutListbox();

            UserLayoutGrid.Visibility = Visibility.Visible;
            tbpCreateLayout.Visibility = Visibility.Visible;
            tabsUpperRight.SelectedItem = tbpCreateLayout;
        }

        /// <summary>
        /// Ignores both arguments, which lets the focus handlers below call it with nulls to
        /// refresh the "name layout" hint.
        /// </summary>
        private void txtLayoutName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (txtLayoutName.Text == "")
                lblLayoutNameError.Content = "name layout";
            else
                lblLayoutNameError.Content = "";
        }

        private void btnRemoveRenderSurface_Click(object sender, RoutedEventArgs e)
        {
            LayoutManager.RemoveLast();
        }

        /// <summary>
        /// The grid is Hidden, which keeps its layout space, while the tab is Collapsed. The
        /// metadata tab becomes current again.
        /// </summary>
        private void btnLayoutDone_Click(object sender, RoutedEventArgs e)
        {
            UserLayoutGrid.Visibility = Visibility.Hidden;
            tbpCreateLayout.Visibility = Visibility.Collapsed;
            tabsUpperRight.SelectedItem = tbpMetadata;
        }

        /// <summary>
        /// Converts the pointer position into a cell index by scaling with the actual size and the
        /// row or column count. For example, x = 275 on a 600-wide grid of 12 columns gives 5.5,
        /// which truncates to cell 5.
        /// </summary>
        private void UserLayoutGrid_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            Point pt = e.GetPosition(UserLayoutGrid);

            pt.X = pt.X / UserLayoutGrid.ActualWidth * UserLayoutGrid.ColumnDefinitions.Count;
            pt.Y = pt.Y / UserLayoutGrid.ActualHeight * UserLayoutGrid.RowDefinitions.Count;

            // While the mouse is captured, positions outside the grid still arrive, so both axes
            // are clamped to 0..11. The upper bound is fixed at 11 regardless of the actual row
            // and column counts.
            if (pt.X < 0)
                pt.X = 0;

            if (pt.X > 12 - 1)
                pt.X = 12 - 1;

            if (pt.Y < 0)
                pt.Y = 0;

            if (pt.Y > 12 - 1)
                pt.Y = 12 - 1;

            LayoutManager.UpdateMousedCell((int)pt.X, (int)pt.Y);
        }

        /// <summary>
        /// Capturing the mouse makes the matching mouse-up reach this grid even if the button is
        /// released outside it, so EndPlacement follows BeginPlacement.
        /// </summary>
        private void UserLayoutGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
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
            // Passing (-1, -1) tells the layout manager that no cell is under the pointer.
            LayoutManager.UpdateMousedCell(-1, -1);
        }

        /// <summary>
        /// Moves the selected layout up one place, e.g. index 3 is removed and reinserted at 2. At
        /// index 0 the target clamps to 0, so the list is unchanged but is still saved and
        /// redisplayed. Repopulating the list clears the selection.
        /// </summary>
        private void btnLayoutUp_Click(object sender, RoutedEventArgs e)
        {
            int index = lbSavedLayouts.SelectedIndex;

            if (index == -1) return;

            int newIndex = index - 1;

            if (newIndex < 0) newIndex = 0;

            if (newIndex >= LayoutManager.SavedLayouts.Count) newIndex = LayoutManager.SavedLayouts.Count - 1;

            RenderSurfaceLayout value = LayoutManager.SavedLayouts[index];
            LayoutManager.SavedLayouts.RemoveAt(index);
            LayoutManager.SavedLayouts.Insert(newIndex, value);

            LayoutManager.SaveLayouts();
            PopulateLayoutListbox();
        }

        /// <summary>
        /// At the last index the target is clamped to Count - 1 (measured before removal). After
        /// RemoveAt that position is the end of the list, so Insert appends. For example, with 4
        /// layouts, index 3 is removed and reinserted at 3, staying last.
        /// </summary>
        private void btnLayoutDown_Click(object sender, RoutedEventArgs e)
        {
            int index = lbSavedLayouts.SelectedIndex;

            if (index == -1) return;

            int newIndex = index + 1;

            if (newIndex < 0) newIndex = 0;

            if (newIndex >= LayoutManager.SavedLayouts.Count) newIndex = LayoutManager.SavedLayouts.Count - 1;

            RenderSurfaceLayout value = LayoutManager.SavedLayouts[index];
            LayoutManager.SavedLayouts.RemoveAt(index);
            LayoutManager.SavedLayouts.Insert(newIndex, value);

            LayoutManager.SaveLayouts();
            PopulateLayoutListbox();
        }

        /// <summary>
        /// Deletes immediately without confirmation, then persists the change and refreshes the
        /// list.
        /// </summary>
        private void btnLayoutDelete_Click(object sender, RoutedEventArgs e)
        {
            int index = lbSavedLayouts.SelectedIndex;

            if (index == -1) return;

            RenderSurfaceLayout value = LayoutManager.SavedLayouts[index];
            LayoutManager.SavedLayouts.RemoveAt(index);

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

        private void btnSaveLayout_Click(object sender, RoutedEventArgs e)
        {
            // The name is cleared and the list refreshed only when CreateLayout reports success;
            // otherwise the typed name stays.
            if (LayoutManager.CreateLayout(txtLayoutName.Text))
            {
                txtLayoutName.Text = "";
                PopulateLayoutListbox();
            }
        }

        private void PopulateLayoutListbox()
        {
            lbSavedLayouts.Items.Clear();

            foreach (RenderSurfaceLayout t in LayoutManager.SavedLayouts)
                lbSavedLayouts.Items.Add(t.Name);
        }

        /// <summary>
        /// Keeps the first two fixed entries, drops everything after them, then adds one item per
        /// saved layout with the layout as its tag. ContextMenu_IsVisibleChanged also calls this
        /// with null arguments, which it never reads.
        /// </summary>
        private void miCustomFrameLayouts_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            while (miCustomFrameLayouts.Items.Count > 2)
                miCustomFrameLayouts.Items.RemoveAt(2);

            if (LayoutManager.SavedLayouts.Count > 0)
            {
                foreach (RenderSurfaceLayout o in LayoutManager.SavedLayouts)
                {
                    MenuItem mi = new MenuItem();
                    mi.Header = o.Name;
                    mi.Tag = o;
                    mi.Click += CustomRenderSurfaceLayout_Click;
                    miCustomFrameLayouts.Items.Add(mi);
                }
            }
        }

        /// <summary>
        /// Stores the chosen layout and the custom-layout flag, and writes the settings before the
        /// surfaces are laid out.
        /// </summary>
        private void CustomRenderSurfaceLayout_Click(object sender, RoutedEventArgs e)
        {
            App.CustomLayout = (sender as MenuItem).Tag as RenderSurfaceLayout;
            App.UseCustomLayout = 1;

            App.WriteGeneralSettings();

            LayoutRenderSurfaces(App.CustomLayout);
        }

        /// <summary>
        /// Runs on every visibility change, both showing and hiding, so the layout entries are
        /// rebuilt each time.
        /// </summary>
        private void ContextMenu_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            miCustomFrameLayouts_PreviewMouseDown(null, null);
        }
        #endregion Render_Surfaces


        private void StreamingSettingsMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Opened as a modal dialog, so this handler returns only after the window closes.
            StreamingTargetManager.winStreaming.ShowDialog();
        }

        #region ALPACAS
        private void miALPACASSignIn_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // The login window is prefilled with the client's current username and remember-me
            // choice.
            ALPACASLoginWindow loginForm = new ALPACASLoginWindow(GURU.Core.ALPACAS.Client.Username, GURU.Core.ALPACAS.Client.RememberMe);
            loginForm.ShowDialog();
        }

        /// <summary>
        /// The body is empty, so any messages passed in here are not used by this window.
        /// </summary>
        public void ALPACASChatMessagesReceived(List<ChatMessage> Messages)
        {

        }

        private void miALPACASSignOut_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Signing out goes through the shared ALPACAS client, not through this window.
            GURU.Core.ALPACAS.Client.SignOut();
        }
        #endregion ALPACAS
    }
}
