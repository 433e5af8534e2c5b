/*
 * Ingests batches of DataFile objects into one DataSeries on a background thread, turning each
 * file into Dataset objects or map overlays. QueueFiles adds a batch and starts ProcessQueue when
 * no load is under way. ProcessQueue drains the queue file by file: it decompresses, uses
 * LoadedFiles to decide whether to decode, calls ProcessFile, trims NEXRAD volumes above
 * App.Msg31_IgnoreAbove, frees the file and commits the results with a rerender. ProcessFile
 * dispatches on FileFormat; GURU_PK zip packages go to ProcessGPK, which reads a tag manifest and
 * switches on its FRMT value. CurrentQueue and CurrentOperation are progress counters that
 * GetQueueSize reads from another thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Drawing;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using PureHDF;
using GURU2.GIS;
using GURU2.Data.DataSources;
using GURU2.Data.Data_Sources.Grid;
using GURU2.Data.Ingestion;
using GURU2.Rendering;
using GURU2.Utilities;
using GURU2.Data.Datasets;
using GURU2.Events;
using GURU.Core.ALPACAS;
using GURU.Core.Threading;

namespace GURU2.Data
{
    /// <summary>
    /// Each instance serves the single DataSeries passed to its constructor. The queue, the
    /// loaded-file list, the progress counters and the bit-count cache all belong to that instance
    /// and are worked on by its ingest thread.
    /// </summary>
    public class DataFileIngestor
    {
        /// <summary>
        /// Each element is one batch from a single QueueFiles call. It is a concurrent queue
        /// because QueueFiles enqueues on the caller's thread while ProcessQueue dequeues on the
        /// ingest thread.
        /// </summary>
        ConcurrentQueue<List<DataFile>> FileQueue = new ConcurrentQueue<List<DataFile>>();
        /// <summary>
        /// Set by QueueFiles before it launches the ingest thread and cleared only when
        /// ProcessQueue finishes. Volatile, so the caller's thread sees the ingest thread's reset.
        /// While it is true, new batches only join the queue.
        /// </summary>
        public volatile bool isLoading = false;
        /// <summary>
        /// Names of files already ingested into this series. ProcessQueue uses it to decide whether
        /// a Static, Analysis or Live file is decoded again and whether existing datasets are
        /// handed back to the DataFile. No code here ever removes a name.
        /// </summary>
        public List<string> LoadedFiles = new List<string>();
        
        /// <summary>
        /// The series that receives every decoded dataset. Its Type chooses the decode path in
        /// ProcessQueue and in the NEXRAD case of ProcessFile.
        /// </summary>
        DataSeries ds;

        /// <summary>
        /// Files still waiting in the batch being processed. It is set to the batch size and
        /// decremented after each file is decompressed.
        /// </summary>
        int CurrentQueue = 0;
        /// <summary>
        /// Passed by ref into most decoders so they can report progress. GetQueueSize reports it as
        /// the sweep count.
        /// </summary>
        int CurrentOperation = 0;

        /// <summary>
        /// Passed by ref to ThreadManager.LaunchThread. ProcessQueue reads Value only after
        /// finishing a whole batch, so a stop request never cuts a batch short, and it resets Value
        /// to false when it exits so the next launch starts clean.
        /// </summary>
        Wrapper<bool> ThreadKill = new Wrapper<bool>() { Value = false };

        /// <summary>
        /// Caches set-bit counts keyed by the raw hex station-mask text from LMA bundle rows. It
        /// lives as long as the instance, so later packages reuse the counts found earlier.
        /// </summary>
        Dictionary<string, int> bit_counts = new Dictionary<string, int>();

        public DataFileIngestor(DataSeries _ds)
        {
            ds = _ds;
        }

        /// <summary>
        /// Enqueues before testing isLoading, so a thread that is already running picks up the
        /// batch in its while loop and no second thread is needed.
        /// </summary>
        public void QueueFiles(List<DataFile> files, bool ShowOutput)
        {
            FileQueue.Enqueue(files);

            if (!isLoading)
            {
                // Set before the launch, so a second call made before the new thread runs sees
                // true and only enqueues.
                isLoading = true;

                // The thread is named after the series' sensor. ThreadKill goes by ref, so the
                // same wrapper is the one ProcessQueue polls.
                ThreadManager.LaunchThread(new ThreadStart(ProcessQueue), ref ThreadKill, ds.SensorName + " Data Ingestor", ThreadPriority.Normal);
            }
        }

        /// <summary>
        /// Ingest-thread body. It loops while the queue holds batches and handles the files of each
        /// batch in order. When the queue is empty or a kill is seen after a batch, it prints the
        /// profiler report, requests a collection and resets isLoading and ThreadKill.
        /// </summary>
        public void ProcessQueue()
        {
            while (FileQueue.Count > 0)
            {
                List<DataFile> files = null;
                // If TryDequeue fails, the batch is skipped for this pass and the while condition
                // simply checks the count again.
                if (FileQueue.TryDequeue(out files))
                {
                    // Collects the datasets committed on the non-Live path of this batch. It is
                    // cleared when the batch ends and is not returned anywhere.
                    List<Dataset> datasets = new List<Dataset>();

                    // Example: with a batch of 3 files, CurrentQueue is 3, then 2 once the first
                    // file has been decompressed, and so on down to 0.
                    CurrentQueue = files.Count;
                    foreach (DataFile df in files)
                    {
                        Program.Print(Color.CornflowerBlue, ds.SensorName, "Ingesting: " + df.FileName);

                        // For a Live series that needs correction, the file is flagged and gets
                        // the series' override position. When a deployed radar matches the file's
                        // sensor name, its latitude, longitude and heading are copied in as well;
                        // when none matches, those platform fields keep their old values.
                        if (ds.Type == DataSeriesType.Live)
                        {
                            LiveDataSeries lds = ds as LiveDataSeries;

                            if (lds.RequiresCorrection)
                            {
                                df.CorrectLiveData = true;
                                df.OverridePosition = lds.OverridePosition;

                                Operations.DeployedRadar radar = Operations.Deployment.GetRadar(df.SensorName);

                                if (radar != null)
                                {
                                    df.PlatformLatitude = radar.Latitude;
                                    df.PlatformLongitude = radar.Longitude;
                                    df.PlatformHeading = radar.Heading;
                                }
                            }
                        }
                        // Live files always decompress serially, whatever the DataFile had set.
                        if (ds.Type == DataSeriesType.Live) df.AllowParallelDecompress = false;
                        // GURU_PK packages are skipped here because ProcessGPK opens df.FilePath
                        // as a zip archive on its own.
                        if (df.Format != FileFormat.GURU_PK)
                        {
                            using (var s = IngestProfiler.Measure("decompress"))
                            {
                                df.CompleteDecompress();
                            }
                        }

                        //
                        // Carry over the existing datasets for updating where necessary.
                        //
                        if (ds.Datasets != null && LoadedFiles.Contains(df.FileName))
                        {
                            // A file name that is already loaded, in a series that has datasets,
                            // gets its existing datasets attached so the decoder can update them
                            // rather than start from nothing.
                            df.PreexistingDatasets = ds.GetFileDatasets(df.FileName);
                        }

                        // Decremented after decompression but before decoding, so during a file's
                        // decode the counter already excludes it.
                        CurrentQueue--;

                        // Ingest only Message type 31 for existing data, except for realtime.
                        List<Dataset> newDatasets = null;
                        // && binds tighter than ||, so this reads as NEXRADMessage || ((Static,
                        // Analysis or Live) && not yet loaded) || Perusal. NEXRAD message files and
                        // Perusal series are decoded on every pass; Static, Analysis and Live files
                        // are decoded only the first time their name is seen.
                        if (df.Format == FileFormat.NEXRADMessage || ((ds.Type == DataSeriesType.Static || ds.Type == DataSeriesType.Analysis || ds.Type == DataSeriesType.Live) && !LoadedFiles.Contains(df.FileName) || ds.Type == DataSeriesType.Perusal))
                        {
                            // ProcessFile can still return null: for unsupported formats, for
                            // paths ending in .csv, or when a decoder failed or produced nothing.
                            // In that case, and when the condition above is false, newDatasets
                            // stays null and nothing is committed.
                            using (var s = IngestProfiler.Measure("processfile"))
                            {
                                newDatasets = ProcessFile(df);
                            }
                        }

                        // Get run-time extra angles
                        if (newDatasets != null && df.Format == FileFormat.NEXRADMessage && !float.IsPositiveInfinity(App.Msg31_IgnoreAbove) && newDatasets.Count == 1)
                        {
                            // Runs only when the threshold is finite and exactly one dataset came
                            // back. Cuts whose FixedAngle is above the threshold have every sweep
                            // disposed, and the volume is rebuilt from the rest. Example: a
                            // threshold of 5.0 with cuts at 0.5, 1.5 and 6.0 disposes the 6.0
                            // sweeps and rebuilds the volume from the 0.5 and 1.5 cuts. A result
                            // that is not a RadarVolume is left as it is.
                            RadarVolume vold = newDatasets[0] as RadarVolume;

                            if (vold != null)
                            {
                                List<Cut> newCuts = (from x in vold.Cuts where x.FixedAngle <= App.Msg31_IgnoreAbove select x).ToList();
                                List<Cut> oldCuts = (from x in vold.Cuts where x.FixedAngle > App.Msg31_IgnoreAbove select x).ToList();

                                foreach (Cut c in oldCuts)
                                    for (int i = 0; i < c.Sweeps.Count; i++)
                                        c.Sweeps[i].Dispose();

                                // The kept cuts and their fixed angles are passed in the same
                                // order, one angle per cut.
                                newDatasets[0] = (Dataset)RadarVolume.FromNEXRADCuts(newCuts, (from x in newCuts select x.FixedAngle).ToList());
                            }
                        }

                        using (var s = IngestProfiler.Measure("free"))
                        {
                            // Runs for every file once decoding and trimming are done, whether or
                            // not anything was decoded.
                            df.Free();
                        }

                        // Called for every file, even when newDatasets is null.
                        SweepFingerprint.Record(df.FileName, newDatasets);

                        // The name is added only after decoding, so the LoadedFiles test in the
                        // decode condition above saw the state before this file. Nothing is added
                        // when the series has no Datasets collection.
                        if (ds.Datasets != null && !LoadedFiles.Contains(df.FileName))
                        {
                            LoadedFiles.Add(df.FileName);
                        }

                        if (newDatasets != null)
                        {
                            // For LiveData, to preserve the ability to tilt/volume render during ingestion, the
                            // Rerender operation must happen while the AddDatasets operation happens.
                            if (ds.Type == DataSeriesType.Live && newDatasets.Count == 1 && newDatasets[0].Type == DatasetType.LiveVolume)
                            {
                                // A Live series with one LiveVolume result adds that single volume
                                // and rerenders inside one profiler span, so rendering can go on
                                // while the volume grows.
                                RadarVolume rv = newDatasets[0] as RadarVolume;

                                using (var s = IngestProfiler.Measure("commit"))
                                {
                                    ds.AddDataset(rv);
                                    Renderer.RerenderAll();
                                }
                            }
                            else
                            {
                                // Every other result is committed and rerendered per file, not
                                // once per batch, so the display updates as each file finishes.
                                datasets = datasets.Concat(newDatasets).ToList();
                                using (var s = IngestProfiler.Measure("commit"))
                                {
                                    ds.AddDatasets(newDatasets);
                                    Renderer.RerenderAll();
                                }
                            }
                        }
                    }

                    datasets.Clear();
                }

                // The kill flag is checked only after a whole batch has been processed.
                if (ThreadKill.Value) break;
            }

            // The profiler report is printed and reset only in DEVMODE.
            if (App.DEVMODE) Program.Print(Color.CornflowerBlue, "Profiler", "Load complete. Execution timess:\n" + IngestProfiler.ReportAndReset());
            // Requests an optimized, non-blocking generation-2 collection after the queue has
            // drained, to give back memory left over from decoding.
            GC.Collect(2, GCCollectionMode.Optimized, false);
            // Both flags are reset only after the loop exits. The next QueueFiles call then
            // launches a fresh thread with a kill flag that is not set.
            isLoading = false;
            ThreadKill.Value = false;
        }

        /// <summary>
        /// Files is the number left in the current batch plus the sizes of all queued batches;
        /// Sweeps is the decoder's progress counter. Example: 2 files left in the current batch and
        /// queued batches of 3 and 4 give Files = 9.
        /// </summary>
        public void GetQueueSize(ref int Files, ref int Sweeps)
        {
            Sweeps = CurrentOperation;
            Files = CurrentQueue;

            if (FileQueue.Count > 0)
            {
                // Enumerating a ConcurrentQueue walks a snapshot, so batches enqueued meanwhile
                // may or may not be counted.
                foreach (List<DataFile> fl in FileQueue)
                {
                    Files += fl.Count;
                }
            }
        }

        /// <summary>
        /// Decodes one file according to df.Format and returns its datasets, or null. Most cases
        /// catch their decoder's exceptions, print them and fall through to the final return null.
        /// The only exception thrown on purpose comes from the NEXRAD case for series types it does
        /// not accept; ProcessQueue has no handler around this call.
        /// </summary>
        public List<Dataset> ProcessFile(DataFile df)
        {
            List<Dataset> datasets = new List<Dataset>();

            // The test is a case-sensitive suffix match, so a path ending in ".csv" returns null
            // for every format, while ".CSV" goes on to the switch.
            if (!df.FilePath.EndsWith(".csv"))
            {
                switch (df.Format)
                {
                    // A package error is printed with its stack trace; break then leads to the
                    // null return.
                    case FileFormat.GURU_PK:
                    {
                        try
                        {
                            return ProcessGPK(df);
                        }
                        catch (Exception exc)
                        {
                            Program.Print(Color.White, "GPK", "error: " + exc.Message + "\n" + exc.StackTrace);
                            break;
                        }
                    }

                    case FileFormat.DORADESweep:
                    {
                        Sweep s = null;

                        try
                        {
                            // CurrentOperation is set to 1 before the DORADE decode and reset to 0
                            // after it. The empty catch swallows any failure, skipping the reset,
                            // and leaves s null.
                            CurrentOperation = 1;
                            s = Sweep.FromDORADE(ds, df, true, ref CurrentOperation);
                            CurrentOperation = 0;
                        }
                        catch { }

                        if (s != null)
                        {
                            // The single sweep becomes a one-sweep volume. Two events follow, the
                            // cut event for its first cut and then the volume event, before the
                            // list is returned.
                            datasets.Add(RadarVolume.FromSweep(ds, s));
                            Dispatcher.SendEvent(new CutLoadedEvent(ds, (datasets[0] as RadarVolume).Cuts[0]));
                            Dispatcher.SendEvent(new RadarVolumeLoadedEvent(ds, datasets[0] as RadarVolume));
                            return datasets;
                        }
                    }
                    break;

                    case FileFormat.NEXRADMessage:
                    {
                        RadarVolume rv = null;

                        // Static and Analysis series decode the whole volume here. A result with
                        // no sweeps, or whose first sweep has no rays, is discarded, so the case
                        // returns null.
                        if (ds.Type == DataSeriesType.Static || ds.Type == DataSeriesType.Analysis)
                        {
                            try
                            {
                                rv = RadarVolume.FromNEXRAD(ds, df, ref CurrentOperation);
                                if (rv == null || rv.Sweeps.Count == 0 || rv.Sweeps[0].Rays.Count == 0) rv = null;
                                if (rv != null)
                                {
                                    // The fingerprint is recorded here for a kept volume, and
                                    // ProcessQueue records the same file again after decoding.
                                    SweepFingerprint.Record(df.FileName, new List<Dataset> { rv });
                                }
                            }
                            catch (Exception exc)
                            {
                                Program.Print(Color.Red, "NEXRAD", exc.Message + "\n\n" + exc.StackTrace);
                            }
                        }
                        else if (ds.Type == DataSeriesType.Live)
                        {
                            // A Live series hands the file to its NEXRADMessageProcessor and
                            // returns no datasets from this path, so ProcessFile returns null. If
                            // the series has no processor, the file is dropped.
                            NEXRADMessageProcessor nmp = (ds as LiveDataSeries).nmp;
                            if (nmp != null)
                                nmp.ProcessFile(df);
                        }
                        else
                        {
                            // Any other series type, Perusal included, which ProcessQueue sends
                            // here on every pass, throws out of ProcessFile.
                            throw new Exception("Dataset loaded more than once.");
                        }

                        if (rv != null)
                        {
                            datasets.Add(rv);
                            return datasets;
                        }
                    }
                    break;

                    case FileFormat.CFRadial:
                    {
                        List<RadarVolume> rv = null;
                        try
                        {
                            // Unlike HRDGrid, a non-null but empty list is returned as is, not
                            // turned into null. SigmetRAW and UFVolume below follow the same rule.
                            rv = RadarVolume.FromCFRadial(ds, df, ref CurrentOperation);
                        }
                        catch (Exception exc)
                        {
                            Program.Print(Color.Red, "CFRadial", exc.Message);
                            Program.Print(Color.Red, "CFRadial", exc.StackTrace);
                        }

                        if (rv != null)
                        {
                            datasets = datasets.Concat(rv).ToList();
                            return datasets;
                        }
                    }
                    break;

                    case FileFormat.HRDGrid:
                    {
                        List<DataGridLayer> layers = null;

                        try
                        {
                            // Decoder warnings are printed in orange through the callback, while
                            // exceptions are printed in red. Each layer becomes its own
                            // GriddedDataset, and an empty layer list yields null.
                            layers = ProjectedSquareGrid.FromHRDFile(ds, df, ref CurrentOperation, (w) => Program.Print(Color.Orange, "HRDGrid", w));
                        }
                        catch (Exception exc)
                        {
                            Program.Print(Color.Red, "HRDGrid", exc.Message);
                            Program.Print(Color.Red, "HRDGrid", exc.StackTrace);
                        }

                        if (layers != null && layers.Count > 0)
                        {
                            foreach (DataGridLayer l in layers)
                            {
                                datasets.Add(GriddedDataset.FromSingleLayer(ds, l));
                            }

                            return datasets;
                        }
                    }
                    break;

                    case FileFormat.SigmetRAW:
                    {
                        List<RadarVolume> rv = null;
                        try
                        {
                            rv = RadarVolume.FromSigmetRAW(ds, df, ref CurrentOperation);
                        }
                        catch (Exception exc)
                        {
                            Program.Print(Color.Red, "SigmetRAW", exc.Message);
                            Program.Print(Color.Red, "SigmetRAW", exc.StackTrace);
                        }

                        if (rv != null)
                        {
                            datasets = datasets.Concat(rv).ToList();
                            return datasets;
                        }
                    }
                    break;

                    case FileFormat.UFVolume:
                    {
                        List<RadarVolume> rv = null;
                        try
                        {
                            rv = RadarVolume.FromUFVolume(ds, df, ref CurrentOperation);
                        }
                        catch (Exception exc)
                        {
                            // Only the exception message is printed for UF files, not the stack
                            // trace.
                            Program.Print(Color.Red, "UF", exc.Message);
                        }

                        if (rv != null)
                        {
                            datasets = datasets.Concat(rv).ToList();
                            return datasets;
                        }
                    }
                    break;

                    case FileFormat.GeoTIFF:
                    {
                        DataGridLayer layer = null;

                        try
                        {
                            // A GeoTIFF decodes to a single layer, which is wrapped as one
                            // GriddedDataset.
                            layer = ProjectedSquareGrid.FromGeoTIFF(ds, df, ref CurrentOperation);
                        }
                        catch (Exception exc)
                        {
                            Program.Print(Color.Red, "GeoTIFF", exc.Message + "\n" + exc.StackTrace);
                        }

                        if (layer != null)
                        {
                            datasets.Add(GriddedDataset.FromSingleLayer(ds, layer));
                            return datasets;
                        }
                    }
                    break;

                    case FileFormat.MDVFile:
                    {
                        GriddedDataset gd = null;

                        try
                        {
                            using (var s = IngestProfiler.Measure("mdv.dataset"))
                            {
                                // Failures in the MDV and GURUGridFile cases go through dbg, which
                                // prints them in magenta under the DFI tag.
                                gd = GriddedDataset.FromMDVFile(ds, df);
                            }
                        }
                        catch (Exception exc)
                        {
                            dbg(exc.Message);
                        }

                        if (gd != null)
                        {
                            datasets.Add(gd);
                            return datasets;
                        }
                    }
                    break;

                    case FileFormat.GURUGridFile:
                    {
                        GriddedDataset gd = null;

                        try
                        {
                            using (var s = IngestProfiler.Measure("ggf.dataset"))
                            {
                                gd = GriddedDataset.FromGURUGridFile(ds, df);
                            }
                        }
                        catch (Exception exc)
                        {
                            dbg(exc.Message);
                        }

                        if (gd != null)
                        {
                            datasets.Add(gd);
                            return datasets;
                        }
                    }
                    break;

                    case FileFormat.SwathASCII:
                    {
                        DataGridLayer pg = null;

                        try
                        {
                            // The whole file is read as text before parsing. Any failure in
                            // reading, parsing or projecting is swallowed silently and leads to
                            // null.
                            SwathASCII sw = SwathASCII.fromText(File.ReadAllText(df.FilePath));
                            pg = ProjectedSquareGrid.FromSwathASCII(ds, df, sw, ref CurrentOperation);
                        }
                        catch { }

                        if (pg != null)
                        {
                            datasets.Add(GriddedDataset.FromSingleLayer(ds, pg));
                            return datasets;
                        }
                    }
                    break;

                    case FileFormat.GPMSwath:
                    {
                        DataGridLayer pg = null;

                        try
                        {
                            // The GPM swath is read from the file path and projected onto one
                            // layer; failures print only their message.
                            GPMSwathFile sw = GPMSwathFile.Read(df.FilePath);
                            pg = ProjectedSquareGrid.FromGPMSwath(ds, df, sw, ref CurrentOperation);
                        }
                        catch (Exception exc)
                        {
                            Program.Print(Color.Red, "GPM", exc.Message);
                        }

                        if (pg != null)
                        {
                            datasets.Add(GriddedDataset.FromSingleLayer(ds, pg));
                            return datasets;
                        }
                    }
                    break;

                    case FileFormat.ODIM:
                    {
                        List<RadarVolume> rv = null;
                        List<GriddedDataset> gd = null;

                        try
                        {
                            // The polar-volume decode and the gridded decode are tried on their
                            // own, so a failure in one does not stop the other. Volumes come first
                            // in the result, then grids, and null is returned only when both
                            // produce nothing.
                            rv = RadarVolume.FromODIM(ds, df, ref CurrentOperation);
                        }
                        catch (Exception exc)
                        {
                            Program.Print(Color.Red, "ODIM", exc.Message);
                            Program.Print(Color.Red, "ODIM", exc.StackTrace);
                        }

                        try
                        {
                            gd = GriddedDataset.FromODIM(ds, df, ref CurrentOperation);
                        }
                        catch (Exception exc)
                        {
                            Program.Print(Color.Red, "ODIM", exc.Message);
                            Program.Print(Color.Red, "ODIM", exc.StackTrace);
                        }

                        if (rv != null)
                        {
                            datasets = datasets.Concat(rv).ToList();
                        }

                        if (gd != null)
                        {
                            datasets = datasets.Concat(gd).ToList();
                        }

                        if (datasets.Count > 0)
                        {
                            return datasets;
                        }
                    }
                    break;
                }
            }

            // Reached by every case that breaks without returning, and by .csv paths.
            return null;
        }

        /// <summary>
        /// Opens df.FilePath as a zip archive and reads its guru-pk.txt manifest into tag/value
        /// pairs, a FRMT format name and the DATA entry list, then resolves VRSN and TIME. It then
        /// switches on FRMT. Some formats add datasets to the returned list; most register overlays
        /// with OverlayManager and return an empty list. Every normal path ends at the GPK label,
        /// which disposes the archive.
        /// </summary>
        private List<Dataset> ProcessGPK(DataFile df)
        {
            // {TAG} [Value]
            List<Dataset> datasets = new List<Dataset>();

            // The archive stays open through the whole switch, because each case reads its entries
            // from it.
            ZipArchive za = ZipFile.Open(df.FilePath, ZipArchiveMode.Read);

            // ZipArchive.GetEntry returns null for a missing entry, so a package without
            // guru-pk.txt fails here and the exception reaches ProcessFile's GPK handler.
            StreamReader sr_guru = new StreamReader(za.GetEntry("guru-pk.txt").Open());
            // CR characters are stripped before splitting on LF, so CRLF and LF manifests give the
            // same lines.
            string[] meta = sr_guru.ReadToEnd().Replace("\r", "").Split('\n');
            Dictionary<string, string> package = new Dictionary<string, string>();

            // Each line becomes a pair of its first four characters and everything after the fifth
            // character. Example: "FRMT gpx-01" gives "FRMT" → "gpx-01". Lines under five
            // characters throw and are skipped, and a repeated tag throws on Add, so the first
            // occurrence wins.
            foreach (string file in meta)
            {
                try
                {
                    package.Add(file.Substring(0, 4), file.Substring(5));
                }
                catch { }
            }

            // FRMT is read straight from the manifest lines, taking the first one that starts with
            // "FRMT". If there is none, "<unknown>" matches no case, and an empty list is
            // returned.
            string FRMT = "<unknown>";
            var se = from x in meta where x.StartsWith("FRMT") select x;
            if (se.Count() > 0)
            {
                FRMT = se.ElementAt(0).Substring(5);
            }

            List<string> datafiles = null;

            try
            {
                // Every line starting with DATA adds one entry name, in manifest order, so a
                // package may list several DATA lines.
                datafiles = (from x in meta where x.StartsWith("DATA") select x.Substring(5)).ToList();
            }
            catch { }

            // A single "DATA *" line means every archive entry whose name does not start with
            // guru-pk or md5, in archive order. The match uses each entry's Name, its last path
            // segment.
            if (datafiles.Count == 1 && datafiles[0] == "*")
            {
                datafiles = (from x in za.Entries where !x.Name.StartsWith("guru-pk") && !x.Name.StartsWith("md5") select x.Name).ToList();
            }

            sr_guru.Close();

            // VRSN defaults to 1 when the tag is absent. If its value does not parse, TryParse
            // leaves vrsn at 0, which behaves like version 1 in the checks below.
            int vrsn = 1;
            if (package.ContainsKey("VRSN"))
            {
                int.TryParse(package["VRSN"].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out vrsn);
            }

            // Optional package-wide sub-second time base (VRSN >= 2)
            HighResolutionTimeBase hrTimeBase = null;
            // A TIME tag is ignored with a warning below VRSN 2. From VRSN 2 on it must parse;
            // otherwise the archive is disposed and the package is abandoned with an empty list,
            // skipping the switch.
            if (package.ContainsKey("TIME"))
            {
                if (vrsn < 2)
                {
                    Program.Print(Color.Orange, "GPK", "TIME requires VRSN 2 or later; ignoring it for this VRSN " + vrsn + " package.");
                }
                else if (!HighResolutionTimeBase.TryParse(package["TIME"], out hrTimeBase))
                {
                    Program.Print(Color.Red, "GPK", "Invalid TIME '" + package["TIME"] + "'. Expected seconds after 1970-01-01, e.g. TIME 1716483600.123");
                    // The archive is disposed here because this return skips the GPK label.
                    za.Dispose();
                    return datasets;
                }
            }
            else if (vrsn >= 2 && OverlayManager.DefaultTimeBase != null)
            {
                // Without a TIME tag, a VRSN 2 or later package falls back to OverlayManager's
                // default time base when one is set; otherwise hrTimeBase stays null.
                hrTimeBase = OverlayManager.DefaultTimeBase;
                Program.Print(Color.Aqua, "GPK", "No TIME line; using default time base " + hrTimeBase.Describe());
            }

            if (hrTimeBase != null)
            {
                Program.Print(Color.Aqua, "GPK", "High-resolution time base: " + hrTimeBase.Describe());
                // Only formats in HighResolutionFormats use the time base; for any other FRMT this
                // just warns that times stay at one-second resolution.
                if (!HighResolutionFormats.Contains(FRMT))
                {
                    Program.Print(Color.Orange, "GPK", "Format " + FRMT + " does not use TIME; it will load at 1-second resolution.");
                }
            }

            switch (FRMT)
            {
                // Each data entry is extracted to the Staging folder under a name with the current
                // ticks appended, so repeated names do not collide. All files are parsed as
                // NormanNC and combined into one GeoreferencedPPI, and the temp files are deleted
                // once the volume has been built.
                case "denormanized-01":
                    
                    List<NormanNC> DGncs = new List<NormanNC>();
                    List<String> tmpFiles = new List<string>();

                    //
                    // Write temporary files, read them.
                    //

                    for (int i = 0; i < datafiles.Count; i++)
                    {
                        string file = ApplicationData.Folders["Staging"] + "\\" + Path.GetFileName(datafiles[i]) + DateTime.Now.Ticks;
                        ZipFileExtensions.ExtractToFile(za.GetEntry(datafiles[i]), file);

                        DGncs.Add(new NormanNC(file));
                        tmpFiles.Add(file);
                    }
                    // All NormanNC files feed one georeferenced sweep, so a package yields exactly
                    // one RadarVolume in the returned list.
                    GeoreferencedPPI dg = new GeoreferencedPPI(DGncs, df);
                    RadarVolume dgv = RadarVolume.FromSweep(ds, dg);

                    datasets.Add(dgv);

                    foreach (string file in tmpFiles)
                        File.Delete(file);

                    break;

                case "dow-freqcomb-01":
                    
                    List<DataFile> files = new List<DataFile>();
                    List<DORADESweep> dd = new List<DORADESweep>();

                    foreach (string file in datafiles)
                    {
                        MemoryStream ms = new MemoryStream();
                        Stream s = za.GetEntry(file).Open();
                        s.CopyTo(ms);
                        s.Close();

                        // Each entry is copied into memory and wrapped as a DORADESweep DataFile,
                        // so nothing is written to disk for this format.
                        files.Add(new DataFile(file, ms, FileFormat.DORADESweep));
                    }

                    foreach (DataFile fl in files)
                    {
                        dd.Add(new DORADESweep(fl.DecompressedStream));
                    }

                    files.Where((x) => x.SensorName.Contains("high")).First();
                    // First throws when no file or sweep carries the wanted name, and ProcessFile
                    // catches it. DF1 is the file whose SensorName contains "low".
                    DataFile DF1 = files.Where((x) => x.SensorName.Contains("low")).First();

                    // DSL is the sweep whose radar name contains "high", and DSH is the one whose
                    // name contains "low".
                    DORADESweep DSL = dd.Where((x) => x.RadarDescriptionBlocks[0].RadarName.Contains("high")).First();
                    DORADESweep DSH = dd.Where((x) => x.RadarDescriptionBlocks[0].RadarName.Contains("low")).First();

                    // The bin count for the added moment is the data length of DSH's first field
                    // block.
                    int DoradePhantomBinSize = DSH.FieldDataBlocks[0].Data.Length;

                    // When DSL has an LDRHM moment, it is added to DSH with DSL's scale, bias,
                    // Nyquist velocity, units and description, and its values are copied ray by
                    // ray. The inner loop runs over DSL's ray length, so DSH rays must be at least
                    // that long.
                    if (DSL.ParameterDictionary.Keys.Contains("LDRHM"))
                    {
                        ParameterDescription phantom = DSL.ParameterDictionary["LDRHM"];
                        DSH.AddMoment("LDRHM", phantom.ParameterScale, phantom.ParameterBias, phantom.NyquistVelocity, phantom.Units, phantom, DoradePhantomBinSize);
                        for (int i = 0; i < DSH.DataByProduct["LDRHM"].Count; i++)
                        {
                            for (int j = 0; j < DSL.DataByProduct["LDRHM"][i].Data.Length; j++)
                            {
                                DSH.DataByProduct["LDRHM"][i].Data[j] = DSL.DataByProduct["LDRHM"][i].Data[j];
                            }
                        }
                    }
                    // The combined sweep is georeferenced with the "low" file's DataFile and
                    // returned as one volume.
                    GeoreferencedPPI dst = new GeoreferencedPPI(DSH, DF1);

                    RadarVolume rvd = RadarVolume.FromSweep(ds, dst);
                    datasets.Add(rvd);

                    break;

                case "L3-RECOMB":
                case "l3-recombined":

                    Program.Print(Color.Aqua, "GPK", FRMT);

                    List<L3Sweep> l3s = new List<L3Sweep>();

                    foreach (string file in datafiles)
                    {
                        MemoryStream ms = new MemoryStream(1024000);
                        Stream s = za.GetEntry(file).Open();
                        s.CopyTo(ms);
                        s.Close();
                        // Each entry is rewound after copying, because CopyTo leaves the memory
                        // stream at its end and L3Sweep reads from its current position.
                        ms.Position = 0;
                        l3s.Add(new L3Sweep(ms));
                    }
                    break;

                case "velrenia-mesonet-01":
                    
                    Program.Print(Color.Aqua, "GPK", "velrenia-mesonet-01");
                    foreach (string file in datafiles)
                    {
                        BasicLocationSet pModel = new BasicLocationSet(za.GetEntry(file).Open());
                        // The location set is named from the package's sensor name with "-meso"
                        // and "Pod" removed. Example: "Pod3-meso" becomes "3".
                        pModel.Name = df.SensorName.Replace("-meso", "").Replace("Pod", "");
                        OverlayManager.TestOverlays.Add(new VehicleOverlay(pModel.Name, pModel));
                    }
                    
                    // Each case ends with goto GPK, since a C# switch section cannot fall through;
                    // the label disposes the archive.
                    goto GPK;

                case "velrenia-mesonet-02":

                    Program.Print(Color.Aqua, "GPK", "velrenia-mesonet-02");
                    foreach (string file in datafiles)
                    {
                        StreamReader fr = new StreamReader(za.GetEntry(file).Open());
                        string text = fr.ReadToEnd();
                        fr.Close();

                        string[] lines = text.Replace("\r", "").Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        List<ALPACASPosition> poss = new List<ALPACASPosition>();
                        DateTime epoch = new DateTime(1970, 1, 1);
                        string PlatformName = "UNK";
                        int Fill = -1;

                        // The platform kind comes from the entry name. "_POD_" gives Fill 0 and a
                        // one-character name taken after the marker. "_MESO_CR6WIFI" must be
                        // tested before "_MESO_" because it contains it; both take the six
                        // characters before the marker. Any other name produces no points, the
                        // name "UNK" and the default fill.
                        if (file.Contains("_POD_"))
                        {
                            Fill = 0;
                            PlatformName = file.Substring(file.IndexOf("_POD_") + 5, 1);

                            for (int i = 0; i < lines.Length; i++)
                            {
                                string[] flds = lines[i].Split(",".ToCharArray());

                                DateTime tstamp = DateTime.MinValue;

                                try
                                {
                                    // Quotes are stripped from the first column before parsing it
                                    // in invariant culture. Rows whose time does not parse, such
                                    // as header rows, are skipped.
                                    tstamp = DateTime.Parse(flds[0].Replace("\"", ""), CultureInfo.InvariantCulture);
                                }
                                catch
                                {
                                    continue;
                                }

                                double lat = double.NegativeInfinity;
                                double lon = double.NegativeInfinity;
                                float alt = float.NegativeInfinity;

                                try
                                {
                                    // A "NAN" latitude degree field keeps the row at 0, 0, 0
                                    // rather than dropping it. Otherwise latitude and longitude
                                    // are degrees plus minutes / 60 from columns 12–13 and 14–15.
                                    // Example: 35 and 12.6 give 35.21.
                                    if (flds[12].IndexOf("NAN") != -1)
                                    {
                                        lat = 0;
                                        lon = 0;
                                        alt = 0;
                                    }
                                    else
                                    {
                                        lat = Convert.ToDouble(flds[12], CultureInfo.InvariantCulture) + Convert.ToDouble(flds[13], CultureInfo.InvariantCulture) / 60.0;
                                        lon = Convert.ToDouble(flds[14], CultureInfo.InvariantCulture) + Convert.ToDouble(flds[15], CultureInfo.InvariantCulture) / 60.0;
                                        alt = Convert.ToSingle(flds[16], CultureInfo.InvariantCulture);
                                    }
                                }
                                catch
                                {
                                    continue;
                                }

                                // Times become whole seconds since the Unix epoch, with the
                                // fraction dropped by the uint cast. Each point lasts 1 second.
                                poss.Add(new ALPACASPosition(i, 0, 0, lat, lon, alt, (uint)(tstamp - epoch).TotalSeconds, 1));
                            }
                            // Latitudes and longitudes are sorted separately, and the middle
                            // element of each (the upper one of the two for an even count) becomes
                            // the fixed position of every point. Example: latitudes 0, 35.1 and
                            // 35.2 give 35.1. An entry with no accepted rows makes this index
                            // throw, and ProcessFile's handler catches it.
                            double[] lats = (from x in poss select x.Latitude).OrderBy(x => x).Select(x => x).ToArray();
                            double flat = lats[lats.Length / 2];

                            double[] lons = (from x in poss select x.Longitude).OrderBy(x => x).Select(x => x).ToArray();
                            double flon = lons[lons.Length / 2];

                            poss.ForEach(x => { x.Longitude = flon; x.Latitude = flat; });
                        }
                        else if (file.Contains("_MESO_CR6WIFI"))
                        {
                            // Decimal-degree latitude, longitude and altitude come from columns
                            // 13, 16 and 17, while a "NAN" in column 9 drops the row.
                            Fill = 1;
                            PlatformName = file.Substring(file.IndexOf("_MESO_CR6WIFI") - 6, 6);

                            for (int i = 0; i < lines.Length; i++)
                            {
                                string[] flds = lines[i].Split(",".ToCharArray());

                                DateTime tstamp = DateTime.MinValue;
                                uint firstsDiff = 0;
                                try
                                {
                                    // Times are forced to rise strictly: a second that is not
                                    // later than the last kept point becomes that point's time +
                                    // 1. Example: rows at 100, 100 and 100 get 100, 101 and 102.
                                    firstsDiff = (uint)((DateTime.Parse(flds[0].Replace("\"", ""), CultureInfo.InvariantCulture)) - epoch).TotalSeconds;

                                    if (poss.Count > 0 && firstsDiff <= poss.Last().Time)
                                    {
                                        firstsDiff = poss.Last().Time + 1;
                                    }
                                }
                                catch
                                {
                                    continue;
                                }

                                double lat = double.NegativeInfinity;
                                double lon = double.NegativeInfinity;
                                float alt = float.NegativeInfinity;

                                try
                                {
                                    if (flds[9].IndexOf("NAN") != -1)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        lat = Convert.ToDouble(flds[13], CultureInfo.InvariantCulture);
                                        lon = Convert.ToDouble(flds[16], CultureInfo.InvariantCulture);
                                        alt = Convert.ToSingle(flds[17], CultureInfo.InvariantCulture);
                                    }
                                }
                                catch
                                {
                                    continue;
                                }

                                ALPACASPosition pos = new ALPACASPosition(i, 0, 0, lat, lon, alt, (uint)firstsDiff, 1);
                                poss.Add(pos);
                            }
                        }
                        else if (file.Contains("_MESO_"))
                        {
                            // Same time rule as above, but latitude and longitude are degrees plus
                            // minutes / 60 from columns 9–10 and 11–12, and altitude comes from
                            // column 13.
                            Fill = 1;
                            PlatformName = file.Substring(file.IndexOf("_MESO_") - 6, 6);

                            for (int i = 0; i < lines.Length; i++)
                            {
                                string[] flds = lines[i].Split(",".ToCharArray());

                                DateTime tstamp = DateTime.MinValue;
                                uint firstsDiff = 0;
                                try
                                {
                                    firstsDiff = (uint)((DateTime.Parse(flds[0].Replace("\"", ""), CultureInfo.InvariantCulture)) - epoch).TotalSeconds;

                                    if (poss.Count > 0 && firstsDiff <= poss.Last().Time)
                                    {
                                        firstsDiff = poss.Last().Time + 1;
                                    }
                                }
                                catch
                                {
                                    continue;
                                }

                                double lat = double.NegativeInfinity;
                                double lon = double.NegativeInfinity;
                                float alt = float.NegativeInfinity;

                                try
                                {
                                    if (flds[9].IndexOf("NAN") != -1)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        lat = Convert.ToDouble(flds[9], CultureInfo.InvariantCulture) + Convert.ToDouble(flds[10], CultureInfo.InvariantCulture) / 60.0;
                                        lon = Convert.ToDouble(flds[11], CultureInfo.InvariantCulture) + Convert.ToDouble(flds[12], CultureInfo.InvariantCulture) / 60.0;
                                        alt = Convert.ToSingle(flds[13], CultureInfo.InvariantCulture);
                                    }
                                }
                                catch
                                {
                                    continue;
                                }

                                ALPACASPosition pos = new ALPACASPosition(i, 0, 0, lat, lon, alt, (uint)firstsDiff, 1);

                                poss.Add(pos);
                            }
                        }


                        // One overlay is added per entry, even an empty one. Pods are yellow, both
                        // mesonet kinds lime green, and all have radius 10.
                        VehicleOverlay vo = new VehicleOverlay(PlatformName, poss.ToArray());
                        if (Fill == 1)
                        {
                            vo.Fill = Color.LimeGreen;
                        }
                        else if (Fill == 0)
                        {
                            vo.Fill = Color.Yellow;
                        }
                        vo.Radius = 10;
                        
                        OverlayManager.TestOverlays.Add(vo);
                    }
                    goto GPK;

                case "velrenia-oban-dual-01":

                    // There is only one file to process. I don't know why it's an array.
                    if (datafiles.Count > 1) goto GPK;

                    //
                    // Write temporary file, read. Why not from the stream?
                    //

                    string fileoban = ApplicationData.Folders["Staging"] + Path.GetFileName(datafiles[0]);
                    // The ticks are inserted before ".nc", so an entry a.nc becomes
                    // <Staging>a-<ticks>.nc. The file is deleted right after ObanNC reads it.
                    string ohn = fileoban.Replace(".nc", "-" + DateTime.Now.Ticks.ToString() + ".nc");
                    ZipFileExtensions.ExtractToFile(za.GetEntry(datafiles[0]), ohn);

                    ObanNC onc = new ObanNC(ohn);
                    File.Delete(ohn);

                    goto GPK;

                case "kak-csv-01":

                    Program.Print(Color.Aqua, "GPK", "kak-csv-01");
                    StreamReader ssr = new StreamReader(za.GetEntry(datafiles[0]).Open());
                    string[] slines = ssr.ReadToEnd().Replace("\r", "").Split("\n".ToCharArray());
                    List<double> slat = new List<double>();
                    List<double> slon = new List<double>();
                    List<DateTime> sts = new List<DateTime>();

                    for (int i = 1; i < slines.Length; i++)
                    {
                        string line = slines[i];
                        if (line.Length == 0) continue;
                        string[] flds = line.Split(",".ToCharArray());

                        // The first row is a header and is skipped. Latitude is degrees + minutes
                        // / 60 + seconds / 3600 from columns 7–9, and longitude is the same from
                        // columns 10–12, negated. Example: 35, 30 and 36 give 35.51. There is no
                        // try here, so a bad row throws out to ProcessFile.
                        slat.Add(Convert.ToDouble(flds[7]) * 1 + Convert.ToDouble(flds[8], CultureInfo.InvariantCulture) * 1.0 / 60 + Convert.ToDouble(flds[9], CultureInfo.InvariantCulture) * 1.0 / 3600);
                        slon.Add(Convert.ToDouble(flds[10]) * -1 + Convert.ToDouble(flds[11], CultureInfo.InvariantCulture) * -1.0 / 60 + Convert.ToDouble(flds[12], CultureInfo.InvariantCulture) * -1.0 / 3600);
                        int dayOffset = 0;
                        // Rows whose hour field is "00" are placed on the day after the fixed day
                        // in the code, so a track that runs past midnight stays in order.
                        if (flds[0] == "00") dayOffset = 1;
                        sts.Add(new DateTime(2016, 10, 16 + dayOffset, Convert.ToInt32(flds[0]), Convert.ToInt32(flds[1]), Convert.ToInt32(flds[2])));
                    }

                    new BasicLocationSet(slat, slon, sts);
                    goto GPK;

                case "kak-csv-02":

                    Program.Print(Color.Aqua, "GPK", "kak-csv-02");
                    StreamReader psr = new StreamReader(za.GetEntry(datafiles[0]).Open());
                    string[] plines = psr.ReadToEnd().Replace("\r", "").Split("\n".ToCharArray());
                    List<double> plat = new List<double>();
                    List<double> plon = new List<double>();
                    List<DateTime> pts = new List<DateTime>();
                    List<string> pname = new List<string>();

                    for (int i = 1; i < plines.Length; i++)
                    {
                        string line = plines[i].Trim();
                        // A coordinates line holds longitude first, then latitude, both parsed up
                        // to the next comma.
                        if (line.StartsWith("<coordinates>"))
                        {
                            line = line.Substring(line.IndexOf('>') + 1);
                            plon.Add(Convert.ToDouble(line.Substring(0, line.IndexOf(',')), CultureInfo.InvariantCulture));
                            line = line.Substring(line.IndexOf(',') + 1);
                            plat.Add(Convert.ToDouble(line.Substring(0, line.IndexOf(',')), CultureInfo.InvariantCulture));
                        }
                        // A description line gives the date from ATTR_9 (its first 8 characters),
                        // the time from ATTR_10 up to '<', and the elevation text up to ']'. Each
                        // lookup continues on whatever the previous one left in line, so the
                        // attributes must appear in that order.
                        if (line.StartsWith("<description>") && line.Contains("CDATA"))
                        {
                            string dt = null;
                            string tm = null;

                            try
                            {
                                line = line.Substring(line.IndexOf("ATTR_9"));
                                line = line.Substring(line.IndexOf(" = ") + 3);
                                tm = line.Substring(0, 8);
                            }
                            catch (Exception exc)
                            {
                                Program.Print(Color.Red, "fld", exc.Message);
                            }


                            try
                            {
                                line = line.Substring(line.IndexOf("ATTR_10"));
                                line = line.Substring(line.IndexOf(" = ") + 3);
                                // Colons are removed and the time is left-padded to six digits.
                                // Example: "1:02:03" becomes "10203" and then "010203".
                                dt = line.Substring(0, line.IndexOf('<')).Replace(":", "").PadLeft(6, '0');
                            }
                            catch (Exception exc)
                            {
                                Program.Print(Color.Red, "fld", exc.Message);
                            }

                            // Substring failures above are only printed, but a failed ParseExact
                            // here throws out of ProcessGPK.
                            DateTime ts = DateTime.ParseExact(tm + dt, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                            string alt = "?";

                            try
                            {
                                line = line.Substring(line.IndexOf("ELEVATION"));
                                line = line.Substring(line.IndexOf(" = ") + 3);
                                alt = line.Substring(0, line.IndexOf(']'));
                            }
                            catch (Exception exc)
                            {
                                Program.Print(Color.Red, "fld", exc.Message);
                            }

                            // Point labels look like "HH:mm:ss / <elevation>ft".
                            string name = ts.ToString("HH:mm:ss") + " / " + alt + "ft";

                            pts.Add(ts);
                            pname.Add(name);
                        }
                    }

                    DateTime epoch2 = new DateTime(1970, 1, 1);
                    // The array is sized by the number of coordinates, while times and labels are
                    // indexed alongside them. Each coordinate therefore needs a matching
                    // description in the same order.
                    ALPACASPosition[] kakPoss = new ALPACASPosition[plat.Count];

                    for (int i = 0; i < kakPoss.Length; i++)
                    {
                        uint Duration = 300;
                        TimeSpan span = pts[i] - epoch2;
                        uint Offset = (uint)span.TotalSeconds;

                        // A point's duration runs until the next point's time, and the last point
                        // gets 300 s. Example: 12:00:00 then 12:05:30 gives 330. An earlier next
                        // time wraps the uint subtraction to a very large value in the default
                        // unchecked context.
                        if (i < kakPoss.Length - 1)
                        {
                            span = pts[i + 1] - epoch2;
                            Duration = (uint)span.TotalSeconds - Offset;
                        }
                        kakPoss[i] = new ALPACASPosition(i, i, 0, plat[i], plon[i], 0, Offset, Duration);
                        kakPoss[i].Label = pname[i];
                    }

                    KAKOverlay ko = new KAKOverlay(kakPoss);
                    OverlayManager.TestOverlays.Add(ko);

                    goto GPK;

                case "csv-shoehorn":

                    Program.Print(Color.Aqua, "GPK", "shoehorn");
                    StreamReader sr = new StreamReader(za.GetEntry(datafiles[0]).Open());
                    string[] slines2 = sr.ReadToEnd().Replace("\r", "").Split("\n".ToCharArray());
                    List<double> slat2 = new List<double>();
                    List<double> slon2 = new List<double>();
                    List<double> salt2 = new List<double>();
                    List<DateTime> sts2 = new List<DateTime>();

                    int dc = 0;
                    int hc = -1;

                    for (int i = 1; i < slines2.Length; i++)
                    {
                        if (slines2[i].Length == 0) continue;
                        string[] flds = slines2[i].Split(",".ToCharArray());

                        slat2.Add(Convert.ToDouble(flds[2], CultureInfo.InvariantCulture));
                        slon2.Add(Convert.ToDouble(flds[3], CultureInfo.InvariantCulture));
                        salt2.Add(Convert.ToDouble(flds[4], CultureInfo.InvariantCulture));

                        string strTime = flds[1];

                        // The time column is cut by position: its first two characters, characters
                        // 3–4, and its last digit × 100.
                        int hr = Convert.ToInt32(strTime.Substring(0, 2));
                        int mn = Convert.ToInt32(strTime.Substring(3, 2));
                        int sc = Convert.ToInt32(strTime.Substring(strTime.Length - 1)) * 100;

                        // dc goes up each time the hour field drops below the previous row's.
                        // Example: values 23, 23, 0 give dc 0, 0, 1.
                        if (hr < hc) dc++;
                        hc = hr;

                        // The arguments fill the DateTime constructor in order: 4 + dc goes into
                        // hour, hr into minute, mn into second and sc into millisecond.
                        sts2.Add(new DateTime(2017, 10, 17, 4 + dc /*Crude, bro, crude.*/, hr, mn, sc));
                    }

                    DateTime epoch3 = new DateTime(1970, 1, 1);
                    ALPACASPosition[] poss2 = new ALPACASPosition[slat2.Count];

                    for (int i = 0; i < poss2.Length; i++)
                    {
                        uint Duration = 300;
                        uint Offset = (uint)(sts2[i] - epoch3).TotalSeconds;

                        if (i < poss2.Length - 1)
                        {
                            // Durations follow the same rule as kak-csv-02: the gap to the next
                            // point, with 300 s for the last.
                            Duration = (uint)(sts2[i + 1] - epoch3).TotalSeconds - Offset;
                        }
                        poss2[i] = new ALPACASPosition(i, i, 0, slat2[i], slon2[i], 0, Offset, Duration);
                        poss2[i].Label = sts2[i].ToString("HH:mm:ss") + " (" + salt2[i] + " ft)";
                    }

                    KAKOverlay k2 = new KAKOverlay(poss2);
                    OverlayManager.TestOverlays.Add(k2);

                    goto GPK;

                case "gpx-01":

                    Program.Print(Color.Aqua, "GPK", "gpx-01");

                    foreach (string file in datafiles)
                    {
                        StreamReader fr = new StreamReader(za.GetEntry(file).Open());
                        string text = fr.ReadToEnd();
                        fr.Close();

                        // Only the first track segment is read; the text between <trkseg> and
                        // </trkseg> is split on "<trkpt". The fragment before the first point does
                        // not parse and is skipped.
                        string track = text.Substring(text.IndexOf("<trkseg>") + 8);
                        track = track.Substring(0, track.IndexOf("</trkseg>"));
                        string[] points = track.Split(new string[] { "<trkpt" }, StringSplitOptions.RemoveEmptyEntries);

                        // index starts at -1, so the first accepted point gets -1, the next 0, and
                        // so on.
                        int index = -1;
                        List<ALPACASPosition> gposs = new List<ALPACASPosition>();
                        DateTime epoch = new DateTime(1970, 1, 1);

                        for (int p = 0; p < points.Length; p++)
                        {
                            string point = points[p];
                            // All spaces are removed, so the attribute and tag searches below work
                            // whatever the original spacing was.
                            for (; point.Contains(" ");) point = point.Replace(" ", "");

                            double lat = double.NegativeInfinity;
                            double lon = double.NegativeInfinity;
                            float alt = float.NegativeInfinity;
                            DateTime tstamp = new DateTime();

                            try
                            {
                                int start = point.IndexOf("lat=\"") + 5;
                                lat = Convert.ToDouble(point.Substring(start, point.IndexOf("\"", start) - start), CultureInfo.InvariantCulture);

                                start = point.IndexOf("lon=\"") + 5;
                                lon = Convert.ToDouble(point.Substring(start, point.IndexOf("\"", start) - start), CultureInfo.InvariantCulture);

                                start = point.IndexOf("<ele>") + 5;
                                alt = Convert.ToSingle(point.Substring(start, point.IndexOf("</ele>", start) - start), CultureInfo.InvariantCulture);

                                start = point.IndexOf("<time>") + 6;
                                // The time needs an explicit numeric offset and is converted to
                                // UTC before the epoch seconds are taken. A point that fails any
                                // field is skipped.
                                tstamp = DateTime.ParseExact(point.Substring(start, point.IndexOf("</time>", start) - start), "yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture).ToUniversalTime();
                            }
                            catch
                            {
                                continue;
                            }

                            // Every point is given a 600-second duration.
                            ALPACASPosition pos = new ALPACASPosition(index, 0, 0, lat, lon, alt, (uint)(tstamp - epoch).TotalSeconds, 600);
                            gposs.Add(pos);

                            index++;
                        }

                        Overlay gpxOverlay = new SoundingOverlay("GPX", gposs.ToArray());
                        OverlayManager.TestOverlays.Add(gpxOverlay);
                    }

                    goto GPK;

                case "drone-csv-01":

                    Program.Print(Color.Aqua, "GPK", "drone-csv-01");

                    // Each entry name, with dashes removed, must start with 14 digits in
                    // yyyyMMddHHmmss form; that is the start time. Rows after the header give
                    // seconds from that start in column 0, then latitude, longitude and altitude.
                    foreach (string file in datafiles)
                    {
                        // 20180822043800K30
                        DateTime fStart = DateTime.ParseExact(file.Replace("-", "").Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);

                        StreamReader sfile = new StreamReader(za.GetEntry(file).Open());
                        string[] klines = sfile.ReadToEnd().Replace("\r", "").Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        List<ALPACASPosition> kposs = new List<ALPACASPosition>();
                        DateTime kepoch = new DateTime(1970, 1, 1);

                        int i = 0;
                        for (int kln = 1; kln < klines.Length; kln++)
                        {
                            string kline = klines[kln];
                            for (; kline.Contains(" ");) kline = kline.Replace(" ", "");
                            string[] flds = kline.Split(",".ToCharArray());

                            var tsNow = new DateTime(fStart.Ticks);

                            try
                            {
                                double dlat = Convert.ToDouble(flds[0], CultureInfo.InvariantCulture);
                                tsNow = tsNow.AddSeconds(dlat);
                            }
                            catch
                            {
                                continue;
                            }

                            double lat = double.NegativeInfinity;
                            double lon = double.NegativeInfinity;
                            float alt = float.NegativeInfinity;

                            try
                            {
                                lat = Convert.ToDouble(flds[1], CultureInfo.InvariantCulture);
                                lon = Convert.ToDouble(flds[2], CultureInfo.InvariantCulture);
                                alt = Convert.ToSingle(flds[3], CultureInfo.InvariantCulture);
                            }
                            catch
                            {
                                continue;
                            }

                            ALPACASPosition pos = new ALPACASPosition(kln, 0, 0, lat, lon, alt, (uint)(tsNow - kepoch).TotalSeconds, 600);

                            // This format carries no thermodynamic values, so both theta fields
                            // are set to 0.
                            pos.ThetaE = 0;
                            pos.ThetaV = 0;

                            kposs.Add(pos);

                            i++;
                        }

                        if (kposs.Count > 0)
                        {
                            SoundingOverlay so = new SoundingOverlay("CSV", kposs.ToArray());
                            OverlayManager.TestOverlays.Add(so);
                        }
                    }

                    goto GPK;

                case "drone-csv-02":

                    Program.Print(Color.Aqua, "GPK", "drone-csv-02");

                    float surf = 0;
                    // GRND is subtracted from every altitude. Its value is parsed outside any try,
                    // so a bad value throws out to ProcessFile.
                    if (package.ContainsKey("GRND"))
                    {
                        surf = Convert.ToSingle(package["GRND"]);
                    }

                    // Entry names give the start time the same way as drone-csv-01. Column 0 is
                    // seconds from that start, column 1 temperature, 2 pressure, 3 relative
                    // humidity, and 5–7 latitude, longitude and altitude.
                    foreach (string file in datafiles)
                    {
                        // 20180822043800K30
                        DateTime fStart = DateTime.ParseExact(file.Replace("-", "").Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);

                        StreamReader sfile = new StreamReader(za.GetEntry(file).Open());
                        string[] klines = sfile.ReadToEnd().Replace("\r", "").Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        List<ALPACASPosition> kposs = new List<ALPACASPosition>();
                        DateTime kepoch = new DateTime(1970, 1, 1);

                        uint lastPosRecorded = 0;
                        int i = 0;
                        for (int kln = 1; kln < klines.Length; kln++)
                        {
                            string kline = klines[kln];
                            for (; kline.Contains(" ");) kline = kline.Replace(" ", "");
                            string[] flds = kline.Split(",".ToCharArray());

                            var tsNow = new DateTime(fStart.Ticks);

                            try
                            {
                                double dlat = Convert.ToDouble(flds[0], CultureInfo.InvariantCulture);
                                tsNow = tsNow.AddSeconds(dlat);
                            }
                            catch
                            {
                                continue;
                            }

                            double lat = double.NegativeInfinity;
                            double lon = double.NegativeInfinity;
                            float alt = float.NegativeInfinity;
                            float txC = float.NegativeInfinity;
                            float rh = float.NegativeInfinity;
                            float press = float.NegativeInfinity;
                            float tdC = float.NegativeInfinity;

                            try
                            {
                                lat = Convert.ToDouble(flds[5], CultureInfo.InvariantCulture);
                                lon = Convert.ToDouble(flds[6], CultureInfo.InvariantCulture);
                                alt = Convert.ToSingle(flds[7], CultureInfo.InvariantCulture) - surf;
                                rh = Convert.ToSingle(flds[3], CultureInfo.InvariantCulture);
                                press = Convert.ToSingle(flds[2], CultureInfo.InvariantCulture);
                                var tC = Convert.ToSingle(flds[1], CultureInfo.InvariantCulture);

                                float p1 = tC;
                                float p0 = tC;
                                float rhex = rh / 100.0f;
                                float tK = p1 + 273.15f;

                                // The derived values are computed from temperature, humidity and
                                // pressure. Math that gives NaN or infinity does not throw, so
                                // such rows are kept; only conversion or index failures skip a
                                // row. txC goes into ThetaV and tdC into ThetaE.
                                double esat = 6.112 * Math.Exp((17.67 * p0) / (p0 + 243.5));
                                double e = rhex * esat;
                                double r = 0.622 * e / (press - e);
                                double tD = (243.5 * Math.Log(press * r / 3.801664)) / (17.67 - Math.Log((press * r) / 3.801664));

                                double thetaE0 = tK * Math.Pow((1000.0 / press), 0.2858565737051793);

                                esat = 6.112 * Math.Exp((17.67 * tD) / (tD + 243.5));
                                r = 0.622 * esat / (press - esat);
                                txC = (float)(thetaE0 * (1 + 0.61 * r));

                                var lcl = 55 + 2840 / ((3.5 * Math.Log(tK)) - Math.Log(e) - 4.805);
                                tdC = (float)(tK * Math.Pow((1000.0 / press), 0.2854 * (1 - 0.28 * r)) * Math.Exp(r * (1 + 0.81 * r) * (3376 / lcl - 2.54)));
                            }
                            catch
                            {
                                continue;
                            }

                            ALPACASPosition pos = new ALPACASPosition(kln, 0, 0, lat, lon, alt, (uint)(tsNow - kepoch).TotalSeconds, 600);

                            pos.ThetaE = tdC;
                            pos.ThetaV = txC;

                            // Time is in whole seconds, so rows at 100.2 s and 100.7 s both become
                            // 100 and the second is dropped. lastPosRecorded starts at 0, so a row
                            // whose time is 0 is dropped too.
                            if (pos.Time == lastPosRecorded)
                            {
                                //
                                // Skip duplicates, note first-in-wins
                                //
                            }
                            else
                            {
                                kposs.Add(pos);
                                lastPosRecorded = pos.Time;
                            }

                            i++;
                        }

                        if (kposs.Count > 0)
                        {
                            SoundingOverlay so = new SoundingOverlay("CSV", kposs.ToArray());
                            OverlayManager.TestOverlays.Add(so);
                        }
                    }

                    goto GPK;

                case "satellite-multiproduct-01":

                    List<SatelliteDataset> netcdfs = new List<SatelliteDataset>();
                    // tmpFiles is declared in the denormanized-01 section. Switch sections share
                    // one scope, so it is assigned a new list here rather than declared again.
                    tmpFiles = new List<string>();
                    
                    for (int fn = 0; fn < datafiles.Count; fn++)
                    {
                        string staging_file = ApplicationData.Folders["Staging"] + Path.GetFileName(datafiles[fn]) + DateTime.Now.Ticks;
                        ZipFileExtensions.ExtractToFile(za.GetEntry(datafiles[fn]), staging_file);

                        using (var s = IngestProfiler.Measure("sat.read"))
                        {
                            // Each staged file is read through NetCDFMigration.Pick under the
                            // "goes" key, with two reader delegates.
                            netcdfs.Add(NetCDFMigration.Pick<SatelliteDataset>("goes", datafiles[fn],
                                () => SatelliteDataset.FromNetCDF(staging_file),
                                () => SatelliteDataset.FromNetCDFFile(staging_file)));
                        }
                        tmpFiles.Add(staging_file);
                    }

                    // All satellite files are combined into one grid. The cast uses as, so a layer
                    // of another type arrives as null at FromSingleLayer.
                    ProjectedSquareGrid cutgrid = ProjectedSquareGrid.FromSatelliteData(ds, netcdfs, ref CurrentOperation) as ProjectedSquareGrid;
                    datasets.Add(GriddedDataset.FromSingleLayer(ds, cutgrid));

                    foreach (string file in tmpFiles)
                        File.Delete(file);

                    goto GPK;

                case "MRMS-field":
                case "MRMS-ops":
                case "MRMS-ICECHIP-field":
                case "MRMS-ICECHIP-ops":
                    
                    List<MRMSGRIB2> mgs = new List<MRMSGRIB2>();
                    // ProductInfo is indexed by entry position, both in the parallel decode and in
                    // the bucketing, so its order must match the DATA entry order.
                    var ProductInfo = MRMSGRIB2.GetProductInfo(FRMT, false);

                    Dictionary<string, List<MRMSGRIB2>> MRMSGrids = new Dictionary<string, List<MRMSGRIB2>>();
                    Dictionary<string, List<MRMSProduct>> MRMSProducts = new Dictionary<string, List<MRMSProduct>>();

                    // Capture the (immutable) zip-entry streams on this thread, then
                    // decompress + decode the parameter records across cores.
                    // Order is preserved, so the serial bucketing below is still deterministic.
                    var mrms_streams = new MemoryStream[datafiles.Count];
                    for (int k = 0; k < datafiles.Count; k++)
                    {
                        var mrms_entry = za.GetEntry(datafiles[k]);
                        // The buffer is the entry's uncompressed length or 1,000,000 bytes,
                        // whichever is larger. The entry stream is disposed right after copying.
                        var mrms_ms = new MemoryStream((int)Math.Max(mrms_entry.Length, 1000000));
                        using (var mrms_es = mrms_entry.Open())
                        {
                            mrms_es.CopyTo(mrms_ms);
                        }
                        mrms_streams[k] = mrms_ms;
                    }

                    var mrms_parsed = new MRMSGRIB2[datafiles.Count];
                    // Parallelism is limited to the number of entries and to
                    // IngestOptions.MaxWorkers, and is never below 1. Example: 3 entries with
                    // MaxWorkers 8 give 3. Any worker exception comes out of Parallel.For and
                    // reaches ProcessFile's handler.
                    System.Threading.Tasks.Parallel.For(0, datafiles.Count,
                        new System.Threading.Tasks.ParallelOptions
                        {
                            MaxDegreeOfParallelism = Math.Max(1, Math.Min(datafiles.Count, IngestOptions.MaxWorkers))
                        },
                        (mrms_pi) =>
                        {
                            mrms_parsed[mrms_pi] = new MRMSGRIB2(mrms_streams[mrms_pi], ProductInfo[mrms_pi]);
                            // The stream reference is dropped once parsed, so its buffer can be
                            // collected while the other entries are still decoding.
                            mrms_streams[mrms_pi] = null;
                        });

                    for (int pi = 0; pi < mrms_parsed.Length; pi++)
                    {
                        MRMSGRIB2 mg = mrms_parsed[pi];

                        if (mg.DataSection.Data != null)
                        {
                            mgs.Add(mg);

                            // Products are grouped by grid size, meridian points × parallel
                            // points, keeping entry order within each group. Example: two
                            // 7000x3500 products and one 3500x1750 product make two groups.
                            // Products with no data section are left out.
                            string gridName = mg.GridDefinitionSection.MeridianPointCount + "x" + mg.GridDefinitionSection.ParallelPointCount;
                            if (!MRMSGrids.ContainsKey(gridName))
                            {
                                MRMSGrids.Add(gridName, new List<MRMSGRIB2>());
                                MRMSProducts.Add(gridName, new List<MRMSProduct>());
                            }

                            MRMSGrids[gridName].Add(mg);
                            MRMSProducts[gridName].Add(ProductInfo[pi]);
                        }
                    }

                    // If no product decoded, the package produces no dataset and returns an empty
                    // list.
                    if (MRMSGrids.Count == 0)
                    {
                        Program.Print(Color.Orange, "MRMS", df.FileName + ": no product could be decoded");
                        goto GPK;
                    }

                    List<DataGridLayer> cutgrids = new List<DataGridLayer>();

                    foreach (string key in MRMSGrids.Keys)
                    {
                        DataGridLayer layerCuts;
                        using (var s = IngestProfiler.Measure("mrms.frame"))
                        {
                            layerCuts = ProjectedSquareGrid.FromMRMSGRIB2(ds, MRMSGrids[key], ref CurrentOperation);
                        }

                        cutgrids.Add(layerCuts);
                    }

                    // Each grid-size group becomes one layer, and all layers go into one layer
                    // group, so the package yields a single GriddedDataset.
                    DataGridLayerGroup dglg = new DataGridLayerGroup(cutgrids, 0, 0);
                    datasets.Add(GriddedDataset.FromLayerGroup(ds, dglg));

                    goto GPK;

                case "lma-iop-bundle-v1":
                    Program.Print(Color.Aqua, "GPK", "lma-iop-bundle-v1");

                    List<ALPACASPosition> lposss = new List<ALPACASPosition>();
                    DateTime ld19700 = new DateTime(1970, 1, 1);
                    long acceptedP = 0;
                    long rejectedP = 0;

                    Dictionary<uint, int> dts19 = new Dictionary<uint, int>(10000);

                    foreach (string file in datafiles)
                    {
                        Stream s_lma = za.GetEntry(file).Open();

                        MemoryStream ms_lma = new MemoryStream(10000000);

                        s_lma.CopyTo(ms_lma);
                        s_lma.Close();

                        ms_lma.Position = 0;
                        BinaryReader sr_lma = new BinaryReader(ms_lma);

                        ms_lma.Position = 0;
                        byte[] all_lma = sr_lma.ReadBytes((int)ms_lma.Length);
                        string text_lma = System.Text.Encoding.ASCII.GetString(all_lma);
                        sr_lma.Close();

                        string[] lines = text_lma.Replace("\r", "").Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                        DateTime date = DateTime.MinValue;
                        int count = 0;

                        for (int i = 0; i < lines.Length; i++)
                        {
                            string line = lines[i];
                            // The date at midnight is taken from the "Data start time: " header.
                            // Without that header, date stays at DateTime.MinValue.
                            if (line.StartsWith("Data start time: "))
                            {
                                line = line.Substring("Data start time: ".Length);
                                DateTime t = DateTime.Parse(line, CultureInfo.InvariantCulture);
                                date = new DateTime(t.Year, t.Month, t.Day);
                            }
                            // Data rows start on the line after the marker. Without the marker,
                            // count stays 0 and every line is treated as data; header lines then
                            // fail to parse and are skipped.
                            if (line.StartsWith("*** data ***"))
                            {
                                // Things start after *** data *** and end with the EOF
                                count = i + 1;
                                break;
                            }

                        }

                        lines = lines.Skip(count).ToArray();

                        for (int i = 0; i < lines.Length; i++)
                        {
                            // see https://ghrc.nsstc.nasa.gov/lightning/data/data_lma_locate.html for details.
                            // (seconds earlier in the day than start_time), ...
                            // (latitude, degrees N), (longitude, degrees E), (altitude, meters), (chi2, normalized RMS error), 
                            // (period, microseconds), (number of stations contributing), (flash ID)
                            string str = lines[i];

                            while (str.IndexOf("  ") > -1) str = str.Replace("  ", " ");
                            // Repeated spaces are collapsed first, so the columns split cleanly
                            // however they were aligned.
                            string[] flds = str.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                            double time = double.NegativeInfinity;
                            double lat = double.NegativeInfinity;
                            double lon = double.NegativeInfinity;
                            float alt = float.NegativeInfinity;
                            float chi = float.NegativeInfinity;
                            int bits = 0;

                            try
                            {
                                time = Convert.ToDouble(flds[0], CultureInfo.InvariantCulture);
                                lat = Convert.ToDouble(flds[1], CultureInfo.InvariantCulture);
                                lon = Convert.ToDouble(flds[2], CultureInfo.InvariantCulture);
                                alt = Convert.ToSingle(flds[3], CultureInfo.InvariantCulture);
                                chi = Convert.ToSingle(flds[4], CultureInfo.InvariantCulture);
                                var eventP = Convert.ToSingle(flds[5], CultureInfo.InvariantCulture);
                                // Column 6 is read as hex. Example: "3f" is 63, which has 6 set
                                // bits.
                                bits = Convert.ToInt32(flds[6], 16);

                                int bit_count;
                                // The set-bit count is looked up in bit_counts by the raw text and
                                // computed only on a miss.
                                if (bit_counts.TryGetValue(flds[6], out bit_count))
                                {
                                    bits = bit_count;
                                }
                                else
                                {
                                    bits = CountBits(bits);
                                    bit_counts.Add(flds[6], bits);
                                }

                                // Rows are rejected when the altitude is above 20000, fewer than 6
                                // bits are set in the station mask, or chi2 is above 1. Rows that
                                // fail to parse are skipped without being counted as rejected.
                                if (alt > 20000 || bits < 6)
                                {
                                    rejectedP++;
                                    continue;
                                }
                                if (chi > 1)
                                {
                                    rejectedP++;
                                    continue;
                                }
                            }
                            catch
                            {
                                continue;
                            }

                            acceptedP++;

                            // The event time is the file's day plus the row's seconds, truncated
                            // to whole seconds since the Unix epoch. dts19 counts accepted events
                            // per second.
                            uint firstsDiff = (uint)(((date.AddSeconds(time)) - ld19700).TotalSeconds); // should honor seconds in flash time since start of day GMT :-D

                            ALPACASPosition pos = new ALPACASPosition(i, 0, 0, lat, lon, alt, firstsDiff, 1);
                            if (!dts19.ContainsKey(firstsDiff)) dts19.Add(firstsDiff, 1);
                            else dts19[firstsDiff]++;

                            lposss.Add(pos);
                        }

                        // acceptedP and rejectedP are not reset per entry, so these prints show
                        // running totals for the package.
                        Program.Print(Color.DeepSkyBlue, "LMA", "Accepted: " + acceptedP);
                        Program.Print(Color.DeepSkyBlue, "LMA", "Rejected: " + rejectedP);
                    }

                    Program.Print(Color.DeepSkyBlue, "LMA", "DONE");
                    // Every stored second has a count of at least 1, so the filter keeps all keys.
                    // Renderer.LMAFlashTimes is replaced by this package's times, not added to.
                    Renderer.LMAFlashTimes = (from x in dts19 where x.Value >= 1 select x.Key).ToList();
                    Program.Print(Color.DeepSkyBlue, "LMA", "Flash times: " + Renderer.LMAFlashTimes.Count);

                    if (lposss.Count > 0)
                    {
                        Overlay lmaOverlay = new LMAOverlay(lposss.ToArray());
                        OverlayManager.TestOverlays.Add(lmaOverlay);
                    }
                    goto GPK;

                case "toa5-scout":

                    Program.Print(Color.Aqua, "GPK", "toa5-scout");

                    foreach (string file in datafiles)
                    {
                        StreamReader fr = new StreamReader(za.GetEntry(file).Open());
                        string text = fr.ReadToEnd();
                        fr.Close();

                        string[] lines = text.Replace("\r", "").Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        List<ALPACASPosition> poss = new List<ALPACASPosition>();
                        DateTime epoch = new DateTime(1970, 1, 1);
                        string PlatformName = "UNK";
                        int Fill = -1;

                        string[] FileType = CSVBuilder.ParseDelimitedLine(lines[0], '"', ',');
                        string[] ColumnNames = CSVBuilder.ParseDelimitedLine(lines[1], '"', ',');
                        string[] MeasurementTypes = CSVBuilder.ParseDelimitedLine(lines[2], '"', ',');
                        string[] DataUnits = CSVBuilder.ParseDelimitedLine(lines[3], '"', ',');

                        // HasLLA is true when there is no "Latitude" column. Positions then come
                        // from the GPS degree and minute columns; otherwise they come from decimal
                        // Latitude and Longitude.
                        bool HasLLA = !ColumnNames.Contains("Latitude");

                        int LatIndex = Array.IndexOf(ColumnNames, "Latitude");
                        int LonIndex = Array.IndexOf(ColumnNames, "Longitude");
                        // Altitude is looked up as "Altitude", then "altitude", then
                        // "GPS_Altitude". If none exists, altitude is 0.
                        int AltIndex = Array.IndexOf(ColumnNames, "Altitude");
                        if (AltIndex == -1) AltIndex = Array.IndexOf(ColumnNames, "altitude");
                        if (AltIndex == -1) AltIndex = Array.IndexOf(ColumnNames, "GPS_Altitude");

                        int DegIndex = Array.IndexOf(ColumnNames, "GPS_Lat._Deg");
                        int MinIndex = Array.IndexOf(ColumnNames, "GPS_Lat._Min");
                        int DegIndex2 = Array.IndexOf(ColumnNames, "GPS_Long._Deg");
                        int MinIndex2 = Array.IndexOf(ColumnNames, "GPS_Long._Min");

                        Fill = 1;
                        // The platform name is the second field of the first header row, with
                        // "_MESO_CR6WIFI" removed.
                        PlatformName = FileType[1];
                        PlatformName = PlatformName.Replace("_MESO_CR6WIFI", "");

                        // Fed with standard CSV TOA5
                        for (int i = 4; i < lines.Length; i++)
                        {
                            // A missing column leaves an index of -1, and indexing with it throws.
                            // The catch then skips the row, so a file without the expected columns
                            // yields an empty overlay.
                            string[] flds = CSVBuilder.ParseDelimitedLine(lines[i], '"', ',');

                            DateTime tstamp = DateTime.MinValue;
                            uint firstsDiff = 0;
                            try
                            {
                                // The same strictly rising whole-second rule as the mesonet
                                // formats applies. Example: 100, 100 and 101 become 100, 101 and
                                // 102.
                                firstsDiff = (uint)((DateTime.Parse(flds[0], CultureInfo.InvariantCulture)) - epoch).TotalSeconds;

                                if (poss.Count > 0 && firstsDiff <= poss.Last().Time)
                                {
                                    firstsDiff = poss.Last().Time + 1;
                                }
                            }
                            catch
                            {
                                continue;
                            }

                            double lat = double.NegativeInfinity;
                            double lon = double.NegativeInfinity;
                            float alt = float.NegativeInfinity;

                            try
                            {
                                if (HasLLA)
                                {
                                    if (flds[DegIndex] == "NAN")
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        lat = Convert.ToDouble(flds[DegIndex], CultureInfo.InvariantCulture) + Convert.ToDouble(flds[MinIndex], CultureInfo.InvariantCulture) / 60.0;
                                        lon = Convert.ToDouble(flds[DegIndex2], CultureInfo.InvariantCulture) + Convert.ToDouble(flds[MinIndex2], CultureInfo.InvariantCulture) / 60.0;

                                        if (AltIndex != -1)
                                        {
                                            alt = Convert.ToSingle(flds[AltIndex], CultureInfo.InvariantCulture);
                                        }
                                        else alt = 0;
                                    }
                                }
                                else
                                {
                                    if (flds[LatIndex] == "NAN")
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        lat = Convert.ToDouble(flds[LatIndex], CultureInfo.InvariantCulture);
                                        lon = Convert.ToDouble(flds[LonIndex], CultureInfo.InvariantCulture);

                                        if (AltIndex != -1)
                                        {
                                            alt = Convert.ToSingle(flds[AltIndex], CultureInfo.InvariantCulture);
                                        }
                                        else alt = 0;
                                    }
                                }
                            }
                            catch
                            {
                                continue;
                            }

                            ALPACASPosition pos = new ALPACASPosition(i, 0, 0, lat, lon, alt, (uint)firstsDiff, 1);
                            poss.Add(pos);
                        }

                        VehicleOverlay vo = new VehicleOverlay(PlatformName, poss.ToArray());
                        if (Fill == 1)
                        {
                            vo.Fill = Color.LimeGreen;
                        }
                        else if (Fill == 0)
                        {
                            vo.Fill = Color.Yellow;
                        }
                        vo.Radius = 10;

                        // A FILL tag such as "#FF8000" overrides the color with RGB (255, 128, 0);
                        // fewer than six hex digits throw.
                        if (package.ContainsKey("FILL"))
                        {
                            string fill = package["FILL"].Replace("#", "");
                            vo.Fill = Color.FromArgb(Convert.ToInt32(fill.Substring(0, 2), 16), Convert.ToInt32(fill.Substring(2, 2), 16), Convert.ToInt32(fill.Substring(4, 2), 16));
                        }

                        OverlayManager.TestOverlays.Add(vo);
                    }
                    goto GPK;

                case "ptype-01":

                    Program.Print(Color.Aqua, "GPK", "ptype-01");

                    foreach (string file in datafiles)
                    {
                        StreamReader fr = new StreamReader(za.GetEntry(file).Open());
                        string text = fr.ReadToEnd();
                        fr.Close();

                        string[] lines = text.Replace("\r", "").Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        uint[] time = new uint[lines.Length];
                        double[] lat = new double[lines.Length];
                        double[] lon = new double[lines.Length];
                        string[] type = new string[lines.Length];

                        int count = 0;

                        for (int i = 0; i < lines.Length; i++)
                        {
                            // Each line is split on spaces into at most four fields: a uint time,
                            // latitude, longitude, and the rest of the line as the type text,
                            // which may itself contain spaces. Bad lines are printed and skipped.
                            string[] flds = lines[i].Split(" ".ToCharArray(), 4);

                            uint t = 0;
                            double x = double.NegativeInfinity;
                            double y = double.NegativeInfinity;
                            string c = "";

                            try
                            {
                                t = Convert.ToUInt32(flds[0], CultureInfo.InvariantCulture);
                                x = Convert.ToDouble(flds[1], CultureInfo.InvariantCulture);
                                y = Convert.ToDouble(flds[2], CultureInfo.InvariantCulture);
                                c = flds[3];
                            }
                            catch (Exception exc)
                            {
                                Program.Print(Color.Red, "PType", exc.Message);
                                continue;
                            }

                            time[count] = t;
                            lat[count] = x;
                            lon[count] = y;
                            type[count] = c;
                            count++;
                        }

                        // An overlay is added only for an entry that produced at least one parsed
                        // row.
                        if (count > 0)
                        {
                            Overlay o = new PrecipitationTypeOverlay(time, lat, lon, type);
                            OverlayManager.TestOverlays.Add(o);
                        }
                    }
                    goto GPK;

                case "lma-iop-h5-bundle-v1":
                    Program.Print(Color.Aqua, "GPK", "lma-iop-h5-bundle-v1");

                    tmpFiles = new List<string>();
                    for (int fl = 0; fl < datafiles.Count; fl++)
                    {
                        // The HDF5 entries are extracted to Staging with a backslash separator and
                        // a ticks suffix. All are extracted before any is read.
                        string file = ApplicationData.Folders["Staging"] + "\\" + Path.GetFileName(datafiles[fl]) + DateTime.Now.Ticks;
                        ZipFileExtensions.ExtractToFile(za.GetEntry(datafiles[fl]), file);
                        tmpFiles.Add(file);
                    }

                    DateTime lm19700 = new DateTime(1970, 1, 1);
                    int evid_cc = 0;
                    List<LMA_Event> lma_events = new List<LMA_Event>();
                    List<LMA_Flash> lma_flashes = new List<LMA_Flash>();

                    List<List<LMA_Event>> lma_h5evs = new List<List<LMA_Event>>();

                    for (int ev = 0; ev < tmpFiles.Count; ev++)
                    {
                        try
                        {
                            // The entry name is cut at its first '.' and split on '_'. Field 1
                            // gives the two-digit year (2000 is added), month and day; field 2
                            // gives the time. Names with fewer fields throw, and the catch prints
                            // the error and moves on to the next file.
                            string[] sp = datafiles[ev].Substring(0, datafiles[ev].IndexOf('.')).Split(new char[] { '_' });

                            string d = sp[1];
                            string t = sp[2];
                            string td = sp[3];

                            int year = Convert.ToInt32(d.Substring(0, 2));
                            int month = Convert.ToInt32(d.Substring(2, 2));
                            int day = Convert.ToInt32(d.Substring(4, 2));

                            int hour = Convert.ToInt32(t.Substring(0, 2));
                            int minute = Convert.ToInt32(t.Substring(2, 2));
                            int second = Convert.ToInt32(t.Substring(4, 2));

                            // time_diff is the number of seconds from the Unix epoch to midnight
                            // of the name's day. It is added to every event time.
                            double time_diff = (new DateTime(2000 + year, month, day) - lm19700).TotalSeconds;

                            string EventsGroupName = "flashes/LMA_" + d + "_" + t + "_600";

                            string FlashesGroupName = "events/LMA_" + d + "_" + t + "_600";

                            // using var closes the HDF5 file at the end of each try block, before
                            // the temp files are deleted below.
                            using var lma = H5File.OpenRead(tmpFiles[ev]);

                            // EventsGroupName holds the "flashes/..." path and is read as
                            // LMA_Flash[]. FlashesGroupName holds the "events/..." path and is
                            // read as LMA_Event[].
                            LMA_Flash[] flashes = lma.Dataset(EventsGroupName).Read<LMA_Flash[]>();
                            LMA_Event[] evs = lma.Dataset(FlashesGroupName).Read<LMA_Event[]>();

                            for (int i = 0; i < flashes.Length; i++)
                            {
                                // flash_id is shifted by the number of flashes in earlier files,
                                // so ids stay unique across files. Example: after a first file
                                // with 40 flashes, id 0 in the second file becomes 40.
                                flashes[i].flash_id += evid_cc;
                                lma_flashes.Add(flashes[i]);
                            }

                            for (int i = 0; i < evs.Length; i++)
                            {
                                evs[i].flash_id += evid_cc;
                                evs[i].time += time_diff;

                                lma_events.Add(evs[i]);

                                // Only one list is added per event, so an id may be at most the
                                // current count. An id further ahead makes the indexing below
                                // throw, and the catch stops reading that file.
                                if (lma_h5evs.Count <= evs[i].flash_id)
                                {
                                    lma_h5evs.Add(new List<LMA_Event>());
                                }

                                lma_h5evs[evs[i].flash_id].Add(evs[i]);
                            }
                            evid_cc += flashes.Length;
                        }
                        catch (Exception exc)
                        {
                            Program.Print(Color.Red, "HDF", exc.Message);
                        }
                    }

                    List<List<LMA_Event>> b = new List<List<LMA_Event>>();
                    // Only flashes with more than 100 events are kept, sorted by time. Each one's
                    // id, event count, duration in milliseconds and start time are printed.
                    for (int i = 0; i < lma_h5evs.Count; i++)
                    {
                        if (lma_h5evs[i].Count > 100)
                        {
                            lma_h5evs[i] = lma_h5evs[i].OrderBy(x => x.time).ToList();
                            b.Add(lma_h5evs[i]);
                            string text = "ID: " + i + ";\tEvents: " + lma_h5evs[i].Count + ";\t Duration: " + (int)(lma_flashes[i].duration * 1000) + "ms";
                            Program.Print(Color.DodgerBlue, "HDF", text);

                            DateTime start = lm19700.AddSeconds(lma_h5evs[i][0].time);
                            Program.Print(Color.DodgerBlue, "HDF", start.ToString("yyyyMMdd_HHmmss"));
                        }
                    }

                    Program.Print(Color.DodgerBlue, "HDF", "Flashes: " + lma_flashes.Count);
                    Program.Print(Color.DodgerBlue, "HDF", "Events: " + lma_events.Count);

                    if (b.Count > 0)
                    {
                        if (hrTimeBase != null)
                        {
                            // Optional window after creation, milliseconds.
                            long hold = 500;
                            // HOLD is read in milliseconds, with 500 as the default; a value that
                            // fails to parse gives 0. It is only used when a time base exists.
                            if (package.ContainsKey("HOLD"))
                            {
                                long.TryParse(package["HOLD"].Trim(), out hold);
                            }
                            // With a time base, the kept flashes become a high-resolution overlay;
                            // without one, they become an ordinary LMAFlashOverlay in
                            // TestOverlays.
                            OverlayManager.AddHighResolutionOverlay(hrTimeBase, new LMAFlashOverlay(b, hrTimeBase, hold));
                        }
                        else
                        {
                            Overlay o = new LMAFlashOverlay(b);
                            OverlayManager.TestOverlays.Add(o);
                        }
                    }

                    foreach (string file in tmpFiles)
                        File.Delete(file);

                    goto GPK;

                case "hrt-track-01":

                    Program.Print(Color.Aqua, "GPK", "hrt-track-01");
                    // This format cannot run without a time base, so it prints an error and adds
                    // nothing.
                    if (hrTimeBase == null)
                    {
                        Program.Print(Color.Red, "GPK", "hrt-track-01 needs VRSN 2 and a TIME line (or 'hrt default-base').");
                        goto GPK;
                    }

                    // Optional window after creation, milliseconds.
                    long hrHoldMs = 0;
                    // HOLD defaults to 0 here, unlike the 500 ms used by the LMA HDF5 format.
                    if (package.ContainsKey("HOLD"))
                    {
                        long.TryParse(package["HOLD"].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out hrHoldMs);
                    }

                    foreach (string file in datafiles)
                    {
                        StreamReader fr = new StreamReader(za.GetEntry(file).Open());
                        string[] hrLines = fr.ReadToEnd().Replace("\r", "").Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        fr.Close();

                        List<long> hr_t = new List<long>(hrLines.Length);
                        List<double> hr_lat = new List<double>(hrLines.Length);
                        List<double> hr_lon = new List<double>(hrLines.Length);
                        List<string> hr_lbl = new List<string>(hrLines.Length);
                        int hrSkipped = 0;
                        for (int l = 0; l < hrLines.Length; l++)
                        {
                            // Blank lines and lines starting with '#' are skipped before any
                            // parsing.
                            string line = hrLines[l].Trim();
                            if (line.Length == 0 || line.StartsWith("#")) continue;

                            string[] flds = CSVBuilder.ParseDelimitedLine(line, '"', ',');
                            long dt;
                            // Each row needs at least three fields: a relative time in
                            // milliseconds, latitude and longitude, with an optional fourth field
                            // as the label.
                            if (flds.Length < 3
                                || !HighResolutionTimeBase.TryParseRelativeMilliseconds(flds[0], out dt)
                                || !double.TryParse(flds[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)
                                || !double.TryParse(flds[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
                            {
                                // 'time' is a text (CSV) column. Header/units rows before the first numeric row
                                // are skipped silently; anything malformed later is counted and reported once.
                                if (hr_t.Count > 0) hrSkipped++;
                                continue;
                            }
                            // Offsets that HighResolutionTimeBase does not accept are counted as
                            // skipped rather than kept.
                            if (!HighResolutionTimeBase.IsValidOffset(dt))
                            {
                                hrSkipped++;
                                continue;
                            }

                            hr_t.Add(dt);
                            hr_lat.Add(lat);
                            hr_lon.Add(lon);
                            hr_lbl.Add(flds.Length > 3 ? flds[3] : null);
                        }

                        if (hrSkipped > 0)
                        {
                            Program.Print(Color.Orange, "GPK", file + ": skipped " + hrSkipped + " line(s) (unparseable, before TIME, or > 24.8 days after TIME).");
                        }
                        if (hr_t.Count == 0) continue;

                        // Points are put in time order. LINQ OrderBy is stable, so rows with the
                        // same time keep their file order. An entry with no accepted rows was
                        // already passed over.
                        int[] hrOrder = Enumerable.Range(0, hr_t.Count).OrderBy(x => hr_t[x]).ToArray();
                        // A NAME tag names every entry in the package the same way; without it,
                        // each entry is named after its file name without extension.
                        string hrName = package.ContainsKey("NAME") ? package["NAME"].Trim() : Path.GetFileNameWithoutExtension(file);

                        HighResolutionTrackOverlay hrTrack = new HighResolutionTrackOverlay(
                            hrName,
                            hrTimeBase,
                            hrOrder.Select(x => hr_t[x]).ToArray(),
                            hrOrder.Select(x => hr_lat[x]).ToArray(),
                            hrOrder.Select(x => hr_lon[x]).ToArray(),
                            hrOrder.Select(x => hr_lbl[x]).ToArray(),
                            hrHoldMs);
                        hrTrack.Radius = 10;
                        hrTrack.Fill = Color.Orange;
                        // The track defaults to orange with radius 10, and FILL overrides the
                        // color as in toa5-scout.
                        if (package.ContainsKey("FILL"))
                        {
                            string fill = package["FILL"].Trim().Replace("#", "");
                            hrTrack.Fill = Color.FromArgb(Convert.ToInt32(fill.Substring(0, 2), 16), Convert.ToInt32(fill.Substring(2, 2), 16), Convert.ToInt32(fill.Substring(4, 2), 16));
                        }

                        OverlayManager.AddHighResolutionOverlay(hrTimeBase, hrTrack);
                        Program.Print(Color.Aqua, "GPK", hrName + ": " + hrTrack.PointGeometry.VertexCount + " samples, " + hrTimeBase.ToDateTime(hrTrack.FirstOffsetMs).ToString("HH:mm:ss.fff") + " - " + hrTimeBase.ToDateTime(hrTrack.LastOffsetMs).ToString("HH:mm:ss.fff") + " UTC");
                    }

                    goto GPK;

                case "graw-rts":
                    
                    Program.Print(Color.Aqua, "GPK", "graw-rts");

                    foreach (string file in datafiles)
                    {
                        StreamReader fr = new StreamReader(za.GetEntry(file).Open());
                        string text = fr.ReadToEnd();
                        fr.Close();

                        // The first 12 characters of the entry name must be yyyyMMddHHmm. The
                        // location set is built from the full text with that time and its name
                        // cleared.
                        DateTime datePart = DateTime.ParseExact(file.Substring(0, 12), "yyyyMMddHHmm", CultureInfo.InvariantCulture);

                        BasicLocationSet pModel = new BasicLocationSet(text, datePart);
                        pModel.Name = "";
                    }

                    goto GPK;

                case "graw-rts-02":

                    Program.Print(Color.Aqua, "GPK", "graw-rts-02");

                    foreach (string file in datafiles)
                    {
                        // Underscores are removed before the 12-character yyyyMMddHHmm prefix is
                        // read. Column 0 holds seconds added to that time.
                        DateTime datePart = DateTime.ParseExact(file.Replace("_", "").Substring(0, 12), "yyyyMMddHHmm", CultureInfo.InvariantCulture);

                        StreamReader fr = new StreamReader(za.GetEntry(file).Open());
                        string text = fr.ReadToEnd();
                        fr.Close();

                        string[] lines = text.Replace("\r", "").Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        List<ALPACASPosition> poss = new List<ALPACASPosition>();
                        DateTime epoch = new DateTime(1970, 1, 1);
                        string PlatformName = "";

                        for (int i = 0; i < lines.Length; i++)
                        {
                            string line = lines[i];
                            line = line.Replace("\t", " ");
                            // Tabs become spaces and runs of spaces collapse to one. A line that
                            // starts with a space therefore has an empty first field, fails the
                            // time parse and is skipped.
                            for (; line.Contains("  ");) line = line.Replace("  ", " ");

                            string[] flds = line.Split(" ".ToCharArray());

                            DateTime tstamp = datePart;
                            try
                            {
                                tstamp = tstamp.AddSeconds(Convert.ToDouble(flds[0], CultureInfo.InvariantCulture));
                            }
                            catch
                            {
                                continue;
                            }

                            double lat = double.NegativeInfinity;
                            double lon = double.NegativeInfinity;
                            float alt = float.NegativeInfinity;

                            try
                            {
                                // A '/' in the altitude column marks a missing value and skips the
                                // row. Latitude is column 22 and longitude column 21.
                                if (flds[23].IndexOf("/") != -1)
                                {
                                    continue;
                                }
                                else
                                {
                                    lat = Convert.ToDouble(flds[22], CultureInfo.InvariantCulture);
                                    lon = Convert.ToDouble(flds[21], CultureInfo.InvariantCulture);
                                    alt = Convert.ToSingle(flds[23], CultureInfo.InvariantCulture);
                                }
                            }
                            catch
                            {
                                continue;
                            }

                            ALPACASPosition pos = new ALPACASPosition(i, 0, 0, lat, lon, alt, (uint)(tstamp - epoch).TotalSeconds, 1);
                            poss.Add(pos);
                        }

                        Overlay soundingOverlay = new SoundingOverlay(PlatformName, poss.ToArray());
                        OverlayManager.TestOverlays.Add(soundingOverlay);
                    }

                    goto GPK;

                case "graw-rts-03":

                    Program.Print(Color.Aqua, "GPK", "graw-rts-03");

                    foreach (string file in datafiles)
                    {
                        // Only an 8-character yyyyMMdd date comes from the name. Column 15 holds
                        // the seconds added to that midnight; the position columns are the same as
                        // in graw-rts-02.
                        DateTime datePart = DateTime.ParseExact(file.Replace("_", "").Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture);

                        StreamReader fr = new StreamReader(za.GetEntry(file).Open());
                        string text = fr.ReadToEnd();
                        fr.Close();

                        string[] lines = text.Replace("\r", "").Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        List<ALPACASPosition> poss = new List<ALPACASPosition>();
                        DateTime epoch = new DateTime(1970, 1, 1);
                        string PlatformName = "";

                        for (int i = 0; i < lines.Length; i++)
                        {
                            string line = lines[i];
                            line = line.Replace("\t", " ");
                            for (; line.Contains("  ");) line = line.Replace("  ", " ");

                            string[] flds = line.Split(" ".ToCharArray());

                            DateTime tstamp = datePart;

                            try
                            {
                                tstamp = tstamp.AddSeconds(Convert.ToDouble(flds[15], CultureInfo.InvariantCulture));
                            }
                            catch
                            {
                                continue;
                            }

                            double lat = double.NegativeInfinity;
                            double lon = double.NegativeInfinity;
                            float alt = float.NegativeInfinity;

                            try
                            {
                                if (flds[23].IndexOf("/") != -1)
                                {
                                    continue;
                                }
                                else
                                {
                                    lat = Convert.ToDouble(flds[22], CultureInfo.InvariantCulture);
                                    lon = Convert.ToDouble(flds[21], CultureInfo.InvariantCulture);
                                    alt = Convert.ToSingle(flds[23], CultureInfo.InvariantCulture);
                                }
                            }
                            catch
                            {
                                continue;
                            }

                            ALPACASPosition pos = new ALPACASPosition(i, 0, 0, lat, lon, alt, (uint)(tstamp - epoch).TotalSeconds, 1);
                            poss.Add(pos);
                        }

                        Overlay soundingOverlay = new SoundingOverlay(PlatformName, poss.ToArray());
                        OverlayManager.TestOverlays.Add(soundingOverlay);
                    }

                    goto GPK;

                case "winsond-swarm-01":

                    Program.Print(Color.Aqua, "GPK", "winsond-swarm-01");

                    foreach (string file in datafiles)
                    {
                        // The entry name, with dashes removed, must start with a yyyyMMdd date.
                        // Row times are added to that midnight.
                        DateTime datePart = DateTime.ParseExact(file.Replace("-", "").Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture);

                        // To fix past midnight issues
                        DateTime lastTime = new DateTime();

                        StreamReader fr = new StreamReader(za.GetEntry(file).Open());
                        string text = fr.ReadToEnd();
                        fr.Close();

                        string[] lines = text.Replace("\r", "").Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        List<ALPACASPosition> poss = new List<ALPACASPosition>();
                        DateTime epoch = new DateTime(1970, 1, 1);
                        string PlatformName = "";
                        float groundElevation = float.NegativeInfinity;

                        int badLine = 0;
                        for (int i = 0; i < lines.Length; i++)
                        {
                            string line = lines[i];
                            for (; line.Contains(" ");) line = line.Replace(" ", "");
                            string[] flds = line.Split(",".ToCharArray());

                            var tstamp = new DateTime(datePart.Ticks);

                            try
                            {
                                // All spaces were removed earlier, so a time column longer than 8
                                // characters holds a 10-character date directly in front of
                                // HH:mm:ss, and Substring(10) keeps only the time.
                                string time = flds[0];
                                if (time.Length > 8) time = time.Substring(10);

                                string[] splits = time.Split(":".ToCharArray());

                                tstamp = tstamp.AddHours(Convert.ToDouble(splits[0]));
                                tstamp = tstamp.AddMinutes(Convert.ToDouble(splits[1]));
                                tstamp = tstamp.AddSeconds(Convert.ToDouble(splits[2]));
                                // A row earlier than the row before it is moved one day on. Every
                                // later row is then compared with the shifted time, so all rows
                                // after the wrap move. Example: 23:59:50, 00:00:05, 00:00:10 gives
                                // the second and third rows the next day. lastTime starts at
                                // DateTime.MinValue, so the first row is never shifted.
                                if (tstamp < lastTime)
                                {
                                    tstamp = tstamp.AddDays(1);
                                }
                            }
                            catch
                            {
                                continue;
                            }

                            double lat = double.NegativeInfinity;
                            double lon = double.NegativeInfinity;

                            float alt = float.NegativeInfinity;
                            float T = float.NegativeInfinity;
                            float TD = float.NegativeInfinity;
                            float RH = float.NegativeInfinity;
                            float Thetae = float.NegativeInfinity;
                            float Thetav = float.NegativeInfinity;

                            try
                            {
                                // A latitude column without a '.' skips the row before any
                                // conversion.
                                if (flds[9].IndexOf(".") == -1) continue;

                                lat = Convert.ToDouble(flds[9], CultureInfo.InvariantCulture);
                                lon = Convert.ToDouble(flds[10], CultureInfo.InvariantCulture);

                                alt = Convert.ToSingle(flds[1], CultureInfo.InvariantCulture);

                                TD = Convert.ToSingle(flds[6], CultureInfo.InvariantCulture);
                                RH = Convert.ToSingle(flds[7], CultureInfo.InvariantCulture);
                                T = Convert.ToSingle(flds[3], CultureInfo.InvariantCulture) / 100.0f;

                                // The altitude of the first row that gets this far becomes the
                                // ground elevation, and all altitudes are taken relative to it.
                                // Example: 350 then 360 give 0 then 10.
                                if (float.IsNegativeInfinity(groundElevation))
                                {
                                    groundElevation = alt;
                                }

                                alt -= groundElevation;

                                var p1 = TD;
                                var p0 = TD;
                                var RHex = RH / 100.0f;

                                var tC = T;
                                var tK = p1 + 273.15f;

                                var esat = 6.112 * Math.Exp((17.67 * p0) / (p0 + 243.5));
                                var e = RHex * esat;
                                var r = 0.622 * e / (tC - e);
                                var tD = (243.5 * Math.Log(tC * r / 3.801664)) / (17.67 - Math.Log((tC * r) / 3.801664));

                                var thetae0 = tK * Math.Pow((1000.0 / tC), 0.2858565737051793);

                                esat = 6.112 * Math.Exp((17.67 * tD) / (tD + 243.5));
                                r = 0.622 * esat / (tC - esat);
                                Thetav = (float)(thetae0 * (1 + 0.61 * r));

                                var tL = 55 + 2840 / ((3.5 * Math.Log(tK)) - Math.Log(e) - 4.805);
                                Thetae = (float)(tK * Math.Pow((1000.0 / tC), 0.2854 * (1 - 0.28 * r)) * Math.Exp(r * (1 + 0.81 * r) * (3376 / tL - 2.54)));
                            }
                            catch
                            {
                                continue;
                            }

                            ALPACASPosition pos = new ALPACASPosition(i, 0, 0, lat, lon, alt, (uint)(tstamp - epoch).TotalSeconds, 600);
                            pos.ThetaE = Thetae;
                            pos.ThetaV = Thetav;

                            // Rows whose derived Thetae is NaN are dropped, but lastTime below
                            // still moves to their time.
                            if (!float.IsNaN(Thetae))
                            {
                                poss.Add(pos);
                            }
                            badLine++;

                            lastTime = tstamp;
                        }

                        if (poss.Count > 0)
                        {
                            Overlay soundingOverlay = new WinsondOverlay(PlatformName, poss.ToArray());
                            OverlayManager.TestOverlays.Add(soundingOverlay);
                        }
                    }
                    goto GPK;
            }

            // The end of every path through the switch except the TIME-parse abort. The archive is
            // disposed, and the list holds datasets only for the denormanized, freqcomb, satellite
            // and MRMS formats.
            GPK:

            za.Dispose();
            return datasets;

        }

        /// <summary>
        /// Counts set bits in bits 0–15 only. Example: 0b1011 gives 3, and 0x10000 gives 0 because
        /// bit 16 is never tested.
        /// </summary>
        private int CountBits(int input)
        {
            int cnt = 0;

            for (int i = 0; i < 16; i++)
                if ((input & (1 << i)) > 0) cnt++;

            return cnt;
        }


        /// <summary>
        /// ProcessGPK only uses this set to warn when a package has a time base but its FRMT will
        /// not use it.
        /// </summary>
        private static readonly HashSet<string> HighResolutionFormats = new HashSet<string> { "hrt-track-01", "lma-iop-h5-bundle-v1" };

        private void dbg(string text)
        {
            Program.Print(Color.Magenta, "DFI", text);
        }
    }
}
