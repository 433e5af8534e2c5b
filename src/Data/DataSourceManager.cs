/*
 * Keeps the process-wide lists of data sources and persists them in two gzip-compressed config
 * files, one for FTP sources and one for GRLevelX sources. Initialize must run before any other
 * member, because it creates the lists that the rest read and append to. It decompresses each file
 * into memory and builds sources one after another until the stream is used up, and each of those
 * constructors downloads its site list right away. Reinitialize retries the download for sources
 * not yet initialized, and WriteConfig rewrites both files from the current lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using GURU2.Utilities;

namespace GURU2.Data
{
    public static class DataSourceManager
    {
        public static GURUDataSource FARMDataSource;
        public static List<FTPDataSource> FTPSources;
        public static List<NEXRADL2DataSource> GRLevelXSources;
        public static DataSourceWindow winDataSources;

        public static void Initialize()
        {
            FARMDataSource = new GURUDataSource();
            FTPSources = new List<FTPDataSource>();
            GRLevelXSources = new List<NEXRADL2DataSource>();
            winDataSources = new DataSourceWindow();

            string file = ApplicationData.Folders["Configuration"] + "FTP.cfg";
            if (File.Exists(file))
            {
                // The whole file is decompressed into a MemoryStream first, so that its Length and
                // Position can bound the read loop; a GZipStream cannot give either.
                GZipStream gs = new GZipStream(new MemoryStream(File.ReadAllBytes(file)), CompressionMode.Decompress);
                MemoryStream ms = new MemoryStream();
                gs.CopyTo(ms);
                gs.Close();
                ms.Position = 0;
                BinaryReader br = new BinaryReader(ms);
                // Records have no count or separator. Each constructor must read exactly what
                // ToStream wrote, or the next record starts misaligned.
                while (ms.Position < ms.Length)
                {
                    FTPSources.Add(new FTPDataSource(br));
                }
            }

            string file2 = ApplicationData.Folders["Configuration"] + "GRLevelX.cfg";
            if (File.Exists(file2))
            {
                GZipStream gs = new GZipStream(new MemoryStream(File.ReadAllBytes(file2)), CompressionMode.Decompress);
                MemoryStream ms = new MemoryStream();
                gs.CopyTo(ms);
                gs.Close();
                ms.Position = 0;
                BinaryReader br = new BinaryReader(ms);
                while (ms.Position < ms.Length)
                {
                    GRLevelXSources.Add(new NEXRADL2DataSource(br));
                }
            }
        }

        public static void Reinitialize()
        {
            for (int i = 0; i < FTPSources.Count; i++)
            {
                if (!FTPSources[i].Initialized)
                    FTPSources[i].DownloadSites();
            }
            for (int i = 0; i < GRLevelXSources.Count; i++)
            {
                // The lock keeps this download from running while other code holds a lock on the
                // same source object.
                lock (GRLevelXSources[i])
                {
                    if (!GRLevelXSources[i].Initialized)
                        GRLevelXSources[i].DownloadSites();
                }
            }
        }

        public static void WriteConfig()
        {
            WriteFTP();
            WriteGRLevelX();
        }

        public static void WriteFTP()
        {
            // FileMode.Create truncates the file, and records are written back to back in list
            // order. Closing the GZipStream flushes the compressed data and closes the file.
            GZipStream gs = new GZipStream(new FileStream(ApplicationData.Folders["Configuration"] + "FTP.cfg", FileMode.Create), CompressionLevel.Optimal);
            BinaryWriter bw = new BinaryWriter(gs);
            foreach (var source in FTPSources) source.ToStream(bw);
            gs.Close();
        }

        public static void WriteGRLevelX()
        {
            GZipStream gs = new GZipStream(new FileStream(ApplicationData.Folders["Configuration"] + "GRLevelX.cfg", FileMode.Create), CompressionLevel.Optimal);
            BinaryWriter bw = new BinaryWriter(gs);
            foreach (var source in GRLevelXSources) source.ToStream(bw);
            gs.Close();
        }

        public static FTPDataSource CreateFTPDataSource()
        {
            var src = new FTPDataSource();
            FTPSources.Add(src);
            return src;
        }

        public static NEXRADL2DataSource CreateGRLevelXDataSource()
        {
            var src = new NEXRADL2DataSource();
            GRLevelXSources.Add(src);
            return src;
        }
    }
}
