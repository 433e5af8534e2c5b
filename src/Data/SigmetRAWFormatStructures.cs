/*
 * Reads the fixed-layout Sigmet product header structures from a BinaryReader in stream order.
 * Each type's FromReader consumes exactly its fields, padding included, so the next structure
 * starts where the previous one ended. ProductHeaderStructure chains the structure header, product
 * configuration and product end in that order. Multi-byte fields use BinaryReader's little-endian
 * reads, and enum fields are cast from raw integers without validation.
 */
using System;
using System.IO;
using GURU.Core.IO;

namespace GURU2.Data
{
    public class ProductHeaderStructure
    {
        public StructureHeaderStructure StructureHeader;
        public ProductConfigurationStructure ProductConfiguration;
        public ProductEndStructure ProductEnd;

        /// <summary>
        /// Leaves the reader just past the product end; SigmetRAWFile then aligns to the next block
        /// itself.
        /// </summary>
        public static ProductHeaderStructure FromReader(BinaryReader br)
        {
            ProductHeaderStructure obj = new ProductHeaderStructure();
            obj.StructureHeader = StructureHeaderStructure.FromReader(br);
            obj.ProductConfiguration = ProductConfigurationStructure.FromReader(br);
            obj.ProductEnd = ProductEndStructure.FromReader(br);
            return obj;
        }
    }

    /// <summary>
    /// Twelve-byte header shared by the structures; SigmetRAWFile.isSigmetRAWFile compares Length
    /// with the decompressed file size.
    /// </summary>
    public class StructureHeaderStructure
    {
        public short ID;
        public short Version;
        public int Length;
        public short Reserved;
        public short Flags;

        public static StructureHeaderStructure FromReader(BinaryReader br)
        {
            StructureHeaderStructure obj = new StructureHeaderStructure();
            obj.ID = br.ReadInt16();
            obj.Version = br.ReadInt16();
            obj.Length = br.ReadInt32();
            obj.Reserved = br.ReadInt16();
            obj.Flags = br.ReadInt16();
            return obj;
        }
    }

    public class TimeStructure
    {
        public int SecondsSinceMidnight;
        public UInt16 MillisecondsFlags;
        public Int16 Year;
        public Int16 Month;
        public Int16 Day;
        public Int16 Milliseconds;
        public bool isDST;
        public bool isUTC;
        public bool isLocalDST;
        public DateTime Time;

        public static TimeStructure FromReader(BinaryReader br)
        {
            TimeStructure obj = new TimeStructure();
            obj.SecondsSinceMidnight = br.ReadInt32();
            obj.MillisecondsFlags = br.ReadUInt16();
            obj.Year = br.ReadInt16();
            obj.Month = br.ReadInt16();
            obj.Day = br.ReadInt16();
            // The low 10 bits hold milliseconds (0 to 1023), and bits 10, 11 and 12 are flags; for
            // example, 0x0C1F gives 31 ms with isDST and isUTC set.
            obj.Milliseconds = (Int16)(obj.MillisecondsFlags & 0x3FF);
            obj.isDST = (obj.MillisecondsFlags & 0x400) > 0 ? true : false;
            obj.isUTC = (obj.MillisecondsFlags & 0x800) > 0 ? true : false;
            obj.isLocalDST = (obj.MillisecondsFlags & 0x1000) > 0 ? true : false;
            // DateTime's constructor throws ArgumentOutOfRangeException for an invalid date such
            // as month 0, so a malformed time aborts the whole header read. The seconds and
            // milliseconds are then added to midnight of that date.
            obj.Time = new DateTime(obj.Year, obj.Month, obj.Day);
            obj.Time = obj.Time.AddSeconds(obj.SecondsSinceMidnight);
            obj.Time = obj.Time.AddMilliseconds(obj.Milliseconds);
            return (obj);
        }
    }

    public class ColorScaleDefinitionStructure
    {
        public UInt32 Flags;
        public Int32 StartingLevel;
        public Int32 LevelStep;
        public Int16 ColorCount;
        public UInt16 SetScale;
        public UInt16[] StartingValues; //RGBX

        public static ColorScaleDefinitionStructure FromReader(BinaryReader br)
        {
            ColorScaleDefinitionStructure obj = new ColorScaleDefinitionStructure();
            obj.Flags = br.ReadUInt32();
            obj.StartingLevel = br.ReadInt32();
            obj.LevelStep = br.ReadInt32();
            obj.ColorCount = br.ReadInt16();
            obj.SetScale = br.ReadUInt16();
            // Always 16 entries, which makes the structure 48 bytes.
            obj.StartingValues = new UInt16[16];
            for (int i = 0; i < obj.StartingValues.Length; i++) obj.StartingValues[i] = br.ReadUInt16();
            return obj;
        }
    }

    public class ProductConfigurationStructure
    {
        public StructureHeaderStructure Header;
        public ProductType Type;
        public SchedulingCode SchedulingCode;
        public int SecondsBetweenRuns;
        public TimeStructure ProductGenerationTime;
        public TimeStructure SweepTime;
        public TimeStructure FileTime;
        public string ConfigurationFileName;
        public string TaskName;
        public UInt16 Flags;
        public Int32 XPixelScale;
        public Int32 YPixelScale;
        public Int32 ZPixelScale;
        public Int32 XDimension;
        public Int32 YDimension;
        public Int32 ZDimension;
        public Int32 XRadarLocation;
        public Int32 YRadarLocation;
        public Int32 ZRadarLocation;
        public Int32 MaximumRange;
        public DataType DataTypeGenerated;
        public string Projection;
        public DataType DataTypeInput;
        public ProjectionType ProjectionType;
        public Int16 RadialSmoother;
        public Int16 RunCount;
        public Int32 ZRConstant;
        public Int32 ZRExponent;
        public Int16 XSmoother;
        public Int16 YSmoother;
        public byte[] ProductSpecificInfo;
        public string MinorTaskSuffixes;
        public ColorScaleDefinitionStructure ColorScaleDefinition;

        public static ProductConfigurationStructure FromReader(BinaryReader br)
        {
            ProductConfigurationStructure obj = new ProductConfigurationStructure();

            obj.Header = StructureHeaderStructure.FromReader(br);
            // The cast accepts any value; isSigmetRAWFile relies on Type being ProductType.RAW.
            obj.Type = (ProductType)br.ReadUInt16();
            obj.SchedulingCode = (SchedulingCode)br.ReadUInt16();
            obj.SecondsBetweenRuns = br.ReadInt32();
            obj.ProductGenerationTime = TimeStructure.FromReader(br);
            obj.SweepTime = TimeStructure.FromReader(br);
            obj.FileTime = TimeStructure.FromReader(br);
            // These discarded bytes, like the others below, are read only to keep later fields at
            // their fixed offsets; removing one shifts every following field.
            br.ReadBytes(6);
            // ReadChars uses the reader's encoding, so a 12-character field spans 12 bytes only
            // for single-byte text; Trim drops surrounding whitespace.
            obj.ConfigurationFileName = new String(br.ReadChars(12)).Trim();
            obj.TaskName = new String(br.ReadChars(12)).Trim();
            obj.Flags = br.ReadUInt16();
            obj.XPixelScale = br.ReadInt32();
            obj.YPixelScale = br.ReadInt32();
            obj.ZPixelScale = br.ReadInt32();
            obj.XDimension = br.ReadInt32();
            obj.YDimension = br.ReadInt32();
            obj.ZDimension = br.ReadInt32();
            obj.XRadarLocation = br.ReadInt32();
            obj.YRadarLocation = br.ReadInt32();
            obj.ZRadarLocation = br.ReadInt32();
            obj.MaximumRange = br.ReadInt32();
            br.ReadBytes(2);
            obj.DataTypeGenerated = (DataType)br.ReadUInt16();
            obj.Projection = new String(br.ReadChars(12)).Trim();
            obj.DataTypeInput = (DataType)br.ReadUInt16();
            obj.ProjectionType = (ProjectionType)br.ReadByte();
            br.ReadBytes(1);
            obj.RadialSmoother = br.ReadInt16();
            obj.RunCount = br.ReadInt16();
            obj.ZRConstant = br.ReadInt32();
            obj.ZRExponent = br.ReadInt32();
            obj.XSmoother = br.ReadInt16();
            obj.YSmoother = br.ReadInt16();
            obj.ProductSpecificInfo = br.ReadBytes(80);
            obj.MinorTaskSuffixes = new String(br.ReadChars(16)).Trim();
            br.ReadBytes(12);

            // The color scale ends the configuration; ProductHeaderStructure reads
            // ProductEndStructure next.
            obj.ColorScaleDefinition = ColorScaleDefinitionStructure.FromReader(br);
            return obj;
        }
    }
}
