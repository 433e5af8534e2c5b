using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using GURU.Core;
using GURU.Core.ALPACAS;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GURU2.Tests.ALPACAS
{
    /// <summary>
    /// The static Client against the stand-in server started on 127.0.0.1 and a free port. The
    /// other side of a conversation is a raw socket speaking the same frames, or the Client signed
    /// in as the second user.
    /// </summary>
    [Collection("Interface")]
    public class ClientTests : IDisposable
    {
        private const string Users = @"{
  ""Users"": [ { ""ID"": 1, ""Name"": ""alice"", ""Password"": ""a-pw"", ""Short"": ""A"", ""Chat"": true, ""Track"": true },
             { ""ID"": 2, ""Name"": ""bob"", ""Password"": ""b-pw"", ""Chat"": true, ""Track"": false } ],
  ""ChatGroups"": [ { ""ID"": 10, ""Name"": ""ops-all"", ""Members"": [ 1, 2 ] } ],
  ""TrackingGroups"": [ { ""ID"": 20, ""Name"": ""vehicles"", ""Members"": [ 1 ], ""FG"": [ 255, 30, 144, 255 ], ""MarkerSize"": 12 } ]
}";

        private readonly string Folder = Path.Combine(Path.GetTempPath(), "alpacas-" + Guid.NewGuid().ToString("N"));
        private readonly string Config;
        private readonly ALPACASServer.Server Server;
        private readonly HostStub Host = new HostStub();

        public ClientTests()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "users.json"), Users);
            Server = new ALPACASServer.Server(Path.Combine(Folder, "users.json"));
            int port = Server.Start(0);
            Config = Path.Combine(Folder, "ALPACAS.cfg");
            File.WriteAllText(Config, "server=127.0.0.1\nport=" + port + "\n");
            Interface.Initialize(Host);
            Client.Initialize(Config, m => { });
            Client.ChatMessageSeqn = Client.ACKRequestSeqn = Client.ACKResponseSeqn = 0;
        }

        public void Dispose()
        {
            Client.Authenticated = false;
            Server.Stop();
            Directory.Delete(Folder, true);
        }

        [Fact]
        public void SignInRefusesAWrongPasswordAndAcceptsTheRightOne()
        {
            Assert.Equal("Wrong username or password.", Client.Authenticate("alice", "nope", 0));
            Assert.False(Client.Authenticated);

            Assert.Null(Client.Authenticate("alice", "a-pw", 1));
            Assert.True(Client.Authenticated);
            Assert.True(Client.CanTrack);
            Assert.Equal(1, Client.UserID);
            Assert.Equal(new List<string> { "ops-all" }, Client.ChatGroupNames);
            Assert.Equal(new List<long> { 10 }, Client.ChatGroupIDs);
            Assert.Equal(1, Host.AuthChanges);
            Assert.Contains("token=", File.ReadAllText(Config));

            // The remembered sign-in is resumed by the next start, but only once the starting
            // thread is done (the program creates its chat window after Initialize).
            Client.Authenticated = false;
            SynchronizationContext saved = SynchronizationContext.Current;
            HeldContext startup = new HeldContext();
            SynchronizationContext.SetSynchronizationContext(startup);
            try { Client.Initialize(Config, m => { }); }
            finally { SynchronizationContext.SetSynchronizationContext(saved); }
            Assert.True(Client.RememberMe);
            Thread.Sleep(200);
            Assert.Equal(1, Host.AuthChanges);
            startup.RunPosted();
            Assert.True(Wait(() => Client.Authenticated));
            Assert.Equal("alice", Client.Username);
        }

        [Fact]
        public void SignInWithoutAServerInTheConfigurationSaysSo()
        {
            File.WriteAllText(Config, "username=alice\n");
            Client.Initialize(Config, m => { });
            Assert.Equal("alice", Client.Username);
            Assert.StartsWith("No ALPACAS server is set", Client.Authenticate("alice", "a-pw", 0));
        }

        [Fact]
        public void ChatFromAnotherUserArrivesAndIsAcknowledged()
        {
            Assert.Null(Client.Authenticate("alice", "a-pw", 0));
            using RawClient bob = new RawClient(Server.Port, "bob", "b-pw");
            long id = bob.Ask(new JObject { ["op"] = "chat", ["group"] = 10, ["text"] = "on station", ["ack"] = true }).Value<long>("ID");

            Assert.True(Wait(() => Host.Messages.Any(m => m.ID == id)));
            ChatMessage received = Host.Messages.First(m => m.ID == id);
            Assert.Equal("bob", received.SenderName);
            Assert.Equal(10, received.RecipientID);
            Assert.Equal("on station", received.Content);
            ACKRequest request = Assert.Single(received.ACKRequests);
            Assert.Equal(1, request.RecipientID);

            Client.SendACK(request.ID);
            JObject poll = bob.Ask(new JObject { ["op"] = "poll", ["chat"] = 0, ["ackreq"] = 0, ["ackresp"] = 0 });
            Assert.Equal(request.ID, (long)poll["Responses"][0]["RequestID"]);

            // A deployment shared by this client reaches bob as the system message the chat view parses.
            Client.ShareMesonetDeployment(10, "Meso 1|east", 35.5, -97.25);
            poll = bob.Ask(new JObject { ["op"] = "poll", ["chat"] = id, ["ackreq"] = 0, ["ackresp"] = 0 });
            string content = (string)poll["Messages"][0]["Content"];
            Assert.Equal(0, content[0]);
            Assert.Equal((int)ALPACASMetadata.DeployMesonet, content[1]);
            string[] parts = content.Substring(2).Split("|".ToCharArray(), 3);
            Assert.Equal(35.5, double.Parse(parts[0], CultureInfo.InvariantCulture));
            Assert.Equal(-97.25, double.Parse(parts[1], CultureInfo.InvariantCulture));
            Assert.Equal("Meso 1|east", parts[2]);

            Assert.Throws<InvalidOperationException>(() => Client.SendACK(request.ID + 100));
        }

        [Fact]
        public void SharedDeploymentAndAnnotationReachTheOtherUserThroughTheHooks()
        {
            Assert.Null(Client.Authenticate("alice", "a-pw", 0));
            byte[] layout = Encoding.ASCII.GetBytes("radar|DOW7|35.1|-97.4\n");
            string md5 = Convert.ToHexStringLower(MD5.HashData(layout));
            Client.ShareDeployment(10, "Layout A", layout, md5);
            Client.ShareAnnotation(10, "Hail core", new byte[] { 1, 2, 3, 250 });
            Assert.Throws<InvalidOperationException>(() => Client.ShareDeployment(10, "Bad", layout, "0"));
            Client.SignOut();
            Assert.False(Client.Authenticated);

            Client.ChatMessageSeqn = 0;
            Assert.Null(Client.Authenticate("bob", "b-pw", 0));
            Assert.True(Wait(() => Host.Messages.Count(m => m.SenderName == "alice") == 2));
            ChatMessage depl = Host.Messages.First(m => m.Content[1] == (char)ALPACASMetadata.NewDeploymentLayer);
            ChatMessage anno = Host.Messages.First(m => m.Content[1] == (char)ALPACASMetadata.NewAnnotation);
            string[] deplParams = depl.Content.Substring(2).Split("|".ToCharArray(), 2);
            string[] annoParams = anno.Content.Substring(2).Split("|".ToCharArray(), 2);
            Assert.Equal("Layout A", deplParams[1]);
            Assert.Equal("Hail core", annoParams[1]);

            Client.RetrieveDeployment(long.Parse(deplParams[0]), deplParams[1]);
            Assert.Equal((long.Parse(deplParams[0]), "Layout A", "radar|DOW7|35.1|-97.4\n"), Host.Layout);
            Client.RetrieveAnnotation(long.Parse(annoParams[0]));
            Assert.Equal(new byte[] { 1, 2, 3, 250 }, Host.Annotation);

            Assert.Throws<InvalidOperationException>(() => Client.RetrieveAnnotation(999));

            // A layout written with Windows line ends reads whole, as the program reads what it receives.
            byte[] crlf = Encoding.ASCII.GetBytes("RADAR,1,DOW7,35.1,-97.4,90,0\r\nPOD,2,P1,35.2,-97.3\r\n");
            Client.ShareDeployment(10, "Layout B", crlf, Convert.ToHexStringLower(MD5.HashData(crlf)));
            Assert.True(Wait(() => { lock (Host.Messages) return Host.Messages.Any(m => m.Content.EndsWith("|Layout B")); }));
            Client.RetrieveDeployment(long.Parse(Host.Messages.First(m => m.Content.EndsWith("|Layout B")).Content.Substring(2).Split('|')[0]), "Layout B");
            GURU2.Operations.DeploymentData received = new GURU2.Operations.DeploymentData(Host.Layout.Item3);
            Assert.Equal(("DOW7", "P1"), (Assert.Single(received.Radars).Name, Assert.Single(received.Pods).Name));
        }

        [Fact]
        public void AMessageWhoseHandlingFailsDoesNotDropTheRestOfItsBatch()
        {
            long last = 0;
            using (RawClient bob = new RawClient(Server.Port, "bob", "b-pw"))
            {
                foreach (string text in new[] { "one", "fails", "three" })
                    last = bob.Ask(new JObject { ["op"] = "chat", ["group"] = 10, ["text"] = text, ["ack"] = false }).Value<long>("ID");
            }
            Host.FailOn = "fails";
            Assert.Null(Client.Authenticate("alice", "a-pw", 0));

            Assert.True(Wait(() => { lock (Host.Messages) return Host.Messages.Any(m => m.Content == "three"); }));
            Assert.Equal(new[] { "one", "three" }, Host.Messages.Select(m => m.Content));
            Assert.Equal(last, Client.ChatMessageSeqn);
        }

        [Fact]
        public void ReportedLocationReachesTheGroupTracker()
        {
            Assert.Null(Client.Authenticate("alice", "a-pw", 0));
            List<ALPACASPositionSet> sets = new List<ALPACASPositionSet>();
            Tracker tracker = Tracker.CreateTracker(20, s => { lock (sets) sets.Add(s); });
            Client.ShareLocation(1700000000, 35.2, -97.4, 350, 10, 90);

            Assert.True(Wait(() => { lock (sets) return sets.Count > 0; }));
            ALPACASPosition p = Assert.Single(tracker.Positions);
            Assert.Equal((35.2, -97.4, 1700000000u, "alice", "A"), (p.Latitude, p.Longitude, p.Time, p.Label, p.ShortLabel));
            ALPACASGroupStyle style = sets[0].Styles.Single(s => s.GroupID == 20);
            Assert.Equal((30, 144, 255, 12f), (style.FG_R, style.FG_G, style.FG_B, style.MarkerSize));
        }

        private static bool Wait(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            return condition();
        }

        private class HostStub : GURUApplication
        {
            public readonly List<ChatMessage> Messages = new List<ChatMessage>();
            public string FailOn;
            public int AuthChanges;
            public (long, string, string) Layout;
            public byte[] Annotation;

            public void Print(string source, string message) { }
            public void ALPACAS_ProcessChatData(List<ChatMessage> messages, List<ACKRequest> ack_requests, List<ACKResponse> ack_responses)
            {
                // Like the program's chat window: messages in order, an exception ends the batch.
                foreach (ChatMessage m in messages)
                {
                    if (m.Content == FailOn) throw new InvalidOperationException("no such item");
                    lock (Messages) Messages.Add(m);
                }
            }
            public void ALPACAS_ProcessDeploymentLayout(long ID, string Name, string FileContents) { Layout = (ID, Name, FileContents); }
            public void ALPACAS_ProcessAnnotation(long ID, byte[] Annotation) { this.Annotation = Annotation; }
            public void ALPACAS_AuthenticationStatusChanged() { AuthChanges++; }
            public void ALPACAS_UpdateStatusLabel(string Text) { }
            public void RPG_UpdateStatus(bool Status) { }
            public void RPG_BurstSent(byte Frequency, float[] Burst) { }
            public void RPG_SolarObservation(DateTime Time, byte Frequency, float Azimuth, float Value) { }
        }

        /// <summary>
        /// A starting UI thread: what is posted to it runs only when the test says so.
        /// </summary>
        private class HeldContext : SynchronizationContext
        {
            private readonly List<(SendOrPostCallback, object)> Posted = new List<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) { Posted.Add((d, state)); }

            public void RunPosted() { foreach ((SendOrPostCallback d, object state) in Posted) d(state); }
        }

        /// <summary>
        /// A second user on a plain socket: one length-prefixed JSON frame per request.
        /// </summary>
        private class RawClient : IDisposable
        {
            private readonly TcpClient Tcp;

            public RawClient(int port, string user, string password)
            {
                Tcp = new TcpClient("127.0.0.1", port);
                Ask(new JObject { ["op"] = "login", ["user"] = user, ["password"] = password, ["persist"] = false });
            }

            public JObject Ask(JObject request)
            {
                NetworkStream s = Tcp.GetStream();
                byte[] body = Encoding.UTF8.GetBytes(request.ToString());
                s.Write(BitConverter.GetBytes(body.Length));
                s.Write(body);
                byte[] length = new byte[4];
                s.ReadExactly(length);
                body = new byte[BitConverter.ToInt32(length)];
                s.ReadExactly(body);
                JObject answer = JObject.Parse(Encoding.UTF8.GetString(body));
                Assert.Null(answer["Error"]);
                return answer;
            }

            public void Dispose() { Tcp.Close(); }
        }
    }
}
