/*
 * Reads the radar processor's time-series streams on one thread per endpoint and keeps a shared
 * status snapshot with packet and byte rates. Run connects and reconnects, Receive cuts the stream
 * into length-prefixed frames, and Decode updates Status under Lock or forwards bursts and solar
 * observations to the application. Running and Connected count threads and live connections across
 * all endpoints, and GetRPGStatus reads the status under the same lock.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GURU.Core.IO;
using GURU.Core.Threading;

namespace GURU.Core.Data.IQ
{
    /// <summary>
    /// Client of the radar processor's time-series streams. Each stream is a TCP sequence of frames:
    /// uint32 length (bytes after this field), byte type, payload; numbers in the byte order of the
    /// TimeSeriesFormat. Type 1 status: double time (Unix s), float azimuth, float elevation,
    /// int scan, int PRF mode, double range (m), float Nyquist (m/s), double PRT1, double PRT2 (s),
    /// float gate size (m), int gates, float pulse width (µs), float frequency 0 and 1 (Hz),
    /// double latitude, longitude, altitude MSL (m), string pulse sequence (BinaryWriter string).
    /// Type 2 burst: byte frequency, float samples to the end. Type 3 solar observation: double
    /// time (Unix s), byte frequency, float azimuth, float value.
    /// </summary>
    public static class RPG
    {
        /// <summary>
        /// When false, solar observations still update the last packet time but are not passed to
        /// the application.
        /// </summary>
        public static bool RPG_solar_observation = false;

        private static readonly object Lock = new object();
        private static RPGStatus Status = new RPGStatus();
        private static Wrapper<bool> ThreadKill;
        /// <summary>
        /// Number of Run threads that have not finished; changed only with Interlocked.
        /// </summary>
        private static int Running;
        /// <summary>
        /// Open connections over all endpoints; Status.TCP_connected is true while this count is
        /// above zero.
        /// </summary>
        private static int Connected;
        /// <summary>
        /// Packets and Bytes accumulate since RateStart and are reset by Roll.
        /// </summary>
        private static int Packets;
        private static long Bytes;
        private static DateTime RateStart = DateTime.UtcNow;

        public static void BeginDual(IPEndPoint[] endpoints, TimeSeriesFormat format)
        {
            End();
            Wrapper<bool> kill = new Wrapper<bool>();
            ThreadKill = kill;
            foreach (IPEndPoint endpoint in endpoints)
            {
                // Counted before the thread starts, so GetRPGThreadStatus is true at once; the
                // finally in Run balances it.
                Interlocked.Increment(ref Running);
                ThreadManager.LaunchThread(() => Run(endpoint, format, kill), ref kill, "RPG " + endpoint.Port);
            }
        }

        public static void End()
        {
            // Only raises the shared flag; each thread notices it at its next read timeout or
            // during its reconnect wait.
            if (ThreadKill != null)
                ThreadKill.Value = true;
        }

        public static bool GetRPGThreadStatus()
        {
            return Running > 0;
        }

        public static RPGStatus GetRPGStatus()
        {
            lock (Lock)
            {
                // Rolling here lets the rates fall to zero when frames stop; for example, no
                // frames for 3 s gives 0 packets/s.
                Roll();
                return Status.Copy();
            }
        }

        private static void Roll()
        {
            double seconds = (DateTime.UtcNow - RateStart).TotalSeconds;
            // Rates are only recomputed over windows of at least a second; for example, 50 frames
            // and 200000 bytes over 2 s give 25 packets/s and 100000 bytes/s.
            if (seconds < 1.0)
                return;
            Status.PacketRate = Packets / seconds;
            Status.Bitrate = (long)(Bytes / seconds);
            Packets = 0;
            Bytes = 0;
            RateStart = DateTime.UtcNow;
        }

        private static void Run(IPEndPoint endpoint, TimeSeriesFormat format, Wrapper<bool> kill)
        {
            try
            {
                while (!kill.Value)
                {
                    try
                    {
                        using (TcpClient client = new TcpClient())
                        {
                            client.Connect(endpoint);
                            client.ReceiveTimeout = 500;
                            // Marked connected only after Connect succeeds; the finally undoes it
                            // however Receive ends.
                            SetConnected(1);
                            try
                            {
                                Receive(client.GetStream(), format, kill);
                            }
                            finally
                            {
                                SetConnected(-1);
                            }
                        }
                    }
                    catch (Exception e) when (e is SocketException || e is IOException)
                    {
                        Print(endpoint + ": " + e.Message);
                    }
                    // Waits 1 s between connection attempts, in 100 ms steps so a stop is noticed
                    // quickly.
                    for (int i = 0; i < 10 && !kill.Value; i++)
                        Thread.Sleep(100);
                }
            }
            finally
            {
                // Decremented however the thread ends, including on an exception not caught above.
                Interlocked.Decrement(ref Running);
            }
        }

        private static void SetConnected(int change)
        {
            bool connected;
            lock (Lock)
            {
                // The application is told only when the overall state flips, and the call is made
                // outside the lock.
                Connected += change;
                connected = Connected > 0;
                if (connected == Status.TCP_connected)
                    return;
                Status.TCP_connected = connected;
            }
            if (Interface.Application != null)
                Interface.Application.RPG_UpdateStatus(connected);
        }

        private static void Receive(NetworkStream stream, TimeSeriesFormat format, Wrapper<bool> kill)
        {
            byte[] header = new byte[4];
            while (!kill.Value)
            {
                int n;
                // Only the first length byte tolerates the timeout, so an idle stream comes back
                // here every 500 ms to check the stop flag.
                try { n = stream.Read(header, 0, 1); }
                catch (IOException e) when (e.InnerException is SocketException se && se.SocketErrorCode == SocketError.TimedOut) { continue; }
                // Zero bytes means the processor closed the stream; Run then reconnects.
                if (n == 0)
                    return;
                // Once a frame has started, the rest of the header and the body are read in full.
                // A timeout or close here throws out to Run, which reconnects.
                stream.ReadExactly(header, 1, 3);
                uint length = Reader(new MemoryStream(header), format).ReadUInt32();
                byte[] frame = new byte[length];
                stream.ReadExactly(frame, 0, frame.Length);
                Decode(frame, format);
            }
        }

        private static BinaryReader Reader(Stream stream, TimeSeriesFormat format)
        {
            // IQ-format frames are read with BinaryReaderBE; any other format uses BinaryReader,
            // which reads little-endian.
            return format == TimeSeriesFormat.IQ ? new BinaryReaderBE(stream) : new BinaryReader(stream);
        }

        private static void Decode(byte[] frame, TimeSeriesFormat format)
        {
            BinaryReader r = Reader(new MemoryStream(frame), format);
            byte type = r.ReadByte();
            lock (Lock)
            {
                Packets++;
                // The byte count includes the 4-byte length field.
                Bytes += frame.Length + 4;
                Roll();
            }
            GURUApplication app = Interface.Application;
            switch (type)
            {
                case 1:
                    DateTime time = DateTime.UnixEpoch.AddSeconds(r.ReadDouble());
                    lock (Lock)
                    {
                        Status.LastPacketTime = time;
                        Status.LastStatusTime = time.ToString("yyyy-MM-ddTHH:mm:ss");
                        Status.LastAzimuth = r.ReadSingle();
                        Status.LastElevation = r.ReadSingle();
                        Status.LastScan = r.ReadInt32();
                        Status.LastPRFMode = r.ReadInt32();
                        Status.LastRange = r.ReadDouble();
                        Status.LastNyquist = r.ReadSingle();
                        Status.LastPRT1 = r.ReadDouble();
                        Status.LastPRT2 = r.ReadDouble();
                        Status.LastGateSize = r.ReadSingle();
                        Status.LastNGates = r.ReadInt32();
                        Status.LastPulseWidth = r.ReadSingle();
                        Status.LastFrequencyGHz_0 = r.ReadSingle();
                        Status.LastFrequencyGHz_1 = r.ReadSingle();
                        Status.LastLatitude = r.ReadDouble();
                        Status.LastLongitude = r.ReadDouble();
                        Status.LastAltitudeMSL = r.ReadDouble();
                        Status.Pulse_Sequence = r.ReadString();
                    }
                    break;
                case 2:
                    byte frequency = r.ReadByte();
                    // Samples fill the frame after the type and frequency bytes; for example, a
                    // 4002-byte frame holds (4002 − 2) / 4 = 1000 floats.
                    float[] burst = new float[(frame.Length - 2) / 4];
                    for (int i = 0; i < burst.Length; i++)
                        burst[i] = r.ReadSingle();
                    if (app != null)
                        app.RPG_BurstSent(frequency, burst);
                    break;
                case 3:
                    DateTime observed = DateTime.UnixEpoch.AddSeconds(r.ReadDouble());
                    byte band = r.ReadByte();
                    float azimuth = r.ReadSingle();
                    float value = r.ReadSingle();
                    lock (Lock)
                    {
                        Status.LastPacketTime = observed;
                    }
                    if (RPG_solar_observation && app != null)
                        app.RPG_SolarObservation(observed, band, azimuth, value);
                    break;
                default:
                    // Unknown frame types are logged and skipped; their bytes were already
                    // consumed with the frame.
                    Print("unknown frame type " + type);
                    break;
            }
        }

        private static void Print(string message)
        {
            if (Interface.Application != null)
                Interface.Application.Print("RPG", message);
        }
    }
}
