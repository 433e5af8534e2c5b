using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Threading;
using System.Collections.Generic;
using System.IO.Compression;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using GURU.Core;
using GURU2.Data;
using GURU2.Rendering;
using GURU2.Utilities;
using GURU2.Operations;
using GURU2.GIS;
using GURU2.Tools;
using System.Globalization;

namespace GURU2
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window, GURUApplication
	{
		/// <summary>
		/// Initializes the various tools
		/// </summary>
		private void InitializeTools()
		{
			// Define bounds tool
			BoundsTool boundsTool = BoundsTool.Get() as BoundsTool;
			// ToolMenuItem_PreviewMouseUp reads this Tag back as a Tool. A menu item whose Tag is
			// not a Tool selects no tool and empties the tool tabs.
			BoundsToolMenuItem.Tag = boundsTool;
			boundsTool.TabPages.Add(tabBounds);
			boundsTool.cbBoundingBoxes = cbBoundingBoxes;
			boundsTool.NameChanged = txtBoundingBoxName_TextChanged;
			boundsTool.txtBoundingBoxName = txtBoundingBoxName;
			boundsTool.ParametersChanged = BoundingBoxParameters_TextChanged;
			boundsTool.txtBoundingBoxLatitudeOrigin = txtBoundingBoxOriginLatitude;
			boundsTool.txtBoundingBoxLongitudeOrigin = txtBoundingBoxOriginLongitude;
			boundsTool.txtBoundingBoxWidth = txtBoundingBoxWidth;
			boundsTool.txtBoundingBoxHeight = txtBoundingBoxHeight;

			// Define dual doppler tool
			DualDopplerTool ddTool = DualDopplerTool.Get() as DualDopplerTool;
			DualDopplerToolMenuItem.Tag = ddTool;
			// tabBounds is also given to the bounds and gridding tools. A TabItem can have only
			// one parent, which works because SelectTool clears ToolTabs before adding the chosen
			// tool's pages.
			ddTool.TabPages.Add(tabBounds);
			ddTool.TabPages.Add(tabDualDopplerDataSources);
			ddTool.TabPages.Add(tabGridParameters);
			ddTool.TabPages.Add(tabDualDopplerSynthesis);
			ddTool.rbDDPrimaryDBAutomatic = rbDDPrimaryDBAutomatic;
			ddTool.rbDDPrimaryDBManual = rbDDPrimaryDBManual;
			ddTool.btnDDPrimaryDBSelectData = btnDDPrimaryDBSelectData;
			ddTool.lblDDPrimaryDBSelectedData = lblDDPrimaryDBSelectedData;
			ddTool.lblDDPrimaryDBDataStartTime = lblDDPrimaryDBDataStart;
			ddTool.lblDDPrimaryDBDataDuration = lblDDPrimaryDBDataDuration;
			ddTool.rbDDSecondaryDBAutomatic = rbDDSecondaryDBAutomatic;
			ddTool.rbDDSecondaryDBManual = rbDDSecondaryDBManual;
			ddTool.btnDDSecondaryDBSelectData = btnDDSecondaryDBSelectData;
			ddTool.lblDDSecondaryDBSelectedData = lblDDSecondaryDBSelectedData;
			ddTool.lblDDSecondaryDBDataStartTime = lblDDSecondaryDBDataStart;
			ddTool.lblDDSecondaryDBDataDuration = lblDDSecondaryDBDataDuration;
			// The gridding tool below is given the same button.
			ddTool.btnLaunchGriding = btnExecuteGridding;

			// Define gridding tool
			GriddingTool gridTool = GriddingTool.Get() as GriddingTool;
			GriddingToolMenuItem.Tag = gridTool;
			gridTool.TabPages.Add(tabBounds);
			gridTool.TabPages.Add(tabGriddingDataSource);
			gridTool.TabPages.Add(tabGridParameters);
			gridTool.cbGriddingDB = cbGriddingDB;
			gridTool.cbGriddingDB_SelectionChanged = cbGriddingDB_SelectionChanged;
			gridTool.cbGriddingBB = cbGriddingBoundingBox;
			gridTool.rbGriddingAutomatic = rbGriddingAutomatic;
			gridTool.rbGriddingManual = rbGriddingManual;
			gridTool.btnGriddingSelectData = btnGriddingSelectData;
			gridTool.lblGriddingSelectedData = lblGriddingSelectedData;
			gridTool.lblGriddingDataStartTime = lblGriddingDataStartTime;
			gridTool.lblGriddingDataDuration = lblGriddingDataDuration;
			gridTool.btnLaunchGridding = btnExecuteGridding;

			// Define axisymmetric tool
			AxisymmetricAnalysisTool aaTool = AxisymmetricAnalysisTool.Get() as AxisymmetricAnalysisTool;
			AxisymmetricMenuItem.Tag = aaTool;
			aaTool.TabPages.Add(tabAxisymData);

			// Define annotation tool
			AnnotationTool annTool = AnnotationTool.Get() as AnnotationTool;
			miALPACASAnnotations.Tag = annTool;
			annTool.TabPages.Add(tabAnnotationDeployment);
			annTool.TabPages.Add(tabAnnotationAnotation);
			annTool.TabPages.Add(tabAnnotationHistory);

			// Define Solar Alignment Tool
			SolarTool solarTool = SolarTool.Get() as SolarTool;
			SolarAlignmentMenuItem.Tag = solarTool;
			solarTool.TabPages.Add(tabSolar);
			solarTool.TabPages.Add(tabSolarDetect);

			// Define Labeling Tool
			LabelingTool labelTool = LabelingTool.Get() as LabelingTool;

			// Deploy Instruments Tool
			DeploymentTool deployTool = DeploymentTool.Get() as DeploymentTool;
			DeployInstrumentsMenuItem.Tag = deployTool;
			deployTool.TabPages.Add(tabInstrumentDeploy);

			// Define measure tool
			MeasureTool measureTool = MeasureTool.Get() as MeasureTool;
			MeasureMenuItem.Tag = measureTool;

			// Define RGB composite generation tool
			RGBProductTool rgbTool = RGBProductTool.Get() as RGBProductTool;
			RGBProductMenuItem.Tag = rgbTool;

			// Start with no tool selected
			SelectTool(null);
		}

		/// <summary>
		/// Handler for the tool selection events
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ToolMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Get the tool linked to the menu item and select it
			Tool t = (sender as MenuItem).Tag as Tool;
			// A null tool is allowed: SelectTool clears the tabs and selects nothing.
			SelectTool(t);
		}

		/// <summary>
		/// Selects the given tool in this interface
		/// </summary>
		/// <param name="t">The tool to select</param>
		private void SelectTool(Tool t)
		{
			// Set the tool in the tool class
			Tool.SelectedTool = t;

			// Clear the tool tabs
			ToolTabs.Items.Clear();

			// Load new tabs if the tool isn't null
			if (t != null)
			{
				// Add the new tabs
				foreach (TabItem tab in Tool.SelectedTool.TabPages)
				{
					// Show the tab
					tab.Visibility = Visibility.Visible;

					// Add it to the tab holder
					ToolTabs.Items.Add(tab);
				}

				// Select the selected tab
				if (Tool.SelectedTool.SelectedTab != -1)
					ToolTabs.SelectedIndex = Tool.SelectedTool.SelectedTab;
				else
					ToolTabs.SelectedIndex = 0;

				// Call the select event for the tool
				t.OnSelect();
			}
		}

		/// <summary>
		/// Handler for the tab selection change event of the tool tabs (left side of the screen)
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ToolTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Ensure a tool exists, such that we don't experience crashes
			if (Tool.SelectedTool != null && ToolTabs.SelectedItem != null)
			{
				// Call the selection change event of the tool
				Tool.SelectedTool.OnChangeTab(
					ToolTabs.SelectedIndex,
					(ToolTabs.SelectedItem as TabItem).Tag as string);
			}
		}

		private void GeneralSettings_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Show the settings dialog
			configWindow.ShowDialog();
			// Settings are reapplied whenever the dialog closes, however it was closed.
			ApplySettings();
		}

		private void ApplySettings()
		{
			// Figure out which tabs to show
			tabIQ.Visibility = (App.IQTabsVisible > 0) ? Visibility.Visible : Visibility.Collapsed;
			// Settings flags are ints, and any value above 0 counts as on.
			tabHeading.Visibility = (App.NMEATabVisible > 0) ? Visibility.Visible : Visibility.Collapsed;
			tabGPS.Visibility = (App.GPSTabVisible > 0) ? Visibility.Visible : Visibility.Collapsed;

			// Connections
			if (App.GPS_Enable > 0) LocalGNSS.Begin();
			else LocalGNSS.End();
			// With autoconnect on, the button is disabled and reads "Disconnect". With it off, the
			// user connects by hand.
			btnConnectGPS.IsEnabled = (App.GPS_Autoconnect == 0);
			LocalGNSS.UserConnect = (App.GPS_Autoconnect > 0);
			btnConnectGPS.Content = LocalGNSS.UserConnect ? "Disconnect" : "Connect";

			// Figure out the layout
			RowDefinition r0 = new RowDefinition();
			r0.Height = new GridLength(28.0);
			RowDefinition r1 = new RowDefinition();
			r1.Height = new GridLength(28.0);
			RowDefinition r2 = new RowDefinition();
			r2.Height = new GridLength(22.0);
			RowDefinition r3 = new RowDefinition();
			r3.Height = new GridLength(1, GridUnitType.Star);
			// With neither looper flag set, the current layout is left unchanged. With both set,
			// the top position wins.
			if (App.Layout_LooperPositionTop > 0)
			{
				// Move the elements to the top
				LayoutGrid.RowDefinitions.Clear();
				LayoutGrid.RowDefinitions.Add(r0);
				LayoutGrid.RowDefinitions.Add(r1);
				LayoutGrid.RowDefinitions.Add(r3);
				LayoutGrid.RowDefinitions.Add(r2);

				// At the top, the tab grid occupies only the star row, below the looper row.
				Grid.SetRow(TabGrid, 2);
				Grid.SetRowSpan(TabGrid, 1);
				TabGrid.Margin = new Thickness(0, 0, 0, 0);

				Grid.SetRow(LooperGrid, 1);
				Grid.SetRow(DataGrid, 2);
				Grid.SetRow(UserLayoutGrid, 2);
				Grid.SetRow(SolarToolGrid, 2);
			}

			else if (App.Layout_LooperPositionBottom > 0)
			{
				// Move the elements to the bottom
				LayoutGrid.RowDefinitions.Clear();
				LayoutGrid.RowDefinitions.Add(r0);
				LayoutGrid.RowDefinitions.Add(r3);
				LayoutGrid.RowDefinitions.Add(r1);
				LayoutGrid.RowDefinitions.Add(r2);

				Grid.SetRow(TabGrid, 1);
				// At the bottom, the tab grid spans the star row and the looper row below it, with
				// a 20-unit top margin.
				Grid.SetRowSpan(TabGrid, 2);
				TabGrid.Margin = new Thickness(0, 20, 0, 0);

				Grid.SetRow(LooperGrid, 2);
				Grid.SetRow(DataGrid, 1);
				Grid.SetRow(UserLayoutGrid, 1);
				Grid.SetRow(SolarToolGrid, 1);
			}
		}

		private void ColorPaletteSettings_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Show the palette managment dialog
			PaletteWindow palatteForm = new PaletteWindow();
			palatteForm.ShowDialog();
		}

		private void AppDataMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Passing a folder path to Process.Start opens that folder in the shell.
			Process.Start(ApplicationData.Folders["Root"]);
		}

		private void ExitMenu_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Close the application
			Close();
		}

		/// <summary>
		/// Opens the label's context menu on a plain click, placed below the label.
		/// </summary>
		private void Tools_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			(sender as Label).ContextMenu.IsEnabled = true;
			(sender as Label).ContextMenu.PlacementTarget = (sender as Label);
			(sender as Label).ContextMenu.Placement = PlacementMode.Bottom;
			(sender as Label).ContextMenu.IsOpen = true;
		}

		private void cbBoundingBoxes_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Get the bounds tool
			BoundsTool bt = BoundsTool.Get() as BoundsTool;

			// Do no work if I'm ignoring the event
			if (bt.IgnoreCBChange)
				return;

			// Figure out which bounding box is selected
			if (cbBoundingBoxes.SelectedIndex == 0 || cbBoundingBoxes.SelectedIndex == -1)
			{
				// Entry 0 stands for a new box, and -1 means nothing is selected. Both enter
				// Creating with no box selected.
				bt.SelectBoundingBox(-1);
				bt.SetState(BoundsToolState.Creating);
			}
			else
			{
				// Combo entries sit one above the box list because of entry 0. For example, entry
				// 3 selects bounding box 2.
				bt.SelectBoundingBox(cbBoundingBoxes.SelectedIndex - 1);
				bt.SetState(BoundsToolState.None);
			}

			// Rerender everything
			Renderer.RerenderAll();
		}

		private void txtBoundingBoxName_TextChanged(object sender, TextChangedEventArgs e)
		{
			// The textbox has been changed, make a call to update the bounding box's name
			BoundsTool bt = BoundsTool.Get() as BoundsTool;
			bt.UpdateBoundingBoxName(txtBoundingBoxName.Text);
		}

		private void BoundingBoxParameters_TextChanged(object sender, TextChangedEventArgs e)
		{
			// The textbox has been changed, make a call to update the bounding box's parameters
			BoundsTool bt = BoundsTool.Get() as BoundsTool;
			bt.UpdateBoundingBoxFromText();
		}

		/// <summary>
		/// The list is rebuilt each time the box is opened, so bindings added since the last open
		/// show up. SelectionChanged is unhooked first because Clear and the index assignment would
		/// otherwise push a transient or null selection into the tool.
		/// </summary>
		private void cbGriddingDB_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			GriddingTool gt = GriddingTool.Get() as GriddingTool;

			// Get all data bindings
			List<DataBinding> bindingList = DataManager.GetBindings();

			// Remove the selection changed event
			cbGriddingDB.SelectionChanged -= cbGriddingDB_SelectionChanged;

			// First remove all selection options from the combo box
			int SelectedIndex = -1;
			// Clearing drops the selection to -1. If the tool's current binding is no longer
			// listed, the box stays empty while the tool keeps that binding, because the handler
			// is detached.
			cbGriddingDB.Items.Clear();

			DataBinding fixBinding = gt.GetSelectedDataBinding();

			// Add in all data streams
			foreach (DataBinding db in bindingList)
			{
				// Create an item and populate it
				ComboBoxItem itm = new ComboBoxItem();
				itm.Content = db.Name;

				// Make sure the item is added and get its index
				int lastIndex = cbGriddingDB.Items.Add(itm);

				// Store the linked item in this new combo box item
				itm.Tag = db;

				// Check to see if this data binding is the currently selected one. If so select it.
				if (db == fixBinding) SelectedIndex = lastIndex;
			}

			// Assign the selected index
			cbGriddingDB.SelectedIndex = SelectedIndex;

			// Replace the selection changed event
			cbGriddingDB.SelectionChanged += cbGriddingDB_SelectionChanged;
		}
		private void cbGriddingDB_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			GriddingTool gt = GriddingTool.Get() as GriddingTool;
			ComboBox cb = sender as ComboBox;
			try
			{
				// An empty selection makes itm null, and the NullReferenceException lands in the
				// catch, which clears the tool's binding.
				ComboBoxItem itm = cb.SelectedItem as ComboBoxItem;
				gt.SetDataBinding(itm.Tag as DataBinding);
			}
			catch
			{
				gt.SetDataBinding(null);
			}
		}

		private void CoprocessorMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Show or hide the window
			if (winCoprocessor.IsVisible)
			{
				// Hide keeps the window instance, so it can be shown again with its state intact.
				winCoprocessor.Hide();
			}
			else
			{
				winCoprocessor.Show();
				winCoprocessor.Activate();
			}
		}

		private void ConsoleMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Show or hide the window
			if (winConsole.IsVisible)
			{
				winConsole.Hide();
				ConsoleMenuItem.IsChecked = false;
				// The console state is saved immediately, as 0 or 1.
				App.ShowConsole = 0;
			}
			else
			{
				winConsole.Show();
				winConsole.Activate();
				ConsoleMenuItem.IsChecked = true;
				App.ShowConsole = 1;
			}

			// Store this
			App.WriteGeneralSettings();
		}

		/// <summary>
		/// Every field is reparsed on each keystroke in any of them. A field that is empty,
		/// unparseable or out of range falls back to its own default in the catch below it.
		/// </summary>
		private void GriddingParameters_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Don't do work if the application has not been rendered yet
			if (!Rendered) return;

			// Get the gridding tool
			GriddingTool gt = GriddingTool.Get() as GriddingTool;

			// Load in the gridding parameters from the textboxes
			try
			{
				// Invariant culture makes "." the decimal mark whatever the system locale is. A
				// comma is read as a group separator, so "1,5" becomes 15.
				gt.CellSize = Convert.ToDouble(txtGriddingCellSize.Text, CultureInfo.InvariantCulture);
			}
			catch
			{
				gt.CellSize = 100;
			}

			try
			{
				// The integer fields use the current culture and accept no fraction, so "3.0"
				// falls back to 1 layer.
				gt.ZLayers = Convert.ToInt32(txtGriddingLayerCount.Text);
			}
			catch
			{
				gt.ZLayers = 1;
			}
			try
			{
				gt.ZLayerSpacing = Convert.ToDouble(txtGriddingLayerSpacing.Text, CultureInfo.InvariantCulture);
			}
			catch
			{
				gt.ZLayerSpacing = 100;
			}

			try
			{
				gt.Coarseness = Convert.ToDouble(txtGriddingCoarseness.Text, CultureInfo.InvariantCulture);
			}
			catch
			{
				gt.Coarseness = 250;
			}

			try
			{
				gt.SmoothingParameter = Convert.ToDouble(txtGriddingSmoothingParameter.Text, CultureInfo.InvariantCulture);
			}
			catch
			{
				gt.SmoothingParameter = 1.33;
			}

			try
			{
				gt.ConvergenceParameter = Convert.ToDouble(txtGriddingConvergenceParameter.Text, CultureInfo.InvariantCulture);
			}
			catch
			{
				gt.ConvergenceParameter = 0.3;
			}

			try
			{
				// For example, "2.5" or an empty box gives the default of 2 passes.
				gt.Passes = Convert.ToInt32(txtGriddingPasses.Text);
			}
			catch
			{
				gt.Passes = 2;
			}

			try
			{
				gt.CutoffRadius = Convert.ToDouble(txtGriddingCutoffRadius.Text, CultureInfo.InvariantCulture);
			}
			catch
			{
				gt.CutoffRadius = 1000;
			}

			try
			{
				gt.LowestLayer = Convert.ToDouble(txtGriddingLowestLayer.Text, CultureInfo.InvariantCulture);
			}
			catch
			{
				gt.LowestLayer = 0;
			}

			try
			{
				gt.MotionU = Convert.ToDouble(txtGriddingU.Text, CultureInfo.InvariantCulture);
			}
			catch
			{
				gt.MotionU = 0;
			}

			try
			{
				gt.MotionV = Convert.ToDouble(txtGriddingV.Text, CultureInfo.InvariantCulture);
			}
			catch
			{
				gt.MotionV = 0;
			}

			try
			{
				// Stored as typed, with no parsing.
				gt.VelocityProduct = txtGriddingVelocity.Text;
			}
			catch
			{
			}
		}

		private void ckbGriddingMotionCorrection_CheckChanged(object sender, RoutedEventArgs e)
		{
			GriddingTool gt = GriddingTool.Get() as GriddingTool;
		}

		private void cbGriddingBoundingBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Simply update the bounding box tool class
			GriddingTool gt = GriddingTool.Get() as GriddingTool;

			// Extract the bounding box tag
			ComboBoxItem itm = (sender as ComboBox).SelectedItem as ComboBoxItem;

			if (itm != null)
			{
				// A Tag that is not a BoundingBox gives null, the same as no selection.
				gt.SelectedBoundingBox = itm.Tag as GURU2.Tools.BoundingBox;
			}
			else
			{
				gt.SelectedBoundingBox = null;
			}
		}

		private void btnExecuteGridding_Click(object sender, RoutedEventArgs e)
		{
			GriddingTool gt = GriddingTool.Get() as GriddingTool;
			gt.Launch();
		}

		private void FleetPositions_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Get relevant information
			MenuItem itm = sender as MenuItem;

			// IsChecked is read in PreviewMouseUp, before the menu item's click toggles it, so it
			// still holds the old state here. Not checked means the item is being turned on, so
			// tracking begins.
			if (!itm.IsChecked)
				VehicleTracker.Begin();
			else
				VehicleTracker.End();
		}

		private void SetupDeploymentMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Simply show the deployment window
			winDeployment.ShowDialog();
		}

		private void DeploymentOverlay_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Get relevant information
			MenuItem itm = sender as MenuItem;
			string action = itm.Tag as string;

			// The action comes from the item's Tag. An unknown Tag changes nothing but still saves
			// settings and rerenders.
			switch (action)
			{
				case "radars":
					// IsChecked is still the pre-click value, so !IsChecked is the state the item
					// is about to show. Convert.ToInt32 stores that bool as the 1 or 0 the
					// settings flags use.
					Deployment.RenderRadars = !itm.IsChecked;
					App.Deployment_ShowRadars = Convert.ToInt32(Deployment.RenderRadars);
					break;
				case "duals":
					Deployment.RenderDuals = !itm.IsChecked;
					App.Deployment_ShowDualLobes = Convert.ToInt32(Deployment.RenderDuals);
					break;
				case "mesonets":
					Deployment.RenderMesonetVehicles = !itm.IsChecked;
					App.Deployment_ShowMesonets = Convert.ToInt32(Deployment.RenderMesonetVehicles);
					break;
				case "transects":
					// This is the only overlay here that is not written to the settings.
					Deployment.RenderTransects = !itm.IsChecked;
					break;
				case "nonmesonets":
					Deployment.RenderNonmesonetVehicles = !itm.IsChecked;
					App.Deployment_ShowNonmesonets = Convert.ToInt32(Deployment.RenderNonmesonetVehicles);
					break;
				case "pods":
					Deployment.RenderDeployableMesonet = !itm.IsChecked;
					App.Deployment_ShowDeployableMesonet = Convert.ToInt32(Deployment.RenderDeployableMesonet);
					break;
			}

			App.WriteGeneralSettings();
			Renderer.RerenderAll();
		}

		/// <summary>
		/// Holds sensor names whose live series has already been created, so a later click toggles
		/// that series instead of creating a second one.
		/// </summary>
		List<string> PollingDOWs = new List<string>();
		/// <summary>
		/// Shared by the cfradial, SMN and mosaic handlers. A sensor name first added by any of
		/// them is only toggled by the others, using the series created first.
		/// </summary>
		List<string> PollingSMN = new List<string>();
		private void LiveDOWData_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Get relevant information
			MenuItem itm = sender as MenuItem;

			// Assemble sensor name
			string sensor = (itm.Header as string);
			string shortname = sensor + " / Live";
			string region = itm.Tag as string;

			// First, see if this sensor has ever been polled
			if (!PollingDOWs.Contains(sensor))
			{
				// Create the data series for this sensor
				LiveDataSeries series = DataManager.CreateRELAMPAGOLiveDataSeries(sensor, "/upload/" + region + "/");

				// Then, start polling this item
				series.BeginPolling();

				// Store that this sensor is now being polled
				PollingDOWs.Add(sensor);
			}

			else
			{
				// See if I need to turn it on or off
				LiveDataSeries ds = DataManager.GetDataseriesByShortname(sensor, DataManager.LiveDataSeriesDict) as LiveDataSeries;
				// IsChecked still holds the pre-click state: a checked item is being turned off,
				// so its poller ends; an unchecked one resumes polling.
				if (itm.IsChecked)
				{
					// End the polling
					ds.Poller.End();
				}
				else
				{
					// Start the polling
					ds.BeginPolling();
				}
			}
		}

		private void LiveMELVORIXData_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Get relevant information
			MenuItem itm = sender as MenuItem;

			// Assemble sensor name
			string sensor = (itm.Header as string);
			string shortname = sensor + " / Live";
			string region = itm.Tag as string;

			// First, see if this sensor has ever been polled
			if (!PollingSMN.Contains(sensor))
			{
				// Create the data series for this sensor
				LiveDataSeries series = DataManager.CreateRELAMPAGOLiveDataSeries(sensor, "/download/relampago/cfradial/" + region + "/%UTC_DATE%/");
				series.OverrideSensorName = sensor + " (C)";

				// Then, start polling this item
				series.BeginPolling();

				// Store that this sensor is now being polled
				PollingSMN.Add(sensor);
			}

			else
			{
				// See if I need to turn it on or off
				LiveDataSeries ds = DataManager.GetDataseriesByShortname(sensor, DataManager.LiveDataSeriesDict) as LiveDataSeries;
				if (itm.IsChecked)
				{
					// End the polling
					ds.Poller.End();
				}
				else
				{
					// Start the polling
					ds.BeginPolling();
				}
			}
		}

		/// <summary>
		/// A single underscore in a WPF menu header marks an access key, so headers spell "_" as
		/// "__". For example, header "R1__SR" with Tag "north" gives sensor "R1_SR" and the path
		/// "/download/relampago/cfradial/north/short_range/%UTC_DATE%/".
		/// </summary>
		private void LiveSMNData_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Get relevant information
			MenuItem itm = sender as MenuItem;

			// Assemble sensor name
			string sensor = (itm.Header as string).Replace("__", "_");
			string shortname = sensor + " / Live";
			string region = itm.Tag as string;

			// Setup the download
			string url = "/download/relampago/cfradial/" + region + "/";
			// The "_SR" or "_LR" suffix picks the range subfolder. Any other name goes straight to
			// the date folder. %UTC_DATE% stays in the path as a literal token.
			if (sensor.EndsWith("_SR")) url += "short_range/";
			else if (sensor.EndsWith("_LR")) url += "long_range/";
			url += "%UTC_DATE%/";

			// First, see if this sensor has ever been polled
			if (!PollingSMN.Contains(sensor))
			{
				// Create the data series for this sensor
				LiveDataSeries series = DataManager.CreateRELAMPAGOLiveDataSeries(sensor, url);
				series.OverrideSensorName = sensor + " (C)";

				// Then, start polling this item
				series.BeginPolling();

				// Store that this sensor is now being polled
				PollingSMN.Add(sensor);
			}

			else
			{
				// See if I need to turn it on or off
				LiveDataSeries ds = DataManager.GetDataseriesByShortname(sensor, DataManager.LiveDataSeriesDict) as LiveDataSeries;
				if (itm.IsChecked)
				{
					// End the polling
					ds.Poller.End();
				}
				else
				{
					// Start the polling
					ds.BeginPolling();
				}
			}
		}

		private void LiveMosaicSMNData_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Get relevant information
			MenuItem itm = sender as MenuItem;

			// Assemble sensor name
			string sensor = (itm.Header as string).Replace("__", "_");
			string shortname = sensor + " / Live";
			string region = itm.Tag as string;

			// First, see if this sensor has ever been polled
			if (!PollingSMN.Contains(sensor))
			{
				// Create the data series for this sensor
				LiveDataSeries series = DataManager.CreateRELAMPAGOLiveDataSeries(sensor, "/download/relampago/mdv/radar/" + region + "/%UTC_DATE%/");
				series.OverrideSensorName = sensor + " (C)";

				// Then, start polling this item
				series.BeginPolling();

				// Store that this sensor is now being polled
				PollingSMN.Add(sensor);
			}

			else
			{
				// See if I need to turn it on or off
				LiveDataSeries ds = DataManager.GetDataseriesByShortname(sensor, DataManager.LiveDataSeriesDict) as LiveDataSeries;
				if (itm.IsChecked)
				{
					// End the polling
					ds.Poller.End();
				}
				else
				{
					// Start the polling
					ds.BeginPolling();
				}
			}
		}

		private void btnJumpBgn_Click(object sender, RoutedEventArgs e)
		{
			// Get the selected data stream and jump to its first item
			DataBinding db = DataManager.GetSelectedDataBinding();
			// Does nothing when no data binding is selected.
			if (db != null)
			{
				db.SelectFirstByLevel();
			}
		}

		private void btnStepPrv_Click(object sender, RoutedEventArgs e)
		{
			// Get the selected data stream and step to its previous item
			DataBinding db = DataManager.GetSelectedDataBinding();
			if (db != null)
			{
				db.ChangeSelection(DataBindingMove.PreviousByLevel);
			}
		}

		private void btnPsePlay_Click(object sender, RoutedEventArgs e)
		{
			// Get the selected data stream and toggle its looping
			DataBinding db = DataManager.GetSelectedDataBinding();
			if (db != null)
			{
				// Toggles looping. The controls are refreshed even when no binding is selected.
				if (db.DataLooper.isLooping)
				{
					db.DataLooper.End();
				}
				else
				{
					db.DataLooper.Begin();
				}
			}

			UpdateLooperControls();
		}

		private void btnStepNxt_Click(object sender, RoutedEventArgs e)
		{
			// Get the selected data stream and call its next method
			DataBinding db = DataManager.GetSelectedDataBinding();
			if (db != null)
			{
				db.ChangeSelection(DataBindingMove.NextByLevel);
			}
		}

		private void btnJumpEnd_Click(object sender, RoutedEventArgs e)
		{
			// Get the selected data stream and jump to its last item
			DataBinding db = DataManager.GetSelectedDataBinding();
			if (db != null)
			{
				db.SelectLastByLevel();
			}
		}

		/// <summary>
		/// Anything typed into the focus holder is wiped at once. Setting "" raises TextChanged
		/// once more, and setting "" again over an empty box raises nothing, so the loop stops.
		/// </summary>
		private void txtDummyFocus_TextChanged(object sender, TextChangedEventArgs e)
		{
			txtDummyFocus.Text = "";
		}

		private void FleetPositionsOverlay_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Get relevant information
			MenuItem itm = sender as MenuItem;

			// Matched on the exact header text, so a header renamed in XAML stops toggling its
			// layer.
			switch (itm.Header as string)
			{
				case "Radars":
					VehicleTracker.DrawRadars = !itm.IsChecked;
					break;
				case "Mesonets":
					VehicleTracker.DrawMesonets = !itm.IsChecked;
					break;
				case "Roamers":
					VehicleTracker.DrawRoamers = !itm.IsChecked;
					break;
				case "Other":
					VehicleTracker.DrawOther = !itm.IsChecked;
					break;
			}

			// Update
			Renderer.RerenderAll();
		}

		private void ManagePlacemarks_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Simply show the window
			winPlacemarks.Show();
		}

		private void ckbIgnoreZ_Checked(object sender, RoutedEventArgs e)
		{
			// Get the gridding tool
			GriddingTool gt = GriddingTool.Get() as GriddingTool;

			gt.IgnoreZ = ckbIgnoreZ.IsChecked.Value;
		}

		/// <summary>
		/// Same rebuild as the gridding box: the handler is detached while items are replaced, so
		/// clearing does not reset the primary binding.
		/// </summary>
		private void cbDDPrimaryDB_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			DualDopplerTool ddt = DualDopplerTool.Get() as DualDopplerTool;

			// Get all data bindings
			List<DataBinding> bindingList = DataManager.GetBindings();

			// Remove the selection changed event
			cbDDPrimaryDB.SelectionChanged -= cbDDPrimaryDB_SelectionChanged;

			// First remove all selection options from the combo box
			int SelectedIndex = -1;
			cbDDPrimaryDB.Items.Clear();

			DataBinding fixBinding = ddt.GetPrimaryDataBinding();

			// Add in all data streams
			foreach (DataBinding db in bindingList)
			{
				// Create an item and populate it
				ComboBoxItem itm = new ComboBoxItem();
				itm.Content = db.Name;

				// Make sure the item is added and get its index
				int lastIndex = cbDDPrimaryDB.Items.Add(itm);

				// Store the linked item in this new combo box item
				itm.Tag = db;

				// Check to see if this data binding is the currently selected one. If so select it.
				if (db == fixBinding) SelectedIndex = lastIndex;
			}

			// Assign the selected index
			cbDDPrimaryDB.SelectedIndex = SelectedIndex;

			// Replace the selection changed event
			cbDDPrimaryDB.SelectionChanged += cbDDPrimaryDB_SelectionChanged;
		}

		private void cbDDPrimaryDB_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			DualDopplerTool ddt = DualDopplerTool.Get() as DualDopplerTool;
			ComboBox cb = sender as ComboBox;
			try
			{
				// A null selection throws here and is turned into clearing the primary binding.
				ComboBoxItem itm = cb.SelectedItem as ComboBoxItem;
				ddt.SetPrimaryDataBinding(itm.Tag as DataBinding);
			}
			catch
			{
				ddt.SetPrimaryDataBinding(null);
			}
		}
	}
}
