/*
 * Drives one part of the main window: the solar tool sliders and readouts, GNSS status and sky
 * plot, display and polling toggles for storm reports and watches or warnings, and deployment and
 * retrieval of instruments. Background code calls InvokeSolarDetectionUpdate and
 * InvokeGNSSConstellationUpdate, which use Dispatcher.Invoke to run the label and plot updates on
 * the UI thread. UpdateGNSSConstellation works out which deployed pods lie nearby and stores them
 * in DeploymentTool.RetrievablePods, which fills the retrieve list used by
 * btnRetrieveInstrument_Click. Deploy and retrieve actions change Operations.Deployment, append a
 * line to a session log file named in DeploymentLog, and may share the action with the ALPACAS
 * group chosen in a combo box. Menu toggles store 0 or 1 in App settings and then rerender or
 * start and stop a monitor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using SlimDX;
using SlimDX.Direct3D9;
using NETCDFHelper;
using HDF.PInvoke;
using csmatio.io;
using GURU.Core;
using GURU2.IO;
using GURU2.Rendering;
using GURU2.GIS;
using GURU2.Classification;
using GURU2.DirectX;
using GURU2.Tools;
using GURU.Core.ALPACAS;

namespace GURU2
{
    public partial class MainWindow : Window, GURUApplication
    {
        /// <summary>
        /// Returns early while solar_plot is null, so slider changes do nothing to the tool until a
        /// plot exists. MaxPower is kept above MinPower: with MinPower 10 and the slider dragged to
        /// 8, temp becomes 11 and the slider is moved back to 11.
        /// </summary>
        private void sldSolarPowerMax_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (solar_plot == null)
                return;
            SolarTool instance = SolarTool.Get() as SolarTool;
            float temp = (float)sldSolarPowerMax.Value;
            if (temp < instance.MinPower)
            {
                temp = instance.MinPower + 1;
                // Setting the slider from inside its own ValueChanged handler raises this handler
                // again with 11, which then passes the check and is stored normally.
                sldSolarPowerMax.Value = temp;
            }
            instance.MaxPower = temp;
            lblSolarPowerMax.Content = instance.MaxPower.ToString("0.0");
            UpdateSolarPowerLabels();
            solar_plot.Rerender();
        }

        /// <summary>
        /// A new threshold changes what the plot shows, so this handler rerenders after storing the
        /// value and updating the label.
        /// </summary>
        private void sldSolarDetection_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (solar_plot == null)
                return;
            SolarTool instance = SolarTool.Get() as SolarTool;
            instance.DetectionThreshold = (float)sldSolarDetection.Value;
            lblSolarDetection.Content = instance.DetectionThreshold.ToString("0.0");
            solar_plot.Rerender();
        }

        /// <summary>
        /// Unlike the two handlers above, this one stores the peak value and updates its label but
        /// does not call Rerender.
        /// </summary>
        private void sldSolarDetectionPeak_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (solar_plot == null)
                return;
            SolarTool instance = SolarTool.Get() as SolarTool;
            instance.MinimumDetectionPeak = (float)sldSolarDetectionPeak.Value;
            lblSolarDetectionPeak.Content = instance.MinimumDetectionPeak.ToString("0.0");
        }


        /// <summary>
        /// Only raises the ResetRequested flag on the shared SolarTool instance; no reset work runs
        /// in this handler.
        /// </summary>
        private void btnResetSolar_Click(object sender, RoutedEventArgs e)
        {
            SolarTool instance = SolarTool.Get() as SolarTool;
            instance.ResetRequested = true;
        }

        private void btnSendSolar_Click(object sender, RoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the calling thread until the labels are updated on the UI
        /// thread, so this can be called from a worker thread, while UpdateSolarDetectionLabels
        /// itself must run on the UI thread.
        /// </summary>
        public void InvokeSolarDetectionUpdate()
        {
            Dispatcher.Invoke(() => UpdateSolarDetectionLabels());
        }

        public void UpdateSolarDetectionLabels()
        {
            SolarTool instance = SolarTool.Get() as SolarTool;
            lblSolarStatus.Content = instance.State.ToString();
            // Invariant culture keeps the slashes and colons fixed whatever the system locale; the
            // format gives year/month/day, 24-hour time and tenths of a second.
            lblSolarDetectionTime.Content = instance.DetectionTime.ToString("yyyy/MM/dd HH:mm:ss.f", System.Globalization.CultureInfo.InvariantCulture);
            lblSolarDetectionAzimuth.Content = instance.DetectionAzimuth.ToString("0.00");
            // ExpectedAzimuth is the value shown in the label named for the actual azimuth.
            lblSolarActualAzimuth.Content = instance.ExpectedAzimuth.ToString("0.00");
            lblSolarAzimuthOffset.Content = instance.AzimuthOffset.ToString("0.00");
            lblSolarHeading.Content = instance.PlatformHeading.ToString("0.00");
        }

        #region GPS

        /// <summary>
        /// Each radio button's Tag holds the integer value of a GeoreferenceType, turned into the
        /// enum with Convert.ToInt32. Only the Checked event is handled, so a button being
        /// unchecked changes nothing here.
        /// </summary>
        private void GeoreferenceType_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton button = sender as RadioButton;
            if (button != null)
            {
                App.NMEAGeoreference = (GeoreferenceType)Convert.ToInt32(button.Tag);
            }
        }

        /// <summary>
        /// Text that does not parse as an invariant-culture number, such as an empty box or "abc",
        /// throws inside the try and leaves value at 0.0.
        /// </summary>
        private void txtManualHeading_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textbox = sender as TextBox;
            if (textbox != null)
            {
                double value = 0.0;
                try
                {
                    value = Convert.ToDouble(textbox.Text, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                }
                // This runs after every keystroke, so 0.0 is stored as the override heading while
                // the box is empty or holds a partial entry that does not parse.
                App.NMEAOverrideHeading = value;
            }
        }

        #endregion

        /// <summary>
        /// Each menu item's Tag must match one of the case strings exactly; an item with any other
        /// tag changes no setting but still triggers the full rerender. The flags are stored as 1
        /// for checked and 0 for unchecked.
        /// </summary>
        private void miLSRShowHide_CheckChanged(object sender, RoutedEventArgs e)
        {
            string tag = (sender as MenuItem).Tag as string;
            int position = (((sender as MenuItem).IsChecked) ? 1 : 0);
            switch (tag)
            {
                case "Tornado":
                    App.LSR_ShowTorn = position;
                    break;
                case "Hail":
                    App.LSR_ShowHail = position;
                    break;
                case "Wind":
                    App.LSR_ShowWind = position;
                    break;
                case "Flood":
                    App.LSR_ShowFlood = position;
                    break;
            }
            GURU2.Rendering.Renderer.RerenderAll();
        }

        /// <summary>
        /// Same pattern as the storm report toggles: the Tag picks which watch or warning flag gets
        /// 1 or 0, and every view is rerendered afterwards.
        /// </summary>
        private void miWWShowShowHide_Checked(object sender, RoutedEventArgs e)
        {
            string tag = (sender as MenuItem).Tag as string;
            int position = (((sender as MenuItem).IsChecked) ? 1 : 0);
            switch (tag)
            {
                case "Tornado Watch":
                    App.WW_ShowTornadoWtch = position;
                    break;
                case "Severe Watch":
                    App.WW_ShowSvrTstmWtch = position;
                    break;
                case "Tornado Warning":
                    App.WW_ShowTornadoWarn = position;
                    break;
                case "Severe Warning":
                    App.WW_ShowSvrTstmWarn = position;
                    break;
                case "Flood Warning":
                    App.WW_ShowFlFloodWarn = position;
                    break;
            }
            GURU2.Rendering.Renderer.RerenderAll();
        }

        /// <summary>
        /// The setting is stored first and the monitor is then switched from that stored value, so
        /// LSRMonitor always follows App.LSR_PollIAState.
        /// </summary>
        private void miPollLSR_CheckChanged(object sender, RoutedEventArgs e)
        {
            int position = (((sender as MenuItem).IsChecked) ? 1 : 0);
            App.LSR_PollIAState = position;
            LSRMonitor.SetStatus(App.LSR_PollIAState > 0);
        }

        /// <summary>
        /// Same pattern as the storm report polling: WarningMonitor is switched on exactly when the
        /// stored poll state is 1.
        /// </summary>
        private void miPollWW_CheckChanged(object sender, RoutedEventArgs e)
        {
            int position = (((sender as MenuItem).IsChecked) ? 1 : 0);
            App.WW_PollIAState = position;
            WarningMonitor.SetStatus(App.WW_PollIAState > 0);
        }

        // GPS

        private void btnConnectGPS_Click(object sender, RoutedEventArgs e)
        {
            // Each click flips the connect request, and the button text then names the next
            // action: "Disconnect" while UserConnect is true, "Connect" while it is false.
            LocalGNSS.UserConnect = !LocalGNSS.UserConnect;
            btnConnectGPS.Content = (LocalGNSS.UserConnect) ? "Disconnect" : "Connect";
        }



        /// <summary>
        /// Marshals the GNSS update onto the UI thread and blocks the caller until it finishes,
        /// like the solar label update.
        /// </summary>
        public void InvokeGNSSConstellationUpdate()
        {
            Dispatcher.Invoke(() => UpdateGNSSConstellation());
        }

        private void UpdateGNSSConstellation()
        {
            // "OK" is the only FixType treated as a valid fix; any other value blanks the
            // readouts, disables both buttons and empties the retrievable pod list in the else
            // branch.
            if (LocalGNSS.FixType == "OK")
            {
                // Update Labels

                lblGPS_GPSFix.Content = LocalGNSS.FixType;
                lblGPS_Latitude.Content = LocalGNSS.Latitude.ToString("0.00000");
                lblGPS_Longitude.Content = LocalGNSS.Longitude.ToString("0.00000");
                lblGPS_Altitude.Content = LocalGNSS.Altitude.ToString("0.0");
                lblGPS_Speed.Content = LocalGNSS.Speed.ToString("0.0");
                lblGPS_GPSBearing.Content = LocalGNSS.Bearing.ToString("0");
                lblGPS_Satellites.Content = LocalGNSS.Satellites.ToString();
                lblGPS_HDOP.Content = LocalGNSS.HDOP.ToString("0.00");
                lblGPS_VDOP.Content = LocalGNSS.VDOP.ToString("0.00");
                lblGPS_PDOP.Content = LocalGNSS.PDOP.ToString("0.00");

                lblDeployInstrumentGNSSStatus.Content = "OK";

                // Deploying and retrieving are allowed only while Speed is below 0.5, that is,
                // while the platform is close to stationary.
                btnDeployInstrument.IsEnabled = LocalGNSS.Speed < 0.5;
                btnRetrieveInstrument.IsEnabled = LocalGNSS.Speed < 0.5;

                // List currently deployed pods that are close
                // "Nearby"

                List<Operations.DeployedPod> podsInRange = new List<Operations.DeployedPod>();
                // closestDistance starts at infinity so the first pod always becomes the closest;
                // with no pods at all, closestPod stays null and the label is cleared below.
                Operations.DeployedPod closestPod = null;
                double closestDistance = double.PositiveInfinity;

                // ToArray returns a new array, so the loop works on the pods present at this
                // moment.
                var podList = Operations.Deployment.Pods.ToArray();
                // Both points are converted with altitude 0, so the distance ignores height; Range
                // is treated as metres by the label text below.
                var here = CartesianCoordinate.FromGlobalCoordinates(LocalGNSS.Latitude, LocalGNSS.Longitude, 0.0);
                foreach (var pod in podList)
                {
                    var position = CartesianCoordinate.FromGlobalCoordinates(pod.Latitude, pod.Longitude, 0.0);
                    Distance distanceToPod = position.DistanceTo(here);
                    if (distanceToPod.Range < closestDistance)
                    {
                        closestPod = pod;
                        closestDistance = distanceToPod.Range;
                    }
                    // This check is separate from the closest-pod check, so a pod can be both the
                    // closest and one of the pods within 100 m.
                    if (distanceToPod.Range < 100.0)
                        podsInRange.Add(pod);
                }

                // SequenceEqual compares the two lists item by item in order, so the ListBox and
                // its selection are rebuilt only when the nearby set or its order changes.
                if (!Tools.DeploymentTool.RetrievablePods.SequenceEqual(podsInRange))
                {
                    Tools.DeploymentTool.RetrievablePods = podsInRange;

                    // Rebuild Pod list

                    lbRetrieveInstrument.Items.Clear();
                    foreach (var pod in podsInRange)
                    {
                        ListBoxItem item = new ListBoxItem();
                        item.Content = pod.Name;
                        // The pod object is kept in the Tag so btnRetrieveInstrument_Click can get
                        // it back from the selected item.
                        item.Tag = pod;
                        lbRetrieveInstrument.Items.Add(item);
                    }
                }

                if (closestPod != null)
                {
                    // Below 1000 the distance is shown in metres, otherwise in kilometres: 850.0
                    // gives "850.0m" and 2345.0 gives "2.3km".
                    string distance = (closestDistance < 1000.0) ? closestDistance.ToString("0.0") + "m" : (closestDistance / 1000.0).ToString("0.0") + "km";
                    lblClosestInstrument.Content = closestPod.Name + " (" + distance + ")";
                }
                else
                {
                    lblClosestInstrument.Content = "";
                }
            }
            else
            {
                // Update Labels

                lblGPS_GPSFix.Content = LocalGNSS.FixType;
                lblGPS_Latitude.Content = "";
                lblGPS_Longitude.Content = "";
                lblGPS_Altitude.Content = "";
                lblGPS_Speed.Content = "";
                lblGPS_GPSBearing.Content = "";
                lblGPS_Satellites.Content = "";
                lblGPS_HDOP.Content = "";
                lblGPS_VDOP.Content = "";
                lblGPS_PDOP.Content = "";

                lblDeployInstrumentGNSSStatus.Content = "-";
                btnDeployInstrument.IsEnabled = false;
                btnRetrieveInstrument.IsEnabled = false;
                lblClosestInstrument.Content = "";

                // Rebuild Pod list
                Tools.DeploymentTool.RetrievablePods = new List<Operations.DeployedPod>();
                lbRetrieveInstrument.Items.Clear();
            }
            // The sky plot and signal bars are redrawn whenever a populated constellation exists,
            // whether or not there is a valid fix.
            if (LocalGNSS.CurrentConstellation != null && LocalGNSS.CurrentConstellation.IsPopulated)
            {
                // Shapes from the previous update are tracked in ConstellationElements and removed
                // first, so each update redraws the plot from scratch instead of piling new shapes
                // on top.
                foreach (UIElement element in ConstellationElements)
                {
                    GPSTabGrid.Children.Remove(element);
                }
                ConstellationElements.Clear();

                List<GNSSSatellite> Tracking = new List<GNSSSatellite>();

                // The plot is centred at (154, 79) with a 75 px radius: elevation 90 maps to the
                // centre, elevation 45 to 37.5 px out, and elevation 0 to the outer edge.
                Point center = new Point(154, 79);

                foreach (var sat in LocalGNSS.CurrentConstellation.GPS_InView)
                {
                    // System is written onto the satellite object itself (1 GPS, 2 GLONASS, 3
                    // Galileo) so the signal-bar loop below can pick the matching colour.
                    sat.System = 1;
                    double radius = 75 - (sat.Elevation / 90.0) * 75.0;
                    // Azimuth is turned into a math angle with 90 - azimuth. Azimuth 90 gives X =
                    // +radius, to the right of centre. Y is negated because margins grow
                    // downward, so azimuth 0 gives Y = -radius, above centre.
                    double X = Math.Cos(GURU2.Utilities.AngleMath.Radians(90.0 - sat.Azimuth)) * radius;
                    double Y = -Math.Sin(GURU2.Utilities.AngleMath.Radians(90.0 - sat.Azimuth)) * radius;
                    Ellipse newelip = new Ellipse();
                    newelip.HorizontalAlignment = HorizontalAlignment.Left;
                    newelip.VerticalAlignment = VerticalAlignment.Top;
                    newelip.Width = 9;
                    newelip.Height = 9;
                    newelip.Fill = Brushes.LimeGreen;
                    // A satellite gets a signal bar whenever SignalLevel is above 0, which does
                    // not depend on whether its ID is in the tracking set.
                    if (sat.SignalLevel > 0)
                        Tracking.Add(sat);
                    // Tracked satellites are drawn 13 px wide with a white outline, untracked ones
                    // 9 px wide. The -1 and +1 offsets keep both centred on the same point:
                    // (center - 1) + 6.5 and (center + 1) + 4.5 both give center + 5.5.
                    if (LocalGNSS.CurrentConstellation.GPS_Tracking.Contains(sat.ID))
                    {
                        newelip.Stroke = Brushes.White;
                        newelip.StrokeThickness = 2;
                        newelip.Margin = new Thickness((center.X - 1) + X, (center.Y - 1) + Y, 0, 0);
                        newelip.Width = 13;
                        newelip.Height = 13;
                    }
                    else newelip.Margin = new Thickness((center.X + 1) + X, (center.Y + 1) + Y, 0, 0);
                    GPSTabGrid.Children.Add(newelip);
                    ConstellationElements.Add(newelip);
                }

                // Same placement as for GPS, with GLONASS satellites drawn in red and tagged as
                // system 2.
                foreach (var sat in LocalGNSS.CurrentConstellation.GLONASS_InView)
                {
                    sat.System = 2;
                    double radius = 75 - (sat.Elevation / 90.0) * 75.0;
                    double X = Math.Cos(GURU2.Utilities.AngleMath.Radians(90.0 - sat.Azimuth)) * radius;
                    double Y = -Math.Sin(GURU2.Utilities.AngleMath.Radians(90.0 - sat.Azimuth)) * radius;
                    Ellipse newelip = new Ellipse();
                    newelip.HorizontalAlignment = HorizontalAlignment.Left;
                    newelip.VerticalAlignment = VerticalAlignment.Top;
                    newelip.Width = 9;
                    newelip.Height = 9;
                    newelip.Fill = Brushes.Red;
                    if (sat.SignalLevel > 0)
                        Tracking.Add(sat);
                    if (LocalGNSS.CurrentConstellation.GLONASS_Tracking.Contains(sat.ID))
                    {
                        newelip.Stroke = Brushes.White;
                        newelip.StrokeThickness = 2;
                        newelip.Margin = new Thickness((center.X - 1) + X, (center.Y - 1) + Y, 0, 0);
                        newelip.Width = 13;
                        newelip.Height = 13;
                    }
                    else newelip.Margin = new Thickness((center.X + 1) + X, (center.Y + 1) + Y, 0, 0);
                    GPSTabGrid.Children.Add(newelip);
                    ConstellationElements.Add(newelip);
                }

                // Same placement as for GPS, with Galileo satellites drawn in sky blue and tagged
                // as system 3. Size and stroke are set before the margin here, which gives the
                // same result.
                foreach (var sat in LocalGNSS.CurrentConstellation.Galileo_InView)
                {
                    sat.System = 3;
                    double radius = 75 - (sat.Elevation / 90.0) * 75.0;
                    double X = Math.Cos(GURU2.Utilities.AngleMath.Radians(90.0 - sat.Azimuth)) * radius;
                    double Y = -Math.Sin(GURU2.Utilities.AngleMath.Radians(90.0 - sat.Azimuth)) * radius;
                    Ellipse newelip = new Ellipse();
                    newelip.HorizontalAlignment = HorizontalAlignment.Left;
                    newelip.VerticalAlignment = VerticalAlignment.Top;
                    newelip.Width = 9;
                    newelip.Height = 9;
                    newelip.Fill = Brushes.DeepSkyBlue;
                    if (sat.SignalLevel > 0)
                        Tracking.Add(sat);
                    if (LocalGNSS.CurrentConstellation.Galileo_Tracking.Contains(sat.ID))
                    {
                        newelip.Width = 13;
                        newelip.Height = 13;
                        newelip.Stroke = Brushes.White;
                        newelip.StrokeThickness = 2;
                        newelip.Margin = new Thickness((center.X - 1) + X, (center.Y - 1) + Y, 0, 0);
                    }
                    else newelip.Margin = new Thickness((center.X + 1) + X, (center.Y + 1) + Y, 0, 0);
                    GPSTabGrid.Children.Add(newelip);
                    ConstellationElements.Add(newelip);
                }

                // The bars share 156 px of height using integer division: 10 bars give 15 px each,
                // drawn 14 px tall with a 1 px gap. Math.Max keeps the divisor at least 1 when no
                // satellite has signal.
                int segmentHeight = 156 / Math.Max(1, Tracking.Count);

                for (int index = 0; index < Tracking.Count; index++)
                {
                    // White is the fallback brush for any System value other than 1, 2 or 3.
                    Brush seg = Brushes.White;
                    switch (Tracking[index].System)
                    {
                        case 1:
                            seg = Brushes.LimeGreen;
                            break;
                        case 2:
                            seg = Brushes.Red;
                            break;
                        case 3:
                            seg = Brushes.DeepSkyBlue;
                            break;
                    }

                    Rectangle levelbar = new Rectangle();
                    levelbar.HorizontalAlignment = HorizontalAlignment.Left;
                    levelbar.VerticalAlignment = VerticalAlignment.Top;
                    // Each unit of signal level adds 2 px of bar width, capped at 66 px: level 20
                    // gives 40 px, and level 40 is capped at 66 px.
                    levelbar.Width = Math.Min(Tracking[index].SignalLevel * 2.0, 66.0);
                    levelbar.Height = segmentHeight - 1;
                    // Bars stack downward from y = 6 in list order, GPS first, then GLONASS, then
                    // Galileo.
                    levelbar.Margin = new Thickness(6, 6 + (segmentHeight * index), 0, 0);
                    levelbar.Fill = seg;
                    GPSTabGrid.Children.Add(levelbar);
                    ConstellationElements.Add(levelbar);
                }
            }
        }

        private void lbRetrieveInstrument_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
        }

        /// <summary>
        /// Only the first selected item is used. The pod is removed from the deployment, the
        /// selection is cleared and the item is removed from the list. RetrievablePods is not
        /// changed here, but on the next GNSS update the pod is gone from the deployment, so the
        /// nearby set differs and the list is rebuilt.
        /// </summary>
        private void btnRetrieveInstrument_Click(object sender, RoutedEventArgs e)
        {
            if (lbRetrieveInstrument.SelectedItems.Count > 0)
            {
                ListBoxItem item = lbRetrieveInstrument.SelectedItems[0] as ListBoxItem;
                var pod = item.Tag as GURU2.Operations.DeployedPod;
                GURU2.Operations.Deployment.RemoveItem(pod);
                lbRetrieveInstrument.SelectedIndex = -1;
                lbRetrieveInstrument.Items.Remove(item);

                // The retrieval is logged with the GNSS fix time, not the local clock.
                this.LogRetrieval(pod.Name, LocalGNSS.FixTime);

                if (cmbDeployInstrumentsALPACAS.SelectedItem != null)
                {
                    // The group ID comes from the deploy tab's own ALPACAS combo box, read with
                    // Convert.ToInt32. Nothing is shared when no group is selected.
                    int Group = Convert.ToInt32((cmbDeployInstrumentsALPACAS.SelectedItem as ComboBoxItem).Tag);
                    GURU.Core.ALPACAS.Client.ShareInstrumentRetrieval(Group, pod.Name);
                }
            }
        }

        

        /// <summary>
        /// The dialog is modal. The instrument is added at the current GNSS position only if the
        /// user accepts and the fix is still "OK" when the dialog closes; otherwise nothing is
        /// recorded, logged or shared.
        /// </summary>
        private void btnDeployInstrument_Click(object sender, RoutedEventArgs e)
        {
            // Poll for Pod Name
            PromptWindowInput podName = new PromptWindowInput("Name", "Instrument Name", PromptWindowInputType.Text, null);
            var promptWin = new DynamicPromptWindow("Deploy Instrument", new List<PromptWindowInput>(new PromptWindowInput[] { podName }));
            promptWin.ShowDialog();
            if (promptWin.UserAccepted && LocalGNSS.FixType == "OK")
            {
                string name = promptWin.ReturnValues["Name"].ToString();
                Operations.Deployment.AddOrUpdateItem(PodType.Instrument, name, LocalGNSS.Latitude, LocalGNSS.Longitude, false);
                // The deployment is logged with the GNSS fix time and the same coordinates that
                // were stored for the pod.
                this.LogDeployment(name, LocalGNSS.FixTime, LocalGNSS.Latitude, LocalGNSS.Longitude);

                if (cmbDeployInstrumentsALPACAS.SelectedItem != null)
                {
                    int Group = Convert.ToInt32((cmbDeployInstrumentsALPACAS.SelectedItem as ComboBoxItem).Tag);
                    GURU.Core.ALPACAS.Client.ShareInstrumentDeployment(Group, name, LocalGNSS.Latitude, LocalGNSS.Longitude);
                }
            }
        }

        /// <summary>
        /// The log file name is chosen on the first write of the session from the UTC clock
        /// ("yyyyMMdd_HHmmss_DeploymentLog.txt") and kept in DeploymentLog, so deploy and retrieve
        /// lines append to the same file. The folder string is joined directly to the name, so the
        /// "IOP" folder entry has to end with a path separator.
        /// </summary>
        private void LogDeployment(string Instrument, DateTime Time, double Latitude, double Longitude)
        {
            try
            {
                if (DeploymentLog == null)
                    DeploymentLog = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_DeploymentLog.txt";
                string path = GURU2.Utilities.ApplicationData.Folders["IOP"] + DeploymentLog;
                if (!File.Exists(path))
                    File.WriteAllText(path, "");
                var fileStream = File.AppendText(path);
                // Each line reads "yyyy-MM-dd HH:mm:ss,DEPLOY,name,latitude,longitude" and ends
                // with CRLF.
                fileStream.Write(Time.ToString("yyyy-MM-dd HH:mm:ss,"));
                fileStream.Write("DEPLOY,");
                fileStream.Write(Instrument + ",");
                fileStream.Write(Latitude.ToString() + ",");
                fileStream.Write(Longitude.ToString());
                fileStream.Write("\r\n");
                fileStream.Close();
            }
            catch (Exception ex)
            {
                // A failed write shows the message and stack trace in a dialog instead of
                // throwing; the pod has already been added by the caller, so only the log line is
                // missing.
                MessageBox.Show("Error writing deployment log: " + ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Writes to the same file as LogDeployment, using the same rule for choosing the name;
        /// retrieval lines carry no coordinates: "time,RETRIEVE,name".
        /// </summary>
        private void LogRetrieval(string Instrument, DateTime Time)
        {
            try
            {
                if (DeploymentLog == null)
                    DeploymentLog = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_DeploymentLog.txt";
                string path = GURU2.Utilities.ApplicationData.Folders["IOP"] + DeploymentLog;
                if (!File.Exists(path))
                    File.WriteAllText(path, "");
                var fileStream = File.AppendText(path);
                fileStream.Write(Time.ToString("yyyy-MM-dd HH:mm:ss,"));
                fileStream.Write("RETRIEVE,");
                fileStream.Write(Instrument);
                fileStream.Write("\r\n");
                fileStream.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error writing deployment log: " + ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Shares only when the client is authenticated and an annotation group is selected. The
        /// Tag is cast straight to long, so those combo items must hold a boxed long. Types other
        /// than the four cases send nothing.
        /// </summary>
        public void ShareDeploymentAction(GURU2.Tools.AnnotationCreationType type, string Name, double Latitude, double Longitude)
        {
            if (Client.Authenticated)
            {
                if (cmbAnnotationALPACASGroup.SelectedIndex == -1)
                    return;
                long Group = (long)(cmbAnnotationALPACASGroup.SelectedItem as ComboBoxItem).Tag;
                switch (type)
                {
                    case GURU2.Tools.AnnotationCreationType.Radar:
                        Client.ShareRadarDeployment(Group, Name, Latitude, Longitude);
                        break;
                    case GURU2.Tools.AnnotationCreationType.Mesonet:
                        Client.ShareMesonetDeployment(Group, Name, Latitude, Longitude);
                        break;
                    case GURU2.Tools.AnnotationCreationType.Nonmesonet:
                        Client.ShareNonmesonetDeployment(Group, Name, Latitude, Longitude);
                        break;
                    case GURU2.Tools.AnnotationCreationType.Pod:
                        Client.ShareInstrumentDeployment(Group, Name, Latitude, Longitude);
                        break;
                }
            }
        }
        /// <summary>
        /// Mirrors ShareDeploymentAction with the same authentication and group checks, but each
        /// removal call sends only the group and the name.
        /// </summary>
        public void ShareRetrievalAction(GURU2.Tools.AnnotationCreationType type, string Name, double Latitude, double Longitude)
        {
            if (Client.Authenticated)
            {
                if (cmbAnnotationALPACASGroup.SelectedIndex == -1)
                    return;
                long Group = (long)(cmbAnnotationALPACASGroup.SelectedItem as ComboBoxItem).Tag;
                switch (type)
                {
                    case GURU2.Tools.AnnotationCreationType.Radar:
                        Client.ShareRadarRemoval(Group, Name);
                        break;
                    case GURU2.Tools.AnnotationCreationType.Mesonet:
                        Client.ShareMesonetRemoval(Group, Name);
                        break;
                    case GURU2.Tools.AnnotationCreationType.Nonmesonet:
                        Client.ShareNonmesonetRemoval(Group, Name);
                        break;
                    case GURU2.Tools.AnnotationCreationType.Pod:
                        Client.ShareInstrumentRetrieval(Group, Name);
                        break;
                }
            }
        }

        /// <summary>
        /// Same pattern as the other poll toggles: the stored 0 or 1 decides whether WinsondMonitor
        /// runs.
        /// </summary>
        private void miPollSparv_Checked(object sender, RoutedEventArgs e)
        {
            int position = (((sender as MenuItem).IsChecked) ? 1 : 0);
            App.Winsond_PollData = position;
            WinsondMonitor.SetStatus(App.Winsond_PollData > 0);
        }

        /// <summary>
        /// Balloon visibility is a 0 or 1 setting read during rendering, so every view is
        /// rerendered after the change.
        /// </summary>
        private void miSparvShowBalloon_CheckChanged(object sender, RoutedEventArgs e)
        {
            int position = (((sender as MenuItem).IsChecked) ? 1 : 0);
            App.Winsond_ShowBalloons = position;
            Renderer.RerenderAll();
        }

        /// <summary>
        /// Trail visibility follows the same pattern as the balloon toggle.
        /// </summary>
        private void miSparvShowTrail_Checked(object sender, RoutedEventArgs e)
        {
            int position = (((sender as MenuItem).IsChecked) ? 1 : 0);
            App.Winsond_ShowTrails = position;
            Renderer.RerenderAll();
        }

        private void btnClearDeployment_Click(object sender, RoutedEventArgs e)
        {
            // The local layout is always cleared first. The shared clear is only offered when the
            // client is authenticated and a group is selected, and answering No keeps the layout
            // that others see.
            Operations.Deployment.RemoveAll();

            if (Client.Authenticated && cmbAnnotationALPACASGroup.SelectedIndex > -1)
            {
                if (MessageBox.Show("Do you want to clear the deployment layout for others?", "Confirm Clear", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    long Group = (long)(cmbAnnotationALPACASGroup.SelectedItem as ComboBoxItem).Tag;
                    Client.ShareDeploymentClear(Group);
                }
            }

            // The rerender runs in every case, so the cleared local layout is drawn whether or not
            // it was shared.
            Renderer.RerenderAll();
        }
    }
}
