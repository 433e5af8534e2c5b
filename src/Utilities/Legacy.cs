/*
 * Writes radar sweeps out as binary Message 31 files: a 24-byte volume header, then one record per
 * ray. Each record holds a 12-byte zero lead-in, a 16-byte message header and a 32-byte data
 * header with a table of block offsets, followed by volume, elevation, radial and data-moment
 * blocks. ExportToMsg31_RadarScope picks a reflectivity and a velocity product for each sweep and
 * calls ExportToMsg31_Radarscope once per pick, so each sweep and product gets its own file, built
 * in memory and then copied to disk. ExportToMsg31 writes a whole volume with reflectivity,
 * velocity and spectral width into one file, writing to it directly. Both writers first put zero
 * placeholders where offsets and sizes go and then append the block being described. They then
 * seek back to write the real value and return to the end of the stream, so everything between
 * those back-fills must be appended in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using GURU2.Data;

using GURU.Core.Threading;
using GURU.Core.IO;

namespace GURU2.Utilities
{
    /// <summary>
    /// Static export helpers only; the class keeps no state, so calls share nothing but the folders
    /// they write to.
    /// </summary>
    public class Legacy
    {
        /// <summary>
        /// For each sweep, the first name in each list that the sweep's Products contains is the
        /// one exported. A sweep with both "DBZ" and "REF" therefore exports "DBZ" as REF. A sweep
        /// lacking one kind skips only that kind, and a sweep with both kinds yields two separate
        /// files.
        /// </summary>
        public static void ExportToMsg31_RadarScope(RadarVolume rv)
        {
            string[] RefProductNames = { "DZ", "DBZ", "DCZ", "DBZHC", "REF", "TH", "CZ" };
            string[] VelProductNames = { "VE-climo", "VEL", "VE", "VR", "VRAD" };

            for (int j = 0; j < rv.Sweeps.Count; j++)
            {
                Sweep rps = rv.Sweeps[j];
                string OutRefProductName = null;
                string OutVelProductName = null;

                // The break on the first match gives earlier list entries priority over later
                // ones.
                foreach (string s in RefProductNames)
                    if (rps.Products.Contains(s))
                    {
                        OutRefProductName = s;
                        break;
                    }

                foreach (string s in VelProductNames)
                    if (rps.Products.Contains(s))
                    {
                        OutVelProductName = s;
                        break;
                    }

                if (OutRefProductName != null)
                {
                    // The output code "REF" or "VEL" becomes both the filename suffix and, with a
                    // "D" in front, the data block name.
                    ExportToMsg31_Radarscope(rps as GeoreferencedPPI, OutRefProductName, "REF");
                }

                if (OutVelProductName != null)
                {
                    ExportToMsg31_Radarscope(rps as GeoreferencedPPI, OutVelProductName, "VEL");
                }
            }
        }

        /// <summary>
        /// Builds one file holding every ray of a single sweep for one product. ProductIn selects
        /// the source data by its position in gppi.Products. ProductOut is written raw after "D" as
        /// the block name, so that name is four characters only when ProductOut has three.
        /// </summary>
        public static void ExportToMsg31_Radarscope(GeoreferencedPPI gppi, string ProductIn,
          string ProductOut)
        {
            // Forces the ID to exactly four characters, which the volume header and every data
            // header rely on: "ABCDE" becomes "ABCD", "AB" becomes "AB__", and a four-character
            // name passes through PadRight unchanged.
            string RadarIDo = gppi.RadarInfo.Name.Length > 4 ? gppi.RadarInfo.Name.Substring(0, 4) :
              gppi.RadarInfo.Name.PadRight(4, '_');
            // The folder and filename are joined by plain concatenation, so the folder value has
            // to end with a path separator.
            string LDMDataFolder = ApplicationData.Folders["Exports"];
            // The name is the ID, the sweep start time as yyyyMMdd_HHmmss, "_V06_", the product
            // code and ".msg31". FileMode.Create below replaces an earlier export of the same
            // sweep and product.
            string filename = RadarIDo + "_" + gppi.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_V06_" +
              ProductOut + ".msg31";

            // The position in the product list is also the index into each ray's UnambiguousRange,
            // NyquistVelocity and Moments arrays, so those arrays follow the same order as
            // Products.
            int ProdIndex = gppi.Products.IndexOf(ProductIn);

            // The whole file is buffered in memory because the offset back-fills seek backwards;
            // the buffer reaches disk only after the last ray.
            MemoryStream ms = new MemoryStream();
            DualBinaryWriter msm31_writer = new DualBinaryWriter(ms);

            #region Header
            // MSG 31 Header
            int CompressedSize = 1; //Ignored, appends are allowed.
            DateTime refTime = gppi.GetStartTime();
            // Whole days since 1970-01-01, floored. With the +1 added when written, 1970-01-01
            // itself is day 1.
            int Date = (int)Math.Floor(refTime.Subtract(new DateTime(1970, 1, 1)).TotalDays);
            // Milliseconds since midnight of the start time, e.g. 12:30:15.250 gives 43200000 +
            // 1800000 + 15000 + 250 = 45015250.
            int Time = refTime.Hour * 3600000 + refTime.Minute * 60000 + refTime.Second * 1000 +
               refTime.Millisecond;
            Radar rinfo = gppi.RadarInfo;

            // Nine tag characters plus the three-digit "001" built from CompressedSize make a
            // 12-character lead; with the date, time and ID the volume header comes to 24 bytes.
            msm31_writer.Write("AR2V0006.".ToCharArray()); //File Name
            msm31_writer.Write(CompressedSize.ToString().
              PadLeft(3, '0').ToCharArray()); //this is for reading compressed archives.
            msm31_writer.WriteInt32BE(Date + 1); // File Date in Modified Julian Days
            msm31_writer.WriteInt32BE(Time); //File Time in Milliseconds
            msm31_writer.Write(RadarIDo.ToCharArray());
            #endregion
            // One Message 31 record per ray, in ray order; the ray index j supplies the radial
            // number and decides the radial status.
            for (int j = 0; j < gppi.Rays.Count; j++)
            {
                #region Message Header
                // These 12 zero characters sit in front of each message and are not counted in its
                // size, because that size is measured from ofstoStart, which is taken just after
                // them.
                msm31_writer.Write(new char[12]); //Empty 12 byte buffer for metadata information

                long ofstoStart = msm31_writer.BaseStream.Position;

                DateTime RayTime = gppi.Rays[j].Time;
                DateTime UnixTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                DateTime JDay = new DateTime(RayTime.Year, RayTime.Month, RayTime.Day);

                // Size placeholder, back-filled after the ray's last block with the message length
                // in 2-byte units.
                msm31_writer.WriteInt16BE((short)0);
                msm31_writer.Write((byte)1); //Channels
                msm31_writer.Write((byte)31); //Message Code
                msm31_writer.WriteInt16BE(1); //Modified Julian Date
                // The ray date as days since 1970-01-01 plus one. The cast truncates, so 19000.75
                // + 1 gives 19001 and any time of day maps to that day's number.
                msm31_writer.WriteInt16BE((short)(RayTime.Subtract(UnixTime).TotalDays + 1));
                // Milliseconds since the ray's own midnight; JDay is the ray time with its clock
                // part dropped.
                msm31_writer.WriteInt32BE((int)(RayTime.Subtract(JDay).TotalMilliseconds));
                msm31_writer.WriteInt16BE(1); //Uncompressed Message Size
                msm31_writer.WriteInt16BE(1); //RDA Channel Number

                #endregion
              // MSG 31 Data Header Block
                #region MSG 31 Data Header
                long OfstICD31 = msm31_writer.BaseStream.Position;
                // OfstICD31, taken just above, marks the start of the data header; every block
                // offset and the metadata size below are measured from it.
                msm31_writer.Write(RadarIDo.ToCharArray());
                msm31_writer.WriteInt32BE((int)(RayTime.Subtract(JDay).TotalMilliseconds));
                msm31_writer.WriteInt16BE((short)(RayTime.Subtract(UnixTime).TotalDays + 1));
                // Radial numbers are 1-based within the sweep.
                msm31_writer.WriteInt16BE((short)(j + 1));
                msm31_writer.WriteSingleBE(((float)gppi.Rays[j].Azimuth));
                msm31_writer.Write((byte)0); //Compression Indicator - None
                msm31_writer.Write((byte)255); //Spare
                // Remembers where the Int16 metadata size goes, so that it can be overwritten once
                // all blocks are written.
                long OfstPtrIdata = msm31_writer.BaseStream.Position;
                msm31_writer.WriteInt16BE((short)0); //Metatdata size
                msm31_writer.Write((byte)1); //Sector Number

                // A sweep with a single ray gets status 0, because the first-ray test runs before
                // the last-ray test.
                if (j == 0)
                    msm31_writer.Write((byte)0); //First Radial of Elevation Sweep
                else if (j == gppi.Rays.Count - 1)
                    msm31_writer.Write((byte)2); //End of Elevation
                else msm31_writer.Write((byte)1); //Normal Radial

                msm31_writer.Write((byte)1); //PRF
                msm31_writer.Write((byte)1); //PRF Pulse Name index
                msm31_writer.WriteSingleBE(((float)gppi.Rays[j].RawElevation));
                msm31_writer.Write((byte)0); //Spot Blanking Indicator - No blanking
                msm31_writer.Write((byte)0); // Keep 2 byte array alligned

                // Announces four blocks, matching the four pointer slots that get filled below;
                // the other five slots stay zero.
                msm31_writer.WriteInt16BE((short)4); //Number of data moment blocks for this radial
                #endregion
                #region Pointer Blocks

                // Each slot's stream position is saved so that its Int32 offset can be written
                // once the block it points to exists. The data header takes 32 bytes and the nine
                // slots take 36, so the volume block lands at offset 68.
                long OfstPtrV = msm31_writer.BaseStream.Position;
                msm31_writer.WriteInt32BE(0); //Offset to Volume Data Block from radial header

                long OfstPtrE = msm31_writer.BaseStream.Position;
                msm31_writer.WriteInt32BE(0); //Offset to Elevation Data Block

                long OfstPtrRad = msm31_writer.BaseStream.Position;
                msm31_writer.WriteInt32BE(0); //Offset to Radial Data Block

                long OfstPtrD = msm31_writer.BaseStream.Position;
                msm31_writer.WriteInt32BE(0); //Offset to Data Moment Block

                msm31_writer.WriteInt32BE(0); //Other data moment block pointers
                msm31_writer.WriteInt32BE(0);
                msm31_writer.WriteInt32BE(0);
                msm31_writer.WriteInt32BE(0);
                msm31_writer.WriteInt32BE(0);

                // MSG 31 Data Moment Blocks

                #endregion

                #region VoldataBlock

                int NewVlen = (int)(msm31_writer.BaseStream.Position - OfstICD31);
                // Back-fill step: the distance from the data header start to the current end
                // becomes the volume block's offset. Seeking back to Length then resumes
                // appending, which works because nothing has been written past the end.
                msm31_writer.Seek((int)OfstPtrV, SeekOrigin.Begin); //Write the offset
                msm31_writer.WriteInt32BE(NewVlen);
                msm31_writer.Seek((int)(msm31_writer.BaseStream.Length), SeekOrigin.Begin);

                // The fields add up to the 44 written as the block length: 4 + 2 + 1 + 1 + 4 + 4 +
                // 2 + 2 + five 4-byte zeros + 2 + 2.
                msm31_writer.Write("RVOL".ToCharArray()); //Volume constant
                msm31_writer.WriteInt16BE((short)44); //length
                msm31_writer.Write((byte)1); // Format Version
                msm31_writer.Write((byte)0); //VCP

                msm31_writer.WriteSingleBE((float)rinfo.Latitude);
                msm31_writer.WriteSingleBE((float)rinfo.Longitude);
                // The short casts truncate altitude and antenna height to whole units.
                msm31_writer.WriteInt16BE((short)rinfo.AltitudeMSL);
                msm31_writer.WriteInt16BE((short)rinfo.AntennaHeightAGL);

                msm31_writer.WriteSingleBE(0);
                msm31_writer.WriteSingleBE(0);
                msm31_writer.WriteSingleBE(0);
                msm31_writer.WriteSingleBE(0);
                msm31_writer.WriteSingleBE(0);

                msm31_writer.WriteInt16BE((short)1); //Pad to end on 4 byte bourndaries
                msm31_writer.WriteInt16BE((short)0);

                #endregion
                #region ElevationDataBlock
                // The elevation block follows the 44-byte volume block, so its offset is 68 + 44 =
                // 112.
                NewVlen = (int)(msm31_writer.BaseStream.Position - OfstICD31);
                msm31_writer.Seek((int)OfstPtrE, SeekOrigin.Begin); //Write the offset
                msm31_writer.WriteInt32BE(NewVlen);
                msm31_writer.Seek((int)(msm31_writer.BaseStream.Length), SeekOrigin.Begin);

                // 4 + 2 + 2 + 4 = 12 bytes, matching the length field; every value after the
                // length is zero.
                msm31_writer.Write("RELV".ToCharArray()); //Volume constant
                msm31_writer.WriteInt16BE((short)12); //length

                msm31_writer.WriteInt16BE((short)(0x0));

                msm31_writer.WriteSingleBE(0);
                #endregion
                #region RadialDataBlock
                // Radial block offset: 112 + 12 = 124.
                NewVlen = (int)(msm31_writer.BaseStream.Position - OfstICD31);
                msm31_writer.Seek((int)OfstPtrRad, SeekOrigin.Begin); //Write the offset
                msm31_writer.WriteInt32BE(NewVlen);
                msm31_writer.Seek((int)(msm31_writer.BaseStream.Length), SeekOrigin.Begin);

                // 4 + 2 + 2 + 4 + 4 + 2 + 2 = 20 bytes, matching the length field.
                msm31_writer.Write("RRAD".ToCharArray()); //Volume constant
                msm31_writer.WriteInt16BE((short)20); //length

                // Multiplying by 0.001 and then by 10 scales the range by 0.01 and truncates, e.g.
                // 117000 becomes 1170.
                msm31_writer.WriteInt16BE((short)((gppi.Rays[j].UnambiguousRange[ProdIndex] *
                  0.001f) * 10));

                msm31_writer.WriteSingleBE(0);
                msm31_writer.WriteSingleBE(0);

                // Nyquist velocity in hundredths, truncated, e.g. 26.5 becomes 2650.
                msm31_writer.WriteInt16BE((short)(gppi.Rays[j].NyquistVelocity[ProdIndex] * 100));
                msm31_writer.WriteInt16BE((short)0x0);
                #endregion
                #region Refdata Block
                // Data block offset: 124 + 20 = 144.
                NewVlen = (int)(msm31_writer.BaseStream.Position - OfstICD31);
                msm31_writer.Seek((int)OfstPtrD, SeekOrigin.Begin); //Write the offset
                msm31_writer.WriteInt32BE(NewVlen);
                msm31_writer.Seek((int)(msm31_writer.BaseStream.Length), SeekOrigin.Begin);

                msm31_writer.Write(("D" + ProductOut).ToCharArray());
                msm31_writer.WriteInt32BE(0);
                // Gate count, then first-gate range and gate size. Adding 0.5 before the cast
                // rounds non-negative values to the nearest whole unit, e.g. 2125.6 becomes 2126.
                msm31_writer.WriteInt16BE((short)gppi.Rays[j].Moments[ProdIndex].Length);
                msm31_writer.WriteInt16BE((short)(gppi.Rays[j].RangeToFirstGate + 0.5));
                msm31_writer.WriteInt16BE((short)(gppi.Rays[j].GateSize + 0.5));
                msm31_writer.WriteInt16BE((short)0); //Tover
                msm31_writer.WriteInt16BE((short)0); //SNR Thresh
                msm31_writer.WriteInt16BE((short)16);
                // Scale 10 and offset 32000 match the encoding in the gate loop, so a stored word
                // inverts as (stored - 32000) / 10.
                msm31_writer.WriteSingleBE(10);
                msm31_writer.WriteSingleBE((float)32000);
                // One 2-byte word per gate, so this block is 28 bytes of fields plus twice the
                // gate count.
                for (int k = 0; k < gppi.Rays[j].Moments[ProdIndex].Length; k++)
                {
                    float DataPoint = gppi.Rays[j].Moments[ProdIndex][k];
                    // Negative infinity is stored as 0 and NaN as 1. Other values encode as value
                    // * 10 + 32000 truncated, e.g. 45.5 gives 32455 and -12.3 gives 31877. Results
                    // fit a short only for inputs from -6476.8 up to 76.7.
                    if (float.IsNegativeInfinity(DataPoint))
                        msm31_writer.WriteInt16BE((short)(0));
                    else if (float.IsNaN(DataPoint))
                        msm31_writer.WriteInt16BE((short)(1));
                    else
                        msm31_writer.WriteInt16BE((short)((DataPoint * 10) + 32000));
                }
               
                #endregion

                #region MetaStream Block

                // Byte length from the data header start to the end of the last gate, written into
                // the Int16 reserved at OfstPtrIdata.
                NewVlen = (int)(msm31_writer.BaseStream.Position - OfstICD31);
                msm31_writer.Seek((int)OfstPtrIdata, SeekOrigin.Begin); // Overwrite meta-header length
                msm31_writer.WriteInt16BE((short)NewVlen);
                msm31_writer.Seek((int)(msm31_writer.BaseStream.Length), SeekOrigin.Begin);
                #endregion
                #region MSGHeaderUpdate

                // Message size in 2-byte units counted from just after the 12-byte lead-in; every
                // field and gate has an even size, so the halving is exact, e.g. 3000 bytes give
                // 1500.
                NewVlen = (int)((msm31_writer.BaseStream.Position - ofstoStart) / 2.0);
                msm31_writer.Seek((int)ofstoStart, SeekOrigin.Begin); //Write the offset
                msm31_writer.WriteInt16BE((short)NewVlen);
                msm31_writer.Seek((int)(msm31_writer.BaseStream.Length), SeekOrigin.Begin);
                #endregion
            }

            // Write out the file

            FileStream outstream = new FileStream(LDMDataFolder + filename, FileMode.Create);
            // Rewinds the buffer so that CopyTo starts from the first byte.
            ms.Position = 0;
            ms.CopyTo(outstream);
            ms.Close();
            outstream.Close();
        }

          /// <summary>
          /// Writes an entire volume, all sweeps in order, into a single file with reflectivity,
          /// velocity and spectral width blocks on every ray. Unlike the per-sweep export it writes
          /// straight to the file stream, so its back-fill seeks happen on disk.
          /// </summary>
          public static void ExportToMsg31(RadarVolume rv)
        {
            // The export folder sits under the user's local application data and is created if
            // absent; its trailing backslash lets the filename be appended directly.
            string LDMDataFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
              "\\GURU2\\Exports\\";
            if (!Directory.Exists(LDMDataFolder))
                Directory.CreateDirectory(LDMDataFolder);

            // Export to a single MSG31 file
            string RadarIDo = rv.Cuts[0].Sweeps[0].RadarInfo.Name;

            // Short names are padded to four characters here, and longer ones are cut to four
            // where written, through Substring(0, 4). The ID comes from the first sweep of the
            // first cut and is used for every ray.
            if (RadarIDo.Length < 4)
                RadarIDo = RadarIDo.PadRight(4, '_');
            // The name is a fixed prefix plus the volume start time and carries no radar ID, so
            // exports of different radars starting in the same second share one name.
            string filename = "VELRENIA" + rv.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_V06.msg31";

            int CompressedSize = 1; //Ignored, appends are allowed.
            // FileMode.Create replaces an existing file of that name.
            FileStream fstream = new FileStream(LDMDataFolder + filename, FileMode.Create);

            DualBinaryWriter msm31_writer = new DualBinaryWriter((Stream)fstream);
            msm31_writer.Write("AR2V0006.".ToCharArray()); //File Name
            msm31_writer.Write(CompressedSize.ToString().
              PadLeft(3, '0').ToCharArray()); //this is for reading compressed archives.

            // Same date and time fields as the per-sweep header: days since 1970-01-01 plus one,
            // and milliseconds since midnight.
            DateTime refTime = rv.GetStartTime();

            int Date = (int)Math.Floor(refTime.Subtract(new DateTime(1970, 1, 1)).TotalDays);
            int Time = refTime.Hour * 3600000 + refTime.Minute * 60000 + refTime.Second * 1000 +
              refTime.Millisecond;

            msm31_writer.WriteInt32BE(Date + 1); // File Date in Modified Julian Days
            msm31_writer.WriteInt32BE(Time); //File Time in Milliseconds
            msm31_writer.Write(RadarIDo.Substring(0, 4).ToCharArray());

            // Location and heights for every volume block come from the first sweep of the first
            // cut.
            Radar rinfo = rv.Cuts[0].Sweeps[0].RadarInfo;

            string[] RefProductNames = { "DZ", "DBZ", "DCZ", "DBZHC", "REF", "TH", "CZ" };
            string[] VelProductNames = { "VE-climo", "VEL", "VE", "VR", "VRAD" };
            string[] WidthProductNames = { "SW", "VW", "WIDTH", "WID", "WRAD" };

            // Every sweep needs all three kinds. The lists are searched in order, and the product
            // code of the first name present becomes the index into the ray arrays.
            for (int j = 0; j < rv.Sweeps.Count; j++)
            {
                Sweep rps = rv.Sweeps[j];
                List<String> ProdNames = rps.GetProducts();
                int RefIndex = -1;
                int VelIndex = -1;
                int WidthIndex = -1;

                foreach (string s in RefProductNames)
                    if (ProdNames.Contains(s))
                    {
                        RefIndex = rv.Sweeps[j].GetProductCode(s);
                        break;
                    }

                foreach (string s in VelProductNames)
                    if (ProdNames.Contains(s))
                    {
                        VelIndex = rv.Sweeps[j].GetProductCode(s);
                        break;
                    }

                foreach (string s in WidthProductNames)
                    if (ProdNames.Contains(s))
                    {
                        WidthIndex = rv.Sweeps[j].GetProductCode(s);
                        break;
                    }

                // A missing kind on any sweep aborts with a message box. The file is closed but
                // stays on disk, holding the header and every record written for earlier sweeps.
                if (RefIndex == -1 || VelIndex == -1 || WidthIndex == -1)
                {
                    MessageBox.Show("Cannot locate products. Aborting.");
                    fstream.Close();
                    return;
                }

                bool OffsetIssue = false;
                float Offset = 0;
                // Radial numbers restart at 1 in each sweep.
                for (int k = 0; k < rv.Sweeps[j].Rays.Count; k++)
                {
                    if (OffsetIssue)
                        k--;
                    msm31_writer.Write(new char[12]); //Empty 12 byte buffer for metadata information

                    long ofstoStart = msm31_writer.BaseStream.Position;

                    DateTime RayTime = rv.Sweeps[j].Rays[k].Time;
                    DateTime UnixTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                    DateTime JDay = new DateTime(RayTime.Year, RayTime.Month, RayTime.Day);

                    msm31_writer.WriteInt16BE((short)0);
                    msm31_writer.Write((byte)1); //Channels
                    msm31_writer.Write((byte)31); //Message Code
                    msm31_writer.WriteInt16BE(1); //Modified Julian Date
                    msm31_writer.WriteInt16BE((short)(RayTime.Subtract(UnixTime).TotalDays + 1));
                    msm31_writer.WriteInt32BE((int)(RayTime.Subtract(JDay).TotalMilliseconds));
                    msm31_writer.WriteInt16BE(1); //Uncompressed Message Size
                    msm31_writer.WriteInt16BE(1); //RDA Channel Number

                    // MSG 31 Data Header Block
                    long OfstICD31 = msm31_writer.BaseStream.Position;
                    // The data header is again 32 bytes and starts at OfstICD31, taken just above.
                    msm31_writer.Write(RadarIDo.Substring(0, 4).ToCharArray());
                    msm31_writer.WriteInt32BE((int)(RayTime.Subtract(JDay).TotalMilliseconds));
                    msm31_writer.WriteInt16BE((short)(RayTime.Subtract(UnixTime).TotalDays + 1));
                    msm31_writer.WriteInt16BE((short)(k + 1));
                    if (OffsetIssue)
                        msm31_writer.WriteSingleBE(((float)rv.Sweeps[j].Rays[k].Azimuth) + Offset);
                    else
                        msm31_writer.WriteSingleBE(((float)(rv.Sweeps[j].Rays[k].Azimuth + Offset)));
                    msm31_writer.Write((byte)0); //Compression Indicator - None
                    msm31_writer.Write((byte)255); //Spare
                    long OfstPtrIdata = msm31_writer.BaseStream.Position;
                    msm31_writer.WriteInt16BE((short)0); //Metatdata size
                    msm31_writer.Write((byte)1); //Sector Number

                    // Volume-level status wins: the first ray of the first sweep gets 3 rather
                    // than 0, and the last ray of the last sweep gets 4 rather than 2. A volume of
                    // one sweep with one ray gets 3.
                    if ((j == 0) && (k == 0))
                        msm31_writer.Write((byte)3); //First Radial of Volume Sweep
                    else if ((j == rv.Sweeps.Count - 1) && (k == rv.Sweeps[j].Rays.Count - 1))
                        msm31_writer.Write((byte)4); //End of Radial
                    else if (k == 0)
                        msm31_writer.Write((byte)0); //First Radial of Elevation Sweep
                    else if (k == rv.Sweeps[j].Rays.Count - 1)
                        msm31_writer.Write((byte)2); //End of Elevation
                    else msm31_writer.Write((byte)1); //Normal Radial

                    // Both bytes carry the 1-based sweep number; the byte cast wraps after 255
                    // sweeps.
                    msm31_writer.Write((byte)(j + 1)); //PRF
                    msm31_writer.Write((byte)(j + 1)); //PRF Pulse Name index
                    msm31_writer.WriteSingleBE(((float)rv.Sweeps[j].Rays[k].RawElevation));
                    msm31_writer.Write((byte)0); //Spot Blanking Indicator - No blanking
                    msm31_writer.Write((byte)0); // Keep 2 byte array alligned

                    // Six blocks: volume, elevation, radial and the three moments, each owning one
                    // of the first six pointer slots; slots 07 to 09 stay zero.
                    msm31_writer.WriteInt16BE((short)6); //Number of data moment blocks for this radial

                    // MSG 31 Data Moment Blocks
                    long OfstPtrV = msm31_writer.BaseStream.Position;
                    msm31_writer.WriteInt32BE(0); //Volume

                    long OfstPtrE = msm31_writer.BaseStream.Position;
                    msm31_writer.WriteInt32BE(0); //Elevation

                    long OfstPtrRad = msm31_writer.BaseStream.Position;
                    msm31_writer.WriteInt32BE(0); //Radial

                    long OfstPtrR = msm31_writer.BaseStream.Position;
                    msm31_writer.WriteInt32BE(0); //Reflectivity

                    long OfstPtrVel = msm31_writer.BaseStream.Position;
                    msm31_writer.WriteInt32BE(0); //Velocity
                    long OfstPtrSw = msm31_writer.BaseStream.Position;
                    msm31_writer.WriteInt32BE(0); //Specatral Width

                    msm31_writer.WriteInt32BE(0); //07
                    msm31_writer.WriteInt32BE(0); //08
                    msm31_writer.WriteInt32BE(0); //09

                    // Same back-fill pattern as the single-sweep export. The four-character ID
                    // makes the data header 32 bytes, so with nine pointers the volume block
                    // starts at offset 68 here.
                    int NewVlen = (int)(msm31_writer.BaseStream.Position - OfstICD31);
                    msm31_writer.Seek((int)OfstPtrV, SeekOrigin.Begin); //Write the offset
                    msm31_writer.WriteInt32BE(NewVlen);
                    msm31_writer.Seek((int)(msm31_writer.BaseStream.Length), SeekOrigin.Begin);

                    // Same 44-byte layout as the per-sweep volume block, except that its
                    // second-to-last short is 11 where the other writes 1.
                    msm31_writer.Write("RVOL".ToCharArray()); //Volume constant
                    msm31_writer.WriteInt16BE((short)44); //length
                    msm31_writer.Write((byte)1); // Format Version
                    msm31_writer.Write((byte)0); //VCP

                    msm31_writer.WriteSingleBE((float)rinfo.Latitude);
                    msm31_writer.WriteSingleBE((float)rinfo.Longitude);
                    msm31_writer.WriteInt16BE((short)rinfo.AltitudeMSL);
                    msm31_writer.WriteInt16BE((short)rinfo.AntennaHeightAGL);

                    msm31_writer.WriteSingleBE(0);
                    msm31_writer.WriteSingleBE(0);
                    msm31_writer.WriteSingleBE(0);
                    msm31_writer.WriteSingleBE(0);
                    msm31_writer.WriteSingleBE(0);

                    msm31_writer.WriteInt16BE((short)11);
                    msm31_writer.WriteInt16BE((short)0);

                    // The offsets then fall as in the per-sweep export: elevation at 68 + 44 =
                    // 112, radial at 124, reflectivity at 144.
                    NewVlen = (int)(msm31_writer.BaseStream.Position - OfstICD31);
                    msm31_writer.Seek((int)OfstPtrE, SeekOrigin.Begin); //Write the offset
                    msm31_writer.WriteInt32BE(NewVlen);
                    msm31_writer.Seek((int)(msm31_writer.BaseStream.Length), SeekOrigin.Begin);

                    msm31_writer.Write("RELV".ToCharArray()); //Volume constant
                    msm31_writer.WriteInt16BE((short)12); //length

                    msm31_writer.WriteInt16BE((short)(0x0));

                    msm31_writer.WriteSingleBE(0);

                    NewVlen = (int)(msm31_writer.BaseStream.Position - OfstICD31);
                    msm31_writer.Seek((int)OfstPtrRad, SeekOrigin.Begin); //Write the offset
                    msm31_writer.WriteInt32BE(NewVlen);
                    msm31_writer.Seek((int)(msm31_writer.BaseStream.Length), SeekOrigin.Begin);

                    msm31_writer.Write("RRAD".ToCharArray()); //Volume constant
                    msm31_writer.WriteInt16BE((short)20); //length

                    // Range and Nyquist values are read from the reflectivity product's slots of
                    // the ray arrays and scaled as in the per-sweep export.
                    msm31_writer.WriteInt16BE((short)((rv.Sweeps[j].Rays[k].UnambiguousRange[RefIndex] * 0.001f) * 10));

                    msm31_writer.WriteSingleBE(0);
                    msm31_writer.WriteSingleBE(0);

                    msm31_writer.WriteInt16BE((short)(rv.Sweeps[j].Rays[k].NyquistVelocity[RefIndex] * 100));
                    msm31_writer.WriteInt16BE((short)0x0);

                    //Write out Reflectivity pointer
                    NewVlen = (int)(msm31_writer.BaseStream.Position - OfstICD31);
                    // The reflectivity block is 28 bytes of fields plus one word per gate, so the
                    // velocity block starts at 144 + 28 + 2 × gate count; 1000 gates put it at
                    // 2172.
                    msm31_writer.Seek((int)OfstPtrR, SeekOrigin.Begin); //Write the offset
                    msm31_writer.WriteInt32BE(NewVlen);
                    msm31_writer.Seek((int)(msm31_writer.BaseStream.Length), SeekOrigin.Begin);

                    msm31_writer.Write("DREF".ToCharArray());
                    msm31_writer.WriteInt32BE(0);
                    msm31_writer.WriteInt16BE((short)rv.Sweeps[j].Rays[k].Moments[RefIndex].Length);
                    // First gate and gate size come from the ray itself, so all three moment
                    // blocks share them even though each writes its own gate count.
                    msm31_writer.WriteInt16BE((short)(rv.Sweeps[j].Rays[k].RangeToFirstGate + 0.5));
                    msm31_writer.WriteInt16BE((short)(rv.Sweeps[j].Rays[k].GateSize + 0.5));
                    msm31_writer.WriteInt16BE((short)0); //Tover
                    msm31_writer.WriteInt16BE((short)0); //SNR Thresh
                    msm31_writer.WriteInt16BE((short)16);
                    msm31_writer.WriteSingleBE(10);
                    msm31_writer.WriteSingleBE(32000);
                    for (int l = 0; l < rv.Sweeps[j].Rays[k].Moments[RefIndex].Length; l++)
                    {
                        float DataPoint = rv.Sweeps[j].Rays[k].Moments[RefIndex][l];
                        // Same gate encoding as the per-sweep export: 0 for negative infinity, 1
                        // for NaN, otherwise value * 10 + 32000.
                        if (float.IsNegativeInfinity(DataPoint))
                            msm31_writer.WriteInt16BE((short)(0));
                        else if (float.IsNaN(DataPoint))
                            msm31_writer.WriteInt16BE((short)(1));
                        else
                            msm31_writer.WriteInt16BE((short)((DataPoint * 10) + 32000));
                    }

                    //Write out Velocity pointer
                    NewVlen = (int)(msm31_writer.BaseStream.Position - OfstICD31);
                    msm31_writer.Seek((int)OfstPtrVel, SeekOrigin.Begin); //Write the offset
                    msm31_writer.WriteInt32BE(NewVlen);
                    msm31_writer.Seek((int)(msm31_writer.BaseStream.Length), SeekOrigin.Begin);

                    msm31_writer.Write("DVEL".ToCharArray());
                    msm31_writer.WriteInt32BE(0);
                    msm31_writer.WriteInt16BE((short)rv.Sweeps[j].Rays[k].Moments[VelIndex].Length);
                    msm31_writer.WriteInt16BE((short)(rv.Sweeps[j].Rays[k].RangeToFirstGate + 0.5));
                    msm31_writer.WriteInt16BE((short)(rv.Sweeps[j].Rays[k].GateSize + 0.5));
                    msm31_writer.WriteInt16BE((short)0); //Tover
                    msm31_writer.WriteInt16BE((short)0); //SNR Thresh
                    msm31_writer.WriteInt16BE((short)16);
                    msm31_writer.WriteSingleBE(10);
                    msm31_writer.WriteSingleBE(32000);
                    for (int l = 0; l < rv.Sweeps[j].Rays[k].Moments[VelIndex].Length; l++)
                    {
                        float DataPoint = rv.Sweeps[j].Rays[k].Moments[VelIndex][l];
                        // Velocity gates use an unsigned cast, so results fit for inputs from
                        // -3200 up to 3353.5, e.g. -20.5 gives 31795.
                        if (float.IsNegativeInfinity(DataPoint))
                            msm31_writer.WriteInt16BE((short)(0));
                        else if (float.IsNaN(DataPoint))
                            msm31_writer.WriteInt16BE((short)(1));
                        else
                            msm31_writer.WriteUInt16BE((ushort)((DataPoint * 10) + 32000));
                    }

                    //Write out Spectral Width pointer
                    NewVlen = (int)(msm31_writer.BaseStream.Position - OfstICD31);
                    msm31_writer.Seek((int)OfstPtrSw, SeekOrigin.Begin); //Write the offset
                    msm31_writer.WriteInt32BE(NewVlen);
                    msm31_writer.Seek((int)(msm31_writer.BaseStream.Length), SeekOrigin.Begin);

                    // The trailing space keeps the block name at four characters.
                    msm31_writer.Write("DSW ".ToCharArray());
                    msm31_writer.WriteInt32BE(0);
                    msm31_writer.WriteInt16BE((short)rv.Sweeps[j].Rays[k].Moments[WidthIndex].Length);
                    msm31_writer.WriteInt16BE((short)(rv.Sweeps[j].Rays[k].RangeToFirstGate + 0.5));
                    msm31_writer.WriteInt16BE((short)(rv.Sweeps[j].Rays[k].GateSize + 0.5));
                    msm31_writer.WriteInt16BE((short)0); //Tover
                    msm31_writer.WriteInt16BE((short)0); //SNR Thresh
                    msm31_writer.WriteInt16BE((short)16);
                    msm31_writer.WriteSingleBE(10);
                    msm31_writer.WriteSingleBE(32000);
                    for (int l = 0; l < rv.Sweeps[j].Rays[k].Moments[WidthIndex].Length; l++)
                    {
                        float DataPoint = rv.Sweeps[j].Rays[k].Moments[WidthIndex][l];
                        if (float.IsNegativeInfinity(DataPoint))
                            msm31_writer.WriteInt16BE((short)(0));
                        else if (float.IsNaN(DataPoint))
                            msm31_writer.WriteInt16BE((short)(1));
                        else
                            msm31_writer.WriteInt16BE((short)((DataPoint * 10) + 32000));
                    }
                    // Update Meta-header
                    NewVlen = (int)(msm31_writer.BaseStream.Position - OfstICD31);
                    // Both sizes are back-filled after the last block, as in the per-sweep export.
                    // The Int16 at OfstPtrIdata gets the byte length from the data header start,
                    // and the Int16 at ofstoStart gets the message length in 2-byte units.
                    msm31_writer.Seek((int)OfstPtrIdata, SeekOrigin.Begin); //Write the offset
                    msm31_writer.WriteInt16BE((short)NewVlen);
                    msm31_writer.Seek((int)(msm31_writer.BaseStream.Length), SeekOrigin.Begin);

                    // Update Vol currentHeader
                    NewVlen = (int)((msm31_writer.BaseStream.Position - ofstoStart) / 2.0);
                    msm31_writer.Seek((int)ofstoStart, SeekOrigin.Begin); //Write the offset
                    msm31_writer.WriteInt16BE((short)NewVlen);
                    msm31_writer.Seek((int)(msm31_writer.BaseStream.Length), SeekOrigin.Begin);
                }
            }

            // Only the file stream is closed; the abort path above closes the same stream before
            // it returns.
            fstream.Close();
        }
    }
}
