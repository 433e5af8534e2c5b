/*
 * Manages imported shapefile packages in a WPF window. An import copies a .shp and its sibling
 * files into a GPK.SHP.<name>.zip archive in the GIS folder, along with precomputed integer
 * vertex, index, triangle and bounds streams, metadata and an MD5 entry; a rescan then reloads
 * every package's metadata into Geographer.ShapefilePackages. The selection tools read one
 * package's DBF and shapefile into CurrentTable and CurrentShapefile on worker threads, build
 * SelectedRows from attribute comparisons, and extract them as a named feature layer written back
 * into the same archive. The style editor and the tree that orders GIS layers, shapefiles, feature
 * layers and the {Data} slot write into shared Geographer metadata and call TriggerSave, which
 * debounces a single background save. Long jobs run off the UI thread and come back through
 * Dispatcher.Invoke, with LockInterface and UnlockInterface bracketing each one.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Linq;
using System.Globalization;
using System.Timers;
using System.Threading;

using Microsoft.Win32;

using GURU2.Data.Metadata;
using GURU2.Utilities;
using GURU2.GIS;
using GURU2.Rendering;

using GURU.Core.Threading;

using TriangleNet.Geometry;
using TriangleNet.Meshing;

namespace GURU2 {
    public partial class ShapefileWindow : Window {
        /// <summary>
        /// Preview dialog created once in the constructor and reused: DoPreviewValues refills it
        /// with Update before every ShowDialog instead of building a new window.
        /// </summary>
        PreviewValuesWindow pvw;

        /// <summary>
        /// Scale from source coordinates to stored integers: 4294967296 / 360 ≈ 11930464.71, so a
        /// span of 360 input units covers the 2^32 values of a 32-bit int. X is multiplied by this
        /// factor and Y by twice it, so X = 1.0 is stored as (int)11930464.71 = 11930464.
        /// btnCreateLabels_Click divides by the same factors to recover coordinates, so both sides
        /// must change together.
        /// </summary>
        private const double PLAYFIELD_ZOOMOUT2 = 4294967296d / 360d;

        #region Data ops
        /// <summary>
        /// Busy-indicator dots built by CreateEllipses. They are visible only while the interface
        /// is locked and are repositioned on each timer tick by UpdateEllipsePositions.
        /// </summary>
        Ellipse[] ellipses;

        /// <summary>
        /// Ticks every 30 ms on a thread-pool thread while LockInterface has started it; the
        /// handler forwards each tick to the UI thread because the dots are UI objects.
        /// </summary>
        System.Timers.Timer EllipseTimer = new System.Timers.Timer(30d);
        /// <summary>
        /// Current rotation of the dot ring in radians; UpdateEllipsePositions adds a fixed step
        /// per tick and subtracts 2π once it passes 2π.
        /// </summary>
        double BaseAngle;
        /// <summary>
        /// Index of the dot drawn fully opaque. It drops by one on each tick and wraps to the last
        /// index, so the dark head of the fade moves from dot to dot.
        /// </summary>
        int BaseDot;

        /// <summary>
        /// True only while the constructor runs DoCacheUpdate, so the package names being read are
        /// echoed on the splash screen during startup and not during later rescans.
        /// </summary>
        bool SplashOutput = false;

        /// <summary>
        /// Path chosen in the browse dialog. An empty string means nothing is pending, and
        /// ImportFinishedCallback resets it to empty after both success and failure.
        /// </summary>
        string PathToImport = "";
        Wrapper<bool> ThreadKill = new Wrapper<bool>();
        /// <summary>
        /// Kill flag passed by reference to ThreadManager.LaunchThread when BeginCacheUpdate starts
        /// a rescan.
        /// </summary>
        private Wrapper<bool> CacheThreadKill = new Wrapper<bool>();

        private List<CheckBox> SHPCheckboxes = new List<CheckBox>();
        private List<ListViewItem> SHPListViewItems = new List<ListViewItem>();
        /// <summary>
        /// Index into lbShapefiles. Populate fills that list in the order of
        /// Geographer.ShapefilePackages, so the same number is used as an index into that list for
        /// display and deletion; -1 means nothing is selected.
        /// </summary>
        private int SelectedItem = -1;

        /// <summary>
        /// Index of the package chosen in cbShapefiles, which shares the
        /// Geographer.ShapefilePackages order. -1 means none. DoCacheUpdate resets it to 0, and
        /// every selection, extraction and style handler below reads it.
        /// </summary>
        private int SelectedShapefilePK = -1;
        /// <summary>
        /// Shapefile read from the selected package by CacheDBF. It is set to null whenever the
        /// package selection changes, so the next CacheDBF reloads it. Its Features list is indexed
        /// by DBFRow.ID throughout this class.
        /// </summary>
        Shapefile CurrentShapefile = null;
        /// Using a class-level instance of the DBF table should greatly reduce memory overhead.
        /// However, I am unsure how it will affect performance, given that we are updating shapefile
        /// metadata regularly, which means anything with a column name or unique value count will need
        /// to be updated.
        /// ANSWER:
        /// Use of the DBF table is now limited to fewer points in time. THe table will only need to
        /// be accessed at the following times:
        ///     -Changing shapefiles in the dropdown box (requiring repopulation of the field combobox)
        ///     -Preview of unique values
        ///     -Feature extraction
        /// None of these times are affected by the user's inputs into the GUI while the interface is unlocked.
        DBFTable CurrentTable = null;
        /// <summary>
        /// Current record selection. Null means there is no selection ("n/a" in the labels), which
        /// differs from an empty array, the result of a comparison that matched nothing.
        /// </summary>
        DBFRow[] SelectedRows = null;
        /// <summary>
        /// Total vertex count of the selected rows' features, recomputed by GetSelectedVertices
        /// after every change to SelectedRows.
        /// </summary>
        int SelectedVertices = 0;

        /// <summary>
        /// Column index chosen in cbWhereFieldName. It indexes the row Values and the package's
        /// FieldTypes and FieldNames; -1 when no field is chosen.
        /// </summary>
        int SelectedField = -1;

        /// <summary>
        /// Operator chosen in cbLogicalComparison; None when nothing is chosen, which
        /// btnOkDoIt_Click checks before starting a selection.
        /// </summary>
        private LogicalComparison SelectedComparison = LogicalComparison.None;
        /// <summary>
        /// Raw text of txtComparisonValue kept in a field, so ConditionalSelect can read it on its
        /// worker thread without touching the control.
        /// </summary>
        private string LogicalComparisonInput = "";

        /// <summary>
        /// Operators offered in a where-clause. Character fields get only Equal and NotEqual;
        /// numeric fields get all six.
        /// </summary>
        private enum LogicalComparison {
            Equal,
            NotEqual,
            LessThan,
            LessThanEqual,
            GreaterThan,
            GreaterThanEqual,
            None
        }

        /// <summary>
        /// How a new comparison result combines with SelectedRows. The member order must match the
        /// items of cbSelectionOperation, because its SelectedIndex is cast straight to this enum.
        /// </summary>
        private enum SelectionOperation {
            New,
            Add,
            Subtract
        }
        /// <summary>
        /// Starts as New, so the first comparison replaces any selection instead of adding to it.
        /// </summary>
        private SelectionOperation SelectedOperation = SelectionOperation.New;

        /// <summary>
        /// One kill flag per kind of worker; each is passed by reference when
        /// ThreadManager.LaunchThread starts that worker.
        /// </summary>
        private Wrapper<bool> SelectAllThreadKill = new Wrapper<bool>();
        private Wrapper<bool> PreviewKill = new Wrapper<bool>();
        private Wrapper<bool> ConditionalSelectKill = new Wrapper<bool>();
        private Wrapper<bool> InvertThreadKill = new Wrapper<bool>();

        /// <summary>
        /// Layer name typed for extraction, with double quotes removed. It is copied out of the
        /// text box so DoLayerCreation can read it on its worker thread.
        /// </summary>
        string txtNewLayerName = "";
        private Wrapper<bool> LayerCreateKill = new Wrapper<bool>();

        #endregion

        #region Visuals
        private int swatch = 0; /// 0 = FG, 1 = BG, 2 = FILL
        #endregion

        /// <summary>
        /// Index into the selected package's FeatureLayers, chosen in lbExtractedLayers. -1 turns
        /// the style editor off and makes most editor handlers return early.
        /// </summary>
        int SelectedFeatureSet = -1;

        /// <summary>
        /// Milliseconds left before DelayedSave writes. TriggerSave resets it to 2000 under
        /// TimerLocker, and DelayedSave counts it down while DBFPause is clear.
        /// </summary>
        private int SaveTimeout;
        /// <summary>
        /// Set by CacheDBF while it reads a package and a save is pending, which freezes the
        /// DelayedSave countdown. It is volatile because the save thread polls it while other
        /// threads set it.
        /// </summary>
        private volatile bool DBFPause = false;

        /// <summary>
        /// Guards SaveTimeout and the check-then-start of SaveWorker, so two quick calls to
        /// TriggerSave cannot both launch a worker.
        /// </summary>
        object TimerLocker = new object();
        Wrapper<bool> SaveWorkerKill = new Wrapper<bool>();
        /// <summary>
        /// True while the RGBA controls hold a colour that has not yet been applied to the layer.
        /// Apply and Revert are enabled only in that state.
        /// </summary>
        private bool UncommittedChanges = false;

        /// <summary>
        /// The running DelayedSave thread, or null. TriggerSave starts a new one only when this is
        /// null.
        /// </summary>
        private Thread SaveWorker;

        /// <summary>
        /// Delegate shapes used with Dispatcher.Invoke so that worker threads can call the
        /// UI-thread helpers below.
        /// </summary>
        private delegate void VoidDelegate();
        private delegate void IntArgDelegate(int Capacity);
        private delegate void StringArgDelegate(string str);

        /// <summary>
        /// Loading happens in a fixed order. DoCacheUpdate runs synchronously here; its
        /// Dispatcher.Invoke calls run directly because this is already the UI thread. This fills
        /// Geographer.ShapefilePackages before LoadGISSettings and UpdateGISLayers run, and before
        /// the tree is built and geometry refreshed. Splash output is switched on only around this
        /// first scan.
        /// </summary>
        public ShapefileWindow() {
            this.InitializeComponent();
            SplashOutput = true;
            DoCacheUpdate();
            SplashOutput = false;
            
            Geographer.LoadGISSettings();
            Geographer.UpdateGISLayers();
            PopulateGISLayerInterface();
            Geographer.RefreshGeometry(true);
            // Ten dots are created. With AlphaStep = 255 / 10 = 25, their opacities run from 255
            // for the head down to 30 for the tail.
            CreateEllipses(10);
            EllipseTimer.Elapsed += EllipseTimer_Elapsed;

            pvw = new PreviewValuesWindow();
        }

        /// <summary>
        /// Runs on a timer thread, so the dot update is sent to the UI thread, which owns the
        /// Ellipse objects.
        /// </summary>
        private void EllipseTimer_Elapsed(object sender, ElapsedEventArgs e) {
            Dispatcher.Invoke(new VoidDelegate(UpdateEllipsePositions));
        }

        /// <summary>
        /// Adds ct hidden dots to cell (0, 0) of gridCurrentSelection and places them once, so they
        /// already have a position when LockInterface first shows them.
        /// </summary>
        private void CreateEllipses(int ct) {
            ellipses = new Ellipse[ct];
            for (int a = 0; a < ct; a++) {
                Ellipse e = new Ellipse();
                this.gridCurrentSelection.Children.Add(e);
                e.Visibility = Visibility.Hidden;
                e.HorizontalAlignment = HorizontalAlignment.Left;
                e.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(e, 0); Grid.SetRow(e, 0);
                ellipses[a] = e;
            }
            UpdateEllipsePositions();
        }

        /// <summary>
        /// Disables the selection and extraction controls while a worker thread uses the shared
        /// selection fields, then starts the spinner. Each worker started after this call ends with
        /// UnlockInterface through the dispatcher.
        /// </summary>
        private void LockInterface() {
            btnAll.IsEnabled = false;
            btnNone.IsEnabled = false;
            btnInvert.IsEnabled = false;
            btnUnk.IsEnabled = false;
            btnPreviewValues.IsEnabled = false;
            btnOkDoIt.IsEnabled = false;
            btnCreateLayer.IsEnabled = false;
            txtComparisonValue.IsEnabled = false;
            txtExtractedLayerName.IsEnabled = false;

            EllipseTimer.Start();
            for (int a = 0; a < ellipses.Length; a++) {
                ellipses[a].Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Reverses LockInterface. Window_Closing also calls it, so a hidden window reopens with
        /// its controls enabled.
        /// </summary>
        private void UnlockInterface() {
            btnAll.IsEnabled = true;
            btnNone.IsEnabled = true;
            btnInvert.IsEnabled = true;
            btnUnk.IsEnabled = true;
            btnPreviewValues.IsEnabled = true;
            btnOkDoIt.IsEnabled = true;
            btnCreateLayer.IsEnabled = true;
            txtComparisonValue.IsEnabled = true;
            txtExtractedLayerName.IsEnabled = true;

            for (int a = 0; a < ellipses.Length; a++) {
                ellipses[a].Visibility = Visibility.Hidden;
            }
            EllipseTimer.Stop();
        }

        /// <summary>
        /// Advances the spinner one step. Each tick adds 33·2π/60/33.333… ≈ 0.1037 radians to
        /// BaseAngle, and the ring radius R = 15 + 2·sin(BaseAngle) swings between 13 and 17. Dot n
        /// sits at angle n·2π/ct + BaseAngle. Its left margin is 175 − X − 3 and its top margin is
        /// −2Y − 3, so the ring is drawn twice as tall as it is wide.
        /// </summary>
        private void UpdateEllipsePositions() {
            if (ellipses == null || ellipses.Length == 0) return;

            int ct = ellipses.Length;
            int AlphaStep = 255 / ct;

            double angularVelocity = 33d * Math.PI * 2.0d / 60d / 33.333333333333336;
            BaseAngle += angularVelocity;
            if (BaseAngle > Math.PI * 2.0d) BaseAngle -= Math.PI * 2.0d;
            BaseDot--;
            if (BaseDot < 0) BaseDot = ct - 1;
            double RadiansPerEllipse = Math.PI * 2.0d / (double)ct;
            float R = 15 + (float)Math.Sin(BaseAngle) * 2.0f;
            float indicatorRadius = 3.0f;
            for (int n3 = 0; n3 < ct; n3++) {
                Ellipse ell = ellipses[n3];

                ell.HorizontalAlignment = HorizontalAlignment.Left;
                ell.VerticalAlignment = VerticalAlignment.Center;
                double X = Math.Cos(n3 * RadiansPerEllipse + BaseAngle) * R;
                double Y = Math.Sin(n3 * RadiansPerEllipse + BaseAngle) * R;
                ell.Margin = new Thickness(175 - X - indicatorRadius, (Y * -2) - indicatorRadius, 0, 0);
                ell.Height = indicatorRadius * 2.0f;
                ell.Width = indicatorRadius * 2.0f;
                // A dot's place in the fade is its distance after BaseDot, wrapped into 0..ct−1.
                // With ct = 10 and BaseDot = 7, dot 2 gets order 2 − 7 + 10 = 5 and alpha 255 −
                // 25·5 = 130.
                int order = n3 - BaseDot;
                if (order < 0) order += ct;
                ell.Fill = new SolidColorBrush(
                    Color.FromArgb((byte)(255 - AlphaStep * order), 0, 0, 0)
                );
            }
        }

        /// <summary>
        /// Only records the chosen path; nothing is read until Import is pressed.
        /// </summary>
        private void btnBrowse_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            openFileDialog.Filter = "ESRI Shapefiles (*.shp)|*.shp";
            if (openFileDialog.ShowDialog() == true) {
                txtPath.Text = openFileDialog.FileName;
                PathToImport = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Builds a package from the shapefile at path and returns the package file name, or
        /// "ERROR" after logging an exception. It runs on a pool thread, so every UI change goes
        /// through Dispatcher.Invoke. The archive GPK.SHP.&lt;name&gt;.zip in the GIS folder is
        /// created or truncated and then filled with the source files, a guru-pk.txt header,
        /// derived cache entries, metadata.txt and bounds records. It is then closed and reopened,
        /// so GURUPK.GenerateMD5 sees the finished contents.
        /// </summary>
        string ShapefileCopy(string path) {
            string ts = DateTime.UtcNow.ToString("yyyyMMdd'.'HHmmss");
            string workingPath = path;
            // Paths are split on backslashes. For C:\data\roads.shp, parentPath is C:\data\,
            // parentName is roads.shp and ShapefileName is roads.
            string parentPath = workingPath.Substring(0, workingPath.LastIndexOf('\\') + 1);
            string parentName = path.Substring(path.LastIndexOf('\\') + 1);
            string ShapefileName = parentName.Substring(0, parentName.LastIndexOf('.'));
            string sc_packageName = "GPK.SHP." + ShapefileName + ".zip";
            string cachePath = ApplicationData.Folders["GIS"] + sc_packageName;
            // FileMode.Create truncates an existing package of the same name;
            // btnImport_PreviewMouseDown refuses names that are already loaded to avoid this.
            FileStream zar = new FileStream(cachePath, FileMode.Create);
            ZipArchive archive = new ZipArchive(zar, ZipArchiveMode.Update);
            try {
                // Selects every file in the folder that has some extension and whose name without
                // extension equals the shapefile's, for example roads.shp, roads.dbf and
                // roads.shx. The comparison is case-sensitive.
                string[] files = Directory.GetFiles(parentPath).Where(x => System.IO.Path.GetExtension(x) != "" && System.IO.Path.GetFileNameWithoutExtension(x) == ShapefileName).ToArray();

                Dispatcher.Invoke(new VoidDelegate(ResetProgressBar));
                Dispatcher.Invoke(new IntArgDelegate(SetProgressBarCapacity), files.Length);
                Dispatcher.Invoke(new VoidDelegate(PBStatusOkay));
                foreach (string file in files) {
                    // Underscores are doubled because a WPF Label treats a single underscore as an
                    // access-key marker and would hide it.
                    Dispatcher.Invoke(new StringArgDelegate(UpdateStatusLabel), "Copying: " + file.Substring(file.LastIndexOf('\\') + 1).Replace("_", "__"));

                    // Each entry is stored under the bare file name, which later code relies on
                    // when it looks entries up by name or by extension.
                    archive.CreateEntryFromFile(file, file.Substring(file.LastIndexOf('\\') + 1));
                    Dispatcher.Invoke(new VoidDelegate(IncrementProgressBar));
                }

                // Small header that marks the archive as a package. It is written before the
                // metadata and caches.
                ZipArchiveEntry metadata = archive.CreateEntry("guru-pk.txt", CompressionLevel.Optimal);
                StreamWriter sw = new StreamWriter(metadata.Open());
                sw.WriteLine("[GURU-PK]");
                sw.WriteLine("VRSN 1");
                sw.WriteLine("FRMT gis-cache-01");
                sw.Flush();
                sw.Close();

                // Generate metadata for faster loading
                ShapefileMetadata smt = new ShapefileMetadata(cachePath);
                // The .shp is parsed from its new archive entry rather than from disk, so the
                // statistics describe the copied bytes. Records counts every feature, including
                // null shapes, and Parts is the sum of GetPartCount over them.
                Stream s = archive.GetEntry(parentName).Open();
                Shapefile shp = new Shapefile(s);
                smt.Name = ShapefileName;
                smt.Type = shp.ShapeType.ToString();
                smt.Records = shp.Features.Count;
                smt.Parts = shp.Features.Select(x => x.GetPartCount()).Sum();

                // The entry is opened a second time and copied into memory only to measure it.
                // After CopyTo, ms.Position equals the byte length, which becomes Size.
                s = archive.GetEntry(parentName).Open();
                MemoryStream ms = new MemoryStream();
                s.CopyTo(ms);
                s.Close();
                smt.Size = (int)ms.Position;
                ms.Dispose();

                // Field statistics come from the first .dbf entry found. If there is none, the
                // field lists stay empty and the where-clause combobox has nothing to offer.
                var metadataEntries = archive.Entries.Where(x => x.Name.EndsWith(".dbf")).ToList();
                if (metadataEntries.Count > 0) {
                    DBFTable dbt = new DBFTable(metadataEntries[0].Open());
                    foreach (DBFField col in dbt.Columns) {
                        smt.FieldNames.Add(col.FieldName);
                        smt.FieldTypes.Add(col.FieldType);
                        // The unique-value count depends on the dBase column type. C columns count
                        // distinct strings, and N and F columns count distinct values after
                        // casting to float. Every other type records −1. For example, a C column
                        // holding "A", "B", "A" stores 2.
                        if (col.FieldType == 'C') {
                            List<string> uniquedStrings = dbt.Records.Select(x => x.Values[col.FieldIndex] as string).Distinct().ToList();
                            smt.FieldUniqueValueCount.Add(uniquedStrings.Count);
                        } else if (col.FieldType == 'N' || col.FieldType == 'F') {
                            // The cast to float means the N and F values in the loaded table are
                            // expected to be boxed floats; ConditionalSelect and DoPreviewValues
                            // make the same cast.
                            List<float> uniquedStrings = dbt.Records.Select(x => (float)x.Values[col.FieldIndex]).Distinct().ToList();
                            smt.FieldUniqueValueCount.Add(uniquedStrings.Count);
                        } else {
                            smt.FieldUniqueValueCount.Add(-1);
                        };
                    }
                }

                // Caches cover only features whose shape type is non-zero and equals the file's
                // declared type. Every array below is positioned by this filtered list, not by
                // record number, which is why each index stream also stores GetRecordNumber.
                Feature[] Vertices = shp.Features.Where(x => x.GetShapeType() != 0).ToArray();
                Vertices = Vertices.Where(x => x.GetShapeType() == shp.ShapeType).ToArray();

                // Only the arrays for the file's shape family are allocated. Which of them stay
                // null decides which cache entries are written further down.
                int[][] ptCache = null;
                int[][] lineIdxCache = null;
                int[][] polyVertCache = null;
                int[][] polyIdxCache = null;
                int[][] polyTriCache = null;
                switch (shp.ShapeType) {
                    case ShapeIdentifier.Point:
                    case ShapeIdentifier.PointZ:
                    case ShapeIdentifier.PointM:
                        // Points get one scaled X,Y pair per feature, with X multiplied by
                        // PLAYFIELD_ZOOMOUT2 and Y by twice that.
                        ptCache = new int[Vertices.Length][];
                        for (int b = 0; b < Vertices.Length; b++) {
                            ptCache[b] = new int[2];
                            SPoint v = Vertices[b] as SPoint;
                            ptCache[b][0] = (int)(v.X * (double)PLAYFIELD_ZOOMOUT2);
                            ptCache[b][1] = (int)(v.Y * (double)PLAYFIELD_ZOOMOUT2 * 2.0d);
                        }
                        break;
                    case ShapeIdentifier.MultiPoint:
                    case ShapeIdentifier.MultiPointZ:
                    case ShapeIdentifier.MultiPointM:
                        // Multipoint files throw here; the catch below logs the exception, and the
                        // import returns "ERROR".
                        throw new NotImplementedException();
                    case ShapeIdentifier.Polyline:
                    case ShapeIdentifier.PolylineZ:
                    case ShapeIdentifier.PolylineM:
                        // For polylines, lineIdxCache holds each feature's scaled X,Y pairs and
                        // polyIdxCache holds a vertex-index pair for every segment inside each
                        // part. A part of n points has n − 1 segments, so a feature needs (vertex
                        // count − part count) pairs.
                        lineIdxCache = new int[Vertices.Length][];
                        polyIdxCache = new int[Vertices.Length][];
                        for (int b = 0; b < Vertices.Length; b++) {
                            lineIdxCache[b] = new int[Vertices[b].GetVertexCount() * 2];
                            polyIdxCache[b] = new int[(Vertices[b].GetVertexCount() - Vertices[b].GetPartCount()) * 2];
                            GIS.Polyline v = Vertices[b] as GIS.Polyline;
                            for (int c = 0; c < v.Points.Count; c++) {
                                lineIdxCache[b][c * 2 + 0] = (int)(v.Points[c].X * (double)PLAYFIELD_ZOOMOUT2);
                                lineIdxCache[b][c * 2 + 1] = (int)(v.Points[c].Y * (double)PLAYFIELD_ZOOMOUT2 * 2.0d);
                            }
                            int plidxc = 0;
                            // Part d spans from PartIndices[d] up to the next part's start, or up
                            // to NumPoints for the last part. With PartIndices [0, 3] and
                            // NumPoints 5, the segments are (0,1), (1,2) and (3,4): three pairs,
                            // matching 5 − 2. Indices are local to the feature, and no segment
                            // joins two parts.
                            for (int d = 0; d < v.NumParts; d++) {
                                int start = v.PartIndices[d];
                                int end;
                                if (d == v.NumParts - 1) end = v.NumPoints;
                                else end = v.PartIndices[d + 1];
                                // The loop stops at end − 1, because each step pairs a point with
                                // its successor.
                                for (int e = start; e < end - 1; e += 1) {
                                    polyIdxCache[b][plidxc++] = e;
                                    polyIdxCache[b][plidxc++] = e + 1;
                                }
                            }
                            plidxc = 0;
                        }
                        break;
                    case ShapeIdentifier.Polygon:
                    case ShapeIdentifier.PolygonZ:
                    case ShapeIdentifier.PolygonM:
                        // Polygons get the same outline arrays as polylines, plus a triangulation.
                        // polyVertCache holds scaled mesh vertices and polyTriCache holds three
                        // vertex IDs per triangle.
                        lineIdxCache = new int[Vertices.Length][];
                        polyIdxCache = new int[Vertices.Length][];
                        polyVertCache = new int[Vertices.Length][];
                        polyTriCache = new int[Vertices.Length][];
                        for (int b = 0; b < Vertices.Length; b++) {
                            lineIdxCache[b] = new int[Vertices[b].GetVertexCount() * 2];
                            polyIdxCache[b] = new int[(Vertices[b].GetVertexCount() - Vertices[b].GetPartCount()) * 2];
                            GIS.Polygon v = Vertices[b] as GIS.Polygon;
                            // A feature that is not a polygon, or has no points, keeps zero-filled
                            // outline slots and null mesh slots.
                            if (v != null && v.Points != null) {
                                // Each outline point becomes a TriangleNet vertex, and each edge
                                // within a part becomes a constraining segment, so the mesh
                                // follows the ring boundaries. poly.Points[e] lines up with
                                // v.Points[e] because points are added in the same order.
                                TriangleNet.Geometry.Polygon poly = new TriangleNet.Geometry.Polygon();
                                for (int c = 0; c < v.Points.Count; c++) {
                                    lineIdxCache[b][c * 2 + 0] = (int)(v.Points[c].X * (double)PLAYFIELD_ZOOMOUT2);
                                    lineIdxCache[b][c * 2 + 1] = (int)(v.Points[c].Y * (double)PLAYFIELD_ZOOMOUT2 * 2.0d);
                                    poly.Add(new TriangleNet.Geometry.Vertex(v.Points[c].X, v.Points[c].Y));
                                }
                                int plidxc = 0;
                                for (int d = 0; d < v.NumParts; d++) {
                                    int start = v.PartIndices[d];
                                    int end;
                                    if (d == v.NumParts - 1) end = v.NumPoints;
                                    else end = v.PartIndices[d + 1];
                                    for (int e = start; e < end - 1; e += 1) {
                                        polyIdxCache[b][plidxc++] = e;
                                        polyIdxCache[b][plidxc++] = e + 1;

                                        // The segments reuse the vertex objects already added, so
                                        // each segment joins two existing outline points instead
                                        // of creating new ones.
                                        poly.Segments.Add(new TriangleNet.Geometry.Segment(poly.Points[e], poly.Points[e + 1]));
                                    }
                                }
                                plidxc = 0;
                                var qOpts = new QualityOptions();
                                qOpts.MinimumAngle = 25;
                                qOpts.MaximumArea = 0.01;
                                var tmesh = poly.Triangulate() as TriangleNet.Mesh;
                                // Mesh vertices are stored in an array of their own instead of
                                // reusing lineIdxCache, and triangles refer to them by vertex ID.
                                polyVertCache[b] = new int[tmesh.Vertices.Count * 2];
                                var tverts = tmesh.Vertices.ToArray();
                                for (int d = 0; d < tmesh.Vertices.Count; d++) {
                                    int XX = (int)(tverts[d].X * PLAYFIELD_ZOOMOUT2);
                                    // If the scaled X comes out with the opposite sign to the
                                    // source coordinate, it is pinned to int.MaxValue or
                                    // int.MinValue. That can happen when the product leaves the
                                    // int range: X = 180 gives 180 × 11930464.71 ≈ 2147483648, one
                                    // past int.MaxValue. Only the X of mesh vertices is treated
                                    // this way.
                                    if (XX < 0 && tverts[d].X > 0) XX = int.MaxValue;
                                    if (XX > 0 && tverts[d].X < 0) XX = int.MinValue;
                                    polyVertCache[b][d * 2 + 0] = XX;
                                    polyVertCache[b][d * 2 + 1] = (int)(tverts[d].Y * PLAYFIELD_ZOOMOUT2 * 2.0d);
                                }
                                // Each triangle is stored as the IDs of its three mesh vertices,
                                // in the order GetVertex returns them.
                                polyTriCache[b] = new int[tmesh.Triangles.Count * 3];
                                var tris = tmesh.Triangles.ToArray();
                                for (int d = 0; d < tmesh.Triangles.Count; d++) {
                                    polyTriCache[b][d * 3 + 0] = tris[d].GetVertex(0).ID;
                                    polyTriCache[b][d * 3 + 1] = tris[d].GetVertex(1).ID;
                                    polyTriCache[b][d * 3 + 2] = tris[d].GetVertex(2).ID;
                                }
                                tmesh = null;
                            }
                        }
                        break;
                    case ShapeIdentifier.NullShape:
                    case ShapeIdentifier.MultiPatch:
                        throw new NotImplementedException();
                }

                // Every cache is written as raw 32-bit ints, which BinaryWriter stores in
                // little-endian order. For points, .crx holds one record number per feature and
                // .cvx holds the X,Y pairs in the same order.
                if (ptCache != null) {
                    BinaryWriter RecordIndexOutputPoint = new BinaryWriter(archive.CreateEntry(ShapefileName + ".crx").Open());
                    for (int b = 0; b < Vertices.Length; b++) RecordIndexOutputPoint.Write(Vertices[b].GetRecordNumber());
                    RecordIndexOutputPoint.Close();

                    BinaryWriter VertexOutputPoint = new BinaryWriter(archive.CreateEntry(ShapefileName + ".cvx").Open());
                    for (int b = 0; b < ptCache.Length; b++) for (int c = 0; c < ptCache[b].Length; c++) VertexOutputPoint.Write(ptCache[b][c]);
                    VertexOutputPoint.Close();
                }

                // For lines and polygons, .lrx holds three ints per feature: record number, vertex
                // count and segment count. .lvx holds the concatenated X,Y pairs and .ldx the
                // concatenated segment pairs. A reader walks .lrx to know how far to advance in
                // the other two, as btnCreateLabels_Click does.
                if (lineIdxCache != null) {
                    BinaryWriter RecordIndexOutputLine = new BinaryWriter(archive.CreateEntry(ShapefileName + ".lrx").Open());
                    for (int b = 0; b < Vertices.Length; b++) {
                        RecordIndexOutputLine.Write(Vertices[b].GetRecordNumber());
                        RecordIndexOutputLine.Write(Vertices[b].GetVertexCount());
                        // polyIdxCache holds two ints per segment, so halving its length gives the
                        // segment count.
                        RecordIndexOutputLine.Write(polyIdxCache[b].Length / 2);
                    }
                    RecordIndexOutputLine.Close();

                    BinaryWriter VertexOutput = new BinaryWriter(archive.CreateEntry(ShapefileName + ".lvx").Open());
                    for (int b = 0; b < lineIdxCache.Length; b++) for (int c = 0; c < lineIdxCache[b].Length; c++) VertexOutput.Write(lineIdxCache[b][c]);
                    VertexOutput.Close();

                    BinaryWriter IndexOutput = new BinaryWriter(archive.CreateEntry(ShapefileName + ".ldx").Open());
                    for (int b = 0; b < polyIdxCache.Length; b++) for (int c = 0; c < polyIdxCache[b].Length; c++) IndexOutput.Write(polyIdxCache[b][c]);
                    IndexOutput.Close();
                }

                // For polygon meshes, .prx holds the record number, mesh vertex count and triangle
                // count of each feature. .pvx holds the mesh X,Y pairs and .pdx the triangle
                // vertex IDs.
                if (polyVertCache != null) {
                    BinaryWriter RecordIndexOutputPoly = new BinaryWriter(archive.CreateEntry(ShapefileName + ".prx").Open());
                    for (int b = 0; b < Vertices.Length; b++) {
                        RecordIndexOutputPoly.Write(Vertices[b].GetRecordNumber());
                        RecordIndexOutputPoly.Write(polyVertCache[b].Length / 2);
                        RecordIndexOutputPoly.Write(polyTriCache[b].Length / 3);
                    }
                    RecordIndexOutputPoly.Close();
                    BinaryWriter VertexOutput = new BinaryWriter(archive.CreateEntry(ShapefileName + ".pvx").Open());
                    for (int b = 0; b < polyVertCache.Length; b++) for (int c = 0; c < polyVertCache[b].Length; c++) VertexOutput.Write(polyVertCache[b][c]);
                    VertexOutput.Close();
                    BinaryWriter IndexOutput = new BinaryWriter(archive.CreateEntry(ShapefileName + ".pdx").Open());
                    for (int b = 0; b < polyTriCache.Length; b++) for (int c = 0; c < polyTriCache[b].Length; c++) IndexOutput.Write(polyTriCache[b][c]);
                    IndexOutput.Close();
                }

                // metadata.txt is the entry DoCacheUpdate reads, so packages can be listed without
                // parsing the shapefile again.
                Stream os = archive.CreateEntry("metadata.txt").Open();
                smt.ToStream(os); os.Close();

                // Bounds index: each feature is split by SplitDateline, and every sub-part gets a
                // record of its four GetBounds doubles plus a running int ID starting at 0. The
                // .rtm entry maps that ID back to a record number, so a feature split in two has
                // two consecutive IDs pointing at one record.
                ZipArchiveEntry rtreeVertex = archive.CreateEntry(ShapefileName + ".rtx", CompressionLevel.Optimal);
                BinaryWriter rtreeVBW = new BinaryWriter(rtreeVertex.Open());
                int rtreeIndex = 0;
                // Capacity is a guess of two sub-parts per feature; the list grows past it if
                // needed.
                List<int> rtreeRMapping = new List<int>(Vertices.Length * 2);
                foreach (Feature f in Vertices) {
                    foreach (Feature subPart in f.SplitDateline()) {
                        double[] bounds = subPart.GetBounds();
                        rtreeVBW.Write(bounds[0]);
                        rtreeVBW.Write(bounds[1]);
                        rtreeVBW.Write(bounds[2]);
                        rtreeVBW.Write(bounds[3]);
                        rtreeVBW.Write(rtreeIndex++);
                        rtreeRMapping.Add(subPart.GetRecordNumber());
                    }
                }
                rtreeVBW.Close();

                ZipArchiveEntry rtreeMapping = archive.CreateEntry(ShapefileName + ".rtm", CompressionLevel.Optimal);
                rtreeVBW = new BinaryWriter(rtreeMapping.Open());
                rtreeRMapping.ForEach(x => rtreeVBW.Write(x));
                rtreeVBW.Close();

                // Disposing writes the archive to disk. It is then reopened in update mode, so
                // GenerateMD5 works on the complete contents, including every entry written above.
                archive.Dispose();
                archive = new ZipArchive(new FileStream(cachePath, FileMode.Open), ZipArchiveMode.Update);
                GURUPK.GenerateMD5(archive);
            } catch (Exception ex) {
                // Every failure, including the NotImplementedException cases above, is logged and
                // reported as the string "ERROR", which callers compare against.
                Program.Print(System.Drawing.Color.Red, "GPK", ex.Message + "\r" + ex.StackTrace);
                archive.Dispose();
                return "ERROR";
            }
            archive.Dispose();
            // On success, the GIS layers and the tree are rebuilt; the tree update runs through
            // the dispatcher because this is still the pool thread.
            Geographer.UpdateGISLayers();
            Dispatcher.Invoke(new VoidDelegate(PopulateGISLayerInterface));
            return sc_packageName;
        }

        /// <summary>
        /// UI-thread helpers for the import progress bar, the status label and the cache overlay.
        /// Worker threads reach them only through Dispatcher.Invoke with the delegates above.
        /// </summary>
        private void ResetProgressBar() {
            progressBar.Value = 0;
        }

        private void SetProgressBarCapacity(int Capacity) {
            progressBar.Maximum = Capacity;
        }

        private void IncrementProgressBar() {
            progressBar.Value += 1;
        }

        private void UpdateStatusLabel(string status) {
            lblStatus.Content = status;
        }

        private void PBStatusOkay() {
            progressBar.Foreground = Brushes.Green;
        }

        private void PBStatusError() {
            progressBar.Foreground = Brushes.Red;
        }

        private void ResetCacheProgressBar() {
            UpdatingCacheProgressBar.Value = 0;
        }

        private void SetCacheProgressBarCapacity(int Capacity) {
            UpdatingCacheProgressBar.Maximum = Capacity;
        }

        private void IncrementCacheProgressBar() {
            UpdatingCacheProgressBar.Value += 1;
        }

        private void EnableImport() {
            btnImport.IsEnabled = true;
        }
        private void DisableImport() {
            btnImport.IsEnabled = false;
        }

        /// <summary>
        /// Overlay shown while DoCacheUpdate scans packages, with its own progress bar counting
        /// packages.
        /// </summary>
        private void ShowCacheUpdateOverlay() {
            UpdatingCacheLabel.Visibility = Visibility.Visible;
            UpdatingCacheProgressBar.Visibility = Visibility.Visible;
            UpdatingCacheRect.Visibility = Visibility.Visible;
        }

        private void HideCacheUpdateOverlay() {
            UpdatingCacheLabel.Visibility = Visibility.Hidden;
            UpdatingCacheProgressBar.Visibility = Visibility.Hidden;
            UpdatingCacheRect.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Closing is cancelled and the window is hidden instead, so this instance and its state
        /// survive and can be shown again. Unlocking first means no spinner or disabled buttons
        /// remain when it reopens.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            e.Cancel = true;
            UnlockInterface();
            this.Hide();
        }

        /// <summary>
        /// Refuses an import when a package with the same base name is already loaded, because
        /// ShapefileCopy would truncate GPK.SHP.&lt;name&gt;.zip. Otherwise it disables Import and
        /// hands the work to the thread pool.
        /// </summary>
        private void btnImport_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
            if (PathToImport == "") return;
            string workingPath = PathToImport;
            string parentPath = workingPath.Substring(0, workingPath.LastIndexOf('\\') + 1);
            string parentName = workingPath.Substring(workingPath.LastIndexOf('\\') + 1);
            string parentNameWE = parentName.Substring(0, parentName.LastIndexOf('.'));

            List<string> shpPackageNames = Geographer.ShapefilePackages.Select(x => x.Name).ToList();
            if (shpPackageNames.Contains(parentNameWE)) {
                System.Windows.MessageBox.Show("If you wish to replace an existing shapefile, please delete it before re-importing.");
                return;
            }

            btnImport.IsEnabled = false;
            ThreadPool.QueueUserWorkItem(DoShapefileImport, new object());
        }
        /// <summary>
        /// Pool-thread body of an import. The finally always reports back to the UI thread, so
        /// Import is re-enabled even when ShapefileCopy throws outside its own catch.
        /// </summary>
        private void DoShapefileImport(Object StateInfo) {
            string result = "";
            try {
                result = ShapefileCopy(PathToImport);
            } catch (Exception ex) {
                Program.Print(System.Drawing.Color.Red, "SHP", ex.Message + "\n" + ex.StackTrace);
                result = "ERROR";
            } finally {
                Dispatcher.Invoke(new StringArgDelegate(ImportFinishedCallback), result);
            }
        }

        /// <summary>
        /// Runs on the UI thread. Both outcomes clear the path; success refreshes the package lists
        /// and failure turns the bar red. Either way a cache rescan follows, which reloads metadata
        /// for every package in the folder.
        /// </summary>
        private void ImportFinishedCallback(string result) {
            btnImport.IsEnabled = true;
            if (result != "ERROR") {
                txtPath.Text = "";
                PathToImport = "";
                lblStatus.Content = "Finished.";
                ResetProgressBar();
                Populate();
            } else {
                txtPath.Text = "";
                PathToImport = "";
                lblStatus.Content = "An error occurred during import.";
                PBStatusError();
            }
            BeginCacheUpdate();
        }

        /// <summary>
        /// Runs DoCacheUpdate on a named thread instead of the UI thread.
        /// </summary>
        private void BeginCacheUpdate() {
            ThreadManager.LaunchThread(DoCacheUpdate, ref CacheThreadKill, "Shapefile Import", System.Threading.ThreadPriority.Normal);
        }

        /// <summary>
        /// Rebuilds Geographer.ShapefilePackages from the GPK.SHP* files in the GIS folder. Import
        /// stays disabled meanwhile. The method can run on the UI thread (from the constructor) or
        /// on a worker thread (through BeginCacheUpdate); its UI work always goes through the
        /// dispatcher.
        /// </summary>
        public void DoCacheUpdate() {
            Dispatcher.Invoke(new VoidDelegate(DisableImport));
            string[] packages = Directory.GetFiles(ApplicationData.Folders["GIS"]).Where(x => x.Substring(x.LastIndexOf('\\') + 1).StartsWith("GPK.SHP")).ToArray();

            Dispatcher.Invoke(new IntArgDelegate(SetCacheProgressBarCapacity), packages.Length);
            Dispatcher.Invoke(new VoidDelegate(ShowCacheUpdateOverlay));
            List<ShapefileMetadata> smds = new List<ShapefileMetadata>();
            // Names already loaded keep their existing ShapefileMetadata object, so state held on
            // it, such as feature layers, loaded vertices and tree flags, carries over. Only new
            // packages use the freshly parsed metadata.
            var lastLoadedSHPNames = Geographer.ShapefilePackages.Select(x => x.Name).ToList(); // prevents reading more than once.
            foreach (string path in packages) {
                try {
                    // The whole file is copied into memory and closed before the archive is
                    // opened, so the package file is not held open while its entries are read.
                    FileStream fs = new FileStream(path, FileMode.Open);
                    MemoryStream ms = new MemoryStream((int)(fs.Length));
                    fs.CopyTo(ms);
                    ms.Position = 0;
                    fs.Close();
                    ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Read);
                    // A package whose checksum does not match is logged in orange and left out of
                    // the new list.
                    if (!GURUPK.ValidateMD5(archive)) {
                        Program.Print(System.Drawing.Color.Orange, "GPK", "Error: " + path.Substring(path.LastIndexOf('\\') + 1) + " is damaged.");
                        continue;
                    }
                    if (SplashOutput) Program.winMain.splash.UpdateText("Reading: " + path.Substring(path.LastIndexOf('\\') + 1));
                    // Only metadata.txt is read here; the shapefile and DBF stay untouched until
                    // CacheDBF needs them.
                    ShapefileMetadata ShapefileMetadata = ShapefileMetadata.FromStream(path, archive.GetEntry("metadata.txt").Open());
                    // pivot indexes lastLoadedSHPNames, which was built from
                    // Geographer.ShapefilePackages in the same order, so it is also a valid index
                    // into that list.
                    int pivot = lastLoadedSHPNames.IndexOf(ShapefileMetadata.Name);
                    if (pivot != -1) {
                        smds.Add(Geographer.ShapefilePackages[pivot]);
                    } else { smds.Add(ShapefileMetadata); }
                    archive.Dispose();
                } catch (Exception ex) { }// no-op on faulty files
                Dispatcher.Invoke(new VoidDelegate(IncrementCacheProgressBar));
            }
            // The new list replaces the old one as a whole. Packages whose files are gone drop
            // out, and the order follows Directory.GetFiles.
            Geographer.ShapefilePackages = smds;
            
            Geographer.UpdateGISLayers();
            Geographer.RefreshGeometry(false);

            // Selection is reset to the first package before the lists are repopulated on the UI
            // thread.
            SelectedShapefilePK = 0;
            Dispatcher.Invoke(new VoidDelegate(HideCacheUpdateOverlay));
            Dispatcher.Invoke(new VoidDelegate(CacheUpdateFinishedCallback));
            Dispatcher.Invoke(new VoidDelegate(PopulateGISLayerInterface));
            Dispatcher.Invoke(new VoidDelegate(EnableImport));
        }

        private void CacheUpdateFinishedCallback() {
            Populate();
        }

        /// <summary>
        /// Leaves the click unhandled, so it keeps routing to the list item.
        /// </summary>
        private void Listbox_CheckBox_Click(Object sender, RoutedEventArgs ev) {
            ev.Handled = false;
        }

        /// <summary>
        /// Checkboxes in the package list ignore hit tests, so double-clicking the row is the way
        /// to toggle whether the package's geometry loads.
        /// </summary>
        private void Shapefile_ListBoxItem_MouseDoubleClick(Object sender, MouseButtonEventArgs e) {
            CheckBox cb = (sender as ListBoxItem).Content as CheckBox;
            cb.IsChecked = !(cb.IsChecked);            
        }

        /// <summary>
        /// Rebuilds both package lists from Geographer.ShapefilePackages, in list order. IsChecked
        /// is set before the Checked and Unchecked handlers are attached, so filling the list does
        /// not mark packages as changed or schedule a save. Selecting index 0 fires the selection
        /// handlers of both lists.
        /// </summary>
        private void Populate() {
            lbShapefiles.Items.Clear();
            cbShapefiles.Items.Clear();
            foreach (ShapefileMetadata SHPM in Geographer.ShapefilePackages) {
                CheckBox cb = new CheckBox();
                cb.Content = SHPM.Name;
                cb.IsHitTestVisible = false;
                cb.Tag = SHPM;
                cb.IsChecked = SHPM.LoadGeometry;
                cb.Checked += cbShapefilePackage_CheckChanged;
                cb.Unchecked += cbShapefilePackage_CheckChanged;
                SHPCheckboxes.Add(cb);
                ListViewItem lvi = new ListViewItem();
                lvi.Content = cb;
                lvi.MouseDoubleClick += Shapefile_ListBoxItem_MouseDoubleClick;
                SHPListViewItems.Add(lvi);
                lbShapefiles.Items.Add(lvi);
                cbShapefiles.Items.Add(SHPM.Name);
            }
            if (lbShapefiles.Items.Count > 0) {
                lbShapefiles.SelectedIndex = 0;
                cbShapefiles.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// A toggle records LoadGeometry, marks the package dirty, schedules a save and refreshes
        /// the rendered geometry.
        /// </summary>
        private void cbShapefilePackage_CheckChanged(Object sender, RoutedEventArgs e) {
            CheckBox SHPCB = sender as CheckBox;
            ShapefileMetadata SHPM = SHPCB.Tag as ShapefileMetadata;
            SHPM.LoadGeometry = SHPCB.IsChecked.Value;
            SHPM.UncommittedChanges = true;
            TriggerSave();
            Geographer.RefreshGeometry(false);
        }

        private void lbShapefiles_SelectionChanged(Object sender, SelectionChangedEventArgs e) {
            SelectedItem = lbShapefiles.SelectedIndex;
            Dispatcher.Invoke(new VoidDelegate(UpdateShapefileMetadata));
        }

        /// <summary>
        /// Shows the name, record and part counts, size, and per-field type and unique count of the
        /// selected package, or blanks them when the index is out of range.
        /// </summary>
        private void UpdateShapefileMetadata() {
            if (SelectedItem < lbShapefiles.Items.Count && SelectedItem >= 0) {
                ShapefileMetadata sm = Geographer.ShapefilePackages[SelectedItem];
                lblSHPName.Content = sm.Name;
                lblSHPRecords.Content = sm.Records.ToString();
                lblSHPParts.Content = sm.Parts.ToString();
                lblSHPSize.Content = sm.Size.ToString();
                lvSHPAttributes.Items.Clear();
                for (int a = 0; a < sm.FieldNames.Count; a++) {
                    lvSHPAttributes.Items.Add(new ShapefileAttributeRow() { Field = sm.FieldNames[a], Type = sm.FieldTypes[a], Unique = sm.FieldUniqueValueCount[a] });
                }
                return;
            }
            lblSHPName.Content = "";
            lblSHPRecords.Content = "";
            lblSHPParts.Content = "";
            lblSHPSize.Content = "";
            lvSHPAttributes.Items.Clear();
        }

        /// <summary>
        /// Requires a selected package. The interface stays locked until SelectAll unlocks it from
        /// its thread.
        /// </summary>
        private void All_Click(object sender, RoutedEventArgs e) {
            if (cbShapefiles.SelectedIndex == -1) return;
            LockInterface();
            BeginSelectAll();            
        }

        private void BeginSelectAll() {
            ThreadManager.LaunchThread(SelectAll, ref SelectAllThreadKill, "DBF Select All", System.Threading.ThreadPriority.Normal);
        }

        /// <summary>
        /// Worker body: loads the table if needed and selects every entry of CurrentTable.Records.
        /// A failure leaves no selection. Invert also calls it directly on its own thread.
        /// </summary>
        private void SelectAll() {
            try {
                CacheDBF();
                SelectedRows = CurrentTable.Records.ToArray();
                GetSelectedVertices();
            } catch (Exception ex) {
                Program.Print(System.Drawing.Color.Red, "shp", ex.Message);
                Program.Print(System.Drawing.Color.Red, "shp", ex.StackTrace);
                SelectedRows = null;
            }
            Dispatcher.Invoke(new VoidDelegate(UnlockInterface));
            Dispatcher.Invoke(new VoidDelegate(UpdateRecordLabels));
        }

        /// <summary>
        /// Runs on the UI thread. No worker is needed, because nothing has to be loaded to clear
        /// the selection.
        /// </summary>
        private void None_Click(object sender, RoutedEventArgs e) {
            SelectedRows = null;
            GetSelectedVertices();
            UpdateRecordLabels();
        }

        /// <summary>
        /// Switching packages drops the cached table, shapefile and selection, because row IDs
        /// belong to a single package; the next CacheDBF reloads them. Field names come from the
        /// stored metadata, so the DBF is not read here. Choosing the first field fires
        /// cbWhereFieldName_SelectionChanged.
        /// </summary>
        private void cbShapefiles_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            SelectedShapefilePK = (sender as ComboBox).SelectedIndex;
            PopulateLayers();
            SetupFeatureLayerConfigurationGUI();
            CurrentShapefile = null;
            CurrentTable = null;
            SelectedRows = null;
            UpdateRecordLabels();
            cbWhereFieldName.Items.Clear();
            if (SelectedShapefilePK != -1) {
                foreach (string fieldName in Geographer.ShapefilePackages[SelectedShapefilePK].FieldNames) {
                    cbWhereFieldName.Items.Add(fieldName);
                }
            }
            if (cbWhereFieldName.Items.Count > 0) cbWhereFieldName.SelectedIndex = 0;
        }

        /// <summary>
        /// Sums vertex counts over the selection, using each row's ID as an index into
        /// CurrentShapefile.Features. This requires CurrentShapefile to be loaded whenever
        /// SelectedRows is non-null. For example, rows with IDs 0 and 4 whose features have 12 and
        /// 30 vertices give 42.
        /// </summary>
        private void GetSelectedVertices() {
            if (SelectedRows == null) {
                SelectedVertices = 0;
                return;
            }
            int ct = 0;
            foreach (DBFRow row in SelectedRows) {
                ct += CurrentShapefile.Features[row.ID].GetVertexCount();
            }
            SelectedVertices = ct;
        }

        /// <summary>
        /// Tells no selection ("n/a") apart from an empty one ("Records: 0").
        /// </summary>
        private void UpdateRecordLabels() {
            if (SelectedRows != null) {
                lblSelectedRecords.Content = "Records: " + SelectedRows.Length.ToString();
                lblSelectedVertices.Content = "Vertices: " + SelectedVertices.ToString();
            } else {
                lblSelectedRecords.Content = "Records: n/a";
                lblSelectedVertices.Content = "Vertices: n/a";
            }
        }

        /// <summary>
        /// Rebuilds the operator list for the dBase type of the chosen field. C gets == and !=, F
        /// and N get all six operators, and any other type gets an empty list.
        /// </summary>
        private void cbWhereFieldName_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            SelectedField = cbWhereFieldName.SelectedIndex;
            if (cbWhereFieldName.Items.Count > 0) {
                cbLogicalComparison.Items.Clear();
                switch (Geographer.ShapefilePackages[SelectedShapefilePK].FieldTypes[cbWhereFieldName.SelectedIndex]) {
                    case 'C':
                        cbLogicalComparison.Items.Add("==");
                        cbLogicalComparison.Items.Add("!=");
                        cbLogicalComparison.SelectedIndex = 0;
                        break;
                    case 'F':
                    case 'N':
                        cbLogicalComparison.Items.Add("==");
                        cbLogicalComparison.Items.Add("!=");
                        cbLogicalComparison.Items.Add("<");
                        cbLogicalComparison.Items.Add("<=");
                        cbLogicalComparison.Items.Add(">");
                        cbLogicalComparison.Items.Add(">=");
                        cbLogicalComparison.SelectedIndex = 0;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Maps the displayed symbol to LogicalComparison. No selection yields None, which
        /// btnOkDoIt_Click checks for.
        /// </summary>
        private void cbLogicalComparison_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            SelectedComparison = LogicalComparison.None;
            if ((sender as ComboBox).SelectedIndex == -1) return;
            switch ((sender as ComboBox).SelectedItem.ToString()) {
                case "==": SelectedComparison = LogicalComparison.Equal; break;
                case "!=": SelectedComparison = LogicalComparison.NotEqual; break;
                case ">": SelectedComparison = LogicalComparison.GreaterThan; break;
                case ">=": SelectedComparison = LogicalComparison.GreaterThanEqual; break;
                case "<": SelectedComparison = LogicalComparison.LessThan; break;
                case "<=": SelectedComparison = LogicalComparison.LessThanEqual; break;
            }
        }

        /// <summary>
        /// Preview work runs on a worker thread; DoPreviewValues unlocks the interface on every
        /// return path.
        /// </summary>
        private void btnPreviewValues_Click(object sender, RoutedEventArgs e) {
            LockInterface();
            ThreadManager.LaunchThread(DoPreviewValues, ref PreviewKill, "DBF Value Preview", System.Threading.ThreadPriority.Normal);
        }

        /// <summary>
        /// Collects the distinct values of the selected field across the whole table and keeps at
        /// most the first 100. Numeric fields pass through float before being turned into text;
        /// other fields use ToString. The dialog opens with ShowDialog through Dispatcher.Invoke,
        /// which blocks this worker until the dialog closes. The interface has already been
        /// unlocked by then.
        /// </summary>
        private void DoPreviewValues() {
            if (SelectedField == -1) {
                Dispatcher.Invoke(new VoidDelegate(UnlockInterface));
                return;
            }
            try {
                CacheDBF();
            } catch (Exception ex) {
                Program.Print(System.Drawing.Color.Red, "shp", ex.Message);
                Dispatcher.Invoke(new VoidDelegate(UnlockInterface));
                return;
            }
            char targetType = Geographer.ShapefilePackages[SelectedShapefilePK].FieldTypes[SelectedField];
            int MaximumValuesDisplayed = 100;
            List<String> values;
            if (targetType == 'N' || targetType == 'F') {
                List<float> uniqueValues = CurrentTable.Records.Select(x => (float)x.Values[SelectedField]).Distinct().ToList<float>();

                values = uniqueValues.Select(x => x.ToString()).ToList<string>();
                while (values.Count > MaximumValuesDisplayed) values.RemoveAt(MaximumValuesDisplayed);
            } else {
                List<string> uniqueValues = CurrentTable.Records.Select(x => x.Values[SelectedField].ToString()).Distinct().ToList<string>();

                values = uniqueValues.Select(x => x.ToString()).ToList<string>();
                while (values.Count > MaximumValuesDisplayed) values.RemoveAt(MaximumValuesDisplayed);
            }
            Dispatcher.Invoke(new PreviewValuesWindow.PVWUpdateDelegate(pvw.Update), Geographer.ShapefilePackages[SelectedShapefilePK].FieldNames[SelectedField], values);
            Dispatcher.Invoke(new VoidDelegate(UnlockInterface));
            Dispatcher.Invoke(new Func<bool?>(pvw.ShowDialog));
        }

        /// <summary>
        /// Loads CurrentTable and CurrentShapefile from the selected package's archive when either
        /// is missing. The read happens under the package's PackageLock. If a save is pending,
        /// DBFPause halts DelayedSave's countdown for the duration, and the finally clears it even
        /// when reading throws. The first .dbf and first .shp entries are used; the
        /// ZipArchive(Stream) constructor opens in read mode.
        /// </summary>
        private void CacheDBF() {
            if (CurrentTable == null || CurrentShapefile == null) {
                if (SaveTimeout > 0) DBFPause = true;
                try {
                lock (Geographer.ShapefilePackages[SelectedShapefilePK].PackageLock) {
                    ZipArchive archive = new ZipArchive(new FileStream(Geographer.ShapefilePackages[SelectedShapefilePK].Path, FileMode.Open));
                    ZipArchiveEntry dbfEntry = archive.GetEntry(archive.Entries.Select(x => x.Name).Where(x => x.EndsWith(".dbf")).ToArray()[0]);
                    CurrentTable = new DBFTable(dbfEntry.Open());

                    ZipArchiveEntry shapeEntry = archive.GetEntry(archive.Entries.Select(x => x.Name).Where(x => x.EndsWith(".shp")).ToArray()[0]);
                    CurrentShapefile = new Shapefile(shapeEntry.Open());
                    archive.Dispose();
                }
                } finally {
                    DBFPause = false;
                }
            }
        }

        /// <summary>
        /// Needs a package and a field. When no operator has been recorded, the handler is called
        /// directly so it reads the combobox's current choice before the worker starts.
        /// </summary>
        private void btnOkDoIt_Click(object sender, RoutedEventArgs e) {
            if (SelectedShapefilePK == -1) return;
            if (SelectedField == -1) return;
            if (SelectedComparison == LogicalComparison.None) cbLogicalComparison_SelectionChanged(cbLogicalComparison, null);
            LockInterface();
            ThreadManager.LaunchThread(ConditionalSelect, ref ConditionalSelectKill, "DBF Conditional Select", System.Threading.ThreadPriority.Normal);
        }

        /// <summary>
        /// Worker body for a where-clause selection. The rows matching the chosen field, operator
        /// and input are collected first; SelectedOperation then decides how they combine with the
        /// current selection. Labels and the interface are refreshed on the UI thread at the end.
        /// </summary>
        private void ConditionalSelect() {
            try {
                CacheDBF();
                char targetType = Geographer.ShapefilePackages[SelectedShapefilePK].FieldTypes[SelectedField];
                DBFRow[] results = null;
                if (targetType == 'F' || targetType == 'N') {
                    // Numeric fields compare each stored float, widened to double, against the
                    // input parsed with invariant culture, so "2.5" is read with a dot in any
                    // locale. Text that does not parse throws, and the catch clears the selection.
                    double Value = Convert.ToDouble(LogicalComparisonInput, CultureInfo.InvariantCulture);
                    switch (SelectedComparison) {
                        case LogicalComparison.Equal:
                            results = CurrentTable.Records.Where(x => Convert.ToDouble((float)x.Values[SelectedField], CultureInfo.InvariantCulture) == Value).ToArray();
                            break;
                        case LogicalComparison.NotEqual:
                            results = CurrentTable.Records.Where(x => Convert.ToDouble((float)x.Values[SelectedField], CultureInfo.InvariantCulture) != Value).ToArray();
                            break;
                        case LogicalComparison.GreaterThan:
                            results = CurrentTable.Records.Where(x => Convert.ToDouble((float)x.Values[SelectedField], CultureInfo.InvariantCulture) > Value).ToArray();
                            break;
                        case LogicalComparison.GreaterThanEqual:
                            results = CurrentTable.Records.Where(x => Convert.ToDouble((float)x.Values[SelectedField], CultureInfo.InvariantCulture) >= Value).ToArray();
                            break;
                        case LogicalComparison.LessThan:
                            results = CurrentTable.Records.Where(x => Convert.ToDouble((float)x.Values[SelectedField], CultureInfo.InvariantCulture) < Value).ToArray();
                            break;
                        case LogicalComparison.LessThanEqual:
                            results = CurrentTable.Records.Where(x => Convert.ToDouble((float)x.Values[SelectedField], CultureInfo.InvariantCulture) <= Value).ToArray();
                            break;
                    }
                } else if (targetType == 'C') {
                    // Character fields compare whole strings exactly, case included, against the
                    // raw input.
                    string ValueLow = LogicalComparisonInput;
                    switch (SelectedComparison) {
                        case LogicalComparison.Equal:
                            results = CurrentTable.Records.Where(x => ((string)x.Values[SelectedField]) == ValueLow).ToArray();
                            break;
                        case LogicalComparison.NotEqual:
                            results = CurrentTable.Records.Where(x => ((string)x.Values[SelectedField]) != ValueLow).ToArray();
                            break;
                    }
                }
                // New takes the results as they are. Add unions them into an existing selection,
                // dropping duplicates. Subtract removes every matching row from a copy, and with
                // no prior selection the selection stays null.
                switch (SelectedOperation) {
                    case SelectionOperation.New:
                        SelectedRows = results;
                        break;
                    case SelectionOperation.Add:
                        if (SelectedRows == null) {
                            SelectedRows = results;
                        } else {
                            SelectedRows = SelectedRows.Union(results).ToArray();
                        }
                        break;
                    case SelectionOperation.Subtract:
                        if (SelectedRows != null) {
                            List<DBFRow> nRows = new List<DBFRow>(SelectedRows);
                            foreach (DBFRow r in results) {
                                nRows.Remove(r);
                            }
                            SelectedRows = nRows.ToArray();
                        }
                        break;
                }
            } catch {
                SelectedRows = null;
            }
            GetSelectedVertices();
            Dispatcher.Invoke(new VoidDelegate(UpdateRecordLabels));
            Dispatcher.Invoke(new VoidDelegate(UnlockInterface));
        }

        private void txtComparisonValue_TextChanged(object sender, TextChangedEventArgs e) {
            LogicalComparisonInput = txtComparisonValue.Text;
        }

        private void cbSelectionOperation_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            SelectedOperation = (SelectionOperation)cbSelectionOperation.SelectedIndex;
        }

        /// <summary>
        /// Same locking pattern as All_Click.
        /// </summary>
        private void Invert_Click(object sender, RoutedEventArgs e) {
            if (cbShapefiles.SelectedIndex == -1) return;
            LockInterface();
            BeginInvert();            
        }

        private void BeginInvert() {
            ThreadManager.LaunchThread(Invert, ref InvertThreadKill, "DBF Invert", System.Threading.ThreadPriority.Normal);
        }

        /// <summary>
        /// Inverts the selection against the full table. With no selection, or an empty one, it
        /// delegates to SelectAll, which does its own unlocking and label update; hence the
        /// immediate return. Otherwise the slot of each selected row is nulled by ID and the
        /// remaining rows are kept: five records with IDs 1 and 3 selected leave rows 0, 2 and 4.
        /// This requires row.ID to equal the row's index in Records.
        /// </summary>
        private void Invert() {
            try {
                CacheDBF();
                if (SelectedRows == null || SelectedRows.Length == 0) {
                    SelectAll();
                    return;
                }
                List<DBFRow> tmp = CurrentTable.Records.ToList();
                for (int a = 0; a < SelectedRows.Length; a++) {
                    tmp[SelectedRows[a].ID] = null;
                }
                SelectedRows = tmp.Where(x => x != null).ToArray();
                GetSelectedVertices();
            } catch (Exception ex) {
                SelectedRows = null;
            }
            Dispatcher.Invoke(new VoidDelegate(UnlockInterface));
            Dispatcher.Invoke(new VoidDelegate(UpdateRecordLabels));
        }

        /// <summary>
        /// Extraction needs a non-empty selection. By then CacheDBF has loaded CurrentShapefile,
        /// which DoLayerCreation uses without reloading.
        /// </summary>
        private void CreateLayer_Click(object sender, RoutedEventArgs e) {
            if (SelectedRows == null || SelectedRows.Length == 0) return;
            LockInterface();
            ThreadManager.LaunchThread(DoLayerCreation, ref LayerCreateKill, "Feature Extraction", System.Threading.ThreadPriority.Normal);
        }

        /// Never write to the shapefile directly. Not only is this old-school, but it allows us
        /// to enforce order in the shapefile package. I hate to admit it, but some of the DMA-produced
        /// shapefiles are very disordered, and watching a renderer execute shuffled IO is painful.
        private void DoLayerCreation() {
            // Writes the selection as a new feature layer of the selected package. Rows flagged as
            // deleted (DeletionMarker '*') and rows whose feature has shape type 0 are left out.
            ShapefileMetadata smd = Geographer.ShapefilePackages[SelectedShapefilePK];
            Shapefile shp = CurrentShapefile;
            DBFRow[] selectedRecords = SelectedRows.Where(x => x.DeletionMarker != '*').Where(x => shp.Features[x.ID].GetShapeType() != 0).ToArray();
            

            // An empty name, or one already used in the package, ends the job before the archive
            // is opened.
            string newLayerName = txtNewLayerName;
            if (newLayerName == "" || smd.FeatureLayers.Select(x => x.Name).Contains(newLayerName)) { // if the name is empty or it exists already
                Dispatcher.Invoke(new VoidDelegate(UnlockInterface));
                return;
            }

            // Features are looked up by row ID, in the order of the filtered selection.
            Feature[] featuresToExtract = selectedRecords.Select(x => shp.Features[x.ID]).ToArray();

            ZipArchive archive = new ZipArchive(new FileStream(smd.Path, FileMode.Open), ZipArchiveMode.Update);
            
            // Layer bounds entry: for each extracted feature, its four bounds and its record
            // number, in selection order. Unlike the .rtx written at import, features are not
            // split by SplitDateline, and the trailing int is the record number rather than a
            // running ID.
            BinaryWriter rtreeVB = new BinaryWriter(archive.CreateEntry(newLayerName + ".rtx", CompressionLevel.Optimal).Open());
            foreach (Feature f in featuresToExtract) {
                double[] bounds = f.GetBounds();
                rtreeVB.Write(bounds[0]);
                rtreeVB.Write(bounds[1]);
                rtreeVB.Write(bounds[2]);
                rtreeVB.Write(bounds[3]);
                rtreeVB.Write(f.GetRecordNumber());
            }
            rtreeVB.Close();

            // Defaults for a new layer: white foreground of width 1 over a black background of
            // width 2, a transparent fill that is off, no overlays, and MinScale and MaxScale of
            // −1.
            FeatureLayerMetadata layer = new FeatureLayerMetadata();
            layer.sm = smd;
            layer.Name = newLayerName;
            layer.MinScale = -1;
            layer.MaxScale = -1;
            layer.ForeColor = Colors.White;
            layer.BgndColor = Colors.Black;
            layer.FillColor = Colors.Transparent;
            layer.EnableFG = true;
            layer.EnableBG = true;
            layer.EnableFill = false;
            layer.OverlayFG = false;
            layer.OverlayBG = false;
            layer.OverlayFill = false;
            layer.ThicknessFG = 1;
            layer.ThicknessBG = 2;
            // The layer is added to the shared metadata before metadata.txt is rewritten below, so
            // the new file includes it.
            smd.FeatureLayers.Add(layer);
            
            Geographer.UpdateGISLayers();

            // metadata.txt and md5 are replaced over three update sessions. First the old metadata
            // entry is deleted and committed. Then the new one is written and the md5 entry
            // removed. Finally the archive is reopened, so GenerateMD5 checksums the final
            // contents.
            ZipArchiveEntry me1 = archive.GetEntry("metadata.txt");
            me1.Delete();
            archive.Dispose();

            archive = new ZipArchive(new FileStream(smd.Path, FileMode.Open), ZipArchiveMode.Update);
            ZipArchiveEntry me = archive.CreateEntry("metadata.txt");
            smd.ToStream(me.Open());

            archive.GetEntry("md5").Delete();
            archive.Dispose();

            // regenerate checksums
            archive = new ZipArchive(new FileStream(smd.Path, FileMode.Open), ZipArchiveMode.Update);
            GURUPK.GenerateMD5(archive);
            archive.Dispose();

            // The package's Vertices are dropped before RefreshGeometry runs. The lists are
            // rebuilt on the UI thread before unlocking, and the save is scheduled last.
            smd.Vertices = null;
            Geographer.RefreshGeometry(false);

            Dispatcher.Invoke(new VoidDelegate(PopulateLayers));
            Dispatcher.Invoke(new VoidDelegate(PopulateGISLayerInterface));
            Dispatcher.Invoke(new VoidDelegate(UnlockInterface));
            smd.UncommittedChanges = true;
            TriggerSave();
        }

        /// <summary>
        /// Quotes are stripped before the name is used. The box turns light coral when the name is
        /// already taken in the selected package, matching the check DoLayerCreation makes.
        /// </summary>
        private void txtExtractedLayerName_TextChanged(object sender, TextChangedEventArgs e) {
            txtNewLayerName = txtExtractedLayerName.Text.Replace("\"", "");/// Remove the quotations, so as not to break handling of campaign paths in the UI
            if (SelectedShapefilePK >= 0 && SelectedShapefilePK < Geographer.ShapefilePackages.Count && Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers.Select(x => x.Name).Contains(txtNewLayerName)) {
                txtExtractedLayerName.Background = Brushes.LightCoral;
            } else { txtExtractedLayerName.Background = Brushes.White; }
        }

        /// <summary>
        /// Fills the extracted-layer list from the package's FeatureLayers, in order. Selecting the
        /// first item sets SelectedFeatureSet through lbExtractedLayers_SelectionChanged.
        /// </summary>
        private void PopulateLayers() {
            lbExtractedLayers.Items.Clear();
            if (SelectedShapefilePK == -1) return;

            List<string> LayerNames = Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers.Select(x => x.Name).ToList();
            foreach (string str in LayerNames) {
                ListViewItem lb = new ListViewItem();
                lb.Content = str;
                lbExtractedLayers.Items.Add(lb);
            }
            if (lbExtractedLayers.Items.Count > 0) lbExtractedLayers.SelectedIndex = 0;
        }

        private void lbExtractedLayers_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            SelectedFeatureSet = lbExtractedLayers.SelectedIndex;
            SetupFeatureLayerConfigurationGUI();
        }

        /// <summary>
        /// Loads the selected layer's settings into the style editor. The scale, enable and
        /// thickness handlers are detached while the controls are set, so loading does not write
        /// back, mark the package changed or schedule a save; they are attached again afterwards.
        /// The sample shape matching the package type is shown, the foreground swatch is selected
        /// and the samples are synced.
        /// </summary>
        private void SetupFeatureLayerConfigurationGUI() {
            if (SelectedFeatureSet == -1) {
                ClearFeatureLayerConfig();
                return;
            }
            FeatureLayerMetadata LayerData = Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet];
            txtMinScale.TextChanged -= txtMinScale_TextChanged;
            txtMinScale.Text = LayerData.MinScale.ToString("0");
            txtMinScale.TextChanged += txtMinScale_TextChanged;

            txtMaxScale.TextChanged -= txtMaxScale_TextChanged;
            txtMaxScale.Text = LayerData.MaxScale.ToString("0");
            txtMaxScale.TextChanged += txtMaxScale_TextChanged;

            ckbEnableFG.Checked -= ckbEnable_CheckChanged;
            ckbEnableBG.Checked -= ckbEnable_CheckChanged;
            ckbEnableFill.Checked -= ckbEnable_CheckChanged;
            ckbEnableFG.Unchecked -= ckbEnable_CheckChanged;
            ckbEnableBG.Unchecked -= ckbEnable_CheckChanged;
            ckbEnableFill.Unchecked -= ckbEnable_CheckChanged;

            txtThicknessFG.TextChanged -= txtThickness_TextChanged;
            txtThicknessBG.TextChanged -= txtThickness_TextChanged;

            ckbEnableFG.IsChecked = LayerData.EnableFG;
            ckbEnableBG.IsChecked = LayerData.EnableBG;
            ckbEnableFill.IsChecked = LayerData.EnableFill;
            ckbOverlayFG.IsChecked = LayerData.OverlayFG;
            ckbOverlayBG.IsChecked = LayerData.OverlayBG;
            ckbOverlayFill.IsChecked = LayerData.OverlayFill;
            txtThicknessFG.Text = LayerData.ThicknessFG.ToString();
            txtThicknessBG.Text = LayerData.ThicknessBG.ToString();

            txtLabelFormat.Text = LayerData.LabelFormat;

            lbFieldNames.Items.Clear();
            // Lists the package's field names, so that double-clicking one adds it to the label
            // format.
            LayerData.sm.FieldNames.ForEach(x => lbFieldNames.Items.Add(x));
            
            ckbEnableFG.Checked += ckbEnable_CheckChanged;
            ckbEnableBG.Checked += ckbEnable_CheckChanged;
            ckbEnableFill.Checked += ckbEnable_CheckChanged;
            ckbEnableFG.Unchecked += ckbEnable_CheckChanged;
            ckbEnableBG.Unchecked += ckbEnable_CheckChanged;
            ckbEnableFill.Unchecked += ckbEnable_CheckChanged;

            txtThicknessFG.TextChanged += txtThickness_TextChanged;
            txtThicknessBG.TextChanged += txtThickness_TextChanged;
            swatchFG.Fill = new SolidColorBrush(LayerData.ForeColor);
            swatchBG.Fill = new SolidColorBrush(LayerData.BgndColor);
            swatchFill.Fill = new SolidColorBrush(LayerData.FillColor);

            // Sample visibility by package type string. Point types show the dot, polyline types
            // the two strokes, and polygon types and MultiPatch the outline and fill.
            if (SelectedShapefilePK != -1) {
                switch (Geographer.ShapefilePackages[SelectedShapefilePK].Type) {
                    case "Point":
                    case "PointM":
                    case "PointZ":
                    case "MultiPoint":
                    case "MultiPointM":
                    case "MultiPointZ":
                        ellSamplePoint.Visibility = Visibility.Visible;
                        polylineSampleFG.Visibility = Visibility.Hidden;
                        polylineSampleBG.Visibility = Visibility.Hidden;
                        polygonSampleFG.Visibility = Visibility.Hidden;
                        polygonSampleBG.Visibility = Visibility.Hidden;
                        polygonSampleFill.Visibility = Visibility.Hidden;
                        break;
                    case "Polyline":
                    case "PolylineM":
                    case "PolylineZ":
                        ellSamplePoint.Visibility = Visibility.Hidden;
                        polylineSampleFG.Visibility = Visibility.Visible;
                        polylineSampleBG.Visibility = Visibility.Visible;
                        polygonSampleFG.Visibility = Visibility.Hidden;
                        polygonSampleBG.Visibility = Visibility.Hidden;
                        polygonSampleFill.Visibility = Visibility.Hidden;
                        break;
                    case "Polygon":
                    case "PolygonM":
                    case "PolygonZ":
                    case "MultiPatch":
                        ellSamplePoint.Visibility = Visibility.Hidden;
                        polylineSampleFG.Visibility = Visibility.Hidden;
                        polylineSampleBG.Visibility = Visibility.Hidden;
                        polygonSampleFG.Visibility = Visibility.Visible;
                        polygonSampleBG.Visibility = Visibility.Visible;
                        polygonSampleFill.Visibility = Visibility.Visible;
                        break;
                }
            }

            // Passing swatchFG with a null event selects the foreground swatch as if it had been
            // clicked.
            swatch_PreviewMouseUp(swatchFG, null);
            MatchSamplesToFLM();
        }

        /// <summary>
        /// Blanks every editor control and hides all samples and swatch outlines when no layer is
        /// selected.
        /// </summary>
        private void ClearFeatureLayerConfig() {
            txtRenameFeatureLayer.Text = "";
            txtMinScale.Text = "";
            txtMaxScale.Text = "";
            ckbEnableFG.IsChecked = false;
            ckbEnableBG.IsChecked = false;
            ckbEnableFill.IsChecked = false;
            ckbOverlayFG.IsChecked = false;
            ckbOverlayBG.IsChecked = false;
            ckbOverlayFill.IsChecked = false;
            txtThicknessFG.Text = "";
            txtThicknessBG.Text = "";
            swatchFG.Fill = new SolidColorBrush(Colors.Transparent);
            swatchBG.Fill = new SolidColorBrush(Colors.Transparent);
            swatchFill.Fill = new SolidColorBrush(Colors.Transparent);

            polyFG.Visibility = Visibility.Hidden;
            polyBG.Visibility = Visibility.Hidden;
            polyFill.Visibility = Visibility.Hidden;

            sldR.Value = 0;
            sldG.Value = 0;
            sldB.Value = 0;
            sldA.Value = 0;

            ellSamplePoint.Visibility = Visibility.Hidden;
            polylineSampleFG.Visibility = Visibility.Hidden;
            polylineSampleBG.Visibility = Visibility.Hidden;
            polygonSampleFG.Visibility = Visibility.Hidden;
            polygonSampleBG.Visibility = Visibility.Hidden;
            polygonSampleFill.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Selects swatch 0, 1 or 2 (foreground, background, fill) from the rectangle's Tag.
        /// Switching to another swatch while a colour is unapplied discards that colour first. The
        /// outline then marks the chosen swatch, and the RGBA controls load that role's stored
        /// colour with their handlers detached. With no package, no layer or no sender, the editor
        /// resets to transparent.
        /// </summary>
        private void swatch_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
            if (SelectedShapefilePK == -1 || SelectedFeatureSet == -1 || sender == null) {
                polyFG.Visibility = Visibility.Hidden;
                polyBG.Visibility = Visibility.Hidden;
                polyFill.Visibility = Visibility.Hidden;
                sldR.Value = 0;
                sldG.Value = 0;
                sldB.Value = 0;
                sldA.Value = 0;
                MatchColorGUItoFLM(Colors.Transparent, true);
                return;
            }
            int nSwatch = Convert.ToInt32((sender as System.Windows.Shapes.Rectangle).Tag);
            // DiscardUncommittedChanges still sees the old swatch value here, so it restores the
            // role that was being edited.
            if (nSwatch != swatch && UncommittedChanges) DiscardUncommittedChanges();
            swatch = nSwatch;

            switch (swatch) {
                case 0: {
                    polyFG.Visibility = Visibility.Visible;
                    polyBG.Visibility = Visibility.Hidden;
                    polyFill.Visibility = Visibility.Hidden;
                    MatchColorGUItoFLM(Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].ForeColor, true);
                } break;
                case 1: {
                    polyFG.Visibility = Visibility.Hidden;
                    polyBG.Visibility = Visibility.Visible;
                    polyFill.Visibility = Visibility.Hidden;
                    MatchColorGUItoFLM(Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].BgndColor, true);
                } break;
                case 2: {
                    polyFG.Visibility = Visibility.Hidden;
                    polyBG.Visibility = Visibility.Hidden;
                    polyFill.Visibility = Visibility.Visible;
                    MatchColorGUItoFLM(Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].FillColor, true);
                } break;
            }
        }

        /// <summary>
        /// Keeps the paired text box in step with a moved slider, detaching its handler so the two
        /// controls do not feed each other. It then marks the colour as unapplied and previews the
        /// four text boxes as ARGB. A box that is not an integer from 0 to 255 counts as 0; for
        /// example, "300" overflows Convert.ToByte and gives 0.
        /// </summary>
        private void ColorSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            Slider s = (Slider)sender;
            if (s.Tag == null) return;
            string channel = s.Tag.ToString();
            TextBox tb = null;
            switch (channel) {
                case "R": tb = txtR; break;
                case "G": tb = txtG; break;
                case "B": tb = txtB; break;
                case "A": tb = txtA; break;
            }
            tb.TextChanged -= txtColorComponent_TextChanged;
            tb.Text = ((int)e.NewValue).ToString();
            tb.TextChanged += txtColorComponent_TextChanged;

            CreateUncommittedChanges();
            byte A = 0, R = 0, G = 0, B = 0;
            try {
                A = Convert.ToByte(txtA.Text);
            } catch {
                // no-op
            }
            try {
                R = Convert.ToByte(txtR.Text);
            } catch {
                // no-op
            }
            try {
                G = Convert.ToByte(txtG.Text);
            } catch {
                // no-op
            }
            try {
                B = Convert.ToByte(txtB.Text);
            } catch {
                // no-op
            }
            MatchSamplesToChanges(Color.FromArgb(A, R, G, B));
        }

        /// <summary>
        /// Mirror of ColorSlider_ValueChanged: typed text sets the paired slider, and text that is
        /// not an integer sets it to 0. The same unapplied preview follows.
        /// </summary>
        private void txtColorComponent_TextChanged(object sender, TextChangedEventArgs e) {
            TextBox tb = (TextBox)sender;
            if (tb.Tag == null) return;
            string channel = tb.Tag.ToString();
            Slider s = null;
            switch (channel) {
                case "R": s = sldR; break;
                case "G": s = sldG; break;
                case "B": s = sldB; break;
                case "A": s = sldA; break;
            }
            s.ValueChanged -= ColorSlider_ValueChanged;
            try {
                s.Value = Convert.ToInt32(tb.Text);
            } catch {
                s.Value = 0;
            }
            s.ValueChanged += ColorSlider_ValueChanged;

            CreateUncommittedChanges();
            byte A = 0, R = 0, G = 0, B = 0;
            try {
                A = Convert.ToByte(txtA.Text);
            } catch {
                // no-op
            }
            try {
                R = Convert.ToByte(txtR.Text);
            } catch {
                // no-op
            }
            try {
                G = Convert.ToByte(txtG.Text);
            } catch {
                // no-op
            }
            try {
                B = Convert.ToByte(txtB.Text);
            } catch {
                // no-op
            }
            MatchSamplesToChanges(Color.FromArgb(A, R, G, B));
        }

        /// <summary>
        /// Loads colour c into the RGBA boxes and sliders, optionally with their handlers detached
        /// so no unapplied change is raised. It then redraws the samples and swatches from the
        /// layer's stored colours, not from c.
        /// </summary>
        private void MatchColorGUItoFLM(Color c, bool SuppressEvents = false) {
            if (SelectedFeatureSet == -1) return;
            if (SuppressEvents) {
                txtR.TextChanged -= txtColorComponent_TextChanged;
                txtG.TextChanged -= txtColorComponent_TextChanged;
                txtB.TextChanged -= txtColorComponent_TextChanged;
                txtA.TextChanged -= txtColorComponent_TextChanged;
                sldR.ValueChanged -= ColorSlider_ValueChanged;
                sldG.ValueChanged -= ColorSlider_ValueChanged;
                sldB.ValueChanged -= ColorSlider_ValueChanged;
                sldA.ValueChanged -= ColorSlider_ValueChanged;
            }
            txtR.Text = c.R.ToString();
            txtG.Text = c.G.ToString();
            txtB.Text = c.B.ToString();
            txtA.Text = c.A.ToString();

            sldR.Value = (int)c.R;
            sldG.Value = (int)c.G;
            sldB.Value = (int)c.B;
            sldA.Value = (int)c.A;

            SolidColorBrush scb_fg = new SolidColorBrush(Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].ForeColor);
            SolidColorBrush scb_bg = new SolidColorBrush(Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].BgndColor);
            SolidColorBrush scb_fill = new SolidColorBrush(Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].FillColor);

            ellSamplePoint.Fill = scb_fg;
            ellSamplePoint.Stroke = scb_bg;
            polylineSampleFG.Stroke = scb_fg;
            polylineSampleBG.Stroke = scb_bg;
            polygonSampleFG.Stroke = scb_fg;
            polygonSampleBG.Stroke = scb_bg;
            polygonSampleFill.Fill = scb_fill;

            swatchFG.Fill = scb_fg;
            swatchBG.Fill = scb_bg;
            swatchFill.Fill = scb_fill;

            if (SuppressEvents) {
                txtR.TextChanged += txtColorComponent_TextChanged;
                txtG.TextChanged += txtColorComponent_TextChanged;
                txtB.TextChanged += txtColorComponent_TextChanged;
                txtA.TextChanged += txtColorComponent_TextChanged;
                sldR.ValueChanged += ColorSlider_ValueChanged;
                sldG.ValueChanged += ColorSlider_ValueChanged;
                sldB.ValueChanged += ColorSlider_ValueChanged;
                sldA.ValueChanged += ColorSlider_ValueChanged;
            }
        }

        /// <summary>
        /// Previews the unapplied colour c in the role of the current swatch (0 foreground, 1
        /// background, 2 fill), while the other two roles show their stored colours.
        /// </summary>
        private void MatchSamplesToChanges(Color c) {
            if (SelectedFeatureSet == -1) return;
            SolidColorBrush scb_fg = new SolidColorBrush(Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].ForeColor);
            SolidColorBrush scb_bg = new SolidColorBrush(Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].BgndColor);
            SolidColorBrush scb_fill = new SolidColorBrush(Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].FillColor);
            SolidColorBrush scb_unc = new SolidColorBrush(c);
            switch (swatch) {
                case 0: {
                    ellSamplePoint.Fill = scb_unc;
                    ellSamplePoint.Stroke = scb_bg;
                    polylineSampleFG.Stroke = scb_unc;
                    polylineSampleBG.Stroke = scb_bg;
                    polygonSampleFG.Stroke = scb_unc;
                    polygonSampleBG.Stroke = scb_bg;
                    polygonSampleFill.Fill = scb_fill;
                    swatchFG.Fill = scb_unc;
                    swatchBG.Fill = scb_bg;
                    swatchFill.Fill = scb_fill;
                } break;
                case 1: {
                    ellSamplePoint.Fill = scb_fg;
                    ellSamplePoint.Stroke = scb_unc;
                    polylineSampleFG.Stroke = scb_fg;
                    polylineSampleBG.Stroke = scb_unc;
                    polygonSampleFG.Stroke = scb_fg;
                    polygonSampleBG.Stroke = scb_unc;
                    polygonSampleFill.Fill = scb_fill;
                    swatchFG.Fill = scb_fg;
                    swatchBG.Fill = scb_unc;
                    swatchFill.Fill = scb_fill;
                } break;
                case 2: {
                    ellSamplePoint.Fill = scb_fg;
                    ellSamplePoint.Stroke = scb_bg;
                    polylineSampleFG.Stroke = scb_fg;
                    polylineSampleBG.Stroke = scb_bg;
                    polygonSampleFG.Stroke = scb_fg;
                    polygonSampleBG.Stroke = scb_bg;
                    polygonSampleFill.Fill = scb_unc;
                    swatchFG.Fill = scb_fg;
                    swatchBG.Fill = scb_bg;
                    swatchFill.Fill = scb_unc;
                } break;
            }
        }


        /// <summary>
        /// Applies the layer's stored colours, enable flags and thicknesses to the sample for the
        /// package type, counting negative thicknesses as 0. It requires both a selected package
        /// and a selected layer.
        /// </summary>
        private void MatchSamplesToFLM() {
            SolidColorBrush scb_fg = new SolidColorBrush(Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].ForeColor);
            SolidColorBrush scb_bg = new SolidColorBrush(Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].BgndColor);
            SolidColorBrush scb_fill = new SolidColorBrush(Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].FillColor);
            FeatureLayerMetadata flm = Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet];
            switch (Geographer.ShapefilePackages[SelectedShapefilePK].Type) {
                case "Point":
                case "PointM":
                case "PointZ":
                case "MultiPoint":
                case "MultiPointM":
                case "MultiPointZ": {
                    ellSamplePoint.Fill = scb_fg;
                    ellSamplePoint.Stroke = scb_bg;
                    // For points, only a single enabled role reshapes the dot. Foreground alone
                    // gives a dot of 3 + ThicknessFG (4 px for width 1), filled in the foreground
                    // colour with no stroke. With both roles enabled, the dot keeps its previous
                    // size and visibility.
                    if (!flm.EnableFG && !flm.EnableBG) {
                        ellSamplePoint.Visibility = Visibility.Hidden;
                    }
                    if (flm.EnableFG && !flm.EnableBG) {
                        ellSamplePoint.Visibility = Visibility.Visible;
                        ellSamplePoint.Fill = scb_fg;
                        ellSamplePoint.Width = 3 + Math.Max(flm.ThicknessFG, 0);
                        ellSamplePoint.Height = 3 + Math.Max(flm.ThicknessFG, 0);
                        ellSamplePoint.StrokeThickness = 0;
                    }
                    if (!flm.EnableFG && flm.EnableBG) {
                        ellSamplePoint.Visibility = Visibility.Visible;
                        ellSamplePoint.Fill = scb_bg;
                        ellSamplePoint.Width = 3 + Math.Max(flm.ThicknessBG, 0);
                        ellSamplePoint.Height = 3 + Math.Max(flm.ThicknessBG, 0);
                        ellSamplePoint.StrokeThickness = 0;
                    }
                } break;
                case "Polyline":
                case "PolylineM":
                case "PolylineZ": {
                    polylineSampleFG.Stroke = scb_fg;
                    polylineSampleBG.Stroke = scb_bg;
                    if (flm.EnableFG) {
                        polylineSampleFG.Visibility = Visibility.Visible;
                    } else {
                        polylineSampleFG.Visibility = Visibility.Hidden;
                    }
                    if (flm.EnableBG) {
                        polylineSampleBG.Visibility = Visibility.Visible;
                    } else {
                        polylineSampleBG.Visibility = Visibility.Hidden;
                    }
                    polylineSampleFG.StrokeThickness = Math.Max(flm.ThicknessFG, 0);
                    polylineSampleBG.StrokeThickness = Math.Max(flm.ThicknessBG, 0);
                } break;
                case "Polygon":
                case "PolygonM":
                case "PolygonZ":
                case "MultiPatch": {
                    polygonSampleFG.Stroke = scb_fg;
                    polygonSampleBG.Stroke = scb_bg;
                    polygonSampleFill.Fill = scb_fill;

                    if (flm.EnableFG) {
                        polygonSampleFG.Visibility = Visibility.Visible;
                    } else {
                        polygonSampleFG.Visibility = Visibility.Hidden;
                    }
                    if (flm.EnableBG) {
                        polygonSampleBG.Visibility = Visibility.Visible;
                    } else {
                        polygonSampleBG.Visibility = Visibility.Hidden;
                    }
                    if (flm.EnableFill) {
                        polygonSampleFill.Visibility = Visibility.Visible;
                    } else {
                        polygonSampleFill.Visibility = Visibility.Hidden;
                    }

                    polygonSampleFG.StrokeThickness = Math.Max(flm.ThicknessFG, 0);
                    polygonSampleBG.StrokeThickness = Math.Max(flm.ThicknessBG, 0);
                } break;
            }
        }

        /// <summary>
        /// Marks a colour as unapplied and enables Revert and Apply.
        /// </summary>
        private void CreateUncommittedChanges() {
            btnRevert.IsEnabled = true;
            btnApply.IsEnabled = true;
            UncommittedChanges = true;
        }

        /// <summary>
        /// Drops the unapplied colour by reloading the stored colour of the current swatch and
        /// restoring the samples.
        /// </summary>
        private void DiscardUncommittedChanges() {
            btnRevert.IsEnabled = false;
            btnApply.IsEnabled = false;
            UncommittedChanges = false;
            switch (swatch) {
                case 0: { MatchColorGUItoFLM(Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].ForeColor, true); } break;
                case 1: { MatchColorGUItoFLM(Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].BgndColor, true); } break;
                case 2: { MatchColorGUItoFLM(Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].FillColor, true); } break;
            }
            MatchSamplesToFLM();
        }

        private void btnRevert_Click(object sender, RoutedEventArgs e) {
            DiscardUncommittedChanges();
        }

        /// <summary>
        /// Commits the RGBA boxes to the role of the current swatch, with unparsable channels as 0.
        /// DiscardUncommittedChanges then reloads the editor from the value just stored, and the
        /// package is marked dirty with a save scheduled.
        /// </summary>
        private void btnApply_Click(object sender, RoutedEventArgs e) {
            if (!UncommittedChanges) return;
            byte A = 0, R = 0, G = 0, B = 0;
            try {
                A = Convert.ToByte(txtA.Text);
            } catch {
                // no-op
            }
            try {
                R = Convert.ToByte(txtR.Text);
            } catch {
                // no-op
            }
            try {
                G = Convert.ToByte(txtG.Text);
            } catch {
                // no-op
            }
            try {
                B = Convert.ToByte(txtB.Text);
            } catch {
                // no-op
            }
            Color C = Color.FromArgb(A, R, G, B);
            switch (swatch) {
                case 0: {
                    Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].ForeColor = C;
                } break;
                case 1: {
                    Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].BgndColor = C;
                } break;
                case 2: {
                    Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].FillColor = C;
                } break;
            }
            DiscardUncommittedChanges();
            Geographer.ShapefilePackages[SelectedShapefilePK].UncommittedChanges = true;
            TriggerSave();
        }

        /// <summary>
        /// Ignored while no layer is selected or the window is hidden. The checkbox Tag picks the
        /// role.
        /// </summary>
        private void ckbEnable_CheckChanged(object sender, RoutedEventArgs e) {
            if (SelectedFeatureSet == -1 || !IsVisible) return;
            CheckBox s = sender as CheckBox;
            if (s.Tag == null) return;
            string type = s.Tag.ToString();
            bool t = (sender as CheckBox).IsChecked.Value;
            switch (type) {
                case "FG":
                    Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].EnableFG = t;
                    break;
                case "BG":
                    Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].EnableBG = t;
                    break;
                case "Fill":
                    Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].EnableFill = t;
                    break;
            }
            Geographer.ShapefilePackages[SelectedShapefilePK].UncommittedChanges = true;
            TriggerSave();
            MatchSamplesToFLM();
            // MatchSamplesToFLM redraws with the stored colours, so a pending unapplied colour is
            // previewed again afterwards.
            if (UncommittedChanges) {
                byte A = 0, R = 0, G = 0, B = 0;
                try {
                    A = Convert.ToByte(txtA.Text);
                } catch {
                    // no-op
                }
                try {
                    R = Convert.ToByte(txtR.Text);
                } catch {
                    // no-op
                }
                try {
                    G = Convert.ToByte(txtG.Text);
                } catch {
                    // no-op
                }
                try {
                    B = Convert.ToByte(txtB.Text);
                } catch {
                    // no-op
                }
                MatchSamplesToChanges(Color.FromArgb(A, R, G, B));
            }
        }

        /// <summary>
        /// Same guards and Tag roles as ckbEnable_CheckChanged, for the overlay flags.
        /// </summary>
        private void ckbOverlay_CheckChanged(object sender, RoutedEventArgs e) {
            if (SelectedFeatureSet == -1 || !IsVisible) return;
            CheckBox s = sender as CheckBox;
            if (s.Tag == null) return;
            string type = s.Tag.ToString();
            bool t = (sender as CheckBox).IsChecked.Value;
            switch (type) {
                case "FG":
                    Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].OverlayFG = t;
                    break;
                case "BG":
                    Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].OverlayBG = t;
                    break;
                case "Fill":
                    Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].OverlayFill = t;
                    break;
            }
            Geographer.ShapefilePackages[SelectedShapefilePK].UncommittedChanges = true;
            TriggerSave();
            MatchSamplesToFLM();
        }

        /// <summary>
        /// Text that does not parse with invariant culture sets a thickness of 1. The "Fill" Tag
        /// has no thickness and changes nothing on the layer, but a save is still scheduled.
        /// </summary>
        private void txtThickness_TextChanged(object sender, TextChangedEventArgs e) {
            if (SelectedFeatureSet == -1 || !IsVisible) return;
            TextBox s = sender as TextBox;
            if (s.Tag == null) return;
            string type = s.Tag.ToString();
            string t = (sender as TextBox).Text;
            double nt = 1;
            try {
                 nt = Convert.ToDouble(t, CultureInfo.InvariantCulture);
            } catch {
                // no-op
            }
            switch (type) {
                case "FG":
                    Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].ThicknessFG = nt;
                    break;
                case "BG":
                    Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].ThicknessBG = nt;
                    break;
                case "Fill":
                    break;
            }
            Geographer.ShapefilePackages[SelectedShapefilePK].UncommittedChanges = true;
            TriggerSave();
            MatchSamplesToFLM();
        }

        /// <summary>
        /// Stores the lookup format text on the package on every keystroke; TriggerSave coalesces
        /// the writes.
        /// </summary>
        private void txtSHPFormat_TextChanged(object sender, TextChangedEventArgs e) {
            if (SelectedShapefilePK == -1) return;

            /// Text string configuration: \FieldName\<whocares>\
            /// Always grab the first non-empty string between backslashes.

            Geographer.ShapefilePackages[SelectedShapefilePK].LookupFormat = txtSHPFormat.Text;
            Geographer.ShapefilePackages[SelectedShapefilePK].UncommittedChanges = true;
            TriggerSave();
        }

        /// <summary>
        /// Debounces saves. Every call resets the countdown to 2000 ms and starts DelayedSave only
        /// if none is running, so a burst of edits produces one save about 2 s after the last one.
        /// </summary>
        private void TriggerSave() {
            lock (TimerLocker) {
                SaveTimeout = 2000;
                if (SaveWorker == null) {
                    SaveWorker = ThreadManager.LaunchThread(DelayedSave, ref SaveWorkerKill, "GIS Save", System.Threading.ThreadPriority.Normal);
                }
            }
        }

        /// <summary>
        /// Counts SaveTimeout down by 10 after each 10 ms sleep while DBFPause is clear, so a
        /// package read in CacheDBF postpones the save.
        /// </summary>
        private void DelayedSave() {
            // wait until DBF is done accessing, or for 2 seconds (+10ms error)
            while (SaveTimeout > 0) {
                if (!DBFPause) {
                    lock (TimerLocker) {
                        SaveTimeout -= 10;
                    }
                }
                Thread.Sleep(10);
            }

            // SaveWorker is cleared before writing, so an edit made during the write starts a
            // fresh worker and a later save instead of being lost.
            SaveWorker = null;
            Dispatcher.Invoke(new VoidDelegate(ShowSave));
            Geographer.WriteShapefileMetadataChanges();
            Geographer.SaveGISLayerSettings();
            Geographer.RefreshGeometry(false);
            Dispatcher.Invoke(new VoidDelegate(HideSave));
        }

        private void ShowSave() {
            lblSaving.Visibility = Visibility.Visible;
        }

        private void HideSave() {
            lblSaving.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Records whether lookup is enabled for the layer, with the same guards as the other
        /// editors.
        /// </summary>
        private void ckbEnableLookup_Checked(object sender, RoutedEventArgs e) {
            if (SelectedFeatureSet == -1 || !IsVisible) return;
            Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].EnableLookup = (sender as CheckBox).IsChecked.Value;
            Geographer.ShapefilePackages[SelectedShapefilePK].UncommittedChanges = true;
            TriggerSave();
        }

        /// <summary>
        /// Text that does not parse sets −1, the value new layers start with.
        /// </summary>
        private void txtMinScale_TextChanged(object sender, TextChangedEventArgs e) {
            if (SelectedFeatureSet == -1 || !IsVisible) return;
            double NewMinScale = -1;
            try {
                NewMinScale = Convert.ToDouble(txtMinScale.Text, CultureInfo.InvariantCulture);
            } catch {
                // no-op
            }
            Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].MinScale = NewMinScale;
            Geographer.ShapefilePackages[SelectedShapefilePK].UncommittedChanges = true;
            TriggerSave();
        }

        /// <summary>
        /// Same rule as the minimum scale: text that does not parse sets −1.
        /// </summary>
        private void txtMaxScale_TextChanged(object sender, TextChangedEventArgs e) {
            if (SelectedFeatureSet == -1 || !IsVisible) return;
            double NewMaxScale = -1;
            try {
                NewMaxScale = Convert.ToDouble(txtMaxScale.Text, CultureInfo.InvariantCulture);
            } catch {
                // no-op
            }
            Geographer.ShapefilePackages[SelectedShapefilePK].FeatureLayers[SelectedFeatureSet].MaxScale = NewMaxScale;
            Geographer.ShapefilePackages[SelectedShapefilePK].UncommittedChanges = true;
            TriggerSave();
        }

        /// <summary>
        /// Adds an empty GIS layer when the name is non-empty and not already used, then refreshes
        /// the tree and schedules a save.
        /// </summary>
        private void btnCreateGISLayer_Click(object sender, RoutedEventArgs e) {
            string newName = txtNewGISLayerName.Text;
            List<string> names = Geographer.GISLayers.Select(x => x.Name).ToList();
            if (newName == "" || names.Contains(newName)) return;

            GISLayerMetadata glm = new GISLayerMetadata(newName);
            Geographer.GISLayers.Add(glm);
            Geographer.UpdateGISLayers();
            Dispatcher.Invoke(new VoidDelegate(PopulateGISLayerInterface));
            TriggerSave();
        }

        /// <summary>
        /// Removing a layer above the {Data} slot lowers DataPosition by one, so {Data} keeps its
        /// place among the remaining layers. With A, B, {Data}, C (DataPosition 2), deleting A
        /// leaves B, {Data}, C with DataPosition 1.
        /// </summary>
        private void btnDeleteGISLayer_Click(object sender, RoutedEventArgs e) {
            int idx = lbGIS_GISLayers.SelectedIndex;
            if (idx != -1) {
                Geographer.GISLayers.RemoveAt(idx);
                if (idx < Geographer.DataPosition) {
                    Geographer.DataPosition--;
                }
                Geographer.UpdateGISLayers();
            }
            Dispatcher.Invoke(new VoidDelegate(PopulateGISLayerInterface));
            TriggerSave();
        }

        /// <summary>
        /// Rebuilds the GIS layer list, the tree and the unassigned list from Geographer. Each tree
        /// header is a ListViewItem whose Tag is its TreeViewItem, so clicks on the header select
        /// or expand that item. Saved TVISelected flags choose the item to select; when several are
        /// flagged, the last one visited wins.
        /// </summary>
        private void PopulateGISLayerInterface() {
            lbGIS_GISLayers.Items.Clear();
            foreach (GISLayerMetadata layer in Geographer.GISLayers) {
                lbGIS_GISLayers.Items.Add(layer.Name);
            }
            tviGIS.Items.Clear();
            TreeViewItem toSelect = null;
            foreach (GISLayerMetadata layer in Geographer.GISLayers) {
                TreeViewItem smItem = new TreeViewItem();
                ListViewItem harness = new ListViewItem();
                smItem.Header = harness;
                smItem.Tag = layer;
                smItem.IsSelected = layer.TVISelected;
                smItem.IsExpanded = layer.TVIExpanded;
                smItem.Expanded += TVI_Expanded;
                smItem.Collapsed += TVI_Expanded;
                if (layer.TVISelected) toSelect = smItem;
                harness.Content = layer.Name;
                harness.MinWidth = 100;
                harness.Tag = smItem;
                harness.PreviewMouseUp += Lvi_glm_PreviewMouseUp;
                harness.PreviewMouseDoubleClick += Lvi_glm_PreviewMouseDoubleClick;
                // Shapefile children are added in SHPNames order, which btnUnassign_Click relies
                // on to map a child position to a list index.
                for (int a = 0; a < layer.SHPNames.Count; a++) {
                    ShapefileMetadata smd = layer.SHPMetadata[a];
                    TreeViewItem shpItem = new TreeViewItem();
                    ListViewItem harness2 = new ListViewItem();
                    shpItem.Header = harness2;
                    shpItem.Tag = smd;
                    shpItem.IsExpanded = smd != null && smd.TVIExpanded;
                    shpItem.Expanded += TVI_Expanded;
                    shpItem.Collapsed += TVI_Expanded;
                    if (smd != null && smd.TVISelected) toSelect = shpItem;
                    harness2.Content = layer.SHPNames[a];
                    harness2.MinWidth = 100;
                    harness2.Tag = shpItem;
                    harness2.PreviewMouseUp += Tvi_sm_PreviewMouseUp;
                    harness2.PreviewMouseDoubleClick += Tvi_sm_PreviewMouseDoubleClick;
                    // A name with no matching metadata is still shown, on a yellow background, and
                    // gets no feature-layer children.
                    if (smd == null) {
                        harness2.Content = layer.SHPNames[a];
                        harness2.Background = new SolidColorBrush(Colors.Yellow);
                    } else {
                        harness2.Content = smd.Name;
                        foreach (FeatureLayerMetadata flm in smd.FeatureLayers) {
                            TreeViewItem flItem = new TreeViewItem();
                            flItem.Header = flm.Name;
                            flItem.Tag = flm;
                            shpItem.Items.Add(flItem);
                            if (flm.TVISelected) toSelect = flItem;
                        }
                    }
                    smItem.Items.Add(shpItem);
                }
                tviGIS.Items.Add(smItem);
            }
            // {Data} is a pseudo-item inserted at DataPosition, so it sits just before
            // GISLayers[DataPosition]. Its Tag is the string "DATA" rather than metadata, so it
            // holds no selection or expansion state.
            if (Geographer.DataPosition < 0) Geographer.DataPosition = 0;
            TreeViewItem dataItem = new TreeViewItem();
            ListViewItem unmutable = new ListViewItem();
            unmutable.Tag = dataItem;
            unmutable.Content = "{Data}";
            unmutable.PreviewMouseUp += Lvi_glm_PreviewMouseUp;
            dataItem.Header = unmutable;
            dataItem.Tag = "DATA";
            if (tviGIS.Items.Count > 0) {
                tviGIS.Items.Insert(Geographer.DataPosition, dataItem);
            } else tviGIS.Items.Add(dataItem);
            if (toSelect != null) toSelect.IsSelected = true;

            lbUnassignedShapefiles.Items.Clear();
            foreach (ShapefileMetadata smt in Geographer.UnassignedShapefiles) {
                ListViewItem lvi = new ListViewItem();
                lvi.Content = smt.Name;
                lvi.Tag = smt;
                lbUnassignedShapefiles.Items.Add(lvi);
            }
        }

        /// <summary>
        /// Copies the item's expanded state onto its GIS layer or shapefile metadata, so
        /// PopulateGISLayerInterface can restore it after a rebuild.
        /// </summary>
        void TVI_Expanded(object sender, RoutedEventArgs e) {
            TreeViewItem tvi = sender as TreeViewItem;
            GISLayerMetadata tagCast1 = tvi.Tag as GISLayerMetadata;
            ShapefileMetadata tagCast2 = tvi.Tag as ShapefileMetadata;

            if (tagCast1 != null) tagCast1.TVIExpanded = tvi.IsExpanded;
            if (tagCast2 != null) tagCast2.TVIExpanded = tvi.IsExpanded;
        }

        /// <summary>
        /// Double-click toggles expansion and selects the item; a single click (mouse up) only
        /// selects it.
        /// </summary>
        private void Tvi_sm_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e) {
            TreeViewItem smItem = (sender as ListViewItem).Tag as TreeViewItem;
            smItem.IsExpanded = !smItem.IsExpanded;
            smItem.IsSelected = true;
        }

        private void Tvi_sm_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
            TreeViewItem smItem = (sender as ListViewItem).Tag as TreeViewItem;
            smItem.IsSelected = true;
            
        }

        private void Lvi_glm_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e) {
            TreeViewItem smItem = (sender as ListViewItem).Tag as TreeViewItem;
            smItem.IsExpanded = !smItem.IsExpanded;
            smItem.IsSelected = true;
        }

        private void Lvi_glm_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
            TreeViewItem smItem = (sender as ListViewItem).Tag as TreeViewItem;
            smItem.IsSelected = true;
        }

        private TreeViewItem SelectedGISComponent;

        /// <summary>
        /// Moves the persisted TVISelected flag from the previous selection to the new one. Items
        /// without metadata, such as {Data}, are skipped.
        /// </summary>
        private void tviGIS_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
            UpdateGISButtons();
            if (SelectedGISComponent != null && SelectedGISComponent.Tag is LayerMetadata && tviGIS.Items.Count > 0) {
                (SelectedGISComponent.Tag as LayerMetadata).TVISelected = false;
            }
            SelectedGISComponent = (TreeViewItem)tviGIS.SelectedItem;
            if (SelectedGISComponent != null && SelectedGISComponent.Tag is LayerMetadata)
                (SelectedGISComponent.Tag as LayerMetadata).TVISelected = true;
        }

        private void lbUnassignedShapefiles_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            UpdateGISButtons();
        }

        /// <summary>
        /// Assign is enabled for a selected GIS layer. Unassign is enabled for a selected
        /// shapefile, or when some other tree item is selected and a shapefile is chosen in the
        /// unassigned list. Up and Down are enabled whenever any tree item is selected, and all
        /// four buttons are disabled when none is.
        /// </summary>
        private void UpdateGISButtons() {
            TreeViewItem t1 = (TreeViewItem)tviGIS.SelectedItem;
            ListViewItem t2 = (ListViewItem)lbUnassignedShapefiles.SelectedItem;
            if (t1 != null) {
                GISLayerMetadata TL1 = t1.Tag as GISLayerMetadata;
                ShapefileMetadata TS1 = t1.Tag as ShapefileMetadata;
                ShapefileMetadata US1 = null;
                if (t2 != null) US1 = t2.Tag as ShapefileMetadata;
                if (TL1 != null) {
                    btnAssign.IsEnabled = true;
                    btnUnassign.IsEnabled = false;
                    btnUp.IsEnabled = true;
                    btnDown.IsEnabled = true;
                    return;
                }
                if (TS1 != null) {
                    btnAssign.IsEnabled = false;
                    btnUnassign.IsEnabled = true;
                    btnUp.IsEnabled = true;
                    btnDown.IsEnabled = true;
                    return;
                }
                if (US1 != null) {
                    btnAssign.IsEnabled = false;
                    btnUnassign.IsEnabled = true;
                    btnUp.IsEnabled = true;
                    btnDown.IsEnabled = true;
                    return;
                }
                btnAssign.IsEnabled = false;
                btnUnassign.IsEnabled = false;
                btnUp.IsEnabled = true;
                btnDown.IsEnabled = true;
                return;
            } else {
                btnAssign.IsEnabled = false;
                btnUnassign.IsEnabled = false;
                btnUp.IsEnabled = false;
                btnDown.IsEnabled = false;
            }
        }

        /// <summary>
        /// Appends the unassigned shapefile to the chosen GIS layer's three parallel lists, which
        /// must stay equal in length and order. The shapefile starts out visible.
        /// </summary>
        private void btnAssign_Click(object sender, RoutedEventArgs e) {
            ListViewItem lvi = (ListViewItem)lbUnassignedShapefiles.SelectedItem;
            TreeViewItem tvi = (TreeViewItem)tviGIS.SelectedItem;
            if (lvi == null || tvi == null) return;
            GISLayerMetadata glm = tvi.Tag as GISLayerMetadata;
            ShapefileMetadata smd = lvi.Tag as ShapefileMetadata;
            if (lvi != null && tvi != null && glm != null && smd != null) {
                glm.SHPMetadata.Add(smd);
                glm.SHPNames.Add(smd.Name);
                glm.SHPVisibility.Add(true);
                Geographer.UpdateGISLayers();
                PopulateGISLayerInterface();
                TriggerSave();
            }
        }

        /// <summary>
        /// Removes a shapefile from its parent layer by its position among the parent's children.
        /// That position equals its index in the parallel lists, because PopulateGISLayerInterface
        /// adds one child per SHPNames entry, in order.
        /// </summary>
        private void btnUnassign_Click(object sender, RoutedEventArgs e) {
            TreeViewItem tvi = (TreeViewItem)tviGIS.SelectedItem;
            TreeViewItem parent = tvi.Parent as TreeViewItem;
            if (parent == null || tvi == null) return;
            ShapefileMetadata smd = tvi.Tag as ShapefileMetadata;
            GISLayerMetadata glm = parent.Tag as GISLayerMetadata;

            if (tvi == null) return;
            int idx = parent.Items.IndexOf(tvi);

            if (tvi != null && smd != null && parent != null && idx != -1) {
                glm.SHPMetadata.RemoveAt(idx);
                glm.SHPNames.RemoveAt(idx);
                glm.SHPVisibility.RemoveAt(idx);
            }
            Geographer.UpdateGISLayers();
            PopulateGISLayerInterface();
            TriggerSave();
        }

        /// <summary>
        /// Moves the selected tree item up. A GIS layer directly below {Data} (index equal to
        /// DataPosition) swaps with it by raising DataPosition: A, {Data}, B, C with DataPosition 1
        /// becomes A, B, {Data}, C when B moves. Any other layer swaps with the one before it, and
        /// the first layer stays put.
        /// </summary>
        private void btnUp_Click(object sender, RoutedEventArgs e) {
            if (SelectedGISComponent != null) {
                GISLayerMetadata asGLM = SelectedGISComponent.Tag as GISLayerMetadata;
                ShapefileMetadata asSMD = SelectedGISComponent.Tag as ShapefileMetadata;
                FeatureLayerMetadata asFLM = SelectedGISComponent.Tag as FeatureLayerMetadata;
                if (asGLM != null) {
                    int idx = Geographer.GISLayers.IndexOf(asGLM);
                    if (idx == Geographer.DataPosition) { // Exchange Data with next layer
                        Geographer.DataPosition++;
                        Geographer.UpdateGISLayers();
                        PopulateGISLayerInterface();
                        TriggerSave();
                    } else if (idx > 0) {
                        Geographer.GISLayers.RemoveAt(idx);
                        Geographer.GISLayers.Insert(idx - 1, asGLM);
                        Geographer.UpdateGISLayers();
                        PopulateGISLayerInterface();
                        TriggerSave();
                    }
                }
                if (asSMD != null) {
                    // Shapefiles move within their parent layer's parallel lists. Their visibility
                    // flag is captured first, so it travels with them.
                    asGLM = ((TreeViewItem)SelectedGISComponent.Parent).Tag as GISLayerMetadata;
                    int idx = asGLM.SHPMetadata.IndexOf(asSMD);
                    if (idx == 0) return;
                    bool z = asGLM.SHPVisibility[idx];
                    asGLM.SHPMetadata.RemoveAt(idx);
                    asGLM.SHPNames.RemoveAt(idx);
                    asGLM.SHPVisibility.RemoveAt(idx);
                    asGLM.SHPMetadata.Insert(idx - 1, asSMD);
                    asGLM.SHPNames.Insert(idx - 1, asSMD.Name);
                    asGLM.SHPVisibility.Insert(idx - 1, z);
                    Geographer.UpdateGISLayers();
                    PopulateGISLayerInterface();
                    TriggerSave();
                }
                if (asFLM != null) {
                    // Feature layers move within their package's FeatureLayers; the first one
                    // stays put.
                    asSMD = ((TreeViewItem)SelectedGISComponent.Parent).Tag as ShapefileMetadata;
                    int idx = asSMD.FeatureLayers.IndexOf(asFLM);
                    if (idx == 0) return;
                    asSMD.FeatureLayers.RemoveAt(idx);
                    asSMD.FeatureLayers.Insert(idx - 1, asFLM);
                    Geographer.UpdateGISLayers();
                    PopulateGISLayerInterface();
                    TriggerSave();
                }
            }
        }

        /// <summary>
        /// Mirror of btnUp_Click. A layer directly above {Data} (index + 1 equal to DataPosition)
        /// swaps with it by lowering DataPosition: A, {Data}, B with DataPosition 1 becomes {Data},
        /// A, B when A moves down. The last item of any list stays put.
        /// </summary>
        private void btnDown_Click(object sender, RoutedEventArgs e) {
            if (SelectedGISComponent != null) {
                GISLayerMetadata asGLM = SelectedGISComponent.Tag as GISLayerMetadata;
                ShapefileMetadata asSMD = SelectedGISComponent.Tag as ShapefileMetadata;
                FeatureLayerMetadata asFLM = SelectedGISComponent.Tag as FeatureLayerMetadata;
                if (asGLM != null) {
                    int idx = Geographer.GISLayers.IndexOf(asGLM);
                    if (idx + 1 == Geographer.DataPosition) { // Exchange Data with prev layer
                        Geographer.DataPosition--;
                        Geographer.UpdateGISLayers();
                        PopulateGISLayerInterface();
                        TriggerSave();
                    } else if (idx < Geographer.GISLayers.Count - 1) {
                        Geographer.GISLayers.RemoveAt(idx);
                        Geographer.GISLayers.Insert(idx + 1, asGLM);
                        Geographer.UpdateGISLayers();
                        PopulateGISLayerInterface();
                        TriggerSave();
                    }
                }
                if (asSMD != null) {
                    asGLM = ((TreeViewItem)SelectedGISComponent.Parent).Tag as GISLayerMetadata;
                    int idx = asGLM.SHPMetadata.IndexOf(asSMD);
                    if (idx == asGLM.SHPMetadata.Count - 1) return;
                    bool z = asGLM.SHPVisibility[idx];
                    asGLM.SHPMetadata.RemoveAt(idx);
                    asGLM.SHPNames.RemoveAt(idx);
                    asGLM.SHPVisibility.RemoveAt(idx);
                    asGLM.SHPMetadata.Insert(idx + 1, asSMD);
                    asGLM.SHPNames.Insert(idx + 1, asSMD.Name);
                    asGLM.SHPVisibility.Insert(idx + 1, z);
                    Geographer.UpdateGISLayers();
                    PopulateGISLayerInterface();
                    TriggerSave();
                }
                if (asFLM != null) {
                    asSMD = ((TreeViewItem)SelectedGISComponent.Parent).Tag as ShapefileMetadata;
                    int idx = asSMD.FeatureLayers.IndexOf(asFLM);
                    if (idx == asSMD.FeatureLayers.Count - 1) return;
                    asSMD.FeatureLayers.RemoveAt(idx);
                    asSMD.FeatureLayers.Insert(idx + 1, asFLM);
                    Geographer.UpdateGISLayers();
                    PopulateGISLayerInterface();
                    TriggerSave();
                }
            }
        }

        /// <summary>
        /// After confirmation, deletes the selected package's file and metadata, then refreshes the
        /// package list and the GIS tree.
        /// </summary>
        private void btnDeleteShapefile_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
            if (SelectedItem != -1) {
                ShapefileMetadata MetadataToDelete = Geographer.ShapefilePackages[SelectedItem];
                if (MessageBox.Show("Are you sure you want to delete " + MetadataToDelete.Path.Substring(MetadataToDelete.Path.LastIndexOf("\\") + 1) + "?\n\nAny related feature layers will also be deleted.", "!!!", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                    DeleteShapefilePackage(SelectedItem);
                    Populate();
                    Geographer.UpdateGISLayers();
                    PopulateGISLayerInterface();
                }
            }
        }

        /// <summary>
        /// Disposes the package's loaded vertex data before removing the package from the list and
        /// deleting its archive from disk.
        /// </summary>
        private void DeleteShapefilePackage(int idx) {
            ShapefileMetadata sm = Geographer.ShapefilePackages[idx];
            if (sm.Vertices != null) {
                sm.Vertices.Dispose();
                sm.Vertices = null;
            }
            Geographer.ShapefilePackages.RemoveAt(SelectedItem);
            File.Delete(sm.Path);
        }

        private void btnDeleteFeatureLayer_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
            if (SelectedShapefilePK != -1) {
                ShapefileMetadata sm = Geographer.ShapefilePackages[SelectedShapefilePK];
                if (SelectedFeatureSet != -1) {
                    FeatureLayerMetadata ly = sm.FeatureLayers[SelectedFeatureSet];
                    if (MessageBox.Show("Are you sure you want to delete " + ly.Name + " from " + sm.Name + "?", "!!!", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                        DeleteFeatureLayer(sm, SelectedFeatureSet);
                        PopulateLayers();
                        Geographer.UpdateGISLayers();
                        PopulateGISLayerInterface();
                    }
                }
            }
        }

        /// <summary>
        /// Removes the layer from its package, disposes its MembershipTexture and schedules a
        /// metadata save.
        /// </summary>
        private void DeleteFeatureLayer(ShapefileMetadata sm, int idx) {
            FeatureLayerMetadata ly = sm.FeatureLayers[idx];
            sm.FeatureLayers.Remove(ly);
            ly.MembershipTexture.Dispose();
            ly = null;
            sm.UncommittedChanges = true;
            TriggerSave();
        }

        /// <summary>
        /// Appends the double-clicked field to the label format as a \Field\ token.
        /// </summary>
        private void lbFieldNames_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            ListBox snd = sender as ListBox;
            if (snd != null) {
                if (snd.SelectedIndex != -1) {
                    txtLabelFormat.Text += "\\" + snd.SelectedItem.ToString() + "\\";
                }
            }
        }

        /// <summary>
        /// For polyline packages, builds one label at the midpoint of every segment. The whole
        /// archive is read into memory and opened read-only. The new label geometry replaces the
        /// package's labels, and the old geometry is disposed after the swap.
        /// </summary>
        private void btnCreateLabels_Click(object sender, RoutedEventArgs e) {
            string fNameFormat = txtLabelFormat.Text;
            if (Geographer.ShapefilePackages[SelectedShapefilePK].Type == "Polyline" || Geographer.ShapefilePackages[SelectedShapefilePK].Type == "PolylineZ" || Geographer.ShapefilePackages[SelectedShapefilePK].Type == "PolylineM") {

                ZipArchive archive = new ZipArchive(new MemoryStream(File.ReadAllBytes(Geographer.ShapefilePackages[SelectedShapefilePK].Path)), ZipArchiveMode.Read);
                ZipArchiveEntry entry = archive.Entries.Where(x => x.Name.EndsWith(".lvx")).ToList()[0];
                Stream s = entry.Open();
                byte[] buf = new byte[entry.Length];
                MemoryStream ms = new MemoryStream(buf);
                s.CopyTo(ms);
                s.Close();
                // Buffer.BlockCopy reinterprets the raw bytes as ints in machine byte order, which
                // matches the little-endian ints BinaryWriter wrote on a little-endian machine.
                int[] bufv = new int[buf.Length / 4];
                Buffer.BlockCopy(buf, 0, bufv, 0, buf.Length);
                ms.Close();
                buf = null;

                ZipArchiveEntry entry2 = archive.Entries.Where(x => x.Name.EndsWith(".ldx")).ToList()[0];
                Stream s2 = entry2.Open();
                byte[] buf2 = new byte[entry2.Length];
                MemoryStream ms2 = new MemoryStream(buf2);
                s2.CopyTo(ms2);
                s2.Close();
                int[] bufv2 = new int[buf2.Length / 4];
                Buffer.BlockCopy(buf2, 0, bufv2, 0, buf2.Length);
                ms2.Close();
                buf2 = null;

                ZipArchiveEntry entry3 = archive.Entries.Where(x => x.Name.EndsWith(".lrx")).ToList()[0];
                Stream s3 = entry3.Open();
                byte[] buf3 = new byte[entry3.Length];
                MemoryStream ms3 = new MemoryStream(buf3);
                s3.CopyTo(ms3);
                s3.Close();
                int[] bufv3 = new int[buf3.Length / 4];
                Buffer.BlockCopy(buf3, 0, bufv3, 0, buf3.Length);
                ms3.Close();
                buf3 = null;

                // The label text comes from this table, from the second column of each feature's
                // record.
                DBFTable BDBF = new DBFTable(archive.Entries.Where(x => x.Name.EndsWith(".dbf")).ToList()[0].Open());

                List<double[]> positions = new List<double[]>(bufv2.Length / 2);
                List<float> sizes = new List<float>(bufv2.Length / 2);
                List<string> texts = new List<string>(bufv2.Length / 2);

                int fflr = 0;
                int fvj = 0;
                int indexCounter = 0;
                // Walks .lrx three ints at a time: record number, vertex count and segment count.
                // fvj marks the feature's start in the vertex array and indexCounter its start in
                // the segment array. Both advance in finally, so a feature that throws does not
                // shift later ones; a feature with 3 vertices and 2 segments advances fvj by 6 and
                // indexCounter by 4.
                while (fflr < bufv3.Length) {
                    int lineVerticesLength = 0;
                    int polyIndicesLength = 0;
                    try {
                        int recordNumber = bufv3[fflr++];
                        lineVerticesLength = bufv3[fflr++];
                        polyIndicesLength = bufv3[fflr++];
                        for (int fflc = 0; fflc < polyIndicesLength; fflc++) {
                            int vi1 = bufv2[indexCounter + fflc * 2 + 0];
                            int vi2 = bufv2[indexCounter + fflc * 2 + 1];
                            // Scaling is undone before averaging. Stored X values 11930464 and
                            // 23860929 become about 1.0 and 2.0, giving x ≈ 1.5. Y is divided by
                            // twice the factor, matching the import.
                            double x = ((double)(bufv[fvj + vi1 * 2 + 0]) / (double)(PLAYFIELD_ZOOMOUT2) + (double)(bufv[fvj + vi2 * 2 + 0]) / (double)(PLAYFIELD_ZOOMOUT2)) / 2.0d;
                            double y = ((double)(bufv[fvj + vi1 * 2 + 1]) / (double)(PLAYFIELD_ZOOMOUT2 * 2.0d) + (double)(bufv[fvj + vi2 * 2 + 1]) / (double)(PLAYFIELD_ZOOMOUT2 * 2.0d)) / 2.0d;

                            // Shapefile record numbers start at 1, so record n reads table row n −
                            // 1. Every label gets size 12.
                            texts.Add(BDBF.Records[recordNumber - 1].Values[1].ToString());
                            positions.Add(new double[] { x, y });
                            sizes.Add(12);
                        }
                    } catch (Exception ex) {
                        Program.Print(System.Drawing.Color.Red, "gis_label", ex.Message + ex.StackTrace);
                    } finally {
                        indexCounter += polyIndicesLength * 2;
                        fvj += lineVerticesLength * 2;
                    }
                }

                PlaceLabelGeometry gam = Rendering.Renderer.OpenSans.labelFactory.GeneratePlaceLabelVBO(positions, sizes, texts, 0, 0);
                PlaceLabelGeometry old = Geographer.ShapefilePackages[SelectedShapefilePK].Labels;
                Geographer.ShapefilePackages[SelectedShapefilePK].Labels = gam;
                if (old != null) old.Dispose();
            }
        }

        private void btnPreviewLayer_Click(object sender, RoutedEventArgs e) {

        }
    }
}
