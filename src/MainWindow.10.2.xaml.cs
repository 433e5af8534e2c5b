/*
 * Drives the DualDopplerTool panel controls and exports the DataGrid view as single PNG
 * screenshots, numbered PNG sequences and AVI loops. The menu handlers first measure the grid from
 * its DPI, and the Export methods then start a worker thread through ThreadManager. Each worker
 * steps the selected binding's Looper through time, waits until every visible RenderSurface has
 * cleared CanvasInvalid, and captures on the UI thread with Dispatcher.Invoke. The captures share
 * the Frames, DPI, DGWidth/DGHeight, ScreenshotTime and ScreenshotSequence fields, so DPI must be
 * set before any grab and ScreenshotTime before numbered saves. Video frames are repacked and
 * streamed over a loopback socket to an AVIEncoder process.
 */
using GURU2.Data;
using GURU2.Data.Datasets;
using GURU2.DirectX;
using GURU2.Geometry;
using GURU2.GIS;
using GURU2.Rendering;
using GURU2.Utilities;
using GURU2.Views;
using GURU2.Windows;
using GURU.Core.Geodesy;
using GURU.Core.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using GURU2.Tools;
using GURU2.Utilities.Telemetry;
using System.Windows.Controls;
using System.Dynamic;
using SlimDX.Windows;
using GURU2.Entities;
using System.Diagnostics;
using SlimDX.Design;
using System.Text;
using GURU.Core;
using System.Threading;
using SharpAvi.Codecs;
using SharpAvi.Output;
using GURU2.Helpers;
using System.Drawing.Imaging;
using System.Drawing;
using SlimDX.Direct3D9;
using System.Runtime.InteropServices;
using SlimDX;
using GURU.Core.Formats.MatFile.Datums.Matrices;
using GURU.Core.Formats.MatFile;
using Amazon.Runtime;
using SlimDX.DXGI;
using static GURU2.Tools.DualDopplerTool;
using Microsoft.VisualBasic;
using Amazon.S3.Model;
using Amazon.S3;
using Amazon;
using Newtonsoft.Json;


namespace GURU2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, GURUApplication
    {
        /// <summary>
        /// Rebuilds the secondary binding list each time the combo box is pressed, so it offers the
        /// bindings DataManager holds at that moment and marks the tool's current secondary binding
        /// as selected.
        /// </summary>
        private void cbDDSecondaryDB_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            DualDopplerTool ddt = DualDopplerTool.Get() as DualDopplerTool;
            List<GURU2.Data.DataBinding> ddbs = DataManager.GetBindings();

            // unfortunately we have to 
            // repopulate the combobox 
            // each time because the dbbinding list isn't known otherwise

            cbDDSecondaryDB.SelectionChanged -= new SelectionChangedEventHandler(cbDDSecondaryDB_SelectionChanged);
            // This stays -1 when the tool's current secondary binding is no longer in the list, so
            // the box opens with nothing selected.
            int idx = -1;
            // Clearing the items and setting SelectedIndex both raise SelectionChanged. The
            // handler is detached above so that this rebuild does not push a selection back into
            // the tool, and it is reattached at the end.
            cbDDSecondaryDB.Items.Clear();
            GURU2.Data.DataBinding currentddb = ddt.GetSecondaryDataBinding();
            foreach (GURU2.Data.DataBinding ddb in ddbs)
            {
                ComboBoxItem cbi = new ComboBoxItem();
                cbi.Content = ddb.Name;
                int i = cbDDSecondaryDB.Items.Add(cbi);
                // The binding itself travels in Tag, and the selection handler reads it back from
                // there; Content only supplies the displayed name.
                cbi.Tag = ddb;
                if (ddb == currentddb) idx = i;
            }
            cbDDSecondaryDB.SelectedIndex = idx;
            cbDDSecondaryDB.SelectionChanged += new SelectionChangedEventHandler(cbDDSecondaryDB_SelectionChanged);
        }

        /// <summary>
        /// Copies the chosen item's binding into the tool as its secondary binding.
        /// </summary>
        private void cbDDSecondaryDB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DualDopplerTool ddt = DualDopplerTool.Get() as DualDopplerTool;
            ComboBox cb = sender as ComboBox;
            try
            {
                // When nothing is selected, cbi is null and reading Tag throws, so the catch
                // clears the secondary binding. A Tag that is not a DataBinding also yields null
                // through the as cast.
                ComboBoxItem cbi = cb.SelectedItem as ComboBoxItem;
                ddt.SetSecondaryDataBinding(cbi.Tag as DataBinding);
            }
            catch
            {
                ddt.SetSecondaryDataBinding(null);
            }

        }

        private void btnDDLaunch_Click(object sender, RoutedEventArgs e)
        {
            DualDopplerTool ddt = DualDopplerTool.Get() as DualDopplerTool;
            ddt.Launch();
        }

        /// <summary>
        /// Checked fires only when the button becomes checked, so this handler always writes true;
        /// it never clears the flag.
        /// </summary>
        private void rbDDPrimaryDBAutomatic_Checked(object sender, RoutedEventArgs e)
        {
            DualDopplerTool ddt = DualDopplerTool.Get() as DualDopplerTool;
            ddt.PrimaryDBAutoSelect = rbDDPrimaryDBAutomatic.IsChecked.Value;
        }


        /// <summary>
        /// Blocks the calling thread until each visible surface that has an engine reports a valid
        /// canvas, polling every timeout milliseconds. Surfaces are waited on one after another,
        /// and there is no overall time limit.
        /// </summary>
        public void AwaitRerender(int timeout)
        {
            foreach (RenderSurface rs in RenderSurfaces)
            {
                if (rs.engine == null) continue;
                if (!rs.control.IsVisible) continue;
                else while (rs.engine.CanvasInvalid) Thread.Sleep(timeout);
            }
        }

        public String SaveScreenshot()
        {
            // DPI is fetched lazily here, so a screenshot works even if no menu handler has
            // measured the grid yet.
            if (DPI == null) DPI = (D3DControl.GetDPI(DataGrid));
            MemoryStream stream = GrabTiledStream(DataGrid, DPI[0], DPI[1]);
            // The grabbed stream is decoded into a Bitmap and re-encoded as PNG into a second
            // buffer. That buffer is pre-sized from the source capacity before it is copied to
            // disk.
            System.Drawing.Bitmap image = (System.Drawing.Bitmap)System.Drawing.Image.FromStream(stream);
            MemoryStream Result = new MemoryStream(stream.Capacity);

            Random rand = new Random();
            // Random.Next returns a non-negative int of at most ten digits, so padding to ten
            // gives a fixed-width suffix; for example 12345 becomes 0000012345. This keeps two
            // saves in the same second from sharing a name.
            int irand = rand.Next();
            string randstring = irand.ToString().PadLeft(10, '0');
            string filename = Utilities.ApplicationData.Folders["Exports"] + "Screenshot_" + DateTime.UtcNow.ToString("yyyyMMdd'_'HHmmss") + "_" + randstring + ".png";
            image.Save(Result, System.Drawing.Imaging.ImageFormat.Png);
            FileStream fs = new FileStream(filename, FileMode.Create);
            // The PNG encoder leaves the position at the end of the stream, so it is rewound
            // before CopyTo, or nothing would be written to the file.
            Result.Position = 0;
            Result.CopyTo(fs);
            fs.Close();

            Result.Close();

            // LastScreenshot keeps the path of the newest file, and the same path is returned to
            // the caller.
            LastScreenshot = filename;
            return filename;
        }



        /// <summary>
        /// Stops playback and measures the grid in device pixels before the video export starts.
        /// Each dimension is rounded up and scaled by DPI/96: a width of 799.3 at 144 DPI gives
        /// ceil(800.3)=801, and 801*144/96 = 1201. The video worker later replaces these sizes with
        /// those of a real captured frame.
        /// </summary>
        private void ExportLoopMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            DataBinding cur = DataManager.GetSelectedDataBinding();
            if (cur == null) return;
            // Playback is ended directly on the looper here, while the two screenshot handlers
            // below go through the pause button handler instead.
            if (cur.DataLooper.isLooping) cur.DataLooper.End();
            DPI = (D3DControl.GetDPI(DataGrid));
            Rect DGSize = VisualTreeHelper.GetDescendantBounds(DataGrid);
            DGWidth = (int)(Math.Ceiling(DataGrid.DesiredSize.Width + 1) * DPI[0] / 96);
            DGHeight = (int)(Math.Ceiling(DataGrid.DesiredSize.Height + 1) * DPI[1] / 96);
            ExportVideoLoop();
        }

        private void ExportScreenshotLoopMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            DataBinding cur = DataManager.GetSelectedDataBinding();
            if (cur == null) return;
            if (cur.DataLooper.isLooping) btnPsePlay_Click(null, null);
            DPI = (D3DControl.GetDPI(DataGrid));
            Rect DGSize = VisualTreeHelper.GetDescendantBounds(DataGrid);
            DGWidth = (int)(Math.Ceiling(DataGrid.DesiredSize.Width + 1) * DPI[0] / 96);
            // Here the height is scaled before it is rounded up, unlike the width: 599.3 at 144
            // DPI gives (600.3*144/96)=900.45, which rounds up to 901.
            DGHeight = (int)Math.Ceiling((DataGrid.DesiredSize.Height + 1) * DPI[1] / 96);
            ExportScreenshotLoop();
        }

        /// <summary>
        /// Same as the screenshot loop handler, but the export then steps through the renderer's
        /// LMA flash times instead of a fixed time step.
        /// </summary>
        private void ExportLMAScreenshotLoopMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            DataBinding cur = DataManager.GetSelectedDataBinding();
            if (cur == null) return;
            if (cur.DataLooper.isLooping) btnPsePlay_Click(null, null);
            DPI = (D3DControl.GetDPI(DataGrid));
            Rect DGSize = VisualTreeHelper.GetDescendantBounds(DataGrid);
            DGWidth = (int)(Math.Ceiling(DataGrid.DesiredSize.Width + 1) * DPI[0] / 96);
            DGHeight = (int)Math.Ceiling((DataGrid.DesiredSize.Height + 1) * DPI[1] / 96);
            ExportLMAScreenshotLoop();
        }

        /// <summary>
        /// Refreshes DPI and the grid size on every call, so the capture matches the current
        /// monitor scaling.
        /// </summary>
        private void SaveScreenshotMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            DPI = (D3DControl.GetDPI(DataGrid));
            Rect DGSize = VisualTreeHelper.GetDescendantBounds(DataGrid);
            DGWidth = (int)(Math.Ceiling(DataGrid.DesiredSize.Width + 1) * DPI[0] / 96);
            DGHeight = (int)(Math.Ceiling(DataGrid.DesiredSize.Height + 1) * DPI[1] / 96);
            SaveScreenshot();
        }


        /// <summary>
        /// Each export runs on its own worker thread, so the UI thread stays free to render and to
        /// serve the Dispatcher.Invoke calls the worker makes. The kill field is passed by
        /// reference to ThreadManager.
        /// </summary>
        private void ExportVideoLoop()
        {
            ThreadManager.LaunchThread(new ThreadStart(VideoLoopExporter), ref VideoLoopExporterKill, "Loop Exporter", System.Threading.ThreadPriority.Normal);
        }

        private void ExportScreenshotLoop()
        {
            // ScreenshotTime is stamped once here, before the thread starts, so every file of one
            // run carries the same timestamp and differs only by its sequence number.
            ScreenshotTime = DateTime.UtcNow;
            ThreadManager.LaunchThread(new ThreadStart(ScreenshotLoopExporter), ref ScreenshotLoopExporterKill, "Loop Exporter", System.Threading.ThreadPriority.Normal);
        }

        private void ExportLMAScreenshotLoop()
        {
            ScreenshotTime = DateTime.UtcNow;
            ThreadManager.LaunchThread(new ThreadStart(LMAScreenshotLoopExporter), ref LMAScreenshotLoopExporterKill, "Loop Exporter", System.Threading.ThreadPriority.Normal);
        }

        private void ExportTrackScreenshots()
        {
            ScreenshotTime = DateTime.UtcNow;
            // Both track exporters share ScreenshotLoopExporterKill with the plain screenshot
            // loop.
            ThreadManager.LaunchThread(new ThreadStart(TrackScreenshotExporter), ref ScreenshotLoopExporterKill, "Loop Exporter", System.Threading.ThreadPriority.Normal);
        }

        private void ExportSyncedTrackScreenshots()
        {
            ScreenshotTime = DateTime.UtcNow;
            ThreadManager.LaunchThread(new ThreadStart(SyncedTrackScreenshotExporter), ref ScreenshotLoopExporterKill, "Loop Exporter", System.Threading.ThreadPriority.Normal);
        }

        /// <summary>
        /// Appends a capture to Frames. The callers read Frames[0] and then clear the list, so it
        /// holds one frame at a time. It must run on the UI thread and needs DPI set first.
        /// </summary>
        private void GrabScreenshot()
        {
            Frames.Add(GrabTiledStream(DataGrid, DPI[0], DPI[1]));
        }
        private void SaveNumberedScreenshot()
        {
            MemoryStream stream = GrabTiledStream(DataGrid, DPI[0], DPI[1]);
            System.Drawing.Bitmap image = (System.Drawing.Bitmap)System.Drawing.Image.FromStream(stream);
            // The file name joins the run's ScreenshotTime with the sequence padded to three
            // digits; sequence 7 gives _007, and values above 999 simply grow longer.
            image.Save(Utilities.ApplicationData.Folders["Exports"] + "Screenshot_" + ScreenshotTime.ToString("yyyyMMdd'_'HHmmss") + "_" + ScreenshotSequence.ToString().PadLeft(3, '0') + ".png", System.Drawing.Imaging.ImageFormat.Png);
            image.Dispose();
            stream.Dispose();

        }

        private void SaveNamedScreenshot()
        {
            MemoryStream stream = GrabTiledStream(DataGrid, DPI[0], DPI[1]);
            System.Drawing.Bitmap image = (System.Drawing.Bitmap)System.Drawing.Image.FromStream(stream);
            // The file name comes from the ScreenshotName field alone, so a second save with the
            // same name replaces the first.
            image.Save(Utilities.ApplicationData.Folders["Exports"] + ScreenshotName + ".png", System.Drawing.Imaging.ImageFormat.Png);

        }

        public void SafeUpdateDPI()
        {
            DPI = (D3DControl.GetDPI(DataGrid));
        }

        // This returns the size of the frame to be captured.
        public int[] GetDatagridSize()
        {
            this.Dispatcher.Invoke(new Action(SafeUpdateDPI));
            this.Dispatcher.Invoke(new Action(GrabScreenshot));
            System.Drawing.Bitmap image = (System.Drawing.Bitmap)System.Drawing.Image.FromStream(Frames[0]);
            DGWidth = image.Width;
            DGHeight = image.Height;
            Frames.Clear();

            // The remainder becomes the distance to the next multiple of four: 1001 % 4 = 1 gives
            // a pad of 3. A remainder of 0 is kept as 0 so that exact multiples are not padded by
            // a whole extra 4.
            int dwPad = DGWidth % 4;
            dwPad = (dwPad == 0) ? 0 : 4 - dwPad;
            int dwStride = DGWidth + dwPad;
            int dhPad = DGHeight % 4;
            dhPad = (dhPad == 0) ? 0 : 4 - dhPad;
            int dhStride = DGHeight + dhPad;

            return new int[] { dwStride, dhStride };
        }


        /// <summary>
        /// Renders the selected binding's loop into an AVI. It takes one trial frame to fix the
        /// size and starts AVIEncoder with the frame geometry. It then sends one raw frame per time
        /// step over TCP until the loop end is reached.
        /// </summary>
        private void VideoLoopExporter()
        {
            Frames.Clear();

            if (DataManager.GetSelectedDataBinding() == null) return;
            DataBinding ddb = DataManager.GetSelectedDataBinding();
            // for some reason SK needs this to generate fresh BasicLocationSet item list.
            // as opposed to stale ones.
            ddb.SelectFirstByLevel();

            // The trial capture below waits until every visible surface with an engine has
            // finished redrawing, so it measures a complete frame.
            foreach (RenderSurface rs in RenderSurfaces)
            {
                if (rs.engine == null) continue;
                if (!rs.control.IsVisible) continue;
                else while (rs.engine.CanvasInvalid) Thread.Sleep(1);
            }
            this.Dispatcher.Invoke(new Action(GrabScreenshot));
            // The frame size is taken from an actual capture rather than the menu estimate,
            // because the repacking loop depends on the exact byte layout of the grabbed stream.
            System.Drawing.Bitmap image1 = (System.Drawing.Bitmap)System.Drawing.Image.FromStream(Frames[0]);
            DGWidth = image1.Width;
            DGHeight = image1.Height;
            Frames.Clear();

            int dwPad = DGWidth % 4;
            dwPad = (dwPad == 0) ? 0 : 4 - dwPad;
            int dwStride = DGWidth + dwPad;
            int dhPad = DGHeight % 4;
            dhPad = (dhPad == 0) ? 0 : 4 - dhPad;
            int dhStride = DGHeight + dhPad;

            string FileName = Utilities.ApplicationData.Folders["Exports"] + "Loop_" + DateTime.UtcNow.ToString("yyyyMMdd'_'HHmmss") + ".avi";
            int FPS = 30;
            // W and H are the padded sizes, so the encoder and the repacked buffers agree on rows
            // of whole multiples of four pixels.
            int W = dwStride;
            int H = dhStride;
            // ImageBytes is the size of each frame sent, four bytes per pixel of the padded image.
            // It equals the length of tmp2 below.
            int ImageBytes = W * H * 4;
            int Port = 23533;

            Looper l = DataManager.GetSelectedDataBinding().DataLooper;

            DateTime CurrentTime = l.DataStart;

            // A forced loop start or end is used only if it lies inside the data's time range;
            // otherwise the loop runs over the full data span.
            if (App.ForcedLoopBgn >= l.DataStart && App.ForcedLoopBgn <= l.DataEnd)
                CurrentTime = App.ForcedLoopBgn;

            DateTime LoopEnd = l.DataEnd;

            if (App.ForcedLoopEnd >= l.DataStart && App.ForcedLoopEnd <= l.DataEnd)
                LoopEnd = App.ForcedLoopEnd;

            // TimeStep is the number of seconds of data per video frame. A Loop_Speed of 600 at 30
            // FPS advances 20 s per frame.
            double TimeStep = (double)App.Loop_Speed / FPS;
            // For a 3600 s span at 20 s per frame this gives 3600/20 = 180, one per pass of the
            // loop below. A partial step is rounded up.
            int TotalFrames = (int)Math.Ceiling((LoopEnd - CurrentTime).TotalSeconds / TimeStep);

            StringBuilder arguments = new StringBuilder();
            arguments.Append("-f \"" + FileName + "\" ");
            arguments.Append("-r " + FPS + " ");
            arguments.Append("-c " + ImageBytes + " ");
            arguments.Append("-n " + TotalFrames + " ");
            arguments.Append("-w " + W + " ");
            arguments.Append("-h " + H + " ");
            arguments.Append("-p " + Port + " ");

            // The encoder gets the output path, frame rate, frame byte count, frame count, padded
            // size and port as command-line switches, then listens on that port.
            var process = Process.Start(basePath + "AVIEncoder.exe", arguments.ToString());

            var client = new TcpClient();
            // The encoder needs time to start listening, so the connection is retried up to 100
            // times, 100 ms apart, for about ten seconds in all.
            for (int q = 0; q < 100; q++)
            {
                if (!client.Connected)
                {
                    try { client.Connect(new System.Net.IPEndPoint(IPAddress.Loopback, Port)); }
                    catch { }
                }
                else
                    break;
                Thread.Sleep(100);
            }
            if (!client.Connected)
            {
                // If the encoder never accepts the connection, the export stops here and writes no
                // frames.
                return;
            }
            NetworkStream stream = client.GetStream();

            if (ddb != null) ddb.SelectByTime(CurrentTime, false);
            while (CurrentTime < LoopEnd)
            {
                // When LoopMovement has a position for this time, the first surface's geographic
                // viewport is moved there before the wait and capture. The order of pos[1],
                // pos[0], pos[2] is what SetLocation receives.
                double[] pos = Utilities.LoopMovement.GetPosition(CurrentTime);
                if (pos != null)
                    RenderSurfaces[0].viewport.GeoVP.SetLocation(pos[1], pos[0], pos[2]);

                foreach (RenderSurface rs in RenderSurfaces)
                {
                    if (rs.engine == null) continue;
                    if (!rs.control.IsVisible) continue;
                    else while (rs.engine.CanvasInvalid) Thread.Sleep(1);
                }

                // A short pause after the canvases report valid, before the capture is taken on
                // the UI thread.
                Thread.Sleep(10);
                this.Dispatcher.Invoke(new Action(GrabScreenshot));

                // workaround for sharpavi issues
                MemoryStream frame = Frames[0];
                // The first 54 bytes of the captured stream are skipped, and the rest is read as
                // rows of DGWidth four-byte pixels.
                frame.Position = 0;
                byte[] tmp = new byte[DGWidth * DGHeight * 4 + 54];
                frame.Read(tmp, 0, DGWidth * DGHeight * 4 + 54);
                // tmp2 starts zeroed, so the padding columns and rows that receive no source pixel
                // are sent as zero bytes.
                byte[] tmp2 = new byte[dwStride * dhStride * 4];
                for (int height = 0; height < DGHeight; height++)
                {
                    for (int width = 0; width < DGWidth; width++)
                    {
                        int bi = height * DGWidth * 4 + width * 4 + 54;
                        // Source row h goes to destination row dhStride-1-h, which reverses the
                        // row order. With DGHeight 3 and dhStride 4, source row 0 lands in row 3
                        // and row 2 lands in row 1. Row 0 stays as padding.
                        int i = (dhStride - 1 - height) * dwStride * 4 + width * 4;
                        tmp2[i++] = tmp[bi];
                        tmp2[i++] = tmp[bi + 1];
                        tmp2[i++] = tmp[bi + 2];
                        tmp2[i++] = tmp[bi + 3];
                    }
                }
                // Exactly ImageBytes bytes are written per frame, which matches the -c value the
                // encoder was given.
                stream.Write(tmp2, 0, tmp2.Length);
                frame.Close();

                Frames.Clear();
                // The looper cursor, the looper controls and every BasicLocationSet all move to
                // the new time before the next pass renders it.
                CurrentTime = CurrentTime.AddSeconds(TimeStep);
                l.SetCursorTime(CurrentTime, false);
                this.Dispatcher.Invoke(new Action(UpdateLooperControls));
                foreach (BasicLocationSet bls in BasicLocationSet.All)
                    bls.SetSelected(CurrentTime);

                ScreenshotSequence++;
            }
            stream.Close();
            stream.Dispose();
        }

        ///////////

        private void VideoLoopExporter_old()
        {
            // Writes an AVI directly through SharpAvi as Motion JPEG at 10 FPS, stepping a fixed
            // 10 s of data per frame from DataStart to DataEnd. No forced range or viewport
            // movement is applied.
            Frames.Clear();

            if (DataManager.GetSelectedDataBinding() == null) return;
            DataBinding ddb = DataManager.GetSelectedDataBinding();
            // for some reason SK needs this to generate fresh BasicLocationSet item list.
            // as opposed to stale ones.
            ddb.SelectFirstByLevel();

            foreach (RenderSurface rs in RenderSurfaces)
            {
                if (rs.engine == null) continue;
                if (!rs.control.IsVisible) continue;
                else while (rs.engine.CanvasInvalid) Thread.Sleep(1);
            }
            this.Dispatcher.Invoke(new Action(GrabScreenshot));
            System.Drawing.Bitmap image1 = (System.Drawing.Bitmap)System.Drawing.Image.FromStream(Frames[0]);
            DGWidth = image1.Width;
            DGHeight = image1.Height;
            Frames.Clear();

            string FileName = Utilities.ApplicationData.Folders["Exports"] + "Loop_" + DateTime.UtcNow.ToString("yyyyMMdd'_'HHmmss") + ".avi";
            var writer = new AviWriter(FileName)
            {
                FramesPerSecond = 10
            };

            int dwPad = DGWidth % 4;
            // The remainder itself is added to each dimension here, with no conversion to a
            // distance to the next multiple of four.
            int dwStride = DGWidth + dwPad;
            int dhPad = DGHeight % 4;
            int dhStride = DGHeight + dhPad;
            // The motion JPEG stream is created with quality 100 at the stride sizes, and the
            // frames written to it are repacked the same way as in the socket exporter.
            var videoStream = EncodingStreamFactory.AddMotionJpegVideoStream(writer, dwStride, dhStride, 100, false);

            Looper l = DataManager.GetSelectedDataBinding().DataLooper;

            DateTime CurrentTime = l.DataStart;

            if (ddb != null) ddb.SelectByTime(CurrentTime, false);
            while (CurrentTime < l.DataEnd)
            {
                foreach (RenderSurface rs in RenderSurfaces)
                {
                    if (rs.engine == null) continue;
                    if (!rs.control.IsVisible) continue;
                    else while (rs.engine.CanvasInvalid) Thread.Sleep(1);
                }

                Thread.Sleep(10);
                this.Dispatcher.Invoke(new Action(GrabScreenshot));

                // workaround for sharpavi issues
                MemoryStream frame = Frames[0];
                frame.Position = 0;
                byte[] tmp = new byte[DGWidth * DGHeight * 4 + 54];
                frame.Read(tmp, 0, DGWidth * DGHeight * 4 + 54);
                byte[] tmp2 = new byte[dwStride * dhStride * 4];
                for (int height = 0; height < DGHeight; height++)
                {
                    for (int width = 0; width < DGWidth; width++)
                    {
                        int bi = height * DGWidth * 4 + width * 4 + 54;
                        int i = (dhStride - 1 - height) * dwStride * 4 + width * 4;
                        tmp2[i++] = tmp[bi];
                        tmp2[i++] = tmp[bi + 1];
                        tmp2[i++] = tmp[bi + 2];
                        tmp2[i++] = tmp[bi + 3];
                    }
                }
                videoStream.WriteFrame(true, tmp2, 0, tmp2.Length);
                frame.Close();

                Frames.Clear();
                CurrentTime = CurrentTime.AddSeconds(10);
                l.SetCursorTime(CurrentTime, false);
                this.Dispatcher.Invoke(new Action(UpdateLooperControls));
                foreach (BasicLocationSet bls in GURU2.Data.Datasets.BasicLocationSet.All)
                    bls.SetSelected(CurrentTime);

                ScreenshotSequence++;
            }
            // After the export is closed, a separate file is written to the Staging folder, named
            // from the current tick count. It holds a 24x24 stream and one frame of 2358 zero
            // bytes and is then closed, with a forced collection after it.
            writer.Close();
            writer = null;
            videoStream = null;
            GC.Collect();
            writer = new AviWriter(Utilities.ApplicationData.Folders["Staging"] + DateTime.UtcNow.Ticks.ToString() + ".avi");
            videoStream = EncodingStreamFactory.AddMotionJpegVideoStream(writer, 24, 24, 100, false);
            byte[] blank = new byte[2358];
            videoStream.WriteFrame(true, blank, 0, blank.Length);
            writer.Close();
            writer = null;
            videoStream = null;
            GC.Collect();
        }

        /// <summary>
        /// Saves one numbered PNG per 60 s of data from DataStart to DataEnd, numbering from 1,
        /// using the ScreenshotTime that ExportScreenshotLoop stamped.
        /// </summary>
        private void ScreenshotLoopExporter()
        {
            ScreenshotSequence = 1;
            if (DataManager.GetSelectedDataBinding() == null) return;
            DataBinding ddb = DataManager.GetSelectedDataBinding();
            // for some reason SK needs this to generate fresh BasicLocationSet item list.
            // as opposed to stale ones.
            ddb.SelectFirstByLevel();

            foreach (RenderSurface rs in RenderSurfaces)
            {
                if (rs.engine == null) continue;
                if (!rs.control.IsVisible) continue;
                else while (rs.engine.CanvasInvalid) Thread.Sleep(1);
            }

            // The binding selection and every BasicLocationSet are moved to the start time before
            // the first capture, so frame 001 shows DataStart.
            Looper l = DataManager.GetSelectedDataBinding().DataLooper;
            DateTime CurrentTime = l.DataStart;
            if (ddb != null) ddb.SelectByTime(CurrentTime, false);
            foreach (BasicLocationSet bls in BasicLocationSet.All)
                bls.SetSelected(CurrentTime);

            while (CurrentTime < l.DataEnd)
            {
                foreach (RenderSurface rs in RenderSurfaces)
                {
                    if (rs.engine == null) continue;
                    if (!rs.control.IsVisible) continue;
                    else while (rs.engine.CanvasInvalid) Thread.Sleep(1);
                }

                Thread.Sleep(30);

                // The save runs on the UI thread through Invoke, which also makes this worker wait
                // until the file is written before time advances.
                this.Dispatcher.Invoke(new Action(SaveNumberedScreenshot));

                CurrentTime = CurrentTime.AddSeconds(60);
                l.SetCursorTime(CurrentTime, false);
                this.Dispatcher.Invoke(new Action(UpdateLooperControls));
                foreach (BasicLocationSet bls in BasicLocationSet.All)
                    bls.SetSelected(CurrentTime);

                ScreenshotSequence++;
            }

        }

        /// <summary>
        /// Saves one PNG per flash time in Renderer.LMAFlashTimes, in list order, and does nothing
        /// if there are no flash times.
        /// </summary>
        private void LMAScreenshotLoopExporter()
        {
            if (Renderer.LMAFlashTimes == null) return;
            ScreenshotSequence = 1;
            if (DataManager.GetSelectedDataBinding() == null) return;
            DataBinding ddb = DataManager.GetSelectedDataBinding();
            // for some reason SK needs this to generate fresh BasicLocationSet item list.
            // as opposed to stale ones.
            ddb.SelectFirstByLevel();

            foreach (RenderSurface rs in RenderSurfaces)
            {
                if (rs.engine == null) continue;
                if (!rs.control.IsVisible) continue;
                else while (rs.engine.CanvasInvalid) Thread.Sleep(1);
            }

            Looper l = DataManager.GetSelectedDataBinding().DataLooper;
            DateTime CurrentTime = l.DataStart;

            foreach (uint flashtime in Renderer.LMAFlashTimes)
            {
                // Each flash time is read as whole seconds after 1970-01-01.
                DateTime flashdate = new DateTime(1970, 1, 1).AddSeconds(flashtime);

                l.SetCursorTime(flashdate, false);
                this.Dispatcher.Invoke(new Action(UpdateLooperControls));
                foreach (RenderSurface rs in RenderSurfaces)
                {
                    if (rs.engine == null) continue;
                    if (!rs.control.IsVisible) continue;
                    else while (rs.engine.CanvasInvalid) Thread.Sleep(100);
                }
                Thread.Sleep(100);
                // The sequence is set to the flash time itself, so each file name carries that
                // seconds value instead of a running count.
                ScreenshotSequence = flashtime;
                this.Dispatcher.Invoke(new Action(SaveNumberedScreenshot));
            }

        }

        /// <summary>
        /// Saves one PNG at each point of the first KAKOverlay track that falls inside the selected
        /// binding's data range, and returns early if there is no selection or no such overlay.
        /// </summary>
        private void TrackScreenshotExporter()
        {
            ScreenshotSequence = 1;
            if (DataManager.GetSelectedDataBinding() == null) return;

            if (OverlayManager.TestOverlays.Where(x => x is KAKOverlay).Count() == 0) return;
            KAKOverlay track = OverlayManager.TestOverlays.Where(x => x is KAKOverlay).Select(x => x as KAKOverlay).ToArray()[0];

            DataBinding ddb = DataManager.GetSelectedDataBinding();
            Looper l = ddb.DataLooper;
            DateTime unixTimeOffset = new DateTime(1970, 1, 1);
            // The cursor is moved to the track's first point before the surfaces are awaited.
            l.SetCursorTime(unixTimeOffset.AddSeconds(track.positions[0].Time), false);

            foreach (RenderSurface rs in RenderSurfaces)
            {
                if (rs.engine == null) continue;
                if (!rs.control.IsVisible) continue;
                else while (rs.engine.CanvasInvalid) Thread.Sleep(1);
            }

            // The data range runs from the start of the first dataset to the end of the last one
            // in the series.
            DateTime dmin = ddb.GetDataSeries().Datasets.First().GetStartTime();
            DateTime dmax = ddb.GetDataSeries().Datasets.Last().GetEndTime();

            int p_lower = 0;
            int p_upper = track.positions.Length - 1;

            // Points with time 0 are skipped. p_lower ends as the last point before dmin, or 0 if
            // there is none. p_upper ends as the last point at or before dmax, and stays at the
            // final index if every point is later.
            for (int p = 0; p < track.positions.Length; p++)
            {
                if (track.positions[p].Time == 0) continue;

                DateTime posTime = unixTimeOffset.AddSeconds(track.positions[p].Time);
                if (posTime < dmin) p_lower = p;
                if (posTime <= dmax) p_upper = p;
            }


            // Example with points at dmin-20, dmin-10, dmin+5, dmax-1 and dmax+30: p_lower is 1
            // and p_upper is 3. Point 1 moves the cursor but is not saved, points 2 and 3 are
            // saved as 002 and 003, and 001 is never written.
            for (int p = p_lower; p <= p_upper; p++)
            {
                DateTime posTime = unixTimeOffset.AddSeconds(track.positions[p].Time);

                l.SetCursorTime(posTime, false);
                this.Dispatcher.Invoke(new Action(UpdateLooperControls));
                foreach (RenderSurface rs in RenderSurfaces)
                {
                    if (rs.engine == null) continue;
                    if (!rs.control.IsVisible) continue;
                    else while (rs.engine.CanvasInvalid) Thread.Sleep(1);
                }

                Thread.Sleep(30);

                // Only times strictly inside the range are saved, yet the sequence advances on
                // every pass, so the file numbers follow the point indexes from p_lower.
                if (posTime > dmin && posTime < dmax)
                {
                    this.Dispatcher.Invoke(new Action(SaveNumberedScreenshot));
                }
                ScreenshotSequence++;
            }
        }

    }

}
