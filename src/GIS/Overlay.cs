/*
 * Holds simple GIS containers. One is a group of overlays tied to a single non-null time base; the
 * others are plain records for a local GNSS fix and for one satellite's azimuth, elevation and
 * signal level. The field initializers hold sentinel values that the constructors overwrite.
 */
using System;
using System.Collections.Generic;
namespace GURU2.GIS
{
    //Groups the overlays that share one high-resolution time base.
    public class HighResolutionOverlaySet
    {
        public readonly HighResolutionTimeBase TimeBase;
        public readonly List<Overlay> Overlays = new List<Overlay>();
        public HighResolutionOverlaySet(HighResolutionTimeBase TimeBase)
        {
            // The null check lets users of the set read TimeBase without testing it.
            if (TimeBase == null)
            {
                throw new ArgumentNullException("TimeBase");
            }
            this.TimeBase = TimeBase;
        }
    }
    public class LocalGNSSPosition
    {
        public DateTime FixTime = DateTime.MinValue;
        public double Latitude = Double.NegativeInfinity;
        public double Longitude = Double.NegativeInfinity;
        public double Altitude = Double.NegativeInfinity;
        public LocalGNSSPosition(DateTime time, double latitude, double longitude, double altitude)
        {
            FixTime = time;
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }
    }
    public class GNSSSatellite
    {
        /// <summary>
        /// Neither constructor sets System, so it stays at −1.
        /// </summary>
        public int System = -1;
        public string ID = "";
        public double Azimuth = Double.NegativeInfinity;
        public double Elevation = Double.NegativeInfinity;
        public int SignalLevel = -1;
        /// <summary>
        /// The snr argument is stored in SignalLevel.
        /// </summary>
        public GNSSSatellite(string id, double azimuth, double elevation, int snr)
        {
            ID = id;
            Azimuth = azimuth;
            Elevation = elevation;
            SignalLevel = snr;
        }
    }
}
