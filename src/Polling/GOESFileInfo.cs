/*
 * Parses one GOES object key into its satellite, product, sector, mode, band, size, URL and start
 * and end times, which GOESBandPoller uses to filter files.
 */
using System;

namespace GURU2.Polling
{
    public class GOESFileInfo
    {
        public string Path;
        public string Name;

        public string URL;

        public string Satellite;
        public string Product;
        public string Sector;
        public int Mode = -1;
        public int Band = -1;

        public int Size;

        public DateTime StartTime; //In UTC
        public DateTime EndTime;

        public GOESFileInfo(string Bucket, string Filename, string Sector, int Size)
        {
            Path = Filename;
            this.Size = Size;
            Name = Filename.Replace('\\', '/');
            Name = Name.Substring(Name.LastIndexOf('/') + 1);
            URL = string.Format(GURU2.Utilities.Hosts.S3, Bucket) + Path;
            // The name splits on underscores into a product block, the satellite, and s- and
            // e-prefixed times. The product block splits on hyphens, and its third part ends with
            // the sector, whose length comes from the caller. A fourth part such as M6C13 gives
            // Mode 6 and Band 13.
            string[] Split = Name.Split(("_").ToCharArray());
            Satellite = Split[2];
            string[] InnerSplit = Split[1].Split("-".ToCharArray());
            Product = InnerSplit[2].Substring(0, InnerSplit[2].Length - Sector.Length);
            this.Sector = InnerSplit[2].Substring(InnerSplit[2].Length - Sector.Length, Sector.Length);
            Mode = Convert.ToInt32(InnerSplit[3].Substring(1, InnerSplit[3].IndexOf('C') - 1));
            Band = Convert.ToInt32(InnerSplit[3].Substring(InnerSplit[3].IndexOf('C') + 1));
            StartTime = ParseGOESTime(Split[3]);
            EndTime = ParseGOESTime(Split[4]);
        }

        /// <summary>
        /// Skips the prefix letter, then reads the year, the three-digit day of year, hour, minute
        /// and second. Day 032 becomes January 1 plus 31 days.
        /// </summary>
        public static DateTime ParseGOESTime(string GOESTime)
        {
            string Cut = GOESTime.Substring(1);
            int Year = Convert.ToInt32(Cut.Substring(0, 4));
            int DayOfYear = Convert.ToInt32(Cut.Substring(4, 3)) - 1;
            int Hour = Convert.ToInt32(Cut.Substring(7, 2));
            int Min = Convert.ToInt32(Cut.Substring(9, 2));
            int Sec = Convert.ToInt32(Cut.Substring(11, 2));
            DateTime Date = new DateTime(Year, 1, 1);
            Date = Date.AddDays(DayOfYear);
            return Date.Add(new TimeSpan(Hour, Min, Sec));
        }
    }
}
