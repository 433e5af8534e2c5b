/*
 * Tests the FTP poller end to end against a tiny passive-mode FTP server run on loopback inside
 * the test. The poller lists the data folder, downloads the file and hands a DataFile to a series
 * whose ingest only queues it. The server handles each control connection in its own task with a
 * per-session working directory, and opens a fresh data listener on every PASV for a single
 * transfer. A refusing port must yield an empty listing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using GURU2.Data;
using GURU2.Data.DataSources;
using GURU2.Polling;
using GURU2.Utilities;
using Xunit;

namespace GURU2.Tests.Polling
{
    /// <summary>
    /// The test changes ApplicationData.Folders, so this class runs one at a time with the others
    /// in this collection.
    /// </summary>
    [Collection("Shared settings")]
    public class FTPPollerTests
    {
        /// <summary>A live series that keeps what the poller hands it; the poller's job ends there.</summary>
        class Series : LiveDataSeries
        {
            /// <summary>
            /// A BlockingCollection lets the test wait, with a timeout, for the file the poller
            /// delivers.
            /// </summary>
            public BlockingCollection<DataFile> Ingested = new BlockingCollection<DataFile>();
            public Series(DataSource source) : base("KOUN / Live - 1", "KOUN", source) { }
            public override void IngestDataFile(DataFile df) { Ingested.Add(df); }
        }

        /// <summary>A passive-mode FTP server on loopback serving files by full path; returns its port.</summary>
        static int Serve(Dictionary<string, byte[]> files)
        {
            TcpListener control = new TcpListener(IPAddress.Loopback, 0);
            control.Start();
            // The accept loop never ends, and each session runs in its own task so several
            // connections can be open at once.
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient c = await control.AcceptTcpClientAsync();
                    _ = Task.Run(() => Session(c, files));
                }
            });
            return ((IPEndPoint)control.LocalEndpoint).Port;
        }

        static async Task Session(TcpClient c, Dictionary<string, byte[]> files)
        {
            using (c)
            {
                StreamReader r = new StreamReader(c.GetStream(), Encoding.ASCII);
                StreamWriter w = new StreamWriter(c.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                await w.WriteLineAsync("220 ready");
                string cwd = "/";
                TcpListener data = null;
                string line;
                while ((line = await r.ReadLineAsync()) != null)
                {
                    // The verb is split from everything after the first space, so an argument
                    // keeps any inner spaces; a bare verb gets an empty argument.
                    string cmd = line.Split(' ')[0].ToUpperInvariant(), arg = line.Length > cmd.Length ? line.Substring(cmd.Length + 1) : "";
                    // Relative paths join the session's working directory, which always ends in a
                    // slash.
                    string path = arg.StartsWith("/") ? arg : cwd + arg;
                    switch (cmd)
                    {
                        case "USER": await w.WriteLineAsync("331 password"); break;
                        case "PASS": await w.WriteLineAsync("230 in"); break;
                        case "PWD": await w.WriteLineAsync("257 \"/\""); break;
                        case "CWD": cwd = path.EndsWith("/") ? path : path + "/"; await w.WriteLineAsync("250 ok"); break;
                        case "PASV":
                            data = new TcpListener(IPAddress.Loopback, 0);
                            data.Start();
                            int p = ((IPEndPoint)data.LocalEndpoint).Port;
                            // The port is sent as high and low byte: 50000 becomes 195,80, since
                            // 195 * 256 + 80 = 50000.
                            await w.WriteLineAsync("227 Entering Passive Mode (127,0,0,1," + (p >> 8) + "," + (p & 255) + ")");
                            break;
                        case "NLST":
                        case "RETR":
                            string dir = path.EndsWith("/") ? path : path + "/";
                            byte[] body = cmd == "RETR" ? (files.TryGetValue(path, out byte[] b) ? b : null)
                                : Encoding.ASCII.GetBytes(string.Concat(FilesIn(files, cmd == "NLST" && arg == "" ? cwd : dir)));
                            if (body == null) { await w.WriteLineAsync("550 no such file"); break; }
                            await w.WriteLineAsync("150 opening");
                            // The client connects to the PASV port after the 150 reply, and
                            // closing the data connection marks the end of the transfer.
                            using (TcpClient d = await data.AcceptTcpClientAsync())
                                await d.GetStream().WriteAsync(body, 0, body.Length);
                            data.Stop();
                            await w.WriteLineAsync("226 done");
                            break;
                        case "QUIT": await w.WriteLineAsync("221 bye"); return;
                        default: await w.WriteLineAsync("200 ok"); break;
                    }
                }
            }
        }

        static IEnumerable<string> FilesIn(Dictionary<string, byte[]> files, string dir)
        {
            // Only keys directly inside dir count, with no further slash after the prefix, so
            // /KOUN/data/ lists the file by its bare name.
            foreach (string f in files.Keys)
                if (f.StartsWith(dir) && f.IndexOf('/', dir.Length) < 0)
                    yield return f.Substring(dir.Length) + "\r\n";
        }

        [Fact]
        public void PolledFileReachesTheLiveSeries()
        {
            // The name carries the current UTC minute with seconds 00 and the .uf extension.
            string name = "KOUN" + DateTime.UtcNow.ToString("yyyyMMdd_HHmm") + "00.uf";
            int port = Serve(new Dictionary<string, byte[]> { { "/KOUN/data/" + name, GURU2.Tests.Data.RadarFiles.UFBytes(false) } });
            string polling = Directory.CreateTempSubdirectory().FullName + Path.DirectorySeparatorChar;
            ApplicationData.Folders["Polling"] = polling;
            FTPDataSource source = new FTPDataSource { Name = "Field" };
            Series series = new Series(source);
            series.Poller = new FTPPoller(series, "KOUN", 60000, polling + "Field\\KOUN\\", "ftp://127.0.0.1:" + port, "guest", "guest", "data/");

            series.BeginPolling();
            // Waits up to 30 seconds for the poller to list, download and ingest the one file.
            Assert.True(series.Ingested.TryTake(out DataFile df, 30000));
            series.Poller.End();

            Assert.Equal(FileFormat.UFVolume, df.Format);
            // The stored copy must match the served bytes exactly.
            Assert.Equal(GURU2.Tests.Data.RadarFiles.UFBytes(false), File.ReadAllBytes(df.FilePath));
        }

        [Fact]
        public void RefusingHostListsNothing()
        {
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Series series = new Series(new FTPDataSource { Name = "Field" });
            FTPPoller poller = new FTPPoller(series, "KOUN", 60000, Directory.CreateTempSubdirectory().FullName + "/", "ftp://127.0.0.1:" + port, "guest", "guest", "data/");

            // A refused connection must give an empty listing rather than an exception.
            Assert.Empty(poller.GetFiles());
        }
    }
}
