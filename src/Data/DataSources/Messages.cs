/// FILE: Messages.cs

using GURU.Core.IO;
using System;
using System.IO;
using System.Collections.Generic;

namespace GURU2.Data.DataSources
{
    /// <summary>
    /// Decodes one radial record from a big-endian reader: a 16-byte message header, then a fixed
    /// body of 68 bytes, then three gate arrays found through pointers. Reading is all done in the
    /// constructor, which leaves the stream at the end of the record. Writing is not supported.
    /// </summary>
    public class Message1 : NEXRADMessage
    {
        #region CONSTANTS
        private const int FILE_HEADER_SIZE = 24;
        /// <summary>
        /// Size of the prefix that the Write methods of the other message classes emit as null
        /// chars. The skip at the end of each constructor subtracts it, so a constructor consumes
        /// 2432 - 12 = 2420 bytes from where it started.
        /// </summary>
        private const int CTM_HEADER_SIZE = 12;
        /// <summary>
        /// Fixed record length. Every reader in this file seeks to a total based on it, whatever
        /// length of payload it actually parsed.
        /// </summary>
        private const int TOTAL_MESSAGE_SIZE = 2432;
        #endregion CONSTANTS

        #region FIELDS
        /// <summary>
        /// Stream position when construction began. The final skip is measured from here.
        /// </summary>
        long MessageOffset;
        /// <summary>
        /// Position just after the 16-byte header. The three data pointers are byte offsets from
        /// this point, not from MessageOffset.
        /// </summary>
        long MessageBodyOffset;

        public int DataMilliseconds; // 25-28
        public ushort DataJulianDate; // 29-30
        /// <summary>
        /// Raw value divided by ten. For example, a raw value of 1170 gives 117.0.
        /// </summary>
        public float UnambiguousRange; // 31-32
        /// <summary>
        /// The top 13 bits of the raw ushort, times 0.043945. For example, 0x2000 (8192) &gt;&gt; 3
        /// = 1024, and 1024 × 0.043945 ≈ 44.9997.
        /// </summary>
        public float Azimuth; // 33-34
        public ushort RadialNumber; // 35-36
        public ushort RadialStatus; // 37-38
        public float ElevationAngle; // 39-40
        public ushort SweepNumber; // 41-42
        public float SurveillanceRangeToFirstGate; // 43-44
        public float DopplerRangeToFirstGate; // 45-46
        public float SurveillanceGateSize; // 47-48
        public float DopplerGateSize; // 49-50
        public ushort SurveillanceGateCount; // 51-52
        public ushort DopplerGateCount; // 53-54
        public ushort SectorNumber; // 55-56
        public float CalibrationConstant; // 57-60
        public ushort ReflectivityPointer; // 61-62
        public ushort VelocityPointer; // 63-64
        public ushort SpectrumWidthPointer; // 65-66
        public ushort VelocityResolution; // 67-68
        public ushort VolumeCoveragePattern; // 69-70
        public byte[] Spare_CPCI; // 71-78
        public ushort Spare_01; // 79-80
        public ushort Spare_02;  // 81-82
        public ushort Spare_03;
        public float NyquistVelocity;
        public float AtmosphericAttenuation;
        public float RFThreshold;
        public ushort SpotBlankingStatus;

        /// <summary>
        /// These three arrays are filled from the pointer-addressed blocks. The reflectivity array
        /// has SurveillanceGateCount entries; the velocity and spectrum width arrays have
        /// DopplerGateCount entries. A count of zero gives an empty array.
        /// </summary>
        public float[] Reflectivity;
        public float[] Velocity;
        public float[] SpectrumWidth;
        #endregion FIELDS

        /// <summary>
        /// The constructor runs only after the static lookup tables below are built, because static
        /// initializers complete before the first instance is created.
        /// </summary>
        public Message1(BinaryReaderBE din)
        {
            // Capture this before any read. The skip at the end depends on it.
            MessageOffset = din.BaseStream.Position;

            // The common header is 2+1+1+2+2+4+2+2 = 16 bytes. It is read in the same order by
            // every constructor in this file.
            MessageSize = din.ReadUInt16();
            ChannelID = din.ReadByte();
            MessageType = din.ReadByte();
            SequenceNumber = din.ReadUInt16();
            JulianDate = din.ReadUInt16();
            MillisecondsSinceMidnight = din.ReadInt32();
            MessageSegments = din.ReadUInt16();
            SegmentNumber = din.ReadUInt16();

            // From here on, the fixed fields are read strictly in wire order. Reordering these
            // reads would shift every field that follows.
            MessageBodyOffset = din.BaseStream.Position;
            DataMilliseconds = din.ReadInt32();
            DataJulianDate = din.ReadUInt16();
            UnambiguousRange = din.ReadUInt16() / 10.0f;
            Azimuth = (din.ReadUInt16() >> 3) *
              0.043945f;
            RadialNumber = din.ReadUInt16();
            RadialStatus = din.ReadUInt16();
            ElevationAngle = (din.ReadUInt16() >> 3) *
              0.043945f;
            SweepNumber = din.ReadUInt16();
            // The four range and gate-size values are signed 16-bit reads. They are stored as
            // floats without any scaling.
            SurveillanceRangeToFirstGate = din.ReadInt16();
            DopplerRangeToFirstGate = din.ReadInt16();
            SurveillanceGateSize = din.ReadInt16();
            DopplerGateSize = din.ReadInt16();
            SurveillanceGateCount = din.ReadUInt16();
            DopplerGateCount = din.ReadUInt16();
            SectorNumber = din.ReadUInt16();
            CalibrationConstant = din.ReadSingle();
            ReflectivityPointer = din.ReadUInt16();
            VelocityPointer = din.ReadUInt16();
            SpectrumWidthPointer = din.ReadUInt16();
            VelocityResolution = din.ReadUInt16();
            VolumeCoveragePattern = din.ReadUInt16();
            Spare_CPCI = din.ReadBytes(8);
            Spare_01 = din.ReadUInt16();
            Spare_02 = din.ReadUInt16();
            Spare_03 = din.ReadUInt16();
            // Raw value in hundredths. For example, 2650 becomes 26.5.
            NyquistVelocity = din.ReadUInt16() *
              (0.01f);
            // Raw value in thousandths. RFThreshold on the next line uses tenths instead.
            AtmosphericAttenuation = din.ReadUInt16() * 0.001f;

            RFThreshold = din.ReadUInt16() * 0.1f;
            SpotBlankingStatus = din.ReadUInt16();

            // The three gate blocks are reached by seeking, not by reading in sequence. With a
            // ReflectivityPointer of 100, reading starts at MessageBodyOffset + 100.
            din.BaseStream.Position = MessageBodyOffset +
                    ReflectivityPointer;
            Reflectivity = new float[SurveillanceGateCount];
            byte[] data = din.ReadBytesScratch(SurveillanceGateCount);
            for (int i = 0; i < SurveillanceGateCount; i++)
            {
                {
                    // Every byte value 0..255 indexes the 256-entry table, so no lookup can fall
                    // out of range. Code 0 gives negative infinity and code 1 gives NaN.
                    Reflectivity[i] = Msg1Reflectivity[data[i]];
                }
            }
            // This is the step per velocity code. A VelocityResolution of 2 gives 0.5 per step and
            // 4 gives 1.0.
            float resolutionHalf = (VelocityResolution / 4.0f);
            din.BaseStream.Position = MessageBodyOffset +
                VelocityPointer;
            Velocity = new float[DopplerGateCount];
            data = din.ReadBytesScratch(DopplerGateCount);
            for (int i = 0; i < DopplerGateCount; i++)
            {
                int value = data[i]; // Load byte [0..255]
                // Codes 0 and 1 are kept as negative infinity and NaN, the same markers the lookup
                // tables use. Callers can therefore test one convention for all three moments.
                if (value == 0)
                {
                    Velocity[i] = float.NegativeInfinity;
                }
                else if (value == 1)
                {
                    Velocity[i] = float.NaN;
                }
                else
                {
                    // Code 129 maps to zero. With resolutionHalf = 0.5, code 139 gives (139 - 129)
                    // × 0.5 = 5.0, and code 2 gives -63.5.
                    Velocity[i] = (value - 129) * resolutionHalf;
                }
            }
            din.BaseStream.Position = MessageBodyOffset +
                SpectrumWidthPointer;
            SpectrumWidth = new float[DopplerGateCount];
            data = din.ReadBytesScratch(DopplerGateCount);
            for (int i = 0; i < DopplerGateCount; i++)
            {
                // The table entry is (code - 129) × 0.5. For example, 130 gives 0.5. This is fixed
                // and does not depend on VelocityResolution.
                SpectrumWidth[i] = Msg1SpectrumWidth[data[i]];
            }

            // Moves relative to wherever the last gate block ended, so the stream lands at
            // MessageOffset + 2420 regardless of the pointer values. The next record can then be
            // read directly.
            din.BaseStream.Position += TOTAL_MESSAGE_SIZE -
                (din.BaseStream.Position - MessageOffset) -
                CTM_HEADER_SIZE;
        }

        /// <summary>
        /// Only the low 7 bits of RadialStatus are tested, so the top bit never changes the result.
        /// Codes 0, 3 and 5 count as a sweep start. Every other code, including 6 through 127,
        /// returns false.
        /// </summary>
        public bool isSweepStart()
        {
            switch (RadialStatus & 0x7F)
            {
                case 0: // ("Start of New Elevation")
                    return true;
                case 3: // ("Start of New Volume Scan")
                    return true;
                case 5: // ("Start of New Elevation - Last is Final")
                    return true;
                case 1: // ("Intermediate Radial of Elevation")
                    return false;
                case 2: // ("End of Elevation")
                    return false;
                case 4: // ("End of Volume Scan")
                    return false;
            }
            return false;
        }
        /// <summary>
        /// True only for codes 2 and 4 in the low 7 bits. A radial with code 4 is therefore both a
        /// sweep end and a volume end.
        /// </summary>
        public bool isSweepEnd()
        {
            switch (RadialStatus & 0x7F)
            {
                case 0: // ("Start of New Elevation")
                    return false;
                case 3: // ("Start of New Volume Scan")
                    return false;
                case 5: // ("Start of New Elevation - Last is Final")
                    return false;
                case 1: // ("Intermediate Radial of Elevation")
                    return false;
                case 2: // ("End of Elevation")
                    return true;
                case 4: // ("End of Volume Scan")
                    return true;
            }
            return false;
        }
        /// <summary>
        /// True only for code 3. A code-3 radial also satisfies isSweepStart.
        /// </summary>
        public bool isVolumeStart()
        {
            switch (RadialStatus & 0x7F)
            {
                case 0: // ("Start of New Elevation")
                    return false;
                case 3: // ("Start of New Volume Scan")
                    return true;
                case 5: // ("Start of New Elevation - Last is Final")
                    return false;
                case 1: // ("Intermediate Radial of Elevation")
                    return false;
                case 2: // ("End of Elevation")
                    return false;
                case 4: // ("End of Volume Scan")
                    return false;
            }
            return false;
        }
        /// <summary>
        /// True only for code 4.
        /// </summary>
        public bool isVolumeEnd()
        {
            switch (RadialStatus & 0x7F)
            {
                case 0: // ("Start of New Elevation")
                    return false;
                case 3: // ("Start of New Volume Scan")
                    return false;
                case 5: // ("Start of New Elevation - Last is Final")
                    return false;
                case 1: // ("Intermediate Radial of Elevation")
                    return false;
                case 2: // ("End of Elevation")
                    return false;
                case 4: // ("End of Volume Scan")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Radial records cannot be written back, so the decoded floats are never re-encoded.
        /// </summary>
        public override void Write(BinaryWriterBE bw)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Both tables are built once per type, when the class is initialized. Kind 0 selects the
        /// reflectivity formula; any other value selects the spectrum width formula.
        /// </summary>
        private static readonly float[] Msg1Reflectivity = BuildMsg1Table(kind: 0);
        private static readonly float[] Msg1SpectrumWidth = BuildMsg1Table(kind: 1);

        /// <summary>
        /// Builds a 256-entry table indexed by the raw byte. Entries 0 and 1 are fixed markers.
        /// Entries 2..255 come from one of two linear formulas.
        /// </summary>
        private static float[] BuildMsg1Table(int kind)
        {
            var t = new float[256];
            t[0] = float.NegativeInfinity;
            t[1] = float.NaN;
            for (int i = 2; i < 256; i++)
            {
                byte b = (byte)i;
                // For reflectivity, the value is b/2 - 33. Code 2 gives -32.0, code 66 gives 0.0,
                // and code 255 gives 94.5.
                switch (kind == 0)
                {
                    case true:
                        t[i] = (b / 2.0f) - 33.0f; // interior values
                        break;
                    default:
                        t[i] = (b - 129f) * 0.5f;
                        break;
                }
            }
            return t;
        }
    }

    /// <summary>
    /// Decodes a status record: the 16-byte header followed by 27 consecutive 16-bit fields. Write
    /// can re-encode it into a full 2432-byte record.
    /// </summary>
    public class Message2 : NEXRADMessage
    {
        #region CONSTANTS
        private const int FILE_HEADER_SIZE = 24;
        private const int CTM_HEADER_SIZE = 12;
        private const int TOTAL_MESSAGE_SIZE = 2432;
        #endregion CONSTANTS

        #region FIELDS
        long MessageOffset;

        public ushort RDAStatus;
        public ushort OperabilityStatus;
        public ushort ControlStatus;
        public ushort AuxiliaryGeneratorState;
        public ushort AverageTransmitterPower;
        public short HorizontalReflectivityCalibrationCorrection;
        public ushort DataTransmissionEnabled;
        public short VolumeCoveragePatternNumber;
        public ushort RDAControlAuthorization;
        public ushort RDABuildNumber;
        public ushort OperationalMode;
        public ushort SuperResolutionStatus;
        public ushort ClutterMitigationStatus;
        public ushort AVSETStatus;
        public ushort RDAAlarmSummary;
        public ushort CommandAcknowledgement;
        public ushort ChannelControlStatus;
        public ushort SpotBlankingStatus;
        public ushort BypassMapGenerationDate;
        public ushort BypassMapGenerationTime;
        public ushort ClutterMapGenerationDate;
        public ushort ClutterMapGenerationTime;
        public short VerticalReflectivityCalibrationCorrection;
        public ushort TransitionPowerSourceStatus;
        public ushort RMSControlStatus;
        public ushort PerformanceCheckStatus;
        public ushort AlarmCodes;
        #endregion FIELDS

        /// <summary>
        /// Reads 16 + 27 × 2 = 70 bytes. The final skip then advances 2420 - 70 = 2350 bytes to the
        /// end of the record.
        /// </summary>
        public Message2(BinaryReaderBE din)
        {
            MessageOffset = din.BaseStream.Position;

            MessageSize = din.ReadUInt16();
            ChannelID = din.ReadByte();
            MessageType = din.ReadByte();
            SequenceNumber = din.ReadUInt16();
            JulianDate = din.ReadUInt16();
            MillisecondsSinceMidnight = din.ReadInt32();
            MessageSegments = din.ReadUInt16();
            SegmentNumber = din.ReadUInt16();
            // Signedness matters here. The two calibration corrections and
            // VolumeCoveragePatternNumber are read as Int16; everything else is UInt16. Write
            // emits them with the same types.
            RDAStatus = din.ReadUInt16();
            OperabilityStatus = din.ReadUInt16();
            ControlStatus = din.ReadUInt16();
            AuxiliaryGeneratorState = din.ReadUInt16();
            AverageTransmitterPower = din.ReadUInt16();
            HorizontalReflectivityCalibrationCorrection = din.ReadInt16();
            DataTransmissionEnabled = din.ReadUInt16();
            VolumeCoveragePatternNumber = din.ReadInt16();
            RDAControlAuthorization = din.ReadUInt16();
            RDABuildNumber = din.ReadUInt16();
            OperationalMode = din.ReadUInt16();
            SuperResolutionStatus = din.ReadUInt16();
            ClutterMitigationStatus = din.ReadUInt16();
            AVSETStatus = din.ReadUInt16();
            RDAAlarmSummary = din.ReadUInt16();
            CommandAcknowledgement = din.ReadUInt16();
            ChannelControlStatus = din.ReadUInt16();
            SpotBlankingStatus = din.ReadUInt16();
            BypassMapGenerationDate = din.ReadUInt16();
            BypassMapGenerationTime = din.ReadUInt16();
            ClutterMapGenerationDate = din.ReadUInt16();
            ClutterMapGenerationTime = din.ReadUInt16();
            VerticalReflectivityCalibrationCorrection = din.ReadInt16();
            TransitionPowerSourceStatus = din.ReadUInt16();
            RMSControlStatus = din.ReadUInt16();
            PerformanceCheckStatus = din.ReadUInt16();
            AlarmCodes = din.ReadUInt16();

            din.BaseStream.Position += TOTAL_MESSAGE_SIZE -
                (din.BaseStream.Position - MessageOffset) -
                CTM_HEADER_SIZE;
        }

        /// <summary>
        /// Serializes into a zero-filled buffer of exactly 2432 bytes and then writes the whole
        /// buffer. Any bytes past the last field stay zero.
        /// </summary>
        public override void Write(BinaryWriterBE bw)
        {
            Byte[] data = new Byte[TOTAL_MESSAGE_SIZE];
            // The MemoryStream wraps a fixed array and cannot grow. A write that runs past 2432
            // bytes throws NotSupportedException instead of extending the record.
            BinaryWriter dout = new BinaryWriterBE(
                  new MemoryStream(data));
            // Null chars stand in for the CTM prefix that the constructor does not read.
            dout.Write(new Char[CTM_HEADER_SIZE]);
            // The header and fields are written in the same order the constructor reads them, so
            // parsing this output yields the same values.
            dout.Write(MessageSize);
            dout.Write(ChannelID);
            dout.Write(MessageType);
            dout.Write(SequenceNumber);
            dout.Write(JulianDate);
            dout.Write(MillisecondsSinceMidnight);
            dout.Write(MessageSegments);
            dout.Write(SegmentNumber);
            dout.Write(RDAStatus);
            dout.Write(OperabilityStatus);
            dout.Write(ControlStatus);
            dout.Write(AuxiliaryGeneratorState);
            dout.Write(AverageTransmitterPower);
            dout.Write(HorizontalReflectivityCalibrationCorrection);
            dout.Write(DataTransmissionEnabled);
            dout.Write(VolumeCoveragePatternNumber);
            dout.Write(RDAControlAuthorization);
            dout.Write(RDABuildNumber);
            dout.Write(OperationalMode);
            dout.Write(SuperResolutionStatus);
            dout.Write(ClutterMitigationStatus);
            dout.Write(AVSETStatus);
            dout.Write(RDAAlarmSummary);
            dout.Write(CommandAcknowledgement);
            dout.Write(ChannelControlStatus);
            dout.Write(SpotBlankingStatus);
            dout.Write(BypassMapGenerationDate);
            dout.Write(BypassMapGenerationTime);
            dout.Write(ClutterMapGenerationDate);
            dout.Write(ClutterMapGenerationTime);
            dout.Write(VerticalReflectivityCalibrationCorrection);
            dout.Write(TransitionPowerSourceStatus);
            dout.Write(RMSControlStatus);
            dout.Write(PerformanceCheckStatus);
            dout.Write(AlarmCodes);

            // Writes the buffer in full, so the record length never depends on how many fields
            // were filled in.
            bw.Write(data);
        }
    }

    /// <summary>
    /// Holds a performance/maintenance record as an opaque 2402-byte payload after the standard
    /// header. It is passed through unchanged on write.
    /// </summary>
    public class Message3 : NEXRADMessage
    {
        #region CONSTANTS
        private const int FILE_HEADER_SIZE = 24;
        private const int CTM_HEADER_SIZE = 12;
        private const int TOTAL_MESSAGE_SIZE = 2432;
        #endregion CONSTANTS

        #region FIELDS
        long MessageOffset;

        /// <summary>
        /// Not decoded further. Write emits it exactly as read.
        /// </summary>
        public Byte[] PerformanceMaintenanceData;  // 0-2401
        #endregion FIELDS

        public Message3(BinaryReaderBE din)
        {
            MessageOffset = din.BaseStream.Position;

            MessageSize = din.ReadUInt16();
            ChannelID = din.ReadByte();
            MessageType = din.ReadByte();
            SequenceNumber = din.ReadUInt16();
            JulianDate = din.ReadUInt16();
            MillisecondsSinceMidnight = din.ReadInt32();
            MessageSegments = din.ReadUInt16();
            SegmentNumber = din.ReadUInt16();
            // 16 header bytes + 2402 = 2418, so the skip below advances the final 2 bytes.
            PerformanceMaintenanceData = din.ReadBytes(2402);

            din.BaseStream.Position += TOTAL_MESSAGE_SIZE -
                (din.BaseStream.Position - MessageOffset) -
                CTM_HEADER_SIZE;
        }

        public override void Write(BinaryWriterBE bw)
        {
            Byte[] data = new Byte[TOTAL_MESSAGE_SIZE];
            BinaryWriter dout = new BinaryWriterBE(
                  new MemoryStream(data));
            dout.Write(new Char[CTM_HEADER_SIZE]);
            dout.Write(MessageSize);
            dout.Write(ChannelID);
            dout.Write(MessageType);
            dout.Write(SequenceNumber);
            dout.Write(JulianDate);
            dout.Write(MillisecondsSinceMidnight);
            dout.Write(MessageSegments);
            dout.Write(SegmentNumber);
            // Writes the array as-is. A longer array would run past the fixed buffer and throw; a
            // shorter one leaves zeros.
            dout.Write(PerformanceMaintenanceData);

            bw.Write(data);
        }
    }

    /// <summary>
    /// Declares no constructor and no fields of its own. Each of Message4 and Message6 through
    /// Message12 follows this same pattern: constants plus a Write that throws.
    /// </summary>
    public class Message4 : NEXRADMessage
    {
        #region CONSTANTS
        private const int FILE_HEADER_SIZE = 24;
        private const int CTM_HEADER_SIZE = 12;
        #endregion CONSTANTS

        public override void Write(BinaryWriterBE bw)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Decodes a volume coverage pattern: a 22-byte fixed part after the header, then one 46-byte
    /// ElevationInfo per cut. Write re-encodes the decoded degrees and thresholds back to raw
    /// integers.
    /// </summary>
    public class Message5 : NEXRADMessage
    {
        #region CONSTANTS
        private const int FILE_HEADER_SIZE = 24;
        private const int CTM_HEADER_SIZE = 12;
        #endregion CONSTANTS

        private const int TOTAL_MESSAGE_SIZE = 2432;
        long MessageOffset;

        public ushort VCPMessageSize;
        public ushort PatternType;
        public ushort PatternNumber;
        public ushort ElevationCuts;
        public ushort ClutterMapGroupNumber;
        public byte VelocityResolution;
        public Byte PulseWidth;
        public ushort[] SpareA;
        /// <summary>
        /// Filled only by the constructor, one entry per cut, in wire order. Write indexes it by
        /// position.
        /// </summary>
        public List<ElevationInfo> Elevations =
            new List<ElevationInfo>();

        public Message5(BinaryReaderBE din)
        {
            MessageOffset = din.BaseStream.Position;

            MessageSize = din.ReadUInt16();
            ChannelID = din.ReadByte();
            MessageType = din.ReadByte();
            SequenceNumber = din.ReadUInt16();
            JulianDate = din.ReadUInt16();
            MillisecondsSinceMidnight = din.ReadInt32();
            MessageSegments = din.ReadUInt16();
            SegmentNumber = din.ReadUInt16();
            // The fixed part is 5 ushorts, 2 bytes and 5 spare ushorts, which is 22 bytes after
            // the 16-byte header.
            VCPMessageSize = din.ReadUInt16();
            PatternType = din.ReadUInt16();
            PatternNumber = din.ReadUInt16();
            ElevationCuts = din.ReadUInt16();
            ClutterMapGroupNumber = din.ReadUInt16();
            VelocityResolution = din.ReadByte();
            PulseWidth = din.ReadByte();
            SpareA = new ushort[5];
            for (int i = 0; i < SpareA.Length; i++)
            {
                SpareA[i] = din.ReadUInt16();
            }
            // The loop count comes straight from ElevationCuts. A value of zero leaves Elevations
            // empty and reads nothing.
            for (int i = 0; i < ElevationCuts; i++)
            {
                ElevationInfo ei = new ElevationInfo();
                // This uses the same 13-bit angle decoding as the radial azimuth. The three edge
                // angles below decode the same way.
                ei.ElevationAngle = (din.ReadUInt16() >> 3) *
                  0.043945;
                ei.ChannelConfiguration = din.ReadByte();
                ei.WaveformType = din.ReadByte();
                ei.SuperResolutionControl = din.ReadByte();
                ei.SurveillancePRFNumber = din.ReadByte();
                ei.SurveillancePRFPulsesPerRadial = din.ReadUInt16();
                // The top 13 bits, times 180/16384. For example, raw 2048 >> 3 = 256, which gives
                // 2.8125.
                ei.AzimuthRate = (din.ReadUInt16() >> 3) *
                  (180.0 / 16384.0);
                // Thresholds are signed eighths. For example, raw 16 gives 2.0 and raw -8 gives
                // -1.0.
                ei.ReflectivityThreshold = din.ReadInt16() * 0.125;

                ei.VelocityThreshold = din.ReadInt16() * 0.125;
                ei.SpectrumWidthThreshold = din.ReadInt16() * 0.125;
                ei.DifferentialReflectivityThreshold = din.ReadInt16() * 0.125;
                ei.DifferentialPhaseThreshold = din.ReadInt16() * 0.125;
                ei.CorrelationCoefficientThreshold = din.ReadInt16() * 0.125;
                ei.EdgeAngleS1 = (din.ReadUInt16() >> 3) *
                  0.043945;
                ei.DopplerPRFNumberS1 = din.ReadUInt16();
                ei.DopplerPRFPulsesPerRadialS1 = din.ReadUInt16();
                ei.SpareS1 = din.ReadUInt16();
                ei.EdgeAngleS2 = (din.ReadUInt16() >> 3) *
                  0.043945;
                ei.DopplerPRFNumberS2 = din.ReadUInt16();
                ei.DopplerPRFPulsesPerRadialS2 = din.ReadUInt16();
                ei.SpareS2 = din.ReadUInt16();
                ei.EdgeAngleS3 = (din.ReadUInt16() >> 3) *
                  0.043945;
                ei.DopplerPRFNumberS3 = din.ReadUInt16();
                ei.DopplerPRFPulsesPerRadialS3 = din.ReadUInt16();
                ei.SpareS3 = din.ReadUInt16();
                Elevations.Add(ei);
            }

            // Lands at MessageOffset + 2420 no matter how many cuts were read.
            din.BaseStream.Position += TOTAL_MESSAGE_SIZE -
                (din.BaseStream.Position - MessageOffset) -
                CTM_HEADER_SIZE;
        }

        /// <summary>
        /// Rebuilds the record in a fixed 2432-byte buffer. It needs SpareA to hold its values and
        /// Elevations to hold at least ElevationCuts entries; otherwise the indexing below throws.
        /// </summary>
        public override void Write(BinaryWriterBE bw)
        {
            Byte[] data = new Byte[TOTAL_MESSAGE_SIZE];
            BinaryWriterBE dout = new BinaryWriterBE(
                 new MemoryStream(data));
            dout.Write(new Char[CTM_HEADER_SIZE]);
            dout.Write(MessageSize);
            dout.Write(ChannelID);
            dout.Write(MessageType);
            dout.Write(SequenceNumber);
            dout.Write(JulianDate);
            dout.Write(MillisecondsSinceMidnight);
            dout.Write(MessageSegments);
            dout.Write(SegmentNumber);
            dout.Write(VCPMessageSize);
            dout.Write(PatternType);
            dout.Write(PatternNumber);
            dout.Write(ElevationCuts);
            dout.Write(ClutterMapGroupNumber);
            // VelocityResolution and PulseWidth are bytes, so each is written as a single byte,
            // matching the two ReadByte calls.
            dout.Write(VelocityResolution);
            dout.Write(PulseWidth);
            for (int i = 0; i < SpareA.Length; i++)
            {
                dout.Write(SpareA[i]);
            }
            // Iterates by ElevationCuts, not by Elevations.Count. Entries beyond ElevationCuts are
            // not written.
            for (int i = 0; i < ElevationCuts; i++)
            {
                ElevationInfo ei = Elevations[i];
                // Reverses the decoding. For example, 45.0 / 0.043945 ≈ 1024.0 rounds to 1024, and
                // 1024 << 3 gives 8192.
                dout.Write(EncodeAngle(ei.ElevationAngle, 0.043945));
                dout.Write(ei.ChannelConfiguration);
                dout.Write(ei.WaveformType);
                dout.Write(ei.SuperResolutionControl);
                dout.Write(ei.SurveillancePRFNumber);
                dout.Write(ei.SurveillancePRFPulsesPerRadial);
                dout.Write(EncodeAngle(ei.AzimuthRate, 180.0 / 16384.0));
                // Each threshold goes back to signed eighths. Values that were decoded from raw
                // integers round-trip exactly.
                dout.Write(EncodeThreshold(ei.ReflectivityThreshold));
                dout.Write(EncodeThreshold(ei.VelocityThreshold));
                dout.Write(EncodeThreshold(ei.SpectrumWidthThreshold));
                dout.Write(EncodeThreshold(ei.DifferentialReflectivityThreshold));
                dout.Write(EncodeThreshold(ei.DifferentialPhaseThreshold));
                dout.Write(EncodeThreshold(ei.CorrelationCoefficientThreshold));
                dout.Write(EncodeAngle(ei.EdgeAngleS1, 0.043945));
                dout.Write(ei.DopplerPRFNumberS1);
                dout.Write(ei.DopplerPRFPulsesPerRadialS1);
                dout.Write(ei.SpareS1);
                dout.Write(EncodeAngle(ei.EdgeAngleS2, 0.043945));
                dout.Write(ei.DopplerPRFNumberS2);
                dout.Write(ei.DopplerPRFPulsesPerRadialS2);
                dout.Write(ei.SpareS2);
                dout.Write(EncodeAngle(ei.EdgeAngleS3, 0.043945));
                dout.Write(ei.DopplerPRFNumberS3);
                dout.Write(ei.DopplerPRFPulsesPerRadialS3);
                dout.Write(ei.SpareS3);
            }
            bw.Write(data);
        }

        /// <summary>
        /// Divides by the scale, rounds with Math.Round's default to-even rule, and shifts left 3.
        /// The low 3 bits of the output are always zero, so any low bits in the value originally
        /// read are not reproduced.
        /// </summary>
        private static ushort EncodeAngle(double value, double scale)
        {
            return (ushort)((int)Math.Round(value / scale) << 3);
        }

        /// <summary>
        /// Inverse of the × 0.125 decoding. For example, 2.0 gives 16 and -1.0 gives -8.
        /// </summary>
        private static short EncodeThreshold(double value)
        {
            return (short)Math.Round(value / 0.125);
        }
    }

    /// <summary>
    /// Holds one elevation cut of Message5 in decoded units. The angle fields are doubles in
    /// degrees and the thresholds are doubles in eighths already applied. The remaining fields keep
    /// their raw wire type.
    /// </summary>
    public class ElevationInfo
    {
        public double ElevationAngle;
        public byte ChannelConfiguration;
        public byte WaveformType;
        public byte SuperResolutionControl;
        public byte SurveillancePRFNumber;
        public ushort SurveillancePRFPulsesPerRadial;
        /// <summary>
        /// Stored after × 180/16384 scaling. Message5.Write divides by the same factor to re-encode
        /// it.
        /// </summary>
        public double AzimuthRate;
        public double ReflectivityThreshold;
        public double VelocityThreshold;
        public double SpectrumWidthThreshold;
        public double DifferentialReflectivityThreshold;
        public double DifferentialPhaseThreshold;
        public double CorrelationCoefficientThreshold;
        /// <summary>
        /// Each of the three sectors has an edge angle, a Doppler PRF number, pulses per radial and
        /// a spare word, laid out in that order on the wire.
        /// </summary>
        public double EdgeAngleS1;
        public ushort DopplerPRFNumberS1;
        public ushort DopplerPRFPulsesPerRadialS1;
        public ushort SpareS1;
        public double EdgeAngleS2;
        public ushort DopplerPRFNumberS2;
        public ushort DopplerPRFPulsesPerRadialS2;
        public ushort SpareS2;
        public double EdgeAngleS3;
        public ushort DopplerPRFNumberS3;
        public ushort DopplerPRFPulsesPerRadialS3;
        public ushort SpareS3;
    }

    public class Message6 : NEXRADMessage
    {
        #region CONSTANTS
        private const int FILE_HEADER_SIZE = 24;
        private const int CTM_HEADER_SIZE = 12;
        #endregion CONSTANTS

        public override void Write(BinaryWriterBE bw)
        {
            throw new NotSupportedException();
        }
    }

    public class Message7 : NEXRADMessage
    {
        #region CONSTANTS
        private const int FILE_HEADER_SIZE = 24;
        private const int CTM_HEADER_SIZE = 12;
        #endregion CONSTANTS

        public override void Write(BinaryWriterBE bw)
        {
            throw new NotSupportedException();
        }
    }

    public class Message8 : NEXRADMessage
    {
        #region CONSTANTS
        private const int FILE_HEADER_SIZE = 24;
        private const int CTM_HEADER_SIZE = 12;
        #endregion CONSTANTS

        public override void Write(BinaryWriterBE bw)
        {
            throw new NotSupportedException();
        }
    }

    public class Message9 : NEXRADMessage
    {
        #region CONSTANTS
        private const int FILE_HEADER_SIZE = 24;
        private const int CTM_HEADER_SIZE = 12;
        #endregion CONSTANTS

        public override void Write(BinaryWriterBE bw)
        {
            throw new NotSupportedException();
        }
    }

    public class Message10 : NEXRADMessage
    {
        #region CONSTANTS
        private const int FILE_HEADER_SIZE = 24;
        private const int CTM_HEADER_SIZE = 12;
        #endregion CONSTANTS

        public override void Write(BinaryWriterBE bw)
        {
            throw new NotSupportedException();
        }
    }

    public class Message11 : NEXRADMessage
    {
        #region CONSTANTS
        private const int FILE_HEADER_SIZE = 24;
        private const int CTM_HEADER_SIZE = 12;
        #endregion CONSTANTS

        public override void Write(BinaryWriterBE bw)
        {
            throw new NotSupportedException();
        }
    }

    public class Message12 : NEXRADMessage
    {
        #region CONSTANTS
        private const int FILE_HEADER_SIZE = 24;
        private const int CTM_HEADER_SIZE = 12;
        #endregion CONSTANTS

        public override void Write(BinaryWriterBE bw)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Holds one segment of a bypass map as an opaque 2400-byte payload after the standard header.
    /// It is written back unchanged.
    /// </summary>
    public class Message13 : NEXRADMessage
    {
        #region CONSTANTS
        private const int FILE_HEADER_SIZE = 24;
        private const int CTM_HEADER_SIZE = 12;
        private const int TOTAL_MESSAGE_SIZE = 2432;
        #endregion CONSTANTS

        #region FIELDS
        long MessageOffset;

        public Byte[] BypassMapSegment;
        #endregion FIELDS

        public Message13(BinaryReaderBE din)
        {
            MessageOffset = din.BaseStream.Position;

            MessageSize = din.ReadUInt16();
            ChannelID = din.ReadByte();
            MessageType = din.ReadByte();
            SequenceNumber = din.ReadUInt16();
            JulianDate = din.ReadUInt16();
            MillisecondsSinceMidnight = din.ReadInt32();
            MessageSegments = din.ReadUInt16();
            SegmentNumber = din.ReadUInt16();
            // 16 header bytes + 2400 = 2416, so the skip below advances the remaining 4 bytes.
            BypassMapSegment = din.ReadBytes(2400);

            din.BaseStream.Position += TOTAL_MESSAGE_SIZE -
                (din.BaseStream.Position - MessageOffset) -
                CTM_HEADER_SIZE;
        }

        public override void Write(BinaryWriterBE bw)
        {
            Byte[] data = new Byte[TOTAL_MESSAGE_SIZE];
            BinaryWriter dout = new BinaryWriterBE(
                  new MemoryStream(data));
            dout.Write(new Char[CTM_HEADER_SIZE]);
            dout.Write(MessageSize);
            dout.Write(ChannelID);
            dout.Write(MessageType);
            dout.Write(SequenceNumber);
            dout.Write(JulianDate);
            dout.Write(MillisecondsSinceMidnight);
            dout.Write(MessageSegments);
            dout.Write(SegmentNumber);
            // The payload length decides the output layout. A 2400-byte segment fills offsets 28
            // through 2427 of the buffer, after the prefix and header.
            dout.Write(BypassMapSegment);

            bw.Write(data);
        }
    }
}
