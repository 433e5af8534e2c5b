/*
 * Reads one CfRadial radar or lidar volume from a netCDF/HDF5 file into public per-ray, per-gate
 * and per-sweep arrays that callers read directly. The constructor picks a loader from
 * NetCDFMigration.Mode. Load uses HDF5 attribute reads plus the Microsoft.Research.Science.Data
 * dataset, and LoadNetCDF uses the NetCDFFile reader; Compare mode runs both and records the pair.
 * Both loaders fill the same fields in the same order: text metadata, then 1-D coordinate arrays,
 * then RepairAirborneGeoreference (which needs the angle arrays and PrimaryAxis already set), then
 * geometry and time fallbacks, then the moment data. Moment data ends up jagged as
 * [moment][ray][gate], with missing values and padding set to negative infinity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using HDF.PInvoke;
using GURU2.Data;
using GURU2.Data.DataSources;
using GURU2.Utilities;
using GURU.Core.IO.NetCDF;
using Microsoft.Research.Science.Data;
using Microsoft.Research.Science.Data.NetCDF4;

namespace GURU2.Data
{
    /// <summary>
    /// Holds every field of one loaded volume; an instance is only filled through the public
    /// constructor, and a load failure leaves whatever fields were set before the exception.
    /// </summary>
    public class CFRadialVolume
    {
        /// <summary>
        /// Static lock object shared by all instances; Load holds it while it runs its sequence of
        /// HDF5 open/read/close calls, so two volumes loading at once do not interleave those
        /// calls.
        /// </summary>
        public static int[] HDFLock = new int[1];
        /* If atmosphere:
         * > fixed: fixed radar
         * > aircraft_fore: if radar beam is vertical and NOT swept, then assume up. if beam is vertical and swept, then 
         * assume direction determined by rotation; otherwise, ignore rotation data.
         * > aircraft_tail: radar beam is down
         * > rhi:
         * > else: Contents determined in another library
         * 
         * If NOT atmosphere:
         * > "satellite_*", "ship_*", "airborne_sar" -> fixed [manually check]
         * > "site_sppi" -> rotated/steerable lidar
         * > "site_rhi" -> stationary lidar
         * > "vehicle_sppi" -> rotated/steerable
         * > "vehicle_rhi" -> steerable
         */
        public string PlatformType = "UNKNOWN";
        /// <summary>
        /// Set from the DataFile path by the constructor; Compare mode copies it into the second
        /// instance it builds.
        /// </summary>
        private string SourcePath;
        /// <summary>
        /// RadarName takes SiteName first and then InstrumentName, so a non-empty instrument name
        /// wins whenever both are present.
        /// </summary>
        public string RadarName = "UNKNOWN", SiteName = "UNKNOWN", InstrumentName = "UNKNOWN";
        public float BeamSize = float.NegativeInfinity;
        /// <summary>
        /// One entry per sweep from sweep_mode; when nothing can be read, both loaders store the
        /// single entry "azimuth_surveillance".
        /// </summary>
        public string[] ScanMode;
        /// <summary>
        /// Never null or empty after a load: a volume without a frequency variable gets a single
        /// negative-infinity entry.
        /// </summary>
        public float[] Frequencies;
        /// <summary>
        /// Read as doubles; in Load a scalar variable comes back as a one-element array through
        /// GetDoubleArray1D.
        /// </summary>
        public double[] Latitude, Longitude, Altitude;
        public float[] Heading;
        public float[] FixedAngles;         // Mainly used with surface-based cases, otherwise compute elevation angles from data
        /// <summary>
        /// GatesPerRay and RayStartIndices come from the file only for ragged (variable gate count)
        /// layouts; otherwise the loaders fill GatesPerRay with the common gate count for every
        /// ray.
        /// </summary>
        public int[] SweepStartIndices, SweepEndIndices, GatesPerRay, RayStartIndices;   // for the 1D representation of the data
        /* Primary axis of rotation:
         * > axis_x
         * > axis_y
         * > axis_z -- surface-based only, not atmosphere-based
         * > axis_y_prime -- atmosphere-based only, not surface-based
         * > unknown
         * 
         * Mode:
         * > "fixed":
         * 1) "sector" (from <start_angle> to <end_angle>)
         * 2) Inferred from <sweep_mode>
         * Otherwise, inferred from <sweep_mode>.
         *      1) azimuth_surveillance/collimated_beam/sphere -> azimuth_surveillance (cone of fixed elevation angle; same values in <elevation> for all rays)
         * 
         * > "translation":
         * 1) "sector" (from <start_angle> to <end_angle>)
         * Otherwise, inferred from <sweep_mode>.
         *      1) azimuth_surveillance -> azimuth_surveillance
         *      2) elevation_surveillance -> elevation_surveillance
         *      3) vertical_pointing -> elevation_surveillance with 90 degree elevation
         * 
         * > All other cases: follow <sweep_mode>, possibly from <sector_mode> or <scan_rate>
         * */
        public string[] Moments;                            // e.g. DBZ, TH, etc... will be different for every file
        /// <summary>
        /// Parallel to Moments by index; "unk." stands in when a units attribute cannot be read.
        /// </summary>
        public string[] Units;                              // e.g. dBZ, K, m/s, etc... will be different for every file
        /// <summary>
        /// Normalised to 0..360 by adding 360 to negative values, e.g. -10 becomes 350; may be
        /// recomputed by RepairAirborneGeoreference.
        /// </summary>
        public float[] Azimuths;                            // 1D (ray)
        public float[] Elevations;                          // 1D (ray)
        /// <summary>
        /// May be null when the file has no rotation variable, which makes IsAirborneVertical
        /// return false for every sweep.
        /// </summary>
        public float[] RotationAngles;                      // 1D (ray)
        public float[] Ranges;                              // 1D (gate)
        /// <summary>
        /// Every ray row has the same length, the widest ray's gate count; the tail of shorter rays
        /// holds negative infinity.
        /// </summary>
        public float[][][] Data;                            // First index is the moment; second is the ray, third is the gate
        /// <summary>
        /// Used as seconds since the Unix epoch only when no time-coverage text can be used.
        /// </summary>
        public double[] Times;
        /// <summary>
        /// Per-ray arrays; when a file lacks them, the loaders fill them with a range attribute,
        /// fixed values or zeros, sized by the NyquistVelocity length or the azimuth count.
        /// </summary>
        public float[] RotationCorrections, RangeToFirstGate, GateSize, NyquistVelocity, UnambiguousRange, Roll, Tilt, Pitch;
        public bool AzElFromPlatformAngles;   // true when azimuth/elevation were derived from roll/tilt/pitch/heading (they were platform-relative)
        /// <summary>
        /// DateTime.MinValue and DateTime.MaxValue stand for an unknown start or end.
        /// </summary>
        public DateTime StartTime, EndTime;
        /// <summary>
        /// Open only for the duration of Load; the Get*Array1D helpers read through it, so they
        /// cannot be called after Load disposes and nulls it.
        /// </summary>
        Microsoft.Research.Science.Data.NetCDF4.NetCDFDataSet NCData;
        /// <summary>
        /// Stored by both loaders; the HDF5 helpers open the file again through its FilePath on
        /// every call.
        /// </summary>
        private DataFile df;
        /// <summary>
        /// Name-to-ID map built in Load; every name lookup checks it first, so an absent variable
        /// yields null rather than an exception. A duplicate variable name would make Add throw.
        /// </summary>
        Dictionary<string, int> VariableIDs;

        /// <summary>
        /// Exceptions from any load path are printed here and not rethrown, so a caller always gets
        /// an instance, possibly only partly filled.
        /// </summary>
        public CFRadialVolume(DataFile df)
        {
            SourcePath = df.FilePath;

            // The catch below absorbs errors from both loaders, including the legacy error that
            // Compare mode rethrows.
            try
            {
                // Route by migration mode. Legacy = original behavior.
                switch (NetCDFMigration.Mode)
                {
                    case NetCDFPath.Legacy:
                        Load(df);
                        break;
                    case NetCDFPath.New:
                        LoadNetCDF(df);
                        break;
                    // Each loader's failure is captured on its own, so one failing path does not
                    // stop the other from running or from being recorded.
                    case NetCDFPath.Compare:
                        {
                            // A null entry means that path completed without an exception.
                            Exception legacyErr = null, freshErr = null;
                            try { Load(df); } catch (Exception e) { legacyErr = e; }
                            // The private constructor is required here: calling the public one
                            // would dispatch on the mode again and re-enter Compare without end.
                            var fresh = new CFRadialVolume();
                            fresh.SourcePath = df.FilePath;
                            try { fresh.LoadNetCDF(df); } catch (Exception e) { freshErr = e; }
                            // Alignment needs Moments from both paths, so it is skipped when
                            // either load failed.
                            if (legacyErr == null && freshErr == null)
                            {
                                // The new reader returns data in the file's own order.
                                // Realign the record with the legacy reader's order
                                // so parity is measured, not an ordering artifact.
                                AlignMomentsForCompare(this, fresh);
                            }
                            // The record receives both instances and both errors, so a failure of
                            // only the new path is reported here and not thrown.
                            NetCDFMigration.Record("cfrad", df.FileName, this, fresh, legacyErr, freshErr);
                            if (legacyErr != null) throw legacyErr;   // legacy result still authoritative
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                // Message and stack trace are printed in red; the partly filled instance is still
                // returned to the caller.
                Program.Print(System.Drawing.Color.Red, "CFRadial", e.Message);
                Program.Print(System.Drawing.Color.Red, "CFRadial", e.StackTrace);
            }
        }

        /// <summary>Private empty ctor for the fresh-path instance used in Compare mode.</summary>
        private CFRadialVolume() { }

        /// <summary>
        /// Permute the fresh record's moment-ordered fields so they line up by NAME with the
        /// legacy record. Comparison infrastructure only; never runs unless a Compare session is active.
        /// </summary>
        private static void AlignMomentsForCompare(CFRadialVolume legacy, CFRadialVolume fresh)
        {
            // With either list missing or a different moment count, the fresh record is left in
            // its own order.
            if (legacy.Moments == null || fresh.Moments == null) return;
            if (legacy.Moments.Length != fresh.Moments.Length) return;

            // perm[i] = index in fresh of legacy.Moments[i]
            int[] perm = legacy.Moments.Select(n => Array.IndexOf(fresh.Moments, n)).ToArray();
            // A name absent from fresh (-1) or two legacy names mapping to one fresh index would
            // drop or duplicate a moment, so no reordering is done in those cases.
            if (perm.Contains(-1) || perm.Distinct().Count() != perm.Length) return;

            // Units and Data are permuted only when their lengths match perm; otherwise they stay
            // in file order while Moments is reordered.
            fresh.Moments = perm.Select(i => fresh.Moments[i]).ToArray();
            if (fresh.Units != null && fresh.Units.Length == perm.Length)
                fresh.Units = perm.Select(i => fresh.Units[i]).ToArray();
            if (fresh.Data != null && fresh.Data.Length == perm.Length)
                fresh.Data = perm.Select(i => fresh.Data[i]).ToArray();
        }


        /// <summary>
        /// Sensor name read through the GURU.Core netCDF reader.
        /// </summary>
        public static string GetSensorNameNetCDF(DataFile df)
        {
            // The using block closes the file even when a read throws.
            using (NetCDFFile nc = NetCDFFile.Open(df.FilePath))
            {
                // GetText returns null for an absent name; the instrument name falls back to an
                // empty string so the length test below works.
                string site = nc.GetText("site_name");
                string name = nc.GetText("instrument_name") ?? "";
                // A single zero element stays in place when there is no frequency variable or it
                // is empty, so freqs[0] below is always readable.
                float[] freqs = new float[1];
                var fv = nc.Variable("frequency");
                if (fv != null && fv.ElementCount > 0)
                    freqs = fv.ReadDoubles().Select(x => (float)x).ToArray();

                // The longer name wins; e.g. a 9-character site name beats a 2-character
                // instrument name. An instrument name containing either tested substring is kept
                // regardless of length.
                string radar = name;
                if (site != null && site.Length > name.Length) radar = site;
                if (name.Contains("DOW") || name.Contains("COW")) radar = name;
                // The band label is taken from the first frequency only.
                return radar + " (" + Radar.GetBand(freqs[0]) + ")";
            }
        }

        /// <summary>
        /// Original CfRadial 1.x reader.
        /// </summary>
        public void Load(DataFile df)
        {
            // The path is kept separately for the dataset open below, while this.df supplies it to
            // the HDF5 helpers.
            string path = df.FilePath;
            this.df = df;
            

            // Each HDF5 helper opens and closes the file itself; on failure it returns "" or null
            // instead of throwing, so the defaults below can take over.
            lock (HDFLock)
            {
                // First attempt an attributes read; the platform metadata is needed downstream.
                GetHDF5Metadata();

                // Platform type and primary axis are read as 1-D byte arrays and decoded to text.
                PlatformType = GetHDF5CharacterArray("platform_type");
                PrimaryAxis = GetHDF5CharacterArray("primary_axis");
                // sweep_mode is a 2-D character array decoded to one string per row, one per
                // sweep.
                ScanMode = GetHDF5CharacterArray2D("sweep_mode");
                SiteName = GetHDF5MetadataCharacterArray("site_name");
                InstrumentName = GetHDF5MetadataCharacterArray("instrument_name");
                // Null when the HDF5 "frequencies" dataset is missing or empty; the netCDF lookups
                // below try again.
                Frequencies = GetHDF5FloatArray("frequencies");
            }

            // The NetCDFFile text reader runs only when a field is still missing; it fills only
            // the empty fields and never leaves them null.
            if (string.IsNullOrEmpty(PlatformType) || string.IsNullOrEmpty(PrimaryAxis) || ScanMode == null || ScanMode.Length == 0)
                ReadTextNative(df);
            // Defaults for text that no reader produced.
            if (PlatformType.Length == 0) PlatformType = "fixed"; if (PrimaryAxis.Length == 0) PrimaryAxis = "axis_z"; if (ScanMode.Length == 0) ScanMode = new string[] { "azimuth_surveillance" };

            // The dataset stays open until the end of Load; every Get*Array1D call below depends
            // on it.
            NCData = new NetCDFDataSet(path, ResourceOpenMode.ReadOnly);
            // The global attributes are used later for the time coverage.
            Dictionary<string, object> dict = NCData.Metadata.AsDictionary();
            VariableIDs = new Dictionary<string, int>();
            // Builds the name-to-ID map used by every lookup helper below.
            foreach (Microsoft.Research.Science.Data.Variable v in NCData.Variables)
            {
                VariableIDs.Add(v.Name, v.ID);
            }

            if (SiteName != null && SiteName != "UNKNOWN" && SiteName.Length > 0)
            {
                // Site name is assigned first, so a non-empty instrument name in the next block
                // overwrites it.
                RadarName = SiteName;
            }
            if (InstrumentName != null && InstrumentName != "UNKNOWN" && InstrumentName.Length > 0)
            {
                RadarName = InstrumentName;
            }

            // Frequency lookup order is HDF5 "frequencies", then netCDF "frequencies", then netCDF
            // "frequency", then a single negative-infinity sentinel.
            if (Frequencies == null)
            {
                Frequencies = GetFloatArray1D("frequencies");
            }
            if (Frequencies == null)
            {
                Frequencies = GetFloatArray1D("frequency");
            }
            if (Frequencies == null || Frequencies.Length == 0)
            {
                Frequencies = new float[] { float.NegativeInfinity };
            }
            // GetDoubleArray1D casts the data to double[]; a float-stored variable makes that cast
            // throw, and the catch rereads it as float and widens each value.
            try { Latitude = GetDoubleArray1D("latitude"); }
            catch { float[] d = GetFloatArray1D("latitude"); Latitude = new double[d.Length]; for (int i = 0; i < d.Length; i++) { Latitude[i] = d[i]; } }
            try { Longitude = GetDoubleArray1D("longitude"); }
            catch { float[] d = GetFloatArray1D("longitude"); Longitude = new double[d.Length]; for (int i = 0; i < d.Length; i++) { Longitude[i] = d[i]; } }
            try { Altitude = GetDoubleArray1D("altitude"); }
            catch { float[] d = GetFloatArray1D("altitude"); Altitude = new double[d.Length]; for (int i = 0; i < d.Length; i++) { Altitude[i] = d[i]; } }
            Heading = GetFloatArray1D("heading");
            // The reverse pairing: float is tried first, and a double-stored variable is narrowed
            // to float.
            try
            {
                FixedAngles = GetFloatArray1D("fixed_angle");
            } catch {
                FixedAngles = GetDoubleArray1D("fixed_angle").Select(x => (float)x).ToArray();
            }
            // Null when the variable is absent; range attributes or fixed defaults fill it further
            // down.
            RangeToFirstGate = GetFloatArray1D("ray_start_range");
            GateSize = GetFloatArray1D("ray_gate_spacing");
            try { NyquistVelocity = GetFloatArray1D("nyquist_velocity"); }
            catch { NyquistVelocity = GetDoubleArray1D("nyquist_velocity").Select(x => (float)x).ToArray(); }
            UnambiguousRange = GetFloatArray1D("unambiguous_range");
            // Sweep boundaries index into the ray arrays; null when absent.
            SweepStartIndices = GetIntegerArray1D("sweep_start_ray_index");
            SweepEndIndices = GetIntegerArray1D("sweep_end_ray_index");
            GatesPerRay = GetIntegerArray1D("ray_n_gates");
            RayStartIndices = GetIntegerArray1D("ray_start_index");

            try
            {
                Azimuths = GetFloatArray1D("azimuth");
                // Only negative angles are shifted, and only by one turn.
                Azimuths = Azimuths.Select(x => x < 0 ? x + 360 : x).ToArray();
            }
            catch
            {
                Azimuths = GetDoubleArray1D("azimuth").Select(x => x < 0 ? (float)x + 360 : (float)x).ToArray();
            }
            try
            {
                Elevations = GetFloatArray1D("elevation");
            }
            catch
            {
                Elevations = GetDoubleArray1D("elevation").Select(x => (float)x).ToArray();
            }
            // No fallback here, so rotation stays null for files without it.
            RotationAngles = GetFloatArray1D("rotation");
            Ranges = GetFloatArray1D("range");
            Times = GetDoubleArray1D("time");
            Roll = GetFloatArray1D("roll");
            // Tilt and pitch accept either float or double storage; any other storage type gives
            // null.
            Tilt = GetFloatOrDoubleArray1D("tilt");
            Pitch = GetFloatOrDoubleArray1D("pitch");

            // Re-derive azimuth/elevation for airborne sweeps whose angles were
            // written as copies of the platform-relative rotation/tilt.
            RepairAirborneGeoreference();

            // Attributes of the range coordinate; a file with no "range" variable fails here with
            // a missing-key error, which the constructor prints.
            Dictionary<string, object> rangegatedict = NCData.Variables.GetByID(VariableIDs["range"]).Metadata.AsDictionary();
            // Length for the per-ray fallbacks: the Nyquist array length when present, otherwise
            // the azimuth count.
            int nRays = NyquistVelocity != null ? NyquistVelocity.Length : Azimuths.Length;
            if (RangeToFirstGate == null && rangegatedict.ContainsKey("meters_to_center_of_first_gate"))
            {
                // Per-ray fallbacks take their length from NyquistVelocity, or from Azimuths when
                // nyquist_velocity is absent. Every ray gets the same attribute value.
                RangeToFirstGate = new float[nRays];
                // Convert.ToSingle accepts whichever numeric type the attribute was stored as.
                float rgo = (float)Convert.ToSingle(rangegatedict["meters_to_center_of_first_gate"]);
                for (int i = 0; i < RangeToFirstGate.Length; i++)
                {
                    RangeToFirstGate[i] = rgo;
                }
            }
            if (GateSize == null && rangegatedict.ContainsKey("meters_between_gates"))
            {
                GateSize = new float[nRays];
                float rgo = (float)Convert.ToSingle(rangegatedict["meters_between_gates"]);
                for (int i = 0; i < GateSize.Length; i++)
                {
                    GateSize[i] = rgo;
                }
            }

            // Time attributes are tried in this order: start_datetime, start_time,
            // time_coverage_start, and finally the Times array.
            if (dict.ContainsKey("start_datetime"))
            {
                string start = dict["start_datetime"].ToString();
                string end = dict["end_datetime"].ToString();
                // Strings longer than 20 characters, such as ones carrying fractional seconds, are
                // cut to their first 19 characters and given a trailing "Z" so the exact format
                // below accepts them.
                if (start.Length > 20)
                {
                    start = start.Substring(0, 19) + "Z";
                }
                if (end.Length > 20)
                {
                    end = end.Substring(0, 19) + "Z";
                }
                // ParseExact throws on any other layout, which ends Load and is printed by the
                // constructor.
                StartTime = DateTime.ParseExact(start, @"yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
                EndTime = DateTime.ParseExact(end, @"yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (dict.ContainsKey("start_time"))
            {
                StartTime = DateTime.ParseExact(dict["start_time"].ToString(), @"yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
                EndTime = DateTime.ParseExact(dict["end_time"].ToString(), @"yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (dict.ContainsKey("time_coverage_start"))
            {
                StartTime = DateTime.ParseExact(dict["time_coverage_start"].ToString(), @"yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
                EndTime = DateTime.ParseExact(dict["time_coverage_end"].ToString(), @"yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
            } else
            {
                //Figure out time span from the Times dataset
                try
                {
                    // Times is taken as seconds since the Unix epoch; a null or empty Times
                    // throws, and the catch sets the unknown-range sentinels.
                    StartTime = new DateTime(1970, 1, 1).AddSeconds(Times[0]);
                    EndTime = new DateTime(1970, 1, 1).AddSeconds(Times[Times.Length - 1]);
                } catch
                {
                    StartTime = DateTime.MinValue;
                    EndTime = DateTime.MaxValue;
                }
            }
            // An instrument named "AIR" gets fixed metadata: one frequency, axis_z, a PPI mode, a
            // fixed platform, zeroed unambiguous range and first-gate range, and a gate size of 30
            // for every ray.
            if (InstrumentName == "AIR")
            {
                Frequencies = new float[] { 9.55e9f };
                PrimaryAxis = "axis_z";
                ScanMode = new string[] { "PPI" };
                PlatformType = "fixed";
                GateSize = new float[nRays];
                UnambiguousRange = new float[nRays];
                RangeToFirstGate = new float[nRays];
                GateSize = new float[nRays];
                for (int j = 0; j < GateSize.Length; j++)
                {
                    GateSize[j] = 30f;
                }
            }
            // These defaults apply only when NyquistVelocity exists, because its length sizes
            // them; without it, the three arrays can stay null.
            if (RangeToFirstGate == null && NyquistVelocity != null)
            {
                RangeToFirstGate = new float[NyquistVelocity.Length];
                Program.Print(System.Drawing.Color.Red, "cfrad", "WARNING: range to first gate array not set. defaulting to 0.");
            }
            if (GateSize == null && NyquistVelocity != null)
            {
                //If gate size still equals null 
                //Set gate size to some default value for now
                GateSize = new float[NyquistVelocity.Length];
                for (int j = 0; j < GateSize.Length; j++)
                {
                    GateSize[j] = 150f;
                }
                Program.Print(System.Drawing.Color.Red, "cfrad", "WARNING: gate size not set. using 150");
            }
            if (UnambiguousRange == null && NyquistVelocity != null)
            {
                UnambiguousRange = new float[NyquistVelocity.Length];
                Program.Print(System.Drawing.Color.Red, "cfrad", "WARNING: unambiguous range not set");
            }
            // Moments are chosen by size: every variable whose total element count equals the
            // largest in the file. With 1000 rays and 500 gates, every [time, range] field has
            // 500000 elements and is taken, while 1-D per-ray variables are not.
            int MaxVariableSize = NCData.Variables.Select(x => { int size = 1; foreach (Microsoft.Research.Science.Data.Dimension dim in x.Dimensions) { size *= dim.Length; } return size; }).Max();
            // Reverse puts the moments in the reverse of the dataset's variable order; Compare
            // mode aligns by name for this reason.
            Microsoft.Research.Science.Data.Variable[] SelectedVariables = NCData.Variables.Where(x => { int size = 1; foreach (Microsoft.Research.Science.Data.Dimension dim in x.Dimensions) { size *= dim.Length; } return (size == MaxVariableSize); }).Reverse().ToArray();

            // Ray count comes from the azimuth array and the gate count from the range coordinate.
            int Beams = Azimuths.Length; int Gates = Ranges.Length;
            Moments = SelectedVariables.Select(x => x.Name).ToArray();
            // If any selected variable lacks a units attribute, the whole array becomes "unk.",
            // not only that entry.
            try { Units = SelectedVariables.Select(x => ((Dictionary<string, object>)x.Metadata.AsDictionary())["units"].ToString()).ToArray(); }
            catch { Units = new string[SelectedVariables.Length]; for (int i = 0; i < Units.Length; i++) { Units[i] = "unk."; } }

            bool UnevenGates = false;
            // A ray_n_gates variable marks a ragged layout; rows are then sized to the widest ray.
            if (VariableIDs.ContainsKey("ray_n_gates"))
            {
                UnevenGates = true;
                Gates = GatesPerRay.Max();
            }
            else
            {
                // For regular layouts every ray is given the full range length, so later code can
                // index GatesPerRay either way.
                GatesPerRay = new int[Beams];
                for (int i = 0; i < GatesPerRay.Length; i++)
                {
                    GatesPerRay[i] = Gates;
                }
            }
            // Copies each 2-D result into jagged rows of Gates values, one row per azimuth.
            Data = new float[SelectedVariables.Length][][];
            for (int i = 0; i < SelectedVariables.Length; i++)
            {
                // Scaling, fill replacement and ragged unpacking all happen inside GetMomentData.
                float[,] t = GetMomentData(SelectedVariables[i], Beams, Gates, UnevenGates, GatesPerRay);
                Data[i] = new float[Azimuths.Length][];
                for (int j = 0; j < Azimuths.Length; j++)
                {
                    Data[i][j] = new float[Gates];
                    for (int k = 0; k < Gates; k++)
                    {
                        Data[i][j][k] = t[j, k];
                    }
                }
            }
            dict = null;
            // Closing the dataset here means the Get*Array1D helpers cannot be used after Load
            // returns.
            NCData.Dispose();
            NCData = null;
        }

        /// <summary>
        /// CfRadial read via GURU.Core.IO.NetCDF.
        ///
        /// With rays in sweep order, each moment's native [time, range] values are copied ray by
        /// ray; rays with fewer gates than the widest ray are padded with negative infinity.
        /// </summary>
        public void LoadNetCDF(DataFile df)
        {
            this.df = df;
            // The using block closes the file on every exit, including the exception thrown below.
            using (NetCDFFile nc = NetCDFFile.Open(df.FilePath))
            {
                // Reader warnings are printed in orange and do not stop the load.
                foreach (string w in nc.Warnings) Program.Print(System.Drawing.Color.Orange, "cfrad", w);

                // A file missing any of these variables is rejected with InvalidDataException,
                // which the constructor prints or Compare mode records.
                string[] required = { "time", "range", "azimuth", "elevation", "sweep_start_ray_index", "sweep_end_ray_index" };
                string[] missing = required.Where(n => nc.Variable(n) == null).ToArray();
                if (missing.Length > 0)
                    throw new InvalidDataException(Path.GetFileName(df.FilePath) +
                        " is NetCDF but not a CfRadial volume (missing " + string.Join(", ", missing) + ").");

                // --- platform and site text
                PlatformType = nc.GetText("platform_type") ?? "";
                // Each text field falls back to an empty string, and the empty strings are then
                // replaced by the same defaults Load uses.
                PrimaryAxis = nc.GetText("primary_axis") ?? "";
                var sweepModeVar = nc.Variable("sweep_mode");
                ScanMode = sweepModeVar != null ? sweepModeVar.ReadStrings() : new string[0];
                SiteName = nc.GetText("site_name") ?? "";
                InstrumentName = nc.GetText("instrument_name") ?? "";
                if (PlatformType.Length == 0) PlatformType = "fixed";
                if (PrimaryAxis.Length == 0) PrimaryAxis = "axis_z";
                if (ScanMode.Length == 0) ScanMode = new[] { "azimuth_surveillance" };
                if (SiteName.Length > 0) RadarName = SiteName;
                // As in Load, a non-empty instrument name overrides the site name.
                if (InstrumentName.Length > 0) RadarName = InstrumentName;

                // --- 1-D conveniences: every field is read as double to survive mixed
                // storage; frequency falls back to the "frequencies" spelling.
                Func<string, double[]> rawD = delegate (string name) {
                    // Returns null for an absent variable, so every field below is null rather
                    // than an exception when missing.
                    NcVariable x = nc.Variable(name);
                    return x == null ? null : x.ReadDoubles();
                };
                Func<string, float[]> f = delegate (string name) {
                    double[] v = rawD(name);
                    return v == null ? null : v.Select(x => (float)x).ToArray();
                };
                Func<string, int[]> i = delegate (string name) {
                    double[] v = rawD(name);
                    // The int cast truncates toward zero, e.g. 12.9 becomes 12.
                    return v == null ? null : v.Select(x => (int)x).ToArray();
                };

                // Unlike Load, "frequency" is tried before "frequencies".
                Frequencies = f("frequency") ?? f("frequencies");
                if (Frequencies == null || Frequencies.Length == 0)
                    Frequencies = new[] { float.NegativeInfinity };
                Latitude = rawD("latitude");
                Longitude = rawD("longitude");
                Altitude = rawD("altitude");
                Heading = f("heading");
                FixedAngles = f("fixed_angle");
                RangeToFirstGate = f("ray_start_range");
                GateSize = f("ray_gate_spacing");
                NyquistVelocity = f("nyquist_velocity");
                UnambiguousRange = f("unambiguous_range");
                SweepStartIndices = i("sweep_start_ray_index");
                SweepEndIndices = i("sweep_end_ray_index");
                GatesPerRay = i("ray_n_gates");
                RayStartIndices = i("ray_start_index");
                // Azimuth is one of the required variables, so f cannot return null here; negative
                // angles get one turn added.
                Azimuths = f("azimuth").Select(x => x < 0 ? x + 360 : x).ToArray();
                Elevations = f("elevation");
                RotationAngles = f("rotation");
                Ranges = f("range");
                Times = rawD("time");
                Roll = f("roll");
                Tilt = f("tilt");
                Pitch = f("pitch");

                // Re-derive azimuth/elevation for airborne sweeps whose angles were
                // written as copies of the platform-relative rotation/tilt.
                RepairAirborneGeoreference();

                // --- first-gate geometry fallbacks from the range coordinate variable
                NcVariable rangeVar = nc.RequireVariable("range");
                // Unlike Load, the range-attribute fallbacks are sized by the azimuth count.
                int nazVec = Azimuths.Length;
                // The attribute value is repeated once per ray; NaN is the default GetDouble
                // returns for an unreadable value.
                if (RangeToFirstGate == null && rangeVar.Attributes.Contains("meters_to_center_of_first_gate"))
                    RangeToFirstGate = Enumerable.Repeat((float)rangeVar.Attributes.GetDouble("meters_to_center_of_first_gate", double.NaN), nazVec).ToArray();
                if (GateSize == null && rangeVar.Attributes.Contains("meters_between_gates"))
                    GateSize = Enumerable.Repeat((float)rangeVar.Attributes.GetDouble("meters_between_gates", double.NaN), nazVec).ToArray();

                // --- time coverage
                string start = nc.GetText("time_coverage_start") ?? nc.GetText("start_datetime") ?? nc.GetText("start_time");
                string end = nc.GetText("time_coverage_end") ?? nc.GetText("end_datetime") ?? nc.GetText("end_time");
                // A missing or unparsable start falls back to the first time value as epoch
                // seconds, then to DateTime.MinValue.
                if (start != null && TryParseCfTime(start, out DateTime t0)) StartTime = t0;
                else if (Times != null && Times.Length > 0) StartTime = new DateTime(1970, 1, 1).AddSeconds(Times[0]);
                else StartTime = DateTime.MinValue;
                if (end != null && TryParseCfTime(end, out DateTime t1)) EndTime = t1;
                else if (Times != null && Times.Length > 0) EndTime = StartTime.AddSeconds(Times[Times.Length - 1] - Times[0]);
                else EndTime = DateTime.MaxValue;

                // --- defaults & airborne overrides, then post-defaults
                int nRaysVec = NyquistVelocity != null ? NyquistVelocity.Length : nazVec;
                // Same fixed overrides as in Load for an instrument named "AIR".
                if (InstrumentName == "AIR")
                {
                    Frequencies = new[] { 9.55e9f };
                    PrimaryAxis = "axis_z";
                    ScanMode = new[] { "PPI" };
                    PlatformType = "fixed";
                    UnambiguousRange = new float[nRaysVec];
                    RangeToFirstGate = new float[nRaysVec];
                    GateSize = Enumerable.Repeat(30f, nRaysVec).ToArray();
                }
                // Here NyquistVelocity is never left null: an absent one becomes negative infinity
                // for every ray.
                if (NyquistVelocity == null) NyquistVelocity = Enumerable.Repeat(float.NegativeInfinity, nazVec).ToArray();
                // Unlike Load, these three defaults do not depend on NyquistVelocity, so none of
                // the arrays stays null.
                if (RangeToFirstGate == null)
                {
                    RangeToFirstGate = new float[nRaysVec];
                    Program.Print(System.Drawing.Color.Red, "cfrad", "WARNING: range to first gate array not set. defaulting to 0.");
                }
                if (GateSize == null)
                {
                    GateSize = Enumerable.Repeat(150f, nRaysVec).ToArray();
                    Program.Print(System.Drawing.Color.Red, "cfrad", "WARNING: gate size not set. using 150");
                }
                if (UnambiguousRange == null)
                {
                    UnambiguousRange = new float[nRaysVec];
                    Program.Print(System.Drawing.Color.Red, "cfrad", "WARNING: unambiguous range not set");
                }

                // --- data variables: every numeric 2-D [time, range] variable and every
                // 1-D variable over "n_points", in file order
                NcDimension timeDim = nc.Root.FindDimension("time");
                // The dimension objects are compared by reference below, so only variables
                // declared on these root dimensions match.
                NcDimension rangeDim = nc.Root.FindDimension("range");
                // Ragged files store moments as 1-D arrays over n_points; regular files store them
                // as [time, range].
                var SelectedVariables = nc.Variables
                    .Where(v => NcTypes.IsNumeric(v.Type) &&
                                ((v.Rank == 2 && v.Dimensions[0] == timeDim && v.Dimensions[1] == rangeDim) ||
                                 (v.Rank == 1 && v.Dimensions[0].Name == "n_points")))
                    .ToList();

                // Gate count for regular layouts; ragged layouts replace it with the widest ray.
                int Gates = (int)rangeDim.Length;
                // Ragged handling needs both the gate counts and the start offsets, so one without
                // the other is treated as a regular layout.
                bool UnevenGates = GatesPerRay != null && RayStartIndices != null;
                if (UnevenGates) Gates = GatesPerRay.Max();
                else GatesPerRay = Enumerable.Repeat(Gates, nazVec).ToArray();

                Moments = SelectedVariables.Select(v => v.Name).ToArray();
                // Each missing units attribute falls back to "unk." on its own.
                Units = SelectedVariables.Select(v => v.Attributes.GetString("units", "unk.")).ToArray();

                Data = new float[SelectedVariables.Count][][];
                for (int v = 0; v < SelectedVariables.Count; v++)
                {
                    // The whole variable is read flat; the j * Gates offset below relies on
                    // ray-major order for 2-D variables.
                    float[] flat = SelectedVariables[v].ReadFloats(float.NegativeInfinity);
                    Data[v] = new float[nazVec][];
                    for (int j = 0; j < nazVec; j++)
                    {
                        float[] row = new float[Gates];
                        // Example: ray_start_index [0, 480, 980] with ray_n_gates [480, 500, 490]
                        // gives Gates 500; ray 0 copies 480 values from offset 0 and pads 20.
                        int rs = UnevenGates ? RayStartIndices[j] : j * Gates;
                        int ng = UnevenGates ? GatesPerRay[j] : Gates;
                        Array.Copy(flat, rs, row, 0, ng);
                        // Padding matches the fill value used by Load, so downstream code sees one
                        // sentinel either way.
                        for (int g = ng; g < Gates; g++) row[g] = float.NegativeInfinity;
                        Data[v][j] = row;
                    }
                }
            }
        }

        /// <summary>
        /// Accepts either a "T" or a space separator and drops anything after the seconds, such as
        /// fractions or a trailing Z; strings shorter than 19 characters fail to parse. The result
        /// has unspecified Kind.
        /// </summary>
        private static bool TryParseCfTime(string s, out DateTime t)
        {
            s = s.Trim().Replace(' ', 'T');
            if (s.Length >= 19) s = s.Substring(0, 19);
            return DateTime.TryParseExact(s, @"yyyy'-'MM'-'dd'T'HH':'mm':'ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out t);
        }

        /// <summary>Return a 2-D array of values</summary>
        private float[,] GetMomentData(Microsoft.Research.Science.Data.Variable Moment, int Beams, int Gates, bool UnevenGates = false, int[] NGates = null) { //handles double, short, float, and sbyte directly; other numeric types are converted
            float[,] Array = null;
            Dictionary<string, object> dict = Moment.Metadata.AsDictionary();
            // Default fill value, used when the variable has no _FillValue attribute.
            float MissingValue = -32768;
            float ScaleFactor = 1;
            // Unboxing straight to float throws when the attribute is boxed as double; the second
            // try unboxes the double and narrows it, and any other type leaves the factor at 1.
            if (dict.ContainsKey("scale_factor")) {
                try
                {
                    ScaleFactor = (float)dict["scale_factor"];
                } catch (Exception) {
                    try
                    {
                        ScaleFactor = (float)(double)dict["scale_factor"];
                    }
                    catch (Exception) { }
                }
            }
            float AddOffset = 0;
            // Same two-step unboxing as scale_factor; failure leaves the offset at 0.
            if (dict.ContainsKey("add_offset")) {
                try {
                    AddOffset = (float)dict["add_offset"];
                }
                catch (Exception) {
                    try {
                        AddOffset = (float)(double)dict["add_offset"];
                    }
                    catch (Exception) { }
                }
            }
            // Rank-1 variables hold ragged data; this branch reads RayStartIndices and NGates, so
            // both must be set, as they are for ragged files.
            if (Moment.Dimensions.Count == 1)
            {//Handle 1-D data arrays such as x_min or start_time
                // Replaced in every case below; the fill value is read with the same type as the
                // data.
                float[] Data = new float[1];
                //We check against every possible case to avoid losing any data in the cast
                switch (Moment.TypeOfData.Name)
                {
                    // Each case unboxes _FillValue to the data's own type, so an attribute stored
                    // with another type throws InvalidCastException.
                    case "SByte":
                        //Byte Data - Missing Value Check
                        if (dict.ContainsKey("_FillValue")) { MissingValue = (sbyte)dict["_FillValue"]; }
                        //Check for SByte Data array
                        sbyte[] sat = ((sbyte[])Moment.GetData()).ToArray();
                        Data = new float[sat.Length];
                        for (int i = 0; i < Data.Length; i++)//Cast SByte to Float
                        {
                            Data[i] = sat[i];
                        }
                        break;
                    case "Int16":
                    case "Short":
                        //Short Data - Missing Value Check
                        if (dict.ContainsKey("_FillValue")) { MissingValue = (short)dict["_FillValue"]; }
                        //Check for Short Data array
                        short[] st = ((short[])Moment.GetData()).ToArray();
                        Data = new float[st.Length];
                        for (int i = 0; i < Data.Length; i++)//Cast Short to Float
                        {
                            Data[i] = st[i];
                        }
                        break;
                    case "Single":
                        //Float Data - Missing Value Check
                        if (dict.ContainsKey("_FillValue")) { MissingValue = (float)dict["_FillValue"]; }
                        //Check for Float Data array
                        Data = ((float[])Moment.GetData()).ToArray();
                        break;
                    // Any other numeric type is converted element by element through
                    // Convert.ToSingle.
                    default:
                        if (dict.ContainsKey("_FillValue")) { MissingValue = Convert.ToSingle(dict["_FillValue"]); }
                        System.Array ga = Moment.GetData();
                        Data = new float[ga.Length];
                        for (int i = 0; i < Data.Length; i++)
                        {
                            Data[i] = Convert.ToSingle(ga.GetValue(i));
                        }
                        break;
                }
                // Rows are laid out one after another; ray i starts at its RayStartIndices entry
                // in the flat array.
                Array = new float[Beams, Gates];
                // Rays are laid out one after another in the 1-D array, starting at RayStartIndices
                for (int i = 0; i < Beams; i++) {
                    for (int g = 0; g < NGates[i]; g++) {

                        float Value = Data[RayStartIndices[i] + g];
                        // The fill test runs on the raw value before scaling; negative infinity
                        // stays negative infinity after a positive scale, e.g. raw 100 with scale
                        // 0.5 and offset -10 gives 40.
                        if (Value == MissingValue) { Value = float.NegativeInfinity; }
                        Array[i, g] = (Value * ScaleFactor) + AddOffset;
                    }
                    if (NGates[i] < Gates) { //If the beam has fewer gates than the widest beam, fill the remaining values with negative infinity
                        for (int g = NGates[i]; g < Gates; g++) {
                            Array[i, g] = float.NegativeInfinity;
                        }
                    }
                }
                Data = null;
            }
            else if (Moment.Dimensions.Count == 2)
            {//Handle 2-D data arrays such as density_ray_float1 (moments)
                // Double and Single moments are copied without scale or offset. Int16, SByte and
                // any other numeric type are unpacked.
                switch (Moment.TypeOfData.Name)
                {
                    // Double and Single data are copied as stored; their fill test compares after
                    // narrowing to float.
                    case "Double":
                        if (dict.ContainsKey("_FillValue")) { MissingValue = Convert.ToSingle(dict["_FillValue"]); }
                        double[,] dat = (double[,])Moment.GetData();
                        Array = new float[Beams, Gates];
                        for (int B = 0; B < Beams; B++) {
                            for (int g = 0; g < Gates; g++) {
                                float Value = (float)dat[B, g];
                                if (Value == MissingValue) { Value = float.NegativeInfinity; }
                                Array[B, g] = Value;
                            }
                        }
                        dat = null;
                        break;
                    case "Single":
                        //Float Data - Missing Value Check
                        if (dict.ContainsKey("_FillValue")) { MissingValue = (float)dict["_FillValue"]; }
                        //Check for Float Data array
                        float[,] fat = ((float[,])Moment.GetData());
                        Array = new float[Beams, Gates];
                        for (int B = 0; B < Beams; B++) {
                            for (int g = 0; g < Gates; g++) {
                                float Value = (float)fat[B, g];
                                if (Value == MissingValue) { Value = float.NegativeInfinity; }
                                Array[B, g] = Value;
                            }
                        }
                        fat = null;
                        break;
                    // Packed integer types get scale and offset; e.g. raw -200 with scale 0.01 and
                    // offset 0 gives -2.
                    case "Int16":
                        //Short Data - Missing Value Check
                        if (dict.ContainsKey("_FillValue")) { MissingValue = (short)dict["_FillValue"]; }
                        //Check for Short Data array
                        short[,] sat = (short[,])Moment.GetData();
                        Array = new float[Beams, Gates];
                        for (int B = 0; B < Beams; B++) {
                            for (int g = 0; g < Gates; g++) {
                                float Value = sat[B, g];
                                if (Value == MissingValue) { Value = float.NegativeInfinity; }
                                Array[B, g] = (Value * ScaleFactor) + AddOffset;
                            }
                        }
                        sat = null;
                        break;
                    case "SByte":
                        // The sbyte fill value goes through Convert.ToInt32 first and is then
                        // widened to float.
                        if (dict.ContainsKey("_FillValue")) { MissingValue = Convert.ToInt32(dict["_FillValue"]); }
                        sbyte[,] bt = (sbyte[,])Moment.GetData();
                        Array = new float[Beams, Gates];
                        for (int B = 0; B < Beams; B++)
                        {
                            for (int g = 0; g < Gates; g++)
                            {
                                float Value = bt[B, g];
                                if (Value == MissingValue) { Value = float.NegativeInfinity; }
                                Array[B, g] = (Value * ScaleFactor) + AddOffset;
                            }
                        }
                        bt = null;
                        break;
                    // Other element types are read through Array.GetValue and Convert.ToSingle,
                    // then scaled like the integer cases.
                    default:
                        if (dict.ContainsKey("_FillValue")) { MissingValue = Convert.ToSingle(dict["_FillValue"]); }
                        System.Array gen = Moment.GetData();
                        Array = new float[Beams, Gates];
                        for (int B = 0; B < Beams; B++)
                        {
                            for (int g = 0; g < Gates; g++)
                            {
                                float Value = Convert.ToSingle(gen.GetValue(B, g));
                                if (Value == MissingValue) { Value = float.NegativeInfinity; }
                                Array[B, g] = (Value * ScaleFactor) + AddOffset;
                            }
                        }
                        gen = null;
                        break;
                }
            }
            // Every gate of every ray is written in both branches, either with data or with
            // negative infinity.
            return Array;
        }
        /// <summary>
        /// Null when the variable is absent; the cast requires int storage.
        /// </summary>
        private int[] GetIntegerArray1D(string Name) {
            return VariableIDs.ContainsKey(Name) ? ((int[])NCData.Variables.GetByID(VariableIDs[Name]).GetData()).ToArray() : null;
        }
        /// <summary>
        /// The cast requires float storage; a double-stored variable throws, which Load's try/catch
        /// pairs rely on to fall back to the double reader.
        /// </summary>
        private float[] GetFloatArray1D(string Name) {
            return VariableIDs.ContainsKey(Name) ? ((float[])NCData.Variables.GetByID(VariableIDs[Name]).GetData()).ToArray() : null;
        }
        /// <summary>
        /// Scalar variables return a one-element array; both the scalar unbox and the array cast
        /// require double storage.
        /// </summary>
        private double[] GetDoubleArray1D(string Name) {
            if (VariableIDs.ContainsKey(Name)) {
                Microsoft.Research.Science.Data.Variable v = NCData.Variables.GetByID(VariableIDs[Name]);
                if (v.Dimensions.Count == 0) {
                    return new double[] { (double)(v.GetData().GetValue(0)) };
                }
                return ((double[])v.GetData()).ToArray();
            }
            return null;
        }
        /// <summary>
        /// Replaced by both loaders with the file's primary_axis text, or with "axis_z" when that
        /// text is empty.
        /// </summary>
        public string PrimaryAxis = "UNKNOWN"; // axis_z, axis_x, axis_y_prime, axis_y, etc.

        /// <summary>
        /// HDF5 attribute metadata (legacy path) via a file-scoped handle.
        /// </summary>
        private Dictionary<string, List<string>> GetHDF5Metadata()
        {
            // Zero marks "no handle"; only a positive handle is closed in the catch, since
            // H5F.open reports failure with a negative value.
            long fileId = 0;
            try
            {
                fileId = H5F.open(df.FilePath, H5F.ACC_RDONLY);
                var attrs = HDFExtensions.ReadMetadataKeys(fileId);
                H5F.close(fileId);
                return attrs;
            }
            catch (Exception) { if (fileId > 0) H5F.close(fileId); }
            return null;
        }

        /// <summary>HDF5 attribute read (legacy path) via a file-scoped handle.</summary>
        private string GetHDF5MetadataCharacterArray(string Name)
        {
            long fileId = 0;
            try
            {
                fileId = H5F.open(df.FilePath, H5F.ACC_RDONLY);
                string s = HDFExtensions.ReadMetadata(fileId, Name);
                // The value is cut at its first NUL; a value without one makes Substring throw,
                // and the method then returns "".
                s = s.Substring(0, s.IndexOf('\0'));
                H5F.close(fileId);
                return s;
            }
            catch (Exception) { if (fileId > 0) H5F.close(fileId); }
            return "";
        }

        /// <summary>HDF5 dataset read (legacy path) via a file-scoped handle.</summary>
        private string GetHDF5CharacterArray(string Name)
        {
            long fileId = 0;
            try
            {
                fileId = H5F.open(df.FilePath, H5F.ACC_RDONLY);
                var result = HDFExtensions.Read1DArray<byte>(fileId, Name);
                byte[] bytes = result.ToArray();
                // The bytes are decoded as UTF-8, with NUL padding removed and whitespace trimmed.
                string v = Encoding.UTF8.GetString(bytes).Replace("\0", "").Trim();
                H5F.close(fileId);
                // Cleared after the close so the handle is not held as open.
                fileId = 0;
                return v;
            }
            catch (Exception) { if (fileId > 0) H5F.close(fileId); }
            return "";
        }

        private int[] GetHDF5IntegerArray(string Name)
        {
            long fileId = 0;
            try
            {
                fileId = H5F.open(df.FilePath, H5F.ACC_RDONLY);
                var result = HDFExtensions.Read1DArray<int>(fileId, Name);
                int[] data = result.ToArray();
                H5F.close(fileId);
                return data.Length == 0 ? null : data;
            }
            catch (Exception) { if (fileId > 0) H5F.close(fileId); }
            return null;
        }

        /// <summary>
        /// An empty dataset is returned as null, the same as a missing one, so the netCDF lookups
        /// in Load take over.
        /// </summary>
        private float[] GetHDF5FloatArray(string Name)
        {
            long fileId = 0;
            try
            {
                // Get the HDF5 reader for a given variable name
                fileId = H5F.open(df.FilePath, H5F.ACC_RDONLY);
                var result = HDFExtensions.Read1DArray<float>(fileId, Name);
                float[] data = result.ToArray();
                H5F.close(fileId);
                return data.Length == 0 ? null : data;
            }
            catch (Exception) { if (fileId > 0) H5F.close(fileId); }
            return null;
        }

        /// <summary>
        /// Accepts float or double storage and always returns floats; other element types or an
        /// absent variable give null.
        /// </summary>
        private float[] GetFloatOrDoubleArray1D(string Name)
        {
            if (VariableIDs.ContainsKey(Name))
            {
                var array = NCData.Variables.GetByID(VariableIDs[Name]).GetData();
                if (array is float[])
                {
                    return ((float[])array).ToArray();
                }
                else if (array is double[])
                {
                    return ((double[])array).Select(x => (float)x).ToArray();
                }
                else
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Best-effort text metadata read through the GURU.Core netCDF reader, used when the
        /// HDF5 reads left the platform type, primary axis or sweep mode empty.
        /// </summary>
        private void ReadTextNative(DataFile df)
        {
            try
            {
                // Fills only fields still empty after the HDF5 reads; site and instrument names
                // keep their current value when the text is absent.
                using (NetCDFFile nc = NetCDFFile.Open(df.FilePath))
                {
                    if (string.IsNullOrEmpty(PlatformType)) PlatformType = nc.GetText("platform_type") ?? "";
                    if (string.IsNullOrEmpty(PrimaryAxis)) PrimaryAxis = nc.GetText("primary_axis") ?? "";
                    if (ScanMode == null || ScanMode.Length == 0)
                    {
                        var sm = nc.Variable("sweep_mode");
                        ScanMode = sm != null ? sm.ReadStrings() : new string[0];
                    }
                    if (string.IsNullOrEmpty(SiteName) || SiteName == "UNKNOWN") SiteName = nc.GetText("site_name") ?? SiteName;
                    if (string.IsNullOrEmpty(InstrumentName) || InstrumentName == "UNKNOWN") InstrumentName = nc.GetText("instrument_name") ?? InstrumentName;
                }
            }
            catch (Exception ex)
            {
                // A read failure is printed in orange and the load goes on with whatever fields
                // are set.
                Program.Print(System.Drawing.Color.Orange, "cfrad", "text fallback failed: " + ex.Message);
            }
            // Never leave nulls in fields the UI reads unconditionally.
            if (PlatformType == null) PlatformType = "";
            if (PrimaryAxis == null) PrimaryAxis = "";
            if (ScanMode == null) ScanMode = new string[0];
        }

        /// <summary>
        /// Some airborne files carry azimuth and elevation as copies of the platform-relative
        /// <c>rotation</c>/<c>tilt</c>. When that is the case for nearly all rays, the
        /// earth-relative angles are recomputed from rotation, roll, tilt, heading and pitch.
        /// </summary>
        private void RepairAirborneGeoreference()
        {
            // Fires only on the airborne convention (axis_y_prime), whose rotation/tilt/heading/roll/pitch
            // are platform-relative and whose azimuth/elevation are the earth-relative derivation.
            if ((PrimaryAxis ?? "").Trim().ToLowerInvariant() != "axis_y_prime") return;
            // Every angle array is needed for the transform, so any missing one leaves the angles
            // untouched.
            if (Azimuths == null || Elevations == null || RotationAngles == null ||
                Tilt == null || Heading == null || Pitch == null || Roll == null) return;

            int N = Azimuths.Length;
            // Arrays of unequal length are not indexed ray by ray, so no repair happens.
            if (Elevations.Length != N || RotationAngles.Length != N || Tilt.Length != N ||
                Heading.Length != N || Pitch.Length != N || Roll.Length != N) return;

            // Counts rays whose azimuth is within 0.01 degree of the bounded rotation and whose
            // elevation is within 0.01 degree of tilt.
            int converged = 0;
            for (int k = 0; k < N; k++)
                if (AngleMath.GetAzimuthalSeparation(Azimuths[k], AngleMath.BoundAngle(RotationAngles[k])) < 1e-2 &&
                    Math.Abs(Elevations[k] - Tilt[k]) < 1e-2)
                    converged++;
            // At least 95 percent of rays must match; with 400 rays, 380 are needed.
            if (converged < 0.95 * N) return;

            // fill-value aware: never feed missing-data sentinels to sin/cos
            Func<float, bool> ok = v => !float.IsNaN(v) && !float.IsInfinity(v) && Math.Abs(v) < 1000f;

            // Rays with any non-finite or out-of-range input keep their original angles and are
            // not counted.
            int repaired = 0;
            for (int k = 0; k < N; k++)
            {
                if (!(ok(RotationAngles[k]) && ok(Tilt[k]) && ok(Heading[k]) && ok(Pitch[k]) && ok(Roll[k])))
                    continue;
                // Roll adds to the beam's rotation about the platform axis.
                double totalRot = AngleMath.Radians(RotationAngles[k] + Roll[k]);
                double tiltRad = AngleMath.Radians(Tilt[k]);
                double headingRad = AngleMath.Radians(Heading[k]);
                double pitchRad = AngleMath.Radians(Pitch[k]);

                // transform the beam angles with respect to the earth
                double ac = -Math.Cos(totalRot) * Math.Sin(headingRad) * Math.Cos(tiltRad) * Math.Sin(pitchRad)
                          + Math.Cos(headingRad) * Math.Sin(totalRot) * Math.Cos(tiltRad)
                          + Math.Sin(headingRad) * Math.Cos(pitchRad) * Math.Sin(tiltRad);
                double an = -Math.Cos(totalRot) * Math.Cos(headingRad) * Math.Cos(tiltRad) * Math.Sin(pitchRad)
                          - Math.Sin(headingRad) * Math.Sin(totalRot) * Math.Cos(tiltRad)
                          + Math.Cos(pitchRad) * Math.Cos(headingRad) * Math.Sin(tiltRad);
                double cr = Math.Cos(pitchRad) * Math.Cos(totalRot) * Math.Cos(tiltRad)
                          + Math.Sin(pitchRad) * Math.Sin(tiltRad);
                Azimuths[k] = (float)AngleMath.BoundAngle(AngleMath.Degrees(Math.Atan2(ac, an)));
                // The sine is clamped to [-1, 1] so rounding just past 1 cannot make Asin return
                // NaN.
                Elevations[k] = (float)AngleMath.Degrees(Math.Asin(Math.Max(-1.0, Math.Min(1.0, cr))));
                repaired++;
            }
            // Set only when at least one ray was recomputed.
            AzElFromPlatformAngles = repaired > 0;
            Program.Print(System.Drawing.Color.Orange, "cfrad",
                "azimuth/elevation were platform-relative (copies of rotation/tilt); recomputed " +
                "earth-relative angles for " + repaired + " of " + N + " rays.");
        }

        /// <summary>
        /// True when a sweep should be treated as airborne-vertical per the CfRadial 1.x
        /// convention.
        /// </summary>
        public static bool IsAirborneVertical(CFRadialVolume cf, int sweep)
        {
            string axis = (cf.PrimaryAxis ?? "").Trim().ToLowerInvariant();
            string plat = (cf.PlatformType ?? "").Trim().ToLowerInvariant();
            // Any volume without rotation data is never airborne-vertical, whatever its axis or
            // platform.
            if (cf.RotationAngles == null) return false;   // only systems carrying rotation data qualify

            // The airborne convention (axis_y_prime) measures along the platform's axis.
            if (axis == "axis_y_prime") return true;

            // Aircraft fore/aft/tail platforms always measure along the platform's axis.
            if (plat == "aircraft_fore" || plat == "aircraft_aft" || plat == "aircraft_tail") return true;

            // Other aircraft platforms count only when the sweep is an elevation-surveillance sweep.
            if (plat.StartsWith("aircraft") && cf.ScanMode != null && cf.ScanMode.Length > 0)
            {
                // A sweep index beyond ScanMode uses the first entry, so a single default mode
                // applies to every sweep.
                string mode = cf.ScanMode[sweep < cf.ScanMode.Length ? sweep : 0].Trim().ToLowerInvariant();
                if (mode == "elevation_surveillance")
                    return true;
            }

            return false;
        }

        private double[] GetHDF5DoubleArray(string Name)
        {
            long fileId = 0;
            try
            {
                fileId = H5F.open(df.FilePath, H5F.ACC_RDONLY);
                var result = HDFExtensions.Read1DArray<double>(fileId, Name);
                double[] data = result.ToArray();
                H5F.close(fileId);
                return data.Length == 0 ? null : data;
            }
            catch (Exception) { if (fileId > 0) H5F.close(fileId); }
            return null;
        }

        private string[] GetHDF5CharacterArray2D(string Name)
        {
            long fileId = 0;
            try
            {
                // Read2DArray reports the row and column counts of the fixed-width character
                // array.
                fileId = H5F.open(df.FilePath, H5F.ACC_RDONLY);
                var result = HDFExtensions.Read2DArray<byte>(fileId, Name, out var rows, out var cols);
                var bytes = result;

                string[] values = new string[rows];
                // Row i occupies bytes i*cols to i*cols+cols-1; e.g. with 32 columns, row 2 starts
                // at byte 64.
                for (int i = 0; i < rows; i++)
                    values[i] = Encoding.UTF8.GetString(bytes, i * cols, cols).Replace("\0", "").Trim();

                H5F.close(fileId);
                fileId = 0;
                return values;
            }
            catch (Exception) { if (fileId > 0) H5F.close(fileId); }
            return null;
        }

        /// <summary>Correct for Lidar NetCDFs</summary>
        public static string GetSensorName(DataFile df)
        {
            // Sensor-name lookup through the Microsoft.Research.Science.Data dataset, with the
            // same naming rule as GetSensorNameNetCDF.
            Microsoft.Research.Science.Data.NetCDF4.NetCDFDataSet CD = new NetCDFDataSet(df.FilePath);
            Dictionary<string, object> Attributes = CD.Metadata.AsDictionary();
            Dictionary<string, int> VariableIDs = new Dictionary<string, int>();
            foreach (Microsoft.Research.Science.Data.Variable v in CD.Variables)
            {
                VariableIDs.Add(v.Name, v.ID);
            }
            string site = Attributes.ContainsKey("site_name") ? Attributes["site_name"].ToString() : null;
            // The instrument_name attribute is required here; the dictionary indexer throws when
            // it is absent.
            string name = Attributes["instrument_name"].ToString();
            //Sometimes changed to "frequencies" in Sigma C-Band format
            float[] freqs = new float[1];
            // A missing or non-float frequency variable leaves the single zero entry, so freqs[0]
            // stays readable.
            try
            {
                freqs = ((float[])CD.Variables.GetByID(VariableIDs["frequency"]).GetData()).ToArray();
            } catch (Exception) { }
            // Errors while disposing the dataset are ignored.
            try { CD.Dispose(); } catch (Exception) { }

            // The longer of site and instrument name is chosen, with the instrument name kept when
            // it contains either tested substring.
            string radar = name;
            if (site != null && site.Length > name.Length)
            {
                radar = site;
            }
            if (name.Contains("DOW") || name.Contains("COW"))
            {
                radar = name;
            }
            return radar + " (" + Radar.GetBand(freqs[0]) + ")";
        }

        public static bool isCFRadial(Stream s)
        {
            return true;
        }
    }
}
