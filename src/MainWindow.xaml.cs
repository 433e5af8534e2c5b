/*
 * The window code-behind starts a crash-monitor process, fixes the culture, shows a splash screen
 * on its own thread, then builds the render surfaces and runs two dispatcher timers. The 30 ms UI
 * timer takes one status snapshot from the core's RPG and refreshes the IQ and heading tabs, but
 * only while those tabs are visible. The one-second blink timer toggles App.ALPACAS_BlinkState and
 * can force rerenders. As the GURUApplication implementation, the window receives chat,
 * deployment, annotation, burst and solar callbacks from the core and sends UI work through
 * Dispatcher.Invoke. Two helpers format byte counts and bit rates for the labels.
 */
using SlimDX.Direct3D11;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Threading;
using System.Diagnostics;
using GURU.Core;
using GURU.Core.Generic;
using GURU.Core.Threading;

namespace GURU2
{
    public partial class MainWindow : Window, GURUApplication
    {
        /// <summary>
        /// Renderers, in display order.
        /// </summary>
        public int MaxRenderSurfaces = 12;
        public List<GURU2.DirectX.RenderEngine> Renderers = new List<GURU2.DirectX.RenderEngine>();
        
        /// <summary>
        /// Indexed by rpg_last_status.LastPRFMode in UpdateRPGGUI. The 8 entries allow mode values
        /// 0 to 7; any other value throws IndexOutOfRangeException when the label is built.
        /// </summary>
        private string[] IWRFPulses = new string[] { "unset", "1:1", "2:3", "3:4", "4:5", "multi", "block", "unknown" };
        /// <summary>
        /// Indexed by rpg_last_status.LastScan. The 18 entries allow codes 0 to 17; for example, 2
        /// shows "coplane". Several codes map to "unset".
        /// </summary>
        private string[] IWRFScans = new string[] { "unset", "sector", "coplane", "rhi", "vertical", "unset", "unset", "idle", "surveillance", "sur_el", "unset", "solar", "pointing", "unset", "unset", "manual ppi", "manual rhi", "unknown" };
        
        private int Rows = 2;
        private int Columns = 2;

        private int LayoutRows = 12;
        private int LayoutColumns = 12;

        public List<GURU2.Rendering.RenderSurface> RenderSurfaces = new List<GURU2.Rendering.RenderSurface>();        
        private ContextMenu PanelContextMenu = new ContextMenu();
        
        private DateTime lastmanipulationdelta = DateTime.MinValue;
        /// <summary>
        /// A value of -1 means no previous touch distance is held;
        /// RenderSurface_ManipulationInertiaStarting resets it to this value.
        /// </summary>
        private double LastTouchDistance = -1;
        private object TouchMutex = new object();

        private double ScalerBase = 1.8;
        private double SliderDivisor = 25.0 / 2.0;

        private Grid BindingGrid = new Grid();

        private int DockedChatFrame = -1;
        /// <summary>
        /// Passed by ref to ThreadManager.LaunchThread together with the splash thread.
        /// </summary>
        private Wrapper<bool> SplashClose = new Wrapper<bool>();

        private double LastMouseX = -1;
        private double LastMouseY = -1;

        /// <summary>
        /// Tracks file and the list of processing tasks for which it has been signed up.
        /// </summary>
        private Dictionary<string, List<GURU2.Data.DataSources.DataFile>> ToIngest = new Dictionary<string, List<GURU2.Data.DataSources.DataFile>>();

        private Wrapper<bool> ShutdownExit = new Wrapper<bool>();

        private List<string> PollingDOWs = new List<string>();
        private List<string> PollingCSU = new List<string>();
        private List<string> PollingSMN = new List<string>();

        private List<System.IO.MemoryStream> Frames = new List<System.IO.MemoryStream>();
        public string LastScreenshot = "";
        private Wrapper<bool> VideoLoopExporterKill = new Wrapper<bool>();

        private Wrapper<bool> ScreenshotLoopExporterKill = new Wrapper<bool>();

        private Wrapper<bool> LMAScreenshotLoopExporterKill = new Wrapper<bool>();

        private Wrapper<bool> TrackScreenshotExporterKill = new Wrapper<bool>();
        private Wrapper<bool> SyncedTrackScreenshotExporterKill = new Wrapper<bool>();

        /// <summary>
        /// The surface backgrounds are a light gray for the normal state, a darker gray for hover
        /// and sky blue for clicked.
        /// </summary>
        private Brush BackNormal = new SolidColorBrush(Color.FromRgb(187, 187, 187));
        private Brush BackMoused = new SolidColorBrush(Color.FromRgb(85, 85, 85));
        private Brush BackClicked = Brushes.DeepSkyBlue;

        private List<UIElement> ConstellationElements = new List<UIElement>();

        public MainWindow()
        {
            basePath = System.Reflection.Assembly.GetExecutingAssembly().CodeBase.Replace("file:///", "");
            basePath = basePath.Substring(0, basePath.LastIndexOf("/") + 1).Replace("/", @"\");

            int my_id = System.Diagnostics.Process.GetCurrentProcess().Id;
            // Combines the process id and the tick count into a per-run name; for example, pid
            // 1234 and tick 5678 give "GURU2-1234-5678".
            crashmon_title = "GURU2-" + my_id.ToString() + "-" + Environment.TickCount.ToString();
            // Launches the crash monitor from the executable's folder and passes it this process
            // id (-p), the run name (-n) and the build number (-b).
            crashmon = System.Diagnostics.Process.Start(basePath + "crashmon-guru2.exe", "-p " + my_id.ToString() + " -n " + crashmon_title + " -b " + App.BuildNumber.ToString());
            
            Program.PID = my_id;
            
            // Sets the default culture for threads that do not set their own to the invariant
            // culture. Number formats such as "0.0" and "n0" used throughout then produce '.'
            // decimals and ',' group separators whatever the system locale is.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
            
            // The thread manager is initialized before LaunchThread uses it for the splash thread.
            ThreadManager.Initialize();

            // The window is published on Program before the console window and the core interface
            // are created.
            Program.winMain = this;

            winConsole = new GURU2.ConsoleWindow();
            Program.winConsole = winConsole;

            // Hands this window to the core as its GURUApplication, whose callback methods appear
            // further down.
            GURU.Core.Interface.Initialize(this);

            // Show splash screen while the rest loads...
            ThreadManager.LaunchThread(new System.Threading.ThreadStart(this.ShowSplash), ref SplashClose, "Splash Screen", System.Threading.ThreadPriority.Normal);

            // Wait for splash screen to initialize...
            while (splash == null)
                System.Threading.Thread.Sleep(1);

            // Initialize runs only after the busy-wait above has seen the splash field set by
            // ShowSplash on the other thread.
            Initialize();
            lblBuild.Content = "Build " + App.BuildNumber.ToString() + App.BuildInfo;
            // With Manual startup location, WPF positions the window by the Top and Left values
            // restored from App settings.
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            this.Top = App.WindowStartupTop;
            this.Left = App.WindowStartupLeft;
            this.Width = App.WindowStartupWidth;
            this.Height = App.WindowStartupHeight;

            // Called after the window's position and size are set.
            UpdateMaximizeRect();

            // The first tick comes after 1 s. After that, ALPACAS_dispatcherTimer_Tick switches
            // the interval between 100 ms and 900 ms.
            ALPACAS_dispatcherTimer = new DispatcherTimer();
            ALPACAS_dispatcherTimer.Tick += new EventHandler(ALPACAS_dispatcherTimer_Tick);
            ALPACAS_dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            ALPACAS_dispatcherTimer.Start();

            UIDispatcherTimer = new DispatcherTimer();
            UIDispatcherTimer.Tick += new EventHandler(UIDispatcherTimer_Tick);
            // 30 ms gives roughly 33 UI refreshes per second.
            UIDispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 30);
            UIDispatcherTimer.Start();
        }

        private void UIDispatcherTimer_Tick(object sender, EventArgs e)
        {
            // The status is fetched once per tick, so UpdateRPGGUI reads a single snapshot for all
            // its labels.
            rpg_last_status = GURU.Core.Data.IQ.RPG.GetRPGStatus();

            // A DispatcherTimer ticks on the window's dispatcher thread, so these Invoke calls run
            // the updates synchronously, in order.
            this.Dispatcher.Invoke(new Action(UpdateRPGGUI));
            this.Dispatcher.Invoke(new Action(UpdateNMEAGUI));
        }
        
        private void UpdateRPGGUI()
        {
            // While the IQ tab is hidden, no labels, plots or burst geometry are updated.
            if (!this.tabIQ.IsVisible)
                return;

            btnConnectIQ.Content = (rpg_last_status.TCP_connected) ? "Disconnect" : "Connect";
            lblPacketRate.Content = rpg_last_status.PacketRate.ToString("n0") + " pk/s";
            // BytesToBitString multiplies by 8, so Bitrate is handled as bytes per second.
            lblBitrate.Content = BytesToBitString(rpg_last_status.Bitrate) + "/s";
            lblPulseSeqn.Content = rpg_last_status.Pulse_Sequence;

            lblAzimuth.Content = "AZ: " + rpg_last_status.LastAzimuth.ToString("0.0");
            lblElevation.Content = "EL: " + rpg_last_status.LastElevation.ToString("0.0");

            lblTSScan.Content = IWRFScans[rpg_last_status.LastScan];
            // Range is in meters; for example, 150000 shows "150.0 km".
            lblTSRange.Content = (rpg_last_status.LastRange / 1000.0).ToString("0.0") + " km";
            lblTSNyquist.Content = rpg_last_status.LastNyquist.ToString("0.0") + " m/s ";
            string prt_line = "";
            // PRT values are in seconds and are shown in microseconds; 0.001 gives "1000 μs". A
            // positive second PRT is added after a comma, and the pulse-mode name is appended
            // last, for example "1000 μs, 1250 μs 4:5".
            if (rpg_last_status.LastPRT1 > 0)
                prt_line += (rpg_last_status.LastPRT1 * 1000000.0).ToString("0") + " μs";
            if (rpg_last_status.LastPRT2 > 0)
                prt_line += ", " + (rpg_last_status.LastPRT2 * 1000000.0).ToString("0") + " μs";

            prt_line += " " + IWRFPulses[rpg_last_status.LastPRFMode];
            lblTSPRT.Content = prt_line;

            lblTSGates.Content = rpg_last_status.LastGateSize.ToString("0.0") + "m (" + rpg_last_status.LastNGates.ToString() + ")";
            // Multiplying by 1000 turns the pulse width into nanoseconds; for example, 0.8 shows
            // "800ns burst".
            lblTSGateSize.Content = (rpg_last_status.LastPulseWidth * 1000.0f).ToString("0") + "ns burst";
            // Hz are divided by 1e9 and shown to four decimals; 9.41e9 shows "9.4100 GHz".
            lblTSLowFreq.Content = (rpg_last_status.LastFrequencyGHz_0 / 1000000000.0f).ToString("0.0000") + " GHz";
            lblTSHighFreq.Content = (rpg_last_status.LastFrequencyGHz_1 / 1000000000.0f).ToString("0.0000") + " GHz";

            // A latitude above -90 counts as a real position and is shown to six decimals.
            // Anything else takes the one-decimal branch.
            if (rpg_last_status.LastLatitude > -90.0)
            {
                lblTSLatLon.Content = rpg_last_status.LastLatitude.ToString("0.000000") + ", " + rpg_last_status.LastLongitude.ToString("0.000000");
                lblTSAltitude.Content = rpg_last_status.LastAltitudeMSL.ToString("0.0") + " m MSL";
            }
            else
            {
                lblTSLatLon.Content = rpg_last_status.LastLatitude.ToString("0.0") + ", " + rpg_last_status.LastLongitude.ToString("0.0");
                lblTSAltitude.Content = rpg_last_status.LastLongitude.ToString("0.0") + " m MSL";
            }

            // An empty status time shows blank. Otherwise ".000" is appended so the text lines up
            // with the millisecond packet-time format below.
            lblTSTime.Content = (rpg_last_status.LastStatusTime.Length > 0) ? (rpg_last_status.LastStatusTime + ".000") : "";
            // DateTime.MinValue marks that no packet time has been received, and the label is left
            // blank.
            lblTSPacketTime.Content = (rpg_last_status.LastPacketTime > DateTime.MinValue) ? rpg_last_status.LastPacketTime.ToString("yyyy-MM-ddTHH:mm:ss.fff") : "";

            if (GURU.Core.Data.IQ.RPG.RPG_solar_observation)
            {
                // SolarTool is reached through its static Get and cast back to the concrete type.
                Tools.SolarTool st = (Tools.SolarTool.Get() as Tools.SolarTool);
                
                st.UpdateSunPosition(rpg_last_status.LastPacketTime);
                // When the sun azimuth is negative infinity, there is no usable sun position for
                // the packet time, so both solar labels are cleared.
                if (st.SunAzimuth != double.NegativeInfinity)
                {
                    lblSolarAz.Content = st.SunAzimuth.ToString("0.00000");
                    lblSolarEl.Content = st.SunElevation.ToString("0.00000");
                }
                else
                {
                    lblSolarAz.Content = "";
                    lblSolarEl.Content = "";
                }
                lblPower0.Content = st.LastPower0.ToString("0.000");
                lblPower1.Content = st.LastPower1.ToString("0.000");
            }
            else
            {
                lblPower0.Content = "";
                lblPower1.Content = "";
            }

            // The burst geometry is refreshed before the oscilloscope rerenders, on every tick
            // while the tab is visible.
            GURU2.Data.IQProcessor.UpdateBurstGeometry();

            oscilloscope.Rerender();

            // The solar plot and its detection labels are redrawn only while solar observation is
            // active.
            if (GURU.Core.Data.IQ.RPG.RPG_solar_observation)
            {
                this.solar_plot.Rerender();
                UpdateSolarDetectionLabels();
            }
        }

        private void UpdateNMEAGUI()
        {
            if (!tabHeading.IsVisible)
                return;

            lblNMEA_GPSBearing.Content = GURU.Core.Data.Georeference.NMEA.LastBearing.ToString("0.0");
            lblNMEA_CompassHeading.Content = GURU.Core.Data.Georeference.NMEA.LastHeading.ToString("0.0");
            // LastSpeed is multiplied by 0.514444, the knots-to-m/s factor; for example, 10 knots
            // shows "5.1 m/s".
            lblNMEA_Speed.Content = (GURU.Core.Data.Georeference.NMEA.LastSpeed*0.514444).ToString("0.0") + " m/s";
            lblNMEA_Latitude.Content = GURU.Core.Data.Georeference.NMEA.LastLatitude.ToString("0.000000");
            lblNMEA_Longitude.Content = GURU.Core.Data.Georeference.NMEA.LastLongitude.ToString("0.000000");
        }

        #region Annotation Visuals

        private void UpdateAnnotationButton()
        {
            if (Tools.Tool.SelectedTool != null)
            {
                if (Tools.Tool.SelectedTool as Tools.AnnotationTool != null)
                { 
                }
            }
        }

        #endregion

        /// <summary>
        /// The byte count is first expressed in MiB (exponent 2), then divided by 1024 while it
        /// stays above 1000. For example, 5368709120 bytes gives 5120 MiB and then "5.0 GiB".
        /// Inputs under 1 MiB stay fractional, so 524288 gives "0.5 MiB". A value still above 1000
        /// at TiB would step past the end of the unit table.
        /// </summary>
        string BytesToString(long nbytes)
        {
            int exponent = 2;
            double value = nbytes / (1024.0 * 1024.0);
            while (value > 1000)
            {
                exponent++;
                value /= 1024;
            }

            string[] exp_to_str = { "B", "KiB", "MiB", "GiB", "TiB" };

            return (value.ToString("0.0") + " " + exp_to_str[exponent]);
        }
        /// <summary>
        /// The byte count is converted to bits and expressed in megabits (index 2), then divided by
        /// 1000 while above 1000. For example, 2500000 bytes gives "20.0 Mb" and 250000000 bytes
        /// gives "2.0 Gb". Values above 1000 Tb would step past the unit table.
        /// </summary>
        string BytesToBitString(long nbytes)
        {
            int exponent = 2;
            double value = (nbytes*8) / (1000000.0);
            while (value > 1000)
            {
                exponent++;
                value /= 1000;
            }

            string[] exp_to_str = { "b", "Kb", "Mb", "Gb", "Tb" };

            return (value.ToString("0.0") + " " + exp_to_str[exponent]);
        }

        private void ALPACAS_dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Flips the state between 0 and 1: 0 gives (0 * -1) + 1 = 1, and 1 gives (1 * -1) + 1
            // = 0.
            App.ALPACAS_BlinkState = ((App.ALPACAS_BlinkState * -1) + 1);

            // 100 ms in the on state and 900 ms in the off state make one blink cycle per second.
            if (App.ALPACAS_BlinkState > 0)
                ALPACAS_dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            else
                ALPACAS_dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 900);

            // All surfaces are forced to rerender only while tracking assets should blink and at
            // least one cell overlay exists.
            if (App.ALPACAS_BlinkTrackingAssets > 0 && GIS.OverlayManager.ALPACASCellOverlays.Count > 0)
                GURU2.Rendering.Renderer.ForceRerenderAll();

            // Makes WPF re-query the CanExecute state of its commands on each blink tick.
            CommandManager.InvalidateRequerySuggested();
        }

        #region UI Hooks

        public void Print(string source, string message)
        {
            // Core messages are printed in one color, with their source prefixed by "core/".
            Program.Print(System.Drawing.Color.LightSeaGreen, "core/" + source, message);
        }
        public void ALPACAS_ProcessChatData(List<GURU.Core.ALPACAS.ChatMessage> messages, List<GURU.Core.ALPACAS.ACKRequest> ack_requests, List<GURU.Core.ALPACAS.ACKResponse> ack_responses)
        {
            // The notification sound plays only when chat messages arrive; acknowledgements alone
            // are silent.
            if (messages.Count > 0)
                PlayNotificationSound();
            chatWindow.DataReceived(messages, ack_requests, ack_responses);
        }

        public void ALPACAS_ProcessDeploymentLayout(long ID, string Name, string FileContents)
        {
            // The first time an ID is seen, its name and contents are recorded and the deployment
            // window's list is refreshed on that window's dispatcher. A repeated ID skips this
            // step, but its contents are still applied below.
            if (!GURU2.Operations.Deployment.ALPACAS_Names.ContainsKey(ID))
            {
                GURU2.Operations.Deployment.ALPACAS_Names.Add(ID, Name);
                GURU2.Operations.Deployment.ALPACAS_Deployments.Add(ID, FileContents);

                this.winDeployment.Dispatcher.Invoke(new Action(this.winDeployment.UpdateALPACASDeployments));                    
            }

            // The contents are parsed and applied first, then the geometry is rebuilt, the
            // deployment is saved and the surfaces are rerendered.
            GURU2.Operations.DeploymentData dh = new Operations.DeploymentData(FileContents);
            dh.UpdateDeployment();

            GURU2.Operations.Deployment.UpdateGeometry();
            GURU2.Operations.Deployment.SaveToFile();
            GURU2.Rendering.Renderer.RerenderAll();
        }

        public void ALPACAS_ProcessAnnotation(long ID, byte[] Annotation)
        {
            if (Operations.Annotation.RetractedIDs.Contains(ID))  // don't import retracted annotations that are still on the server
                return;

            Operations.Annotation anno = new Operations.Annotation(Annotation);
            anno.ID = ID;

            // Incoming annotations are matched to known ones by MD5 hash. With no match, geometry
            // is built, the annotation is stored and everything is rerendered. With exactly one
            // match, that annotation takes the server ID. With several matches, nothing changes.
            List<Operations.Annotation> matches = Operations.Annotation.All.Where(x => x.MD5Hash.SequenceEqual<byte>(anno.MD5Hash)).ToList();

            if (matches.Count == 0)
            {
                anno.GenerateGeometry();
                Operations.Annotation.All.Add(anno);
                GURU2.Rendering.Renderer.RerenderAll();                    
            }
            else if (matches.Count == 1)
                matches[0].ID = ID;

            // The history list is refreshed for every annotation that was not retracted.
            this.Dispatcher.Invoke(new Action(UpdateAnnotationHistory));
        }
        public void ALPACAS_AuthenticationStatusChanged()
        {
            // When the authentication state changes, the chat tabs are rebuilt on the chat
            // window's dispatcher, then the group combo boxes on this window's dispatcher.
            chatWindow.Dispatcher.Invoke(new Action(chatWindow.InitializeChatTabs));
            this.Dispatcher.Invoke(new System.Action(this.UpdateALPACASGroups));
        }
        public void ALPACAS_UpdateStatusLabel(string Text)
        {
            UpdateStatusLabel(Text);
        }

        /// <summary>
        /// Fills both group combo boxes from ChatGroupNames and ChatGroupIDs, which are read side
        /// by side by index; each item shows the name and carries the ID as its Tag. A separate
        /// ComboBoxItem is made for each box because a WPF element can have only one parent. When
        /// not authenticated, both boxes are emptied.
        /// </summary>
        void UpdateALPACASGroups()
        {
            if (GURU.Core.ALPACAS.Client.Authenticated)
            {
                this.cmbDeployInstrumentsALPACAS.Items.Clear();
                this.cmbAnnotationALPACASGroup.Items.Clear();

                int n = GURU.Core.ALPACAS.Client.ChatGroupNames.Count;
                int all_group = -1;
                for (int i = 0; i < n; i++)
                {
                    ComboBoxItem cbi = new ComboBoxItem();
                    cbi.Content = GURU.Core.ALPACAS.Client.ChatGroupNames[i];
                    cbi.Tag = GURU.Core.ALPACAS.Client.ChatGroupIDs[i];
                    this.cmbDeployInstrumentsALPACAS.Items.Add(cbi);
                    cbi = new ComboBoxItem();
                    cbi.Content = GURU.Core.ALPACAS.Client.ChatGroupNames[i];
                    cbi.Tag = GURU.Core.ALPACAS.Client.ChatGroupIDs[i];
                    this.cmbAnnotationALPACASGroup.Items.Add(cbi);

                    // The loop keeps running after a match, so the last group ending in "-all" is
                    // the one selected.
                    if (GURU.Core.ALPACAS.Client.ChatGroupNames[i].EndsWith("-all"))
                        all_group = i;
                }

                // Both boxes select the same "-all" group, or fall back to the first item.
                if (all_group != -1)
                {
                    this.cmbDeployInstrumentsALPACAS.SelectedIndex = all_group;
                    this.cmbAnnotationALPACASGroup.SelectedIndex = all_group;
                }
                else
                {
                    this.cmbDeployInstrumentsALPACAS.SelectedIndex = 0;
                    this.cmbAnnotationALPACASGroup.SelectedIndex = 0;
                }
            }
            else
            {
                this.cmbDeployInstrumentsALPACAS.Items.Clear();
                this.cmbAnnotationALPACASGroup.Items.Clear();
            }
        }

        public void RPG_UpdateStatus(bool Status)
        {
            Program.Print(System.Drawing.Color.Aquamarine, "RPG", "rpg enable " + Status.ToString());
        }

        public void RPG_BurstSent(byte Frequency, float[] Burst)
        {
            // Each burst is handed to the IQ processor together with its frequency index.
            GURU2.Data.IQProcessor.AddBurst(Frequency, Burst);
        }
        public void RPG_SolarObservation(DateTime Time, byte Frequency, float Azimuth, float Value)
        {
            (Tools.SolarTool.Get() as Tools.SolarTool).AddObservation(Time, Frequency, Azimuth, Value);
        }
        #endregion

        /// <summary>
        /// Sends the history rebuild through the window's dispatcher, so callers on other threads
        /// can trigger it.
        /// </summary>
        public void InvokeUpdateAnnotationHistory()
        {
            this.Dispatcher.Invoke(new Action(this.UpdateAnnotationHistory));        
        }
        void UpdateAnnotationHistory()
        {
            // The list is cleared and refilled with the name of every annotation, in the order of
            // Annotation.All.
            lock (this.lbAnnotationHistory)
            {
                this.lbAnnotationHistory.Items.Clear();
                for (int i = 0; i < Operations.Annotation.All.Count; i++)
                    this.lbAnnotationHistory.Items.Add(Operations.Annotation.All[i].Name);
            }
        }

        /// <summary>
        /// Builds the one context menu that every render surface shares. The zoom entries carry
        /// their scale factor as a float Tag, and StaysOpenOnClick lets several zoom steps be
        /// applied without reopening the menu. The other top-level submenus are created empty and
        /// kept in fields.
        /// </summary>
        private void SetupContextMenu()
        {            
            FrameOptions = new MenuItem();
            FrameOptions.Header = "Frame Options";
            PanelContextMenu.Items.Add(FrameOptions);
            ZoomMenu = new MenuItem();
            ZoomMenu.Header = "Zoom";
            MenuItem zoom = new MenuItem();
            zoom.Header = "200%";
            zoom.Tag = 2.00f;
            zoom.StaysOpenOnClick = true;
            zoom.Click += ZoomOption_Click;            
            ZoomMenu.Items.Add(zoom);
            zoom = new MenuItem();
            zoom.Header = "133%";
            zoom.Tag = 1.33f;
            zoom.StaysOpenOnClick = true;
            zoom.Click += ZoomOption_Click;
            ZoomMenu.Items.Add(zoom);
            zoom = new MenuItem();
            zoom.Header = "110%";
            zoom.Tag = 1.10f;
            zoom.StaysOpenOnClick = true;
            zoom.Click += ZoomOption_Click;
            ZoomMenu.Items.Add(zoom);
            ZoomMenu.Items.Add(new Separator());
            zoom = new MenuItem();
            zoom.Header = "90%";
            zoom.Tag = 0.90f;
            zoom.StaysOpenOnClick = true;
            zoom.Click += ZoomOption_Click;
            ZoomMenu.Items.Add(zoom);
            zoom = new MenuItem();
            zoom.Header = "75%";
            zoom.Tag = 0.75f;
            zoom.StaysOpenOnClick = true;
            zoom.Click += ZoomOption_Click;
            ZoomMenu.Items.Add(zoom);
            zoom = new MenuItem();
            zoom.Header = "50%";
            zoom.Tag = 0.50f;
            zoom.StaysOpenOnClick = true;
            zoom.Click += ZoomOption_Click;
            ZoomMenu.Items.Add(zoom);
            PanelContextMenu.Items.Add(ZoomMenu);
            ViewportContextMenu = new MenuItem();
            ViewportContextMenu.Header = "Viewport";
            PanelContextMenu.Items.Add(ViewportContextMenu);
            DataBindingContextMenu = new MenuItem();
            DataBindingContextMenu.Header = "Data Binding";
            PanelContextMenu.Items.Add(DataBindingContextMenu);
            SynchronizationContextMenu = new MenuItem();
            SynchronizationContextMenu.Header = "Synchronization";
            PanelContextMenu.Items.Add(SynchronizationContextMenu);
            DataBindingOptions = new MenuItem();
            DataBindingOptions.Header = "Binding Options";
            PanelContextMenu.Items.Add(DataBindingOptions);
            ProductContextMenu = new MenuItem();
            ProductContextMenu.Header = "Product";
            PanelContextMenu.Items.Add(ProductContextMenu);
            FilterContextMenu = new MenuItem();
            FilterContextMenu.Header = "Filter";
            PanelContextMenu.Items.Add(FilterContextMenu);
            PaletteContextMenu = new MenuItem();
            PaletteContextMenu.Header = "Palette";
            PanelContextMenu.Items.Add(PaletteContextMenu);
            ToolsContextMenu = new MenuItem();
            ToolsContextMenu.Header = "Tools";
            PanelContextMenu.Items.Add(ToolsContextMenu);            
        }

        private void ZoomOption_Click(object sender, RoutedEventArgs e)
        {
            GURU2.Rendering.RenderSurface rc = ClickedSurface;
            if (rc == null)
                return;

            // The Tag scale becomes a zoom amount of (scale - 1) * -1. For example, 2.00 gives
            // -1.0 and 0.50 gives 0.5, so entries above 100% give negative amounts. The zoom is
            // centered on the surface's client area and applied to the viewport of the surface's
            // selected dataset type.
            float margin = (float)(sender as MenuItem).Tag;
            GURU2.Data.DatasetLayerType dtype = rc.GetSelectedDatasetType();
            System.Windows.Size size = rc.GetClientSize();
            rc.viewport.Viewports[dtype].Zoom(size, new System.Windows.Point(size.Width / 2, size.Height / 2), (margin - 1) * -1.0f);
            GURU2.Rendering.Renderer.RerenderAll();
        }

        private void DataBindingSelector_Click(object sender, RoutedEventArgs e)
        {
            if (ClickedSurface.dataBinding != null)
                GURU2.Data.DataManager.SetSelectedDataBinding(ClickedSurface.dataBinding);
        }

        
        // Initializes D3D surfaces.
        private void SetupRenderSurfaces()
        {
            // The context menu must exist before the loop below assigns it to each surface.
            SetupContextMenu();
            
            int n = MaxRenderSurfaces;
            // The default view is centered on the startup longitude (X) and latitude (Y) at the
            // startup meters-per-pixel scale. From settings version 2 onward, it is replaced by
            // the saved startup view.
            GURU2.Rendering.Viewports.ViewportSet default_view = new GURU2.Rendering.Viewports.ViewportSet(new System.Windows.Point(App.StartupLongitude, App.StartupLatitude), App.StartupMetersPerPixel);
            if (App.GeneralSettingsVersion >= 2)
                default_view.RecallFrom(App.StartupView);

            PulseBG.Visibility = System.Windows.Visibility.Hidden;

            // The oscilloscope shares the renderer's device and sits at a fixed 242×125 at the top
            // of cell 0 of the IQ tab grid.
            GURU2.DirectX.D3DControl oscil = new GURU2.DirectX.D3DControl();
            oscil.RenderEngine = new GURU2.Rendering.PulseRenderEngine(oscil, GURU2.Rendering.Renderer.device);

            oscil.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            oscil.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            oscil.Width = 242;
            oscil.Height = 125.0;
            oscil.Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 0.0);
            oscil.Visibility = System.Windows.Visibility.Visible;
            Grid.SetColumn(oscil, 0);
            Grid.SetColumnSpan(oscil, 1);
            Grid.SetRow(oscil, 0);
            Grid.SetRowSpan(oscil, 1);

            this.IQTabGrid.Children.Add(oscil);
            this.oscilloscope = oscil;
            
            // The solar plot stretches across all 12 columns of row 0 inside fixed margins. It is
            // inserted at child index 1 rather than appended.
            GURU2.DirectX.D3DControl sp = new GURU2.DirectX.D3DControl();
            sp.RenderEngine = new GURU2.Rendering.PlotRenderEngine(sp, GURU2.Rendering.Renderer.device);
            
            sp.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            sp.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            sp.Margin = new System.Windows.Thickness(60.0, 20.0, 20.0, 40.0);
            sp.Visibility = System.Windows.Visibility.Visible;
            Grid.SetColumn(sp, 0);
            Grid.SetColumnSpan(sp, 12);
            Grid.SetRow(sp, 0);
            Grid.SetRowSpan(sp, 1);

            this.SolarToolGrid.Children.Insert(1, sp);
            this.solar_plot = sp;

            // Creates MaxRenderSurfaces surfaces (12 by default). Each D3D control's TabIndex
            // equals the surface ID, and every control uses the same context menu and mouse
            // handlers.
            for (int i = 0; i < n; i++)
            {
                GURU2.DirectX.D3DControl d3d = new GURU2.DirectX.D3DControl();
                d3d.TabIndex = i;
                d3d.ContextMenu = PanelContextMenu;
                d3d.MouseDoubleClick += RenderSurface_MouseDoubleClick;
                d3d.PreviewMouseDown += RenderSurface_MouseDown;
                d3d.MouseUp += RenderSurface_MouseUp;
                d3d.MouseMove += RenderSurface_MouseMove;
                d3d.MouseWheel += RenderSurface_MouseWheel;
                d3d.MouseEnter += RenderSurface_MouseEnter;
                d3d.MouseLeave += RenderSurface_MouseLeave;
                d3d.ContextMenuOpening += RenderSurface_ContextMenuOpening;
                d3d.ContextMenuClosing += RenderSurface_ContextMenuClosing;
                System.Windows.Shapes.Rectangle bind = new System.Windows.Shapes.Rectangle();
                GURU2.Rendering.RenderSurface surf = new GURU2.Rendering.RenderSurface(this, d3d, bind);
                surf.viewport = default_view;
                surf.ID = i;
                // The control draws through the surface's geometry render engine.
                d3d.RenderEngine = surf.render_geo;
                // Each surface is added both to the renderer's list and to this window's
                // RenderSurfaces, so the two lists have the same order and IDs.
                GURU2.Rendering.Renderer.RenderSurfaces.Add(surf);

                surf.MouseIndicator = new System.Windows.Shapes.Ellipse();
                surf.ToolTip = new System.Windows.Shapes.Rectangle();
                surf.ToolTipLabel = new Label();
                surf.MouseIndicator.ClipToBounds = true;
                Label sizeOverlay = new Label();
                sizeOverlay.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                sizeOverlay.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                sizeOverlay.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right;
                sizeOverlay.VerticalContentAlignment = System.Windows.VerticalAlignment.Top;
                sizeOverlay.Width = 200;
                sizeOverlay.Height = 25;
                sizeOverlay.Visibility = System.Windows.Visibility.Visible;
                sizeOverlay.Foreground = System.Windows.Media.Brushes.White;
                // With hit testing off, the overlay labels let mouse input pass through to the D3D
                // control underneath.
                sizeOverlay.IsHitTestVisible = false;
                surf.FrameTimeLabel = sizeOverlay;
                Label scaleOverlay = new Label();
                scaleOverlay.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                scaleOverlay.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                scaleOverlay.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right;
                scaleOverlay.VerticalContentAlignment = System.Windows.VerticalAlignment.Top;
                scaleOverlay.Width = 200;
                scaleOverlay.Height = 25;
                scaleOverlay.Visibility = System.Windows.Visibility.Visible;
                scaleOverlay.Foreground = System.Windows.Media.Brushes.White;
                scaleOverlay.IsHitTestVisible = false;
                surf.ScaleLabel = scaleOverlay;
                // Tag and HostSurface both point back to the surface, so event handlers can
                // recover it from the sending control.
                d3d.Tag = surf;
                d3d.HostSurface = surf;
                RenderSurfaces.Add(surf);
            }
        }

        private void RenderSurface_ManipulationInertiaStarting(object sender, System.Windows.Input.ManipulationInertiaStartingEventArgs e)
        {
            // When inertia starts, the touch distance and average position go back to the -1
            // sentinels, marking that no previous touch measurement is held.
            LastTouchDistance = -1;
            LastTouchPositionAverage = new Point(-1.0, -1.0);            
        }
    }
}
