/*
 * Batches of file paths are queued by QueueFiles and drained on one background thread that
 * QueueFiles starts when no loader is running. Each batch is read in order. A .gbs file is run
 * line by line as console commands, and any other file becomes a DataFile. The ingestible files of
 * the batch are sorted by name, grouped by sensor name and handed to the main window. ThreadKill
 * is a stop flag shared with the thread manager; the loop checks it and clears it together with
 * isLoading when it exits. GetQueueSize reports the files left in the current batch plus every
 * queued one.
 */
using GURU.Core.Threading;
using GURU2.Data;
using GURU2.Data.DataSources;
using GURU2.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;

namespace GURU2.IO
{
    public class FileLoaderDaemon
    {
        public MainWindow winMain;
        /// <summary>
        /// Each entry is one whole batch as passed to QueueFiles, and it is delivered to the main
        /// window as one grouped result.
        /// </summary>
        private ConcurrentQueue<string[]> FileQueue = new ConcurrentQueue<string[]>();
        /// <summary>
        /// Set before the loader thread is launched and cleared when ProcessQueue exits, so that
        /// only one loader drains the queue at a time.
        /// </summary>
        private bool isLoading = false;
        /// <summary>
        /// Shared by reference with the thread manager. ProcessQueue returns when it is true and
        /// resets it to false, so a later QueueFiles call can start a fresh loader.
        /// </summary>
        private GURU.Core.Threading.Wrapper<bool> ThreadKill = new GURU.Core.Threading.Wrapper<bool>() { Value = false };
        /// <summary>
        /// Set to the batch length and lowered only when a DataFile is added, so .gbs scripts and
        /// files that fail to load stay counted until the next batch starts.
        /// </summary>
        private int ToGo = 0;
        
        public FileLoaderDaemon(MainWindow parent)
        {
            winMain = parent;
        }
        
        public void QueueFiles(string[] files, bool ShowOutput)
        {
            FileQueue.Enqueue(files);
            
            Program.Print(System.Drawing.Color.Aqua, "File Loader", "Queued files: " + files.Length.ToString());
            // Only a caller that finds no loader running starts the thread; batches queued while
            // it runs are picked up by its while loop.
            if(isLoading == false)
            {

                isLoading = true;
                GURU.Core.Threading.ThreadManager.LaunchThread(new ThreadStart(ProcessQueue), ref ThreadKill, "File Loader Daemon", ThreadPriority.Normal);
            }
        }
        
        public void ProcessQueue()
        {
            while (FileQueue.Count > 0)
            {
                string[] Files = null;
                bool DequeueOK = FileQueue.TryDequeue(out Files);
                // A null batch is skipped.
                if (Files == null);
                else {
                    if (DequeueOK)
                    {
                        ToGo = Files.Length;
                        List<DataFile> LoadedFiles = new List<DataFile>();
                        for (int i = 0; i < Files.Length; i++)
                        {
                            DataFile f = null;
                            try {
                            if (Files[i].EndsWith(".gbs")){
                                // Carriage returns are stripped so that both CRLF and LF files
                                // split into clean lines; empty lines are not run.
                                string[] lines = File.ReadAllText(Files[i]).Replace("\r","").Split("\n".ToCharArray());
                                foreach(string s in lines)
                                    if(s.Length > 0)
                                        Program.winConsole.ProcessCommand(s);
                            }
                            else {
                                f = new DataFile(Files[i]);
                                lock (LoadedFiles){
                                    LoadedFiles.Add(f);
                                    ToGo--;
                                }
                                // A stop request here returns in the middle of the batch, so files
                                // already loaded in it never reach the main window.
                                if (ThreadKill.Value) { isLoading = false; ThreadKill.Value = false; return; }
                            }
                            } catch (Exception ex) {
                                // One failed file is reported, and the loop moves on to the next
                                // file in the batch.
                                Program.Print(System.Drawing.Color.Red, "File Loader", "Failed to load " + Files[i] + ": " + ex.Message);
                            }
                            
                            
                        }
                        // Sorting before grouping keeps each sensor's list in file-name order.
                        LoadedFiles = LoadedFiles.OrderBy(x => x.FileName).ToList();
                        Dictionary<string, List<DataFile>> Files2 = new Dictionary<string, List<DataFile>>();
                        LoadedFiles = LoadedFiles.Where(x => x.isIngestible).ToList();
                        foreach (DataFile f in LoadedFiles)
                        {
                            
                            // A sensor's list is created the first time one of its files is seen.
                            if (!Files2.Keys.Contains(f.SensorName)) Files2.Add(f.SensorName, new List<DataFile>());
                            Files2[f.SensorName].Add(f);
                        }
                        
                        // Called once per batch, even when no file in it was ingestible.
                        winMain.DataFilesLoaded(Files2);
                    }
                    // The stop flag is checked again between batches, so a stop request leaves any
                    // remaining batches in the queue.
                    if (ThreadKill.Value)
                    {
                        break;
                    }
                }
            }
            
            // Reached when the queue is empty or a stop was requested; clearing both flags lets
            // the next QueueFiles call launch a new loader.
            isLoading = false;
            ThreadKill.Value = false;
        }
        
        /// <summary>
        /// Example: 3 files left in the current batch and queued batches of 2 and 5 files give 10.
        /// </summary>
        public int GetQueueSize()
        {
            int Size = this.ToGo;
            if (FileQueue != null)
            {
                if (FileQueue.Count > 0)
                {
                    string[][] DirtyView = null;
                    try
                    {
                        // Takes a snapshot of the queue; if it throws, only ToGo is counted.
                        DirtyView = FileQueue.ToArray();
                    }
                    catch
                    {

                    }
                    if (DirtyView != null)
                    {
                        foreach (string[] Array in DirtyView)
                        {
                            if (Array != null) Size += Array.Length;
                        }
                    }
                }
            }
            return Size;
        }
    }
}
