/*
 * Fetches a directory listing over HTTP and turns each of its lines into a WebFile tagged as
 * CFRadial for the base poller. GetFiles builds the listing address from URL, SensorName and the
 * normalised SubPath. It waits on the request by polling, reports the numeric status to the main
 * window, then splits the body into lines. Any failure is logged and yields the files gathered so
 * far.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using GURU2.Data;
using DataSources = GURU2.Data.DataSources;

namespace GURU2.Polling
{
    public class GURUPoller : HTTPPoller
    {
        public GURUPoller(LiveDataSeries liveDataSeries, string Sensor, int IntervalMilliseconds, string Datastore, string URL) : base(liveDataSeries, Sensor, DataSources.FileFormat.NEXRADMessage, IntervalMilliseconds, Datastore, URL)
        {
            // ExpectedFormat is set after the base constructor and Initialize have run, so it
            // replaces the NEXRADMessage format passed to the base.
            Initialize(liveDataSeries, Sensor, IntervalMilliseconds, Datastore);
            this.ExpectedFormat = DataSources.FileFormat.CFRadial;
        }

        public override List<WebFile> GetFiles()
        {
            List<WebFile> Files = new List<WebFile>();
            try
            {
                string _SubPath = DataSeries.PollingSource.SubPath;
                // Normalises SubPath to exactly one leading and trailing slash: "vol" becomes
                // "/vol/", and an empty value becomes "/".
                if (_SubPath.Length > 0)
                {
                    if (!_SubPath.StartsWith("/")) _SubPath = "/" + _SubPath;
                    if (!_SubPath.EndsWith("/")) _SubPath = _SubPath + "/";
                }
                else
                {
                    _SubPath = "/";
                }
                string tvfile = URL + @SensorName + _SubPath + "dir.list";

                var httpClient = new HttpClient { DefaultRequestHeaders = {  { "User-Agent", "Mozilla/5.0 (compatible; GURU2/1.0)" } }, Timeout = new TimeSpan(0,2,0) };

                // The request runs asynchronously but this method blocks the calling thread,
                // polling every 5 ms until the response and then the body are complete.
                var messageTask = httpClient.GetAsync(new Uri(tvfile, UriKind.Absolute));
                while (!messageTask.IsCompleted) System.Threading.Thread.Sleep(5);

                var str = messageTask.Result.Content.ReadAsStringAsync();
                while (!str.IsCompleted) System.Threading.Thread.Sleep(5);

                // Shows the numeric status, for example "KXYZ: 200", before the body is parsed;
                // the body is parsed whatever the status.
                Program.winMain.UpdateStatusLabel(DataSeries.SensorName + ": " + ((short)messageTask.Result.StatusCode).ToString());
                string[] Lines = str.Result.Replace("<br/>\\r\\n", "\n").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string s in Lines)
                {
                    // Each line must be "<number> <name>" split on single spaces: "1234 a.nc"
                    // gives WebFile("a.nc", 1234, CFRadial). A line with no second field or a
                    // non-integer first field throws, so the catch returns only the files added
                    // before it.
                    string[] op = s.Trim().Split(new char[] { ' ' });
                    WebFile wf = new WebFile(op[1], Convert.ToInt32(op[0]), DataSources.FileFormat.CFRadial);
                    Files.Add(wf);
                }
            }
            catch {  HTTPPoller.dbg("Unable to retrieve file list."); }
            return Files;
        }
    }
}
