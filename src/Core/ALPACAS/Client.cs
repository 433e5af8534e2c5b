/*
 * Keeps one signed-in session to the ALPACAS server and moves all traffic through a single locked
 * request/response exchange. Initialize loads the config and may queue a token resume. SignIn
 * opens the TCP connection, stores the user's rights and groups, writes the config and starts the
 * poll thread; Disconnect stops that thread and closes the socket. Both the poll loop and the
 * archive calls pass their answers to Deliver, which advances the shared sequence numbers and
 * hands chat data and tracker positions to the program. Map sharing is sent as system chat
 * messages built by SendSystemMessage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GURU.Core.Threading;
using Newtonsoft.Json.Linq;

namespace GURU.Core.ALPACAS
{
    /// <summary>
    /// Client of the ALPACAS field-operations server: sign-in, group chat with acknowledgements,
    /// asset tracking, shared annotations and deployment layouts. It talks to the server over one
    /// TCP connection in request/response frames (4-byte little-endian length, then UTF-8 JSON)
    /// and polls for new data by sequence number. The server address and the remembered login live
    /// in ALPACAS.cfg ("key=value" lines: server, port, username, remember, token).
    /// </summary>
    public static class Client
    {
        /// <summary>
        /// Read on each poll; when false, no chat sequence number is sent with the poll.
        /// </summary>
        public static bool EnableChat = true;
        public static bool CanChat { get; private set; }
        public static bool CanTrack { get; private set; }
        public static bool RememberMe { get; private set; }
        public static string Username { get; private set; } = "";
        public static long UserID { get; private set; }
        public static List<string> ChatGroupNames = new List<string>();
        public static List<long> ChatGroupIDs = new List<long>();
        public static List<string> TrackingGroupNames = new List<string>();
        public static List<long> TrackingGroupIDs = new List<long>();
        public static Dictionary<long, Tracker> ActiveTrackers = new Dictionary<long, Tracker>();
        /// <summary>
        /// Highest IDs seen so far for each kind; sent with polls and only ever raised by Deliver.
        /// </summary>
        public static long ChatMessageSeqn, ACKRequestSeqn, ACKResponseSeqn;

        private const int PollInterval = 500;
        /// <summary>
        /// Guards Connection and Stream and makes each request/response exchange whole, so frames
        /// from different threads never interleave.
        /// </summary>
        private static readonly object Lock = new object();
        private static string ConfigPath;
        private static Dictionary<string, string> Config = new Dictionary<string, string>();
        /// <summary>
        /// Set by Initialize; receives each non-empty batch of new chat messages after the
        /// per-message hooks have run.
        /// </summary>
        private static Action<List<ChatMessage>> ChatReceived;
        private static TcpClient Connection;
        private static NetworkStream Stream;
        /// <summary>
        /// Stop flag of the current poll thread; Disconnect sets it and drops the reference.
        /// </summary>
        private static Wrapper<bool> PollKill;
        private static bool SignedIn;

        /// <summary>
        /// Setting false ends the session locally (at shutdown); a remembered login stays.
        /// </summary>
        public static bool Authenticated
        {
            get { return SignedIn; }
            // Setting true does nothing; a sign-in only happens through Authenticate or a
            // remembered token.
            set { if (!value) Disconnect(); }
        }

        public static void Initialize(string configPath, Action<List<ChatMessage>> chatReceived)
        {
            Disconnect();
            ConfigPath = configPath;
            ChatReceived = chatReceived;
            Config = new Dictionary<string, string>();
            if (File.Exists(configPath))
            {
                foreach (string line in File.ReadAllLines(configPath))
                {
                    int eq = line.IndexOf('=');
                    // Only lines with '=' after at least one character count. Key and value are
                    // trimmed, and a later line with the same key overwrites an earlier one; for
                    // example, "port = 5000" gives port → "5000".
                    if (eq > 0) Config[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            Username = Config.GetValueOrDefault("username", "");
            RememberMe = Config.GetValueOrDefault("remember") == "1";
            string token = Config.GetValueOrDefault("token");
            // The resume is posted to the caller's context (the program's UI thread) first, so its
            // hooks run only once the caller's start-up is done (the chat window is made after this).
            if (RememberMe && !string.IsNullOrEmpty(token))
                (SynchronizationContext.Current ?? new SynchronizationContext()).Post(_ => ThreadPool.QueueUserWorkItem(__ => SignIn(new JObject { ["op"] = "resume", ["token"] = token })), null);
        }

        /// <summary>
        /// Returns null on success, else the reason. persist > 0 keeps the login for the next start.
        /// </summary>
        public static string Authenticate(string user, string password, int persist)
        {
            // persist is sent as the boolean persist > 0. Whether a token comes back then decides
            // RememberMe in SignIn.
            return SignIn(new JObject { ["op"] = "login", ["user"] = user, ["password"] = password, ["persist"] = persist > 0 });
        }

        public static void SignOut()
        {
            // A failed logout request is ignored, so the local sign-out always completes.
            try { Request(new JObject { ["op"] = "logout" }); } catch (Exception) { }
            // Only the token is dropped; the saved username and remember flag stay in the file.
            Config.Remove("token");
            WriteConfig();
            Disconnect();
            Notify("ALPACAS: signed out");
        }

        public static void GetChatArchive(uint fromSeqn, uint toSeqn)
        {
            // The answer goes through Deliver like a poll answer, so archived messages also raise
            // the sequence numbers and reach the chat hooks.
            Deliver(Request(new JObject { ["op"] = "archive", ["chat"] = new JArray(fromSeqn, toSeqn) }));
        }

        public static void GetTrackingArchive(uint fromSeqn, uint toSeqn)
        {
            Deliver(Request(new JObject { ["op"] = "archive", ["trak"] = new JArray(fromSeqn, toSeqn), ["trackers"] = TrackerSeqns() }));
        }

        public static void SendChatMessage(ChatRecipient to, string text, bool requireAck)
        {
            Request(new JObject { ["op"] = "chat", ["group"] = to.TargetID, ["text"] = text, ["ack"] = requireAck });
        }

        public static void SendACK(long ackRequestId)
        {
            Request(new JObject { ["op"] = "ack", ["id"] = ackRequestId });
        }

        public static void ShareAnnotation(long group, string name, byte[] data)
        {
            JObject r = Request(new JObject { ["op"] = "share", ["kind"] = "annotation", ["group"] = group, ["name"] = name, ["data"] = data });
            // The server-assigned ID and the name are joined by '|' and announced to the group;
            // for example, ID 42 and name "storm" give "42|storm".
            SendSystemMessage(group, ALPACASMetadata.NewAnnotation, r.Value<long>("ID") + "|" + name);
        }

        public static void RetrieveAnnotation(long id)
        {
            JObject r = Request(new JObject { ["op"] = "get", ["kind"] = "annotation", ["id"] = id });
            Interface.Application?.ALPACAS_ProcessAnnotation(id, r["Data"].ToObject<byte[]>());
        }

        public static void RetractAnnotation(long id)
        {
            JObject r = Request(new JObject { ["op"] = "retract", ["id"] = id });
            // The retract answer supplies the group and name, so the announcement reaches the
            // group the annotation was shared with.
            SendSystemMessage(r.Value<long>("Group"), ALPACASMetadata.RetractAnnotation, id + "|" + r.Value<string>("Name"));
        }

        public static void ShareDeployment(long group, string name, byte[] data, string md5)
        {
            JObject r = Request(new JObject { ["op"] = "share", ["kind"] = "deployment", ["group"] = group, ["name"] = name, ["data"] = data, ["md5"] = md5 });
            SendSystemMessage(group, ALPACASMetadata.NewDeploymentLayer, r.Value<long>("ID") + "|" + name);
        }

        public static void RetrieveDeployment(long id, string name)
        {
            JObject r = Request(new JObject { ["op"] = "get", ["kind"] = "deployment", ["id"] = id });
            // The layout bytes are decoded as ASCII text before being handed on.
            Interface.Application?.ALPACAS_ProcessDeploymentLayout(id, name, Encoding.ASCII.GetString(r["Data"].ToObject<byte[]>()));
        }

        public static void ShareDeploymentClear(long group)
        {
            SendSystemMessage(group, ALPACASMetadata.ClearAll, "");
        }

        public static void ShareRadarDeployment(long group, string label, double lat, double lon) { ShareSite(group, ALPACASMetadata.DeploySite, label, lat, lon); }
        public static void ShareInstrumentDeployment(long group, string label, double lat, double lon) { ShareSite(group, ALPACASMetadata.DeployPod, label, lat, lon); }
        public static void ShareMesonetDeployment(long group, string label, double lat, double lon) { ShareSite(group, ALPACASMetadata.DeployMesonet, label, lat, lon); }
        public static void ShareNonmesonetDeployment(long group, string label, double lat, double lon) { ShareSite(group, ALPACASMetadata.DeployNonmesonet, label, lat, lon); }

        public static void ShareRadarRemoval(long group, string label) { SendSystemMessage(group, ALPACASMetadata.RemoveRadar, label); }
        public static void ShareInstrumentRetrieval(long group, string label) { SendSystemMessage(group, ALPACASMetadata.RemovePod, label); }
        public static void ShareMesonetRemoval(long group, string label) { SendSystemMessage(group, ALPACASMetadata.RemoveMesonet, label); }
        public static void ShareNonmesonetRemoval(long group, string label) { SendSystemMessage(group, ALPACASMetadata.RemoveNonmesonet, label); }

        /// <summary>
        /// Reports this station's position to the user's tracking groups (speed and bearing are not
        /// kept by the server).
        /// </summary>
        public static void ShareLocation(uint unixTime, double lat, double lon, double alt, double speed, double bearing)
        {
            // speed and bearing are accepted but not put into the request.
            Request(new JObject { ["op"] = "location", ["time"] = unixTime, ["lat"] = lat, ["lon"] = lon, ["alt"] = alt });
        }

        private static void ShareSite(long group, ALPACASMetadata code, string label, double lat, double lon)
        {
            // Round-trip "R" formatting with the invariant culture keeps full precision and a '.'
            // decimal point in any locale; lat 35.25, lon -97.5 and label "R1" give
            // "35.25|-97.5|R1".
            SendSystemMessage(group, code, lat.ToString("R", CultureInfo.InvariantCulture) + "|" + lon.ToString("R", CultureInfo.InvariantCulture) + "|" + label);
        }

        private static void SendSystemMessage(long group, ALPACASMetadata code, string payload)
        {
            // A system message is chat text that starts with a NUL character, then the code as one
            // char, then the payload. It is sent without requiring acknowledgement.
            SendChatMessage(new ChatRecipient { TargetType = ChatTarget.Group, TargetID = group }, "\0" + (char)code + payload, false);
        }

        private static string SignIn(JObject request)
        {
            // Dropping any previous connection first means a failed sign-in leaves the client
            // signed out rather than on the old session.
            Disconnect();
            try
            {
                if (!Config.ContainsKey("server") || !Config.ContainsKey("port"))
                    return "No ALPACAS server is set in " + ConfigPath + ".";
                TcpClient tcp = new TcpClient();
                // The port must parse as an invariant-culture integer; a bad value throws and is
                // reported through the catch below.
                tcp.Connect(Config["server"], int.Parse(Config["port"], CultureInfo.InvariantCulture));
                // Connection and Stream are published together under the lock, so Request never
                // sees one without the other.
                lock (Lock)
                {
                    Connection = tcp;
                    Stream = tcp.GetStream();
                }
                JObject r = Request(request);
                UserID = r.Value<long>("UserID");
                Username = r.Value<string>("Username");
                CanChat = r.Value<bool>("CanChat");
                CanTrack = r.Value<bool>("CanTrack");
                // IDs and names come from the same array in the same order, which the chat window
                // relies on when pairing them by index.
                ChatGroupIDs = r["ChatGroups"].Select(g => g.Value<long>("ID")).ToList();
                ChatGroupNames = r["ChatGroups"].Select(g => g.Value<string>("Name")).ToList();
                TrackingGroupIDs = r["TrackingGroups"].Select(g => g.Value<long>("ID")).ToList();
                TrackingGroupNames = r["TrackingGroups"].Select(g => g.Value<string>("Name")).ToList();
                string token = r.Value<string>("Token");
                // The remembered login follows the server: a returned token is saved and turns
                // RememberMe on, and no token removes any saved one.
                RememberMe = token != null;
                Config["username"] = Username;
                Config["remember"] = RememberMe ? "1" : "0";
                if (token != null) Config["token"] = token; else Config.Remove("token");
                WriteConfig();
                // SignedIn is set only after the config is written, so a failure above never
                // reports a session.
                SignedIn = true;
                Wrapper<bool> kill = null;
                // The lambda captures the local kill, so the poll thread reads whatever flag
                // LaunchThread stores through the ref. Keeping it in PollKill lets Disconnect stop
                // that thread.
                ThreadManager.LaunchThread(() => PollLoop(kill), ref kill, "ALPACAS poll");
                PollKill = kill;
            }
            catch (Exception e)
            {
                Disconnect();
                Interface.Application?.ALPACAS_UpdateStatusLabel("ALPACAS: " + e.Message);
                return e.Message;
            }
            Notify("ALPACAS: signed in as " + Username);
            return null;
        }

        private static void Disconnect()
        {
            // The poll thread only checks the flag between polls; closing the connection below is
            // what interrupts a request in progress.
            if (PollKill != null) PollKill.Value = true;
            PollKill = null;
            SignedIn = false;
            CanChat = false;
            CanTrack = false;
            // Closed outside the lock, so a request blocked in a read fails at once.
            Stream = null;
            Interlocked.Exchange(ref Connection, null)?.Close();
        }

        private static void Notify(string status)
        {
            Interface.Application?.ALPACAS_AuthenticationStatusChanged();
            Interface.Application?.ALPACAS_UpdateStatusLabel(status);
        }

        private static void PollLoop(Wrapper<bool> kill)
        {
            while (!kill.Value)
            {
                try
                {
                    // Each poll carries the highest acknowledgement IDs seen and every active
                    // tracker's last sequence number.
                    JObject poll = new JObject { ["op"] = "poll", ["ackreq"] = ACKRequestSeqn, ["ackresp"] = ACKResponseSeqn, ["trackers"] = TrackerSeqns() };
                    if (EnableChat) poll["chat"] = ChatMessageSeqn;
                    Deliver(Request(poll));
                }
                catch (IOException e)
                {
                    // An I/O failure after the flag was set comes from Disconnect closing the
                    // socket, so the loop ends quietly. Otherwise the connection is treated as
                    // lost and reported.
                    if (kill.Value) return;
                    Disconnect();
                    Notify("ALPACAS: connection lost (" + e.Message + ")");
                    return;
                }
                catch (Exception e)
                {
                    // Other failures, such as a server error answer, are only logged, and the loop
                    // polls again after the interval.
                    Interface.Application?.Print("ALPACAS", "poll failed: " + e.Message);
                }
                Thread.Sleep(PollInterval);
            }
        }

        private static JObject TrackerSeqns()
        {
            JObject trackers = new JObject();
            lock (ActiveTrackers)
            {
                // Keys are group IDs as invariant strings; for example, group 7 at sequence 120
                // gives {"7": 120}.
                foreach (Tracker t in ActiveTrackers.Values) trackers[t.GroupID.ToString(CultureInfo.InvariantCulture)] = t.LastSequenceNumber;
            }
            return trackers;
        }

        /// <summary>
        /// Hands what the server sent to the program: chat data through the hooks and the chat
        /// callback, positions to the matching trackers.
        /// </summary>
        private static void Deliver(JObject r)
        {
            // Missing arrays become empty lists, so an answer carrying only tracking data still
            // passes through.
            List<ChatMessage> messages = r["Messages"]?.ToObject<List<ChatMessage>>() ?? new List<ChatMessage>();
            List<ACKRequest> requests = r["Requests"]?.ToObject<List<ACKRequest>>() ?? new List<ACKRequest>();
            List<ACKResponse> responses = r["Responses"]?.ToObject<List<ACKResponse>>() ?? new List<ACKResponse>();
            // Server timestamps are converted to local time before any hook sees them.
            foreach (ChatMessage m in messages) m.Timestamp = m.Timestamp.ToLocalTime();
            // Math.Max keeps the sequence numbers from moving back when an archive answer holds
            // older IDs; for example, a current value of 500 and an archive batch topping out at
            // 120 leaves 500.
            if (messages.Count > 0) ChatMessageSeqn = Math.Max(ChatMessageSeqn, messages.Max(m => m.ID));
            if (requests.Count > 0) ACKRequestSeqn = Math.Max(ACKRequestSeqn, requests.Max(q => q.ID));
            if (responses.Count > 0) ACKResponseSeqn = Math.Max(ACKResponseSeqn, responses.Max(q => q.ID));
            // Messages are handed on one at a time: the sequence numbers are already past the whole
            // batch, so one whose handling fails must not keep the rest from being shown.
            foreach (ChatMessage m in messages)
            {
                try { Interface.Application?.ALPACAS_ProcessChatData(new List<ChatMessage> { m }, new List<ACKRequest>(), new List<ACKResponse>()); }
                catch (Exception e) { Interface.Application?.Print("ALPACAS", "message " + m.ID + " failed: " + e.Message); }
            }
            // Acknowledgement data goes out in one call, after every message of the batch has been
            // handed on.
            if (requests.Count + responses.Count > 0) Interface.Application?.ALPACAS_ProcessChatData(new List<ChatMessage>(), requests, responses);
            if (messages.Count > 0) ChatReceived?.Invoke(messages);
            foreach (JToken group in r["Tracking"] ?? new JArray())
            {
                Tracker tracker;
                // Positions for groups without an active tracker are dropped.
                lock (ActiveTrackers) ActiveTrackers.TryGetValue(group.Value<long>("Group"), out tracker);
                tracker?.Receive(group["Positions"].ToObject<List<ALPACASPosition>>(), group["Style"].ToObject<ALPACASGroupStyle>());
            }
        }

        /// <summary>
        /// Sends one request and waits for its answer. A server error is thrown as
        /// InvalidOperationException, a broken connection as IOException.
        /// </summary>
        private static JObject Request(JObject request)
        {
            JObject answer;
            lock (Lock)
            {
                NetworkStream stream = Stream;
                // A null Stream means the client is signed out or disconnected, and this surfaces
                // as IOException like any broken connection.
                if (stream == null) throw new IOException("not connected to the ALPACAS server");
                try
                {
                    byte[] body = Encoding.UTF8.GetBytes(request.ToString(Newtonsoft.Json.Formatting.None));
                    // Each frame is a 4-byte length from BitConverter followed by the body. The
                    // answer is read the same way: the length first, then exactly that many bytes.
                    stream.Write(BitConverter.GetBytes(body.Length));
                    stream.Write(body);
                    byte[] length = new byte[4];
                    stream.ReadExactly(length);
                    body = new byte[BitConverter.ToInt32(length)];
                    stream.ReadExactly(body);
                    answer = JObject.Parse(Encoding.UTF8.GetString(body));
                }
                catch (Exception e) when (!(e is IOException))
                {
                    // Any non-I/O failure during the exchange, such as malformed JSON, is rethrown
                    // as IOException, so callers see one failure type for a broken exchange.
                    throw new IOException(e.Message, e);
                }
            }
            // The error field is checked after the lock is released, and it throws
            // InvalidOperationException, so a server refusal is never treated as a lost
            // connection.
            string error = answer.Value<string>("Error");
            if (error != null) throw new InvalidOperationException(error);
            return answer;
        }

        private static void WriteConfig()
        {
            // Rewrites the whole file from the in-memory map; nothing is written before Initialize
            // has set a path.
            if (ConfigPath != null) File.WriteAllLines(ConfigPath, Config.Select(p => p.Key + "=" + p.Value));
        }
    }
}
