/*
 * Drives the RPG receiver over loopback TCP. The test plays both remote ends and sends
 * length-prefixed burst, status and solar frames on the deployment connection. It then checks the
 * hooks HostRecorder saw and the status snapshot RPG keeps; a second test points it at a refusing
 * port. RPG state and the solar flag are static, so each test ends the receiver in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GURU.Core.Data.IQ;
using GURU.Core.IO;
using Xunit;

namespace GURU2.Tests.Instruments
{
    [Collection("Interface")]
    public class RPGTests
    {
        static void SendFrame(Stream stream, BinaryWriter writer, MemoryStream frame)
        {
            // Each frame is its byte length as a uint followed by the frame bytes, flushed so the
            // whole frame is sent.
            writer.Write((uint)frame.Length);
            writer.Write(frame.ToArray());
            writer.Flush();
        }

        [Fact]
        public void BurstStatusAndSolarObservationArriveFromALoopbackSender()
        {
            HostRecorder host = HostRecorder.Install();
            TcpListener deployment = new TcpListener(IPAddress.Loopback, 0);
            TcpListener tracking = new TcpListener(IPAddress.Loopback, 0);
            deployment.Start();
            tracking.Start();
            try
            {
                RPG.RPG_solar_observation = true;
                // BeginDual dials both endpoints. Only the deployment connection carries frames;
                // the tracking one stays idle.
                RPG.BeginDual(new[] { (IPEndPoint)deployment.LocalEndpoint, (IPEndPoint)tracking.LocalEndpoint }, TimeSeriesFormat.IQ);
                using TcpClient sender = deployment.AcceptTcpClient();
                using TcpClient idle = tracking.AcceptTcpClient();
                Assert.True(RPG.GetRPGThreadStatus());
                BinaryWriterBE writer = new BinaryWriterBE(sender.GetStream());

                MemoryStream burst = new MemoryStream();
                BinaryWriterBE b = new BinaryWriterBE(burst);
                // Burst frame: leading byte 2, then a byte and three floats that arrive as
                // RPG_BurstSent's two arguments.
                b.Write((byte)2); b.Write((byte)1); b.Write(0.5f); b.Write(-0.25f); b.Write(1.0f);
                SendFrame(sender.GetStream(), writer, burst);

                MemoryStream status = new MemoryStream();
                BinaryWriterBE s = new BinaryWriterBE(status);
                // Status frame, leading byte 1. The test reads back the float after the time as
                // LastAzimuth, 800 as LastNGates, the second large float as LastFrequencyGHz_1 and
                // the closing string as Pulse_Sequence.
                s.Write((byte)1); s.Write(1778846400.0); s.Write(123.5f); s.Write(0.5f); s.Write(2); s.Write(1);
                s.Write(60000.0); s.Write(16.0f); s.Write(0.001); s.Write(0.0008); s.Write(75.0f); s.Write(800);
                s.Write(0.5f); s.Write(9.41e9f); s.Write(9.43e9f); s.Write(35.2); s.Write(-97.4); s.Write(360.0); s.Write("PPP");
                SendFrame(sender.GetStream(), writer, status);

                MemoryStream solar = new MemoryStream();
                BinaryWriterBE o = new BinaryWriterBE(solar);
                // Solar frame: leading byte 3, with a time one second after the status time. Its
                // first float comes back as the hook's third argument.
                o.Write((byte)3); o.Write(1778846401.0); o.Write((byte)0); o.Write(250.0f); o.Write(-80.5f);
                SendFrame(sender.GetStream(), writer, solar);

                // The solar frame is sent last, so the wait is on its hook before the burst and
                // status hooks are looked up.
                Assert.True(SpinWait.SpinUntil(() => host.Calls.Any(c => c.Name == "RPG_SolarObservation"), 3000));
                var sent = host.Calls.First(c => c.Name == "RPG_BurstSent");
                Assert.Equal((byte)1, sent.Args[0]);
                Assert.Equal(new[] { 0.5f, -0.25f, 1.0f }, (float[])sent.Args[1]);
                var observed = host.Calls.First(c => c.Name == "RPG_SolarObservation");
                Assert.Equal(new DateTime(2026, 5, 15, 12, 0, 1, DateTimeKind.Utc), observed.Args[0]);
                Assert.Equal(250.0f, observed.Args[2]);
                Assert.Contains(host.Calls, c => c.Name == "RPG_UpdateStatus" && (bool)c.Args[0]);

                RPGStatus st = RPG.GetRPGStatus();
                Assert.True(st.TCP_connected);
                Assert.Equal(123.5f, st.LastAzimuth);
                Assert.Equal(800, st.LastNGates);
                Assert.Equal(9.43e9f, st.LastFrequencyGHz_1);
                Assert.Equal("PPP", st.Pulse_Sequence);
                Assert.Equal("2026-05-15T12:00:00", st.LastStatusTime);
            }
            finally
            {
                RPG.End();
                RPG.RPG_solar_observation = false;
                deployment.Stop();
                tracking.Stop();
            }
            // After End, the receiver thread must stop within three seconds.
            Assert.True(SpinWait.SpinUntil(() => !RPG.GetRPGThreadStatus(), 3000));
        }

        [Fact]
        public void RefusingHostIsReportedAndStatusStaysDisconnected()
        {
            HostRecorder host = HostRecorder.Install();
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            IPEndPoint refusing = (IPEndPoint)closed.LocalEndpoint;
            closed.Stop();
            try
            {
                RPG.BeginDual(new[] { refusing }, TimeSeriesFormat.deployment);
                Assert.True(SpinWait.SpinUntil(() => host.Calls.Any(c => c.Name == "Print" && ((string)c.Args[1]).Contains(refusing.ToString())), 3000));
                // With no connection no status frame arrives, so no RPG_UpdateStatus hook is
                // expected.
                Assert.False(RPG.GetRPGStatus().TCP_connected);
                Assert.DoesNotContain(host.Calls, c => c.Name == "RPG_UpdateStatus");
            }
            finally
            {
                RPG.End();
            }
        }
    }
}
