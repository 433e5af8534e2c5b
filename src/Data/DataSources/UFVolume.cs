/*
 * Parses a Universal Format radar file into rays and sweeps. UFVolume.FromFile reads the whole
 * decompressed stream into one byte array and walks it record by record. It hands each record's
 * start offset to UFRay, which reads the mandatory header, the data header and each field header
 * through the shared Word and Chars helpers, then converts the gate words to floats. Every header
 * position inside a record is a 1-based word number relative to the record start, taken from
 * pointer words in the record itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GURU2.Data.DataSources
{
    /// <summary>
    /// A Universal Format file: one "UF" record per ray, in 16-bit big-endian words, either back
    /// to back or each wrapped in 4-byte record lengths. Consecutive rays with the same sweep
    /// number form a sweep.
    /// </summary>
    public class UFVolume
    {
        public List<UFRay> Rays = new List<UFRay>();
        /// <summary>
        /// Each inner list is a run of consecutive rays that share a sweep number, so a number that
        /// comes back after a different one starts a new sweep.
        /// </summary>
        public List<List<UFRay>> Sweeps = new List<List<UFRay>>();

        public static UFVolume FromFile(DataFile df)
        {
            Stream s = df.DecompressedStream;
            // Rewinding means the whole file is read no matter where an earlier reader left the
            // stream.
            s.Position = 0;
            byte[] buf = new byte[s.Length];
            s.ReadExactly(buf, 0, buf.Length);

            UFVolume ret = new UFVolume();
            int pos = 0;
            // This starts below any short value, so the first ray always opens a sweep.
            int lastSweep = int.MinValue;
            while (buf.Length - pos >= 4)
            {
                // A record that does not begin with the UF letters is taken to be preceded by a
                // 4-byte length, which is skipped.
                bool blocked = !(buf[pos] == 'U' && buf[pos + 1] == 'F');
                int start = blocked ? pos + 4 : pos;
                // Requires the UF letters and the length word inside the buffer. Failing this on
                // the first record means the data is not UF; failing it later ends the read and
                // keeps the rays found so far.
                if (start + 4 > buf.Length || buf[start] != 'U' || buf[start + 1] != 'F')
                {
                    if (ret.Rays.Count == 0)
                        throw new InvalidDataException("Not a UF file.");
                    break;
                }
                // Word 2 is the record length in 16-bit words, doubled here to bytes: a record of
                // 100 words spans 200 bytes.
                int length = UFRay.Word(buf, start, 2) * 2;
                if (start + length > buf.Length)
                    throw new EndOfStreamException("UF record " + (ret.Rays.Count + 1) + " is truncated.");

                UFRay ray = new UFRay(buf, start);
                ret.Rays.Add(ray);
                if (ray.MandatoryHeader.SweepNumber != lastSweep)
                {
                    ret.Sweeps.Add(new List<UFRay>());
                    lastSweep = ray.MandatoryHeader.SweepNumber;
                }
                ret.Sweeps[ret.Sweeps.Count - 1].Add(ray);

                // In the blocked form, the 4 bytes after the record are skipped too: a record at 0
                // whose word 2 is 100 puts the next record at 4 + 200 + 4 = 208.
                pos = start + length + (blocked ? 4 : 0);
            }
            return ret;
        }
    }

    public class UFRay
    {
        public UFMandatoryHeader MandatoryHeader;
        public UFDataHeader DataHeader;
        public List<UFFieldHeader> FieldHeaders = new List<UFFieldHeader>();
        /// <summary>Gate values per field in met units; missing gates are negative infinity.</summary>
        public List<float[]> Data = new List<float[]>();

        /// <summary>The 1-based word n of the record starting at byte start, signed.</summary>
        internal static short Word(byte[] b, int start, int n)
        {
            // Word 1 sits at the record start, so n = 2 reads bytes start+2 and start+3, high byte
            // first.
            int i = start + 2 * (n - 1);
            return (short)((b[i] << 8) | b[i + 1]);
        }

        internal static string Chars(byte[] b, int start, int n, int words)
        {
            // Takes 2 bytes per word, drops NUL padding and trims spaces, so a four-word name
            // yields at most 8 characters.
            return Encoding.ASCII.GetString(b, start + 2 * (n - 1), 2 * words).Replace("\0", "").Trim();
        }

        public UFRay(byte[] b, int start)
        {
            MandatoryHeader = new UFMandatoryHeader(b, start);
            // Word 5 points to the data header. The field header pointers sit at dh+4, dh+6 and so
            // on, each right after its two-character field name.
            int dh = Word(b, start, 5);
            DataHeader = new UFDataHeader(b, start, dh);
            for (int f = 0; f < DataHeader.DataTypes.Count; f++)
            {
                int fh = Word(b, start, dh + 4 + 2 * f);
                UFFieldHeader h = new UFFieldHeader(b, start, fh);
                FieldHeaders.Add(h);

                // In a field header, word fh gives the position of the first gate word, fh+1 the
                // scale factor and fh+5 the gate count.
                int first = Word(b, start, fh);
                float scale = Word(b, start, fh + 1);
                float[] gates = new float[Word(b, start, fh + 5)];
                for (int g = 0; g < gates.Length; g++)
                {
                    short v = Word(b, start, first + g);
                    // A stored 2534 with scale 100 becomes 25.34. The missing-data word from
                    // header word 45 maps to negative infinity before any scaling.
                    gates[g] = v == MandatoryHeader.MissingData ? float.NegativeInfinity : v / scale;
                }
                Data.Add(gates);
            }
        }
    }

    /// <summary>The 45-word mandatory header of a UF record.</summary>
    public class UFMandatoryHeader
    {
        public string RadarName;
        public double Latitude, Longitude;
        public double AntennaHeightASL;
        public int Year, Month, Day, Hour, Minute, Second;
        public double Azimuth, Elevation, FixedAngle;
        public int SweepMode;
        internal int SweepNumber;
        internal short MissingData;

        public UFMandatoryHeader(byte[] b, int s)
        {
            SweepNumber = UFRay.Word(b, s, 10);
            RadarName = UFRay.Chars(b, s, 11, 4);
            // Degrees, minutes and seconds in units of 1/64 s: words 35, 10 and 1920 give 35 +
            // 10/60 + 30/3600 = 35.175.
            Latitude = UFRay.Word(b, s, 19) + UFRay.Word(b, s, 20) / 60.0 + UFRay.Word(b, s, 21) / 64.0 / 3600.0;
            Longitude = UFRay.Word(b, s, 22) + UFRay.Word(b, s, 23) / 60.0 + UFRay.Word(b, s, 24) / 64.0 / 3600.0;
            AntennaHeightASL = UFRay.Word(b, s, 25);
            Year = UFRay.Word(b, s, 26);
            // Two-digit years below 70 are taken as 20xx and the rest as 19xx: 5 becomes 2005 and
            // 99 becomes 1999.
            if (Year < 100)
                Year += Year < 70 ? 2000 : 1900;
            Month = UFRay.Word(b, s, 27);
            Day = UFRay.Word(b, s, 28);
            Hour = UFRay.Word(b, s, 29);
            Minute = UFRay.Word(b, s, 30);
            Second = UFRay.Word(b, s, 31);
            // Angles are stored in 1/64 degree, so 5760 reads as 90.0.
            Azimuth = UFRay.Word(b, s, 33) / 64.0;
            Elevation = UFRay.Word(b, s, 34) / 64.0;
            SweepMode = UFRay.Word(b, s, 35);
            FixedAngle = UFRay.Word(b, s, 36) / 64.0;
            MissingData = UFRay.Word(b, s, 45);
        }
    }

    /// <summary>The data header: the two-letter names of the ray's fields.</summary>
    public class UFDataHeader
    {
        public List<string> DataTypes = new List<string>();

        public UFDataHeader(byte[] b, int s, int position)
        {
            // Word position+2 holds the field count, and each field's name is one word at
            // position+3+2f.
            int fields = UFRay.Word(b, s, position + 2);
            for (int f = 0; f < fields; f++)
                DataTypes.Add(UFRay.Chars(b, s, position + 3 + 2 * f, 1));
        }
    }

    /// <summary>The header of one field of a ray.</summary>
    public class UFFieldHeader
    {
        public double StartRangeMeters;
        public double GateSize;
        /// <summary>In 1/64 cm, as stored.</summary>
        public double WavelengthCentimeters;
        public double Frequency;
        public double PRTMicroseconds;

        public UFFieldHeader(byte[] b, int s, int position)
        {
            // Start range is stored as whole kilometres plus metres: 2 and 250 give 2250 m.
            StartRangeMeters = UFRay.Word(b, s, position + 2) * 1000.0 + UFRay.Word(b, s, position + 3);
            GateSize = UFRay.Word(b, s, position + 4);
            WavelengthCentimeters = UFRay.Word(b, s, position + 11);
            // Converts the 1/64 cm value to metres and divides the speed of light by it: 640 is 10
            // cm, which gives about 2.998e9 Hz.
            Frequency = 299792458.0 / (WavelengthCentimeters / 64.0 / 100.0);
            PRTMicroseconds = UFRay.Word(b, s, position + 17);
        }
    }
}
