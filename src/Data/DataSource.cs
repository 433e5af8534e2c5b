/*
 * Abstract base for data sources. It holds the settings, site list and favorites that subclasses
 * fill, and gives them a length-prefixed string format for their binary config records.
 */
using System.IO;
using System.Collections.Generic;

namespace GURU2.Data
{
    public abstract class DataSource
    {
        #region CFG Settings
        public string Tag = "";
        public string Name = "";
        public string SubPath = "";
        public int IntervalSeconds = 30;
        #endregion

        public int Usage = 0;
        public List<string> Sites = new List<string>();
        public bool Initialized = false;
        public List<string> Favorites = new List<string>();

        protected DataSource()
        {

        }

        /// <summary>
        /// Writes the char count as an Int32, then the chars. An empty string is just the zero
        /// count, which ReadString turns back into "".
        /// </summary>
        protected void WriteString(BinaryWriter bw, string s)
        {
            bw.Write(s.Length);
            if (s.Length > 0) bw.Write(s.ToCharArray());
        }

        protected string ReadString(BinaryReader br)
        {
            int l = br.ReadInt32();
            if (l != 0) return new string(br.ReadChars(l));
            return "";
        }

        public abstract int Test();

        public abstract void ToStream(BinaryWriter bw);

        public abstract void DownloadSites();
    }
}
