using System;
using System.Collections.Generic;
using System.IO;
using GURU.Core.IO;

namespace GURU2.Data
{
    //https://apps.dtic.mil/sti/tr/pdf/ADA284108.pdf
    //https://www.hurricanescience.org/resources/deductiontools/
    public class HRDGrid
    {
        public int ID;
        public string FileType;
        public string FlightIdentifier;
        public string Objective;
        public string Radar;
        public string Description;
        public string CreationTimestamp;
        public string FlightLevelFile;
        public int XDim;
        public int YDim;
        public int ZDim;
        public int CompositeSweeps;
        public int DataCenter;  // -1: remapped to an aircraft-relative grid
        public int Unfolded;
        public int AttenuationCorrection;
        public int EditingFlag;
        public int Spare01;
        public int Spare02;
        public float StartTimeSeconds;
        public float EndTimeSeconds;
        public float ReferenceLatitude;
        public float ReferenceLongitude;
        public float XScaleKilometers;
        public float YScaleKilometers;
        public float ZScaleKilometers;
        public float XOffset;
        public float YOffset;
        public float ZOffset;
        public float RotationAvgTrack;
        public float RadarAltitude;
        public float Calibration01; //Gain
        public float Calibration02; //No info
        public float AzimuthCorrection;
        public float ElevationCorrection;
        public float ReflectivityThreshold;
        public float PowerOrDBZThredhold;
        public float PitchCorrection;
        public float DriftCorrection;
        public float RollCorrection;
        public float RadarRange;
        public float TailBrightBandHeight;
        public float TailBrightBandDepth;
        public float[,] Data;
        public DateTime StartTime;
        public DateTime EndTime;

        //Cross-checks and extents against the stream the sweep was read from
        public int RecordMarkerMismatches;  //Record markers that did not match the size of their row
        public long TrailingBytes;          //Bytes past this sweep, 0 if the stream cannot be measured
        public long StartOffset;            //Where this sweep began in the stream
        public long SweepBytes;             //Size of this sweep in bytes
        public bool TimesInverted;          //End time was before start time by no more than 12 hours, so it is not taken as a midnight roll-over
        public int AdditionalSweeps;        //How many sweeps of this size fit in the bytes after this one

        //Size of everything the header declares past its own length marker
        public const int HeaderPayloadBytes = 256;

        //XDim * YDim above this is junk in the header
        public const int MaxCells = 16777216;

        public bool IsAircraftRelative { get { return DataCenter == -1; } }

        /// <summary>
        /// Reads one sweep starting at the beginning of the stream
        /// </summary>
        public HRDGrid(Stream s) : this(s, 0) { }

        public float Min = float.PositiveInfinity;
        public float Max = float.NegativeInfinity;

        /// <summary>
        /// Reads one sweep starting at StartOffset. The position after the read is where the next sweep starts; ReadAll uses this to take every sweep in a file.
        /// </summary>
        public HRDGrid(Stream s, long StartOffset)
        {
            this.StartOffset = StartOffset;
            if (s.CanSeek) { s.Position = StartOffset; }
            else if (StartOffset != 0) { throw new ArgumentException("Reading a sweep past the first one needs a seekable stream."); }

            DualBinaryReader br = new DualBinaryReader(s);
            // This word is the header's leading record marker. SweepStartsAt accepts a sweep only
            // when it equals 256.
            ID = br.ReadInt32BE();
            FileType = new string(br.ReadChars(4));
            FlightIdentifier = new string( br.ReadChars(8));
            Objective = new string(br.ReadChars(12));
            Radar = new string(br.ReadChars(4));

            //Parse date to two digit year...
            int Year = 2000 + Convert.ToInt32(FlightIdentifier.Substring(0, 2));
            // Two-digit years 00..80 map to 2000..2080 and 81..99 to 1981..1999, so "93" becomes
            // 1993. Non-digit or out-of-range date fields throw here, before any size check.
            if(Year > 2080)
            {
                Year = Year - 100;
            }
            int Month = Convert.ToInt32(FlightIdentifier.Substring(2, 2));
            int Day = Convert.ToInt32(FlightIdentifier.Substring(4, 2));
            DateTime StartDate = new DateTime(Year, Month, Day);

            Description = new string(br.ReadChars(32));
            CreationTimestamp = new string(br.ReadChars(32));
            FlightLevelFile = new string(br.ReadChars(28));

            XDim = br.ReadInt32BE();
            YDim = br.ReadInt32BE();
            ZDim = br.ReadInt32BE();

            CompositeSweeps = br.ReadInt32BE();
            DataCenter = br.ReadInt32BE();
            Unfolded = br.ReadInt32BE();
            AttenuationCorrection = br.ReadInt32BE();
            EditingFlag = br.ReadInt32BE();
            Spare01 = br.ReadInt32BE();
            Spare02 = br.ReadInt32BE();

            StartTimeSeconds = br.ReadSingleBE();
            EndTimeSeconds = br.ReadSingleBE();
            // Times are seconds after midnight of the flight date, so 3600 is 01:00.
            StartTime = StartDate.AddSeconds((double)StartTimeSeconds);
            EndTime = StartDate.AddSeconds((double)EndTimeSeconds);
            // For a start of 82800 (23:00) and an end of 1800 (00:30), the gap is 81000 > 43200,
            // so the end moves to 00:30 the next day. A gap of 600 instead sets TimesInverted.
            if (EndTimeSeconds < StartTimeSeconds)
            {
                //A mission that crosses midnight has an end time earlier in the day than the start. Roll the end over when it is more than half a day earlier; otherwise leave the times as written.
                if (StartTimeSeconds - EndTimeSeconds > 43200f) { EndTime = EndTime.AddDays(1); }
                else { TimesInverted = true; }
            }

            ReferenceLatitude = br.ReadSingleBE();
            ReferenceLongitude = br.ReadSingleBE();
            XScaleKilometers = br.ReadSingleBE();
            YScaleKilometers = br.ReadSingleBE();
            ZScaleKilometers = br.ReadSingleBE();
            XOffset = br.ReadSingleBE();
            YOffset = br.ReadSingleBE();
            ZOffset = br.ReadSingleBE();
            RotationAvgTrack = br.ReadSingleBE();
            RadarAltitude = br.ReadSingleBE();
            Calibration01 = br.ReadSingleBE();
            Calibration02 = br.ReadSingleBE();
            AzimuthCorrection = br.ReadSingleBE();
            ElevationCorrection = br.ReadSingleBE();
            ReflectivityThreshold = br.ReadSingleBE();
            PowerOrDBZThredhold = br.ReadSingleBE();
            PitchCorrection = br.ReadSingleBE();
            DriftCorrection = br.ReadSingleBE();
            RollCorrection = br.ReadSingleBE();
            RadarRange = br.ReadSingleBE();
            TailBrightBandHeight = br.ReadSingleBE();
            TailBrightBandDepth = br.ReadSingleBE();

            // The long product keeps a large XDim * YDim from overflowing int. The check runs
            // before any grid allocation, so a junk header cannot request a huge array.
            if (XDim <= 0 || YDim <= 0 || (long)XDim * YDim > MaxCells)
            {
                throw new Exception("HRD grid has invalid dimensions " + XDim + " x " + YDim + ".");
            }

            // Written as !(v > 0) so that NaN is rejected along with zero and negatives.
            if (!(XScaleKilometers > 0) || !(YScaleKilometers > 0))
            {
                throw new Exception("HRD grid has invalid cell size " + XScaleKilometers + " x " + YScaleKilometers + " km.");
            }

            //Rows are stored last to first, each as a Fortran record (leading and trailing 4-byte length marker), with two 8-bit cells packed into each 16-bit word.
            ushort[] Packed = new ushort[(XDim * YDim + 1) / 2 + 2];
            // Packed is indexed from 1, and index 0 is never filled. With an odd XDim, a word can
            // straddle two rows and is stored in both records. For XDim 3, rows 1 and 2 both hold
            // word 2, and row 1, read last, overwrites it.
            for (int l = 0; l < YDim; l++)
            {
                int Row = YDim - l; //1..YDim
                int FirstWord = ((Row - 1) * XDim + 2) / 2;
                int LastWord = (Row * XDim + 1) / 2;
                int WordCount = LastWord - FirstWord + 1;
                // On the first row, this is the marker that closes the header record.
                br.ReadInt32BE(); //Closing marker of the previous record
                // A wrong marker is only counted. The row is still read with the computed word
                // count.
                if (br.ReadInt32BE() != WordCount * 2) { RecordMarkerMismatches++; }
                for (int k = FirstWord; k <= LastWord; k++)
                {
                    Packed[k] = br.ReadUInt16BE();
                }
            }
            if (s.CanSeek)
            {
                //A sweep ends with a second length marker that closes the record it is inside; anything still left over can only be another sweep, or other bytes.
                if (s.Length - s.Position >= 4) { br.ReadInt32BE(); }
                // The closing marker is read only when 4 bytes remain, so a sweep missing it still
                // parses.
                SweepBytes = s.Position - StartOffset;
                TrailingBytes = s.Length - s.Position;
                if (TrailingBytes > 0 && SweepBytes > 0)
                {
                    // Integer division. Three sweeps of 10000 bytes leave 20000 trailing bytes
                    // after the first, giving 2.
                    AdditionalSweeps = (int)(TrailingBytes / SweepBytes);
                }
            }

            Data = new float[XDim, YDim];
            for (int y = 0; y < YDim; y++)
            {
                for (int x = 0; x < XDim; x++)
                {
                    // Cell numbers run from 1. An odd number takes the high byte of its word and
                    // an even one the low byte. Data[x, 0] is row 1, which comes last in the file.
                    int IntInd = (x + 1) + y*XDim;
                    int Index = (IntInd + 1) / 2;
                    int dBZ16 = IntInd % 2 == 1 ? Packed[Index] >> 8 : Packed[Index] & 0xFF;
                    // 64 maps to 0 dBZ, 130 to 33 dBZ and 2 to -31 dBZ.
                    float dBZ = (dBZ16 - 64f) / 2f;
                    //0 and 1 are replacement codes, not reflectivity values
                    if (dBZ16 <= 1) { dBZ = float.NegativeInfinity; }
                    Data[x, y] = dBZ;
                    // Replacement codes are left out of Min and Max. If every cell is one, they
                    // stay at their infinite starting values.
                    if (!float.IsNegativeInfinity(dBZ))
                    {
                        if (dBZ > Max) { Max = dBZ; }
                        if (dBZ < Min) { Min = dBZ; }
                    }
                }
            }
        }

        /// <summary>
        /// True if a length-prefixed sweep (256-byte payload) begins at Offset. A stream that cannot be read there simply does not.
        /// </summary>
        public static bool SweepStartsAt(Stream s, long Offset)
        {
            // The minimum is the leading marker, the 256-byte payload and the closing marker. The
            // caller's stream position is always restored.
            if (!s.CanSeek || s.Length - Offset < 4 + HeaderPayloadBytes + 4) { return false; }
            long Keep = s.Position;
            try
            {
                s.Position = Offset;
                return new DualBinaryReader(s).ReadInt32BE() == HeaderPayloadBytes;
            }
            catch { return false; }
            finally { s.Position = Keep; }
        }

        /// <summary>
        /// Every sweep in the stream, in file order. A later sweep that starts more than 12 hours before the previous one is moved forward a day at a time. When a later sweep cannot be placed, UnreadBytes is what was left; when it cannot be read, Error says where reading stopped.
        /// </summary>
        public static List<HRDGrid> ReadAll(Stream s, out long UnreadBytes, out string Error)
        {
            List<HRDGrid> Sweeps = new List<HRDGrid>();
            UnreadBytes = 0;
            Error = null;

            // Unlike later sweeps, a failure on the first sweep propagates to the caller.
            HRDGrid First = new HRDGrid(s);
            Sweeps.Add(First);
            if (!s.CanSeek) { return Sweeps; }

            long Offset = First.StartOffset + First.SweepBytes;
            while (Offset < s.Length)
            {
                if (!SweepStartsAt(s, Offset))
                {
                    UnreadBytes = s.Length - Offset;
                    break;
                }
                HRDGrid Next;
                try { Next = new HRDGrid(s, Offset); }
                catch (Exception ex)
                {
                    Error = "sweep " + (Sweeps.Count + 1) + " at byte " + Offset + " could not be read: " + ex.Message;
                    UnreadBytes = s.Length - Offset;
                    break;
                }
                // Stops rather than looping on an offset that would not advance.
                if (Next.SweepBytes <= 0) { break; }
                HRDGrid Prev = Sweeps[Sweeps.Count - 1];

                //A sweep that seems to start well before the previous one has crossed midnight, so its times move up with the date.
                while (Next.StartTime.AddHours(12) < Prev.StartTime)
                {
                    // Shifts a day at a time until the sweep is no more than 12 hours before the
                    // previous one. For example, 00:05 after 23:50 on the same date becomes 00:05
                    // the next day.
                    Next.StartTime = Next.StartTime.AddDays(1);
                    Next.EndTime = Next.EndTime.AddDays(1);
                }

                Sweeps.Add(Next);
                Offset += Next.SweepBytes;
            }
            return Sweeps;
        }

        /// <summary>
        /// Only the fixed header fields are checked. Zero dimensions pass here but are rejected by
        /// the constructor.
        /// </summary>
        public static bool isHRDGrid(Stream s)
        {
            DualBinaryReader br = new DualBinaryReader(s);
            try
            {
                br.ReadInt32BE(); //Seems to always be 256; actually the length of this header
                br.ReadChars(4); //File type
                br.ReadChars(8); //Flight identifier, starting with the date (Year, Month, Day)
                br.ReadChars(12); //Storm name/mission type
                string radar = new string(br.ReadChars(4)).Trim();
                br.ReadChars(32); //FileDescription;
                br.ReadChars(32); //CreationTimeStamp;
                br.ReadChars(28); //FlightlevelFilename;

                int XDim = br.ReadInt32BE();
                int YDim = br.ReadInt32BE();
                int ZDim = br.ReadInt32BE();

                return (radar == "LF" || radar == "TAIL" || radar == "LB") && XDim >= 0 && YDim >= 0 && ZDim >= 0;
            }
            catch { return false; }
            finally
            {
                // A seekable stream is rewound to 0, not to where it was. A non-seekable one keeps
                // the header bytes consumed.
                if (s.CanSeek) { s.Position = 0; }
            }
        }
    }
}
