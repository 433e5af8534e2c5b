/*
 * Parses and rebuilds one radial of digital radar data. The constructor reads the common header
 * and the fixed radial fields, then follows the data block pointer table. Each pointer is an
 * offset from the start of the body to a block whose four-character tag selects either a constant
 * block (volume, elevation, radial), which fills fields here, or a moment block. MomentData
 * decodes a moment block into floats through scaling tables cached in MomentLut. Write lays the
 * same structure out again in a scratch buffer and regenerates the pointer table and MessageSize
 * from the positions it actually wrote, and the isSweep and isVolume methods classify the radial
 * from RadialStatus.
 */
using GURU.Core.IO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace GURU2.Data.DataSources
{
    // message 31: digital radar data
    // shortname: DRADD
    public class Message31 : NEXRADMessage
    {
        const int FILE_HEADER_SIZE = 24;
        const int CTM_HEADER_SIZE = 12;
        const int TOTAL_MESSAGE_SIZE = 0x980;
        /// <summary>
        /// Position of the message header, after any CTM header; the constructor's final seek is
        /// measured from here.
        /// </summary>
        long MessageOffset;
        /// <summary>
        /// Position just past the 16-byte message header; every data block pointer is an offset
        /// from this point, both when reading and when Write regenerates them.
        /// </summary>
        long MessageBodyOffset;

        public string StationID;
        public int DataMillisecondsSinceMidnight;
        public ushort DataJulianDate;
        public ushort RadialNumber;
        public float Azimuth;
        public byte Compression;
        public byte Spare;
        public ushort RadialLength;
        public byte AzimuthResolutionSpacing;
        public byte RadialStatus;
        public byte SweepNumber;
        public byte CutSector;
        public float Elevation;
        public byte RadialSpotBlankingStatus;
        public byte AzimuthIndexingMode;
        public ushort DataPointerCount;
        /// <summary>
        /// Holds max(9, DataPointerCount) offsets, because the constructor always reads at least
        /// nine slots; only the first DataPointerCount are followed, and zero entries are skipped.
        /// </summary>
        int[] DataBlockPointers;

        // vol const block
        public byte MajorVersion;
        public byte MinorVersion;
        public float RadarLat;
        public float RadarLon;
        public float RadarSiteElevation;
        public float RadarEmitterElevation;
        public float SystemCalibrationConstant;
        public float HorizontalTxPower;
        public float VerticalTxPower;
        public float ZDRCalibration;
        public float InitialPHI;
        public short VolumeCoveragePattern;

        // ele const block
        public float AtmosphericAttenuation;
        public float ElevationCalibrationConstant;

        // rad const block
        public float UnambiguousRange;
        public float HorizontalNoise;
        public float VerticalNoise;
        public float NyquistVelocity;

        /// <summary>
        /// Shared by all instances and safe for concurrent access; it caches tag-to-name results
        /// and is capped at 256 entries, so a stream of unexpected tags cannot grow it without
        /// limit.
        /// </summary>
        private static readonly ConcurrentDictionary<int, string> BlockTypeNames = new ConcurrentDictionary<int, string>();

        /// <summary>
        /// Turns a big-endian four-byte tag back into its ASCII characters and drops NUL bytes and
        /// surrounding spaces, so the bytes 'D','S','W',' ' give "DSW"; once the cache holds 256
        /// names, new tags are decoded again on every call instead of being stored.
        /// </summary>
        private static string BlockTypeName(int tag)
        {
            if (BlockTypeNames.TryGetValue(tag, out string name)) return name;
            name = System.Text.Encoding.ASCII.GetString(new[] {
                (byte)(tag >> 24), (byte)(tag >> 16), (byte)(tag >> 8), (byte)tag
            }).Replace("\0", "").Trim();
            if (BlockTypeNames.Count < 256) BlockTypeNames.TryAdd(tag, name);
            return name;
        }

        /// <summary>
        /// Keyed by the tag with its first character removed, so DREF is stored as REF; Write puts
        /// a D in front of the key again, so the names survive a round trip.
        /// </summary>
        public Dictionary<string, MomentData> Moments = new Dictionary<string, MomentData>();

        public Message31(BinaryReaderBE din)
        {
            // Captured before the header is read so that the final seek can use MessageSize no
            // matter where block parsing stopped.
            MessageOffset = din.BaseStream.Position;

            // message 31 header
            MessageSize = din.ReadUInt16();
            ChannelID = din.ReadByte();
            MessageType = din.ReadByte();
            SequenceNumber = din.ReadUInt16();
            JulianDate = din.ReadUInt16();
            MillisecondsSinceMidnight = din.ReadInt32();
            MessageSegments = din.ReadUInt16();
            SegmentNumber = din.ReadUInt16();

            MessageBodyOffset = din.BaseStream.Position;
            // message 31 body
            StationID = new string(din.ReadChars(4)).Trim().Replace("\0", "");
            DataMillisecondsSinceMidnight = din.ReadInt32();
            DataJulianDate = din.ReadUInt16();
            RadialNumber = din.ReadUInt16();
            Azimuth = din.ReadSingle();
            Compression = din.ReadByte();
            Spare = din.ReadByte();
            RadialLength = din.ReadUInt16();
            AzimuthResolutionSpacing = din.ReadByte();
            RadialStatus = din.ReadByte();
            SweepNumber = din.ReadByte();
            CutSector = din.ReadByte();
            Elevation = din.ReadSingle();
            RadialSpotBlankingStatus = din.ReadByte();
            AzimuthIndexingMode = din.ReadByte();
            DataPointerCount = din.ReadUInt16();

            // The pointer table always takes at least nine 32-bit slots, so nine are read even
            // when fewer pointers are declared; a DataPointerCount of 11 reads 11.
            DataBlockPointers = new int[9];

            if (DataPointerCount > 9)
                DataBlockPointers = new int[DataPointerCount];

            for (int i = 0; i < DataBlockPointers.Length; i++)
                DataBlockPointers[i] = din.ReadInt32();

            for (int i = 0; i < DataPointerCount; i++)
            {
                // A zero pointer marks an unused slot; following it would land back on the body
                // start.
                if (DataBlockPointers[i] == 0) continue;

                // Each block is reached by seeking, so the order of blocks in the stream does not
                // matter and bytes between blocks are never read.
                din.BaseStream.Position = MessageBodyOffset + DataBlockPointers[i];

                byte[] SubHeaderBuffer = din.ReadBytesScratch(4);
                // The four tag bytes are combined big-endian into one int, so the cache in
                // BlockTypeName can key on a value; 'R','V','O','L' becomes 0x52564F4C.
                string BlockType = BlockTypeName((SubHeaderBuffer[0] << 24) |
                                                 (SubHeaderBuffer[1] << 16) |
                                                 (SubHeaderBuffer[2] << 8) |
                                                 (SubHeaderBuffer[3]));

                // Tags for the three constant blocks fill fields on this instance; every other
                // tag, known or not, is read as a moment block and added to Moments, where
                // Dictionary.Add throws if two blocks yield the same key.
                switch (BlockType)
                {
                    case "RVOL":
                        // Skips the 16-bit block size that follows the tag; Write puts 0x2C here.
                        din.ReadInt16();
                        MajorVersion = din.ReadByte();
                        MinorVersion = din.ReadByte();
                        RadarLat = din.ReadSingle();
                        RadarLon = din.ReadSingle();
                        // Elevations are stored as 16-bit integers and widened to float; Write
                        // casts them back to short.
                        RadarSiteElevation = din.ReadInt16();
                        RadarEmitterElevation = din.ReadInt16();
                        SystemCalibrationConstant = din.ReadSingle();
                        HorizontalTxPower = din.ReadSingle();
                        VerticalTxPower = din.ReadSingle();
                        ZDRCalibration = din.ReadSingle();
                        InitialPHI = din.ReadSingle();
                        VolumeCoveragePattern = din.ReadInt16();
                        // For example, a latitude of 35333 with a longitude of -97278 passes both
                        // thresholds and becomes 35.333 and -97.278, while 35.333 with -97.278 is
                        // left as it is.
                        if (Math.Abs(RadarLat) > 20000 && Math.Abs(RadarLon) > 70000) // coordinates assumed to be an error
                        {
                            RadarLat /= 1000;
                            RadarLon /= 1000;
                        }
                        break;
                    case "RELV":
                        // Skips the block size field; Write puts 0x0C here.
                        din.ReadInt16();
                        // Read as a whole 16-bit integer, so AtmosphericAttenuation never has a
                        // fractional part.
                        AtmosphericAttenuation = din.ReadInt16();
                        ElevationCalibrationConstant = din.ReadSingle();
                        break;
                    case "RRAD":
                        // Skips the block size field; Write puts 0x14 here.
                        din.ReadInt16();
                        // Stored in tenths, so a raw 4660 gives 466.0.
                        UnambiguousRange = din.ReadInt16() / 10.0f;
                        HorizontalNoise = din.ReadSingle();
                        VerticalNoise = din.ReadSingle();
                        // Stored in hundredths, so a raw 2850 gives 28.5.
                        NyquistVelocity = din.ReadInt16() / 100.0f;
                        break;
                    case "DREF":
                        Moments.Add(BlockType.Substring(1), new MomentData(din));
                        break;
                    case "DVEL":
                        Moments.Add(BlockType.Substring(1), new MomentData(din));
                        break;
                    // A tag that trims to SW keeps its full text as the key, which is the same key
                    // that the DSW case below produces.
                    case "SW":
                        Moments.Add(BlockType, new MomentData(din));
                        break;
                    case "DSW":
                        Moments.Add(BlockType.Substring(1), new MomentData(din));
                        break;
                    case "DZDR":
                        Moments.Add(BlockType.Substring(1), new MomentData(din));
                        break;
                    case "DPHI":
                        Moments.Add(BlockType.Substring(1), new MomentData(din));
                        break;
                    case "DRHO":
                        Moments.Add(BlockType.Substring(1), new MomentData(din));
                        break;
                    default:
                        // Unrecognized tags are still decoded with MomentData and keyed by the tag
                        // without its first character.
                        Moments.Add(BlockType.Substring(1), new MomentData(din));
                        break;
                }

            }

            // MessageSize counts halfwords, so a value of 1200 leaves the reader 2400 bytes past
            // MessageOffset, whatever the block parsing consumed.
            din.BaseStream.Position = MessageOffset + MessageSize * 2;
        }

        /// <summary>
        /// Writes a CTM header and then the message. Fields go out in the order they are read, the
        /// three constant blocks are rebuilt from fields, and each entry of Moments becomes a
        /// moment block; MessageSize and the pointer table are then patched in place.
        /// </summary>
        public override void Write(BinaryWriterBE bw)
        {
            // ushort.MaxValue * 2 bytes covers the largest size that the halfword MessageSize
            // field can express; a MemoryStream over a fixed array cannot grow beyond that array.
            byte[] tempBuffer = new byte[ushort.MaxValue * 2];
            BinaryWriterBE tempWriter = new BinaryWriterBE(new MemoryStream(tempBuffer));

            long headerStart = tempWriter.BaseStream.Position;

            // ctm header
            tempWriter.Write(new char[CTM_HEADER_SIZE]);

            // message header
            tempWriter.Write(MessageSize);
            tempWriter.Write(ChannelID);
            tempWriter.Write(MessageType);
            tempWriter.Write(SequenceNumber);
            tempWriter.Write(JulianDate);
            tempWriter.Write(MillisecondsSinceMidnight);
            tempWriter.Write(MessageSegments);
            tempWriter.Write(SegmentNumber);

            // message 31 body
            List<long> datablocksizes = new List<long>();
            // Pointer offsets are measured from here, which matches MessageBodyOffset on the
            // reading side.
            long message31BodyStart = tempWriter.BaseStream.Position;
            // The reader takes exactly four characters for the station here.
            tempWriter.Write(StationID.ToCharArray());
            tempWriter.Write(DataMillisecondsSinceMidnight);
            tempWriter.Write(DataJulianDate);
            tempWriter.Write(RadialNumber);
            tempWriter.Write(Azimuth);
            tempWriter.Write(Compression);
            tempWriter.Write(Spare);
            tempWriter.Write(RadialLength);
            tempWriter.Write(AzimuthResolutionSpacing);
            tempWriter.Write(RadialStatus);
            tempWriter.Write(SweepNumber);
            tempWriter.Write(CutSector);
            tempWriter.Write(Elevation);
            tempWriter.Write(RadialSpotBlankingStatus);
            tempWriter.Write(AzimuthIndexingMode);
            tempWriter.Write(DataPointerCount);
            // The pointer table position is kept so the table can be overwritten once block
            // offsets are known. At least nine zeroed slots are reserved, and more when the three
            // constant blocks plus the moments exceed nine; eight moments need 11.
            long DataBlockPointerOffset = tempWriter.BaseStream.Position;
            // temp pointers of length 9: 9*4 = 36 bytes total
            for (int i = 0; i < Math.Max(9, 3 + Moments.Count); i++)
                tempWriter.Write(0);

            // create new vol, ele, and rad blocks
            datablocksizes.Add(tempWriter.BaseStream.Position - message31BodyStart);

            // start volume block
            tempWriter.Write("RVOL".ToCharArray()); // block name
            // The size fields are fixed constants, not measured values; the reader skips them.
            tempWriter.Write((ushort)0x2C); // block size
            tempWriter.Write(MajorVersion);
            tempWriter.Write(MinorVersion);
            tempWriter.Write(RadarLat);
            tempWriter.Write(RadarLon);
            // Elevations return to the 16-bit form they were read in, which drops any fraction.
            tempWriter.Write((short)RadarSiteElevation);
            tempWriter.Write((short)RadarEmitterElevation);
            tempWriter.Write(SystemCalibrationConstant);
            tempWriter.Write(HorizontalTxPower);
            tempWriter.Write(VerticalTxPower);
            tempWriter.Write(ZDRCalibration);
            tempWriter.Write(InitialPHI);
            tempWriter.Write(VolumeCoveragePattern);

            // start elevation block
            datablocksizes.Add(tempWriter.BaseStream.Position - message31BodyStart);
            tempWriter.Write("RELV".ToCharArray()); // block name
            tempWriter.Write((ushort)0x0C); // block size
            // Written as a 16-bit integer, the same width the reader takes.
            tempWriter.Write((short)AtmosphericAttenuation);
            tempWriter.Write(ElevationCalibrationConstant);

            // start radial block
            datablocksizes.Add(tempWriter.BaseStream.Position - message31BodyStart);
            tempWriter.Write("RRAD".ToCharArray()); // block name
            tempWriter.Write((ushort)0x14); // block size
            // Scaled back to tenths and hundredths, the reverse of the read, so 466.0 becomes 4660
            // and 28.5 becomes 2850.
            tempWriter.Write((ushort)(UnambiguousRange * 10.0f));
            tempWriter.Write(HorizontalNoise);
            tempWriter.Write(VerticalNoise);
            tempWriter.Write((ushort)(NyquistVelocity * 100.0f));

            // make each moment
            foreach (string MomentName in Moments.Keys)
            {
                MomentData md = Moments[MomentName];
                // The block offset is recorded before the tag is written. The tag is D plus the
                // key, padded to four characters, so SW becomes "DSW ", which the reader trims to
                // DSW and then shortens to SW.
                datablocksizes.Add(tempWriter.BaseStream.Position - message31BodyStart);

                // write header
                tempWriter.Write(("D" + MomentName).PadRight(4, ' ').ToCharArray());
                // Fills the four bytes that MomentData skips with ReadInt32 after the tag, ahead
                // of GateCount.
                tempWriter.Write(0);

                //write specific header
                tempWriter.Write(md.GateCount);
                // Header fields go out in the same order and widths that MomentData reads them.
                tempWriter.Write(md.RangeToFirstGate);
                tempWriter.Write(md.GateSize);
                tempWriter.Write(md.RFThreshold);
                tempWriter.Write(md.SNRThreshold);
                tempWriter.Write(md.ControlFlags);
                tempWriter.Write(md.DataWordSize);
                tempWriter.Write(md.Scaler);
                tempWriter.Write(md.Offset);

                // write gate data
                if (md.DataWordSize == 8)
                {
                    // This reverses MomentLut.Convert: negative infinity becomes code 0, NaN
                    // becomes code 1, and any other v becomes v*Scaler+Offset truncated, so v = 20
                    // with Scaler 2 and Offset 66 gives 106.
                    for (int i = 0; i < md.GateCount; i++)
                    {
                        float v = md.Data[i];
                        if (float.IsNegativeInfinity(v))
                            tempWriter.Write((byte)0);
                        else if (float.IsNaN(v))
                            tempWriter.Write((byte)1);
                        else
                            tempWriter.Write((byte)((v * md.Scaler) + md.Offset));
                    }
                }
                else if (md.DataWordSize == 16)
                {
                    // Uses the same encoding in 16-bit words; word sizes other than 8 and 16 write
                    // the header with no gate data.
                    for (int i = 0; i < md.GateCount; i++)
                    {
                        float v = md.Data[i];
                        if (float.IsNegativeInfinity(v))
                            tempWriter.Write((ushort)0);
                        else if (float.IsNaN(v))
                            tempWriter.Write((ushort)1);
                        else
                            tempWriter.Write((ushort)((v * md.Scaler) + md.Offset));
                    }
                }
            }

            //end for

            // update message size
            long totalMessageSize = tempWriter.BaseStream.Position - CTM_HEADER_SIZE; // divide by 2 for halfwords
            // Seeks back to the MessageSize slot just after the CTM header; 2400 bytes written
            // after that header are stored as 1200 halfwords.
            tempWriter.BaseStream.Position = CTM_HEADER_SIZE;
            tempWriter.Write((ushort)(totalMessageSize / 2));

            // update data block count
            tempWriter.BaseStream.Position = DataBlockPointerOffset;
            // Replaces the placeholders with one offset per written block: three constant blocks,
            // then one per moment. Any extra reserved slots stay zero, and the reader skips zero
            // slots.
            foreach (long bs in datablocksizes)
                tempWriter.Write((uint)bs);

            // Only the bytes actually produced are copied out, so the record length changes with
            // the number and size of the moments.
            bw.Write(tempBuffer, 0, (int)totalMessageSize + CTM_HEADER_SIZE);
        }

        /// <summary>
        /// True when this radial marks the beginning of a sweep.
        /// </summary>
        public bool isSweepStart()
        {
            // The high bit of RadialStatus is masked off first; only 0, 3 and 5 count as a sweep
            // start.
            switch (RadialStatus & 0x7f)
            {
                case 0:
                case 3:
                case 5:
                    return true;
                case 1:
                    return false;
                case 2:
                case 4:
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True when this radial marks the end of a sweep.
        /// </summary>
        public bool isSweepEnd()
        {
            // Only 2 and 4 count as a sweep end.
            switch (RadialStatus & 0x7f)
            {
                case 0:
                case 3:
                case 5:
                    return false;
                case 1:
                    return false;
                case 2:
                case 4:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True when this radial marks the beginning of a volume (sweep group).
        /// </summary>
        public bool isVolumeStart()
        {
            // Only 3 starts a volume, and 3 also counts as a sweep start.
            switch (RadialStatus & 0x7f)
            {
                case 0:
                case 5:
                    return false;
                case 3:
                    return true;
                case 1:
                    return false;
                case 2:
                    return false;
                case 4:
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True when this radial marks the end of a volume (sweep group).
        /// </summary>
        public bool isVolumeEnd()
        {
            // Only 4 ends a volume, and 4 also counts as a sweep end.
            switch (RadialStatus & 0x7f)
            {
                case 0:
                case 3:
                case 5:
                    return false;
                case 1:
                    return false;
                case 2:
                    return false;
                case 4:
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Pre-computed float lookup tables for moment data decoding.
    /// The Level II scaling map is 256 (8-bit) or 65536 (16-bit) entries with
    /// sentinels 0 = below threshold (-inf), 1 = range folded (NaN). Building the
    /// table once per unique (Scaler, Offset) lets moment decode become a straight
    /// lookup and removes a branch from the inner loop.
    /// </summary>
    public static class MomentLut
    {
        /// <summary>
        /// Once a cache holds this many tables, Get returns null for new pairs, and callers fall
        /// back to calling Convert for each gate.
        /// </summary>
        const int MaxTables = 64; // cap cache size in pathological cases

        /// <summary>
        /// The caches are kept apart because one pair can need both a 256-entry and a 65536-entry
        /// table.
        /// </summary>
        static readonly ConcurrentDictionary<long, float[]> Cache8 = new ConcurrentDictionary<long, float[]>();
        static readonly ConcurrentDictionary<long, float[]> Cache16 = new ConcurrentDictionary<long, float[]>();

        public static float[] Get8(float scaler, float offset) => Get(Cache8, 256, scaler, offset);
        public static float[] Get16(float scaler, float offset) => Get(Cache16, 65536, scaler, offset);

        /// <summary>
        /// Codes 0 and 1 are sentinels, and every other code is unscaled, so code 106 with offset
        /// 66 and scaler 2 gives 20.
        /// </summary>
        public static float Convert(int v, float scaler, float offset)
        {
            if (v == 0) return float.NegativeInfinity;
            if (v == 1) return float.NaN;
            return (v - offset) / scaler;
        }

        static float[] Get(ConcurrentDictionary<long, float[]> cache, int size, float scaler, float offset)
        {
            // The raw bits of scaler fill the high half of the key and those of offset the low
            // half. The uint cast stops a negative offset from sign-extending over the scaler
            // bits, and keys compare bit patterns, so 0.0 and -0.0 get separate tables.
            long key = ((long)GURU.Core.IO.Endian.SingleToInt32Bits(scaler) << 32) | (uint)GURU.Core.IO.Endian.SingleToInt32Bits(offset);
            if (cache.TryGetValue(key, out float[] t)) return t;
            // A full cache does not evict anything; tables already stored are still returned by
            // the lookup above.
            if (cache.Count >= MaxTables) return null;
            // If another thread adds the key first, GetOrAdd returns the stored table, although
            // Build may run more than once.
            return cache.GetOrAdd(key, k => Build(size, scaler, offset));
        }

        static float[] Build(int size, float scaler, float offset)
        {
            // Index i is the raw code, so lut[raw] equals Convert(raw, scaler, offset), the 0 and
            // 1 sentinels included.
            float[] t = new float[size];
            for (int i = 0; i < size; i++) t[i] = Convert(i, scaler, offset);
            return t;
        }
    }

    /// <summary>
    /// Decodes one moment block, starting right after its four-byte tag, into one float per gate,
    /// with code 0 becoming negative infinity and code 1 becoming NaN.
    /// </summary>
    public class MomentData
    {
        public ushort GateCount;
        public ushort RangeToFirstGate;
        public ushort GateSize;
        public ushort RFThreshold;
        public short SNRThreshold;
        public byte ControlFlags;
        public byte DataWordSize;
        public float Scaler;
        public float Offset;
        public ushort DataOffset;
        public float[] Data;

        public MomentData(BinaryReaderBE din)
        {
            // The caller has already read the tag, so this skips the next four bytes, the slot
            // that Write fills with zero.
            din.ReadInt32(); // skip block name (4)
            GateCount = din.ReadUInt16(); // 6
            RangeToFirstGate = din.ReadUInt16(); // 8
            GateSize = din.ReadUInt16(); // 10
            RFThreshold = din.ReadUInt16(); // 12
            SNRThreshold = din.ReadInt16(); // 14
            ControlFlags = din.ReadByte(); // 15
            DataWordSize = din.ReadByte(); // 16
            Scaler = din.ReadSingle(); // 20
            Offset = din.ReadSingle(); // 24

            // A zero Scaler is replaced by 1 so that the division in Convert stays finite; Write
            // then encodes with 1.
            if (Scaler == 0)
                Scaler = 1;

            int gateCount = GateCount;
            Data = new float[gateCount];
            float[] dst = Data;

            // A word size of 1 is read the same way as 8, one byte per gate.
            if (DataWordSize == 8 || DataWordSize == 1)
            {
                byte[] raw = din.ReadBytesScratch(gateCount);
                float[] lut = MomentLut.Get8(Scaler, Offset);
                // A null table means the cache is full, and converting each gate directly gives
                // the same values.
                if (lut != null)
                {
                    for (int i = 0; i < gateCount; i++) dst[i] = lut[raw[i]];
                }
                else
                {
                    for (int i = 0; i < gateCount; i++) dst[i] = MomentLut.Convert(raw[i], Scaler, Offset);
                }
            }
            else if (DataWordSize == 16)
            {
                byte[] raw = din.ReadBytesScratch(gateCount * 2);
                float[] lut = MomentLut.Get16(Scaler, Offset);
                if (lut != null)
                {
                    // Each gate is two bytes combined big-endian, so 0x01 0x2C gives 300.
                    for (int i = 0, j = 0; i < gateCount; i++, j += 2)
                        dst[i] = lut[(raw[j] << 8) | raw[j + 1]];
                }
                else
                {
                    for (int i = 0, j = 0; i < gateCount; i++, j += 2)
                        dst[i] = MomentLut.Convert((raw[j] << 8) | raw[j + 1], Scaler, Offset);
                }
            }
            else if (DataWordSize == 32)
            {
                // 32-bit gates are read one float at a time without a table, and the sentinels 0
                // and 1 are compared as float values. Any other word size reads no gate bytes and
                // leaves Data all zero.
                for (int i = 0; i < GateCount; i++)
                {
                    float v = din.ReadSingle();

                    if (v == 0)
                        Data[i] = float.NegativeInfinity;
                    else if (v == 1)
                        Data[i] = float.NaN;
                    else
                        Data[i] = (v - Offset) / Scaler;
                }
            }
        }
    }
}
