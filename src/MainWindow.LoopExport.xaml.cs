/*
 * Exports what the render surfaces show over time: a video through a separate encoder process, PNG
 * sequences at fixed steps or at listed flash times, or PNGs along a track overlay. Menu handlers
 * pause playback, record the DPI and data-grid size, then start an exporter on a worker thread
 * through ThreadManager. Each exporter moves the looper cursor, waits until no visible engine
 * reports CanvasInvalid, and captures the DataGrid on the UI thread with Dispatcher.Invoke.
 * GrabScreenshot adds one stream to the shared Frames list, which callers read at index 0 and then
 * clear. ScreenshotTime and ScreenshotSequence set the numbered file names.
 */
using GURU2.Data;
using GURU2.Data.Datasets;
using GURU2.DirectX;
using GURU2.GIS;
using GURU2.Rendering;
using GURU2.Utilities;
using GURU.Core;
using GURU.Core.Threading;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Windows = System.Windows;

namespace GURU2
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window, GURUApplication
	{
		/// <summary>
		/// If the looper is playing, the play/pause handler runs first, so the export thread alone
		/// moves the cursor. The size is turned from WPF units into pixels with DPI/96. For
		/// example, a width of 800 at 144 DPI gives Ceiling(801) * 144 / 96 = 1201.5, which the int
		/// cast truncates to 1201.
		/// </summary>
		private void ExportScreenshotLoopMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			var sel = GURU2.Data.DataManager.GetSelectedDataBinding();
			if (sel == null)
				return;
			if (sel.DataLooper.isLooping)
				btnPsePlay_Click(null, null);

			DPI = D3DControl.GetDPI(DataGrid);
			var b = VisualTreeHelper.GetDescendantBounds(DataGrid);
			// The width is rounded up before scaling and the cast truncates the result, while the
			// height below is rounded after scaling.
			DGWidth = (int)(Math.Ceiling(DataGrid.DesiredSize.Width + 1) * DPI[0] / 96.0);
			DGHeight = (int)Math.Ceiling((DataGrid.DesiredSize.Height + 1) * DPI[1] / 96.0);

            ExportScreenshotLoop();
		}
		private void ExportLMAScreenshotLoopMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			var sel = GURU2.Data.DataManager.GetSelectedDataBinding();
			if (sel == null)
				return;
			if (sel.DataLooper.isLooping)
				btnPsePlay_Click(null, null);
			DPI = D3DControl.GetDPI(DataGrid);
			var b = VisualTreeHelper.GetDescendantBounds(DataGrid);
			DGWidth = (int)(Math.Ceiling(DataGrid.DesiredSize.Width + 1) * DPI[0] / 96.0);
			DGHeight = (int)Math.Ceiling((DataGrid.DesiredSize.Height + 1) * DPI[1] / 96.0);
			// Runs the same pause and size setup as the plain loop export, then starts the
			// flash-time exporter.
			ExportLMAScreenshotLoop();
		}
		private void SaveScreenshotMenuItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			DPI = D3DControl.GetDPI(DataGrid);
			var b = VisualTreeHelper.GetDescendantBounds(DataGrid);
			DGWidth = (int)(Math.Ceiling(DataGrid.DesiredSize.Width + 1) * DPI[0] / 96.0);
			DGHeight = (int)(Math.Ceiling(DataGrid.DesiredSize.Height + 1) * DPI[1] / 96.0);
			SaveScreenshot();
		}		

		private void ExportVideoLoop()
		{
			// Runs VideoLoopExporter on its own thread. VideoLoopExporterKill is passed by ref to
			// ThreadManager together with the thread name and priority.
			ThreadManager.LaunchThread(new ThreadStart(this.VideoLoopExporter), ref this.VideoLoopExporterKill, "Loop Exporter", ThreadPriority.Normal);
		}	
		private void ExportScreenshotLoop()
		{
			// All files from one run share this timestamp in their names, because
			// SaveNumberedScreenshot reads it rather than the current time.
			ScreenshotTime = DateTime.UtcNow;
			ThreadManager.LaunchThread(new ThreadStart(this.ScreenshotLoopExporter), ref this.ScreenshotLoopExporterKill, "Loop Exporter", ThreadPriority.Normal);
		}
		private void ExportLMAScreenshotLoop()
		{
			ScreenshotTime = DateTime.UtcNow;
			ThreadManager.LaunchThread(new ThreadStart(this.LMAScreenshotLoopExporter), ref this.LMAScreenshotLoopExporterKill, "Loop Exporter", ThreadPriority.Normal);
		}
		private void ExportTrackScreenshots()
		{
			ScreenshotTime = DateTime.UtcNow;
			// Uses the same kill field as the screenshot loop, ScreenshotLoopExporterKill.
			ThreadManager.LaunchThread(new ThreadStart(this.TrackScreenshotExporter), ref this.ScreenshotLoopExporterKill, "Loop Exporter", ThreadPriority.Normal);
		}
		private void ExportSyncedTrackScreenshots()
		{
			ScreenshotTime = DateTime.UtcNow;
			ThreadManager.LaunchThread(new ThreadStart(this.SyncedTrackScreenshotExporter), ref this.ScreenshotLoopExporterKill, "Loop Exporter", ThreadPriority.Normal);
		}

		// Helpers
		private void GrabScreenshot()
		{
			// Must run on the UI thread, which is why the exporters call it through
			// Dispatcher.Invoke. It appends to Frames, so callers clear Frames before the next
			// capture to keep the new frame at index 0.
			Frames.Add(GrabTiledStream(DataGrid, DPI[0], DPI[1]));
		}
		private void SaveNumberedScreenshot()
		{
			var fs = GrabTiledStream(DataGrid, DPI[0], DPI[1]);
			var bmp = (Bitmap)Bitmap.FromStream(fs);

			// The name is the run timestamp plus a sequence number left-padded to three digits.
			// For example, sequence 7 gives "_007", while 1234 stays four digits long.
			bmp.Save(ApplicationData.Folders["Exports"]
				+ "Screenshot_" + ScreenshotTime.ToString("yyyyMMdd'_'HHmmss")
				+ "_" + (ScreenshotSequence).ToString().PadLeft(3, '0')
				+ ".png", System.Drawing.Imaging.ImageFormat.Png);
			bmp.Dispose();
			fs.Dispose();
		}	
		private void SaveNamedScreenshot()
		{
			var fs = GrabTiledStream(DataGrid, DPI[0], DPI[1]);

			((Bitmap)Bitmap.FromStream(fs)).Save(ApplicationData.Folders["Exports"]
				+ ScreenshotName
				+ ".png", System.Drawing.Imaging.ImageFormat.Png);
		}
		/// <summary>
		/// The stopwatch covers the whole wait, so timeoutMs is one budget shared by all surfaces,
		/// not a limit for each surface. It returns false as soon as that budget runs out while a
		/// visible surface is still invalid, and returns true once every visible surface with an
		/// engine is valid.
		/// </summary>
		public bool AwaitRerender(int pollMs, int timeoutMs = 10000)
		{
			var watch = Stopwatch.StartNew();

			// Await all engines
			foreach (RenderSurface s in RenderSurfaces.ToArray())
			{
				// Hidden surfaces and surfaces without an engine are skipped, so they never delay
				// the capture.
				if (s.engine == null || !s.control.IsVisible) continue;

				// Wait until engine is updated, max 10 seconds
				while (s.engine.CanvasInvalid)
				{
					if (watch.ElapsedMilliseconds > timeoutMs)
						return false;
					Thread.Sleep(pollMs);
				}
			}

			return true;
		}

		public string SaveScreenshot()
		{
			// A DPI value recorded earlier by a menu handler is reused, so DPI is only measured
			// here on the first call.
			if (this.DPI == null)
				this.DPI = D3DControl.GetDPI(this.DataGrid);

			var fs = GrabTiledStream(DataGrid, DPI[0], DPI[1]);
			var bmp = (Bitmap)Bitmap.FromStream(fs);
			// The PNG is encoded into memory first and then copied to the file. The memory stream
			// starts with the capacity of the captured stream.
			var output = new MemoryStream(fs.Capacity);

			var rng = new Random().Next();
			// Random.Next is never negative and has at most ten digits, so padding to 10 gives a
			// fixed-width suffix. This keeps apart file names that are made in the same second.
			var ticker = rng.ToString().PadLeft(10, '0');

			var path = ApplicationData.Folders["Exports"]
				+ "Screenshot_" + DateTime.UtcNow.ToString("yyyyMMdd'_'HHmmss")
				+ "_" + ticker + ".png";

			bmp.Save(output, System.Drawing.Imaging.ImageFormat.Png);

			var fso = new FileStream(path, FileMode.Create);
			output.Position = 0;
			output.CopyTo(fso);
			fso.Close();
			output.Close();

			// The path is stored in LastScreenshot as well as returned.
			LastScreenshot = path;
			return path;
		}

		public void SafeUpdateDPI()
		{
			DPI = D3DControl.GetDPI(DataGrid);
		}

		/// <summary>
		/// Can be called from a worker thread: both the DPI update and the test capture are
		/// marshalled to the UI thread. The real pixel size is read from a captured bitmap, and
		/// each side is rounded up to a multiple of 4. For example, 1001 x 602 becomes 1004 x 604.
		/// </summary>
		public int[] GetDatagridSize()
        {
			// Update as needed before grabbing
			this.Dispatcher.Invoke(new Action(this.SafeUpdateDPI));

			// Grab a test screenshot
			this.Dispatcher.Invoke(new Action(this.GrabScreenshot));
			// Frames was cleared before, so index 0 holds the test capture just taken.
			var frame = Bitmap.FromStream(Frames[0]);
			DGWidth = frame.Width;
			DGHeight = frame.Height;
			Frames.Clear();

			// Get adjustments per frame
			var padX = (DGWidth) % 4;
			padX = padX == 0 ? 0 : (4 - padX);
			var useDGWidth = (DGWidth + padX);

			var padY = (DGHeight) % 4;
			padY = padY == 0 ? 0 : (4 - padY);
			var useDGHeight = (DGHeight + padY);

			// Produce dimensions
			return new int[] { useDGWidth, useDGHeight };
        }

		/// <summary>
		/// Drives an external encoder. The code measures the frame, starts the encoder with the
		/// frame geometry, connects over loopback TCP, and then for each time step applies
		/// scheduled bindings and the camera position, waits for rendering, captures, and writes
		/// raw pixels to the socket.
		/// </summary>
		private void VideoLoopExporter()
		{
			// Clear frames
			Frames.Clear();
			if (GURU2.Data.DataManager.GetSelectedDataBinding() == null) return;

			// Move outside loop
			var dataBinding = GURU2.Data.DataManager.GetSelectedDataBinding();
			// This runs before the first wait and the test capture, so the measured frame reflects
			// that selection.
			dataBinding.SelectFirstByLevel();

			// Await all engines
			foreach (RenderSurface s in RenderSurfaces.ToArray())
			{
				if (s.engine == null || !s.control.IsVisible) continue;
				while (s.engine.CanvasInvalid)
					Thread.Sleep(1);
			}

			// Test capture and remove
			this.Dispatcher.Invoke(new Action(this.GrabScreenshot));
			var test = Bitmap.FromStream(Frames[0]);
			DGWidth = test.Width;
			DGHeight = test.Height;
			Frames.Clear();

			// The output frame rate. It also sets how much data time each frame covers, as the
			// step size below shows.
			var fps = 30;

			var padX = (DGWidth) % 4;
			padX = padX == 0 ? 0 : (4 - padX);
			var useDGWidth = (DGWidth + padX);
			var padY = (DGHeight) % 4;
			padY = padY == 0 ? 0 : (4 - padY);
			var useDGHeight = (DGHeight + padY);
			
			var w = useDGWidth;
			var h = useDGHeight;

			// The byte size of one padded frame at 4 bytes per pixel. It equals the length of each
			// buffer later written to the socket.
			var concurrent = w * h * 4;
			var pairingPort = 23533;

			// Get the selected data looper
			var looper = GURU2.Data.DataManager.GetSelectedDataBinding().DataLooper;

			// Start AVI
			var filepath = ApplicationData.Folders["Exports"]
				+ "Loop_" + DateTime.UtcNow.ToString("yyyyMMdd'_'HHmmss") + ".avi";
			StringBuilder parms = new StringBuilder();

			DateTime startTime = looper.DataStart;
			// The forced bounds are used only when they fall inside the looper's data range.
			// Otherwise the full DataStart to DataEnd range is exported.
			if (App.ForcedLoopBgn >= looper.DataStart && App.ForcedLoopBgn <= looper.DataEnd)
				startTime = App.ForcedLoopBgn;

			DateTime endTime = looper.DataEnd;
			if (App.ForcedLoopEnd >= looper.DataStart && App.ForcedLoopEnd <= looper.DataEnd)
				endTime = App.ForcedLoopEnd;

			// Despite the name, this is the number of data seconds covered by one video frame. For
			// example, Loop_Speed 300 at 30 fps with no slow motion gives 10 seconds per frame, so
			// a one-hour span yields 3600 / 10 + 1 = 361 frames. A slow-motion value below 1
			// counts as 1.
			var stepsPerSecond = (double)App.Loop_Speed / fps / Math.Max(1, App.Loop_SlowMotion);
			var nFrames = (int)((endTime - startTime).TotalSeconds / stepsPerSecond) + 1;

			parms.Append("-f \"" + filepath + "\" ");
			parms.Append("-r " + (fps).ToString() + " ");
			parms.Append("-c " + concurrent.ToString() + " ");
			parms.Append("-n " + nFrames.ToString() + " ");
			parms.Append("-w " + (w).ToString() + " ");
			parms.Append("-h " + (h).ToString() + " ");
			parms.Append("-p " + (pairingPort).ToString() + " ");
			// The arguments passed are the output file, the rate, the frame byte size, the frame
			// count, the padded width and height, and the TCP port the encoder is given.
			var enc = System.Diagnostics.Process.Start(basePath + "AVIEncoder.exe", parms.ToString());

			// Connect to the encoder
			var tcpClient = new TcpClient();

			// Tries to connect up to 100 times, 100 ms apart, which allows roughly ten seconds for
			// the encoder to start listening. Connection errors during that window are ignored.
			int i = 0;
			for (; i < 100; i++)
			{
				if (tcpClient.Connected) break;

				try
				{
					tcpClient.Connect(new IPEndPoint(IPAddress.Loopback, pairingPort));
				}
				catch { }

				Thread.Sleep(100);
			}
			// If no connection is made, the export ends here and no frames are produced.
			if (!tcpClient.Connected)
				return;
			var stream = tcpClient.GetStream();

			// Select Start Time
			if (dataBinding != null)
				dataBinding.SelectByTime(startTime, false);

			ScheduledBindingAssignment binding;
			double[] position;
			// The end bound is inclusive, which is where the +1 in nFrames comes from.
			while (startTime <= endTime)
			{
				// Select bindings
				binding = GURU2.Data.DataManager.GetScheduledBindingAssignment(startTime);

				// Set bindings that exist
				if (binding != null)
				{
					for (int b = 0; b < binding.RenderSurfaces.Count; b++)
					{
						// A surface ID of -1 assigns the binding to every surface. Any other value
						// is used directly as an index into RenderSurfaces.
						int surfaceID = binding.RenderSurfaces[b];

						// ALL (-1) condition to select all
						if (surfaceID == -1)
						{
							for (int _rs = 0; _rs < RenderSurfaces.Count; _rs++)
								if (this.RenderSurfaces[_rs].dataBinding != binding.Binding)
									this.RenderSurfaces[_rs].SetDataBinding(binding.Binding);
						}
						// Limit to whatever the surfaceID is, NOTE* assuming the ID is a valid access to the array
						else if (this.RenderSurfaces[surfaceID].dataBinding != binding.Binding)
							this.RenderSurfaces[surfaceID].SetDataBinding(binding.Binding);
					}

					// Select binding if selected
					if (binding.Binding != GURU2.Data.DataManager.GetSelectedDataBinding())
					{
						// When the scheduled binding differs from the selected one, its cursor is
						// set first. The local looper is then switched to it, so later
						// SetCursorTime calls move the newly selected binding.
						binding.Binding.DataLooper.SetCursorTime(startTime, false);
						looper = binding.Binding.DataLooper;

						// Set syncing after sub binding iteration
						GURU2.Data.DataManager.SetSelectedDataBinding(binding.Binding);
					}
				}

				// Select location
				position = GURU2.Utilities.LoopMovement.GetPosition(startTime);
				if (position != null)
				{
					// Only the first render surface is repositioned. The position elements are
					// passed in the order 1, 0, 2.
					this.RenderSurfaces[0].viewport.GeoVP.SetLocation(position[1], position[0], position[2]);
				}

				// Wait for renderer again
				foreach (RenderSurface s in RenderSurfaces.ToArray())
				{
					if (s.engine == null || !s.control.IsVisible) continue;
					while (s.engine.CanvasInvalid)
						Thread.Sleep(1);
				}

				Thread.Sleep(10);

				// Capture a frame
				this.Dispatcher.Invoke(new Action(this.GrabScreenshot));

				// Write data, pad to 4 pixels
				var fr = Frames[0];
				fr.Position = 0;
				// The captured stream is read as a 54-byte prefix followed by DGWidth * DGHeight
				// pixels of 4 bytes each.
				byte[] _buffer = new byte[(DGWidth * DGHeight * 4) + 54];
				fr.Read(_buffer, 0, DGWidth * DGHeight * 4 + 54);

				// The padded buffer starts zeroed, so the extra columns and rows stay zero.
				var buffer = new byte[useDGWidth * useDGHeight * 4];
				for (int _y = 0; _y < DGHeight; _y++)
				{
					for (int _x = 0; _x < DGWidth; _x++)
					{
						var index = (_y * DGWidth * 4) + (_x * 4) + 54;
						// Rows are written in reverse order into the padded frame. For example,
						// source row 0 lands in row useDGHeight - 1, and each row keeps its source
						// width inside the wider padded stride.
						var newIndex = ((useDGHeight - 1 - _y) * useDGWidth * 4) + (_x * 4);

						buffer[newIndex++] = _buffer[index];
						buffer[newIndex++] = _buffer[index + 1];
						buffer[newIndex++] = _buffer[index + 2];
						buffer[newIndex++] = _buffer[index + 3];
					}
				}
				stream.Write(buffer, 0, buffer.Length);

				// Cleanup
				fr.Close();
				Frames.Clear();

				// Increment start
				startTime = startTime.AddSeconds(stepsPerSecond);
				// Advances the looper by one frame's worth of data, then refreshes the looper
				// controls on the UI thread.
				looper.SetCursorTime(startTime, false);
				this.Dispatcher.Invoke(new Action(this.UpdateLooperControls));

				// Select all sets by day
				foreach (BasicLocationSet blset in BasicLocationSet.All)
					blset.SetSelected(startTime);

				ScreenshotSequence++;

			}
			// Close encoder stream

			stream.Close();
			// Closing the socket stream is the last step; the encoder already received the frame
			// count in its arguments.
			stream.Dispose();
		}
		/// <summary>
		/// Writes a Motion JPEG AVI in-process with SharpAvi at 10 frames per second. Each frame
		/// advances the cursor by 10 seconds, from DataStart up to but not including DataEnd.
		/// </summary>
		private void VideoLoopExporter_old()
		{
			// Clear frames
			Frames.Clear();
			if (GURU2.Data.DataManager.GetSelectedDataBinding() == null) return;

			// Move outside loop
			var dataBinding = GURU2.Data.DataManager.GetSelectedDataBinding();
			dataBinding.SelectFirstByLevel();

			// Await all engines
			foreach (RenderSurface s in RenderSurfaces.ToArray())
			{
				if (s.engine == null || !s.control.IsVisible) continue;
				while (s.engine.CanvasInvalid)
					Thread.Sleep(1);
			}

			// Test capture and remove
			this.Dispatcher.Invoke(new Action(this.GrabScreenshot));
			var test = Bitmap.FromStream(Frames[0]);
			DGWidth = test.Width;
			DGHeight = test.Height;
			Frames.Clear();

			// Prepare paths
			var path = ApplicationData.Folders["Exports"]
				+ "Loop_" + DateTime.UtcNow.ToString("yyyyMMdd'_'HHmmss") + ".avi";

			// Start AVI
			var writer = new SharpAvi.Output.AviWriter(path);

			writer.FramesPerSecond = new decimal(10);

			var padX = (DGWidth) % 4;
			var useDGWidth = (DGWidth + padX);

			var padY = (DGHeight) % 4;
			var useDGHeight = (DGHeight + padY);

			// Quality is set to 100 and the frame size is the measured grid size plus the
			// remainders computed above.
			var stream = SharpAvi.Codecs.EncodingStreamFactory.AddMotionJpegVideoStream(writer, useDGWidth, useDGHeight, 100, false);

			// Get the selected data looper
			var looper = GURU2.Data.DataManager.GetSelectedDataBinding().DataLooper;

			// Start time
			DateTime startTime = looper.DataStart;
			if (dataBinding != null)
			{
				dataBinding.SelectByTime(startTime, false);
			}

			while (startTime < looper.DataEnd)
			{
				// Render all, wait on render again
				foreach (RenderSurface s in RenderSurfaces.ToArray())
				{
					if (s.engine == null || !s.control.IsVisible) continue;
					while (s.engine.CanvasInvalid)
						Thread.Sleep(1);
				}

				// Maybe another engine update here?
				Thread.Sleep(10);

				// Capture a frame
				this.Dispatcher.Invoke(new Action(this.GrabScreenshot));

				// Write data, pad to 4 pixels
				var fr = Frames[0];
				fr.Position = 0;
				byte[] _buffer = new byte[(DGWidth * DGHeight * 4) + 54];
				fr.Read(_buffer, 0, DGWidth * DGHeight * 4 + 54);

				var buffer = new byte[useDGWidth * useDGHeight * 4];
				for (int _y = 0; _y < DGHeight; _y++)
				{
					for (int _x = 0; _x < DGWidth; _x++)
					{
						var index = (_y * DGWidth * 4) + (_x * 4) + 54;
						var newIndex = ((useDGHeight - 1 - _y) * useDGWidth * 4) + (_x * 4);

						buffer[newIndex++] = _buffer[index];
						buffer[newIndex++] = _buffer[index + 1];
						buffer[newIndex++] = _buffer[index + 2];
						buffer[newIndex++] = _buffer[index + 3];
					}
				}
				stream.WriteFrame(true, buffer, 0, buffer.Length);

				// Cleanup
				fr.Close();
				Frames.Clear();

				// Increment start
				startTime = startTime.AddSeconds(10);
				looper.SetCursorTime(startTime, false);
				this.Dispatcher.Invoke(new Action(this.UpdateLooperControls));

				// Select all sets by day
				foreach (BasicLocationSet blset in BasicLocationSet.All)
					blset.SetSelected(startTime);

				ScreenshotSequence++;
			}
			// End AVI, remove temp

			writer.Close();
			// After closing, the references are cleared and a collection is forced, as the comment
			// below explains.
			writer = null;
			stream = null;

			// Force collection to allow exit of sharpavi lock
			System.GC.Collect();

			// Write an empty aviwriter to allow removal of the temporary file, a lot faster than AviStream.Dispose()
			var temp = ApplicationData.Folders["Staging"];
			// A small 24 x 24 file with one frame is written to the Staging folder with a
			// tick-based name, then closed, and a collection is forced again.
			writer = new SharpAvi.Output.AviWriter(temp + DateTime.UtcNow.Ticks.ToString() + ".avi");
			stream = SharpAvi.Codecs.EncodingStreamFactory.AddMotionJpegVideoStream(writer, 24, 24, 100, false);
			byte[] _test = new byte[2358];
			stream.WriteFrame(true, _test, 0, _test.Length);

			writer.Close();
			writer = null;
			stream = null;

			System.GC.Collect();
		}
		 
		/// <summary>
		/// Saves one numbered PNG per minute of data, from DataStart up to but not including
		/// DataEnd. ScreenshotSequence restarts at 1 for each run.
		/// </summary>
		private void ScreenshotLoopExporter()
		{
			// Reset sequence
			ScreenshotSequence = 1;
			if (GURU2.Data.DataManager.GetSelectedDataBinding() == null) return;
			// Move outside loop
			var dataBinding = GURU2.Data.DataManager.GetSelectedDataBinding();
			dataBinding.SelectFirstByLevel();


			// Await all engines
			foreach (RenderSurface s in RenderSurfaces.ToArray())
			{
				if (s.engine == null || !s.control.IsVisible) continue;
				while (s.engine.CanvasInvalid)
					Thread.Sleep(1);
			}

			// Get the selected data looper
			var looper = GURU2.Data.DataManager.GetSelectedDataBinding().DataLooper;

			// Start time
			var startTime = looper.DataStart;

			// The start time is applied both to the binding and to all location sets before the
			// first capture.
			if (dataBinding != null)
				dataBinding.SelectByTime(startTime, false);

			// Select all sets by day
			foreach (BasicLocationSet blset in BasicLocationSet.All)
				blset.SetSelected(startTime);

			while (startTime < looper.DataEnd)
			{
				// Render all, wait on render again
				foreach (RenderSurface s in RenderSurfaces.ToArray())
				{
					if (s.engine == null || !s.control.IsVisible) continue;
					while (s.engine.CanvasInvalid)
						Thread.Sleep(1);
				}

				// Maybe another engine update here?
				Thread.Sleep(30);

				//Current time to name the file
				this.Dispatcher.Invoke(new Action(this.SaveNumberedScreenshot));

				// Set next stepsize
				startTime = startTime.AddSeconds(60);
				// The cursor moves only after the capture, so the first image shows DataStart.
				looper.SetCursorTime(startTime, false);
				this.Dispatcher.Invoke(new Action(this.UpdateLooperControls));

				// Select all sets by day
				foreach (BasicLocationSet blset in BasicLocationSet.All)
					blset.SetSelected(startTime);

				ScreenshotSequence++;
			}
		}
		/// <summary>
		/// Saves one PNG for each entry in Renderer.LMAFlashTimes, treating each entry as seconds
		/// since the Unix epoch. It does nothing if the list is null.
		/// </summary>
		private void LMAScreenshotLoopExporter()
		{
			if (Renderer.LMAFlashTimes == null)
				return;

			// Reset sequence
			ScreenshotSequence = 1;
			if (GURU2.Data.DataManager.GetSelectedDataBinding() == null) return;
			GURU2.Data.DataManager.GetSelectedDataBinding().SelectFirstByLevel();

			// Await all engines
			foreach (RenderSurface s in RenderSurfaces.ToArray())
			{
				if (s.engine == null || !s.control.IsVisible) continue;
				while (s.engine.CanvasInvalid)
					Thread.Sleep(1);
			}

			// Get the selected data looper
			var looper = GURU2.Data.DataManager.GetSelectedDataBinding().DataLooper;
			var startTime = looper.DataStart;

			// Capture each flash time
			foreach (var t in Renderer.LMAFlashTimes)
			{
				var time = new DateTime(1970, 1, 1).AddSeconds(t);
				looper.SetCursorTime(time, false);
				this.Dispatcher.Invoke(new Action(this.UpdateLooperControls));

				// Wait for all surfaces
				foreach (RenderSurface s in RenderSurfaces.ToArray())
				{
					if (s.engine == null || !s.control.IsVisible) continue;
					// These waits poll every 100 ms instead of 1 ms.
					while (s.engine.CanvasInvalid)
						Thread.Sleep(100);
				}

				// Maybe another engine update here?
				Thread.Sleep(100);
				// The sequence number is set to the flash time itself, so files are named by flash
				// time rather than by a count.
				ScreenshotSequence = t;

				// Capture
				this.Dispatcher.Invoke(new Action(this.SaveNumberedScreenshot));
			}
		}
		/// <summary>
		/// Steps the cursor through the positions of the first KAKOverlay found and saves one PNG
		/// per position. Only positions that fall strictly inside the selected data series' time
		/// span are saved.
		/// </summary>
		private void TrackScreenshotExporter()
		{
			// Reset sequence
			ScreenshotSequence = 1;
			if (GURU2.Data.DataManager.GetSelectedDataBinding() == null) return;

			var overlays = OverlayManager.TestOverlays.Where(x => x is KAKOverlay).ToArray();
			if (overlays.Count() == 0) return;

			var track = OverlayManager.TestOverlays.Where(x => x is KAKOverlay).Select(x => x as KAKOverlay).ToArray()[0];

			//
			// First, move the cursor to the beginning for initial rendering
			//

			// Get the selected data looper
			var dataBinding = GURU2.Data.DataManager.GetSelectedDataBinding();
			var looper = dataBinding.DataLooper;

			// Set looper to beginning (of track)
			var epoch = new DateTime(1970, 1, 1);
			// Position times are read as seconds since the Unix epoch. The first position is shown
			// before the engines are awaited, so rendering starts from the track's beginning.
			looper.SetCursorTime(epoch.AddSeconds(track.positions[0].Time), false);

			// Await all engines
			foreach (RenderSurface s in RenderSurfaces.ToArray())
			{
				if (s.engine == null || !s.control.IsVisible) continue;
				while (s.engine.CanvasInvalid)
					Thread.Sleep(1);
			}

			//
			// Second, identify & control the timings
			//

			var first = dataBinding.GetDataSeries().Datasets.First().GetStartTime();
			var last = dataBinding.GetDataSeries().Datasets.Last().GetEndTime();

			// Prepare first index
			var firstIndex = 0;
			// If no position falls inside the span, the defaults mean the whole track is walked.
			var lastIndex = track.positions.Length - 1;

			// Find track indices within the data series
			for (int p = 0; p < track.positions.Length; p++)
			{
				// Derive time
				if (track.positions[p].Time == 0)
					continue;

				// Track data series boundaries
				var dt = epoch.AddSeconds(track.positions[p].Time);
				// firstIndex becomes the last position before the data start, and lastIndex the
				// last position at or before the data end. For example, with times 5, 10, 20, 30
				// and a span from 12 to 25, the walk covers indexes 1 to 2. Positions with a zero
				// time are ignored in this search.
				if (dt < first)
					firstIndex = p;
				if (dt <= last)
					lastIndex = p;
			}

			// Time-sync motion to data
			for (int p = firstIndex; p <= lastIndex; p++)
			{
				// Derive time
				var dt = epoch.AddSeconds(track.positions[p].Time);

				// Select the looper time
				looper.SetCursorTime(dt, false);
				this.Dispatcher.Invoke(new Action(this.UpdateLooperControls));

				// Wait for all surfaces
				foreach (RenderSurface s in RenderSurfaces.ToArray())
				{
					if (s.engine == null || !s.control.IsVisible) continue;
					while (s.engine.CanvasInvalid)
						Thread.Sleep(1);
				}

				// Maybe another engine update here? depends on freq
				Thread.Sleep(30);

				// Capture strictly between boundaries
				if (dt > first && dt < last)
				{
					// Save
					this.Dispatcher.Invoke(new Action(this.SaveNumberedScreenshot));
				}

				// The sequence grows even when a position is not saved, so file numbers can have
				// gaps.
				ScreenshotSequence++;
			}
		}
	}
}
