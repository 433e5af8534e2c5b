/*
 * Lists a mirrored S3 bucket of GOES imagery for the last hour or two, keeps the files of the
 * configured sector for each requested product and band, and bundles every set of bands that share
 * one start time into a GURU-PK zip that the data series ingests. GetBandFiles lists and parses
 * keys through GOESFileInfo, DoArchive matches start times across bands, and DownloadFiles stages,
 * zips, moves and ingests each set. Loop prunes packages older than 24 hours and repeats the pass
 * every polling interval, while GetArchive runs one pass on the thread pool.
 */
using GURU.Core.Threading;
using GURU2.Data;
using GURU2.Data.DataSources;
using GURU2.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace GURU2.Polling
{
    public class GOESBandPoller : HTTPPoller
    {
        public string Satellite, Bucket, Sector, Product;
        /// <summary>
        /// Products and Bands are parallel, so entry i pairs a product prefix with one band number,
        /// and Products must be at least as long as Bands.
        /// </summary>
        public List<string> Products;
        public List<int> Bands;

        public List<string> UniqueProducts;
        public List<List<int>> ProductBands;

        private Wrapper<bool> ArchiveKill = new Wrapper<bool>();

        private ConcurrentBag<string> GeneratedPKs = new ConcurrentBag<string>();

        public GOESBandPoller(LiveDataSeries liveDataSeries, string Sensor, string ProductName, FileFormat ExpectedFormat, int IntervalMilliseconds, string Datastore, string Bucket, string Sector, List<string> Products, List<int> Bands) : base(liveDataSeries, Sensor, ExpectedFormat, IntervalMilliseconds, Datastore)
        {
            this.Bucket = Bucket;
            this.Sector = Sector;
            this.Products = Products;
            this.Bands = Bands;
            this.Product = ProductName;
            UniqueProducts = this.Products.Distinct().ToList();
            ProductBands = new();

            // Each unique product gets one band list, and then each band is appended to the list
            // of its product. For Products [A,B,A] and Bands [1,2,3] with UniqueProducts [A,B],
            // ProductBands becomes [[1,3],[2]].
            UniqueProducts.ForEach(x => ProductBands.Add(new List<int>()));
            for (int i = 0; i < this.Bands.Count; i++)
            {
                ProductBands[UniqueProducts.IndexOf(this.Products[i])].Add(this.Bands[i]);
            }
        }

        /// <summary>
        /// Returns one file list per band, ordered by ProductBands rather than by Bands. In the
        /// example above, index 0 is band 1, index 1 is band 3 and index 2 is band 2.
        /// </summary>
        public List<List<WebFile>> GetBandFiles()
        {
            // Now is one hour in the past and New is the present. The present hour is added only
            // when it differs, so files just across an hour boundary are still seen.
            DateTime Now = DateTime.UtcNow.Subtract(new TimeSpan(1, 0, 0));
            DateTime New = DateTime.UtcNow;
            List<DateTime> Times = new List<DateTime>();
            Times.Add(Now);
            if (New.Hour != Now.Hour)
            {
                Times.Add(New);
            }
            AmazonS3Client client = Hosts.S3Client();
            List<List<WebFile>> FileLists = new List<List<WebFile>>();
            foreach (DateTime Time in Times)
            {
                // Days since January 1 plus one gives the ordinal day, zero-padded to three digits
                // in the prefix, so day 32 becomes 032 and hour 5 becomes 05.
                int DayOfYear = (int)(Time - new DateTime(Time.Year, 1, 1)).TotalDays + 1;
                int i = 0;
                for (int p = 0; p < UniqueProducts.Count; p++)
                {
                    List<GOESFileInfo> FileInfos = new List<GOESFileInfo>();
                    ListObjectsV2Request Initial = new ListObjectsV2Request()
                    {
                        BucketName = Bucket,
                        Prefix = UniqueProducts[p] + "/" + Time.Year + "/" + DayOfYear.ToString().PadLeft(3, '0') + "/" + Time.Hour.ToString().PadLeft(2, '0') + "/",
                        Delimiter = "/",
                        MaxKeys = 1000
                    };
                    ListObjectsV2Response Response;
                    try
                    {
                        // Pages through the listing with the continuation token until the response
                        // is no longer truncated. An exception stops paging and is printed, and
                        // whatever was gathered so far is still used.
                        do
                        {
                            Response = client.ListObjectsV2Async(Initial).GetAwaiter().GetResult();
                            foreach (var s3obj in Response.S3Objects)
                            {
                                FileInfos.Add(new GOESFileInfo(Bucket, s3obj.Key, Sector, (int)s3obj.Size));
                            }
                            Initial.ContinuationToken = Response.NextContinuationToken;
                        } while (Response.IsTruncated);
                    }
                    catch (Exception E)
                    {
                        Console.WriteLine(E.Message + "\n" + E.StackTrace);
                    }
                    if (Satellite == null && FileInfos.Count > 0)
                    {
                        Satellite = FileInfos[0].Satellite;
                    }
                    for (int b = 0; b < ProductBands[p].Count; b++)
                    {
                        List<WebFile> Files = FileInfos.Where(x => x.Band == ProductBands[p][b] && x.Sector == Sector).Select(x => new WebFile(x.URL, x.Size, x.StartTime)).ToList();
                        // On the first hour pass each band's list is appended. On the second pass
                        // FileLists is already full, so that hour's files are joined onto the list
                        // at index b + i.
                        if (FileLists.Count < Bands.Count)
                        {
                            FileLists.Add(Files);
                        }
                        else
                        {
                            FileLists[b + i] = FileLists[b + i].Concat(Files).ToList();
                        }
                    }
                    i += ProductBands[p].Count;
                }
            }
            return FileLists;
        }

        public override void GetArchive(int DurationMinutes = 9999999)
        {
            ArchiverActive = true;
            ThreadPool.QueueUserWorkItem(DoArchive, DurationMinutes);
        }

        private void DoArchive(object StateInfo)
        {
            try
            {
                List<List<WebFile>> Files = GetBandFiles().Select(x => x.Where(y => y.Time > DateTime.UtcNow.Subtract(new TimeSpan(0, (int)StateInfo, 0))).ToList()).ToList();
                List<List<WebFile>> fileGroups = new List<List<WebFile>>();
                List<List<DateTime>> dateTimes = Files.Select(x => x.Select(y => y.Time).ToList()).ToList();
                // Each band-0 file anchors a group. Its start time is looked up in every other
                // band, and the group is kept only if every band has a file with that exact time.
                // With band 0 at t1 and t2 and band 1 only at t2, just the t2 group survives.
                for (int i = 0; i < Files[0].Count; i++)
                {
                    List<int> FileIndexes = new List<int>() { i };
                    for (int j = 1; j < dateTimes.Count; j++)
                    {
                        FileIndexes.Add(dateTimes[j].IndexOf(dateTimes[0][i]));
                    }
                    if (!FileIndexes.Contains(-1))
                    {
                        fileGroups.Add(new List<WebFile>());
                        for (int k = 0; k < Files.Count; k++)
                        {
                            fileGroups.Last().Add(Files[k][FileIndexes[k]]);
                        }
                    }
                }
                // Groups are downloaded in reverse of the band-0 order. Any exception, including
                // an empty band list at Files[0], ends the pass silently, and the flag is still
                // cleared.
                for (int i = fileGroups.Count - 1; i >= 0; i--)
                {
                    DownloadFiles(fileGroups[i].ToList());
                }
            }
            catch { }
            ArchiverActive = false;
        }

        public override void Loop()
        {
            Directory.CreateDirectory(DestinationDirectory);

            //File Management
            string[] Files = Directory.GetFiles(DestinationDirectory);
            foreach (string File in Files)
            {
                try
                {
                    // Names are split at the last backslash. A name that fails to parse comes back
                    // as 1970, so it also counts as older than 24 hours and is deleted.
                    DateTime FileTime = WebFile.ParseFilename(File.Substring(File.LastIndexOf('\\') + 1), ExpectedFormat);
                    if ((DateTime.UtcNow - FileTime).TotalHours > 24)
                    {//24 Hour forced deletion in case Guru was dorment for a while
                        System.IO.File.Delete(File);
                    }
                }
                catch { }
            }

            //Unlike NOAA mrms, mirrored sources are not gauranteed to have all of the desired bands, so we do a test download to provide 5 minutes for bands to populate
            GetBandFiles().Select(x => x.Where(y => y.Time > DateTime.UtcNow.Subtract(new TimeSpan(0, 15, 0))).ToList()).ToList(); //Purges accessed but undownloaded content

            //Archiver and Downloader
            DoArchive(15);
            Thread.Sleep(PollingIntervalMilliseconds);
            while (!ThreadKill.Value)
            {
                DoArchive(15);
                Thread.Sleep(PollingIntervalMilliseconds);
            }
            isAlive = false;
        }

        public void DownloadFiles(List<WebFile> Files)
        {
            // Every file in a group shares one start time, so the first file's time names the
            // package. WebFile.ParseFilename later reads that date and time back from the fifth
            // and sixth dot-separated parts.
            string GPKFileName = "GPK.SAT." + Satellite + Sector + "." + Product + "." + Files[0].Time.ToString("yyyyMMdd.HHmmss") + ".zip";
            if (GeneratedPKs.Contains(GPKFileName))
            {
                return;
            }
            // A package already on disk is not downloaded again but is still ingested below. Paths
            // are joined by plain concatenation, so DestinationDirectory and the Staging folder
            // must end with a separator.
            if (!File.Exists(DestinationDirectory + GPKFileName))
            {
                List<string> ReferenceFileNames = new List<string>();
                for (int i = 0; i < Files.Count; i++)
                {
                    // FileName holds the full object URL here. Each body is read as ContentLength
                    // bytes into a staging file named after the last URL segment.
                    HttpWebRequest req = WebRequest.CreateHttp(Files[i].FileName);
                    req.Timeout = 60000;
                    WebResponse Response = req.GetResponse();
                    BinaryReader BR = new BinaryReader(Response.GetResponseStream());
                    string FileName = Files[i].FileName.Substring(Files[i].FileName.LastIndexOf('/') + 1);
                    ReferenceFileNames.Add(FileName);
                    FileStream FS = new FileStream(ApplicationData.Folders["Staging"] + FileName, FileMode.OpenOrCreate);
                    FS.Write(BR.ReadBytes((int)Response.ContentLength), 0, (int)Response.ContentLength);
                    FS.Close();
                    Response.Close();
                    BR.Close();
                }
                ZipArchive zipper = new ZipArchive(new FileStream(ApplicationData.Folders["Staging"] + GPKFileName, FileMode.Create), ZipArchiveMode.Create);
                foreach (string File in ReferenceFileNames)
                {
                    zipper.CreateEntryFromFile(ApplicationData.Folders["Staging"] + File, File);
                }
                // The manifest lists the format, the sensor and one DATA line per file in band
                // order. The writer is closed before the archive is disposed, so the entry is
                // complete when the zip is written.
                StreamWriter GPKWriter = new StreamWriter(zipper.CreateEntry("guru-pk.txt").Open());
                GPKWriter.WriteLine("[GURU-PK]");
                GPKWriter.WriteLine("VRSN 1");
                GPKWriter.WriteLine("FRMT satellite-multiproduct-01");
                GPKWriter.WriteLine("SNSR " + SensorName);
                foreach (string File in ReferenceFileNames)
                {
                    GPKWriter.WriteLine("DATA " + File);
                }
                GPKWriter.Close();
                zipper.Dispose();
                foreach (string File in ReferenceFileNames)
                {
                    System.IO.File.Delete(ApplicationData.Folders["Staging"] + File);
                }
                // The zip is assembled in staging and moved only when finished, so the existence
                // check above never sees a partial package.
                File.Move(ApplicationData.Folders["Staging"] + GPKFileName, DestinationDirectory + GPKFileName);
            }
            //Wrap it up
            if (!ThreadKill.Value)
            {
                // When the kill flag is set, the finished package stays on disk but is neither
                // recorded nor ingested, so a later run ingests it through the existence check.
                GeneratedPKs.Add(GPKFileName);
                DataFile PKFile = new DataFile(DestinationDirectory + GPKFileName);
                PKFile.Format = FileFormat.GURU_PK;
                DataSeries.IngestDataFile(PKFile);
            }
        }
    }
}
