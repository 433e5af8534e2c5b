/*
 * Keeps a set of local storm report labels up to date and draws them on the map. A background
 * loop, started and stopped through SetStatus, checks a remote directory listing about once a
 * minute for the archive's modified time. When that time changes, it downloads the zip archive and
 * reads its shapefile and DBF table. From these it builds one temporal label geometry each for
 * tornado, hail, wind and flood reports. ProcessZIP swaps the four geometries in under
 * GeometryLock, and Draw holds the same lock while it renders them, so a buffer is never disposed
 * in the middle of a draw.
 */
using GURU.Core.Threading;
using GURU2.Rendering;
using SlimDX;
using SlimDX.Direct3D11;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace GURU2.GIS
{
    public static class LSRMonitor
    {
        /// <summary>
        /// Directory listing page: GetFileUpdateTime scans its HTML for File, and GetFile downloads
        /// URL + File.
        /// </summary>
        static string URL => GURU2.Utilities.Hosts.IAState + "data/gis/shape/4326/us/";
        static string File = "lsr_24hour.zip";

        /// <summary>
        /// Timestamp read from the listing at the last processing; it starts at MinValue, the same
        /// value a failed lookup returns.
        /// </summary>
        static DateTime LastUpdate = DateTime.MinValue;

        static bool isRunning = false;
        /// <summary>
        /// Shared with ThreadManager by reference; setting Value to true asks the Monitor loop to
        /// finish its current pass and exit.
        /// </summary>
        static Wrapper<bool> ExitTrigger = new Wrapper<bool>();
        /// <summary>
        /// Guards isRunning and the ExitTrigger changes made by SetStatus and by the end of
        /// Monitor, so a start and a stop can't interleave.
        /// </summary>
        static object LockObject = new object();

        public static void SetStatus(bool NewStatus)
        {
            lock (LockObject)
            {
                // A request for the current state launches nothing, so repeated calls never launch a
                // second thread. A start request still clears a stop that is not yet noticed.
                if (NewStatus == isRunning)
                {
                    if (NewStatus) ExitTrigger.Value = false;
                    return;
                }

                if (NewStatus && !isRunning)
                {
                    ExitTrigger.Value = false;
                    isRunning = true;
                    ThreadManager.LaunchThread(Monitor, ref ExitTrigger, "LSR Monitor", ThreadPriority.Normal);
                }
                else if (!NewStatus && isRunning)
                {
                    // Only the flag is set here; isRunning stays true until Monitor ends, so a
                    // start before then takes the early return above rather than launching a
                    // second thread.
                    ExitTrigger.Value = true;
                }
            }
        }

        /// <summary>
        /// One client is shared by both requests for the life of the process.
        /// </summary>
        static HttpClient client = new HttpClient();

        /// <summary>
        /// Finds the archive's link in the listing HTML, then the next cell that opens with
        /// "right"&gt;, and parses that cell's text as a date; any failed request, missing marker
        /// or unparsable text gives MinValue.
        /// </summary>
        private static async Task<DateTime> GetFileUpdateTime()
        {
            string page_content = null;

            try
            {
                page_content = await client.GetStringAsync(URL);
            }
            catch
            {
                return DateTime.MinValue;
            }

            if (page_content == null) return DateTime.MinValue;

            int left = page_content.IndexOf(File + "</a>");
            if (left == -1) return DateTime.MinValue;

            left = page_content.IndexOf("\"right\">", left);
            if (left == -1) return DateTime.MinValue;

            // 8 is the length of "right">, so left now points at the first character of the cell
            // text.
            left += 8;

            int end = page_content.IndexOf("</td>", left);
            if (end == -1) return DateTime.MinValue;
            string date = page_content.Substring(left, end - left);

            DateTime parsed;
            // TryParse uses the current culture, so the listing's date text must match it or the
            // result is MinValue.
            return DateTime.TryParse(date.Trim(), out parsed) ? parsed : DateTime.MinValue;
        }

        /// <summary>
        /// Downloads the archive bytes; any exception from the request becomes null, and the caller
        /// then skips processing.
        /// </summary>
        private static async Task<byte[]> GetFile()
        {
            byte[] file_content;

            try
            {
                file_content = await client.GetByteArrayAsync(URL + File);
            }
            catch
            {
                file_content = null;
            }

            if (file_content == null) return null;

            return file_content;
        }

        private static async void Monitor()
        {
            // SetStatus sets isRunning before launching, so a second start before this line runs
            // launches no second thread. It is set here too, under the same lock.
            lock (LockObject) isRunning = true;

            // Starting at MinValue makes the first pass check at once.
            DateTime LastMonitorCheckTime = DateTime.MinValue;

            Program.Print(Color.LightSteelBlue, "NWS-LSR", "Starting.");

            while (!ExitTrigger.Value)
            {
                // The interval runs from the end of the previous check, because
                // LastMonitorCheckTime is set only after any download and processing have
                // finished.
                if ((DateTime.Now - LastMonitorCheckTime).TotalSeconds > 60) //Check if there is an update every minute
                {
                    DateTime LastModified = await GetFileUpdateTime();
                    // If the first lookup fails, both values are MinValue and nothing is
                    // downloaded.
                    if (LastModified != LastUpdate)
                    {
                        byte[] file_content = await GetFile();

                        // A null download leaves the previously built geometry in place.
                        if (file_content != null) ProcessZIP(file_content);

                        LastUpdate = LastModified;

                        Program.Print(Color.LightSteelBlue, "NWS-LSR", "Updated local storm reports (" + LastUpdate.ToString("HH:mm") + ").");
                    }
                    LastMonitorCheckTime = DateTime.Now;

                }

                // The one-second sleep limits how long a stop request waits, apart from a request
                // or processing already under way.
                Thread.Sleep(1000);
            }

            Program.Print(Color.LightSteelBlue, "NWS-LSR", "Stopped.");

            lock (LockObject)
            {
                // A start request that arrived after the loop ended has cleared the flag.
                if (ExitTrigger.Value) isRunning = false;
                else ThreadManager.LaunchThread(Monitor, ref ExitTrigger, "LSR Monitor", ThreadPriority.Normal);
            }
        }

        /// <summary>
        /// Loads an archive from disk through the same processing as a downloaded one.
        /// </summary>
        public static void ProcessZIP(string path)
        {
            ProcessZIP(System.IO.File.ReadAllBytes(path));
        }
        private static void ProcessZIP(byte[] file_content)
        {
            // The entries are named after the archive, so "lsr_24hour.zip" gives "lsr_24hour.shp"
            // and "lsr_24hour.dbf"; if an entry is absent, GetEntry returns null and Open throws.
            string shp_name = File.Replace(".zip", ".shp");
            string dbf_name = File.Replace(".zip", ".dbf");

            ZipArchive zip = new ZipArchive(new MemoryStream(file_content));

            Stream shp_stream = zip.GetEntry(shp_name).Open();
            MemoryStream ms_shp = new MemoryStream();
            shp_stream.CopyTo(ms_shp);
            shp_stream.Close();
            // Rewinds the copied stream so the shapefile reader starts at byte zero; the DBF
            // stream below is rewound for the same reason.
            ms_shp.Position = 0;

            Stream dbf_stream = zip.GetEntry(dbf_name).Open();
            MemoryStream ms_dbf = new MemoryStream();
            dbf_stream.CopyTo(ms_dbf);
            dbf_stream.Close();
            ms_dbf.Position = 0;

            GURU2.Data.Metadata.DBFTable dbf = new GURU2.Data.Metadata.DBFTable(ms_dbf);
            Shapefile shp = new Shapefile(ms_shp);

            // Report times become whole seconds since this base, the same scale as the UnixTime
            // that Draw passes to the shader.
            DateTime BaseTime = new DateTime(1970, 1, 1, 0, 0, 0);

            //Process tornados
            GURU2.Data.Metadata.DBFRow[] TORN_Rows = dbf.Records.Where(x => x.Values[4].ToString() == "TORNADO").ToArray();
            // Column 4 of each row holds the report type, matched exactly; the row ID indexes the
            // shapefile feature for that report.
            Feature[] TORN_Features = TORN_Rows.Select(x => shp.Features[x.ID]).ToArray();

            // Only the first point of each feature is used, as its X and Y.
            List<double[]> TORN_Locations = TORN_Features.Select(x => x.GetPoints()[0]).Select(x => new[] { x.X, x.Y }).ToList();
            List<float> TORN_FontSizes = TORN_Features.Select(x => App.BasePlaceLabelFontSize).ToList();
            List<string> TORN_Texts = TORN_Features.Select(x => "T").ToList();
            // Column 0 is parsed as yyyyMMddHHmm; for example, a time one hour after BaseTime
            // gives 3600.
            List<uint> TORN_TimeOn = TORN_Rows.Select(x => (uint)(DateTime.ParseExact(x.Values[0].ToString(), "yyyyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture) - BaseTime).TotalSeconds).ToList();
            // Every label gets a duration of 3600 seconds.
            List<uint> TORN_Duration = TORN_Features.Select(x => (uint)3600).ToList();
            // All five lists come from the same rows in the same order, so index i in each one
            // describes the same report.
            TemporalPlaceLabelGeometry tl = Renderer.OpenSans.labelFactory.GenerateTemporalPlaceLabelVBO(TORN_Locations, TORN_FontSizes, TORN_Texts, TORN_TimeOn, TORN_Duration);



            //Process hail
            GURU2.Data.Metadata.DBFRow[] HAIL_Rows = dbf.Records.Where(x => x.Values[4].ToString() == "HAIL").ToArray();
            Feature[] HAIL_Features = HAIL_Rows.Select(x => shp.Features[x.ID]).ToArray();

            List<double[]> HAIL_Locations = HAIL_Features.Select(x => x.GetPoints()[0]).Select(x => new[] { x.X, x.Y }).ToList();
            List<float> HAIL_FontSizes = HAIL_Features.Select(x => App.BasePlaceLabelFontSize).ToList();
            // Column 1 holds the magnitude text, so "1.75" gives the label "H 1.75".
            List<string> HAIL_Texts = HAIL_Rows.Select(x => "H " + x.Values[1].ToString()).ToList();
            List<uint> HAIL_TimeOn = HAIL_Rows.Select(x => (uint)(DateTime.ParseExact(x.Values[0].ToString(), "yyyyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture) - BaseTime).TotalSeconds).ToList();
            List<uint> HAIL_Duration = HAIL_Features.Select(x => (uint)3600).ToList();
            TemporalPlaceLabelGeometry tll = Renderer.OpenSans.labelFactory.GenerateTemporalPlaceLabelVBO(HAIL_Locations, HAIL_FontSizes, HAIL_Texts, HAIL_TimeOn, HAIL_Duration);


            //Process wind
            GURU2.Data.Metadata.DBFRow[] WIND_Rows = dbf.Records.Where(x => x.Values[4].ToString() == "TSTM WND GST" || x.Values[4].ToString() == "TSTM WND DMG").ToArray();
            Feature[] WIND_Features = WIND_Rows.Select(x => shp.Features[x.ID]).ToArray();

            List<double[]> WIND_Locations = WIND_Features.Select(x => x.GetPoints()[0]).Select(x => new[] { x.X, x.Y }).ToList();
            List<float> WIND_FontSizes = WIND_Features.Select(x => App.BasePlaceLabelFontSize).ToList();
            // A magnitude of exactly "0" gives the bare label "W"; "60" gives "W 60".
            List<string> WIND_Texts = WIND_Rows.Select(x => "W" + (x.Values[1].ToString() == "0" ? "" : (" " + x.Values[1].ToString()))).ToList();
            List<uint> WIND_TimeOn = WIND_Rows.Select(x => (uint)(DateTime.ParseExact(x.Values[0].ToString(), "yyyyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture) - BaseTime).TotalSeconds).ToList();
            List<uint> WIND_Duration = WIND_Features.Select(x => (uint)3600).ToList();
            TemporalPlaceLabelGeometry tlll = Renderer.OpenSans.labelFactory.GenerateTemporalPlaceLabelVBO(WIND_Locations, WIND_FontSizes, WIND_Texts, WIND_TimeOn, WIND_Duration);

            //Process flood
            GURU2.Data.Metadata.DBFRow[] FLOOD_Rows = dbf.Records.Where(x => x.Values[4].ToString() == "FLOOD" || x.Values[4].ToString() == "FLASH FLOOD").ToArray();
            Feature[] FLOOD_Features = FLOOD_Rows.Select(x => shp.Features[x.ID]).ToArray();

            List<double[]> FLOOD_Locations = FLOOD_Features.Select(x => x.GetPoints()[0]).Select(x => new[] { x.X, x.Y }).ToList();
            List<float> FLOOD_FontSizes = FLOOD_Features.Select(x => App.BasePlaceLabelFontSize).ToList();
            // Both flood types share one geometry; "FF" marks flash floods and "F" marks other
            // floods.
            List<string> FLOOD_Texts = FLOOD_Rows.Select(x => x.Values[4].ToString() == "FLASH FLOOD" ? "FF" : "F").ToList();
            List<uint> FLOOD_TimeOn = FLOOD_Rows.Select(x => (uint)(DateTime.ParseExact(x.Values[0].ToString(), "yyyyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture) - BaseTime).TotalSeconds).ToList();
            List<uint> FLOOD_Duration = FLOOD_Features.Select(x => (uint)3600).ToList();
            TemporalPlaceLabelGeometry tllll = Renderer.OpenSans.labelFactory.GenerateTemporalPlaceLabelVBO(FLOOD_Locations, FLOOD_FontSizes, FLOOD_Texts, FLOOD_TimeOn, FLOOD_Duration);



            // All four geometries are built outside the lock. Here each field is replaced first
            // and the old object disposed after, so Draw, which takes the same lock, only ever
            // sees live buffers.
            lock (GeometryLock)
            {
            TemporalPlaceLabelGeometry temp = LSR_Geometry_Tornado;
            LSR_Geometry_Tornado = tl;
            temp?.Dispose();

            temp = LSR_Geometry_Hail;
            LSR_Geometry_Hail = tll;
            temp?.Dispose();

            temp = LSR_Geometry_Wind;
            LSR_Geometry_Wind = tlll;
            temp?.Dispose();

            temp = LSR_Geometry_Flood;
            LSR_Geometry_Flood = tllll;
            temp?.Dispose();
            }
        }

        static TemporalPlaceLabelGeometry LSR_Geometry_Tornado = null;
        static TemporalPlaceLabelGeometry LSR_Geometry_Hail = null;
        static TemporalPlaceLabelGeometry LSR_Geometry_Wind = null;
        static TemporalPlaceLabelGeometry LSR_Geometry_Flood = null;
        static object GeometryLock = new object();

        /// <summary>
        /// Sets the pipeline state shared by all four categories, then draws each category that is
        /// built and switched on in App.
        /// </summary>
        public static void Draw(float WindowWidth, float WindowHeight, int UnixTime, RenderSurface rs)
        {
            lock (GeometryLock)
            {
            // Each vertex is one point, as the label geometry supplies it.
            Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
            Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalTemporalInputLayout;

            // Meters per point follows the current viewport scale for the GeoPPI layer type.
            Renderer.TXT_MetersPerPoint.Set((float)rs.viewport.GetScale(Data.DatasetLayerType.GeoPPI));
            Renderer.TXT_CurrentTime.Set(UnixTime);
            Renderer.TXT_FilterVisibility.Set(0f);
            Renderer.TXT_DrawDepth.Set(0);

            //Draw tornados
            if (LSR_Geometry_Tornado != null && App.LSR_ShowTorn > 0)
            {
                // SlimDX's Color4 takes alpha first, so this is opaque red.
                Renderer.TXT_FillColor.Set(new Color4(1, 1, 0, 0));
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(LSR_Geometry_Tornado.VertexBuffer, LSR_Geometry_Tornado.VertexSize, 0));

                // Every pass of the technique is applied, and the full vertex count is drawn once
                // per pass.
                for (int i = 0; i < Renderer.TXT_RenderGeographicalTextTemporal.Description.PassCount; i++)
                {
                    Renderer.TXT_RenderGeographicalTextTemporal.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.Draw(LSR_Geometry_Tornado.VertexCount, 0);
                }
            }

            //Draw hail
            if (LSR_Geometry_Hail != null && App.LSR_ShowHail > 0)
            {
                Renderer.TXT_FillColor.Set(new Color4(1, 0, 1, 0));
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(LSR_Geometry_Hail.VertexBuffer, LSR_Geometry_Hail.VertexSize, 0));

                for (int i = 0; i < Renderer.TXT_RenderGeographicalTextTemporal.Description.PassCount; i++)
                {
                    Renderer.TXT_RenderGeographicalTextTemporal.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.Draw(LSR_Geometry_Hail.VertexCount, 0);
                }
            }

            //Draw wind
            if (LSR_Geometry_Wind != null && App.LSR_ShowWind > 0)
            {
                Renderer.TXT_FillColor.Set(new Color4(1, 0.4f, 0.7f, 1));
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(LSR_Geometry_Wind.VertexBuffer, LSR_Geometry_Wind.VertexSize, 0));

                for (int i = 0; i < Renderer.TXT_RenderGeographicalTextTemporal.Description.PassCount; i++)
                {
                    Renderer.TXT_RenderGeographicalTextTemporal.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.Draw(LSR_Geometry_Wind.VertexCount, 0);
                }
            }


            //Draw flood
            if (LSR_Geometry_Flood != null && App.LSR_ShowFlood > 0)
            {
                Renderer.TXT_FillColor.Set(new Color4(1, 0, 0.75f, 0));
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(LSR_Geometry_Flood.VertexBuffer, LSR_Geometry_Flood.VertexSize, 0));

                for (int i = 0; i < Renderer.TXT_RenderGeographicalTextTemporal.Description.PassCount; i++)
                {
                    Renderer.TXT_RenderGeographicalTextTemporal.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.Draw(LSR_Geometry_Flood.VertexCount, 0);
                }
            }

            // Leaves the shared fill color at opaque white, so later users of this variable don't
            // get the last category's color.
            Renderer.TXT_FillColor.Set(new Color4(1, 1, 1, 1));
            }
        }
    }
}
