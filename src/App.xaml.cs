/*
 * Holds the application's settings as static fields, saves them to a gzip-compressed binary file,
 * and reads command-line switches at startup. LoadGeneralSettings decompresses General.cfg into
 * memory and reads a version number followed by numbered blocks of values, so an older file fills
 * only the fields it contains and the rest keep their initializers. WriteGeneralSettings writes
 * the current version number and every persisted field in the same order, so the two methods must
 * be changed together. ApplyGeneralSettings copies some of the loaded values into the renderer,
 * the deployment display and the main window, so the file's values reach them only if it runs
 * after LoadGeneralSettings. The startup handler sets the plotter, unit, dual-Doppler and
 * developer-mode fields from the arguments.
 */
namespace GURU2
{
    using System;
    using System.Windows;
    using System.IO;
    using System.Text;
    using GURU2.Utilities;
    using GURU2.Tools;
    using GURU2.Operations;
    using GURU2.Rendering;
    using GURU2.Rendering.Viewports;
    using System.IO.Ports;
    using System.IO.Compression;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static int BuildNumber = 54;
        public static string BuildInfo = "";

        /// <summary>
        /// Records the highest numbered block LoadGeneralSettings actually read; it stays 1 for a
        /// version-1 file or when no file exists. It does not control what WriteGeneralSettings
        /// writes, because that method always writes version 27.
        /// </summary>
        public static int    GeneralSettingsVersion = 1;
        /// <summary>
        /// Font values are loaded from the file here, but they take effect in Renderer only after
        /// ApplyGeneralSettings copies them.
        /// </summary>
        public static float  BaseFontScaler = 1.0f;
        public static float  BasePlaceLabelFontSize = 12.0f;
        public static float  BaseLegendFontSize = 12.0f;
        public static float  BaseDatasetLabelFontSize = 14.0f;
        public static float  BaseScaleLabelFontSize = 14.0f;
        public static double StartupLatitude = 40.0;
        public static double StartupLongitude = -100.0;
        public static double StartupMetersPerPixel = 12500.0;
        public static float  BaseProductLabelFontSize = 16.0f;
        /// <summary>
        /// Null until LoadGeneralSettings reads a version 2 or later file, or until
        /// WriteGeneralSettings clones the first entry of ViewportSet.AllSets into it.
        /// </summary>
        public static ViewportSet StartupView = null;
        public static int    PanelRows = 2;
        public static int    PanelCols = 2;
        /// <summary>
        /// A value greater than zero means CustomLayout is present in the settings stream. Both the
        /// reader and the writer serialize the layout only in that case, so this flag and the
        /// layout must agree.
        /// </summary>
        public static int    UseCustomLayout = 0;
        public static RenderSurfaceLayout CustomLayout = null;
        public static int    ShowConsole = 0;
        public static int    DockChat = 0;
        public static int    DockChatFrame = -1;
        public static int    ShowCities = 1;
        public static int    ShowDistanceScale = 1;
        public static int    ALPACAS_UseShortLabels = 0;
        public static int    ALPACAS_DownloadDeployment = 1;
        public static int    ALPACAS_DownloadAnnotation = 1;
        public static int    DockConsole = 0;
        public static int    DockConsoleFrame = -1;
        public static int    ALPACAS_PositionBreadcrumbs = 0;
        public static int    Deployment_ShowRadars = 1;
        public static int    Deployment_ShowDualLobes = 1;
        public static int    Deployment_ShowMesonets = 1;
        public static int    Deployment_ShowNonmesonets = 1;
        public static int    Deployment_ShowDeployableMesonet = 1;
        public static int    ALPACAS_BlinkTrackingAssets = 1;
        public static int    RayQC_Default_DORADE = 0;
        public static int    RayQC_Default_Message31 = 0;
        public static int    RayQC_Default_SigmetRAW = 0;
        public static int    RayQC_Default_UFVolume = 0;
        public static int    RayQC_Default_CFRadial = 0;
        public static int    RayQC_Default_WDSSIIpkg = 0;
        public static int    IQTabsVisible = 0;
        public static int    NMEATabVisible = 0;
        /// <summary>
        /// Saved as an Int32 length followed by that many ASCII bytes. An empty host writes length
        /// 0 and no bytes.
        /// </summary>
        public static string NMEAHost = "";
        public static int    NMEAPort = 3829;
        public static int    NMEAGatewayUDP = 1;
        public static int    NMEA0183 = 1;
        public static int    NMEACorrectionEnable = 0;
        public static double NMEAOverrideHeading = 0.0;
        public static double WindowStartupTop = 0.0;
        public static double WindowStartupLeft = 0.0;
        public static double WindowStartupWidth = 1024.0;
        public static double WindowStartupHeight = 768.0;
        public static float  ColorBarWidth = 12.0f;
        public static int    WindowStartupState = 0;
        public static int    Loop_FrameInterval = 33;
        public static int    Loop_Speed = 300;
        public static int    Loop_EndPause = 500;
        public static int    Loop_RenderEachStep = 0;
        public static int    LSR_PollIAState = 0;
        public static int    LSR_ShowTorn = 1;
        public static int    LSR_ShowHail = 1;
        public static int    LSR_ShowWind = 1;
        public static int    LSR_ShowFlood = 1;
        public static int    WW_PollIAState = 0;
        public static int    WW_ShowTornadoWtch = 1;
        public static int    WW_ShowSvrTstmWtch = 1;
        public static int    WW_ShowTornadoWarn = 1;
        public static int    WW_ShowSvrTstmWarn = 1;
        public static int    WW_ShowFlFloodWarn = 1;
        public static int    GPSTabVisible = 0;
        public static int    GPS_Enable = 0;
        /// <summary>
        /// Uses the same length-prefixed ASCII format as NMEAHost.
        /// </summary>
        public static string GPS_COMPort = "";
        public static int    GPS_BaudRate = 4800;
        public static int    GPS_Autoconnect = 0;
        public static int    GPS_LogAllMessages = 0;
        public static int    GPS_ReportToALPACAS = 0;
        public static int    GPS_DisplayModeSingle = 0;
        public static int    GPS_DisplayModeTrail = 0;
        public static int    GPS_TrailDuration = 3600;
        public static int    GPS_TrailInterval = 10;
        public static int    Layout_LooperPositionTop = 1;
        public static int    Layout_LooperPositionBottom = 0;
        public static int    GPS_DisplayModeCurrent = 1;
        public static int    OSM_ShowLayer = 1;
        public static int    Renderer_MapBG_R = 25;
        public static int    Renderer_MapBG_G = 25;
        public static int    Renderer_MapBG_B = 102;
        public static int    Winsond_PollData = 0;
        public static int    Winsond_ShowBalloons = 0;
        public static int    Winsond_ShowTrails = 0;
        public static int    OSM_SamplePanel = -1;
        /// <summary>
        /// Only 1, 2, 4 or 8 survive loading; the loader resets any other stored value to 1.
        /// </summary>
        public static int    Renderer_MSAA = 1;
        public static int    MaxDatasets_Analysis = 0;
        public static int    MaxDatasets_Live = 10;
        public static int    MaxDatasets_Perusal = 1;
        public static int    OSM_LookupStatusBar = 1;
        public static int    OSM_LookupDataFrame = 0;
        public static int    GPS_SnapToLocation = 0;
        public static int    GPS_SnapToLocationDelay = 10;
        public static int    MaxRenderSurfaceCount = 16;
        /// <summary>
        /// Uses the same length-prefixed ASCII format as the other string settings.
        /// </summary>
        public static string SecureDataDirectory = "";
        public static int    Parallelize_Ingest = 1;
        public static int    Parallelize_Analysis = 1;

        /// <summary>
        /// Holds the raw command-line arguments once the startup handler runs; it is null before
        /// then.
        /// </summary>
        public static string[] Args = null;

        /// <summary>
        /// This field and those after it are runtime state. WriteGeneralSettings does not write
        /// them, so on each launch they start from their initializers unless they are set during
        /// the run.
        /// </summary>
        public static int ALPACAS_BlinkState = 0;
        public static bool NMEAIgnore = false;
        public static GeoreferenceType NMEAGeoreference = GeoreferenceType.Manual;
        public static bool RenderLabels = true;
        public static System.IO.Ports.SerialPort GPSPort = new SerialPort();
        /// <summary>
        /// Set by the -dual switch. It stays 30 when the switch is absent or its argument cannot be
        /// parsed, and values outside 3 to 90 are clamped at startup.
        /// </summary>
        public static double DualDoppler_BeamCrossingAngle = 30.0;
        public static int ALPACAS_IgnoreElementDeploy = 0;
        public static int ALPACAS_IgnoreRadarRemove = 0;
        public static int ALPACAS_IgnorePodRemove = 0;
        public static int ALPACAS_IgnoreMesonetRemove = 0;
        public static int ALPACAS_IgnoreNonmesonetRemove = 0;
        public static int ALPACAS_AllowDuplicateNames = 0;
        public static int ALPACAS_ForceAddNoUpdate = 0;
        public static DateTime ForcedLoopBgn = DateTime.MinValue;
        public static DateTime ForcedLoopEnd = DateTime.MinValue;
        public static float OverrideDPI = 0;

        public static float Msg31_IgnoreAbove = float.PositiveInfinity;

        public static int Loop_SlowMotion = 1;

        public static bool DEVMODE = false;

        /// <summary>
        /// Makes WriteGeneralSettings calls in this process run one at a time, so two saves never
        /// interleave their writes to General.cfg.
        /// </summary>
        private static object SaveLock = new object ();

        /// <summary>
        /// Loads Hosts.cfg first. Then, only if General.cfg exists, it decompresses the whole file
        /// into a MemoryStream before parsing, so the BinaryReader reads an in-memory copy instead
        /// of the gzip stream.
        /// </summary>
        public static void LoadGeneralSettings ()
        {
            // The file name is appended directly to the folder path with no separator added.
            string fileAddress = ApplicationData.Folders["Configuration"] + "General.cfg";
            Hosts.Load(ApplicationData.Folders["Configuration"] + "Hosts.cfg");
            // With no file, every field keeps its current value, which is its initializer on the
            // first call.
            if (File.Exists(fileAddress))
            {
                // Any read error, such as a truncated or corrupt file, is swallowed by the empty
                // catch. Fields assigned before the failure keep their new values and the rest
                // keep their previous ones, so a load can finish part-way.
                try
                {
                    GZipStream archive = new GZipStream(new MemoryStream(File.ReadAllBytes(fileAddress)), CompressionMode.Decompress);
                    MemoryStream stream = new MemoryStream();
                    archive.CopyTo(stream);
                    archive.Close();
                    // Rewinds the buffer, because CopyTo leaves the position at the end and
                    // reading would otherwise start past the data.
                    stream.Position = 0;
                    BinaryReader reader = new BinaryReader(stream);
                    // The leading Int32 decides how many blocks follow. Each block is read only
                    // when the version is at least its number. For example, a version 5 file reads
                    // blocks 1 through 5 and leaves later fields at their defaults. A file with a
                    // version above 27 reads all known blocks and leaves any trailing bytes
                    // unread.
                    int version = reader.ReadInt32();
                    // Block 1 does not assign GeneralSettingsVersion, which already starts at 1.
                    if (version >= 1)
                    {
                        BaseFontScaler = reader.ReadSingle();
                        BasePlaceLabelFontSize = reader.ReadSingle();
                        BaseLegendFontSize = reader.ReadSingle();
                        BaseDatasetLabelFontSize = reader.ReadSingle();
                        BaseScaleLabelFontSize = reader.ReadSingle();
                        StartupLatitude = reader.ReadDouble();
                        StartupLongitude = reader.ReadDouble();
                        StartupMetersPerPixel = reader.ReadDouble();
                        BaseProductLabelFontSize = reader.ReadSingle();
                    }
                    if (version >= 2)
                    {
                        // From here on each block stores its own number in GeneralSettingsVersion.
                        // After loading, the field therefore equals the lower of the file's
                        // version and 27.
                        GeneralSettingsVersion = 2;
                        // The ViewportSet constructor takes its own bytes from the reader. It must
                        // consume exactly what ViewportSet.ToStream wrote, or every field after it
                        // would be read from the wrong offset.
                        StartupView = new ViewportSet(reader);
                        PanelRows = reader.ReadInt32();
                        PanelCols = reader.ReadInt32();
                        UseCustomLayout = reader.ReadInt32();
                        // The layout is present in the stream only when the flag just read is
                        // above zero.
                        if (UseCustomLayout > 0)
                        {
                            CustomLayout = new RenderSurfaceLayout(reader);
                        }
                        ShowConsole = reader.ReadInt32();
                        DockChat = reader.ReadInt32();
                        DockChatFrame = reader.ReadInt32();
                    }
                    if (version >= 3)
                    {
                        GeneralSettingsVersion = 3;
                        ShowCities = reader.ReadInt32();
                        ShowDistanceScale = reader.ReadInt32();
                        ALPACAS_UseShortLabels = reader.ReadInt32();
                        ALPACAS_DownloadDeployment = reader.ReadInt32();
                        ALPACAS_DownloadAnnotation = reader.ReadInt32();
                    }
                    if (version >= 4)
                    {
                        GeneralSettingsVersion = 4;
                        DockConsole = reader.ReadInt32();
                        DockConsoleFrame = reader.ReadInt32();
                        ALPACAS_PositionBreadcrumbs = reader.ReadInt32();
                    }
                    if (version >= 5)
                    {
                        GeneralSettingsVersion = 5;
                        Deployment_ShowRadars = reader.ReadInt32();
                        Deployment_ShowDualLobes = reader.ReadInt32();
                        Deployment_ShowMesonets = reader.ReadInt32();
                        Deployment_ShowNonmesonets = reader.ReadInt32();
                        Deployment_ShowDeployableMesonet = reader.ReadInt32();
                    }
                    if (version >= 6)
                    {
                        GeneralSettingsVersion = 6;
                        ALPACAS_BlinkTrackingAssets = reader.ReadInt32();
                    }
                    if (version >= 7)
                    {
                        GeneralSettingsVersion = 7;
                        RayQC_Default_DORADE = reader.ReadInt32();
                        RayQC_Default_Message31 = reader.ReadInt32();
                        RayQC_Default_SigmetRAW = reader.ReadInt32();
                        RayQC_Default_UFVolume = reader.ReadInt32();
                        RayQC_Default_CFRadial = reader.ReadInt32();
                        RayQC_Default_WDSSIIpkg = reader.ReadInt32();
                        IQTabsVisible = reader.ReadInt32();
                    }
                    if (version >= 8)
                    {
                        GeneralSettingsVersion = 8;
                        NMEATabVisible = reader.ReadInt32();
                        // The Int32 byte count comes first. A count of zero or less gives an empty
                        // host and reads no further bytes.
                        int hostLen = reader.ReadInt32();
                        NMEAHost = hostLen > 0 ? Encoding.ASCII.GetString(reader.ReadBytes(hostLen)) : "";
                        NMEAPort = reader.ReadInt32();
                        NMEAGatewayUDP = reader.ReadInt32();
                        NMEA0183 = reader.ReadInt32();
                    }
                    if (version >= 9)
                    {
                        GeneralSettingsVersion = 9;
                        NMEACorrectionEnable = reader.ReadInt32();
                        NMEAOverrideHeading = reader.ReadDouble();
                    }
                    if (version >= 10)
                    {
                        GeneralSettingsVersion = 10;
                        WindowStartupTop = reader.ReadDouble();
                        WindowStartupLeft = reader.ReadDouble();
                        WindowStartupWidth = reader.ReadDouble();
                        WindowStartupHeight = reader.ReadDouble();
                    }
                    if (version >= 11)
                    {
                        GeneralSettingsVersion = 11;
                        ColorBarWidth = reader.ReadSingle();
                    }
                    if (version >= 12)
                    {
                        GeneralSettingsVersion = 12;
                        WindowStartupState = reader.ReadInt32();
                    }
                    if (version >= 13)
                    {
                        GeneralSettingsVersion = 13;
                        Loop_FrameInterval = reader.ReadInt32();
                        Loop_Speed = reader.ReadInt32();
                        Loop_EndPause = reader.ReadInt32();
                        Loop_RenderEachStep = reader.ReadInt32();
                    }
                    if (version >= 14)
                    {
                        GeneralSettingsVersion = 14;
                        LSR_PollIAState = reader.ReadInt32();
                        LSR_ShowTorn = reader.ReadInt32();
                        LSR_ShowHail = reader.ReadInt32();
                        LSR_ShowWind = reader.ReadInt32();
                        LSR_ShowFlood = reader.ReadInt32();
                        WW_PollIAState = reader.ReadInt32();
                        WW_ShowTornadoWtch = reader.ReadInt32();
                        WW_ShowSvrTstmWtch = reader.ReadInt32();
                        WW_ShowTornadoWarn = reader.ReadInt32();
                        WW_ShowSvrTstmWarn = reader.ReadInt32();
                        WW_ShowFlFloodWarn = reader.ReadInt32();
                    }
                    if (version >= 15)
                    {
                        GeneralSettingsVersion = 15;
                        GPSTabVisible = reader.ReadInt32();
                    }
                    if (version >= 16)
                    {
                        GeneralSettingsVersion = 16;
                        GPS_Enable = reader.ReadInt32();
                        int gpsPortLen = reader.ReadInt32();
                        // Unlike the host, a zero length leaves GPS_COMPort at its current value
                        // instead of clearing it.
                        if (gpsPortLen > 0)
                        {
                            GPS_COMPort = Encoding.ASCII.GetString(reader.ReadBytes(gpsPortLen));
                        }
                        GPS_BaudRate = reader.ReadInt32();
                        GPS_Autoconnect = reader.ReadInt32();
                        GPS_LogAllMessages = reader.ReadInt32();
                        GPS_ReportToALPACAS = reader.ReadInt32();
                        GPS_DisplayModeSingle = reader.ReadInt32();
                        GPS_DisplayModeTrail = reader.ReadInt32();
                        GPS_TrailDuration = reader.ReadInt32();
                        GPS_TrailInterval = reader.ReadInt32();
                    }
                    if (version >= 17)
                    {
                        GeneralSettingsVersion = 17;
                        Layout_LooperPositionTop = reader.ReadInt32();
                        Layout_LooperPositionBottom = reader.ReadInt32();
                    }
                    if (version >= 18)
                    {
                        GeneralSettingsVersion = 18;
                        GPS_DisplayModeCurrent = reader.ReadInt32();
                    }
                    if (version >= 19)
                    {
                        GeneralSettingsVersion = 19;
                        OSM_ShowLayer = reader.ReadInt32();
                        Renderer_MapBG_R = reader.ReadInt32();
                        Renderer_MapBG_G = reader.ReadInt32();
                        Renderer_MapBG_B = reader.ReadInt32();
                        Winsond_PollData = reader.ReadInt32();
                        Winsond_ShowBalloons = reader.ReadInt32();
                        Winsond_ShowTrails = reader.ReadInt32();
                    }
                    if (version >= 20)
                    {
                        GeneralSettingsVersion = 20;
                        OSM_SamplePanel = reader.ReadInt32();
                    }
                    if (version >= 21)
                    {
                        GeneralSettingsVersion = 21;
                        Renderer_MSAA = reader.ReadInt32();
                        // Rejects invalid sample counts. For example, a stored 3 or 16 becomes 1,
                        // while 4 is kept.
                        if (Renderer_MSAA != 1 && Renderer_MSAA != 2 && Renderer_MSAA != 4 && Renderer_MSAA != 8)
                        {
                            Renderer_MSAA = 1;
                        }
                    }
                    if (version >= 22)
                    {
                        GeneralSettingsVersion = 22;
                        MaxDatasets_Analysis = reader.ReadInt32();
                        MaxDatasets_Live = reader.ReadInt32();
                        MaxDatasets_Perusal = reader.ReadInt32();
                    }
                    if (version >= 23)
                    {
                        GeneralSettingsVersion = 23;
                        OSM_LookupStatusBar = reader.ReadInt32();
                        OSM_LookupDataFrame = reader.ReadInt32();
                    }
                    if (version >= 24)
                    {
                        GeneralSettingsVersion = 24;
                        GPS_SnapToLocation = reader.ReadInt32();
                        GPS_SnapToLocationDelay = reader.ReadInt32();
                    }
                    if (version >= 25)
                    {
                        GeneralSettingsVersion = 25;
                        MaxRenderSurfaceCount = reader.ReadInt32();
                    }
                    if (version >= 26)
                    {
                        GeneralSettingsVersion = 26;
                        int secLen = reader.ReadInt32();
                        // As with the COM port, a zero length leaves the directory at its current
                        // value.
                        if (secLen > 0) SecureDataDirectory = Encoding.ASCII.GetString(reader.ReadBytes(secLen));
                    }
                    if (version >= 27)
                    {
                        GeneralSettingsVersion = 27;
                        Parallelize_Ingest = reader.ReadInt32();
                        Parallelize_Analysis = reader.ReadInt32();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Copies the font sizes to Renderer and sets the window's render-surface limit. It also
        /// turns the five Deployment_Show integers into booleans, where any value above zero means
        /// shown and zero or a negative value hides. It reads Program.winMain, so that window must
        /// exist before this is called.
        /// </summary>
        public static void ApplyGeneralSettings ()
        {
            Renderer.BaseFontScaler = BaseFontScaler;
            Renderer.BasePlaceLabelFontSize = BasePlaceLabelFontSize;
            Renderer.BaseLegendFontSize = BaseLegendFontSize;
            Renderer.BaseDatasetLabelFontSize = BaseDatasetLabelFontSize;
            Renderer.BaseScaleLabelFontSize = BaseScaleLabelFontSize;
            Renderer.BaseProductLabelFontSize = BaseProductLabelFontSize;
            Deployment.RenderRadars = (Deployment_ShowRadars > 0);
            Deployment.RenderDuals = (Deployment_ShowDualLobes > 0);
            Deployment.RenderMesonetVehicles = (Deployment_ShowMesonets > 0);
            Deployment.RenderNonmesonetVehicles = (Deployment_ShowNonmesonets > 0);
            Deployment.RenderDeployableMesonet = (Deployment_ShowDeployableMesonet > 0);
            // Of the saved layout settings, only MaxRenderSurfaceCount reaches the window here;
            // this method does not apply panel rows, columns or the custom layout.
            Program.winMain.MaxRenderSurfaces = MaxRenderSurfaceCount;
        }

        /// <summary>
        /// Writes version 27 and then every persisted field, in exactly the order
        /// LoadGeneralSettings reads its blocks 1 through 27. To add a field, write it last, raise
        /// this number, and add a matching version block at the end of the loader.
        /// </summary>
        public static void WriteGeneralSettings ()
        {
            string fileAddress = ApplicationData.Folders["Configuration"] + "General.cfg";
            lock (SaveLock)
            {
                // The empty catch swallows any save error, such as a folder that cannot be
                // written, so callers get no signal that the save failed.
                try
                {
                    // Copies the first viewport set into the startup view before writing, so the
                    // saved view follows the current display. With no sets, the StartupView
                    // already held is written.
                    if (ViewportSet.AllSets.Count > 0) { StartupView = ViewportSet.AllSets[0].Clone(true); }
                    // FileMode.Create replaces any existing General.cfg. The output is
                    // gzip-compressed to match the decompression in LoadGeneralSettings.
                    GZipStream archive = new GZipStream(new FileStream(fileAddress, FileMode.Create), CompressionLevel.Optimal);
                    BinaryWriter writer = new BinaryWriter(archive);
                    writer.Write(27);
                    writer.Write(BaseFontScaler);
                    writer.Write(BasePlaceLabelFontSize);
                    writer.Write(BaseLegendFontSize);
                    writer.Write(BaseDatasetLabelFontSize);
                    writer.Write(BaseScaleLabelFontSize);
                    writer.Write(StartupLatitude);
                    writer.Write(StartupLongitude);
                    writer.Write(StartupMetersPerPixel);
                    writer.Write(BaseProductLabelFontSize);
                    // This starts the version 2 block. Its byte layout is whatever
                    // ViewportSet.ToStream emits, and the ViewportSet reader constructor must
                    // consume the same bytes.
                    StartupView.ToStream(writer);
                    writer.Write(PanelRows);
                    writer.Write(PanelCols);
                    writer.Write(UseCustomLayout);
                    // Mirrors the loader: the layout bytes follow only when the flag written just
                    // before is above zero.
                    if (UseCustomLayout > 0)
                    {
                        CustomLayout.ToStream(writer);
                    }
                    writer.Write(ShowConsole);
                    writer.Write(DockChat);
                    writer.Write(DockChatFrame);
                    writer.Write(ShowCities);
                    writer.Write(ShowDistanceScale);
                    writer.Write(ALPACAS_UseShortLabels);
                    writer.Write(ALPACAS_DownloadDeployment);
                    writer.Write(ALPACAS_DownloadAnnotation);
                    writer.Write(DockConsole);
                    writer.Write(DockConsoleFrame);
                    writer.Write(ALPACAS_PositionBreadcrumbs);
                    writer.Write(Deployment_ShowRadars);
                    writer.Write(Deployment_ShowDualLobes);
                    writer.Write(Deployment_ShowMesonets);
                    writer.Write(Deployment_ShowNonmesonets);
                    writer.Write(Deployment_ShowDeployableMesonet);
                    writer.Write(ALPACAS_BlinkTrackingAssets);
                    writer.Write(RayQC_Default_DORADE);
                    writer.Write(RayQC_Default_Message31);
                    writer.Write(RayQC_Default_SigmetRAW);
                    writer.Write(RayQC_Default_UFVolume);
                    writer.Write(RayQC_Default_CFRadial);
                    writer.Write(RayQC_Default_WDSSIIpkg);
                    writer.Write(IQTabsVisible);
                    writer.Write(NMEATabVisible);
                    // The character count is written as the length prefix. For ASCII text the
                    // encoding gives one byte per character, so the loader reads back the same
                    // number of bytes.
                    writer.Write(NMEAHost.Length);
                    if (NMEAHost.Length > 0)
                    {
                        writer.Write(Encoding.ASCII.GetBytes(NMEAHost));
                    }
                    writer.Write(NMEAPort);
                    writer.Write(NMEAGatewayUDP);
                    writer.Write(NMEA0183);
                    writer.Write(NMEACorrectionEnable);
                    writer.Write(NMEAOverrideHeading);
                    writer.Write(WindowStartupTop);
                    writer.Write(WindowStartupLeft);
                    writer.Write(WindowStartupWidth);
                    writer.Write(WindowStartupHeight);
                    writer.Write(ColorBarWidth);
                    writer.Write(WindowStartupState);
                    writer.Write(Loop_FrameInterval);
                    writer.Write(Loop_Speed);
                    writer.Write(Loop_EndPause);
                    writer.Write(Loop_RenderEachStep);
                    writer.Write(LSR_PollIAState);
                    writer.Write(LSR_ShowTorn);
                    writer.Write(LSR_ShowHail);
                    writer.Write(LSR_ShowWind);
                    writer.Write(LSR_ShowFlood);
                    writer.Write(WW_PollIAState);
                    writer.Write(WW_ShowTornadoWtch);
                    writer.Write(WW_ShowSvrTstmWtch);
                    writer.Write(WW_ShowTornadoWarn);
                    writer.Write(WW_ShowSvrTstmWarn);
                    writer.Write(WW_ShowFlFloodWarn);
                    writer.Write(GPSTabVisible);
                    writer.Write(GPS_Enable);
                    writer.Write(GPS_COMPort.Length);
                    if (GPS_COMPort.Length > 0)
                    {
                        writer.Write(Encoding.ASCII.GetBytes(GPS_COMPort));
                    }
                    writer.Write(GPS_BaudRate);
                    writer.Write(GPS_Autoconnect);
                    writer.Write(GPS_LogAllMessages);
                    writer.Write(GPS_ReportToALPACAS);
                    writer.Write(GPS_DisplayModeSingle);
                    writer.Write(GPS_DisplayModeTrail);
                    writer.Write(GPS_TrailDuration);
                    writer.Write(GPS_TrailInterval);
                    writer.Write(Layout_LooperPositionTop);
                    writer.Write(Layout_LooperPositionBottom);
                    writer.Write(GPS_DisplayModeCurrent);
                    writer.Write(OSM_ShowLayer);
                    writer.Write(Renderer_MapBG_R);
                    writer.Write(Renderer_MapBG_G);
                    writer.Write(Renderer_MapBG_B);
                    writer.Write(Winsond_PollData);
                    writer.Write(Winsond_ShowBalloons);
                    writer.Write(Winsond_ShowTrails);
                    writer.Write(OSM_SamplePanel);
                    writer.Write(Renderer_MSAA);
                    writer.Write(MaxDatasets_Analysis);
                    writer.Write(MaxDatasets_Live);
                    writer.Write(MaxDatasets_Perusal);
                    writer.Write(OSM_LookupStatusBar);
                    writer.Write(OSM_LookupDataFrame);
                    writer.Write(GPS_SnapToLocation);
                    writer.Write(GPS_SnapToLocationDelay);
                    writer.Write(MaxRenderSurfaceCount);
                    writer.Write(SecureDataDirectory.Length);
                    if (SecureDataDirectory.Length > 0) writer.Write(Encoding.ASCII.GetBytes(SecureDataDirectory));
                    writer.Write(Parallelize_Ingest);
                    writer.Write(Parallelize_Analysis);
                    // Closing the gzip stream flushes the remaining compressed data and its footer
                    // and closes the file. Without it the file would be incomplete and fail to
                    // decompress.
                    archive.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs at application startup and checks every argument against the recognized switches;
        /// other arguments are ignored. The loop does not skip the values consumed by -plot or
        /// -dual, so each of those values is also compared with the switch cases.
        /// </summary>
        private void GURU2_Startup(object sender, StartupEventArgs e)
        {
            Args = e.Args;
            for (int i = 0; i < Args.Length; ++i)
            {
                switch (Args[i])
                {
                    // Expects three following arguments: data source, sensor and host. Each is
                    // read in its own try block. If only two follow, PlotterDataSource and
                    // PlotterSensor are set, but the missing host throws an index error that turns
                    // PlotterMode back off.
                    case "-plot":
                        PlotterMode = true;
                        try
                        {
                            PlotterDataSource = Args[i + 1];
                        }
                        catch
                        {
                            PlotterMode = false;
                        }
                        try
                        {
                            PlotterSensor = Args[i + 2];
                        }
                        catch
                        {
                            PlotterMode = false;
                        }
                        try
                        {
                            PlotterHost = Args[i + 3];
                        }
                        catch
                        {
                            PlotterMode = false;
                        }
                        break;
                    case "-aviate":
                        // Sets the viewport's imperial-units flag; nothing else in this method
                        // depends on it.
                        Viewport.UseImperialUnits = true;
                        break;
                    case "-dual":
                        // Resets to 30 first, so a second -dual with a bad argument gives 30
                        // rather than an earlier value.
                        DualDoppler_BeamCrossingAngle = 30.0;
                        try
                        {
                            DualDoppler_BeamCrossingAngle = Convert.ToDouble(Args[i + 1]);
                        }
                        catch
                        {

                        }
                        // Clamps to the range 3 through 90. For example, -dual 120 gives 90, -dual
                        // 1 gives 3, and -dual 45 stays 45.
                        if (DualDoppler_BeamCrossingAngle < 3.0)
                        {
                            DualDoppler_BeamCrossingAngle = 3.0;
                        }
                        else if (DualDoppler_BeamCrossingAngle > 90.0)
                        {
                            DualDoppler_BeamCrossingAngle = 90.0;
                        }
                        break;
                    // Sets DEVMODE for this run only, because DEVMODE is not saved to General.cfg.
                    case "-devmode":
                        DEVMODE = true;
                        break;
                }
            }
        }

        /// <summary>
        /// The plotter fields are set only by the -plot switch and are not written to General.cfg.
        /// </summary>
        public static bool PlotterMode = false;
        public static string PlotterDataSource = null;
        public static string PlotterSensor = null;
        public static string PlotterHost = null;
    }
}
