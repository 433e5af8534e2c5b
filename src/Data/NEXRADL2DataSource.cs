/*
 * Two web data sources whose site lists come from a plain text config fetched over HTTP. The base
 * class reads grlevel2.cfg under its URL, keeps the upper-cased word after each site: line, and
 * drops favorites that are no longer listed. GURUDataSource reads GURU.cfg instead and collects
 * sensor:, type: and path: values. It is built from fixed settings rather than a stored record and
 * throws when asked to serialize.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using GURU2.Utilities;

namespace GURU2.Data
{
    public class NEXRADL2DataSource : DataSource
    {
        public string URL = "";

        public NEXRADL2DataSource()
        {

        }

        public NEXRADL2DataSource(BinaryReader br)
        {
            Tag = "NEXRAD-L2";
            Name = ReadString(br);
            URL = ReadString(br);
            IntervalSeconds = br.ReadInt32();
            int l = br.ReadInt32();
            for (int i = 0; i < l; i++) Favorites.Add(ReadString(br));
            if (!URL.EndsWith("/")) URL += "/";
            if (!URL.StartsWith("http://") && !URL.StartsWith("https://")) URL = "http://" + URL;
            DownloadSites();
            // The selection window is created only for sources read from config, after the first
            // site download.
            selectWindow = new RadarSelectWindow(this);
        }

        public RadarSelectWindow selectWindow;

        public override void DownloadSites()
        {
            // Any failure in download or parsing is swallowed and leaves Initialized false; Sites
            // may already have been cleared by then.
            try
            {
                string grlevelConfigFile = URL + "grlevel2.cfg";
                WebClient client = new WebClient();
                string response = client.DownloadString(grlevelConfigFile);
                Sites.Clear();
                // Carriage returns are removed so that both CRLF and LF files split into lines.
                // Each line is split on single spaces, so a line "site: abc" adds ABC.
                var lines = response.Replace("\r", "").Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var s in lines)
                {
                    var line = s.Split(' ');
                    if (line[0].ToLower() == "site:")
                    {
                        Sites.Add(line[1].ToUpper());
                    }
                }

                // The index steps back after each removal, so the next favorite, now shifted into
                // this slot, is still checked.
                for (int i = 0; i < Favorites.Count; i++)
                {
                    if (!Sites.Contains(Favorites[i]))
                    {
                        Favorites.RemoveAt(i);
                        i--;
                    }
                }

                Initialized = true;
            }
            catch { }
        }
        public void Validate()
        {

        }

        public override int Test()
        {
            return -1;
        }

        public override void ToStream(BinaryWriter bw)
        {
            WriteString(bw, Name);
            WriteString(bw, URL);
            bw.Write(IntervalSeconds);
            bw.Write(Favorites.Count);
            foreach (var fav in Favorites) WriteString(bw, fav);
        }
    }


    public class GURUDataSource : NEXRADL2DataSource
    {
        public string FileType = "unknown";

        public GURUDataSource()
        {
            Tag = "FARM";
            Name = "FARM quicklooks";
            URL = Hosts.FARM + "opendata/";
            IntervalSeconds = 10;
            // A non-empty SecureDataDirectory replaces the opendata/ path under the same host.
            if (App.SecureDataDirectory != null && App.SecureDataDirectory.Length > 0)
            {
                URL = Hosts.FARM+App.SecureDataDirectory+"/";
            }
            DownloadSites();
        }

        public override void DownloadSites()
        {
            try
            {
                string gurulevelConfigFile = URL + "GURU.cfg";
                WebClient client = new WebClient();
                string response = client.DownloadString(gurulevelConfigFile);
                Sites.Clear();
                var lines = response.Replace("\r", "").Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var s in lines)
                {
                    var line = s.Split(' ');
                    // The checks are independent, so a later type: or path: line overwrites an
                    // earlier one. Sensor names keep their case.
                    if (line[0].ToLower() == "sensor:")
                    {
                        Sites.Add(line[1]);
                    }
                    if (line[0].ToLower() == "type:")
                    {
                        FileType = line[1];
                    }
                    if (line[0].ToLower() == "path:")
                    {
                        SubPath = line[1];
                    }
                }

                // SubPath gets a leading and a trailing slash; for example, data becomes /data/,
                // and an empty value becomes /.
                if(!SubPath.StartsWith("/")) SubPath = "/"+SubPath;
                if(!SubPath.EndsWith("/")) SubPath = SubPath + "/";

                Initialized = true;
            }
            catch { }
        }
        public new void Validate()
        {

        }

        public override int Test()
        {
            return -1;
        }

        public override void ToStream(BinaryWriter bw)
        {
            throw new NotSupportedException();
        }
    }
}
