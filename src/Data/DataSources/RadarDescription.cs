/*
 * Parses and writes three fixed-layout DORADE descriptor blocks: a radar description with an
 * optional extended tail, a lidar description, and a correction-factor block. Each constructor
 * first records the reader's stream position as BlockOffset. It then reads the 4-character ID and
 * the declared Length, and reads the fields in file order. Finally it passes BlockOffset + Length,
 * the offset where the block is declared to end, to DoradeBlockIO.SkipToBlockEnd. RadarDescription
 * and CorrectionFactor also write the same field order through a DualBinaryWriter; the lidar block
 * is only read. The field order in each constructor and Write must match exactly, because nothing
 * else in the bytes marks where one field ends.
 */
using System;
using GURU.Core.IO;

namespace GURU2.Data.DataSources
{
    /// <summary>
    /// Radar descriptor block in two sizes, counting one byte per character. The base layout runs
    /// from ID through InterpulsePeriods: 8 + 8 + 32 + 4 + 12 + 8 + 8 + 20 + 4 + 40 = 144 bytes.
    /// The extended layout adds a tail from ExtensionNumber through SiteName: 4 + 8 + 4 + 12 + 88 +
    /// 20 + 20 = 156 bytes, for 300 in total.
    /// </summary>
    public class RadarDescription
    {
        public long BlockOffset;
        public string ID;
        public int Length;
        public string RadarName;
        public float RadarConstant;
        public float PeakPower;
        public float NoisePower;
        public float ReceiverGain;
        public float AntennaGain;
        public float SystemGain;
        public float HorizintalBeamWidth;
        public float VerticalBeamWidth;
        public DORADERadarType Type;
        public DORADEScanMode ScanMode;
        public float RequestedRotationVelocity;
        public float ScanModeParam_0;
        public float ScanModeParam_1;
        public short NumParameterDesc;
        public short TotalNumDesc;
        public short DataCompression;
        public short DataReduction;
        public float DataReductionParam_0;
        public float DataReductionParam_1;
        public float Longitude;
        public float Latitude;
        public float Altitude;
        public float NyquistVelocity;
        public float UnambiguousRange;
        public short NumFreqTrans;
        public short NumIPPTransmitted;
        public float[] Frequencies = new float[5];
        public float[] InterpulsePeriods = new float[5];
        /// <summary>
        /// Stays -1 when the block has no extended tail; Write tests ExtensionNumber &gt;= 0 to
        /// decide whether to emit the tail.
        /// </summary>
        public int ExtensionNumber = -1;
        public string ConfigurationName;
        public int ConfigurationNumber;
        public float ApertureSize;
        public float FieldOfView;
        public float ApertureEfficiency;
        public float[] LidarFrequencies = new float[11];
        public float[] LidarInterpulsePeriods = new float[11];
        public float PulseWidth;
        public float PrimaryCoplaneBaseline;
        public float SecondaryCoplaneBaseline;
        public float PulseCompressionTransmitterBandwidth;
        public float PulseCompressionWaveformType;
        public string SiteName;
        public int IntendedLength = 300;
        /// <summary>
        /// Reads a radar descriptor starting at the reader's current position; the stream must sit
        /// on the block's ID.
        /// </summary>
        public RadarDescription(VariableBinaryReader r)
        {
            this.BlockOffset = r.BaseStream.Position;
            this.ID = new string(r.ReadChars(4));
            this.Length = r.ReadInt32();
            // Trim runs before the nulls are removed, so "AB " followed by five '\0' characters
            // becomes "AB ". Trim stops at the nulls, and Replace then deletes only the nulls.
            this.RadarName = new string(r.ReadChars(8)).Trim().Replace("\0","");
            RadarConstant = r.ReadSingle();
            PeakPower = r.ReadSingle();
            NoisePower = r.ReadSingle();
            ReceiverGain = r.ReadSingle();
            AntennaGain = r.ReadSingle();
            SystemGain = r.ReadSingle();
            HorizintalBeamWidth = r.ReadSingle();
            VerticalBeamWidth = r.ReadSingle();
            // A raw short is cast straight to the enum. Airborne and AirborneFore share value 1,
            // and Shipborne and AirborneAft share value 2, so a read value of 1 displays as
            // whichever name the runtime picks. Codes outside the enum are kept as bare numbers.
            Type = (DORADERadarType)r.ReadInt16();
            // Codes 13 through 20 fall in the user-mode range and have no individual names, so
            // they survive the cast only as numbers.
            ScanMode = (DORADEScanMode)r.ReadInt16();
            RequestedRotationVelocity = r.ReadSingle();
            ScanModeParam_0 = r.ReadSingle();
            ScanModeParam_1 = r.ReadSingle();
            NumParameterDesc = r.ReadInt16();
            TotalNumDesc = r.ReadInt16();
            DataCompression = r.ReadInt16();
            DataReduction = r.ReadInt16();
            DataReductionParam_0 = r.ReadSingle();
            DataReductionParam_1 = r.ReadSingle();
            Longitude = r.ReadSingle();
            Latitude = r.ReadSingle();
            Altitude = r.ReadSingle();
            NyquistVelocity = r.ReadSingle();
            UnambiguousRange = r.ReadSingle();
            NumFreqTrans = r.ReadInt16();
            NumIPPTransmitted = r.ReadInt16();
            for (int i = 0; i < 5; i++)
            { Frequencies[i] = r.ReadSingle(); }
            for (int i = 0; i < 5; i++)
            { InterpulsePeriods[i] = r.ReadSingle(); }

            // The tail is read whenever the base 144 bytes did not reach the declared end, so any
            // Length other than 144 triggers it. For Length 300, the read position after
            // InterpulsePeriods is BlockOffset + 144, which differs from BlockOffset + 300, and
            // the 156-byte tail follows.
            if (r.BaseStream.Position != BlockOffset + Length)
            {
                ExtensionNumber = r.ReadInt32();
                this.ConfigurationName = new string(r.ReadChars(8)).Trim().Replace("\0", "");
                ConfigurationNumber = r.ReadInt32();
                ApertureSize = r.ReadSingle();
                FieldOfView = r.ReadSingle();
                ApertureEfficiency = r.ReadSingle();
                for (int i = 0; i < 11; i++)
                { LidarFrequencies[i] = r.ReadSingle(); }
                for (int i = 0; i < 11; i++)
                { LidarInterpulsePeriods[i] = r.ReadSingle(); }
                PulseWidth = r.ReadSingle();
                PrimaryCoplaneBaseline = r.ReadSingle();
                SecondaryCoplaneBaseline = r.ReadSingle();
                PulseCompressionTransmitterBandwidth = r.ReadSingle();
                PulseCompressionWaveformType = r.ReadSingle();
                // SiteName is set only on this path. Without a tail it stays null, and
                // ConfigurationName stays null as well.
                SiteName = new string(r.ReadChars(20)).Trim().Replace("\0","");
            }

            // Whether or not the tail was read, the declared end offset goes to SkipToBlockEnd.
            // Any trailing bytes the parser does not understand therefore do not shift the next
            // block.
            DoradeBlockIO.SkipToBlockEnd(r, BlockOffset + Length);

        }

        /// <summary>
        /// Writes the block in read order. When ExtensionNumber is -1 the tail is omitted and
        /// Length is written as it was read, so a block read at 144 bytes comes out at 144.
        /// </summary>
        public void Write(DualBinaryWriter bw)
        {
            // A block that carries the tail is always declared as 300 bytes, matching the 144 +
            // 156 layout written below, whatever Length was read.
            if (ExtensionNumber >= 0)
                Length = 300;
            bw.Write(ID.ToCharArray());
            bw.Write(Length);
            // RadarName must be at most 8 characters; PadRight only fills with nulls up to 8 and
            // never shortens, so a longer name would shift every later field.
            bw.Write(RadarName.PadRight(8, '\0').ToCharArray());
            bw.Write(RadarConstant);
            bw.Write(PeakPower);
            bw.Write(NoisePower);
            bw.Write(ReceiverGain);
            bw.Write(AntennaGain);
            bw.Write(SystemGain);
            bw.Write(HorizintalBeamWidth);
            bw.Write(VerticalBeamWidth);
            bw.Write((short)Type);
            bw.Write((short)ScanMode);
            bw.Write(RequestedRotationVelocity);
            bw.Write(ScanModeParam_0);
            bw.Write(ScanModeParam_1);
            bw.Write(NumParameterDesc);
            bw.Write(TotalNumDesc);
            // Compression is always written as 0, so the DataCompression value read from the file
            // does not round-trip.
            bw.Write((short)0);// DataCompression
            bw.Write(DataReduction);
            bw.Write(DataReductionParam_0);
            bw.Write(DataReductionParam_1);
            bw.Write(Longitude);
            bw.Write(Latitude);
            bw.Write(Altitude);
            bw.Write(NyquistVelocity);
            bw.Write(UnambiguousRange);
            bw.Write(NumFreqTrans);
            bw.Write(NumIPPTransmitted);
            for (int i = 0; i < 5; i++)
            { bw.Write(Frequencies[i]); }
            for (int i = 0; i < 5; i++)
            { bw.Write(InterpulsePeriods[i]); }
            // Only blocks whose tail was read (ExtensionNumber >= 0) reach this path, so
            // ConfigurationName and SiteName are non-null here.
            if (ExtensionNumber >= 0)
            {
                bw.Write(ExtensionNumber);
                bw.Write(ConfigurationName.PadRight(8,'\0').ToCharArray());
                bw.Write(ConfigurationNumber);
                bw.Write(ApertureSize);
                bw.Write(FieldOfView);
                bw.Write(ApertureEfficiency);
                for (int i = 0; i < 11; i++)
                { bw.Write(LidarFrequencies[i]); }
                for (int i = 0; i < 11; i++)
                { bw.Write(LidarInterpulsePeriods[i]); }
                bw.Write(PulseWidth);
                bw.Write(PrimaryCoplaneBaseline);
                bw.Write(SecondaryCoplaneBaseline);
                bw.Write(PulseCompressionTransmitterBandwidth);
                bw.Write(PulseCompressionWaveformType);
                bw.Write(SiteName.PadRight(20, '\0').ToCharArray());
            }
        }
    }

    /// <summary>
    /// Lidar descriptor block: 8 + 8 + 32 + 4 + 12 + 8 + 8 + 20 + 4 + 4 + 40 = 148 bytes, which
    /// matches IntendedLength. This class has no Write method.
    /// </summary>
    public class LidarDescription
    {
        public long BlockOffset;
        public string ID;
        public int Length;
        public string LidarName;
        public float LidarConstant;
        public float PulseEnergy;
        public float PeakPower;
        public float PulseWidth;
        public float ApertureSize;
        public float FieldOfView;
        public float ApertureEfficiency;
        public float BeamDivergence;
        public DORADERadarType LidarType;
        /// <summary>
        /// Unlike RadarDescription, the scan mode is kept as a plain short and not cast to
        /// DORADEScanMode.
        /// </summary>
        public short ScanMode;
        public float RequestedRotationVelocity;
        public float ScanModeParam_0;
        public float ScanModeParam_1;
        public short NumParameterDesc;
        public short TotalNumDesc;
        public short DataCompression;
        public short DataReduction;
        public float DataReductionParam_0;
        public float DataReductionParam_1;
        public float Longitude;
        public float Latitude;
        public float Altitude;
        public float NyquistVelocity;
        public float UnambiguousRange;
        public int NumWavelengthTrans;
        public float PRF;
        public float[] Wavelengths = new float[10];
        public int IntendedLength = 148;


        /// <summary>
        /// Reads a lidar descriptor starting at the reader's current position; the stream must sit
        /// on the block's ID.
        /// </summary>
        public LidarDescription(VariableBinaryReader r)
        {
            BlockOffset = r.BaseStream.Position;
            ID = new string(r.ReadChars(4));
            Length = r.ReadInt32();
            // The name is kept as the raw 8 characters, with no Trim or null removal, unlike
            // RadarName.
            LidarName = new string(r.ReadChars(8));
            LidarConstant = r.ReadSingle();
            PulseEnergy = r.ReadSingle();
            PeakPower = r.ReadSingle();
            PulseWidth = r.ReadSingle();
            ApertureSize = r.ReadSingle();
            FieldOfView = r.ReadSingle();
            ApertureEfficiency = r.ReadSingle();
            BeamDivergence = r.ReadSingle();
            LidarType = (DORADERadarType)r.ReadInt16();
            ScanMode = r.ReadInt16();
            RequestedRotationVelocity = r.ReadSingle();
            ScanModeParam_0 = r.ReadSingle();
            ScanModeParam_1 = r.ReadSingle();
            NumParameterDesc = r.ReadInt16();
            TotalNumDesc = r.ReadInt16();
            DataCompression = r.ReadInt16();
            DataReduction = r.ReadInt16();
            DataReductionParam_0 = r.ReadSingle();
            DataReductionParam_1 = r.ReadSingle();
            Longitude = r.ReadSingle();
            Latitude = r.ReadSingle();
            Altitude = r.ReadSingle();
            NyquistVelocity = r.ReadSingle();
            UnambiguousRange = r.ReadSingle();
            NumWavelengthTrans = r.ReadInt32();
            PRF = r.ReadSingle();
            for (int i = 0; i < 10; i++)
            { Wavelengths[i] = r.ReadSingle(); }
            // A declared Length above 148 leaves bytes that no field consumes; the declared end
            // offset is handed to SkipToBlockEnd for them.
            DoradeBlockIO.SkipToBlockEnd(r, BlockOffset + Length);

        }
    }

    /// <summary>
    /// Correction-factor block: the 8-byte ID and length followed by 16 floats, for 8 + 64 = 72
    /// bytes.
    /// </summary>
    public class CorrectionFactor
    {
        public long BlockOffset;
        public string ID;
        public int Length;
        public float AzimuthCorrection;
        public float ElevationCorrection;
        public float RangeDelayCorrection;
        public float LongitudeCorrection;
        public float LatitudeCorrection;
        public float PressureAltitudeCorrection;
        public float RadarAltitudeCorrection;
        public float EWGroundSpeedCorrection;
        public float NSGroundSpeedCorrection;
        public float VerticalVelocityCorrection;
        public float HeadingCorrection;
        public float RollCorrection;
        public float PitchCorrection;
        public float DriftCorrection;
        public float RotationAngleCorrection;
        public float TiltAngleCorrection;
        public int IntendedLength = 72;
        /// <summary>
        /// Reads the 16 correction floats in file order, then hands the declared end offset to
        /// SkipToBlockEnd.
        /// </summary>
        public CorrectionFactor(VariableBinaryReader r)
        {
            BlockOffset = r.BaseStream.Position;
            ID = new string(r.ReadChars(4));
            Length = r.ReadInt32();
            AzimuthCorrection = r.ReadSingle();
            ElevationCorrection = r.ReadSingle();
            RangeDelayCorrection = r.ReadSingle();
            LongitudeCorrection = r.ReadSingle();
            LatitudeCorrection = r.ReadSingle();
            PressureAltitudeCorrection = r.ReadSingle();
            RadarAltitudeCorrection = r.ReadSingle();
            EWGroundSpeedCorrection = r.ReadSingle();
            NSGroundSpeedCorrection = r.ReadSingle();
            VerticalVelocityCorrection = r.ReadSingle();
            HeadingCorrection = r.ReadSingle();
            RollCorrection = r.ReadSingle();
            PitchCorrection = r.ReadSingle();
            DriftCorrection = r.ReadSingle();
            RotationAngleCorrection = r.ReadSingle();
            TiltAngleCorrection = r.ReadSingle();
            DoradeBlockIO.SkipToBlockEnd(r, BlockOffset + Length);
        }

        /// <summary>
        /// Emits the block with the constant IntendedLength of 72 in place of the Length that was
        /// read. A block read with extra padding is therefore written back at 72 bytes.
        /// </summary>
        public void Write(DualBinaryWriter bw)
        {
            bw.Write(ID.ToCharArray());
            bw.Write(IntendedLength);
            bw.Write(AzimuthCorrection);
            bw.Write(ElevationCorrection);
            bw.Write(RangeDelayCorrection);
            bw.Write(LongitudeCorrection);
            bw.Write(LatitudeCorrection);
            bw.Write(PressureAltitudeCorrection);
            bw.Write(RadarAltitudeCorrection);
            bw.Write(EWGroundSpeedCorrection);
            bw.Write(NSGroundSpeedCorrection);
            bw.Write(VerticalVelocityCorrection);
            bw.Write(HeadingCorrection);
            bw.Write(RollCorrection);
            bw.Write(PitchCorrection);
            bw.Write(DriftCorrection);
            bw.Write(RotationAngleCorrection);
            bw.Write(TiltAngleCorrection);
        }
    }
}
