// Stand-in for the ALPACAS field-operations server, which cannot be had here. It listens on
// loopback and speaks the protocol of GURU.Core.ALPACAS.Client (frames of a 4-byte little-endian
// length and UTF-8 JSON, one answer per request): it signs in users from its users file, relays
// group chat with acknowledgements, and keeps and hands out positions, annotations and deployment
// layouts (in memory only).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALPACASServer
{
    public class User
    {
        public long ID;
        public string Name;
        public string Password;
        public string Short;
        public bool Chat;
        public bool Track;
    }

    public class Group
    {
        public long ID;
        public string Name;
        public List<long> Members = new List<long>();
        public byte[] FG = { 255, 255, 0, 0 };
        public byte[] BG = { 255, 0, 0, 0 };
        public float MarkerSize = 16;
    }

    public class UsersFile
    {
        public List<User> Users = new List<User>();
        public List<Group> ChatGroups = new List<Group>();
        public List<Group> TrackingGroups = new List<Group>();
    }

    public class Message
    {
        public long ID, SenderID, RecipientID;
        public string SenderName, Content;
        public DateTime Timestamp;
        public bool ACKRequired;
        public List<AckRequest> ACKRequests = new List<AckRequest>();
    }

    public class AckRequest
    {
        public long ID, MessageID, RecipientID;
        public string RecipientName;
        public bool ACKed;
    }

    public class AckResponse
    {
        public long ID, RequestID, SenderID;
        public DateTime Timestamp;
    }

    public class Position
    {
        public long SequenceNumber, LabelIndex;
        public int Flags;
        public double Latitude, Longitude;
        public float Altitude;
        public uint Time, Duration;
        public string Label, ShortLabel;
        [JsonIgnore] public long Group;
    }

    public class SharedItem
    {
        public long ID, Group;
        public string Kind, Name;
        public byte[] Data;
    }

    public class Server
    {
        private readonly UsersFile Directory;
        private readonly object State = new object();
        private readonly List<Message> Messages = new List<Message>();
        private readonly List<AckResponse> Responses = new List<AckResponse>();
        private readonly List<Position> Positions = new List<Position>();
        private readonly List<SharedItem> Items = new List<SharedItem>();
        private readonly Dictionary<string, long> Tokens = new Dictionary<string, long>();
        private readonly List<TcpClient> Clients = new List<TcpClient>();
        private long NextMessage = 1, NextRequest = 1, NextResponse = 1, NextPosition = 1, NextItem = 1;
        private TcpListener Listener;

        public int Port { get; private set; }

        public Server(string usersFile)
        {
            Directory = JsonConvert.DeserializeObject<UsersFile>(File.ReadAllText(usersFile));
        }

        /// <summary>
        /// Listens on 127.0.0.1 (port 0: any free port) and returns the port.
        /// </summary>
        public int Start(int port)
        {
            Listener = new TcpListener(IPAddress.Loopback, port);
            Listener.Start();
            Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true, Name = "ALPACAS accept" }.Start();
            return Port;
        }

        public void Stop()
        {
            Listener.Stop();
            lock (Clients) Clients.ForEach(c => c.Close());
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = Listener.AcceptTcpClient();
                    lock (Clients) Clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true, Name = "ALPACAS client" }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            Session session = new Session();
            try
            {
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    byte[] length = new byte[4];
                    stream.ReadExactly(length);
                    byte[] body = new byte[BitConverter.ToInt32(length)];
                    stream.ReadExactly(body);
                    JObject answer;
                    lock (State)
                    {
                        try { answer = Handle(JObject.Parse(Encoding.UTF8.GetString(body)), session); }
                        catch (Exception e) { answer = new JObject { ["Error"] = e.Message }; }
                    }
                    body = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                    stream.Write(BitConverter.GetBytes(body.Length));
                    stream.Write(body);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                lock (Clients) Clients.Remove(client);
                client.Close();
            }
        }

        private class Session
        {
            public User User;
            public string Token;
        }

        private JObject Handle(JObject q, Session session)
        {
            string op = (string)q["op"];
            if (op == "login" || op == "resume")
            {
                User user;
                if (op == "login")
                {
                    user = Directory.Users.FirstOrDefault(u => u.Name == (string)q["user"] && u.Password == (string)q["password"]);
                    if (user == null) throw new InvalidOperationException("Wrong username or password.");
                    session.Token = (bool)q["persist"] ? Guid.NewGuid().ToString("N") : null;
                    if (session.Token != null) Tokens[session.Token] = user.ID;
                }
                else
                {
                    if (!Tokens.TryGetValue((string)q["token"], out long id)) throw new InvalidOperationException("The saved sign-in has expired; sign in again.");
                    user = Directory.Users.First(u => u.ID == id);
                    session.Token = (string)q["token"];
                }
                session.User = user;
                return new JObject
                {
                    ["UserID"] = user.ID, ["Username"] = user.Name, ["CanChat"] = user.Chat, ["CanTrack"] = user.Track, ["Token"] = session.Token,
                    ["ChatGroups"] = JArray.FromObject(Member(Directory.ChatGroups, user).Select(g => new { g.ID, g.Name })),
                    ["TrackingGroups"] = JArray.FromObject(Member(Directory.TrackingGroups, user).Select(g => new { g.ID, g.Name }))
                };
            }
            User me = session.User;
            if (me == null) throw new InvalidOperationException("Not signed in.");
            List<long> chatGroups = Member(Directory.ChatGroups, me).Select(g => g.ID).ToList();
            switch (op)
            {
                case "logout":
                    if (session.Token != null) Tokens.Remove(session.Token);
                    session.User = null;
                    return new JObject();
                case "chat":
                    {
                        Group group = ChatGroup(q, me);
                        Message m = new Message { ID = NextMessage++, SenderID = me.ID, SenderName = me.Name, RecipientID = group.ID, Timestamp = DateTime.UtcNow, Content = (string)q["text"], ACKRequired = (bool)q["ack"] };
                        if (m.ACKRequired)
                        {
                            foreach (long member in group.Members.Where(x => x != me.ID))
                                m.ACKRequests.Add(new AckRequest { ID = NextRequest++, MessageID = m.ID, RecipientID = member, RecipientName = Directory.Users.First(u => u.ID == member).Name });
                        }
                        Messages.Add(m);
                        return new JObject { ["ID"] = m.ID };
                    }
                case "ack":
                    {
                        AckRequest r = Messages.SelectMany(m => m.ACKRequests).FirstOrDefault(x => x.ID == (long)q["id"] && x.RecipientID == me.ID);
                        if (r == null) throw new InvalidOperationException("No such acknowledgement request.");
                        if (!r.ACKed) Responses.Add(new AckResponse { ID = NextResponse++, RequestID = r.ID, SenderID = me.ID, Timestamp = DateTime.UtcNow });
                        r.ACKed = true;
                        return new JObject();
                    }
                case "poll":
                case "archive":
                    {
                        List<Message> visible = Messages.Where(m => chatGroups.Contains(m.RecipientID)).ToList();
                        List<long> requestIDs = visible.SelectMany(m => m.ACKRequests).Select(r => r.ID).ToList();
                        JObject answer = new JObject();
                        if (op == "poll")
                        {
                            if (q["chat"] != null) answer["Messages"] = JArray.FromObject(visible.Where(m => m.ID > (long)q["chat"]));
                            answer["Requests"] = JArray.FromObject(visible.SelectMany(m => m.ACKRequests).Where(r => r.ID > (long)q["ackreq"]));
                            answer["Responses"] = JArray.FromObject(Responses.Where(r => r.ID > (long)q["ackresp"] && requestIDs.Contains(r.RequestID)));
                        }
                        else if (q["chat"] != null)
                        {
                            answer["Messages"] = JArray.FromObject(visible.Where(m => m.ID >= (long)q["chat"][0] && m.ID <= (long)q["chat"][1]));
                        }
                        JArray tracking = new JArray();
                        foreach (JProperty t in (q["trackers"] as JObject ?? new JObject()).Properties())
                        {
                            Group group = Member(Directory.TrackingGroups, me).FirstOrDefault(g => g.ID.ToString() == t.Name);
                            if (group == null) continue;
                            long from = op == "poll" ? (long)t.Value + 1 : (long)q["trak"][0];
                            long to = op == "poll" ? long.MaxValue : (long)q["trak"][1];
                            tracking.Add(new JObject
                            {
                                ["Group"] = group.ID,
                                ["Positions"] = JArray.FromObject(Positions.Where(p => p.Group == group.ID && p.SequenceNumber >= from && p.SequenceNumber <= to)),
                                ["Style"] = new JObject
                                {
                                    ["GroupID"] = group.ID, ["MarkerSize"] = group.MarkerSize,
                                    ["FG_A"] = group.FG[0], ["FG_R"] = group.FG[1], ["FG_G"] = group.FG[2], ["FG_B"] = group.FG[3],
                                    ["BG_A"] = group.BG[0], ["BG_R"] = group.BG[1], ["BG_G"] = group.BG[2], ["BG_B"] = group.BG[3]
                                }
                            });
                        }
                        answer["Tracking"] = tracking;
                        return answer;
                    }
                case "share":
                    {
                        Group group = ChatGroup(q, me);
                        byte[] data = q["data"].ToObject<byte[]>();
                        if (q["md5"] != null && Convert.ToHexStringLower(MD5.HashData(data)) != ((string)q["md5"]).ToLowerInvariant())
                            throw new InvalidOperationException("The deployment layout's checksum does not match.");
                        SharedItem item = new SharedItem { ID = NextItem++, Group = group.ID, Kind = (string)q["kind"], Name = (string)q["name"], Data = data };
                        Items.Add(item);
                        return new JObject { ["ID"] = item.ID };
                    }
                case "get":
                case "retract":
                    {
                        string kind = op == "get" ? (string)q["kind"] : "annotation";
                        SharedItem item = Items.FirstOrDefault(i => i.ID == (long)q["id"] && i.Kind == kind && chatGroups.Contains(i.Group));
                        if (item == null) throw new InvalidOperationException("No " + kind + " with ID " + q["id"] + ".");
                        if (op == "retract") Items.Remove(item);
                        return new JObject { ["Group"] = item.Group, ["Name"] = item.Name, ["Data"] = item.Data };
                    }
                case "location":
                    foreach (Group group in Member(Directory.TrackingGroups, me))
                    {
                        Positions.Add(new Position
                        {
                            SequenceNumber = NextPosition++, LabelIndex = me.ID, Latitude = (double)q["lat"], Longitude = (double)q["lon"], Altitude = (float)q["alt"],
                            Time = (uint)q["time"], Duration = 60, Label = me.Name, ShortLabel = me.Short ?? me.Name, Group = group.ID
                        });
                    }
                    return new JObject();
            }
            throw new InvalidOperationException("Unknown request '" + op + "'.");
        }

        private static IEnumerable<Group> Member(List<Group> groups, User user)
        {
            return groups.Where(g => g.Members.Contains(user.ID));
        }

        private Group ChatGroup(JObject q, User me)
        {
            Group group = Member(Directory.ChatGroups, me).FirstOrDefault(g => g.ID == (long)q["group"]);
            if (group == null || !me.Chat) throw new InvalidOperationException("You may not post to group " + q["group"] + ".");
            return group;
        }
    }
}
