/*
 * Polls a remote directory listing about once a minute and, when the listed time of the
 * watch/warning zip changes, downloads it, reads its shapefile and DBF entries, and builds line
 * geometry for three kinds of warning polygons. SetStatus starts Monitor on a background thread or
 * asks it to stop through the shared ExitTrigger, with LockObject guarding the running flag.
 * ProcessZIP swaps the three geometries under GeometryLock and disposes the old ones inside that
 * lock, and Draw holds the same lock while it reads them, so a draw cannot use a buffer that is
 * being replaced. Draw renders each enabled kind twice: a wide black line, then a narrower
 * coloured line over it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Drawing;
using GURU.Core.Threading;
using GURU.Core;
using GURU2.Data.Metadata;
using GURU2.Rendering;
using Shapefile = GURU2.GIS.Shapefile;
using SPoint = GURU2.GIS.SPoint;
using SlimDX.Direct3D11;

namespace GURU2.GIS
{
    public static class WarningMonitor
    {
        /// <summary>
        /// Listing time of the last processed zip; MinValue until the first update, so the first
        /// valid listing time always differs and triggers a download.
        /// </summary>
        private static DateTime LastUpdate = DateTime.MinValue;
        private static bool isRunning = false;
        /// <summary>
        /// Passed by ref to ThreadManager and polled by Monitor; setting it true makes the loop
        /// exit within about one second.
        /// </summary>
        private static Wrapper<bool> ExitTrigger = new Wrapper<bool>();
        private static object LockObject = new object();
        private static object GeometryLock = new object();
        private static HttpClient client = new HttpClient();
        /// <summary>
        /// Built by ProcessZIP, read by Draw, and null when the zip held no rows of that kind, in
        /// which case Draw skips it.
        /// </summary>
        private static GISGeometry4D WW_Geometry_Tornado_Warning = null;
        private static GISGeometry4D WW_Geometry_SvrTstm_Warning = null;
        private static GISGeometry4D WW_Geometry_FlFlood_Warning = null;
        /// <summary>
        /// The directory listing page; appending File gives the download address, and File also
        /// gives the .shp and .dbf entry names inside the zip.
        /// </summary>
        private static string URL => GURU2.Utilities.Hosts.IAState + "data/gis/shape/4326/us/";
        private static string File = "current_ww.zip";

        public static void SetStatus(bool NewStatus)
        {
            lock (LockObject)
            {
                // Returns early when nothing would change: already running with no stop pending,
                // or already stopped with the trigger still set. A running thread with a stop
                // pending, asked to run again, falls through to the last branch instead.
                if (NewStatus == isRunning && NewStatus != ExitTrigger.Value) return;
                if (NewStatus && !isRunning)
                {
                    // Cleared before launching, otherwise a trigger left true by an earlier stop
                    // would end the new loop at once.
                    ExitTrigger.Value = false;
                    isRunning = true;
                    ThreadManager.LaunchThread(Monitor, ref ExitTrigger, "Warning Monitor");
                    return;
                }
                if (isRunning)
                {
                    // True here cancels a pending stop; false requests one, which the loop sees on
                    // its next one-second wake.
                    ExitTrigger.Value = !NewStatus;
                }
            }
        }
        /// <summary>
        /// Scrapes the HTML listing: finds the anchor text ending in the zip name, then the next
        /// cell opening with "right"&gt;, and parses the text up to &lt;/td&gt; as the file time.
        /// Any failed request, missing marker or unparsable text returns MinValue, which Monitor
        /// treats as no information.
        /// </summary>
        private static async Task<DateTime> GetFileUpdateTime()
        {
            string content = null;
			try {
                content = await client.GetStringAsync(URL);
            } catch { return DateTime.MinValue; }
            if (content == null) return DateTime.MinValue;
            int FileIndex = content.IndexOf(File + "</a>");
            if (FileIndex == -1) return DateTime.MinValue;
            FileIndex = content.IndexOf("\"right\">", FileIndex);
            if (FileIndex == -1) return DateTime.MinValue;
            // Skips past the eight characters of "right"> so the substring starts at the cell
            // text.
            FileIndex += 8;
            int FileIndex2 = content.IndexOf("</td>", FileIndex);
            if (FileIndex2 == -1) return DateTime.MinValue;
            DateTime parsed;
            return DateTime.TryParse(content.Substring(FileIndex, FileIndex2 - FileIndex).Trim(), out parsed) ? parsed : DateTime.MinValue;
        }
        /// <summary>
        /// Any request failure yields null, which Monitor checks before processing.
        /// </summary>
        private static async Task<byte[]> GetFile()
        {
            try { return await client.GetByteArrayAsync(URL + File); }
            catch { return null; }
        }
        /// <summary>
        /// Wakes every second but only checks the listing when more than 60 seconds have passed;
        /// time starts at MinValue, so the first check happens immediately.
        /// </summary>
        private async static void Monitor() {
            lock (LockObject) { isRunning = true; }

            DateTime time = DateTime.MinValue;

            Program.Print(Color.LightSteelBlue, "NWS-Warn", "Starting.");

            while (!ExitTrigger.Value) {
                if ((DateTime.Now - time).TotalSeconds > 60) {
                    DateTime LastModified = await GetFileUpdateTime();
                    // Downloads only when the listing reports a valid time that differs from the
                    // last processed one.
                    if (LastModified != LastUpdate && LastModified != DateTime.MinValue) {
                        byte[] data = await GetFile();
                        if (data != null) ProcessZIP(data);
                        LastUpdate = LastModified;
                        Program.Print(Color.LightSteelBlue, "NWS-Warn", "Updated watches and warnings (" + LastUpdate.ToString("HH:mm") + ").");
                        // Called after each update with the current UTC time.
                        WatchMonitor.SetValidTime(DateTime.UtcNow);
                    }
                    // Set whether or not the check succeeded, so a failed listing request is
                    // retried about 60 seconds later.
                    time = DateTime.Now;
                }
                System.Threading.Thread.Sleep(1000);
            }

            Program.Print(Color.LightSteelBlue, "NWS-Warn", "Stopped.");

            //Cleanup
            lock (LockObject) { isRunning = false; if (!ExitTrigger.Value) SetStatus(true); }
        }
        /// <summary>
        /// Reads a local zip and processes it the same way as a downloaded one.
        /// </summary>
        public static void ProcessZIP(string path) {
            ProcessZIP(System.IO.File.ReadAllBytes(path));
        }
        private static void ProcessZIP(byte[] file_content) {
            string Shapefile_selection = File.Replace(".zip", ".shp");
            string DBF_selection = File.Replace(".zip", ".dbf");

            // GetEntry returns null when an entry is missing, so a zip without the expected .shp
            // or .dbf throws on the Open call.
            ZipArchive ZIP = new ZipArchive(new MemoryStream(file_content));
            Stream shp_str = ZIP.GetEntry(Shapefile_selection).Open();
            // Each entry is copied into memory and rewound to position 0 so the parsers read from
            // the start.
            MemoryStream shp_memstr = new MemoryStream();
            shp_str.CopyTo(shp_memstr);
            shp_str.Close();
            shp_memstr.Position = 0;

            Stream dbf_str = ZIP.GetEntry(DBF_selection).Open();
            MemoryStream dbf_memstr = new MemoryStream();
            dbf_str.CopyTo(dbf_memstr);
            dbf_str.Close();
            dbf_memstr.Position = 0;


            DBFTable DBF = new DBFTable(dbf_memstr);
            Shapefile SHP = new Shapefile(shp_memstr);

            // Columns are located by name; a missing name gives -1.
            List<string> ColumnNames = DBF.Columns.Select(x => x.FieldName).ToList();
            int PHENOM = ColumnNames.IndexOf("PHENOM");
            int GTYPE = ColumnNames.IndexOf("GTYPE");
            int SIG = ColumnNames.IndexOf("SIG");
            int ISSUED = ColumnNames.IndexOf("ISSUED");
            int UPDATED = ColumnNames.IndexOf("UPDATED");
            int EXPIRED = ColumnNames.IndexOf("EXPIRED");
            // When POLY_BEG exists, it serves as both the issue and the update time and POLY_END
            // serves as expiry.
            if (ColumnNames.Contains("POLY_BEG")) { //older or whatever format has these columns instead
                ISSUED = ColumnNames.IndexOf("POLY_BEG");
                UPDATED = ISSUED;
                EXPIRED = ColumnNames.IndexOf("POLY_END");
            }

            // Keeps rows whose PHENOM, GTYPE and SIG match these codes; the three code sets feed
            // the tornado, severe thunderstorm and flash flood geometries.
            var TOW = DBF.Records.Where(x => x.Values[PHENOM].ToString() == "TO")
                .Where(x => x.Values[GTYPE].ToString() == "P")
                .Where(x => x.Values[SIG].ToString() == "W").ToList();
            var SVR = DBF.Records.Where(x => x.Values[PHENOM].ToString() == "SV")
                .Where(x => x.Values[GTYPE].ToString() == "P")
                .Where(x => x.Values[SIG].ToString() == "W").ToList();
            var FFW = DBF.Records.Where(x => x.Values[PHENOM].ToString() == "FF")
                .Where(x => x.Values[GTYPE].ToString() == "P")
                .Where(x => x.Values[SIG].ToString() == "W").ToList();

            // Empty selections give null instead of empty geometry.
            GISGeometry4D T = TOW.Count > 0 ? GenerateGeometry(TOW, SHP, ISSUED, UPDATED, EXPIRED) : null;
            GISGeometry4D S = SVR.Count > 0 ? GenerateGeometry(SVR, SHP, ISSUED, UPDATED, EXPIRED) : null;
            GISGeometry4D F = FFW.Count > 0 ? GenerateGeometry(FFW, SHP, ISSUED, UPDATED, EXPIRED) : null;
            // Old geometries are disposed only after the new ones are in place, and both steps
            // happen inside the lock that Draw also takes.
            lock (GeometryLock) {
            GISGeometry4D KT = WW_Geometry_Tornado_Warning; WW_Geometry_Tornado_Warning = T;
            GISGeometry4D KS = WW_Geometry_SvrTstm_Warning; WW_Geometry_SvrTstm_Warning = S;
            GISGeometry4D KF = WW_Geometry_FlFlood_Warning; WW_Geometry_FlFlood_Warning = F;
            if (KT != null) KT.Dispose();
            if (KS != null) KS.Dispose();
            if (KF != null) KF.Dispose();
            }

            // Requests a redraw so the new geometry is shown.
            Renderer.RerenderAll();
        }

        /// <summary>
        /// Emits one vertex per polygon point, carrying fixed-point latitude and longitude, the
        /// row's position i in the list, its valid start time and its seconds until expiry, plus
        /// index pairs that close each polygon into a ring.
        /// </summary>
        private static GISGeometry4D GenerateGeometry(List<DBFRow> rows, Shapefile shp, int ISSUED, int UPDATED, int EXPIRED) {
            List<int> LATs = new List<int>();
            List<int> LONs = new List<int>();
            List<int> IDs = new List<int>();
            List<uint> EXPIRE_TIMEs = new List<uint>(); //seconds from the valid time until the warning expires
            List<uint> VALID_TIMEs = new List<uint>(); //these are the valid begin times of the warnings
            List<int> LineIndices = new List<int>();
            DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0);
            // The DBF row ID selects the matching shapefile feature.
            Feature[] WarningFeatures = rows.Select(x => shp.Features[x.ID]).ToArray();

            for (int i = 0; i < rows.Count; i++) {
                SPoint[] verts = WarningFeatures[i].GetPoints();

                // Fallbacks for unparsable times: issue and update at the epoch, expiry 2147483646
                // seconds after it. A parse that fails partway keeps the values already parsed.
                DateTime issued = new DateTime(1970, 1, 1, 0, 0, 0);
                DateTime updated = new DateTime(1970, 1, 1, 0, 0, 0);
                DateTime expired = issued.AddSeconds(2147483646);

                try {
                    issued = DateTime.ParseExact(rows[i].Values[ISSUED].ToString(), "yyyyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture);
                    updated = DateTime.ParseExact(rows[i].Values[UPDATED].ToString(), "yyyyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture);
                    expired = DateTime.ParseExact(rows[i].Values[EXPIRED].ToString(), "yyyyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture);
                } catch (Exception) {
                    Program.Print(Color.Red, "NWS-Warn", "Malformed NWS Warning Timestamp!");
                    Program.Print(Color.Red, "NWS-Warn", "ISSUED: " + rows[i].Values[ISSUED].ToString());
                    Program.Print(Color.Red, "NWS-Warn", "UPDATE: " + rows[i].Values[UPDATED].ToString());
                    Program.Print(Color.Red, "NWS-Warn", "EXPIRE: " + rows[i].Values[EXPIRED].ToString());
                }
                uint TimeOfIssue = (uint)(issued - Epoch).TotalSeconds;
                uint TimeOfExpire = (uint)(expired - issued).TotalSeconds;
                // The later of issue and update starts the valid period. Example: issued 12:00,
                // updated 12:20, expiring 13:00 gives a start at 12:20 and TimeOfExpire 2400.
                if (updated > issued) { //take the later value of issuance and update time
                    TimeOfIssue = (uint)(updated - Epoch).TotalSeconds;
                    TimeOfExpire = (uint)(expired - updated).TotalSeconds;
                }

                int idx = LATs.Count;
                for (int j = 0; j < verts.Length; j++) {
                    // Degrees become 32-bit fixed point. A full turn of longitude spans 2^32
                    // units, and latitude uses twice that scale per degree: 45 degrees latitude
                    // gives 1073741824, and so does 90 degrees longitude.
                    LATs.Add((int)(verts[j].Y * (65536.0 * 65536.0 / 180.0)));
                    LONs.Add((int)(verts[j].X * (65536.0 * 65536.0 / 360.0)));
                    IDs.Add(i);
                    EXPIRE_TIMEs.Add(TimeOfExpire);
                    VALID_TIMEs.Add(TimeOfIssue);
                }

                // Pairs each vertex with the next one. LATs.Count equals idx plus this polygon's
                // vertex count here, so only the last vertex wraps back to idx. Four vertices at
                // idx 10 give (10,11), (11,12), (12,13), (13,10).
                for (int j = idx; j < idx + verts.Length; j++) {
                    LineIndices.Add(j);
                    int next = j + 1;
                    if (next >= LATs.Count) next = idx;
                    LineIndices.Add(next);
                }
            }
            return new GISGeometry4D(GURU2.Rendering.GISTopology.Lines, IndexBitWidth.int32, LATs.ToArray(), LONs.ToArray(), IDs.ToArray(), VALID_TIMEs.ToArray(), EXPIRE_TIMEs.ToArray(), LineIndices.ToArray());

        }

        /// <summary>
        /// The valid-time value sent to the shader comes from the UTC clock as seconds since the
        /// Unix epoch.
        /// </summary>
        public static void Draw(float WindowWidth, float WindowHeight, int UnixTime, RenderSurface rs) {
            // 1.5 pixels scaled by DPI; dividing by half the window size turns it into clip-space
            // half widths.
            float LineWidth = (float)rs.render_geo.GetDPIScale().DpiScaleX * 1.5f;
            int CurrentWarningTime = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            float hww = WindowWidth / 2, hwh = WindowHeight / 2;
            lock (GeometryLock) {

            if (WW_Geometry_Tornado_Warning != null || WW_Geometry_SvrTstm_Warning != null || WW_Geometry_FlFlood_Warning != null) {
                // These shader parameters are set once whenever at least one geometry exists,
                // before any of the kinds is drawn.
                Renderer.SHP_DisableMembership.Set(1f); Renderer.SHP_FilterVisibility.Set(0f); Renderer.SHP_DrawDepth.Set(0); Renderer.SHP_SelectedIndex.Set(-1);
                Renderer.SHP_CurrentTime.Set(CurrentWarningTime);
            }

            // Drawn in order flood, severe thunderstorm, tornado, so tornado lines are drawn last.
            if (WW_Geometry_FlFlood_Warning != null && App.WW_ShowFlFloodWarn > 0) {
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.LineList;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(WW_Geometry_FlFlood_Warning.VertexBuffer, WW_Geometry_FlFlood_Warning.VertexSize, 0));
                Renderer.device.ImmediateContext.InputAssembler.SetIndexBuffer(WW_Geometry_FlFlood_Warning.IndexBuffer, WW_Geometry_FlFlood_Warning.IndexBufferFormat, 0);

                // First pass is black at 1.8 times the width, and the narrower coloured pass over
                // it leaves a dark border. Flood lines are green, severe thunderstorm yellow and
                // tornado red.
                Renderer.SHP_A.Set(1); Renderer.SHP_R.Set(0); Renderer.SHP_G.Set(0); Renderer.SHP_B.Set(0);
                Renderer.SHP_XHalfLineWidth.Set(LineWidth / hww * 1.8f); Renderer.SHP_YHalfLineWidth.Set(LineWidth / hwh * 1.8f);
                // Each line primitive uses two indices, so the index count is twice
                // PrimitiveCount.
                ExecuteTechniqueIndexed(Renderer.SHP_RenderLines2DT, WW_Geometry_FlFlood_Warning.PrimitiveCount * 2);

                Renderer.SHP_A.Set(1); Renderer.SHP_R.Set(0); Renderer.SHP_G.Set(1); Renderer.SHP_B.Set(0);
                Renderer.SHP_XHalfLineWidth.Set(LineWidth / hww); Renderer.SHP_YHalfLineWidth.Set(LineWidth / hwh);
                ExecuteTechniqueIndexed(Renderer.SHP_RenderLines2DT, WW_Geometry_FlFlood_Warning.PrimitiveCount * 2);
            }

            if (WW_Geometry_SvrTstm_Warning != null && App.WW_ShowSvrTstmWarn > 0) {
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.LineList;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(WW_Geometry_SvrTstm_Warning.VertexBuffer, WW_Geometry_SvrTstm_Warning.VertexSize, 0));
                Renderer.device.ImmediateContext.InputAssembler.SetIndexBuffer(WW_Geometry_SvrTstm_Warning.IndexBuffer, WW_Geometry_SvrTstm_Warning.IndexBufferFormat, 0);

                Renderer.SHP_A.Set(1); Renderer.SHP_R.Set(0); Renderer.SHP_G.Set(0); Renderer.SHP_B.Set(0);
                Renderer.SHP_XHalfLineWidth.Set(LineWidth / hww * 1.8f); Renderer.SHP_YHalfLineWidth.Set(LineWidth / hwh * 1.8f);
                ExecuteTechniqueIndexed(Renderer.SHP_RenderLines2DT, WW_Geometry_SvrTstm_Warning.PrimitiveCount * 2);

                Renderer.SHP_A.Set(1); Renderer.SHP_R.Set(1); Renderer.SHP_G.Set(1); Renderer.SHP_B.Set(0);
                Renderer.SHP_XHalfLineWidth.Set(LineWidth / hww); Renderer.SHP_YHalfLineWidth.Set(LineWidth / hwh);
                ExecuteTechniqueIndexed(Renderer.SHP_RenderLines2DT, WW_Geometry_SvrTstm_Warning.PrimitiveCount * 2);
            }

            if (WW_Geometry_Tornado_Warning != null && App.WW_ShowTornadoWarn > 0) {
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.LineList;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(WW_Geometry_Tornado_Warning.VertexBuffer, WW_Geometry_Tornado_Warning.VertexSize, 0));
                Renderer.device.ImmediateContext.InputAssembler.SetIndexBuffer(WW_Geometry_Tornado_Warning.IndexBuffer, WW_Geometry_Tornado_Warning.IndexBufferFormat, 0);

                Renderer.SHP_A.Set(1); Renderer.SHP_R.Set(0); Renderer.SHP_G.Set(0); Renderer.SHP_B.Set(0);
                Renderer.SHP_XHalfLineWidth.Set(LineWidth / hww * 1.8f); Renderer.SHP_YHalfLineWidth.Set(LineWidth / hwh * 1.8f);
                ExecuteTechniqueIndexed(Renderer.SHP_RenderLines2DT, WW_Geometry_Tornado_Warning.PrimitiveCount * 2);

                Renderer.SHP_A.Set(1); Renderer.SHP_R.Set(1); Renderer.SHP_G.Set(0); Renderer.SHP_B.Set(0);
                Renderer.SHP_XHalfLineWidth.Set(LineWidth / hww); Renderer.SHP_YHalfLineWidth.Set(LineWidth / hwh);
                ExecuteTechniqueIndexed(Renderer.SHP_RenderLines2DT, WW_Geometry_Tornado_Warning.PrimitiveCount * 2);
            }
            }
        }
        /// <summary>
        /// Applies each pass of the technique in turn and issues the same indexed draw from index 0
        /// for every pass.
        /// </summary>
        public static void ExecuteTechniqueIndexed(EffectTechnique T, int Indices) {
            for (int p = 0; p < T.Description.PassCount; p++) {
                T.GetPassByIndex(p).Apply(Renderer.device.ImmediateContext);
                Renderer.device.ImmediateContext.DrawIndexed(Indices, 0, 0);
            }
        }
    }
}
