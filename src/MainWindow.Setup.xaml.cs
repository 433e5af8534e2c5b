/*
 * Sets up the main window. The constructor starts an optional crash monitor, forces invariant
 * culture, starts the thread manager and splash screen, runs Initialize, restores the window
 * geometry and starts two dispatcher timers. The 30 ms UI timer fetches one RPG status snapshot
 * per tick and redraws the IQ and heading tabs from it, and the ALPACAS timer drives a 0.1 s on /
 * 0.9 s off blink cycle. The ALPACAS and RPG callbacks pass chat, deployment, annotation, burst
 * and solar data to their handlers and push list refreshes onto dispatchers. SetupRenderSurfaces
 * builds the panel context menu, the oscilloscope and solar-plot controls, and every render
 * surface, all sharing one ViewportSet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using GURU2.Data.Metadata;
using GURU2.DirectX;
using GURU2.GIS;
using GURU2.Rendering;
using GURU2.Rendering.Viewports;
using GURU2.Tools;
using GURU.Core;
using GURU.Core.Threading;

using System.Net.Security;

using System.Media;

using System.Net.Sockets;
using System.Net.NetworkInformation;

using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using Path = System.IO.Path;
using System.Diagnostics.Eventing.Reader;
using PureHDF;
using GURU.Core.ALPACAS;
using GURU.Core.Data;
using System.Globalization;
using GURU2.Data.DataSources;
using GURU2.Data;

namespace GURU2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, GURUApplication
    {
        /// <summary>
        /// Number of render surfaces SetupRenderSurfaces builds; the loop reads it once, so
        /// changing it later has no effect on surfaces already built.
        /// </summary>
        public int MaxRenderSurfaces = 12;
        public List<DirectX.RenderEngine> Renderers = new List<RenderEngine>();
        
        /// <summary>
        /// Folder of the executing assembly with a trailing backslash, set in the constructor; the
        /// crash-monitor path is built by appending a file name straight onto it.
        /// </summary>
        public string basePath = null;

        /// <summary>
        /// Stays null when crashmon-guru2.exe is not found beside the assembly.
        /// </summary>
        private Process crashmon = null;

        private int Rows = 2;
        private int Columns = 2;
        private int LayoutRows = 12;
        private int LayoutColumns = 12;
        /// <summary>
        /// Filled in ID order by SetupRenderSurfaces, so a surface's index in this list equals its
        /// ID.
        /// </summary>
        public List<RenderSurface> RenderSurfaces = new List<RenderSurface>();
        private ContextMenu PanelContextMenu = new ContextMenu();
        /// <summary>
        /// Pulse display in the IQ tab, redrawn by UpdateRPGGUI on every UI timer tick while that
        /// tab is visible.
        /// </summary>
        private D3DControl oscilloscope = null;
        /// <summary>
        /// Solar plot, redrawn only while the RPG is in solar observation mode.
        /// </summary>
        private D3DControl solar_plot = null;
        private DateTime lastmanipulationdelta = DateTime.MinValue;
        private int TouchPointsCount = 0;
        /// <summary>
        /// -1 means no two-finger distance is recorded yet; inertia start resets it to this value.
        /// </summary>
        private double LastTouchDistance = -1;
        private Point LastTouchPositionAverage;
        private object TouchMutex = new object();
        private bool IgnoreScalerChange = false;
        private bool IgnoreOffsetChange = false;
        private double ScalerBase = 1.8;
        private double SliderDivisor = 12.5;
        private System.Windows.Controls.Grid BindingGrid = new System.Windows.Controls.Grid();
        private System.Media.SoundPlayer Alert = null;
        private int DockedChatFrame = -1;
        private TabControl DockedChatTabs = null;
        public SplashScreen splash = null;
        /// <summary>
        /// Passed by ref to the splash thread when it is launched.
        /// </summary>
        private Wrapper<bool> SplashClose = new Wrapper<bool>();
        private RenderSurface SelectedRenderSurface = null;
        /// <summary>
        /// Surface whose context menu was opened; the zoom and data-binding menu handlers act on
        /// it.
        /// </summary>
        private RenderSurface ClickedSurface = null;
        private RenderSurface MousedRenderSurface = null;
        private bool AwaitCursorMove = false;
        private bool DisplayDrag = false;
        private double LastMouseX = -1;
        private double LastMouseY = -1;
        private Canvas DataSeriesOverlay = null;
        private Dictionary<string, List<GURU2.Data.DataSources.DataFile>> ToIngest = new Dictionary<string, List<GURU2.Data.DataSources.DataFile>>();
        private bool Rendered = false;
        private Wrapper<bool> ShutdownExit = new Wrapper<bool>();
        private List<string> PollingDOWs = new List<string>();
        private List<string> PollingMELVORIX = new List<string>();
        private List<string> PollingSMN = new List<string>();
        private double[] DPI = null;
        private int DGWidth = 0;
        private int DGHeight = 0;
        private List<MemoryStream> Frames = new List<MemoryStream>();
        private long ScreenshotSequence = 0;
        public string LastScreenshot = "";
        private Wrapper<bool> VideoLoopExporterKill = new Wrapper<bool>();
        private Wrapper<bool> ScreenshotLoopExporterKill = new Wrapper<bool>();
        private Wrapper<bool> LMAScreenshotLoopExporterKill = new Wrapper<bool>();
        private Wrapper<bool> TrackScreenshotExporterKill = new Wrapper<bool>();
        private Wrapper<bool> SyncedTrackScreenshotExporterKill = new Wrapper<bool>();
        private bool ShowMouseIndicator = false;
        private bool ShowDataInspector = false;
        private bool mRestoreIfMove = false;
        private Brush BackNormal = new SolidColorBrush(Color.FromRgb(187, 187, 187));
        private Brush BackMoused = new SolidColorBrush(Color.FromRgb(85, 85, 85));
        private Brush BackClicked = Brushes.DeepSkyBlue;
        private string LiveDataSource = null;
        private string LiveDataSector = null;
        private string LiveDataProduct = null;
        private bool SliderDrag = false;
        private List<UIElement> ConstellationElements = new List<UIElement>();
        private string DeploymentLog = null;

        public MainWindow()
        {
            basePath = System.Reflection.Assembly.GetExecutingAssembly().CodeBase.Replace("file:///", "");
            basePath = basePath.Substring(0, basePath.LastIndexOf("/") + 1).Replace("/", "\\");
            Process cp = Process.GetCurrentProcess();
            int pid = cp.Id;
            // The process ID plus the tick count make a title that differs from one launch to the
            // next, even if a PID is reused.
            crashmon_title = "GURU2-" + pid.ToString() + "-" + Environment.TickCount.ToString();
            // The monitor receives the PID to watch, the title and the build number; it is only
            // started when its executable exists.
            if (File.Exists(basePath + "crashmon-guru2.exe")) crashmon = Process.Start(basePath + "crashmon-guru2.exe", "-p " + pid.ToString() + " -n " + crashmon_title + " -b " + App.BuildNumber.ToString());

            Program.PID = pid;

            // Threads that don't set their own culture then format numbers with '.' as the decimal
            // sign, which the "0.0"-style labels and any text output rely on.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;

            // Must run before LaunchThread below, which goes through the thread manager.
            ThreadManager.Initialize();

            // Assign global window references:
            Program.winMain = this;
            // The console window is created and published before Interface.Initialize runs.
            winConsole = new ConsoleWindow();
            Program.winConsole = winConsole;

            Interface.Initialize(this);
            
            // Launch splash screen:
            ThreadManager.LaunchThread(ShowSplash, ref SplashClose, "Splash Screen", ThreadPriority.Normal);
            while (splash == null) Thread.Sleep(1);

            // The constructor blocks, polling every millisecond, until the splash thread has set
            // splash, so Initialize always runs with a splash screen in place.
            Initialize();
            lblBuild.Content = "Build " + App.BuildNumber.ToString() + App.BuildInfo;

            // Manual startup location makes WPF use the stored Top and Left instead of centering
            // the window.
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            this.Top = App.WindowStartupTop;
            this.Left = App.WindowStartupLeft;
            this.Width = App.WindowStartupWidth;
            this.Height = App.WindowStartupHeight;
            UpdateMaximizeRect();

            // Starts at one second; the tick handler then alternates the interval between 100 ms
            // and 900 ms.
            ALPACAS_dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            ALPACAS_dispatcherTimer.Tick += new EventHandler(ALPACAS_dispatcherTimer_Tick);
            ALPACAS_dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            ALPACAS_dispatcherTimer.Start();

            // Drives the IQ and heading readouts about 33 times per second.
            UIDispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            UIDispatcherTimer.Tick += new EventHandler(UIDispatcherTimer_Tick);
            UIDispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 30);
            UIDispatcherTimer.Start();
        }

        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so both Invoke calls run at once and in order;
        /// the status is fetched even when neither tab is visible.
        /// </summary>
        private void UIDispatcherTimer_Tick(object sender, EventArgs e)
        {
            rpg_last_status = GURU.Core.Data.IQ.RPG.GetRPGStatus();
            this.Dispatcher.Invoke(UpdateRPGGUI);
            this.Dispatcher.Invoke(UpdateNMEAGUI);
        }

        /// <summary>
        /// Latest RPG status snapshot, written by the UI timer tick and read by UpdateRPGGUI.
        /// </summary>
        private GURU.Core.Data.IQ.RPGStatus rpg_last_status = null;

        /// <summary>
        /// Indexed by LastPRFMode, so a valid mode is 0 to 7; e.g. mode 2 shows "2:3".
        /// </summary>
        private string[] IWRFPulses = { "unset", "1:1", "2:3", "3:4", "4:5", "multi", "block", "unknown" };
        /// <summary>
        /// Indexed by LastScan, so a valid scan code is 0 to 17; e.g. code 3 shows "rhi" and code
        /// 11 shows "solar".
        /// </summary>
        private string[] IWRFScans = { "unset", "sector", "coplane", "rhi", "vertical", "unset", "unset", "idle", "surveillance", "sur_el", "unset", "solar", "pointing", "unset", "unset", "manual ppi", "manual rhi", "unknown" };

        /// <summary>
        /// Fills the IQ tab labels from rpg_last_status, then redraws the oscilloscope and, in
        /// solar observation mode, the solar plot and its detection labels.
        /// </summary>
        private void UpdateRPGGUI()
        {
            if (!tabIQ.IsVisible) return; // don't waste time updating GUI when not visible

            btnConnectIQ.Content = rpg_last_status.TCP_connected ? "Disconnect" : "Connect";

            lblPacketRate.Content = rpg_last_status.PacketRate.ToString("n0") + " pk/s";
            // Bitrate is in bytes; BytesToBitString turns it into bits, e.g. 250,000 gives "2.0
            // Mb/s".
            lblBitrate.Content = BytesToBitString(rpg_last_status.Bitrate) + "/s";

            lblPulseSeqn.Content = rpg_last_status.Pulse_Sequence;

            lblAzimuth.Content = "AZ: " + rpg_last_status.LastAzimuth.ToString("0.0");
            lblElevation.Content = "EL: " + rpg_last_status.LastElevation.ToString("0.0");

            // The scan code picks its name from IWRFScans.
            lblTSScan.Content = IWRFScans[rpg_last_status.LastScan];
            // Range is divided by 1000, e.g. 15000 gives "15.0 km".
            lblTSRange.Content = (rpg_last_status.LastRange / 1000.0).ToString("0.0") + " km";
            lblTSNyquist.Content = rpg_last_status.LastNyquist.ToString("0.0") + " m/s ";
            string ps = "";
            // PRT values are multiplied by 1e6 for microseconds, e.g. 0.001 and 0.00125 with mode
            // 4 give "1000 μs, 1250 μs 4:5"; a PRT that is zero or less is left out.
            if (rpg_last_status.LastPRT1 > 0) ps += (rpg_last_status.LastPRT1 * 1e6).ToString("0") + " μs";
            if (rpg_last_status.LastPRT2 > 0) ps += ", " + (rpg_last_status.LastPRT2 * 1e6).ToString("0") + " μs";
            ps += " " + IWRFPulses[rpg_last_status.LastPRFMode];
            lblTSPRT.Content = ps;

            lblTSGates.Content = rpg_last_status.LastGateSize.ToString("0.0") + "m (" + rpg_last_status.LastNGates.ToString() + ")";
            // Pulse width is multiplied by 1000, so 0.5 shows as "500ns burst".
            lblTSGateSize.Content = (rpg_last_status.LastPulseWidth * 1000f).ToString("0") + "ns burst";
            // The value is divided by 1e9, e.g. 9410000000 shows as "9.4100 GHz".
            lblTSLowFreq.Content = (rpg_last_status.LastFrequencyGHz_0 / 1e9f).ToString("0.0000") + " GHz";
            lblTSHighFreq.Content = (rpg_last_status.LastFrequencyGHz_1 / 1e9f).ToString("0.0000") + " GHz";

            // A latitude above -90 is shown to six decimals; any other value is shown to one
            // decimal.
            if (rpg_last_status.LastLatitude > -90)
            {
                lblTSLatLon.Content = rpg_last_status.LastLatitude.ToString("0.000000") + ", " + rpg_last_status.LastLongitude.ToString("0.000000");
                lblTSAltitude.Content = rpg_last_status.LastAltitudeMSL.ToString("0.0") + " m MSL";
            }
            else
            {
                lblTSLatLon.Content = rpg_last_status.LastLatitude.ToString("0.0") + ", " + rpg_last_status.LastLongitude.ToString("0.0");
                lblTSAltitude.Content = rpg_last_status.LastAltitudeMSL.ToString("0.0") + " m MSL";
            }

            // The status time gets a ".000" suffix; an empty string leaves the label blank.
            lblTSTime.Content = rpg_last_status.LastStatusTime.Length > 0 ? rpg_last_status.LastStatusTime + ".000" : "";
            // DateTime.MinValue means no packet time yet, and the label is left blank.
            lblTSPacketTime.Content = rpg_last_status.LastPacketTime > DateTime.MinValue ? rpg_last_status.LastPacketTime.ToString("yyyy-MM-ddTHH:mm:ss.fff") : "";

            if (GURU.Core.Data.IQ.RPG.RPG_solar_observation)
            {
                // Moves the solar tool's sun to the last packet time before its azimuth and
                // elevation are read.
                GURU2.Tools.SolarTool st = GURU2.Tools.SolarTool.Get() as GURU2.Tools.SolarTool;
                st.UpdateSunPosition(rpg_last_status.LastPacketTime);

                // A NegativeInfinity azimuth blanks both sun labels.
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

            // Burst geometry is refreshed before the oscilloscope is redrawn so the new frame uses
            // it.
            Data.IQProcessor.UpdateBurstGeometry();
            oscilloscope.Rerender();

            if (GURU.Core.Data.IQ.RPG.RPG_solar_observation)
            {
                solar_plot.Rerender();
                UpdateSolarDetectionLabels();
            }
        }

        /// <summary>
        /// Speed is multiplied by 0.514444 to turn knots into m/s, e.g. 10 shows as "5.1 m/s"; the
        /// other values are shown as stored.
        /// </summary>
        private void UpdateNMEAGUI()
        {
            if (!tabHeading.IsVisible) return; // don't waste time updating GUI when not visible

            lblNMEA_GPSBearing.Content = GURU.Core.Data.Georeference.NMEA.LastBearing.ToString("0.0");
            lblNMEA_CompassHeading.Content = GURU.Core.Data.Georeference.NMEA.LastHeading.ToString("0.0");
            lblNMEA_Speed.Content = (GURU.Core.Data.Georeference.NMEA.LastSpeed * 0.514444).ToString("0.0") + " m/s";
            lblNMEA_Latitude.Content = GURU.Core.Data.Georeference.NMEA.LastLatitude.ToString("0.000000");
            lblNMEA_Longitude.Content = GURU.Core.Data.Georeference.NMEA.LastLongitude.ToString("0.000000");
        }

        private void UpdateAnnotationButton()
        {
            if(Tools.Tool.SelectedTool==null || Tools.Tool.SelectedTool as AnnotationTool == null)
            {
            }
        }

        /// <summary>
        /// Starts at MiB, dividing by 1024 squared, and steps up a unit for each further division
        /// by 1024 while the value is above 1000. E.g. 5,242,880 gives "5.0 MiB" and 2,147,483,648
        /// gives 2048, then "2.0 GiB".
        /// </summary>
        string BytesToString(long nbytes)
        {
            int unit = 2;
            double n = nbytes / 1024.0 / 1024.0;
            while (n > 1000)
            {
                unit++;
                n /= 1024.0;
            }

            string[] units = new string[] { "B", "KiB", "MiB", "GiB", "TiB" };

            return n.ToString("0.0") + " " + units[unit];
        }

        /// <summary>
        /// Multiplies by 8 and divides by one million to start at megabits, then steps up by 1000
        /// while the value is above 1000. E.g. 200,000,000 bytes gives 1600 Mb, then "1.6 Gb".
        /// </summary>
        string BytesToBitString(long nbytes)
        {
            int unit = 2;
            double n = nbytes * 8.0 / 1000.0 / 1000.0;
            while (n > 1000)
            {
                unit++;
                n /= 1000.0;
            }

            string[] units = new string[] { "b", "Kb", "Mb", "Gb", "Tb" };

            return n.ToString("0.0") + " " + units[unit];
        }

        /// <summary>
        /// The interval set here applies to the next tick, so after a tick that sets state 1 the
        /// next tick comes 100 ms later, and after one that sets state 0 it comes 900 ms later.
        /// </summary>
        void ALPACAS_dispatcherTimer_Tick(object sender, EventArgs e)
        {
            /** There is no specific blink timer; the ALPACAS update timer cycles once per second and is sufficient for most status update purposes. 
             *  A blink-on interval of 0.1 s and blink-off of 0.9 s give a blink that is not too frequent to annoy. ALPACAS_BlinkState keeps track 
             *  of the position in the blink sequence. Blinking elements must be forced to rerender in order to blink.
             */
            App.ALPACAS_BlinkState = App.ALPACAS_BlinkState * -1 + 1;
            if (App.ALPACAS_BlinkState > 0) ALPACAS_dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            else ALPACAS_dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 900);

            // Rerender blinking elements on each change of blink state:
            if (App.ALPACAS_BlinkTrackingAssets > 0 && OverlayManager.ALPACASCellOverlays.Count > 0) GURU2.Rendering.Renderer.ForceRerenderAll();

            // Makes WPF re-check CanExecute on commands, so command-bound controls refresh about
            // once a second.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        public void Print(string source, string message)
        {
            // Prefixes the source with "core/" and prints it in light sea green.
            Program.Print(System.Drawing.Color.LightSeaGreen, "core/" + source, message);
        }

        public void ALPACAS_ProcessChatData(List<ChatMessage> messages, List<ACKRequest> ack_requests, List<ACKResponse> ack_responses)
        {
            // Plays a sound only when at least one message arrived; the ACK lists are still passed
            // on when there are no messages.
            if(messages.Count > 0) PlayNotificationSound();
            chatWindow.DataReceived(messages, ack_requests, ack_responses);
        }

        /// <summary>
        /// Only the first layout seen for an ID is stored in the name and deployment tables and
        /// refreshes the deployment window's list. Every call, including repeats, is parsed and
        /// applied, the geometry is rebuilt, the deployment is saved and all views are redrawn.
        /// </summary>
        public void ALPACAS_ProcessDeploymentLayout(long ID, string Name, string FileContents)
        {
            if (!Operations.Deployment.ALPACAS_Names.ContainsKey(ID))
            {
                Operations.Deployment.ALPACAS_Names.Add(ID, Name);
                Operations.Deployment.ALPACAS_Deployments.Add(ID, FileContents);
                // Run on the deployment window's own dispatcher because it updates that window's
                // controls.
                winDeployment.Dispatcher.Invoke(winDeployment.UpdateALPACASDeployments);
            }

            Operations.DeploymentData d = new Operations.DeploymentData(FileContents);
            d.UpdateDeployment();
            Operations.Deployment.UpdateGeometry();
            Operations.Deployment.SaveToFile();
            Rendering.Renderer.RerenderAll();
        }

        /// <summary>
        /// Retracted IDs are dropped. Otherwise duplicates are found by MD5 hash: with no match the
        /// annotation gets geometry, is added and all views redraw; with exactly one match only
        /// that entry's ID is updated; with more than one match nothing changes. The history list
        /// is refreshed in every case that isn't dropped.
        /// </summary>
        public void ALPACAS_ProcessAnnotation(long ID, byte[] Annotation)
        {
            if (GURU2.Operations.Annotation.RetractedIDs.Contains(ID)) return;

            Operations.Annotation anno = new Operations.Annotation(Annotation);
            anno.ID = ID;

            List<Operations.Annotation> ex = GURU2.Operations.Annotation.All.Where(x => x.MD5Hash.SequenceEqual(anno.MD5Hash)).ToList();

            if (ex.Count == 0)
            {
                anno.GenerateGeometry();
                Operations.Annotation.All.Add(anno);
                Rendering.Renderer.RerenderAll();
            }
            else if (ex.Count == 1)
            {
                // Annotation is already known; update its ID to whatever it was transmitted as.
                ex[0].ID = ID;
            }
            this.Dispatcher.Invoke(UpdateAnnotationHistory);
        }

        /// <summary>
        /// Each refresh runs on the dispatcher of the window it updates.
        /// </summary>
        public void ALPACAS_AuthenticationStatusChanged()
        {
            chatWindow.Dispatcher.Invoke(chatWindow.InitializeChatTabs);
            this.Dispatcher.Invoke(UpdateALPACASGroups);
        }

        public void ALPACAS_UpdateStatusLabel(string Text)
        {
            UpdateStatusLabel(Text);
        }

        /// <summary>
        /// Fills both group combo boxes in parallel from ChatGroupNames, with matching ChatGroupIDs
        /// entries as tags, or empties them when not authenticated.
        /// </summary>
        private void UpdateALPACASGroups()
        {
            if (Client.Authenticated)
            {
                cmbDeployInstrumentsALPACAS.Items.Clear();
                cmbAnnotationALPACASGroup.Items.Clear();
                int ngroups = Client.ChatGroupNames.Count;
                int default_group = -1;
                for (int i = 0; i < ngroups; i++)
                {
                    // Each combo box gets its own ComboBoxItem, because one WPF element can't be
                    // the child of two controls.
                    var item = new ComboBoxItem();
                    item.Content = Client.ChatGroupNames[i];
                    item.Tag = Client.ChatGroupIDs[i];
                    cmbDeployInstrumentsALPACAS.Items.Add(item);

                    item = new ComboBoxItem();
                    item.Content = Client.ChatGroupNames[i];
                    item.Tag = Client.ChatGroupIDs[i];
                    cmbAnnotationALPACASGroup.Items.Add(item);

                    // The loop doesn't stop, so the last group ending in "-all" becomes the
                    // default.
                    if (Client.ChatGroupNames[i].EndsWith("-all")) default_group = i;
                }

                if (default_group != -1)
                {
                    cmbDeployInstrumentsALPACAS.SelectedIndex = default_group;
                    cmbAnnotationALPACASGroup.SelectedIndex = default_group;
                }
                else
                {
                    // Without an "-all" group, both boxes select the first group.
                    cmbDeployInstrumentsALPACAS.SelectedIndex = 0;
                    cmbAnnotationALPACASGroup.SelectedIndex = 0;
                }
            }
            else
            {
                cmbDeployInstrumentsALPACAS.Items.Clear();
                cmbAnnotationALPACASGroup.Items.Clear();
            }
        }

        public void RPG_UpdateStatus(bool Status)
        {
            Program.Print(System.Drawing.Color.Aquamarine, "RPG", "rpg enable " + Status.ToString());
        }

        public void RPG_BurstSent(byte Frequency, float[] Burst)
        {
            // Frequency and samples are packed together into one object array for the IQ
            // processor.
            Data.IQProcessor.AddBurst(new object[] { Frequency, Burst });
        }
        /// <summary>
        /// Passes the observation to the SolarTool instance that SolarTool.Get returns.
        /// </summary>
        public void RPG_SolarObservation(DateTime Time, byte Frequency, float Azimuth, float Value)
        {
            (GURU2.Tools.SolarTool.Get() as GURU2.Tools.SolarTool).AddObservation(Time, Frequency, Azimuth, Value);
        }

        /// <summary>
        /// Public entry point that runs the history refresh on this window's dispatcher.
        /// </summary>
        public void InvokeUpdateAnnotationHistory()
        {
            this.Dispatcher.Invoke(UpdateAnnotationHistory);
        }

        /// <summary>
        /// Rebuilds the list from scratch in the order of Annotation.All, holding a lock on the
        /// list box while it does.
        /// </summary>
        private void UpdateAnnotationHistory()
        {
            lock(lbAnnotationHistory)
            {
                lbAnnotationHistory.Items.Clear();
                for(int i=0;i<Operations.Annotation.All.Count;i++)
                    lbAnnotationHistory.Items.Add(Operations.Annotation.All[i].Name);
            }
        }


        /// <summary>
        /// Builds the menu that every render surface shares. Top-level items are added in this
        /// order: Frame Options, Zoom, Viewport, Data Binding, Synchronization, Binding Options,
        /// Product, Filter, Palette, Tools. Of these, only Zoom gets its entries here.
        /// </summary>
        private void SetupContextMenu()
        {
            FrameOptions = new MenuItem();
            FrameOptions.Header = "Frame Options";
            PanelContextMenu.Items.Add(FrameOptions);

            ZoomMenu = new MenuItem();
            ZoomMenu.Header = "Zoom";

            // Each zoom entry keeps its factor as a boxed float in Tag, which ZoomOption_Click
            // unboxes. StaysOpenOnClick lets several zoom steps be applied without reopening the
            // menu.
            MenuItem zItem = new MenuItem();
            zItem.Header = "200%";
            zItem.Tag = 2.0f;
            zItem.StaysOpenOnClick = true;
            zItem.Click += new RoutedEventHandler(ZoomOption_Click);
            ZoomMenu.Items.Add(zItem);

            zItem = new MenuItem();
            zItem.Header = "133%";
            zItem.Tag = 1.33f;
            zItem.StaysOpenOnClick = true;
            zItem.Click += new RoutedEventHandler(ZoomOption_Click);
            ZoomMenu.Items.Add(zItem);

            zItem = new MenuItem();
            zItem.Header = "110%";
            zItem.Tag = 1.1f;
            zItem.StaysOpenOnClick = true;
            zItem.Click += new RoutedEventHandler(ZoomOption_Click);
            ZoomMenu.Items.Add(zItem);

            // The separator divides the enlarging factors above from the shrinking ones below.
            ZoomMenu.Items.Add(new Separator());

            zItem = new MenuItem();
            zItem.Header = "90%";
            zItem.Tag = 0.9f;
            zItem.StaysOpenOnClick = true;
            zItem.Click += new RoutedEventHandler(ZoomOption_Click);
            ZoomMenu.Items.Add(zItem);

            zItem = new MenuItem();
            zItem.Header = "75%";
            zItem.Tag = 0.75f;
            zItem.StaysOpenOnClick = true;
            zItem.Click += new RoutedEventHandler(ZoomOption_Click);
            ZoomMenu.Items.Add(zItem);

            zItem = new MenuItem();
            zItem.Header = "50%";
            zItem.Tag = 0.5f;
            zItem.StaysOpenOnClick = true;
            zItem.Click += new RoutedEventHandler(ZoomOption_Click);
            ZoomMenu.Items.Add(zItem);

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



        /// <summary>
        /// The factor is turned into a zoom amount by (z - 1) * -1, e.g. 2.0 gives -1.0, 1.1 gives
        /// about -0.1 and 0.5 gives 0.5. The zoom is centered on the surface's middle, in the
        /// viewport for its selected dataset type. Nothing happens when no surface was clicked.
        /// </summary>
        private void ZoomOption_Click(object sender, RoutedEventArgs e)
        {
            RenderSurface rs = ClickedSurface;
            if (rs != null)
            {
                float z = (float)(sender as MenuItem).Tag;
                DatasetLayerType dt = rs.GetSelectedDatasetType();
                Size cs = rs.GetClientSize();
                // At setup every surface holds the same ViewportSet, so a zoom made through one
                // surface's viewport is seen by all surfaces that still share it.
                rs.viewport.Viewports[dt].Zoom(cs, new Point(cs.Width / 2.0, cs.Height / 2.0), (z - 1.0f) * -1.0f);
                Renderer.RerenderAll();
            }
        }

        /// <summary>
        /// Does nothing when the clicked surface has no data binding.
        /// </summary>
        private void DataBindingSelector_Click(object sender, RoutedEventArgs e)
        {
            if (ClickedSurface.dataBinding != null)
                DataManager.SetSelectedDataBinding(ClickedSurface.dataBinding);
        }


        /// <summary>
        /// SetupContextMenu runs first so the shared menu is filled before it is attached to each
        /// surface. The oscilloscope and solar-plot controls use Renderer.device, which must
        /// already exist when this runs.
        /// </summary>
        private void SetupRenderSurfaces()
        {
            SetupContextMenu();

            // The point is built as (longitude, latitude) with the startup meters-per-pixel scale;
            // a saved view replaces it only when the settings version is 2 or higher.
            Rendering.Viewports.ViewportSet vlfs = new Rendering.Viewports.ViewportSet(new Point(App.StartupLongitude, App.StartupLatitude), App.StartupMetersPerPixel);

            if (App.GeneralSettingsVersion >= 2) vlfs.RecallFrom(App.StartupView);

            // Populate and add DirectX controls:

            PulseBG.Visibility = System.Windows.Visibility.Collapsed;

            // Fixed 242 x 125 pulse display in cell 0,0 of the IQ tab; it becomes the oscilloscope
            // that UpdateRPGGUI redraws.
            DirectX.D3DControl c = new DirectX.D3DControl();

            c.RenderEngine = new GURU2.Rendering.PulseRenderEngine(c, GURU2.Rendering.Renderer.device);

            c.HorizontalAlignment = HorizontalAlignment.Center;
            c.VerticalAlignment = VerticalAlignment.Top;
            c.Width = 242;
            c.Height = 125;
            c.Margin = new Thickness(0, 0, 0, 0);
            c.Visibility = System.Windows.Visibility.Visible;

            System.Windows.Controls.Grid.SetColumn(c, 0);
            System.Windows.Controls.Grid.SetColumnSpan(c, 1);
            System.Windows.Controls.Grid.SetRow(c, 0);
            System.Windows.Controls.Grid.SetRowSpan(c, 1);

            this.IQTabGrid.Children.Add(c);
            oscilloscope = c;

            // Plot control that fills its cell across 12 columns, inside margins of 60, 20, 20 and
            // 40.
            DirectX.D3DControl c2 = new DirectX.D3DControl();

            c2.RenderEngine = new GURU2.Rendering.PlotRenderEngine(c2, GURU2.Rendering.Renderer.device);

            c2.HorizontalAlignment = HorizontalAlignment.Stretch;
            c2.VerticalAlignment = VerticalAlignment.Stretch;

            c2.Margin = new Thickness(60, 20, 20, 40);
            c2.Visibility = System.Windows.Visibility.Visible;

            System.Windows.Controls.Grid.SetColumn(c2, 0);
            System.Windows.Controls.Grid.SetColumnSpan(c2, 12);
            System.Windows.Controls.Grid.SetRow(c2, 0);
            System.Windows.Controls.Grid.SetRowSpan(c2, 1);

            // Inserted at index 1, so it draws above the grid's first child and below any later
            // ones.
            SolarToolGrid.Children.Insert(1, c2);
            solar_plot = c2;

            // Build Render Surfaces
            int maxslots = MaxRenderSurfaces;
            // Builds MaxRenderSurfaces surfaces, numbered 0 onward; each number is used as both
            // TabIndex and ID.
            for (int i = 0; i < maxslots; i++)
            {
                /**** To avoid alignment/size issues from XAML, render surfaces are built here ***/
                D3DControl d3dc = new D3DControl();

                d3dc.TabIndex = i;
                // All surfaces share the single PanelContextMenu instance.
                d3dc.ContextMenu = PanelContextMenu;
                d3dc.MouseDoubleClick += RenderSurface_MouseDoubleClick;
                // PreviewMouseDown tunnels, so this handler sees a press before any handler on
                // child elements.
                d3dc.PreviewMouseDown += RenderSurface_MouseDown;
                d3dc.MouseUp += RenderSurface_MouseUp;
                d3dc.MouseMove += RenderSurface_MouseMove;
                d3dc.MouseWheel += RenderSurface_MouseWheel;
                d3dc.MouseEnter += RenderSurface_MouseEnter;
                d3dc.MouseLeave += RenderSurface_MouseLeave;
                d3dc.ContextMenuOpening += RenderSurface_ContextMenuOpening;
                d3dc.ContextMenuClosing += RenderSurface_ContextMenuClosing;
                // Touch: one finger pans, two fingers pan and pinch-zoom.
                d3dc.IsManipulationEnabled = true;
                d3dc.TouchDown += RenderSurface_TouchDown;
                d3dc.TouchMove += RenderSurface_TouchMove;
                d3dc.TouchUp += RenderSurface_TouchUp;
                d3dc.ManipulationDelta += RenderSurface_ManipulationDelta;
                d3dc.ManipulationInertiaStarting += RenderSurface_ManipulationInertiaStarting;

                Rectangle r = new Rectangle();

                // The surface wraps its D3D control and a new Rectangle; its viewport and ID are
                // set next.
                RenderSurface rs = new RenderSurface(this, d3dc, r);
                rs.viewport = vlfs;
                rs.ID = i;

                // The control draws with the surface's render_geo engine.
                d3dc.RenderEngine = rs.render_geo;

                // Every surface is added both to the renderer's list and to this window's
                // RenderSurfaces.
                Rendering.Renderer.RenderSurfaces.Add(rs);

                rs.MouseIndicator = new Ellipse();
                rs.ToolTip = new System.Windows.Shapes.Rectangle();
                rs.ToolTipLabel = new System.Windows.Controls.Label();

                rs.MouseIndicator.ClipToBounds = true;

                // Top-right 200 x 25 label for frame time. Hit testing is off so it never takes
                // mouse input away from the surface.
                Label l = new Label();
                l.HorizontalAlignment = HorizontalAlignment.Right;
                l.VerticalAlignment = VerticalAlignment.Top;
                l.HorizontalContentAlignment = HorizontalAlignment.Right;
                l.VerticalContentAlignment = VerticalAlignment.Top;
                l.Width = 200;
                l.Height = 25;
                l.Visibility = System.Windows.Visibility.Visible;
                l.Foreground = Brushes.White;
                l.IsHitTestVisible = false;

                rs.FrameTimeLabel = l;

                // Same style of label at the bottom right, used for the scale.
                l = new Label();
                l.HorizontalAlignment = HorizontalAlignment.Right;
                l.VerticalAlignment = VerticalAlignment.Bottom;
                l.HorizontalContentAlignment = HorizontalAlignment.Right;
                l.VerticalContentAlignment = VerticalAlignment.Top;
                l.Width = 200;
                l.Height = 25;
                l.Visibility = System.Windows.Visibility.Visible;
                l.Foreground = Brushes.White;
                l.IsHitTestVisible = false;

                rs.ScaleLabel = l;

                // Tag and HostSurface both point back to the surface, so event handlers can find
                // it from the sender control.
                d3dc.Tag = rs;
                d3dc.HostSurface = rs;

                RenderSurfaces.Add(rs);
            }
        }

        #region Touch Management

        /// <summary>
        /// Resets the last pinch distance and the averaged touch point to -1 when inertia begins,
        /// so the next touch gesture doesn't start from the previous gesture's values.
        /// </summary>
        private void RenderSurface_ManipulationInertiaStarting(object sender, ManipulationInertiaStartingEventArgs e)
        {
            LastTouchDistance = -1;
            LastTouchPositionAverage = new Point(-1, -1);
        }
        #endregion
    }
}
