/*
 * Parses a DORADE radar sweep from a stream into per-block objects and then into per-ray records,
 * and can write that data back out as a DORADE file. Load walks the stream one block at a time,
 * reading each block's four-character ID and 32-bit length, and choosing the byte order from the
 * sign of that length. It fills block lists and name-keyed dictionaries, joins RYIB, ASIB and RDAT
 * blocks by index into DORADERay objects, and builds a DORADERadarInfo summary from the first
 * sensor. Static fields shared by every instance control loading (parameter filter, renames,
 * location override) and hold the offsets that get patched when writing. Other members seek
 * blocks, change geometry or heading, add empty moments, and compute gate ranges and a
 * beam-filling elevation correction.
 */
using PureHDF;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using System.Xml.XPath;

using Microsoft.VisualBasic;
using System.Windows;
using System.Windows.Media.Media3D;

using GURU.Core.IO;
using GURU2.Utilities;
using GURU.Core;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using System.Drawing;
using System.Windows.Forms;

namespace GURU2.Data.DataSources
{
    public class DORADESweep
    {
        /// <summary>
        /// Four-character block IDs accepted as DORADE. isDORADE, SeekBlock, SeekAllBlocks and the
        /// resync scan in GetParams all test against this list, so an ID missing here is never
        /// recognised.
        /// </summary>
        public static String[] DORADEBlocks = {"COMM", "SSWB", "VOLD", "RADD", "CFAC", "PARM", "CELV", "CSFD",
            "SWIB", "ASIB", "RYIB", "RDAT", "QDAT", "XSTF", "NULL", "RKTB",
            "FRAD", "FRIB", "LIDR", "FLIB", "SITU", "ISIT", "INDF", "MINI", "NDDS", "TIME", "WAVE" };

        public static double RTFG_adjust = 0;

        public static double truckHeading = 0;
        /// <summary>
        /// -999 is the 'not set' value. Load replaces the radar location with the truck position
        /// only when both latitude and longitude are above -999.
        /// </summary>
        public static double truckLatitude = -999;
        public static double truckLongitude = -999;

        /// <summary>
        /// These static values are read at the end of a rewriting Load and at the end of Write, to
        /// patch the key table and the file size after the rotation table is appended. Being
        /// static, they are shared by every instance.
        /// </summary>
        public static int FileSizePos = 0;
        public static int FileSize = 0;
        public static int SSWBKeyTableLocation = 0;
        public static int RKTBLocation = 0;
        public static int RKTBSize = 0;
        public static int RKTBTypes = 2;
        public static int MaxGates = 1500;

        /// <summary>
        /// Trims PublicRays so that elevations keep moving in one direction, and returns how many
        /// rays were removed. Rays is not changed, so indexes into Rays and RayInformationBlocks
        /// stay valid.
        /// </summary>
        public int RemoveUnorderedElevations(Boolean Up)
        {
            List<Int32> ones = new List<int>();
            List<Int32> countup = new List<Int32>();
            if (Up)
            {
                ones.Add(0);
                countup.Add(1);

                for (int i = 0; i < this.PublicRays.Count - 1; i++)
                {
                    if (PublicRays[i + 1].RYIB.Elevation - PublicRays[i].RYIB.Elevation > 0)
                    {
                        countup[countup.Count - 1]++;
                    }
                    else
                    {
                        ones.Add(i + 1);
                        countup.Add(1);
                    }
                }
            }
            int dir = 1;
            int count = 0;

            // The direction is judged from ray 0 against the ray at most ten places later. With no
            // rays, checkcount is -1 and the method returns 0 before indexing.
            int checkcount = Math.Min(10, PublicRays.Count - 1);
            if (checkcount == -1) { return 0; }
            // Check up or down
            if (AngleMath.GetClockwiseAzimuthalSeparation(PublicRays[0].RYIB.Elevation, PublicRays[checkcount].RYIB.Elevation) > 180)
                dir = -1;

            // Ray i is kept. Each following ray whose separation from it is over 180 or under
            // 0.001 is removed, so a repeated elevation or a step backwards is dropped, and ray i
            // is then compared with the next ray that survives.
            if (dir == 1)
            {
                double test = 0;
                for (int i = 0; i < PublicRays.Count() - 1; i++)
                {
                    test = AngleMath.GetClockwiseAzimuthalSeparation(PublicRays[i].RYIB.Elevation, PublicRays[i + 1].RYIB.Elevation);
                    while ((test > 180 || test < 0.001) && i + 1 < PublicRays.Count())
                    {
                        PublicRays.RemoveAt(i + 1);
                        count++;

                        // Stops once ray i is the last one left, so the next separation is never
                        // read past the end.
                        if (i == PublicRays.Count() - 1) { break; }
                        test = AngleMath.GetClockwiseAzimuthalSeparation(PublicRays[i].RYIB.Elevation, PublicRays[i + 1].RYIB.Elevation);
                    }
                }
            }
            else if (dir == -1)
            {
                double test = 0;
                for (int i = 0; i < PublicRays.Count() - 1; i++)
                {
                    test = AngleMath.GetCounterclockwiseAzimuthalSeparation(PublicRays[i].RYIB.Elevation, PublicRays[i + 1].RYIB.Elevation);
                    while ((test > 180 || test < 0.001) && i + 1 < PublicRays.Count())
                    {
                        PublicRays.RemoveAt(i + 1);
                        count++;

                        if (i == PublicRays.Count() - 1) { break; }
                        test = AngleMath.GetCounterclockwiseAzimuthalSeparation(PublicRays[i].RYIB.Elevation, PublicRays[i + 1].RYIB.Elevation);
                    }
                }
            }
            return count;


        }
        /// <summary>
        /// Compares the first four characters with the known block IDs. An array that is null or
        /// shorter than four characters throws in the copy, and the catch turns that into false.
        /// </summary>
        public static bool isDORADE(Char[] Test)
        {
            try
            {
                char[] ident = new char[4];
                Array.ConstrainedCopy(Test, 0, ident, 0, 4);
                string str = new string(ident);
                return DORADEBlocks.Contains(str);
            }
            catch
            {

            }
            return false;
        }
        /// <summary>
        /// Reads the first four characters from offset 0 and rewinds to 0 again, so the caller can
        /// start parsing from the start of the stream. Any read failure gives false.
        /// </summary>
        public static bool isDORADE(DualBinaryReader br)
        {
            try
            {
                br.BaseStream.Position = 0;
                string block = new string(br.ReadChars(4));

                br.BaseStream.Position = 0;
                return DORADEBlocks.Contains(block);
            }
            catch
            {

            }
            return false;
        }

        private void UpdateLoadCounts(int InitialLine)
        {
        }

        /// <summary>
        /// Summary built at the end of Load from the first RADD, first PARM, SWIB, VOLD and first
        /// RYIB.
        /// </summary>
        public DORADERadarInfo RadarInfo;
        public Comment CommentBlock;
        public SuperSweepIdentification SuperSweepIdentificationBlock;
        public VolumeDescription VolumeDescriptionBlock;
        public SweepInformation SweepInformationBlock;
        public RotationAngleTable RotationAngleBlock;

        /// <summary>
        /// One entry per RADD. Load throws on a second RADD, so only index 0 is ever used. PARM,
        /// CELV and CSFD blocks attach to the last entry.
        /// </summary>
        public List<DORADESensorDescriptor> SensorDescriptors = new List<DORADESensorDescriptor>();

        public List<RadarDescription> RadarDescriptionBlocks = new List<RadarDescription>();
        public List<ParameterDescription> ParameterDescriptionBlocks = new List<ParameterDescription>();
        public List<CellVectorBlock> CellVectorBlocks = new List<CellVectorBlock>();
        public List<CellSpacingTable> CellSpacingBlocks = new List<CellSpacingTable>();
        public List<CorrectionFactor> CorrectionFactorBlocks = new List<CorrectionFactor>();
        public List<RayInformation> RayInformationBlocks = new List<RayInformation>();
        public List<PlatformGeoreference> PlatformGeoreferenceBlocks = new List<PlatformGeoreference>();
        public List<FieldData> FieldDataBlocks = new List<FieldData>();
        public List<ExtraStuff> ExtraStuffBlocks = new List<ExtraStuff>();
        public List<NullBlock> NullBlocks = new List<NullBlock>();
        /// <summary>
        /// Rays and PublicRays hold the same DORADERay objects in the same order after Load. Only
        /// PublicRays is trimmed by RemoveUnorderedElevations, while AddMoment indexes Rays.
        /// </summary>
        private List<DORADERay> Rays = new List<DORADERay>();
        public List<DORADERay> PublicRays = new List<DORADERay>();

        public List<LidarDescription> LidarDescriptionBlocks = new List<LidarDescription>();

        /// <summary>
        /// Loaded parameters keyed by name after any rename. Each RDAT is decoded with the PARM of
        /// the same name, so a field is only ingested once its PARM has been read.
        /// </summary>
        public Dictionary<string, ParameterDescription> ParameterDictionary = new Dictionary<string, ParameterDescription>();
        /// <summary>
        /// For each product, one FieldData per ray in file order. Index i lines up with
        /// RayInformationBlocks[i] when rays are built and when rays are written.
        /// </summary>
        public Dictionary<string, List<FieldData>> DataByProduct = new Dictionary<string, List<FieldData>>();

        /// <summary>
        /// Count of every block ID seen by Load, including IDs it skips.
        /// </summary>
        public Dictionary<string, int> DORADEContent = new Dictionary<string, int>();

        /// <summary>
        /// Static filter shared by all instances. When null, every parameter is loaded; otherwise
        /// only names in the list are kept. Names are compared after paramRename is applied.
        /// </summary>
        public static List<String> paramsToLoad;
        public static Dictionary<string, string> paramRename;

        public string Filename;

        /// <summary>
        /// Names that appeared in more than one PARM block. RDAT blocks with these names are
        /// skipped by length.
        /// </summary>
        private List<String> ProductExclusions = new List<string>();

        public bool Rewrite = false;
        public string RewritePath = "";
        /// <summary>
        /// Static writer used by a rewriting Load. Write uses its own local writer instead.
        /// </summary>
        public static DualBinaryWriter bw;

        /// <summary>
        /// Filled by RYIB writes and by per-ray size sums, then handed to the rotation angle table
        /// when it is written.
        /// </summary>
        public List<int> RayOffsets = new List<int>();
        public List<int> RayLengths = new List<int>();

        public DateTime Time;

        /// <summary>
        /// Source stream. Load and GetParams both rewind it to 0 before reading.
        /// </summary>
        Stream memory;

        /// <summary>
        /// Leaves the stream unset. Load and GetParams need one, so they will fail on an instance
        /// made this way.
        /// </summary>
        public DORADESweep()
        {
        }

        /// <summary>
        /// Parses the whole stream at construction. Rewrite is still false at that point, so this
        /// Load writes nothing.
        /// </summary>
        public DORADESweep(Stream memory)
        {
            this.memory = memory;
            Load();
        }

        public bool isBigEndian;
        /// <summary>
        /// Walks every block until the end of the stream, an RKTB block, or the first exception. It
        /// then builds rays and RadarInfo from whatever was read, so a stream that stops early
        /// still produces a partial sweep.
        /// </summary>
        public void Load()
        {

            memory.Position = 0;

            VariableBinaryReader DORADEData = new VariableBinaryReader(memory);
            if (Rewrite)
            {
                bw = new DualBinaryWriter(new FileStream(RewritePath, FileMode.Create));
                RayOffsets.Clear();
                RayLengths.Clear();
            }

            while (DORADEData.BaseStream.Position < DORADEData.BaseStream.Length)
            {
                string strTest = null;
                try
                {
                    // Peeks at the ID and length, then steps back 8 bytes, so each block
                    // constructor reads its own header.
                    strTest = new string(DORADEData.ReadChars(4));
                    int test = DORADEData.ReadInt32();
                    DORADEData.BaseStream.Position -= 8;
                    // A negative length means the bytes are in the other order. The reader
                    // switches to big endian for the rest of the stream, and the header is read
                    // again.
                    if (test < 0)
                    {
                        DORADEData.SetEndianness(true);
                        isBigEndian = true;
                        strTest = new string(DORADEData.ReadChars(4));
                        test = DORADEData.ReadInt32();
                        DORADEData.BaseStream.Position -= 8;
                    }
                    if (DORADEContent.ContainsKey(strTest))
                        DORADEContent[strTest]++;
                    else
                        DORADEContent.Add(strTest, 1);

                    switch (strTest)
                    {
                        case "COMM":
                            CommentBlock = new Comment(DORADEData);
                            if (Rewrite) CommentBlock.Write(bw);
                            break;
                        case "SSWB":
                            SuperSweepIdentificationBlock = new SuperSweepIdentification(DORADEData);
                            if (Rewrite) SuperSweepIdentificationBlock.Write(bw);
                            break;
                        case "VOLD":
                            VolumeDescriptionBlock = new VolumeDescription(DORADEData);
                            if (Rewrite) VolumeDescriptionBlock.Write(bw);
                            break;

                        case "RADD":
                            RadarDescription vort_rad1 = new RadarDescription(DORADEData);
                            if (Rewrite) vort_rad1.Write(bw);
                            RadarDescriptionBlocks.Add(vort_rad1);
                            SensorDescriptors.Add(new DORADESensorDescriptor());
                            // A second RADD throws here. The catch below then ends the block walk,
                            // keeping only what was read before that block.
                            if (SensorDescriptors.Count > 1) throw new Exception("Multiple sensors not supported!");
                            SensorDescriptors[SensorDescriptors.Count - 1].RADD = vort_rad1;
                            break;

                        case "PARM":
                            ParameterDescription PARM = new ParameterDescription(DORADEData);
                            // The rename is applied before the filter and before the write, so
                            // paramsToLoad and the rewritten file both use the new name.
                            if (paramRename != null && paramRename.ContainsKey(PARM.Name))
                                PARM.Name = paramRename[PARM.Name];
                            // Written before the filter, so a rewritten file keeps the PARM header
                            // of a parameter that is not loaded.
                            if (Rewrite) PARM.Write(bw);
                            if (paramsToLoad != null && !paramsToLoad.Contains(PARM.Name))
                                break;
                            if (!ParameterDictionary.ContainsKey(PARM.Name))
                            {
                                ParameterDescriptionBlocks.Add(PARM);
                                ParameterDictionary.Add(PARM.Name, PARM);
                                SensorDescriptors[SensorDescriptors.Count - 1].PARM.Add(PARM);
                            }
                            else
                            {
                                ProductExclusions.Add(PARM.Name);
                                int idx = 0;
                                for (idx = 0; idx < ParameterDescriptionBlocks.Count; idx++)
                                {
                                    if (ParameterDescriptionBlocks[idx].Name == PARM.Name) break;
                                }
                                ParameterDescriptionBlocks.RemoveAt(idx);
                                ParameterDictionary.Remove(PARM.Name);
                                for (idx = 0; idx < SensorDescriptors[SensorDescriptors.Count - 1].PARM.Count; idx++)
                                {
                                    if (SensorDescriptors[SensorDescriptors.Count - 1].PARM[idx].Name == PARM.Name) break;
                                }
                                SensorDescriptors[SensorDescriptors.Count - 1].PARM.RemoveAt(idx);
                            }
                            break;

                        case "CELV":
                            CellVectorBlock CELV = new CellVectorBlock(DORADEData);
                            if (Rewrite) CELV.Write(bw);
                            CellVectorBlocks.Add(CELV);
                            SensorDescriptors[SensorDescriptors.Count - 1].CELV = CELV;
                            break;

                        case "CSFD":
                            CellSpacingTable cellspacingtable = new CellSpacingTable(DORADEData);
                            if (Rewrite) cellspacingtable.Write(bw);
                            CellSpacingBlocks.Add(cellspacingtable);
                            SensorDescriptors[SensorDescriptors.Count - 1].CSFD = cellspacingtable;
                            break;

                        case "CFAC":
                            CorrectionFactor cf = new CorrectionFactor(DORADEData);
                            if (Rewrite) cf.Write(bw);
                            CorrectionFactorBlocks.Add(cf);
                            break;

                        case "SWIB":
                            SweepInformation swib = new SweepInformation(DORADEData);
                            SweepInformationBlock = swib;
                            //This structure is read at a scan level
                            if (Rewrite) swib.Write(bw);
                            break;

                        case "RYIB":
                            RayInformation ryib = new RayInformation(DORADEData);
                            RayInformationBlocks.Add(ryib);
                            if (Rewrite)
                            {
                                int roffset;
                                // Records where the RYIB landed in the new file. RKTB needs this
                                // offset to index the ray.
                                ryib.Write(bw, out roffset);
                                RayOffsets.Add(roffset);
                            }
                            break;

                        case "ASIB":
                            PlatformGeoreference ASIB = new PlatformGeoreference(DORADEData);
                            if (Rewrite) ASIB.Write(bw);
                            PlatformGeoreferenceBlocks.Add(ASIB);
                            break;

                        case "RDAT":
                            FieldData RDAT = new FieldData(DORADEData);
                            if (paramRename != null && paramRename.ContainsKey(RDAT.Name))
                                RDAT.Name = paramRename[RDAT.Name];
                            if (ProductExclusions.Contains(RDAT.Name))
                            {
                                //Exclusions are by length not value
                                DORADEData.BaseStream.Position -= 16;
                                DORADEData.BaseStream.Position += test;
                            }
                            else if (paramsToLoad == null || paramsToLoad.Contains(RDAT.Name))
                            {
                                // Throws if no PARM with this name was loaded. The catch then ends
                                // the walk. Compression comes from the first RADD.
                                RDAT.IngestData(DORADEData, ParameterDictionary[RDAT.Name], RadarDescriptionBlocks[0].DataCompression, ParameterDictionary[RDAT.Name].BadData);
                                FieldDataBlocks.Add(RDAT);
                                if (!DataByProduct.ContainsKey(RDAT.Name))
                                    DataByProduct.Add(RDAT.Name, new List<FieldData>());
                                DataByProduct[RDAT.Name].Add(RDAT);

                                if (Rewrite) RDAT.Write(bw);
                            }
                            else
                            {
                                //Not loading
                                //Offsetting exclusions
                                DORADEData.BaseStream.Position -= 16;
                                DORADEData.BaseStream.Position += test;
                            }
                            break;

                        case "NULL":
                            NullBlock NULL = new NullBlock(DORADEData);
                            if (Rewrite) NULL.Write(bw);
                            NullBlocks.Add(NULL);
                            break;

                        case "RKTB":
                            RotationAngleBlock = new RotationAngleTable(DORADEData);
                            break;

                        case "LIDR":
                            LidarDescriptionBlocks.Add(new LidarDescription(DORADEData));
                            break;

                        default:
                            // Block types with no handler are skipped using their header length.
                            DORADEData.BaseStream.Position += test;
                            break;
                    }
                    // The rotation angle table ends the walk, so no block after it is read.
                    if (RotationAngleBlock != null) break;
                }
                catch (Exception e)
                {
                    // Logs the error, plus the block ID and stream position when a header was
                    // read, and then leaves the loop rather than rethrowing.
                    Program.Print(Color.Red, "DORADE", e.Message);
                    Program.Print(Color.Red, "DORADE", e.StackTrace);
                    if (strTest != null)
                    {
                        Program.Print(Color.Red, "DORADE", "Block: " + strTest);
                        Program.Print(Color.Red, "DORADE", "Last Position: 0x" + DORADEData.BaseStream.Position.ToString("X"));
                    }
                    break;
                }
            }

            if (Rewrite)
            {
                // One ray's size is its RYIB, its ASIB and that ray's RDAT for each product. Each
                // of these lists must have an entry at i.
                for (int i = 0; i < RayInformationBlocks.Count(); i++)
                {
                    int RayLength = 0;
                    RayLength += RayInformationBlocks[i].Length;
                    RayLength += PlatformGeoreferenceBlocks[i].Length;
                    foreach (String product in DataByProduct.Keys)
                    {
                        RayLength += DataByProduct[product][i].Length;
                    }
                    RayLengths.Add(RayLength);
                }

                // The rotation table goes at the end of the file. Then the key-table fields and
                // the file size are overwritten in place at their static offsets.
                bw.BaseStream.Position = bw.BaseStream.Length;
                RotationAngleBlock.Write(bw, RayOffsets, RayLengths);

                bw.BaseStream.Position = SSWBKeyTableLocation;
                bw.Write(RKTBLocation);
                bw.Write(RKTBSize);
                bw.Write(RKTBTypes);
                bw.BaseStream.Position = FileSizePos;
                bw.Write(FileSize);
                bw.Close();
            }

            // Date comes from VOLD and time of day from the first RYIB. With no RYIB blocks,
            // indexing here throws.
            DateTime StartTime = new DateTime(VolumeDescriptionBlock.Year, VolumeDescriptionBlock.Month, VolumeDescriptionBlock.Day,
                RayInformationBlocks[0].Hour, RayInformationBlocks[0].Minute, RayInformationBlocks[0].Second);
            // Within this fixed time window, four field names are mapped to new names. The mapping
            // is applied to FieldDataBlocks, DataByProduct, ParameterDictionary and the PARM
            // itself, so all four stay keyed the same way.
            if (StartTime > new DateTime(2011, 5, 23) && StartTime < new DateTime(2011, 5, 25))
            {
                Dictionary<string, string> remaps = new Dictionary<string, string>();
                remaps.Add("DZH2", "DBZHC");
                remaps.Add("RHO2", "RHOHV");
                remaps.Add("DR2", "ZDR");
                remaps.Add("VEL2", "VEL");
                foreach (ParameterDescription PARM in ParameterDescriptionBlocks)
                {
                    if (remaps.Keys.Contains(PARM.Name))
                    {
                        FieldDataBlocks.ForEach(x => { if (x.Name == PARM.Name) x.Name = remaps[x.Name]; });
                        List<FieldData> RDAT = DataByProduct[PARM.Name];
                        DataByProduct.Remove(PARM.Name);
                        ParameterDictionary.Remove(PARM.Name);
                        PARM.Name = remaps[PARM.Name];
                        ParameterDictionary.Add(PARM.Name, PARM);
                        DataByProduct.Add(PARM.Name, RDAT);
                    }
                }
                // Each ZDR gate that is not missing becomes 2 minus its value: 0.5 becomes 1.5 and
                // -1 becomes 3. Negative infinity and NaN stay as they are.
                foreach (FieldData ZDR in FieldDataBlocks.Where(x => x.Name == "ZDR"))
                {
                    for (int dat = 0; dat < ZDR.Data.Length; dat++)
                    {
                        if (!float.IsNegativeInfinity(ZDR.Data[dat]) &&
                        !float.IsNaN(ZDR.Data[dat]))
                            ZDR.Data[dat] = (-1 * ZDR.Data[dat]) + 2f;
                    }
                }
            }

            bool ref_test = ParameterDescriptionBlocks.Select(x => x.Name).Contains("reflecti");

            // One ray per RYIB. A product or ASIB is attached only when its list is long enough,
            // so a short list leaves later rays without it rather than throwing.
            for (int i = 0; i < RayInformationBlocks.Count; i++)
            {
                DORADERay ray = new DORADERay();
                ray.SourceIdx = i;
                if (i < RayInformationBlocks.Count)
                    ray.RYIB = RayInformationBlocks[i];
                foreach (String str in DataByProduct.Keys)
                {
                    if (i < DataByProduct[str].Count)
                        ray.Products.Add(str, DataByProduct[str][i]);
                }
                if (i < PlatformGeoreferenceBlocks.Count)
                    ray.ASIB = PlatformGeoreferenceBlocks[i];
                Rays.Add(ray);
                PublicRays.Add(ray);

            }

            // This check comes after the rays are built, so a sweep with no loaded parameter fails
            // here even if the earlier steps succeeded.
            if (ParameterDictionary.Count == 0)
                throw new Exception("No parameters found.");

            RadarInfo = new DORADERadarInfo();
            RadarInfo.Name = SensorDescriptors[0].RADD.RadarName;
            RadarInfo.Latitude = (double)RadarDescriptionBlocks[0].Latitude;
            RadarInfo.Longitude = (double)RadarDescriptionBlocks[0].Longitude;
            // A RADD latitude outside -90 to 90 is replaced by the first ray's ASIB position when
            // there is one. The truck override below takes precedence over both.
            if ((RadarInfo.Latitude > 90 || RadarInfo.Latitude < -90) && Rays[0].ASIB != null)
            {
                RadarInfo.Latitude = Rays[0].ASIB.Latitude;
                RadarInfo.Longitude = Rays[0].ASIB.Longitude;
            }
            if (truckLatitude > -999 && truckLongitude > -999)
            {
                RadarInfo.Latitude = truckLatitude;
                RadarInfo.Longitude = truckLongitude;
            }
            // Altitude is scaled by 1000, frequency by 1e9 and the interpulse periods by 0.001.
            // For example, a frequency of 9.4 gives 9.4e9.
            RadarInfo.AltitudeMSL = ((double)RadarDescriptionBlocks[0].Altitude) * 1000;
            RadarInfo.AntennaHeading = 0;
            RadarInfo.AntennaSpeed = 0;
            RadarInfo.BeamWidth = SensorDescriptors[0].RADD.HorizintalBeamWidth;
            RadarInfo.Frequency = ((double)(1000000000)) * SensorDescriptors[0].RADD.Frequencies[0];
            RadarInfo.PRT1 = .001 * SensorDescriptors[0].RADD.InterpulsePeriods[0];
            RadarInfo.PRT2 = .001 * SensorDescriptors[0].RADD.InterpulsePeriods[1];
            RadarInfo.NyquistVelocity = SensorDescriptors[0].RADD.NyquistVelocity;
            RadarInfo.FixedAngle = SweepInformationBlock.FixedAngle;
            // Pulse width and hit count come from the first PARM only.
            RadarInfo.PulseWidth = ParameterDescriptionBlocks[0].PulseWidth;
            RadarInfo.NumHits = ParameterDescriptionBlocks[0].Samples;

            RadarInfo.StartTime = StartTime;
            // Stop time uses the VOLD clock fields, while start time uses the first RYIB.
            RadarInfo.StopTime = new DateTime(VolumeDescriptionBlock.Year, VolumeDescriptionBlock.Month, VolumeDescriptionBlock.Day,
                VolumeDescriptionBlock.Hour, VolumeDescriptionBlock.Minute, VolumeDescriptionBlock.Second);

            RadarInfo.VolNum = VolumeDescriptionBlock.VolumeNumber;
            RadarInfo.SwpNum = SweepInformationBlock.SweepNumber;

            Time = RadarInfo.StartTime;

            // Scan type 0 covers PPI and surveillance, 1 is RHI, and -1 is any other mode.
            if (SensorDescriptors[0].RADD.ScanMode == DORADEScanMode.PPI || SensorDescriptors[0].RADD.ScanMode == DORADEScanMode.Surveillance)
                RadarInfo.ScanType = 0;
            else if (SensorDescriptors[0].RADD.ScanMode == DORADEScanMode.RHI)
                RadarInfo.ScanType = 1;
            else
                RadarInfo.ScanType = -1;

            if (ParameterDictionary.ContainsKey("VE-mobil"))
                RadarInfo.Deploy = 0;
            else
                RadarInfo.Deploy = 1;

        }

        /// <summary>
        /// Returns the byte offset of the first block with the given ID, or -1 when the ID is
        /// unknown or not found. In both cases the stream is left at position 0.
        /// </summary>
        public static long SeekBlock(String Block, DataFile df)
        {
            if(!DORADEBlocks.Contains(Block))
            {
                return -1;
            }

            VariableBinaryReader DORADEData = new VariableBinaryReader(df.DecompressedStream);

            string blockbuf = new string(DORADEData.ReadChars(4));
            int sizebuf = DORADEData.ReadInt32();
            DORADEData.BaseStream.Position -= 8;

            // Byte order is decided from the first block's length only, and the same rule is
            // applied to every block after it.
            if (sizebuf < 0)
            {
                DORADEData.SetEndianness(true);
                blockbuf = new string(DORADEData.ReadChars(4));
                sizebuf = DORADEData.ReadInt32();
                DORADEData.BaseStream.Position -= 8;
            }

            // If the first block already matches, the loop does not run. Otherwise each header is
            // read, and the reader skips ahead by its length until a match is found or the stream
            // ends.
            while (blockbuf.Equals(Block) == false && DORADEData.BaseStream.Position < DORADEData.BaseStream.Length)
            {
                blockbuf = new string(DORADEData.ReadChars(4));
                sizebuf = DORADEData.ReadInt32();
                DORADEData.BaseStream.Position -= 8;
                if (!blockbuf.Equals(Block))
                    DORADEData.BaseStream.Position += sizebuf;
            }
            if (DORADEData.BaseStream.Position < DORADEData.BaseStream.Length)
            {
                long offset = DORADEData.BaseStream.Position;
                DORADEData.BaseStream.Position = 0;
                return offset;
            }
            DORADEData.BaseStream.Position = 0;
            return -1;
        }

        /// <summary>
        /// Returns the offsets of every block with the given ID, in stream order. The list is empty
        /// when the ID is unknown or absent, and the stream is left at position 0.
        /// </summary>
        public static List<long> SeekAllBlocks(String Block, DataFile df)
        {
            List<long> blockLocs = new List<long>();

            if (!DORADEBlocks.Contains(Block))
            {
                return new List<long>();
            }

            VariableBinaryReader DORADEData = new VariableBinaryReader(df.DecompressedStream);

           string blockbuf = new string(DORADEData.ReadChars(4));
            int sizebuf = DORADEData.ReadInt32();
            DORADEData.BaseStream.Position -= 8;
            if(sizebuf < 0)
            {
                DORADEData.SetEndianness(true);
                blockbuf = new string(DORADEData.ReadChars(4));
                sizebuf = DORADEData.ReadInt32();
                DORADEData.BaseStream.Position -= 8;
            }

            // The first header is read again here because the endianness check rewound to it. A
            // block at offset 0 is therefore counted.
            while (DORADEData.BaseStream.Position < DORADEData.BaseStream.Length)
            {
                blockbuf = new string(DORADEData.ReadChars(4));
                sizebuf = DORADEData.ReadInt32();
                DORADEData.BaseStream.Position -= 8;
                if (blockbuf.Equals(Block))
                    blockLocs.Add(DORADEData.BaseStream.Position);

                DORADEData.BaseStream.Position += sizebuf;
            }
            DORADEData.BaseStream.Position = 0;
            return blockLocs;
        }

        /// <summary>
        /// Reads the first block's length from the stream's current position and restores that
        /// position. A positive length means little endian; zero or negative counts as big endian.
        /// </summary>
        public static Boolean BigEndian(DataFile df)
        {
            VariableBinaryReader DORADEData = new VariableBinaryReader(df.DecompressedStream);

            string blockbuf = new string(DORADEData.ReadChars(4));
            int sizebuf = DORADEData.ReadInt32();
            DORADEData.BaseStream.Position -= 8;

           if(sizebuf > 0)
            return false;
            return true;

        }

        /// <summary>
        /// Adds the correction to every RYIB azimuth and bounds the result with
        /// AngleMath.BoundAngle. Rays share these RYIB objects, so they see the change.
        /// </summary>
        public void CorrectHeading(Double Correction)
        {
            foreach (RayInformation ry in RayInformationBlocks)
            {
                ry.Azimuth += (float)Correction;
                ry.Azimuth = (float)AngleMath.BoundAngle(ry.Azimuth);
            }
        }

        /// <summary>
        /// Updates both the first RADD, which is what Write outputs, and RadarInfo, which is what
        /// readers of the sweep use.
        /// </summary>
        public void SetLocation(Double Latitude, Double Longitude)
        {
            RadarDescriptionBlocks[0].Latitude = (float)Latitude;
            RadarDescriptionBlocks[0].Longitude = (float)Longitude;
            RadarInfo.Latitude = Latitude;
            RadarInfo.Longitude = Longitude;
        }

        /// <summary>
        /// Adds an empty moment whose metadata is copied from the first key in ParameterDictionary,
        /// with a new name, scale, bias, Nyquist velocity and units. Each ray gets one array of the
        /// same length as that parameter's data for the ray, with every gate set to negative
        /// infinity.
        /// </summary>
        public void AddMoment(String ID, float scale, float bias, float nyquist, String units)
        {
            String ExampleParams = ParameterDictionary.Keys.ElementAt(0);
            ParameterDescription PARM = new ParameterDescription();
            PARM.BadData = ParameterDictionary[ExampleParams].BadData;
            PARM.CellCount = ParameterDictionary[ExampleParams].CellCount;
            PARM.ConfigurationName = ParameterDictionary[ExampleParams].ConfigurationName;
            PARM.ConfigurationNumber = ParameterDictionary[ExampleParams].ConfigurationNumber;
            PARM.CriteriaNames = ParameterDictionary[ExampleParams].CriteriaNames;
            PARM.DataFormat = ParameterDictionary[ExampleParams].DataFormat;
            PARM.Description = ParameterDictionary[ExampleParams].Description;
            PARM.ExtensionNumber = ParameterDictionary[ExampleParams].ExtensionNumber;
            PARM.ID = ParameterDictionary[ExampleParams].ID;
            PARM.IntendedLength = ParameterDictionary[ExampleParams].IntendedLength;
            PARM.InterpulseTime = ParameterDictionary[ExampleParams].InterpulseTime;
            PARM.Length = ParameterDictionary[ExampleParams].Length;
            PARM.MetersBetweenCells = ParameterDictionary[ExampleParams].MetersBetweenCells;
            PARM.MetersToFirstCell = ParameterDictionary[ExampleParams].MetersToFirstCell;
            PARM.MKSConversion = ParameterDictionary[ExampleParams].MKSConversion;
            PARM.Name = ID;
            PARM.NumCriteria = ParameterDictionary[ExampleParams].NumCriteria;
            PARM.NumQNames = ParameterDictionary[ExampleParams].NumQNames;
            PARM.NyquistVelocity = nyquist;
            PARM.OffsetToData = ParameterDictionary[ExampleParams].OffsetToData;
            PARM.ParameterBias = bias;
            PARM.ParameterScale = scale;
            PARM.Polarization = ParameterDictionary[ExampleParams].Polarization;
            PARM.PulseWidth = ParameterDictionary[ExampleParams].PulseWidth;
            PARM.QDataNames = ParameterDictionary[ExampleParams].QDataNames;
            PARM.ReceiverBandwidth = ParameterDictionary[ExampleParams].ReceiverBandwidth;
            PARM.Samples = ParameterDictionary[ExampleParams].Samples;
            PARM.ThresholdField = "";
            PARM.ThresholdValue = 0;
            PARM.TransmittedFrequency = ParameterDictionary[ExampleParams].TransmittedFrequency;
            PARM.Units = units;
            // Throws if the ID already exists. The new PARM goes only into the dictionary and
            // DataByProduct, not ParameterDescriptionBlocks or ray Products, and Write picks it up
            // from those two.
            ParameterDictionary.Add(ID, PARM);

            List<FieldData> RDAT = new List<FieldData>();

            for (int i = 0; i < RayInformationBlocks.Count(); i++)
            {
                FieldData NewRDAT = new FieldData();
                NewRDAT.ID = "RDAT";
                NewRDAT.Name = ID;
                NewRDAT.Data = new float[Rays[i].Products[ExampleParams].Data.Length];
                NewRDAT.parm = PARM;
                NewRDAT.DataFormat = PARM.DataFormat;
                for (int gate = 0; gate < NewRDAT.Data.Length; gate++)
                {
                    NewRDAT.Data[gate] = float.NegativeInfinity;
                }
                RDAT.Add(NewRDAT);
            }
            DataByProduct.Add(ID, new List<FieldData>());
            DataByProduct[ID] = RDAT;
        }
        /// <summary>
        /// Same as the overload above, except the metadata comes from the given prototype and every
        /// ray gets exactly the given number of gates. No loaded parameter is needed.
        /// </summary>
        public void AddMoment(String ID, float scale, float bias, float nyquist, String units, ParameterDescription prototype, int gates)
        {
            ParameterDescription PARM = new ParameterDescription();
            PARM.BadData = prototype.BadData;
            PARM.CellCount = prototype.CellCount;
            PARM.ConfigurationName = prototype.ConfigurationName;
            PARM.ConfigurationNumber = prototype.ConfigurationNumber;
            PARM.CriteriaNames = prototype.CriteriaNames;
            PARM.DataFormat = prototype.DataFormat;
            PARM.Description = prototype.Description;
            PARM.ExtensionNumber = prototype.ExtensionNumber;
            PARM.ID = prototype.ID;
            PARM.IntendedLength = prototype.IntendedLength;
            PARM.InterpulseTime = prototype.InterpulseTime;
            PARM.Length = prototype.Length;
            PARM.MetersBetweenCells = prototype.MetersBetweenCells;
            PARM.MetersToFirstCell = prototype.MetersToFirstCell;
            PARM.MKSConversion = prototype.MKSConversion;
            PARM.Name = ID;
            PARM.NumCriteria = prototype.NumCriteria;
            PARM.NumQNames = prototype.NumQNames;
            PARM.NyquistVelocity = nyquist;
            PARM.OffsetToData = prototype.OffsetToData;
            PARM.ParameterBias = bias;
            PARM.ParameterScale = scale;
            PARM.Polarization = prototype.Polarization;
            PARM.PulseWidth = prototype.PulseWidth;
            PARM.QDataNames = prototype.QDataNames;
            PARM.ReceiverBandwidth = prototype.ReceiverBandwidth;
            PARM.Samples = prototype.Samples;
            PARM.ThresholdField = "";
            PARM.ThresholdValue = 0;
            PARM.TransmittedFrequency = prototype.TransmittedFrequency;
            PARM.Units = units;
            ParameterDictionary.Add(ID, PARM);

            List<FieldData> RDAT = new List<FieldData>();

            for (int i = 0; i < RayInformationBlocks.Count(); i++)
            {
                FieldData NewRDAT = new FieldData();
                NewRDAT.ID = "RDAT";
                NewRDAT.Name = ID;
                NewRDAT.Data = new float[gates];
                NewRDAT.parm = PARM;
                NewRDAT.DataFormat = PARM.DataFormat;
                for (int gate = 0; gate < NewRDAT.Data.Length; gate++)
                {
                    NewRDAT.Data[gate] = float.NegativeInfinity;
                }
                RDAT.Add(NewRDAT);
            }
            DataByProduct.Add(ID, new List<FieldData>());
            DataByProduct[ID] = RDAT;
        }

        /// <summary>
        /// Writes the blocks in this order: SSWB, VOLD, first RADD, every PARM, first CELV, first
        /// CFAC, SWIB, each ray's RYIB, ASIB and RDATs, first NULL, then RKTB. It needs at least
        /// one CELV, CFAC and NULL, plus an ASIB and an RDAT per product for each RYIB.
        /// </summary>
        public void Write(string path, bool isBigEndian)
        {
            DualBinaryWriter bw = new DualBinaryWriter(new FileStream(path, FileMode.Create));

            SuperSweepIdentificationBlock.Write(bw);
            VolumeDescriptionBlock.Write(bw);
            RadarDescriptionBlocks[0].Write(bw);
            foreach (String str in ParameterDictionary.Keys)
            {
                ParameterDictionary[str].Write(bw);
            }
            CellVectorBlocks[0].Write(bw);
            CorrectionFactorBlocks[0].Write(bw);

            SweepInformationBlock.Write(bw);

            RayLengths.Clear();
            RayOffsets.Clear();


            // The offset of each RYIB and the summed size of the ray are kept for the rotation
            // table written after the rays.
            for (int i = 0; i < RayInformationBlocks.Count(); i++)
            {
                int RayLength = 0;
                int offset;
                RayInformationBlocks[i].Write(bw, out offset);
                RayOffsets.Add(offset);
                RayLength += RayInformationBlocks[i].Length;
                PlatformGeoreferenceBlocks[i].Write(bw);
                RayLength += PlatformGeoreferenceBlocks[i].Length;
                foreach (String product in DataByProduct.Keys)
                {
                    DataByProduct[product][i].Write(bw);
                    RayLength += DataByProduct[product][i].Length;
                }
                RayLengths.Add(RayLength);
            }

            NullBlocks[0].Write(bw);

            // After RKTB is appended, the writer goes back to the static offsets and overwrites
            // the key table entries and the file size.
            bw.BaseStream.Position = bw.BaseStream.Length;
            RotationAngleBlock.Write(bw, RayOffsets, RayLengths);

            //Write block values
            bw.BaseStream.Position = SSWBKeyTableLocation;
            bw.Write(RKTBLocation);
            bw.Write(RKTBSize);
            bw.Write(RKTBTypes);

            //Write filesize
            bw.BaseStream.Position = FileSizePos;
            bw.Write(FileSize);

            bw.Close();
        }

        /// <summary>
        /// Lists PARM names in the file's header blocks without loading data. It stops at the first
        /// RYIB, at a zero length, or near the end of the stream. Names are returned as stored,
        /// without paramRename.
        /// </summary>
        public List<String> GetParams()
        {
            memory.Position = 0;

            VariableBinaryReader DORADEData = new VariableBinaryReader(memory);

            List<String> Params = new List<string>();

            while (DORADEData.BaseStream.Position <= DORADEData.BaseStream.Length - 8)
            {
                String strTest = new string(DORADEData.ReadChars(4));
                int test = DORADEData.ReadInt32();

                if (test == 0) break;

                // A negative length flips the reader's byte order, and the length is read again.
                // The flip persists for the blocks that follow.
                if (test < 0)
                {
                    DORADEData.BaseStream.Position -= 4;
                    DORADEData.isBigEndian = !DORADEData.isBigEndian;
                    test = DORADEData.ReadInt32();
                }

                DORADEData.BaseStream.Position -= 8;

                if (strTest == "PARM")
                {
                    ParameterDescription PARM = new ParameterDescription(DORADEData);
                    Params.Add(PARM.Name);
                }
                else
                {
                    if (strTest == "RYIB") break;

                    // After skipping a block by its length, it resyncs by reading four characters
                    // and stepping back three, so the search moves one byte at a time until a
                    // known ID is found. It then rewinds to the start of that ID.
                    DORADEData.BaseStream.Position += test;
                    String ID = new String(DORADEData.ReadChars(4));
                    while (!DORADEBlocks.Contains(ID) && DORADEData.BaseStream.Position < DORADEData.BaseStream.Length - 4)
                    {
                        DORADEData.BaseStream.Position -= 3;
                        ID = new String(DORADEData.ReadChars(4));
                    }
                    DORADEData.BaseStream.Position -= 4;
                }
            }
            return Params;
        }

        /// <summary>
        /// CELV gives an explicit distance for each gate. Otherwise CSFD gives the first distance
        /// plus the first spacing times the gate number; for example, 150 + 75 × 4 = 450. It
        /// returns -1 when neither block exists.
        /// </summary>
        public double GetGateRange(int gate)
        {
            if (SensorDescriptors[0].CELV != null)
            {
                return SensorDescriptors[0].CELV.CellDistances[gate];
            }
            else if (SensorDescriptors[0].CSFD != null)
            {
                return SensorDescriptors[0].CSFD.DistanceToFirst + SensorDescriptors[0].CSFD.CellSpacings[0] * gate;
            }
            return -1;
        }

        public double GetGateStart()
        {
            if (SensorDescriptors[0].CELV != null)
            {
                return SensorDescriptors[0].CELV.CellDistances[0];
            }
            else if (SensorDescriptors[0].CSFD != null)
            {
                return SensorDescriptors[0].CSFD.DistanceToFirst;
            }
            return -1;
        }

        /// <summary>
        /// Shifts every CELV distance, or only the CSFD start when there is no CELV, so
        /// GetGateRange and GetGateStart move by the same amount.
        /// </summary>
        public void CorrectGateStart(double Correction)
        {
            if (SensorDescriptors[0].CELV != null)
            {
                for (int n = 0; n < SensorDescriptors[0].CELV.CellDistances.Length; n++)
                {
                    SensorDescriptors[0].CELV.CellDistances[n] += (float)Correction;
                }
            }
            else if (SensorDescriptors[0].CSFD != null)
            {
                SensorDescriptors[0].CSFD.DistanceToFirst += (float)Correction;
            }
        }

        /// <summary>
        /// With CELV, the size is the gap between the first two cells, so at least two cells are
        /// needed. With CSFD, it is the first spacing.
        /// </summary>
        public double GetGateSize()
        {
            if (SensorDescriptors[0].CELV != null)
            {
                return SensorDescriptors[0].CELV.CellDistances[1] - SensorDescriptors[0].CELV.CellDistances[0];
            }
            else if (SensorDescriptors[0].CSFD != null)
            {
                return SensorDescriptors[0].CSFD.CellSpacings[0];
            }
            return -1;
        }

        public const float FLOAT_TOLERANCE = 1e-5f;

        public const float RTD = 180.0f / (float)Math.PI;
        public const float DTR = (float)Math.PI / 180.0f;

        /// <summary>
        /// Returns the elevation after the beam-filling correction, in degrees, or negative
        /// infinity when the beam width is not positive. b is 2·√ln2 divided by the beam width in
        /// radians, and the correction 1/(√π·b·e^(b²θ²)·E) is added to θ. Here E is erf(|bθ|) when
        /// θ is at or below 0 or at or above π (θ above π is first moved down by 2π), and 2 minus
        /// that value between the two.
        /// </summary>
        public float calc_elevcorr(float elev)
        {
            float b = 0;
            float theta = 0;
            double elevp = double.NegativeInfinity;

            if (RadarInfo.BeamWidth <= 0)
            {
                return float.NegativeInfinity;
            }

            theta = DORADESweep.DTR * elev;

            b = (float)Math.Abs((2.0f * Math.Sqrt(Math.Log(2.0f))) / (DORADESweep.DTR * RadarInfo.BeamWidth));

            if (theta <= 0 || theta >= Math.PI)
            {
                if (theta >= Math.PI)
                    theta -= (float)(2 * Math.PI);

                elevp = DORADESweep.RTD * (theta +
                                          1.0 / (Math.Sqrt(Math.PI) * b * Math.Exp(b * b * theta * theta) *
                                          DORADESweep.erf((float)Math.Abs(b * theta))));
            }
            else
            {
                elevp = DORADESweep.RTD * (theta +
                                          1.0 / (Math.Sqrt(Math.PI) * b * Math.Exp(b * b * theta * theta) *
                                              (2 - DORADESweep.erf((float)Math.Abs(b * theta)))));
            }

            return (float)elevp;
        }
        /// <summary>
        /// Returns 1 at zero and falls toward 0 as x grows, giving 2 minus that for negative x. In
        /// other words, it approximates the complementary error function of x with a polynomial in
        /// t = 1/(1 + z/2).
        /// </summary>
        private static double erf(double x)
        {
            double result = 1;

            double z = Math.Abs(x);
            if (z <= 0) return result;

            double t = 1.0 / (1.0 + 0.5 * z);
            result = t * Math.Exp(-z * z
                               + -1.26551223
                               + t * (1.00002368
                               + t * (0.37409196
                               + t * (0.09678418
                               + t * (-0.18628806
                               + t * (0.27886807
                               + t * (-1.13520398
                               + t * (1.48851587
                               + t * (-0.82215223
                               + t * (0.17087277))))))))));

            if (x < 0)
                result = 2 - result;
            return result;
        }

        /// <summary>
        /// Sample standard deviation, dividing by n−1. For {2, 4}, the average is 3, the sum of
        /// squares is 2, and the result is √2 ≈ 1.414. An empty input returns 0; a single value
        /// gives 0/0, which is NaN. The input is enumerated several times.
        /// </summary>
        public static double CalculateStdDev(IEnumerable<double> values)
        {
            double ret = 0;
            if (values.Count() > 0)
            {
                //Compute the Average      
                double avg = values.Average();
                //Perform the Sum of (value-avg)_2_2      
                double sum = values.Sum(d => Math.Pow(d - avg, 2));
                //Put it all together      
                ret = Math.Sqrt((sum) / (values.Count() - 1));
            }
            return ret;
        }



    }
}
