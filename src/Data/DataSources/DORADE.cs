/*
 * Reads and writes the fixed-layout blocks of a DORADE radar sweep file, one class per block type.
 * Each reading constructor records BlockOffset, reads the 4-character ID and the declared Length,
 * then reads its fields in order and skips to BlockOffset + Length. Skipping by the declared
 * Length keeps the stream aligned on the next block even when a block carries extra bytes. Each
 * Write emits the same field order but puts IntendedLength in the length slot. FieldData reads
 * only its header in the constructor; IngestData must follow, using the matching
 * ParameterDescription to turn stored samples into floats, with NegativeInfinity marking no-data.
 * Reads also apply the shared DORADESweep adjustments RTFG_adjust and truckHeading.
 */
using System;
using System.IO;
using GURU.Core;
using GURU.Core.IO;
using System.Windows;
using GURU2.Utilities;

namespace GURU2.Data.DataSources
{
	/// <summary>
	/// Describes one recorded field: its name, units, storage format and the scale/bias pair that
	/// FieldData uses to convert stored integers to values and back. ExtensionNumber stays -1
	/// unless the block carries the extension fields, and Write uses that to choose the short or
	/// the long layout.
	/// </summary>
	public class ParameterDescription
	{
		public string ID, Name, Description, Units;
		public int Length;
		public short InterpulseTime, TransmittedFrequency, PulseWidth, Polarization, Samples;
		public float ReceiverBandwidth;
		public BinaryFormat DataFormat;

		public string ThresholdField;
			public float ThresholdValue;

		public float ParameterScale, ParameterBias;
		public int BadData;

		// Block Extension - Swp File Parameter Data (DORADE v2.7?)
		public int ExtensionNumber = -1;
		public string ConfigurationName;
		public int ConfigurationNumber;
		public int OffsetToData;
		public float MKSConversion;

		public int NumQNames;
		public string QDataNames;
		public int NumCriteria;
		public string CriteriaNames;
		public int CellCount;
		public float MetersToFirstCell, MetersBetweenCells, NyquistVelocity;

		public long BlockOffset;

		/// <summary>
		/// With one byte per char, the base fields take 104 bytes and the extension takes 112,
		/// giving this 216.
		/// </summary>
		public int IntendedLength = 216;

		public ParameterDescription() { }

		public ParameterDescription(VariableBinaryReader r)
		{
			// Captured before the ID is read, so BlockOffset + Length is the block's end, used
			// both to detect the short layout and to skip trailing bytes.
			BlockOffset = r.BaseStream.Position;
			ID = new string(r.ReadChars(4));
			Length = r.ReadInt32();
			// Fixed-width text is trimmed and stripped of nulls; Write pads it back with '\0' to
			// the same width.
			Name = new string(r.ReadChars(8)).Trim().Replace("\0","");
			Description = new string(r.ReadChars(40)).Trim().Replace("\0", "");
			Units = new string(r.ReadChars(8)).Trim().Replace("\0", "");

			InterpulseTime = r.ReadInt16();
			TransmittedFrequency = r.ReadInt16();
			ReceiverBandwidth = r.ReadSingle();
			PulseWidth = r.ReadInt16();
			Polarization = r.ReadInt16();
			Samples = r.ReadInt16();

			DataFormat = (BinaryFormat)r.ReadInt16();

			ThresholdField = new string(r.ReadChars(8)).Trim().Replace("\0", "");
			ThresholdValue = r.ReadSingle();
			ParameterScale = r.ReadSingle();
			ParameterBias = r.ReadSingle();
			BadData = r.ReadInt32();
			// If the declared Length ends exactly after BadData (104 bytes with one-byte chars),
			// the block has no extension, and ExtensionNumber stays -1. Any other Length makes the
			// extension fields be read.
			if (r.BaseStream.Position == BlockOffset + Length)
				return;

			// Block Extension - Swp File Parameter Data (DORADE v2.7?)
			ExtensionNumber = r.ReadInt32();
			ConfigurationName = new string(r.ReadChars(8)).Trim().Replace("\0", "");
			ConfigurationNumber = r.ReadInt32();
			OffsetToData = r.ReadInt32();
			MKSConversion = r.ReadSingle();
			NumQNames = r.ReadInt32();
			QDataNames = new string(r.ReadChars(32)).Trim().Replace("\0", "");
			NumCriteria = r.ReadInt32();
			CriteriaNames = new string(r.ReadChars(32)).Trim().Replace("\0", "");
			CellCount = r.ReadInt32();
			MetersToFirstCell = r.ReadSingle();
			MetersBetweenCells = r.ReadSingle();
			NyquistVelocity = r.ReadSingle();

			// Bytes beyond the extension, if Length declares more than 216, are skipped rather
			// than parsed.
			DoradeBlockIO.SkipToBlockEnd(r, BlockOffset + Length);

		}

		public void Write(DualBinaryWriter bw)
		{
			
			// don't touch the length if it isn't the V2.7 spec.
			if (ExtensionNumber >= 0)
				Length = 216;

			// ID is written without padding, so it must already hold exactly four characters for
			// the layout to stay aligned.
			bw.Write(ID.ToCharArray());
			bw.Write(Length);
			bw.Write(Name.PadRight(8, '\0').ToCharArray());
			bw.Write(Description.PadRight(40,'\0').ToCharArray());
			bw.Write(Units.PadRight(8,'\0').ToCharArray());

			bw.Write(InterpulseTime);
			bw.Write(TransmittedFrequency);
			bw.Write(ReceiverBandwidth);
			bw.Write(PulseWidth);
			bw.Write(Polarization);
			bw.Write(Samples);

			bw.Write((short)DataFormat);

			bw.Write(ThresholdField.PadRight(8,'\0').ToCharArray());
			bw.Write(ThresholdValue);
			bw.Write(ParameterScale);
			bw.Write(ParameterBias);
			bw.Write(BadData);

			// Mirrors the read side: the extension fields are written only when they were read or
			// set, keeping the short layout 104 bytes long.
			if (ExtensionNumber >= 0)
			{
				// Block Extension - Swp File Parameter Data (DORADE v2.7?)
				bw.Write(ExtensionNumber);
				bw.Write(ConfigurationName.PadRight(8, '\0').ToCharArray());
				bw.Write(ConfigurationNumber);
				bw.Write(OffsetToData);
				bw.Write(MKSConversion);
				bw.Write(NumQNames);
				bw.Write(QDataNames.PadRight(32, '\0').ToCharArray());
				bw.Write(NumCriteria);
				bw.Write(CriteriaNames.PadRight(32, '\0').ToCharArray());
				bw.Write(CellCount);
				bw.Write(MetersToFirstCell);
				bw.Write(MetersBetweenCells);
				bw.Write(NyquistVelocity);
			}
		}
	}

	/// <summary>
	/// Holds the range to each gate for a sweep; values are shifted by DORADESweep.RTFG_adjust as
	/// they are read.
	/// </summary>
	public class CellVectorBlock
	{
		public string ID;
		public int Length, Cells;
		public float[] CellDistances;

		public int IntendedLength = 6012;

		public long BlockOffset;

		public CellVectorBlock(VariableBinaryReader r)
		{
			BlockOffset = r.BaseStream.Position;
			ID = new string(r.ReadChars(4));
			Length = r.ReadInt32();
			Cells = r.ReadInt32();
			// Rejects a count that the remaining bytes cannot hold at 4 bytes per float before
			// allocating; for example, 1000 bytes left allows at most 250 cells. Non-seekable
			// streams skip this check.
			if (r.BaseStream.CanSeek && Cells > (r.BaseStream.Length - r.BaseStream.Position) / 4)
				throw new EndOfStreamException();
			// The array is never shorter than MaxGates, so Write can emit MaxGates entries; when
			// Cells is larger, the array grows to fit them.
			CellDistances = new float[Math.Max(DORADESweep.MaxGates, Cells)];
			int i = 0;
			for (i = 0; i < Cells; i++)
			{
				CellDistances[i] = (float)(r.ReadSingle() + DORADESweep.RTFG_adjust); 
			}
			DoradeBlockIO.SkipToBlockEnd(r,BlockOffset + Length);
		}

		/// <summary>
		/// Always writes exactly MaxGates distances, truncating longer arrays and padding with
		/// zeros, and puts the fixed IntendedLength in the header.
		/// </summary>
		public void Write(DualBinaryWriter bw)
		{
			bw.Write(ID.ToCharArray());
			bw.Write(IntendedLength);
			// The count is capped the same way as the array, so the header never claims more cells
			// than are written.
			bw.Write(Math.Min(Cells, DORADESweep.MaxGates));
			int Length = Math.Min(CellDistances.Length, DORADESweep.MaxGates);
			for (int i = 0; i < Length; i++)
			{
				bw.Write(CellDistances[i]);
			}
			for (int i = Length; i < DORADESweep.MaxGates; i++)
			{
				bw.Write(0.0f);
			}
		}
	}

	/// <summary>
	/// Describes gate spacing as up to 8 segments, each with a spacing and a cell count;
	/// 4+4+4+4+8*4+8*2 gives the 64 in IntendedLength.
	/// </summary>
	public class CellSpacingTable
	{
		public string ID;
		public int Length, NumSegments;
		public float DistanceToFirst;
		public float[] CellSpacings = new float[8];
		public short[] NumCells = new short[8];

		public int IntendedLength = 64;

		public long BlockOffset;

		public CellSpacingTable(VariableBinaryReader r)
		{
			BlockOffset = r.BaseStream.Position;
			ID = new string(r.ReadChars(4));
			Length = r.ReadInt32();
			NumSegments = r.ReadInt32();
			// The first-gate distance gets the same RTFG_adjust shift as CellVectorBlock
			// distances.
			DistanceToFirst = (float)(r.ReadSingle() + DORADESweep.RTFG_adjust);
			for (int i = 0; i < 8; i++)
				CellSpacings[i] = r.ReadSingle();
			for (int i = 0; i < 8; i++)
				NumCells[i] = r.ReadInt16();

			DoradeBlockIO.SkipToBlockEnd(r, BlockOffset + Length);
		}
		public void Write(DualBinaryWriter bw)
		{
			bw.Write(ID.ToCharArray());
			bw.Write(IntendedLength);
			bw.Write(NumSegments);
			bw.Write(DistanceToFirst);
			for (int i = 0; i < 8; i++)
				bw.Write(CellSpacings[i]);
			for (int i = 0; i < 8; i++)
				bw.Write(NumCells[i]);
		}
	}

	/// <summary>
	/// Per-sweep header: radar name, sweep number, ray count and angles; 4+4+8+7*4 gives the
	/// 40-byte IntendedLength.
	/// </summary>
	public class SweepInformation
	{
		public string ID;
		public int Length, SweepNumber, RayCount, FilterFlag;
		public float StartAngle, StopAngle, FixedAngle;
		public string RadarName;
		public long BlockOffset;

		public int IntendedLength = 40;

		public SweepInformation(VariableBinaryReader r)
		{
			BlockOffset = r.BaseStream.Position;
			ID = new string(r.ReadChars(4));
			Length = r.ReadInt32();
			RadarName = new string(r.ReadChars(8)).Trim().Replace("\0", "");
			SweepNumber = r.ReadInt32();
			RayCount = r.ReadInt32();
			StartAngle = r.ReadSingle();
			StopAngle = r.ReadSingle();
			FixedAngle = r.ReadSingle();
			FilterFlag = r.ReadInt32();
			DoradeBlockIO.SkipToBlockEnd(r, BlockOffset + Length);
		}
		public void Write(DualBinaryWriter bw)
		{
			bw.Write(ID.ToCharArray());
			bw.Write(IntendedLength);
			bw.Write(RadarName.PadRight(8,'\0').ToCharArray());
			bw.Write(SweepNumber);
			bw.Write(RayCount);
			bw.Write(StartAngle);
			bw.Write(StopAngle);
			bw.Write(FixedAngle);
			bw.Write(FilterFlag);
		}
		
	}

	/// <summary>
	/// Platform position, motion and attitude: eighteen floats after the 8-byte header, giving the
	/// 80-byte IntendedLength.
	/// </summary>
	public class PlatformGeoreference
	{
		public long BlockOffset;
		public string ID;
		public int Length;
		public float Longitude, Latitude, AltitudeASL, AltitudeAGL,
					 EWVelocity, NSVelocity, VerticalVelocity,
					 Heading, Roll, Pitch, DriftAngle, RotationAngle, TiltAngle,
					 EWWind, NSWind, VWind, HeadingChange, PitchChange;

		public int IntendedLength = 80;

		public PlatformGeoreference(VariableBinaryReader r) { 
			BlockOffset = r.BaseStream.Position;
			ID = new string(r.ReadChars(4));
			Length = r.ReadInt32();
			Longitude = r.ReadSingle();
			Latitude = r.ReadSingle();
			AltitudeASL = r.ReadSingle();
			AltitudeAGL = r.ReadSingle();
			EWVelocity = r.ReadSingle();
			NSVelocity = r.ReadSingle();
			VerticalVelocity = r.ReadSingle();
			Heading = r.ReadSingle();
			Roll = r.ReadSingle();
			Pitch = r.ReadSingle();
			DriftAngle = r.ReadSingle();
			RotationAngle = r.ReadSingle();
			TiltAngle = r.ReadSingle();
			EWWind = r.ReadSingle();
			NSWind = r.ReadSingle();
			VWind = r.ReadSingle();
			HeadingChange = r.ReadSingle();
			PitchChange = r.ReadSingle();
			
			DoradeBlockIO.SkipToBlockEnd(r, BlockOffset + Length);
		}
		public void Write(DualBinaryWriter bw)
		{
			bw.Write(ID.ToCharArray());
			bw.Write(IntendedLength);
			bw.Write(Longitude);
			bw.Write(Latitude);
			bw.Write(AltitudeASL);
			bw.Write(AltitudeAGL);
			bw.Write(EWVelocity);
			bw.Write(NSVelocity);
			bw.Write(VerticalVelocity);
			bw.Write(Heading);
			bw.Write(Roll);
			bw.Write(Pitch);
			bw.Write(DriftAngle);
			bw.Write(RotationAngle);
			bw.Write(TiltAngle);
			bw.Write(EWWind);
			bw.Write(NSWind);
			bw.Write(VWind);
			bw.Write(HeadingChange);
			bw.Write(PitchChange);
		}
	}

	/// <summary>
	/// Per-ray time and pointing; 4+4+4+4+4*2+4*4+4 gives the 44-byte IntendedLength.
	/// </summary>
	public class RayInformation
	{
		public long BlockOffset;
		public string ID;
		public int Length, SweepNumber, JulianDay, RayStatus;
		public short Hour, Minute, Second, Milliseconds;
		public float Azimuth, Elevation, PeakPower, TrueScanRate;

		public int IntendedLength = 44;

		public RayInformation(VariableBinaryReader r) { 
			BlockOffset = r.BaseStream.Position;
			ID = new string(r.ReadChars(4));
			Length = r.ReadInt32();
			SweepNumber = r.ReadInt32();
			JulianDay = r.ReadInt32();
			Hour = r.ReadInt16();
			Minute = r.ReadInt16();
			Second = r.ReadInt16();
			Milliseconds = r.ReadInt16();
			// The stored azimuth is offset by DORADESweep.truckHeading and then bounded by
			// BoundAngle; Write emits this adjusted value.
			Azimuth = (float)AngleMath.BoundAngle(r.ReadSingle() + DORADESweep.truckHeading);
			Elevation = r.ReadSingle();
			PeakPower = r.ReadSingle();
			TrueScanRate = r.ReadSingle();
			RayStatus = r.ReadInt32();
			DoradeBlockIO.SkipToBlockEnd(r, BlockOffset + Length);
		}

		/// <summary>
		/// RayOffset hands back the stream position where this block begins, cast to int, so the
		/// caller can record where each ray starts.
		/// </summary>
		public void Write(DualBinaryWriter bw, out int RayOffset)
		{
			RayOffset = (int)bw.BaseStream.Position;
			bw.Write(ID.ToCharArray());
			bw.Write(IntendedLength);
			bw.Write(SweepNumber);
			bw.Write(JulianDay);
			bw.Write(Hour);
			bw.Write(Minute);
			bw.Write(Second);
			bw.Write(Milliseconds);
			bw.Write(Azimuth);
			bw.Write(Elevation);
			bw.Write(PeakPower);
			bw.Write(TrueScanRate);
			bw.Write(RayStatus);
		}
	}

	/// <summary>
	/// One field's samples for one ray. The constructor reads only the 16-byte header (ID, Length,
	/// 8-character name) and leaves the stream at the payload. IngestData must then be called with
	/// the field's ParameterDescription to read Length - 16 bytes of samples.
	/// </summary>
	public class FieldData
	{
		public ParameterDescription parm;

		public BinaryFormat DataFormat = BinaryFormat.INT16;
		public int IntendedLength = 16;
		public string ID = "RDAT";
		public int Length;
		public string Name;
		public float[] Data;
		public long BlockOffset;

		public FieldData() { }


		public FieldData(VariableBinaryReader r)
		{
			BlockOffset = r.BaseStream.Position;
			ID = new string(r.ReadChars(4));
			Length = r.ReadInt32();
			Name = new string(r.ReadChars(8)).Trim().Replace("\0", "");
		}

		/// <summary>
		/// ThreadStatic gives each thread its own reusable buffer, so concurrent decoding never
		/// shares it. The buffer grows only when a larger n is asked for and is never smaller than
		/// 4096 entries.
		/// </summary>
		[ThreadStatic]
		private static short[] int16Scratch;
		private static short[] Int16Scratch(int n)
		{
			if (int16Scratch == null || int16Scratch.Length < n)
			{
				int16Scratch = new short[Math.Max(n, 4096)];
			}
			return int16Scratch;
		}
		
		/// <summary>
		/// Decodes the run-length INT16 form in two passes: the first sums run counts to size the
		/// output, jumping over literal words, and the second fills it. In each control word, the
		/// low 15 bits are a count; a set high bit means that many literal shorts follow, and a
		/// clear one means a run of no-data. A control word of 1 ends the data. For example,
		/// 0x8002, 10, 20, 0x0003, 1 yields 10/scale+bias, 20/scale+bias and then three fill
		/// values.
		/// </summary>
		private static float[] DecodeHrdInt16(byte[] data, int dataLength, int NoData, bool isBigEndian, float scale, float bias)
		{
			short nd = (short)NoData;
			// If NoData fits in a short, fill runs become NegativeInfinity. Otherwise the
			// truncated value is scaled; for example, NoData 40000 becomes -25536/scale+bias.
			float nodf = (nd != NoData) ? nd / scale + bias : Single.NegativeInfinity;
			int off = 0;
			int n = 0;
			int cur = ReadHrdShort(data, dataLength, ref off, isBigEndian);
			while (cur != 1) {
				int run = cur & 0x7fff;
				n += run;
				if ((cur & 0x8000) != 0) {
					off += 2 * run;
				}
				cur = ReadHrdShort(data, dataLength, ref off, isBigEndian);
			}
			float[] dest = new float[n];
			int di = 0;
			off = 0;
			cur = ReadHrdShort(data, dataLength, ref off, isBigEndian);
			while (cur != 1) {
				int run = cur & 0x7fff;
				if ((cur & 0x8000) != 0) {
					while (run-- > 0) {
						short val = (short)ReadHrdShort(data, dataLength, ref off, isBigEndian);
						// A literal equal to NoData is also marked with NegativeInfinity, so
						// no-data reads the same whether it arrives in a run or as a literal.
						dest[di++] = val != NoData ? val / scale + bias : Single.NegativeInfinity;
					}
				}
				else
					while (run-- > 0)
						dest[di++] = nodf;
				cur = ReadHrdShort(data, dataLength, ref off, isBigEndian);
			}
			return dest;
		}

		/// <summary>
		/// Only seekable streams are checked; on other streams a short read surfaces from the
		/// reader itself.
		/// </summary>
		private static void EnsureAvailable(VariableBinaryReader r, long byteCount)
		{
			Stream s = r.BaseStream;
			if (s.CanSeek && s.Length - s.Position < byteCount)
				throw new EndOfStreamException();
		}

		/// <summary>
		/// Bounds the read by dataLength, not by data.Length, so bytes past the valid payload are
		/// never read even when the array is longer.
		/// </summary>
		private static int ReadHrdShort(byte[] data, int dataLength, ref int c, bool isBigEndian)
		{
			if (c + 2 > dataLength)
				throw new IndexOutOfRangeException("HRD block overrun");
			// The short cast sign-extends, so a set high bit yields a negative int whose bit 15 is
			// still set for the 0x8000 test.
			short s = isBigEndian ? (short)(data[c] << 8 | data[c + 1]) : (short)(data[c] | data[c + 1] << 8);
			c += 2;
			return s;
		}

		/// <summary>
		/// Expands the same run-length format into raw 16-bit samples, written through
		/// DualBinaryWriter, with fill runs written as NoData. It returns only the bytes produced.
		/// </summary>
		public byte[] DecompressBlock(byte[] data, short NoData, bool isBigEndian)
		{
			short c = 0;
			byte[] total = new byte[2];

			// The low byte goes into total[0], which is the order BitConverter.ToInt16 reads on a
			// little-endian machine.
			if (isBigEndian)
			{
				total[1] = data[c++];
				total[0] = data[c++];
			}
			else
			{
				total[0] = data[c++];
				total[1] = data[c++];
			}


			MemoryStream ms = new MemoryStream();
			DualBinaryWriter dbw = new DualBinaryWriter(ms);
			short next = BitConverter.ToInt16(total, 0);
			short cnt = 0;
			while (next != 1)
			{
				short num = (short)(next & 0x7fff);
				cnt += num; // update count of data

				if ((next & 0x8000) > 0)
				{
					if (isBigEndian)
					{
						for (; num > 0; num--)
						{
							total[1] = data[c++];
							total[0] = data[c++];
							dbw.Write(BitConverter.ToInt16(total, 0));
						}
					}
					else
					{
						for (; num > 0; num--)
						{
							total[0] = data[c++];
							total[1] = data[c++];
							dbw.Write(BitConverter.ToInt16(total, 0));
						}
					}
				}
				else
				{
					for (; num > 0; num--)
						dbw.Write(NoData);
				}
				if (isBigEndian)
				{
					total[1] = data[c++];
					total[0] = data[c++];
				}
				else
				{
					total[0] = data[c++];
					total[1] = data[c++];
				}
				next = BitConverter.ToInt16(total, 0);
			}
			// Copies only up to Position, because GetBuffer can return a buffer larger than what
			// was written.
			byte[] arr = new byte[ms.Position];
			Array.ConstrainedCopy(ms.GetBuffer(), 0, arr, 0, arr.Length);

			return arr;
		}
		public void Write(DualBinaryWriter bw)
		{
			WriteData(bw,parm);
		}
		/// <summary>
		/// Always writes the data uncompressed, at most MaxGates samples, converting each value
		/// back with (value - bias) * scale and truncating toward zero. NegativeInfinity becomes
		/// BadData. For example, with scale 100 and bias 0, the value 12.34 becomes 1234, and 1000
		/// INT16 gates give a header length of 16 + 2000 = 2016.
		/// </summary>
		public void WriteData(DualBinaryWriter bw, ParameterDescription parameter)
		{
			int Length = Math.Min(this.Data.Length,DORADESweep.MaxGates);
			int cSize = 1;
			switch (DataFormat)
			{
				case BinaryFormat.INT8:
					cSize = 1;
					break;
				case BinaryFormat.INT16:
					cSize = 2;
					break;
				case BinaryFormat.INT32:
					cSize = 4;
					break;
				case BinaryFormat.FLOAT32:
					cSize = 4;
					break;
				default:
					cSize = 1;	break;
			}

			bw.Write(ID.ToCharArray());
			bw.Write(IntendedLength + Length * cSize);
			// Keeps the object's Length in step with the length just written to the header.
			this.Length = IntendedLength + Length * cSize;
			bw.Write(Name.PadRight(8, '\0').ToCharArray());

			switch (DataFormat)
			{
				case BinaryFormat.INT8:
					for (int i = 0; i < Length; i++)
					{
						//Have to check for DORADE nodata because in this storage definition
						//it might be present yet apply to other fields than the one it's supposed to
						if (!Single.IsNegativeInfinity(Data[i]))
						{
							//convert back the integer.
							bw.Write((byte)(((Data[i] - parameter.ParameterBias) * parameter.ParameterScale)));
						}
						else
						{
							//no data
							bw.Write((byte)parameter.BadData);
						}
					}
					break;
				case BinaryFormat.INT16:
					for (int i = 0; i < Length; i++)
					{
						if (!Single.IsNegativeInfinity(Data[i]))
						{
							bw.Write((short)(((Data[i] - parameter.ParameterBias) * parameter.ParameterScale)));
						}
						else
						{
							bw.Write((short)parameter.BadData);
						}
					}
					break;
				case BinaryFormat.INT32:
					for (int i = 0; i < Length; i++)
					{
						if (!Single.IsNegativeInfinity(Data[i]))
						{
							bw.Write((int)(((Data[i] - parameter.ParameterBias) * parameter.ParameterScale)));
						}
						else
						{
							bw.Write((int)parameter.BadData);
						}
					}
					break;
				case BinaryFormat.FLOAT32:
					for (int i = 0; i < Length; i++)
					{
						if (!Single.IsNegativeInfinity(Data[i]))
						{
							bw.Write((float)(((Data[i] - parameter.ParameterBias) * parameter.ParameterScale)));
						}
						else
						{
							bw.Write((float)parameter.BadData);
						}
					}
					break;
			}
		}

		/// <summary>
		/// Must run right after the constructor, while the stream sits at the payload. Stored
		/// values become value/scale + bias, the inverse of WriteData. Only the INT16 branch knows
		/// compression: 0 means raw and 1 means run-length.
		/// </summary>
		public void IngestData(VariableBinaryReader r, ParameterDescription parameter, int compression, int NoData)
		{
			DataFormat = parameter.DataFormat;
			// The 16 bytes taken off are the header already read by the constructor (4 ID + 4
			// Length + 8 name).
			int Length = this.Length - 16; //scale to total data by subtracting -
										 //the size of the variables in the data block 
			parm = parameter;
			float parmScale = parameter.ParameterScale;
			float parmBias = parameter.ParameterBias;
			switch (DataFormat)
			{
				case BinaryFormat.INT8:
					Length /= 1;
					EnsureAvailable(r, Length);
					this.Data = new float[Length];
					// The bytes are read as unsigned 0–255 and every one is scaled; this branch
					// never produces NegativeInfinity.
					byte[] fillerBytes = r.ReadBytesScratch(Length);
					for (int j = 0; j < Length; j++)
					{
						Data[j] = fillerBytes[j] / parmScale + parmBias;
					}
					break;
				case BinaryFormat.INT16:
					if (compression == 0)
					{
						// The payload byte count becomes a sample count; for example, Length 2016
						// leaves 2000 bytes, or 1000 shorts.
						Length /= 2;
						EnsureAvailable(r, Length * 2L);
						Data = new float[Length];
						short[] fillers = Int16Scratch(Length);
						r.ReadInt16Array(fillers, Length);
						for (int j = 0; j < Length; j++)
						{
							short sh = fillers[j];
							if (sh != NoData)
							{
								Data[j] = sh / parmScale + parmBias;
							}
							else
							{
								Data[j] = float.NegativeInfinity;
							}
						}
					}
					else if (compression == 1)
					{
						// run length encoding
						EnsureAvailable(r, Length);
						// For run-length data, all payload bytes go to the decoder, and the number
						// of samples comes from the run counts, not from the byte count.
						byte[] data = r.ReadBytesScratch(Length);
						Data = DecodeHrdInt16(data, Length, NoData, r.isBigEndian, parmScale, parmBias);
					}
					break;
				case BinaryFormat.INT32:
					{
						Length /= 4;
						EnsureAvailable(r, Length * 4L);
						Data = new float[Length];
						byte[] arr = r.ReadBytesScratch(Length * 4);
						bool bigEndian = r.isBigEndian;
						int j = 0;
						int k = 0;
						while (j < Length) {
							// Built by hand from bytes so that r.isBigEndian decides the byte
							// order; no NoData test is applied to INT32 samples.
							int vint = bigEndian
							  ? (arr[k + 0] << 24) | (arr[k + 1] << 16) | (arr[k + 2] << 8) | arr[k + 3]
							  : arr[k + 0] | (arr[k + 1] << 8) | (arr[k + 2] << 16) | (arr[k + 3] << 24);
							Data[j] = vint / parmScale + parmBias;
							j++;
							k += 4;
						}
						break;
					}
				case BinaryFormat.FLOAT32:
					Length /= 4;
					Data = new float[Length];
					// Takes the bulk byte path when enough bytes remain; otherwise it reads value
					// by value with ReadSingle. Both paths compare against parm.BadData rather
					// than the NoData argument.
					if ((r.BaseStream.Length - r.BaseStream.Position) >= Length * 4L) {
						byte[] arr = r.ReadBytesScratch(Length * 4);
						bool bigEndian = r.isBigEndian;
						int j = 0;
						int k = 0;
						while (j < Length) {
							int vint = bigEndian
							  ? (arr[k + 0] << 24) | (arr[k + 1] << 16) | (arr[k + 2] << 8) | arr[k + 3]
							  : arr[k + 0] | (arr[k + 1] << 8) | (arr[k + 2] << 16) | (arr[k + 3] << 24);
							// Reinterprets the assembled 32-bit pattern as a float, after byte
							// order has been handled.
							float val = Endian.Int32BitsToSingle(vint);
							if (val != parm.BadData)
								Data[j] = val / parmScale + parmBias;
							else
								Data[j] = float.NegativeInfinity;
							j++;
							k += 4;
						}
					}
					else {
						for (int j = 0; j < Length; j++)
						{
							float val = r.ReadSingle();   
							if (val != parm.BadData)
								Data[j] = val / parmScale + parmBias;
							else
								Data[j] = Single.NegativeInfinity;
						}
					}
					break;
			}

			// Repositions by the header's Length, so padding or unread bytes cannot shift the next
			// block.
			DoradeBlockIO.SkipToBlockEnd(r, BlockOffset + this.Length);
		}
	}

	/// <summary>
	/// Holds the multi-PRF extension of a field block with no reading or writing of its own;
	/// 4+4+8+4+4+4*2+4*2+4*4 gives the 56-byte IntendedLength.
	/// </summary>
	public class ExtendedFieldData
	{

		// MultiPrf Field Data
		public long BlockOffset;

		public string ID;
		public int Length;
		public string Name;
		public int ExtensionNumber = -1;
		public int ConfigurationNumber;
		public short[] FirstCell = new short[4], NumCells = new short[4];
		public float[] CriteriaValue = new float[4];
		public int IntendedLength = 56;

		public ExtendedFieldData() { }
		 
	}

	public class ExtraStuff
	{
		public string ID;
		public int Length, One, SourceFormat, OffsetToFirstItem, TransitionFlag;

		public long BlockOffset;

		public int IntendedLength = 24;

		/// <summary>
		/// Reads six ints (24 bytes) and does not skip to BlockOffset + Length, so when Length is
		/// larger the caller must move past the rest.
		/// </summary>
		public ExtraStuff(VariableBinaryReader r) {
			BlockOffset = r.BaseStream.Position;

			ID = new string(r.ReadChars(4));
			Length = r.ReadInt32();
			One = r.ReadInt32();
			SourceFormat = r.ReadInt32();
			OffsetToFirstItem = r.ReadInt32();
			TransitionFlag = r.ReadInt32();
		}
	}
}
