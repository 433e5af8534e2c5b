/*
 * Menu, button, checkbox and slider handlers that pass user actions to shared tools and services:
 * screenshot export, ALPACAS chat, annotations, deployment and settings, the IQ RPG link, KML/KMZ
 * track import, the NMEA link and the solar observation plot. The annotation handlers all work on
 * the single AnnotationTool from AnnotationTool.Get(), and the solar handlers on the single
 * SolarTool from SolarTool.Get(), so every change lands in one shared tool state that the renderer
 * reads. Changes that affect the map usually end with Renderer.RerenderAll, and changes to the
 * solar window end with solar_plot.Rerender. Imported KML tracks become ALPACASPosition arrays
 * wrapped in a KAKOverlay and appended to OverlayManager.TestOverlays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

using System.Globalization;

using Microsoft.Win32;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Windows.Threading;

using GURU.Core.Data.Georeference;
using GURU.Core.Data.IQ;

using GURU2.Data;
using GURU2.DirectX;
using GURU2.Tools;
using GURU2.Operations;
using GURU2.GIS;
using GURU2.Rendering;

namespace GURU2
{
    public partial class MainWindow
    {
        #region "Export Actions"

        /// <summary>
        /// Prepares a track-loop screenshot export for the selected data binding: pauses playback
        /// if it is looping, then records the DataGrid's size in device pixels in DGWidth and
        /// DGHeight before ExportTrackScreenshots runs.
        /// </summary>
        private void ExportTrackLoopMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // With no selected binding there is nothing to export, so the handler returns before
            // touching DPI or the grid sizes.
            var db = DataManager.GetSelectedDataBinding();
            if (db == null) return;
            // Pausing goes through the play/pause button handler, so the looper and the button are
            // toggled the same way a click would toggle them.
            if (db.DataLooper.isLooping)
                btnPsePlay_Click(null, null);

            DPI = D3DControl.GetDPI(DataGrid);
            var dataGridBounds = VisualTreeHelper.GetDescendantBounds(DataGrid);
            // Converts the grid's layout size to device pixels, scaling by DPI/96. Example: a
            // width of 399.2 at 144 DPI gives ceil(400.2) = 401, then 401 * 144 / 96 = 601.5,
            // truncated to 601. Here the ceiling is taken before scaling, while the height below
            // is rounded up after scaling.
            DGWidth = (int)(Math.Ceiling((DataGrid.DesiredSize.Width + 1)) * DPI[0] / 96.0);
            DGHeight = (int)Math.Ceiling((DataGrid.DesiredSize.Height + 1) * DPI[1] / 96.0);

            ExportTrackScreenshots();
        }

        /// <summary>
        /// Same preparation as the track-loop export (pause, then size the DataGrid in device
        /// pixels), but it ends in the synced-track export.
        /// </summary>
        private void ExportSyncedTrackLoopMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            var db = DataManager.GetSelectedDataBinding();
            if (db == null) return;
            if (db.DataLooper.isLooping)
                btnPsePlay_Click(null, null);

            DPI = D3DControl.GetDPI(DataGrid);
            var dataGridBounds = VisualTreeHelper.GetDescendantBounds(DataGrid);
            DGWidth = (int)(Math.Ceiling((DataGrid.DesiredSize.Width + 1)) * DPI[0] / 96.0);
            DGHeight = (int)Math.Ceiling((DataGrid.DesiredSize.Height + 1) * DPI[1] / 96.0);

            ExportSyncedTrackScreenshots();
        }
        #endregion

        #region "ALPACAS"
        #region "Chat"

        /// <summary>
        /// A docked chat window is undocked first, then shown and focused as a separate window.
        /// </summary>
        private void miALPACASShowChat_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (chatWindow.isDocked)
                UndockChat();
            chatWindow.Show();
            chatWindow.Focus();
        }
        #endregion

        #region "Annotations"

        /// <summary>
        /// Makes the shared annotation tool the active tool; the create buttons below only change
        /// what that tool draws next.
        /// </summary>
        private void miALPACASAnnotations_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            this.SelectTool(AnnotationTool.Get());
        }

        /// <summary>
        /// Switches the shared annotation tool to placing radar annotations. The other create
        /// handlers differ only in the AnnotationCreationType they pass.
        /// </summary>
        private void btnCreateRadar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            (AnnotationTool.Get() as AnnotationTool).SetCreationState(AnnotationCreationType.Radar);
        }

        private void btnCreateMesonet_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            (AnnotationTool.Get() as AnnotationTool).SetCreationState(AnnotationCreationType.Mesonet);
        }

        private void btnCreateNonmesonet_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            (AnnotationTool.Get() as AnnotationTool).SetCreationState(AnnotationCreationType.Nonmesonet);
        }

        private void btnCreatePod_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            (AnnotationTool.Get() as AnnotationTool).SetCreationState(AnnotationCreationType.Pod);
        }

        /// <summary>
        /// Removes the most recent radar deployment entry. RemoveLast returns a string identifying
        /// what was removed; only a non-empty result is shared, and only when the client is
        /// authenticated and a group is selected in the annotation group box. The group ID is read
        /// from that item's Tag as a long.
        /// </summary>
        private void btnRemoveRadar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string result = Deployment.RemoveLast(AnnotationCreationType.Radar);

            if (result != null && result.Length > 0 && GURU.Core.ALPACAS.Client.Authenticated == true && cmbAnnotationALPACASGroup.SelectedIndex > -1)
                GURU.Core.ALPACAS.Client.ShareRadarRemoval((long)(cmbAnnotationALPACASGroup.SelectedItem as ComboBoxItem).Tag, result);

            // The map is redrawn whether or not the removal was shared or anything was removed.
            Renderer.RerenderAll();
        }

        /// <summary>
        /// Same flow as radar removal, but for the last mesonet entry, shared with
        /// ShareMesonetRemoval.
        /// </summary>
        private void btnRemoveMesonet_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string result = Deployment.RemoveLast(AnnotationCreationType.Mesonet);

            if (result != null && result.Length > 0 && GURU.Core.ALPACAS.Client.Authenticated == true && cmbAnnotationALPACASGroup.SelectedIndex > -1)
                GURU.Core.ALPACAS.Client.ShareMesonetRemoval((long)(cmbAnnotationALPACASGroup.SelectedItem as ComboBoxItem).Tag, result);

            Renderer.RerenderAll();
        }

        /// <summary>
        /// Same flow as radar removal, but for the last non-mesonet entry, shared with
        /// ShareNonmesonetRemoval.
        /// </summary>
        private void btnRemoveNonmesonet_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string result = Deployment.RemoveLast(AnnotationCreationType.Nonmesonet);

            if (result != null && result.Length > 0 && GURU.Core.ALPACAS.Client.Authenticated == true && cmbAnnotationALPACASGroup.SelectedIndex > -1)
                GURU.Core.ALPACAS.Client.ShareNonmesonetRemoval((long)(cmbAnnotationALPACASGroup.SelectedItem as ComboBoxItem).Tag, result);

            Renderer.RerenderAll();
        }

        /// <summary>
        /// Pod removal follows the same flow but is reported to the group with
        /// ShareInstrumentRetrieval.
        /// </summary>
        private void btnRemovePod_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string result = Deployment.RemoveLast(AnnotationCreationType.Pod);

            if (result != null && result.Length > 0 && GURU.Core.ALPACAS.Client.Authenticated == true && cmbAnnotationALPACASGroup.SelectedIndex > -1)
                GURU.Core.ALPACAS.Client.ShareInstrumentRetrieval((long)(cmbAnnotationALPACASGroup.SelectedItem as ComboBoxItem).Tag, result);

            Renderer.RerenderAll();
        }

        /// <summary>
        /// Shares the annotation being drawn under the name typed in txtAnnotationName. An empty
        /// name does nothing. Otherwise the user picks a chat group, the tool finalizes the
        /// annotation, and the packed bytes are sent. The annotation is then added to the local
        /// list and the history box refreshed.
        /// </summary>
        private void btnSendAnnotation_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AnnotationTool tool = (AnnotationTool.Get() as AnnotationTool);
            if (txtAnnotationName.Text.Length > 0)
            {
                List<PromptWindowInput> promptInputs = new List<PromptWindowInput>();
                promptInputs.Add(new PromptWindowInput("group", "Share to Group", PromptWindowInputType.Dropdown, GURU.Core.ALPACAS.Client.ChatGroupNames.ToArray()));
                DynamicPromptWindow promptWindow = new DynamicPromptWindow("Share Annotation", promptInputs);
                promptWindow.ShowDialog();

                if (promptWindow.UserAccepted == true)
                {
                    // The chosen group name is mapped back to its position in ChatGroupNames, and
                    // that same position indexes ChatGroupIDs, so the two lists are used as
                    // parallel lists.
                    int chatIndex = GURU.Core.ALPACAS.Client.ChatGroupNames.IndexOf(promptWindow.ReturnValues["group"] as string);

                    // FinalizeAnnotation runs only after the user accepts the dialog; cancelling
                    // leaves the drawing in progress in the tool.
                    Annotation annotation = tool.FinalizeAnnotation(txtAnnotationName.Text);
                    byte[] bytes = annotation.Pack();
                    GURU.Core.ALPACAS.Client.ShareAnnotation(GURU.Core.ALPACAS.Client.ChatGroupIDs[chatIndex], txtAnnotationName.Text, bytes);
                    Operations.Annotation.All.Add(annotation);
                    // The history box is rebuilt from Operations.Annotation.All, so the add on the
                    // line above must happen first.
                    this.Dispatcher.Invoke(() => UpdateAnnotationHistory());
                    // Clearing the name means the next share needs a new name before it does
                    // anything.
                    txtAnnotationName.Text = "";
                }
            }
        }

        private void btnCreateScribble_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            (AnnotationTool.Get() as AnnotationTool).SetCreationState(AnnotationCreationType.Scribble);
        }

        private void btnCreateLabel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            (AnnotationTool.Get() as AnnotationTool).SetCreationState(AnnotationCreationType.Label);
        }

        private void btnCreateIcon_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            (AnnotationTool.Get() as AnnotationTool).SetCreationState(AnnotationCreationType.Icon);
        }

        /// <summary>
        /// Asks for alert text and hands it to the annotation tool. Cancelling the dialog leaves
        /// the tool's alert text as it was.
        /// </summary>
        private void btnCreateAlert_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            List<PromptWindowInput> promptInputs = new List<PromptWindowInput>();
            promptInputs.Add(new PromptWindowInput("text", "Text", PromptWindowInputType.Text, null));
            DynamicPromptWindow promptWindow = new DynamicPromptWindow("Set Alert", promptInputs);
            promptWindow.ShowDialog();

            if (promptWindow.UserAccepted == true)
            {
                string alertText = promptWindow.ReturnValues["text"].ToString();
                (AnnotationTool.Get() as AnnotationTool).SetAlertText(alertText);
            }
        }

        private void btnCreatePolyline_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            (AnnotationTool.Get() as AnnotationTool).SetCreationState(AnnotationCreationType.Polyline);
        }

        private void btnCreatePolygon_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            (AnnotationTool.Get() as AnnotationTool).SetCreationState(AnnotationCreationType.Polygon);
        }

        /// <summary>
        /// Undoes the last step of the annotation being drawn in the tool; it does not touch
        /// annotations already stored in Operations.Annotation.All.
        /// </summary>
        private void btnRemoveLast_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            (AnnotationTool.Get() as AnnotationTool).Undo();
        }

        /// <summary>
        /// Clears the annotation tool's in-progress state. Stored annotations are removed with
        /// btnDeleteAnnotation_Click instead.
        /// </summary>
        private void btnRemoveAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            (AnnotationTool.Get() as AnnotationTool).Clear();
        }

        /// <summary>
        /// The colour comes from the selected ComboBoxItem's Tag string, converted by GetColorArray
        /// and stored as the tool's foreground.
        /// </summary>
        private void cmbAnnotationFG_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            string colorString = ((sender as ComboBox).SelectedItem as ComboBoxItem).Tag as string;
            float[] newColor = GetColorArray(colorString);
            (AnnotationTool.Get() as AnnotationTool).AssignedFG = newColor;
        }

        /// <summary>
        /// Same as the foreground handler, but the result becomes the tool's background colour.
        /// </summary>
        private void cmbAnnotationBG_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            string colorString = ((sender as ComboBox).SelectedItem as ComboBoxItem).Tag as string;
            float[] newColor = GetColorArray(colorString);
            (AnnotationTool.Get() as AnnotationTool).AssignedBG = newColor;
        }

        /// <summary>
        /// Turns a colour string into a four-float array with index 0 left at 1.0 and red, green
        /// and blue scaled to 0–1 in indices 1 to 3. A null string gives all 1.0.
        /// </summary>
        private float[] GetColorArray(string ColorString)
        {
            float[] r = new float[4] { 1.0f, 1.0f, 1.0f, 1.0f };
            if (ColorString == null) return r;


            // The hex form reads exactly six digits after '#'. Example: "#FF8000" gives r[1] =
            // 255/255 = 1.0, r[2] = 128/255 ≈ 0.502 and r[3] = 0.
            if (ColorString.StartsWith("#") == true)
            {
                r[1] = int.Parse(ColorString.Substring(1, 2), System.Globalization.NumberStyles.HexNumber) / 255.0f;
                r[2] = int.Parse(ColorString.Substring(3, 2), System.Globalization.NumberStyles.HexNumber) / 255.0f;
                r[3] = int.Parse(ColorString.Substring(5, 2), System.Globalization.NumberStyles.HexNumber) / 255.0f;
            }
            else
            {
                // Any other string is parsed by WPF's ColorConverter, which accepts named colours
                // such as "Red"; only its R, G and B bytes are used, not its alpha.
                System.Windows.Media.Color temp = (Color)System.Windows.Media.ColorConverter.ConvertFromString(ColorString);
                r[1] = temp.R / 255.0f;
                r[2] = temp.G / 255.0f;
                r[3] = temp.B / 255.0f;
            }
            return r;
        }

        /// <summary>
        /// Thickness text is read with the invariant culture, so a decimal point, not a comma, is
        /// expected. Text that does not parse, including empty text, sets the thickness to 3.5
        /// rather than keeping the last value.
        /// </summary>
        private void txtThickness_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            float pt = 3.5f;
            try { pt = Convert.ToSingle(txtThickness.Text, CultureInfo.InvariantCulture); } catch { }
            (AnnotationTool.Get() as AnnotationTool).AssignedThickness = pt;
        }

        /// <summary>
        /// Opens the same deployment setup as the menu item by calling its handler with null
        /// arguments.
        /// </summary>
        private void btnDeploymentSetup_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SetupDeploymentMenuItem_PreviewMouseUp(null, null);
        }
        #endregion

        #region "Annotation"

        /// <summary>
        /// Deletes the annotation selected in the history box. The box's index is used directly as
        /// an index into Operations.Annotation.All, which holds only because
        /// UpdateAnnotationHistory builds the box from that list in the same order. With no
        /// selection, the index is -1 and nothing happens.
        /// </summary>
        private void btnDeleteAnnotation_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            int currindex = lbAnnotationHistory.SelectedIndex;
            if (currindex > -1)
            {
                Operations.Annotation.All.RemoveAt(currindex);
                UpdateAnnotationHistory();
                Renderer.RerenderAll();
            }
        }
        #endregion

        #region "Settings"

        //ALPACAS Settings
        private void miALPACAS_SettingBool_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The menu item's Tag names the setting, and its checked state is stored as 1 or 0.
            // Only short labels and breadcrumbs change what is drawn, so only they trigger a
            // redraw. The settings file is written after every click, even when the Tag matches no
            // case.
            MenuItem item = (sender as MenuItem);
            string type = (sender as MenuItem).Tag as string;
            int value = 0;
            if (item.IsChecked == true) value = 1;

            switch (type)
            {
                case "short_labels":
                    App.ALPACAS_UseShortLabels = value;
                    Renderer.RerenderAll();
                    break;
                case "auto_depl":
                    App.ALPACAS_DownloadDeployment = value;
                    break;
                case "auto_anno":
                    App.ALPACAS_DownloadAnnotation = value;
                    break;
                case "breadcrumbs":
                    App.ALPACAS_PositionBreadcrumbs = value;
                    Renderer.RerenderAll();
                    break;
                case "blink_assets":
                    App.ALPACAS_BlinkTrackingAssets = value;
                    break;
            }

            App.WriteGeneralSettings();
        }
        #endregion
        #endregion
        #region "IQ Functions"

        /// <summary>
        /// Acts as a toggle. If the RPG thread is not running, it starts a dual listener on two
        /// loopback endpoints, the deployment and tracking ports from IQPortService, in deployment
        /// format. If the thread is already running, it stops it.
        /// </summary>
        private void btnConnectIQ_Click(object sender, RoutedEventArgs e)
        {
            if (GURU.Core.Data.IQ.RPG.GetRPGThreadStatus() == false)
            {
                GURU.Core.Data.IQ.RPG.BeginDual(new System.Net.IPEndPoint[] { new System.Net.IPEndPoint(IPAddress.Loopback, (int)IQPortService.RPG_DEPLOYMENT), new System.Net.IPEndPoint(IPAddress.Loopback, (int)IQPortService.RPG_TRACKING) }, TimeSeriesFormat.deployment);
            }
            else
            {
                GURU.Core.Data.IQ.RPG.End();
            }
        }

        /// <summary>
        /// Stops the RPG link no matter what state the thread is in.
        /// </summary>
        private void btnDisconnectIQ_Click(object sender, RoutedEventArgs e)
        {
            GURU.Core.Data.IQ.RPG.End();
        }
        #endregion

        #region "KML Data IO"

        /// <summary>
        /// Imports a GPS track from a .kmz or .kml file as a map overlay. For a KMZ, the whole
        /// archive is read into memory and the first entry named doc.kml in any folder is
        /// extracted. A KML file is decoded as ASCII. Each Placemark that has a longitude,
        /// latitude, altitude and time becomes one ALPACASPosition, and the array is added to
        /// OverlayManager.TestOverlays as a KAKOverlay.
        /// </summary>
        private void KMZTrackImport_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
            ofd.Title = "KMZ Track Import";
            ofd.InitialDirectory = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string filename = ofd.FileName;
                string xml = "";
                // The extension test is case-sensitive and has no leading dot; a file ending in
                // neither "kmz" nor "kml" leaves xml empty, so nothing is imported.
                if (filename.EndsWith("kmz"))
                {
                    System.IO.Compression.ZipArchive archive;
                    try
                    {
                        // Reading the whole file first means the archive works on a MemoryStream,
                        // so the file on disk is not kept open by the archive.
                        byte[] data = File.ReadAllBytes(filename);
                        archive = new System.IO.Compression.ZipArchive(new MemoryStream(data));
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be read or is not a valid zip is reported to the
                        // program log, and the import stops.
                        Program.Print(System.Drawing.Color.Red, "KML", ex.Message);
                        return;
                    }

                    System.IO.Compression.ZipArchiveEntry entry = null;
                    if (archive != null)
                    {
                        // Entry.Name is the file name without its folder path, so doc.kml is found
                        // wherever it sits in the archive.
                        if (archive.Entries.Where(x => x.Name == "doc.kml").Count() > 0)
                            entry = archive.Entries.Where(x => x.Name == "doc.kml").ToArray()[0];
                    }

                    if (entry != null)
                    {
                        MemoryStream ms = new MemoryStream();
                        var input = entry.Open(); //Get the embedded stream stored in a ziparchive entry
                        input.CopyTo(ms); //Convert the stream to a memstream that we can manipulate
                        ms.Position = 0; //Set the position to 0 so that it reads from the start
                        entry = null;
                        archive.Dispose(); //Release the zip archive so the source file can be freed

                        StreamReader wrapper = new System.IO.StreamReader(ms);
                        xml = wrapper.ReadToEnd();
                        wrapper.Close();

                        ms.Dispose();
                    }
                    // This also releases the archive when no doc.kml was found; in that case xml
                    // stays empty and the import ends quietly.
                    if (archive != null) archive.Dispose();
                }
                else if (filename.EndsWith("kml"))
                {
                    byte[] data = File.ReadAllBytes(filename);
                    xml = Encoding.ASCII.GetString(data);
                }

                // Any failure while parsing the XML or building positions is caught by the catch
                // below and logged, and no overlay is added.
                if (xml.Length > 0)
                {
                    System.Xml.XmlDocument xdoc = new System.Xml.XmlDocument();
                    try
                    {
                        //1. read gps locations, find position element and get child
                        xdoc.LoadXml(xml);

                        // times and locations are filled in step with each other: one entry in
                        // each per accepted Placemark, so they share indexes later.
                        Queue<System.Xml.XmlNode> nodes = new Queue<System.Xml.XmlNode>();
                        List<DateTime> times = new List<DateTime>();
                        List<double[]> locations = new List<double[]>();

                        // Up to the document's first two top-level nodes seed a breadth-first
                        // walk. Any node that is not a Placemark is queued, so Placemarks nested in
                        // Document or Folder elements at any depth are found. A Placemark's own
                        // children are read below but never queued.
                        nodes.Enqueue(xdoc.ChildNodes[0]);
                        if (xdoc.ChildNodes.Count > 1)
                            nodes.Enqueue(xdoc.ChildNodes[1]);

                        while (nodes.Count > 0)
                        {
                            System.Xml.XmlNode node = nodes.Dequeue();
                            foreach (System.Xml.XmlNode child in node.ChildNodes)
                            {
                                if (child.Name == "Placemark")
                                {
                                    // Each field starts at a sentinel (-Infinity or
                                    // DateTime.MinValue). A Placemark is kept only if all of them
                                    // are overwritten by its children.
                                    double[] coords = new double[2] { double.NegativeInfinity, double.NegativeInfinity };
                                    double alt = double.NegativeInfinity;
                                    DateTime time = DateTime.MinValue;

                                    // Later children overwrite earlier ones, so when several
                                    // children supply a time, the last one in document order wins.
                                    foreach (System.Xml.XmlNode placemarkchild in child.ChildNodes)
                                    {
                                        if (placemarkchild.Name == "TimeStamp")
                                        {
                                            //<TimeStamp><when>2018-05-04T15:15:32Z</when></TimeStamp>

                                            if (placemarkchild.ChildNodes.Count > 0 && placemarkchild.ChildNodes[0].InnerText != "")
                                            {
                                                // Accepts second-precision times with or without a
                                                // trailing Z. Fractional seconds or an offset such
                                                // as +00:00 make ParseExact throw, which ends the
                                                // whole import through the outer catch.
                                                time = DateTime.ParseExact(placemarkchild.ChildNodes[0].InnerText, new[] { "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss'Z'" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
                                            }
                                        }
                                        else if (placemarkchild.Name == "name")
                                        {
                                            //<name>03:15:32.000</name>
                                            // A name that is not such a time leaves the time as it is.
                                            if (placemarkchild.InnerText != "" && placemarkchild.InnerText.Length > 9 && DateTime.TryParseExact(placemarkchild.InnerText, "HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime nameTime))
                                            {
                                                time = nameTime;
                                            }
                                        }
                                        else if (placemarkchild.Name == "Point")
                                        {
                                            //<Point><altitudeMode>relativeToGround</altitudeMode><coordinates>-105.231145477355,39.9951093055951,6.51830443419971</coordinates></Point>

                                            foreach (System.Xml.XmlNode coordnode in placemarkchild.ChildNodes)
                                            {
                                                if (coordnode.Name == "coordinates")
                                                {
                                                    // KML coordinates are longitude, latitude and an
                                                    // optional altitude, so coords[0] holds longitude
                                                    // and coords[1] latitude.
                                                    string[] coords_split = coordnode.InnerText.Split(",".ToCharArray());

                                                    coords[0] = Convert.ToDouble(coords_split[0], CultureInfo.InvariantCulture);
                                                    coords[1] = Convert.ToDouble(coords_split[1], CultureInfo.InvariantCulture);

                                                    double zval = coords_split.Length > 2 ? Convert.ToDouble(coords_split[2], CultureInfo.InvariantCulture) : 0;
                                                    // An altitude of exactly 0, or none, is ignored. Unless
                                                    // ExtendedData supplies an altitude, that Placemark
                                                    // stays at -Infinity and is dropped.
                                                    if (zval != 0) alt = zval;
                                                }
                                            }
                                        }
                                        else if (placemarkchild.Name == "ExtendedData")
                                        {
                                            //<ExtendedData><Data name="UTC"><displayName>UTC</displayName><value>15:15:32.579</value></Data><Data name="Lat__dd"><displayName>Lat (dd)</displayName><value>49.265144378110856</value></Data>
                                            //<Data name="Lon__dd"><displayName>Lon (dd)</displayName><value>-122.74655101206233</value></Data><Data name="Alt__ft_MSL_"><displayName>Alt (ft MSL)</displayName><value>15.777034698994055</value></Data></ExtendedData>

                                            foreach (System.Xml.XmlNode edchild in placemarkchild.ChildNodes[0].ChildNodes)
                                            {
                                                // Walks the children of ExtendedData's first child.
                                                // For the Data form, "UTC" gets a fixed date prefix,
                                                // and only the hour, minute and second come from the
                                                // file, with a one- or two-digit hour. A node
                                                // without a name attribute makes the indexer return
                                                // null and the import fails.
                                                switch (edchild.Attributes["name"].Value)
                                                {
                                                    case "UTC":
                                                        if (edchild.InnerText.Length == 0) break;
                                                        time = DateTime.ParseExact("2018-05-04T" + edchild.InnerText, "yyyy-MM-ddTH:mm:ss.fff", CultureInfo.InvariantCulture);
                                                        break;
                                                    case "Alt__ft_MSL_":
                                                        // Example: 100 ft MSL becomes 30.48 m, and this
                                                        // replaces any altitude taken from Point
                                                        // coordinates.
                                                        alt = Convert.ToDouble(edchild.InnerText, CultureInfo.InvariantCulture) * 0.3048; //convert ft to m
                                                        break;
                                                }
                                            }



                                            //<ExtendedData><SchemaData schemaUrl="#AQ_rev2_7_60_0_with_Velocity"><SimpleData name="UTC">16:59:32.578</SimpleData><SimpleData name="Lat">34.2588605</SimpleData><SimpleData name="Lon">-119.0531914</SimpleData>
                                            //<SimpleData name="Alt">3.791396456</SimpleData></SchemaData></ExtendedData>

                                            if (placemarkchild.HasChildNodes == true && placemarkchild.FirstChild.Name == "SchemaData")
                                            {
                                                // For the SchemaData form, the loop above has
                                                // already visited these SimpleData nodes and set a
                                                // time from "UTC". This pass overwrites that time
                                                // with a different fixed date prefix and takes "Alt"
                                                // as feet. "Lat" and "Lon" here are not read;
                                                // position comes only from Point.
                                                foreach (System.Xml.XmlNode sdchild in placemarkchild.FirstChild.ChildNodes)
                                                {
                                                    if (sdchild.Name == "SimpleData")
                                                    {
                                                        switch (sdchild.Attributes["name"].Value)
                                                        {
                                                            case "UTC":
                                                                if (sdchild.InnerText.Length == 0) break;
                                                                time = DateTime.ParseExact("2017-10-17T" + sdchild.InnerText, "yyyy-MM-ddTH:mm:ss.fff", CultureInfo.InvariantCulture);
                                                                break;
                                                            case "Alt":
                                                                alt = Convert.ToDouble(sdchild.InnerText, CultureInfo.InvariantCulture) * 0.3048; //convert ft to m
                                                                break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // A Placemark missing any one of longitude, latitude, altitude
                                    // or time is skipped without a message.
                                    if (coords[0] == double.NegativeInfinity || coords[1] == double.NegativeInfinity || alt == double.NegativeInfinity || time == DateTime.MinValue)
                                    {

                                    }
                                    else
                                    {
                                        locations.Add(new double[] { coords[0], coords[1], alt });
                                        // A time in the current year, such as the time-only values
                                        // parsed from the name, is moved to a fixed date. Hour,
                                        // minute and second are kept, but milliseconds are
                                        // dropped.
                                        if (time.Year == DateTime.Now.Year) time = new DateTime(2020, 09, 13, time.Hour, time.Minute, time.Second);
                                        times.Add(time);
                                    }
                                }
                                else nodes.Enqueue(child);
                            }
                        }

                        // Track times become whole seconds since the Unix epoch, truncated to
                        // uint.
                        DateTime t_0 = new DateTime(1970, 1, 1);
                        GURU.Core.ALPACAS.ALPACASPosition[] positions = new GURU.Core.ALPACAS.ALPACASPosition[locations.Count];
                        for (int i = 0; i < positions.Length; i++)
                        {
                            // Each position lasts until the next point's time; the last point,
                            // with no successor, gets a default of 300 seconds. Example: points at
                            // 15:15:32 and 15:15:34 give the first a duration of 2.
                            uint dur = 300;
                            uint t_i = (uint)(times[i] - t_0).TotalSeconds;
                            if (i < positions.Length - 1) dur = (uint)(times[i + 1] - t_0).TotalSeconds - t_i;
                            // The position index is used for both of the first two ID arguments,
                            // and latitude (locations[i][1]) is passed before longitude
                            // (locations[i][0]).
                            positions[i] = new GURU.Core.ALPACAS.ALPACASPosition((long)i, (long)i, 0, locations[i][1], locations[i][0], 0.0f, t_i, dur);
                            // Labels show the clock time and the altitude rounded to whole metres,
                            // such as "15:15:32 (30 m)".
                            positions[i].Label = times[i].ToString("HH:mm:ss") + " (" + locations[i][2].ToString("0") + " m)";
                        }

                        OverlayManager.TestOverlays.Add(new KAKOverlay(positions));
                    }
                    catch (Exception ex)
                    {
                        Program.Print(System.Drawing.Color.Red, "KML", ex.Message);
                        Program.Print(System.Drawing.Color.Red, "KML", ex.StackTrace);
                    }
                }
            }
        }
        #endregion

        #region "NMEA"

        /// <summary>
        /// Whether the link is up is inferred, not tracked: it counts as connected only if NMEA
        /// data arrived within the last 2 seconds. So a link that was started but has sent nothing
        /// for 2 seconds is treated as disconnected, and a click calls Begin again.
        /// </summary>
        private void btnConnectNMEA_Click(object sender, RoutedEventArgs e)
        {
            if ((DateTime.UtcNow - NMEA.LastData).TotalSeconds < 2) //connected
            {
                NMEA.End();
                btnConnectNMEA.Content = "Connect";
            }
            else //not connected
            {
                // Host and port come from App settings; IPAddress.Parse throws if NMEAHost is not
                // a literal IP address, such as a host name.
                NMEA.Begin(new System.Net.IPEndPoint(IPAddress.Parse(App.NMEAHost), App.NMEAPort));
                btnConnectNMEA.Content = "Disconnect";
            }
        }

        /// <summary>
        /// IsChecked.Value assumes a two-state checkbox; a third, null state would throw.
        /// </summary>
        private void ckbIgnoreNMEA_Checked(object sender, RoutedEventArgs e)
        {
            App.NMEAIgnore = (sender as CheckBox).IsChecked.Value;
        }
        #endregion

        #region "Solar Observations"

        /// <summary>
        /// Passes the checkbox state straight to the RPG's solar observation flag.
        /// </summary>
        private void ckbEnableSolar_Checked(object sender, RoutedEventArgs e)
        {
            bool value = (sender as CheckBox).IsChecked.Value;
            GURU.Core.Data.IQ.RPG.RPG_solar_observation = value;
        }

        /// <summary>
        /// Hidden keeps the solar plot's layout space reserved, unlike Collapsed.
        /// </summary>
        private void ckbShowSolarPlot_Checked(object sender, RoutedEventArgs e)
        {
            if ((sender as CheckBox).IsChecked.Value == true)
                SolarToolGrid.Visibility = Visibility.Visible;
            else SolarToolGrid.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Both boxes are re-read on every change to either one. Text that does not parse, or a box
        /// that is still null, sends -Infinity for that value to the SolarTool, so an empty field
        /// clears it rather than keeping the last value.
        /// </summary>
        private void Solar_LatLon_TextChanged(object sender, TextChangedEventArgs e)
        {
            double lat = double.NegativeInfinity, lon = double.NegativeInfinity;
            try { if (txtSolarLat != null) lat = Convert.ToDouble(txtSolarLat.Text, CultureInfo.InvariantCulture); } catch { }
            try { if (txtSolarLon != null) lon = Convert.ToDouble(txtSolarLon.Text, CultureInfo.InvariantCulture); } catch { }

            SolarTool solartool = (SolarTool.Get() as SolarTool);
            solartool.Latitude = lat;
            solartool.Longitude = lon;
        }

        /// <summary>
        /// Fills thirteen azimuth tick labels: the centre and six evenly spaced steps on each side
        /// reaching out to the half-window. Example: centre 90 and half-window 30 give a step of 5,
        /// so labels run 60, 65 … 90 … 115, 120 before bounding. Each offset value is passed
        /// through AngleMath.BoundAngle; the centre label is not.
        /// </summary>
        private void UpdateSolarAzimuthLabels()
        {
            SolarTool solartool = (SolarTool.Get() as SolarTool);
            double step = solartool.HalfAzWindow / 6.0;
            double mid_az = solartool.CenterAz;
            lblSA_0.Content = mid_az.ToString("0.0");
            lblSAp1.Content = Utilities.AngleMath.BoundAngle(mid_az + step * 1.0).ToString("0.0");
            lblSAp2.Content = Utilities.AngleMath.BoundAngle(mid_az + step * 2.0).ToString("0.0");
            lblSAp3.Content = Utilities.AngleMath.BoundAngle(mid_az + step * 3.0).ToString("0.0");
            lblSAp4.Content = Utilities.AngleMath.BoundAngle(mid_az + step * 4.0).ToString("0.0");
            lblSAp5.Content = Utilities.AngleMath.BoundAngle(mid_az + step * 5.0).ToString("0.0");
            lblSAp6.Content = Utilities.AngleMath.BoundAngle(mid_az + step * 6.0).ToString("0.0");
            lblSAm1.Content = Utilities.AngleMath.BoundAngle(mid_az - step * 1.0).ToString("0.0");
            lblSAm2.Content = Utilities.AngleMath.BoundAngle(mid_az - step * 2.0).ToString("0.0");
            lblSAm3.Content = Utilities.AngleMath.BoundAngle(mid_az - step * 3.0).ToString("0.0");
            lblSAm4.Content = Utilities.AngleMath.BoundAngle(mid_az - step * 4.0).ToString("0.0");
            lblSAm5.Content = Utilities.AngleMath.BoundAngle(mid_az - step * 5.0).ToString("0.0");
            lblSAm6.Content = Utilities.AngleMath.BoundAngle(mid_az - step * 6.0).ToString("0.0");
        }

        /// <summary>
        /// Fills thirteen power labels from MaxPower down to MinPower in twelve equal steps.
        /// Example: min 0 and max 60 give a step of 5, so labels read 60.0, 55.0 … 5.0, 0.0.
        /// </summary>
        private void UpdateSolarPowerLabels()
        {
            SolarTool solartool = (SolarTool.Get() as SolarTool);
            double step = (solartool.MaxPower - solartool.MinPower) / 12.0;
            lblPwrm0.Content = (solartool.MaxPower).ToString("0.0");
            lblPwrm1.Content = (solartool.MaxPower - step * 1.0).ToString("0.0");
            lblPwrm2.Content = (solartool.MaxPower - step * 2.0).ToString("0.0");
            lblPwrm3.Content = (solartool.MaxPower - step * 3.0).ToString("0.0");
            lblPwrm4.Content = (solartool.MaxPower - step * 4.0).ToString("0.0");
            lblPwrm5.Content = (solartool.MaxPower - step * 5.0).ToString("0.0");
            lblPwrm6.Content = (solartool.MaxPower - step * 6.0).ToString("0.0");
            lblPwrm7.Content = (solartool.MaxPower - step * 7.0).ToString("0.0");
            lblPwrm8.Content = (solartool.MaxPower - step * 8.0).ToString("0.0");
            lblPwrm9.Content = (solartool.MaxPower - step * 9.0).ToString("0.0");
            lblPwrm10.Content = (solartool.MaxPower - step * 10.0).ToString("0.0");
            lblPwrm11.Content = (solartool.MaxPower - step * 11.0).ToString("0.0");
            lblPwrm12.Content = (solartool.MinPower).ToString("0.0");
        }

        /// <summary>
        /// All solar slider handlers return early while solar_plot is null, which can happen when a
        /// slider's initial value fires the event before the plot exists.
        /// </summary>
        private void sldAzCenter_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (solar_plot == null) return;
            float ctr_az = (float)sldAzCenter.Value;
            (SolarTool.Get() as SolarTool).CenterAz = ctr_az;
            lblSolarWindowCenter.Content = ctr_az.ToString("0.0");
            UpdateSolarAzimuthLabels();
            solar_plot.Rerender();
        }

        /// <summary>
        /// The slider sets the full azimuth width, and the tool stores half of it. Example: 40 on
        /// the slider gives HalfAzWindow 20, so the outer tick labels sit 20 degrees from the
        /// centre.
        /// </summary>
        private void sldAzWindow_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (solar_plot == null) return;
            float width_az = (float)sldAzWindow.Value;
            (SolarTool.Get() as SolarTool).HalfAzWindow = width_az / 2.0f;
            lblSolarWindowWidth.Content = width_az.ToString("0.0");
            UpdateSolarAzimuthLabels();
            solar_plot.Rerender();
        }

        /// <summary>
        /// Keeps the minimum at or below the maximum. Example: with MaxPower 50, moving the slider
        /// to 55 sets the minimum to 49 and pushes 49 back into the slider. That write raises this
        /// handler again with the corrected value, which then passes the check.
        /// </summary>
        private void sldSolarPowerMin_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (solar_plot == null) return;
            float min_pwr = (float)sldSolarPowerMin.Value;
            SolarTool solartool = (SolarTool.Get() as SolarTool);
            if (min_pwr > solartool.MaxPower)
            {
                min_pwr = solartool.MaxPower - 1;
                sldSolarPowerMin.Value = min_pwr;
            }
            solartool.MinPower = min_pwr;
            lblSolarPowerMin.Content = (solartool.MinPower).ToString("0.0");
            UpdateSolarPowerLabels();
            solar_plot.Rerender();
        }

        /// <summary>
        /// Mirror of the minimum handler. A maximum below MinPower becomes MinPower + 1 and is
        /// written back to the slider, which raises this handler again with the corrected value.
        /// </summary>
        private void sldSolarPowerMax_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (solar_plot == null) return;
            float max_pwr = (float)sldSolarPowerMax.Value;
            SolarTool solartool = (SolarTool.Get() as SolarTool);
            if (max_pwr < solartool.MinPower)
            {
                max_pwr = solartool.MinPower + 1;
                sldSolarPowerMax.Value = max_pwr;
            }
            solartool.MaxPower = max_pwr;
            lblSolarPowerMax.Content = (solartool.MaxPower).ToString("0.0");
            UpdateSolarPowerLabels();
            solar_plot.Rerender();
        }

        /// <summary>
        /// Sets the detection threshold on the shared tool, shows it, and redraws the plot.
        /// </summary>
        private void sldSolarDetection_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (solar_plot == null) return;
            float det_thold = (float)sldSolarDetection.Value;
            SolarTool solartool = (SolarTool.Get() as SolarTool);
            solartool.DetectionThreshold = det_thold;
            lblSolarDetection.Content = (solartool.DetectionThreshold).ToString("0.0");
            solar_plot.Rerender();
        }

        /// <summary>
        /// Updates the minimum detection peak and its label; unlike the other solar sliders, it
        /// does not redraw the plot.
        /// </summary>
        private void sldSolarDetectionPeak_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (solar_plot == null) return;
            float peak = (float)sldSolarDetectionPeak.Value;
            SolarTool solartool = (SolarTool.Get() as SolarTool);
            solartool.MinimumDetectionPeak = peak;
            lblSolarDetectionPeak.Content = (solartool.MinimumDetectionPeak).ToString("0.0");
        }
        #endregion
    }
}
