/*
 * Shows the application's settings in this window and writes edits back into the static App
 * settings. The constructor copies each App value into its widget. Checkbox and radio changes are
 * stored in App at once by a single handler that looks at the control's Tag. Text fields are only
 * parsed when the window closes, with a default on bad input and clamping to a range. Closing
 * saves the settings through App.WriteGeneralSettings, then hides the window instead of closing
 * it, so the same instance can be shown again.
 */
using System;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GURU.Core;
using GURU;
using GURU2;

namespace GURU2
{
	public partial class ConfigurationWindow : Window
    {
        #region Initialization

        /// <summary>
        /// Fills every widget from the current App values. No settings are written here, so opening
        /// the window changes nothing until a handler or Window_Closing runs.
        /// </summary>
        public ConfigurationWindow()
		{
            this.InitializeComponent();

            // Initialize View Widgets
            // Startup Camera
            txtStartupLatitude.Text = App.StartupLatitude.ToString("0.000000");
            // The fixed six decimals show coordinates to about a decimal metre of precision.
            // Window_Closing reads the text back through the double ConvertText, which also
            // accepts a comma as the decimal separator.
            txtStartupLongitude.Text = App.StartupLongitude.ToString("0.000000");
            txtStartupScale.Text = App.StartupMetersPerPixel.ToString("0.0");

            // Overlays
            txtFontMagnify.Text = App.BaseFontScaler.ToString("0.0");
            txtPlaceLabelFontSize.Text = App.BasePlaceLabelFontSize.ToString("0.0");
            txtLegendLabelFontSize.Text = App.BaseLegendFontSize.ToString("0.0");
            txtDatasetLabelFontSize.Text = App.BaseDatasetLabelFontSize.ToString("0.0");
            txtProductLabelFontSize.Text = App.BaseProductLabelFontSize.ToString("0.0");
            txtScaleLabelFontSize.Text = App.BaseScaleLabelFontSize.ToString("0.0");
            txtColorBarWidth.Text = App.ColorBarWidth.ToString("0.0");

            // Ingest
            ckbRayQC_dorade.IsChecked = (App.RayQC_Default_DORADE > 0);
            ckbRayQC_msg31.IsChecked = (App.RayQC_Default_Message31 > 0);
            ckbRayQC_uf.IsChecked = (App.RayQC_Default_UFVolume > 0);
            ckbRayQC_cfrad.IsChecked = (App.RayQC_Default_CFRadial > 0);
            ckbRayQC_wdssii.IsChecked = (App.RayQC_Default_WDSSIIpkg > 0);
            ckbRayQC_sigmet.IsChecked = (App.RayQC_Default_SigmetRAW > 0);

            // Tabs
            ckbShowIQTabs.IsChecked = (App.IQTabsVisible > 0);

            ckbShowOrientationTab.IsChecked = (App.NMEATabVisible > 0);
            txtNMEAHost.Text = App.NMEAHost;
            txtNMEAPort.Text = App.NMEAPort.ToString();
            // Each radio pair is driven by one App value, so exactly one of the two starts
            // checked. For example, NMEAGatewayUDP 0 checks TCP, and any positive value checks
            // UDP.
            rdo_NMEA_TCP.IsChecked = (App.NMEAGatewayUDP == 0);
            rdo_NMEA_UDP.IsChecked = (App.NMEAGatewayUDP > 0);
            rdo_NMEA_0183.IsChecked = (App.NMEA0183 > 0);
            rdo_NMEA_2000.IsChecked = (App.NMEA0183 == 0);

            ckbShowGPSTab.IsChecked = (App.GPSTabVisible > 0);
            ckbGPSEnable.IsChecked = (App.GPS_Enable > 0);
            ckbGPSAutoconnect.IsChecked = (App.GPS_Autoconnect > 0);
            ckbGPSLog.IsChecked = (App.GPS_LogAllMessages > 0);
            ckbGPSReport.IsChecked = (App.GPS_ReportToALPACAS > 0);
            rdoGPSCurrent.IsChecked = (App.GPS_DisplayModeCurrent > 0);
            rdoGPSTimeCursor.IsChecked = (App.GPS_DisplayModeSingle > 0);
            rdoGPSBreadcrumbs.IsChecked = (App.GPS_DisplayModeTrail > 0);
            txtGPSCOMPort.Text = App.GPS_COMPort;
            txtGPSBaud.Text = App.GPS_BaudRate.ToString();
            txtGPSTrailDuration.Text = App.GPS_TrailDuration.ToString();
            txtGPSTrailInterval.Text = App.GPS_TrailInterval.ToString();


            // Looper
            txtLoopInverseFramerate.Text = App.Loop_FrameInterval.ToString();
            txtLoopSpeed.Text = App.Loop_Speed.ToString();
            txtLoopEndPause.Text = App.Loop_EndPause.ToString();
            ckbRerenderLooper.IsChecked = (App.Loop_RenderEachStep > 0);
            rdoLooperTop.IsChecked = (App.Layout_LooperPositionTop > 0);
            rdoLooperBottom.IsChecked = (App.Layout_LooperPositionBottom > 0);

            // Renderer
            txtBackgroundR.Text = App.Renderer_MapBG_R.ToString();
            txtBackgroundG.Text = App.Renderer_MapBG_G.ToString();
            txtBackgroundB.Text = App.Renderer_MapBG_B.ToString();
            txtMaxAnalysisDatasets.Text = App.MaxDatasets_Analysis.ToString();
            txtMaxLiveDatasets.Text = App.MaxDatasets_Live.ToString();
            txtMaxPerusalDatasets.Text = App.MaxDatasets_Perusal.ToString();
            rdo_OSMLookupLower.IsChecked = (App.OSM_LookupStatusBar > 0);
            rdo_OSMLookupFrame.IsChecked = (App.OSM_LookupDataFrame > 0);
            ckb_ParallelizeIngest.IsChecked = (App.Parallelize_Ingest > 0);
            ckb_ParallelizeAnalysis.IsChecked = (App.Parallelize_Analysis > 0);
            // Only 1, 2, 4 and 8 select a button. Any other stored MSAA value leaves all four
            // unchecked, and the value stays as it is until one of them is clicked.
            switch (App.Renderer_MSAA)
            {
                case 1: rdo_MSAA1.IsChecked = true; break;
                case 2: rdo_MSAA2.IsChecked = true; break;
                case 4: rdo_MSAA4.IsChecked = true; break;
                case 8: rdo_MSAA8.IsChecked = true; break;
            }
            txtDataFrameCount.Text = App.MaxRenderSurfaceCount.ToString();

            txtSecureData.Text = App.SecureDataDirectory.ToString();
        }

        #endregion

        #region Event Handling

        /// <summary>
        /// Only the text fields are saved here, because checkbox and radio values have already been
        /// written by CheckBox_Checked. Each field goes through a ConvertText overload with a
        /// fallback default and a range. Overloads are chosen by argument types: int literals use
        /// the Int32 version, a 0f minimum selects float, and double literals select double.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Save Overlays
            App.BaseFontScaler = ConvertText(txtFontMagnify.Text, 1, 0f);
            App.BasePlaceLabelFontSize = ConvertText(txtPlaceLabelFontSize.Text, 12, 0f);
            App.BaseLegendFontSize = ConvertText(txtLegendLabelFontSize.Text, 12, 0f);
            App.BaseDatasetLabelFontSize = ConvertText(txtDatasetLabelFontSize.Text, 14, 0f);
            App.BaseProductLabelFontSize = ConvertText(txtProductLabelFontSize.Text, 16, 0f);
            App.BaseScaleLabelFontSize = ConvertText(txtScaleLabelFontSize.Text, 14, 0f);
            App.ColorBarWidth = ConvertText(txtColorBarWidth.Text, 12, 0f);


            // Save Startup Camera
            App.StartupLatitude = ConvertText(txtStartupLatitude.Text, 40.0, -80.0, 80.0);
            App.StartupLongitude = ConvertText(txtStartupLongitude.Text, -100.0, -180.0, 180.0);
            App.StartupMetersPerPixel = ConvertText(txtStartupScale.Text, 1000.0, 0.5, 15000.0);

            // Save Tabs
            App.NMEAHost = txtNMEAHost.Text.ToString();
            // Ports are clamped to the TCP/UDP range, so "70000" stores 65535.
            App.NMEAPort = ConvertText(txtNMEAPort.Text, 3829, 0, 65535);

            // Save Looper
            App.Loop_FrameInterval = ConvertText(txtLoopInverseFramerate.Text, 33, 10, 200);
            App.Loop_Speed = ConvertText(txtLoopSpeed.Text, 300, 1, 10000);
            App.Loop_EndPause = ConvertText(txtLoopEndPause.Text, 500, 0, 10000);

            // GPS
            App.GPS_COMPort = txtGPSCOMPort.Text;
            App.GPS_BaudRate = ConvertText(txtGPSBaud.Text, 4800, 100, 921600);
            App.GPS_TrailDuration = ConvertText(txtGPSTrailDuration.Text, 3600, 0, 86400);
            App.GPS_TrailInterval = ConvertText(txtGPSTrailInterval.Text, 10, 0, 60);

            // Save Renderer
            App.Renderer_MapBG_R = ConvertText(txtBackgroundR.Text, 0, 0, 255);
            App.Renderer_MapBG_G = ConvertText(txtBackgroundG.Text, 0, 0, 255);
            App.Renderer_MapBG_B = ConvertText(txtBackgroundB.Text, 0, 0, 255);
            App.MaxDatasets_Analysis = ConvertText(txtMaxAnalysisDatasets.Text, 0, 0, int.MaxValue);
            App.MaxDatasets_Live = ConvertText(txtMaxLiveDatasets.Text, 10, 0, 255);
            // With minimum and maximum both 1, this always stores 1, whatever is typed.
            App.MaxDatasets_Perusal = ConvertText(txtMaxPerusalDatasets.Text, 1, 1, 1);
            App.MaxRenderSurfaceCount = ConvertText(txtDataFrameCount.Text, 16, 16, 144);

            App.SecureDataDirectory = txtSecureData.Text.ToString();

            // Settings are persisted before hiding. Setting e.Cancel keeps the window alive, so
            // later shows still see the widgets as the user left them.
            App.WriteGeneralSettings();
            this.Hide();
            e.Cancel = true;
        }

        /// <summary>
        /// Starts from Default and keeps it if Convert.ToInt32 throws. That happens for non-numeric
        /// text, a decimal such as "3.5", or a number outside Int32, all swallowed by the empty
        /// catch. The result is then clamped, so Default itself is also forced into [Min, Max].
        /// </summary>
        private Int32 ConvertText(string Text, Int32 Default, Int32 Min = Int32.MinValue, Int32 Max = Int32.MaxValue)
        {
            Int32 RetVal = Default;
            try { RetVal = Convert.ToInt32(Text); }
            catch { }
            if (RetVal < Min) { RetVal = Min; }
            if (RetVal > Max) { RetVal = Max; }
            return RetVal;
        }

        /// <summary>
        /// Commas are turned into dots and parsed with the invariant culture, so "1,5" and "1.5"
        /// both give 1.5 in any locale. Because of this, text with a thousands separator such as
        /// "1,000.5" fails to parse and falls back to Default.
        /// </summary>
        private float ConvertText(string Text, float Default, float Min = float.NegativeInfinity, float Max = float.PositiveInfinity)
        {
            float RetVal = Default;
            try { RetVal = Convert.ToSingle(Text.Replace(',', '.'), CultureInfo.InvariantCulture); }
            catch { }
            // Infinite or NaN results, such as from the text "NaN", become 0 before clamping. For
            // example, NaN for ColorBarWidth becomes 0, then the 0f minimum keeps it at 0.
            if (float.IsInfinity(RetVal) || float.IsNaN(RetVal)) { RetVal = 0f; }
            if (RetVal < Min) { RetVal = Min; }
            if (RetVal > Max) { RetVal = Max; }
            return RetVal;
        }

        /// <summary>
        /// Same steps as the float overload but at double precision, used for the startup camera.
        /// For example, "-200" for longitude is clamped to -180.0.
        /// </summary>
        private double ConvertText(string Text, double Default, double Min = double.NegativeInfinity, double Max = double.PositiveInfinity)
        {
            double RetVal = Default;
            try { RetVal = Convert.ToDouble(Text.Replace(',', '.'), CultureInfo.InvariantCulture); }
            catch { }
            // Replacing NaN matters here because comparisons with NaN are always false, so NaN
            // would slip past both clamps.
            if (double.IsInfinity(RetVal) || double.IsNaN(RetVal)) { RetVal = 0; }
            if (RetVal < Min) { RetVal = Min; }
            if (RetVal > Max) { RetVal = Max; }
            return RetVal;
        }

        /// <summary>
        /// Shared handler for the option checkboxes and radio buttons, keyed on each control's Tag
        /// string. Value is 1 when checked and 0 otherwise. Tags not listed are ignored. The cast
        /// of IsChecked to bool assumes the control is not in the indeterminate (null) state.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            ToggleButton SenderObject = sender as ToggleButton;
            string tag = SenderObject.Tag.ToString();
            int Value = (bool)SenderObject.IsChecked ? 1 : 0;

            switch (tag)
            {
                // Ingest
                case "dorade": App.RayQC_Default_DORADE = Value; break;
                case "sigmet": App.RayQC_Default_SigmetRAW = Value; break;
                case "msg31": App.RayQC_Default_Message31 = Value; break;
                case "uf": App.RayQC_Default_UFVolume = Value; break;
                case "cfrad": App.RayQC_Default_CFRadial = Value; break;
                case "wdssii": App.RayQC_Default_WDSSIIpkg = Value; break;

                // Tabs
                case "show_iq": App.IQTabsVisible = Value; break;
                case "show_hdg": App.NMEATabVisible = Value; break;
                case "show_gps": App.GPSTabVisible = Value; break;

                // TCP and UDP share one setting, so the TCP tag stores the complement. Checking
                // TCP gives 1 - 1 = 0, meaning not UDP, and the UDP tag stores 1 directly.
                case "nmea_tcp": App.NMEAGatewayUDP = 1 - Value; break;
                case "nmea_udp": App.NMEAGatewayUDP = Value; break;
                case "nmea0183": App.NMEA0183 = Value; break;
                // Same complement trick: NMEA 2000 checked means NMEA0183 = 0.
                case "nmea2000": App.NMEA0183 = 1 - Value; break;

                // GPS
                case "looprerender": App.Loop_RenderEachStep = Value; break;
                case "gps_enable": App.GPS_Enable = Value; break;
                case "gps_auto": App.GPS_Autoconnect = Value; break;
                case "gps_log": App.GPS_LogAllMessages = Value; break;
                case "gps_report": App.GPS_ReportToALPACAS = Value; break;

                case "gps_display_current": App.GPS_DisplayModeCurrent = Value; break;
                case "gps_display_single": App.GPS_DisplayModeSingle = Value; break;
                case "gps_display_trail": App.GPS_DisplayModeTrail = Value; break;

                // Renderer
                case "looper_top": App.Layout_LooperPositionTop = Value; break;
                case "looper_bottom": App.Layout_LooperPositionBottom = Value; break;
                // The MSAA cases ignore Value and set the sample count on any call for that tag.
                case "msaa1": App.Renderer_MSAA = 1; break;
                case "msaa2": App.Renderer_MSAA = 2; break;
                case "msaa4": App.Renderer_MSAA = 4; break;
                case "msaa8": App.Renderer_MSAA = 8; break;
                case "OSMLower": App.OSM_LookupStatusBar = Value; break;
                case "OSMFrame": App.OSM_LookupDataFrame = Value; break;
                case "ParallelIngest": App.Parallelize_Ingest = Value; break;
                case "ParallelAnalysis": App.Parallelize_Analysis = Value; break;
            }
        }

        private void cbCOMPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Copies the chosen port name into the text box, which is the field that
            // Window_Closing saves as GPS_COMPort.
            txtGPSCOMPort.Text = cbCOMPort.Items[cbCOMPort.SelectedIndex].ToString();
        }

        /// <summary>
        /// Rebuilds the port list from SerialPort.GetPortNames. The selection handler is detached
        /// while the list is cleared and refilled, so clearing and setting the index do not run it.
        /// Because of that, the text box keeps its current port until the user picks one.
        /// </summary>
        private void btnRefreshCOMPorts_Click(object sender, RoutedEventArgs e)
        {
            // Detach from handler
            cbCOMPort.SelectionChanged -= cbCOMPort_SelectionChanged;

            // Clear existing items
            cbCOMPort.Items.Clear();

            // Add a blank, because we need one
            cbCOMPort.Items.Add("");

            // Add ports
            foreach (String Port in System.IO.Ports.SerialPort.GetPortNames())
                cbCOMPort.Items.Add(Port);

            // Set index to start
            cbCOMPort.SelectedIndex = 0;

            // Reattach to handler
            cbCOMPort.SelectionChanged += cbCOMPort_SelectionChanged;
        }

        #endregion
    }
}
