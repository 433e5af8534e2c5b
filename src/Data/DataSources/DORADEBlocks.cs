/*
 * Reads and writes three DORADE sweep blocks: the comment, the null end marker and the rotation
 * angle table. Each constructor starts at the block's ID and ends by passing the block's start
 * plus its declared length to DoradeBlockIO.SkipToBlockEnd. On read, the rotation angle table
 * keeps only each ray's angle. Its Write takes new ray offsets and sizes from the caller and lays
 * the table out again. It also stores the table's position and size, and the writer's position
 * just after the table as the file size, in DORADESweep's static fields.
 */
using System;
using System.Collections.Generic;
using GURU.Core.IO;

namespace GURU2.Data.DataSources
{
    /// <summary>DORADE PARM binary_format codes.</summary>
    public enum BinaryFormat : short
    {
        INT8 = 1, INT16 = 2, INT32 = 3, FLOAT32 = 4
    }

    /// <summary>Summary of a loaded DORADE sweep.</summary>
    public class DORADERadarInfo
    {
        public string Name;
        public double Latitude, Longitude, AltitudeMSL;
        public int AntennaHeading, AntennaSpeed, ScanType, Deploy, SwpNum;
        public float BeamWidth, NyquistVelocity, FixedAngle;
        public double Frequency, PRT1, PRT2;
        public short PulseWidth, NumHits, VolNum;
        public DateTime StartTime, StopTime;
    }

    /// <summary>COMM block: 500 characters of comment, kept as read.</summary>
    public class Comment
    {
        public string ID;
        public int Length;
        public byte[] Text;

        public Comment(VariableBinaryReader r)
        {
            long BlockOffset = r.BaseStream.Position;
            ID = new string(r.ReadChars(4));
            Length = r.ReadInt32();
            // The declared Length counts the 4-byte ID and the 4-byte length field, so the text is
            // Length - 8 bytes.
            Text = r.ReadBytes(Length - 8);
            DoradeBlockIO.SkipToBlockEnd(r, BlockOffset + Length);
        }

        public void Write(DualBinaryWriter bw)
        {
            // Length is written back as read, so Text must still hold Length - 8 bytes for the
            // block to match its declared size.
            bw.Write(ID.ToCharArray());
            bw.Write(Length);
            bw.Write(Text);
        }
    }

    /// <summary>NULL block: the 8-byte end-of-sweep marker.</summary>
    public class NullBlock
    {
        public string ID;
        public int Length;

        public NullBlock(VariableBinaryReader r)
        {
            long BlockOffset = r.BaseStream.Position;
            ID = new string(r.ReadChars(4));
            Length = r.ReadInt32();
            DoradeBlockIO.SkipToBlockEnd(r, BlockOffset + Length);
        }

        public void Write(DualBinaryWriter bw)
        {
            bw.Write(ID.ToCharArray());
            // The length is always written as 8, whatever Length was read, because only the ID and
            // this field are written.
            bw.Write(8);
        }
    }

    /// <summary>
    /// RKTB block: an index from rotation angle to ray and one key (angle, offset, size) per ray.
    /// </summary>
    public class RotationAngleTable
    {
        public string ID;
        public int Length;
        public float AngleToIndex;
        public int IndexCount;
        public int RayCount;
        public int[] AngleTable;
        public float[] RotationAngles;

        public RotationAngleTable(VariableBinaryReader r)
        {
            long BlockOffset = r.BaseStream.Position;
            ID = new string(r.ReadChars(4));
            Length = r.ReadInt32();
            AngleToIndex = r.ReadSingle();
            IndexCount = r.ReadInt32();
            // Both offsets are relative to the block start and are reached by seeking, so the
            // constructor does not depend on which part comes first in the file.
            int firstKeyOffset = r.ReadInt32();
            int angleTableOffset = r.ReadInt32();
            RayCount = r.ReadInt32();

            r.BaseStream.Position = BlockOffset + angleTableOffset;
            AngleTable = new int[IndexCount];
            for (int i = 0; i < IndexCount; i++)
                AngleTable[i] = r.ReadInt32();

            r.BaseStream.Position = BlockOffset + firstKeyOffset;
            RotationAngles = new float[RayCount];
            for (int i = 0; i < RayCount; i++)
            {
                RotationAngles[i] = r.ReadSingle();
                // Each 12-byte key holds an angle, a ray offset and a ray size; the offset and
                // size are dropped because Write is given new ones.
                r.ReadInt32();
                r.ReadInt32();
            }
            DoradeBlockIO.SkipToBlockEnd(r, BlockOffset + Length);
        }

        /// <summary>
        /// Writes the table with the rays' new offsets and sizes and records where it went for
        /// the super sweep key table.
        /// </summary>
        public void Write(DualBinaryWriter bw, List<int> RayOffsets, List<int> RayLengths)
        {
            // The 28 bytes are the seven 4-byte fixed fields: ID, length, AngleToIndex,
            // IndexCount, the two offsets and RayCount.
            int header = 28;
            // The angle table goes right after the header and the keys after it. For example,
            // IndexCount 480 and RayCount 360 give 28 + 1920 + 4320 = 6268 bytes, with the keys at
            // offset 1948.
            int length = header + 4 * IndexCount + 12 * RayCount;
            DORADESweep.RKTBLocation = (int)bw.BaseStream.Position;
            DORADESweep.RKTBSize = length;

            bw.Write(ID.ToCharArray());
            bw.Write(length);
            bw.Write(AngleToIndex);
            bw.Write(IndexCount);
            // The key offset comes first and the angle table offset second, the order in which the
            // constructor reads them.
            bw.Write(header + 4 * IndexCount);
            bw.Write(header);
            bw.Write(RayCount);
            for (int i = 0; i < IndexCount; i++)
                bw.Write(AngleTable[i]);
            for (int i = 0; i < RayCount; i++)
            {
                bw.Write(RotationAngles[i]);
                // RayOffsets and RayLengths must hold at least RayCount entries, matched to the
                // rays by index.
                bw.Write(RayOffsets[i]);
                bw.Write(RayLengths[i]);
            }
            DORADESweep.FileSize = (int)bw.BaseStream.Position;
        }
    }
}
