/*
 * Handles the main window's lifecycle and input events and builds a few panels in code.
 * SetupDataSeriesOverlay draws one row per pending sensor in ToIngest. In each row the combo box
 * writes the chosen series name into every file of that row, and the OK button ingests the row and
 * redraws the overlay. Keyboard shortcuts apply only while txtDummyFocus holds keyboard focus;
 * otherwise keys go straight to the active Tool. Closing the window hides it at once while
 * Shutdown runs on a worker thread and finally hands Application shutdown back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Gavaghan.Geodesy;
using GURU.Core;
using GURU.Core.Threading;
using GURU2.Data;
using GURU2.Data.DataSources;
using GURU2.Data.Metadata;
using GURU2.GIS;
using GURU2.Rendering;
using GURU2.Rendering.Viewports;
using GURU2.Tools;
using GURU2.Utilities;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using ALPACAS = GURU.Core.ALPACAS;
using ComboBox = System.Windows.Controls.ComboBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Label = System.Windows.Controls.Label;
using Path = System.Windows.Shapes.Path;

namespace GURU2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, GURUApplication
    {
        /// <summary>
        /// Builds a grey overlay over DataGrid with one row per ToIngest entry, keyed by sensor,
        /// where the user picks a destination series for that sensor's files.
        /// </summary>
        private void SetupDataSeriesOverlay()
        {
            DataSeriesOverlay = new Canvas();
            DataSeriesOverlay.Visibility = Visibility.Visible;
            DataSeriesOverlay.Margin = new Thickness(0, 0, 0, 0);
            // Alpha 128 gives a half-transparent grey, so the grid beneath stays faintly visible.
            DataSeriesOverlay.Background = new SolidColorBrush(Color.FromArgb(128, 128, 128, 128));

            DataGrid.Children.Add(DataSeriesOverlay);
            // Spanning 12 columns and 12 rows, starting at cell 0,0, lets the canvas cover the
            // whole DataGrid rather than a single cell.
            Grid.SetColumn(DataSeriesOverlay, 0);
            Grid.SetColumnSpan(DataSeriesOverlay, 12);
            Grid.SetRow(DataSeriesOverlay, 0);
            Grid.SetRowSpan(DataSeriesOverlay, 12);

            // Rows are 400 by 50 pixels and stacked with a 10 pixel gap, so row n has its top at
            // 10 + n * 60; the third row (n = 2) starts at y = 130.
            int margin = 10;
            int x = margin;
            int y = margin;
            int height = 50;
            int width = 400;

            foreach (KeyValuePair<string, List<DataFile>> block in ToIngest)
            {
                // Create Rectangle
                Rectangle rectangle = new Rectangle();
                rectangle.Width = width;
                rectangle.Height = height;
                rectangle.Stroke = new SolidColorBrush(Colors.Black);
                rectangle.StrokeThickness = 1;
                rectangle.Fill = new SolidColorBrush(Color.FromArgb(255, 51, 51, 51));

                Canvas.SetLeft(rectangle, x);
                Canvas.SetTop(rectangle, y);

                DataSeriesOverlay.Children.Add(rectangle);

                Label label = new Label();
                // The label shows the key and the file count, for example "<key> - 1 file" or
                // "<key> - 3 files"; the plural "s" is added only for counts above 1.
                label.Content = block.Key + " - " + block.Value.Count().ToString() + " file";

                if (block.Value.Count() > 1)
                {
                    label.Content += "s";
                }

                Canvas.SetLeft(label, x + 0);
                Canvas.SetTop(label, y + -4);

                DataSeriesOverlay.Children.Add(label);

                label = new Label();
                label.Content = "Add to series: ";

                Canvas.SetLeft(label, x + 0);
                Canvas.SetTop(label, y + 20);

                DataSeriesOverlay.Children.Add(label);

                // The eligible series depend on the ToIngest key, and their names fill the combo
                // box in the order returned.
                List<DataSeries> eligibleSeries = DataManager.GetEligibleAnalysisSeries(block.Key);

                ComboBox combobox = new ComboBox();

                foreach (DataSeries series in eligibleSeries)
                {
                    combobox.Items.Add(series.Name);
                }

                // "<new>" is always the last item, so the box is never empty and a new series can
                // be chosen even when no series is eligible.
                combobox.Items.Add("<new>");

                combobox.IsEditable = false;
                combobox.Width = 200;
                // The combo box and the OK button share the same List<DataFile> through Tag. The
                // selection handler writes into these files and the click handler reads them back.
                combobox.Tag = block.Value;
                combobox.SelectionChanged += DataSeriesCB_SelectionChanged;

                // This is set after the handler is attached, so SelectionChanged fires at once and
                // every file gets a starting destination: the first eligible series, or "<new>"
                // when there is none.
                combobox.SelectedIndex = 0;
                
                Canvas.SetLeft(combobox, x + 80);
                Canvas.SetTop(combobox, y + 20);

                DataSeriesOverlay.Children.Add(combobox);

                Button btn_Add = new Button();
                btn_Add.Content = "OK";
                btn_Add.Tag = block.Value;
                btn_Add.Click += DataSeriesAdd_Click;

                // The button sits 5 pixels right of the combo box: 80 + 200 + 5 = 285 pixels from
                // the row's left edge.
                Canvas.SetLeft(btn_Add, Canvas.GetLeft(combobox) + combobox.Width + 5);
                Canvas.SetTop(btn_Add, y + 20);

                DataSeriesOverlay.Children.Add(btn_Add);

                // Moves down by one row height plus the gap, which gives the 60 pixel step between
                // rows.
                y += height + margin;
            }
        }

        /// <summary>
        /// Ingests one overlay row. The destination is read only from the first file, which works
        /// because the combo box handler gives every file in the list the same value.
        /// </summary>
        private void DataSeriesAdd_Click(object sender, RoutedEventArgs e)
        {
            List<DataFile> files = (sender as Button)!.Tag as List<DataFile>;

            // "<new>" creates a new analysis series from the sensor name and the files. Any other
            // value is used as a key into AnalysisDataSeriesDict, and that existing series ingests
            // the files.
            if (files![0].DestinationDataSeries.Equals("<new>"))
            {
                DataManager.CreateAnalysisDataSeries(files[0].SensorName,
                    files,
                    this);
            }
            else
            {
                (DataManager.AnalysisDataSeriesDict[files[0].DestinationDataSeries] as AnalysisDataSeries)!.IngestDataFiles(files);
            }

            // Removes the row's entry by the first file's SensorName. The entry leaves the overlay
            // only if that name matches its ToIngest key.
            this.ToIngest.Remove(files[0].SensorName);

            // Redraws the overlay so it shows only the entries that are still pending.
            this.RefreshDataSeriesOverlay();
        }

        /// <summary>
        /// Copies the selected series name, or "&lt;new&gt;", into DestinationDataSeries of every
        /// file in the row. DataSeriesAdd_Click later reads that value.
        /// </summary>
        private void DataSeriesCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox? cb = sender as ComboBox;

            foreach (DataFile dataFile in cb.Tag as List<DataFile>)
            {
                dataFile.DestinationDataSeries = (string)cb!.SelectedItem;
            }
        }

        /// <summary>
        /// Starts the window as topmost so it first appears above other windows.
        /// Window_ContentRendered clears the flag again.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            Topmost = true;
        }

        /// <summary>
        /// Runs once the first frame has rendered. It drops topmost, marks the window as rendered,
        /// then applies settings and refreshes the authentication and GNSS displays.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            Topmost = false;

            Rendered = true;

            this.ApplySettings();
            this.ALPACAS_AuthenticationStatusChanged();
            this.UpdateGNSSConstellation();

            // A panel value of -1 or less leaves OpenStreetMap sampling off. Any other value
            // selects the panel and starts sampling.
            if (App.OSM_SamplePanel > -1)
            {
                OpenStreetMap.SamplingPanel = App.OSM_SamplePanel;
                OpenStreetMap.TriggerSampling();
            }
        }

        /// <summary>
        /// Shortcut keys apply only while the hidden txtDummyFocus box has focus, so typing in real
        /// input fields is not captured. In both branches the key still reaches the active Tool.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (txtDummyFocus.IsKeyboardFocused)
            {
                // Equality with Control means Ctrl alone. Ctrl+Shift or Ctrl+Alt count as no Ctrl
                // here.
                bool ctrl = e.KeyboardDevice.Modifiers == ModifierKeys.Control;

                // Moving between sweeps
                if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down)
                {
                    // Arrow keys move the selection of the selected data binding. Left and Right
                    // step by level, or by time with Ctrl. Up and Down step one level, or jump to
                    // the highest or lowest level with Ctrl.
                    if (DataManager.GetSelectedDataBinding() != null)
                    {
                        DataBinding? db = DataManager.GetSelectedDataBinding();

                        if (e.Key == Key.Left)
                        {
                            if (ctrl)
                            {
                                db!.ChangeSelection(DataBindingMove.PreviousByTime);
                            }
                            else
                            {
                                db!.ChangeSelection(DataBindingMove.PreviousByLevel);
                            }
                        }
                        if (e.Key == Key.Right)
                        {
                            if (ctrl)
                            {
                                db!.ChangeSelection(DataBindingMove.NextByTime);
                            }
                            else
                            {
                                db!.ChangeSelection(DataBindingMove.NextByLevel);
                            }
                        }
                        if (e.Key == Key.Up)
                        {
                            if (ctrl)
                            {
                                db!.ChangeSelection(DataBindingMove.HighestLevel);

                            }
                            else
                            {
                                db!.ChangeSelection(DataBindingMove.UpLevel);
                            }
                        }
                        if (e.Key == Key.Down)
                        {
                            if (ctrl)
                            {
                                db!.ChangeSelection(DataBindingMove.LowestLevel);
                            }
                            else
                            {
                                db!.ChangeSelection(DataBindingMove.DownLevel);
                            }
                        }

                        // The arrow key is marked handled only when a binding is selected.
                        // Otherwise it keeps its normal routing.
                        e.Handled = true;
                    }
                }

                if (ctrl && e.Key == Key.A)
                {
                    this.SelectTool(AnnotationTool.Get());
                }
                else if (ctrl && e.Key == Key.I)
                {
                    SelectTool(DeploymentTool.Get());
                }
                else if (ctrl && e.Key == Key.M)
                {
                    SelectTool(MeasureTool.Get());
                }

                // The digit row picks a product by index in keyboard order: keys 1 to 9 give
                // indices 0 to 8, and key 0 gives index 9.
                if (e.Key >= Key.D0 && e.Key <= Key.D9)
                {
                    int num = -1;

                    switch (e.Key)
                    {
                        case Key.D1:
                            num = 0;
                            break;
                        case Key.D2:
                            num = 1;
                            break;
                        case Key.D3:
                            num = 2;
                            break;
                        case Key.D4:
                            num = 3;
                            break;
                        case Key.D5:
                            num = 4;
                            break;
                        case Key.D6:
                            num = 5;
                            break;
                        case Key.D7:
                            num = 6;
                            break;
                        case Key.D8:
                            num = 7;
                            break;
                        case Key.D9:
                            num = 8;
                            break;
                        case Key.D0:
                            num = 9;
                            break;
                    }

                    // A mosaic surface uses the mosaic's product list. Any other clicked surface
                    // uses the products of its binding's selected layer group.
                    if (this.ClickedSurface != null
                        && this.ClickedSurface.RenderMode == RenderMode.RadarMosaic
                        && this.ClickedSurface.Mosaic != null)
                    {
                        List<string> products = this.ClickedSurface.Mosaic.GetAvailableProducts();

                        // Indices past the end of the list are ignored. With 4 products, keys 5 to
                        // 0 do nothing.
                        if (num < products.Count)
                        {
                            this.ClickedSurface.Product = products[num];

                            this.ClickedSurface.control.Rerender();
                        }
                    }
                    else if (this.ClickedSurface != null)
                    {
                        var db = this.ClickedSurface.dataBinding;

                        if (db != null)
                        {
                            var dsg = db.GetSelectedDatasetLayerGroup();

                            if (dsg != null)
                            {
                                // The three lists are grouped the same way. Index i of each list
                                // holds the names for group i.
                                List<List<string>> products = dsg.GetProducts();
                                List<List<string>> rgbProducts = dsg.GetRGBProducts();
                                List<List<string>> nonDataProducts = dsg.GetNonDataProducts();
                                List<string> allProducts = new List<string>();

                                // Group by group, the flat list takes data products, then RGB
                                // products, then non-data products when that group has any. With
                                // products [[A,B],[C]], RGB [[R],[]] and non-data [[N]] the result
                                // is A,B,R,N,C, so key 4 selects N.
                                for (int i = 0; i < products.Count; i++)
                                {
                                    allProducts = allProducts.Concat(products[i]).ToList();
                                    // rgbProducts is indexed without a bounds check, so it needs
                                    // at least as many groups as products.
                                    allProducts = allProducts.Concat(rgbProducts[i]).ToList();

                                    if (nonDataProducts.Count > i)
                                    {
                                        allProducts = allProducts.Concat(nonDataProducts[i]).ToList();
                                    }
                                }

                                if (num < allProducts.Count)
                                {
                                    this.ClickedSurface.Product = allProducts[num];

                                    this.ClickedSurface.control.Rerender();
                                }
                            }
                        }
                    }
                }

                if (e.Key == Key.Space)
                {
                    // Space acts like the play/pause button. The handler is called directly, with
                    // null sender and arguments.
                    btnPsePlay_Click(null, null);
                }

                // The active tool also gets the key, even one already used as a shortcut above.
                Tool.KeyDown(e);
            }
            else
            {
                Tool.KeyDown(e);
            }
        }

        /// <summary>
        /// Key releases are always forwarded to the active tool, whatever control has focus.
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

        private void TestGeometry()
        {
            CartesianCoordinate p = new CartesianCoordinate(0, 0, 0);

            Radar r = RadarIndex.getRadar("KBMX");

            CartesianCoordinate a = CartesianCoordinate.FromGlobalCoordinates(r.Latitude, r.Longitude, r.AltitudeMSL + r.AntennaHeightAGL);
            double range = 2125;
            double binWidth = 250;
            double tilt = 0;
            double beamWidth = 0.5;
            int gate = 0;

            double rangeLower = range - (binWidth / 2) + (binWidth * gate);
            double rangeUpper = range - (binWidth / 2) + (binWidth * (gate + 1));

            BeamGeometry x = BeamGeometry.ToTarget(new GlobalCoordinates(new Angle(r.Latitude), new Angle(r.Longitude)), r.AltitudeMSL + r.AntennaHeightAGL, tilt, beamWidth, rangeLower);

            BeamGeometry y = BeamGeometry.ToTarget(new GlobalCoordinates(new Angle(r.Latitude), new Angle(r.Longitude)), r.AltitudeMSL + r.AntennaHeightAGL, tilt, beamWidth, rangeUpper);

            CartesianCoordinate b = CartesianCoordinate.FromGlobalCoordinates(x.FinalPosition.Latitude.Degrees, x.FinalPosition.Longitude.Degrees, x.BeamHeightASL);
            CartesianCoordinate c = CartesianCoordinate.FromGlobalCoordinates(y.FinalPosition.Latitude.Degrees, y.FinalPosition.Longitude.Degrees, y.BeamHeightASL);

            double r1 = b.DistanceTo(c).Range;

            double dx = c.X - b.X;
            double dy = c.Y - b.Y;
            double dz = c.Z - b.Z;

            int mult = 50;

            CartesianCoordinate d = CartesianCoordinate.Modify(b, dx * mult, dy * mult, dz * mult);

            GlobalCoordinates t = d.ToGlobalCoordinates();

            GlobalCoordinates w = BeamGeometry.ToTarget(new GlobalCoordinates(new Angle(r.Latitude), new Angle(r.Longitude)), r.AltitudeMSL + r.AntennaHeightAGL, tilt, beamWidth, rangeLower + (binWidth * mult)).FinalPosition;
            double r2 = b.DistanceTo(d).Range;

            double radLat = r.Latitude;
            double radLon = r.Longitude;

            float rX = (float)Math.Sqrt((float)a.X * (float)a.X + (float)a.Y * (float)a.Y);
            float vX = (float)Math.Sqrt((float)d.X * (float)d.X + (float)d.Y * (float)d.Y);

            float rY = (float)a.Z;
            float vY = (float)d.Z;

            float hR = (float)Math.Sqrt(rX * rX + rY * rY);
            float hV = (float)Math.Sqrt(vX * vX + vY * vY);

            float dX = vX - rX;
            float dY = vY - rY;

            float dLin = (float)Math.Sqrt(dX * dX + dY * dY);

            float minR = Math.Min(hR, hV);
            float maxR = Math.Max(hR, hV);

            float angP = (float)Math.Sin((float)Math.Acos((dLin / (2 * minR)) + (minR / (2 * dLin)) - (maxR * maxR) / (2 * dLin * minR)));

            float angGradVert = (float)AngleMath.Degrees(Math.Asin(dLin * angP / maxR));

            float degP45Beam = (float)AngleMath.Degrees(((float)Math.Atan2(rY, rX)));
            float degP45Obs = (float)AngleMath.Degrees(((float)Math.Atan2(vY, vX)));

            double rX2 = Math.Sqrt(a.X * a.X + a.Y * a.Y);
            double vX2 = Math.Sqrt(d.X * d.X + d.Y * d.Y);

            double rY2 = a.Z;
            double vY2 = d.Z;

            double hR2 = Math.Sqrt(rX2 * rX2 + rY2 * rY2);
            double hV2 = Math.Sqrt(vX2 * vX2 + vY2 * vY2);

            double dX2 = vX2 - rX2;
            double dY2 = vY2 - rY2;

            double dLin2 = Math.Sqrt(dX2 * dX2 + dY2 * dY2);

            double minR2 = Math.Min(hR2, hV2);
            double maxR2 = Math.Max(hR2, hV2);

            double angP2 = Math.Sin(Math.Acos((dLin2 / (2 * minR2)) + (minR2 / (2 * dLin2)) - (maxR2 * maxR2) / (2 * dLin2 * minR2)));

            double angGradVert2 = AngleMath.Degrees(Math.Asin(dLin2 * angP2 / maxR2));

            double degP45Beam2 = AngleMath.Degrees(Math.Atan2(rY2, rX2));
            double degP45Obs2 = AngleMath.Degrees(Math.Atan2(vY2, vX2));

            float[] offset = GetGeographicalOffset(new[] { (float)a.X, (float)a.Y, (float)a.Z }, new[] { (float)d.X, (float)d.Y, (float)d.Z });

            double angGradVertDiff = Math.Abs(angGradVert2 - angGradVert);

            var aa = w.Latitude.Degrees;
            var bb = r.Latitude;

            var aaa = w.Longitude.Degrees;
            var bbb = r.Longitude;
        }

        /// <summary>
        /// Takes two points as X, Y, Z arrays and returns two angles. The first is the vertical
        /// angle at the origin, in degrees. The second is the difference between the points' X-Y
        /// bearings, in radians.
        /// </summary>
        private float[] GetGeographicalOffset(float[] Radar, float[] Observation)
        {
            #region Vertical

            // The vertical part works in a 2-D plane. The horizontal coordinate is the distance
            // from the Z axis, sqrt(X² + Y²), and the vertical coordinate is Z.
            float rX = (float)Math.Sqrt(Radar[0] * Radar[0] + Radar[1] * Radar[1]);
            float vX = (float)Math.Sqrt(Observation[0] * Observation[0] + Observation[1] * Observation[1]);

            float rY = (float)Radar[2];
            float vY = (float)Observation[2];

            float hR = (float)Math.Sqrt(rX * rX + rY * rY);
            float hV = (float)Math.Sqrt(vX * vX + vY * vY);

            float dX = vX - rX;
            float dY = vY - rY;

            float dLin = (float)Math.Sqrt(dX * dX + dY * dY);

            float minR = Math.Min(hR, hV);
            float maxR = Math.Max(hR, hV);

            // This is the law of cosines rearranged: (dLin² + minR² − maxR²) / (2·dLin·minR) is
            // the cosine of the angle between the chord and the shorter radius. Its sine then
            // feeds the law of sines. The points must differ, because dLin is a divisor.
            float angP = (float)Math.Sin((float)Math.Acos((dLin / (2 * minR)) + (minR / (2 * dLin)) - (maxR * maxR) / (2 * dLin * minR)));

            // By the law of sines, asin(dLin·sin / maxR) is the angle opposite the chord. That is
            // the angle at the origin between the two position vectors, converted to degrees.
            float angGradVert = (float)AngleMath.Degrees(Math.Asin(dLin * angP / maxR));

            // The angle is made negative when the first point has the larger Z.
            if (Radar[2] > Observation[2] && angGradVert > 0)
            {
                angGradVert *= -1;
            }

            float ratio = vY / vX;

            float dl = rX * ratio - rY;

            float angle = (float)Math.Atan2(rY + dl / 2, rX);

            float P45Beam = (float)AngleMath.Degrees(angle);
            float P45Obs = (float)AngleMath.Degrees((float)Math.Atan2((float)Math.Cos(angle)* dl / 2, rX) * 2);
            #endregion

            #region Horizontal

            // The horizontal part reuses the same variables with plain X and Y, so it measures the
            // angle within the X-Y plane.
            rX = Radar[0];
            vX = Observation[0];

            rY = (float)Radar[1];
            vY = (float)Observation[1];

            hR = (float)Math.Sqrt(rX * rX + rY * rY);
            hV = (float)Math.Sqrt(vX * vX + vY * vY);

            dX = vX - rX;
            dY = vY - rY;

            dLin = (float)Math.Sqrt(dX * dX + dY * dY);

            minR = Math.Min(hR, hV);
            maxR = Math.Max(hR, hV);

            angP = (float)Math.Sin((float)Math.Acos((dLin / (2 * minR)) + (minR / (2 * dLin)) - (maxR * maxR) / (2 * dLin * minR)));

            float angGradHorJank = (float)AngleMath.Degrees(Math.Asin(dLin * angP / maxR));

            // The difference of atan2 bearings is left in radians and is not wrapped. It can range
            // beyond ±π, for example when one point lies just above and the other just below the
            // negative X axis.
            float angGradHorBad = (float)(Math.Atan2(vY, vX) - Math.Atan2(rY, rX));

            return new float[] { angGradVert, angGradHorBad };

            #endregion
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.MakeSidelobePlot();
        }

        /// <summary>
        /// Compares reflectivity in higher sweeps with the lowest sweep. Each strong gate in sweep
        /// 0 yields entries of elevation and dB difference, which are written raw and as averages
        /// of 1000-entry bins to CSV files in the Exports folder.
        /// </summary>
        private void MakeSidelobePlot()
        {
            DataBinding db = DataManager.GetSelectedDataBinding();

            if (db != null)
            {
                RadarVolume rv = db.GetSelectedDataset() as RadarVolume;

                if (rv == null)
                {
                    return;
                }

                // Only gates in sweep 0 with DBZHC of at least 32 are used as references.
                float cutoff = 32;
                string product = "DBZHC";
                // The product code comes from sweep 0 and is reused for every sweep, so all sweeps
                // must store DBZHC under the same code.
                int product_code = rv.Sweeps[0].GetProductCode(product);

                List<AngleEntry> angles = new List<AngleEntry>();

                // Negative infinity and NaN are skipped, for both the reference gate and the
                // compared gates.
                for (int i = 0; i < rv.Sweeps[0].Rays.Count; i++)
                {
                    for (int j = 0; j < rv.Sweeps[0].Rays[i].GateCount; j++)
                    {
                        float val0 = rv.Sweeps[0].Rays[i].Moments[product_code][j];

                        if (!float.IsNegativeInfinity(val0) && !float.IsNaN(val0))
                        {
                            if (val0 >= cutoff)
                            {
                                // Each reference gate adds its own elevation with an offset of 0.
                                angles.Add(new AngleEntry(rv.Sweeps[0].Rays[i].RawElevation, 0));

                                for (int k = 1; k < rv.Sweeps.Count; k++)
                                {
                                    // For each higher sweep, the ray GetRay returns for the
                                    // reference azimuth is compared at the same gate index j.
                                    int index = rv.Sweeps[k].GetRay(rv.Sweeps[0].Rays[i].Azimuth);

                                    // A higher sweep with fewer gates has no gate j to compare.
                                    if (j >= rv.Sweeps[k].Rays[index].GateCount)
                                    {
                                        continue;
                                    }

                                    float val = rv.Sweeps[k].Rays[index].Moments[product_code][j];

                                    if (!float.IsNegativeInfinity(val) && !float.IsNaN(val))
                                    {
                                        // The offset is higher-sweep value minus reference value.
                                        // A gate of 40 dB over a reference of 45 dB is stored as
                                        // −5.
                                        angles.Add(new AngleEntry(rv.Sweeps[k].Rays[index].RawElevation, val - val0));
                                    }
                                }
                            }
                        }
                    }
                }

                // Sorting by elevation lets the binning below group neighbouring angles.
                angles = angles.OrderBy(x => x.Angle).ToList();

                // The file name is the radar name plus ".csv" in the Exports folder.
                // FileMode.Create overwrites any earlier export of the same radar.
                StreamWriter sw = new StreamWriter(new FileStream(ApplicationData.Folders["Exports"] + rv.Sweeps[0].RadarInfo.Name + ".csv", FileMode.Create));
                sw.WriteLine("Angle,DB");

                for (int i = 0; i < angles.Count; i++)
                {
                    sw.WriteLine(angles[i].Angle.ToString() + "," + angles[i].DBOffset.ToString());
                }

                sw.Close();

                var binned = new List<List<AngleEntry>>();

                // Only full groups of 1000 consecutive sorted entries are formed. With 2500
                // entries, two bins cover entries 0 to 1999.
                for(int i = 0;  i < angles.Count() / 1000; i++)
                {
                    binned.Add(new List<AngleEntry>());

                    for(int j = 0; j < 1000; j++)
                    {
                        binned[i].Add(angles[i * 1000 + j]);
                    }
                }

                sw = new StreamWriter(new FileStream(ApplicationData.Folders["Exports"] + rv.Sweeps[0].RadarInfo.Name + "_binned.csv", FileMode.Create));
                sw.WriteLine("Angle,DB");

                for (int i = 0; i < binned.Count; i++)
                {
                    // Each bin writes the angle average from AngleMath.AverageAngles and the
                    // arithmetic mean of its dB offsets.
                    sw.WriteLine(AngleMath.AverageAngles((from x in binned[i] select x.Angle).ToList()).ToString() + "," + (from x in binned[i] select x.DBOffset).Average());
                }

                sw.Close();


            }
        }

        /// <summary>
        /// Starts Shutdown on a worker thread and hides the window right away, so cleanup does not
        /// block the UI. The console and coprocessor windows are closed here on the UI thread.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            ThreadManager.LaunchThread(this.Shutdown, ref ShutdownExit, "Shutdown");
            Hide();

            // ForceClose is set before Close on the console window.
            winConsole!.ForceClose = true;
            winConsole.Close();
            winCoprocessor.Close();
        }

        /// <summary>
        /// Runs on the thread started in Window_Closing. It stops services and threads, asks the
        /// crash monitor's windows to exit, and only then shuts the application down through the
        /// dispatcher.
        /// </summary>
        private void Shutdown()
        {
            // Save general settings (in case the app crashes)
            App.StartupView = ViewportSet.AllSets[0].Clone(true);
            App.WriteGeneralSettings();

            LocalGNSS.End();

            ColorPaletteManager.DisposeAll();

            GIS.Shapefile.DisposeAll();

            ThreadManager.TerminateAll();

            if (ALPACAS.Client.Authenticated)
            {
                ALPACAS.Client.Authenticated = false;
            }

            // When a crash monitor process exists, every one of its top-level window handles gets
            // the exit signal. The first handle is treated as the main one and is signalled last.
            if (this.crashmon != null)
            {
                var processes = EnumerateProcessWindowHandles(this.crashmon.Id);

                IntPtr main = processes.First();

                foreach (IntPtr child in processes)
                {
                    SendExitSignal(child);
                }

                SendExitSignal(main);
            }

            // The same exit code is set here and passed to Application.Shutdown in
            // DoApplicationShutdown.
            Environment.ExitCode = 3829;

            // Application.Shutdown must run on the UI thread. Invoke blocks this worker thread
            // until the UI thread has run the call.
            this.Dispatcher.Invoke(this.DoApplicationShutdown);
        }

        private void DoApplicationShutdown()
        {
            System.Windows.Application.Current.Shutdown(3829);
        }

        private void Regions_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Keeps the menu check mark and the saved setting in line with the console's visibility
        /// once the console window is hidden.
        /// </summary>
        public void ConsoleHidden()
        {
            ConsoleMenuItem.IsChecked = false;
            App.ShowConsole = 0;
            App.WriteGeneralSettings();
        }

        /// <summary>
        /// Gets each tool singleton and connects it to the window. The tool is stored in its menu
        /// item's Tag for ToolMenuItem_PreviewMouseUp, given its tab pages, and handed the controls
        /// and handlers it drives.
        /// </summary>
        private void InitializeTools()
        {
            BoundsTool bt = (BoundsTool.Get() as BoundsTool)!;
            BoundsToolMenuItem.Tag = bt;

            // tabBounds is also added to the dual-Doppler and gridding tools, so these three tools
            // share one bounding-box tab.
            bt.TabPages.Add(this.tabBounds);

            bt.cbBoundingBoxes = this.cbBoundingBoxes;
            bt.NameChanged = this.txtBoundingBoxName_TextChanged;

            bt.txtBoundingBoxName = this.txtBoundingBoxName;
            bt.ParametersChanged = this.BoundingBoxParameters_TextChanged;

            bt.txtBoundingBoxLatitudeOrigin = this.txtBoundingBoxOriginLatitude;
            bt.txtBoundingBoxLongitudeOrigin = this.txtBoundingBoxOriginLongitude;
            bt.txtBoundingBoxWidth = this.txtBoundingBoxWidth;
            bt.txtBoundingBoxHeight = this.txtBoundingBoxHeight;

            DualDopplerTool ddt = (DualDopplerTool.Get() as DualDopplerTool)!;
            DualDopplerToolMenuItem.Tag = ddt;

            ddt.TabPages.Add(this.tabBounds);
            ddt.TabPages.Add(this.tabDualDopplerDataSources);
            ddt.TabPages.Add(this.tabGridParameters);
            ddt.TabPages.Add(this.tabDualDopplerSynthesis);

            ddt.rbDDPrimaryDBAutomatic = this.rbDDPrimaryDBAutomatic;
            ddt.rbDDPrimaryDBManual = this.rbDDPrimaryDBManual;
            ddt.btnDDPrimaryDBSelectData = this.btnDDPrimaryDBSelectData;
            ddt.lblDDPrimaryDBSelectedData = this.lblDDPrimaryDBSelectedData;
            ddt.lblDDPrimaryDBDataStartTime = this.lblDDPrimaryDBDataStart;
            ddt.lblDDPrimaryDBDataDuration = this.lblDDPrimaryDBDataDuration;

            ddt.rbDDSecondaryDBAutomatic = this.rbDDSecondaryDBAutomatic;
            ddt.rbDDSecondaryDBManual = this.rbDDSecondaryDBManual;
            ddt.btnDDSecondaryDBSelectData = this.btnDDSecondaryDBSelectData;
            ddt.lblDDSecondaryDBSelectedData = this.lblDDSecondaryDBSelectedData;
            ddt.lblDDSecondaryDBDataStartTime = this.lblDDSecondaryDBDataStart;
            ddt.lblDDSecondaryDBDataDuration = this.lblDDSecondaryDBDataDuration;

            // btnExecuteGridding is assigned to both the dual-Doppler tool and the gridding tool.
            ddt.btnLaunchGriding = this.btnExecuteGridding;

            GriddingTool gt = (GriddingTool.Get() as GriddingTool)!;
            GriddingToolMenuItem.Tag = gt;

            gt.TabPages.Add(this.tabBounds);
            gt.TabPages.Add(this.tabGriddingDataSource);
            gt.TabPages.Add(this.tabGridParameters);

            gt.cbGriddingDB = this.cbGriddingDB;
            gt.cbGriddingDB_SelectionChanged = this.cbGriddingDB_SelectionChanged;

            gt.cbGriddingBB = this.cbGriddingBoundingBox;

            gt.rbGriddingAutomatic = this.rbGriddingAutomatic;
            gt.rbGriddingManual = this.rbGriddingManual;
            gt.btnGriddingSelectData = this.btnGriddingSelectData;
            gt.lblGriddingSelectedData = this.lblGriddingSelectedData;
            gt.lblGriddingDataStartTime = this.lblGriddingDataStartTime;
            gt.lblGriddingDataDuration = this.lblGriddingDataDuration;

            gt.btnLaunchGridding = this.btnExecuteGridding;

            AxisymmetricAnalysisTool aat = (AxisymmetricAnalysisTool.Get() as AxisymmetricAnalysisTool)!;
            AxisymmetricMenuItem.Tag = aat;

            aat.TabPages.Add(this.tabAxisymData);

            AnnotationTool alt = (AnnotationTool.Get() as AnnotationTool)!;
            miALPACASAnnotations.Tag = alt;

            alt.TabPages.Add(this.tabAnnotationDeployment);
            alt.TabPages.Add(this.tabAnnotationAnotation);
            alt.TabPages.Add(this.tabAnnotationHistory);

            SolarTool stool = (SolarTool.Get() as SolarTool)!;
            SolarAlignmentMenuItem.Tag = stool;

            stool.TabPages.Add(this.tabSolar);
            stool.TabPages.Add(this.tabSolarDetect);

            LabelingTool ltool = (LabelingTool.Get() as LabelingTool)!;

            DeploymentTool tt = (DeploymentTool.Get() as DeploymentTool)!;
            DeployInstrumentsMenuItem.Tag = tt;
            tt.TabPages.Add(this.tabInstrumentDeploy);

            MeasureTool mt = (MeasureTool.Get() as MeasureTool)!;
            MeasureMenuItem.Tag = mt;

            RGBProductTool rpt = (RGBProductTool.Get() as RGBProductTool)!;
            RGBProductMenuItem.Tag = rpt;

            // The bounds tool loads from file only after all of its controls and handlers have
            // been assigned.
            bt.LoadFromFile();

            // Initialize tool showing
            SelectTool(null);
        }

        /// <summary>
        /// Selects the tool stored in the clicked menu item's Tag. A menu item without a Tool in
        /// its Tag passes null.
        /// </summary>
        private void ToolMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            Tool? t = (sender as MenuItem)!.Tag as Tool;

            SelectTool(t);
        }
    }
}
