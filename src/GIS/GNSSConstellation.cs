/*
 * Collects satellite data per navigation system: AddTrackingData appends satellite identifier
 * strings to one of five tracking lists, and AddViewData appends satellite objects to one of five
 * in-view lists. Both methods pick the system from an integer code. AddViewData also counts the
 * segments received for each system against the expected count passed in with each segment.
 * IsPopulated becomes true once any single system's received count equals its expected count.
 * Nothing in this class clears lists, counters or flags, so an instance that is reused keeps
 * appending to its earlier data.
 */
using System.Collections.Generic;

namespace GURU2.GIS
{
    public class GNSSConstellation
    {
        /// <summary>
        /// Set only by AddViewData and never reset here, so once any system completes, it stays
        /// true for the life of the instance; IsStale is neither read nor written in this class.
        /// </summary>
        public bool IsPopulated = false;
        public bool IsStale = false;

        /// <summary>
        /// Each segment call overwrites the expected count, while the received count only
        /// increases. With expected_segments 3, after the first call received is 1 against 3, and
        /// on the third call 3 equals 3, which sets IsPopulated.
        /// </summary>
        public int GPS_ViewMessagesExpected = 0;
        public int GPS_ViewMessagesReceived = 0;
        public List<GNSSSatellite> GPS_InView = new List<GNSSSatellite>();

        public int GLONASS_ViewMessagesExpected = 0;
        public int GLONASS_ViewMessagesReceived = 0;
        public List<GNSSSatellite> GLONASS_InView = new List<GNSSSatellite>();

        public int Galileo_ViewMessagesExpected = 0;
        public int Galileo_ViewMessagesReceived = 0;
        public List<GNSSSatellite> Galileo_InView = new List<GNSSSatellite>();

        public int BeiDou_ViewMessagesExpected = 0;
        public int BeiDou_ViewMessagesReceived = 0;
        public List<GNSSSatellite> BeiDou_InView = new List<GNSSSatellite>();

        public int QZSS_ViewMessagesExpected = 0;
        public int QZSS_ViewMessagesReceived = 0;
        public List<GNSSSatellite> QZSS_InView = new List<GNSSSatellite>();

        /// <summary>
        /// Identifiers are stored exactly as given, and duplicates are kept because items are added
        /// without any check.
        /// </summary>
        public List<string> GPS_Tracking = new List<string>();
        public List<string> GLONASS_Tracking = new List<string>();
        public List<string> Galileo_Tracking = new List<string>();
        public List<string> BeiDou_Tracking = new List<string>();
        public List<string> QZSS_Tracking = new List<string>();

        public GNSSConstellation()
        {
        }

        /// <summary>
        /// Codes other than -1 through 4 match no case and add nothing. A null list throws once
        /// foreach starts enumerating it, but an empty list adds nothing.
        /// </summary>
        public void AddTrackingData( List<string> satellites, int system)
        {
            switch (system)
            {
                case 1: //GPS
                    foreach(string sat in satellites)
                    {
                        GPS_Tracking.Add(sat);
                    }
                    break;
                case 2: //GLONASS
                    foreach (string sat in satellites)
                    {
                        GLONASS_Tracking.Add(sat);
                    }
                    break;
                case 3: //GALILEO
                    foreach (string sat in satellites)
                    {
                        Galileo_Tracking.Add(sat);
                    }
                    break;
                case 4: //BeiDou
                    foreach (string sat in satellites)
                    {
                        BeiDou_Tracking.Add(sat);
                    }
                    break;
                case 0: //QZSS
                    foreach (string sat in satellites)
                    {
                        QZSS_Tracking.Add(sat);
                    }
                    break;
                // Each string is copied into all five lists, so one call with two identifiers adds
                // ten entries in total.
                case -1: //Used by NMEA messages
                    foreach (string sat in satellites)
                    {
                        GPS_Tracking.Add(sat);
                        GLONASS_Tracking.Add(sat);
                        Galileo_Tracking.Add(sat);
                        BeiDou_Tracking.Add(sat);
                        QZSS_Tracking.Add(sat);
                    }
                    break;
            }
        }

        /// <summary>
        /// The received counter is incremented before the equality test, so the comparison includes
        /// the current segment. Unknown codes leave every counter and list unchanged.
        /// </summary>
        public void AddViewData(List<GNSSSatellite> satellites, int system, int expected_segments)
        {
            switch (system)
            {
                case 1: //GPS
                    GPS_ViewMessagesReceived++;
                    GPS_ViewMessagesExpected = expected_segments;
                    // The test uses equality rather than greater-or-equal, so if more segments
                    // arrive without a reset, for example 4 received against 3 expected, the flag
                    // is not set again; it simply stays as it already was.
                    if (GPS_ViewMessagesReceived == GPS_ViewMessagesExpected) { IsPopulated = true; }
                    foreach (GNSSSatellite sat in satellites)
                    {
                        GPS_InView.Add(sat);
                    }
                    break;
                case 2: //GLONASS
                    GLONASS_ViewMessagesReceived++;
                    GLONASS_ViewMessagesExpected = expected_segments;
                    if (GLONASS_ViewMessagesReceived == GLONASS_ViewMessagesExpected) { IsPopulated = true; }
                    foreach (GNSSSatellite sat in satellites)
                    {
                        GLONASS_InView.Add(sat);
                    }
                    break;
                case 3: //GALILEO
                    Galileo_ViewMessagesReceived++;
                    Galileo_ViewMessagesExpected = expected_segments;
                    if (Galileo_ViewMessagesReceived == Galileo_ViewMessagesExpected) { IsPopulated = true; }
                    foreach (GNSSSatellite sat in satellites)
                    {
                        Galileo_InView.Add(sat);
                    }
                    break;
                case 4: //BeiDou
                    BeiDou_ViewMessagesReceived++;
                    BeiDou_ViewMessagesExpected = expected_segments;
                    if (BeiDou_ViewMessagesReceived == BeiDou_ViewMessagesExpected) { IsPopulated = true; }
                    foreach (GNSSSatellite sat in satellites)
                    {
                        BeiDou_InView.Add(sat);
                    }
                    break;
                // Code 0 is handled here and in AddTrackingData, but AddViewData has no -1 case,
                // so view data is never spread across all systems.
                case 0: //QZSS
                    QZSS_ViewMessagesReceived++;
                    QZSS_ViewMessagesExpected = expected_segments;
                    if (QZSS_ViewMessagesReceived == QZSS_ViewMessagesExpected) { IsPopulated = true; }
                    foreach (GNSSSatellite sat in satellites)
                    {
                        QZSS_InView.Add(sat);
                    }
                    break;
            }
        }
    }
}
