/*
 * Reads a DBF table from a stream into a header, an array of field descriptors and an array of
 * parsed rows, and writes it back from the raw bytes it kept. The constructor parses the fixed
 * header, reads 32-byte DBFField descriptors until the header terminator, then seeks to HeaderSize
 * and hands each RecordSize-byte record to DBFRow, which decodes values by field type. Write uses
 * the RawData of each field and row rather than the parsed values, so edits to Values are not
 * written out. Merge appends another table's rows when the headers match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;

namespace GURU2.Data.Metadata
{
    public class DBFTable
    {
        public byte Version;
        private byte YearModified;
        private byte MonthModified;
        private byte DayModified;
        public DateTime DateModified;
        public uint RecordCount;
        private ushort HeaderSize;
        private ushort RecordSize;
        /// <summary>
        /// The 20 bytes after RecordSize, kept so Write can reproduce the header and Merge can
        /// compare them.
        /// </summary>
        byte[] Reserved;

        public DBFField[] Columns;
        public DBFRow[] Records;//Array of records

        public DBFTable(string path) :this(new MemoryStream(File.ReadAllBytes(path))) { }

        /// <summary>
        /// Copies the whole stream into memory and closes the source, so the caller's stream is
        /// closed on return.
        /// </summary>
        public DBFTable(Stream s)
        {
            MemoryStream ms = new MemoryStream();
            s.CopyTo(ms);
            s.Close();
            ms.Position = 0;

            BinaryReader read = new BinaryReader(ms);

            // Fixed 32-byte header: version, three date bytes, record count, header size, record
            // size, 20 reserved bytes.
            this.Version = read.ReadByte();
            this.YearModified = read.ReadByte();
            this.MonthModified = read.ReadByte();
            this.DayModified = read.ReadByte();
            this.RecordCount = read.ReadUInt32();
            this.HeaderSize = read.ReadUInt16();
            this.RecordSize = read.ReadUInt16();
            this.Reserved = read.ReadBytes(20);

            int Count = 0;
            const int EndOfHeader = 0x0D;
            const int EndOfTable = 0x1A;
            int Char;

            List<DBFField> Columns = new List<DBFField>(25);//Could be higher or lower

            // PeekChar looks at the next byte without consuming it, so the loop stops at the 0x0D
            // terminator and each earlier 32-byte block becomes a field numbered by its position.
            Char = read.PeekChar();
            while (Char != EndOfHeader)
            {
                Columns.Add(new DBFField(read.ReadBytes(32), Count++));
                Char = read.PeekChar();
            }
            this.Columns = Columns.ToArray();

            // Records start at HeaderSize rather than right after the terminator, so any header
            // padding is skipped.
            read.BaseStream.Position = this.HeaderSize;
            // The row array holds no more records than the bytes after the header can fill:
            // RecordCount 100, HeaderSize 161, RecordSize 20 and a 1161-byte file give 1000 / 20 =
            // 50 rows. A RecordSize of 0 gives no rows.
            long Available = this.RecordSize > 0 ? Math.Max(0, read.BaseStream.Length - this.HeaderSize) / this.RecordSize : 0;
            this.Records = new DBFRow[(int)Math.Min(this.RecordCount, Available)];
            Count = 0;

            // Reading stops early at the 0x1A end marker or when less than one full record
            // remains; slots not reached stay null.
            while(Count < this.Records.Length && read.PeekChar() != EndOfTable)
            {
                if(read.BaseStream.Length - read.BaseStream.Position < this.RecordSize)
                {
                    break;
                }
                this.Records[Count] = new DBFRow(this.Columns, read.ReadBytes(this.RecordSize), Count);
                Count++;
            }

            read.Close();
        }

        public MemoryStream Write()
        {
            // The capacity is only the MemoryStream's starting size; the stream grows if the
            // estimate is short.
            MemoryStream ms = new MemoryStream((int)(this.RecordCount * this.RecordSize + 32 * this.Columns.Length + 32 + 2));//Total records plus all columns plus header plus end-marker
            BinaryWriter write = new BinaryWriter(ms);

            write.Write(this.Version);
            write.Write(this.YearModified);
            write.Write(this.MonthModified);
            write.Write(this.DayModified);
            // The stored RecordCount is written as it is, so it should match Records.Length, which
            // Merge keeps true.
            write.Write(this.RecordCount);
            write.Write(this.HeaderSize);
            write.Write(this.RecordSize);
            write.Write(this.Reserved);

            //Write columns to header
            foreach(DBFField field in this.Columns)
            {
                write.Write(field.RawData);
            }

            //End of header indicator
            write.Write((char)0x0D);
            // Zero padding up to HeaderSize puts the first record where the constructor seeks: the
            // 32-byte header, 3 columns (96 bytes) and the 1-byte terminator end at 129, so a
            // HeaderSize of 161 adds 32 zeros; a longer header adds nothing.
            write.Write(new byte[Math.Max(0, this.HeaderSize - (int)ms.Position)]);

            //Write records:
            foreach(DBFRow row in this.Records)
            {
                write.Write(row.RawData);
            }

            //End of file indicator
            write.Write((char)0x1A);

            // Rewound so the caller reads the result from the start.
            ms.Position = 0;
            return ms;
        }

        /// <summary>
        /// Appends other's rows to this table and returns this same, now changed, instance; returns
        /// null without changes when version, header size, record size, reserved bytes or any of
        /// this table's columns differ from other's.
        /// </summary>
        public DBFTable Merge(DBFTable other)
        {
            //Step 1: Check all important values, and see if they're all equal:
            if (this.Version != other.Version) { return null; }
            if (this.HeaderSize != other.HeaderSize) { return null; }
            if (this.RecordSize != other.RecordSize) { return null; }
            if(!this.Reserved.SequenceEqual(other.Reserved)) { return null; }
            // Columns are compared by index over this table's columns using DBFField.Equals, which
            // ignores the field name.
            for (int i = 0; i < this.Columns.Length; i++)
            {
                if(!this.Columns[i].Equals(other.Columns[i]))
                {
                    return null;
                }
            }

            // Step 2, combine the values, and return the now modified instance of self
            try
            {
                DBFRow[] newRecords = new DBFRow[this.RecordCount + other.RecordCount];
                // Copies use RecordCount; if either Records array is shorter than its count, as
                // after an early stop in the constructor, ConstrainedCopy throws and Merge returns
                // null. Records is replaced only after both copies succeed, so a failure leaves
                // this table as it was.
                Array.ConstrainedCopy(this.Records, 0, newRecords, 0, (int)this.RecordCount);
                Array.ConstrainedCopy(other.Records, 0, newRecords, (int)this.RecordCount, (int)other.RecordCount);

                this.Records = newRecords;
                this.RecordCount = (uint)this.Records.Length;
            }
            catch
            {
                return null;
            }


            return this;
        }
    }

    /// <summary>
    /// One 32-byte field descriptor, kept raw for writing and also parsed into its parts.
    /// </summary>
    public class DBFField
    {
        public byte[] RawData;//full 32 bytes

        public int FieldIndex; //This is a relic, but currently the row records don't store their signature.
        public string FieldName;
        public char FieldType;
        public UInt32 FieldDataAddress;
        public Byte FieldLength;
        public byte FieldDecimals;
        public UInt16 Reserved00;
        public byte WorkAreaID;
        public UInt16 Reserved01;
        public byte SetFieldsFlag;
        public byte[] Reserved;
    
        /// <summary>
        /// Descriptors are equal when every parsed part except FieldName matches, FieldIndex
        /// included, so the same field at another position is not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (!(obj is DBFField))
            {
                return false;
            }

            DBFField other = obj as DBFField;
            if(
                this.FieldIndex == other.FieldIndex &&
                this.FieldType == other.FieldType &&
                this.FieldDataAddress == other.FieldDataAddress &&
                this.FieldLength == other.FieldLength &&
                this.FieldDecimals == other.FieldDecimals &&
                this.Reserved00 == other.Reserved00 &&
                this.WorkAreaID == other.WorkAreaID &&
                this.Reserved01 == other.Reserved01 &&
                this.SetFieldsFlag == other.SetFieldsFlag &&
                this.Reserved.SequenceEqual(other.Reserved))
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Byte layout: 11-byte name padded with zero bytes, type, 4-byte address, length,
        /// decimals, 2 reserved, work area, 2 reserved, set-fields flag, 8 reserved.
        /// </summary>
        public DBFField(byte[] buffer, int FieldIndex)
        {
            this.FieldIndex = FieldIndex;
            this.RawData = buffer;
            BinaryReader read = new BinaryReader(new MemoryStream(buffer));
            this.FieldName = new string(read.ReadChars(11)).TrimEnd('\0');
            this.FieldType = read.ReadChar();
            this.FieldDataAddress = read.ReadUInt32();
            this.FieldLength = read.ReadByte();
            this.FieldDecimals = read.ReadByte();
            this.Reserved00 = read.ReadUInt16();
            this.WorkAreaID = read.ReadByte();
            this.Reserved01 = read.ReadUInt16();
            this.SetFieldsFlag = read.ReadByte();
            this.Reserved = read.ReadBytes(8);

            read.Close();
        }
    }

    /// <summary>
    /// One record: a deletion byte followed by each field's bytes in column order, decoded into
    /// Values by field type.
    /// </summary>
    public class DBFRow
    {
        public int ID = -1;
        public char DeletionMarker = ' ';
        /// <summary>
        /// Values[i] belongs to column i; a skipped type leaves its entry null.
        /// </summary>
        public object[] Values = null;
        public byte[] RawData; // Full length of the row

        public DBFRow(DBFField[] InputSignature, byte[] buffer, int RowNumber)
        {
            RawData = buffer;
            BinaryReader read = new BinaryReader(new MemoryStream(buffer));
            this.ID = RowNumber;
            this.DeletionMarker = read.ReadChar();
            Values = new object[InputSignature.Length];
            int Count = 0;
            string str = null;
            byte[] buf = null;
            // Count advances with i even on continue, so Values stays aligned with the columns for
            // skipped fields too.
            for (int i = 0; i < InputSignature.Length; i++, Count++)
            {
                DBFField Field = InputSignature[i];
                switch (Field.FieldType)
                {
                    case (char)0x45://E Binary 4
                        // The bytes are still consumed so the next field starts at the right
                        // offset.
                        read.ReadBytes((int)Field.FieldLength);
                        continue;

                    case (char)0x43://C Char ~254
                        long Position = read.BaseStream.Position;
                        buf = read.ReadBytes((int)Field.FieldLength);
                        str = System.Text.Encoding.UTF8.GetString(buf);
                        // Padding of spaces or zero bytes is trimmed from both ends.
                        Values[Count] = str.Trim('\0', ' ');
                        continue;
                    case (char)0x44://D Date 8
                        buf = read.ReadBytes((int)Field.FieldLength);
                        str = System.Text.Encoding.UTF8.GetString(buf);
                        string YYYYMMDD = str;
                        try
                        {
                            // A date not exactly in yyyyMMdd form, such as a blank field, becomes
                            // the current time instead of failing the row.
                            Values[Count] = DateTime.ParseExact(YYYYMMDD, "yyyyMMdd", CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            Values[Count] = DateTime.Now;
                        }
                        continue;
                    case (char)0x46://F Float 20
                        buf = read.ReadBytes((int)Field.FieldLength);
                        str = System.Text.Encoding.UTF8.GetString(buf);
                        // A leading '*' reads as 0, '-.5' is rewritten to '-0.5' before parsing,
                        // and any other parse failure also gives 0.
                        if(str.StartsWith("*"))
                        {
                            str = "0";
                        }
                        try
                        {
                            Values[Count] = float.Parse(str.Trim('\0', ' ').Replace("-.", "-0."), CultureInfo.InvariantCulture);
                        }
                        catch (Exception ex)
                        {
                            Values[Count] = 0.0f;
                        }
                        continue;
                    case (char)0x4E://N Number 19
                        buf = read.ReadBytes((int)Field.FieldLength);
                        str = System.Text.Encoding.UTF8.GetString(buf);

                        string str_n = str.Trim('\0', ' ');
                        // Blank and '*' values become 0 and parse failures give 0, so N fields
                        // hold a float in every case.
                        if (str_n == "" || str_n.StartsWith("*"))
                        {
                            str_n = "0";
                        }
                        try
                        {
                            Values[Count] = float.Parse(str_n.Replace("-.", "-0."), CultureInfo.InvariantCulture);
                        }
                        catch (Exception ex)
                        {
                            Values[Count] = 0.0f;
                        }
                        continue;
                    case (char)0x4C://L Boolean 1
                        buf = read.ReadBytes((int)Field.FieldLength);
                        str = System.Text.Encoding.UTF8.GetString(buf);
                        // "T" gives 1 and anything else, "F" and blanks included, gives 0, stored
                        // as an int rather than a bool.
                        switch (str)
                        {
                            case "T":
                                Values[Count] = 1;//True;
                                break;
                            case "F":
                                Values[Count] = 0;//False;
                                break;
                            default:
                                Values[Count] = 0;
                                break;
                        }
                        // This break ends the switch and the loop moves on just as continue would.
                        break;
                    default:
                        // Unknown types are skipped by their length, leaving null in Values.
                        read.ReadBytes((int)Field.FieldLength);
                        continue;
                }
            }
        }

    }

}
