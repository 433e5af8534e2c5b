/*
 * Fetches watch outline GeoJSON for a given valid time and turns the TOR and SVR outlines into two
 * line-list geometries that Draw renders every frame. SetValidTime downloads through GetGeoJSON
 * and walks the JSON token stream, filling parallel per-watch lists of issue time, expiry,
 * phenomenon, number and coordinate pairs. It then scales the points into integer vertices, builds
 * two-index segments, and swaps the results into the two static geometry fields, disposing the
 * previous ones. Draw reads those same fields and, for each one that exists and is enabled, draws
 * a wide black pass and then a narrower colored pass on top. WinsondMonitor calls SetValidTime
 * after each refresh of its file listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GURU.Core.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using GURU2.Rendering;
using System.Globalization;
using System.IO;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using SlimDX.Direct3D11;
using GURU.Core.ALPACAS;
using Newtonsoft.Json;
namespace GURU2.GIS
{
    public static class WatchMonitor
    {
        /// <summary>
        /// This method is async void, so callers cannot await it, and exceptions thrown here never
        /// reach the caller. On a failed fetch, or when a watch lacks geometry, the current
        /// geometry is kept.
        /// </summary>
        public static async void SetValidTime(DateTime valid)
        {
            byte[] content = await GetGeoJSON(valid);
            if (content == null) return;
            JsonTextReader assigned = new JsonTextReader(new StreamReader(new MemoryStream(content)));

            // These lists run in parallel: index i of each describes the same watch, in the order
            // the "utc_issued" properties appear in the stream.
            List<DateTime> Issued = new List<DateTime>();
            List<DateTime> Expired = new List<DateTime>();
            List<string> phenom = new List<string>();
            List<int> number = new List<int>();
            List<List<double[]>> coords = new List<List<double[]>>();
            while (assigned.Read() == true)
            {
                if (assigned.Value != null)
                {
                    // The properties after "utc_issued" are read by position, not by name: each
                    // pair of Read calls skips one property name and lands on its value, giving
                    // expiry, phenomenon and number in that fixed order.
                    if (assigned.TokenType == JsonToken.PropertyName && assigned.Value.ToString() == "utc_issued")
                    {
                        assigned.Read();
                        // The cast needs the reader to have parsed the value as a DateTime; any
                        // other token type throws here.
                        Issued.Add((DateTime)assigned.Value);

                        assigned.Read();
                        assigned.Read();
                        Expired.Add((DateTime)assigned.Value);

                        assigned.Read();
                        assigned.Read();
                        phenom.Add(assigned.Value.ToString());

                        assigned.Read();
                        assigned.Read();
                        number.Add(Convert.ToInt32(assigned.Value));

                        // A new point list is started for this watch, and later "coordinates"
                        // tokens append to it through coords.Last().
                        coords.Add(new List<double[]> { });
                        // Float tokens that directly follow the number are read in pairs. The
                        // token that ends this loop stays current, so the "coordinates" check
                        // below still sees it if it is that property name.
                        while (assigned.Read() == true && assigned.TokenType == JsonToken.Float)
                        {
                            // Each value is read as a float and then stored in a double, so the
                            // points keep only single precision.
                            float val1 = Convert.ToSingle(assigned.Value, CultureInfo.InvariantCulture);
                            assigned.Read();
                            float val2 = Convert.ToSingle(assigned.Value, CultureInfo.InvariantCulture);
                            coords.Last().Add(new double[] { val1, val2 });
                        }
                    }

                    if (assigned.TokenType == JsonToken.PropertyName && assigned.Value.ToString() == "coordinates")
                    {
                        // Scans until the next property name or the end of the stream. Only Float
                        // tokens count as coordinates, so the nested array brackets are passed
                        // over. Every pair in the feature's geometry goes into the one list of the
                        // most recent watch.
                        bool c = assigned.Read();
                        while (c == true && assigned.TokenType != JsonToken.PropertyName)
                        {
                            if (assigned.TokenType == JsonToken.Float)
                            {
                                float val1 = Convert.ToSingle(assigned.Value, CultureInfo.InvariantCulture);
                                assigned.Read();
                                float val2 = Convert.ToSingle(assigned.Value, CultureInfo.InvariantCulture);
                                coords.Last().Add(new double[] { val1, val2 });
                                c = assigned.Read();
                            }
                            else c = assigned.Read();
                        }

                    }
                }
            }

            if (coords.Select(x => x.Count).Contains(0)) return;

            // DateTime subtraction ignores Kind, so the issued and expiry values give seconds
            // since 1970 whatever their Kind.
            DateTime unix_epoch = new DateTime(1970, 1, 1, 0, 0, 0);
            List<int> tmp_x = new List<int>();
            List<int> tmp_y = new List<int>();
            List<int> temp_z = new List<int>();
            List<uint> temp_start = new List<uint>();
            List<uint> temp_time = new List<uint>();


            List<int> tmp_indicies = new List<int>();

            List<int> tmp_x_2 = new List<int>();
            List<int> tmp_y_2 = new List<int>();
            List<int> temp_z_2 = new List<int>();
            List<uint> temp_start_2 = new List<uint>();
            List<uint> temp_time_2 = new List<uint>();


            List<int> tmp_indicies_2 = new List<int>();

            // Running vertex counts for the TOR and SVR lists, so each watch's indices point past
            // the vertices of the watches added before it.
            int offset = 0;
            int offset_2 = 0;
            for (int i = 0; i < coords.Count(); i++)
            {
                if (coords[i].Count == 0) continue;
                // Example: issued one hour after the epoch and expiring two hours later gives
                // t_start 3600 and t_time 7200. Both are cast to uint.
                uint t_start = (uint)(Issued[i] - unix_epoch).TotalSeconds;
                uint t_time = (uint)(Expired[i] - Issued[i]).TotalSeconds;
                string phenom_str = phenom[i];
                switch (phenom_str)
                {
                    case "TOR":
                        for (int k = 0; k < coords[i].Count; k++)
                        {
                            // x comes from the second value of each pair and y from the first.
                            // Both are scaled by fixed factors and truncated toward zero by the
                            // int cast. z carries the watch number on every vertex.
                            tmp_x.Add((int)(coords[i][k][1] * 2.3860929422222223e+07));
                            tmp_y.Add((int)(coords[i][k][0] * 1.1930464711111112e+07));
                            temp_z.Add(number[i]);
                            temp_start.Add(t_start);
                            temp_time.Add(t_time);
                        }
                        // Each pair of neighboring points becomes one segment, and no segment
                        // joins the last point back to the first. Example: the first watch has 5
                        // points, giving indices 0-1, 1-2, 2-3 and 3-4, and offset becomes 5, so a
                        // second watch starts at index 5 and never links to the first.
                        for (int k = 0; k < coords[i].Count - 1; k++)
                        {
                            tmp_indicies.Add(offset + k);
                            tmp_indicies.Add(offset + k + 1);
                        }
                        offset += coords[i].Count;
                        break;
                    case "SVR":
                        for (int k = 0; k < coords[i].Count; k++)
                        {
                            tmp_x_2.Add((int)(coords[i][k][1] * 2.3860929422222223e+07));
                            tmp_y_2.Add((int)(coords[i][k][0] * 1.1930464711111112e+07));
                            temp_z_2.Add(number[i]);
                            temp_start_2.Add(t_start);
                            temp_time_2.Add(t_time);
                        }
                        for (int k = 0; k < coords[i].Count - 1; k++)
                        {
                            tmp_indicies_2.Add(offset_2 + k);
                            tmp_indicies_2.Add(offset_2 + k + 1);
                        }
                        offset_2 += coords[i].Count;
                        break;
                    // Every other phenomenon is ignored and adds no vertices.
                    default:
                        break;
                }
            }
            // A geometry is built only when its list has vertices; otherwise it is null, and Draw
            // skips null geometries.
            GISGeometry4D g = tmp_x.Count > 0 ? new GISGeometry4D(GISTopology.Lines, IndexBitWidth.int32, tmp_x.ToArray(), tmp_y.ToArray(), temp_z.ToArray(), temp_start.ToArray(),temp_time.ToArray(),tmp_indicies.ToArray()):null;
            GISGeometry4D g2 = tmp_x_2.Count > 0 ? new GISGeometry4D(GISTopology.Lines, IndexBitWidth.int32, tmp_x_2.ToArray(), tmp_y_2.ToArray(), temp_z_2.ToArray(), temp_start_2.ToArray(), temp_time_2.ToArray(), tmp_indicies_2.ToArray()) : null;

            // The old references are captured and the fields replaced before the old objects are
            // disposed, so the fields never hold a disposed geometry.
            var old = WW_Geometry_Tornado_Watch;
            var old2 = WW_Geometry_SvrTstm_Watch;

            WW_Geometry_Tornado_Watch = g;
            WW_Geometry_SvrTstm_Watch = g2;
            if (old != null) old.Dispose();
            if (old2 != null) old2.Dispose();
            // Asks for a redraw so Draw picks up the new fields.
            Renderer.RerenderAll();
        }
        public static bool AutoUpdate = false;
        /// <summary>
        /// The URL ends in "valid=", so GetGeoJSON only appends the encoded time.
        /// </summary>
        private static string URL => GURU2.Utilities.Hosts.IAState + "api/1/spc_watch_outline.geojson?valid=";
        private static DateTime LastUpdate = DateTime.MinValue;
        /// <summary>
        /// One HttpClient is shared by every request this class makes.
        /// </summary>
        private static HttpClient client = new HttpClient();

        private static async Task<byte[]> GetGeoJSON(DateTime valid)
        {

            // No conversion to UTC is done here, so the caller must pass a UTC time.
            // WinsondMonitor passes DateTime.UtcNow. Colons are percent-encoded, so a time part of
            // 12:30:00 is sent as 12%3A30%3A00.
            string valid_utc = valid.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture).Replace(":", "%3A");
            try
            {
                // Any failure, including a non-success status that makes GetByteArrayAsync throw,
                // becomes null, and SetValidTime then returns without changes.
                return await client.GetByteArrayAsync(URL + valid_utc);
            }
            catch { return null; }
        }


        /// <summary>
        /// Current tornado geometry: replaced by SetValidTime, read by Draw, and null when nothing
        /// should be drawn.
        /// </summary>
        private static GISGeometry4D WW_Geometry_Tornado_Watch = null;

        /// <summary>
        /// Current SVR geometry, handled the same way as the tornado field.
        /// </summary>
        private static GISGeometry4D WW_Geometry_SvrTstm_Watch = null;



        /// <summary>
        /// Applies each pass of the technique in turn and issues an indexed draw of Indices
        /// indices, starting at index 0 of the bound buffer. The caller must first bind the input
        /// layout, topology, vertex buffer and index buffer.
        /// </summary>
        public static void ExecuteTechniqueIndexed(EffectTechnique T, int Indices)
        {
            for (int p = 0; p < T.Description.PassCount; p++)
            {
                EffectPass pass = T.GetPassByIndex(p);
                pass.Apply(Renderer.device.ImmediateContext);
                Renderer.device.ImmediateContext.DrawIndexed(Indices, 0, 0);
            }
        }

        public static void Draw(float WindowWidth, float WindowHeight, int UnixTime, RenderSurface rs)
        {

            // The base line width is the DPI scale times 1.5.
            float width = (float)rs.render_geo.GetDPIScale().DpiScaleX * 3.0f / 2.0f;
            uint time = (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            // Half line widths are set relative to half the window size. Example: a width of 1.5
            // in an 800-pixel-wide window gives 1.5 / 400 = 0.00375 in x.
            float v_xi = WindowWidth / 2f;
            float v_yi = WindowHeight / 2f;

            // Shader state shared by both geometries is set once when at least one geometry
            // exists. SHP_CurrentTime gets the current UTC time in seconds since 1970, the same
            // units as the per-vertex start and duration.
            if (WW_Geometry_Tornado_Watch != null || WW_Geometry_SvrTstm_Watch!=null)
            {
                Renderer.SHP_DisableMembership.Set(1.0f);
                Renderer.SHP_FilterVisibility.Set(0f);
                Renderer.SHP_DrawDepth.Set(0);
                Renderer.SHP_SelectedIndex.Set(-1);
                Renderer.SHP_CurrentTime.Set((int)time);
            }

            // Two passes make an outlined line. The first is black at 1.8 times the width, and the
            // second is dark red at the normal width on top of it. Each line primitive uses two
            // indices, so the index count is PrimitiveCount * 2.
            if (WW_Geometry_Tornado_Watch != null && App.WW_ShowTornadoWtch > 0)
            {
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.LineList;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(WW_Geometry_Tornado_Watch.VertexBuffer, WW_Geometry_Tornado_Watch.VertexSize, 0));
                Renderer.device.ImmediateContext.InputAssembler.SetIndexBuffer(WW_Geometry_Tornado_Watch.IndexBuffer, WW_Geometry_Tornado_Watch.IndexBufferFormat, 0);

                Renderer.SHP_A.Set(1);
                Renderer.SHP_R.Set(0);
                Renderer.SHP_G.Set(0);
                Renderer.SHP_B.Set(0);
                Renderer.SHP_XHalfLineWidth.Set(width / v_xi * 1.8f);
                Renderer.SHP_YHalfLineWidth.Set(width / v_yi * 1.8f);
                ExecuteTechniqueIndexed(Renderer.SHP_RenderLines2DT, WW_Geometry_Tornado_Watch.PrimitiveCount * 2);

                Renderer.SHP_A.Set(1);
                Renderer.SHP_R.Set((float)0.5f);
                Renderer.SHP_G.Set(0);
                Renderer.SHP_B.Set(0);
                Renderer.SHP_XHalfLineWidth.Set(width / v_xi);
                Renderer.SHP_YHalfLineWidth.Set(width / v_yi);
                ExecuteTechniqueIndexed(Renderer.SHP_RenderLines2DT, WW_Geometry_Tornado_Watch.PrimitiveCount * 2);
            }

            // SVR watches use the same two-pass outline, with the inner pass colored by equal red
            // and green.
            if (WW_Geometry_SvrTstm_Watch != null && App.WW_ShowSvrTstmWtch > 0)
            {
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.LineList;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(WW_Geometry_SvrTstm_Watch.VertexBuffer, WW_Geometry_SvrTstm_Watch.VertexSize, 0));
                Renderer.device.ImmediateContext.InputAssembler.SetIndexBuffer(WW_Geometry_SvrTstm_Watch.IndexBuffer, WW_Geometry_SvrTstm_Watch.IndexBufferFormat, 0);

                Renderer.SHP_A.Set(1);
                Renderer.SHP_R.Set(0);
                Renderer.SHP_G.Set(0);
                Renderer.SHP_B.Set(0);
                Renderer.SHP_XHalfLineWidth.Set(width / v_xi * 1.8f);
                Renderer.SHP_YHalfLineWidth.Set(width / v_yi * 1.8f);
                ExecuteTechniqueIndexed(Renderer.SHP_RenderLines2DT, WW_Geometry_SvrTstm_Watch.PrimitiveCount * 2);

                Renderer.SHP_A.Set(1);
                Renderer.SHP_R.Set((float)0.5f);
                Renderer.SHP_G.Set((float)0.5f);
                Renderer.SHP_B.Set(0);
                Renderer.SHP_XHalfLineWidth.Set(width / v_xi);
                Renderer.SHP_YHalfLineWidth.Set(width / v_yi);
                ExecuteTechniqueIndexed(Renderer.SHP_RenderLines2DT, WW_Geometry_SvrTstm_Watch.PrimitiveCount * 2);
            }
            
        }

    }
}
