using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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
    // The tracking host is a shared setting.
    [Collection("Shared settings")]
    public class VehicleTrackerTests
    {
        static string Row(string imei, string lat, string lon)
        {
            return "<tr><td>" + imei + "</td><td>0:Position Report</td><td>Tue Dec 15 2026 10:00:00</td><td>" + lat + "</td><td>" + lon
                + "</td><td>370.0m</td><td>1</td><td>90.0</td><td>36.0km/h</td></tr>";
        }

        [Fact]
        public void TrackedVehiclesGetALabelGeometryPerType()
        {
            Renderer.OpenSans ??= new VectorFont(Path.Combine(AppContext.BaseDirectory, "Resources", "OpenSans.bin"));
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            string root = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/";
            l.Stop();
            byte[] page = Encoding.ASCII.GetBytes("<table><tr><th>IMEI</th></tr>" + Row("300434060875300", "35.2226", "-97.4395") + Row("300434060089800", "35.3000", "-97.5000") + "</table>");
            HttpListener server = new HttpListener();
            server.Prefixes.Add(root);
            server.Start();
            Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext c;
                    try { c = await server.GetContextAsync(); } catch { return; }
                    if (c.Request.Url.AbsolutePath == "/inreach") c.Response.OutputStream.Write(page, 0, page.Length);
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
            });
            string saved = Hosts.InReach;
            Hosts.InReach = root;
            FieldInfo field = typeof(VehicleTracker).GetField("Geometries", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                VehicleTracker.Begin();
                Stopwatch sw = Stopwatch.StartNew();
                Dictionary<VehicleType, PlaceLabelGeometry> geometries;
                while ((geometries = (Dictionary<VehicleType, PlaceLabelGeometry>)field.GetValue(null)).Count == 0 && sw.ElapsedMilliseconds < 8000) Thread.Sleep(20);

                // A dot, then a glyph per character of the name: "DOW7" is a radar, "MM1" a mesonet.
                Assert.Equal(1 + 4, geometries[VehicleType.Radar].VertexCount);
                Assert.Equal(1 + 3, geometries[VehicleType.Mesonet].VertexCount);
                Assert.False(geometries.ContainsKey(VehicleType.Roamer));
                Assert.False(geometries.ContainsKey(VehicleType.Other));
            }
            finally
            {
                VehicleTracker.End();
                Hosts.InReach = saved;
                server.Close();
            }
        }
    }
}
