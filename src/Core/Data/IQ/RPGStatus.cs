/*
 * Holds one mutable snapshot of the RPG connection and the latest status frame's scan, pulse and
 * site values as public fields; Copy hands out a detached duplicate of it.
 */
using System;

namespace GURU.Core.Data.IQ
{
    /// <summary>
    /// Snapshot of the RPG link and of the last status frame. A latitude of -999 means no position.
    /// </summary>
    public class RPGStatus
    {
        public bool TCP_connected;
        public double PacketRate;
        public long Bitrate;
        public string Pulse_Sequence = "";
        public float LastAzimuth;
        public float LastElevation;
        public int LastScan;
        public int LastPRFMode;
        public double LastRange;
        public float LastNyquist;
        public double LastPRT1;
        public double LastPRT2;
        public float LastGateSize;
        public int LastNGates;
        public float LastPulseWidth;
        public float LastFrequencyGHz_0;
        public float LastFrequencyGHz_1;
        public double LastLatitude = -999.0;
        public double LastLongitude = -999.0;
        public double LastAltitudeMSL;
        public string LastStatusTime = "";
        public DateTime LastPacketTime = DateTime.MinValue;

        /// <summary>
        /// MemberwiseClone is a shallow copy, but every field is a value type or an immutable
        /// string, so the copy shares nothing that later writes to this instance could change.
        /// </summary>
        internal RPGStatus Copy()
        {
            return (RPGStatus)MemberwiseClone();
        }
    }
}
