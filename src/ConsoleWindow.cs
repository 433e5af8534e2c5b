/*
 * Runs a developer console window: a typed line is stored in a recall history, split into words,
 * and dispatched on its first word to commands that report state, change shared application
 * settings, start background threads or write export files. Output written by this class goes
 * through Print, which wraps the text in a ConsoleEntry and runs DelegatedPrint on the window's
 * own dispatcher thread. There the entry is logged, appended to the rich text box as colored runs
 * and trimmed to a line limit. Closing the window normally only hides it and raises the flag that
 * stops DisplayQueueProcessor, the loop that feeds queued entries into the same print path;
 * ForceClose lets a real close through.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using GURU.Core.ALPACAS;
using GURU.Core.Data.Georeference;
using GURU.Core.Threading;
using GURU2.Data;
using GURU2.Data.DataSources;
using GURU2.Events;
using GURU2.Events.Tasks;
using GURU2.GIS;
using GURU2.GIS.Projections;
using GURU2.Rendering;
using GURU2.Rendering.Viewports;
using GURU2.Tools;
using GURU2.Utilities;
using Gavaghan.Geodesy;
using Color = System.Drawing.Color;

namespace GURU2
{
    public partial class ConsoleWindow : Window
    {
        /// <summary>
        /// When false, Window_Closing cancels the close and hides the window instead. Set it to
        /// true before calling Close for the window to actually close.
        /// </summary>
        public bool ForceClose = false;
        /// <summary>
        /// Every line submitted with Return, in order. It includes blank lines and unrecognized
        /// commands, so Up and Down recall exactly what was typed.
        /// </summary>
        private List<string> CommandQueue = new List<string>();
        /// <summary>
        /// Position in CommandQueue shown by the last Up or Down press. -1 means "not browsing",
        /// and the next Up or Down then starts from the newest entry.
        /// </summary>
        private int CommandQueueIndex = -1;
        /// <summary>
        /// Limit on printed entries kept in the console. DelegatedPrint counts one per entry, and
        /// ConstrainTextRange removes blocks from the top once CurrentLines passes this value.
        /// </summary>
        private int MaxLines = 150;
        private int CurrentLines = 0;
        /// <summary>
        /// Boxed flag read by DisplayQueueProcessor on every pass of its outer loop. Window_Closing
        /// sets it to true, which makes that loop exit the next time it checks.
        /// </summary>
        private Wrapper<bool> ThreadKill = new Wrapper<bool>() { Value = false };
        /// <summary>
        /// Concurrent queue, so producers on other threads can add entries while
        /// DisplayQueueProcessor removes them without a lock.
        /// </summary>
        private ConcurrentQueue<ConsoleEntry> MessageQueue = new ConcurrentQueue<ConsoleEntry>();

        /// <summary>
        /// Lets ThreadsafePrint hand DelegatedPrint to Dispatcher.Invoke with the entry as its
        /// single argument.
        /// </summary>
        private delegate void PrintDelegate(ConsoleEntry ce);

        public ConsoleWindow()
        {
            InitializeComponent();
        }

        public void Initialize()
        {
        }

        /// <summary>
        /// Handles history navigation and submission in the input box. It is a preview handler, so
        /// it sees Up, Down and Return before the text box does.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up)
            {
                if (CommandQueue.Count > 0)
                {
                    // Up moves toward older entries and stops at index 0. With three stored
                    // commands, the first Up shows index 2, then 1, then 0, and further presses
                    // stay on 0.
                    if (CommandQueueIndex == -1) CommandQueueIndex = CommandQueue.Count - 1;
                    else if (CommandQueueIndex > 0) CommandQueueIndex--;
                    InputTextbox.Text = CommandQueue[CommandQueueIndex];
                    // Puts the caret after the recalled text so that typing continues at the end
                    // of the command.
                    InputTextbox.CaretIndex = InputTextbox.Text.Length;
                }
            }
            else if (e.Key == Key.Down)
            {
                if (CommandQueue.Count > 0)
                {
                    // Down moves toward newer entries and stops at the last one. Like Up, a first
                    // press while not browsing jumps straight to the newest entry rather than past
                    // it.
                    if (CommandQueueIndex == -1) CommandQueueIndex = CommandQueue.Count - 1;
                    else if (CommandQueueIndex < CommandQueue.Count - 1) CommandQueueIndex++;
                    InputTextbox.Text = CommandQueue[CommandQueueIndex];
                    InputTextbox.CaretIndex = InputTextbox.Text.Length;
                }
            }
            else if (e.Key == Key.Return)
            {
                // The box is cleared and the line stored before the command runs. Output or
                // exceptions from ProcessCommand therefore do not keep the old text in the input.
                string line = InputTextbox.Text;
                InputTextbox.Text = "";
                CommandQueue.Add(line);
                // Resets browsing so that the next Up starts again from the command just entered.
                CommandQueueIndex = -1;
                ProcessCommand(line);
            }
        }

        /// <summary>
        /// Turns the window's close button into "hide", unless ForceClose was set first.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!ForceClose)
            {
                // Stops DisplayQueueProcessor before hiding. Entries still in MessageQueue after
                // that loop exits are not printed by it.
                ThreadKill.Value = true;
                e.Cancel = true;
                Hide();
                // Tells the main window that the console went away, so it can update its own
                // state.
                Program.winMain.ConsoleHidden();
            }
        }

        /// <summary>
        /// Checks the word count of a command. args is the number of words expected after the
        /// command word. For "rhi 90 3" with args 2, cmdSegs has 3 words, so 3 - 1 = 2 passes and
        /// null is returned. "rhi 90" returns "Not enough arguments." and "rhi 90 3 4" returns "Too
        /// many arguments.".
        /// </summary>
        private string ValidateCommand(string[] cmdSegs, int args)
        {
            if (cmdSegs.Length - 1 < args) return "Not enough arguments.";
            else if (cmdSegs.Length - 1 > args) return "Too many arguments.";
            else return null;
        }

        /// <summary>
        /// Parses one console line and runs the matching command. It is called from the Return key
        /// handler on the UI thread, and it is public, so other code can also run commands by text.
        /// </summary>
        public void ProcessCommand(string cmd)
        {
            // Tabs become spaces, so both separate words. RemoveEmptyEntries then removes the
            // empty pieces that runs of spaces would otherwise produce.
            cmd = cmd.Replace('\t', ' ');
            // args is lowercased and is used for matching command names and for parsing numbers.
            // rawArgs keeps the original case, for values that must stay as typed, such as product
            // names, tags, folder names and palette names. Both come from the same split, so their
            // lengths and positions always match.
            string[] args = cmd.ToLower().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string[] rawArgs = cmd.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A blank or whitespace-only line does nothing and prints nothing. It has already been
            // added to the history.
            if (args.Length == 0) return;
            string error = null;
            switch (args[0])
            {
                // Takes one integer. -1 picks the first series from DataManager, then a
                // SweepQCTask is built for it and registered as a listener for SweepLoaded events.
                // Errors are printed indented under the echoed command, including a bad number or
                // an empty series list when indexing [0].
                case "eventtest":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 1);
                    if (error == null)
                    {
                        try
                        {
                            int seriesIndex = Convert.ToInt32(args[1]);
                            DataSeries series = null;
                            List<DataSeries> allSeries = DataManager.GetAllSeries();
                            if (seriesIndex == -1) series = allSeries[0];
                            SweepQCTask task = new SweepQCTask(series);
                            Listener listener = new Listener(EventType.SweepLoaded, task);
                            GURU2.Events.Dispatcher.RegisterListener(listener);
                        }
                        catch (Exception ex)
                        {
                            CommandPrint("    " + ex.Message);
                        }
                    }
                    else
                    {
                        Print(Color.OrangeRed, "GURU2", error);
                    }
                    break;
                case "listthreads":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        // Prints one line per entry returned by ThreadManager.GetThreadList, with
                        // the same OrangeRed "GURU2" tag that is used for errors.
                        List<string> threads = ThreadManager.GetThreadList();
                        foreach (string thread in threads) Print(Color.OrangeRed, "GURU2", thread);
                    }
                    else
                    {
                        Print(Color.OrangeRed, "GURU2", error);
                    }
                    break;
                case "killthread":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 1);
                    if (error == null)
                    {
                        try
                        {
                            // A non-numeric id makes Convert.ToInt32 throw. The empty catch
                            // swallows that, so nothing is printed.
                            int threadId = Convert.ToInt32(args[1]);
                            ThreadManager.RequestTerminateThread(threadId);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        Print(Color.OrangeRed, "GURU2", error);
                    }
                    break;
                case "utmtest":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        // Round-trip check of the transverse Mercator projection. It uses a
                        // central meridian of -95 degrees and the WGS84 axes. It projects a fixed
                        // latitude and longitude and converts them back, printing the start,
                        // projected and final values so they can be compared by eye.
                        TransverseMercator projection = new TransverseMercator(-95d, Ellipsoid.WGS84.SemiMajorAxis, Ellipsoid.WGS84.SemiMinorAxis);
                        double latitude = 41.0481346;
                        double longitude = -101.9458715;
                        // These ToString calls use the current culture, so the decimal separator
                        // in the printed output follows system settings.
                        Print(Color.Orange, "UTMTest", "Begin LL: " + latitude.ToString() + " " + longitude.ToString());
                        double[] projected = projection.GetProjectedCoordinates(latitude, longitude);
                        Print(Color.Orange, "UTMTest", "UTM: " + projected[0].ToString() + " " + projected[1].ToString());
                        double[] geographic = projection.GetGeographicCoordinates(projected[0], projected[1]);
                        Print(Color.Orange, "UTMTest", "Final LL: " + geographic[0].ToString() + " " + geographic[1].ToString());
                    }
                    else
                    {
                        Print(Color.OrangeRed, "GURU2", error);
                    }
                    break;
                case "dummygrid":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        // Creates an analysis series named "Dummy" with one dataset built from a
                        // single dummy square-grid layer. layerIndex is passed by ref, so
                        // FromDummy can advance it.
                        DataSeries dummySeries = DataManager.CreateAnalysisDataSeries("Dummy", Program.winMain);
                        int layerIndex = 0;
                        DataGridLayer gridLayer = ProjectedSquareGrid.FromDummy(dummySeries, ref layerIndex);
                        dummySeries.AddDataset(GriddedDataset.FromSingleLayer(dummySeries, gridLayer));
                    }
                    else
                    {
                        Print(Color.OrangeRed, "GURU2", error);
                    }
                    break;
                case "rhi":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 2);
                    if (error == null)
                    {
                        try
                        {
                            // InvariantCulture makes "." the decimal separator whatever the system
                            // locale is. Any parse or extraction error is swallowed silently.
                            double azimuth = Convert.ToDouble(args[1], CultureInfo.InvariantCulture);
                            double radarSequence = Convert.ToDouble(args[2], CultureInfo.InvariantCulture);
                            Program.winMain.ExtractRHIConsole(azimuth, radarSequence);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        Print(Color.OrangeRed, "GURU2", error);
                    }
                    break;
                case "multi_rhi":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 2);
                    if (error == null)
                    {
                        try
                        {
                            // Both values must be whole numbers. They are passed to
                            // ExtractMultiRHIConsole as radar and cut sequence numbers.
                            int radarSequenceNumber = Convert.ToInt32(args[1]);
                            int cutSequenceNumber = Convert.ToInt32(args[2]);
                            Program.winMain.ExtractMultiRHIConsole(radarSequenceNumber, cutSequenceNumber);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        Print(Color.OrangeRed, "GURU2", error);
                    }
                    break;
                case "rotate":
                    // Echoes through Program.Print rather than CommandPrint, without the " > "
                    // prefix. Only layers of type GeoPPI in the selected group are rotated, and
                    // all views are re-rendered even when there is no selected binding.
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 1);
                    if (error == null)
                    {
                        try
                        {
                            double angle = Convert.ToDouble(args[1], CultureInfo.InvariantCulture);
                            // GetSelectedDataBinding is called again on the next line instead of
                            // being kept. If the selected group is null, the foreach throws and
                            // the empty catch hides it.
                            if (DataManager.GetSelectedDataBinding() != null)
                            {
                                DatasetLayerGroup group = DataManager.GetSelectedDataBinding().GetSelectedDatasetLayerGroup();
                                foreach (DatasetLayer layer in group.GetAllLayers())
                                {
                                    if (layer.Type == DatasetLayerType.GeoPPI)
                                    {
                                        (layer as GeoreferencedPPI).Rotate(angle);
                                    }
                                }
                            }
                            Renderer.RerenderAll();
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "widthtest":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        try
                        {
                            // Grows the main window by one unit per step and saves a screenshot
                            // after each step. It runs synchronously in the caller, so 1000 steps
                            // with a 10 ms sleep block that thread for at least 10 seconds, and
                            // the window ends up 1000 units wider.
                            for (int i = 0; i < 1000; i++)
                            {
                                Program.winMain.Width += 1d;
                                Program.winMain.SaveScreenshot();
                                Thread.Sleep(10);
                            }
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "targettest":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 3);
                    if (error == null)
                    {
                        try
                        {
                            // Takes azimuth, elevation and range, and uses the radar information
                            // of the first layer in the selected group, which is cast to Cut.
                            // BeamGeometry.ToTarget starts from the radar's latitude, longitude
                            // and altitude, and the final position is printed in degrees. With no
                            // selection or a non-Cut group the chain throws and the catch prints
                            // nothing.
                            double azimuth = Convert.ToDouble(args[1], CultureInfo.InvariantCulture);
                            double elevation = Convert.ToDouble(args[2], CultureInfo.InvariantCulture);
                            double range = Convert.ToDouble(args[3], CultureInfo.InvariantCulture);
                            Radar radar = ((DataManager.GetSelectedDataBinding().GetSelectedDatasetLayerGroup() as Cut).GetAllLayers()[0] as GeoreferencedPPI).RadarInfo;
                            BeamGeometry geometry = BeamGeometry.ToTarget(new GlobalCoordinates((Angle)radar.Latitude, (Angle)radar.Longitude), radar.AltitudeMSL, azimuth, elevation, range);
                            Print(Color.Orange, "Coordinates", geometry.FinalPosition.Latitude.Degrees.ToString() + " " + geometry.FinalPosition.Longitude.Degrees.ToString());
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "elevcorr":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 0);
                    // Only checks that no arguments were given; an argument count error is the
                    // only output.
                    if (error != null)
                    {
                        CommandPrint(error);
                    }
                    break;
                case "merz":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        try
                        {
                            // merz and marz both replace the first placemark set with a new one
                            // loaded from uscities.csv in the executable's Resources folder. They
                            // differ only in the boolean passed to the constructor, true here and
                            // false in marz.
                            string citiesPath = ApplicationData.Folders["Executable"] + "Resources\\uscities.csv";
                            PlacemarkSet oldSet = Geographer.PlacemarkSets[0];
                            // The new set is put in place before the old set's label geometry is
                            // disposed, so the list is not left holding disposed geometry.
                            // Rendering afterwards uses the new set.
                            Geographer.PlacemarkSets[0] = new PlacemarkSet(citiesPath, true);
                            oldSet.LabelGeometry.Dispose();
                            Renderer.RerenderAll();
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "marz":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        try
                        {
                            string citiesPath = ApplicationData.Folders["Executable"] + "Resources\\uscities.csv";
                            PlacemarkSet oldSet = Geographer.PlacemarkSets[0];
                            Geographer.PlacemarkSets[0] = new PlacemarkSet(citiesPath, false);
                            oldSet.LabelGeometry.Dispose();
                            Renderer.RerenderAll();
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                // Accepted but does nothing, not even an echo.
                case "post":
                    break;
                case "prompttest":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        try
                        {
                            // Builds a three-field test prompt, with a text field, a dropdown of
                            // chat group names and a file picker, and shows it as a modal dialog.
                            // The call does not return until the dialog closes.
                            List<PromptWindowInput> inputs = new List<PromptWindowInput>();
                            inputs.Add(new PromptWindowInput("depl-name", "Deployment Name", PromptWindowInputType.Text, null));
                            inputs.Add(new PromptWindowInput("grps", "Share to Group", PromptWindowInputType.Dropdown, Client.ChatGroupNames.ToArray()));
                            inputs.Add(new PromptWindowInput("cal", "Input Calibration File", PromptWindowInputType.File, null));
                            DynamicPromptWindow prompt = new DynamicPromptWindow("testwin", inputs);
                            prompt.ShowDialog();
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "kml":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 1);
                    if (error == null)
                    {
                        try
                        {
                            // Exports the selected PPI layer for one product as a KML file of
                            // colored polygons, one per gate. The product name comes from rawArgs
                            // so its case is kept. A missing selection, a layer that is not a
                            // GeoreferencedPPI, or an unknown product code ends the command
                            // silently; break inside the try leaves the switch.
                            string product = rawArgs[1];
                            if (DataManager.GetSelectedDataBinding() == null || DataManager.GetSelectedDataBinding().GetSelectedDatasetLayerGroup() == null)
                            {
                                break;
                            }
                            GeoreferencedPPI ppi = DataManager.GetSelectedDataBinding().GetSelectedDatasetLayer(product) as GeoreferencedPPI;
                            if (ppi == null)
                            {
                                break;
                            }
                            int productCode = ppi.GetProductCode(product);
                            if (productCode == -1)
                            {
                                break;
                            }
                            // The document is written in two passes over the same gates. The first
                            // pass emits one Style per gate and the second emits one Placemark per
                            // gate, linked by the id "r{ray}g{gate}", for example "r3g17". Both
                            // passes must skip the same gates, so every styleUrl finds its style.
                            StringBuilder kml = new StringBuilder();
                            kml.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                            kml.AppendLine("<kml xmlns=\"http://www.opengis.net/kml/2.2\">");
                            kml.AppendLine("\t<Folder>");
                            kml.AppendLine("\t\t<name>Sweep</name>");
                            for (int ray = 0; ray < ppi.Rays.Count; ray++)
                            {
                                // Only the first half of each ray's gates is exported. With
                                // GateCount 1000, gates 0 to 499 are written.
                                for (int gate = 0; gate < ppi.Rays[ray].GateCount / 2; gate++)
                                {
                                    float value = ppi.Rays[ray].Moments[productCode][gate];
                                    // Gates with no value, which are negative infinity or NaN, get
                                    // no polygon.
                                    if (float.IsNegativeInfinity(value) || float.IsNaN(value)) continue;
                                    // The near edge of the gate is its reported range minus half
                                    // the gate size. For a range of 2000 and a gate size of 250,
                                    // this gives 1875. Gates whose near edge would fall before the
                                    // radar are skipped.
                                    double startRange = ppi.Rays[ray].GetGateRange(gate) - ppi.Rays[ray].GateSize / 2d;
                                    if (startRange < 0d) continue;
                                    ColorPaletteInstance paletteInstance = ColorPaletteManager.Get(product);
                                    ColorPalette palette = paletteInstance.ColorPalette;
                                    // The shared palette's scaler and offset are swapped for this
                                    // product's instance values just for the GetColor call, then
                                    // restored. The palette object is shared, so leaving it
                                    // changed would affect other users of it.
                                    double savedScaler = palette.Scaler;
                                    double savedOffset = palette.Offset;
                                    palette.Offset = paletteInstance.Offset;
                                    palette.Scaler = paletteInstance.Scaler;
                                    Color color = palette.GetColor(value);
                                    palette.Offset = savedOffset;
                                    palette.Scaler = savedScaler;
                                    kml.AppendLine("\t<Style id=\"r" + ray.ToString() + "g" + gate.ToString() + "\">");
                                    kml.AppendLine("\t\t<PolyStyle>");
                                    // KML expects the color as hex alpha, blue, green, red, the
                                    // reverse of RGB. An opaque color with R=10, G=20 and B=30 is
                                    // written as "FF1E140A".
                                    kml.AppendLine("\t\t\t<color>" + color.A.ToString("X2") + color.B.ToString("X2") + color.G.ToString("X2") + color.R.ToString("X2") + "</color>");
                                    kml.AppendLine("\t\t\t<colorMode>normal</colorMode>");
                                    kml.AppendLine("\t\t\t<fill>1</fill>");
                                    kml.AppendLine("\t\t\t<outline>0</outline>");
                                    kml.AppendLine("\t\t</PolyStyle>");
                                    kml.AppendLine("\t</Style>");
                                }
                            }
                            for (int ray = 0; ray < ppi.Rays.Count; ray++)
                            {
                                for (int gate = 0; gate < ppi.Rays[ray].GateCount / 2; gate++)
                                {
                                    float value = ppi.Rays[ray].Moments[productCode][gate];
                                    if (float.IsNegativeInfinity(value) || float.IsNaN(value)) continue;
                                    double startRange = ppi.Rays[ray].GetGateRange(gate) - ppi.Rays[ray].GateSize / 2d;
                                    // The far edge uses the next gate's range minus the same half
                                    // size, so adjacent gates share an edge. With ranges 2000 and
                                    // 2250 and a size of 250, the polygon spans 1875 to 2125.
                                    double endRange = ppi.Rays[ray].GetGateRange(gate + 1) - ppi.Rays[ray].GateSize / 2d;
                                    if (startRange < 0d) continue;
                                    kml.AppendLine("\t<Placemark>");
                                    kml.AppendLine("\t\t<name>r" + ray.ToString() + "g" + gate.ToString() + "</name>");
                                    kml.AppendLine("\t\t<styleUrl>#r" + ray.ToString() + "g" + gate.ToString() + "</styleUrl>");
                                    kml.AppendLine("\t\t<Polygon>");
                                    kml.AppendLine("\t\t\t<altitudeMode>absolute</altitudeMode>");
                                    kml.AppendLine("\t\t\t<outerBoundaryIs>");
                                    kml.AppendLine("\t\t\t\t<LinearRing>");
                                    kml.AppendLine("\t\t\t\t\t<coordinates>");
                                    // The four corners of a gate come from the ray's left and
                                    // right azimuth bounds at the near and far ranges.
                                    // GeometryToTarget gives both a ground position and a beam
                                    // height above sea level for each corner.
                                    BeamGeometry nearLeft = ppi.GeometryToTarget(ppi.Rays[ray].LeftBound, ppi.Rays[ray].Elevation, startRange);
                                    BeamGeometry farLeft = ppi.GeometryToTarget(ppi.Rays[ray].LeftBound, ppi.Rays[ray].Elevation, endRange);
                                    BeamGeometry farRight = ppi.GeometryToTarget(ppi.Rays[ray].RightBound, ppi.Rays[ray].Elevation, endRange);
                                    BeamGeometry nearRight = ppi.GeometryToTarget(ppi.Rays[ray].RightBound, ppi.Rays[ray].Elevation, startRange);
                                    GlobalCoordinates nearLeftPosition = nearLeft.FinalPosition;
                                    GlobalCoordinates farLeftPosition = farLeft.FinalPosition;
                                    GlobalCoordinates farRightPosition = farRight.FinalPosition;
                                    GlobalCoordinates nearRightPosition = nearRight.FinalPosition;
                                    // The ring goes near-left, near-right, far-right, far-left and
                                    // back to near-left. KML needs the first point repeated to
                                    // close a LinearRing, and each point is written as longitude,
                                    // latitude, altitude. InvariantCulture keeps "." as the
                                    // decimal mark, since "," already separates the values.
                                    kml.AppendLine("\t\t\t\t\t\t" + nearLeftPosition.Longitude.Degrees.ToString(CultureInfo.InvariantCulture) + "," + nearLeftPosition.Latitude.Degrees.ToString(CultureInfo.InvariantCulture) + "," + nearLeft.BeamHeightASL.ToString(CultureInfo.InvariantCulture));
                                    kml.AppendLine("\t\t\t\t\t\t" + nearRightPosition.Longitude.Degrees.ToString(CultureInfo.InvariantCulture) + "," + nearRightPosition.Latitude.Degrees.ToString(CultureInfo.InvariantCulture) + "," + nearRight.BeamHeightASL.ToString(CultureInfo.InvariantCulture));
                                    kml.AppendLine("\t\t\t\t\t\t" + farRightPosition.Longitude.Degrees.ToString(CultureInfo.InvariantCulture) + "," + farRightPosition.Latitude.Degrees.ToString(CultureInfo.InvariantCulture) + "," + farRight.BeamHeightASL.ToString(CultureInfo.InvariantCulture));
                                    kml.AppendLine("\t\t\t\t\t\t" + farLeftPosition.Longitude.Degrees.ToString(CultureInfo.InvariantCulture) + "," + farLeftPosition.Latitude.Degrees.ToString(CultureInfo.InvariantCulture) + "," + farLeft.BeamHeightASL.ToString(CultureInfo.InvariantCulture));
                                    kml.AppendLine("\t\t\t\t\t\t" + nearLeftPosition.Longitude.Degrees.ToString(CultureInfo.InvariantCulture) + "," + nearLeftPosition.Latitude.Degrees.ToString(CultureInfo.InvariantCulture) + "," + nearLeft.BeamHeightASL.ToString(CultureInfo.InvariantCulture));
                                    kml.AppendLine("\t\t\t\t\t</coordinates>");
                                    kml.AppendLine("\t\t\t\t</LinearRing>");
                                    kml.AppendLine("\t\t\t</outerBoundaryIs>");
                                    kml.AppendLine("\t\t</Polygon>");
                                    kml.AppendLine("\t</Placemark>");
                                }
                            }
                            kml.AppendLine("\t\t</Folder>");
                            kml.AppendLine("</kml>");
                            // The file name uses the current tick count, so each export gets a new
                            // file in the Exports folder instead of overwriting the last one.
                            System.IO.File.WriteAllText(ApplicationData.Folders["Exports"] + "KML-" + DateTime.Now.Ticks.ToString() + ".kml", kml.ToString());
                        }
                        catch (Exception ex)
                        {
                            // Unlike most commands, a failed export prints both the exception
                            // message and the stack trace.
                            CommandPrint(" > " + ex.Message + "\n\n" + ex.StackTrace);
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "crash":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        GeoreferencedPPI nullPpi = null;
                        nullPpi.GetCloseRay(0d, 1d);
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "alpacas":
                    CommandPrint(" > " + cmd);
                    // Subcommands for the ALPACAS client. Word counts include the subcommand
                    // itself, so "alpacas trak-archive 100 200" is validated with 3. A wrong count
                    // or an unknown subcommand breaks out of both switches without printing
                    // anything.
                    if (args.Length < 2) return;
                    switch (args[1])
                    {
                        case "trak-archive":
                            if (ValidateCommand(args, 3) != null)
                            {
                                break;
                            }
                            // Start and end are parsed as unsigned integers, and the archive is
                            // requested only while the client is authenticated. Otherwise the
                            // command does nothing.
                            uint trackStart = Convert.ToUInt32(args[2]);
                            uint trackEnd = Convert.ToUInt32(args[3]);
                            if (Client.Authenticated) Client.GetTrackingArchive(trackStart, trackEnd);
                            return;
                        case "chat-archive":
                            if (ValidateCommand(args, 3) != null)
                            {
                                break;
                            }
                            uint chatStart = Convert.ToUInt32(args[2]);
                            uint chatEnd = Convert.ToUInt32(args[3]);
                            if (Client.Authenticated) Client.GetChatArchive(chatStart, chatEnd);
                            return;
                        case "trak-reset":
                            if (ValidateCommand(args, 1) != null)
                            {
                                break;
                            }
                            // The trackers are copied into a list before their sequence numbers
                            // are reset to 0.
                            List<Tracker> trackers = Client.ActiveTrackers.Values.ToList();
                            foreach (Tracker tracker in trackers) tracker.LastSequenceNumber = 0L;
                            return;
                        case "chat-reset":
                            if (ValidateCommand(args, 1) != null)
                            {
                                break;
                            }
                            // Resets the chat message counter and both ACK request and response
                            // counters to 0 together.
                            Client.ChatMessageSeqn = 0L;
                            Client.ACKRequestSeqn = 0L;
                            Client.ACKResponseSeqn = 0L;
                            return;
                        case "ignore-depl":
                            if (ValidateCommand(args, 1) != null)
                            {
                                break;
                            }
                            // x * -1 + 1 flips the flag between 0 and 1: a value of 0 becomes 1,
                            // and 1 becomes 0. The other ignore-* subcommands below use the same
                            // expression for their own flags.
                            App.ALPACAS_IgnoreElementDeploy = App.ALPACAS_IgnoreElementDeploy * -1 + 1;
                            return;
                        case "ignore-rdrm":
                            if (ValidateCommand(args, 1) != null)
                            {
                                break;
                            }
                            App.ALPACAS_IgnoreRadarRemove = App.ALPACAS_IgnoreRadarRemove * -1 + 1;
                            return;
                        case "ignore-dprm":
                            if (ValidateCommand(args, 1) != null)
                            {
                                break;
                            }
                            App.ALPACAS_IgnorePodRemove = App.ALPACAS_IgnorePodRemove * -1 + 1;
                            return;
                        case "ignore-mnrm":
                            if (ValidateCommand(args, 1) != null)
                            {
                                break;
                            }
                            App.ALPACAS_IgnoreMesonetRemove = App.ALPACAS_IgnoreMesonetRemove * -1 + 1;
                            return;
                        case "ignore-nmrm":
                            if (ValidateCommand(args, 1) != null)
                            {
                                break;
                            }
                            App.ALPACAS_IgnoreNonmesonetRemove = App.ALPACAS_IgnoreNonmesonetRemove * -1 + 1;
                            return;
                    }
                    break;
                case "time":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        // With no arguments, prints the current UTC time as whole seconds since
                        // the Unix epoch. The "0" format rounds the value and prints no decimals.
                        CommandPrint((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds.ToString("0"));
                        break;
                    }
                    // Otherwise exactly six numbers, for year, month, day, hour, minute and
                    // second, are converted to seconds since the epoch. For example "time 1970 1 2
                    // 0 0 0" prints 86400. Years before 1970 print nothing. Any other argument
                    // count prints the six-argument error message.
                    error = ValidateCommand(args, 6);
                    if (error == null)
                    {
                        int year = Convert.ToInt32(args[1]);
                        int month = Convert.ToInt32(args[2]);
                        int day = Convert.ToInt32(args[3]);
                        int hour = Convert.ToInt32(args[4]);
                        int minute = Convert.ToInt32(args[5]);
                        int second = Convert.ToInt32(args[6]);
                        if (year >= 1970)
                        {
                            CommandPrint((new DateTime(year, month, day, hour, minute, second) - new DateTime(1970, 1, 1)).TotalSeconds.ToString("0"));
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "event":
                    CommandPrint(" > " + cmd);
                    // Only checks that no arguments were given; an argument count error is the
                    // only output.
                    error = ValidateCommand(args, 0);
                    if (error != null)
                    {
                        CommandPrint(error);
                    }
                    break;
                case "ds":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        // Lists each data series as "sequence: name [tag]". The sequence numbers
                        // shown are the ones ds-tag expects.
                        List<DataSeries> seriesList = DataManager.GetAllSeries();
                        foreach (DataSeries series in seriesList)
                        {
                            CommandPrint(series.SequenceNumber.ToString() + ": " + series.Name + " [" + series.Tag + "]");
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "ds-tag":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 2);
                    if (error == null)
                    {
                        try
                        {
                            // Sets the tag of the series with the given sequence number. The tag
                            // keeps the case it was typed in. Nothing changes unless exactly one
                            // series matches, so an unknown number or duplicate numbers do
                            // nothing.
                            int sequenceNumber = Convert.ToInt32(args[1]);
                            string tag = rawArgs[2];
                            List<DataSeries> matches = DataManager.GetAllSeries().Where(x => x.SequenceNumber == sequenceNumber).ToList();
                            if (matches.Count == 1)
                            {
                                matches[0].Tag = tag;
                                CommandPrint(matches[0].SequenceNumber.ToString() + ": " + matches[0].Name + " [" + matches[0].Tag + "]");
                                // After a tag changes, the mosaic options are updated by
                                // DataManager.
                                DataManager.TEMPORARY_PERiLS_UpdateMosaicOptions();
                            }
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "nmea":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        // Starts NMEA input on a fixed endpoint; this command takes no arguments.
                        NMEA.Begin(new System.Net.IPEndPoint(System.Net.IPAddress.Parse("10.3.3.132"), 3829));
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "dorade-filter":
                    CommandPrint(" > " + cmd);
                    try
                    {
                        // With no arguments, DORADESweep.paramsToLoad is set to null. Otherwise it
                        // is replaced with a new list filled from rawArgs, so the case of each
                        // word is kept.
                        if (rawArgs.Length == 1)
                        {
                            DORADESweep.paramsToLoad = null;
                        }
                        else
                        {
                            DORADESweep.paramsToLoad = new List<string>();
                            for (int i = 0; i < rawArgs.Length; i++) DORADESweep.paramsToLoad.Add(rawArgs[i]);
                        }
                    }
                    catch
                    {
                    }
                    break;
                case "dorade-rotate":
                    CommandPrint(" > " + cmd);
                    // With no arguments, the heading is reset to 0. With one argument, the heading
                    // is parsed with InvariantCulture and set. With more arguments, nothing
                    // changes and no error is printed.
                    if (rawArgs.Length == 1)
                    {
                        DORADESweep.truckHeading = 0d;
                    }
                    else
                    {
                        error = ValidateCommand(args, 1);
                        if (error == null)
                        {
                            try
                            {
                                double heading = Convert.ToDouble(args[1], CultureInfo.InvariantCulture);
                                DORADESweep.truckHeading = heading;
                            }
                            catch
                            {
                            }
                        }
                    }
                    break;
                case "dorade-geolocate":
                    CommandPrint(" > " + cmd);
                    // args.Length equals rawArgs.Length because both come from the same split.
                    // With no arguments, latitude and longitude are set to -999. With two numbers,
                    // they are set to the given values. Other counts are ignored silently.
                    if (args.Length == 1)
                    {
                        DORADESweep.truckLatitude = -999d;
                        DORADESweep.truckLongitude = -999d;
                    }
                    else
                    {
                        error = ValidateCommand(args, 2);
                        if (error == null)
                        {
                            try
                            {
                                double latitude = Convert.ToDouble(args[1], CultureInfo.InvariantCulture);
                                double longitude = Convert.ToDouble(args[2], CultureInfo.InvariantCulture);
                                DORADESweep.truckLatitude = latitude;
                                DORADESweep.truckLongitude = longitude;
                            }
                            catch
                            {
                            }
                        }
                    }
                    break;
                case "dorade-rtfg":
                    CommandPrint(" > " + cmd);
                    // Same pattern as dorade-rotate: no arguments reset the adjustment to 0, one
                    // number sets it, and anything else changes nothing.
                    if (rawArgs.Length == 1)
                    {
                        DORADESweep.RTFG_adjust = 0d;
                    }
                    else
                    {
                        error = ValidateCommand(args, 1);
                        if (error == null)
                        {
                            try
                            {
                                double adjust = Convert.ToDouble(args[1], CultureInfo.InvariantCulture);
                                DORADESweep.RTFG_adjust = adjust;
                            }
                            catch
                            {
                            }
                        }
                    }
                    break;
                case "rhi-flip":
                    // Calls Invert on every layer of type GeoRHI in the selected group, then
                    // re-renders all views. As in rotate, a null group throws and is swallowed.
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        try
                        {
                            if (DataManager.GetSelectedDataBinding() != null)
                            {
                                DatasetLayerGroup group = DataManager.GetSelectedDataBinding().GetSelectedDatasetLayerGroup();
                                foreach (DatasetLayer layer in group.GetAllLayers())
                                {
                                    if (layer.Type == DatasetLayerType.GeoRHI)
                                    {
                                        (layer as RHI).Invert();
                                    }
                                }
                            }
                            Renderer.RerenderAll();
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "shp-test":
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        try
                        {
                            // Starts Geographer.MergeTIGERRoads on a named thread through
                            // ThreadManager, using a fixed source folder and a new kill flag.
                            Wrapper<bool> killFlag = new Wrapper<bool>();
                            ParameterizedThreadStart mergeStart = new ParameterizedThreadStart(Geographer.MergeTIGERRoads);
                            ThreadManager.LaunchThread(mergeStart, (object)"C:\\Users\\analyst\\Documents\\TIGER Roads\\Colorado\\", ref killFlag, "TIGER merge", ThreadPriority.Normal);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "tiger-merge-all":
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 1);
                    if (error == null)
                    {
                        try
                        {
                            // Before the thread starts, the subdomain is cleared and the bounds
                            // are reset to infinite values. This undoes any limits left by an
                            // earlier tiger-merge-sub, which writes the same static fields.
                            Geographer.Subdomain = null;
                            Geographer.MinLat = double.NegativeInfinity;
                            Geographer.MinLon = double.NegativeInfinity;
                            Geographer.MaxLat = double.PositiveInfinity;
                            Geographer.MaxLon = double.PositiveInfinity;
                            Wrapper<bool> killFlag = new Wrapper<bool>();
                            ParameterizedThreadStart mergeStart = new ParameterizedThreadStart(Geographer.MergeTIGERRoads);
                            // The folder name comes from args[1], which is the lowercased word.
                            ThreadManager.LaunchThread(mergeStart, (object)("C:\\Users\\analyst\\Documents\\TIGER Roads\\" + args[1] + "\\"), ref killFlag, "TIGER merge", ThreadPriority.Normal);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "tiger-merge-sub":
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 6);
                    if (error == null)
                    {
                        try
                        {
                            // Takes six arguments: folder, subdomain, minimum latitude, minimum
                            // longitude, maximum latitude and maximum longitude. The bounds start
                            // infinite, and a "*" argument leaves its bound unchanged. For example
                            // "tiger-merge-sub colorado xyz 39 * 40 *" sets MinLat 39 and MaxLat
                            // 40 and leaves longitude unbounded.
                            Geographer.Subdomain = rawArgs[2];
                            Geographer.MinLat = double.NegativeInfinity;
                            Geographer.MinLon = double.NegativeInfinity;
                            Geographer.MaxLat = double.PositiveInfinity;
                            Geographer.MaxLon = double.PositiveInfinity;
                            if (args[3] != "*") Geographer.MinLat = Convert.ToDouble(args[3], CultureInfo.InvariantCulture);
                            if (args[4] != "*") Geographer.MinLon = Convert.ToDouble(args[4], CultureInfo.InvariantCulture);
                            if (args[5] != "*") Geographer.MaxLat = Convert.ToDouble(args[5], CultureInfo.InvariantCulture);
                            if (args[6] != "*") Geographer.MaxLon = Convert.ToDouble(args[6], CultureInfo.InvariantCulture);
                            Wrapper<bool> killFlag = new Wrapper<bool>();
                            ParameterizedThreadStart mergeStart = new ParameterizedThreadStart(Geographer.MergeTIGERRoads);
                            // The folder name and subdomain are taken from rawArgs, keeping their
                            // case. All statics are set before LaunchThread is called.
                            ThreadManager.LaunchThread(mergeStart, (object)("C:\\Users\\analyst\\Documents\\TIGER Roads\\" + rawArgs[1] + "\\"), ref killFlag, "TIGER merge", ThreadPriority.Normal);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "lsr-test":
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        try
                        {
                            // Processes a fixed test file from the Test folder through LSRMonitor;
                            // ww-test below does the same with a different file and
                            // WarningMonitor.
                            LSRMonitor.ProcessZIP(ApplicationData.Folders["Test"] + "lsr_24hour.zip");
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "ww-test":
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        try
                        {
                            WarningMonitor.ProcessZIP(ApplicationData.Folders["Test"] + "current_ww.zip");
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "watch":
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 1);
                    if (error == null)
                    {
                        try
                        {
                            // The argument is seconds since the epoch. For example 86400 gives one
                            // day after it. Convert.ToInt32 limits the value to the int range, and
                            // larger values throw and are swallowed.
                            DateTime validTime = new DateTime(1970, 1, 1).AddSeconds(Convert.ToInt32(args[1]));
                            WatchMonitor.SetValidTime(validTime);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "str_test":
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 1);
                    if (error == null)
                    {
                        try
                        {
                            // Parses the argument with InvariantCulture but prints it with the
                            // current culture. The number shows in the source bracket and the
                            // command text is the message, so the two formats can be compared.
                            float number = Convert.ToSingle(args[1], CultureInfo.InvariantCulture);
                            Program.Print(Color.White, number.ToString(), cmd);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "osm-save":
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        try
                        {
                            // Only calls OpenStreetMap.SaveLookupTexture; errors are swallowed.
                            OpenStreetMap.SaveLookupTexture();
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "dxdiag":
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        try
                        {
                            // Prints the graphics device description returned by the renderer
                            // under a "DirectX" tag.
                            Program.Print(Color.LawnGreen, "DirectX", Renderer.GetDeviceInfo());
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "aviate":
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        try
                        {
                            // Flips the unit system used by viewports, then re-renders so that
                            // existing displays pick up the change.
                            Viewport.UseImperialUnits = !Viewport.UseImperialUnits;
                            Renderer.RerenderAll();
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "mrms-archive":
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 4);
                    if (error == null)
                    {
                        try
                        {
                            // Takes source, destination, start time and end time. Source and
                            // destination keep their case, and the times must fit in a uint.
                            // MRMSArchiver is set up before its thread is launched, so Run starts
                            // with these values.
                            string source = rawArgs[1];
                            string destination = rawArgs[2];
                            uint startTime = Convert.ToUInt32(rawArgs[3]);
                            uint endTime = Convert.ToUInt32(rawArgs[4]);
                            MRMSArchiver.Setup(source, destination, startTime, endTime);
                            ThreadStart archiverStart = new ThreadStart(MRMSArchiver.Run);
                            Wrapper<bool> killFlag = new Wrapper<bool>();
                            ThreadManager.LaunchThread(archiverStart, ref killFlag, "MRMS Archiver", ThreadPriority.Normal);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "dual":
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 1);
                    if (error == null)
                    {
                        try
                        {
                            // Clamps the beam crossing angle to the range 3 to 90: 1 becomes 3,
                            // 120 becomes 90, and 45 is kept. This parse uses the current culture,
                            // unlike the InvariantCulture parses elsewhere in this method.
                            App.DualDoppler_BeamCrossingAngle = Convert.ToDouble(args[1]);
                            if (App.DualDoppler_BeamCrossingAngle < 3d) App.DualDoppler_BeamCrossingAngle = 3d;
                            else if (App.DualDoppler_BeamCrossingAngle > 90d) App.DualDoppler_BeamCrossingAngle = 90d;
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "hextest":
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        try
                        {
                            // Creates an analysis series with one dummy hexagonal grid layer. It
                            // then binds the first render surface to the series' first binding and
                            // makes that binding the selected one. Unlike most commands, errors
                            // print both the message and the stack trace in red.
                            int layerIndex = 0;
                            AnalysisDataSeries hexSeries = DataManager.CreateAnalysisDataSeries("HEXTEST", Program.winMain) as AnalysisDataSeries;
                            DataGridLayer hexLayer = ProjectedHexagonalGrid.FromDummy(hexSeries, ref layerIndex);
                            hexSeries.AddDataset(GriddedDataset.FromSingleLayer(hexSeries, hexLayer));
                            Renderer.RenderSurfaces[0].SetDataBinding(hexSeries.Bindings[0]);
                            DataManager.SetSelectedDataBinding(hexSeries.Bindings[0]);
                        }
                        catch (Exception ex)
                        {
                            Program.Print(Color.Red, "HEX", ex.Message);
                            Program.Print(Color.Red, "HEX", ex.StackTrace);
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "loop-smv":
                    Program.Print(Color.White, "", cmd);
                    // Only checks for two arguments; an argument count error is the only output.
                    error = ValidateCommand(args, 2);
                    if (error != null)
                    {
                        CommandPrint(error);
                    }
                    break;
                case "makeprint":
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 12);
                    if (error == null)
                    {
                        try
                        {
                            // Takes twelve arguments in order: product, red, green, blue, palette
                            // name, four values, width, height and scale. Color.FromArgb throws
                            // for components outside 0 to 255. The palette is looked up by its
                            // exact typed name. The numbers use the current culture. Any error
                            // ends the command silently.
                            string product = rawArgs[1];
                            int red = Convert.ToInt32(args[2]);
                            int green = Convert.ToInt32(args[3]);
                            int blue = Convert.ToInt32(args[4]);
                            Color color = Color.FromArgb(red, green, blue);
                            string paletteName = rawArgs[5];
                            ColorPalette palette = ColorPaletteManager.Palettes[paletteName];
                            double value1 = Convert.ToDouble(args[6]);
                            double value2 = Convert.ToDouble(args[7]);
                            double value3 = Convert.ToDouble(args[8]);
                            double value4 = Convert.ToDouble(args[9]);
                            int width = Convert.ToInt32(args[10]);
                            int height = Convert.ToInt32(args[11]);
                            double scale = Convert.ToDouble(args[12]);
                            GeoreferencedPPI ppi = DataManager.GetSelectedDataBinding().GetSelectedDatasetLayer(product) as GeoreferencedPPI;
                            PrintMaker.Launch(ppi, product, color, palette, value1, value2, value3, value4, width, height, scale);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "makeprintrgb":
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 14);
                    if (error == null)
                    {
                        try
                        {
                            // Takes fourteen arguments in order: red, green and blue products,
                            // eight values, width, height and scale. The PPI layer is chosen using
                            // the red product's name.
                            string redProduct = rawArgs[1];
                            string greenProduct = rawArgs[2];
                            string blueProduct = rawArgs[3];
                            double value1 = Convert.ToDouble(args[4]);
                            double value2 = Convert.ToDouble(args[5]);
                            double value3 = Convert.ToDouble(args[6]);
                            double value4 = Convert.ToDouble(args[7]);
                            double value5 = Convert.ToDouble(args[8]);
                            double value6 = Convert.ToDouble(args[9]);
                            double value7 = Convert.ToDouble(args[10]);
                            double value8 = Convert.ToDouble(args[11]);
                            int width = Convert.ToInt32(args[12]);
                            int height = Convert.ToInt32(args[13]);
                            double scale = Convert.ToDouble(args[14]);
                            GeoreferencedPPI ppi = DataManager.GetSelectedDataBinding().GetSelectedDatasetLayer(redProduct) as GeoreferencedPPI;
                            PrintMaker.LaunchRGB(ppi, redProduct, greenProduct, blueProduct, value1, value2, value3, value4, value5, value6, value7, value8, width, height, scale);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "size":
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        try
                        {
                            // With no arguments, prints the main window's width and height to two
                            // decimals. With two numbers, for example "size 800 600", sets them
                            // instead.
                            Print(Color.White, "GURU2", Program.winMain.Width.ToString("0.00") + ", " + Program.winMain.Height.ToString("0.00"));
                        }
                        catch
                        {
                        }
                        break;
                    }
                    error = ValidateCommand(args, 2);
                    if (error == null)
                    {
                        try
                        {
                            double width = Convert.ToDouble(args[1]);
                            double height = Convert.ToDouble(args[2]);
                            Program.winMain.Width = width;
                            Program.winMain.Height = height;
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "loop-motion":
                    CommandPrint(" > " + cmd);
                    // Controls loop movement: enable, disable, set-mode linear or spline,
                    // add-point, and clear-points. Unknown subcommands or modes, and wrong counts
                    // for set-mode or add-point, do nothing.
                    if (args.Length < 2) return;
                    switch (args[1])
                    {
                        case "enable":
                            LoopMovement.Enable();
                            return;
                        case "disable":
                            LoopMovement.Disable();
                            return;
                        case "set-mode":
                            if (ValidateCommand(args, 2) != null) break;
                            switch (args[2])
                            {
                                case "linear":
                                    LoopMovement.SetMode(LoopMovementMode.Linear);
                                    break;
                                case "spline":
                                    LoopMovement.SetMode(LoopMovementMode.Spline);
                                    break;
                            }
                            break;
                        case "add-point":
                            if (ValidateCommand(args, 5) != null) break;
                            // add-point takes epoch seconds, latitude, longitude and meters per
                            // pixel, in that order. 3600 becomes one hour after the epoch. These
                            // conversions are outside any try block.
                            uint pointSeconds = Convert.ToUInt32(args[2]);
                            DateTime pointTime = new DateTime(1970, 1, 1).AddSeconds(pointSeconds);
                            double pointLatitude = Convert.ToDouble(args[3]);
                            double pointLongitude = Convert.ToDouble(args[4]);
                            double pointMetersPerPixel = Convert.ToDouble(args[5]);
                            LoopMovement.AddControlPoint(new LoopControlPoint(pointTime, pointLatitude, pointLongitude, pointMetersPerPixel));
                            break;
                        case "clear-points":
                            LoopMovement.ClearControlPoints();
                            return;
                    }
                    break;
                case "geovp":
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        LambertViewport geoViewport = Program.winMain.RenderSurfaces[0].viewport.GeoVP;
                        // Prints the main render surface's reference latitude and longitude to six
                        // decimals and its meters per pixel to two decimals.
                        string parameters = geoViewport.projection.ReferenceLatitude.ToString("0.000000") + " " + geoViewport.projection.ReferenceLongitude.ToString("0.000000") + " " + geoViewport.MetersPerPixel.ToString("0.00");
                        Print(Color.WhiteSmoke, "GeoVP", "Params: " + parameters);
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "dst":
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        try
                        {
                            // Prints the start time of the selected layer for the first render
                            // surface's product, in seconds since the epoch. Any failure prints
                            // "error".
                            DateTime layerTime = DataManager.GetSelectedDataBinding().GetSelectedDatasetLayer(Program.winMain.RenderSurfaces[0].Product).GetStartTime();
                            Print(Color.WhiteSmoke, "ds-time", (layerTime - new DateTime(1970, 1, 1)).TotalSeconds.ToString("0"));
                        }
                        catch
                        {
                            Print(Color.OrangeRed, "GURU2", "error");
                        }
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "control-point":
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        // Prints "seconds latitude longitude metersPerPixel" for the current view.
                        // This is the same order of values that loop-motion add-point takes, so
                        // the output can be pasted after "loop-motion add-point" to record the
                        // view as a control point.
                        DateTime layerTime = DataManager.GetSelectedDataBinding().GetSelectedDatasetLayer(Program.winMain.RenderSurfaces[0].Product).GetStartTime();
                        LambertViewport geoViewport = Program.winMain.RenderSurfaces[0].viewport.GeoVP;
                        string parameters = geoViewport.projection.ReferenceLatitude.ToString("0.000000") + " " + geoViewport.projection.ReferenceLongitude.ToString("0.000000") + " " + geoViewport.MetersPerPixel.ToString("0.00");
                        Print(Color.WhiteSmoke, "LM", (layerTime - new DateTime(1970, 1, 1)).TotalSeconds.ToString("0") + " " + parameters);
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "render-loop-start":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 6);
                    if (error == null)
                    {
                        // Six numbers build the loop start time. An invalid date makes the
                        // DateTime constructor throw, and there is no try here. render-loop-end
                        // below works the same way for the end time.
                        int year = Convert.ToInt32(args[1]);
                        int month = Convert.ToInt32(args[2]);
                        int day = Convert.ToInt32(args[3]);
                        int hour = Convert.ToInt32(args[4]);
                        int minute = Convert.ToInt32(args[5]);
                        int second = Convert.ToInt32(args[6]);
                        App.ForcedLoopBgn = new DateTime(year, month, day, hour, minute, second);
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "render-loop-end":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 6);
                    if (error == null)
                    {
                        int year = Convert.ToInt32(args[1]);
                        int month = Convert.ToInt32(args[2]);
                        int day = Convert.ToInt32(args[3]);
                        int hour = Convert.ToInt32(args[4]);
                        int minute = Convert.ToInt32(args[5]);
                        int second = Convert.ToInt32(args[6]);
                        App.ForcedLoopEnd = new DateTime(year, month, day, hour, minute, second);
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "dorade-remap":
                    CommandPrint(" > " + cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        // With no arguments, all parameter renames are cleared.
                        DORADESweep.paramRename = null;
                        break;
                    }
                    error = ValidateCommand(args, 2);
                    if (error == null)
                    {
                        // With two arguments, adds a rename from source to target, both keeping
                        // their case. The dictionary is created when first needed. A source name
                        // that is already mapped keeps its first target, and later mappings for it
                        // are ignored.
                        string sourceName = rawArgs[1];
                        string targetName = rawArgs[2];
                        if (DORADESweep.paramRename == null) DORADESweep.paramRename = new Dictionary<string, string>();
                        if (!DORADESweep.paramRename.ContainsKey(sourceName)) DORADESweep.paramRename.Add(sourceName, targetName);
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "dgs":
                    Program.Print(Color.White, "", cmd);
                    error = ValidateCommand(args, 0);
                    if (error == null)
                    {
                        // Prints the two values returned by GetDatagridSize, separated by a comma.
                        int[] gridSize = Program.winMain.GetDatagridSize();
                        Print(Color.White, "GURU2", gridSize[0].ToString() + ", " + gridSize[1].ToString());
                    }
                    else
                    {
                        CommandPrint(error);
                    }
                    break;
                case "annotate":
                    CommandPrint(" > " + cmd);
                    if (args.Length < 2) return;
                    // The annotation tool is fetched once for all subcommands. clear and
                    // iconlabel-update need no extra words.
                    AnnotationTool tool = AnnotationTool.Get() as AnnotationTool;
                    switch (args[1])
                    {
                        case "clear":
                            if (ValidateCommand(args, 1) == null) tool.Clear();
                            break;
                        case "iconlabel-update":
                            if (ValidateCommand(args, 1) == null) tool.BeginIconLabelUpdate();
                            break;
                        case "icon":
                            if (ValidateCommand(args, 9) == null)
                            {
                                try
                                {
                                    // icon takes nine words after "annotate". The position array
                                    // holds the third word first and the second word second. The
                                    // icon name is lowercased, and the five numbers are parsed
                                    // with the current culture.
                                    double[] position = new double[] { Convert.ToDouble(args[3]), Convert.ToDouble(args[2]) };
                                    string iconName = args[4];
                                    float value1 = Convert.ToSingle(args[5]);
                                    float value2 = Convert.ToSingle(args[6]);
                                    float value3 = Convert.ToSingle(args[7]);
                                    float value4 = Convert.ToSingle(args[8]);
                                    float value5 = Convert.ToSingle(args[9]);
                                    tool.AddIcon(position, iconName, value1, value2, value3, value4, value5);
                                }
                                catch
                                {
                                }
                            }
                            break;
                    }
                    break;
                case "msg31":
                    CommandPrint(" > " + cmd);
                    if (args.Length < 2) return;
                    switch (args[1])
                    {
                        // "msg31 ignore-above 5" sets the limit to 5. A wrong count, including no
                        // value at all, resets the limit to positive infinity.
                        case "ignore-above":
                            if (ValidateCommand(args, 2) != null)
                            {
                                App.Msg31_IgnoreAbove = float.PositiveInfinity;
                                return;
                            }
                            float ignoreAbove = Convert.ToSingle(args[2]);
                            App.Msg31_IgnoreAbove = ignoreAbove;
                            break;
                    }
                    break;
                default:
                    // Unknown commands are echoed first, so the error line appears under the line
                    // that caused it.
                    CommandPrint(" > " + cmd);
                    Print(Color.OrangeRed, "GURU2", "Command not recognized.");
                    break;
            }
        }

        /// <summary>
        /// White text with an empty source. DelegatedPrint prints it as a plain line without the "[
        /// source ]" prefix.
        /// </summary>
        private void CommandPrint(string text)
        {
            Print(Color.White, "", text);
        }

        /// <summary>
        /// Safe to call from any thread, because the entry is passed on through the dispatcher.
        /// </summary>
        public void Print(Color Color, string Source, string Message)
        {
            ThreadsafePrint(new ConsoleEntry(Color, Source, Message));
        }

        public void ThreadsafePrint(ConsoleEntry ce)
        {
            PrintDelegate printer = new PrintDelegate(DelegatedPrint);
            // Dispatcher here is the window's WPF dispatcher, not GURU2.Events.Dispatcher, which
            // is always fully qualified in this class. Invoke is synchronous, so the caller waits
            // until the entry has been written. On the UI thread itself, the call runs straight
            // away.
            Dispatcher.Invoke(printer, new object[] { ce });
        }

        public void DelegatedPrint(ConsoleEntry ce)
        {
            // Newlines inside the message become carriage returns. The only "\n" is then the one
            // added at the end of the entry, and each entry counts as one line in CurrentLines.
            // The logger receives this converted text.
            if (ce == null) return;
            ce.Message = ce.Message.Replace("\n", "\r");
            Logger.Log(ce.Source, ce.Message);
            // An entry with source "HEX" and message "bad" is printed as "[ HEX ] bad": the
            // brackets are white, "HEX" is in the entry's color and "bad" is light gray. An entry
            // with an empty source is printed as one plain white line.
            if (ce.Source == "")
            {
                WriteTextRange(ce.Message + "\n", Color.White);
            }
            else
            {
                WriteTextRange("[ ", Color.White);
                WriteTextRange(ce.Source, ce.Color);
                WriteTextRange(" ] ", Color.White);
                WriteTextRange(ce.Message + "\n", Color.LightGray);
            }
            // The count goes up by one per entry. The 151st entry starts trimming back to
            // MaxLines.
            CurrentLines++;
            if (CurrentLines > MaxLines) ConstrainTextRange();
        }

        public void WriteTextRange(string Text, Color TextColor)
        {
            // An empty range at the end of the document acts as an insertion point. Setting its
            // Text appends the string, and the new text alone gets the color. System.Drawing
            // colors are converted to WPF colors component by component.
            TextRange range = new TextRange(Console.Document.ContentEnd, Console.Document.ContentEnd);
            range.Text = Text;
            range.ApplyPropertyValue(TextElement.ForegroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(TextColor.A, TextColor.R, TextColor.G, TextColor.B)));
            if (Console.CaretPosition == Console.Document.ContentEnd) Console.ScrollToEnd();
            if (Console.Selection.End == Console.Selection.End.DocumentEnd) Console.ScrollToEnd();
            Console.ScrollToEnd();
        }

        public void ConstrainTextRange()
        {
            // Removes the oldest blocks and counts each removal as one entry, until CurrentLines
            // is back at MaxLines. For example, 151 entries lose one block and end at 150.
            while (CurrentLines > MaxLines)
            {
                Console.Document.Blocks.Remove(Console.Document.Blocks.FirstBlock);
                CurrentLines--;
            }
            Console.ScrollToEnd();
        }

        public void DisplayQueueProcessor()
        {
            // Polls MessageQueue until ThreadKill is set. It empties the queue in a burst,
            // printing each entry synchronously through the dispatcher, then sleeps 1 ms. The flag
            // is checked only between bursts, so a burst already started is finished first.
            while (!ThreadKill.Value)
            {
                ConsoleEntry entry;
                while (MessageQueue.TryDequeue(out entry))
                {
                    ThreadsafePrint(entry);
                }
                Thread.Sleep(1);
            }
        }
    }
}
