/*
 * Describes the MRMS products the program reads and decodes one GRIB2 message from a stream.
 * GetProductInfo picks the product list for a collection format and GetBounds gives a fixed
 * four-number box per collection. The constructor reads the message in section order: indicator
 * fields, identification, grid definition, product definition, data representation, bitmap, data,
 * then the closing marker. The data section needs the bit count from the data representation
 * section, so that order cannot change.
 */
using GURU.Core.IO;
using GURU2.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GURU2.Data
{
	/// <summary>
	/// Catalogue entry per product: long and short names, unit, a dimension byte and three integer
	/// sentinel codes, stored as given.
	/// </summary>
	public class MRMSProduct
	{
		public string Name = "UNNAMED";
		public string ShortName = "UNNAMED";
		public string Unit = "UNITLESS";
		public byte Dimension;
		public int NoData;
		public int RangeFolded;
		public int NoCoverage;
		public MRMSProduct( string Name, byte Dimension, int NoData, int RangeFolded, int NoCoverage,
			string ShortName, string Unit) {
			this.Name = Name;
			this.Dimension = Dimension;
			this.NoData = NoData;
			this.RangeFolded = RangeFolded;
			this.NoCoverage = NoCoverage;
			this.ShortName = ShortName;
			this.Unit = Unit;
		}

	}
	public class MRMSGRIB2
	{
		public string Header; // GRIB
		public GRIB2Discipline Discipline;
		public byte Edition;
		public UInt64 Length; // uint64
		public GRIB2IdentificationSection IdentificationSection;
		public MRMSGRIB2GridDefinition GridDefinitionSection;
		public MRMSGRIB2ProductDefinitionSection ProductDefinitionSection;
		public MRMSGRIB2DataRepresentationSection DataRepresentationSection;
		public MRMSGRIB2BitmapSection BitmapSection;
		public MRMSGRIB2DataSection DataSection;

		// not part of grib2
		public MRMSProduct ProductInfo;
		public float[,] Data;

		/// <summary>
		/// Both the field and ops variants of a collection share the same four integers, and any
		/// other name returns null.
		/// </summary>
		public static int[] GetBounds(string ProductCollection)
		{
			switch (ProductCollection) {
				case "MRMS-field": case "MRMS-ops":{
					return new int[] { 0,0, 7000,3500 }; }
				case "MRMS-ICECHIP-field": case "MRMS-ICECHIP-ops": {
					return new int[] { 2000,500, 4250,3000 }; }
				default: return null;
			}
		}

		/// <summary>
		/// The two five-entry tables differ only in the "_00.50" suffix on each name, and archive
		/// selects the suffixed one. Field formats get just the first entry (reflectivity), ops
		/// formats get all five, and any other format gets null.
		/// </summary>
		public static List<MRMSProduct> GetProductInfo ( string GPKFormat, Boolean archive = false )
		{
			MRMSProduct[] products = {
				new MRMSProduct( "ReflectivityAtLowestAltitude"			, 2, -99, 0, -999, "Reflectivity", "dBZ"),
				new MRMSProduct("POSH"									, 2, -1, 0, -3	    , "POSH", "%"),
				new MRMSProduct("MESH"									, 2, -1, 0, -3	    , "MESH", "mm"),
				new MRMSProduct("MESH_Max_60min"						, 2, -1, 0, -3	    , "MESH-60", "mm"),
				new MRMSProduct("RotationTrack60min"					, 2, 0, 0, 0	    , "Rotation-60", "s-3"),
			};

			MRMSProduct[] products_archive = {
				new MRMSProduct( "ReflectivityAtLowestAltitude_00.50"	, 2, -99, 0, -999, "Reflectivity", "dBZ"),
				new MRMSProduct("POSH_00.50"							, 2, -1, 0, -3	    , "POSH", "%"),
				new MRMSProduct("MESH_00.50"							, 2, -1, 0, -3	    , "MESH", "mm"),
				new MRMSProduct("MESH_Max_60min_00.50"					, 2, -1, 0, -3	    , "MESH-60", "mm"),
				new MRMSProduct("RotationTrack60min_00.50"				, 2, 0, 0, 0	    , "Rotation-60", "s-3"),
			};
			if ( archive) {
				products = products_archive;
			}
			switch (GPKFormat) {
				case "MRMS-field": case "MRMS-ICECHIP-field": {
					return products.Take(1).ToList(); } // takes first
				case "MRMS-ops": case "MRMS-ICECHIP-ops": {
					return products.ToList(); }
				default: return null;
			}
		}

		public MRMSGRIB2 (MemoryStream m, MRMSProduct ProductInfo)
		{

			this.ProductInfo = ProductInfo;
			DualBinaryReader br = new DualBinaryReader(m);
			// Rewinding here means decoding always starts at the first byte, even if the stream
			// was written or read before.
			br.BaseStream.Position = 0;
			Header = new string(br.ReadChars(4));
			br.ReadBytes(2);// reserved
			Discipline = (GRIB2Discipline)br.ReadByte();
			Edition = br.ReadByte();
			// The indicator's total message length is an 8-byte big-endian value.
			Length = br.ReadUInt64BE();
			IdentificationSection = new GRIB2IdentificationSection( br );
			GridDefinitionSection = new MRMSGRIB2GridDefinition( br );
			ProductDefinitionSection = new MRMSGRIB2ProductDefinitionSection( br );
			DataRepresentationSection = new MRMSGRIB2DataRepresentationSection( br );
			BitmapSection = new MRMSGRIB2BitmapSection( br );
			// The profiler times the data section's decode, which takes its bit count from the
			// data representation section read just before.
			using (var pf = IngestProfiler.Measure("mrms.png")) DataSection = new MRMSGRIB2DataSection( br,
				DataRepresentationSection.RequiredBits );
			// Both checks run only after every section has been read, so a message missing the
			// closing "7777" or with an original field type other than 0 throws at the end.
			if (new string( br.ReadChars(4)) != "7777" ) throw new Exception("grib2 eof not found");
			if (DataRepresentationSection.OriginalFieldType != 0) throw new Exception("grib2 must store floats");
			br.Close();
		}
	}
}
