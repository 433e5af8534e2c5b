using System;
using System.IO;

namespace GURU2.Data
{
    /// <summary>IRIS data types; each value is its bit index in the data-type mask.</summary>
    public enum DataType : ushort
    {
        DB_XHDR = 0, DB_DBT = 1, DB_DBZ = 2, DB_VEL = 3, DB_WIDTH = 4, DB_ZDR = 5, DB_DBZC = 7,
        DB_DBT2 = 8, DB_DBZ2 = 9, DB_VEL2 = 10, DB_WIDTH2 = 11, DB_ZDR2 = 12, DB_RAINRATE2 = 13,
        DB_KDP = 14, DB_KDP2 = 15, DB_PHIDP = 16, DB_VELC = 17, DB_SQI = 18, DB_RHOHV = 19,
        DB_RHOHV2 = 20, DB_DBZC2 = 21, DB_VELC2 = 22, DB_SQI2 = 23, DB_PHIDP2 = 24, DB_LDRH = 25,
        DB_LDRH2 = 26, DB_LDRV = 27, DB_LDRV2 = 28, SPARE1 = 29, SPARE2 = 30, SPARE3 = 31,
        DB_HEIGHT = 32, DB_VIL2 = 33, DB_RAW = 34, DB_SHEAR = 35, DB_DIVERGE2 = 36, DB_FLIQUID2 = 37,
        DB_USER = 38, DB_OTHER = 39, DB_DEFORM2 = 40, DB_VVEL2 = 41, DB_HVEL2 = 42, DB_HDIR2 = 43,
        DB_AXDIL2 = 44, DB_TIME2 = 45, DB_RHOH = 46, DB_RHOH2 = 47, DB_RHOV = 48, DB_RHOV2 = 49,
        DB_PHIH = 50, DB_PHIH2 = 51, DB_PHIV = 52, DB_PHIV2 = 53, DB_USER2 = 54, DB_HCLASS = 55,
        DB_HCLASS2 = 56, DB_ZDRC = 57, DB_ZDRC2 = 58
    }

    /// <summary>IRIS product type codes.</summary>
    public enum ProductType : ushort
    {
        RAW = 15
    }

    /// <summary>IRIS product scheduling code.</summary>
    public enum SchedulingCode : ushort
    {
    }

    /// <summary>IRIS projection type.</summary>
    public enum ProjectionType : byte
    {
    }

    /// <summary>
    /// ingest_header: a structure header, the ingest configuration (480 bytes) and the task
    /// configuration. The rest of the record is padding the caller skips.
    /// </summary>
    public class IngestHeaderStructure
    {
        public TaskConfigurationStructure TaskConfiguration;

        public static IngestHeaderStructure FromReader(BinaryReader br)
        {
            IngestHeaderStructure obj = new IngestHeaderStructure();
            StructureHeaderStructure.FromReader(br);
            IngestConfigurationStructure.FromReader(br);
            obj.TaskConfiguration = TaskConfigurationStructure.FromReader(br);
            return obj;
        }
    }

    /// <summary>
    /// ingest_data_header (76 bytes), one per data type at the start of each sweep.
    /// </summary>
    public class IngestDataHeaderStructure
    {
        public short RayCountExpected;
        /// <summary>Degrees.</summary>
        public double FixedAngle;
        public short NumberOfBitsPerBin;

        public static IngestDataHeaderStructure FromReader(BinaryReader br)
        {
            IngestDataHeaderStructure obj = new IngestDataHeaderStructure();
            br.ReadBytes(12 + 12 + 6); // structure header, sweep start time, sweep number, rays per 360, first ray index
            obj.RayCountExpected = br.ReadInt16();
            br.ReadInt16(); // rays written
            obj.FixedAngle = br.ReadUInt16() * 360.0 / 65536.0;
            obj.NumberOfBitsPerBin = br.ReadInt16();
            br.ReadBytes(2 + 36); // data type, spare
            return obj;
        }
    }

    /// <summary>raw_prod_bhdr: the 12-byte header of each 6144-byte record.</summary>
    public class RawProductBinaryHeaderStructure
    {
        public short SweepNumber;

        public static RawProductBinaryHeaderStructure FromReader(BinaryReader br)
        {
            RawProductBinaryHeaderStructure obj = new RawProductBinaryHeaderStructure();
            br.ReadInt16(); // record number
            obj.SweepNumber = br.ReadInt16();
            br.ReadBytes(8); // offset of first ray, ray number, flags, spare
            return obj;
        }
    }
}
