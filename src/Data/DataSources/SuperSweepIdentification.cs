/*
 * Reads and writes an identification block that comes in a 196-byte or a 200-byte layout. The
 * constructor picks the layout from the stored Length, while Write always emits the 196-byte form.
 * Write also stores two absolute stream positions in static fields of DORADESweep: the SizeOfFile
 * slot and the start of the key-table area. It fills the key-table area with zeros.
 */
using System;
using System.Text;
using GURU.Core.IO;

namespace GURU2.Data.DataSources
{
    public class SuperSweepIdentification
    {
        public long BlockOffset;
        public string ID;
        public int Length;
        public int ULastUsed;
        public int UStartTime;
        public int UStopTime;
        public int SizeOfFile;
        public int CompressionFlag;
        public int VolumeTimeStamp;
        public int NumParams;
        public string RadarName;
        public double StartTime;
        public double StopTime;
        public int Version;
        public int NumKeyTables;
        public int Status;
        public int[] Placeholder = new int[8];
        public int[] KeyTableOffsets = new int[8];
        public int[] KeyTableSizes = new int[8];
        public int[] KeyTableTypes = new int[8];
        public int IntendedLength = 196;
        /// <summary>
        /// Bytes through Version total 64 (8 + 28 + 8 + 16 + 4). After two more ints (72), the
        /// 200-byte layout has 8 placeholders (104) and the other layout has 7 (100). Eight 12-byte
        /// key-table entries then bring the totals to 200 and 196.
        /// </summary>
        public SuperSweepIdentification(VariableBinaryReader r)
        {
            BlockOffset = r.BaseStream.Position;
            this.ID = new string(r.ReadChars(4));
            this.Length = r.ReadInt32();
            this.ULastUsed = r.ReadInt32();
            this.UStartTime = r.ReadInt32();
            this.UStopTime = r.ReadInt32();
            this.SizeOfFile = r.ReadInt32();
            this.CompressionFlag = r.ReadInt32();
            this.VolumeTimeStamp = r.ReadInt32();
            this.NumParams = r.ReadInt32();
            // The name is decoded as ASCII and kept as-is, with no trimming, so trailing nulls
            // remain in RadarName.
            this.RadarName = Encoding.ASCII.GetString(r.ReadBytes(8));
            this.StartTime = r.ReadDouble();
            this.StopTime = r.ReadDouble();
            this.Version = r.ReadInt32();
            // In the 200-byte layout Status comes before NumKeyTables and there is one more
            // placeholder int. Every other Length falls through to the 196-byte order.
            if (Length == 200)
            { // bonus placeholder
                this.Status = r.ReadInt32();
                NumKeyTables = r.ReadInt32();
                for (int i = 0; i < 8; i++)
                { Placeholder[i] = r.ReadInt32(); }
            }
            else
            {
                this.NumKeyTables = r.ReadInt32();
                this.Status = r.ReadInt32();
                for (int i = 0; i < 7; i++)
                { Placeholder[i] = r.ReadInt32(); }
            }
            // Offsets, sizes and types are interleaved per entry, giving 8 entries of 3 ints.
            for (int i = 0; i < 8; i++)
            {
                KeyTableOffsets[i] = r.ReadInt32();
                KeyTableSizes[i] = r.ReadInt32();
                KeyTableTypes[i] = r.ReadInt32();
            }
            DoradeBlockIO.SkipToBlockEnd(r, BlockOffset + Length);
        }
        /// <summary>
        /// Always writes the 196-byte layout, in NumKeyTables-then-Status order with 7
        /// placeholders, so a block read at 200 bytes is converted to that form.
        /// </summary>
        public void Write(DualBinaryWriter bw)
        {
            bw.Write(ID.ToCharArray());
            bw.Write(IntendedLength);
            bw.Write(this.ULastUsed);
            bw.Write(this.UStartTime);
            bw.Write(this.UStopTime);
            // Stores the absolute position of the SizeOfFile slot in a static field. Each call
            // overwrites it, so only the most recent Write's position is kept.
            DORADESweep.FileSizePos = (int)bw.BaseStream.Position;
            bw.Write(this.SizeOfFile);
            // The compression flag is always written as 0, whatever CompressionFlag held.
            bw.Write((int)0);
            bw.Write(this.VolumeTimeStamp);
            bw.Write(this.NumParams);
            bw.Write(RadarName.PadRight(8, '\0').ToCharArray());
            bw.Write(this.StartTime);
            bw.Write(this.StopTime);
            bw.Write(this.Version);
            bw.Write(NumKeyTables);
            bw.Write(Status);
            for (int i = 0; i < 7; i++)
            { bw.Write(Placeholder[i]); }
            // At this point the writer is 100 bytes past the block start. The 96 zero bytes that
            // follow take the block to 196, and their starting position is kept in a static field.
            DORADESweep.SSWBKeyTableLocation = (int)bw.BaseStream.Position;
            for (int i = 0; i < 8; i++)
            {
                bw.Write((int)0);
                bw.Write((int)0);
                bw.Write((int)0);
            }

        }

    }
}
