/*
 * Polls remote directories over FTP or HTTP for sensor data files, saves new or grown files to a
 * local folder and hands each ingestible one to a LiveDataSeries. Begin starts Loop on a named
 * thread. Loop deletes local files older than 24 hours and fetches files from the last 15 minutes.
 * It then repeats a pass of listing, downloading and raising DataSourcePolledEvent, sleeping the
 * polling interval after each pass, until End sets the kill flag. GetArchive runs the same
 * backfill on a thread pool worker, which shares the download bookkeeping with the loop thread.
 * FTPPoller refetches whole files, while HTTPPoller fetches only the missing tail of a growing
 * file, using a listing that GRLevelXPoller reads from a dir.list text file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Drawing;
using GURU2.Utilities;
using GURU2.Data.DataSources;
using GURU2.Data;
using GURU2.Events;
using GURU.Core.Threading;
using System.Threading;

namespace GURU2.Polling
{
    public class FTPPoller : Poller
    {
        public string Host = "";
        public string Username = "";
        public string Password = "";
        public string PathToData = "";
        private bool FirstRun = true;
        /// <summary>
        /// Loop checks this flag once per pass and End sets it, so a stop takes effect only after
        /// the current sleep ends.
        /// </summary>
        Wrapper<bool> ThreadKill = new Wrapper<bool>();
        /// <summary>
        /// Full URLs of files that were already ingested. DownloadFile returns early for these, so
        /// each one is fetched and ingested at most once.
        /// </summary>
        List<string> DownloadedFiles = new List<string>();

        /// <summary>
        /// Time of the last dated listing, compared by day with the current UTC time so that the
        /// first listing after midnight also covers the previous day's directory.
        /// </summary>
        public DateTime LastCheck = DateTime.UtcNow;
        private string LastProcessedFile;

        /// <summary>
        /// PathToData loses one leading slash and is then placed under the sensor's folder, e.g.
        /// Radar "KTLX" with "/data/" gives "data/" and then "/KTLX/data/", which GetFiles appends
        /// to Host.
        /// </summary>
        public FTPPoller(LiveDataSeries DataSeries, string Radar, int IntervalMilliseconds, string Datastore, string inHost, string inUsername, string inPassword, string inPathToData)
        {
            this.SensorName = Radar;
            Host = inHost;
            Username = inUsername;
            Password = inPassword;
            PathToData = inPathToData;
            DataStore = Datastore;
            if (this.PathToData.StartsWith("/"))
                this.PathToData = PathToData.Substring(1);
            PathToData = "/" + SensorName + "/" + PathToData;

            Initialize(DataSeries, this.SensorName, IntervalMilliseconds, Datastore);
        }

        /// <summary>
        /// Creates the datastore folder and deletes every file in it, so a new FTPPoller always
        /// starts with an empty local store.
        /// </summary>
        public override void Initialize(LiveDataSeries DataSeries, string Sensor, int IntervalMilliseconds, string Datastore)
        {
            PollingIntervalMilliseconds = IntervalMilliseconds;
            this.DataSeries = DataSeries;

            string datastore = Datastore;
            Directory.CreateDirectory(datastore);
            foreach (string file in Directory.GetFiles(datastore))
                File.Delete(file);
        }

        /// <summary>
        /// Returns at once. ArchiverActive stays true until the queued worker finishes, whether or
        /// not the downloads succeed.
        /// </summary>
        public override void GetArchive(int DurationMinutes)
        {
            ArchiverActive = true;
            ThreadPool.QueueUserWorkItem(DoArchive, DurationMinutes);
        }

        private void DoArchive(object StateInfo)
        {
            // The duration arrives boxed as the thread pool state object, so the cast fails unless
            // an int was passed.
            int DurationMinutes = (int)StateInfo;
            try
            {
                // ToList parses the timestamp in every listed name. If any one name fails to
                // parse, the whole pass ends in the empty catch and nothing is downloaded.
                var fileList = GetFiles().Where(x => !x.EndsWith(".php") && (DateTime.UtcNow - WebFile.ParseFilename(x)).TotalMinutes < DurationMinutes).ToList();
                foreach (var file in fileList)
                    DownloadFile(file);
            }
            catch
            {
            }
            ArchiverActive = false;
        }

        /// <summary>
        /// Does the same work as DoArchive but leaves ArchiverActive untouched. Loop calls it on
        /// every pass with a 15 minute window.
        /// </summary>
        private void Poll(int duration)
        {
            try
            {
                var fileList = GetFiles().Where(x => !x.EndsWith(".php") && (DateTime.UtcNow - WebFile.ParseFilename(x)).TotalMinutes < duration).ToList();
                foreach (var file in fileList)
                    DownloadFile(file);
            }
            catch
            {
            }
        }

        public override void Begin()
        {
            // The flag is reset first, so a poller that was stopped with End can be started again.
            ThreadKill.Value = false;
            isAlive = true;
            ThreadManager.LaunchThread(Loop, ref ThreadKill, SensorName + " Polling", ThreadPriority.Normal);
        }

        public override void SetPollingInterval(int IntervalMilliseconds)
        {
        }

        public override void End()
        {
            ThreadKill.Value = true;
        }

        public void Loop()
        {
            // Startup cleanup: a local file is removed once the timestamp in its name is more than
            // 24 hours old. Files whose names fail to parse are kept, because the catch is empty.
            Directory.CreateDirectory(DataStore);
            foreach (string file in Directory.GetFiles(DataStore))
            {
                try
                {
                    // The name is taken after the last backslash, which assumes Windows-style
                    // separators in paths returned by Directory.GetFiles.
                    DateTime time = WebFile.ParseFilename(file.Substring(file.LastIndexOf('\\') + 1), ExpectedFormat);
                    if ((DateTime.UtcNow - time).TotalHours > 24)
                        File.Delete(file);
                }
                catch { }
            }

            // Runs on the loop thread rather than the thread pool, so the first backfill finishes
            // before the first sleep, and ArchiverActive is false again when it returns.
            DoArchive(15);
            Thread.Sleep(PollingIntervalMilliseconds);
            while (!ThreadKill.Value)
            {
                Poll(15);
                Dispatcher.SendEvent(new GURU2.Events.DataSourcePolledEvent(DataSeries));
                Thread.Sleep(PollingIntervalMilliseconds);
            }
            isAlive = false;
        }


        /// <summary>
        /// File is a full FTP URL and the local name is the text after its last slash. The whole
        /// remote file is read into memory and written to disk only when it is longer than the
        /// local copy. It is ingested, and then remembered in DownloadedFiles, only when DataFile
        /// reports it as ingestible.
        /// </summary>
        public void DownloadFile(string File)
        {
            try
            {
                string fileName = File.Substring(File.LastIndexOf('/') + 1);
                if (!IsPlainFileName(fileName))
                {
                    dbg("Skipping file with invalid name: " + fileName);
                    return;
                }
                // The local path joins the polling folder, the source name and the sensor name
                // with backslashes, so the Polling folder value must already end with a separator.
                string file = GURU2.Utilities.ApplicationData.Folders["Polling"] + DataSeries.PollingSource.Name + "\\" + SensorName + "\\" + fileName;
                string url = File;

                // Checked before any network call, so a file that was ingested earlier costs
                // nothing on later passes.
                if (DownloadedFiles.Contains(url))
                    return;

                int fileExistingLength = 0;
                if (System.IO.File.Exists(file))
                {
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(file);
                    fileExistingLength = (int)fileInfo.Length;
                }

                FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(File);
                ftpRequest.Credentials = new NetworkCredential(Username, Password);
                ftpRequest.Method = WebRequestMethods.Ftp.DownloadFile;
                ftpRequest.Timeout = 100000;

                FtpWebResponse response = (FtpWebResponse)ftpRequest.GetResponse();

                Stream responseStream = response.GetResponseStream();
                MemoryStream outputStream = new MemoryStream();
                responseStream.CopyTo(outputStream);
                responseStream.Close();
                response.Dispose();
                outputStream.Position = 0;
                // Size gate: with a 5000 byte local copy, a 5000 byte download is dropped and the
                // method returns, while a 6000 byte download replaces the whole file because of
                // FileMode.Create.
                if (outputStream.Length > fileExistingLength)
                {
                    FileStream fileStream = new FileStream(file, FileMode.Create);
                    outputStream.CopyTo(fileStream);
                    fileStream.Close();
                }
                else
                    return;

                DataFile df = new DataFile(file);

                // When the series overrides the sensor name, the file is relabelled, keeps this
                // poller's name as OverrideRadarName and is told to use NMEA data.
                if (DataSeries.OverrideSensorName != null)
                {
                    df.SensorName = DataSeries.OverrideSensorName;
                    df.OverrideRadarName = SensorName;
                    df.UseNMEAData = true;
                }

                if (df.isIngestible)
                {
                    DataSeries.IngestDataFile(df);
                    DownloadedFiles.Add(File);
                }
                else
                    df.Free();

                LastProcessedFile = File;
            }
            catch (Exception ex)
            {
                dbg("File download failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A path containing %UTC_DATE% is treated as one directory per UTC day. Listing failures
        /// return an empty list, so callers see nothing to download rather than an exception.
        /// </summary>
        public List<string> GetFiles()
        {
            try
            {
                List<string> fileList = null;
                if (PathToData.IndexOf("%UTC_DATE%") >= 0)
                {
                    string date = DateTime.UtcNow.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                    List<string> todayFileList = GetDirectoryListing((Host + PathToData).Replace("%UTC_DATE%", date));
                    // Rollover example: if LastCheck is day 14 at 23:58 and the current time is
                    // day 15 at 00:01, the days differ, so yesterday's entries are listed first
                    // and today's after them. Only the day of the month is compared.
                    if (LastCheck.Day != DateTime.UtcNow.Day)
                    {
                        string yesterday = DateTime.UtcNow.Subtract(new TimeSpan(1, 0, 0, 0)).ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                        fileList = GetDirectoryListing((Host + PathToData).Replace("%UTC_DATE%", yesterday)).Concat(todayFileList).ToList();
                    }
                    else
                         fileList = todayFileList;
                    LastCheck = DateTime.UtcNow;
                }
                else
                {
                    fileList = GetDirectoryListing(Host + PathToData).Where(x => !x.Substring(x.LastIndexOf('/') + 1).StartsWith(".") && !x.EndsWith(".php")).ToList();
                }

                return fileList;
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Sends an FTP name list request and appends each returned line to URL, so URL must end
        /// with a slash to form usable file URLs.
        /// </summary>
        public List<string> GetDirectoryListing(string URL)
        {            
            List<string> ret = new List<string>();

            FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(URL);
            ftpRequest.Credentials = new NetworkCredential(Username, Password);
            ftpRequest.Method = WebRequestMethods.Ftp.ListDirectory;
            ftpRequest.Timeout = 100000;


            FtpWebResponse response;
            try
            {
                response = (FtpWebResponse)ftpRequest.GetResponse();
            }
            catch
            {
                // Only a failed request is turned into an empty list. Errors while reading the
                // stream propagate to the caller, which for GetFiles means its own empty-list
                // catch.
                return ret;
            }
            StreamReader reader = new StreamReader(response.GetResponseStream());

            string line = reader.ReadLine();

            // Reading stops at the first empty line, so any entries that follow a blank line are
            // not included.
            while (!string.IsNullOrEmpty(line))
            {
                ret.Add(URL + line);
                line = reader.ReadLine();
            }
            reader.Close();
            response.Close();
            ftpRequest.Abort();
            return ret;
        }

        /// <summary>
        /// Accepts only a bare name: it rejects empty, "." and "..", and any character that
        /// Path.GetInvalidFileNameChars forbids, which includes the directory separator. The joined
        /// local path therefore stays a single entry inside the target folder.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".." && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Diagnostic output for both pollers is printed in IndianRed under the "Poller" tag.
        /// </summary>
        protected static void dbg(string text)
        {
            Program.Print(Color.IndianRed, "Poller", text);
        }
    }

    public class HTTPPoller : Poller
    {
        protected string  URL = "";
        protected string DestinationDirectory = "";
        private bool FirstRun = true;
        internal Wrapper<bool> ThreadKill = new Wrapper<bool>();
        /// <summary>
        /// Maps a file name to the number of bytes already saved and ingested. DownloadFile uses it
        /// to request only the bytes after that point.
        /// </summary>
        private Dictionary<string, int> FileDownloadProgress = new Dictionary<string, int>();
        private WebFile LastProcessedFile;


        public HTTPPoller(LiveDataSeries liveDataSeries, string Sensor, FileFormat ExpectedFormat, int IntervalMilliseconds, string Datastore, string URL)
        {
            this.URL = URL;
            this.ExpectedFormat = ExpectedFormat;
            Initialize(liveDataSeries, Sensor, IntervalMilliseconds, Datastore);
        }

        /// <summary>
        /// For subclasses that build their own listing. URL starts empty here and is assigned by
        /// the subclass.
        /// </summary>
        protected HTTPPoller(LiveDataSeries liveDataSeries, string Sensor, FileFormat ExpectedFormat, int IntervalMilliseconds, string Datastore)
        {
            this.URL = "";
            this.ExpectedFormat = ExpectedFormat;
            Initialize(liveDataSeries, Sensor, IntervalMilliseconds, Datastore);
        }

        /// <summary>
        /// Unlike FTPPoller, this neither creates nor clears the destination folder. Loop creates
        /// it later.
        /// </summary>
        public override void Initialize(LiveDataSeries DataSeries,string Sensor, int IntervalMilliseconds, string Datastore)
        {
            SensorName = Sensor;
            DestinationDirectory = Datastore;
            PollingIntervalMilliseconds = IntervalMilliseconds;
            this.DataSeries = DataSeries;
        }

        public override void Begin()
        {
            isAlive = true;
            // ThreadKill is not reset here, unlike in FTPPoller.
            ThreadManager.LaunchThread(Loop, ref ThreadKill, SensorName + " Polling", ThreadPriority.Normal);
        }

        public override void SetPollingInterval(int IntervalMilliseconds)
        {
        }

        public override void End()
        {
            ThreadKill.Value = true;
        }



        public override void GetArchive(int DurationMinutes)
        {
            ArchiverActive = true;
            ThreadPool.QueueUserWorkItem(DoArchive, DurationMinutes);
        }

        private void DoArchive(object StateInfo)
        {
            int DurationMinutes = (int)StateInfo;
            try
            {
                // Filters by the Time already carried by each WebFile, so no file names are parsed
                // here. A throwing GetFiles simply ends the pass in the empty catch.
                var fileList = GetFiles().Where(x => (DateTime.UtcNow - x.Time).TotalMinutes < DurationMinutes).ToList();
                foreach (var file in fileList)
                    DownloadFile(file);
            }
            catch
            {
            }
            ArchiverActive = false;
        }

        /// <summary>
        /// Same startup order as FTPPoller: prune files older than 24 hours, backfill 15 minutes,
        /// then sleep. Each pass afterwards looks only at the newest entries of the listing.
        /// </summary>
        public virtual void Loop()
        {
            Directory.CreateDirectory(DestinationDirectory);
            foreach (string file in Directory.GetFiles(DestinationDirectory))
            {
                try
                {
                    DateTime time = WebFile.ParseFilename(file.Substring(file.LastIndexOf('\\') + 1), ExpectedFormat);
                    if ((DateTime.UtcNow - time).TotalHours > 24)
                        File.Delete(file);
                }
                catch { }
            }

            DoArchive(15);

            List<WebFile> Files = GetFiles();
            Thread.Sleep(PollingIntervalMilliseconds);

            while (!ThreadKill.Value)
            {
                Files = GetFiles();

                // For NEXRADMessage, once a new file appears after the last processed one, the
                // second-newest file is fetched again so that its final bytes are ingested.
                if (ExpectedFormat == FileFormat.NEXRADMessage && Files.Count > 1)
                {
                    if (LastProcessedFile != null && Files.Last().FileName != LastProcessedFile.FileName)
                    {
                        //Search back one file
                        dbg(LastProcessedFile.FileName + ": Completed. Rechecking...");
                        DownloadFile(Files[Files.Count - 2]);
                    }
                }

                if (Files.Count > 0)
                {
                    // Trace: list [A 1000, B 200] with LastProcessedFile A at 800. The name check
                    // above re-fetches A, making LastProcessedFile A at 1000. Here 200 differs
                    // from 1000, so B is fetched as well. Other formats fetch the newest file only
                    // when its name changes.
                    if (ExpectedFormat == FileFormat.NEXRADMessage && (LastProcessedFile == null || Files.Last().Size != LastProcessedFile.Size))
                    {
                        DownloadFile(Files[Files.Count - 1]);
                    }
                    else
                        if (LastProcessedFile == null || Files.Last().FileName != LastProcessedFile.FileName)
                        DownloadFile(Files[Files.Count - 1]);
                }

                Dispatcher.SendEvent(new GURU2.Events.DataSourcePolledEvent(DataSeries));
                Thread.Sleep(PollingIntervalMilliseconds);
            }
            isAlive = false;
        }

        /// <summary>
        /// Three paths: a local copy that already matches the listed size is ingested from disk.
        /// Otherwise a request learns the current length, and only the bytes beyond
        /// FileDownloadProgress are fetched, either as a range appended to the file or as a full
        /// download. LastProcessedFile is updated whenever the method reaches the end of the try
        /// block.
        /// </summary>
        public void DownloadFile(WebFile File)
        {            
            Program.winMain.UpdateStatusLabel(DataSeries.SensorName + ": " + File.Size + " bytes");
            try
            {
                if (!IsPlainFileName(File.FileName))
                {
                    dbg("Skipping file with invalid name: " + File.FileName);
                    return;
                }
                // DestinationDirectory is joined directly to the name, so it must end with a
                // separator.
                string file = DestinationDirectory + File.FileName;
                // The "//" replacement handles an empty SubPath: "/" + "" + "/" becomes "/",
                // giving URL + "KTLX/" + name.
                string url = URL + SensorName + ("/" + DataSeries.PollingSource.SubPath + "/").Replace("//", "/") + File.FileName;

                if (System.IO.File.Exists(file))
                    try
                    {
                        FileInfo info = new FileInfo(file);
                        // A local file whose length equals the listed size counts as complete. It
                        // is ingested without any network call and progress is set to its full
                        // size. Errors while reading it fall through to the download path.
                        if (info.Length == File.Size)
                        {
                            DataFile df = new DataFile(file);
                            if (df.isIngestible == true)
                            {
                                if (!FileDownloadProgress.ContainsKey(File.FileName))
                                    FileDownloadProgress.Add(File.FileName, 0);
                                FileDownloadProgress[File.FileName] = File.Size;
                                DataSeries.IngestDataFile(df);
                                LastProcessedFile = File;
                            }
                            else
                                df.Free();
                            return;
                        }
                    }
                    catch { }

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
                webRequest.Timeout = 60000;
                WebResponse webResponse = webRequest.GetResponse();
                // ContentLength is -1 when the server does not report a length, so the listed size
                // is kept in that case. Otherwise the WebFile's Size is replaced, which also
                // changes the object that LastProcessedFile may later point to.
                int length = (int)webResponse.ContentLength;
                if (length > 0)
                    File.Size = length;
                webResponse.Dispose();

                int existingLength = 0;
                if (FileDownloadProgress.ContainsKey(File.FileName))
                    existingLength = FileDownloadProgress[File.FileName];
                // Example: 800 bytes recorded and 1000 reported gives 200 new bytes. Zero or a
                // negative value means there is nothing to fetch.
                int newLength = File.Size - existingLength;
                if (newLength > 0)
                {
                    dbg(File.FileName + ": " + newLength.ToString() + " new bytes");
                    Directory.CreateDirectory(DestinationDirectory);                    

                    if (existingLength != 0)//Partial download, use HTTPRequest to get just the data we didn't already use
                    {
                        HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(url);
                        // AddRange treats its end as inclusive, so the request covers bytes 800 to
                        // 1000, but only newLength bytes are read from the response.
                        httpRequest.AddRange(existingLength, File.Size);
                        httpRequest.Timeout = 50000;
                        WebResponse response;
                        try
                        {
                            response = httpRequest.GetResponse();
                        }
                        catch 
                        {
                            // Progress is left unchanged, so the same range is requested again on
                            // a later pass.
                            return;
                        }
                        BinaryReader reader = new BinaryReader(response.GetResponseStream());
                        // The tail is written at the current end of the local file, so this relies
                        // on the file holding exactly existingLength bytes.
                        FileStream writer = new FileStream(file, FileMode.OpenOrCreate);
                        writer.Position = writer.Length;
                        writer.Write(reader.ReadBytes(newLength), 0, newLength);
                        writer.Close();
                        response.Close();
                        reader.Close();
                    }
                    else //Have to download a whole new copy - our existing copy is useless
                    {
                        FileStream writer = new FileStream(file, FileMode.OpenOrCreate);
                        WebClient client = new WebClient();
                        // Normalises SubPath to have exactly one slash at each end, e.g. "a/b"
                        // becomes "/a/b/" and an empty value becomes "/", then rebuilds the
                        // download URL.
                        string subPath = DataSeries.PollingSource.SubPath;
                        if (subPath.Length > 0)
                        {
                            if (!subPath.StartsWith("/"))
                                subPath = "/" + subPath;
                            if (!subPath.EndsWith("/"))
                                subPath = subPath + "/";
                        }
                        else
                            subPath = "/";
                        url = URL + SensorName + subPath + File.FileName;
                        byte[] FileData = client.DownloadData(url);
                        writer.Write(FileData, 0, FileData.Length);
                        writer.Close();
                    }

                    if (!FileDownloadProgress.ContainsKey(File.FileName))
                        FileDownloadProgress.Add(File.FileName, 0);
                    // Progress is set to the full size before ingestion, so the next pass asks
                    // only for bytes that arrive after this point.
                    FileDownloadProgress[File.FileName] = File.Size;

                    DataFile df = new DataFile(file);

                    // Unlike FTPPoller, the override here does not turn on NMEA data.
                    if (DataSeries.OverrideSensorName != null)
                    {
                        df.SensorName = DataSeries.OverrideSensorName;
                        df.OverrideRadarName = SensorName;
                    }

                    if (df.isIngestible)
                        DataSeries.IngestDataFile(df);
                    else
                        df.Free();
                }
                else
                {
                    dbg(File.FileName + ": no change");
                }

                LastProcessedFile = File;
            }
            catch (Exception ex)
            {
                dbg("File download failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Subclasses supply the listing that Loop and DoArchive use. Loop treats the last entry as
        /// the newest file.
        /// </summary>
        public virtual List<WebFile> GetFiles()
        {
            return null;
        }

        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".." && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        protected static void dbg(string text)
        {
            Program.Print(Color.IndianRed, "Poller", text);
        }

    }

    public class GRLevelXPoller : HTTPPoller
    {

        private const string IAStateURL = @"http://mesonet-nexrad.agron.iastate.edu/level2/raw/";

        public GRLevelXPoller(LiveDataSeries liveDataSeries, string Sensor, int IntervalMilliseconds, string Datastore, string URL):base(liveDataSeries,Sensor,FileFormat.NEXRADMessage,IntervalMilliseconds, Datastore, URL)
        {
            Initialize(liveDataSeries, Sensor, IntervalMilliseconds, Datastore);
        }

        /// <summary>
        /// Downloads URL + sensor + "/dir.list" and reads each non-empty line as a size, a single
        /// space, then a name, e.g. "4096 fileA" gives WebFile("fileA", 4096).
        /// </summary>
        public override List<WebFile> GetFiles()
        {
            List<WebFile> ret = new List<WebFile>();
            try
            {
                string url = URL + SensorName + "/dir.list";
                WebClient client = new WebClient();
                string response = client.DownloadString(url);
                string[] lines = response.Replace("\r", "").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string line in lines)
                {
                    // Splitting on single spaces means a doubled space gives an empty name, which
                    // DownloadFile later skips as invalid.
                    string[] chunks = line.Trim().Split(new char[] { ' ' });
                    WebFile file = new WebFile(chunks[1], Convert.ToInt32(chunks[0]), FileFormat.NEXRADMessage);
                    ret.Add(file);
                }
                
            }
            catch
            {
                // A malformed line ends the parse here, but the entries added before it are still
                // returned.
                dbg("Unable to retrieve file list.");
            }
            return ret;
        }

    }

    public abstract class Poller
    {
        /// <summary>
        /// Set by Begin and cleared only when the loop thread exits after End.
        /// </summary>
        public bool isAlive;
        /// <summary>
        /// Written by the thread pool worker in GetArchive and read from other threads. Volatile
        /// makes those reads see the latest write.
        /// </summary>
        public volatile bool ArchiverActive = false;
        public FileFormat ExpectedFormat = FileFormat.Unknown;
        public string SensorName;

        protected LiveDataSeries DataSeries;

        protected int PollingIntervalMilliseconds;
        /// <summary>
        /// FTPPoller uses this as its local store, while HTTPPoller keeps its own
        /// DestinationDirectory instead.
        /// </summary>
        public string DataStore;

        public abstract void Initialize(LiveDataSeries DataSeries, string Sensor, int IntervalMilliseconds, string Datastore);

        public abstract void Begin();
        public abstract void End();
        public abstract void SetPollingInterval(int IntervalMilliseconds);
        public abstract void GetArchive(int DurationMinutes);
    }
}
