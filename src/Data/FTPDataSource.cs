using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;

namespace GURU2.Data
{
    public class FTPDataSource : DataSource
    {
        public string Host = "";
        public int Port = 21;
        public string RootDirectory = "";
        public string Username = "";
        public string Password = "";

        public FTPDataSource()
        {

        }

        public FTPDataSource(BinaryReader br)
        {
            Name = ReadString(br);
            Host = ReadString(br);
            Port = br.ReadInt32();
            RootDirectory = ReadString(br);
            Username = ReadString(br);
            Password = ReadString(br);
            IntervalSeconds = br.ReadInt32();
            int l = br.ReadInt32();
            for (int i = 0; i < l; i++) Favorites.Add(ReadString(br));
            if(!Host.StartsWith("ftp://"))
            {
                Host = "ftp://" + Host;
            }
            DownloadSites();
        }

        public override int Test()
        {
            return -1;
        }

        /// <summary>
        /// If the request fails, the message is printed and the method returns with Sites and
        /// Initialized unchanged, so Reinitialize can try again.
        /// </summary>
        public override void DownloadSites()
        {
            FtpWebRequest req = null;
            FtpWebResponse resp = null;
            try
            {
                UriBuilder ub = new UriBuilder(Host);
                ub.Port = Port;
                // The path is replaced only when RootDirectory is given; otherwise whatever path
                // Host carried is kept.
                if (!string.IsNullOrEmpty(RootDirectory)) ub.Path = RootDirectory;
                req = (FtpWebRequest)WebRequest.Create(ub.Uri);
                req.EnableSsl = true;
                req.Credentials = new NetworkCredential(Username, Password);
                req.Method = WebRequestMethods.Ftp.ListDirectory;
                req.Timeout = 15000;
                resp = (FtpWebResponse)req.GetResponse();
            }
            catch (Exception ex)
            {
                Program.Print(Color.Red, "ftp", ex.Message);
            }
            if (req == null) return;
            if(resp == null)
            {
                req.Abort();
                return;
            }

            StreamReader sr = new StreamReader(resp.GetResponseStream());
            List<string> files = new List<string>();
            string line = sr.ReadLine();
            // Reading stops at the first empty line as well as at the end of the stream.
            while (!string.IsNullOrEmpty(line)){
                files.Add(line);
                line = sr.ReadLine();
            }

            // Names starting with a dot are dropped, so entries such as . and .. and hidden files
            // are not offered as sites.
            Sites = files.Where(x => !x.StartsWith(".")).ToList();

            sr.Close();
            resp.Close();
            req.Abort();

            Initialized = true;
            
        }

        public override void ToStream(BinaryWriter bw)
        {
            WriteString(bw, Name);
            WriteString(bw, Host);
            bw.Write(Port);
            WriteString(bw, RootDirectory);
            WriteString(bw, Username);
            WriteString(bw, Password);
            bw.Write(IntervalSeconds);
            bw.Write(Favorites.Count);
            foreach (var fav in Favorites) WriteString(bw, fav);
        }

    }
}
