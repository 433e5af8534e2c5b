/*
 * Turns NMEA sentences from a network gateway into the latest position, speed, course and heading,
 * and keeps a one-hour history of course by fix time. Begin starts a TCP reader and a UDP reader
 * that share one stop flag. Both feed raw text to Frame, which cuts out sentences for Parse to
 * check and apply to the Last fields. GetHeading reads that history under the same lock Parse uses
 * when adding to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GURU.Core.Threading;

namespace GURU.Core.Data.Georeference
{
    /// <summary>
    /// Network NMEA-0183 feed (GPS and compass of a mobile platform). Begin reads the gateway over
    /// TCP and listens for its datagrams on the same UDP port at once, so either kind of gateway
    /// works. RMC and VTG give position, speed (knots) and course over ground; HDT and HDG give the
    /// heading. The course is kept by fix time so GetHeading can georeference sweeps.
    /// </summary>
    public static class NMEA
    {
        /// <summary>
        /// Set to UTC now after every sentence that is recognised and parsed without error.
        /// </summary>
        public static DateTime LastData = DateTime.MinValue;
        public static double LastLatitude;
        public static double LastLongitude;
        public static double LastSpeed;
        public static double LastBearing;
        public static double LastHeading;

        /// <summary>
        /// Course over ground from RMC fixes in arrival order, keyed by the fix's UTC time; guarded
        /// by Lock.
        /// </summary>
        private static readonly List<KeyValuePair<DateTime, double>> Bearings = new List<KeyValuePair<DateTime, double>>();
        private static readonly object Lock = new object();
        private static Wrapper<bool> ThreadKill;
        private static UdpClient Udp;
        /// <summary>
        /// How far, in seconds, the fix nearest to the requested time may be before the fallback
        /// time is used instead.
        /// </summary>
        private const double NearSeconds = 10.0;

        public static void Begin(IPEndPoint source)
        {
            // Stops any earlier pair of readers first, so only one feed runs at a time.
            End();
            Wrapper<bool> kill = new Wrapper<bool>();
            ThreadKill = kill;
            ThreadManager.LaunchThread(() => RunTCP(source, kill), ref kill, "NMEA TCP");
            try
            {
                // Binding the same port number locally can fail, for example when it is already in
                // use; then only the TCP reader runs.
                Udp = new UdpClient(source.Port);
                // The timeout lets the UDP loop check its stop flag twice a second.
                Udp.Client.ReceiveTimeout = 500;
                UdpClient udp = Udp;
                ThreadManager.LaunchThread(() => RunUDP(source, udp, kill), ref kill, "NMEA UDP");
            }
            catch (SocketException e)
            {
                Print("UDP port " + source.Port + ": " + e.Message);
            }
        }

        public static void End()
        {
            if (ThreadKill != null)
                ThreadKill.Value = true;
            // Closing the socket makes a blocked Receive throw ObjectDisposedException, which ends
            // the UDP thread.
            if (Udp != null)
                Udp.Close();
            Udp = null;
        }

        /// <summary>
        /// Course over ground at time, from the fix nearest to it. When no fix lies within 10 s of
        /// time, the fix nearest to fallbackTime is used; with no fixes at all, LastBearing.
        /// </summary>
        public static double GetHeading(DateTime time, DateTime fallbackTime)
        {
            lock (Lock)
            {
                if (Bearings.Count == 0)
                    return LastBearing;
                int i = Nearest(time);
                // For example, with fixes at 12:00:00 and 12:00:30, a time of 12:00:50 and a
                // fallback of 12:00:05: the nearest fix to time is 20 s off, so the 12:00:00 fix
                // is used.
                if (Math.Abs((Bearings[i].Key - time).TotalSeconds) > NearSeconds)
                    i = Nearest(fallbackTime);
                return Bearings[i].Value;
            }
        }

        /// <summary>
        /// Linear scan; on a tie the earlier entry wins, because only a strictly smaller distance
        /// replaces best. Callers ensure the list is not empty.
        /// </summary>
        private static int Nearest(DateTime time)
        {
            int best = 0;
            for (int i = 1; i < Bearings.Count; i++)
            {
                if (Math.Abs((Bearings[i].Key - time).Ticks) < Math.Abs((Bearings[best].Key - time).Ticks))
                    best = i;
            }
            return best;
        }

        private static void RunTCP(IPEndPoint source, Wrapper<bool> kill)
        {
            while (!kill.Value)
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        client.Connect(source);
                        // With a 500 ms timeout, a quiet gateway makes Read throw (caught below),
                        // so the stop flag is checked regularly.
                        client.ReceiveTimeout = 500;
                        Print("connected to " + source);
                        NetworkStream stream = client.GetStream();
                        // Holds text across reads, because a sentence may be split over two reads.
                        StringBuilder buffer = new StringBuilder();
                        byte[] bytes = new byte[4096];
                        while (!kill.Value)
                        {
                            int n;
                            try { n = stream.Read(bytes, 0, bytes.Length); }
                            catch (System.IO.IOException) { continue; }
                            // Zero bytes means the gateway closed the connection; the outer loop
                            // reconnects after a pause.
                            if (n == 0)
                                break;
                            buffer.Append(Encoding.ASCII.GetString(bytes, 0, n));
                            Frame(buffer);
                        }
                    }
                }
                catch (SocketException e)
                {
                    Print(source + ": " + e.Message);
                }
                // Waits 2 s before reconnecting, in 100 ms steps so a stop is noticed quickly.
                for (int i = 0; i < 20 && !kill.Value; i++)
                    Thread.Sleep(100);
            }
        }

        private static void RunUDP(IPEndPoint source, UdpClient udp, Wrapper<bool> kill)
        {
            while (!kill.Value)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] datagram;
                try { datagram = udp.Receive(ref from); }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { return; }
                // Datagrams from any address other than the gateway's are ignored.
                if (!from.Address.Equals(source.Address))
                    continue;
                // Each datagram is framed on its own, so a sentence split across datagrams is
                // lost.
                Frame(new StringBuilder(Encoding.ASCII.GetString(datagram)));
            }
        }

        /// <summary>
        /// Takes every complete "$...*hh" sentence out of buffer and keeps the unfinished rest.
        /// </summary>
        private static void Frame(StringBuilder buffer)
        {
            string text = buffer.ToString();
            int start = text.IndexOf('$');
            // Everything before the first '$' is discarded; with no '$', the whole buffer is.
            int taken = start < 0 ? text.Length : start;
            while (start >= 0)
            {
                int star = text.IndexOf('*', start);
                // Two hex digits must follow '*'; otherwise the sentence is incomplete, and it and
                // everything after it stay in the buffer.
                if (star < 0 || star + 2 >= text.Length)
                    break;
                Parse(text.Substring(start + 1, star - start - 1), text.Substring(star + 1, 2));
                // For example, "x$GPVTG,...*hh\r\n$GPR" parses the VTG sentence and keeps
                // "\r\n$GPR" for the next read.
                taken = star + 3;
                start = text.IndexOf('$', taken);
            }
            buffer.Remove(0, Math.Min(taken, buffer.Length));
        }

        private static void Parse(string body, string checksum)
        {
            int cs;
            // Sentences shorter than six characters, or with a checksum that is not hexadecimal,
            // are dropped.
            if (body.Length < 6 || !int.TryParse(checksum, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out cs))
                return;
            int computed = 0;
            // The checksum is the XOR of every character between '$' and '*'; a mismatch drops the
            // sentence silently.
            foreach (char c in body) { computed ^= c; }
            if (computed != cs)
                return;

            string[] f = body.Split(',');
            try
            {
                // The first two characters are the talker ID, so "GPRMC" and "GNRMC" both select
                // RMC.
                switch (f[0].Substring(2))
                {
                    case "RMC":
                        // Only fixes marked valid ('A') are used.
                        if (f[2] != "A")
                            return;
                        // Pads the time to hhmmss.ff: "123519" becomes "123519.00", "123519.5"
                        // becomes "123519.50" and "123519.123" is cut to "123519.12". The ddmmyy
                        // date from f[9] goes in front.
                        string hms = (f[1].Contains('.') ? f[1] : f[1] + ".") + "00";
                        DateTime time = DateTime.ParseExact(f[9] + hms.Substring(0, 9), "ddMMyyHHmmss.ff", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                        LastLatitude = Degrees(f[3], 2, f[4] == "S");
                        LastLongitude = Degrees(f[5], 3, f[6] == "W");
                        LastSpeed = Number(f[7]);
                        // An empty course field leaves the last bearing and the history unchanged.
                        if (f[8].Length > 0)
                        {
                            LastBearing = Number(f[8]);
                            lock (Lock)
                            {
                                Bearings.Add(new KeyValuePair<DateTime, double>(time, LastBearing));
                                // Entries more than an hour older than the newest fix are pruned
                                // from the front.
                                while (Bearings.Count > 0 && (time - Bearings[0].Key).TotalHours > 1)
                                    Bearings.RemoveAt(0);
                            }
                        }
                        break;
                    case "VTG":
                        // f[1] is the true course and f[5] the speed in knots.
                        if (f[1].Length > 0)
                            LastBearing = Number(f[1]);
                        if (f[5].Length > 0)
                            LastSpeed = Number(f[5]);
                        break;
                    case "HDT":
                    case "HDG":
                        LastHeading = Number(f[1]);
                        break;
                    default:
                        return;
                }
                // Unknown sentence types return above and do not advance LastData.
                LastData = DateTime.UtcNow;
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentOutOfRangeException)
            {
                Print("bad sentence " + body + ": " + e.Message);
            }
        }

        private static double Degrees(string value, int degreeDigits, bool negative)
        {
            // Latitude arrives as ddmm.mmmm and longitude as dddmm.mmmm; for example, "4807.038"
            // with two degree digits gives 48 + 7.038/60 = 48.1173.
            double d = Number(value.Substring(0, degreeDigits)) + Number(value.Substring(degreeDigits)) / 60.0;
            return negative ? -d : d;
        }

        private static double Number(string value)
        {
            return double.Parse(value, CultureInfo.InvariantCulture);
        }

        private static void Print(string message)
        {
            if (Interface.Application != null)
                Interface.Application.Print("NMEA", message);
        }
    }
}
