/*
 * Parses a Sigmet RAW radar volume from a DataFile's decompressed stream into per-sweep,
 * per-product arrays of decoded rays. FromFile reads the product header, skips to the next block
 * boundary and reads the ingest header, then turns the data-type mask bits into the Products list.
 * Every later block's payload is regrouped by sweep number into in-memory streams. Each sweep
 * stream is read as one ingest data header per product, followed by run-length-compressed rays
 * interleaved by product; DecompressRay expands each ray and SigmetRay.Load converts it to floats
 * through lookup tables cached for the call. Extended-header rays feed the HRD position and
 * attitude lists instead of ray data, and the name and unit helpers map Products to display
 * strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GURU.Core.IO;
using GURU2.Data.DataSources;
using GURU2.Utilities;

namespace GURU2.Data
{
    /// <summary>
    /// Holds one parsed volume; build it with FromFile, since a new instance has null headers and a
    /// null SweepData.
    /// </summary>
    public class SigmetRAWFile
    {
        public ProductHeaderStructure ProductHeader;
        public IngestHeaderStructure IngestHeader;
        /// <summary>
        /// Data types present in the volume, in ascending type number; its index k is the product
        /// index used in IngestDataHeaders and SweepData.
        /// </summary>
        public List<DataType> Products = new List<DataType>();
        /// <summary>
        /// Indexed [sweep][product], with one header per entry of Products in every sweep.
        /// </summary>
        public List<List<IngestDataHeaderStructure>> IngestDataHeaders = new List<List<IngestDataHeaderStructure>>();
        /// <summary>
        /// Indexed [sweep][product][ray]; entries are null for empty rays and for every DB_XHDR
        /// ray.
        /// </summary>
        public List<SigmetRay[][]> SweepData;

        /// <summary>
        /// Parallel lists that gain one entry per DB_XHDR ray when the extended header type is 2,
        /// so index j in every HRD list describes the same ray; angles are in degrees and altitude
        /// is the stored integer divided by 100.
        /// </summary>
        public List<int>    HRDMilliseconds = new List<int>();
        public List<double> HRDLatitudes    = new List<double>();
        public List<double> HRDLongitudes   = new List<double>();
        public List<double> HRDAltitudes    = new List<double>();
        public List<double> HRDHeadings     = new List<double>();
        public List<double> HRDPitches      = new List<double>();
        public List<double> HRDRolls        = new List<double>();

        /// <summary>
        /// Size of each on-disk block: each of the two headers starts at the beginning of a block,
        /// and every later block is read as a 12-byte header followed by BlockSize - 12 payload
        /// bytes.
        /// </summary>
        private const int BlockSize = 6144;

        // A ray holds a six-word header followed by at most Int16.MaxValue bins of up to 16 bits each.
        private const int MaxRayWords = 6 + Int16.MaxValue;

        /// <summary>
        /// Reads the whole stream in one pass, starting from its current position, which is
        /// expected to be the first byte. Exceptions from the header readers, a mismatched ray
        /// count or a malformed ray propagate to the caller.
        /// </summary>
        public static SigmetRAWFile FromFile(DataFile df)
        {
            // Build a shared per-call cache of dataword→value lookup tables.
            // The key includes Nyquist + wavelength since DB_VEL/DB_WIDTH/DB_KDP
            // tables depend on them; sharing the cache across rays amortizes the
            // math.Pow / sqrt / divide-heavy generation cost over O(rays_in_job)
            // instead of paying it on every ray.
            Dictionary<System.Tuple<DataType, int, double, double>, float[]> LutCache = null;
            BinaryReader br = new BinaryReader(df.DecompressedStream);
            SigmetRAWFile ret = new SigmetRAWFile();
            ret.ProductHeader = ProductHeaderStructure.FromReader(br);
            // Skips the rest of the current block so the ingest header is read from the start of
            // the next block; the same step after it moves to the first data block.
            br.BaseStream.Position += (BlockSize - (br.BaseStream.Position % BlockSize));
            ret.IngestHeader = IngestHeaderStructure.FromReader(br);
            br.BaseStream.Position += (BlockSize - (br.BaseStream.Position % BlockSize));

            // Bit i of MaskWord0, MaskWord1 and MaskWord2 selects data type i, 32 + i and 64 + i
            // respectively, so bit 3 of MaskWord1 adds type 35. Products therefore comes out
            // sorted by type number, and the sweep reader below relies on that order matching the
            // order of headers and rays in the data.
            for (int i = 0; i < 32; i++)
            {
                if (((ret.IngestHeader.TaskConfiguration.TaskDSPInfo.CurrentDataTypeMask.MaskWord0 >> i) & 1) > 0)
                {
                    ret.Products.Add((DataType)i);
                }
            }
            for (int i = 0; i < 32; i++)
            {
                if (((ret.IngestHeader.TaskConfiguration.TaskDSPInfo.CurrentDataTypeMask.MaskWord1 >> i) & 1) > 0)
                {
                    ret.Products.Add((DataType)(32 + i));
                }
            }
            for (int i = 0; i < 32; i++)
            {
                if (((ret.IngestHeader.TaskConfiguration.TaskDSPInfo.CurrentDataTypeMask.MaskWord2 >> i) & 1) > 0)
                {
                    ret.Products.Add((DataType)(64 + i));
                }
            }

            ret.SweepData = new List<SigmetRay[][]>();
            Dictionary<int, MemoryStream> SweepStreams = new Dictionary<int, MemoryStream>();
            // Each data block names its sweep in its header, and its payload is appended to that
            // sweep's stream, so a sweep spread over many blocks becomes one contiguous byte
            // stream.
            while (br.BaseStream.Position < br.BaseStream.Length)
            {
                RawProductBinaryHeaderStructure RawProductBinaryHeader = RawProductBinaryHeaderStructure.FromReader(br);
                if (!SweepStreams.ContainsKey((int)RawProductBinaryHeader.SweepNumber)) SweepStreams.Add((int)RawProductBinaryHeader.SweepNumber, new MemoryStream());
                SweepStreams[(int)RawProductBinaryHeader.SweepNumber].Write(br.ReadBytes(BlockSize - 12), 0, BlockSize - 12);
            }

            int NumberOfGates = ret.ProductHeader.ProductEnd.GateCount;

            ret.IngestDataHeaders = new List<List<IngestDataHeaderStructure>>();
            // Selects the layout of DB_XHDR rays; only type 2 is decoded into the HRD lists, and
            // other types only skip the six-word ray header.
            uint ExtendedHeaderType = ret.IngestHeader.TaskConfiguration.TaskDSPInfo.CurrentDataTypeMask.ExtendedHeaderType;

            // Sweeps are visited in the dictionary's key enumeration order, so SweepData[i]
            // belongs to the i-th key in that order rather than to sweep number i.
            for (int i = 0; i < SweepStreams.Keys.Count; i++)
            {
                ret.SweepData.Add(new SigmetRay[ret.Products.Count][]);
                // Rewinds the sweep stream, which the writes above left at its end.
                BinaryReader tbr = new BinaryReader(SweepStreams[SweepStreams.Keys.ElementAt(i)]);
                tbr.BaseStream.Position = 0;
                ret.IngestDataHeaders.Add(new List<IngestDataHeaderStructure>());
                for (int k = 0; k < ret.Products.Count; k++)
                {
                    ret.IngestDataHeaders[i].Add(IngestDataHeaderStructure.FromReader(tbr));
                    // All products must report the same expected ray count, because rays are read
                    // as one per product for each ray index below; any mismatch aborts the whole
                    // file.
                    if (ret.IngestDataHeaders[i][k].RayCountExpected != ret.IngestDataHeaders[i][0].RayCountExpected)
                        throw new Exception("Product ray counts do not match!");
                    ret.SweepData[i][k] = new SigmetRay[ret.IngestDataHeaders[i][k].RayCountExpected];
                }

                // Created on the first sweep and then shared across all sweeps and products, so
                // each (product, bits, Nyquist, wavelength) table is built once per file.
                if (LutCache == null) LutCache = new Dictionary<System.Tuple<DataType, int, double, double>, float[]>();
                List<short> ElevationsSW = new List<short>(), ElevationsS2 = new List<short>();
                List<short> AzimuthsSW   = new List<short>(), AzimuthsS2   = new List<short>();
                // The sweep stream holds rays interleaved by product: ray 0 of every product in
                // Products order, then ray 1, and so on. The inner loop must therefore consume
                // exactly one compressed ray per product to stay aligned.
                for (int AzmNumber = 0; AzmNumber < ret.IngestDataHeaders[i][0].RayCountExpected; AzmNumber++)
                {
                    for (int k = 0; k < ret.Products.Count; k++)
                    {
                        //In some sweeps, there are no rays for a given product., in this case, we skip that product altogether.
                        //But this method is only used for reading out the RAW files to their GURU representation,
                        //so this shouldn't have any effect on correctness, as this has to occour on other products for order to make sense.
                        MemoryStream msa = DecompressRay(tbr);

                        SigmetRay ray = null;
                        // A ray that decompresses to nothing leaves a null entry, so readers of
                        // SweepData must handle nulls.
                        if (msa.Length == 0)
                        {
                            ret.SweepData[i][k][AzmNumber] = ray; continue;
                        }
                        BinaryReader tibr = new BinaryReader(msa);
                        // Extended-header rays carry position and attitude rather than bins. They
                        // are stored as null and, for type 2, read in a fixed field order in which
                        // the discarded reads only advance past fields that are not kept.
                        if (ret.Products[k] == DataType.DB_XHDR)
                        {
                            ret.SweepData[i][k][AzmNumber] = ray;
                            // Ray header
                            for (int n = 0; n < 6; n++) tibr.ReadUInt16();
                            if (ExtendedHeaderType == 2)
                            {
                                Int32 MilliSecondsSinceMidnight = tibr.ReadInt32();
                                for (int n = 0; n < 6; n++) tibr.ReadUInt16();
                                Int32 Latitude = tibr.ReadInt32();
                                Int32 Longitude = tibr.ReadInt32();
                                Int32 Altitude = tibr.ReadInt32();
                                for (int n = 0; n < 8; n++) tibr.ReadInt32();
                                for (int n = 0; n < 8; n++) tibr.ReadInt16();
                                tibr.ReadInt32();
                                tibr.ReadInt16();
                                tibr.ReadUInt16();
                                for (int n = 0; n < 6; n++) tibr.ReadInt32();
                                short Pitch = tibr.ReadInt16(); //BAM
                                short Roll = tibr.ReadInt16(); //BAM
                                short Heading = tibr.ReadInt16(); //BAM
                                tibr.ReadInt16();
                                tibr.ReadInt16();
                                tibr.ReadUInt16();
                                tibr.ReadInt32();
                                tibr.ReadInt32();
                                tibr.ReadInt16();
                                tibr.ReadUInt16();
                                tibr.ReadInt32();
                                ret.HRDMilliseconds.Add(MilliSecondsSinceMidnight);
                                // Latitude and longitude are 32-bit binary angles: BAMToDegrees
                                // maps 2^30 to 90 degrees and Int32.MinValue to -180.
                                ret.HRDLatitudes.Add(BAMToDegrees(Latitude));
                                ret.HRDLongitudes.Add(BAMToDegrees(Longitude));
                                // The stored integer is divided by 100, so 12345 becomes 123.45.
                                ret.HRDAltitudes.Add(Altitude / 100.0);
                                // Heading, pitch and roll are Int16, so the 16-bit overload
                                // applies and 16384 becomes 90 degrees.
                                ret.HRDHeadings.Add(BAMToDegrees(Heading));
                                ret.HRDPitches.Add(BAMToDegrees(Pitch));
                                ret.HRDRolls.Add(BAMToDegrees(Roll));
                            }
                        }
                        else
                        {
                            // Each ray keeps the volume's Nyquist velocity and wavelength because
                            // its lookup table, and so its cache key, depend on them.
                            ray = new SigmetRay(ret.ProductHeader.ProductEnd.NyquistVelocity,
                                                ret.ProductHeader.ProductEnd.WavelengthCentimeters);
                            // Bits per bin come from this product's ingest data header; Load
                            // decodes bins only at 8 or 16 bits.
                            ray.Load(tibr, ret.Products[k], (int)ret.IngestDataHeaders[i][k].NumberOfBitsPerBin, LutCache);
                            ret.SweepData[i][k][AzmNumber] = ray;
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns indices into Products, not data types, for every product whose type is listed
        /// below; types not listed, such as DB_XHDR, are left out.
        /// </summary>
        public List<int> GetIngestibleProducts()
        {
            List<int> products = new List<int>();
            for (int i = 0; i < Products.Count; i++)
            {
                switch (Products[i])
                {
                    case DataType.DB_DBT:
                    case DataType.DB_DBZ:
                    case DataType.DB_VEL:
                    case DataType.DB_WIDTH:
                    case DataType.DB_ZDR:
                    case DataType.DB_DBZC:
                    case DataType.DB_DBT2:
                    case DataType.DB_DBZ2:
                    case DataType.DB_VEL2:
                    case DataType.DB_WIDTH2:
                    case DataType.DB_ZDR2:
                    case DataType.DB_RAINRATE2:
                    case DataType.DB_KDP:
                    case DataType.DB_KDP2:
                    case DataType.DB_PHIDP:
                    case DataType.DB_VELC:
                    case DataType.DB_SQI:
                    case DataType.DB_RHOHV:
                    case DataType.DB_RHOHV2:
                    case DataType.DB_DBZC2:
                    case DataType.DB_VELC2:
                    case DataType.DB_SQI2:
                    case DataType.DB_PHIDP2:
                    case DataType.DB_LDRH:
                    case DataType.DB_LDRH2:
                    case DataType.DB_LDRV:
                    case DataType.DB_LDRV2:
                    case DataType.SPARE1:
                    case DataType.SPARE2:
                    case DataType.SPARE3:
                    case DataType.DB_HEIGHT:
                    case DataType.DB_VIL2:
                    case DataType.DB_RAW:
                    case DataType.DB_SHEAR:
                    case DataType.DB_DIVERGE2:
                    case DataType.DB_FLIQUID2:
                    case DataType.DB_USER:
                    case DataType.DB_OTHER:
                    case DataType.DB_DEFORM2:
                    case DataType.DB_VVEL2:
                    case DataType.DB_HVEL2:
                    case DataType.DB_HDIR2:
                    case DataType.DB_AXDIL2:
                    case DataType.DB_TIME2:
                    case DataType.DB_RHOH:
                    case DataType.DB_RHOH2:
                    case DataType.DB_RHOV:
                    case DataType.DB_RHOV2:
                    case DataType.DB_PHIH:
                    case DataType.DB_PHIH2:
                    case DataType.DB_PHIV:
                    case DataType.DB_PHIV2:
                    case DataType.DB_USER2:
                    case DataType.DB_HCLASS:
                    case DataType.DB_HCLASS2:
                    case DataType.DB_ZDRC:
                    case DataType.DB_ZDRC2:
                        products.Add(i);
                        break;
                }
            }
            return products;
        }

        /// <summary>
        /// Types without a case add no entry, so the result can be shorter than Products and is not
        /// index-aligned with it. GetProductUnits covers the same set of types in the same order,
        /// so names and units line up entry for entry.
        /// </summary>
        public List<string> GetProductNames()
        {
            List<string> productnames = new List<string>();
            for (int i = 0; i < Products.Count; i++)
            {
                switch (Products[i])
                {
                    case DataType.DB_DBZ:
                    case DataType.DB_DBZC:
                    case DataType.DB_DBZ2:
                    case DataType.DB_DBZC2:
                        productnames.Add("REF");
                        break;
                    case DataType.DB_DBT:
                    case DataType.DB_DBT2:
                        productnames.Add("PWR");
                        break;
                    case DataType.DB_VEL:
                    case DataType.DB_VEL2:
                    case DataType.DB_VELC:
                    case DataType.DB_VELC2:
                    case DataType.DB_VVEL2:
                    case DataType.DB_HVEL2:
                        productnames.Add("VEL");
                        break;
                    case DataType.DB_WIDTH:
                    case DataType.DB_WIDTH2:
                        productnames.Add("SW");
                        break;
                    case DataType.DB_ZDR:
                    case DataType.DB_ZDR2:
                    case DataType.DB_ZDRC:
                    case DataType.DB_ZDRC2:
                        productnames.Add("ZDR");
                        break;
                    case DataType.DB_LDRH:
                    case DataType.DB_LDRH2:
                    case DataType.DB_LDRV:
                    case DataType.DB_LDRV2:
                        productnames.Add("LDR");
                        break;
                    case DataType.DB_RAINRATE2:
                        productnames.Add("RATE");
                        break;
                    case DataType.DB_KDP:
                    case DataType.DB_KDP2:
                        productnames.Add("KDP");
                        break;
                    case DataType.DB_PHIDP:
                    case DataType.DB_PHIDP2:
                        productnames.Add("PHI");
                        break;
                    case DataType.DB_PHIH:
                    case DataType.DB_PHIH2:
                        productnames.Add("PHI_H");
                        break;
                    case DataType.DB_PHIV:
                    case DataType.DB_PHIV2:
                        productnames.Add("PHI_V");
                        break;
                    case DataType.DB_HCLASS:
                    case DataType.DB_HCLASS2:
                        productnames.Add("PID");
                        break;
                    case DataType.DB_SQI:
                    case DataType.DB_SQI2:
                        productnames.Add("SQI");
                        break;
                    case DataType.DB_RHOHV:
                    case DataType.DB_RHOHV2:
                        productnames.Add("RHO");
                        break;
                    case DataType.DB_RHOH:
                    case DataType.DB_RHOH2:
                        productnames.Add("RHO_H");
                        break;
                    case DataType.DB_RHOV:
                    case DataType.DB_RHOV2:
                        productnames.Add("RHO_V");
                        break;
                }

                // A later product whose name is already listed, such as DBZC after DBZ, keeps its
                // own type name, so product names stay distinct.
                if (productnames.Count > 0 && productnames.IndexOf(productnames.Last()) < productnames.Count - 1)
                {
                    // For DBZ followed by DBZC, IndexOf finds the first REF at 0, which is below
                    // Count - 1 = 1, so entry 1 becomes DBZC.
                    productnames[productnames.Count - 1] = Products[i].ToString().Replace("DB_", "");
                }
            }
            return productnames;
        }

        /// <summary>
        /// Correlation-type products get an empty unit string, and hydrometeor classes get PID.
        /// </summary>
        public List<string> GetProductUnits()
        {
            List<string> productunits = new List<string>();
            for (int i = 0; i < Products.Count; i++)
            {
                switch (Products[i])
                {
                    case DataType.DB_DBZ:
                    case DataType.DB_DBZC:
                    case DataType.DB_DBZ2:
                    case DataType.DB_DBZC2:
                        productunits.Add("dBZ");
                        break;
                    case DataType.DB_DBT:
                    case DataType.DB_DBT2:
                        productunits.Add("dBm");
                        break;
                    case DataType.DB_VEL:
                    case DataType.DB_WIDTH:
                    case DataType.DB_VEL2:
                    case DataType.DB_WIDTH2:
                    case DataType.DB_VELC:
                    case DataType.DB_VELC2:
                    case DataType.DB_VVEL2:
                    case DataType.DB_HVEL2:
                        productunits.Add("m/s");
                        break;
                    case DataType.DB_ZDR:
                    case DataType.DB_ZDR2:
                    case DataType.DB_LDRH:
                    case DataType.DB_LDRH2:
                    case DataType.DB_LDRV:
                    case DataType.DB_LDRV2:
                    case DataType.DB_ZDRC:
                    case DataType.DB_ZDRC2:
                        productunits.Add("dB");
                        break;
                    case DataType.DB_RAINRATE2:
                        productunits.Add("mm/hr");
                        break;
                    case DataType.DB_KDP:
                    case DataType.DB_KDP2:
                        productunits.Add("deg/km");
                        break;
                    case DataType.DB_PHIDP:
                    case DataType.DB_PHIDP2:
                    case DataType.DB_PHIH:
                    case DataType.DB_PHIH2:
                    case DataType.DB_PHIV:
                    case DataType.DB_PHIV2:
                        productunits.Add("deg");
                        break;
                    case DataType.DB_HCLASS:
                    case DataType.DB_HCLASS2:
                        productunits.Add("PID");
                        break;
                    case DataType.DB_SQI:
                    case DataType.DB_RHOHV:
                    case DataType.DB_RHOHV2:
                    case DataType.DB_SQI2:
                    case DataType.DB_RHOH:
                    case DataType.DB_RHOH2:
                    case DataType.DB_RHOV:
                    case DataType.DB_RHOV2:
                        productunits.Add("");
                        break;
                }
            }
            return productunits;
        }

        /// <summary>
        /// Expands one run-length-compressed ray into 16-bit words. A control word of 1 ends the
        /// ray; a word with the top bit set is followed by (word &amp; 0x7FFF) literal words that
        /// are copied; any other value writes that many zero words. For example, 0x8003 w1 w2 w3,
        /// then 5, then 1 yields w1 w2 w3 and five zeros. The reader is left just after the
        /// terminating 1, where the next ray begins.
        /// </summary>
        static MemoryStream DecompressRay(BinaryReader br)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            int words = 0;
            short dataword = br.ReadInt16();
            while (dataword != 1)
            {
                // Because dataword is a short, a set top bit makes it negative, and the int
                // promotion in this test keeps that bit set.
                if ((dataword & 0x8000) > 0)
                {
                    dataword &= 0x7FFF;
                    words += dataword;
                    // The running total is checked before any word of the run is written, so an
                    // oversized count is rejected with InvalidDataException.
                    if (words > MaxRayWords) throw new InvalidDataException("Ray exceeds the maximum ray length.");
                    for (int i = 0; i < dataword; i++)
                    {
                        bw.Write(br.ReadInt16());
                    }
                }
                else
                {
                    words += dataword;
                    if (words > MaxRayWords) throw new InvalidDataException("Ray exceeds the maximum ray length.");
                    for (int i = 0; i < dataword; i++)
                    {
                        bw.Write((Int16)0);
                    }
                }

                dataword = br.ReadInt16();
            }

            // Rewound so Load reads the ray header from its first word; FromFile tests Length to
            // detect an empty ray.
            ms.Position = 0;

            return ms;
        }

        /// <summary>
        /// Accepts the stream only when a product header parses, its structure length equals the
        /// decompressed size and its product type is RAW. Any exception while parsing returns
        /// false, and both the check path and the catch rewind the stream to 0.
        /// </summary>
        public static bool isSigmetRAWFile(DataFile df)
        {
            BinaryReader br = new BinaryReader(df.DecompressedStream);
            try
            {
                ProductHeaderStructure phs = ProductHeaderStructure.FromReader(br);
                br.BaseStream.Position = 0;
                if (phs.StructureHeader.Length == df.DecompressedSize && phs.ProductConfiguration.Type == ProductType.RAW)
                {
                    return true;
                }
            }
            catch
            {
                br.BaseStream.Position = 0;
                return false;
            }

            return false;
        }

        /// <summary>
        /// Reads the product header, rewinds, and appends the band that Radar.GetBand derives from
        /// the frequency after converting it from GHz to Hz.
        /// </summary>
        public static string GetSensorName(DataFile df)
        {
            BinaryReader br = new BinaryReader(df.DecompressedStream);
            ProductHeaderStructure phs = ProductHeaderStructure.FromReader(br);
            br.BaseStream.Position = 0;
            return GetRadarName(phs) + " (" + Radar.GetBand(phs.ProductEnd.FrequencyGHz * 1e9) + ")";
        }

        public static string GetRadarName(ProductHeaderStructure ph)
        {
            string name = ph.ProductEnd.SiteName;
            // Uses the ingest hardware name when the site name is empty, or when the hardware name
            // is non-empty and shorter than the site name. For example, a 6-character site name
            // and a 3-character hardware name yield the hardware name.
            if (name.Length == 0 || ph.ProductEnd.IngestHardware.Length > 0 && ph.ProductEnd.IngestHardware.Length < name.Length) name = ph.ProductEnd.IngestHardware;
            return name;
        }

        /// <summary>
        /// Inverse of BAMToDegrees(int): 90 degrees gives (int)(Int32.MinValue * -0.5) = 2^30.
        /// </summary>
        private static int DegreesToBAM32(double deg)
        {
            return (int)(Int32.MinValue * (deg / -180.0));
        }
        /// <summary>
        /// Int32.MinValue becomes -180, so results span [-180, 180).
        /// </summary>
        private static double BAMToDegrees(int bam)
        {
            return ((double)bam * -180.0) / ((double)Int32.MinValue);
        }
        /// <summary>
        /// 16-bit form: 90 degrees gives 16384.
        /// </summary>
        private static short DegreesToBAM16(double deg)
        {
            return (Int16)(Int16.MinValue * (deg / -180.0));
        }
        private static double BAMToDegrees(Int16 bam)
        {
            return ((double)bam * -180.0) / ((double)Int16.MinValue);
        }
    }

    /// <summary>
    /// One decoded ray of one product. It holds the binary angles and gate count from the six-word
    /// ray header, their degree forms, and one float per gate in Data, where negative infinity
    /// marks a zero dataword.
    /// </summary>
    public class SigmetRay
    {
        public DataType Product;
        public UInt16 BinaryStartAzimuth;
        public UInt16 BinaryStartElevation;
        public UInt16 BinaryEndAzimuth;
        public UInt16 BinaryEndElevation;
        public Int16 ActualGateCount;
        public UInt16 TimeSinceSweepStart;

        public float[] Data;

        public double StartAzimuth;
        public double StartElevation;
        public double EndAzimuth;
        public double EndElevation;
        public double Azimuth;
        public double Elevation;

        /// <summary>
        /// Kept per ray because the DB_VEL, DB_WIDTH and DB_KDP conversions use them and they are
        /// part of the lookup-table cache key.
        /// </summary>
        public double NyquistVelocity;
        public double WavelengthCentimeters;

        public SigmetRay(double Nyquist, double WavelengthCentimeters)
        {
            NyquistVelocity = Nyquist;
            this.WavelengthCentimeters = WavelengthCentimeters;
        }

        /// <summary>
        /// Decodes without a shared cache, so GetLut builds a fresh table for this ray alone.
        /// </summary>
        public void Load(BinaryReader br, DataType Product, int BitsPerBin)
        {
            Load(br, Product, BitsPerBin, null);
        }

        /// <summary>
        /// Look up (or compute and cache) the per-dataword→value lookup table
        /// for a given Product / bit-depth / Nyquist / wavelength combo.
        ///
        /// The mapping in UnpackValue is purely a function of these five inputs
        /// (the Nyquist & wavelength only enter via DB_VEL / DB_WIDTH / DB_KDP
        /// cases, but the cache key always includes them so the same Product
        /// can have different LUTs depending on sensor / job).
        ///
        /// 8-bit LUT is 256 entries; 16-bit LUT is 65,536 entries (~256 KB as
        /// floats, built once and shared across all rays in the job).
        ///
        /// A dataword of 0 is the "no data" sentinel and maps to negative
        /// infinity rather than to the value from the formula.
        /// </summary>
        private float[] GetLut(DataType Product, int BitsPerBin,
                               Dictionary<System.Tuple<DataType, int, double, double>, float[]> cache)
        {
            System.Tuple<DataType, int, double, double> key =
                Tuple.Create(Product, BitsPerBin, NyquistVelocity, WavelengthCentimeters);

            float[] lut;
            if (cache != null && cache.TryGetValue(key, out lut)) return lut;

            // Any bit depth other than 16 gets a 256-entry table; Load only asks for 8 or 16.
            int size = (BitsPerBin == 16) ? (1 << 16) : (1 << 8);
            lut = new float[size];
            for (int dw = 0; dw < size; dw++)
            {
                float v = UnpackValue(Product, dw);
                lut[dw] = (dw == 0) ? float.NegativeInfinity : v;
            }
            if (cache != null) cache[key] = lut;
            return lut;
        }

        /// <summary>
        /// Expects the reader at the start of a decompressed ray. For bit depths other than 8 or
        /// 16, or for zero gates, no bin bytes are read and Data stays an array of ActualGateCount
        /// zeros.
        /// </summary>
        public void Load(BinaryReader br, DataType Product, int BitsPerBin,
                         Dictionary<System.Tuple<DataType, int, double, double>, float[]> LutCache)
        {
            this.Product = Product;
            BinaryStartAzimuth = br.ReadUInt16();
            BinaryStartElevation = br.ReadUInt16();
            BinaryEndAzimuth = br.ReadUInt16();
            BinaryEndElevation = br.ReadUInt16();
            ActualGateCount = br.ReadInt16();
            TimeSinceSweepStart = br.ReadUInt16();

            // Guards the allocation below; a gate count of 0 yields an empty Data.
            if (ActualGateCount < 0) throw new InvalidDataException("Ray gate count is negative.");
            Data = new float[ActualGateCount];

            // Binary angles scale 0..65535 onto 0..360 degrees, so 16384 gives 90 and 49152 gives
            // 270.
            StartAzimuth = (360.0 * (BinaryStartAzimuth / Math.Pow(2, 16)));
            StartElevation = (360.0 * (BinaryStartElevation / Math.Pow(2, 16)));
            EndAzimuth = (360.0 * (BinaryEndAzimuth / Math.Pow(2, 16)));
            EndElevation = (360.0 * (BinaryEndElevation / Math.Pow(2, 16)));
            // Azimuth and elevation are the AngleMath average of the start and end angles; only
            // azimuth is then passed through BoundAngle.
            Azimuth = AngleMath.AverageAngles(StartAzimuth, EndAzimuth);
            Elevation = AngleMath.AverageAngles(StartElevation, EndElevation);
            Azimuth = AngleMath.BoundAngle(Azimuth);

            int numGates = ActualGateCount;

            // Fast path: 8-bit and 16-bit are the overwhelmingly common cases
            // (every standard dBZ / velocity / width / SQI / KDP product).
            // Both go through a precomputed per-dataword → float LUT, so each
            // gate becomes a single table read instead of a switch + per-case
            // math (two Math.Pow + sqrt+divide for byte/16-bit velocity etc.).
            if (BitsPerBin == 8 && numGates > 0)
            {
                float[] lut = GetLut(Product, 8, LutCache);
                byte[] buf = new byte[numGates];
                Endian.ReadExactly(br, buf, 0, buf.Length);
                float[] d = Data;
                // Each byte is used directly as the table index.
                for (int i = 0; i < numGates; i++) d[i] = lut[buf[i]];
                return;
            }
            else if (BitsPerBin == 16 && numGates > 0)
            {
                float[] lut = GetLut(Product, 16, LutCache);
                byte[] buf = new byte[numGates * 2];
                Endian.ReadExactly(br, buf, 0, buf.Length);
                int n = numGates, off = 0;
                float[] d = Data;
                for (int i = 0; i < n; i++)
                {
                    // Bins are assembled low byte first, so the bytes 0x10 0x27 give 10000, which
                    // indexes the 65,536-entry table.
                    int dw = buf[off] | (buf[off + 1] << 8);
                    d[i] = lut[dw];
                    off += 2;
                }
                return;
            }
        }

        /// <summary>
        /// GetLut calls this for every possible dataword, so a product without a case throws
        /// NotImplementedException while the table is built, and the ray fails to load. For
        /// example, DB_DBZ 164 gives (164 - 64) / 2 = 50, DB_VEL2 42768 gives 100, and DB_VEL 255
        /// with a Nyquist of 20 gives 20.
        /// </summary>
        private float UnpackValue(DataType Product, int Value)
        {
            switch (Product)
            {
                case DataType.DB_VEL2:
                    return (Value - 32768) / 100.0f;
                case DataType.DB_WIDTH2:
                    return (Value / 100.0f);
                case DataType.DB_DBZ2:
                case DataType.DB_DBZC2:
                case DataType.DB_DBT2:
                    return (Value - 32768) / 100.0f;
                case DataType.DB_SQI2:
                case DataType.DB_RHOHV2:
                    // 1 maps to 0 and 65534 maps to 1.
                    return ((Value - 1) / 65533.0f);
                case DataType.DB_PHIDP2:
                    // 1 maps to 0 degrees and 65535 maps to 360.
                    return 360.0f * ((Value - 1) / 65534.0f);
                case DataType.DB_KDP2:
                    return (Value - 32768) / 100.0f;
                case DataType.DB_ZDR2:
                    return (Value - 32768) / 100.0f;
                case DataType.DB_VEL:
                    // 128 is zero velocity; 1 and 255 give minus and plus the Nyquist velocity.
                    return (float)(((Value - 128) / 127.0f) * NyquistVelocity);
                case DataType.DB_WIDTH:
                    return (float)((Value / 256.0) * NyquistVelocity);
                case DataType.DB_DBZ:
                case DataType.DB_DBZC:
                case DataType.DB_DBT:
                    return (Value - 64) / 2.0f;
                case DataType.DB_SQI:
                    // 1 maps to 0 and 254 to 1, with a square root in between, so 64 gives
                    // sqrt(63/253), about 0.5.
                    return ((float)Math.Sqrt((Value - 1.0) / (254 - 1.0)));
                case DataType.DB_ZDR:
                    return (Value - 128) / 16.0f;
                case DataType.DB_KDP:
                    // 128 is zero. Above it the magnitude grows geometrically from 0.25 /
                    // wavelength at 129 to 150 / wavelength at 255, and values below 128 mirror
                    // this with a negative sign, so 127 gives -0.25 / wavelength.
                    if (Value == 128) return 0;
                    else if (Value > 128) return (float)(0.25 * Math.Pow(600.0, (Value - 129) / 126.0) / WavelengthCentimeters);
                    else return (float)(-0.25 * Math.Pow(600.0, (127 - Value) / 126.0) / WavelengthCentimeters);
                case DataType.DB_PHIDP:
                    // 1 maps to 0 degrees and 255 maps to 180.
                    return 180.0f * ((Value - 1) / 254.0f);
                case DataType.DB_RHOHV:
                    return ((float)Math.Sqrt((Value - 1.0) / (254.0 - 1.0)));
                case DataType.DB_HCLASS:
                case DataType.DB_HCLASS2:
                    return Value;
                case DataType.DB_XHDR:
                    return float.NegativeInfinity;
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
