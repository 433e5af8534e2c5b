using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using GURU.Core.Threading;

namespace GURU2.Utilities
{
  /// <summary>
  /// Writes one CSV file per Initialize call, named by its start time. Rows may be appended from
  /// any thread; writes are serialised by LogLock.
  /// </summary>
  public class Logger
  {
    private static string LogPath;
    private static StreamWriter LogWriter;
    private static readonly object LogLock = new object();

    /// <summary>
    /// Quotes a field only when it holds a comma, quote, CR or LF, doubling inner quotes: a"b,c
    /// becomes "a""b,c". Null becomes an empty field.
    /// </summary>
    private static string Csv(string s)
    {
      if (s == null) return "";
      if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return s;
      return "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    public static void Initialize()
    {
      DateTime CurrentTime = DateTime.Now;

      // Prune old logs
      foreach (string OldFile in Directory.GetFiles(ApplicationData.Folders["Logs"]))
      {
        // A name that does not parse leaves LogTime at year 1, so such files count as older than
        // 30 days and are deleted too.
        DateTime LogTime = new DateTime(0);

        try
        {
          LogTime = DateTime.ParseExact(OldFile.Substring(OldFile.LastIndexOf('\\') + 1),
            "yyyyMMdd'_'HHmmss'.csv'", CultureInfo.InvariantCulture);
        }
        catch { }

        // Genrally, we only need to keep Radar activity logs for about as long as the data is
        // archived.  Seconday products may be something we want to keep logs for longer.
        if ((CurrentTime - LogTime).TotalDays > 30)
          try { File.Delete(OldFile); }
          catch { }
      }

      // Initialize log
      string CurrentTimeString = CurrentTime.ToString("yyyyMMdd'_'HHmmss");
      // The folder string is expected to end with a separator, since nothing is added between it
      // and the file name.
      LogPath = ApplicationData.Folders["Logs"] + CurrentTimeString + ".csv";
      // Creates or truncates the file and writes the header before any row is appended.
      StreamWriter LogStartWriter = new StreamWriter(LogPath);
      LogStartWriter.WriteLine("Date,Source,Message"); // UTF8 CSV with header row
      LogStartWriter.Close();

      // Reset lazy-open writer so it picks up the new file
      lock (LogLock)
      {
        // Disposing the old writer makes the next Log call open the new path.
        if (LogWriter != null) { try { LogWriter.Dispose(); } catch { } }
        LogWriter = null;
      }
    }

    public static void Log(string Source, string Message)
    {
      // Rows with source "Logger" are dropped; that is the source used for the failure report
      // below.
      if (Source == "Logger")
        return;

      try
      {
        DateTime CurrentTime = DateTime.Now;
        string TimeStamp = CurrentTime.ToString("yyyy/MM/dd' 'HH:mm:ss");

        string row = TimeStamp + "," + Csv(Source) + "," + Csv(Message);

        lock (LogLock)
        {
          // Before Initialize, LogPath is null and opening throws, so the call ends in the catch.
          // FileShare.ReadWrite lets the file be read while it is held open, and AutoFlush puts
          // every row on disk at once.
          if (LogWriter == null)
            LogWriter = new StreamWriter(new FileStream(LogPath, FileMode.Append,
              FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(true)) { AutoFlush = true };

          LogWriter.WriteLine(row);
        }
      }
      catch
      {
        // Close/flush via Dispose; swallow errors.
        // MUST be inside the lock or a concurrent Log call holding the lock
        // will NullReferenceException when we set LogWriter = null under it.
        lock (LogLock)
        {
          if (LogWriter != null) { try { LogWriter.Dispose(); } catch { } }
          LogWriter = null;
        }
        Program.Print(Color.Red, "Logger", "ERROR: Unable to log event! Is the log file in use?");
      }
    }
  }
}
