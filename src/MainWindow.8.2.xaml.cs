/*
 * Handles the auto-ingest overlay, the window's lifecycle, keyboard shortcuts and a few diagnostic
 * routines for the main window. ToIngest groups pending files under a key that must match their
 * SensorName. The overlay is rebuilt from ToIngest each time a group is ingested. Each group's
 * combo box writes the chosen series name onto every file in that group, and its OK button reads
 * the name back from the first file. Closing hides the window and runs Shutdown on a managed
 * thread, which saves settings, releases shared resources and signals the crash monitor, then
 * returns to the dispatcher to end the application.
 */
using GURU2.Data;
using GURU2.Rendering;
using GURU2.Rendering.Viewports;
using GURU2.Styles;
using GURU2.Tools;
using GURU2.Tools.Panels;
using GURU2.Utilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using MenuItem = System.Windows.Controls.MenuItem;
using GURU2.Data.DataSources;
using static GURU2.Data.DataSources.FilterUtilities;
using static GURU.Core.Utilities.Conversion;
using static GURU.Core.Utilities.Logger;
using GURU.Core;
using GURU2.GIS;
using static GURU2.GIS.GISUtilities;
using Gavaghan.Geodesy;
using GURU2.Utilities.CPU;
using GURU2.Data.Metadata;
using System.Windows.Shapes;
using GURU2.Visualization.DataVisualization;
using GURU2.Data.CoordinateGrids;
using GURU2.Utilities.GPU;
using GURU2.Data.HDFStore;
using static GURU2.Utilities.AngleMath;
using static GURU2.Utilities.ShellPathes;
using System.Windows.Threading;
using static GURU.Core.Utilities.Scripting;
using GURU.Core.Threading;
using GURU2.Utilities.ExceptionExtensions;
using GURU2.Utilities.MemoryExtensions;
using GURU2.Symbology;
using static GURU2.GIS.OpenStreetMap;
using System.Security.Cryptography;
using System.Windows.Media;
using System.Data;
using GURU2.Visualization;
using GURU2.ExtensionComponents;
using GURU2.Rendering.DataSourceUI;
using Newtonsoft.Json.Linq;
using GURU.Core.Utilities;
using GURU.Core.ALPACAS;
using GURU2.Models.Machine_Learning;

namespace GURU2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, GURU.Core.GURUApplication
    {
        #region "Auto-Ingest"
        /// <summary>
        /// Rebuilds the overlay from scratch rather than patching it, so it always matches
        /// ToIngest. Drops onto the grid are refused while any group is still waiting for a
        /// destination.
        /// </summary>
        private void RefreshDataSeriesOverlay()
        {
            // Locks on the grid object itself, so any other code that locks DataGrid cannot
            // interleave with the remove-and-rebuild.
            lock (DataGrid)
            {
                ClearDataSeriesOverlay();

                // An empty ToIngest leaves no overlay and turns drag-and-drop back on.
                if (ToIngest.Count() > 0)
                {
                    SetupDataSeriesOverlay();
                    DataGrid.AllowDrop = false;
                }
                else
                    DataGrid.AllowDrop = true;
            }
        }

        /// <summary>
        /// Safe to call when no overlay exists. Setting the field to null lets
        /// RefreshDataSeriesOverlay and SetupDataSeriesOverlay start from a known empty state.
        /// </summary>
        private void ClearDataSeriesOverlay()
        {
            if (DataSeriesOverlay != null)
            {
                DataGrid.Children.Remove(DataSeriesOverlay);
            }

            DataSeriesOverlay = null;
        }

        /// <summary>
        /// Covers the grid with a half-transparent canvas and stacks one 400 by 50 panel per
        /// pending group, each holding a file count, a series chooser and an OK button.
        /// </summary>
        private void SetupDataSeriesOverlay()
        {
            DataSeriesOverlay = new Canvas();
            DataSeriesOverlay.Visibility = Visibility.Visible;
            DataSeriesOverlay.Margin = new Thickness(0, 0, 0, 0);
            // Alpha 128 of 255 makes the grey roughly half transparent, so the grid underneath
            // stays visible.
            DataSeriesOverlay.Background = new SolidColorBrush(Color.FromArgb(128, 128, 128, 128));

            DataGrid.Children.Add(DataSeriesOverlay);
            Grid.SetColumn(DataSeriesOverlay, 0);
            // Spanning 12 columns and 12 rows from cell 0,0 makes the canvas cover the grid's
            // cells.
            Grid.SetColumnSpan(DataSeriesOverlay, 12);
            Grid.SetRow(DataSeriesOverlay, 0);
            Grid.SetRowSpan(DataSeriesOverlay, 12);

            // Each panel moves the next one down by height plus margin, so panels sit at top 10,
            // 70, 130 and so on.
            int margin = 10;
            int left = margin;
            int top = margin;
            int height = 50;
            int width = 400;

            foreach (var D in ToIngest)
            {
                Rectangle rect = new Rectangle();
                rect.Width = width;
                rect.Height = height;
                rect.Stroke = new SolidColorBrush(Colors.Black);
                rect.StrokeThickness = 1;
                rect.Fill = new SolidColorBrush(Color.FromArgb(255, 51, 51, 51));

                Canvas.SetLeft(rect, left);
                Canvas.SetTop(rect, top);

                DataSeriesOverlay.Children.Add(rect);

                Label fileInfo = new Label();
                // A group of three files reads "<key> - 3 files", and a single file drops the
                // trailing "s".
                fileInfo.Content = D.Key + " - " + D.Value.Count().ToString() + " file";

                if (D.Value.Count() > 1)
                    fileInfo.Content += "s";

                Canvas.SetLeft(fileInfo, left + 0);
                Canvas.SetTop(fileInfo, top - 4);

                DataSeriesOverlay.Children.Add(fileInfo);

                fileInfo = new Label();
                fileInfo.Content = "Add to series: ";

                Canvas.SetLeft(fileInfo, left + 0);
                Canvas.SetTop(fileInfo, top + 20);

                DataSeriesOverlay.Children.Add(fileInfo);

                // Only series that DataManager accepts for this key are offered, and "<new>" is
                // always added as the last choice.
                List<DataSeries> availableDS = DataManager.GetEligibleAnalysisSeries(D.Key);
                ComboBox DataSeriesCB = new ComboBox();

                foreach (DataSeries series in availableDS)
                    DataSeriesCB.Items.Add(series.Name);

                DataSeriesCB.Items.Add("<new>");

                DataSeriesCB.IsEditable = false;
                DataSeriesCB.Width = 200;
                // The Tag carries the group's file list, so the selection handler can stamp the
                // destination onto each file.
                DataSeriesCB.Tag = D.Value;
                // The handler is attached before SelectedIndex is set to 0. That initial selection
                // fires it and writes the first entry onto the files, which is "<new>" when no
                // eligible series exists. Without this, the files would have no destination until
                // the user changed the selection.
                DataSeriesCB.SelectionChanged += DataSeriesCB_SelectionChanged;                
                DataSeriesCB.SelectedIndex = 0;

                Canvas.SetLeft(DataSeriesCB, left + 80);
                Canvas.SetTop(DataSeriesCB, top + 20);

                DataSeriesOverlay.Children.Add(DataSeriesCB);

                Button okButton = new Button();
                okButton.Content = "OK";
                // The OK button carries the same list object as the combo box, so it sees the
                // destinations the combo box wrote.
                okButton.Tag = D.Value;

                okButton.Click += DataSeriesAdd_Click;

                // Placed 5 pixels to the right of the combo box's right edge.
                Canvas.SetLeft(okButton, Canvas.GetLeft(DataSeriesCB) + DataSeriesCB.Width + 5);
                Canvas.SetTop(okButton, top + 20);

                DataSeriesOverlay.Children.Add(okButton);

                top += height + margin;
            }
        }

        /// <summary>
        /// Reads the destination from the first file only, relying on the combo box handler having
        /// written the same value onto every file in the group. Afterwards the group leaves
        /// ToIngest and the overlay is rebuilt without its panel.
        /// </summary>
        private void DataSeriesAdd_Click(object sender, RoutedEventArgs e)
        {
            Button okButton = sender as Button;
            List<DataFile> source = okButton.Tag as List<DataFile>;

            if (source[0].DestinationDataSeries.Equals("<new>"))
            {
                // "<new>" builds a fresh analysis series from the whole group, named from the
                // sensor and tied to this window.
                DataSeries added = DataManager.CreateAnalysisDataSeries(source[0].SensorName, source, this);
            }
            else
            {
                // Otherwise the destination text is used as the key into DataManager's analysis
                // series dictionary, and the files are appended to that series.
                AnalysisDataSeries series = DataManager.AnalysisDataSeriesDict[source[0].DestinationDataSeries] as AnalysisDataSeries;
                series.IngestDataFiles(source);
            }

            // Removal goes by the first file's SensorName, so the group's key in ToIngest has to
            // equal it.
            ToIngest.Remove(source[0].SensorName);

            RefreshDataSeriesOverlay();
        }

        /// <summary>
        /// Copies the selected text onto every file in the group. The value is a series name or
        /// "&lt;new&gt;".
        /// </summary>
        private void DataSeriesCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            List<DataFile> datafiles = comboBox.Tag as List<DataFile>;

            foreach (DataFile datafile in datafiles)
                datafile.DestinationDataSeries = comboBox.SelectedItem as string;
        }
        #endregion

        /// <summary>
        /// Together with Window_ContentRendered, this keeps the window in front of others until its
        /// first frame has been drawn.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            Topmost = true;
        }

        /// <summary>
        /// Runs the deferred start-up work once the first frame is up: it sets the Rendered flag,
        /// applies settings, refreshes the login state and the GNSS constellation. When
        /// App.OSM_SamplePanel is zero or more, it also starts OpenStreetMap sampling on that
        /// panel.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            Topmost = false;
            Rendered = true;
            ApplySettings();
            ALPACAS_AuthenticationStatusChanged();
            UpdateGNSSConstellation();

            if (App.OSM_SamplePanel > -1)
            {
                GURU2.GIS.OpenStreetMap.SamplingPanel = App.OSM_SamplePanel;
                GURU2.GIS.OpenStreetMap.TriggerSampling();
            }
        }

        /// <summary>
        /// Shortcuts apply only while txtDummyFocus holds keyboard focus. In every other case the
        /// key goes straight to the active tool. In both cases the tool still receives the key.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (txtDummyFocus.IsKeyboardFocused)
            {
                // Exact equality means Ctrl combined with Shift or Alt does not count as ctrl
                // here.
                bool ctrl = e.KeyboardDevice.Modifiers == ModifierKeys.Control;

                // Left and Right step the selected binding by level, or by time with Ctrl. Up and
                // Down step one level, or jump to the highest or lowest level with Ctrl.
                if ((e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down))
                {
                    if (DataManager.GetSelectedDataBinding() != null)
                    {
                        DataBinding selected = DataManager.GetSelectedDataBinding();

                        if (e.Key == Key.Left)
                        {
                            if (ctrl)
                                selected.ChangeSelection(DataBindingMove.PreviousByTime);
                            else
                                selected.ChangeSelection(DataBindingMove.PreviousByLevel);
                        }
                        else if (e.Key == Key.Right)
                        {
                            if (ctrl)
                                selected.ChangeSelection(DataBindingMove.NextByTime);
                            else
                                selected.ChangeSelection(DataBindingMove.NextByLevel);
                        }
                        else if (e.Key == Key.Up)
                        {
                            if (ctrl)
                                selected.ChangeSelection(DataBindingMove.HighestLevel);
                            else 
                                selected.ChangeSelection(DataBindingMove.UpLevel);
                        }
                        else if (e.Key == Key.Down)
                        {
                            if (ctrl)
                                selected.ChangeSelection(DataBindingMove.LowestLevel);
                            else
                                selected.ChangeSelection(DataBindingMove.DownLevel);
                        }

                        // The event is marked handled only when a binding was selected and moved.
                        // Otherwise the arrow keys stay unhandled.
                        e.Handled = true;
                    }
                }

                if (ctrl && e.Key == Key.A)
                    SelectTool(AnnotationTool.Get());

                else if (ctrl && e.Key == Key.I)
                    SelectTool(DeploymentTool.Get());

                else if (ctrl && e.Key == Key.M)
                    SelectTool(MeasureTool.Get());

                // The number-row keys pick a product by position: 1 selects index 0, 9 selects
                // index 8 and 0 selects index 9, so ten products can be reached.
                if (e.Key >= Key.D0 && e.Key <= Key.D9)
                {
                    int x = -1;

                    if (e.Key == Key.D1) x = 0;
                    else if (e.Key == Key.D2) x = 1;
                    else if (e.Key == Key.D3) x = 2;
                    else if (e.Key == Key.D4) x = 3;
                    else if (e.Key == Key.D5) x = 4;
                    else if (e.Key == Key.D6) x = 5;
                    else if (e.Key == Key.D7) x = 6;
                    else if (e.Key == Key.D8) x = 7;
                    else if (e.Key == Key.D9) x = 8;
                    else if (e.Key == Key.D0) x = 9;
                    
                    // Needs a surface that has been clicked and that has a data binding. Otherwise
                    // the number keys do nothing here.
                    if (ClickedSurface != null && ClickedSurface.dataBinding != null)
                    {
                        DatasetLayerGroup dsg = ClickedSurface.dataBinding.GetSelectedDatasetLayerGroup();

                        if (dsg != null)
                        {
                            var DC = dsg.GetProducts();
                            var DCRGB = dsg.GetRGBProducts();
                            var NDC = dsg.GetNonDataProducts();

                            // Builds the key order group by group: the data products, then the RGB
                            // products, then the non-data products when a group has any. DCRGB is
                            // indexed with the same i as DC. For example, DC [[a,b]] and DCRGB
                            // [[c]] give [a,b,c], so pressing 3 selects c.
                            List<string> P = new List<string>();

                            for (int i = 0; i < DC.Count; i++)
                            {
                                P = P.Concat(DC[i]).ToList();
                                P = P.Concat(DCRGB[i]).ToList();

                                if (NDC.Count > i)
                                    P = P.Concat(NDC[i]).ToList();
                            }

                            // Keys beyond the end of the list are ignored. The chosen product is
                            // rendered again at once.
                            if (x < P.Count)
                            {
                                ClickedSurface.Product = P[x];
                                ClickedSurface.control.Rerender();
                            }
                        }
                    }
                }


                // Space toggles playback through the same handler as the play/pause button.
                if (e.Key == Key.Space)
                    btnPsePlay_Click(null, null);

                Tool.KeyDown(e);
            }
            else
            {
                Tool.KeyDown(e);
            }
        }

        /// <summary>
        /// Key releases are always forwarded to the active tool, whatever has focus.
        /// </summary>
        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            Tool.KeyUp(e);
        }

        private void GISLayerVisibility_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void RegionSelect_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Works through beam-position geometry for radar KBMX, using local variables only. It
        /// compares a straight-line extrapolation of one gate's displacement against BeamGeometry
        /// at the same range, and derives the elevation between radar and target in float and in
        /// double.
        /// </summary>
        private void TestGeometry()
        {
            CartesianCoordinate rxyz = new CartesianCoordinate(0, 0, 0);
            Radar R = RadarIndex.getRadar("KBMX");
            CartesianCoordinate Radar = CartesianCoordinate.FromGlobalCoordinates(R.Latitude, R.Longitude, R.AltitudeMSL + R.AntennaHeightAGL);
            double gateRange = 2125;
            double gateSpacing = 250;
            double sweepElevation = 0;
            double elevationStep = 0.5;
            int gate = 0;
            // A gate's extent is its centre plus or minus half the spacing. For gate 0 that is
            // 2125 - 125 = 2000 to 2000 + 250 = 2250.
            double rangeStart = (gateRange - gateSpacing / 2) + gateSpacing * gate;
            double rangeEnd = (gateRange - gateSpacing / 2) + gateSpacing * (gate + 1);
            BeamGeometry bmStart = BeamGeometry.ToTarget(new Gavaghan.Geodesy.GlobalCoordinates(R.Latitude, R.Longitude), R.AltitudeMSL + R.AntennaHeightAGL, sweepElevation, elevationStep, rangeStart);
            BeamGeometry bmEnd = BeamGeometry.ToTarget(new Gavaghan.Geodesy.GlobalCoordinates(R.Latitude, R.Longitude), R.AltitudeMSL + R.AntennaHeightAGL, sweepElevation, elevationStep, rangeEnd);
            CartesianCoordinate bmStartxyz = CartesianCoordinate.FromGlobalCoordinates(bmStart.FinalPosition.Latitude.Degrees, bmStart.FinalPosition.Longitude.Degrees, bmStart.BeamHeightASL);
            CartesianCoordinate bmEndxyz = CartesianCoordinate.FromGlobalCoordinates(bmEnd.FinalPosition.Latitude.Degrees, bmEnd.FinalPosition.Longitude.Degrees, bmEnd.BeamHeightASL);
            double gateLengthM = bmStartxyz.DistanceTo(bmEndxyz).Range;
            double dx = bmEndxyz.X - bmStartxyz.X;
            double dy = bmEndxyz.Y - bmStartxyz.Y;
            double dz = bmEndxyz.Z - bmStartxyz.Z;
            int N = 50;
            // Steps N times one gate's x, y and z displacement from the gate start, that is 50
            // gates along the straight line.
            CartesianCoordinate target = CartesianCoordinate.Modify(bmStartxyz, dx * N, dy * N, dz * N);
            Gavaghan.Geodesy.GlobalCoordinates ll1 = target.ToGlobalCoordinates();
            // The beam model at the matching range, 2000 + 250 * 50 = 14500, for comparison with
            // the straight-line point ll1.
            Gavaghan.Geodesy.GlobalCoordinates ll2 = BeamGeometry.ToTarget(new Gavaghan.Geodesy.GlobalCoordinates(R.Latitude, R.Longitude), R.AltitudeMSL + R.AntennaHeightAGL, sweepElevation, elevationStep, rangeStart + gateSpacing * N).FinalPosition;
            double dr1 = bmStartxyz.DistanceTo(target).Range;

            long llat = (int)(R.Latitude * (10 * 1000 * 1000));
            long llong = (int)(R.Longitude * (10 * 1000 * 1000));

            // r is the distance from the Z axis and z is the height along it, which reduces both
            // points to a two-dimensional plane.
            float r1 = (float)Math.Sqrt((float)Radar.X * (float)Radar.X + (float)Radar.Y * (float)Radar.Y);
            float r2 = (float)Math.Sqrt((float)target.X * (float)target.X + (float)target.Y * (float)target.Y);
            float z1 = (float)Radar.Z;
            float z2 = (float)target.Z;

            //Distance between source and destination
            float AdjustedRange1 = (float)Math.Sqrt(r1 * r1 + z1 * z1);
            float AdjustedRange2 = (float)Math.Sqrt(r2 * r2 + z2 * z2);
            float DistanceX = r2 - r1;
            float DistanceY = z2 - z1;
            float lineLength = (float)Math.Sqrt(DistanceX * DistanceX + DistanceY * DistanceY);
            float b = lineLength;
            float a = Math.Min(AdjustedRange1, AdjustedRange2);
            float c = Math.Max(AdjustedRange1, AdjustedRange2);
            // The expression equals (a² + b² - c²) / 2ab, the law of cosines for the angle
            // opposite c. Multiplying its sine by b / c (law of sines) gives the sine of the angle
            // opposite the chord b, which is the angle at the origin between the two points.
            float A = (float)Math.Sin((float)Math.Acos(b / (2 * a) + a / (2 * b) - (c * c) / (2 * b * a)));
            float Effective = b * A / c;

            float effectiveElevationAngle = (float)Degrees(Math.Asin(Effective));
            float angle1 = (float)Degrees((float)Math.Atan2(z1, r1));
            float angle2 = (float)Degrees((float)Math.Atan2(z2, r2));
            // The difference of the two polar angles in the r-z plane, a second measure of the
            // same separation.
            float beamElevationDelta = angle2 - angle1;

            double radarRange = Math.Sqrt(Radar.X * Radar.X + Radar.Y * Radar.Y);
            double targetRange = Math.Sqrt(target.X * target.X + target.Y * target.Y);
            double radarZ = Radar.Z;
            double targetZ = target.Z;
            double radarHypot = Math.Sqrt(radarRange * radarRange + radarZ * radarZ);
            double targetHypot = Math.Sqrt(targetRange * targetRange + targetZ * targetZ);
            double rangeDelta = targetRange - radarRange;
            double heightDelta = targetZ - radarZ;
            // Repeats the float steps in double precision, so the two results can be compared.
            double chordLength = Math.Sqrt(rangeDelta * rangeDelta + heightDelta * heightDelta);
            double bc = chordLength;
            double shortSide = Math.Min(radarHypot, targetHypot);
            double longSide = Math.Max(radarHypot, targetHypot);
            double f1 = Math.Sin(Math.Acos(bc / (2 * shortSide) + shortSide / (2 * bc) - (longSide * longSide) / (2 * bc * shortSide)));
            double g1 = bc * f1 / longSide;

            double elev1 = Degrees(Math.Asin(g1));
            double ang1 = Degrees(Math.Atan2(radarZ, radarRange));
            double ang2 = Degrees(Math.Atan2(targetZ, targetRange));

            double elev2 = ang2 - ang1;

            // The same radar and target are passed to GetGeographicalOffset, which returns an
            // elevation and an azimuth.
            float[] offset = GetGeographicalOffset(new float[] { (float)Radar.X, (float)Radar.Y, (float)Radar.Z }, new float[] { (float)target.X, (float)target.Y, (float)target.Z });

            double dtheta1 = 1 + Math.Abs(elev1 - effectiveElevationAngle);

            double dlat = ll2.Latitude.Degrees - R.Latitude; //diff in deg
            double dlon = ll2.Longitude.Degrees - R.Longitude; //diff in deg
        }

        /// <summary>
        /// Takes two x, y, z points and returns two angles. The first is the angle between them in
        /// the (distance from Z axis, Z) plane, in degrees. The second is the difference of their
        /// polar angles in the x-y plane, in radians.
        /// </summary>
        private float[] GetGeographicalOffset(float[] Radar, float[] Observation)
        {
            float r1 = (float)Math.Sqrt(Radar[0] * Radar[0] + Radar[1] * Radar[1]);
            float r2 = (float)Math.Sqrt(Observation[0] * Observation[0] + Observation[1] * Observation[1]);
            float z1 = (float)Radar[2];
            float z2 = (float)Observation[2];
            float h1 = (float)Math.Sqrt(r1 * r1 + z1 * z1);
            float h2 = (float)Math.Sqrt(r2 * r2 + z2 * z2);
            float dr = r2 - r1;
            float dz = z2 - z1;
            float l = (float)Math.Sqrt(dr * dr + dz * dz);
            float b = l;
            float a = Math.Min(h1, h2);
            float c = Math.Max(h1, h2);
            // Law of cosines, then law of sines, as in TestGeometry: Effective is the sine of the
            // angle at the origin opposite the chord between the two points.
            float A = (float)Math.Sin((float)Math.Acos(b / (2 * a) + a / (2 * b) - (c * c) / (2 * b * a)));
            float Effective = b * A / c;
            float effectiveElevationAngle = (float)Degrees(Math.Asin(Effective));

            // Asin here returns a non-negative angle, so the sign is set by hand: the result is
            // negative when the first point lies higher in Z.
            if (Radar[2] > Observation[2] && effectiveElevationAngle > 0)
                effectiveElevationAngle *= -1;

            float ratio = z2 / r2;
            float effX = r1 * ratio;
            float effZ = (float)effX - z1;

            float far = (float)Math.Atan2(z1 + effZ / 2, r1);
            float farAngle = (float)Degrees(far);
            float nearEffX = (float)Math.Cos(far) * effZ;
            float nearEffZ = (float)Math.Atan2(nearEffX / 2, r1) * 2;
            float nearElevationAngle = (float)Degrees(nearEffZ);

            // long
            r1 = Radar[0];
            // The second pass treats x as the horizontal axis and y as the vertical one, so it
            // measures the angle in the x-y plane.
            r2 = Observation[0];
            z1 = (float)Radar[1];
            z2 = (float)Observation[1];
            h1 = (float)Math.Sqrt(r1 * r1 + z1 * z1);
            h2 = (float)Math.Sqrt(r2 * r2 + z2 * z2);
            dr = r2 - r1;
            dz = z2 - z1;
            l = (float)Math.Sqrt(dr * dr + dz * dz);
            b = l;
            a = Math.Min(h1, h2);
            c = Math.Max(h1, h2);
            A = (float)Math.Sin((float)Math.Acos(b / (2 * a) + a / (2 * b) - (c * c) / (2 * b * a)));
            Effective = b * A / c;
            float effectiveAzimuthAngle = (float)Degrees(Math.Asin(Effective));
            // The returned azimuth is the counter-clockwise difference of the two atan2 angles, in
            // radians and not converted to degrees.
            effectiveAzimuthAngle = (float)(Math.Atan2(z2, r2) - Math.Atan2(z1, r1));

            return new float[] { effectiveElevationAngle, effectiveAzimuthAngle };
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            MakeSidelobePlot();
        }

        /// <summary>
        /// For every gate of the first sweep with DBZHC of at least 32, it records that sweep's
        /// elevation with offset 0. It also records, for each higher sweep, the same gate index on
        /// the ray returned by GetRay for that azimuth, with the reflectivity difference as offset.
        /// The entries are sorted by angle and written raw and in 1000-entry averages to CSV files
        /// in the Exports folder.
        /// </summary>
        private void MakeSidelobePlot()
        {
            DataBinding db = DataManager.GetSelectedDataBinding();

            if (db != null)
            {
                RadarVolume vcp = db.GetSelectedDataset() as RadarVolume;

                // Returns without output when the selected dataset is not a radar volume.
                if (vcp == null)
                    return;

                float MinimumDBZ = 32;
                string Product = "DBZHC";
                int DBCode = vcp.Sweeps[0].GetProductCode(Product);
                List<AngleEntry> DB = new List<AngleEntry>();

                for (int i = 0; i < vcp.Sweeps[0].Rays.Count; i++)                
                {
                    for (int j = 0; j < vcp.Sweeps[0].Rays[i].GateCount; j++)
                    {
                        float dbz = vcp.Sweeps[0].Rays[i].Moments[DBCode][j];

                        // Negative infinity and NaN gates carry no reflectivity and are skipped.
                        // The same rule applies to the upper sweeps.
                        if (float.IsNegativeInfinity(dbz) || float.IsNaN(dbz))
                            continue;

                        if (dbz >= MinimumDBZ)
                        {
                            // The base sweep contributes the zero reference at its own elevation.
                            DB.Add(new AngleEntry(vcp.Sweeps[0].Rays[i].RawElevation, 0));

                            for (int k = 1; k < vcp.Sweeps.Count; k++)
                            {
                                int ray = vcp.Sweeps[k].GetRay(vcp.Sweeps[0].Rays[i].Azimuth);

                                // Upper sweeps can have fewer gates than the base ray, and such
                                // gates are skipped.
                                if (j >= vcp.Sweeps[k].Rays[ray].GateCount)
                                    continue;

                                float dbzUp = vcp.Sweeps[k].Rays[ray].Moments[DBCode][j];

                                if (float.IsNegativeInfinity(dbzUp) || float.IsNaN(dbzUp))
                                    continue;

                                // The offset is relative to the base gate: 40 dBZ below and 31 dBZ
                                // above give -9.
                                DB.Add(new AngleEntry(vcp.Sweeps[k].Rays[ray].RawElevation, dbzUp - dbz));
                            }
                        }
                    }                    
                }

                DB = DB.OrderBy(x => x.Angle).ToList();

                string path = ApplicationData.Folders["Exports"] + vcp.Sweeps[0].RadarInfo.Name + ".csv";
                // FileMode.Create replaces any earlier export for the same radar name.
                StreamWriter DBW = new StreamWriter(new FileStream(path, FileMode.Create));

                DBW.WriteLine("Angle,DB");

                for (int i = 0; i < DB.Count; i++)
                {
                    DBW.WriteLine(DB[i].Angle.ToString() + "," + DB[i].DBOffset.ToString());
                }

                DBW.Close();

                List<List<AngleEntry>> Bins = new List<List<AngleEntry>>();

                // Integer division keeps only full bins. With 2500 entries there are 2 bins, and
                // the last 500 entries appear only in the raw file. With fewer than 1000 entries
                // the binned file holds just its header.
                for (int i = 0; i < DB.Count / 1000; i ++)
                {
                    Bins.Add(new List<AngleEntry>());

                    for (int j = 0; j < 1000; j ++)
                    {
                        Bins[i].Add(DB[i * 1000 + j]);
                    }
                }

                path = ApplicationData.Folders["Exports"] + vcp.Sweeps[0].RadarInfo.Name + "_binned.csv";
                DBW = new StreamWriter(new FileStream(path, FileMode.Create));

                DBW.WriteLine("Angle,DB");

                for (int i = 0; i < Bins.Count; i ++)
                {
                    // Angles are averaged with AverageAngles, while offsets use a plain arithmetic
                    // mean.
                    DBW.WriteLine(AverageAngles(Bins[i].Select(x => x.Angle)).ToString() + "," + Bins[i].Select(x => x.DBOffset).Average().ToString());
                }

                DBW.Close();
            }
        }

        /// <summary>
        /// Closing is not cancelled. The window is hidden straight away while Shutdown runs on its
        /// own thread, and the console's ForceClose flag is set before it is closed.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            ThreadManager.LaunchThread(Shutdown, ref ShutdownExit, "Shutdown");

            Hide();
            winConsole.ForceClose = true;
            winConsole.Close();
            winCoprocessor.Close();
        }

        /// <summary>
        /// The first viewport set is cloned into App.StartupView before WriteGeneralSettings, so
        /// the current view is saved with the other settings. The GNSS feed, colour palettes,
        /// shapefiles and managed threads are then ended in that order.
        /// </summary>
        private void Shutdown()
        {
            App.StartupView = ViewportSet.AllSets[0].Clone(true);

            App.WriteGeneralSettings();

            LocalGNSS.End();
            ColorPaletteManager.DisposeAll();
            Shapefile.DisposeAll();
            ThreadManager.TerminateAll();

            if (ALPACAS.Client.Authenticated)
                ALPACAS.Client.Authenticated = false;

            // crashmon is null when its executable was not beside the program at start-up.
            if (crashmon != null)
            {
                // Every window of the crash monitor process gets the exit signal, and the first
                // one gets it a second time. First requires the process to own at least one
                // window.
                IEnumerable<IntPtr> crashmons = EnumerateProcessWindowHandles(crashmon.Id);
                IntPtr wndCRTA = crashmons.First();

                foreach (IntPtr handle in crashmons)
                    SendExitSignal(handle);

                SendExitSignal(wndCRTA);
            }

            // The exit code is set both here and in Application.Shutdown, with the same
            // user-initiated value.
            Environment.ExitCode = (int)App.ExitCode.UserInitiated;

            // Application.Shutdown has to run on the UI thread. Dispatcher.Invoke runs it there
            // and blocks this thread until it returns.
            Dispatcher.Invoke(DoApplicationShutdown);
        }

        private void DoApplicationShutdown()
        {
            Application.Current.Shutdown((int)App.ExitCode.UserInitiated);
        }

        private void Regions_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Keeps the menu check mark and the saved ShowConsole setting in step when the console is
        /// hidden, so the console stays hidden at the next start.
        /// </summary>
        public void ConsoleHidden()
        {
            ConsoleMenuItem.IsChecked = false;
            App.ShowConsole = 0;
            App.WriteGeneralSettings();
        }
    }
}
