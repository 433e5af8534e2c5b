/*
 * Scrapes the MRMS HTTP directory listing of each configured product, matches files whose
 * timestamps agree across all products, and packs each matched set into a GURU-PK zip,
 * decompressing gzip bodies, which the data series then ingests. Loop prunes packages older than
 * 24 hours, then repeats DoArchive over the last 15 minutes every polling interval, while
 * GetArchive runs one pass on the thread pool.
 */
using GURU.Core.Threading;
using GURU2.Data;
using GURU2.Data.DataSources;
using GURU2.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;

namespace GURU2.Polling;

public class MRMSPoller : HTTPPoller
{
    private List<MRMSProduct> Products;

    /// <summary>
    /// Written into the FRMT line of each package manifest.
    /// </summary>
    private string GPKFormat = "NONE";

    private Wrapper<bool> ArchiveKill = new Wrapper<bool>();

    private ConcurrentBag<string> GeneratedPKs = new ConcurrentBag<string>();

    public MRMSPoller(LiveDataSeries liveDataSeries, string Sensor, List<MRMSProduct> Products, string GPKFormat, FileFormat ExpectedFormat, int IntervalMilliseconds, string Datastore)
        : base(liveDataSeries, Sensor, ExpectedFormat, IntervalMilliseconds, Datastore)
    {
        this.Products = Products;
        this.GPKFormat = GPKFormat;
    }

    /// <summary>
    /// Returns one list per product, in Products order, built from each href in the listing page. A
    /// link is kept only if it starts with MRMS and is longer than the product name plus 21
    /// characters. Its time is parsed from the 13 characters after its last underscore, so seconds
    /// are dropped.
    /// </summary>
    public List<List<WebFile>> GetProductFiles()
    {
        List<List<WebFile>> list = new List<List<WebFile>>();
        for (int i = 0; i < Products.Count; i++)
        {
            WebClient webClient = new WebClient();
            string text = Hosts.MRMS + "data/" + Products[i].Dimension + "D/" + Products[i].Name + "/";
            string text2 = webClient.DownloadString(text);
            List<WebFile> list2 = new List<WebFile>();
            int j = 0;
            while (j < text2.Length && text2.IndexOf("href=\"", j) >= 0)
            {
                int num = text2.IndexOf("href=\"", j) + 6;
                int num2 = text2.IndexOf("\"", num);
                string text3 = text2.Substring(num, num2 - num);
                // Searching resumes at the closing quote, so each href is read once and the loop
                // ends when none remain.
                j = num2;
                if (text3.StartsWith("MRMS") && text3.Length > Products[i].Name.Length + 21)
                {
                    WebFile item = new WebFile(text3, text + text3, 0, FileFormat.MRMS);
                    list2.Add(item);
                }
            }
            list.Add(list2);
        }
        return list;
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
            List<List<WebFile>> list = (from x in GetProductFiles()
                select x.Where((WebFile y) => y.Time > DateTime.UtcNow.Subtract(new TimeSpan(0, (int)StateInfo, 0))).ToList()).ToList();
            List<List<WebFile>> list2 = new List<List<WebFile>>();
            List<List<DateTime>> list3 = list.Select((List<WebFile> x) => (from y in x
                select y.Time).ToList()).ToList();
            // Each file of the first product is kept only when every other product has a file with
            // exactly the same time.
            for (int i = 0; i < list[0].Count; i++)
            {
                List<int> list4 = new List<int> { i };
                for (int j = 1; j < list3.Count; j++)
                {
                    list4.Add(list3[j].IndexOf(list3[0][i]));
                }
                if (!list4.Contains(-1))
                {
                    list2.Add(new List<WebFile>());
                    for (int k = 0; k < list.Count; k++)
                    {
                        list2.Last().Add(list[k][list4[k]]);
                    }
                }
            }
            // Downloads run in reverse of the first product's listing order, and any exception
            // ends the pass silently.
            for (int num = list2.Count - 1; num >= 0; num--)
            {
                DownloadFiles(list2[num].ToList());
            }
        }
        catch
        {
        }
        ArchiverActive = false;
    }

    public override void Loop()
    {
        Directory.CreateDirectory(DestinationDirectory);
        string[] files = Directory.GetFiles(DestinationDirectory);
        foreach (string text in files)
        {
            try
            {
                DateTime dateTime = WebFile.ParseFilename(text.Substring(text.LastIndexOf('\\') + 1), ExpectedFormat);
                if ((DateTime.UtcNow - dateTime).TotalHours > 24.0)
                {
                    File.Delete(text);
                }
            }
            catch
            {
            }
        }
        // No pass runs before the first kill-flag check.
        while (!ThreadKill.Value)
        {
            DoArchive(15);
            Thread.Sleep(PollingIntervalMilliseconds);
        }
        isAlive = false;
    }

    public void DownloadFiles(List<WebFile> Files)
    {
        // The name is built from the first file's time, which puts the date and time at the fifth
        // and sixth dot-separated parts, where WebFile.ParseFilename expects them.
        string text = "GPK.GRID." + SensorName + "." + Products.Count + "." + Files[0].Time.ToString("yyyyMMdd.HHmmss") + ".zip";
        if (GeneratedPKs.Contains(text))
        {
            return;
        }
        // An existing package is only ingested. Paths are concatenated, so both folders must end
        // with a separator.
        if (!File.Exists(DestinationDirectory + text))
        {
            List<string> list = new List<string>();
            for (int i = 0; i < Files.Count; i++)
            {
                WebResponse response = WebRequest.CreateHttp(Files[i].FullURL).GetResponse();
                BinaryReader binaryReader = new BinaryReader(response.GetResponseStream());
                string text2 = Files[i].FileName.Substring(Files[i].FileName.LastIndexOf('/') + 1);
                list.Add(text2);
                FileStream fileStream = new FileStream(ApplicationData.Folders["Staging"] + text2, FileMode.OpenOrCreate);
                // The body is buffered in memory at its ContentLength. It is then gunzipped into
                // the staging file when the name ends in .gz, or copied as is otherwise.
                MemoryStream memoryStream = new MemoryStream((int)response.ContentLength);
                memoryStream.Write(binaryReader.ReadBytes((int)response.ContentLength), 0, (int)response.ContentLength);
                memoryStream.Position = 0L;
                if (text2.EndsWith(".gz"))
                {
                    GZipStream gZipStream = new GZipStream(memoryStream, CompressionMode.Decompress);
                    gZipStream.CopyTo(fileStream);
                    gZipStream.Close();
                    fileStream.Close();
                }
                else
                {
                    memoryStream.CopyTo(fileStream);
                }
                fileStream.Close();
                response.Close();
                binaryReader.Close();
            }
            ZipArchive zipArchive = new ZipArchive(new FileStream(ApplicationData.Folders["Staging"] + text, FileMode.Create), ZipArchiveMode.Create);
            foreach (string item2 in list)
            {
                zipArchive.CreateEntryFromFile(ApplicationData.Folders["Staging"] + item2, item2);
            }
            // The manifest lists the format, the sensor and one DATA line per product file. The
            // writer closes before the archive is disposed, so the entry is complete.
            StreamWriter streamWriter = new StreamWriter(zipArchive.CreateEntry("guru-pk.txt").Open());
            streamWriter.WriteLine("[GURU-PK]");
            streamWriter.WriteLine("VRSN 1");
            streamWriter.WriteLine("FRMT " + GPKFormat);
            streamWriter.WriteLine("SNSR " + SensorName);
            foreach (string item in list)
            {
                streamWriter.WriteLine("DATA " + item);
            }
            streamWriter.Close();
            zipArchive.Dispose();
            foreach (string item3 in list)
            {
                File.Delete(ApplicationData.Folders["Staging"] + item3);
            }
            // The zip is moved only after it is complete, so the existence check never sees a
            // partial package.
            File.Move(ApplicationData.Folders["Staging"] + text, DestinationDirectory + text);
        }
        if (!ThreadKill.Value)
        {
            // This is skipped when the kill flag is set, which leaves the package on disk for a
            // later run to ingest.
            GeneratedPKs.Add(text);
            DataFile file = new DataFile(DestinationDirectory + text)
            {
                Format = FileFormat.GURU_PK
            };
            DataSeries.IngestDataFile(file);
        }
    }
}
