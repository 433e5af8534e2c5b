/*
 * Creates an archive of MRMS CONUS products taken from the public `noaa-mrms-pds` S3 bucket.
 * `Setup` checks the request and stores the archive name, product list and time window in static
 * fields. `Run` reads those fields, so `Setup` must be called first. `Run` lists the bucket's
 * objects for each product on each day the window touches. Then, for every two-minute step, it
 * writes one zip that holds the file nearest in time for each product, plus a `guru-pk.txt`
 * manifest. A lock-guarded flag stops a second run from starting while one is active.
 */
using Amazon.S3;
using Amazon.S3.Model;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;

using GURU2.Polling;
using GURU2.Utilities;

namespace GURU2.Data
{
    public static class MRMSArchiver
    {
        /// <summary>
        /// Guards only `isRunning`; the other static fields are written by `Setup` without taking
        /// the lock.
        /// </summary>
        private static object MRMSLock = new object();
        private static bool isRunning = false;

        private static string ArchiveName = null;
        private static string ProductCollection = null;
        private static List<string> Products = null;

        private static DateTime BgnTime = DateTime.MinValue;
        private static DateTime EndTime = DateTime.MaxValue;

        public static void Setup(string ArchiveName, string ProductCollection, uint UnixTime, uint Duration)
        {
            // This check happens once at entry, so a `Setup` call that begins before `Run` sets
            // the flag can still replace the fields.
            lock (MRMSLock) { if (isRunning) { Program.Print(Color.LightSteelBlue, "MRMS Archiver", "MRMS archiver already running."); return; } }
            // Durations over one day are rejected, so the window spans at most two calendar dates,
            // which is all that the listing step in `Run` queries.
            if (Duration > 86400) { Program.Print(Color.LightSteelBlue, "MRMS Archiver", "Duration too long."); return; }
            if (Directory.Exists(ApplicationData.Folders["Archive"] + ArchiveName)) { Program.Print(Color.LightSteelBlue, "MRMS Archiver", "Archive folder already exists."); return; }
            List<MRMSProduct> info = MRMSGRIB2.GetProductInfo(ProductCollection, true); if (info == null) { Program.Print(Color.LightSteelBlue, "MRMS Archiver", "Invalid MRMS product collection."); return; }
            MRMSArchiver.ArchiveName = ArchiveName; MRMSArchiver.ProductCollection = ProductCollection; Products = info.Select(x => x.Name).ToList();
            BgnTime = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(UnixTime); EndTime = BgnTime.AddSeconds(Duration);
            // Snaps the start down to an even minute, because archive steps are taken every two
            // minutes: 12:37:45 loses its seconds to become 12:37:00, and the odd minute then
            // moves it back to 12:36:00. `EndTime` is computed before this step and is not
            // snapped.
            BgnTime = BgnTime.AddSeconds(BgnTime.Second * -1); if (BgnTime.Minute % 2 > 0) { BgnTime = BgnTime.AddMinutes(-1); }
            Program.Print(Color.LightSteelBlue, "MRMS Archiver", "MRMS archiver configured: " + BgnTime.ToString("yyyy-MM-dd HH:mm:ss") + " - " +  EndTime.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public static void Run()
        {
            // The check and the set happen under one lock so that two concurrent calls cannot both
            // start; the `finally` clears the flag even when a download throws.
            lock (MRMSLock) { if (isRunning) { Program.Print(Color.LightSteelBlue, "MRMS Archiver", "MRMS archiver already running."); return; } isRunning = true; }
            try {

            // collect web file information
            AmazonS3Client aws_s3 = Hosts.S3Client();
            // Objects are stored under one `yyyyMMdd` folder per day, so a second date is queried
            // when the window crosses midnight.
            List<string> query_time = new List<string>(); query_time.Add(BgnTime.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture)); if (BgnTime.Day != EndTime.Day) { query_time.Add(EndTime.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture)); }
            List<List<WebFile>> files = new List<List<WebFile>>();
            for (int p = 0; p < Products.Count; p++)
            {
                files.Add(new List<WebFile>());
                for (int t = 0; t < query_time.Count; t++)
                {
                    // The "/" delimiter limits results to objects directly under the day prefix.
                    // `MaxKeys` of 1440 sets the page size, and further pages are fetched through
                    // the continuation token.
                    ListObjectsV2Request request = new ListObjectsV2Request() { BucketName = "noaa-mrms-pds", MaxKeys = 1440, Prefix = "CONUS/" + Products[p] + "/" + query_time[t] + "/", Delimiter = "/" };
                    try
                    {
                        ListObjectsV2Response response;
                        do
                        {
                            response = aws_s3.ListObjectsV2Async(request).GetAwaiter().GetResult();
                            foreach (S3Object s3_object in response.S3Objects)
                            {
                                // The timestamp is read from the 15 characters just before
                                // ".grib2", in the form `yyyyMMdd-HHmmss`; a key that does not
                                // match makes `ParseExact` throw, which ends this product/day
                                // listing through the catch below.
                                string filename = s3_object.Key; DateTime time = DateTime.ParseExact(filename.Substring(filename.IndexOf(".grib2") - 15, 15), "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                                WebFile file = new WebFile(filename, (int)s3_object.Size, time);
                                files[p].Add(file);
                            }
                            // Each response's token is copied into the same request, so the next
                            // iteration of the loop continues the listing where the previous page
                            // ended.
                            request.ContinuationToken = response.NextContinuationToken;
                        }
                        while (response.IsTruncated);
                    }
                    catch (Exception e) { Console.WriteLine(e.Message + "\n" + e.StackTrace); }
                }
            }

            // convert each time duration to MRMS
            List<int> indexes_beg = new List<int>(); List<int> indexes_end = new List<int>(); List<List<DateTime>> times = new List<List<DateTime>>();
            // Each product's timestamps are kept in the same order as its file list, so an index
            // found in `times[p]` selects the matching entry in `files[p]`.
            for (int p = 0; p < Products.Count; p++) { times.Add(files[p].Select(x => x.Time).ToList()); indexes_beg.Add(times[p].GetClosestIndex(BgnTime)); indexes_end.Add(times[p].GetClosestIndex(EndTime)); }

            WebClient http = new WebClient(); Directory.CreateDirectory(ApplicationData.Folders["Archive"] + ArchiveName);
            // The end bound is exclusive: a 600-second window starting at 12:36 gives zips for
            // 12:36, 12:38, 12:40, 12:42 and 12:44.
            for (DateTime t = BgnTime; t < EndTime; t = t.AddMinutes(2))
            {
                string zip_file = "GPK." + ProductCollection + "." + t.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture) + ".zip";
                ZipArchive zip = new ZipArchive(new FileStream(ApplicationData.Folders["Archive"] + ArchiveName + "\\" + zip_file, FileMode.Create), ZipArchiveMode.Create);
                string pkmsg = "[GURU-PK]" + "\r\n" + "VRSN 1" + "\r\n" + "FRMT " + ProductCollection + "\r\n" + "SNSR " + ProductCollection + "\r\n";
                for (int p = 0; p < Products.Count; p++)
                {
                    // Each product takes the file closest to the step time, so if products are
                    // missing for some steps, neighbouring zips can contain the same file.
                    int index = times[p].GetClosestIndex(t);
                    WebFile file = files[p][index]; string filename = file.FileName.Substring(file.FileName.LastIndexOf('/') + 1); string url = string.Format(Hosts.S3, "noaa-mrms-pds") + file.FileName;
                    Program.Print(Color.LightSteelBlue, "MRMS Archiver", "download: " + filename);
                    byte[] rawdata = http.DownloadData(url);
                    Stream entrystream = zip.CreateEntry(filename).Open();
                    // Gzipped downloads are stored decompressed, but the entry keeps the original
                    // ".gz" name, which is also the name written to the manifest.
                    if (filename.EndsWith(".gz")) { GZipStream irawdata = new GZipStream(new MemoryStream(rawdata), CompressionMode.Decompress); irawdata.CopyTo(entrystream); irawdata.Close(); }
                    else { entrystream.Write(rawdata, 0, rawdata.Length); }
                    entrystream.Close(); pkmsg += "DATA " + filename + "\r\n";
                }
                // The manifest is added after all data entries and lists them as `DATA` lines in
                // product order.
                StreamWriter pkmsg_stream = new StreamWriter(zip.CreateEntry("guru-pk.txt").Open()); pkmsg_stream.Write(pkmsg); pkmsg_stream.Close();
                zip.Dispose(); Program.Print(Color.LightSteelBlue, "MRMS Archiver", "complete: " + zip_file);
            }
            } finally { lock (MRMSLock) { isRunning = false; } }
        }
    }
}
