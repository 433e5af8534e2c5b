/*
 * Handles a group of main-window UI events: exporting track screenshot loops, driving the
 * annotation tool and ALPACAS deployment and annotation sharing, saving ALPACAS toggle settings,
 * starting and stopping the RPG and NMEA listeners, steering the solar plot, and importing a KMZ
 * or KML track as a map overlay. Most handlers keep no state of their own. They act on shared
 * instances fetched through AnnotationTool.Get() and SolarTool.Get(), on the Annotation.All list
 * indexed by lbAnnotationHistory positions, and on the Client connection, whose ChatGroupNames and
 * ChatGroupIDs are read as parallel lists. Map-affecting changes end with Renderer.RerenderAll(),
 * while solar changes recompute the axis labels and then rerender solar_plot. The track export
 * handlers assign DPI, DGWidth and DGHeight before starting the screenshot routine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Serialization;
using GURU.Core;
using GURU.Core.ALPACAS;
using GURU.Core.Data.Georeference;
using GURU.Core.Data.IQ;
using GURU2.DataFormats;
using GURU2.DunnartDataTypes;
using GURU2.DunnartDataTypes.Interfaces;
using GURU2.DunnartDataTypes.Interfaces.Pseudo2D;
using GURU2.DunnartDataTypes.Pseudo2D;
using GURU2.DunnartDataTypes.RHI;
using GURU2.DunnartDataTypes.Sensor;
using GURU2.DunnartDataTypes.Video;
using GURU2.GIS;
using GURU2.Operations;
using GURU2.Operations.Solar;
using GURU2.Rendering;
using GURU2.Tools;
using GURU2.Utilities;
using GURU2.Views;
using Microsoft.Win32;
using ICSharpCode.SharpZipLib.Zip;


namespace GURU2 {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, GURUApplication {
        /// <summary>
        /// Pauses any running loop on the selected binding, measures the data grid in device pixels
        /// and then runs ExportTrackScreenshots; with no selected binding nothing happens.
        /// </summary>
        private void ExportTrackLoopMenuItem_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            Data.DataBinding bind = Data.DataManager.GetSelectedDataBinding();
            if (bind == null) return;
            // The play button handler is reused, with null sender and arguments, only when the
            // looper reports that it is running.
            if (bind.DataLooper.isLooping) btnPsePlay_Click(null, null);
            DPI = DirectX.D3DControl.GetDPI(DataGrid);
            var bounds = System.Windows.Media.VisualTreeHelper.GetDescendantBounds(DataGrid);
            // Converts the grid's layout width from 96-per-inch units to device pixels with one
            // unit of margin; a width of 399.2 at 144 DPI gives Ceiling(400.2) = 401, then 401 *
            // 144 / 96 = 601.5, truncated to 601.
            DGWidth = (int)(Math.Ceiling(DataGrid.DesiredSize.Width + 1) * DPI[0] / 96);
            // Height is scaled before rounding up, unlike width: a height of 299 at 144 DPI gives
            // (300 * 144) / 96 = 450, and Ceiling leaves 450.
            DGHeight = (int)Math.Ceiling((DataGrid.DesiredSize.Height + 1) * DPI[1] / 96);
            // DPI, DGWidth and DGHeight are assigned before this call, so they reflect the grid's
            // size at the moment the export starts.
            ExportTrackScreenshots();            
        }
        /// <summary>
        /// Same preparation as the plain track export, followed by ExportSyncedTrackScreenshots; a
        /// change to the sizing steps has to be made in both handlers to keep them alike.
        /// </summary>
        private void ExportSyncedTrackLoopMenuItem_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            Data.DataBinding bind = Data.DataManager.GetSelectedDataBinding();
            if (bind == null) return;
            if (bind.DataLooper.isLooping) btnPsePlay_Click(null, null);
            DPI = DirectX.D3DControl.GetDPI(DataGrid);
            var bounds = System.Windows.Media.VisualTreeHelper.GetDescendantBounds(DataGrid);
            DGWidth = (int)(Math.Ceiling(DataGrid.DesiredSize.Width + 1) * DPI[0] / 96);
            DGHeight = (int)Math.Ceiling((DataGrid.DesiredSize.Height + 1) * DPI[1] / 96);
            ExportSyncedTrackScreenshots();
        }
        /// <summary>
        /// A docked chat window is undocked first, then shown and focused as a separate window.
        /// </summary>
        private void miALPACASShowChat_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if (chatWindow.isDocked) {
                UndockChat();
            }
            chatWindow.Show();
            chatWindow.Focus();
        }
        /// <summary>
        /// Makes the shared AnnotationTool instance the active tool through SelectTool.
        /// </summary>
        private void miALPACASAnnotations_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            SelectTool(Tools.AnnotationTool.Get());
        }

        /// <summary>
        /// Each create button casts the shared tool to AnnotationTool and sets its creation state
        /// to one AnnotationCreationType; the same two steps repeat for Mesonet, Nonmesonet, Pod,
        /// Scribble, Label, Icon, Polyline and Polygon.
        /// </summary>
        private void btnCreateRadar_Click(object sender, RoutedEventArgs e) {
            AnnotationTool tool = AnnotationTool.Get() as AnnotationTool;
            tool.SetCreationState(AnnotationCreationType.Radar);
        }

        private void btnCreateMesonet_Click(object sender, RoutedEventArgs e) {
            AnnotationTool tool = AnnotationTool.Get() as AnnotationTool;
            tool.SetCreationState(AnnotationCreationType.Mesonet);
        }

        private void btnCreateNonmesonet_Click(object sender, RoutedEventArgs e) {
            AnnotationTool tool = AnnotationTool.Get() as AnnotationTool;
            tool.SetCreationState(AnnotationCreationType.Nonmesonet);
        }

        private void btnCreatePod_Click(object sender, RoutedEventArgs e) {
            AnnotationTool tool = AnnotationTool.Get() as AnnotationTool;
            tool.SetCreationState(AnnotationCreationType.Pod);
        }

        /// <summary>
        /// Removes the most recent radar from Deployment and, when something was actually removed,
        /// reports it to the selected ALPACAS group; the map is rerendered whether or not anything
        /// was shared.
        /// </summary>
        private void btnRemoveRadar_Click(object sender, RoutedEventArgs e) {
            string removed_radar = Deployment.RemoveLast(AnnotationCreationType.Radar);
            // Sharing needs a non-null, non-empty result from RemoveLast, an authenticated Client
            // and a selected group; if any of these is missing, the removal stays local.
            if (removed_radar != null && removed_radar.Length > 0 && Client.Authenticated && cmbAnnotationALPACASGroup.SelectedIndex > -1) {
                // The group ID is kept in the ComboBoxItem Tag and unboxed straight to long, so
                // each item must carry a boxed long or this cast throws InvalidCastException.
                long id_to_send = (long)((cmbAnnotationALPACASGroup.SelectedItem as ComboBoxItem).Tag);
                Client.ShareRadarRemoval(id_to_send, removed_radar);
            }
            Renderer.RerenderAll();
        }

        private void btnRemoveMesonet_Click(object sender, RoutedEventArgs e) {
            string removed_mesonet = Deployment.RemoveLast(AnnotationCreationType.Mesonet);
            if (removed_mesonet != null && removed_mesonet.Length > 0 && Client.Authenticated && cmbAnnotationALPACASGroup.SelectedIndex > -1) {
                long id_to_send = (long)((cmbAnnotationALPACASGroup.SelectedItem as ComboBoxItem).Tag);
                Client.ShareMesonetRemoval(id_to_send, removed_mesonet);
            }
            Renderer.RerenderAll();
        }

        private void btnRemoveNonmesonet_Click(object sender, RoutedEventArgs e) {
            string removed_nonmesonet = Deployment.RemoveLast(AnnotationCreationType.Nonmesonet);
            if (removed_nonmesonet != null && removed_nonmesonet.Length > 0 && Client.Authenticated && cmbAnnotationALPACASGroup.SelectedIndex > -1) {
                long id_to_send = (long)((cmbAnnotationALPACASGroup.SelectedItem as ComboBoxItem).Tag);
                Client.ShareNonmesonetRemoval(id_to_send, removed_nonmesonet);
            }
            Renderer.RerenderAll();
        }

        /// <summary>
        /// Removing a pod follows the same steps as the other removals, but reports it through
        /// ShareInstrumentRetrieval.
        /// </summary>
        private void btnRemovePod_Click(object sender, RoutedEventArgs e) {
            string removed_pod = Deployment.RemoveLast(AnnotationCreationType.Pod);
            if (removed_pod != null && removed_pod.Length > 0 && Client.Authenticated && cmbAnnotationALPACASGroup.SelectedIndex > -1) {
                long id_to_send = (long)((cmbAnnotationALPACASGroup.SelectedItem as ComboBoxItem).Tag);
                Client.ShareInstrumentRetrieval(id_to_send, removed_pod);
            }
            Renderer.RerenderAll();
        }

        /// <summary>
        /// Packages the annotation being built under the typed name and shares it with a group the
        /// user picks; an empty name does nothing, and cancelling the prompt leaves both the tool
        /// and the name box untouched.
        /// </summary>
        private void btnSendAnnotation_Click(object sender, RoutedEventArgs e) {
            AnnotationTool tool = AnnotationTool.Get() as AnnotationTool;
            if (txtAnnotationName.Text.Length > 0) {

                List<PromptWindowInput> rows = new List<PromptWindowInput>();                
                // The dropdown lists Client.ChatGroupNames; the chosen name is mapped back to an
                // ID by its position.
                rows.Add(new PromptWindowInput("group", "Share to Group", PromptWindowInputType.Dropdown, Client.ChatGroupNames.ToArray()));

                DynamicPromptWindow dpw = new DynamicPromptWindow("Share Annotation", rows);
                dpw.ShowDialog();
                if (dpw.UserAccepted) {                    
                    // The chosen name's position indexes ChatGroupIDs, which relies on both lists
                    // holding groups in the same order; duplicate names resolve to the first
                    // match.
                    int group_index = Client.ChatGroupNames.IndexOf(dpw.ReturnValues["group"] as string);

                    // FinalizeAnnotation runs only after the user accepts; the packed bytes are
                    // sent, and the same object is then appended to Annotation.All, the list the
                    // history box indexes into.
                    Annotation packaged = tool.FinalizeAnnotation(txtAnnotationName.Text);
                    byte[] packaged_bytes = packaged.Pack();
                    Client.ShareAnnotation(Client.ChatGroupIDs[group_index], txtAnnotationName.Text, packaged_bytes);
                    Annotation.All.Add(packaged);
                    // Dispatcher.Invoke runs UpdateAnnotationHistory synchronously, and this click
                    // handler is already on the UI thread.
                    this.Dispatcher.Invoke(UpdateAnnotationHistory);
                    txtAnnotationName.Text = "";
                }
            }
        }

        private void btnCreateScribble_Click(object sender, RoutedEventArgs e) {
            AnnotationTool tool = AnnotationTool.Get() as AnnotationTool;
            tool.SetCreationState(AnnotationCreationType.Scribble);
        }

        private void btnCreateLabel_Click(object sender, RoutedEventArgs e) {
            AnnotationTool tool = AnnotationTool.Get() as AnnotationTool;
            tool.SetCreationState(AnnotationCreationType.Label);
        }

        private void btnCreateIcon_Click(object sender, RoutedEventArgs e)
        {
            AnnotationTool tool = AnnotationTool.Get() as AnnotationTool;
            tool.SetCreationState(AnnotationCreationType.Icon);
        }

        /// <summary>
        /// Asks for free text and passes it to the annotation tool as its alert text; nothing
        /// changes if the prompt is cancelled.
        /// </summary>
        private void btnCreateAlert_Click(object sender, RoutedEventArgs e) {
            List<PromptWindowInput> rows = new List<PromptWindowInput>();
            rows.Add(new PromptWindowInput("text", "Text", PromptWindowInputType.Text, null));

            DynamicPromptWindow dpw = new DynamicPromptWindow("Set Alert", rows);
            dpw.ShowDialog();
            if (dpw.UserAccepted) {
                AnnotationTool tool = AnnotationTool.Get() as AnnotationTool;
                // ToString() is called on the returned value, so a missing key or a null entry
                // throws instead of producing an empty alert.
                tool.SetAlertText(dpw.ReturnValues["text"].ToString());
            }
        }

        private void btnCreatePolyline_Click(object sender, RoutedEventArgs e) {
            AnnotationTool tool = AnnotationTool.Get() as AnnotationTool;
            tool.SetCreationState(AnnotationCreationType.Polyline);
        }

        private void btnCreatePolygon_Click(object sender, RoutedEventArgs e) {
            AnnotationTool tool = AnnotationTool.Get() as AnnotationTool;
            tool.SetCreationState(AnnotationCreationType.Polygon);
        }

        /// <summary>
        /// Undo and Clear are delegated entirely to the shared AnnotationTool instance.
        /// </summary>
        private void btnRemoveLast_Click(object sender, RoutedEventArgs e) {
            AnnotationTool tool = AnnotationTool.Get() as AnnotationTool;            
            tool.Undo();
        }

        private void btnRemoveAll_Click(object sender, RoutedEventArgs e) {
            AnnotationTool tool = AnnotationTool.Get() as AnnotationTool;            
            tool.Clear();
        }

        /// <summary>
        /// The selected item's Tag holds a colour name or hex string, which is converted to a
        /// four-float array for the tool's foreground; a null Tag yields all ones.
        /// </summary>
        private void cmbAnnotationFG_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            string color_name = ((sender as ComboBox).SelectedItem as ComboBoxItem).Tag as string;
            AnnotationTool tool = AnnotationTool.Get() as AnnotationTool;
            tool.AssignedFG = GetColorArray(color_name);
        }

        private void cmbAnnotationBG_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            string color_name = ((sender as ComboBox).SelectedItem as ComboBoxItem).Tag as string;
            AnnotationTool tool = AnnotationTool.Get() as AnnotationTool;
            tool.AssignedBG = GetColorArray(color_name);
        }

        /// <summary>
        /// Builds a four-float colour array in which index 0 stays at 1 and indices 1 to 3 receive
        /// red, green and blue, each scaled to the range 0 to 1.
        /// </summary>
        private float[] GetColorArray(string ColorString)
        {
            float[] color = new float[] { 1, 1, 1, 1 };
            // A null string returns the default {1, 1, 1, 1} without any parsing.
            if (ColorString == null) return color;
            // A leading # is read as #RRGGBB at fixed offsets: "#FF8000" gives 255/255, 128/255
            // and 0/255, so the result is {1, 1, 0.502, 0}; characters after the sixth hex digit
            // are ignored, and a shorter string makes Substring throw.
            if (ColorString.StartsWith("#")) {
                color[1] = int.Parse(ColorString.Substring(1, 2), System.Globalization.NumberStyles.HexNumber) / 255f;
                color[2] = int.Parse(ColorString.Substring(3, 2), System.Globalization.NumberStyles.HexNumber) / 255f;
                color[3] = int.Parse(ColorString.Substring(5, 2), System.Globalization.NumberStyles.HexNumber) / 255f;
            } else {
                // Other strings go through WPF's ColorConverter, so a named colour such as "Red"
                // gives {1, 1, 0, 0}; the converted colour's alpha is not copied.
                System.Windows.Media.Color conv = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ColorString);
                color[1] = conv.R / 255f;
                color[2] = conv.G / 255f;
                color[3] = conv.B / 255f;
            }
            return color;
        }

        /// <summary>
        /// Every keystroke re-reads the thickness; text that does not parse as an invariant-culture
        /// number, including an empty box, sets the tool to 3.5 rather than keeping the previous
        /// value.
        /// </summary>
        private void txtThickness_TextChanged(object sender, TextChangedEventArgs e) {
            float val = 3.5f;
            try {
                val = Convert.ToSingle(txtThickness.Text, CultureInfo.InvariantCulture);
            } catch { }

            AnnotationTool tool = AnnotationTool.Get() as AnnotationTool;
            tool.AssignedThickness = val;
        }

        /// <summary>
        /// Reuses the menu handler, so the toolbar button and the menu item open the same
        /// deployment setup.
        /// </summary>
        private void btnDeploymentSetup_Click(object sender, RoutedEventArgs e) {
            SetupDeploymentMenuItem_PreviewMouseUp(null, null);
        }

        /// <summary>
        /// The list box index is used directly as an index into Annotation.All, so the two must
        /// stay in the same order; with nothing selected the index is -1 and nothing happens.
        /// </summary>
        private void btnDeleteAnnotation_Click(object sender, RoutedEventArgs e) {
            int index = lbAnnotationHistory.SelectedIndex;
            if (index > -1) {
                Annotation selected = Annotation.All[index];
                Annotation.All.RemoveAt(index);
                // The history is rebuilt and the map rerendered, so the removed annotation
                // disappears from both.
                UpdateAnnotationHistory();
                Renderer.RerenderAll();
            }
        }

        /// <summary>
        /// One handler serves several checkable ALPACAS menu items, told apart by the string in
        /// their Tag; the new checked state is stored as 1 or 0.
        /// </summary>
        private void miALPACAS_SettingBool_Click(object sender, RoutedEventArgs e) {
            MenuItem mi = sender as MenuItem;
            string type = (sender as MenuItem).Tag as string;
            int new_setting = 0;
            if (mi.IsChecked) new_setting = 1;
            switch (type) {
                case "short_labels":
                    App.ALPACAS_UseShortLabels = new_setting;
                    // Only the short-label and breadcrumb settings trigger a rerender here.
                    Renderer.RerenderAll();
                    break;
                case "auto_depl":
                    App.ALPACAS_DownloadDeployment = new_setting;
                    break;
                case "auto_anno":
                    App.ALPACAS_DownloadAnnotation = new_setting;
                    break;
                case "breadcrumbs":
                    App.ALPACAS_PositionBreadcrumbs = new_setting;
                    Renderer.RerenderAll();
                    break;
                case "blink_assets":
                    App.ALPACAS_BlinkTrackingAssets = new_setting;
                    break;
                default:
                    break;
            }
            // Settings are written after every click, including for an unrecognised Tag, which
            // falls through to the default case without changing anything.
            App.WriteGeneralSettings();
        }

        /// <summary>
        /// Works as a toggle: if the RPG thread is not running, it starts a dual listener on two
        /// loopback endpoints with the IQ time-series format; otherwise it ends the listener.
        /// </summary>
        private void btnConnectIQ_Click(object sender, RoutedEventArgs e) {
            if (!RPG.GetRPGThreadStatus())
                RPG.BeginDual(new IPEndPoint[] { new IPEndPoint(IPAddress.Loopback, 3829), new IPEndPoint(IPAddress.Loopback, 3828) }, TimeSeriesFormat.IQ);                
            else
                RPG.End();
        }

        /// <summary>
        /// Ends the RPG listener regardless of its current state.
        /// </summary>
        private void btnDisconnectIQ_Click(object sender, RoutedEventArgs e) {
            RPG.End();
        }

        /// <summary>
        /// Connection state is inferred from how fresh the data is. If NMEA data arrived within the
        /// last two seconds, the stream is ended; otherwise a new one is begun on App.NMEAHost and
        /// App.NMEAPort. So a connection that has been silent for two seconds or more is begun
        /// again rather than closed.
        /// </summary>
        private void btnConnectNMEA_Click(object sender, RoutedEventArgs e) {
            if ((DateTime.UtcNow - NMEA.LastData).TotalSeconds < 2) {
                NMEA.End();
                btnConnectNMEA.Content = "Connect";
            }
            else {
                // IPAddress.Parse needs a literal address in App.NMEAHost; a host name throws
                // FormatException here.
                NMEA.Begin(new IPEndPoint(IPAddress.Parse(App.NMEAHost), App.NMEAPort));
                // The button caption is the only state kept here, and it is flipped to match the
                // action just taken.
                btnConnectNMEA.Content = "Disconnect";
            }
        }

        /// <summary>
        /// Stores the checkbox state in App.NMEAIgnore; the cast from bool? throws if the box is in
        /// its indeterminate state.
        /// </summary>
        private void ckbIgnoreNMEA_Checked(object sender, RoutedEventArgs e) {
            CheckBox cb = sender as CheckBox;
            bool value = (bool)cb.IsChecked;
            App.NMEAIgnore = value;
        }

        /// <summary>
        /// Writes the checkbox state straight into the static RPG_solar_observation flag.
        /// </summary>
        private void ckbEnableSolar_Checked(object sender, RoutedEventArgs e) {
            CheckBox cb = sender as CheckBox;
            GURU.Core.Data.IQ.RPG.RPG_solar_observation = (bool)cb.IsChecked;
        }

        /// <summary>
        /// Hidden keeps the solar grid's layout space reserved, unlike Collapsed.
        /// </summary>
        private void ckbShowSolarPlot_Checked(object sender, RoutedEventArgs e) {
            CheckBox cb = sender as CheckBox;
            if ((bool)cb.IsChecked) SolarToolGrid.Visibility = System.Windows.Visibility.Visible;
            else SolarToolGrid.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Reads both solar coordinate boxes on every edit and pushes them to the SolarTool; a box
        /// that is empty or does not parse leaves its value at negative infinity, which is passed
        /// on unchanged.
        /// </summary>
        private void Solar_LatLon_TextChanged(object sender, TextChangedEventArgs e) {
            double lat = double.NegativeInfinity;
            double lon = double.NegativeInfinity;
            try {
                // The null checks guard against a text box field that is not yet assigned when a
                // change event is raised.
                if (txtSolarLat != null)
                    lat = Convert.ToDouble(txtSolarLat.Text, CultureInfo.InvariantCulture);
            }
            catch { 
            }
            try {
                if (txtSolarLon != null)
                    lon = Convert.ToDouble(txtSolarLon.Text, CultureInfo.InvariantCulture);
            }
            catch { 
            }
            SolarTool tool = SolarTool.Get() as SolarTool;
            tool.Latitude = lat;
            tool.Longitude = lon;
        }

        /// <summary>
        /// Labels the solar azimuth axis with thirteen ticks, six on each side of the centre,
        /// spaced HalfAzWindow / 6 apart so that the outermost tick sits at the window edge.
        /// </summary>
        private void UpdateSolarAzimuthLabels() {
            SolarTool tool = SolarTool.Get() as SolarTool;
            // For a CenterAz of 180 and a HalfAzWindow of 30 the step is 5, giving 185 to 210 on
            // the plus side and 175 to 150 on the minus side; AngleMath.BoundAngle keeps ticks
            // that cross north inside its angle range.
            double step = tool.HalfAzWindow / (double)6;
            // The centre label is shown without BoundAngle, unlike the offset ticks.
            lblSA_0.Content = tool.CenterAz.ToString("0.0");
            lblSAp1.Content = AngleMath.BoundAngle(tool.CenterAz + step * 1).ToString("0.0");
            lblSAp2.Content = AngleMath.BoundAngle(tool.CenterAz + step * 2).ToString("0.0");
            lblSAp3.Content = AngleMath.BoundAngle(tool.CenterAz + step * 3).ToString("0.0");
            lblSAp4.Content = AngleMath.BoundAngle(tool.CenterAz + step * 4).ToString("0.0");
            lblSAp5.Content = AngleMath.BoundAngle(tool.CenterAz + step * 5).ToString("0.0");
            lblSAp6.Content = AngleMath.BoundAngle(tool.CenterAz + step * 6).ToString("0.0");
            lblSAm1.Content = AngleMath.BoundAngle(tool.CenterAz - step * 1).ToString("0.0");
            lblSAm2.Content = AngleMath.BoundAngle(tool.CenterAz - step * 2).ToString("0.0");
            lblSAm3.Content = AngleMath.BoundAngle(tool.CenterAz - step * 3).ToString("0.0");
            lblSAm4.Content = AngleMath.BoundAngle(tool.CenterAz - step * 4).ToString("0.0");
            lblSAm5.Content = AngleMath.BoundAngle(tool.CenterAz - step * 5).ToString("0.0");
            lblSAm6.Content = AngleMath.BoundAngle(tool.CenterAz - step * 6).ToString("0.0");
        }

        /// <summary>
        /// Labels the power axis with thirteen ticks running from MaxPower down to MinPower in
        /// twelve equal steps.
        /// </summary>
        private void UpdateSolarPowerLabels() {
            SolarTool tool = SolarTool.Get() as SolarTool;
            // With a MaxPower of 10 and a MinPower of -2 the step is 1, giving 10, 9, 8 and so on
            // down to -2.
            double step = (tool.MaxPower - tool.MinPower) / (double)12;
            lblPwrm0.Content = tool.MaxPower.ToString("0.0");
            lblPwrm1.Content = (tool.MaxPower - step * 1).ToString("0.0");
            lblPwrm2.Content = (tool.MaxPower - step * 2).ToString("0.0");
            lblPwrm3.Content = (tool.MaxPower - step * 3).ToString("0.0");
            lblPwrm4.Content = (tool.MaxPower - step * 4).ToString("0.0");
            lblPwrm5.Content = (tool.MaxPower - step * 5).ToString("0.0");
            lblPwrm6.Content = (tool.MaxPower - step * 6).ToString("0.0");
            lblPwrm7.Content = (tool.MaxPower - step * 7).ToString("0.0");
            lblPwrm8.Content = (tool.MaxPower - step * 8).ToString("0.0");
            lblPwrm9.Content = (tool.MaxPower - step * 9).ToString("0.0");
            lblPwrm10.Content = (tool.MaxPower - step * 10).ToString("0.0");
            lblPwrm11.Content = (tool.MaxPower - step * 11).ToString("0.0");
            // The last tick shows MinPower itself rather than MaxPower - 12 * step, so it matches
            // the minimum exactly.
            lblPwrm12.Content = (tool.MinPower).ToString("0.0");
        }

        // Event handlers for the sliders that control the solar tool
        private void sldAzCenter_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            // Each slider handler returns early while solar_plot is null, leaving the tool and its
            // labels unchanged.
            if (solar_plot == null) return;
            float val = (float)sldAzCenter.Value;
            SolarTool tool = SolarTool.Get() as SolarTool;
            tool.CenterAz = val;
            lblSolarWindowCenter.Content = val.ToString("0.0");
            UpdateSolarAzimuthLabels();
            solar_plot.Rerender();
        }

        private void sldAzWindow_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (solar_plot == null) return;
            float val = (float)sldAzWindow.Value;
            SolarTool tool = SolarTool.Get() as SolarTool;
            // The slider gives the full window width, while the tool stores half of it: a slider
            // value of 60 sets HalfAzWindow to 30, so around a centre of 180 the ticks span 150 to
            // 210.
            tool.HalfAzWindow = val / 2;
            lblSolarWindowWidth.Content = val.ToString("0.0");
            UpdateSolarAzimuthLabels();
            solar_plot.Rerender();
        }

        private void sldSolarPowerMin_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (solar_plot == null) return;
            float val = (float)sldSolarPowerMin.Value;
            SolarTool tool = SolarTool.Get() as SolarTool;
            // A minimum above the current maximum is pulled to one below it and written back to
            // the slider; that assignment raises this handler again with the clamped value, which
            // then passes the check.
            if (val > tool.MaxPower) {
                val = tool.MaxPower - 1;
                sldSolarPowerMin.Value = val;
            }
            tool.MinPower = val;
            lblSolarPowerMin.Content = tool.MinPower.ToString("0.0");
            UpdateSolarPowerLabels();
            solar_plot.Rerender();
        }

        /// <summary>
        /// Imports a GPS track from a KMZ or KML file the user picks and adds it as a KAKOverlay to
        /// OverlayManager.TestOverlays. Cancelling the dialog, choosing a file with neither
        /// extension, or an archive without doc.kml ends without adding an overlay.
        /// </summary>
        private void KMZTrackImport_Click(object sender, RoutedEventArgs e) {
            System.Windows.Forms.OpenFileDialog fd = new System.Windows.Forms.OpenFileDialog();
            fd.Title = "KMZ Track Import";
            fd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            System.Windows.Forms.DialogResult result = fd.ShowDialog();
            
            if (result == System.Windows.Forms.DialogResult.OK) {
                string kmz_file = fd.FileName;

                #region Find the KML stream
                string kml_data = "";

                // The extension check is case-sensitive, so a name ending in ".KMZ" matches
                // neither branch and is skipped.
                if (kmz_file.EndsWith("kmz")) {
                    MemoryStream stream;
                    ZipArchive arch;
                    try {
                        // The whole archive is read into memory first; an unreadable file or an
                        // invalid zip prints an error and returns.
                        stream = new MemoryStream(File.ReadAllBytes(kmz_file));
                        arch = new ZipArchive(stream);
                    }
                    catch (Exception ex) {
                        Program.Print(System.Drawing.Color.Red, "KML", ex.Message);
                        return;
                    }
                    
                    ZipArchiveEntry doc_kml = null;
                    // The entry is matched on its file name alone, so a doc.kml inside a subfolder
                    // also counts; if there are several, the first in the archive's entry order is
                    // used.
                    if (arch != null && arch.Entries.Where(x => x.Name == "doc.kml").Count() > 0)
                        doc_kml = arch.Entries.Where(x => x.Name == "doc.kml").ToArray()[0];
                    
                    // Get the stream
                    if (doc_kml != null) {
                        // The entry is copied into a MemoryStream and rewound to the start before
                        // reading, and the archive is disposed once the copy is made.
                        MemoryStream kml = new MemoryStream();
                        Stream input_stream = doc_kml.Open();
                        input_stream.CopyTo(kml);
                        kml.Position = 0;
                        doc_kml = null;
                        arch.Dispose();

                        StreamReader sr = new StreamReader(kml);
                        kml_data = sr.ReadToEnd();
                        sr.Close();
                        kml.Dispose();
                    }

                    if (arch != null)
                        arch.Dispose();
                }
                else if (kmz_file.EndsWith("kml")) {
                    // Plain KML is decoded as ASCII, so any non-ASCII bytes become question marks.
                    kml_data = Encoding.ASCII.GetString(File.ReadAllBytes(kmz_file));
                }
                #endregion

                // Everything from parsing to building the overlay sits in one try block. An
                // exception from a malformed time, a bad coordinate or a missing name attribute
                // prints its message and stack trace, and no overlay is added for the file.
                if (kml_data.Length > 0) {
                    XmlDocument xmlDoc = new XmlDocument();
                    // With XmlResolver set to null, LoadXml does not fetch external DTDs or
                    // entities that the document references.
                    xmlDoc.XmlResolver = null;
                    try {
                        xmlDoc.LoadXml(kml_data);
                        Queue<XmlNode> search_queue = new Queue<XmlNode>();
                        List<DateTime> time_list = new List<DateTime>();
                        List<double[]> ll_list = new List<double[]>();

                        // The breadth-first search starts from up to the first two top-level nodes.
                        // Placemark elements are read directly and never descended into; every
                        // other node is queued so nested Folders and Documents are reached.
                        search_queue.Enqueue(xmlDoc.ChildNodes[0]);
                        if (xmlDoc.ChildNodes.Count > 1)
                            search_queue.Enqueue(xmlDoc.ChildNodes[1]);
                        while (search_queue.Count > 0) {
                            XmlNode cnode = search_queue.Dequeue();
                            XmlNodeList cnodes = cnode.ChildNodes;
                            foreach (XmlNode inode in cnodes) {
                                // Each Placemark is read from its direct children; a later child
                                // of the same kind overwrites the timestamp or altitude set by an
                                // earlier one.
                                if (inode.Name == "Placemark") {
                                    double[] coords = new double[] { double.NegativeInfinity, double.NegativeInfinity };
                                    double alt = double.NegativeInfinity;
                                    DateTime timestamp = DateTime.MinValue;
                                    DateTime timespan_end = DateTime.UtcNow;

                                    foreach (XmlNode jnode in inode.ChildNodes) {                                        
                                        if (jnode.Name == "TimeStamp") {                                            
                                            // TimeStamp is read from its first child and must
                                            // match yyyy-MM-ddTHH:mm:ss exactly; a trailing Z or
                                            // fractional seconds makes ParseExact throw.
                                            if (jnode.ChildNodes.Count > 0 && jnode.ChildNodes[0].InnerText != "")
                                                timestamp = DateTime.ParseExact(jnode.ChildNodes[0].InnerText, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                                        }
                                        else if (jnode.Name == "name") {                                            
                                            // A name longer than nine characters is parsed as a
                                            // time of day such as 21:43:07.764; since the format
                                            // has no date, ParseExact places it on the current
                                            // date, which the year check further down then
                                            // matches.
                                            if (jnode.InnerText != "" && jnode.InnerText.Length > 9)
                                                timestamp = DateTime.ParseExact(jnode.InnerText, "HH:mm:ss.fff", CultureInfo.InvariantCulture);
                                        }
                                        else if (jnode.Name == "Point") {                                            
                                            foreach (XmlNode knode in jnode.ChildNodes) {
                                                if (knode.Name == "coordinates") {
                                                    // KML coordinates come as longitude, latitude,
                                                    // altitude: "-97.5,35.2,0" gives coords {-97.5,
                                                    // 35.2} and, because the altitude is zero, leaves
                                                    // alt unset.
                                                    string[] split = knode.InnerText.Split(",".ToCharArray());
                                                    coords[0] = Convert.ToDouble(split[0], CultureInfo.InvariantCulture);
                                                    coords[1] = Convert.ToDouble(split[1], CultureInfo.InvariantCulture);
                                                    double gps_alt = Convert.ToDouble(split[2], CultureInfo.InvariantCulture);
                                                    if (gps_alt != 0) alt = gps_alt;
                                                }
                                            }
                                        }
                                        else if (jnode.Name == "ExtendedData") {
                                            //<ExtendedData>
                                            //  < Data name = "UTC" >
                                            //      <value>21:43:07.764</value>
                                            //  </Data>
                                            //  <Data name = "Alt(ft MSL)" >
                                            //      <value>64633.6</value>
                                            //  </Data>
                                            //</ExtendedData>
                                            XmlNodeList knodes = jnode.ChildNodes[0].ChildNodes;
                                            // Each child of the first child of ExtendedData must
                                            // carry a name attribute. UTC sets the time, and
                                            // Alt__ft_MSL_ converts feet to metres, so 64633.6
                                            // becomes about 19700.3 m.
                                            foreach (XmlNode knode in knodes) {
                                                switch (knode.Attributes["name"].Value) { 
                                                    case "UTC":
                                                        // continue moves on to the next child, so an empty
                                                        // UTC value leaves the timestamp as it was.
                                                        if (knode.InnerText.Length == 0) continue;
                                                        // The time of day is attached to a fixed date; the
                                                        // single H in the format accepts one- or two-digit
                                                        // hours, and milliseconds are required.
                                                        timestamp = DateTime.ParseExact("2018-05-04T" + knode.InnerText, "yyyy-MM-ddTH:mm:ss.fff", CultureInfo.InvariantCulture);
                                                        break;
                                                    case "Alt__ft_MSL_":
                                                        alt = Convert.ToDouble(knode.InnerText, CultureInfo.InvariantCulture)*0.3048;
                                                        break;
                                                    default:
                                                        break;
                                                }
                                            }
                                            // SchemaData layouts hold SimpleData elements named
                                            // UTC and Alt, which get the same time-of-day and
                                            // feet-to-metres handling; children that are not
                                            // SimpleData are skipped.
                                            if (jnode.HasChildNodes && jnode.FirstChild.Name == "SchemaData") {
                                                //<ExtendedData>
                                                //  <SchemaData schemaUrl = "#schema_1" >
                                                //      <SimpleData name = "UTC" > 21:16:48.883 </SimpleData>
                                                //      <SimpleData name = "Alt" > 63944.8 </SimpleData>
                                                XmlNodeList knodes2 = jnode.FirstChild.ChildNodes;
                                                foreach (XmlNode knode2 in knodes2) {
                                                    if (knode2.Name == "SimpleData") 
                                                        switch (knode2.Attributes["name"].Value) {
                                                            case "UTC":
                                                                if (knode2.InnerText.Length == 0) continue;
                                                                // This branch uses a different fixed date from the
                                                                // Data branch above, so the same clock time yields
                                                                // different absolute seconds depending on which
                                                                // layout the file uses.
                                                                timestamp = DateTime.ParseExact("2017-10-17T" + knode2.InnerText, "yyyy-MM-ddTH:mm:ss.fff", CultureInfo.InvariantCulture);
                                                                break;
                                                            case "Alt":
                                                                alt = Convert.ToDouble(knode2.InnerText, CultureInfo.InvariantCulture) * 0.3048;
                                                                break;
                                                            default:
                                                                continue;
                                                        }
                                                }
                                            }
                                        }
                                    }

                                    // A point is kept only when longitude, latitude, altitude and
                                    // time were all found; a placemark with a zero GPS altitude
                                    // and no altitude in ExtendedData is dropped.
                                    if (coords[0] != double.NegativeInfinity && coords[1] != double.NegativeInfinity
                                        && alt != double.NegativeInfinity && timestamp != DateTime.MinValue) {
                                        ll_list.Add(new double[] { coords[0], coords[1], alt });
                                        // Timestamps in the current year, including those parsed
                                        // from a bare time of day in the name, are moved onto a
                                        // fixed date; hour, minute and second are kept and
                                        // milliseconds are dropped.
                                        if (timestamp.Year == DateTime.Now.Year) {
                                            timestamp = new DateTime(2020, 9, 13, timestamp.Hour, timestamp.Minute, timestamp.Second);
                                        }
                                        time_list.Add(timestamp);
                                    }
                                }
                                else
                                    search_queue.Enqueue(inode);
                            }
                        }

                        // Times become whole seconds since the Unix epoch, measured from this
                        // unspecified-kind DateTime.
                        DateTime zero = new DateTime(1970, 1, 1);
                        ALPACASPosition[] positions = new ALPACASPosition[ll_list.Count];
                        for (int i = 0; i < positions.Length; i++) {
                            // Each point lasts until the next one begins; the last point has no
                            // successor and gets 300 seconds.
                            uint dt = 300;
                            // Casting to uint truncates fractional seconds, so 21:43:07.764
                            // followed by 21:43:12.100 on the same day gives a dt of 5.
                            uint start = (uint)(time_list[i] - zero).TotalSeconds;
                            if (i < positions.Length - 1) {
                                uint end = (uint)(time_list[i + 1] - zero).TotalSeconds;
                                // dt is an unsigned difference taken in list order, which is the
                                // order the breadth-first search met the placemarks.
                                dt = end - start;
                            }                            
                            // ll_list is ordered longitude, latitude, altitude, and the
                            // constructor receives element 1 before element 0; the index i fills
                            // both of the first two arguments.
                            positions[i] = new ALPACASPosition(i, i, 0, ll_list[i][1], ll_list[i][0], 0, start, dt);
                            // Labels read like "21:43:07 (19700 m)", with the altitude rounded to
                            // whole metres.
                            positions[i].Label = time_list[i].ToString("HH:mm:ss") + " (" + ll_list[i][2].ToString("0") + " m)";
                        }
                        // All points from the file go into a single overlay appended to
                        // OverlayManager.TestOverlays, and nothing here triggers a rerender.
                        OverlayManager.TestOverlays.Add(new KAKOverlay(positions));
                    }
                    catch (Exception ex) {
                        Program.Print(System.Drawing.Color.Red, "KML", ex.Message);
                        Program.Print(System.Drawing.Color.Red, "KML", ex.StackTrace);
                    }
                }
            }
        }
    }
    
}
