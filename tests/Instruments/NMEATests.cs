/*
 * Exercises the NMEA reader through real loopback sockets. A TCP listener plays a gateway that
 * sends RMC and HDT sentences. A closed port shows that a refused connection is reported to the
 * host while datagrams sent to that port still reach the reader, which drops one with a bad
 * checksum. NMEA keeps its latest values in static state, shared with other tests in the same
 * collection.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GURU.Core.Data.Georeference;
using Xunit;

namespace GURU2.Tests.Instruments
{
    [Collection("Interface")]
    public class NMEATests
    {
        static string Sentence(string body)
        {
            // The checksum is the XOR of every character between $ and *, written as two hex
            // digits.
            int cs = 0;
            foreach (char c in body) cs ^= c;
            return "$" + body + "*" + cs.ToString("X2") + "\r\n";
        }

        [Fact]
        public void HeadingComesFromSentencesSentOverLoopback()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // Begin connects out to the listener, so the accept below returns once the reader
                // has dialed in.
                NMEA.Begin((IPEndPoint)listener.LocalEndpoint);
                using TcpClient gateway = listener.AcceptTcpClient();
                string feed = Sentence("GPRMC,120000,A,3513.500,N,09726.250,W,10.0,045.0,150526,,")
                    + Sentence("GPRMC,120100,A,3513.600,N,09726.300,W,12.0,090.0,150526,,")
                    + Sentence("HEHDT,93.5,T");
                byte[] bytes = Encoding.ASCII.GetBytes(feed);
                // Split mid-sentence so the feed's framing must join the halves.
                gateway.GetStream().Write(bytes, 0, 30);
                Thread.Sleep(100);
                gateway.GetStream().Write(bytes, 30, bytes.Length - 30);

                // The wait is on the HDT heading, the last sentence sent, before the RMC values
                // are read.
                Assert.True(SpinWait.SpinUntil(() => NMEA.LastHeading == 93.5, 3000));
                Assert.Equal(90.0, NMEA.LastBearing);
                Assert.Equal(12.0, NMEA.LastSpeed);
                // 3513.600 is degrees and minutes: 35 + 13.6 / 60 = 35.226667; W makes 97 + 26.3 /
                // 60 negative.
                Assert.Equal(35.226667, NMEA.LastLatitude, 5);
                Assert.Equal(-97.438333, NMEA.LastLongitude, 5);
                Assert.True((DateTime.UtcNow - NMEA.LastData).TotalSeconds < 2);
                DateTime first = new DateTime(2026, 5, 15, 12, 0, 0, DateTimeKind.Utc);
                // first is the time of the first RMC fix. Five seconds after it the test expects
                // that fix's course 45, 58 seconds after it the second fix's 90, and two hours
                // after it 45 again.
                Assert.Equal(45.0, NMEA.GetHeading(first.AddSeconds(5), first));
                Assert.Equal(90.0, NMEA.GetHeading(first.AddSeconds(58), first));
                Assert.Equal(45.0, NMEA.GetHeading(first.AddHours(2), first));
            }
            finally
            {
                NMEA.End();
                listener.Stop();
            }
        }

        [Fact]
        public void BadChecksumIsIgnoredAndARefusingHostIsReported()
        {
            HostRecorder host = HostRecorder.Install();
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            // Stopping a listener after taking its port leaves a loopback endpoint that refuses
            // connections.
            IPEndPoint refusing = (IPEndPoint)closed.LocalEndpoint;
            closed.Stop();
            try
            {
                NMEA.Begin(refusing);
                Assert.True(SpinWait.SpinUntil(() => host.Calls.Any(c => c.Name == "Print" && ((string)c.Args[1]).Contains(refusing.ToString())), 3000));

                double before = NMEA.LastHeading;
                string good = Sentence("HEHDT,271.0,T");
                // The body of the good sentence with its checksum of another body.
                string bad = "$HEHDT,271.0,T" + Sentence("HEHDT,272.0,T").Substring(14);
                using UdpClient sender = new UdpClient();
                byte[] datagram = Encoding.ASCII.GetBytes(bad);
                sender.Send(datagram, datagram.Length, refusing);
                Thread.Sleep(300);
                Assert.Equal(before, NMEA.LastHeading);

                datagram = Encoding.ASCII.GetBytes(good);
                sender.Send(datagram, datagram.Length, refusing);
                Assert.True(SpinWait.SpinUntil(() => NMEA.LastHeading == 271.0, 3000));
            }
            finally
            {
                NMEA.End();
            }
        }
    }
}
