/*
 * Polls queue sizes on a background thread about ten times a second and shows them on the main
 * window. It reads the decompress queue from winMain.fld and sums the file and sweep queue sizes
 * over every series from DataManager. The loop runs until ThreadKill.Value becomes true, then sets
 * it back to false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using GURU.Core.Threading;

using GURU2.Data;

namespace GURU2.Utilities
{
  public class MonitorDaemon
  {
    public MonitorDaemon(MainWindow parent)
    {
      winMain = parent;
      // ThreadKill is shared with ThreadManager by reference; setting its Value to true ends Run
      // after the current pass.
      ThreadManager.LaunchThread(Run, ref ThreadKill, "Monitor Daemon", ThreadPriority.Normal);
    }
    private bool isLoading = false;
    public MainWindow winMain;
    private ConcurrentQueue<string[]> FileQueue = new ConcurrentQueue<string[]>();
    private Wrapper<bool> ThreadKill = new Wrapper<bool> { Value = false };

    public void Run()
    {
      while (!ThreadKill.Value)
      {
        int FileQueueSize = winMain.fld.GetQueueSize();
        winMain.UpdateLabel(winMain.DecompressLabel, FileQueueSize.ToString());

        List<DataSeries> RadarData = DataManager.GetAllSeries();

        int FileQueueTotal = 0;
        int SweepQueueTotal = 0;

        for (int j = 0; j < RadarData.Count(); j++)
        {
          // Inside the loop this local int hides the FileQueue field.
          int FileQueue = 0;
          int SweepQueue = 0;
          RadarData[j].GetQueueSize(ref FileQueue, ref SweepQueue);

          FileQueueTotal += FileQueue;
          SweepQueueTotal += SweepQueue;
        }

        winMain.UpdateLabel(winMain.FileQueueLabel, FileQueueTotal.ToString());
        winMain.UpdateLabel(winMain.SweepQueueLabel, SweepQueueTotal.ToString());

        Thread.Sleep(100);
      }

      isLoading = false;
      ThreadKill.Value = false;
    }
  }
}
