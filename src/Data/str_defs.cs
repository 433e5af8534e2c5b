/*
 * Parses fixed-layout binary header records into plain classes with public fields. Each class has
 * a static FromReader that reads its fields one after another from a shared BinaryReader and skips
 * unnamed spans with ReadBytes, so the caller must place the reader at the start of the record,
 * and the order of reads alone defines the layout. TaskConfigurationStructure chains the task
 * sub-records in sequence. TaskScanInfoStructure chooses one of four 200-byte variants by scan
 * mode. After the raw reads, several classes turn binary angles (fractions of a full turn) and
 * centimetre integers into degrees and metres.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace GURU2.Data
{
    /// <summary>
    /// Holds one product-end record: the raw fields in their stored order, plus derived doubles
    /// declared after FromReader. Only FromReader fills the derived doubles, so an instance built
    /// any other way keeps them at zero.
    /// </summary>
    public class ProductEndStructure
    {
        /// <summary>
        /// ReadChars then Trim fills every text field like this one; Trim strips surrounding
        /// whitespace, and NUL characters are not whitespace, so NUL padding stays in the string.
        /// </summary>
        public string SiteName;                       // 16  CHAR[16]
        public string IRISVersionProduct;             // 8   CHAR[8]
        public string IRISVersionIngest;              // 8   CHAR[8]
        public TimeStructure IngestTime;              // 12  struct TimeStruc
        // add2.18.19[26 bytes]                   // 26 STRUCT REQUIRED

        public short GMTOffsetLocalStandard;         // 2   I2
        public string IngestHardware;                 // 16  CHAR[16]
        public string IngestSite;                     // 16  CHAR[16]
        public short GMTOffsetRecordedStandard;      // 2   I2
        /// <summary>
        /// Binary angle: the full unsigned 32-bit range spans one turn, so 0x40000000 reads as 90°.
        /// FromReader stores the degree value in Latitude; BinaryLongitude converts the same way
        /// into Longitude.
        /// </summary>
        public uint BinaryLatitude;                  // 4   U4
        public uint BinaryLongitude;                // 4   U4
        public short AltitudeMSL;                     // 2   I2
        public short AntennaHeightAGL;                // 2   I2
        /// <summary>
        /// FromReader uses this as the divisor for NyquistVelocity and UnambiguousRange, so a zero
        /// here produces infinities rather than an exception.
        /// </summary>
        public int PRFHertz;                         // 4   I4
        public int PulseWidthMicroseconds;           // 4   I4
        public ushort SignalProcessorType;               // 2   U2
        public ushort TriggerRateScheme;                // 2   U2
        public short NSamples;                         // 2   I2
        public string ClutterFilterName;                 // CHAR[12]
        public ushort LinearBasedFilter;                 // 2   U2
        /// <summary>
        /// FromReader divides this by 100 to get WavelengthCentimeters, so the stored integer is
        /// treated as hundredths of a centimetre; it feeds FrequencyGHz and NyquistVelocity.
        /// </summary>
        public int RawWavelengthCentimeters;         // 4   I4
        public int TruncationHeightCentimeters;      // 4   I4 
        public int RangeToFirstGateCentimeters;      // 4   I4
        public int RangeToLastGateCentimeters;       // 4   I4
        /// <summary>
        /// ComputedGateSize divides the range span by GateCount - 1, so this count sets the gate
        /// spacing.
        /// </summary>
        public int GateCount;                        // 4   I4
        public ushort Flags;                             // 2 U2
        public short FileCount;                      // 2   I2
        public ushort Polarization;                      // 2   U2
        public short I0Calibration_H;                        // 2   I2
        public short NoiseCalibration_H;      
        public short RadarConstant_H;                        // 2   I2
        public ushort ReceiverBandwidthKHz;                   // 2   U2
        public short CurrentNoise_H;                   // I2
        public short CurrentNoise_V;                     // 2   I2
        public short LDROffset;                      // 2   I2
        public short ZDROffset;                      // I2
        public ushort TCFCalFlags1;                       // 2   U2
        public ushort TCFCalFlags2;                      // 2   U2
        public byte IDClass1;                        // I1
        public byte IDClass2;                        // I1
        public byte IDClass3;                        // I1
        public byte IDClass4;                        // I1
        public byte IDClass5;                        // I1
        public byte IDClass6;                        // I1
        // add 12 bytes struct required
        public uint BinaryStandardParallel1;         // 4   U4
        public uint BinaryStandardParallel2;         // 4   U4
        public uint EquatorialEarthRadiusCentimeters; // 4   U4
        public uint InverseFlattening;                // 4   U4
        public uint TaskFaultStatus;                  //  4   U4
        public uint CompositeInputSiteMask;           // 4   U4
        public ushort LogFilterNumber;                // 2  U2 
        public ushort ClutterMapApplied;                         // 2   U2
        public uint BinaryProjectionLatitudeReference; // 4   U4
        public uint BinaryProjectionLongitudeReference; // 4   U4
        public short ProductSequenceNumber;          // 2   I2
        // add 32 -- reserved
        public short MeltingLevelMeters;             // 2   I2
        public short AltitudeAboveReferenceHeight;   // 2   I2
        public short ProductResultsArrayElementCount; // 2   I2
        public byte MeanWindSpeed;                    // 1   I1
        /// <summary>
        /// Unlike the 32-bit angles, this one uses 8 bits, so one unit is 360/256 = 1.40625°.
        /// </summary>
        public byte BinaryMeanWindDirection;          // 1   U1
        // add 2 -- reserved
        public string TimeZone;                       // 8   CHAR[8]
        public uint OffsetToExtendedHeader;          //4   U4
        // add4 [4 bytes]                          //  4 STRUCT REQUIRED

        public static ProductEndStructure FromReader(BinaryReader br)
        {
            // Every read moves the reader forward, so the statements must stay in layout order.
            // Inserting, dropping or resizing a read shifts every field after it. BinaryReader
            // throws EndOfStreamException when a typed read runs past the data, but ReadBytes just
            // returns fewer bytes. ReadChars counts characters rather than bytes, so the offsets
            // line up only while the text fields hold single-byte characters under the reader's
            // encoding.
            ProductEndStructure endstru = new ProductEndStructure();
            endstru.SiteName = new String(br.ReadChars(16)).Trim();
            endstru.IRISVersionProduct = new String(br.ReadChars(8)).Trim();
            endstru.IRISVersionIngest = new String(br.ReadChars(8)).Trim();
            endstru.IngestTime = TimeStructure.FromReader(br);
            // Skips 28 bytes after the ingest time; the offset of every later field depends on
            // this exact count.
            br.ReadBytes(28); // Intentionally a struct
            endstru.GMTOffsetLocalStandard = br.ReadInt16();
            endstru.IngestHardware = new String(br.ReadChars(16)).Trim();
            endstru.IngestSite = new String(br.ReadChars(16)).Trim();
            endstru.GMTOffsetRecordedStandard = br.ReadInt16();
            endstru.BinaryLatitude = br.ReadUInt32();
            endstru.BinaryLongitude = br.ReadUInt32();
            endstru.AltitudeMSL = br.ReadInt16();
            endstru.AntennaHeightAGL = br.ReadInt16();
            endstru.PRFHertz = br.ReadInt32();
            endstru.PulseWidthMicroseconds = br.ReadInt32();
            endstru.SignalProcessorType = br.ReadUInt16();
            endstru.TriggerRateScheme = br.ReadUInt16();
            endstru.NSamples = br.ReadInt16();
            // This 12-character name sits between two 2-byte fields, so its width also sets the
            // alignment of everything after it.
            endstru.ClutterFilterName = new String(br.ReadChars(12)).Trim();
            endstru.LinearBasedFilter = br.ReadUInt16();
            endstru.RawWavelengthCentimeters = br.ReadInt32();
            endstru.TruncationHeightCentimeters = br.ReadInt32();
            endstru.RangeToFirstGateCentimeters = br.ReadInt32();
            endstru.RangeToLastGateCentimeters = br.ReadInt32();
            endstru.GateCount = br.ReadInt32();
            endstru.Flags = br.ReadUInt16();
            endstru.FileCount = br.ReadInt16();
            endstru.Polarization = br.ReadUInt16();
            endstru.I0Calibration_H = br.ReadInt16();
            endstru.NoiseCalibration_H = br.ReadInt16();
            endstru.RadarConstant_H = br.ReadInt16();
            endstru.ReceiverBandwidthKHz = br.ReadUInt16();
            endstru.CurrentNoise_H = br.ReadInt16();
            endstru.CurrentNoise_V = br.ReadInt16();
            endstru.LDROffset = br.ReadInt16();
            endstru.ZDROffset = br.ReadInt16();
            endstru.TCFCalFlags1 = br.ReadUInt16();
            endstru.TCFCalFlags2 = br.ReadUInt16();
            // Six single classifier bytes are read one at a time, then 12 unnamed bytes are
            // skipped before the standard parallels.
            endstru.IDClass1 = br.ReadByte();
            endstru.IDClass2 = br.ReadByte();
            endstru.IDClass3 = br.ReadByte();
            endstru.IDClass4 = br.ReadByte();
            endstru.IDClass5 = br.ReadByte();
            endstru.IDClass6 = br.ReadByte();
            br.ReadBytes(12);
            endstru.BinaryStandardParallel1 = br.ReadUInt32();
            endstru.BinaryStandardParallel2 = br.ReadUInt32();
            endstru.EquatorialEarthRadiusCentimeters = br.ReadUInt32();
            endstru.InverseFlattening = br.ReadUInt32();
            endstru.TaskFaultStatus = br.ReadUInt32();
            endstru.CompositeInputSiteMask = br.ReadUInt32();
            endstru.LogFilterNumber = br.ReadUInt16();
            endstru.ClutterMapApplied = br.ReadUInt16();
            endstru.BinaryProjectionLatitudeReference = br.ReadUInt32();
            endstru.BinaryProjectionLongitudeReference = br.ReadUInt32();
            endstru.ProductSequenceNumber = br.ReadInt16();
            // Skips a 32-byte unnamed span between ProductSequenceNumber and the melting level.
            br.ReadBytes(32);
            endstru.MeltingLevelMeters = br.ReadInt16();
            endstru.AltitudeAboveReferenceHeight = br.ReadInt16();
            endstru.ProductResultsArrayElementCount  = br.ReadInt16();
            endstru.MeanWindSpeed = br.ReadByte();
            endstru.BinaryMeanWindDirection = br.ReadByte();
            // Skips 2 bytes between the wind direction and the 8-character time zone.
            br.ReadBytes(2);
            endstru.TimeZone = new string(br.ReadChars(8)).Trim();
            endstru.OffsetToExtendedHeader = br.ReadUInt32();
            // Skips the last 4 bytes of the record so that the reader ends at the record boundary;
            // all reads are done after this.
            br.ReadBytes(4);
            // Division by 2^32 as a double gives the fraction of a turn. For example,
            // BinaryLatitude 0x20000000 gives 360 × 0.125 = 45°.
            endstru.Latitude = 360 * (endstru.BinaryLatitude / Math.Pow(2, 32));
            endstru.Longitude = 360 * (endstru.BinaryLongitude / Math.Pow(2, 32));
            // Values past 180° fold into the western half, so the longitude ends up in (-180,
            // 180]. Example: 0xC0000000 gives 270°, stored as -90°. Southern latitudes fold the
            // same way.
            if(endstru.Longitude > 180)
            {
                endstru.Longitude -= 360;
            }
            // The same fold as longitude, and again only for values above 180.
            if(endstru.Latitude > 180)
            {
                endstru.Latitude -= 360;
            }
            // The stored value is multiplied by 10 and the result stays an int; for example, 80
            // gives 800.
            endstru.PulseWidthNanoseconds = endstru.PulseWidthMicroseconds * 10;
            // Worked example: raw 1070 becomes 10.70 cm here, 0.107 m below, and 2.99792458e8 /
            // 0.107 ≈ 2.8018e9 Hz, so FrequencyGHz ≈ 2.80.
            endstru.WavelengthCentimeters = endstru.RawWavelengthCentimeters / 100.0;
            endstru.FrequencyGHz = (2.99792458e8 / (endstru.WavelengthCentimeters / 100.0)) / 1e9;
            endstru.TruncationHeightMeters = endstru.TruncationHeightCentimeters / 100.0;
            endstru.RangeToFirstGate = endstru.RangeToFirstGateCentimeters / 100.0;
            endstru.RangeToLastGate = endstru.RangeToLastGateCentimeters / 100.0;
            // GateCount - 1 is an int, but the numerator is double, so the division is floating
            // point. For example, first 100000 cm and last 5000000 cm give 1000 m and 50000 m;
            // with 981 gates, 49000 / 980 = 50 m. One gate divides by zero and yields infinity, or
            // NaN when the two ranges are equal, with no exception.
            endstru.ComputedGateSize =(endstru.RangeToLastGate - endstru.RangeToFirstGate) / (endstru.GateCount - 1);
            // The standard parallels and the projection latitude keep the raw [0,360) range; only
            // the projection longitude is folded below.
            endstru.StandardParallel1 = 360 * (endstru.BinaryStandardParallel1 / Math.Pow(2, 32));
            endstru.StandardParallel2 = 360 * (endstru.BinaryStandardParallel2 / Math.Pow(2, 32));
            endstru.ProjectionLatitudeReference = 360 * (endstru.BinaryProjectionLatitudeReference / Math.Pow(2, 32));
            endstru.ProjectionLongitudeReference = 360 * (endstru.BinaryProjectionLongitudeReference / Math.Pow(2, 32));
            if(endstru.ProjectionLongitudeReference > 180)
            {
                endstru.ProjectionLongitudeReference -= 360;
            }
            // Direction = 360 × byte / 256; for example, 64 gives 90° and 192 gives 270°.
            endstru.MeanWindDirection = 360 * (endstru.BinaryMeanWindDirection / Math.Pow(2, 8));
            // Equivalent to wavelength × PRF / 4. For example, 0.107 m at 1000 Hz gives 0.107 / (4
            // × 0.001) = 26.75.
            endstru.NyquistVelocity = (endstru.WavelengthCentimeters / 100.0) / (4.0 * (1.0 / endstru.PRFHertz));
            // Half the distance light travels in one pulse period. At 1000 Hz, 2.99792458e8 ×
            // 0.001 / 2 ≈ 149896 metres.
            endstru.UnambiguousRange = 2.99792458e8 * (1.0 / endstru.PRFHertz) / 2.0;
            return endstru;
        }

        /// <summary>
        /// This and every double field below are derived values that FromReader computes after all
        /// raw reads; they do not occupy bytes in the record.
        /// </summary>
        public double Latitude;
        public double Longitude;
        public int PulseWidthNanoseconds;
        public double WavelengthCentimeters;
        public double FrequencyGHz;
        public double TruncationHeightMeters;
        public double RangeToFirstGate;
        public double RangeToLastGate;
        public double ComputedGateSize;
        public double StandardParallel1;
        public double StandardParallel2;
        public double ProjectionLatitudeReference;
        public double ProjectionLongitudeReference;
        public double MeanWindDirection;
        public double NyquistVelocity;
        public double UnambiguousRange;

    }

    /// <summary>
    /// Holds one ingest configuration record; the reader consumes 468 bytes plus whatever
    /// TimeStructure.FromReader reads, counting each character as one byte.
    /// </summary>
    public class IngestConfigurationStructure
    {
        public string FileName;                      // 80 CHAR[80]
        public short DataFileCount;                  // 2   I2
        public short SweepsCompleted;                // 2   I2
        public int AllFileSize;                      // 4   I4
        public TimeStructure VolumeStartTime;        //12   STRUCT
        // add6 [12 bytes]                        // 12

        public short RayHeaderSize;                  // 2   I2
        public short ExtendedRayHeaderSize;          // 2   I2
        public short TaskConfigurationTableNumber;   // 2   I2
        public short PlaybackVersion;                // 2  I2
        // Add10 [4 bytes]                         // 4   R
        public string IRISVersion;                    // 8CHAR[8]
        public string HardwareSiteName;               // 16 CHAR[16]
        public short GMTOffsetLocalStandard;         // 2   I2
        public string SetupUtilitySiteName;           // 16 CHAR[16]
        public short GMTOffsetRecordedStandard;      // 2   I2
        public uint BinaryRadarLatitude;             // 4 U4
        public uint BinaryRadarLongitude;
        public short AltitudeMSL;                    // 2   I2
        public short AntennaHeightAGL;               // 2   I2
        public ushort RaysPer360;                        // 2   U2
        public ushort FirstRayIndex;                     // 2   U2
        public ushort RaysPerSweep;                      // 2   U2
        public short BytesPerGparam;                 // 2   I2
        public int AltitudeMSLCentimeters;           // 4   I4
        public int UCentimeters;                     // 4   I4
        public int VCentimeters;                     // 4   I4
        public int WCentimeters;                     // 4 I4
        public int StarboardOffset;                  // 4   I4
        public int BowOffset;                        // 4   I4
        public int UpOffset;                         // 4   I4
        public uint FaultStatus;                      // 4   U4
        public short MeltingLayerMSL;                // 2   I2
        // add2.18.9 -- remove 2 bytes
        public string Timezone;                       // CHAR[8]
        public uint Flags;                            // 4   U4
        public string ConfigurationName;              // 16  CHAR[16]
        // Reserved[228]

        public static IngestConfigurationStructure FromReader(BinaryReader br)
        {
            // Reads in the same strictly sequential way as ProductEndStructure.FromReader, so the
            // skips of 12, 4, 2 and 228 bytes hold the named fields at their offsets.
            IngestConfigurationStructure x = new IngestConfigurationStructure();
            x.FileName = new String(br.ReadChars(80)).Trim();
            x.DataFileCount = br.ReadInt16();
            x.SweepsCompleted = br.ReadInt16();
            x.AllFileSize = br.ReadInt32();
            x.VolumeStartTime = TimeStructure.FromReader(br);
            br.ReadBytes(12);   // Intenionally a struct since IRIS took oh so much time
            x.RayHeaderSize = br.ReadInt16();
            x.ExtendedRayHeaderSize = br.ReadInt16();
            x.TaskConfigurationTableNumber = br.ReadInt16();
            x.PlaybackVersion = br.ReadInt16();
            br.ReadBytes(4);    // Intentionally a struct since IRIS took oh so much time
            x.IRISVersion = new String(br.ReadChars(8)).Trim();
            x.HardwareSiteName = new String(br.ReadChars(16)).Trim();
            x.GMTOffsetLocalStandard = br.ReadInt16();
            x.SetupUtilitySiteName = new String(br.ReadChars(16)).Trim();
            x.GMTOffsetRecordedStandard = br.ReadInt16();
            x.BinaryRadarLatitude = br.ReadUInt32();
            // Converted below into RadarLongitude; the altitude and offset fields that follow are
            // left as raw integers.
            x.BinaryRadarLongitude = br.ReadUInt32();
            x.AltitudeMSL = br.ReadInt16();
            x.AntennaHeightAGL = br.ReadInt16();
            x.RaysPer360 = br.ReadUInt16();
            x.FirstRayIndex = br.ReadUInt16();
            x.RaysPerSweep = br.ReadUInt16();
            x.BytesPerGparam = br.ReadInt16();
            // The seven 4-byte values from here through UpOffset are read back to back with no
            // gap.
            x.AltitudeMSLCentimeters = br.ReadInt32();
            x.UCentimeters = br.ReadInt32();
            x.VCentimeters = br.ReadInt32();
            x.WCentimeters = br.ReadInt32();
            x.StarboardOffset = br.ReadInt32();
            x.BowOffset = br.ReadInt32();
            x.UpOffset = br.ReadInt32();
            x.FaultStatus = br.ReadUInt32();
            x.MeltingLayerMSL = br.ReadInt16();
            br.ReadBytes(2); // "Reserved8, Reserved9"? 
            x.Timezone = new string(br.ReadChars(8)).Trim();
            x.Flags = br.ReadUInt32();
            x.ConfigurationName = new string(br.ReadChars(16)).Trim();
            // The 228 trailing bytes are skipped so that the reader stops at the end of the
            // record, ready for whatever the caller reads next.
            br.ReadBytes(228);
            // RadarLatitude keeps the raw [0,360) range, while RadarLongitude is folded into
            // (-180, 180] just as in ProductEndStructure.
            x.RadarLatitude = 360 * (x.BinaryRadarLatitude / Math.Pow(2, 32));
            x.RadarLongitude = 360 * (x.BinaryRadarLongitude / Math.Pow(2, 32));
            if(x.RadarLongitude > 180)
            {
                x.RadarLongitude -= 360;
            }
            return x;
        }

        public double RadarLatitude;
        public double RadarLongitude;

    }

    /// <summary>
    /// Groups a whole task configuration: a structure header, seven task sub-records and a trailing
    /// comment block, in the order they are stored.
    /// </summary>
    public class TaskConfigurationStructure
    {
        public StructureHeaderStructure StructureHeader;
        public TaskScheduleInfoStructure TaskScheduleInfo;
        public TaskDSPInfoStructure TaskDSPInfo;
        public TaskCalibrationInfoStructure TaskCalibrationInfo;
        public TaskRangeInfoStructure TaskRangeInfo;
        public TaskScanInfoStructure TaskScanInfo;
        public TaskMiscellaneousInfoStructure TaskMiscellaneousInfo;
        public TaskEndInfoStructure TaskEndInfoStructure;
        public string Comments;

        public static TaskConfigurationStructure FromReader(BinaryReader br)
        {
            // The sub-readers run in stored order and share one reader. Each must consume exactly
            // its own record size; otherwise every later sub-record and Comments are read from the
            // wrong offset.
            TaskConfigurationStructure x = new TaskConfigurationStructure();
            x.StructureHeader = StructureHeaderStructure.FromReader(br);
            x.TaskScheduleInfo = TaskScheduleInfoStructure.FromReader(br);
            x.TaskDSPInfo = TaskDSPInfoStructure.FromReader(br);
            x.TaskCalibrationInfo = TaskCalibrationInfoStructure.FromReader(br);
            x.TaskRangeInfo = TaskRangeInfoStructure.FromReader(br);
            x.TaskScanInfo = TaskScanInfoStructure.FromReader(br);
            x.TaskMiscellaneousInfo = TaskMiscellaneousInfoStructure.FromReader(br);
            x.TaskEndInfoStructure = TaskEndInfoStructure.FromReader(br);
            // Comments take a fixed 720 characters, whatever EnteredCommentLength in
            // TaskMiscellaneousInfo holds; Trim strips only the surrounding whitespace.
            x.Comments = new string(br.ReadChars(720)).Trim();
            return x;
        }

    }

    /// <summary>
    /// Schedule part of the task: six 4-byte values and a 2-byte flag word, then 94 skipped bytes,
    /// for 120 bytes in all.
    /// </summary>
    public class TaskScheduleInfoStructure
    {
        public int StartTimeSeconds;
        public int StopTimeSeconds;
        public int DesiredSkipTimeSeconds;
        public int TimeLastRunSeconds;
        public int TimeUsedLastRunSeconds;
        public int RelativeDayLastRun;
        public ushort Flags;

        public static TaskScheduleInfoStructure FromReader(BinaryReader br)
        {
            TaskScheduleInfoStructure x = new TaskScheduleInfoStructure();
            x.StartTimeSeconds = br.ReadInt32();
            x.StopTimeSeconds = br.ReadInt32();
            x.DesiredSkipTimeSeconds = br.ReadInt32();
            x.TimeLastRunSeconds = br.ReadInt32();
            x.TimeUsedLastRunSeconds = br.ReadInt32();
            x.RelativeDayLastRun = br.ReadInt32();
            x.Flags = br.ReadUInt16();
            // The 94-byte skip brings the sub-record to 120 bytes, so TaskDSPInfo starts at the
            // right place.
            br.ReadBytes(94);
            return x;
        }
    }

    /// <summary>
    /// Six consecutive unsigned 32-bit words, 24 bytes in all. In read order, ExtendedHeaderType is
    /// the second word, between MaskWord0 and MaskWord1.
    /// </summary>
    public class DSPDataMaskStructure
    {
        public uint MaskWord0;
        public uint ExtendedHeaderType;
        public uint MaskWord1;
        public uint MaskWord2;
        public uint MaskWord3;
        public uint MaskWord4;

        public static DSPDataMaskStructure FromReader(BinaryReader br)
        {
            // Object-initializer assignments run in the written order, and that order is the read
            // order; reordering these lines reorders the fields.
            return new DSPDataMaskStructure()
            {
                MaskWord0 = br.ReadUInt32(),
                ExtendedHeaderType = br.ReadUInt32(),
                MaskWord1 = br.ReadUInt32(),
                MaskWord2 = br.ReadUInt32(),
                MaskWord3 = br.ReadUInt32(),
                MaskWord4 = br.ReadUInt32()
            };
        }

    }
   
    /// <summary>
    /// Batch-mode settings: seven 2-byte values and 18 skipped bytes, 32 bytes in all.
    /// </summary>
    public class TaskDSPModeBatchStructure
    {
        public ushort LowPRFHertz;
        /// <summary>
        /// Read as a separate unsigned 16-bit value right after LowPRFHertz and kept raw; no
        /// combined rate is computed.
        /// </summary>
        public ushort LowPRFHertzFraction;
        public short LowPRFSampleSize;
        public short LowPRFRangeAveragingBins;
        public short REFUnfoldThreshold;
        public short VELUnfoldThreshold;
        public short DSWUnfoldThreshold;

        public static TaskDSPModeBatchStructure FromReader(BinaryReader br)
        {
            TaskDSPModeBatchStructure x = new TaskDSPModeBatchStructure();
            x.LowPRFHertz = br.ReadUInt16();
            x.LowPRFHertzFraction = br.ReadUInt16();
            x.LowPRFSampleSize = br.ReadInt16();
            x.LowPRFRangeAveragingBins = br.ReadInt16();
            x.REFUnfoldThreshold = br.ReadInt16();
            x.VELUnfoldThreshold = br.ReadInt16();
            x.DSWUnfoldThreshold = br.ReadInt16();
            br.ReadBytes(18);
            return x;
        }
    }

    /// <summary>
    /// DSP part of the task. Counting one byte per character, FromReader consumes 320 bytes: 84 for
    /// the mode words, two masks and the batch block, 52 skipped, then the named fields, 2 skipped,
    /// a 16-character name and 120 skipped.
    /// </summary>
    public class TaskDSPInfoStructure
    {
        public ushort MajorMode;
        public ushort DSPType;
        public DSPDataMaskStructure CurrentDataTypeMask;
        public DSPDataMaskStructure OridinalDataTypeMask;
        public TaskDSPModeBatchStructure TaskDSPMode;
        public int PRFHertz;
        public int PulseWidth10Nanoseconds;
        public ushort StaggerModeFlag;
        public short StaggerDelay;
        public ushort AGCFeedbackCode;
        public short SampleSize;
        public ushort GainControlFlag;
        public string ClutterFilterFileName;
        public byte LinearFilterNumber;
        public byte LogFilterNumber;
        public short Attenuation;
        public ushort GasAttenuation;
        public ushort ClutterMapUsed;
        public ushort TransmitPhaseSequence;
        public uint RayHeaderMask;
        public ushort TimeSeriesPlaybackFlags;
        // reserved 2

        public string CustomRayHeaderName;
        //reserved [120]

        public static TaskDSPInfoStructure FromReader(BinaryReader br)
        {
            // The two DSPDataMaskStructure reads use 24 bytes each and the batch read uses 32, so
            // 84 bytes are consumed before the 52-byte skip.
            TaskDSPInfoStructure x = new TaskDSPInfoStructure()
            {
                MajorMode = br.ReadUInt16(),
                DSPType = br.ReadUInt16(),
                CurrentDataTypeMask = DSPDataMaskStructure.FromReader(br),
                OridinalDataTypeMask = DSPDataMaskStructure.FromReader(br),
                TaskDSPMode = TaskDSPModeBatchStructure.FromReader(br),
            };
            // Skips 52 unnamed bytes between the batch block and PRFHertz.
            br.ReadBytes(52);
            x.PRFHertz = br.ReadInt32();
            x.PulseWidth10Nanoseconds = br.ReadInt32();
            x.StaggerModeFlag = br.ReadUInt16();
            x.StaggerDelay = br.ReadInt16();
            x.AGCFeedbackCode = br.ReadUInt16();
            x.SampleSize = br.ReadInt16();
            x.GainControlFlag = br.ReadUInt16();
            // This 12-character file name sits between 2-byte and 1-byte fields, so its width sets
            // the offsets of the two filter bytes after it.
            x.ClutterFilterFileName = new string(br.ReadChars(12)).Trim();
            x.LinearFilterNumber = br.ReadByte();
            x.LogFilterNumber = br.ReadByte();
            x.Attenuation = br.ReadInt16();
            x.GasAttenuation = br.ReadUInt16();
            x.ClutterMapUsed = br.ReadUInt16();
            x.TransmitPhaseSequence = br.ReadUInt16();
            x.RayHeaderMask = br.ReadUInt32();
            x.TimeSeriesPlaybackFlags = br.ReadUInt16();
            // Skips 2 bytes after the playback flags so that CustomRayHeaderName starts at its
            // offset.
            br.ReadBytes(2);
            x.CustomRayHeaderName = new string(br.ReadChars(16)).Trim();
            br.ReadBytes(120);
            return x;
        }
    }

    /// <summary>
    /// Calibration part of the task, 320 bytes: five thresholds, 8 skipped, six flag words, 6
    /// skipped, Flags, 2 skipped, twelve 2-byte values and 256 reserved bytes.
    /// </summary>
    public class TaskCalibrationInfoStructure
    {
        public short ReflectivitySlope;
        public short ReflectivityNoiseThreshold;
        public short ClutterCorrectionThreshold;
        public short SQIThreshold;
        public short PowerThreshold;
        //bool [8]

        public short CalibrationReflectivity;
        public ushort ThresholdFlags_UncorrectedReflectivity;
        public ushort ThresholdFlags_CorrectedReflectivity;
        public ushort ThresholdFlags_Velocity;
        public ushort ThresholdFlags_Width;
        public ushort ThresholdFlags_ZDR;
        //bool [6]

        public ushort Flags;
        public short LDRBias;
        public short ZDRBias;
        public short NEXRADPointClutterThreshold;
        public ushort NEXRADPointClutterBinSkip;
        public short I0CalValueHorizontal;
        public short I0CalValueVertical;
        public short NoiseAtCalibrationHorizontal;
        public short NoiseAtCalibrationVertical;
        public short RadarConstantHorizontal;
        public short RadarConstantVertical;
        public ushort ReceiverBandwidth;
        public ushort Flags2;

        // reserved [256]

        public static TaskCalibrationInfoStructure FromReader(BinaryReader br)
        {
            // The first five thresholds use an initializer because nothing is skipped between
            // them; the initializer's written order keeps them in stored order.
            TaskCalibrationInfoStructure x = new TaskCalibrationInfoStructure()
            {
                ReflectivitySlope = br.ReadInt16(),
                ReflectivityNoiseThreshold = br.ReadInt16(),
                ClutterCorrectionThreshold = br.ReadInt16(),
                SQIThreshold = br.ReadInt16(),
                PowerThreshold = br.ReadInt16(),
            };
            // Skips 8 bytes between the power threshold and the calibration reflectivity.
            br.ReadBytes(8);
            x.CalibrationReflectivity = br.ReadInt16();
            x.ThresholdFlags_UncorrectedReflectivity = br.ReadUInt16();
            x.ThresholdFlags_CorrectedReflectivity = br.ReadUInt16();
            x.ThresholdFlags_Velocity = br.ReadUInt16();
            x.ThresholdFlags_Width = br.ReadUInt16();
            x.ThresholdFlags_ZDR = br.ReadUInt16();
            br.ReadBytes(6);
            x.Flags = br.ReadUInt16();
            // Skips 2 bytes after Flags; no field takes these bytes.
            br.ReadBytes(2);
            x.LDRBias = br.ReadInt16();
            x.ZDRBias = br.ReadInt16();
            x.NEXRADPointClutterThreshold = br.ReadInt16();
            x.NEXRADPointClutterBinSkip = br.ReadUInt16();
            x.I0CalValueHorizontal = br.ReadInt16();
            x.I0CalValueVertical = br.ReadInt16();
            x.NoiseAtCalibrationHorizontal = br.ReadInt16();
            x.NoiseAtCalibrationVertical = br.ReadInt16();
            x.RadarConstantHorizontal = br.ReadInt16();
            x.RadarConstantVertical = br.ReadInt16();
            x.ReceiverBandwidth = br.ReadUInt16();
            x.Flags2 = br.ReadUInt16();
            // Skipping the 256 reserved bytes brings this sub-record to 320 bytes.
            br.ReadBytes(256);
            return x;
        }

    }

    /// <summary>
    /// Range-bin layout: eight values taking 24 bytes, then 136 reserved, for 160 bytes. The values
    /// stay raw integers; nothing is converted to metres here.
    /// </summary>
    public class TaskRangeInfoStructure
    {
        public int RangeOfFirstBinCentimeters;
        public int RangeOfLastBinInCentimeters;
        public short NumberOfInputBins;
        public short NumberOfOutputRangeBins;
        public int StepBetweenInputBins;
        public int StepBetweenOutputBinsCentimeters;
        public ushort HasVariableRangeBinSpacing;
        public short RangeBinAveragingFlag;
        // reserved [136]

        public static TaskRangeInfoStructure FromReader(BinaryReader br)
        {
            TaskRangeInfoStructure x = new TaskRangeInfoStructure();
            x.RangeOfFirstBinCentimeters = br.ReadInt32();
            x.RangeOfLastBinInCentimeters = br.ReadInt32();
            x.NumberOfInputBins = br.ReadInt16();
            x.NumberOfOutputRangeBins = br.ReadInt16();
            x.StepBetweenInputBins = br.ReadInt32();
            x.StepBetweenOutputBinsCentimeters = br.ReadInt32();
            x.HasVariableRangeBinSpacing = br.ReadUInt16();
            x.RangeBinAveragingFlag = br.ReadInt16();
            br.ReadBytes(136);
            return x;
        }
    }

    /// <summary>
    /// Scan parameters used when the scan mode is 2 or 7. Elevation limits and 40 azimuths are
    /// 16-bit binary angles, converted to degrees as they are read.
    /// </summary>
    public class TaskRHIScanInfoStructure
    {
        public ushort BinaryLowerElevationLimit;
        public ushort BinaryUpperElevationLimit;
        public ushort[] BinaryAzimuths;
        //[40]

        //[12]
        //char [128]
        //reserved [115]
        public byte StartOfFirstSectorSweep;
        public double LowerElevationLimit;
        public double UpperElevationLimit;
        public double[] Azimuths;



        /// <summary>
        /// Consumes exactly 200 bytes: 2 + 2 + 40 × 2 + 115 skipped + 1. This matches the other
        /// three scan variants, so TaskScanInfoStructure's trailing skip lands in the same place
        /// whichever mode is taken.
        /// </summary>
        public static TaskRHIScanInfoStructure FromReader(BinaryReader br)
        {
            TaskRHIScanInfoStructure x = new TaskRHIScanInfoStructure();
            x.BinaryLowerElevationLimit = br.ReadUInt16();
            // A 16-bit binary angle spans one turn over 65536 steps; for example, 0x2000 (8192)
            // gives 360 × 0.125 = 45°.
            x.LowerElevationLimit = 360 * (x.BinaryLowerElevationLimit / Math.Pow(2, 16));
            x.BinaryUpperElevationLimit = br.ReadUInt16();
            x.UpperElevationLimit = 360 * (x.BinaryUpperElevationLimit / Math.Pow(2, 16));
            int nElements = 40;
            x.BinaryAzimuths = new ushort[nElements];
            x.Azimuths = new double[nElements];
            // The loop bound is the literal 40 rather than nElements, so both must change together
            // if the count ever changes.
            for(int i = 0; i < 40; i++)
            {
                x.BinaryAzimuths[i] = br.ReadUInt16();
                x.Azimuths[i] = 360 * (x.BinaryAzimuths[i] / Math.Pow(2, 16));
            }
            // StartOfFirstSectorSweep is the last byte of the variant, read after the 115-byte
            // gap.
            br.ReadBytes(115);
            x.StartOfFirstSectorSweep = br.ReadByte();
            return x;
        }


    }

    /// <summary>
    /// Scan parameters used when the scan mode is 1 or 4: left and right azimuth limits, then 40
    /// elevations, all 16-bit binary angles converted to degrees.
    /// </summary>
    public class TaskPPIScanInfoStructure
    {
        public ushort BinaryLeftAzimuthLimit;
        public ushort BinaryRightAzimuthLimit;
        public ushort[] BinaryElevations;
        //[40]
        //[12]
        //char [128]
        //reserved [115]
        public byte StartOfFirstSectorSweep;

        public double LeftAzimuthLimit;
        public double RightAzimuthLimit;
        public double[] Elevations;


        /// <summary>
        /// Has the same 200-byte shape as the RHI variant: two limits, 40 angles, a 115-byte gap
        /// and the sector-start byte.
        /// </summary>
        public static TaskPPIScanInfoStructure FromReader(BinaryReader br)
        {
            TaskPPIScanInfoStructure x = new TaskPPIScanInfoStructure();
            x.BinaryLeftAzimuthLimit = br.ReadUInt16();
            x.LeftAzimuthLimit = 360 * (x.BinaryLeftAzimuthLimit / Math.Pow(2, 16));
         
            x.BinaryRightAzimuthLimit = br.ReadUInt16();
            // As with the left limit, this is not folded, so values run from 0 up to just under
            // 360; for example, 0xC000 gives 270°.
            x.RightAzimuthLimit = 360 * (x.BinaryRightAzimuthLimit / Math.Pow(2, 16));
            int nElements = 40;
            x.BinaryElevations = new ushort[nElements];
            x.Elevations = new double[nElements];
            for (int i = 0; i < 40; i++)
            {
                x.BinaryElevations[i] = br.ReadUInt16();
                x.Elevations[i] = 360 * (x.BinaryElevations[i] / Math.Pow(2, 16));
            }
            br.ReadBytes(115);
            x.StartOfFirstSectorSweep = br.ReadByte();
            return x;
        }
    }

    /// <summary>
    /// Scan parameters used when the scan mode is 5: a first azimuth and elevation as 16-bit binary
    /// angles, and a 12-character antenna control file name.
    /// </summary>
    public class TaskFileScanInfoStructure
    {
        public ushort BinaryFirstAzimuth;
        public ushort BinaryFirstElevation;
        public string AntennaControlFileName;
        // reserved [184]

        public double FirstAzimuth;
        public double FirstElevation;

        /// <summary>
        /// Consumes 2 + 2 + 12 + 184 = 200 bytes, counting one byte per character, the same as the
        /// other scan variants.
        /// </summary>
        public static TaskFileScanInfoStructure FromReader(BinaryReader br)
        {
            TaskFileScanInfoStructure x = new TaskFileScanInfoStructure();
            x.BinaryFirstAzimuth = br.ReadUInt16();
            x.FirstAzimuth = 360 * (x.BinaryFirstAzimuth / Math.Pow(2, 16));
            x.BinaryFirstElevation = br.ReadUInt16();
            x.FirstElevation = 360 * (x.BinaryFirstElevation / Math.Pow(2, 16));
            x.AntennaControlFileName = new string(br.ReadChars(12)).Trim();
            br.ReadBytes(184);
            return x;
        }
    }

    /// <summary>
    /// Scan parameters used when the scan mode is 3: one flag word and 198 skipped bytes, 200 bytes
    /// in all.
    /// </summary>
    public class TaskManualScanInfoStructure
    {
        public ushort Flags;
        //reserved [198]

        public static TaskManualScanInfoStructure FromReader(BinaryReader br)
        {
            TaskManualScanInfoStructure x = new TaskManualScanInfoStructure();
            x.Flags = br.ReadUInt16();
            br.ReadBytes(198);
            return x;
        }
    }

    /// <summary>
    /// Scan part of the task. Four 2-byte values lead; a 200-byte variant chosen by AntennaScanMode
    /// follows; 112 bytes are skipped after it.
    /// </summary>
    public class TaskScanInfoStructure
    {
        public ushort AntennaScanMode;
        public short DesiredAngularResolution;
        public short NumberOfSweeps;
        public TaskRHIScanInfoStructure TaskRHIScanInfo;
        public TaskPPIScanInfoStructure TaskPPIScanInfo;
        public TaskFileScanInfoStructure TaskFileScanInfo;
        public TaskManualScanInfoStructure TaskManualScanInfo;

        public static TaskScanInfoStructure FromReader(BinaryReader br)
        {
            TaskScanInfoStructure x = new TaskScanInfoStructure();
            x.AntennaScanMode = br.ReadUInt16();
            x.DesiredAngularResolution = br.ReadInt16();
            br.ReadBytes(2); // Axis?
            x.NumberOfSweeps = br.ReadInt16();
            // Only the variant for the matching mode is set and the other three stay null, so
            // readers of this object must test the one that matches AntennaScanMode. For a mode
            // outside 1 to 5 and 7, no variant is read and all four stay null.
            switch (x.AntennaScanMode)
            {
                case 1: // PPI
                case 4: // Custom
                    x.TaskPPIScanInfo = TaskPPIScanInfoStructure.FromReader(br);
                    break;
                case 2: // RHI
                case 7: // Calibration (type unspecified)
                    x.TaskRHIScanInfo = TaskRHIScanInfoStructure.FromReader(br);
                    break;
                case 3: // Manual
                    x.TaskManualScanInfo = TaskManualScanInfoStructure.FromReader(br);
                    break;
                case 5: // File
                    x.TaskFileScanInfo = TaskFileScanInfoStructure.FromReader(br);
                    break;
            }
            // The 112-byte skip follows the variant. Together with the 8 leading bytes and a
            // 200-byte variant, it makes 320 bytes.
            br.ReadBytes(112);
            return x;
        }
    }

    /// <summary>
    /// Miscellaneous task data: wavelength, serial text, power, flags, polarization, truncation
    /// height, comment length, two 32-bit binary beamwidths and ten customer words.
    /// </summary>
    public class TaskMiscellaneousInfoStructure
    {
        public int Wavelength;
        public string TransceiverSerialNumber;
        public int TransmitPower;
        public ushort Flags;
        public ushort TypeOfPolarization;
        public int TruncationHeight;
        // Reserved [18]
        // Spare[96]
        public short EnteredCommentLength;
        public uint BinaryHorizontalBeamwidth;
        public uint BinaryVerticalbeamwidth;
        public uint[] CustomerDefinedStorage;
        public double HorizontalBeamwidth;
        public double VerticalBeamWidth;

        /// <summary>
        /// Consumes 320 bytes, counting one byte per character: 32 for the leading fields, 18 + 12
        /// skipped, 2 for the comment length, 8 for the beamwidths, 40 for the customer words and
        /// 208 skipped.
        /// </summary>
        public static TaskMiscellaneousInfoStructure FromReader(BinaryReader br)
        {
            TaskMiscellaneousInfoStructure x = new TaskMiscellaneousInfoStructure();
            // Unlike ProductEndStructure, this wavelength and the truncation height below are kept
            // as raw integers with no unit conversion.
            x.Wavelength = br.ReadInt32();
            x.TransceiverSerialNumber = new String(br.ReadChars(16)).Trim();
            x.TransmitPower = br.ReadInt32();
            x.Flags = br.ReadUInt16();
            x.TypeOfPolarization = br.ReadUInt16();
            x.TruncationHeight = br.ReadInt32();
            br.ReadBytes(18);
            br.ReadBytes(12);    // Intentionally a struct since IRIS took oh so much time
            x.EnteredCommentLength = br.ReadInt16();
            x.BinaryHorizontalBeamwidth = br.ReadUInt32();
            // Same 32-bit binary angle as elsewhere; for example, 0x00B60B61 gives about 1.0°.
            x.HorizontalBeamwidth = 360 * (x.BinaryHorizontalBeamwidth / Math.Pow(2, 32));
            x.BinaryVerticalbeamwidth = br.ReadUInt32();
            x.VerticalBeamWidth = 360 * (x.BinaryVerticalbeamwidth / Math.Pow(2, 32));
            int nElements = 10;
            x.CustomerDefinedStorage = new uint[nElements];
            // Ten 4-byte words read in order fill the 40-byte CustomerDefinedStorage block.
            for(int i = 0; i < nElements; i++)
            {
                x.CustomerDefinedStorage[i] = br.ReadUInt32();
            }
            br.ReadBytes(208);
            return x;
        }
    }

    /// <summary>
    /// This holds task numbers, names, the hybrid count and state, a 2-byte pad, a time record, six
    /// classifier bytes and 198 reserved bytes.
    /// </summary>
    public class TaskEndInfoStructure
    {
        public short TaskMajorNumber;
        public short TaskMinorNumber;
        public string TaskConfigurationFile;
        public string TaskDescription;
        public int NumberOfTasksInHybridTask;
        public ushort TaskState;
        // padding short
        public TimeStructure Time;
        public uint[] EchoClassifiers;

        /// <summary>
        /// The fixed part before the time record is 104 bytes: two numbers, 12 and 80 characters, a
        /// 4-byte count, the state and a 2-byte pad.
        /// </summary>
        public static TaskEndInfoStructure FromReader(BinaryReader br)
        {
            TaskEndInfoStructure x = new TaskEndInfoStructure();
            x.TaskMajorNumber = br.ReadInt16();
            x.TaskMinorNumber = br.ReadInt16();
            x.TaskConfigurationFile = new string(br.ReadChars(12)).Trim();
            x.TaskDescription = new string(br.ReadChars(80)).Trim();
            x.NumberOfTasksInHybridTask = br.ReadInt32();
            x.TaskState = br.ReadUInt16();
            // Skips the 2-byte pad between TaskState and the time record.
            br.ReadBytes(2);
            x.Time = TimeStructure.FromReader(br);
            x.EchoClassifiers = new uint[6];
            for(int i = 0; i < x.EchoClassifiers.Length; i++)
            {
                // Each classifier is stored as one byte and widened into a uint, so every element
                // lies between 0 and 255.
                x.EchoClassifiers[i] = br.ReadByte();
            }
            br.ReadBytes(198);
            return x;
        }
    }
}
