/*
 * Keeps the list of streaming hosts and their credentials, persists it in a gzip-compressed binary
 * configuration file, and asks each host over HTTP for the sensors it accepts. All per-host data
 * lives in parallel lists where position H refers to the same host everywhere, so adding, removing
 * and loading change all seven lists together. Initialize creates the window, loads the file,
 * fetches sensors synchronously and refreshes the window's tree view; adding a host refetches on a
 * background thread. GetTargetCandidates maps a local sensor name to matching host sensors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading;
using GURU.Core.Threading;
using GURU2.Utilities;

namespace GURU2.Exports
{
    internal static class StreamingTargetManager
    {
        public static StreamingTargetWindow winStreaming;
        
        /// <summary>
        /// Index H in these four lists and the three dictionary lists below describes the same
        /// host; RemoveHost shifts every later index down by one.
        /// </summary>
        public static List<string> Hosts = new List<string>();
        public static List<string> APIKeys = new List<string>();
        public static List<string> Usernames = new List<string>();
        public static List<string> Passwords = new List<string>();
        
        /// <summary>
        /// Only HostSecretsByID is saved to disk. The two sensor maps are rebuilt by GetHostSensors
        /// and are kept as inverses of each other.
        /// </summary>
        public static List<Dictionary<int, string>> HostSecretsByID = new List<Dictionary<int, string>>();
        public static List<Dictionary<int, string>> HostSensorsByID = new List<Dictionary<int, string>>();
        public static List<Dictionary<string, int>> HostSensorIDsByName = new List<Dictionary<string, int>>();
        
        public static void Initialize()
        {
            // Created before any fetch because GetHostSensors ends by refreshing this window.
            winStreaming = new StreamingTargetWindow();
            
            LoadHostsFile();
            GetHostSensors();
            winStreaming.Dispatcher.Invoke(winStreaming.PopulateTreeview);
        }

        public static void LoadHostsFile()
        {
            var HostFile = ApplicationData.Folders["Configuration"] + "StreamingTargets.cfg";
            if (File.Exists(HostFile))
            {
                try
                {
                    var FileBuffer = new MemoryStream(File.ReadAllBytes(HostFile));
                    // An empty file returns before the lists are cleared, keeping whatever hosts
                    // are already loaded.
                    if (FileBuffer.Length == 0)
                        return;
                    var gzStream = new GZipStream(FileBuffer, CompressionMode.Decompress);
                    var buffer = new MemoryStream();
                    gzStream.CopyTo(buffer);
                    gzStream.Close();
                    buffer.Position = 0;
                    
                    var reader = new BinaryReader(buffer);
                    
                    // Layout, mirrored by SaveHostsFile: an Int32 host count, then per host four
                    // length-prefixed strings (host, API key, username, password), an Int32 secret
                    // count, and that many Int32 ID and string pairs.
                    var HostCount = reader.ReadInt32();
                    // Cleared only after the count is read. A later exception, such as a duplicate
                    // secret ID or a truncated file, is swallowed and leaves the hosts read so
                    // far.
                    Hosts.Clear();
                    APIKeys.Clear();
                    Usernames.Clear();
                    Passwords.Clear();
                    HostSecretsByID.Clear();
                    HostSensorsByID.Clear();
                    HostSensorIDsByName.Clear();
                    
                    for (int H = 0; H < HostCount; ++H)
                    {
                        Hosts.Add(reader.ReadString());
                        APIKeys.Add(reader.ReadString());
                        Usernames.Add(reader.ReadString());
                        Passwords.Add(reader.ReadString());
                        
                        // Sensor maps start empty after a load and are filled by GetHostSensors.
                        HostSecretsByID.Add(new Dictionary<int, string>());
                        HostSensorsByID.Add(new Dictionary<int, string>());
                        HostSensorIDsByName.Add(new Dictionary<string, int>());
                        var IDCount = reader.ReadInt32();
                        for (int I = 0; I < IDCount; ++I)
                        {
                            HostSecretsByID[H].Add(reader.ReadInt32(), reader.ReadString());
                        }
                    }

                    buffer.Close();
                    FileBuffer.Close();
                }
                catch (Exception)
                {
                }
            }
        }
        
        public static void SaveHostsFile()
        {
            var HostFile = ApplicationData.Folders["Configuration"] + "StreamingTargets.cfg";

            var buffer = new MemoryStream();
            
            var writer = new BinaryWriter(buffer);
            
            // Writes exactly the layout LoadHostsFile reads; change both together or existing
            // files stop loading.
            writer.Write(Hosts.Count);
            for (int H = 0; H < Hosts.Count; ++H)
            {
                writer.Write(Hosts[H]);
                writer.Write(APIKeys[H]);
                writer.Write(Usernames[H]);
                writer.Write(Passwords[H]);
                
                writer.Write(HostSecretsByID[H].Count);
                foreach (var secret in HostSecretsByID[H])
                {
                    writer.Write(secret.Key);
                    writer.Write(secret.Value);
                }
            }
            
            buffer.Position = 0;

            // FileMode.Create replaces any existing file. The data is built in memory first and
            // compressed on its way to disk.
            var gzStream = new GZipStream(new FileStream(HostFile, FileMode.Create), CompressionLevel.Optimal);
            buffer.CopyTo(gzStream);
            gzStream.Close();
            buffer.Close();
        }

        public static void AddHost(string Host)
        {
            var HostName = Host;
            // Guarantees a trailing slash so GetHostSensors can append the API path directly.
            if (!HostName.EndsWith("/"))
                HostName += "/";
            Hosts.Add(HostName);
            // A new host starts with empty credentials and no secrets.
            APIKeys.Add("");
            Usernames.Add("");
            Passwords.Add("");
            HostSensorsByID.Add(new Dictionary<int, string>());
            HostSensorIDsByName.Add(new Dictionary<string, int>());
            HostSecretsByID.Add(new Dictionary<int, string>());
            
            // Refreshes every host, not only the new one, on a background thread.
            BeginGetSensors();
        }

        public static void RemoveHost(int Host)
        {
            // Removes the same index from all seven lists to keep them aligned. Host indices
            // handed out earlier by GetTargetCandidates then point at different hosts.
            Hosts.RemoveAt(Host);
            APIKeys.RemoveAt(Host);
            Usernames.RemoveAt(Host);
            Passwords.RemoveAt(Host);
            
            HostSensorsByID.RemoveAt(Host);
            HostSensorIDsByName.RemoveAt(Host);
            HostSecretsByID.RemoveAt(Host);
        }

        public static void BeginGetSensors()
        {
            // A fresh flag that is not kept, so the caller has no handle to stop this thread.
            var finished = new Wrapper<bool>();
            ThreadManager.LaunchThread(GetHostSensors, ref finished, "Host Enumerator");
        }
        
        public static void GetHostSensors()
        {
            // Hosts are queried one after another; a failure on one host is swallowed and the loop
            // moves on to the next.
            for (int H = 0; H < Hosts.Count; ++H)
            {
                try
                {
                    var client = new HttpClient();
                    client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (compatible; GURU2/1.0)");
                    // A process-wide setting, applied again before each request.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    
                    // Form fields ask the host to list sensors for this host's API key.
                    var values = new Dictionary<string, string>()
                    {
                        {"fn", "list"},
                        {"key", APIKeys[H]}
                    };

                    var content = new FormUrlEncodedContent(values);
                    // The request is awaited by polling IsCompleted every millisecond, so the
                    // calling thread blocks until each host answers; when called from Initialize,
                    // that is the initializing thread.
                    var request = client.PostAsync(Hosts[H] + "api/plot-api.php", content);
                    while (!request.IsCompleted) Thread.Sleep(1);
                    var taskResult = request.Result.Content.ReadAsStringAsync();
                    while (!taskResult.IsCompleted) Thread.Sleep(1);
                    var response = taskResult.Result;
                    var Rows = response.Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    // The first line is a "code:command" header. An empty response or a header
                    // without a colon throws, and the exception is swallowed.
                    var Result = Rows[0].Split(":".ToCharArray());
                    var StatusCode = Result[0];
                    var Command = Result[1];
                    
                    // Any other status or command leaves this host's sensor maps unchanged.
                    if (StatusCode.Equals("res"))
                        if (Command.Equals("list_sensors"))
                        {
                            var Indices = new List<int>();
                            var Sensors = new List<string>();
                            
                            for (int L = 1; L < Rows.Length; ++L)
                            {
                                // Each later line is an ID, a tab and a name: a row of 7, tab, XYZ
                                // yields sensor 7 named XYZ in both maps.
                                var Columns = Rows[L].Split("\t".ToCharArray());
                                Indices.Add(Convert.ToInt32(Columns[0]));
                                Sensors.Add(Columns[1]);
                            }

                            // Cleared only after every row parsed, so a malformed row keeps this
                            // host's previous sensors.
                            HostSensorsByID[H].Clear();
                            HostSensorIDsByName[H].Clear();
                            for (int S = 0; S < Indices.Count; ++S)
                            {
                                HostSensorsByID[H].Add(Indices[S], Sensors[S]);
                                HostSensorIDsByName[H].Add(Sensors[S], Indices[S]);
                            }
                        }
                }
                catch (Exception)
                {
                }
            }
            
            // Runs PopulateTreeview through the window's own Dispatcher property rather than
            // directly on this thread.
            winStreaming.Dispatcher.Invoke(winStreaming.PopulateTreeview);
        }

        public static List<object[]> GetTargetCandidates(string SensorName)
        {
            // Case-insensitive prefix match: a local sensor "abc01" matches a host sensor named
            // "ABC".
            var Sensor = SensorName.ToLower();
            var Candidates = new List<object[]>();
            
            // Each candidate is {host index, sensor ID, sensor name}. One local name can match
            // several hosts, or several sensors on one host.
            for (int H = 0; H < Hosts.Count; ++H)
                foreach (var x in HostSensorsByID[H])
                    if (Sensor.StartsWith(x.Value.ToLower()))
                        Candidates.Add(new object[] { H, x.Key, x.Value});

            return Candidates;
        }
    }
}
