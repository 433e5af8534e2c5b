/*
 * Reads and writes the volume description block. It holds the format version, volume number,
 * project name, a date and time, a flight number, the generating facility and its date, and a
 * sensor descriptor count. Each string is read fixed-width with nulls stripped and written back
 * padded with nulls.
 */
using System;
using GURU.Core.IO;

namespace GURU2.Data.DataSources
{
    /// <summary>
    /// Layout: 8 + 4 + 4 + 20 + 12 + 8 + 8 + 8 = 72 bytes, which matches IntendedLength.
    /// </summary>
    public class VolumeDescription
    {
        public long BlockOffset;
        public string ID;
        public int Length;
        public short FormatVersion;
        public short VolumeNumber;
        public int MaxBytes;
        public string ProjectName;
        public short Year;
        public short Month;
        public short Day;
        public short Hour;
        public short Minute;
        public short Second;
        public string FlightNumber;
        public string GenFacility;
        public short GenYear;
        public short GenMonth;
        public short GenDay;
        public short NumSensorDescriptors;
        public int IntendedLength = 72;
        /// <summary>
        /// Reads from the reader's current position and hands BlockOffset + Length, the declared
        /// end, to SkipToBlockEnd. A longer declared block therefore does not disturb the next
        /// read.
        /// </summary>
        public VolumeDescription(VariableBinaryReader r)
        {
            BlockOffset = r.BaseStream.Position;
            ID = new string(r.ReadChars(4));
            Length = r.ReadInt32();
            FormatVersion = r.ReadInt16();
            VolumeNumber = r.ReadInt16();
            MaxBytes = r.ReadInt32();
            ProjectName = new string(r.ReadChars(20)).Trim().Replace("\0", "");
            Year = r.ReadInt16();
            Month = r.ReadInt16();
            Day = r.ReadInt16();
            Hour = r.ReadInt16();
            Minute = r.ReadInt16();
            Second = r.ReadInt16();
            FlightNumber = new string(r.ReadChars(8)).Trim().Replace("\0", "");
            GenFacility = new string(r.ReadChars(8)).Trim().Replace("\0","");
            GenYear = r.ReadInt16();
            GenMonth = r.ReadInt16();
            GenDay = r.ReadInt16();
            NumSensorDescriptors = r.ReadInt16();
            DoradeBlockIO.SkipToBlockEnd(r, BlockOffset + Length);

        }

        /// <summary>
        /// Writes the 72-byte layout. ProjectName must fit in 20 characters and FlightNumber and
        /// GenFacility in 8 each, because PadRight only pads and never truncates.
        /// </summary>
        public void Write(DualBinaryWriter bw)
        {
            bw.Write(ID.ToCharArray());
            // The constant 72 is written rather than the Length that was read, matching the bytes
            // this method emits.
            bw.Write(IntendedLength);
            bw.Write(FormatVersion);
            bw.Write(VolumeNumber);
            bw.Write(MaxBytes);
            bw.Write(ProjectName.PadRight(20, '\0').ToCharArray());
            bw.Write(Year);
            bw.Write(Month);
            bw.Write(Day);
            bw.Write(Hour);
            bw.Write(Minute);
            bw.Write(Second);
            bw.Write(FlightNumber.PadRight(8,'\0').ToCharArray());
            bw.Write(GenFacility.PadRight(8, '\0').ToCharArray());
            bw.Write(GenYear);
            bw.Write(GenMonth);
            bw.Write(GenDay);
            bw.Write(NumSensorDescriptors);
        }

        
        
    }
}
