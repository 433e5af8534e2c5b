/*
 * Event handlers for the main window's tools, menus and playback controls. They pass user input to
 * tool objects obtained through each tool class's Get(), to DataManager bindings and to App
 * settings. SelectTool puts the chosen tool's tab pages into ToolTabs, and tab changes are then
 * passed back to that tool. Parameter text boxes are parsed on every edit. Binding combo boxes are
 * refilled each time they are pressed, with their selection handler detached during the refill.
 * Live-data menu items create a polling series on first use and afterwards only start or stop
 * polling. They record what was created in the PollingDOWs and PollingSMN lists.
 */
using GURU.Core;
using GURU2.DirectX;
using GURU2.GIS;
using GURU2.Tools;
using GURU2.Utilities;
using GURU2.Operations;
using GURU2.Data;
using GURU2.Rendering;
using Microsoft.Research.Science.Data;
using Newtonsoft.Json.Linq;
using PureHDF;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using XAMLRoutedEventArgs = System.Windows.RoutedEventArgs;
using Thickness = System.Windows.Thickness;


namespace GURU2 {
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window, GURUApplication {

		/// <summary>
		/// Stores the tool in the static Tool.SelectedTool, then shows its pages. A null tool
		/// leaves the tab area empty and calls nothing. OnSelect runs last, after the pages and the
		/// selected index are in place.
		/// </summary>
		private void SelectTool(Tool t) {
            Tool.SelectedTool = t;

            // Clearing first removes the previous tool's pages, so pages from two tools never
            // appear together.
            ToolTabs.Items.Clear();
            if (t != null) {
                foreach (TabItem ti in Tool.SelectedTool.TabPages) {
                    // Each page is made visible before it is added, whatever visibility it was
                    // left with.
                    ti.Visibility = Visibility.Visible;
                    ToolTabs.Items.Add(ti);
                }
                // SelectedTab of -1 means the tool has no tab to return to, so the first page is
                // shown. Setting SelectedIndex can raise ToolTabs_SelectionChanged, which then
                // calls OnChangeTab before OnSelect.
                if (Tool.SelectedTool.SelectedTab != -1) {
                    ToolTabs.SelectedIndex = Tool.SelectedTool.SelectedTab;
                } else {
                    ToolTabs.SelectedIndex = 0;
                }
                t.OnSelect();
            }
        }

        /// <summary>
        /// Passes the index and the tab's Tag string to the selected tool. When Items.Clear in
        /// SelectTool leaves nothing selected, SelectedItem is null and the call is skipped.
        /// </summary>
        private void ToolTabs_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (Tool.SelectedTool != null) {
                if (ToolTabs.SelectedItem != null) {
                    Tool.SelectedTool.OnChangeTab(ToolTabs.SelectedIndex, (ToolTabs.SelectedItem as TabItem).Tag as string);
                }
            }
        }

        private void GeneralSettings_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
            // ShowDialog blocks until the window closes, so ApplySettings reads the values the
            // user has just edited.
            configWindow.ShowDialog();
            ApplySettings();
        }

        /// <summary>
        /// Reapplies the App integer settings, where any value above zero means on. Tabs are
        /// Collapsed rather than Hidden, so a switched-off tab takes no header space.
        /// </summary>
        private void ApplySettings() {
            if (App.IQTabsVisible > 0) {
                tabIQ.Visibility = Visibility.Visible;
            } else {
                tabIQ.Visibility = Visibility.Collapsed;
            }

            if (App.NMEATabVisible > 0) {
                tabHeading.Visibility = Visibility.Visible;
            } else {
                tabHeading.Visibility = Visibility.Collapsed;
            }

            if (App.GPSTabVisible > 0) {
                tabGPS.Visibility = Visibility.Visible;
            } else {
                tabGPS.Visibility = Visibility.Collapsed;
            }

            // GNSS
            if (App.GPS_Enable > 0) {
                LocalGNSS.Begin();
            } else {
                LocalGNSS.End();
            }
            // With autoconnect on, the button is disabled, UserConnect is true and the label reads
            // "Disconnect". With autoconnect off, the user connects by hand.
            btnConnectGPS.IsEnabled = App.GPS_Autoconnect == 0;
            LocalGNSS.UserConnect = (App.GPS_Autoconnect > 0);
            btnConnectGPS.Content = LocalGNSS.UserConnect ? "Disconnect" : "Connect";

            // New row definitions are built on every call, with fixed heights of 28 for the two
            // bar rows and 22 for the status bar, plus one star row that takes the remaining
            // space.
            RowDefinition normalRow = new RowDefinition();
            normalRow.Height = new GridLength(28);
            RowDefinition normalRow2 = new RowDefinition();
            normalRow2.Height = new GridLength(28);
            RowDefinition statusBarRow = new RowDefinition();
            statusBarRow.Height = new GridLength(22);
            RowDefinition contentRow = new RowDefinition();
            contentRow.Height = new GridLength(1, GridUnitType.Star);

            // Looper on top: the rows are bar, looper, content, status. TabGrid covers only the
            // content row and has no margin.
            if (App.Layout_LooperPositionTop > 0) {
                LayoutGrid.RowDefinitions.Clear();
                LayoutGrid.RowDefinitions.Add(normalRow);  // 0
                LayoutGrid.RowDefinitions.Add(normalRow2);  // 1
                LayoutGrid.RowDefinitions.Add(contentRow);  // 2
                LayoutGrid.RowDefinitions.Add(statusBarRow);  // 3

                Grid.SetRow(TabGrid, 2);
                Grid.SetRowSpan(TabGrid, 1);
                TabGrid.Margin = new Thickness(0, 0, 0, 0);
                Grid.SetRow(LooperGrid, 1);
                Grid.SetRow(DataGrid, 2);
                Grid.SetRow(UserLayoutGrid, 2);
                Grid.SetRow(SolarToolGrid, 2);
            } else if (App.Layout_LooperPositionBottom > 0) {
                LayoutGrid.RowDefinitions.Clear();
                LayoutGrid.RowDefinitions.Add(normalRow);  // 0
                LayoutGrid.RowDefinitions.Add(contentRow);  // 1
                LayoutGrid.RowDefinitions.Add(normalRow2);  // 2
                LayoutGrid.RowDefinitions.Add(statusBarRow);  // 3

                Grid.SetRow(TabGrid, 1);
                Grid.SetRowSpan(TabGrid, 2);
                TabGrid.Margin = new Thickness(0, 20, 0, 0);
                Grid.SetRow(LooperGrid, 2);
                Grid.SetRow(DataGrid, 1);
                Grid.SetRow(UserLayoutGrid, 1);
                Grid.SetRow(SolarToolGrid, 1);
            }
        }

        private void ColorPaletteSettings_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
            PaletteWindow paletteWindow = new PaletteWindow();
            paletteWindow.ShowDialog();
        }

        private void AppDataMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
			// UseShellExecute is needed so the shell opens the folder instead of trying to run the
			// path as a program.
			Process.Start(new ProcessStartInfo(ApplicationData.Folders["Root"]) { UseShellExecute = true });
        }

        private void ExitMenu_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
            Close();
        }

        /// <summary>
        /// Opens the label's own context menu just below the label when the mouse is released, so a
        /// left click shows it as a drop-down.
        /// </summary>
        private void Tools_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
            (sender as Label).ContextMenu.IsEnabled = true;
            (sender as Label).ContextMenu.PlacementTarget = sender as Label;
            (sender as Label).ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            (sender as Label).ContextMenu.IsOpen = true;
        }

        private void cbBoundingBoxes_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // IgnoreCBChange lets BoundsTool change this combo box without this handler acting on
            // it.
            BoundsTool btl = (BoundsTool.Get() as BoundsTool);
            if (btl.IgnoreCBChange) { return; }
            // Entry 0, or no selection, stands for creating a new box. Every other entry maps to
            // box index minus one, so SelectedIndex 3 selects box 2 and leaves the tool idle.
            if (cbBoundingBoxes.SelectedIndex == 0 || cbBoundingBoxes.SelectedIndex == -1) {
                btl.SelectBoundingBox(-1);
                btl.SetState(BoundsToolState.Creating);
            } else {
                btl.SelectBoundingBox(cbBoundingBoxes.SelectedIndex - 1);
                btl.SetState(BoundsToolState.None);
            }
            Renderer.RerenderAll();
        }

		private void txtBoundingBoxName_TextChanged(object sender, TextChangedEventArgs e) {
			(BoundsTool.Get() as BoundsTool).UpdateBoundingBoxName(txtBoundingBoxName.Text);
		}

		private void BoundingBoxParameters_TextChanged(object sender, TextChangedEventArgs e) {
			(BoundsTool.Get() as BoundsTool).UpdateBoundingBoxFromText();
		}

		/// <summary>
		/// Rebuilds the list when the combo box is pressed, so it shows the bindings that exist at
		/// that moment. The item Tag keeps the DataBinding object itself.
		/// </summary>
		private void cbGriddingDB_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
			GriddingTool gt = (GriddingTool.Get() as GriddingTool);
            List<DataBinding> bindings = DataManager.GetBindings();

            // The handler is detached so that Items.Clear and the preselection do not call
            // SetDataBinding. Items are matched by reference. If the tool's current binding is
            // gone, preselect stays -1 and nothing is selected.
            cbGriddingDB.SelectionChanged -= cbGriddingDB_SelectionChanged;

            int preselect = -1;
            cbGriddingDB.Items.Clear();
            DataBinding selectedBinding = gt.GetSelectedDataBinding();
            foreach (DataBinding db in bindings) {
                ComboBoxItem new_cbi = new ComboBoxItem();
                new_cbi.Content = db.Name;
                int new_index = cbGriddingDB.Items.Add(new_cbi);
                new_cbi.Tag = db;
                if (db == selectedBinding) {
                    preselect = new_index;
                }
            }
            cbGriddingDB.SelectedIndex = preselect;
            cbGriddingDB.SelectionChanged += cbGriddingDB_SelectionChanged;
        }

		private void cbGriddingDB_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			GriddingTool gt = GriddingTool.Get() as GriddingTool;
			var cb = sender as ComboBox;
			
			// With no selected item the cast chain throws. The catch turns that into clearing the
			// tool's binding.
			try {
				gt.SetDataBinding((cb.SelectedItem as ComboBoxItem).Tag as DataBinding);
			} catch {
				gt.SetDataBinding(null);
			}
		}

 
        /// <summary>
        /// Toggles the coprocessor window. Activate brings it to the front when it is shown.
        /// </summary>
        private void CoprocessorMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
            if (winCoprocessor.IsVisible) {
                winCoprocessor.Hide();
            } else {
                winCoprocessor.Show();
                winCoprocessor.Activate();
            }
        }

        /// <summary>
        /// Toggles the console window and keeps the menu check mark and App.ShowConsole in step
        /// with it. The choice is then written to the settings.
        /// </summary>
        private void ConsoleMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
            if (winConsole.IsVisible) {
                winConsole.Hide();
                ConsoleMenuItem.IsChecked = false;
                App.ShowConsole = 0;
            } else {
                winConsole.Show();
                winConsole.Activate();
                ConsoleMenuItem.IsChecked = true;
                App.ShowConsole = 1;
            }
            App.WriteGeneralSettings();
        }

        private void GriddingParameters_TextChanged(object sender, TextChangedEventArgs e) {
			// Returns until the window has rendered, so text assigned while the window is being
			// built is not written to the tool.
			if (!Rendered) { return; }
			GriddingTool gt = GriddingTool.Get() as GriddingTool;
			
			// Each field is parsed on its own. Text that cannot be parsed, including an empty box,
			// sets that field's fixed default, so "abc" as cell size gives 100.0. With the
			// invariant culture "." is the decimal point and "," a group separator, so "1,5"
			// becomes 15.
			try {
				gt.CellSize = Convert.ToDouble(txtGriddingCellSize.Text, System.Globalization.CultureInfo.InvariantCulture);
			} catch {
				gt.CellSize = 100.0;
			}

			try {
				// Integer fields use the current culture and accept no decimals, so "2.5" layers
				// falls back to 1.
				gt.ZLayers = Convert.ToInt32(txtGriddingLayerCount.Text);
			} catch {
				gt.ZLayers = 1;
			}

			try {
				gt.ZLayerSpacing = Convert.ToDouble(txtGriddingLayerSpacing.Text, System.Globalization.CultureInfo.InvariantCulture);
			} catch {
				gt.ZLayerSpacing = 100.0;
			}

			try {
				gt.Coarseness = Convert.ToDouble(txtGriddingCoarseness.Text, System.Globalization.CultureInfo.InvariantCulture);
			} catch {
				gt.Coarseness = 250.0;
			}
			
			try {
				gt.SmoothingParameter = Convert.ToDouble(txtGriddingSmoothingParameter.Text, System.Globalization.CultureInfo.InvariantCulture);
			} catch {
				gt.SmoothingParameter = 1.33;
			}

			try {
				gt.ConvergenceParameter = Convert.ToDouble(txtGriddingConvergenceParameter.Text, System.Globalization.CultureInfo.InvariantCulture);
			} catch {
				gt.ConvergenceParameter = 0.30;
			}

			try {
				gt.Passes = Convert.ToInt32(txtGriddingPasses.Text);
			} catch {
				gt.Passes = 2;
			}

			try {
				gt.CutoffRadius = Convert.ToDouble(txtGriddingCutoffRadius.Text, System.Globalization.CultureInfo.InvariantCulture);
			} catch {
				gt.CutoffRadius = 1000.0;
			}

			try {
				gt.LowestLayer = Convert.ToDouble(txtGriddingLowestLayer.Text, System.Globalization.CultureInfo.InvariantCulture);
			} catch {
				gt.LowestLayer = 0.0;
			}

			try {
				gt.MotionU = Convert.ToDouble(txtGriddingU.Text, System.Globalization.CultureInfo.InvariantCulture);
			} catch {
				gt.MotionU = 0.0;
			}

			try {
				gt.MotionV = Convert.ToDouble(txtGriddingV.Text, System.Globalization.CultureInfo.InvariantCulture);
			} catch {
				gt.MotionV = 0.0;
			}

			try {
				// The velocity product text is stored as typed, with no parsing.
				gt.VelocityProduct = txtGriddingVelocity.Text;
			} catch {
			}

            // Coverage Mask
            {
                // Unlike the fields above, the mask values use TryParse. Bad or out-of-range text
                // keeps the previous value instead of resetting to a default. NumberStyles.Float
                // allows no group separators, so "1,5" is rejected here.
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                var st = System.Globalization.NumberStyles.Float;
                if (double.TryParse(txtGriddingMaskBelow.Text, st, ci, out double d)
                    && d >= 0) {
                    gt.Mask.BelowLowestBeam = d;
                }
                if (double.TryParse(txtGriddingMaskAbove.Text, st, ci, out double d2)
                   && d2 >= 0) {
                    gt.Mask.AboveHighestBeam = d2;
                }
                // The ray gap must be strictly positive. The three distance margins accept zero.
                if (double.TryParse(txtGriddingMaskRayGap.Text, st, ci, out double d3)
                   && d3 > 0) {
                    gt.Mask.MaxRayGap = d3;
                }
                if (double.TryParse(txtGriddingMaskBeyond.Text, st, ci, out double d4)
                   && d4 >= 0) {
                    gt.Mask.BeyondLastGate = d4;
                }
            }
        }

        private void ckbGriddingCoverageMask_Checked(object sender, RoutedEventArgs e) {
            (GriddingTool.Get() as GriddingTool).Mask.Enabled = ckbGriddingCoverageMask.IsChecked.GetValueOrDefault();
        }

        private void SynthesisParameters_TextChanged(object sender, TextChangedEventArgs e) {
			// Same guard and keep-the-last-valid-value rule as the coverage mask.
			if (!Rendered) { return; }
			var tool = DualDopplerTool.Get() as DualDopplerTool;
			var ci = System.Globalization.CultureInfo.InvariantCulture;

			double result;
			// The minimum beam-crossing angle must lie in [0, 90) and the maximum elevation in (0,
			// 90]. For example, "90" is accepted as the elevation but ignored as the crossing
			// angle.
			if (double.TryParse(txtDDMinBeamCrossing.Text, System.Globalization.NumberStyles.Float, ci, out result)
				&& result >= 0 && result < 90) {
				tool.SynthesisParameters.MinBeamCrossingDeg = result;
			}
			if (double.TryParse(txtDDMaxElevation.Text, System.Globalization.NumberStyles.Float, ci, out result)
				&& result > 0 && result <= 90) {
				tool.SynthesisParameters.MaxElevationDeg = result;
			}
		}

		private void ckbGriddingMotionCorrection_CheckChanged(object sender, RoutedEventArgs e) {
			GriddingTool.Get();
		}

		private void cbGriddingBoundingBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			GriddingTool gt = GriddingTool.Get() as GriddingTool;
			// The item's Tag holds the BoundingBox. With nothing selected, the tool's box is
			// cleared.
			var bothItem = (sender as ComboBox).SelectedItem as ComboBoxItem;
			if (bothItem != null) {
				gt.SelectedBoundingBox = bothItem.Tag as BoundingBox;
			} else {
				gt.SelectedBoundingBox = null;
			}
		}

		private void btnExecuteGridding_Click(object sender, XAMLRoutedEventArgs e) {
			(GriddingTool.Get() as GriddingTool).Launch();
		}
			
		/// <summary>
		/// PreviewMouseUp runs before the menu item toggles IsChecked. So an unchecked item is
		/// about to become checked, and the tracker is started.
		/// </summary>
		private void FleetPositions_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
			if (!(sender as MenuItem).IsChecked) {
				VehicleTracker.Begin();
			} else {
				VehicleTracker.End();
			}
		}

		private void SetupDeploymentMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
			// ShowDialog blocks the main window until the deployment window closes.
			winDeployment.ShowDialog();
		}

		/// <summary>
		/// Picks the overlay by the item's Tag. As with FleetPositions, !IsChecked is the state
		/// after the click. Every flag except transects is also stored in App as 1 or 0. Settings
		/// are written and the view redrawn even for an unknown tag.
		/// </summary>
		private void DeploymentOverlay_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
			MenuItem mi = (sender as MenuItem);
			switch (mi.Tag as string) {
				case "radars": // Click event is handled afterward
					Deployment.RenderRadars = !mi.IsChecked;
					App.Deployment_ShowRadars = Convert.ToInt32(Deployment.RenderRadars);
					break;
				case "duals":
					Deployment.RenderDuals = !mi.IsChecked;
					App.Deployment_ShowDualLobes = Convert.ToInt32(Deployment.RenderDuals);
					break;
				case "mesonets":
					Deployment.RenderMesonetVehicles = !mi.IsChecked;
					App.Deployment_ShowMesonets = Convert.ToInt32(Deployment.RenderMesonetVehicles);
					break;
				case "transects":
					Deployment.RenderTransects = !mi.IsChecked;
					break;
				case "nonmesonets":
					Deployment.RenderNonmesonetVehicles = !mi.IsChecked;
					App.Deployment_ShowNonmesonets = Convert.ToInt32(Deployment.RenderNonmesonetVehicles);
					break;
				case "pods":
					Deployment.RenderDeployableMesonet = !mi.IsChecked;
					App.Deployment_ShowDeployableMesonet = Convert.ToInt32(Deployment.RenderDeployableMesonet);
					break;
				default:
					break;
			}
			App.WriteGeneralSettings();
			Renderer.RerenderAll();
		}

		/// <summary>
		/// The first click on a header creates a live series at "/upload/&lt;tag&gt;/", starts it
		/// polling and records the header in PollingDOWs. Later clicks look the series up by header
		/// text and stop or restart polling, based on the check state before the toggle.
		/// </summary>
		private void LiveDOWData_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
			MenuItem mi = (sender as MenuItem);
			string s = mi.Header as string;
			string tag = mi.Tag as string;

			if (!PollingDOWs.Contains(s)) {
				LiveDataSeries l = DataManager.CreateRELAMPAGOLiveDataSeries(s, "/upload/" + tag + "/");
				l.BeginPolling();
				PollingDOWs.Add(s);
			} else {
				LiveDataSeries l = DataManager.GetDataseriesByShortname(s, DataManager.LiveDataSeriesDict) as LiveDataSeries;
				if (mi.IsChecked) {
					l.Poller.End();
				} else {
					l.BeginPolling();
				}
			}
		}

		private void LiveCSUData_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
			MenuItem mi = (sender as MenuItem);
			string s = mi.Header as string;
			string tag = mi.Tag as string;
			// The %UTC_DATE% token is passed on unchanged inside the path. This handler shares
			// PollingSMN with the SMN handlers below, so a header already created through either
			// menu only toggles polling.
			String remote_path = "/download/relampago/cfradial/" + tag + "/%UTC_DATE%/"; 

			// if the entry doesn't exist.
			if (!PollingSMN.Contains(s)) {
				// The sensor name shown is the header with " (C)" appended.
				LiveDataSeries l = DataManager.CreateRELAMPAGOLiveDataSeries(s, remote_path);
				l.OverrideSensorName = s + " (C)";
				l.BeginPolling();
				PollingSMN.Add(s);
			} else {
				LiveDataSeries l = DataManager.GetDataseriesByShortname(s, DataManager.LiveDataSeriesDict) as LiveDataSeries;
				if (mi.IsChecked) {
					l.Poller.End();
				} else {
					l.BeginPolling();
				}
			}
		}

		private void LiveSMNData_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
			MenuItem mi = (sender as MenuItem);
			// WPF menu headers write a literal underscore as "__", so it is collapsed back to "_".
			// A header "A__SR" becomes "A_SR", and the path gains "short_range/" before the date
			// token.
			string s = (mi.Header as string).Replace("__", "_");
			string tag = mi.Tag as string;
			String remote_path = "/download/relampago/cfradial/" + tag + "/";
			if (s.EndsWith("_SR")) { remote_path += "short_range/"; }
			else if (s.EndsWith("_LR")) { remote_path += "long_range/"; }
			// The date token always comes last, after any range folder.
			remote_path += "%UTC_DATE%/";

			// if the entry doesn't exist.
			if (!PollingSMN.Contains(s)) {
				LiveDataSeries l = DataManager.CreateRELAMPAGOLiveDataSeries(s, remote_path);
				l.OverrideSensorName = s + " (C)";
				l.BeginPolling();
				PollingSMN.Add(s);
			} else {
				LiveDataSeries l = DataManager.GetDataseriesByShortname(s, DataManager.LiveDataSeriesDict) as LiveDataSeries;
				if (mi.IsChecked) {
					l.Poller.End();
				} else {
					l.BeginPolling();
				}
			}
		}

		private void LiveMosaicSMNData_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
			MenuItem mi = (sender as MenuItem);
			string s = (mi.Header as string).Replace("__", "_");
			string tag = mi.Tag as string;
			// Same create-once, toggle-afterwards flow as the SMN handler, with a path under
			// mdv/radar and no range folder.
			String remote_path = "/download/relampago/mdv/radar/" + tag + "/%UTC_DATE%/";

			// if the entry doesn't exist.
			if (!PollingSMN.Contains(s)) {
				LiveDataSeries l = DataManager.CreateRELAMPAGOLiveDataSeries(s, remote_path);
				l.OverrideSensorName = s + " (C)";
				l.BeginPolling();
				PollingSMN.Add(s);
			} else {
				LiveDataSeries l = DataManager.GetDataseriesByShortname(s, DataManager.LiveDataSeriesDict) as LiveDataSeries;
				if (mi.IsChecked) {
					l.Poller.End();
				} else {
					l.BeginPolling();
				}
			}
		}

		private void btnJumpBgn_Click(object sender, RoutedEventArgs e) {
			// The step and jump buttons do nothing when no binding is selected. Each moves that
			// binding's selection by level.
			DataBinding db = DataManager.GetSelectedDataBinding();
			if (db is null)
				return;
			db.SelectFirstByLevel();
		}

		private void btnStepPrv_Click(object sender, RoutedEventArgs e) {
			DataBinding db = DataManager.GetSelectedDataBinding();
			if (db is null)
				return;
			db.ChangeSelection(DataBindingMove.PreviousByLevel);
		}

		/// <summary>
		/// Play toggles the looper of the selected binding. The looper controls are refreshed even
		/// when there is no binding.
		/// </summary>
		private void btnPsePlay_Click(object sender, RoutedEventArgs e) {
			DataBinding db = DataManager.GetSelectedDataBinding();
			if (db != null) {
				if (db.DataLooper.isLooping) {
					db.DataLooper.End();
				} else {
					db.DataLooper.Begin();
				}
			}
			UpdateLooperControls();
		}

		private void btnStepNxt_Click(object sender, RoutedEventArgs e) {
			DataBinding db = DataManager.GetSelectedDataBinding();
			if (db is null)
				return;
			db.ChangeSelection(DataBindingMove.NextByLevel);
		}

		private void btnJumpEnd_Click(object sender, RoutedEventArgs e) {
			DataBinding db = DataManager.GetSelectedDataBinding();
			if (db is null)
				return;
			db.SelectLastByLevel();
		}

		private void txtDummyFocus_TextChanged(object sender, TextChangedEventArgs e) {
			// Any text typed into the dummy box is erased at once. The TextChanged raised by this
			// assignment finds the box already empty.
			txtDummyFocus.Text = "";
		}

		private void FleetPositionsOverlay_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
			MenuItem mi = (sender as MenuItem);
			// Unlike the deployment overlay, this matches the item's Header text, so renaming a
			// header silently disables its case.
			switch (mi.Header as string) {
				case "Radars":
					VehicleTracker.DrawRadars = !mi.IsChecked;
					break;
				case "Mesonets":
					VehicleTracker.DrawMesonets = !mi.IsChecked;
					break;
				case "Roamers":
					VehicleTracker.DrawRoamers = !mi.IsChecked;
					break;
				case "Other":
					VehicleTracker.DrawOther = !mi.IsChecked;
					break;
				default:
					break;
			}
			Renderer.RerenderAll();
		}

		private void ManagePlacemarks_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
			// Show is not modal, so the placemarks window stays open alongside the main window.
			winPlacemarks.Show();
		}

		private void ckbIgnoreZ_Checked(object sender, RoutedEventArgs e) {
			(GriddingTool.Get() as GriddingTool).IgnoreZ = ckbIgnoreZ.IsChecked.Value;
		}

		/// <summary>
		/// Same refill pattern as the gridding combo box, preselecting the tool's current primary
		/// binding.
		/// </summary>
		private void cbDDPrimaryDB_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
			DualDopplerTool DD = (DualDopplerTool.Get() as DualDopplerTool);
			List<DataBinding> bindings = DataManager.GetBindings();

			cbDDPrimaryDB.SelectionChanged -= cbDDPrimaryDB_SelectionChanged;

			int preselect = -1;
			cbDDPrimaryDB.Items.Clear();
			DataBinding selectedBinding = DD.GetPrimaryDataBinding();
			foreach (DataBinding db in bindings) {
				ComboBoxItem new_cbi = new ComboBoxItem();
				new_cbi.Content = db.Name;
				int new_index = cbDDPrimaryDB.Items.Add(new_cbi);
				new_cbi.Tag = db;
				if (db == selectedBinding) {
					preselect = new_index;
				}
			}
			cbDDPrimaryDB.SelectedIndex = preselect;
			cbDDPrimaryDB.SelectionChanged += cbDDPrimaryDB_SelectionChanged;
		}

		private void cbDDPrimaryDB_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            DualDopplerTool ddt = DualDopplerTool.Get() as DualDopplerTool;
			var cb = sender as ComboBox;

			try {
				// A missing selection throws inside the cast chain and is turned into clearing the
				// primary binding.
				ddt.SetPrimaryDataBinding((cb.SelectedItem as ComboBoxItem).Tag as DataBinding);
			} catch {
				ddt.SetPrimaryDataBinding(null);
			}
		}

		/// <summary>
		/// Same refill for the secondary binding, preselecting the tool's current secondary
		/// binding.
		/// </summary>
		private void cbDDSecondaryDB_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
			DualDopplerTool DD = (DualDopplerTool.Get() as DualDopplerTool);
			List<DataBinding> bindings = DataManager.GetBindings();

			cbDDSecondaryDB.SelectionChanged -= cbDDSecondaryDB_SelectionChanged;

			int preselect = -1;
			cbDDSecondaryDB.Items.Clear();
			DataBinding selectedBinding = DD.GetSecondaryDataBinding();
			foreach (DataBinding db in bindings) {
				ComboBoxItem new_cbi = new ComboBoxItem();
				new_cbi.Content = db.Name;
				int new_index = cbDDSecondaryDB.Items.Add(new_cbi);
				new_cbi.Tag = db;
				if (db == selectedBinding) {
					preselect = new_index;
				}
			}
			cbDDSecondaryDB.SelectedIndex = preselect;
			cbDDSecondaryDB.SelectionChanged += cbDDSecondaryDB_SelectionChanged;
		}

		private void cbDDSecondaryDB_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            DualDopplerTool ddt = DualDopplerTool.Get() as DualDopplerTool;
			var cb = sender as ComboBox;

			try {
				// A missing selection clears the secondary binding in the same way.
				ddt.SetSecondaryDataBinding((cb.SelectedItem as ComboBoxItem).Tag as DataBinding);
			} catch {
				ddt.SetSecondaryDataBinding(null);
			}
		}

		private void btnDDLaunch_Click(object sender, RoutedEventArgs e) {
            DualDopplerTool ddt = DualDopplerTool.Get() as DualDopplerTool;
            // Launches dual-Doppler synthesis with the bindings and synthesis parameters stored
            // above.
            ddt.Launch();
		}

        private void rbDDPrimaryDBAutomatic_Checked(object sender, RoutedEventArgs e) {
			(DualDopplerTool.Get() as DualDopplerTool).PrimaryDBAutoSelect = rbDDPrimaryDBAutomatic.IsChecked.Value;
		}

		private void ExportLoopMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
            var db = DataManager.GetSelectedDataBinding();
            if (db == null) return;
            // Looping is stopped before export so the export starts from a still frame.
            if (db.DataLooper.isLooping) {
                db.DataLooper.End();
            }
            DPI = D3DControl.GetDPI(DataGrid);
            System.Windows.Media.VisualTreeHelper.GetDescendantBounds(DataGrid);
            // DesiredSize is in 1/96-inch units and is scaled to pixels by the DPI. For a width of
            // 799.5 at 144 DPI: ceil(800.5) = 801, then 801 × 144 / 96 = 1201.5, which the cast
            // truncates to 1201.
            DGWidth = (int)(Math.Ceiling(DataGrid.DesiredSize.Width+1) * DPI[0] / 96);
            DGHeight = (int)(Math.Ceiling(DataGrid.DesiredSize.Height+1) * DPI[1] / 96);
            // The export reads the DGWidth and DGHeight fields set just above, so they must be
            // assigned first.
            ExportVideoLoop();
        }
    }
}
