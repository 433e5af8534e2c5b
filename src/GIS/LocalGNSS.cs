/*
 * Reads NMEA sentences from the configured serial port, keeps the latest fix, precision and
 * satellite data in static fields, and draws the position and its trail with Direct3D 11. The
 * serial DataReceived handler appends raw text to SerialBuffer, and optionally to a log, under
 * BufferLock. The Run thread, started by Begin and stopped by End, polls every 500 ms: it opens or
 * closes the port, cuts complete '$...*hh' sentences out of the buffer and parses those whose
 * checksum matches. RMC sentences set time, position, speed and bearing; GGA sentences with fix
 * quality 1 or 2 add altitude and call UpdatePosition, which rebuilds the GPU geometry, extends
 * the trail and may share the location. GSA and GSV sentences fill the current GNSSConstellation,
 * which a GGA sentence then signals to the window and marks stale. Draw reads the geometry under
 * DrawLock, the same lock UpdatePosition holds while swapping and disposing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Globalization;
using System.Drawing;

using SlimDX.Direct3D11;

using GURU2.Rendering;
using GURU2.Utilities;

using GURU.Core.Threading;

namespace GURU2.GIS
{
    /// <summary>
    /// All state is static, so the class holds a single receiver, trail and log for the whole
    /// process; NegativeInfinity in the double fields means no value has been received yet.
    /// </summary>
    public static class LocalGNSS
    {
        /// <summary>
        /// Publishes a new fix: it stores the values in the public fields, rebuilds the one-point
        /// geometry for the current position, appends a trail point when the trail interval has
        /// passed, optionally shares the location, then asks every view to redraw. Run calls it
        /// while parsing GGA sentences, passing the fields filled in by the last RMC sentence.
        /// </summary>
        public static void UpdatePosition(DateTime time, double latitude, double longitude, double altitude, double bearing, double speed)
        {
            // These public fields are written outside DrawLock; Draw only reads the geometry
            // objects, not these values.
            FixTime = time;
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
            Bearing = bearing;
            Speed = speed;
            // DrawLock keeps Draw from binding a vertex buffer that is being disposed a few lines
            // below.
            lock (DrawLock)
            {
                // One point in class 0; coordinates are the degree values multiplied by fixed
                // scale factors and truncated to int. Its time is the fix in whole seconds since
                // 1970, taken as uint and then lowered by 7200, with a duration of 86400 seconds.
                // Draw renders this point with temporal filter mode 0.
                GISGeometry4D geo = new GISGeometry4D(GISTopology.Points, IndexBitWidth.int32, new int[] { (int)(latitude * 23860929.4222222) }, new int[] { (int)(longitude * 11930464.7111111) }, new int[] { 0 }, new uint[] { (uint)((FixTime - BaseTime).TotalSeconds) - 7200 }, new uint[] { 86400 }, null);
                // The new geometry is published before the old one is released, so CurrentGeometry
                // never points at a disposed object.
                GISGeometry4D oldgeo = CurrentGeometry;
                CurrentGeometry = geo;
                if (oldgeo != null) { oldgeo.Dispose(); }
                // LastTrailPoint starts at DateTime.MinValue, so the first fix always adds a trail
                // point. With an interval of 10 s and a last point at 12:00:00, a fix at 12:00:09
                // is skipped and one at 12:00:10 is added.
                if (FixTime >= LastTrailPoint.AddSeconds(App.GPS_TrailInterval)) // at every trail interval, add to trail data
                {
                    // The trail keeps only time and position; bearing and speed are not stored.
                    TrailData.Add(new LocalGNSSPosition(time, latitude, longitude, altitude));
                    // The loop below drops the oldest points while the span from oldest to newest
                    // exceeds the trail duration, keeping at least one point. With a duration of
                    // 600 s and points at 0, 300 and 700 s, the point at 0 goes (span 700) and the
                    // loop stops at a span of 400.
                    LastTrailPoint = FixTime;
                    // remove points older than the trail duration
                    while (TrailData.Count >= 2 && (TrailData.Last().FixTime - TrailData[0].FixTime).TotalSeconds > App.GPS_TrailDuration) { TrailData.RemoveAt(0); }
                    // Runs only when a point was just added, so the trail handed to the rebuild
                    // has at least one entry.
                    UpdateTrailGeometry();
                }
            }
            // send position to ALPACAS server if enabled
            if (FixTime >= LastALPACASReport.AddSeconds(60) && App.GPS_ReportToALPACAS > 0 && GURU.Core.ALPACAS.Client.Authenticated)
            {
                // Sent at most once every 60 seconds of fix time, and only when reporting is
                // switched on and the client is logged in; the time goes out as whole seconds
                // since 1970. LastALPACASReport is set after the call, so an exception thrown by
                // ShareLocation leaves it unchanged and the next fix tries again.
                GURU.Core.ALPACAS.Client.ShareLocation((uint)((time - BaseTime).TotalSeconds), latitude, longitude, altitude, speed, bearing);
                LastALPACASReport = time;
            }
            // Redraws run whether or not a trail point was added, so the current-position marker
            // follows every fix.
            Renderer.RerenderAll();
        }
        /// <summary>
        /// Turns TrailData into a point geometry whose entries carry position, their index as
        /// class, their time in seconds since 1970 and how long they last, then swaps it in for
        /// TrailGeometry. It needs at least one trail entry, because the last index is written
        /// unconditionally; UpdatePosition calls it under DrawLock right after an append.
        /// </summary>
        public static void UpdateTrailGeometry()
        {
            // A snapshot array, so index i + 1 below is read from the same copy as index i.
            LocalGNSSPosition[] trail = TrailData.ToArray();
            int[] LAT = new int[trail.Length];
            int[] LON = new int[trail.Length];
            int[] CLASS = new int[trail.Length];
            uint[] TIME = new uint[trail.Length];
            uint[] DURATION = new uint[trail.Length];
            // Every point but the last lasts until the next one starts. With points at 100, 130
            // and 160 s the durations are 30, 30 and, for the last point, 1200.
            for (int i = 0; i < trail.Length - 1; i++)
            {
                LAT[i] = (int)(trail[i].Latitude * 23860929.4222222);
                LON[i] = (int)(trail[i].Longitude * 11930464.7111111);
                CLASS[i] = i;
                TIME[i] = (uint)((trail[i].FixTime - BaseTime).TotalSeconds);
                DURATION[i] = (uint)((trail[i + 1].FixTime - trail[i].FixTime).TotalSeconds);
            }
            // The last point has no successor, so it is filled outside the loop with a fixed
            // duration of 1200 seconds.
            int ind = LAT.Length - 1;
            LAT[ind] = (int)(trail[ind].Latitude * 23860929.4222222);
            LON[ind] = (int)(trail[ind].Longitude * 11930464.7111111);
            CLASS[ind] = ind;
            TIME[ind] = (uint)((trail[ind].FixTime - BaseTime).TotalSeconds);
            DURATION[ind] = 1200;
            // Class holds the point's index rather than a category, so every trail point gets its
            // own class value.
            GISGeometry4D geo = new GISGeometry4D(GISTopology.Points, IndexBitWidth.int32, LAT, LON, CLASS, TIME, DURATION, null);
            // Same swap-then-dispose order as in UpdatePosition.
            GISGeometry4D oldgeo = TrailGeometry;
            TrailGeometry = geo;
            if (oldgeo != null) { oldgeo.Dispose(); }
        }
        /// <summary>
        /// Renders up to three layers inside DrawLock: the trail as a black line with a narrower
        /// white line over it, the current position as three stacked dots, and the trail again as
        /// dots. Each layer sets the shader variables, binds its vertex buffer as a point list and
        /// issues one Draw per pass; later passes are drawn over earlier ones.
        /// </summary>
        public static void Draw(float WindowWidth, float WindowHeight, int UnixTime, RenderSurface rs)
        {
            // With GPS disabled nothing is bound or drawn, so the device state is left as the
            // previous caller set it.
            if (App.GPS_Enable == 0) { return; }
            // Held for the whole method so neither geometry is swapped or disposed between binding
            // its buffer and drawing it.
            lock (DrawLock)
            {
                // The base width is ten times the DPI scale, so markers keep their size on
                // high-DPI screens.
                float LineWidth = (float)rs.render_geo.GetDPIScale().DpiScaleX * 10;
                int time = UnixTime;
                int mode = 0;
                // Dividing a pixel width by half the window size gives the width in the -1..1
                // device coordinate span, so a 10 px width in an 800 px window becomes 0.025.
                float windowsizex = WindowWidth / 2;
                float windowsizey = WindowHeight / 2;
                // get the "current" time for the trail display
                time = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                // Mode 1 is used only by the two trail passes; every other layer sets mode 0.
                mode = 1;
                // TRAIL
                if (TrailGeometry != null && App.GPS_DisplayModeTrail > 0)
                {
                    // The trail passes use the caller's UnixTime, not the clock time computed
                    // above.
                    Renderer.SHP_DisableMembership.Set(1f); Renderer.SHP_FilterVisibility.Set(0f); Renderer.SHP_DrawDepth.Set(0); Renderer.SHP_SelectedIndex.Set(-1); Renderer.SHP_CurrentTime.Set(UnixTime); Renderer.SHP_TemporalFilterMode.Set(mode);
                    // First trail pass: opaque black at half the base width, drawn under the white
                    // line.
                    Renderer.SHP_A.Set(1); Renderer.SHP_R.Set(0); Renderer.SHP_G.Set(0); Renderer.SHP_B.Set(0);
                    // Half the base width is passed as the half-width, so this black line is a
                    // quarter of the base width on each side of the point.
                    Renderer.SHP_XHalfLineWidth.Set(LineWidth / windowsizex * 0.5f); Renderer.SHP_YHalfLineWidth.Set(LineWidth / windowsizey * 0.5f);
                    // take reset of device input assembler
                    Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
                    // Point list input; the shader pass applied below produces the visible line
                    // from these points.
                    Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                    // Binds the trail buffer to slot 0 with the geometry's own stride and a zero
                    // offset.
                    Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(TrailGeometry.VertexBuffer, TrailGeometry.VertexSize, 0));
                    // apply render shader
                    Renderer.SHP_RenderPoints2DT.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                    // draw points
                    Renderer.device.ImmediateContext.Draw(TrailGeometry.VertexCount, 0);

                    // White line

                    Renderer.SHP_SelectedIndex.Set(-1); Renderer.SHP_CurrentTime.Set(UnixTime); Renderer.SHP_TemporalFilterMode.Set(mode);
                    // Second trail pass: opaque white, drawn over the black one.
                    Renderer.SHP_A.Set(1); Renderer.SHP_R.Set(1); Renderer.SHP_G.Set(1); Renderer.SHP_B.Set(1);
                    // At 0.4 the white line is narrower than the 0.5 black line beneath it, so a
                    // black border shows on each side.
                    Renderer.SHP_XHalfLineWidth.Set(LineWidth / windowsizex * 0.4f); Renderer.SHP_YHalfLineWidth.Set(LineWidth / windowsizey * 0.4f);
                    // apply render shader
                    Renderer.SHP_RenderPoints2DT.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                    // draw points
                    Renderer.device.ImmediateContext.Draw(TrailGeometry.VertexCount, 0);
                    // Resets the filter mode so later draws that skip setting it do not inherit
                    // mode 1.
                    Renderer.SHP_TemporalFilterMode.Set(0f);
                }
                // CURRENT POSITION
                if (CurrentGeometry != null && App.GPS_DisplayModeCurrent + App.GPS_DisplayModeTrail > 0) { 
                // The current-position dot is drawn when either the current or the trail display
                // mode is on.
                Renderer.SHP_TemporalFilterMode.Set(0);
                // These passes use the system clock time computed above, not the caller's
                // UnixTime.
                Renderer.SHP_DisableMembership.Set(1f); Renderer.SHP_FilterVisibility.Set(0f); Renderer.SHP_DrawDepth.Set(0); Renderer.SHP_SelectedIndex.Set(-1); Renderer.SHP_CurrentTime.Set(time);
                // Black Dot Outer
                Renderer.SHP_A.Set(1); Renderer.SHP_R.Set(0); Renderer.SHP_G.Set(0); Renderer.SHP_B.Set(0);
                // Outer black dot at 1.3 times the base width, the widest of the three passes.
                Renderer.SHP_XHalfLineWidth.Set(LineWidth / windowsizex * 1.3f); Renderer.SHP_YHalfLineWidth.Set(LineWidth / windowsizey * 1.3f);
                // apply input layout and primitive toplogy that differ from draw type (points)
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(CurrentGeometry.VertexBuffer, CurrentGeometry.VertexSize, 0));
                // apply render shader
                Renderer.SHP_RenderPoints2DT.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                // draw points
                Renderer.device.ImmediateContext.Draw(CurrentGeometry.VertexCount, 0);

                // White Dot Inner

                Renderer.SHP_SelectedIndex.Set(-1); Renderer.SHP_CurrentTime.Set(time);
                // White dot at the full base width, drawn over the black one so a black ring stays
                // visible around it.
                Renderer.SHP_A.Set(1); Renderer.SHP_R.Set(1); Renderer.SHP_G.Set(1); Renderer.SHP_B.Set(1);
                // No scale factor here, so this pass uses the full base half-width.
                Renderer.SHP_XHalfLineWidth.Set(LineWidth / windowsizex); Renderer.SHP_YHalfLineWidth.Set(LineWidth / windowsizey);
                // apply input layout and primitive toplogy that differ from draw type (points)
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(CurrentGeometry.VertexBuffer, CurrentGeometry.VertexSize, 0));
                // apply render shader
                Renderer.SHP_RenderPoints2DT.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                // draw points
                Renderer.device.ImmediateContext.Draw(CurrentGeometry.VertexCount, 0);

                // Black Dot Inner

                Renderer.SHP_SelectedIndex.Set(-1); Renderer.SHP_CurrentTime.Set(time);
                // Final black centre at half the base width, giving a black, white and black
                // target.
                Renderer.SHP_A.Set(1); Renderer.SHP_R.Set(0); Renderer.SHP_G.Set(0); Renderer.SHP_B.Set(0);
                // The half-width passed here is 0.5 times the base value.
                Renderer.SHP_XHalfLineWidth.Set(LineWidth / windowsizex * 0.5f); Renderer.SHP_YHalfLineWidth.Set(LineWidth / windowsizey * 0.5f);
                // apply input layout and primitive toplogy that differ from draw type (points)
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(CurrentGeometry.VertexBuffer, CurrentGeometry.VertexSize, 0));
                // apply render shader
                Renderer.SHP_RenderPoints2DT.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                // draw points
                Renderer.device.ImmediateContext.Draw(CurrentGeometry.VertexCount, 0);
                }
                // SINGLE POINT - this is essentially a repeat of trail with draw function but additional visibility...
                if (TrailGeometry != null && App.GPS_DisplayModeSingle > 0)
                {
                    // Draws the trail geometry with the same three-dot layering as the current
                    // position, but with filter mode 0 and the caller's UnixTime.
                    Renderer.SHP_DisableMembership.Set(1f); Renderer.SHP_FilterVisibility.Set(0f); Renderer.SHP_DrawDepth.Set(0); Renderer.SHP_TemporalFilterMode.Set(0); Renderer.SHP_SelectedIndex.Set(-1); Renderer.SHP_CurrentTime.Set(UnixTime);
                    // Black Dot Outer
                    Renderer.SHP_A.Set(1); Renderer.SHP_R.Set(0); Renderer.SHP_G.Set(0); Renderer.SHP_B.Set(0);
                    // Outer black dot at 1.3 times the base width, as for the current position.
                    Renderer.SHP_XHalfLineWidth.Set(LineWidth / windowsizex * 1.3f); Renderer.SHP_YHalfLineWidth.Set(LineWidth / windowsizey * 1.3f);
                    // take reset of device input assembler
                    Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
                    Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                    Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(TrailGeometry.VertexBuffer, TrailGeometry.VertexSize, 0));
                    // apply render shader
                    Renderer.SHP_RenderPoints2DT.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                    // draw points
                    Renderer.device.ImmediateContext.Draw(TrailGeometry.VertexCount, 0);

                    // White Dot Inner

                    Renderer.SHP_SelectedIndex.Set(-1); Renderer.SHP_CurrentTime.Set(UnixTime);
                    // Inner white dot at the full base width, drawn over the outer black dot.
                    Renderer.SHP_A.Set(1); Renderer.SHP_R.Set(1); Renderer.SHP_G.Set(1); Renderer.SHP_B.Set(1);
                    Renderer.SHP_XHalfLineWidth.Set(LineWidth / windowsizex); Renderer.SHP_YHalfLineWidth.Set(LineWidth / windowsizey);
                    // take reset of device input assembler
                    Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
                    Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                    Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(TrailGeometry.VertexBuffer, TrailGeometry.VertexSize, 0));
                    // apply render shader
                    Renderer.SHP_RenderPoints2DT.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                    // draw points
                    Renderer.device.ImmediateContext.Draw(TrailGeometry.VertexCount, 0);

                    // Black Dot Inner

                    Renderer.SHP_SelectedIndex.Set(-1); Renderer.SHP_CurrentTime.Set(UnixTime);
                    Renderer.SHP_A.Set(1); Renderer.SHP_R.Set(0); Renderer.SHP_G.Set(0); Renderer.SHP_B.Set(0);
                    // Final black centre at half the base width, as in the current-position layer.
                    Renderer.SHP_XHalfLineWidth.Set(LineWidth / windowsizex * 0.5f); Renderer.SHP_YHalfLineWidth.Set(LineWidth / windowsizey * 0.5f);
                    // take reset of device input assembler
                    Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
                    Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                    Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(TrailGeometry.VertexBuffer, TrailGeometry.VertexSize, 0));
                    // apply render shader
                    Renderer.SHP_RenderPoints2DT.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                    // draw points
                    Renderer.device.ImmediateContext.Draw(TrailGeometry.VertexCount, 0);
                }
            }
        }
        /// <summary>
        /// Attaches the serial handler so received text reaches SerialBuffer; Run attaches it again
        /// each time it opens the port.
        /// </summary>
        public static void Initialize() {
            App.GPSPort.DataReceived += GPSPort_DataReceived;
        }
        /// <summary>
        /// Starts the polling thread once; a second call while Running is set does nothing.
        /// </summary>
        public static void Begin() {
            // Running is cleared only when Run leaves its loop, so Begin can start a new thread
            // after End has taken effect.
            if (Running) { return; }
            Running = true;
            // The wrapper is passed by ref to LaunchThread; its value is not read here.
            Wrapper<bool> launched = new Wrapper<bool>();
            // Each start gets a new log name stamped with UTC time to the second, so later
            // sessions append to separate files.
            LogFileName = "GNSS_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".txt";
            // Run executes on this new thread; the serial handler runs on the port's own thread,
            // which is why SerialBuffer is guarded by BufferLock.
            ThreadManager.LaunchThread(new ThreadStart(Run), ref launched, "Local GNSS", ThreadPriority.Normal);
        }
        /// <summary>
        /// Polling loop: every 500 ms it matches the port to the settings and to UserConnect, pulls
        /// complete sentences out of SerialBuffer, and, while connected, parses each one. It ends
        /// after End sets EndFlag, finishing its current pass and sleep first.
        /// </summary>
        public static void Run() {
            // Reused on each pass and cleared at the end, so sentences are handled once even when
            // UserConnect is false.
            List<string> messages = new List<string>();
            // EndFlag is read once per pass, so End can take up to one pass plus 500 ms to stop
            // the loop.
            while (!EndFlag) {
                // properly configure serial port data
                if (!App.GPSPort.PortName.SequenceEqual(App.GPS_COMPort) || App.GPSPort.BaudRate != App.GPS_BaudRate) { 
                    // A changed port name or baud rate closes the port; the open step below then
                    // reopens it with the new settings on this same pass when UserConnect is set.
                    try { App.GPSPort.Close(); }
                    catch {}
                }
                // An empty port name leaves the port closed even when the user asked to connect.
                if (UserConnect && !App.GPSPort.IsOpen && App.GPS_COMPort.Length > 0)
                {
                    try {                     
                        // Name and baud are assigned while the port is closed, then the handler is
                        // attached and the port opened.
                        App.GPSPort.PortName = App.GPS_COMPort;
                        App.GPSPort.BaudRate = App.GPS_BaudRate;
                        // Adds the handler each time the port is opened; the close branch below
                        // removes it once.
                        App.GPSPort.DataReceived += GPSPort_DataReceived;
                        App.GPSPort.Open();
                    } 
                    catch (Exception e) {
                        Program.Print(Color.Red, "GNSS", "Error opening serial port.");
                        Program.Print(Color.Red, "GNSS", e.Message);
                        Program.Print(Color.Red, "GNSS", e.StackTrace);
                    }
                }
                // Disconnect path: detach the handler first, then read out whatever is pending,
                // then close.
                if (!UserConnect && App.GPSPort.IsOpen)
                {
                    try {
                        // Detaching first stops further text from reaching SerialBuffer while the
                        // port is being closed.
                        App.GPSPort.DataReceived -= GPSPort_DataReceived;
                        // The text read here is discarded; it never reaches SerialBuffer.
                        App.GPSPort.ReadExisting();
                        App.GPSPort.Close();
                    }
                    catch (Exception e) {
                        Program.Print(Color.Red, "GNSS", "Error closing serial port.");
                        Program.Print(Color.Red, "GNSS", e.Message);
                        Program.Print(Color.Red, "GNSS", e.StackTrace);
                    }
                }
                // parse serial port data
                lock (BufferLock) {
                    // Works on a copy while holding BufferLock, so the handler cannot append
                    // between scanning the copy and rewriting the buffer.
                    string buffer = SerialBuffer.ToString();
                    // A sentence starts at '$'; any text before the first '$' is dropped when the
                    // buffer is rewritten below.
                    int startInd = buffer.IndexOf('$');
                    // Caps growth when no '$' has arrived: more than 500 characters with no
                    // sentence start are thrown away.
                    if (startInd == -1 && buffer.Length > 500) { SerialBuffer.Clear(); }
                    // With no '$' and 500 characters or fewer, the buffer is kept unchanged for
                    // the next pass.
                    if (startInd >= 0)
                    {
                        // The first '*' after the start marks the checksum; with none yet, the
                        // sentence is still incomplete.
                        int endInd = buffer.IndexOf('*', startInd);
                        while (endInd > -1)
                        {
                            // A sentence is taken up to two characters past '*', and at least
                            // three characters must follow '*'. Otherwise the sentence is
                            // incomplete, so the buffer is cut back to start at its '$' for the
                            // next pass.
                            if (endInd > buffer.Length - 4) { SerialBuffer.Clear(); SerialBuffer.Append(buffer.Substring(startInd)); break; }
                            // Length endInd - startInd + 3 spans from '$' to the two checksum
                            // characters, so "$AB*03" yields exactly "$AB*03".
                            messages.Add(buffer.Substring(startInd, endInd - startInd + 3));
                            // The next sentence is looked for after this one's '*'.
                            startInd = buffer.IndexOf('$', endInd);
                            // No further '$': the buffer is cut back to start at the last '*' in
                            // the copy.
                            if (startInd == -1) { SerialBuffer.Clear(); SerialBuffer.Append(buffer.Substring(buffer.LastIndexOf('*'))); break; }
                            endInd = buffer.IndexOf('*', startInd);
                        }
                        // Reached when a '$' has no '*' yet, including on the first search; the
                        // buffer is cut back so it starts at that '$'.
                        if (endInd == -1) { SerialBuffer.Clear(); SerialBuffer.Append(buffer.Substring(startInd)); }
                    }
                }
                // Sentences taken while disconnected are dropped without being parsed.
                if (UserConnect)
                {
                    // Sentences are parsed outside BufferLock, so the serial handler is not held
                    // up during parsing.
                    foreach (string message in messages)
                    {
                        // verify checksum of message
                        if (message.Length > 4)
                        {
                            // The last two characters are the checksum in hex; line terminators
                            // never reach here because the cut stops at the second character after
                            // '*'.
                            string cs_hex = message.Substring(message.Length - 2);
                            // If the hex cannot be parsed, int.MaxValue stays, which an XOR of
                            // characters cannot reach, so the sentence fails the check.
                            int cs = int.MaxValue;
                            // Only the inner conversion parses the hex; the outer call passes the
                            // int through unchanged.
                            try { cs = Convert.ToInt32(Convert.ToInt32(cs_hex, 16)); } catch { }
                            // Strips '$' at the front and '*hh' at the end; "$AB*03" gives "AB".
                            // Length above 4 guarantees at least one character is left.
                            string mstring = message.Substring(1, message.Length - 4);
                            // "AB" checks against 0x03, since 'A' (65) XOR 'B' (66) is 3.
                            if (VerifyChecksum(mstring, cs))
                            {
                                // parse message into GNSS object
                                string[] components = mstring.Split(",".ToCharArray());
                                // Any exception from a short field list or a bad number ends
                                // handling of this sentence only; the loop goes on with the next
                                // one.
                                try
                                {
                                    // QUERY THE TALKER ID TO DETERMINE WHICH CONSTELLATION 
                                    string TalkerID = components[0];
                                    // Field 0 is the talker and sentence type together, such as
                                    // GPRMC; any value not listed below is ignored.
                                    switch (TalkerID)
                                    {
                                        // RMC layout used here: 1 time, 2 status, 3 and 4 latitude
                                        // and hemisphere, 5 and 6 longitude and hemisphere, 7
                                        // speed, 8 course, 9 date.
                                        case "GPRMC":
                                        case "GNRMC":
                                            // Only status "A" is taken as valid data; any other
                                            // status clears the position fields.
                                            if (components[2] == "A") // if data is valid
                                            {
                                                // time
                                                DateTime time = DateTime.MinValue;
                                                // Date ddmmyy followed by time hhmmss with optional
                                                // fractional seconds, parsed as invariant culture.
                                                string stime = components[9] + components[1];
                                                // Exactly 12 characters means whole seconds.
                                                // "230394123519.5" (14) is padded to
                                                // "230394123519.500"; anything longer is cut to 16
                                                // characters, keeping three fraction digits.
                                                if (stime.Length == 12) { time = DateTime.ParseExact(stime, "ddMMyyHHmmss", CultureInfo.InvariantCulture); }
                                                else if (stime.Length > 12 && stime.Length <= 16) { time = DateTime.ParseExact(stime.PadRight(16, '0'), "ddMMyyHHmmss.fff", CultureInfo.InvariantCulture); }
                                                else if (stime.Length > 16) { time = DateTime.ParseExact(stime.Substring(0, 16), "ddMMyyHHmmss.fff", CultureInfo.InvariantCulture); }
                                                else { continue; } // if time not found, don't bother with rest of message

                                                // convert to decimal degrees
                                                int latsign = (components[4] == "N") ? (1) : (-1);
                                                // Latitude has two degree digits and longitude
                                                // three, with the rest in minutes divided by 60:
                                                // "4807.038" gives 48 + 7.038 / 60 = 48.1173, and
                                                // "01131.000" gives 11 + 31 / 60 = 11.5167. Any
                                                // hemisphere other than N or E makes the value
                                                // negative.
                                                int lonsign = (components[6] == "E") ? (1) : (-1);
                                                // latitude (stored as degrees because we need it that way to produce topological data)
                                                double lat = Convert.ToDouble(components[3].Substring(0, 2), CultureInfo.InvariantCulture) * latsign + Convert.ToDouble(components[3].Substring(2), CultureInfo.InvariantCulture) * latsign / 60;
                                                // longitude (stored as degrees because we need it that way to produce topological data)
                                                double lon = Convert.ToDouble(components[5].Substring(0, 3), CultureInfo.InvariantCulture) * lonsign + Convert.ToDouble(components[5].Substring(3), CultureInfo.InvariantCulture) * lonsign / 60;
                                                // speed (in m/s)
                                                double speed = Convert.ToDouble(components[7], CultureInfo.InvariantCulture)*0.514444;
                                                // bearing
                                                double bearing = 0;
                                                // An empty course field leaves the bearing at 0,
                                                // while an empty speed field throws and drops the
                                                // whole sentence.
                                                if (components[8].Length > 0) { bearing = Convert.ToDouble(components[8], CultureInfo.InvariantCulture); }

                                                // store data
                                                FixType = "OK";
                                                // The RMC fields are only stored here; the GGA
                                                // branch later hands them to UpdatePosition.
                                                FixTime = time;
                                                Latitude = lat;
                                                Longitude = lon;
                                                Speed = speed;
                                                Bearing = bearing;
                                            }
                                            else
                                            {
                                                // FixTime keeps its last valid value; only the
                                                // position, speed and bearing are cleared.
                                                FixType = "n/a";
                                                Latitude = Double.NegativeInfinity;
                                                Longitude = Double.NegativeInfinity;
                                                Speed = 0;
                                                Bearing = 0;
                                            }
                                            break;
                                        // GGA layout used here: 6 fix quality, 7 satellites in
                                        // use, 9 altitude, 10 its unit.
                                        case "GPGGA":
                                        case "GNGGA":
                                            // Has its own try, so an error here is printed without
                                            // the "Error parsing NMEA message" header and skips
                                            // only the rest of this branch.
                                            try
                                            {
                                                // store data if GPS is open - GPGGA used to trigger display update
                                                if (components[6] == "1" || components[6] == "2") // GPS or differential GPS fix
                                                {
                                                    // convert to SI units
                                                    int satellites = Convert.ToInt32(components[7]);
                                                    // Altitude is read with invariant culture, so a '.'
                                                    // decimal point is expected whatever the machine's
                                                    // locale.
                                                    double alt = Convert.ToDouble(components[9], CultureInfo.InvariantCulture);
                                                    // Any unit other than "M" is treated as feet and
                                                    // divided by 3.28084, and the unit is printed in
                                                    // red.
                                                    if (components[10] != "M") { alt = alt / 3.28084; Program.Print(Color.Red, "GNSS", "Invalid height unit: " + components[10]); } // convert from imperial to metric if necessary, should never have issue
                                                    // store positioning data if we have a valid fix
                                                    if (FixType == "OK") { Altitude = alt; Satellites = satellites; }
                                                    else { Altitude = Double.NegativeInfinity; Satellites = 0; }
                                                    // this part continually updates the nav position output
                                                    UpdatePosition(FixTime, Latitude, Longitude, Altitude, Bearing, Speed);
                                                }
                                                // and update display to signal end of new data
                                                // Signal constellation update
                                                if (CurrentConstellation != null && !CurrentConstellation.IsStale)
                                                {
                                                    // A GGA sentence closes a reporting cycle: the
                                                    // window is told once to refresh, then the set is
                                                    // marked stale so the next GSA or GSV sentence
                                                    // starts a new one.
                                                    Program.winMain.InvokeGNSSConstellationUpdate();
                                                    // A stale constellation is not signalled again, so
                                                    // later GGA sentences do nothing here until new GSA
                                                    // or GSV data arrives.
                                                    CurrentConstellation.IsStale = true;
                                                }
                                            }
                                            catch (Exception ex) { Program.Print(Color.Red, "GNSS", ex.Message); Program.Print(Color.Red, "GNSS", ex.StackTrace); }
                                            break;
                                        // GSA layout used here: 2 fix mode, 3 to 14 the IDs of
                                        // satellites in use (empty when unused), 15 PDOP, 16 HDOP,
                                        // 17 VDOP.
                                        case "GPGSA":
                                            // Fix modes 2 and 3 are taken; any other mode skips
                                            // the sentence.
                                            if (components[2] == "2" || components[2] == "3") // 2D or 3D fix
                                            {
                                                // Only the non-empty ID slots are collected, so the
                                                // list holds between 0 and 12 IDs.
                                                List<string> Tracking = new List<string>();
                                                // Fields 3 to 14 must all exist, even when empty, or
                                                // the index throws and the sentence is dropped.
                                                for (int i = 3; i <= 14; i++) { if (components[i].Length > 0) { Tracking.Add(components[i]); } }
                                                // All three precision values must parse; an empty
                                                // field throws and drops the sentence before any
                                                // tracking data is added.
                                                double pdop = Convert.ToDouble(components[15], CultureInfo.InvariantCulture);
                                                double hdop = Convert.ToDouble(components[16], CultureInfo.InvariantCulture);
                                                double vdop = Convert.ToDouble(components[17], CultureInfo.InvariantCulture);
                                                // store precision parameters
                                                if (HDOP == Double.NegativeInfinity) { HDOP = hdop; VDOP = vdop; PDOP = pdop; }
                                                // begin constellation if null or complete
                                                if (CurrentConstellation == null || CurrentConstellation.IsStale) { CurrentConstellation = new GNSSConstellation(); }
                                                // System 1 is the GPS set; GLGSA below passes 2 and
                                                // GAGSV passes 3 to AddViewData.
                                                CurrentConstellation.AddTrackingData(Tracking, 1);
                                            }
                                            break;
                                        case "GLGSA":
                                            if (components[2] == "2" || components[2] == "3")
                                            {
                                                List<string> Tracking = new List<string>();
                                                for (int i = 3; i <= 14; i++) { if (components[i].Length > 0) { Tracking.Add(components[i]); } }
                                                double pdop = Convert.ToDouble(components[15], CultureInfo.InvariantCulture);
                                                double hdop = Convert.ToDouble(components[16], CultureInfo.InvariantCulture);
                                                double vdop = Convert.ToDouble(components[17], CultureInfo.InvariantCulture);
                                                // store precision parameters
                                                if (HDOP == Double.NegativeInfinity) { HDOP = hdop; VDOP = vdop; PDOP = pdop; }
                                                // begin constellation if null or complete
                                                if (CurrentConstellation == null || CurrentConstellation.IsStale) { CurrentConstellation = new GNSSConstellation(); }
                                                CurrentConstellation.AddTrackingData(Tracking, 2);
                                            }
                                            break;
                                        // Combined sentence: the system number comes from field 18
                                        // when present, otherwise -1 is passed.
                                        case "GNGSA":
                                            if (components[2] == "2" || components[2] == "3")
                                            {
                                                List<string> Tracking = new List<string>();
                                                for (int i = 3; i <= 14; i++) { if (components[i].Length > 0) { Tracking.Add(components[i]); } }
                                                double pdop = Convert.ToDouble(components[15], CultureInfo.InvariantCulture);
                                                double hdop = Convert.ToDouble(components[16], CultureInfo.InvariantCulture);
                                                double vdop = Convert.ToDouble(components[17], CultureInfo.InvariantCulture);
                                                // -1 is what AddTrackingData receives when the
                                                // sentence has no system field.
                                                int system = -1;
                                                // At least 19 fields are needed, so the ID sits at
                                                // index 18.
                                                if (components.Length >= 19) { system = Convert.ToInt32(components[18]); }
                                                // store precision parameters
                                                if (HDOP == Double.NegativeInfinity) { HDOP = hdop; VDOP = vdop; PDOP = pdop; }
                                                // begin constellation if null or complete
                                                if (CurrentConstellation == null || CurrentConstellation.IsStale) { CurrentConstellation = new GNSSConstellation(); }
                                                // Same store-once precision rule as the GPGSA
                                                // branch: HDOP, VDOP and PDOP are set only while
                                                // HDOP is still NegativeInfinity, which nothing in
                                                // this class sets back.
                                                CurrentConstellation.AddTrackingData(Tracking, system);
                                            }
                                            break;
                                        // GSV layout: 1 number of sentences in the group, 2 this
                                        // sentence's number, then up to four blocks of ID,
                                        // elevation, azimuth and SNR starting at field 4.
                                        case "GPGSV":
                                            {
                                                // repeat for all GPS satellites
                                                int NumberOfMessages = Convert.ToInt32(components[1]);
                                                // Field 2, this sentence's number, is parsed but not
                                                // passed on; the total from field 1 goes to
                                                // AddViewData.
                                                int MessageNumber = Convert.ToInt32(components[2]);
                                                // Filled with at most four satellites, one per
                                                // block.
                                                List<GNSSSatellite> GPS = new List<GNSSSatellite>();
                                                // Block i covers fields 4 + 4i to 7 + 4i, so the
                                                // blocks start at fields 4, 8, 12 and 16.
                                                for (int i = 0; i < 4; i++)
                                                {
                                                    // A block is read only when its SNR field exists, so
                                                    // a partial block at the end is skipped.
                                                    if (components.Length > (7 + (i * 4)))
                                                    {
                                                        // An empty ID ends the scan; later blocks in this
                                                        // sentence are not read.
                                                        string ID = components[4 + (i * 4)];
                                                        if (ID.Length > 0)
                                                        {
                                                            // Satellites without elevation or azimuth are left
                                                            // out, since they cannot be placed.
                                                            if (components[5 + (i * 4)].Length != 0 && components[6 + (i * 4)].Length != 0)
                                                            {
                                                                // Note the field order: elevation comes before
                                                                // azimuth in the sentence, while the constructor
                                                                // takes azimuth first.
                                                                double el = Convert.ToDouble(components[5 + (i * 4)], CultureInfo.InvariantCulture);
                                                                double az = Convert.ToDouble(components[6 + (i * 4)], CultureInfo.InvariantCulture);
                                                                int sn = 0;
                                                                // An empty SNR field gives 0.
                                                                if (components[7 + (i * 4)].Length > 0) { sn = Convert.ToInt32(components[7 + (i * 4)]); }
                                                                GNSSSatellite gnss_sat = new GNSSSatellite(ID, az, el, sn);
                                                                GPS.Add(gnss_sat);
                                                            }
                                                        }
                                                        else { break; } // we're done here
                                                    }
                                                }
                                                // begin constellation if null or complete
                                                if (CurrentConstellation == null || CurrentConstellation.IsStale) { CurrentConstellation = new GNSSConstellation(); }
                                                // The view data is added even when the list is
                                                // empty, so the group count from field 1 still
                                                // reaches the constellation.
                                                CurrentConstellation.AddViewData(GPS, 1, NumberOfMessages);
                                            }
                                            break;
                                        // Same parsing as GPGSV, tagged with system 2.
                                        case "GLGSV":
                                            {
                                                // repeat for all GLONASS satellites
                                                int NumberOfMessages = Convert.ToInt32(components[1]);
                                                int MessageNumber = Convert.ToInt32(components[2]);
                                                List<GNSSSatellite> GNSS = new List<GNSSSatellite>();
                                                for (int i = 0; i < 4; i++)
                                                {
                                                    if (components.Length > (7 + (i * 4)))
                                                    {
                                                        string ID = components[4 + (i * 4)];
                                                        if (ID.Length > 0)
                                                        {
                                                            if (components[5 + (i * 4)].Length != 0 && components[6 + (i * 4)].Length != 0)
                                                            {
                                                                double el = Convert.ToDouble(components[5 + (i * 4)], CultureInfo.InvariantCulture);
                                                                double az = Convert.ToDouble(components[6 + (i * 4)], CultureInfo.InvariantCulture);
                                                                int sn = 0;
                                                                if (components[7 + (i * 4)].Length > 0) { sn = Convert.ToInt32(components[7 + (i * 4)]); }
                                                                GNSSSatellite gnss_sat = new GNSSSatellite(ID, az, el, sn);
                                                                GNSS.Add(gnss_sat);
                                                            }
                                                        }
                                                        else { break; } // we're done here
                                                    }
                                                }
                                                // begin constellation if null or complete
                                                if (CurrentConstellation == null || CurrentConstellation.IsStale) { CurrentConstellation = new GNSSConstellation(); }
                                                CurrentConstellation.AddViewData(GNSS, 2, NumberOfMessages);                                                
                                            }
                                            break;
                                        // Same parsing as GPGSV, tagged with system 3.
                                        case "GAGSV":
                                            {
                                                // repeat for all Galileo satellites
                                                int NumberOfMessages = Convert.ToInt32(components[1]);
                                                int MessageNumber = Convert.ToInt32(components[2]);
                                                List<GNSSSatellite> Galileo = new List<GNSSSatellite>();
                                                for (int i = 0; i < 4; i++)
                                                {
                                                    if (components.Length > (7 + (i * 4)))
                                                    {
                                                        string ID = components[4 + (i * 4)];
                                                        if (ID.Length > 0)
                                                        {
                                                            if (components[5 + (i * 4)].Length != 0 && components[6 + (i * 4)].Length != 0)
                                                            {
                                                                double el = Convert.ToDouble(components[5 + (i * 4)], CultureInfo.InvariantCulture);
                                                                double az = Convert.ToDouble(components[6 + (i * 4)], CultureInfo.InvariantCulture);
                                                                int sn = 0;
                                                                if (components[7 + (i * 4)].Length > 0) { sn = Convert.ToInt32(components[7 + (i * 4)]); }
                                                                GNSSSatellite gnss_sat = new GNSSSatellite(ID, az, el, sn);
                                                                Galileo.Add(gnss_sat);
                                                            }
                                                        }
                                                        else { break; } // we're done here
                                                    }
                                                }
                                                // begin constellation if null or complete
                                                if (CurrentConstellation == null || CurrentConstellation.IsStale) { CurrentConstellation = new GNSSConstellation(); }
                                                CurrentConstellation.AddViewData(Galileo, 3, NumberOfMessages);
                                            }
                                            break;
                                    }
                                } catch (Exception ex) {
                                    // Prints the raw sentence so a field layout that does not
                                    // match the parsing can be seen.
                                    Program.Print(Color.Red, "GNSS", "Error parsing NMEA message:");
                                    Program.Print(Color.Red, "GNSS", message);
                                    Program.Print(Color.Red, "GNSS", ex.Message);
                                    Program.Print(Color.Red, "GNSS", ex.StackTrace);
                                }
                            }
                            else
                            {
                                // Sentences whose checksum does not match are printed and not
                                // parsed.
                                Program.Print(Color.Red, "GNSS", "NMEA message failed checksum:");
                                Program.Print(Color.Red, "GNSS", message);
                            }
                        }
                    }
                }
                // Cleared every pass, including when UserConnect is false and the sentences were
                // not parsed.
                messages.Clear();
                // Sets the polling rate; data that arrives meanwhile waits in SerialBuffer.
                Thread.Sleep(500);
            }
            // Resetting the flag lets a later Begin start a loop that will not exit at once.
            EndFlag = false;
            Running = false;
        }
        /// <summary>
        /// Only asks the loop to stop; it returns before the thread has finished, and the port is
        /// left as it is.
        /// </summary>
        public static void End()
        {
            EndFlag = true;
        }
        /// <summary>
        /// Collects the GSA and GSV data of one cycle; a new one is made whenever it is null or
        /// stale.
        /// </summary>
        public static GNSSConstellation CurrentConstellation = null;
        /// <summary>
        /// "None" before any RMC sentence, "OK" after a valid one, "n/a" after an invalid one.
        /// </summary>
        public static string FixType = "None";
        public static DateTime FixTime = DateTime.MinValue;
        /// <summary>
        /// NegativeInfinity marks a coordinate that has not been received, or that an invalid RMC
        /// cleared.
        /// </summary>
        public static double Latitude = Double.NegativeInfinity;
        public static double Longitude = Double.NegativeInfinity;
        public static double Altitude = Double.NegativeInfinity;
        public static double Bearing = Double.NegativeInfinity;
        public static double Speed = Double.NegativeInfinity;
        /// <summary>
        /// -1 until the first GGA sentence with fix quality 1 or 2, then 0 while the last RMC was
        /// invalid.
        /// </summary>
        public static int Satellites = -1;
        /// <summary>
        /// Acts as the store-once marker: the precision values are written only while HDOP still
        /// holds NegativeInfinity.
        /// </summary>
        public static double HDOP = Double.NegativeInfinity;
        public static double VDOP = Double.NegativeInfinity;
        public static double PDOP = Double.NegativeInfinity;
        /// <summary>
        /// Ordered oldest first; UpdatePosition appends at the end and prunes from the front.
        /// </summary>
        public static List<LocalGNSSPosition> TrailData = new List<LocalGNSSPosition>(100000);
        /// <summary>
        /// Time of the newest trail point, compared with the trail interval in UpdatePosition.
        /// </summary>
        public static DateTime LastTrailPoint = DateTime.MinValue;
        /// <summary>
        /// Time of the last shared location, compared with a 60-second gap.
        /// </summary>
        public static DateTime LastALPACASReport = DateTime.MinValue;
        /// <summary>
        /// GPU copies of the trail and of the current point; replaced and disposed only under
        /// DrawLock.
        /// </summary>
        static GISGeometry4D TrailGeometry = null;
        static GISGeometry4D CurrentGeometry = null;
        /// <summary>
        /// Reference point for every time written to geometry or shared: seconds since 1970-01-01.
        /// </summary>
        static DateTime BaseTime = new DateTime(1970, 1, 1);
        /// <summary>
        /// Holds logged serial text until it passes 64000 bytes; its capacity of 75000 leaves room
        /// for one more read.
        /// </summary>
        static MemoryStream LogBuffer = new System.IO.MemoryStream(75000);
        /// <summary>
        /// Guards TrailGeometry and CurrentGeometry between UpdatePosition and Draw.
        /// </summary>
        static object DrawLock = new object();
        /// <summary>
        /// Set by Begin; until then no log file name exists.
        /// </summary>
        static string LogFileName = null;
        /// <summary>
        /// Set from outside to ask Run to open the port (true) or close it (false); Run acts on it
        /// on its next pass.
        /// </summary>
        public static bool UserConnect = false;
        /// <summary>
        /// Running and EndFlag pass start and stop between Begin, End and the polling thread.
        /// </summary>
        static bool Running = false;
        static bool EndFlag = false;
        /// <summary>
        /// Guards SerialBuffer between the serial handler and Run.
        /// </summary>
        static object BufferLock = new object();
        /// <summary>
        /// Raw received text that has not yet been cut into sentences; Run trims it on each pass.
        /// </summary>
        static StringBuilder SerialBuffer = new StringBuilder(10000);
        /// <summary>
        /// Runs on the serial port's event thread: reads what has arrived, appends it to
        /// SerialBuffer and, when logging is on, keeps a copy in LogBuffer and appends it to the
        /// log file in chunks.
        /// </summary>
        static void GPSPort_DataReceived(object sender, SerialDataReceivedEventArgs e) {
            // The whole handler, including the file write, runs under BufferLock, so Run waits
            // while a log chunk is written.
            lock (BufferLock) {
                string curr = null;
                // A failed read leaves curr null, and nothing is appended or logged for this
                // event.
                try { curr = App.GPSPort.ReadExisting(); }
                catch (Exception ex) {
                    Program.Print(Color.Red, "GNSS", "Error reading from serial port.");
                    Program.Print(Color.Red, "GNSS", ex.Message);
                    Program.Print(Color.Red, "GNSS", ex.StackTrace);
                }
                if (curr != null) {
                    SerialBuffer.Append(curr);
                    // ASCII encoding turns any character outside 7-bit ASCII into '?' in the log.
                    byte[] currb = Encoding.ASCII.GetBytes(curr);
                    // Only the logging is controlled by this setting; the text is added to
                    // SerialBuffer either way.
                    if (App.GPS_LogAllMessages > 0) {
                        LogBuffer.Write(currb, 0, currb.Length);
                        // Flushes once more than 64000 bytes are held, so each write to the file
                        // is at least that large.
                        if (LogBuffer.Position > 64000) {
                            // Opened in append mode, so each flush adds to the file for this
                            // session's LogFileName.
                            StreamWriter tempsw = new StreamWriter(ApplicationData.Folders["Navigation"] + LogFileName, true);
                            // Rewinds to the start so CopyTo writes the whole buffer rather than
                            // nothing.
                            LogBuffer.Position = 0;
                            LogBuffer.CopyTo(tempsw.BaseStream);
                            LogBuffer.Position = 0;
                            // Empties the buffer after copying; Position is already 0, so the next
                            // write starts at the front.
                            LogBuffer.SetLength(0);
                            tempsw.Close();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// NMEA checksum: the XOR of every character between '$' and '*', compared with the value
        /// parsed from the hex digits.
        /// </summary>
        private static bool VerifyChecksum(string Message, int Checksum)
        {
            // Message must be non-empty, since its first character seeds the XOR; the caller's
            // length check ensures this.
            char[] cmess = Message.ToCharArray();
            // Starting from the first character and XORing the rest gives the same result as
            // starting from 0.
            int computed = cmess[0];
            for (int i = 1; i < cmess.Length; i++) { computed ^= cmess[i]; }
            // A result of 0 from an unparsed hex field can never match, because that case sets
            // Checksum to int.MaxValue.
            return (computed == Checksum);
        }
    }
}
