/*
 * Holds the main window's handlers for the field panels: solar detection, storm-report and
 * watch/warning filters, GNSS status with a sky plot, instrument deployment and retrieval, sonde
 * toggles, clearing deployments, and bounds deletion. Menu and button handlers mostly write
 * integer 1/0 flags into App settings, then either redraw the map with Renderer.RerenderAll or
 * switch a monitor on or off with SetStatus. Code on other threads reaches the UI through the
 * Invoke… and Request… methods, which marshal work onto the window's Dispatcher. Deployments
 * change the shared Deployment list, append lines to a per-window log file and, when a group is
 * selected, call Client to share the action. UpdateGNSSConstellation also keeps
 * DeploymentTool.RetrievablePods and ConstellationElements in step with what is on screen.
 */
using Microsoft.VisualBasic.Logging;
using Newtonsoft.Json;
using PureHDF;
using SlimDX;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using GURU.Core;
using GURU.Core.ALPACAS;
using GURU2.GIS;
using GURU2.IO;
using GURU2.Operations;
using GURU2.Rendering;
using GURU2.Tools;
using GURU2.Utilities;
using System.Security.Policy;
using System.Security.Cryptography.X509Certificates;
using static System.Windows.Forms.AxHost;
using System.Diagnostics;
using System.Linq;
using System.IO;

namespace GURU2
{
	public partial class MainWindow : Window, GURUApplication
	{
		#region Solar Detection Panel

		private void btnResetSolar_Click(object sender, RoutedEventArgs e)
		{
			var tool = SolarTool.Get() as SolarTool;
			// Only raises ResetRequested on the shared SolarTool instance; this handler performs
			// no reset itself.
			tool.ResetRequested = true;
		}

		private void btnSendSolar_Click(object sender, RoutedEventArgs e)
		{
		}

		public void InvokeSolarDetectionUpdate()
		{
			// Dispatcher.Invoke is synchronous, so the caller waits until the labels are written
			// on the UI thread, which owns the WPF controls.
			this.Dispatcher.Invoke(new Action(this.UpdateSolarDetectionLabels));
		}

		public void UpdateSolarDetectionLabels()
		{
			var tool = SolarTool.Get() as SolarTool;
			lblSolarStatus.Content = tool.State.ToString();
			// Under InvariantCulture the "/" and ":" separators are literal, so the text does not
			// follow the user's regional settings; "f" adds tenths of a second.
			lblSolarDetectionTime.Content = tool.DetectionTime.ToString("yyyy/MM/dd HH:mm:ss.f", CultureInfo.InvariantCulture);
			lblSolarDetectionAzimuth.Content = tool.DetectionAzimuth.ToString("0.00");
			// The label named for the actual azimuth is filled from ExpectedAzimuth.
			lblSolarActualAzimuth.Content = tool.ExpectedAzimuth.ToString("0.00");
			lblSolarAzimuthOffset.Content = tool.AzimuthOffset.ToString("0.00");
			lblSolarHeading.Content = tool.PlatformHeading.ToString("0.00");
		}

		private void GeoreferenceType_Checked(object sender, RoutedEventArgs e)
		{
			RadioButton rb = sender as RadioButton;

			if (rb != null)
			{
				// The radio button's Tag holds the enum's integer value; Convert.ToInt32 accepts
				// it as either a string or a number.
				App.NMEAGeoreference = (GeoreferenceType)Convert.ToInt32(rb.Tag);
			}
		}
		
		private void txtManualHeading_TextChanged(object sender, TextChangedEventArgs e)
		{
			TextBox tb = sender as TextBox;
			if (tb != null)
			{
				// When parsing fails, for example on an empty or non-numeric box, heading stays 0,
				// so clearing the box sets the override to 0.
				double heading = 0;
				try
				{
					// InvariantCulture means a "." decimal separator is expected whatever the
					// locale.
					heading = Convert.ToDouble(tb.Text, CultureInfo.InvariantCulture);
				}
				catch (Exception)
				{
				}

				App.NMEAOverrideHeading = heading;
			}
		}

		#endregion

		#region LSR Panel

		private void miLSRShowHide_CheckChanged(object sender, RoutedEventArgs e)
		{
			// The Tag string picks which App flag to set, stored as 1 or 0; an unknown tag changes
			// nothing but still triggers the redraw below.
			string tag = (sender as MenuItem).Tag as string;
			var show = (sender as MenuItem).IsChecked;
			int state = show == true ? 1 : 0;

			switch (tag)
			{
				case "Tornado":
					App.LSR_ShowTorn = state;
					break;

				case "Hail":
					App.LSR_ShowHail = state;
					break;

				case "Wind":
					App.LSR_ShowWind = state;
					break;

				case "Flood":
					App.LSR_ShowFlood = state;
					break;
			}

			// Redraws so the map shows the new filter straight away.
			Renderer.RerenderAll();
		}

		private void miWWShowShowHide_Checked(object sender, RoutedEventArgs e)
		{
			string tag = (sender as MenuItem).Tag as string;
			var show = (sender as MenuItem).IsChecked;
			int state = show == true ? 1 : 0;

			switch (tag)
			{
				case "Tornado Watch":
					App.WW_ShowTornadoWtch = state;
					break;

				case "Severe Watch":
					App.WW_ShowSvrTstmWtch = state;
					break;

				case "Tornado Warning":
					App.WW_ShowTornadoWarn = state;
					break;

				case "Severe Warning":
					App.WW_ShowSvrTstmWarn = state;
					break;

				case "Flood Warning":
					App.WW_ShowFlFloodWarn = state;
					break;
			}

			Renderer.RerenderAll();
		}

		private void miPollLSR_CheckChanged(object sender, RoutedEventArgs e)
		{
			var state = (sender as MenuItem).IsChecked;
			// The flag is stored as 1 or 0, and the monitor is then started or stopped to match
			// it.
			App.LSR_PollIAState = state == true ? 1 : 0;

			LSRMonitor.SetStatus(App.LSR_PollIAState > 0);
		}

		private void miPollWW_CheckChanged(object sender, RoutedEventArgs e)
		{
			var state = (sender as MenuItem).IsChecked;
			App.WW_PollIAState = state == true ? 1 : 0;

			WarningMonitor.SetStatus(App.WW_PollIAState > 0);
		}

		#endregion

		#region GNSS Panel

		private void btnConnectGPS_Click(object sender, RoutedEventArgs e)
		{
			// Flips the user's connect request; the button text shows the action the next click
			// will take.
			LocalGNSS.UserConnect = !LocalGNSS.UserConnect;
			btnConnectGPS.Content = LocalGNSS.UserConnect ? "Disconnect" : "Connect";
		}

		public void InvokeGNSSConstellationUpdate()
		{
			this.Dispatcher.Invoke(new Action(this.UpdateGNSSConstellation));
		}

		private void UpdateGNSSConstellation()
		{
			// Position fields are filled only when FixType is exactly "OK"; any other value clears
			// them and disables deployment.
			if (LocalGNSS.FixType == "OK")
			{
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
				// Deploy and retrieve are enabled only while the reported speed is below 0.5, so
				// both require the platform to be nearly stationary.
				btnDeployInstrument.IsEnabled = LocalGNSS.Speed < 0.5;
				btnRetrieveInstrument.IsEnabled = LocalGNSS.Speed < 0.5;

                List<DeployedPod> RetrievablePods = new List<DeployedPod>();
                DeployedPod nearestIsticker = null;
                // Starting at PositiveInfinity makes the first pod the nearest so far; with no
                // pods, nearestIsticker stays null.
                double shortestRange = double.PositiveInfinity;

                // ToArray iterates a copy, so changes to Pods during the loop do not affect it.
                foreach (var deployment in Deployment.Pods.ToArray())
				{
                    // Both points use altitude 0; the code below treats Range as metres, with 100
                    // as the retrieval radius and 1000 as the km switch.
                    var depCoord = CartesianCoordinate.FromGlobalCoordinates(deployment.Latitude, deployment.Longitude, 0);
                    var range = depCoord.DistanceTo(CartesianCoordinate.FromGlobalCoordinates(LocalGNSS.Latitude, LocalGNSS.Longitude, 0));
                    if (range.Range < shortestRange)
                    {
                        nearestIsticker = deployment;
                        shortestRange = range.Range;
                    }

					if (range.Range < 100)
					{
                        RetrievablePods.Add(deployment);
                    }
				}

				// SequenceEqual compares in order. The list box is rebuilt only when the set or
				// order of nearby pods changes, which keeps the user's selection across repeated
				// fixes. DeploymentTool.RetrievablePods must be non-null here.
				if (!RetrievablePods.SequenceEqual(DeploymentTool.RetrievablePods))
				{
					DeploymentTool.RetrievablePods = RetrievablePods;
                    lbRetrieveInstrument.Items.Clear();

					foreach (var item in RetrievablePods)
					{
						ListBoxItem lbItem = new ListBoxItem();
                        lbItem.Content = item.Name;
                        lbItem.Tag = item;
                        lbRetrieveInstrument.Items.Add(lbItem);
                    }
				}

                if (nearestIsticker != null)
				{
					string n;
					// For example, 1534.2 gives "1.5km", and 250 gives "250.0m".
					if (shortestRange >= 1000) {
						double val = ((double)shortestRange) / 1000.0;
						n = val.ToString("0.0") + "km";
					} else {
						n = shortestRange.ToString("0.0") + "m";
					}
					lblClosestInstrument.Content = nearestIsticker.Name + " (" + n + ")";
				}
                else
				{
                    lblClosestInstrument.Content = "";
                }
            }
			else
			{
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
                // Resetting to an empty list means the first good fix rebuilds the list box
                // through the comparison above.
                DeploymentTool.RetrievablePods = new List<DeployedPod>();
                lbRetrieveInstrument.Items.Clear();
            }

			// Returns before the old markers are cleared, so without populated data the previous
			// sky plot stays on screen.
			if (LocalGNSS.CurrentConstellation == null || !LocalGNSS.CurrentConstellation.IsPopulated)
				return;

			// Clear previous sat indicators
			foreach (var element in ConstellationElements)
				GPSTabGrid.Children.Remove(element);

			// ConstellationElements records every shape added below, so the next update can remove
			// exactly those.
			ConstellationElements.Clear();

			List<GNSSSatellite> activeSats = new List<GNSSSatellite>();

			// (154, 79) is the sky plot's centre in grid coordinates, and 75 is its radius in
			// pixels.
			Point orgin = new Point(154, 79);

			foreach(var sat in LocalGNSS.CurrentConstellation.GPS_InView)
			{
				// The System code (1 GPS, 2 GLONASS, 3 Galileo) selects the signal bar colour
				// later.
				sat.System = 1;
				// Elevation 90 maps to the centre and 0 to the edge; elevation 30 gives 75 - 25 =
				// 50.
				double radius = 75 - (((double)sat.Elevation / 90.0) * 75);

				// 90 - azimuth turns a compass bearing into a math angle, and dy is negated
				// because screen Y grows downward. Azimuth 0 gives dx 0 and dy -radius (straight
				// up, north), while azimuth 90 gives dx = radius (right, east).
				double dx = Math.Cos(AngleMath.Radians(90 - sat.Azimuth)) * radius;
				double dy = -Math.Sin(AngleMath.Radians(90 - sat.Azimuth)) * radius;

				Ellipse e = new Ellipse();
				e.HorizontalAlignment = HorizontalAlignment.Left;
				e.VerticalAlignment = VerticalAlignment.Top;
				e.Width = 9;
				e.Height = 9;
				e.Fill = System.Windows.Media.Brushes.LimeGreen;

				// Only satellites with SignalLevel above 0 get a signal bar.
				if (sat.SignalLevel > 0)
					activeSats.Add(sat);

				// Tracked satellites are drawn 13 px wide at -1 and untracked ones 9 px wide at
				// +1, so both are centred 5.5 px past the plotted point (-1 + 6.5 = 1 + 4.5).
				if (LocalGNSS.CurrentConstellation.GPS_Tracking.Contains(sat.ID))
				{
					e.Stroke = System.Windows.Media.Brushes.White;
					e.StrokeThickness = 2;
					e.Margin = new Thickness(orgin.X - 1 + dx, orgin.Y - 1 + dy, 0, 0);
					e.Width = 13;
					e.Height = 13;
				}
				else
				{
					e.Margin = new Thickness(orgin.X + 1 + dx, orgin.Y + 1 + dy, 0, 0);
				}

				GPSTabGrid.Children.Add(e);
				ConstellationElements.Add(e);
			}

			foreach (var sat in LocalGNSS.CurrentConstellation.GLONASS_InView)
			{
				sat.System = 2;
				double radius = 75 - (((double)sat.Elevation / 90.0) * 75);

				double dx = Math.Cos(AngleMath.Radians(90 - sat.Azimuth)) * radius;
				double dy = -Math.Sin(AngleMath.Radians(90 - sat.Azimuth)) * radius;

				Ellipse e = new Ellipse();
				e.HorizontalAlignment = HorizontalAlignment.Left;
				e.VerticalAlignment = VerticalAlignment.Top;
				e.Width = 9;
				e.Height = 9;
				e.Fill = System.Windows.Media.Brushes.Red;

				if (sat.SignalLevel > 0)
					activeSats.Add(sat);

				if (LocalGNSS.CurrentConstellation.GLONASS_Tracking.Contains(sat.ID))
				{
					e.Stroke = System.Windows.Media.Brushes.White;
					e.StrokeThickness = 2;
					e.Margin = new Thickness(orgin.X - 1 + dx, orgin.Y - 1 + dy, 0, 0);
					e.Width = 13;
					e.Height = 13;
				}
				else
				{
					e.Margin = new Thickness(orgin.X + 1 + dx, orgin.Y + 1 + dy, 0, 0);
				}

				GPSTabGrid.Children.Add(e);
				ConstellationElements.Add(e);
			}

			foreach (var sat in LocalGNSS.CurrentConstellation.Galileo_InView)
			{
				sat.System = 3;
				double radius = 75 - (((double)sat.Elevation / 90.0) * 75);

				double dx = Math.Cos(AngleMath.Radians(90 - sat.Azimuth)) * radius;
				double dy = -Math.Sin(AngleMath.Radians(90 - sat.Azimuth)) * radius;

				Ellipse e = new Ellipse();
				e.HorizontalAlignment = HorizontalAlignment.Left;
				e.VerticalAlignment = VerticalAlignment.Top;
				e.Width = 9;
				e.Height = 9;
				e.Fill = System.Windows.Media.Brushes.DeepSkyBlue;

				if (sat.SignalLevel > 0)
					activeSats.Add(sat);

				if (LocalGNSS.CurrentConstellation.Galileo_Tracking.Contains(sat.ID))
				{
					e.Width = 13;
					e.Height = 13;
					e.Stroke = System.Windows.Media.Brushes.White;
					e.StrokeThickness = 2;
					e.Margin = new Thickness(orgin.X - 1 + dx, orgin.Y - 1 + dy, 0, 0);
				}
				else
				{
					e.Margin = new Thickness(orgin.X + 1 + dx, orgin.Y + 1 + dy, 0, 0);
				}

				GPSTabGrid.Children.Add(e);
				ConstellationElements.Add(e);
			}

			// Display current tracking SNR
			int sep = 156 / Math.Max(1, activeSats.Count);
			// sep uses integer division of 156 by the count of active satellites, with Math.Max
			// avoiding division by zero. With 12 satellites, each row is 13 px and each bar 12 px
			// tall, at y = 6, 19, 32 and so on.
			for(int i = 0; i < activeSats.Count; i++)
			{
				// White remains for any System value other than 1–3.
				System.Windows.Media.Brush brush = System.Windows.Media.Brushes.White;
				switch (activeSats[i].System)
				{
					case 1:
						brush = System.Windows.Media.Brushes.LimeGreen;
						break;
					case 2:
						brush = System.Windows.Media.Brushes.Red;
						break;
					case 3:
						brush = System.Windows.Media.Brushes.DeepSkyBlue;
						break;
				}
				Rectangle r = new Rectangle();
				r.HorizontalAlignment = HorizontalAlignment.Left;
				r.VerticalAlignment = VerticalAlignment.Top;
				// Width is twice the signal, capped at 66, so a signal of 33 or more draws a full
				// bar.
				r.Width = Math.Min(activeSats[i].SignalLevel * 2, 66); // Signal expected 0-33 for solid SNR inditcation
				r.Height = sep - 1;
				r.Margin = new Thickness(6, 6 + sep * i, 0, 0);
				r.Fill = brush;
				GPSTabGrid.Children.Add(r);
				ConstellationElements.Add(r);
			}
		}

		#endregion

		#region Deployment Panal

		private void lbRetrieveInstrument_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
		}

        private void btnRetrieveInstrument_Click(object sender, RoutedEventArgs e)
        {
			// Acts only on the first selected item. It removes the pod from the deployment list
			// and the list box, and logs it with the current fix time.
			if (lbRetrieveInstrument.SelectedItems.Count > 0)
			{
				var item = lbRetrieveInstrument.SelectedItems[0] as ListBoxItem;
				var pod = item.Tag as DeployedPod;

                GURU2.Operations.Deployment.RemoveItem(pod);
				// Clears the selection before the item is removed from the list box.
				lbRetrieveInstrument.SelectedIndex = -1;
				lbRetrieveInstrument.Items.Remove(item);

                LogRetrieval(pod.Name, LocalGNSS.FixTime);
				
				// Shares only when a group is chosen in the deploy combo; the Tag goes through
				// Convert.ToInt32 and is then widened to long.
				if (cmbDeployInstrumentsALPACAS.SelectedItem != null)
					Client.ShareInstrumentRetrieval((long)Convert.ToInt32((cmbDeployInstrumentsALPACAS.SelectedItem as ComboBoxItem).Tag), pod.Name);
            }
        }
    
		private void btnDeployInstrument_Click(object sender, RoutedEventArgs e)
		{
			// The dialog's single text field is keyed "Name", the same key read back from
			// ReturnValues.
			List<PromptWindowInput> inputs = new List<PromptWindowInput>();
			var conditonName = new PromptWindowInput("Name", "Instrument Name", PromptWindowInputType.Text);
			inputs.Add(conditonName);

			var dialog = new DynamicPromptWindow("Deploy Instrument", inputs);
			dialog.ShowDialog();

			// The fix is checked after the modal dialog closes, so the position recorded is the
			// one at the moment of acceptance; an accepted dialog without a fix records nothing.
			if (dialog.UserAccepted && LocalGNSS.FixType == "OK")
			{
				string pName = dialog.ReturnValues["Name"].ToString();
				// The entry is always recorded as DeployedClass.Pod at the current GNSS position.
				Deployment.AddOrUpdateItem(DeployedPod.DeployedClass.Pod, pName, LocalGNSS.Latitude, LocalGNSS.Longitude);
				LogDeployment(pName, LocalGNSS.FixTime, LocalGNSS.Latitude, LocalGNSS.Longitude);

				if (cmbDeployInstrumentsALPACAS.SelectedItem != null)
					Client.ShareInstrumentDeployment(
                        (long)Convert.ToInt32((cmbDeployInstrumentsALPACAS.SelectedItem as ComboBoxItem).Tag), 
						pName, LocalGNSS.Latitude, LocalGNSS.Longitude);
            }
		}

		private void LogDeployment(string Instrument, DateTime Time, double Latitude, double Longitude)
		{
			try
			{
				// The file name is chosen lazily with the UTC time of the first write and kept in
				// DeploymentLog, so deployment and retrieval lines from this window share one
				// file.
				if (this.DeploymentLog == null)
				{
					DeploymentLog = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_DeploymentLog.txt";
				}

				// Plain concatenation, so the "IOP" folder path must already end with a separator.
				var path = ApplicationData.Folders["IOP"] + DeploymentLog;

				if (!System.IO.File.Exists(path))
					System.IO.File.WriteAllText(path, "");

				System.IO.StreamWriter sw = System.IO.File.AppendText(path);

                // The trailing comma in the format string is literal, and each line reads
                // "time,DEPLOY,name,lat,lon".
                sw.Write(Time.ToString("yyyy-MM-dd HH:mm:ss,"));
				sw.Write("DEPLOY,");
				sw.Write(Instrument + ",");
				sw.Write(Latitude.ToString() + ",");
                sw.Write(Longitude.ToString());

                sw.Write("\r\n");
				sw.Close();

			} catch (Exception e)
			{
				// The error is shown and swallowed, so a log failure does not undo the deployment
				// already added.
				MessageBox.Show("Error writing deployment log: " + e.Message + "\r\n" + e.StackTrace);
			}
		}

        private void LogRetrieval(string Instrument, DateTime Time)
        {
            try
            {
                if (this.DeploymentLog == null)
                {
                    DeploymentLog = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_DeploymentLog.txt";
                }

                var path = ApplicationData.Folders["IOP"] + DeploymentLog;

                if (!System.IO.File.Exists(path))
                    System.IO.File.WriteAllText(path, "");

                System.IO.StreamWriter sw = System.IO.File.AppendText(path);

                // Retrieval lines read "time,RETRIEVE,name" and carry no coordinates.
                sw.Write(Time.ToString("yyyy-MM-dd HH:mm:ss,"));
                sw.Write("RETRIEVE,");
                sw.Write(Instrument);

                sw.Write("\r\n");
                sw.Close();

            }
            catch (Exception e)
            {
                MessageBox.Show("Error writing deployment log: " + e.Message + "\r\n" + e.StackTrace);
            }
        }

		/// <summary>
		/// Does nothing unless the client is authenticated and an annotation group is selected. The
		/// (long) cast unboxes the Tag, which must therefore hold a boxed long.
		/// </summary>
		public void ShareDeploymentAction(AnnotationCreationType type, string Name, double Latitude, double Longitude)
		{
			if (Client.Authenticated)
			{
                if (cmbAnnotationALPACASGroup.SelectedIndex == -1)
				{
					return;
				}

                var groupID = (long)(cmbAnnotationALPACASGroup.SelectedItem as ComboBoxItem).Tag;
                switch (type)
				{
					case AnnotationCreationType.Radar:
						Client.ShareRadarDeployment(groupID, Name, Latitude, Longitude);
						break;

					case AnnotationCreationType.Mesonet:
						Client.ShareMesonetDeployment(groupID, Name, Latitude, Longitude);
						break;

					case AnnotationCreationType.Nonmesonet:
                        Client.ShareNonmesonetDeployment(groupID, Name, Latitude, Longitude);
                        break;

					case AnnotationCreationType.Pod:
                        Client.ShareInstrumentDeployment(groupID, Name, Latitude, Longitude);
                        break;
				}
			}
		}

        /// <summary>
        /// Works like ShareDeploymentAction, but each type maps to a removal or retrieval call
        /// keyed by name only.
        /// </summary>
        public void ShareRetrievalAction(AnnotationCreationType type, string Name, double Latitude, double Longitude)
        {
            if (Client.Authenticated)
            {
                if (cmbAnnotationALPACASGroup.SelectedIndex == -1)
                {
                    return;
                }

                var groupID = (long)(cmbAnnotationALPACASGroup.SelectedItem as ComboBoxItem).Tag;
                switch (type)
                {
                    case AnnotationCreationType.Radar:
                        Client.ShareRadarRemoval(groupID, Name);
                        break;

                    case AnnotationCreationType.Mesonet:
                        Client.ShareMesonetRemoval(groupID, Name);
                        break;

                    case AnnotationCreationType.Nonmesonet:
                        Client.ShareNonmesonetRemoval(groupID, Name);
                        break;

                    case AnnotationCreationType.Pod:
                        Client.ShareInstrumentRetrieval(groupID, Name);
                        break;
                }
            }
        }

        #endregion

        #region Winsonde Panel

        private void miPollSparv_Checked(object sender, RoutedEventArgs e)
		{
			var state = (sender as MenuItem).IsChecked;

			// Stores the flag as 1 or 0, then starts or stops the monitor to match.
			App.Winsond_PollData = state == true ? 1 : 0;

			WinsondMonitor.SetStatus(App.Winsond_PollData > 0);
		}

		private void miSparvShowBalloon_CheckChanged(object sender, RoutedEventArgs e)
		{
			var state = (sender as MenuItem).IsChecked;
			App.Winsond_ShowBalloons = state == true ? 1 : 0;
			Renderer.RerenderAll();
		}

		private void miSparvShowTrail_Checked(object sender, RoutedEventArgs e)
		{
			var state = (sender as MenuItem).IsChecked;
			App.Winsond_ShowTrails = state == true ? 1 : 0;
			Renderer.RerenderAll();
		}

		#endregion

		#region Instruments Panel

		private void btnClearDeployment_Click(object sender, RoutedEventArgs e)
		{
			// Local deployments are always cleared first. Because && short-circuits, the
			// confirmation prompt appears only when the client is authenticated and a group is
			// selected.
			Deployment.RemoveAll();

			if (Client.Authenticated && cmbAnnotationALPACASGroup.SelectedIndex > -1 
				&& MessageBox.Show("Do you want to clear the deployment layout for others?", "Confirm Clear", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
			{
                var groupID = (long)(cmbAnnotationALPACASGroup.SelectedItem as ComboBoxItem).Tag;
                Client.ShareDeploymentClear(groupID);
            }

            Renderer.RerenderAll();
		}

		#endregion

		#region Bounds Tool

		private void btnDeleteBounds_Click(object sender, RoutedEventArgs e)
		{
			var tool = BoundsTool.Get() as BoundsTool;
			// Deletes whichever bounding box the shared BoundsTool currently has selected.
			tool.DeleteSelectedBoundingBox();
		}

		#endregion

		public void RequestLooperControlsUpdate()
		{
			// Exchange returns the previous value; a 1 means an update is already queued, so a
			// burst of requests collapses into one dispatcher call.
			if (Interlocked.Exchange(ref looperUpdatePending, 1) == 1)
				return;

			Dispatcher.BeginInvoke(new Action(() =>
			{
				// The flag is cleared before updating, so a request that arrives during
				// UpdateLooperControls queues one more pass instead of being lost. Errors from the
				// update are swallowed.
				Interlocked.Exchange(ref looperUpdatePending, 0);
				try
				{
					UpdateLooperControls();
				}
				catch { }
			}), System.Windows.Threading.DispatcherPriority.Background);
		}

		public void RequestPerusalControlsUpdate()
		{
            // Uses the same coalescing pattern as RequestLooperControlsUpdate, with its own
            // perusalUpdatePending flag and at Background priority.
            if (Interlocked.Exchange(ref perusalUpdatePending, 1) == 1)
                return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                Interlocked.Exchange(ref perusalUpdatePending, 0);
                try
                {
                    UpdatePerusalControls();
                }
                catch { }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
	}
}
