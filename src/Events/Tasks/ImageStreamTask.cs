/*
 * Turns each newly loaded radar volume of one live series into uploaded plot images plus a
 * notification to a streaming host. Run first makes sure the series has a plot configuration from
 * the host. It then parses it, updates the deployed radar's heading and the velocity palette
 * scale, and frames the main window's first render surface. Next it waits for the volume to reach
 * the series and captures one renamed screenshot per configured product. Finally it uploads those
 * files over FTP and posts a form that pairs each product with its file name and a hash token. A
 * static lock serializes all instances because they share one window and one render surface.
 */
using System;
using Gavaghan.Geodesy;
using GURU2.CUDA;
using GURU2.Rendering;
using GURU2.Data;
using GURU2.Processing;
using GURU2.Utilities;
using GURU2.Events;
using GURU2.IO;
using System.IO;
using System.Security.Cryptography;
using System.Net;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GURU2.GIS;
using GURU2.Exports;
using GURU2.Events.Tasks;
using GURU2.Operations;
using System.Net.Http;

namespace GURU2.Events.Tasks
{
    public class ImageStreamTask : TriggerableTask
    {
        /// <summary>
        /// Static so that runs for different series or hosts never interleave their product
        /// selections and screenshots on the shared render surface.
        /// </summary>
        private static object PlotRunLock = new object();
        private Data.LiveDataSeries TargetDataSeries;
        private string Host;
		private int Sensor = -1;

		private string SensorName;

		protected override bool RunsOnOwnWorker
		{
			get
			{
				return true;
			}
		}

		public ImageStreamTask(Data.LiveDataSeries ds, string Host, int Sensor)
        {
            Name = "XmitImg";
            this.TargetDataSeries = ds;
            this.Host = Host;
			this.Sensor = Sensor;

			// Resolved once at construction: the position of Host in the Hosts list picks that
			// host's sensor table, and Sensor is the key into it.
			this.SensorName = StreamingTargetManager.HostSensorsByID[StreamingTargetManager.Hosts.IndexOf(this.Host)][this.Sensor];
		}

        public override bool ConditionsMet(Event e)
        {
            RadarVolumeLoadedEvent evt = e as RadarVolumeLoadedEvent;
            if (evt == null) return false;
            return evt.DataSeries == this.TargetDataSeries;
        }

        public override void Run(object e)
        {
            lock (PlotRunLock)
            {
				#region Get Live Plotter Configuration
				// The configuration is cached on the series, so it is downloaded here only the
				// first time; an empty reply leaves it null and the run stops below.
				if (this.TargetDataSeries.PlotConfig == null)
				{
					string PlotConfig = "";

					using (WebClient wc = new WebClient())
					{
						// The path is appended directly, so Host must end with a slash.
						PlotConfig = wc.DownloadString(this.Host + "api/plot-cfg.php?id=" + this.Sensor.ToString());
					}

					if (PlotConfig.Length > 0)
					{
						this.TargetDataSeries.PlotConfig = PlotConfig;
					}
				}

				if (this.TargetDataSeries.PlotConfig == null)
				{
					return;
				}
				#endregion

				#region Setup Event Data
				RadarVolumeLoadedEvent EventData = e as RadarVolumeLoadedEvent;
                RadarVolume vol = EventData.RadarVolume;

                System.Threading.Thread.Sleep(10);
                MainWindow win = Program.winMain;

				#region Parse Plot Configuration
				string[] Lines = this.TargetDataSeries.PlotConfig.Split("\n".ToCharArray());
                string[] Config = Lines[0].Split("\t".ToCharArray());
                string[] Products = Lines[1].Split("\t".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

				string RadarName = Config[0];
				double RadarX = Convert.ToDouble(Config[1], CultureInfo.InvariantCulture);
				double RadarY = Convert.ToDouble(Config[2], CultureInfo.InvariantCulture);
				double RadarZ = Convert.ToDouble(Config[3], CultureInfo.InvariantCulture);
				double RadarHeading = Convert.ToDouble(Config[4], CultureInfo.InvariantCulture);
				double RadarScale = Convert.ToDouble(Config[5], CultureInfo.InvariantCulture);
				double RadarDbzLow = Convert.ToDouble(Config[6], CultureInfo.InvariantCulture);
				double RadarDbzHigh = Convert.ToDouble(Config[7], CultureInfo.InvariantCulture);
				double RadarVelScale = Convert.ToDouble(Config[8], CultureInfo.InvariantCulture);
				int RadarMaxZ = Convert.ToInt32(Config[9], CultureInfo.InvariantCulture);
				// Fields 10 to 13 are not read here; they carry the position override handled by
				// UpdateWebPlotConfigTask.
				double RadarOriginX = Convert.ToDouble(Config[14], CultureInfo.InvariantCulture);
				double RadarOriginY = Convert.ToDouble(Config[15], CultureInfo.InvariantCulture);
				double RadarScanRadius = Convert.ToDouble(Config[16], CultureInfo.InvariantCulture);
                #endregion
                
                #region Update Operations Settings
                LiveDataSeries ds = EventData.DataSeries as LiveDataSeries;
                ds.Bindings[0].SelectByTime(vol.GetStartTime());


                win.AwaitRerender(10);

                // An existing radar only gets its heading changed; a missing one is added under
                // the configured radar name.
                DeployedRadar radar = Deployment.GetRadar(ds.SensorName);

				if (radar != null)
				{
					radar.Heading = RadarHeading;
				}
				else
				{
					radar = new DeployedRadar();
					radar.Name = RadarName;
					radar.Heading = RadarHeading;
					Deployment.Radars.Add(radar);
				}

                ds.RequiresCorrection = true;
                #endregion

                #region Update Velocity Scale
                // The velocity palette scale is the inverse of the configured scale times 100; for
                // example, a RadarScale of 50 gives 2.
                ColorPaletteManager.Get("VEL").UserScaler = 100 / RadarScale;
                ColorPaletteManager.Get("VEL").UpdateLegend();
                #endregion

                #region Prepare Screenshot Region
                DatasetLayerGroup lyr = EventData.DataSeries.Bindings[0].GetSelectedDatasetLayerGroup();
                if (lyr == null) return;
                // Only the first layer of the selected group is used; layer types other than PPI
                // and RHI leave the scan type as "UNK", which then appears in file names and in
                // the form.
                Sweep s = lyr.GetAllLayers()[0] as Sweep;

                string RadarScanType = "UNK";
                switch (s.Type)
                {
                    case DatasetLayerType.GeoPPI:
                        RadarScanType = "PPI";
                        break;

                    case DatasetLayerType.GeoRHI:
                        RadarScanType = "RHI";
                        break;
                }

                // Converts the X/Y offset into a distance and a compass bearing (clockwise from
                // north); for example, X=0 and Y=1000 give atan2 = 90 degrees, a bearing of 0 and
                // a range of 1000 m, due north of the radar.
                double sRange = Math.Sqrt(RadarX * RadarX + RadarY * RadarY);
                double sAzimuth = AngleMath.BoundAngle(90 - AngleMath.Degrees(Math.Atan2(RadarY, RadarX)));

                GeodeticCalculator geoCalc = new GeodeticCalculator();

                var RotationCenter = geoCalc.CalculateEndingGlobalCoordinates(Ellipsoid.WGS84, new GlobalCoordinates(s.RadarInfo.Latitude, s.RadarInfo.Longitude), sAzimuth, sRange);
                #endregion

                #region Update Visual Data
                RenderSurface surface = win.RenderSurfaces[0];
                // Both scales depend on the panel's current height, so the same configuration
                // frames the same extent at any window size. For RHI, the scan radius in km is
                // spread over the height; for example, 30 km over 600 px gives 50 m per pixel, and
                // the origin is offset by half the panel size in meters.
                surface.viewport.GeoVP.SetLocation(RotationCenter.Longitude.Degrees, RotationCenter.Latitude.Degrees, RadarZ * 100000 / surface.control.ActualHeight);
                surface.viewport.Viewports[DatasetLayerType.GeoRHI].MetersPerPixel = RadarScanRadius * 1000 / surface.control.ActualHeight;
                surface.viewport.Viewports[DatasetLayerType.GeoRHI].Origin = new System.Windows.Point(RadarOriginX + (surface.control.ActualWidth / 2) * surface.viewport.Viewports[DatasetLayerType.GeoRHI].MetersPerPixel, RadarOriginY + (surface.control.ActualHeight / 2) * surface.viewport.Viewports[DatasetLayerType.GeoRHI].MetersPerPixel);
                #endregion

				#region Wait until this volume is actually in the series (series insert can lag event)
				System.DateTime rvStart = vol.GetStartTime();
				// Polls every 10 ms for up to 30 s until a dataset in the series has exactly this
				// volume's start time; if none appears, no images are made.
				if (!WaitUntil(() => EventData.DataSeries.Datasets.Any(x => x.GetStartTime() == rvStart), 30000, 10))
				{
					Program.Print(System.Drawing.Color.Orange, "XmitImg", "Gave up: volume " + rvStart.ToString("HH:mm:ss") + " never appeared in series.");
					return;
				}
				#endregion

				#region Select the new volume and let the bindings settle
				DataBinding bd = EventData.DataSeries.Bindings[0];
				bd.SelectByTime(vol.GetStartTime().AddSeconds(1));
				#endregion

				List<string> LoadedFiles = new List<string>();
				List<string> SkippedProducts = new List<string>();

				// For each product: select it, wait up to 5 s for a redraw, pause 250 ms, then
				// capture only if the product has a layer at this time.
				foreach (string p in Products)
				{
					win.RenderSurfaces[0].SelectProduct(p);

					// Wait for the render panel to draw; if it is not displayed (hidden
					// product/level combination) it never redraws, so skip that product.
					if (!win.RenderSurfaces[0].control.AwaitRerender(5000))
					{
						Program.Print(System.Drawing.Color.Orange, "XmitImg", "Skipped " + p + ": render panel hidden or not drawing.");
						SkippedProducts.Add(p);
						continue;
					}

					System.Threading.Thread.Sleep(250);

					if (bd.GetSelectedDatasetLayer(p) != null)
					{
						// The screenshot captures the UI thread's visual tree, so dispatch it
						// to the UI thread and wait for it at most 15 seconds.
						var shotOp = win.Dispatcher.BeginInvoke((Func<string>)win.SaveScreenshot);
						var shotResult = shotOp.Wait(TimeSpan.FromSeconds(15));

						if (shotResult != DispatcherOperationStatus.Completed)
						{
							shotOp.Abort();
							Program.Print(System.Drawing.Color.Orange, "XmitImg", "Screenshot timed out for " + p);
							SkippedProducts.Add(p);
							continue;
						}

						string OutFile = win.LastScreenshot;
						// OutPath keeps the trailing backslash. The new name is
						// sensor-scantype-product-yyyyMMddHHmmss-PID.png, for example with PPI,
						// product VEL and a start of 12:30:05 the middle part is
						// -PPI-VEL-20XX..123005-.
						string OutPath = OutFile.Substring(0, OutFile.LastIndexOf('\\') + 1);
						string NewFile = SensorName + "-" + RadarScanType + "-" + p + "-" + vol.GetStartTime().ToString("yyyyMMddHHmmss") + "-" + Program.PID.ToString() + ".png";

						// A leftover file of the same name is deleted with up to 10 tries, 100 ms
						// apart; if it still exists, the product is skipped and the capture keeps
						// its original name.
						if (File.Exists(OutPath + NewFile))
						{
							for (int i = 0; i < 10; i++)
							{
								try
								{
									File.Delete(OutPath + NewFile);
									break;
								}
								catch
								{
									System.Threading.Thread.Sleep(100);
								}
							}
						}

						if (File.Exists(OutPath + NewFile))
						{
							Program.Print(System.Drawing.Color.PowderBlue, "XmitImg", "Aborted: " + NewFile);
							SkippedProducts.Add(p);
						}
						else
						{
							File.Move(OutFile, OutPath + NewFile);
							LoadedFiles.Add(OutPath + NewFile);
							Program.Print(System.Drawing.Color.PowderBlue, "XmitImg", "Saved: " + NewFile);
						}
					}
					else
					{
						// No data for this product at this volume; nothing to capture.
						SkippedProducts.Add(p);
					}
				}

				#region FTP Transfer
				int idx = StreamingTargetManager.Hosts.IndexOf(this.Host);
				// If the host was removed from the list after construction, the run ends here
				// without any upload or notification, and the renamed files stay on disk.
				if (idx == -1) return;

				List<string> RemainingProducts = new List<string>(Products);
				List<string> FailedFiles = new List<string>();
				// After skipped products are removed, RemainingProducts lines up index by index
				// with LoadedFiles, because both follow the product order; the form below relies
				// on this pairing.
				foreach (string skipped in SkippedProducts)
				{
					RemainingProducts.Remove(skipped);
				}
				Products = RemainingProducts.ToArray();

				foreach (string file in LoadedFiles)
				{
					string filePath = file.Substring(0, file.LastIndexOf('\\') + 1);
					string fileName = file.Substring(file.LastIndexOf('\\') + 1);
					byte[] img = File.ReadAllBytes(filePath + fileName);

					try
					{
						string host = this.Host.Substring(this.Host.IndexOf("://") + 3);
						host = host.Substring(0, host.IndexOf("/"));
						// Each image is uploaded into a directory named after the numeric sensor
						// ID; credentials come from the lists at the same host index.
						FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + host + "/" + this.Sensor.ToString() + "/" + fileName);
						request.Credentials = new NetworkCredential(StreamingTargetManager.Usernames[idx], StreamingTargetManager.Passwords[idx]);
                        
						request.Method = WebRequestMethods.Ftp.UploadFile;
                        request.Timeout = 60000;
                        request.UsePassive = true;

						Stream writer = request.GetRequestStream();
						writer.Write(img, 0, img.Length);
						writer.Close();

						FtpWebResponse response = (FtpWebResponse)request.GetResponse();
						response.Close();
					}
					catch (Exception ex)
					{
						Program.Print(System.Drawing.Color.PowderBlue, "XmitImg", "Error: " + ex.Message);
						// A failed upload is only recorded; the local file remains, and the
						// pairing cleanup below drops it from the form.
						FailedFiles.Add(file);
						continue;
					}

					Program.Print(System.Drawing.Color.PowderBlue, "XmitImg", "Uploaded: " + fileName);
					System.Threading.Thread.Sleep(1000);
				}

				// Walks backwards so that RemoveAt does not shift indices not yet visited, and
				// removes at the same index from both lists to keep products and files paired.
				for (int i = LoadedFiles.Count - 1; i >= 0; i--)
				{
					if (FailedFiles.Contains(LoadedFiles[i]))
					{
						LoadedFiles.RemoveAt(i);
						RemainingProducts.RemoveAt(i);
					}
				}
				Products = RemainingProducts.ToArray();
				#endregion
				#endregion

				#region Notify Website
				string DateCode = vol.GetStartTime().ToString("yyyyMMddHHmmss");
				string ProdList = "";
				// Joins the product names with commas and trims the trailing comma; for example,
				// REF and VEL give "REF,VEL", and no products give an empty string.
				new List<string>(Products).ForEach(x => ProdList += x + ",");
				if (ProdList.Length > 0)
				{
					ProdList = ProdList.Substring(0, ProdList.Length - 1);
				}

				Dictionary<string, string> Values = new Dictionary<string, string>{
					{ "SensorID", this.Sensor.ToString() },
					{ "Sensor", this.SensorName },
					{ "DateTime", DateCode },
					{ "ProdList", ProdList },
					{ "ScanType", RadarScanType }
				};

				for (int i = 0; i < Products.Length; i++)
				{
					// Adds one field per uploaded product, keyed by the product name, whose value
					// is the uploaded file name.
					Values.Add(Products[i], LoadedFiles[i].Substring(LoadedFiles[i].LastIndexOf('\\') + 1));
				}

				if (s.Geolocated)
				{
					Values.Add("SensorLatitude", s.RadarInfo.Latitude.ToString("0.000000"));
					Values.Add("SensorLongitude", s.RadarInfo.Longitude.ToString("0.000000"));
					Values.Add("SensorAltitude", s.RadarInfo.AltitudeMSL.ToString("0.000000"));
					// The fix time is the whole number of seconds between the sweep start and
					// 1970-01-01 00:00.
					Values.Add("SensorFixTime", ((s.GetStartTime() - new DateTime(1970, 1, 1)).TotalSeconds.ToString("0")));
				}

				// The secret is looked up per host and sensor ID; the fixed fallback is used when
				// none is configured.
				string Secret = "default";
				if (StreamingTargetManager.HostSecretsByID[idx].ContainsKey(this.Sensor))
				{
					Secret = StreamingTargetManager.HostSecretsByID[idx][this.Sensor];
				}

				string pCode = "live-plot-guru-" + DateCode + "-" + SensorName + "#" + this.Sensor.ToString() + "-" + Secret;
				// The token is the lowercase hex MD5 of the prefix, timestamp, sensor name, ID and
				// secret; each character is cast to one byte, so any character above 255 loses its
				// high bits.
				byte[] md5 = MD5.Create().ComputeHash(pCode.ToCharArray().Select(x => (byte)x).ToArray());
				string md5_str = "";
				new List<byte>(md5).ForEach(x => md5_str += x.ToString("x2"));

				Values.Add("Token", md5_str);

				FormUrlEncodedContent pl_cont = new FormUrlEncodedContent(Values);
				HttpClient hc = new HttpClient();
				hc.Timeout = TimeSpan.FromSeconds(30);

				using (HttpClient client = hc)
				{
					client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (compatible; GURU2/1.0)");
					try
					{
						// Blocks until the post completes or the 30 s timeout runs out; the reply
						// is not inspected, and a failure is only printed, with no retry.
						string result = client.PostAsync(this.Host + "api/plot-rcv.php", pl_cont).GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult();
					}
					catch (Exception ex)
					{
						Program.Print(System.Drawing.Color.Orange, "XmitImg", "Upload notify failed: " + ex.Message);
					}
				}
				#endregion
			}
        }

		/// <summary>
		/// Checks the condition before the clock, so an already-true condition returns at once;
		/// otherwise it sleeps pollMs between checks and returns false once more than timeoutMs has
		/// passed.
		/// </summary>
		private static bool WaitUntil(Func<bool> condition, int timeoutMs, int pollMs = 10)
		{
			System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
			while (!condition())
			{
				if (sw.ElapsedMilliseconds > timeoutMs) return false;
				System.Threading.Thread.Sleep(pollMs);
			}
			return true;
		}
    }
}
