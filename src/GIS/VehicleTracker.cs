/*
 * Polls a tracking web page on a background thread, turns its table rows into vehicle positions,
 * and draws one label per vehicle. After Begin, each loop pass fetches the page (GetHTML) and
 * parses its rows (ParseHTML, ParseTime). It merges them into VehiclePositions keyed by display
 * name (UpdatePositions), rebuilds the per-type label geometries and then asks for a rerender.
 * Draw reads Geometries and draws only while IsActive is set and the selected layer is GeoPPI. End
 * raises the stop flag and clears IsActive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GURU.Core;
using GURU2.Data;
using GURU2.Rendering;
using GURU.Core.Threading;
using GURU2.GIS.Projections;
using System.Runtime.CompilerServices;
using System.Globalization;
using SlimDX.Direct3D11;

namespace GURU2.GIS
{
    /// <summary>
    /// Holds one parsed table row. ParseHTML leaves AgeSeconds and Type unset, and UpdatePositions
    /// fills them in.
    /// </summary>
    public class InReachPosition
    {
        public string IMEI;
        public int MessageCode;
        public string MessageCodeString;
        public DateTime Time;
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public int GPSFix;
        public double Heading;
        public double Speed;
        public string Text;
        public double AgeSeconds;
        public VehicleType Type;
    }
    public class VehicleTracker
    {
        public static bool DrawRadars = true;
        public static bool DrawMesonets = true;
        public static bool DrawRoamers = true;
        public static bool DrawOther = true;

        public static SupplementalTrackingInformation SupplementalOverlay = SupplementalTrackingInformation.None;

        /// <summary>
        /// Maps IMEI to display name. UpdatePositions adds any unlisted IMEI mapped to itself, so
        /// an unknown unit is labelled by its IMEI.
        /// </summary>
        static Dictionary<string, string> VehicleIMEI = new Dictionary<string, string>();
        /// <summary>
        /// Holds the latest position per display name. Entries are replaced but never removed, so a
        /// silent vehicle keeps its last label and position.
        /// </summary>
        static Dictionary<string, InReachPosition> VehiclePositions = new Dictionary<string, InReachPosition>();
        /// <summary>
        /// One label geometry per vehicle type, remade after every poll. A type with no vehicles has none.
        /// </summary>
        static Dictionary<VehicleType, PlaceLabelGeometry> Geometries = new Dictionary<VehicleType, PlaceLabelGeometry>();
        public static bool IsActive = false;
        static int PollInterval = 10000; //ms
        static Wrapper<bool> KillPolling = new Wrapper<bool>();
        public static void Initialize()
        {
            VehicleIMEI.Add("300434030632490", "C-DOW");
            VehicleIMEI.Add("300434062248670", "DAISY");
            VehicleIMEI.Add("300434060085080", "DOW6");
            VehicleIMEI.Add("300434060875300", "DOW7");
            VehicleIMEI.Add("300434060080720", "DOW8");
            VehicleIMEI.Add("300434060089800", "MM1");
            VehicleIMEI.Add("300434060088750", "MM2");
            VehicleIMEI.Add("300434060189190", "MM3");
            VehicleIMEI.Add("300434030147110", "UI2");
            VehicleIMEI.Add("300434060366740", "CSU");
            VehicleIMEI.Add("300434030143260", "UI1");
            VehicleIMEI.Add("300434062229270", "PSU");
        }
        public static void Begin()
        {
            // The lambda captures this local, so the loop started here watches only this flag,
            // even after a later Begin replaces KillPolling.
            Wrapper<bool> Kill = new Wrapper<bool>();
            KillPolling = Kill;
            if (VehicleIMEI.Count == 0) Initialize();
            // End sets the KillPolling flag of the latest Begin. The loop checks it only between polls, so
            // stopping can take up to PollInterval.
            ThreadManager.LaunchThread(() => Poller(Kill), ref KillPolling, "InReach Polling");
            IsActive = true;
        }
        public static void End()
        {
            // Clearing IsActive makes Draw return at once, and the rerender clears labels already
            // shown, while the loop may still finish the poll in progress.
            KillPolling.Value = true;
            IsActive = false;
            GURU2.Rendering.Renderer.RerenderAll();
        }
        public static void Poller(Wrapper<bool> Kill)
        {
            while (!Kill.Value)
            {
                // A failure in fetching, parsing or building geometry is swallowed, so the loop
                // keeps running and tries again after the next sleep; the rerender runs every
                // cycle either way.
                try
                {
                    UpdatePositions(ParseHTML(GetHTML()));
                    RegenerateGeometries();
                }
                catch
                {

                }
                Rendering.Renderer.RerenderAll();
                System.Threading.Thread.Sleep(PollInterval);
            }
        }
        public static void UpdatePositions(List<InReachPosition> inPositions)
        {
            // ParseTime returns a DateTime with no Kind, so AgeSeconds is correct only when the
            // page's times are UTC.
            DateTime Now = DateTime.UtcNow;
            foreach (InReachPosition inPosition in inPositions)
            {
                if (!VehicleIMEI.ContainsKey(inPosition.IMEI))
                {
                    VehicleIMEI.Add(inPosition.IMEI, inPosition.IMEI);
                }

                if (VehicleIMEI.ContainsKey(inPosition.IMEI))
                {
                    string Vehicle = VehicleIMEI[inPosition.IMEI];
                    inPosition.AgeSeconds = (Now - inPosition.Time).TotalSeconds;
                    // The tests run in this order, so C-DOW and DOW6 give Radar, MM1 gives
                    // Mesonet, DAISY gives Roamer and CSU gives Other; a name matching two tests
                    // takes the first.
                    if (Vehicle.Contains("DOW"))
                    {
                        inPosition.Type = VehicleType.Radar;
                    }
                    else if (Vehicle.Contains("MM") || Vehicle.Contains("SCOUT"))
                    {
                        inPosition.Type = VehicleType.Mesonet;
                    }
                    else if (Vehicle.Contains("DAISY") || Vehicle.Contains("ROAM"))
                    {
                        inPosition.Type = VehicleType.Roamer;
                    }
                    else
                    {
                        inPosition.Type = VehicleType.Other;
                    }

                    // A later row for the same vehicle overwrites an earlier one, even within one
                    // poll, and Time is not compared.
                    if (!VehiclePositions.ContainsKey(Vehicle))
                    {
                        VehiclePositions.Add(Vehicle, inPosition);
                    }
                    else
                    {
                        VehiclePositions[Vehicle] = inPosition;
                    }
                }
            }
        }
        static void RegenerateGeometries()
        {
            Dictionary<VehicleType, PlaceLabelGeometry> newGeometries = new Dictionary<VehicleType, PlaceLabelGeometry>();
            foreach (IGrouping<VehicleType, KeyValuePair<string, InReachPosition>> Group in VehiclePositions.GroupBy(x => x.Value.Type))
            {
                // Each group becomes one geometry with longitude-latitude points, the base font
                // size for every label, and the vehicle name as the label text, all in the same
                // group order.
                newGeometries[Group.Key] = Renderer.OpenSans.labelFactory.GenerateDottedPlaceLabelVBO(
                    Group.Select(x => new double[] { x.Value.Longitude, x.Value.Latitude }).ToList(),
                    Group.Select(x => (float)Renderer.BasePlaceLabelFontSize).ToList(),
                    Group.Select(x => x.Key).ToList());
            }
            // The new geometries are published before the old ones are disposed.
            Dictionary<VehicleType, PlaceLabelGeometry> oldGeometries = Geometries;
            Geometries = newGeometries;
            foreach (PlaceLabelGeometry Geometry in oldGeometries.Values) Geometry.Dispose();
        }
        public static string GetHTML()
        {
            // On a download failure this returns an empty string, which ParseHTML turns into an
            // empty list, so that poll changes no positions.
            string URL = GURU2.Utilities.Hosts.InReach + "inreach";
            try
            {
                System.Net.WebClient Client = new System.Net.WebClient();
                return Client.DownloadString(URL);
            }
            catch
            {
                return "";
            }
        }
        public static List<InReachPosition> ParseHTML(string HTML)
        {
            List<InReachPosition> Positions = new List<InReachPosition>();
            // Start and End mark the first <tr> and </tr> of the remaining text. Each pass takes
            // the row between them, cuts HTML at that </tr> and skips to the next <tr>, and the
            // loop ends once no <tr> remains.
            int Start = HTML.IndexOf("<tr>");
            int End = HTML.IndexOf("</tr>");
            List<string> Values = new List<string>();
            while (HTML.IndexOf("<tr>") >= 0)
            {
                string Value = HTML.Substring(Start, End - Start);
                HTML = HTML.Substring(End);

                if (HTML.IndexOf("<tr>") >= 0)
                {
                    HTML = HTML.Substring(HTML.IndexOf("<tr>"));
                    Start = HTML.IndexOf("<tr>");
                    End = HTML.IndexOf("</tr>");
                }
                // Only rows with a <td> after their start are kept, so header rows without <td>
                // cells are dropped. The cleanup removes <tr> and &nbsp; and turns <br> into a
                // space.
                if (Value.IndexOf("<td>") > 0)
                {
                    Values.Add(Value.Replace("<tr>", "").Replace("&nbsp;", "").Replace("<br>", " "));
                }
            }

            foreach (string Value in Values)
            {
                // Splitting on <td> gives one entry per cell, but RemoveEmptyEntries drops empty
                // cells. The indices below therefore hold only when every earlier cell has text.
                string[] Parts = Value.Replace("</td>", "").Split(new string[] { "<td>" }, StringSplitOptions.RemoveEmptyEntries);
                // A row with too few cells or a value that fails to convert throws, and the empty
                // catch skips only that row.
                try
                {
                    InReachPosition inPosition = new InReachPosition();
                    inPosition.IMEI = Parts[0];
                    // The second cell is a code, a colon and text, so 3:Tracking gives MessageCode
                    // 3 and MessageCodeString Tracking.
                    inPosition.MessageCode = Convert.ToInt32(Parts[1].Substring(0, Parts[1].IndexOf(':')));
                    inPosition.MessageCodeString = Parts[1].Substring(Parts[1].IndexOf(':') + 1);
                    inPosition.Time = ParseTime(Parts[2]);
                    inPosition.Latitude = Convert.ToDouble(Parts[3], CultureInfo.InvariantCulture);
                    inPosition.Longitude = Convert.ToDouble(Parts[4], CultureInfo.InvariantCulture);
                    // Altitude is the number before the first m, and speed is the number before
                    // the first k divided by 3.6, so 36 becomes 10.
                    inPosition.Altitude = Convert.ToDouble(Parts[5].Substring(0, Parts[5].IndexOf('m')), CultureInfo.InvariantCulture);
                    inPosition.GPSFix = Convert.ToInt32(Parts[6]);
                    inPosition.Heading = Convert.ToDouble(Parts[7], CultureInfo.InvariantCulture);
                    inPosition.Speed = Convert.ToDouble(Parts[8].Substring(0, Parts[8].IndexOf('k')), CultureInfo.InvariantCulture) / 3.6;
                    if (Parts.Length == 10)
                    {
                        inPosition.Text = Parts[9];
                    }
                    else
                    {
                        inPosition.Text = "";
                    }
                    Positions.Add(inPosition);
                }
                catch { }
            }
            return Positions;
        }
        public static DateTime ParseTime(string Time)
        {
            // Colons become spaces, so one split yields, in order, a skipped first token, a month
            // abbreviation, the day, year, hour, minute and second; tokens after the second are
            // ignored.
            Time = Time.Replace(':', ' ');
            string[] Values = Time.Split(' ');
            int Month = -1;

            // An unknown month leaves -1, which makes the DateTime constructor throw, and
            // ParseHTML then skips that row.
            switch (Values[1])
            {
                case "Jan":
                    Month = 1;
                    break;
                case "Feb":
                    Month = 2;
                    break;
                case "Mar":
                    Month = 3;
                    break;
                case "Apr":
                    Month = 4;
                    break;
                case "May":
                    Month = 5;
                    break;
                case "Jun":
                    Month = 6;
                    break;
                case "Jul":
                    Month = 7;
                    break;
                case "Aug":
                    Month = 8;
                    break;
                case "Sep":
                    Month = 9;
                    break;
                case "Oct":
                    Month = 10;
                    break;
                case "Nov":
                    Month = 11;
                    break;
                case "Dec":
                    Month = 12;
                    break;
            }

            int Day = Convert.ToInt32(Values[2]);
            int Year = Convert.ToInt32(Values[3]);
            int Hour = Convert.ToInt32(Values[4]);
            int Minute = Convert.ToInt32(Values[5]);
            int Second = Convert.ToInt32(Values[6]);
            return new DateTime(Year, Month, Day, Hour, Minute, Second);
        }
        public static void Draw(RenderSurface RenderSurface, RenderCoordinates RenderParameters)
        {
            if (!IsActive || RenderSurface == null) return;
            if (RenderSurface.viewport == null) return;
            
            DataBinding DataBinding = RenderSurface.dataBinding;
            DatasetLayer Layer = null;
            if (DataBinding != null)
            {
                Layer = DataBinding.GetSelectedDatasetLayer(RenderSurface.Product);
            }

            // With no data binding or no selected layer the type stays GeoPPI, so labels still
            // draw; any other selected layer type hides them.
            DatasetLayerType Type = DatasetLayerType.GeoPPI;
            if (Layer != null)
            {
                Type = Layer.Type;
            }
            if (Type != DatasetLayerType.GeoPPI)
            {
                return;
            }
            foreach (KeyValuePair<VehicleType, PlaceLabelGeometry> Geometry in Geometries)
            {
                bool Show = Geometry.Key == VehicleType.Radar ? DrawRadars : Geometry.Key == VehicleType.Mesonet ? DrawMesonets : Geometry.Key == VehicleType.Roamer ? DrawRoamers : DrawOther;
                if (!Show) continue;
                // Pipeline state is set again for each geometry. Its vertex buffer is bound to
                // slot 0 with VertexSize stride and drawn with VertexCount vertices.
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalInputLayout;
                Renderer.TXT_FilterVisibility.Set(0f);
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(Geometry.Value.VertexBuffer, Geometry.Value.VertexSize, 0));
                Renderer.ExecuteTechnique(Renderer.TXT_RenderGeographicalText, Geometry.Value.VertexCount);
            }
        }
    }
}
