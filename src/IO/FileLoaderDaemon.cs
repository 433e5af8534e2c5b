/*
 * Takes batches of file paths and ingests them on one background thread, which QueueFiles launches
 * when no load is running. ProcessQueue drains the queue one batch at a time. Each line of a .gbs
 * file runs as a console command. Other files become DataFile objects, which are sorted by file
 * name, filtered to the ingestible ones, grouped by sensor name and passed to the main window's
 * DataFilesLoaded. ToGo counts the current batch's files still to handle, and GetQueueSize adds
 * the queued batches to it. When ThreadKill is set, the loop stops after the current file or batch
 * and clears both flags.
 */
using GURU.Core.Threading;
using GURU2.Data.DataSources;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace GURU2.IO
{
    public class FileLoaderDaemon
    {
        /// <summary>
        /// Each entry is one batch exactly as passed to QueueFiles; batches are taken in arrival
        /// order.
        /// </summary>
        private ConcurrentQueue<string[]> FileQueue = new ConcurrentQueue<string[]>();
        /// <summary>
        /// Passed by ref to ThreadManager; ProcessQueue checks Value after each loaded file and
        /// after each batch, and resets it to false when it stops.
        /// </summary>
        private Wrapper<bool> ThreadKill = new Wrapper<bool> { Value = false };
        /// <summary>
        /// True from launch until ProcessQueue exits, so a QueueFiles call during a load only
        /// enqueues and the running loop picks the batch up.
        /// </summary>
        private bool isLoading = false;
        public MainWindow winMain;
        /// <summary>
        /// Files of the current batch not yet handled, read by GetQueueSize.
        /// </summary>
        int ToGo;

        public FileLoaderDaemon(MainWindow parent)
        {
            winMain = parent;
        }

        public void QueueFiles(string[] files, bool ShowOutput)
        {
            FileQueue.Enqueue(files);
            Program.Print(Color.Aqua, "File Loader", "Queued files: " + files.Length);
            if (!isLoading)
            {
                isLoading = true;
                GURU.Core.Threading.ThreadManager.LaunchThread(ProcessQueue, ref ThreadKill, "File Loader Daemon", ThreadPriority.Normal);
            }
        }

        public void ProcessQueue()
        {
            while (FileQueue.Count > 0)
            {
                string[] FilesToLoad = null;
                bool popped = FileQueue.TryDequeue(out FilesToLoad);

                // A null batch is skipped without touching ToGo.
                if (FilesToLoad == null)
                    continue;

                if (popped)
                {
                    // E.g. a batch of four non-.gbs files where one fails to open: ToGo starts at
                    // 4, drops once in the catch and three times on adds, and ends at 0.
                    ToGo = FilesToLoad.Length;
                    List<DataFile> inFiles = new List<DataFile>();
                    for (int i = 0; i < FilesToLoad.Length; i++)
                    {
                        if (FilesToLoad[i].EndsWith(".gbs"))
                        {
                            // Each non-empty line is run as a console command.
                            try
                            {
                                // Carriage returns are removed first, so CRLF and LF scripts split
                                // into the same lines.
                                foreach (string line in File.ReadAllText(FilesToLoad[i]).Replace("\r", "").Split("\n".ToCharArray()))
                                {
                                    if (line.Length > 0)
                                        Program.winConsole.ProcessCommand(line);
                                }
                            }
                            catch (Exception ex)
                            {
                                Program.Print(Color.Red, "File Loader", "Could not load " + FilesToLoad[i] + ": " + ex.Message);
                            }
                        }
                        else
                        {
                            DataFile inFile;
                            try
                            {
                                inFile = new DataFile(FilesToLoad[i]);
                            }
                            catch (Exception ex)
                            {
                                // A failed file is logged and skipped; the rest of the batch still
                                // loads.
                                Program.Print(Color.Red, "File Loader", "Could not load " + FilesToLoad[i] + ": " + ex.Message);
                                ToGo--;
                                continue;
                            }
                            lock (inFiles)
                            {
                                inFiles.Add(inFile);
                                ToGo--;
                            }
                            // Returning here drops the files already loaded in this batch without
                            // handing them to the main window.
                            if (ThreadKill.Value)
                            {
                                isLoading = false;
                                ThreadKill.Value = false;
                                return;
                            }
                        }
                    }
                    // Sorting before grouping leaves each sensor's list in file-name order.
                    inFiles = inFiles.OrderBy(x => x.FileName).ToList();
                    Dictionary<string, List<DataFile>> Datasets = new Dictionary<string, List<DataFile>>();
                    inFiles = inFiles.Where(x => x.isIngestible).ToList();
                    foreach (DataFile df in inFiles)
                    {
                        // E.g. files A1 (sensor X), B1 (sensor Y), A2 (sensor X) give {X: [A1,
                        // A2], Y: [B1]}.
                        if (!Datasets.Keys.Contains(df.SensorName))
                        {
                            Datasets.Add(df.SensorName, new List<DataFile>());
                        }
                        Datasets[df.SensorName].Add(df);
                    }
                    
                    // Runs on the loader thread once per batch, even when no file was ingestible
                    // and the dictionary is empty.
                    this.winMain.DataFilesLoaded(Datasets);
                }


                if (ThreadKill.Value)
                    break;
            }
            // Reached when the queue is empty or on a kill between batches; clearing isLoading
            // lets the next QueueFiles launch a fresh thread.
            isLoading = false;
            ThreadKill.Value = false;
            return;
        }

        /// <summary>
        /// Files left to ingest: those of the current batch plus everything still queued.
        /// </summary>
        public int GetQueueSize()
        {
            // E.g. ToGo 3 with queued batches of 4 and 2 files gives 9.
            int Size = ToGo;
            if (FileQueue != null && FileQueue.Count > 0)
            {
                string[][] snapshot = null;
                try
                {
                    // Counting from a copy lets the loader thread dequeue meanwhile without
                    // disturbing the sum.
                    snapshot = FileQueue.ToArray();
                }
                catch
                {
                }
                if (snapshot != null)
                    foreach (string[] set in snapshot)
                        if (set != null)
                            Size += set.Length;
            }
            return Size;
        }
    }
}
