/*
 * Implements a WPF console window that takes typed text commands, sends them to many parts of the
 * application, and shows coloured log output. Keystrokes in the input box feed a history list and,
 * on Return, ProcessCommand, which splits the text and switches on its lowercased first word. Most
 * branches check the argument count with ValidateCommand, parse numbers, and then call static
 * managers or the main window. All output goes through Print, which wraps the text in a
 * ConsoleEntry and posts it to the window's dispatcher, so DelegatedPrint appends it to the
 * RichTextBox on the UI thread and trims the oldest blocks once a line limit is passed. Closing is
 * turned into hiding unless ForceClose is set, and hiding also stops the DisplayQueueProcessor
 * loop through the shared ThreadKill flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;
using GURU.Core.Threading;
using System.Collections.Concurrent;
using GURU2.Rendering;
using GURU.Core.Data.Georeference;
using GURU2.Events;
using GURU2.Data;
using Gavaghan.Geodesy;
using GURU2.GIS;
using GURU.Core.ALPACAS;
using GURU2.Processing;
using GURU2.Data.DataSources;
using System.Windows.Controls;
using GURU2.Rendering.Viewports;
using GURU.Core;
using GURU2.Utilities;
using GURU2.Tools;
using GURU2.GIS.Projections;
using System.IO;
using SlimDX.Direct3D11;
using GURU2.Events.Tasks;
using System.Text;
using System.Drawing.Drawing2D;

namespace GURU2
{
    public partial class ConsoleWindow : Window
    {
		/// <summary>
		/// When false, Window_Closing cancels the close and hides the window instead; setting it to
		/// true lets a real close go through.
		/// </summary>
		public bool ForceClose = false;
		/// <summary>
		/// Every command entered with Return, in order, including empty or repeated ones; the Up
		/// and Down keys browse it.
		/// </summary>
		private List<string> CommandQueue = new List<string>();
		/// <summary>
		/// Position in CommandQueue shown in the input box; -1 means the user has not started
		/// browsing since the last command was entered.
		/// </summary>
		private int CommandQueueIndex = -1;
		/// <summary>
		/// Limit on printed entries kept in the output document; ConstrainTextRange trims
		/// CurrentLines back to this.
		/// </summary>
		private int MaxLines = 300;
		/// <summary>
		/// Count of entries written by DelegatedPrint, decremented as ConstrainTextRange removes
		/// blocks.
		/// </summary>
		private int CurrentLines = 0;
		/// <summary>
		/// Held in a reference wrapper so the thread running DisplayQueueProcessor and the UI
		/// thread closing the window see the same flag; setting Value to true ends that loop.
		/// </summary>
		private Wrapper<bool> ThreadKill = new Wrapper<bool>() { Value = false };
        /// <summary>
        /// Thread-safe buffer that DisplayQueueProcessor drains and forwards to ThreadsafePrint.
        /// </summary>
        private ConcurrentQueue<ConsoleEntry> MessageQueue = new ConcurrentQueue<ConsoleEntry>();

        public ConsoleWindow()
        {
            InitializeComponent();
        }

        public void Initialize()
        {
        }

        /// <summary>
        /// Handles history browsing and command submission before the text box processes the key.
        /// e.Handled is never set, so the text box still receives every key, including the ones
        /// handled here.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Arrow keys navigate the command history queue...
            if (e.Key == Key.Up)
            {
                // With an empty history both arrow keys do nothing.
                if (CommandQueue.Count > 0)
                {
                    // The first Up after a command is entered jumps to the newest entry, and later
                    // presses walk back and stop at index 0. With three entries, pressing Up four
                    // times shows indices 2, 1, 0, 0.
                    if (CommandQueueIndex == -1)
                    {
                        CommandQueueIndex = CommandQueue.Count - 1;
                    }
                    else if (CommandQueueIndex > 0)
                    {
                        CommandQueueIndex--;
                    }

                    // The caret moves to the end so the recalled command can be edited or extended
                    // at once.
                    InputTextbox.Text = CommandQueue[CommandQueueIndex];
                    InputTextbox.CaretIndex = InputTextbox.Text.Length;
                }
            }
            else if (e.Key == Key.Down)
            {
                // On the first press Down behaves like Up and shows the newest entry. After that
                // it walks forward and stops at the last index, without wrapping or clearing the
                // box.
                if (CommandQueue.Count > 0)
                {
                    if (CommandQueueIndex == -1)
                    {
                        CommandQueueIndex = CommandQueue.Count - 1;
                    }
                    else if (CommandQueueIndex < CommandQueue.Count - 1)
                    {
                        CommandQueueIndex++;
                    }

                    InputTextbox.Text = CommandQueue[CommandQueueIndex];
                    InputTextbox.CaretIndex = InputTextbox.Text.Length;
                }
            }
            // Handle the command...
            else if (e.Key == Key.Return)
            {
                string command = InputTextbox.Text;
                InputTextbox.Text = "";
				// Entries are appended without filtering, so blank lines and repeats also become
				// history entries.
				CommandQueue.Add(command);
				// Resetting to -1 makes the next Up or Down start again from the newest entry.
				CommandQueueIndex = -1;
                ProcessCommand(command);
            }
        }

		/// <summary>
		/// Intercepts the window close. Unless ForceClose is set, the close is cancelled, the
		/// window is hidden, the main window is notified, and ThreadKill is raised so any running
		/// DisplayQueueProcessor loop exits.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (!ForceClose)
			{
				ThreadKill.Value = true;
				e.Cancel = true;
				this.Hide();
				Program.winMain.ConsoleHidden();
			}
		}

		/// <summary>
		/// Checks that exactly args tokens follow the command word and returns an error message, or
		/// null when the count matches. For "rhi 35.2 -97.4" the array has 3 elements, and 3 - 1 =
		/// 2, so an args of 2 returns null while an args of 1 returns "Too many arguments.". A
		/// subcommand word such as the "trak-archive" in "alpacas trak-archive" counts as an
		/// argument too.
		/// </summary>
		private string ValidateCommand(string[] cmdSegs, int args)
		{
			if (cmdSegs.Length - 1 < args) return "Not enough arguments.";
			if (cmdSegs.Length - 1 > args) return "Too many arguments.";
			return null;
		}

        /// <summary>
        /// Parses one command line and runs the matching action; an unknown first word prints
        /// "Command not recognized.". Most cases echo the command first, validate the argument
        /// count, and then wrap parsing and the action in a try block that either swallows
        /// exceptions or prints their message.
        /// </summary>
        public void ProcessCommand(string cmd)
        {
            // Tabs become spaces so the space-only split below treats them as separators too.
            cmd = cmd.Replace('\t', ' ');
            // cmdNA is the lowercased token list used for matching and numeric parsing. cmdSegs
            // keeps the original case and is used wherever tags, product names, palette names or
            // folder names must keep it. Both come from the same split, so their indices line up.
            string[] cmdNA = cmd.ToLower().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			string[] cmdSegs = cmd.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			// Blank or whitespace-only input does nothing and prints nothing.
			if (cmdNA.Length == 0) return;
			string requestValidationError = null;

			// Each case handles its own echo and validation; requestValidationError is reused
			// between the cases.
			switch (cmdNA[0])
			{
                // Takes one integer argument, and -1 picks the first data series. A SweepQCTask is
                // built for the series and registered with the application's event dispatcher as a
                // listener for SweepLoaded events.
                case "eventtest":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 1);
					if (requestValidationError != null) { Print(System.Drawing.Color.OrangeRed, "GURU2", requestValidationError); break; }
					try
					{
						int sweepNum = Convert.ToInt32(cmdNA[1]);
						DataSeries series = null;
						var dataSeriesList = DataManager.GetAllSeries();
						if (sweepNum == -1) { series = dataSeriesList[0]; }

						SweepQCTask sqct = new SweepQCTask(series);
						GURU2.Events.Dispatcher.RegisterListener(new Listener(EventType.SweepLoaded, sqct));
					}
					catch (Exception ex)
					{
						CommandPrint("    " + ex.Message);
					}
					break;

				case "crash":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					Sweep crashSweep = null;
					crashSweep.GetCloseRay(0d, 1d);
					break;

				// Prints each thread description from ThreadManager as its own line under the
				// GURU2 source tag.
				case "listthreads":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { Print(System.Drawing.Color.OrangeRed, "GURU2", requestValidationError); break; }
					string[] threads = ThreadManager.GetThreadList();
					foreach (var s in threads)
					{
						Print(System.Drawing.Color.OrangeRed, "GURU2", s);
					}
                    break;

                // Asks ThreadManager to terminate the thread with the given integer id; a
                // non-numeric id is swallowed without any message.
                case "killthread":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 1);
					if (requestValidationError != null) { Print(System.Drawing.Color.OrangeRed, "GURU2", requestValidationError); break; }
					try { ThreadManager.RequestTerminateThread(Convert.ToInt32(cmdNA[1])); } catch { }
					break;

				// Passes two integer arguments to the main window's multi-RHI extraction; parse
				// failures are swallowed without a message.
				case "multi_rhi":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 2);
					if (requestValidationError != null) { Print(System.Drawing.Color.OrangeRed, "GURU2", requestValidationError); break; }
					try
					{
						int halfSQ = Convert.ToInt32(cmdNA[1]);
						int halfEQ = Convert.ToInt32(cmdNA[2]);
						Program.winMain.ExtractMultiRHIConsole(halfSQ, halfEQ);
					}
					catch { }
                    break;

				// Parses latitude and longitude with InvariantCulture, so a period is the decimal
				// separator whatever the user's locale, and then asks the main window to extract
				// an RHI at that point.
				case "rhi":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 2);
					if (requestValidationError != null) { Print(System.Drawing.Color.OrangeRed, "GURU2", requestValidationError); break; }
					try
					{
						double lat = Convert.ToDouble(cmdNA[1], CultureInfo.InvariantCulture);
						double lon = Convert.ToDouble(cmdNA[2], CultureInfo.InvariantCulture);
						Program.winMain.ExtractRHIConsole(lat, lon);
					}
					catch { }
                    break;

				case "event":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					break;

				// Round-trips a fixed point through a transverse Mercator projection on the WGS84
				// ellipsoid, centred on -95 degrees. It prints the starting, projected and
				// recovered coordinates, so the output shows how closely Inverse undoes Forward.
				case "utmtest":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { Print(System.Drawing.Color.OrangeRed, "GURU2", requestValidationError); break; }
					double centralMeridian = -95.0;
					Ellipsoid ell = Ellipsoid.WGS84;
					TransverseMercator proj = new TransverseMercator(centralMeridian, ell.SemiMajorAxis, ell.SemiMinorAxis);
					double sLat;
					double sLon;

					// Starting Lat-Lon
					sLat = 41.0481346;
					// Evaluates to -(180 - 78.0541285) = -101.9458715 degrees.
					sLon = -(180 - 78.0541285);
					Print(System.Drawing.Color.Orange, "UTMTest", "Begin LL: " + sLat + " " + sLon);
					// Forward is called with longitude first. The final print lists pos2[1] before
					// pos2[0] so that it matches the latitude-then-longitude order of the first
					// line.
					double[] pos = proj.Forward(sLon, sLat);
					Print(System.Drawing.Color.Orange, "UTMTest", "UTM: " + pos[0] + " " + pos[1]);

					double[] pos2 = proj.Inverse(pos[0], pos[1]);
					Print(System.Drawing.Color.Orange, "UTMTest", "Final LL: " + pos2[1] + " " + pos2[0]);
                    break;

				// Subcommands for the ALPACAS client. Argument counts include the subcommand word,
				// so "alpacas trak-archive 10 20" is validated against 3. A missing subcommand, a
				// wrong count or an unknown subcommand ends the case without a message.
				case "alpacas":
					CommandPrint(" > " + cmd);
					if (cmdNA.Length < 2) break;
					switch (cmdNA[1])
					{
						case "trak-archive":
							if (ValidateCommand(cmdNA, 3) != null) { break; }
							uint trakSqLo = Convert.ToUInt32(cmdNA[2]);
							uint trakSqHi = Convert.ToUInt32(cmdNA[3]);
							// An archive request is sent only while the client is authenticated;
							// otherwise the command has no effect and prints nothing.
							if (Client.Authenticated) { Client.GetTrackingArchive(trakSqLo, trakSqHi); }
							break;
						case "chat-archive":
							if (ValidateCommand(cmdNA, 3) != null) { break; }
							uint chatSqLo = Convert.ToUInt32(cmdNA[2]);
							uint chatSqHi = Convert.ToUInt32(cmdNA[3]);
							if (Client.Authenticated) { Client.GetChatArchive(chatSqLo, chatSqHi); }
							break;
						case "trak-reset":
							if (ValidateCommand(cmdNA, 1) != null) { break; }
							// Copies the active trackers' values into a list and then sets each
							// filter's LastSequenceNumber to 0.
							var trakrFilters = Client.ActiveTrackers.Values.ToList();
							foreach (var filter in trakrFilters)
							{
								filter.LastSequenceNumber = 0;
							}
							break;
						case "chat-reset":
							if (ValidateCommand(cmdNA, 1) != null) { break; }
							// Zeroes the chat message counter and both ACK sequence counters
							// together.
							Client.ChatMessageSeqn = 0;
							Client.ACKRequestSeqn = 0;
							Client.ACKResponseSeqn = 0;
							break;
						case "ignore-depl":
							if (ValidateCommand(cmdNA, 1) != null) { break; }
							// The formula x = -x + 1 maps 0 to 1 and 1 to 0, so repeating the
							// command toggles the flag; the four commands below use the same
							// formula.
							App.ALPACAS_IgnoreElementDeploy = -App.ALPACAS_IgnoreElementDeploy + 1;
							break;
						case "ignore-rdrm":
							if (ValidateCommand(cmdNA, 1) != null) { break; }
							App.ALPACAS_IgnoreRadarRemove = -App.ALPACAS_IgnoreRadarRemove + 1;
							break;
						case "ignore-dprm":
							if (ValidateCommand(cmdNA, 1) != null) { break; }
							App.ALPACAS_IgnorePodRemove = -App.ALPACAS_IgnorePodRemove + 1;
							break;
						case "ignore-mnrm":
							if (ValidateCommand(cmdNA, 1) != null) { break; }
							App.ALPACAS_IgnoreMesonetRemove = -App.ALPACAS_IgnoreMesonetRemove + 1;
							break;
						case "ignore-nmrm":
							if (ValidateCommand(cmdNA, 1) != null) { break; }
							App.ALPACAS_IgnoreNonmesonetRemove = -App.ALPACAS_IgnoreNonmesonetRemove + 1;
							break;
						default:
							break;
					}
                    break;

				// With no arguments, prints the current UTC time as whole seconds since
				// 1970-01-01. With six integers (year, month, day, hour, minute, second), prints
				// that moment the same way; for example "time 1970 1 2 0 0 0" prints 86400.
				case "time":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError == null)
					{
						// Subtracting DateTime values ignores their Kind, so this measures
						// UtcNow's clock value from midnight at the start of 1970.
						double epoch = (System.DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalSeconds;
						CommandPrint(epoch.ToString("0"));
						break;
					}

					// Any count other than 0 or 6 is reported as a mismatch against 6.
					requestValidationError = ValidateCommand(cmdNA, 6);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }

					try
					{
					int year = Convert.ToInt32(cmdNA[1]);
					int month = Convert.ToInt32(cmdNA[2]);
					int day = Convert.ToInt32(cmdNA[3]);
					int hour = Convert.ToInt32(cmdNA[4]);
					int minute = Convert.ToInt32(cmdNA[5]);
					int second = Convert.ToInt32(cmdNA[6]);

					// Years before 1970 end the case with no output. Impossible dates such as
					// month 13 throw from the DateTime constructor, and the handler below prints
					// the exception's message.
					if (year < 1970) break;
					double epochOfDay = (new System.DateTime(year, month, day, hour, minute, second) - new System.DateTime(1970, 1, 1)).TotalSeconds;
					CommandPrint(epochOfDay.ToString("0"));
					}
					catch (Exception ex)
					{
						CommandPrint("    " + ex.Message);
					}
					break;

				// Lists every data series as "sequence: name [tag]".
				case "ds":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError == null)
					{ foreach (var series in DataManager.GetAllSeries()) { CommandPrint(series.SequenceNumber + ": " + series.Name + " [" + series.Tag + "]"); } }
					else { CommandPrint(requestValidationError); }
					break;

				// Sets a series' tag by sequence number. The tag is read from cmdSegs, so its case
				// is kept. The tag is changed, echoed and the mosaic options refreshed only when
				// exactly one series has that number; no match, or more than one, does nothing.
				case "ds-tag":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 2);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						int SequenceNumber = Convert.ToInt32(cmdNA[1]);
						string tag = cmdSegs[2];
						List<DataSeries> dsList = DataManager.GetAllSeries().Where(x => x.SequenceNumber == SequenceNumber).ToList();
						if (dsList.Count == 1)
						{
							dsList[0].Tag = tag;
							CommandPrint(dsList[0].SequenceNumber + ": " + dsList[0].Name + " [" + dsList[0].Tag + "]");
							DataManager.TEMPORARY_PERiLS_UpdateMosaicOptions();
						}
					}
					catch { }
					break;

				// Rotates every GeoPPI layer in the selected dataset layer group by the given
				// angle and then re-renders all surfaces. With no selected binding, only the
				// re-render happens.
				case "rotate":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 1);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						double angle = Convert.ToDouble(cmdNA[1], CultureInfo.InvariantCulture);
						if (DataManager.GetSelectedDataBinding() != null)
						{
							foreach (var dl in DataManager.GetSelectedDataBinding().GetSelectedDatasetLayerGroup().GetAllLayers())
							{
								if (dl.Type == DatasetLayerType.GeoPPI)
								{
									((dl as GeoreferencedPPI)).Rotate(angle);
								}
							}
						}
						Renderer.RerenderAll();
					}
					catch { }
                    break;

				// Calls Invert on each GeoRHI layer in the selected layer group and then
				// re-renders.
				case "rhi-flip":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						if (DataManager.GetSelectedDataBinding() != null)
						{
							foreach (var dl in DataManager.GetSelectedDataBinding().GetSelectedDatasetLayerGroup().GetAllLayers())
							{
								if (dl.Type == DatasetLayerType.GeoRHI)
								{
									((dl as RHI)).Invert();
								}
							}
						}
						Renderer.RerenderAll();
					}
					catch { }
                    break;

				// Starts MergeTIGERRoads on a managed background thread for a fixed folder,
				// passing a new stop wrapper by ref.
				case "shp-test":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						Wrapper<bool> wrap = new Wrapper<bool>();
						ThreadManager.LaunchThread(Geographer.MergeTIGERRoads, @"C:\Users\pelbelix\Documents\TIGER Roads\Colorado\", ref wrap, "TIGER merge", ThreadPriority.Normal);
					}
					catch { }
                    break;

				// Clears any subdomain and opens the latitude and longitude bounds to plus and
				// minus infinity, so no road is filtered out by position. It then merges roads
				// from the folder named by the single argument under a fixed root; that name comes
				// from cmdNA, so it is lowercased.
				case "tiger-merge-all":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 1);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						// The bounds are reset here because they are shared static settings that
						// an earlier tiger-merge-sub may have narrowed.
						Geographer.Subdomain = null;
						Geographer.MinLat = double.NegativeInfinity;
						Geographer.MinLon = double.NegativeInfinity;
						Geographer.MaxLat = double.PositiveInfinity;
						Geographer.MaxLon = double.PositiveInfinity;

						Wrapper<bool> wrap = new Wrapper<bool>();
						ThreadManager.LaunchThread(Geographer.MergeTIGERRoads, @"C:\Users\pelbelix\Documents\TIGER Roads\" + cmdNA[1] + @"\", ref wrap, "TIGER merge", ThreadPriority.Normal);
					}
					catch { }
                    break;

				// Takes a folder, a subdomain and four bounds in the order minLat, minLon, maxLat,
				// maxLon, where "*" leaves that side unbounded. For "tiger-merge-sub Texas Travis
				// 30 * 31 *" latitude is limited to 30 to 31 and longitude is not limited. The
				// folder and subdomain come from cmdSegs and keep their case.
				case "tiger-merge-sub":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 6);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						Geographer.Subdomain = cmdSegs[2];
						// Every bound is reset to infinity first, so a "*" never leaves a value
						// from an earlier run in place.
						Geographer.MinLat = double.NegativeInfinity;
						Geographer.MinLon = double.NegativeInfinity;
						Geographer.MaxLat = double.PositiveInfinity;
						Geographer.MaxLon = double.PositiveInfinity;
						if (cmdNA[3] != "*") { Geographer.MinLat = Convert.ToDouble(cmdNA[3], CultureInfo.InvariantCulture); }
						if (cmdNA[4] != "*") { Geographer.MinLon = Convert.ToDouble(cmdNA[4], CultureInfo.InvariantCulture); }
						if (cmdNA[5] != "*") { Geographer.MaxLat = Convert.ToDouble(cmdNA[5], CultureInfo.InvariantCulture); }
						if (cmdNA[6] != "*") { Geographer.MaxLon = Convert.ToDouble(cmdNA[6], CultureInfo.InvariantCulture); }

						Wrapper<bool> wrap = new Wrapper<bool>();
						ThreadManager.LaunchThread(Geographer.MergeTIGERRoads, @"C:\Users\pelbelix\Documents\TIGER Roads\" + cmdSegs[1] + @"\", ref wrap, "TIGER merge", ThreadPriority.Normal);
					}
					catch { }
                    break;

				// Runs the LSR ZIP processor on a fixed test archive in the "Test" application
				// folder.
				case "lsr-test":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try { LSRMonitor.ProcessZIP(GURU2.Utilities.ApplicationData.Folders["Test"] + "lsr_24hour.zip"); }
					catch { }
                    break;

				// Parses one float with InvariantCulture and prints it as the source label beside
				// the original command text.
				case "str_test":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 1);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						float strValue = Convert.ToSingle(cmdNA[1], CultureInfo.InvariantCulture);
						Program.Print(System.Drawing.Color.White, strValue.ToString(), cmd);
					}
					catch { }
					break;

				// Asks OpenStreetMap to save its lookup texture; errors are swallowed.
				case "osm-save":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try { OpenStreetMap.SaveLookupTexture(); }
					catch { }
					break;

				// Works like lsr-test but runs the warning monitor on its own test archive.
				case "ww-test":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try { WarningMonitor.ProcessZIP(GURU2.Utilities.ApplicationData.Folders["Test"] + "current_ww.zip"); }
					catch { }
                    break;

				// Subcommands for LoopMovement: enable, disable, set-mode linear|spline, add-point
				// and clear-points. Unknown words do nothing.
				case "loop-motion":
					CommandPrint(" > " + cmd);
					if (cmdNA.Length < 2) { break; }
					switch (cmdNA[1])
					{
						case "enable":
							LoopMovement.Enable();
							break;
						case "disable":
							LoopMovement.Disable();
							break;
						case "set-mode":
							// Requires exactly "set-mode" plus one mode word; any other mode word
							// leaves the mode unchanged.
							if (ValidateCommand(cmdNA, 2) != null) break;
							switch (cmdNA[2])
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
							// add-point takes Unix seconds, latitude, longitude and altitude. The
							// seconds are added to 1970-01-01, so 86400 gives 1970-01-02 00:00.
							if (ValidateCommand(cmdNA, 5) != null) break;
							uint unixSec = Convert.ToUInt32(cmdNA[2]);
							System.DateTime pointTime = new DateTime(1970, 1, 1);
							pointTime = pointTime.AddSeconds(unixSec);

							double lat = Convert.ToDouble(cmdNA[3]);
							double lon = Convert.ToDouble(cmdNA[4]);
							double alt = Convert.ToDouble(cmdNA[5]);

							LoopMovement.AddControlPoint(new LoopControlPoint(pointTime, lat, lon, alt));
							break;
						case "clear-points":
							LoopMovement.ClearControlPoints();
							break;
						default:
							break;
					}
                    break;

				// Configures MRMSArchiver with a product, level, time delta and limit, then starts
				// its Run method on a managed thread. Product and level come from cmdSegs and keep
				// their case. Setup is called before the thread starts, because Run takes no
				// arguments.
				case "mrms-archive":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 4);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try {
						string product = cmdSegs[1];
						string level = cmdSegs[2];
						uint timeDelta = Convert.ToUInt32(cmdSegs[3]);
						uint limit = Convert.ToUInt32(cmdSegs[4]);

						MRMSArchiver.Setup(product, level, timeDelta, limit);

						ThreadStart ts = new ThreadStart(MRMSArchiver.Run);
						Wrapper<bool> stopper = new Wrapper<bool>();
						ThreadManager.LaunchThread(ts, ref stopper, "MRMS Archiver", ThreadPriority.Normal);
					}
					catch { }
                    break;

				// Drives the annotation tool with the subcommands clear, iconlabel-update, or icon
				// followed by eight values. The tool instance is fetched before the subcommand is
				// checked.
				case "annotate":
					CommandPrint(" > " + cmd);
					if (cmdNA.Length < 2) { break; }
					AnnotationTool annTool = (AnnotationTool.Get() as AnnotationTool);
					switch (cmdNA[1])
					{
						case "clear":
							if (ValidateCommand(cmdNA, 1) != null) { break; }
							annTool.Clear();
							break;
						case "iconlabel-update":
							if (ValidateCommand(cmdNA, 1) != null) { break; }
							annTool.BeginIconLabelUpdate();
							break;
						case "icon":
							if (ValidateCommand(cmdNA, 9) != null) { break; }
							try
							{
								// The array's first element comes from the third token and its
								// second from the second, so the two coordinate tokens are stored
								// in the opposite order to how they are typed.
								double[] latLon = { Convert.ToDouble(cmdNA[3]), Convert.ToDouble(cmdNA[2]) };
								// The label comes from cmdNA, so it is lowercased and cannot
								// contain spaces.
								string label = cmdNA[4];
								float colorR = Convert.ToSingle(cmdNA[5]);
								float colorG = Convert.ToSingle(cmdNA[6]);
								float colorB = Convert.ToSingle(cmdNA[7]);
								float buttWidth = Convert.ToSingle(cmdNA[8]);
								float buttHeight = Convert.ToSingle(cmdNA[9]);
								annTool.AddIcon(latLon, label, colorR, colorG, colorB, buttWidth, buttHeight);
							}
							catch { }
							break;
						default:
							break;
					}
                    break;

				// Takes twelve values: a product, three colour components, a palette name, north,
				// south, east and west scale values, a buffer, a spacing and an overall scale.
				// They are passed to PrintMaker.Launch along with the selected layer for that
				// product. The product and palette names keep their case through cmdSegs.
				case "makeprint":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 12);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						string product = cmdSegs[1];

						int mcR = Convert.ToInt32(cmdNA[2]);
						int mcG = Convert.ToInt32(cmdNA[3]);
						int mcB = Convert.ToInt32(cmdNA[4]);

						string paletteName = cmdSegs[5];
						ColorPalette palette = ColorPaletteManager.Palettes[paletteName];

						double scaleNorth = Convert.ToDouble(cmdNA[6]);
						double scaleSouth = Convert.ToDouble(cmdNA[7]);
						double scaleEast = Convert.ToDouble(cmdNA[8]);
						double scaleWest = Convert.ToDouble(cmdNA[9]);

						int buffer = Convert.ToInt32(cmdNA[10]);
						int spacing = Convert.ToInt32(cmdNA[11]);

						double scale = Convert.ToDouble(cmdNA[12]);

						PrintMaker.Launch(DataManager.GetSelectedDataBinding().GetSelectedDatasetLayer(product) as GeoreferencedPPI, product, System.Drawing.Color.FromArgb(mcR, mcG, mcB), palette, scaleNorth, scaleSouth, scaleEast, scaleWest, buffer, spacing, scale);
					}
					catch { }
					break;

				// Works like makeprint but takes a second product name and a palette name as
				// strings, eight edge scale and offset values, a buffer, a spacing and a scale,
				// fourteen values in all, and passes them to PrintMaker.LaunchRGB.
				case "makeprintrgb":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 14);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						string product = cmdSegs[1];
						string productTRUTH = cmdSegs[2];
						string paletteName = cmdSegs[3];

						double scaleNorth = Convert.ToDouble(cmdNA[4]);
						double scaleSouth = Convert.ToDouble(cmdNA[5]);
						double scaleEast = Convert.ToDouble(cmdNA[6]);
						double scaleWest = Convert.ToDouble(cmdNA[7]);
						double offsetNorth = Convert.ToDouble(cmdNA[8]);
						double offsetSouth = Convert.ToDouble(cmdNA[9]);
						double offsetEast = Convert.ToDouble(cmdNA[10]);
						double offsetWest = Convert.ToDouble(cmdNA[11]);

						int buffer = Convert.ToInt32(cmdNA[12]);
						int spacing = Convert.ToInt32(cmdNA[13]);

						double scale = Convert.ToDouble(cmdNA[14]);

						PrintMaker.LaunchRGB(DataManager.GetSelectedDataBinding().GetSelectedDatasetLayer(product) as GeoreferencedPPI, product, productTRUTH, paletteName, scaleNorth, scaleSouth, scaleEast, scaleWest, offsetNorth, offsetSouth, offsetEast, offsetWest, buffer, spacing, scale);
					}
					catch { }
                    break;

				// Reloads placemark set 0 from the bundled uscities.csv with the flag set to true;
				// marz below does the same with false. The new set is installed before the old
				// set's label geometry is disposed, and all surfaces are then re-rendered.
				case "merz":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						string csvPath = GURU2.Utilities.ApplicationData.Folders["Executable"] + "Resources\\uscities.csv";
						PlacemarkSet oldP = Geographer.PlacemarkSets[0];
						Geographer.PlacemarkSets[0] = new PlacemarkSet(csvPath, true);
						oldP.LabelGeometry.Dispose();
						Renderer.RerenderAll();
					}
					catch { }
                    break;

				case "marz":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						string csvPath = GURU2.Utilities.ApplicationData.Folders["Executable"] + "Resources\\uscities.csv";
						PlacemarkSet oldP = Geographer.PlacemarkSets[0];
						Geographer.PlacemarkSets[0] = new PlacemarkSet(csvPath, false);
						oldP.LabelGeometry.Dispose();
						Renderer.RerenderAll();
					}
					catch { }
                    break;

				// Opens a modal DynamicPromptWindow with a text field, a dropdown of chat group
				// names and a file picker; ShowDialog blocks until the window closes.
				case "prompttest":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						List<PromptWindowInput> promptInputs = new List<PromptWindowInput>();
						promptInputs.Add(new PromptWindowInput("depl-name", "Deployment Name", PromptWindowInputType.Text, null));
						promptInputs.Add(new PromptWindowInput("grps", "Share to Group", PromptWindowInputType.Dropdown, Client.ChatGroupNames.ToArray()));
						promptInputs.Add(new PromptWindowInput("cal", "Input Calibration File", PromptWindowInputType.File, null));
						DynamicPromptWindow promptWindow = new DynamicPromptWindow("testwin", promptInputs);
						promptWindow.ShowDialog();
					}
					catch { }
					break;

				// Exports the selected sweep's product as a KML file of coloured gate polygons.
				// Validation here uses cmdSegs, and the product name keeps its case. If the
				// binding, layer group, layer or product code is missing, the method returns from
				// ProcessCommand with no output.
				case "kml":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdSegs, 1);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }

					try
					{
						string product = cmdSegs[1];

						if (DataManager.GetSelectedDataBinding() == null || DataManager.GetSelectedDataBinding().GetSelectedDatasetLayerGroup() == null) return;

						GeoreferencedPPI glyr = (DataManager.GetSelectedDataBinding().GetSelectedDatasetLayer(product) as GeoreferencedPPI);
						if (glyr == null) return;
						int prodCode = glyr.GetProductCode(product);
						if (prodCode == -1) return;

						StringBuilder sb = new StringBuilder();
						sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
						sb.AppendLine("<kml xmlns=\"http://www.opengis.net/kml/2.2\">");
						sb.AppendLine("\t<Folder>");
						sb.AppendLine("\t\t<name>Sweep</name>");

						// The first pass writes one Style per drawn gate, with the id
						// "r{ray}g{gate}". The second pass writes Placemarks whose styleUrl points
						// to those ids, so both passes must skip exactly the same gates.
						for (int r = 0; r < glyr.Rays.Count; r++)
						{
							// Only the first half of each ray's gates is exported.
							for (int g = 0; g < glyr.Rays[r].GateCount / 2; g++)
							{
								float val = glyr.Rays[r].Moments[prodCode][g];
								// Gates with no value (negative infinity or NaN) get neither a
								// style nor a polygon.
								if (float.IsNegativeInfinity(val) || float.IsNaN(val)) continue;

								// The gate's near edge lies half a gate before its range; gates
								// whose near edge falls before the radar are skipped.
								double gBgn = glyr.Rays[r].GetGateRange(g) - glyr.Rays[r].GateSize / 2;
								double gEnd = glyr.Rays[r].GetGateRange(g + 1);
								double distanceToFirstGate = glyr.Rays[r].GateSize / 2;

								if (gBgn < 0) continue;

								// The palette instance is looked up again for every gate. tScaler
								// and tOffset save the palette's own scaling so it can be put back
								// after the temporary change below.
								ColorPaletteInstance rg = ColorPaletteManager.Get(product);
								ColorPalette cp = rg.ColorPalette;
								double tScaler = cp.Scaler;
								double tOffset = cp.Offset;

								// Set native gradient scaling to ensure correct alignment when computing colors
								cp.Offset = rg.Offset;
								cp.Scaler = rg.Scaler;

								// Acquire color and revert back to non-native scaling for proper display
								System.Drawing.Color color = cp.GetColor(val);
								cp.Offset = tOffset;
								cp.Scaler = tScaler;

								sb.AppendLine("\t<Style id=\"r" + r + "g" + g + "\">");
								sb.AppendLine("\t\t<PolyStyle>");
								// KML colours are written as aabbggrr hex, with alpha first and
								// blue before red, so opaque pure red becomes FF0000FF.
								sb.AppendLine("\t\t\t<color>" + color.A.ToString("X2") + color.B.ToString("X2") + color.G.ToString("X2") + color.R.ToString("X2") + "</color>");
								sb.AppendLine("\t\t\t<colorMode>normal</colorMode>");
								sb.AppendLine("\t\t\t<fill>1</fill>");
								sb.AppendLine("\t\t\t<outline>0</outline>");
								sb.AppendLine("\t\t</PolyStyle>");
								sb.AppendLine("\t</Style>");
							}
						}
						for (int r = 0; r < glyr.Rays.Count; r++)
						{
							for (int g = 0; g < glyr.Rays[r].GateCount / 2; g++)
							{
								float val = glyr.Rays[r].Moments[prodCode][g];
								if (float.IsNegativeInfinity(val) || float.IsNaN(val)) continue;

								double gBgn = glyr.Rays[r].GetGateRange(g) - glyr.Rays[r].GateSize / 2;
								double gEnd = glyr.Rays[r].GetGateRange(g + 1) - glyr.Rays[r].GateSize / 2;
								double distanceToFirstGate = glyr.Rays[r].GateSize / 2;

								if (gBgn < 0) continue;

								sb.AppendLine("\t<Placemark>");
								sb.AppendLine("\t\t<name>r" + r + "g" + g + "</name>");
								sb.AppendLine("\t\t<styleUrl>#r" + r + "g" + g + "</styleUrl>");
								sb.AppendLine("\t\t<Polygon>");
								sb.AppendLine("\t\t\t<altitudeMode>absolute</altitudeMode>");
								sb.AppendLine("\t\t\t<outerBoundaryIs>");
								sb.AppendLine("\t\t\t\t<LinearRing>");
								sb.AppendLine("\t\t\t\t\t<coordinates>");

								// Finds the gate's four corners, the left and right beam edges at
								// the near and far ranges, each as a geographic position plus a
								// height above sea level.
								BeamGeometry bg1 = glyr.GeometryToTarget(glyr.Rays[r].LeftBound, glyr.Rays[r].Elevation, gBgn);
								BeamGeometry bg2 = glyr.GeometryToTarget(glyr.Rays[r].LeftBound, glyr.Rays[r].Elevation, gEnd);
								BeamGeometry bg3 = glyr.GeometryToTarget(glyr.Rays[r].RightBound, glyr.Rays[r].Elevation, gEnd);
								BeamGeometry bg4 = glyr.GeometryToTarget(glyr.Rays[r].RightBound, glyr.Rays[r].Elevation, gBgn);

								GlobalCoordinates c1 = bg1.FinalPosition;
								GlobalCoordinates c2 = bg2.FinalPosition;
								GlobalCoordinates c3 = bg3.FinalPosition;
								GlobalCoordinates c4 = bg4.FinalPosition;

								// The ring runs near-left, near-right, far-right, far-left and
								// then repeats the first point, because a KML LinearRing must be
								// closed. Each coordinate is longitude, latitude and altitude,
								// matching altitudeMode absolute.
								sb.AppendLine("\t\t\t\t\t\t" + c1.Longitude.Degrees + "," + c1.Latitude.Degrees + "," + bg1.BeamHeightASL);
								sb.AppendLine("\t\t\t\t\t\t" + c4.Longitude.Degrees + "," + c4.Latitude.Degrees + "," + bg4.BeamHeightASL);
								sb.AppendLine("\t\t\t\t\t\t" + c3.Longitude.Degrees + "," + c3.Latitude.Degrees + "," + bg3.BeamHeightASL);
								sb.AppendLine("\t\t\t\t\t\t" + c2.Longitude.Degrees + "," + c2.Latitude.Degrees + "," + bg2.BeamHeightASL);
								sb.AppendLine("\t\t\t\t\t\t" + c1.Longitude.Degrees + "," + c1.Latitude.Degrees + "," + bg1.BeamHeightASL);

								sb.AppendLine("\t\t\t\t\t</coordinates>");
								sb.AppendLine("\t\t\t\t</LinearRing>");
								sb.AppendLine("\t\t\t</outerBoundaryIs>");
								sb.AppendLine("\t\t</Polygon>");
								sb.AppendLine("\t</Placemark>");
							}
						}

						sb.AppendLine("\t\t</Folder>");
						sb.AppendLine("</kml>");

						string tPath = GURU2.Utilities.ApplicationData.Folders["Exports"];
						// The file name uses the current local tick count, so repeated exports get
						// different names unless two fall within the same tick.
						File.WriteAllText(tPath + "KML-" + DateTime.Now.Ticks + ".kml", sb.ToString());
					}
					catch (Exception ex)
					{
						// Unlike most cases, failures here print both the message and the stack
						// trace.
						CommandPrint(" > " + ex.Message + "\n\n" + ex.StackTrace);
					}
                    break;

				case "post":
					break;

				case "nmea":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					// Starts the NMEA reader on the endpoint parsed from the configured NMEA host
					// string.
					GURU.Core.Data.Georeference.NMEA.Begin(IPEndPoint.Parse(Hosts.NMEA));
					break;

				case "dorade-rtfg":
					CommandPrint(" > " + cmd);
					// With no argument, resets DORADESweep.RTFG_adjust to 0. With one number it
					// sets the value, and a wrong count or bad number leaves it unchanged.
					if (cmdNA.Length == 1) { DORADESweep.RTFG_adjust = 0; break; }

					requestValidationError = ValidateCommand(cmdNA, 1);
					if (requestValidationError != null) break;
					try { DORADESweep.RTFG_adjust = Convert.ToDouble(cmdNA[1], CultureInfo.InvariantCulture); } catch { }
					break;

				case "dorade-filter":
					CommandPrint(" > " + cmd);
					// With no argument, sets the DORADE parameter filter to null. Otherwise it
					// builds a new list from the tokens in cmdSegs, keeping their case.
					if (cmdNA.Length == 1) { DORADESweep.paramsToLoad = null; break; }

					try
					{
						DORADESweep.paramsToLoad = new List<string>();
						for (int i = 0; i < cmdSegs.Length; i++) DORADESweep.paramsToLoad.Add(cmdSegs[i]);
					}
					catch { }
					break;

				case "dorade-rotate":
					CommandPrint(" > " + cmd);
					// With no argument, zeroes the heading that DORADESweep uses; otherwise sets
					// it from the one number given.
					if (cmdNA.Length == 1) { DORADESweep.truckHeading = 0; break; }

					requestValidationError = ValidateCommand(cmdNA, 1);
					if (requestValidationError != null) break;
					try { DORADESweep.truckHeading = Convert.ToDouble(cmdNA[1], CultureInfo.InvariantCulture); } catch { }
					break;

				case "dorade-geolocate":
					CommandPrint(" > " + cmd);
					// With no argument, sets both truck coordinates to -999. With two numbers it
					// stores them as latitude and longitude.
					if (cmdNA.Length == 1) { DORADESweep.truckLatitude = -999; DORADESweep.truckLongitude = -999; break; }

					requestValidationError = ValidateCommand(cmdNA, 2);
					if (requestValidationError != null) break;
					try
					{
						double lat = Convert.ToDouble(cmdNA[1], CultureInfo.InvariantCulture);
						double lon = Convert.ToDouble(cmdNA[2], CultureInfo.InvariantCulture);

						DORADESweep.truckLatitude = lat;
						DORADESweep.truckLongitude = lon;
					}
					catch { }
					break;

				// With no argument, clears all renames; with two names, adds a rename from the
				// first to the second. The names keep their case, and a name already mapped keeps
				// its first target because later duplicates are ignored.
				case "dorade-remap":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError == null) { DORADESweep.paramRename = null; break; }

					requestValidationError = ValidateCommand(cmdNA, 2);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }

					string remapFrom = cmdSegs[1];
					string remapTo = cmdSegs[2];
					if (DORADESweep.paramRename == null) DORADESweep.paramRename = new Dictionary<string, string>();
					if (!DORADESweep.paramRename.ContainsKey(remapFrom)) DORADESweep.paramRename.Add(remapFrom, remapTo);
					break;

				// Accepts two or three arguments, and the optional start time defaults to 0.
				// Toggle returns whether the overlay is now on, so running the same command twice
				// turns it off again.
				case "poly4d-test":
					CommandPrint(" > " + cmd);
					if (cmdNA.Length != 3 && cmdNA.Length != 4)
					{
						CommandPrint("Usage: poly4d-test LAT LON [START-UNIX-TIME]");
						break;
					}
					try
					{
						double tlat = double.Parse(cmdNA[1], CultureInfo.InvariantCulture);
						double tlon = double.Parse(cmdNA[2], CultureInfo.InvariantCulture);
						uint tup = cmdNA.Length == 4 ? uint.Parse(cmdNA[3]) : 0u;
						bool plon = Polygon4DTestOverlay.Toggle(tlat, tlon, tup);
						CommandPrint(plon ? "4D polygon test overlay on." : "4D polygon test overlay off.");
					}
					catch (Exception ex4)
					{
						CommandPrint("poly4d-test failed: " + ex4.Message);
					}
					break;

				// Sets the dual-Doppler beam crossing angle, clamped to the range 3 to 90 degrees;
				// "dual 1" stores 3 and "dual 120" stores 90.
				case "dual":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 1);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						App.DualDoppler_BeamCrossingAngle = Convert.ToDouble(cmdNA[1]);
						if (App.DualDoppler_BeamCrossingAngle < 3) { App.DualDoppler_BeamCrossingAngle = 3; }
						else if (App.DualDoppler_BeamCrossingAngle > 90) { App.DualDoppler_BeamCrossingAngle = 90; }
					}
					catch { }
                    break;

				// With no arguments, prints the main window's width and height; with two numbers,
				// sets them.
				case "size":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError == null)
					{
						try
						{
							Print(System.Drawing.Color.White, "GURU2", Program.winMain.Width.ToString("0.00") + ", " + Program.winMain.Height.ToString("0.00"));
						}
						catch { }
						break;
					}

					requestValidationError = ValidateCommand(cmdNA, 2);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						double rw = Convert.ToDouble(cmdNA[1]);
						double rh = Convert.ToDouble(cmdNA[2]);
						Program.winMain.Width = rw;
						Program.winMain.Height = rh;
					}
					catch { }
                    break;

				// Widens the main window by one unit 1000 times, saving a screenshot and sleeping
				// 10 ms after each step. The calling thread is held for at least 10 seconds, and
				// the window ends 1000 units wider.
				case "widthtest":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						for (int i = 0; i < 1000; i++)
						{
							Program.winMain.Width += 1;
							Program.winMain.SaveScreenshot();
							Thread.Sleep(10);
						}
					}
					catch { }
                    break;

				// Computes where a beam with the given azimuth, elevation and range lands and
				// prints its latitude and longitude. The starting point is the radar of the first
				// layer in the selected group, which must be a Cut.
				case "targettest":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 3);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						double azi = Convert.ToDouble(cmdNA[1], CultureInfo.InvariantCulture);
						double elv = Convert.ToDouble(cmdNA[2], CultureInfo.InvariantCulture);
						double gR = Convert.ToDouble(cmdNA[3], CultureInfo.InvariantCulture);

						Radar ri = ((DataManager.GetSelectedDataBinding().GetSelectedDatasetLayerGroup() as Cut).GetAllLayers()[0] as GeoreferencedPPI).RadarInfo;
						BeamGeometry b = BeamGeometry.ToTarget(new GlobalCoordinates(ri.Latitude, ri.Longitude), ri.AltitudeMSL, azi, elv, gR);
						Print(System.Drawing.Color.Orange, "Coordinates", b.FinalPosition.Latitude.Degrees.ToString() + " " + b.FinalPosition.Longitude.Degrees.ToString());
					}
					catch { }
                    break;

				// Sets the watch monitor's valid time from Unix seconds.
				case "watch":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 1);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						int epoch = Convert.ToInt32(cmdNA[1]);
						System.DateTime startpnt = new System.DateTime(1970, 1, 1);
						WatchMonitor.SetValidTime(startpnt.AddSeconds(epoch));
					}
					catch { }
                    break;

				// Toggles imperial units for all viewports and re-renders.
				case "aviate":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						GURU2.Rendering.Viewports.Viewport.UseImperialUnits = !GURU2.Rendering.Viewports.Viewport.UseImperialUnits;
						Renderer.RerenderAll();
					}
					catch { }
                    break;

				// Prints the renderer's device information.
				case "dxdiag":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						Program.Print(System.Drawing.Color.LawnGreen, "DirectX", Renderer.GetDeviceInfo());
					}
					catch { }
                    break;

				// "legacy", "new" and "compare" set the NetCDF path mode, "clear" empties the
				// results under their lock, and "report" or no argument changes nothing; all of
				// these then print the summary. Any other word prints usage and skips the summary.
				case "netcdf":
					CommandPrint(" > " + cmd);
					if (cmdNA.Length > 1)
					{
						if (cmdNA[1] == "legacy")  NetCDFMigration.Mode = NetCDFPath.Legacy;
						else if (cmdNA[1] == "new") NetCDFMigration.Mode = NetCDFPath.New;
						else if (cmdNA[1] == "compare") NetCDFMigration.Mode = NetCDFPath.Compare;
						else if (cmdNA[1] == "clear") { lock (NetCDFMigration.Results) NetCDFMigration.Results.Clear(); }
						else if (cmdNA[1] != "report") { Print(System.Drawing.Color.OrangeRed, "GURU2", "usage: netcdf [legacy|new|compare|report|clear]"); break; }
					}
					Print(System.Drawing.Color.DodgerBlue, "NetCDF", NetCDFMigration.Summary());
					break;

				case "elevcorr":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) CommandPrint(requestValidationError);
					break;

				// Builds a new analysis series holding a dummy projected hexagonal grid, binds it
				// to render surface 0 and selects it. Failures print both the message and the
				// stack trace.
				case "hextest":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						int sweepNum = 0;
						AnalysisDataSeries ads = DataManager.CreateAnalysisDataSeries("HEXTEST", Program.winMain) as AnalysisDataSeries;
						DataGridLayer dat = ProjectedHexagonalGrid.FromDummy(ads, ref sweepNum);
						ads.AddDataset(GriddedDataset.FromSingleLayer(ads, dat));
						Renderer.RenderSurfaces[0].SetDataBinding(ads.Bindings[0]);
						DataManager.SetSelectedDataBinding(ads.Bindings[0]);
					}
					catch (Exception ex)
					{
						Program.Print(System.Drawing.Color.Red, "HEX", ex.Message);
						Program.Print(System.Drawing.Color.Red, "HEX", ex.StackTrace);
					}
                    break;

				// Sets the loop slow-motion divisor (1 to 100000), refreshes the selected looper
				// and reports how much data time each frame advances. For example, with a 50 ms
				// frame interval, speed 2 and divisor 4, each frame advances 50 * 2 / 4 = 25 ms of
				// data.
				case "loop-slowmo":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 1);
					if (requestValidationError == null)
					{
						int divisor;
						// TryParse rejects non-integers, and the short-circuit || means the range
						// check runs only after parsing succeeds.
						if (!int.TryParse(cmdNA[1], out divisor) || divisor < 1 || divisor > 100000)
						{
							CommandPrint("Divisor must be 1 to 100000.");
						}
						else
						{
							App.Loop_SlowMotion = divisor;
							DataBinding selected = DataManager.GetSelectedDataBinding();
							if (selected != null) selected.DataLooper.Refresh();
							CommandPrint("Loop advances " + (App.Loop_FrameInterval * App.Loop_Speed / (double)divisor).ToString("0.###") + " ms of data per " + App.Loop_FrameInterval + " ms frame.");
						}
					}
					else CommandPrint(requestValidationError);
					break;

				case "loop-smv":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 2);
					if (requestValidationError != null) CommandPrint(requestValidationError);
					break;

				// Six integers build the forced loop end time; an invalid date prints the DateTime
				// exception message.
				case "render-loop-end":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 6);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }

					try
					{
					int lYear = Convert.ToInt32(cmdNA[1]);
					int lMonth = Convert.ToInt32(cmdNA[2]);
					int lDay = Convert.ToInt32(cmdNA[3]);
					int lHour = Convert.ToInt32(cmdNA[4]);
					int lMinute = Convert.ToInt32(cmdNA[5]);
					int lSecond = Convert.ToInt32(cmdNA[6]);

					App.ForcedLoopEnd = new DateTime(lYear, lMonth, lDay, lHour, lMinute, lSecond);
					}
					catch (Exception ex)
					{
						CommandPrint("    " + ex.Message);
					}
					break;

				// Works like render-loop-end but sets the forced loop start.
				case "render-loop-start":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 6);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }

					try
					{
					int lYear2 = Convert.ToInt32(cmdNA[1]);
					int lMonth2 = Convert.ToInt32(cmdNA[2]);
					int lDay2 = Convert.ToInt32(cmdNA[3]);
					int lHour2 = Convert.ToInt32(cmdNA[4]);
					int lMinute2 = Convert.ToInt32(cmdNA[5]);
					int lSecond2 = Convert.ToInt32(cmdNA[6]);

					App.ForcedLoopBgn = new DateTime(lYear2, lMonth2, lDay2, lHour2, lMinute2, lSecond2);
					}
					catch (Exception ex)
					{
						CommandPrint("    " + ex.Message);
					}
					break;

				case "msg31":
					CommandPrint(" > " + cmd);
					if (cmdNA.Length < 2) { break; }
					switch (cmdNA[1])
					{
						case "ignore-above":
							// "msg31 ignore-above N" sets the threshold. "msg31 ignore-above"
							// alone, or with a wrong count, resets it to positive infinity.
							if (ValidateCommand(cmdNA, 2) != null) { App.Msg31_IgnoreAbove = float.PositiveInfinity; break; }
							App.Msg31_IgnoreAbove = Convert.ToSingle(cmdNA[2]);
							break;
						default:
							break;
					}
                    break;

				// With no arguments, clears the schedule. Otherwise it takes Unix seconds, a
				// series index, a binding index and one or more layer indices; for example
				// "binding-schedule 1700000000 0 1 2 3" schedules binding 1 of series 0 with
				// indices 2 and 3. Fewer than four arguments, or an out-of-range series or binding
				// index, adds nothing.
				case "binding-schedule":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError == null) { DataManager.BindingSchedule.Clear(); break; }

					if (cmdNA.Length < 5) break;

					uint sUnixTime = Convert.ToUInt32(cmdNA[1]);
					int sSeries = Convert.ToInt32(cmdNA[2]);
					int sBinding = Convert.ToInt32(cmdNA[3]);
					List<int> sIndices = new List<int>();
					for (int i = 4; i < cmdNA.Length; i++)
					{ sIndices.Add(Convert.ToInt32(cmdNA[i])); }

					System.DateTime startp = new System.DateTime(1970, 1, 1);
					System.DateTime sTime = startp.AddSeconds(sUnixTime);

					List<DataSeries> valids = DataManager.GetAllSeries();
					// These indices are positions in GetAllSeries and in the series' Bindings
					// list, not sequence numbers.
					if (sSeries < 0 || sSeries >= valids.Count) break;
					DataSeries temp = valids[sSeries];
					if (sBinding < 0 || sBinding >= temp.Bindings.Count) break;
					DataBinding tempBind = temp.Bindings[sBinding];

					// Add it to the collection and sort
					DataManager.BindingSchedule.Add(new ScheduledBindingAssignment(sTime, tempBind, sIndices));
					// The list is re-sorted after every addition so the entries stay in time
					// order. OrderBy is stable, so entries with equal times keep the order they
					// were added in.
					DataManager.BindingSchedule = DataManager.BindingSchedule.OrderBy(x => x.Time).ToList();
					break;

				// For each series and each of its datasets, schedules the series' first binding at
				// the dataset's start time with the index list {0}, then sorts the whole schedule
				// by time. Existing entries are kept.
				case "binding-chaos":
					CommandPrint(" > " + cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) break;

					List<DataSeries> allSeries = DataManager.GetAllSeries();
					for (int i = 0; i < allSeries.Count; i++)
					{
						DataSeries curSeries = allSeries[i];

						DataBinding tBind = curSeries.Bindings[0];

						// Each dataset
						for (int d = 0; d < curSeries.Datasets.Count; d++)
						{
							ScheduledBindingAssignment sba = new ScheduledBindingAssignment(
								curSeries.Datasets[d].GetStartTime(), tBind, new List<int>() { 0 });
							DataManager.BindingSchedule.Add(sba);
						}
					}
					DataManager.BindingSchedule = DataManager.BindingSchedule.OrderBy(x => x.Time).ToList();
					break;

				// Commands for high-resolution overlays and the loop cursor; a missing subcommand
				// prints usage.
				case "hrt":
					CommandPrint(" > " + cmd);
					if (cmdNA.Length < 2)
					{
						CommandPrint("usage: hrt list | now | goto <unix-seconds> | step <ms> | default-base <unix-seconds|clear> | clear");
						break;
					}

					switch (cmdNA[1])
					{
						case "list":
							// Prints each overlay set with its time base and overlay count. Track
							// overlays also show their first and last times, found by adding their
							// millisecond offsets to the track's time base.
							HighResolutionOverlaySet[] sets = OverlayManager.GetHighResolutionSnapshot();
							if (sets.Length == 0) { CommandPrint("No high-resolution overlays loaded."); }
							for (int set = 0; set < sets.Length; set++)
							{
								CommandPrint("[" + set + "] base " + sets[set].TimeBase.Describe() + ", " + sets[set].Overlays.Count + " overlay(s)");
								foreach (Overlay overlay in sets[set].Overlays)
								{
									HighResolutionTrackOverlay track = overlay as HighResolutionTrackOverlay;
									if (track == null) { CommandPrint("      " + overlay.Name); continue; }
									CommandPrint("      " + track.Name + ": " + track.TimeBase.ToDateTime(track.FirstOffsetMs).ToString("yyyy-MM-dd HH:mm:ss.fff") + " to " + track.TimeBase.ToDateTime(track.LastOffsetMs).ToString("HH:mm:ss.fff") + " UTC");
								}
							}
							if (OverlayManager.DefaultTimeBase != null)
							{ CommandPrint("default base " + OverlayManager.DefaultTimeBase.Describe()); }
							break;
						case "now":
							DataBinding nowBinding = DataManager.GetSelectedDataBinding();
							if (nowBinding == null) { CommandPrint("No data binding selected."); break; }
							System.DateTime now = nowBinding.DataLooper.CursorTime;
							// A tick is 100 ns, so dividing the tick difference by 10,000,000
							// gives seconds with a fraction. A cursor 1.5 s after the epoch is
							// 15,000,000 ticks and prints as 1.500.
							double unixNow = (now.Ticks - HighResolutionTimeBase.UnixEpoch.Ticks) / 10000000.0;
							CommandPrint(now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " UTC = " + unixNow.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
							break;
						case "goto":
						case "step":
							// Both goto and step need exactly one value after the subcommand.
							if (ValidateCommand(cmdNA, 2) != null) { CommandPrint("usage: hrt goto <unix-seconds> | hrt step <ms>"); break; }
							DataBinding jumpBinding = DataManager.GetSelectedDataBinding();
							if (jumpBinding == null) { CommandPrint("No data binding selected."); break; }
							System.DateTime target;
							if (cmdNA[1] == "goto")
							{
								HighResolutionTimeBase parsed;
								if (!HighResolutionTimeBase.TryParse(cmdNA[2], out parsed)) { CommandPrint("Bad time: " + cmdNA[2]); break; }
								// goto jumps to the parsed base time itself, at offset 0.
								target = parsed.ToDateTime(0);
							}
							else
							{
								long step;
								if (!long.TryParse(cmdNA[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out step)) { CommandPrint("Bad step: " + cmdNA[2]); break; }
								// step moves relative to the current cursor. TicksPerMillisecond
								// is 10,000, so "hrt step -250" moves back by 2,500,000 ticks, and
								// negative values step backwards.
								target = jumpBinding.DataLooper.CursorTime.AddTicks(step * TimeSpan.TicksPerMillisecond);
							}
							// The main window's looper controls are refreshed afterwards, and the
							// printed time is read back from the looper rather than taken from
							// target.
							jumpBinding.DataLooper.SetCursorTime(target, true);
							Program.winMain.UpdateLooperControls();
							CommandPrint("cursor " + jumpBinding.DataLooper.CursorTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + " UTC");
							break;
						case "default-base":
							if (ValidateCommand(cmdNA, 2) != null) { CommandPrint("usage: hrt default-base <unix-seconds|clear>"); break; }
							// "clear" removes the default base; any other value must parse as a
							// time base.
							if (cmdNA[2] == "clear") { OverlayManager.DefaultTimeBase = null; CommandPrint("Default time base cleared."); break; }
							HighResolutionTimeBase basis;
							if (!HighResolutionTimeBase.TryParse(cmdNA[2], out basis)) { CommandPrint("Bad time base: " + cmdNA[2]); break; }
							OverlayManager.DefaultTimeBase = basis;
							CommandPrint("Default time base " + basis.Describe() + " (used by VRSN 2 packages without TIME)");
							break;
						case "clear":
							// The overlays are cleared while holding the render device's lock, so
							// this does not interleave with other code that locks the device.
							lock (Renderer.device) { OverlayManager.ClearHighResolutionOverlays(); }
							Renderer.RerenderAll();
							CommandPrint("High-resolution overlays cleared.");
							break;
						default:
							CommandPrint("Unknown hrt command: " + cmdNA[1]);
							break;
					}
					break;

				// Both spellings pass the whole lowercased token list to TaskConsoleCommands and
				// print each returned line.
				case "task":
				case "tasks":
					CommandPrint(" > " + cmd);
					foreach (string taskLine in TaskConsoleCommands.Run(cmdNA))
					{
						Print(System.Drawing.Color.LightSkyBlue, "Tasks", taskLine);
					}
					break;

				// Prints the start time of the selected layer for surface 0's product as whole
				// seconds since 1970; a missing binding or layer prints "error".
				case "dst":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					try
					{
						System.DateTime dsStart = DataManager.GetSelectedDataBinding().GetSelectedDatasetLayer(Program.winMain.RenderSurfaces[0].Product).GetStartTime();
						Print(System.Drawing.Color.WhiteSmoke, "ds-time", (dsStart - new System.DateTime(1970, 1, 1)).TotalSeconds.ToString("0"));
					}
					catch
					{
						Print(System.Drawing.Color.OrangeRed, "GURU2", "error");
					}
					break;

				// Prints that same start time followed by the Lambert viewport's reference
				// latitude, reference longitude and metres per pixel, all on one line.
				case "control-point":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }

					try
					{
					System.DateTime ctrlPt = DataManager.GetSelectedDataBinding().GetSelectedDatasetLayer(Program.winMain.RenderSurfaces[0].Product).GetStartTime();

					GURU2.Rendering.Viewports.LambertViewport lv2 = Program.winMain.RenderSurfaces[0].viewport.GeoVP;
					string lvParams2 = lv2.projection.ReferenceLatitude.ToString("0.000000") + " " +
						lv2.projection.ReferenceLongitude.ToString("0.000000") + " " +
						lv2.MetersPerPixel.ToString("0.00");

					Print(System.Drawing.Color.WhiteSmoke, "LM", (ctrlPt - new System.DateTime(1970, 1, 1)).TotalSeconds.ToString("0") + " " + lvParams2);
					}
					catch
					{
						Print(System.Drawing.Color.OrangeRed, "GURU2", "error");
					}
					break;

				// Prints only the viewport's reference latitude, longitude and metres per pixel.
				case "geovp":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }

					LambertViewport lv = Program.winMain.RenderSurfaces[0].viewport.GeoVP;
					string lvParams = lv.projection.ReferenceLatitude.ToString("0.000000") + " " +
						lv.projection.ReferenceLongitude.ToString("0.000000") + " " +
						lv.MetersPerPixel.ToString("0.00");

					Print(System.Drawing.Color.WhiteSmoke, "GeoVP", "Params: " + lvParams);
					break;

				// Prints the main window's data grid size as two numbers.
				case "dgs":
					Program.Print(System.Drawing.Color.White, "", cmd);
					requestValidationError = ValidateCommand(cmdNA, 0);
					if (requestValidationError != null) { CommandPrint(requestValidationError); break; }
					int[] vals2 = Program.winMain.GetDatagridSize();
					Print(System.Drawing.Color.White, "GURU2", vals2[0] + ", " + vals2[1]);
                    break;

				default:
					// The unknown command is echoed before the error, so the typed text stays
					// visible above it.
					CommandPrint(" > " + cmd);
					Print(System.Drawing.Color.OrangeRed, "GURU2", "Command not recognized.");
					break;
			}
        }

		/// <summary>
		/// Prints plain white text with no source tag; DelegatedPrint writes an empty source
		/// without the "[ ]" prefix.
		/// </summary>
		private void CommandPrint(string text)
		{
			Print(System.Drawing.Color.White, "", text);
		}

        /// <summary>
        /// Output entry point for any thread; the text appears later, when the window's dispatcher
        /// runs DelegatedPrint.
        /// </summary>
        public void Print(System.Drawing.Color Color, string Source, string Message)
        {
            ThreadsafePrint(new ConsoleEntry(Color, Source, Message));
        }

        private delegate void PrintDelegate(ConsoleEntry ce);
        /// <summary>
        /// BeginInvoke queues DelegatedPrint on the window's UI thread and returns at once, so
        /// callers on other threads never touch the RichTextBox directly. Entries posted at the
        /// same priority run in the order they were posted.
        /// </summary>
        public void ThreadsafePrint(ConsoleEntry ce)
        {
            PrintDelegate del = new PrintDelegate(DelegatedPrint);
            this.Dispatcher.BeginInvoke(del, ce);
        }

        /// <summary>
        /// Runs on the UI thread. It logs the entry, then appends it either as a plain white line
        /// or as "[ source ] message", with the source in the entry's colour and the message in
        /// light grey. A null entry is ignored.
        /// </summary>
        public void DelegatedPrint(ConsoleEntry ce)
        {
            if (ce == null) return;
            // Embedded "\n" characters become "\r" before logging and display, so the only "\n"
            // written is the one that ends the entry.
            ce.Message = ce.Message.Replace("\n", "\r");
			Utilities.Logger.Log(ce.Source, ce.Message);

			if (ce.Source == "")
			{
                WriteTextRange(ce.Message + "\n", System.Drawing.Color.White);
			}
			else
			{
                string sResult = ce.Source;
                WriteTextRange("[ ", System.Drawing.Color.White);
				WriteTextRange(sResult, ce.Color);
                WriteTextRange(" ] ", System.Drawing.Color.White);
				WriteTextRange(ce.Message + "\n", System.Drawing.Color.LightGray);
			}
			// Lines are counted per entry, and once the count passes MaxLines the oldest blocks
			// are trimmed.
			CurrentLines++;
			if (CurrentLines > MaxLines) { ConstrainTextRange(); }
		}

		/// <summary>
		/// Appends text at the end of the output document in the given colour, converting the
		/// System.Drawing colour channel by channel into a WPF colour, and then scrolls to the end.
		/// </summary>
		public void WriteTextRange(string Text, System.Drawing.Color TextColor)
		{
			var bc = new BrushConverter();

			// Create a TextRange around the text in the RichTextBox.
			TextRange tr = new TextRange(Console.Document.ContentEnd, Console.Document.ContentEnd);
			// The range starts empty at ContentEnd. Setting Text inserts the new text there and
			// the range then covers only that text, so the colour applied below affects nothing
			// earlier.
			tr.Text = Text;

			// Set the text color.
			tr.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromArgb(TextColor.A, TextColor.R, TextColor.G, TextColor.B)));

			// Check if the user is scrolled to the bottom of the RichTextBox's document and scroll with the added text if so.
			if (Console.CaretPosition == Console.Document.ContentEnd) Console.ScrollToEnd();
			if (Console.Selection.End == Console.Selection.End.DocumentEnd) Console.ScrollToEnd();
			Console.ScrollToEnd();
		}

		/// <summary>
		/// Removes blocks from the top of the document, one for each entry over MaxLines. For
		/// example, with 301 counted entries one block is removed and the count returns to 300.
		/// </summary>
		public void ConstrainTextRange()
		{
			while (CurrentLines > MaxLines)
			{
				Console.Document.Blocks.Remove(Console.Document.Blocks.FirstBlock);
				CurrentLines--;
			}
			Console.ScrollToEnd();
		}

		/// <summary>
		/// Polling loop meant for a background thread. It drains every queued entry to
		/// ThreadsafePrint, sleeps 1 ms and repeats until ThreadKill is set; entries still queued
		/// at that point stay in the queue.
		/// </summary>
		public void DisplayQueueProcessor()
		{
			while (!ThreadKill.Value)
			{
				ConsoleEntry ce;
				while (MessageQueue.TryDequeue(out ce))
				{
					ThreadsafePrint(ce);
				}
				Thread.Sleep(1);
			}
		}
	}
}
