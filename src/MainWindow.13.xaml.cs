using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Timers;
using System.Drawing;
using System.Windows.Threading;
using Amazon.Runtime;
using Amazon.S3;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace GURU2
{
    /// <summary>
    /// Main UI entry point
    /// </summary>
    public partial class MainWindow : Window, GURU.Core.GURUApplication
    {
        /// <summary>
        /// Creates the named window elements and wires up their event handlers
        /// </summary>
        private void InitializeComponent()
        {
            // Window
            SizeChanged += Window_SizeChanged;
            Activated += Window_Activated;
            Loaded += Window_Loaded;
            Initialized += Window_Initialized;
            ContentRendered += Window_ContentRendered;
            PreviewKeyDown += Window_PreviewKeyDown;
            Closing += Window_Closing;
            PreviewKeyUp += Window_PreviewKeyUp;
            SourceInitialized += Window_SourceInitialized;

            LayoutGrid = new Grid();
            LayoutGrid.MouseDown += LayoutGrid_MouseDown;

            // Looper
            LooperGrid = new Grid();
            sldLooper = new Slider();
            sldLooper.PreviewMouseDown += sldLooper_PreviewMouseDown;
            sldLooper.PreviewMouseUp += sldLooper_PreviewMouseUp;
            sldLooper.MouseMove += sldLooper_MouseMove;

            ellBack = new Ellipse();
            ellBack.MouseEnter += ellBack_MouseEnter;
            ellBack.MouseLeave += ellBack_MouseLeave;
            ellBack.PreviewMouseUp += ellBack_PreviewMouseUp;
            ellBack.PreviewMouseDown += ellBack_PreviewMouseDown;
            polyBack = new Polygon();
            rectBack = new Rectangle();

            ellPlayPause = new Ellipse();
            ellPlayPause.MouseEnter += ellPlayPause_MouseEnter;
            ellPlayPause.MouseLeave += ellPlayPause_MouseLeave;
            ellPlayPause.PreviewMouseUp += ellPlayPause_PreviewMouseUp;
            ellPlayPause.PreviewMouseDown += ellPlayPause_PreviewMouseDown;
            polyPlayPause = new Polygon();
            rectAPlayPause = new Rectangle();
            rectBPlayPause = new Rectangle();

            ellForward = new Ellipse();
            ellForward.MouseEnter += ellForward_MouseEnter;
            ellForward.MouseLeave += ellForward_MouseLeave;
            ellForward.PreviewMouseUp += ellForward_PreviewMouseUp;
            ellForward.PreviewMouseDown += ellForward_PreviewMouseDown;
            polyForward = new Polygon();
            rectForward = new Rectangle();

            lblDBNameLooper = new Label();
            lblLooperTime = new Label();

            // Data area
            DataGrid = new Grid();
            DataGrid.AddHandler(DragDrop.DropEvent, new DragEventHandler(DataGrid_Drop));
            DataGrid.LayoutUpdated += DataGrid_LayoutUpdated;

            UserLayoutGrid = new Grid();
            UserLayoutGrid.PreviewMouseMove += UserLayoutGrid_PreviewMouseMove;
            UserLayoutGrid.PreviewMouseDown += UserLayoutGrid_PreviewMouseDown;
            UserLayoutGrid.PreviewMouseUp += UserLayoutGrid_PreviewMouseUp;
            UserLayoutGrid.MouseLeave += UserLayoutGrid_MouseLeave;

            // Solar plot
            SolarToolGrid = new Grid();
            SolarB = new Rectangle();
            SolarR = new Rectangle();
            lblSAm6 = new Label();
            lblSAm5 = new Label();
            lblSAm4 = new Label();
            lblSAm3 = new Label();
            lblSAm2 = new Label();
            lblSAm1 = new Label();
            lblSA_0 = new Label();
            lblSAp1 = new Label();
            lblSAp2 = new Label();
            lblSAp3 = new Label();
            lblSAp4 = new Label();
            lblSAp5 = new Label();
            lblSAp6 = new Label();
            lblPwrm0 = new Label();
            lblPwrm1 = new Label();
            lblPwrm2 = new Label();
            lblPwrm3 = new Label();
            lblPwrm4 = new Label();
            lblPwrm5 = new Label();
            lblPwrm6 = new Label();
            lblPwrm7 = new Label();
            lblPwrm8 = new Label();
            lblPwrm9 = new Label();
            lblPwrm10 = new Label();
            lblPwrm11 = new Label();
            lblPwrm12 = new Label();

            // Title bar
            var titleBarRect = new Rectangle();
            titleBarRect.MouseDown += MainMenu_MouseDown;
            titleBarRect.PreviewMouseLeftButtonUp += MainMenu_MouseUp;
            titleBarRect.MouseMove += MainMenu_MouseMove;

            MinimizeRect = new Rectangle();
            MinimizeRect.MouseEnter += MinimizeRect_MouseEnter;
            MinimizeRect.MouseLeave += MinimizeRect_MouseLeave;
            MinimizeRect.PreviewMouseUp += MinimizeRect_PreviewMouseUp;
            MinimizePoly = new Polyline();

            MaximizeRect = new Rectangle();
            MaximizeRect.MouseEnter += MaximizeRect_MouseEnter;
            MaximizeRect.MouseLeave += MaximizeRect_MouseLeave;
            MaximizeRect.PreviewMouseUp += MaximizeRect_PreviewMouseUp;
            MaximRA = new Rectangle();
            MaximRB = new Rectangle();
            MaximRC = new Rectangle();

            Xr = new Rectangle();
            Xr.MouseEnter += Xr_MouseEnter;
            Xr.MouseLeave += Xr_MouseLeave;
            Xr.PreviewMouseUp += Xr_PreviewMouseUp;
            Xr.PreviewMouseDown += Xr_PreviewMouseDown;
            Xa = new Polyline();
            Xb = new Polyline();

            // Main menu
            MainMenu = new Menu();
            MainMenu.MouseDown += MainMenu_MouseDown;
            MainMenu.MouseUp += MainMenu_MouseUp;
            MainMenu.MouseMove += MainMenu_MouseMove;

            var fileMenuLabel = new Label();
            fileMenuLabel.PreviewMouseUp += Menu_PreviewMouseUp;
            var kmzTrackImportMenuItem = new MenuItem();
            kmzTrackImportMenuItem.Click += KMZTrackImport_Click;
            AppDataMenuItem = new MenuItem();
            AppDataMenuItem.PreviewMouseUp += AppDataMenuItem_PreviewMouseUp;
            ExportLoopMenuItem = new MenuItem();
            ExportVideoLoopMenuItem = new MenuItem();
            ExportVideoLoopMenuItem.PreviewMouseUp += ExportLoopMenuItem_PreviewMouseUp;
            ExportScreenshotLoopMenuItem = new MenuItem();
            ExportScreenshotLoopMenuItem.PreviewMouseUp += ExportScreenshotLoopMenuItem_PreviewMouseUp;
            SaveScreenshotMenuItem = new MenuItem();
            SaveScreenshotMenuItem.PreviewMouseUp += SaveScreenshotMenuItem_PreviewMouseUp;
            StreamingSettingsMenuItem = new MenuItem();
            StreamingSettingsMenuItem.PreviewMouseUp += StreamingSettingsMenuItem_PreviewMouseUp;
            ExitMenu = new MenuItem();
            ExitMenu.PreviewMouseUp += ExitMenu_PreviewMouseUp;

            var viewMenuLabel = new Label();
            viewMenuLabel.PreviewMouseUp += View_PreviewMouseUp;
            AssignViewportsMenuItem = new MenuItem();
            MouseIndicatorMenuItem = new MenuItem();
            MouseIndicatorMenuItem.PreviewMouseUp += MouseIndicatorMenuItem_PreviewMouseUp;
            DataInspectorMenuItem = new MenuItem();
            DataInspectorMenuItem.PreviewMouseUp += DataInspectorMenuItem_PreviewMouseUp;
            SaveViewMenuItem = new MenuItem();
            RecallViewMenuItem = new MenuItem();
            SetStartupLocationMenuItem = new MenuItem();

            var dataMenuLabel = new Label();
            dataMenuLabel.PreviewMouseUp += Data_PreviewMouseUp;
            DataMenu = new ContextMenu();
            CreateDataSeriesMenuItem = new MenuItem();
            mi_PeruseDORADE = new MenuItem();
            mi_PeruseDORADE.PreviewMouseDown += mi_PeruseDORADE_Click;
            ManageDataSeriesMenuItem = new MenuItem();
            SelectDataBindingMenuItem = new MenuItem();
            AttachDataBindingMenuItem = new MenuItem();
            BindMosaicMenuItem = new MenuItem();

            var toolsMenuLabel = new Label();
            toolsMenuLabel.PreviewMouseUp += Tools_PreviewMouseUp;
            miALPACASAnnotations = new MenuItem();
            miALPACASAnnotations.PreviewMouseUp += miALPACASAnnotations_PreviewMouseUp;
            BoundsToolMenuItem = new MenuItem();
            BoundsToolMenuItem.PreviewMouseUp += ToolMenuItem_PreviewMouseUp;
            GriddingToolMenuItem = new MenuItem();
            GriddingToolMenuItem.PreviewMouseUp += ToolMenuItem_PreviewMouseUp;
            DualDopplerToolMenuItem = new MenuItem();
            DualDopplerToolMenuItem.PreviewMouseUp += ToolMenuItem_PreviewMouseUp;
            AxisymmetricMenuItem = new MenuItem();
            AxisymmetricMenuItem.PreviewMouseUp += ToolMenuItem_PreviewMouseUp;
            SolarAlignmentMenuItem = new MenuItem();
            SolarAlignmentMenuItem.PreviewMouseUp += ToolMenuItem_PreviewMouseUp;
            DeployInstrumentsMenuItem = new MenuItem();
            DeployInstrumentsMenuItem.PreviewMouseUp += ToolMenuItem_PreviewMouseUp;
            MeasureMenuItem = new MenuItem();
            MeasureMenuItem.PreviewMouseUp += ToolMenuItem_PreviewMouseUp;
            RGBProductMenuItem = new MenuItem();
            RGBProductMenuItem.PreviewMouseUp += ToolMenuItem_PreviewMouseUp;

            lbPanels = new Label();
            lbPanels.PreviewMouseUp += Menu_PreviewMouseUp;
            var panelsContextMenu = new ContextMenu();
            panelsContextMenu.IsVisibleChanged += ContextMenu_IsVisibleChanged;
            for (int i = 0; i < 11; i++)
            {
                var panelMenuItem = new MenuItem();
                panelMenuItem.PreviewMouseUp += Panels_PreviewMouseUp;
            }
            miCustomFrameLayouts = new MenuItem();
            var defineFrameLayoutMenuItem = new MenuItem();
            defineFrameLayoutMenuItem.PreviewMouseUp += DefineFrameLayout_PreviewMouseUp;

            var gisMenuLabel = new Label();
            gisMenuLabel.PreviewMouseUp += GISMenu_PreviewMouseUp;
            GISDropdown = new ContextMenu();

            OperationsMenuItem = new Label();
            OperationsMenuItem.PreviewMouseUp += Operations_PreviewMouseUp;
            OperationsContextMenu = new ContextMenu();
            miALPACAS_SignIn = new MenuItem();
            miALPACAS_SignIn.PreviewMouseUp += miALPACASSignIn_PreviewMouseUp;
            miALPACAS_AssetTracking = new MenuItem();
            miALPACAS_Settings = new MenuItem();
            miALPACAS_UseShortLabels = new MenuItem();
            miALPACAS_UseShortLabels.Click += miALPACAS_SettingBool_Click;
            miALPACAS_AutoDownloadDeployments = new MenuItem();
            miALPACAS_AutoDownloadDeployments.Click += miALPACAS_SettingBool_Click;
            miALPACAS_AutoDownloadAnnotations = new MenuItem();
            miALPACAS_AutoDownloadAnnotations.Click += miALPACAS_SettingBool_Click;
            miALPACAS_PositionBreadCrumbs = new MenuItem();
            miALPACAS_PositionBreadCrumbs.Click += miALPACAS_SettingBool_Click;
            miALPACAS_BlinkAssets = new MenuItem();
            miALPACAS_BlinkAssets.Click += miALPACAS_SettingBool_Click;
            miALPACAS_ShowChat = new MenuItem();
            var showChatMenuItem = new MenuItem();
            showChatMenuItem.PreviewMouseUp += miALPACASShowChat_PreviewMouseUp;
            miDockChat = new MenuItem();
            miALPACAS_User = new MenuItem();
            miALPACAS_SignOut = new MenuItem();
            miALPACAS_SignOut.PreviewMouseUp += miALPACASSignOut_PreviewMouseUp;
            SetupDeploymentMenuItem = new MenuItem();
            SetupDeploymentMenuItem.PreviewMouseUp += SetupDeploymentMenuItem_PreviewMouseUp;
            miDeplRadars = new MenuItem();
            miDeplRadars.PreviewMouseUp += DeploymentOverlay_PreviewMouseUp;
            miDeplDuals = new MenuItem();
            miDeplDuals.PreviewMouseUp += DeploymentOverlay_PreviewMouseUp;
            miDeplMesonets = new MenuItem();
            miDeplMesonets.PreviewMouseUp += DeploymentOverlay_PreviewMouseUp;
            miDeplNonmesonets = new MenuItem();
            miDeplNonmesonets.PreviewMouseUp += DeploymentOverlay_PreviewMouseUp;
            miDeplDeployableMesonet = new MenuItem();
            miDeplDeployableMesonet.PreviewMouseUp += DeploymentOverlay_PreviewMouseUp;

            miPollLSR = new MenuItem();
            miPollLSR.Checked += miPollLSR_CheckChanged;
            miPollLSR.Unchecked += miPollLSR_CheckChanged;
            miLSRShowTorn = new MenuItem();
            miLSRShowTorn.Checked += miLSRShowHide_CheckChanged;
            miLSRShowTorn.Unchecked += miLSRShowHide_CheckChanged;
            miLSRShowHail = new MenuItem();
            miLSRShowHail.Checked += miLSRShowHide_CheckChanged;
            miLSRShowHail.Unchecked += miLSRShowHide_CheckChanged;
            miLSRShowWind = new MenuItem();
            miLSRShowWind.Checked += miLSRShowHide_CheckChanged;
            miLSRShowWind.Unchecked += miLSRShowHide_CheckChanged;
            miLSRShowFlood = new MenuItem();
            miLSRShowFlood.Checked += miLSRShowHide_CheckChanged;
            miLSRShowFlood.Unchecked += miLSRShowHide_CheckChanged;

            miPollWW = new MenuItem();
            miPollWW.Checked += miPollWW_CheckChanged;
            miPollWW.Unchecked += miPollWW_CheckChanged;
            miWWShowTornadoWatch = new MenuItem();
            miWWShowTornadoWatch.Checked += miWWShowShowHide_Checked;
            miWWShowTornadoWatch.Unchecked += miWWShowShowHide_Checked;
            miWWShowSvrTstmWatch = new MenuItem();
            miWWShowSvrTstmWatch.Checked += miWWShowShowHide_Checked;
            miWWShowSvrTstmWatch.Unchecked += miWWShowShowHide_Checked;
            miWWShowTornadoWarning = new MenuItem();
            miWWShowTornadoWarning.Checked += miWWShowShowHide_Checked;
            miWWShowTornadoWarning.Unchecked += miWWShowShowHide_Checked;
            miWWShowSvrTstmWarning = new MenuItem();
            miWWShowSvrTstmWarning.Checked += miWWShowShowHide_Checked;
            miWWShowSvrTstmWarning.Unchecked += miWWShowShowHide_Checked;
            miWWShowFlFloodWarning = new MenuItem();
            miWWShowFlFloodWarning.Checked += miWWShowShowHide_Checked;
            miWWShowFlFloodWarning.Unchecked += miWWShowShowHide_Checked;

            miPollSparv = new MenuItem();
            miPollSparv.Checked += miPollSparv_Checked;
            miPollSparv.Unchecked += miPollSparv_Checked;
            miSparvShowBalloon = new MenuItem();
            miSparvShowBalloon.Checked += miSparvShowBalloon_CheckChanged;
            miSparvShowBalloon.Unchecked += miSparvShowBalloon_CheckChanged;
            miSparvShowTrail = new MenuItem();
            miSparvShowTrail.Checked += miSparvShowTrail_Checked;
            miSparvShowTrail.Unchecked += miSparvShowTrail_Checked;

            var settingsMenuLabel = new Label();
            settingsMenuLabel.PreviewMouseUp += Menu_PreviewMouseUp;
            var settingsContextMenu = new ContextMenu();
            settingsContextMenu.IsVisibleChanged += ContextMenu_IsVisibleChanged;
            var generalSettingsMenuItem = new MenuItem();
            generalSettingsMenuItem.PreviewMouseUp += GeneralSettings_PreviewMouseUp;
            var colorPaletteSettingsMenuItem = new MenuItem();
            colorPaletteSettingsMenuItem.PreviewMouseUp += ColorPaletteSettings_PreviewMouseUp;
            CoprocessorMenuItem = new MenuItem();
            CoprocessorMenuItem.PreviewMouseUp += CoprocessorMenuItem_PreviewMouseUp;
            ConsoleMenuItem = new MenuItem();
            ConsoleMenuItem.PreviewMouseUp += ConsoleMenuItem_PreviewMouseUp;

            lblBuild = new Label();

            // Upper right tabs
            TabGrid = new Grid();
            tabsUpperRight = new TabControl();

            tbpMetadata = new TabItem();
            LblRadar = new Label();
            LblScanType = new Label();
            LblNyquist = new Label();
            LblFreq = new Label();
            LblUnambRange = new Label();
            LblRadarAlt = new Label();
            LblRadarLat = new Label();
            LblRadarLon = new Label();
            LblVolumeTime = new Label();
            LblSweepTime = new Label();
            LblBeamTime = new Label();
            LblLblAzimuth = new Label();
            LblAzimuth = new Label();
            LblLblRay = new Label();
            LblRay = new Label();
            LblLblRange = new Label();
            LblRange = new Label();
            LblLblGate = new Label();
            LblGate = new Label();
            LblLblARL = new Label();
            LblARL = new Label();
            LblLblSweep = new Label();
            LblSweep = new Label();
            LblLblASL = new Label();
            LblASL = new Label();
            LblLblCut = new Label();
            LblCut = new Label();
            LblLblTilt = new Label();
            LblTilt = new Label();
            LblLblCorrTilt = new Label();
            LblCorrTilt = new Label();
            LblLblValue = new Label();
            LblValue = new Label();

            tabPerusal = new TabItem();
            lblPerusalBinding = new Label();
            lbPerusal = new ListBox();
            lbPerusal.SelectionChanged += lbPerusal_SelectionChanged;

            tabIQ = new TabItem();
            IQTabGrid = new Grid();
            PulseBG = new Rectangle();
            btnConnectIQ = new Button();
            btnConnectIQ.Click += btnConnectIQ_Click;
            lblPacketRate = new Label();
            lblBitrate = new Label();
            lblPulseSeqn = new Label();
            lblAzimuth = new Label();
            lblElevation = new Label();
            lblTSScan = new Label();
            lblTSRange = new Label();
            lblTSNyquist = new Label();
            lblTSPRT = new Label();
            lblTSGates = new Label();
            lblTSGateSize = new Label();
            lblTSLowFreq = new Label();
            lblTSHighFreq = new Label();
            lblTSTime = new Label();
            lblTSPacketTime = new Label();
            lblTSLatLon = new Label();
            lblTSAltitude = new Label();

            tabHeading = new TabItem();
            HeadingTabGrid = new Grid();
            NavBG = new Rectangle();
            lblNMEA_CompassHeading = new Label();
            lblNMEA_GPSBearing = new Label();
            lblNMEA_Speed = new Label();
            lblNMEA_Latitude = new Label();
            lblNMEA_Longitude = new Label();
            ckbDeployment = new RadioButton();
            ckbDeployment.Checked += GeoreferenceType_Checked;
            ckbUseGPSBearing = new RadioButton();
            ckbUseGPSBearing.Checked += GeoreferenceType_Checked;
            ckbUseCompassHeading = new RadioButton();
            ckbUseCompassHeading.Checked += GeoreferenceType_Checked;
            ckbUseManualHeading = new RadioButton();
            ckbUseManualHeading.Checked += GeoreferenceType_Checked;
            txtManualHeading = new TextBox();
            txtManualHeading.TextChanged += txtManualHeading_TextChanged;
            ckbUseManualLatLon = new CheckBox();
            txtManualLatitude = new TextBox();
            txtManualLongitude = new TextBox();
            txtManualAltitude = new TextBox();
            btnConnectNMEA = new Button();
            btnConnectNMEA.Click += btnConnectNMEA_Click;

            tbpCreateLayout = new TabItem();
            txtLayoutName = new TextBox();
            txtLayoutName.TextChanged += txtLayoutName_TextChanged;
            txtLayoutName.GotKeyboardFocus += txtLayoutName_GotKeyboardFocus;
            txtLayoutName.LostKeyboardFocus += txtLayoutName_LostKeyboardFocus;
            lblLayoutNameError = new Label();
            btnRemoveRenderSurface = new Button();
            btnRemoveRenderSurface.Click += btnRemoveRenderSurface_Click;
            btnSaveLayout = new Button();
            btnSaveLayout.Click += btnSaveLayout_Click;
            btnClearLayout = new Button();
            btnClearLayout.Click += btnClearLayout_Click;
            lbSavedLayouts = new ListBox();
            btnLayoutUp = new Button();
            btnLayoutUp.Click += btnLayoutUp_Click;
            btnLayoutDown = new Button();
            btnLayoutDown.Click += btnLayoutDown_Click;
            btnLayoutDelete = new Button();
            btnLayoutDelete.Click += btnLayoutDelete_Click;
            btnLayoutDone = new Button();
            btnLayoutDone.Click += btnLayoutDone_Click;

            tabGPS = new TabItem();
            GPSTabGrid = new Grid();
            lblGPS_GPSFix = new Label();
            lblGPS_HDOP = new Label();
            lblGPS_VDOP = new Label();
            lblGPS_PDOP = new Label();
            lblGPS_Satellites = new Label();
            lblGPS_GPSBearing = new Label();
            lblGPS_Speed = new Label();
            lblGPS_Latitude = new Label();
            lblGPS_Longitude = new Label();
            lblGPS_Altitude = new Label();
            btnConnectGPS = new Button();
            btnConnectGPS.Click += btnConnectGPS_Click;

            // Tool tabs
            ToolTabs = new TabControl();
            ToolTabs.SelectionChanged += ToolTabs_SelectionChanged;

            tabBounds = new TabItem();
            cbBoundingBoxes = new ComboBox();
            cbBoundingBoxes.SelectionChanged += cbBoundingBoxes_SelectionChanged;
            txtBoundingBoxName = new TextBox();
            txtBoundingBoxName.TextChanged += txtBoundingBoxName_TextChanged;
            txtBoundingBoxOriginLatitude = new TextBox();
            txtBoundingBoxOriginLatitude.TextChanged += BoundingBoxParameters_TextChanged;
            txtBoundingBoxOriginLongitude = new TextBox();
            txtBoundingBoxOriginLongitude.TextChanged += BoundingBoxParameters_TextChanged;
            txtBoundingBoxWidth = new TextBox();
            txtBoundingBoxWidth.TextChanged += BoundingBoxParameters_TextChanged;
            txtBoundingBoxHeight = new TextBox();
            txtBoundingBoxHeight.TextChanged += BoundingBoxParameters_TextChanged;
            btnDeleteBounds = new Button();
            btnDeleteBounds.Click += btnDeleteBounds_Click;

            tabDualDopplerDataSources = new TabItem();
            cbDDPrimaryDB = new ComboBox();
            cbDDPrimaryDB.PreviewMouseDown += cbDDPrimaryDB_PreviewMouseDown;
            cbDDPrimaryDB.SelectionChanged += cbDDPrimaryDB_SelectionChanged;
            rbDDPrimaryDBAutomatic = new RadioButton();
            rbDDPrimaryDBAutomatic.Checked += rbDDPrimaryDBAutomatic_Checked;
            rbDDPrimaryDBAutomatic.Unchecked += rbDDPrimaryDBAutomatic_Checked;
            rbDDPrimaryDBManual = new RadioButton();
            btnDDPrimaryDBSelectData = new Button();
            lblDDPrimaryDBSelectedData = new Label();
            lblDDPrimaryDBDataStart = new Label();
            lblDDPrimaryDBDataDuration = new Label();
            cbDDSecondaryDB = new ComboBox();
            cbDDSecondaryDB.PreviewMouseDown += cbDDSecondaryDB_PreviewMouseDown;
            cbDDSecondaryDB.SelectionChanged += cbDDSecondaryDB_SelectionChanged;
            rbDDSecondaryDBAutomatic = new RadioButton();
            rbDDSecondaryDBManual = new RadioButton();
            btnDDSecondaryDBSelectData = new Button();
            lblDDSecondaryDBSelectedData = new Label();
            lblDDSecondaryDBDataStart = new Label();
            lblDDSecondaryDBDataDuration = new Label();

            tabGridParameters = new TabItem();
            cbGriddingBoundingBox = new ComboBox();
            cbGriddingBoundingBox.SelectionChanged += cbGriddingBoundingBox_SelectionChanged;
            txtGriddingCellSize = new TextBox();
            txtGriddingCellSize.TextChanged += GriddingParameters_TextChanged;
            txtGriddingLayerCount = new TextBox();
            txtGriddingLayerCount.TextChanged += GriddingParameters_TextChanged;
            txtGriddingLayerSpacing = new TextBox();
            txtGriddingLayerSpacing.TextChanged += GriddingParameters_TextChanged;
            txtGriddingCoarseness = new TextBox();
            txtGriddingCoarseness.TextChanged += GriddingParameters_TextChanged;
            txtGriddingPasses = new TextBox();
            txtGriddingPasses.TextChanged += GriddingParameters_TextChanged;
            txtGriddingCutoffRadius = new TextBox();
            txtGriddingCutoffRadius.TextChanged += GriddingParameters_TextChanged;
            txtGriddingLowestLayer = new TextBox();
            txtGriddingLowestLayer.TextChanged += GriddingParameters_TextChanged;
            txtGriddingU = new TextBox();
            txtGriddingU.TextChanged += GriddingParameters_TextChanged;
            txtGriddingV = new TextBox();
            txtGriddingV.TextChanged += GriddingParameters_TextChanged;
            txtGriddingSmoothingParameter = new TextBox();
            txtGriddingSmoothingParameter.TextChanged += GriddingParameters_TextChanged;
            txtGriddingConvergenceParameter = new TextBox();
            txtGriddingConvergenceParameter.TextChanged += GriddingParameters_TextChanged;
            txtGriddingVelocity = new TextBox();
            txtGriddingVelocity.TextChanged += GriddingParameters_TextChanged;
            ckbIgnoreZ = new CheckBox();
            ckbIgnoreZ.Checked += ckbIgnoreZ_Checked;
            ckbIgnoreZ.Unchecked += ckbIgnoreZ_Checked;
            btnExecuteGridding = new Button();
            btnExecuteGridding.Click += btnExecuteGridding_Click;
            ckbGriddingCoverageMask = new CheckBox();
            ckbGriddingCoverageMask.Checked += ckbGriddingCoverageMask_Checked;
            ckbGriddingCoverageMask.Unchecked += ckbGriddingCoverageMask_Checked;
            txtGriddingMaskBelow = new TextBox();
            txtGriddingMaskBelow.TextChanged += GriddingParameters_TextChanged;
            txtGriddingMaskAbove = new TextBox();
            txtGriddingMaskAbove.TextChanged += GriddingParameters_TextChanged;
            txtGriddingMaskRayGap = new TextBox();
            txtGriddingMaskRayGap.TextChanged += GriddingParameters_TextChanged;
            txtGriddingMaskBeyond = new TextBox();
            txtGriddingMaskBeyond.TextChanged += GriddingParameters_TextChanged;

            tabDualDopplerSynthesis = new TabItem();
            txtDDMinBeamCrossing = new TextBox();
            txtDDMinBeamCrossing.TextChanged += SynthesisParameters_TextChanged;
            txtDDMaxElevation = new TextBox();
            txtDDMaxElevation.TextChanged += SynthesisParameters_TextChanged;
            btnDDLaunch = new Button();
            btnDDLaunch.Click += btnDDLaunch_Click;

            tabAxisymData = new TabItem();

            tabGriddingDataSource = new TabItem();
            cbGriddingDB = new ComboBox();
            cbGriddingDB.PreviewMouseDown += cbGriddingDB_PreviewMouseDown;
            cbGriddingDB.SelectionChanged += cbGriddingDB_SelectionChanged;
            rbGriddingAutomatic = new RadioButton();
            rbGriddingManual = new RadioButton();
            btnGriddingSelectData = new Button();
            lblGriddingSelectedData = new Label();
            lblGriddingDataStartTime = new Label();
            lblGriddingDataDuration = new Label();

            tabAnnotationDeployment = new TabItem();
            btnCreateRadar = new Button();
            btnCreateRadar.Click += btnCreateRadar_Click;
            btnCreateMesonet = new Button();
            btnCreateMesonet.Click += btnCreateMesonet_Click;
            btnCreateNonmesonet = new Button();
            btnCreateNonmesonet.Click += btnCreateNonmesonet_Click;
            btnCreatePod = new Button();
            btnCreatePod.Click += btnCreatePod_Click;
            btnRemoveRadar = new Button();
            btnRemoveRadar.Click += btnRemoveRadar_Click;
            btnRemoveMesonet = new Button();
            btnRemoveMesonet.Click += btnRemoveMesonet_Click;
            btnRemoveNonmesonet = new Button();
            btnRemoveNonmesonet.Click += btnRemoveNonmesonet_Click;
            btnRemovePod = new Button();
            btnRemovePod.Click += btnRemovePod_Click;
            cmbAnnotationALPACASGroup = new ComboBox();
            btnClearDeployment = new Button();
            btnClearDeployment.Click += btnClearDeployment_Click;
            btnDeploymentSetup = new Button();
            btnDeploymentSetup.Click += btnDeploymentSetup_Click;

            tabAnnotationAnotation = new TabItem();
            btnCreateScribble = new Button();
            btnCreateScribble.Click += btnCreateScribble_Click;
            btnCreatePolygon = new Button();
            btnCreatePolygon.Click += btnCreatePolygon_Click;
            btnCreatePolyline = new Button();
            btnCreatePolyline.Click += btnCreatePolyline_Click;
            btnCreateIcon = new Button();
            btnCreateIcon.Click += btnCreateIcon_Click;
            btnCreateLabel = new Button();
            btnCreateLabel.Click += btnCreateLabel_Click;
            btnCreateAlert = new Button();
            btnCreateAlert.Click += btnCreateAlert_Click;
            btnRemoveLast = new Button();
            btnRemoveLast.Click += btnRemoveLast_Click;
            btnRemoveAll = new Button();
            btnRemoveAll.Click += btnRemoveAll_Click;
            cmbAnnotationFG = new ComboBox();
            cmbAnnotationFG.SelectionChanged += cmbAnnotationFG_SelectionChanged;
            cmbAnnotationBG = new ComboBox();
            cmbAnnotationBG.SelectionChanged += cmbAnnotationBG_SelectionChanged;
            txtThickness = new TextBox();
            txtThickness.TextChanged += txtThickness_TextChanged;
            rbThicknessPoint = new RadioButton();
            rbThicknessMeters = new RadioButton();
            txtAnnotationName = new TextBox();
            btnSendAnnotation = new Button();
            btnSendAnnotation.Click += btnSendAnnotation_Click;

            tabAnnotationHistory = new TabItem();
            lbAnnotationHistory = new ListBox();
            btnDeleteAnnotation = new Button();
            btnDeleteAnnotation.Click += btnDeleteAnnotation_Click;

            tabRGBRadarConfig = new TabItem();

            tabSolar = new TabItem();
            ckbEnableSolar = new CheckBox();
            ckbEnableSolar.Checked += ckbEnableSolar_Checked;
            ckbEnableSolar.Unchecked += ckbEnableSolar_Checked;
            ckbShowSolarPlot = new CheckBox();
            ckbShowSolarPlot.Checked += ckbShowSolarPlot_Checked;
            ckbShowSolarPlot.Unchecked += ckbShowSolarPlot_Checked;
            txtSolarLat = new TextBox();
            txtSolarLat.TextChanged += Solar_LatLon_TextChanged;
            txtSolarLon = new TextBox();
            txtSolarLon.TextChanged += Solar_LatLon_TextChanged;
            lblSolarAz = new Label();
            lblSolarEl = new Label();
            lblPower0 = new Label();
            lblPower1 = new Label();
            lblSolarWindowCenter = new Label();
            sldAzCenter = new Slider();
            sldAzCenter.ValueChanged += sldAzCenter_ValueChanged;
            lblSolarWindowWidth = new Label();
            sldAzWindow = new Slider();
            sldAzWindow.ValueChanged += sldAzWindow_ValueChanged;
            lblSolarPowerMin = new Label();
            sldSolarPowerMin = new Slider();
            sldSolarPowerMin.ValueChanged += sldSolarPowerMin_ValueChanged;
            lblSolarPowerMax = new Label();
            sldSolarPowerMax = new Slider();
            sldSolarPowerMax.ValueChanged += sldSolarPowerMax_ValueChanged;

            tabSolarDetect = new TabItem();
            lblSolarDetection = new Label();
            sldSolarDetection = new Slider();
            sldSolarDetection.ValueChanged += sldSolarDetection_ValueChanged;
            lblSolarDetectionPeak = new Label();
            sldSolarDetectionPeak = new Slider();
            sldSolarDetectionPeak.ValueChanged += sldSolarDetectionPeak_ValueChanged;
            btnResetSolar = new Button();
            btnResetSolar.Click += btnResetSolar_Click;
            lblSolarStatus = new Label();
            lblSolarDetectionTime = new Label();
            lblSolarDetectionAzimuth = new Label();
            lblSolarActualAzimuth = new Label();
            lblSolarAzimuthOffset = new Label();
            lblSolarHeading = new Label();
            btnSendSolar = new Button();
            btnSendSolar.Click += btnSendSolar_Click;

            tabInstrumentDeploy = new TabItem();
            btnDeployInstrument = new Button();
            btnDeployInstrument.Click += btnDeployInstrument_Click;
            lblDeployInstrumentGNSSStatus = new Label();
            lblClosestInstrument = new Label();
            lbRetrieveInstrument = new ListBox();
            lbRetrieveInstrument.SelectionChanged += lbRetrieveInstrument_SelectionChanged;
            btnRetrieveInstrument = new Button();
            btnRetrieveInstrument.Click += btnRetrieveInstrument_Click;
            cmbDeployInstrumentsALPACAS = new ComboBox();

            tabLiveDataSource = new TabItem();

            // Status bar
            StatusLabel = new Label();
            DecompressRectangle = new Rectangle();
            DecompressLabel = new Label();
            FileQueueRectangle = new Rectangle();
            FileQueueLabel = new Label();
            SweepQueueRectangle = new Rectangle();
            SweepQueueLabel = new Label();
            ALPACASQueueRectangle = new Rectangle();
            ALPACASQueueLabel = new Label();
            lblOSMRoadName = new Label();
            LblCoordinates = new Label();
            LblAngle = new Label();

            txtDummyFocus = new TextBox();
            txtDummyFocus.TextChanged += txtDummyFocus_TextChanged;
        }
    }
}
