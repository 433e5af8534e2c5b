/*
 * Tests the feed monitors and the vehicle tracker against a local HTTP server that serves an
 * in-memory map of paths to bodies. The Hosts entries are pointed at that server for each test and
 * restored on Dispose. Private monitor steps are reached by reflection: Fetch runs the async fetch
 * steps, and Process runs ProcessZIP and then reads the static geometry field it fills. Shapefile
 * and dBase bodies come from NWSFeedTests, so both classes share a collection and never run at the
 * same time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GURU2.GIS;
using GURU2.Rendering;
using GURU2.Utilities;
using Xunit;

namespace GURU2.Tests.GIS
{
    /// <summary>
    /// The monitors' loops wait a minute between checks, so the tests take their steps, which are
    /// private, in the loops' order: the listing, the file, then the monitor's own ProcessZIP.
    /// The fleet tracker's loop is run itself, since its first poll comes at once.
    /// </summary>
    [Collection("Shared settings")]
    public class FeedMonitorTests : IDisposable
    {
        /// <summary>
        /// The server answers from files, keyed by URL path without the query. requests keeps every
        /// raw URL, query included, so tests can check what was asked for.
        /// </summary>
        readonly HttpListener server = new HttpListener();
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        readonly ConcurrentQueue<string> requests = new ConcurrentQueue<string>();
        readonly string root;
        readonly string savedIAState = Hosts.IAState, savedWinsond = Hosts.Winsond, savedInReach = Hosts.InReach;

        public FeedMonitorTests()
        {
            // Binding to port 0 makes the system pick a free port. The listener is stopped again
            // so HttpListener can take that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            root = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/";
            l.Stop();
            server.Prefixes.Add(root);
            server.Start();
            // The request loop runs in the background. Each request is recorded, then answered
            // with the matching body or a 404. Once Dispose closes the server, GetContextAsync
            // throws and the loop ends.
            Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext c;
                    try { c = await server.GetContextAsync(); } catch { return; }
                    requests.Enqueue(c.Request.RawUrl);
                    if (files.TryGetValue(c.Request.Url.AbsolutePath, out byte[] body))
                        c.Response.OutputStream.Write(body, 0, body.Length);
                    else
                        c.Response.StatusCode = 404;
                    c.Response.Close();
                }
            });
            // All three hosts point at the local server, so every monitor under test fetches from
            // it.
            Hosts.IAState = root;
            Hosts.Winsond = root;
            Hosts.InReach = root;
        }

        public void Dispose()
        {
            Hosts.IAState = savedIAState;
            Hosts.Winsond = savedWinsond;
            Hosts.InReach = savedInReach;
            server.Close();
        }

        /// <summary>
        /// Finds a private static method by name, invokes it with the given arguments, and awaits
        /// the Task&lt;T&gt; it returns. An exception thrown inside the async method surfaces at
        /// the await.
        /// </summary>
        static async Task<T> Fetch<T>(Type monitor, string step, params object[] args)
        {
            return await (Task<T>)monitor.GetMethod(step, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        static byte[] Zip(string name, byte[] shp, byte[] dbf)
        {
            MemoryStream ms = new MemoryStream();
            // leaveOpen is true because the archive writes its central directory when disposed.
            // The stream must still be readable after that for ToArray.
            using (ZipArchive z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                using (Stream s = z.CreateEntry(name + ".shp").Open()) s.Write(shp, 0, shp.Length);
                using (Stream s = z.CreateEntry(name + ".dbf").Open()) s.Write(dbf, 0, dbf.Length);
            }
            return ms.ToArray();
        }

        static byte[] Listing(string file, string modified)
        {
            // Mimics one row of a directory listing: a link to the file, then a right-aligned cell
            // holding the modification time followed by two spaces.
            return Encoding.ASCII.GetBytes("<table><tr><td><a href=\"" + file + "\">" + file + "</a></td><td align=\"right\">" + modified + "  </td></tr></table>");
        }

        /// <summary>
        /// ProcessZIP gets the raw zip bytes. The named field is read afterwards, because
        /// ProcessZIP only leaves its result in static state.
        /// </summary>
        static T Process<T>(Type monitor, byte[] zip, string field)
        {
            monitor.GetMethod("ProcessZIP", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { zip });
            return (T)monitor.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        [Fact]
        public async Task StormReportsArePolledAndParsed()
        {
            byte[] zip = Zip("lsr_24hour", NWSFeedTests.Shp(new[] { new[] { new[] { -97.44, 35.22 } }, new[] { new[] { -96.0, 36.1 } } }),
                NWSFeedTests.Dbf(new[] { "VALID", "MAG", "WFO", "TYPECODE", "TYPETEXT" }, new[] { 12, 12, 12, 12, 12 },
                    new[] { new[] { "202605152203", "0", "OUN", "T", "TORNADO" }, new[] { "202605152210", "1.75", "TSA", "H", "HAIL" } }));
            // The listing and the archive both live under the same directory path, so the update
            // time and the file come from one place.
            files["/data/gis/shape/4326/us/"] = Listing("lsr_24hour.zip", "2026-05-15 22:15");
            files["/data/gis/shape/4326/us/lsr_24hour.zip"] = zip;

            Assert.Equal(new DateTime(2026, 5, 15, 22, 15, 0), await Fetch<DateTime>(typeof(LSRMonitor), "GetFileUpdateTime"));
            byte[] fetched = await Fetch<byte[]>(typeof(LSRMonitor), "GetFile");

            // Labels are drawn with this vector font. It is loaded only if no other test has set
            // it yet.
            Renderer.OpenSans ??= new VectorFont(Path.Combine(AppContext.BaseDirectory, "Resources", "OpenSans.bin"));
            TemporalPlaceLabelGeometry tornado = Process<TemporalPlaceLabelGeometry>(typeof(LSRMonitor), fetched, "LSR_Geometry_Tornado");
            // The tornado geometry's UnixTime is the report's VALID time counted in seconds from
            // 1970.
            Assert.Equal((uint)(new DateTime(2026, 5, 15, 22, 3, 0) - new DateTime(1970, 1, 1)).TotalSeconds, tornado.UnixTime);
        }

        [Fact]
        public async Task StormReportListingWithoutADateGivesNoTime()
        {
            // A "-" where the time should be gives DateTime.MinValue rather than an exception.
            files["/data/gis/shape/4326/us/"] = Listing("lsr_24hour.zip", "-");
            Assert.Equal(DateTime.MinValue, await Fetch<DateTime>(typeof(LSRMonitor), "GetFileUpdateTime"));

            // A listing with the file link but no closing cell after the time also gives MinValue.
            files["/data/gis/shape/4326/us/"] = Encoding.ASCII.GetBytes("<a href=\"lsr_24hour.zip\">lsr_24hour.zip</a> <td align=\"right\">2026-05-15 22:15");
            Assert.Equal(DateTime.MinValue, await Fetch<DateTime>(typeof(LSRMonitor), "GetFileUpdateTime"));
        }

        [Fact]
        public async Task WarningsAndWatchesArePolledAndParsed()
        {
            files["/data/gis/shape/4326/us/"] = Listing("current_ww.zip", "2026-05-15 22:20");
            // One triangle warning: three vertices closed into an outline of three lines.
            files["/data/gis/shape/4326/us/current_ww.zip"] = Zip("current_ww", NWSFeedTests.Shp(new[] { new[] { new[] { -97.5, 35.3 }, new[] { -97.4, 35.3 }, new[] { -97.45, 35.4 } } }),
                NWSFeedTests.Dbf(new[] { "PHENOM", "GTYPE", "SIG", "ISSUED", "EXPIRED", "UPDATED" }, new[] { 12, 12, 12, 12, 12, 12 },
                    new[] { new[] { "TO", "P", "W", "202605152200", "202605152245", "202605152200" } }));
            byte[] geojson = Encoding.ASCII.GetBytes("{\"type\":\"FeatureCollection\",\"features\":[]}");
            files["/api/1/spc_watch_outline.geojson"] = geojson;

            Assert.Equal(new DateTime(2026, 5, 15, 22, 20, 0), await Fetch<DateTime>(typeof(WarningMonitor), "GetFileUpdateTime"));
            GISGeometry4D tornado = Process<GISGeometry4D>(typeof(WarningMonitor), await Fetch<byte[]>(typeof(WarningMonitor), "GetFile"), "WW_Geometry_Tornado_Warning");
            Assert.Equal((3, 3), (tornado.VertexCount, tornado.PrimitiveCount));

            // The watch outline is requested for a given UTC time. The recorded URL shows it as a
            // valid query with the colons percent-encoded.
            Assert.Equal(geojson, await Fetch<byte[]>(typeof(WatchMonitor), "GetGeoJSON", new DateTime(2026, 5, 15, 22, 0, 0, DateTimeKind.Utc)));
            Assert.Contains("/api/1/spc_watch_outline.geojson?valid=2026-05-15T22%3A00%3A00Z", requests);
        }

        [Fact]
        public async Task SoundingsArePolledFromTheirListing()
        {
            string name = "2026-05-15-2200_swarm1.csv";
            byte[] sounding = Encoding.ASCII.GetBytes("UTC time, Altitude (m MSL), Latitude, Longitude\r\n22:00:00, 370.0, 35.2200, -97.4400\r\n22:00:10, 420.0, 35.2210, -97.4390\r\n");
            // The two entries are separated by a literal backslash-n, not a newline, and
            // GetFileList must still return two entries. Each entry is a number, a size and a
            // name, separated by spaces.
            files["/icechip/winsond-data/dir.list"] = Encoding.ASCII.GetBytes("1778882400 " + sounding.Length + " " + name + "\\n1778882000 12 old.csv\\n");
            files["/icechip/winsond-data/" + name] = sounding;

            string[] listing = await Fetch<string[]>(typeof(WinsondMonitor), "GetFileList");
            Assert.Equal(2, listing.Length);
            string[] first = listing[0].Split(' ');
            Assert.Equal(name, first[2]);

            // GetFile downloads whichever name is in the private TargetFile field. The test sets
            // it from the first listing entry, as the loop would.
            typeof(WinsondMonitor).GetField("TargetFile", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, first[2]);
            Assert.Equal(sounding, await Fetch<byte[]>(typeof(WinsondMonitor), "GetFile"));
        }

        [Fact]
        public async Task RefusingHostGivesNoListing()
        {
            // The port is taken and then released, so connections to it are refused. Only the host
            // and the sounding host are repointed.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            Hosts.IAState = Hosts.Winsond = "http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port + "/";
            closed.Stop();

            Assert.Equal(DateTime.MinValue, await Fetch<DateTime>(typeof(LSRMonitor), "GetFileUpdateTime"));
            // A refused listing gives MinValue for storm reports and null for soundings.
            Assert.Null(await Fetch<string[]>(typeof(WinsondMonitor), "GetFileList"));
        }

        /// <summary>
        /// Builds one row of the tracker page. The fourth and fifth cells carry latitude and
        /// longitude, after the identifier, the message kind and the time.
        /// </summary>
        static string Row(string imei, string lat, string lon)
        {
            return "<tr><td>" + imei + "</td><td>0:Position Report</td><td>Tue Dec 15 2026 10:00:00</td><td>" + lat + "</td><td>" + lon
                + "</td><td>370.0m</td><td>1</td><td>90.0</td><td>36.0km/h</td></tr>";
        }

        [Fact]
        public void TrackedVehiclesGetALabelGeometryPerType()
        {
            Renderer.OpenSans ??= new VectorFont(Path.Combine(AppContext.BaseDirectory, "Resources", "OpenSans.bin"));
            files["/inreach"] = Encoding.ASCII.GetBytes("<table><tr><th>IMEI</th></tr>" + Row("300434060875300", "35.2226", "-97.4395") + Row("300434060089800", "35.3000", "-97.5000") + "</table>");
            FieldInfo field = typeof(VehicleTracker).GetField("Geometries", BindingFlags.NonPublic | BindingFlags.Static);
            // The field is read again on every call, so the lambda sees whatever dictionary the
            // tracker holds at that moment.
            Func<Dictionary<VehicleType, PlaceLabelGeometry>> geometries = () => (Dictionary<VehicleType, PlaceLabelGeometry>)field.GetValue(null);
            try
            {
                // Begin starts the tracker loop, whose first poll comes at once. SpinUntil waits
                // up to eight seconds for any geometry to appear.
                VehicleTracker.Begin();
                Assert.True(SpinWait.SpinUntil(() => geometries().Count > 0, 8000));

                // A dot, then a glyph per character of the name: "DOW7" is a radar, "MM1" a mesonet.
                Assert.Equal(1 + 4, geometries()[VehicleType.Radar].VertexCount);
                // The mesonet label is one dot plus three glyphs.
                Assert.Equal(1 + 3, geometries()[VehicleType.Mesonet].VertexCount);
                // Vehicle types with no tracked vehicle get no entry at all, not an empty
                // geometry.
                Assert.False(geometries().ContainsKey(VehicleType.Roamer));
                Assert.False(geometries().ContainsKey(VehicleType.Other));
            }
            finally
            {
                // End runs in finally, so the background loop stops even when an assert fails.
                VehicleTracker.End();
            }
        }
    }
}
