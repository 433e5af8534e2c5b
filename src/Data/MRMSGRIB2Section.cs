/*
 * Reads GRIB2 section headers and the identification section from a big-endian reader positioned
 * at a section start.
 */
using GURU.Core.IO;
using System;

namespace GURU2.Data
{
	public abstract class GRIB2Section
	{
		public UInt32 Length;
		public byte Number;

		/// <summary>
		/// Because the base constructor consumes the 4-byte length and the 1-byte section number,
		/// derived constructors continue at the sixth byte.
		/// </summary>
		protected GRIB2Section(DualBinaryReader br)
		{
			Length = br.ReadUInt32BE();
			Number = br.ReadByte();
		}
	}
	public class GRIB2IdentificationSection : GRIB2Section
	{
		public UInt16 OriginatingCenter;
		public UInt16 OriginatingSubcenter;
		public byte MasterTablesVersion;
		public byte LocalTablesVersion;
		public byte ReferenceTimeSignificance;
		public UInt16 Year;
		public byte Month;
		public byte Day;
		public byte Hour;
		public byte Minute;
		public byte Second;
		public byte ProductionStatus;
		public byte DataType;
		public byte[] reserved;// length could be arbitrary

		public GRIB2IdentificationSection(DualBinaryReader br) : base(br)
		{
			OriginatingCenter = br.ReadUInt16BE();
			OriginatingSubcenter = br.ReadUInt16BE();
			MasterTablesVersion = br.ReadByte();
			LocalTablesVersion = br.ReadByte();
			ReferenceTimeSignificance = br.ReadByte();
			Year = br.ReadUInt16BE();
			Month = br.ReadByte();
			Day = br.ReadByte();
			Hour = br.ReadByte();
			Minute = br.ReadByte();
			Second = br.ReadByte();
			ProductionStatus = br.ReadByte();
			DataType = br.ReadByte();
			// The fixed fields end at byte 21. Any remainder of a longer section goes into
			// reserved so the reader stops at the next section; otherwise reserved stays null.
			if (Length > 21) reserved = br.ReadBytes((int) Length - 21);
		}
	}
}
