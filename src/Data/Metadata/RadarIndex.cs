/*
 * Loads radar station metadata from a space-separated text file into static lookups keyed by
 * upper-case station name. Ingest must run before getRadar or Add, since it creates RadarEntries
 * and All; stations added later with Add go into RadarEntries only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace GURU2.Data.Metadata
{
    public class RadarIndex
    {
        /// <summary>
        /// Set to 1 by Ingest when the file cannot be opened; Ingest does not set it back to 0.
        /// </summary>
        public static int Error = 0;//1 = No file found
        public static Dictionary<string, Radar> RadarEntries = null;
        public static List<Radar> All = null;

        public RadarIndex()
        {
        }

        public static void Ingest(string path)
        {
            // Both collections are replaced on each call, so an earlier load is discarded even if
            // opening the file then fails.
            Data.Metadata.RadarIndex.RadarEntries = new Dictionary<string, Radar>();
            Data.Metadata.RadarIndex.All = new List<Radar>();

            StreamReader FileStream;
            try
            {
                FileStream = new StreamReader(path);
            }
            catch
            {
                Error = 1;
                return;
            }

            // Line feeds are removed and lines split on carriage returns; the first line is taken
            // as a header and skipped.
            string[] Contents = FileStream.ReadToEnd().Replace("\n", "").Split('\r');
            for (int i = 1; i < Contents.Length; i++)
            {
                if(Contents[i].Length == 0 || Contents[i].StartsWith(";"))
                {
                    continue;
                }
                // Fields: 0 station, 1 WFO, 2 latitude, 3 longitude, 4 elevation, 5 tower height,
                // 6 state, then the location words, joined back with single spaces.
                string[] Columns = Contents[i].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string Station = Columns[0].ToUpper();
                double Latitude = Convert.ToDouble(Columns[2], CultureInfo.InvariantCulture);
                double Longitude = Convert.ToDouble(Columns[3], CultureInfo.InvariantCulture);
                double Elevation = Convert.ToDouble(Columns[4], CultureInfo.InvariantCulture);
                double TowerHeight = Convert.ToDouble(Columns[5], CultureInfo.InvariantCulture);
                string State = "";
                if(Columns.Length >= 7)
                {
                    State = Columns[6];
                }
                string Location = "";
                for (int ii = 7; ii < Columns.Length; ii++)
                {
                    Location = Location + Columns[ii] + " ";
                }
                Location = Location.TrimEnd();
                Radar current = new Radar(double.NegativeInfinity);//Frequency is ignored here, its a data issue, not a metadata one.
                current.Name = Station;
                current.Latitude = Latitude;
                current.Longitude = Longitude;
                current.AltitudeMSL = Elevation;
                current.AntennaHeightAGL = TowerHeight;
                current.WFO = Columns[1].ToUpper();
                current.Location = Location;
                current.State = State;
                // A station listed twice makes Dictionary.Add throw, ending the load with the
                // entries read so far.
                Data.Metadata.RadarIndex.RadarEntries.Add(Station, current);
                Data.Metadata.RadarIndex.All.Add(current);
            }
        }

        /// <summary>
        /// Keys are upper-cased by Ingest and the lookup is case-sensitive, so pass an upper-case
        /// ID; unknown IDs give null.
        /// </summary>
        public static Radar getRadar(string ID)
        {
            if (Data.Metadata.RadarIndex.RadarEntries.ContainsKey(ID))
            {
                return Data.Metadata.RadarIndex.RadarEntries[ID];
            }
            else
            {
                return null;
            }
        }

        public static void Add(string ID, double Latitude, double Longitude, double Elevation, double TowerHeight, double Beamwidth, double Frequency)
        {
            Radar current = new Radar(double.NegativeInfinity);
            current.Name = ID;
            current.Latitude = Latitude;
            current.Longitude = Longitude;
            current.AltitudeMSL = Elevation;
            current.AntennaHeightAGL = TowerHeight;
            // Throws if ID is already present.
            Data.Metadata.RadarIndex.RadarEntries.Add(ID, current);
        }
    }
}
