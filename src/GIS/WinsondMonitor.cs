/*
 * Polls a remote directory listing on a background thread, downloads data files that are new or
 * have grown, parses each into a track of timed positions, and keeps one overlay per file name for
 * Draw. SetStatus starts the poller or signals it to stop, using isRunning and ExitTrigger under
 * ProcessLockObject. Each minute Monitor fetches the listing and compares each entry's time and
 * size with the values it remembers. It sets TargetFile and fetches each changed file with
 * GetFile, then parses it with ProcessFile. Replaced overlays are swapped in under
 * GeometryLockObject, the one Draw holds, and the old ones are disposed afterwards. Each non-empty
 * listing also triggers WatchMonitor.SetValidTime for the current time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GURU.Core.Threading;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using GURU2.Rendering;
using System.Globalization;
using System.IO;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using SlimDX.Direct3D11;
using GURU.Core.ALPACAS;

namespace GURU2.GIS
{
    public static class WinsondMonitor
    {
        /// <summary>
        /// true launches the poller only if it is not already running. false sets the stop flag,
        /// which the loop checks once per iteration.
        /// </summary>
        public static void SetStatus(bool NewStatus)
        {
            lock (ProcessLockObject)
            {
                // A start request while running still clears a stop that is not yet noticed.
                if (NewStatus == isRunning)
                {
                    if (NewStatus) ExitTrigger.Value = false;
                    return;
                }
                if (NewStatus == true && isRunning == false)
                {
                    ExitTrigger.Value = false;
                    isRunning = true;
                    // isRunning is set under the lock before launching, so a second start request
                    // cannot launch another poller.
                    ThreadManager.LaunchThread(Monitor, ref ExitTrigger, "ICECHIP Winsond Poller", ThreadPriority.Normal);
                }
                else if (NewStatus == false && isRunning == true)
                {
                    // Only the flag is set here; isRunning is cleared by Monitor itself after its
                    // loop exits.
                    ExitTrigger.Value = true;
                }
            }
        }
        /// <summary>
        /// Base address of the data directory; ListFile and the data file names are appended to it.
        /// </summary>
        private static string URL => GURU2.Utilities.Hosts.Winsond + "icechip/winsond-data/";
        private static string ListFile = "dir.list";
        /// <summary>
        /// Set by Monitor just before each GetFile call, which reads it to choose the file to
        /// download.
        /// </summary>
        private static string TargetFile = null;
        private static DateTime LastUpdate = DateTime.MinValue;
        private static HttpClient client = new HttpClient();
        private static bool isRunning = false;

        /// <summary>
        /// Stop flag checked at the top of every loop iteration; true ends the loop.
        /// </summary>
        private static Wrapper<bool> ExitTrigger = new Wrapper<bool>();

        private static object ProcessLockObject = new object();
        private static object GeometryLockObject = new object();

        private static async Task<string[]> GetFileList() 
        {
            string text = null;

            try
            {
                text = await client.GetStringAsync(URL + ListFile);
            }
            catch { return null; }

            if (text == null) return null;
            // Literal backslash-n sequences in the text are turned into real newlines, and empty
            // lines are dropped. Each line is expected to hold time, size and name separated by
            // spaces.
            return text.Replace("\\n", "\n").Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// One overlay per file name. Entries are replaced but never removed, and Draw reads them
        /// under GeometryLockObject.
        /// </summary>
        private static Dictionary<string, WinsondOverlay> Geometry = new Dictionary<string, WinsondOverlay>();
        /// <summary>
        /// Last listed time and size per file name. A file is fetched again only when one of these
        /// grows.
        /// </summary>
        private static Dictionary<string, long> FileUpdateTimes = new Dictionary<string, long>();
        private static Dictionary<string, int> FileSizes = new Dictionary<string, int>();
        private static async void Monitor() 
        {
            lock (ProcessLockObject) isRunning = true;

            DateTime LastFileListUpdate = DateTime.MinValue;

            Program.Print(System.Drawing.Color.LightSteelBlue, "Winsond", "Starting.");

            while (ExitTrigger.Value == false) 
            {
                // LastFileListUpdate starts at MinValue, so the first iteration fetches at once.
                // After that the listing is fetched every 60 seconds, checked between 1-second
                // sleeps.
                if ((DateTime.Now - LastFileListUpdate).TotalSeconds > 60)
                {
                    string[] files = await GetFileList();
                    if (files != null)
                    {
                        if (files.Length > 0)
                        {
                            Dictionary<string, WinsondOverlay> NewOverlays = new Dictionary<string, WinsondOverlay>();

                            for (int i = 0; i < files.Length; i++)
                            {
                                string[] splt = files[i].Split(new char[] { ' ' });
                                // Lines with fewer than three fields, or with an unparseable time
                                // or size, are skipped. Only the third field is used as the name.
                                if (splt.Length >= 3)
                                {
                                    long fileTime;
                                    int fileSize;
                                    if (!long.TryParse(splt[0], out fileTime) || !int.TryParse(splt[1], out fileSize)) continue;
                                    string FileName = splt[2];


                                    bool ok = false;
                                    if (FileUpdateTimes.ContainsKey(FileName))
                                    {
                                        // A known file counts as changed when its listed time or
                                        // size has grown. The values are recorded before the
                                        // download, so a failed download or parse is not retried
                                        // until they grow again.
                                        if (FileUpdateTimes[FileName] < fileTime || FileSizes[FileName] < fileSize)
                                        {
                                            FileUpdateTimes[FileName] = fileTime;
                                            FileSizes[FileName] = fileSize;
                                            ok = true;
                                        }
                                    }

                                    if (FileUpdateTimes.ContainsKey(FileName) == false)
                                    {
                                        FileUpdateTimes.Add(FileName, fileTime);
                                        FileSizes.Add(FileName, fileSize);
                                        ok = true;
                                    }
                                    if (ok) 
                                    {
                                        TargetFile = FileName;
                                        byte[] content = await GetFile();
                                        WinsondOverlay rslt = ProcessFile(FileName,content);
                                        if (rslt != null)
                                        {
                                            NewOverlays.Add(FileName, rslt);
                                        }
                                    }
                                }
                            }
                        
                            // Replaced overlays are collected first and disposed only after the
                            // swap and outside the lock, so Draw never finds a disposed overlay in
                            // Geometry.
                            List<WinsondOverlay> toDispose = new List<WinsondOverlay>();
                            foreach (var ol in NewOverlays) 
                            {
                                WinsondOverlay old = null;
                                if (Geometry.TryGetValue(ol.Key, out old)) toDispose.Add(old);
                            }

                            lock (GeometryLockObject) 
                            {
                                foreach (var ol in NewOverlays)
                                {
                                    Geometry[ol.Key] = ol.Value;
                                }
                            }

                            for (int i = 0; i < toDispose.Count; i++) toDispose[i].Dispose();
                        
                            LastUpdate = DateTime.UtcNow;
                            Program.Print(System.Drawing.Color.LightSteelBlue, "Winsond", "Updated winsond data (" + LastUpdate.ToString("HH:mm") + ").");

                            // SetValidTime is async void, so the watch refresh runs on without
                            // being awaited.
                            WatchMonitor.SetValidTime(DateTime.UtcNow);
                        }
                    }
                    // Updated even when the listing fetch failed, so a failure waits a full minute
                    // before the next try.
                    LastFileListUpdate = DateTime.Now;
                }
                Thread.Sleep(1000);
            }

            Program.Print(System.Drawing.Color.LightSteelBlue, "Winsond", "Stopped.");
            lock (ProcessLockObject)
            {
                // A start request that arrived after the loop ended has cleared the flag.
                if (ExitTrigger.Value) isRunning = false;
                else ThreadManager.LaunchThread(Monitor, ref ExitTrigger, "ICECHIP Winsond Poller", ThreadPriority.Normal);
            }
        }

        private static async Task<byte[]> GetFile() 
        {
            byte[] result = null;

            // Returns null when no target file has been chosen, and on any download failure.
            // ProcessFile rejects null content.
            if (TargetFile == null) return null;

            try 
            {
                result = await client.GetByteArrayAsync(URL + TargetFile);
            }
            catch { return null; }

            return result;
        }

        private static WinsondOverlay ProcessFile(string FileName, byte[] Content) 
        {
            // Content under 500 bytes is treated as unusable and yields no overlay.
            if (Content == null || Content.Length < 500) return null;

            DateTime Start = DateTime.MinValue;
            try
            {
                // The start date comes from the first eight characters of the file name after
                // hyphens are removed, read as year, month and day. If parsing fails, Start stays
                // MinValue and the file is rejected.
                Start = DateTime.ParseExact(FileName.Replace("-", "").Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture);
            }
            catch { }
            if (Start == DateTime.MinValue) return null;

            // Time of the previous accepted row, used to detect when the clock passes midnight.
            DateTime last;
            last = default(DateTime);

            StreamReader sr = new StreamReader(new MemoryStream(Content));
            string rfBuffer = sr.ReadToEnd();
            sr.Close();
            string[] rfRaw = rfBuffer.Replace("\r","").Split("\n".ToCharArray(),StringSplitOptions.RemoveEmptyEntries);

            List<ALPACASPosition> Values = new List<ALPACASPosition>();

            
            DateTime unix_epoch = new DateTime(1970, 1, 1);
            string Filename = "";
            float ele_offset = float.NegativeInfinity;

            // Header fields are trimmed and columns found by exact name. A missing column gives
            // index -1, so indexing it throws inside the try blocks and every row is skipped.
            string[] splithead = rfRaw[0].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
            int IndUTC = Array.IndexOf(splithead,"UTC time");
            int IndLat = Array.IndexOf(splithead, "Latitude");
            int IndLon = Array.IndexOf(splithead, "Longitude");
            int IndElv = Array.IndexOf(splithead, "Altitude (m MSL)");

            int cnt = 0;
            for (int i = 1; i < rfRaw.Length; i++) 
            {
                string ln = rfRaw[i];
                while (ln.Contains(" ")) ln = ln.Replace(" ", "");
                string[] Arguments = ln.Split(",".ToCharArray());
                

                DateTime Time = new DateTime(Start.Ticks);
                try
                {
                    // An 8-character HH:mm:ss value is added to the file's date. If the result
                    // falls before the previous row's time, one day is added. Example: a previous
                    // row at 23:59:58 and this row at 00:00:03 places this row on the next day.
                    if (Arguments[IndUTC].Length == 8)
                    {
                        string[] subargs = Arguments[IndUTC].Split(":".ToCharArray());
                        Time = Time.AddHours(Convert.ToDouble(subargs[0]));
                        Time = Time.AddMinutes(Convert.ToDouble(subargs[1]));
                        Time = Time.AddSeconds(Convert.ToDouble(subargs[2]));
                        if (Time < last) Time = Time.AddDays(1);
                    }
                    else if (Arguments[IndUTC].Length > 8)
                    {
                        Time = DateTime.ParseExact(Arguments[IndUTC].Replace(":", "").Replace("-", "").Replace("/", "").Replace(" ", ""), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    }
                    else { continue; }
                }
                catch { continue; }


                double lat = double.NegativeInfinity;
                double lon = double.NegativeInfinity;
                float ele = float.NegativeInfinity;
                try
                {
                    // Rows whose latitude has no decimal point are skipped.
                    if (Arguments[IndLat].IndexOf(".") == -1) continue;

                    lat = Convert.ToDouble(Arguments[IndLat], CultureInfo.InvariantCulture);
                    lon = Convert.ToDouble(Arguments[IndLon], CultureInfo.InvariantCulture);
                    ele = Convert.ToSingle(Arguments[IndElv], CultureInfo.InvariantCulture);
                    // The first accepted altitude becomes the baseline, so elevations are
                    // relative. Example: 350 then 420 gives 0 then 70.
                    if (float.IsNegativeInfinity(ele_offset)) ele_offset = ele;
                    ele -= ele_offset;
                }
                catch { continue; }
                // The row index i, the relative elevation and the Unix seconds of the row time go
                // into the position.
                ALPACASPosition pos = new ALPACASPosition(i,0, 0, lat, lon, ele, (uint)(Time - unix_epoch).TotalSeconds, 600);
                Values.Add(pos);
                cnt++;
                // Only accepted rows update last, so skipped rows do not affect midnight
                // detection.
                last = Time;
            }
            if (Values.Count > 0)
            {
                return new WinsondOverlay(Filename, Values.ToArray());
            }
            return null;
        }


        public static void Draw(float WindowWidth, float WindowHeight, int UnixTime, RenderSurface rs) 
        {
            // The lock is held while every overlay draws, so Monitor's swap waits until the
            // frame's drawing is finished.
            lock (GeometryLockObject)
            {
                foreach (var stn in Geometry.Values) stn.Draw(WindowWidth, WindowHeight, UnixTime, rs);
                    
            }
        }

    }
}
