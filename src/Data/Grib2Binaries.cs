/*
 * Reads GRIB2 sections 3 through 7 from a big-endian reader, one class per section, each
 * constructor taking its fields in file order after the GRIB2Section base constructor has run and
 * supplied Length. Each class takes one template only: 3.0 for the grid, 0 for the product and
 * 5.41 for the data representation; any other template number throws NotSupportedException. The
 * bit depth read in section 5 has to be passed into the section 7 constructor, so section 5 is
 * parsed first. Section 7 hands its payload to GrayscalePNG, and a decode failure is logged
 * instead of thrown.
 */
using System;
using System.Drawing;
using GURU.Core.IO;
using GURU.Core.IO.Files;

namespace GURU2.Data
{
    //MRMS
    //https://github.com/NOAA-National-Severe-Storms-Laboratory/MRMS-Processing/blob/main/MDV_to_GRIB2.py

    /// <summary>
    /// Grid Definition Section (Section 3)
    /// </summary>
    public class MRMSGRIB2GridDefinition : GRIB2Section
    {
        public byte GridDefinitionSource;
        public uint DataPointCount;
        public byte OptionalPointCount;
        public byte OptionalPointInterpretation;
        public ushort GridDefinitionTemplate;

        //Gridded Data Definition Template 3.0 Follows

        public byte EarthShape;
        /// <summary>
        /// Each scale factor and scaled value pair is kept raw; in GRIB2 the radius is the scaled
        /// value divided by ten to the power of the factor, and nothing here combines them.
        /// </summary>
        public byte SphereEarthScaleFactor;
        public uint SphereEarthScaledValue; 
        public byte MajorScaleFactor;
        public uint MajorScaledValue;
        public byte MinorScaleFactor;
        public uint MinorScaledValue;
        public uint ParallelPointCount;
        public uint MeridianPointCount;
        public uint ProductionDomainInitialBasicAngle;
        /// <summary>
        /// Every angle below is divided by this value; ProductionDomainInitialBasicAngle is read
        /// but not applied.
        /// </summary>
        public uint BasicAngleSubdivision;
        public double Latitude1;
        public double Longitude1;
        public byte ResolutionComponentFlags;
        public double Latitude2;
        public double Longitude2;
        public double XIncrement;
        public double YIncrement;
        public byte ScanningMode;
        public byte[] Spare;
        public MRMSGRIB2GridDefinition(DualBinaryReader br) : base(br)
        {
            GridDefinitionSource = br.ReadByte();
            DataPointCount = br.ReadUInt32BE();
            OptionalPointCount = br.ReadByte();
            OptionalPointInterpretation = br.ReadByte();
            GridDefinitionTemplate = br.ReadUInt16BE();
            // The fixed field order below is only valid for template 3.0, so other templates stop
            // here before anything is misread.
            if(GridDefinitionTemplate != 0) { throw new NotSupportedException(); }

            EarthShape = br.ReadByte();
            SphereEarthScaleFactor = br.ReadByte();
            SphereEarthScaledValue = br.ReadUInt32BE();
            MajorScaleFactor = br.ReadByte();
            MajorScaledValue = br.ReadUInt32BE();
            MinorScaleFactor = br.ReadByte();
            MinorScaledValue = br.ReadUInt32BE();
            ParallelPointCount = br.ReadUInt32BE();
            MeridianPointCount = br.ReadUInt32BE();
            ProductionDomainInitialBasicAngle = br.ReadUInt32BE();
            BasicAngleSubdivision = br.ReadUInt32BE();

            // For example, a raw value of 20005000 with a subdivision of 1000000 gives 20.005
            // degrees; a subdivision of 0 gives an infinity or NaN from the double division rather
            // than an exception.
            Latitude1 = br.ReadInt32BE() / (double)BasicAngleSubdivision;
            Longitude1 = br.ReadInt32BE() / (double)BasicAngleSubdivision;
            ResolutionComponentFlags = br.ReadByte();
            Latitude2 = br.ReadInt32BE() / (double)BasicAngleSubdivision;
            Longitude2 = br.ReadInt32BE() / (double)BasicAngleSubdivision;
            XIncrement = br.ReadInt32BE() / (double)BasicAngleSubdivision;
            YIncrement = br.ReadInt32BE() / (double)BasicAngleSubdivision;

            // Longitudes arrive in the 0 to 360 range and are moved to -180 to 180, so 230.005
            // becomes -129.995; values below 180 are left as read.
            if (Longitude1 >= 180) { Longitude1 -= 360; }
            if (Longitude2 >= 180) { Longitude2 -= 360; }

            // The fixed part of template 3.0 is 72 bytes, so any extra length is kept in Spare;
            // otherwise Spare stays null.
            if (Length > 72)
            {
                Spare = br.ReadBytes((int)Length - 72);
            }
            br.ReadBytes(1);
        }
    }

    /// <summary>
    /// Product Definition Section (Section 4)
    /// </summary>
    public class MRMSGRIB2ProductDefinitionSection : GRIB2Section
    {
        public ushort CoordinateValueCount;
        public ushort ProductDefinitionTemplate;
        public byte ParameterCategory;
        public byte ParameterNumber;
        public byte GeneratingProcess;
        public byte BackgroundProcess;
        public byte AnalysisProcess;
        public ushort ObservationHoursCutoff;
        public byte ObservationMinutesCutoff;
        public byte TimeUnit;
        public uint Time;
        public byte FirstFixedSurfaceType;
        public byte FirstFixedSurfaceScale;
        public uint FirstFixedSurfaceValueScaled;
        public byte SecondFixedSurfaceType;
        public byte SecondFixedSurfaceScale;
        public uint SecondFixedSurfaceValueScaled;
        public MRMSGRIB2ProductDefinitionSection(DualBinaryReader br) : base(br)
        {
            CoordinateValueCount = br.ReadUInt16BE();
            ProductDefinitionTemplate = br.ReadUInt16BE();
            if(ProductDefinitionTemplate != 0) { throw new NotSupportedException(); }
            ParameterCategory = br.ReadByte();
            ParameterNumber = br.ReadByte();
            GeneratingProcess = br.ReadByte();
            BackgroundProcess = br.ReadByte();
            AnalysisProcess = br.ReadByte();
            ObservationHoursCutoff = br.ReadUInt16BE();
            ObservationMinutesCutoff = br.ReadByte();
            TimeUnit = br.ReadByte();
            Time = br.ReadUInt32BE();
            FirstFixedSurfaceType = br.ReadByte();
            FirstFixedSurfaceScale = br.ReadByte();
            FirstFixedSurfaceValueScaled = br.ReadUInt32BE();
            SecondFixedSurfaceType = br.ReadByte();
            SecondFixedSurfaceScale = br.ReadByte();
            SecondFixedSurfaceValueScaled = br.ReadUInt32BE();
        }
    }

    /// <summary>
    /// Data Representation Section (Section 5)
    /// </summary>
    public class MRMSGRIB2DataRepresentationSection : GRIB2Section
    {
        public uint DataPointCount; 
        public ushort DataRepresentationTemplate;
        //Data Representation Template 5.41 follows
        public float ReferenceValue;
        public ushort BinaryScaleFactor;
        public ushort DecimalScaleFactor;
        /// <summary>
        /// The scale factors use a sign bit rather than two's complement, so they are decoded by
        /// hand instead of being cast to short.
        /// </summary>
        public short SignedBinaryScaleFactor { get { return SignMagnitude16(BinaryScaleFactor); } }
        public short SignedDecimalScaleFactor { get { return SignMagnitude16(DecimalScaleFactor); } }
        /// <summary>
        /// For example, 0x0003 gives 3 and 0x8003 gives -3; 0x8000 gives 0.
        /// </summary>
        private static short SignMagnitude16(ushort v) 
        {
            if ((v & 0x8000) == 0) 
            {
                return (short)v; // positive
            }
            return (short)-(v & 0x7FFF); // negative
        }
        public byte RequiredBits;
        public byte OriginalFieldType;
        public MRMSGRIB2DataRepresentationSection(DualBinaryReader br) : base(br)
        {
            DataPointCount = br.ReadUInt32BE();
            DataRepresentationTemplate = br.ReadUInt16BE();
            // Only template 5.41, PNG-packed values, has the field layout read below.
            if(DataRepresentationTemplate != 41) { throw new NotSupportedException(); }

            ReferenceValue = br.ReadSingleBE();
            BinaryScaleFactor = br.ReadUInt16BE();
            DecimalScaleFactor = br.ReadUInt16BE();
            // This is the bit depth that section 7 passes to GrayscalePNG.
            RequiredBits = br.ReadByte();
            OriginalFieldType = br.ReadByte();
        }
    }

    /// <summary>
    /// Bitmap Section (Section 6)
    /// </summary>
    public class MRMSGRIB2BitmapSection : GRIB2Section
    {
        public byte BitmapIndicator;
        public byte[] BitmapData;
        public MRMSGRIB2BitmapSection(DualBinaryReader br) : base(br)
        {
            BitmapIndicator = br.ReadByte();
            // Only indicator 0 carries a bitmap. The 6 subtracted covers the 5-byte section header
            // and this indicator byte. With any other indicator, BitmapData stays null.
            if(BitmapIndicator == 0)
            {
                BitmapData = br.ReadBytes((int)Length - 6);
            }
        }
    }

    /// <summary>
    /// Data Section (Section 7)
    /// </summary>
    public class MRMSGRIB2DataSection : GRIB2Section
    {
        public GrayscalePNG Data;
        public MRMSGRIB2DataSection(DualBinaryReader br, byte RequiredBits) : base(br)
        {
            // The 5 subtracted is the section header, so the rest of the section is the PNG
            // stream.
            byte[] Bytes = br.ReadBytes((int)Length - 5);

            Data = null;
            // If decoding throws, Data stays null and the message is printed in red, so callers
            // must check Data for null.
            try
            {
                Data = new GrayscalePNG(Bytes, RequiredBits);
                
                Data.ImageData = null;
            }
            catch (Exception ex) { Program.Print(Color.Red, "GRIB2", "Image data error: " + ex.Message); }
        }
    }
}
