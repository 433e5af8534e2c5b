/*
 * Reads a CF-Radial radar volume into public arrays: name strings, per-ray angles and times,
 * per-sweep indices, per-ray gate geometry, and a moment × ray × gate data cube. Load first reads
 * a few attributes and character arrays through HDF5 under a static lock. It then opens the same
 * file as a NetCDF data set and maps variable names to IDs, which every 1D getter needs. After
 * that it fills gaps with defaults, works out the start and end times, and picks the largest
 * variables as moments, each decoded by GetMomentData into a dense grid. GetSensorName opens the
 * file on its own to build a display name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using Microsoft.Research.Science.Data;
using Microsoft.Research.Science.Data.NetCDF4;

using GURU2;
using GURU2.Utilities;
using GURU2.Data;
using GURU2.Data.DataSources;

using HDF.PInvoke;

using ICSharpCode.SharpZipLib.Zip.Compression;
using System.Drawing;

namespace GURU2.Data
{
    /// <summary>
    /// NetCDF 3 CF Radial Data reader
    /// </summary>
    public class CFRadialVolume
    {
        /// <summary>
        /// Static monitor object: the HDF5 reads in Load, across all instances, run one at a time
        /// while holding it; the array itself carries no data.
        /// </summary>
        public static int[] HDFLock = new int[1];
        /// <summary>
        /// Stays "UNKNOWN" unless Load finds a non-empty site or instrument name.
        /// </summary>
        public string RadarName = "UNKNOWN";
        public string SiteName = "UNKNOWN";
        public string InstrumentName = "UNKNOWN";
        public string PlatformType = "UNKNOWN";
        public string PrimaryAxis = "UNKNOWN";
        /// <summary>
        /// One entry per row of the sweep_mode character array when read from the file, otherwise a
        /// single default entry.
        /// </summary>
        public string[] ScanMode = null;
        public string[] Moments;
        public string[] Units;
        public float[] Azimuths;
        public float[] Elevations;
        public float[] RotationAngles;
        public float[] Ranges;
        /// <summary>
        /// Indexed [moment][ray][gate], with the moment index matching Moments and Units; fill
        /// values and gates past a ray's own count hold negative infinity.
        /// </summary>
        public float[][][] Data;
        /// <summary>
        /// Raw values of the time variable; they are treated as seconds since the Unix epoch only
        /// in the last time fallback.
        /// </summary>
        public double[] Times;
        public float[] RotationCorrections;
        public DateTime StartTime;
        public DateTime EndTime;
        public float[] Frequencies = null;

        public double[] Latitude = null;
        public double[] Longitude = null;
        public double[] Altitude = null;
        public float[] Heading = null;
        public float BeamSize = float.NegativeInfinity;

        /// <summary>
        /// These four are per-ray arrays; when the file lacks one and NyquistVelocity exists, Load
        /// builds it with NyquistVelocity's length.
        /// </summary>
        public float[] RangeToFirstGate;
        public float[] GateSize;       
        public float[] NyquistVelocity;
        public float[] UnambiguousRange;

        public float[] FixedAngles = null;
        /// <summary>
        /// Taken straight from sweep_start_ray_index and sweep_end_ray_index, null when the
        /// variable is absent.
        /// </summary>
        public int[] SweepStartIndices = null;
        public int[] SweepEndIndices = null;
        /// <summary>
        /// Read from ray_n_gates when present, otherwise filled in Load with Ranges.Length for
        /// every ray.
        /// </summary>
        public int[] GatesPerRay = null;
        /// <summary>
        /// Offset of each ray's first gate inside flat 1D moment variables; GetMomentData reads it
        /// for those variables.
        /// </summary>
        public int[] RayStartIndices = null;
        public float[] Roll;
       
        private string SourcePath;
        /// <summary>
        /// Kept because each HDF5 helper reopens the file from df.FilePath on every call.
        /// </summary>
        private DataFile df = null;

        /// <summary>
        /// Open only during Load: it is disposed and set to null at the end, so the 1D getters work
        /// only inside Load.
        /// </summary>
        NetCDFDataSet NCData = null;
        /// <summary>
        /// Name-to-ID map of the NetCDF variables; a missing name makes the 1D getters return null.
        /// </summary>
        Dictionary<string, int> VariableIDs = null;

        /// <summary>
        /// Any exception from Load is caught and its message and stack trace are printed in red, so
        /// the object may come back with only the fields set before the failure and the rest null
        /// or default.
        /// </summary>
        public CFRadialVolume(DataFile df)
        {
            SourcePath = df.FilePath;

            try
            {
                Load(df);
            }
            catch (Exception e)
            {
                Program.Print(Color.Red, "CFRadial", e.Message);
                Program.Print(Color.Red, "CFRadial", e.StackTrace);
            }
        }

        /// <summary>
        /// Load specified CFRadial standalone file with finite arrays. EG NETCDF3 
        /// CFRadial archive files.       
        /// </summary>
        /// <param name="df">CFRadial data file</param>
        public void Load(DataFile df)
        {
            string path = df.FilePath;
            // Must be set before the HDF5 helpers run, since they read df.FilePath.
            this.df = df;
            lock (HDFLock)
            {
                Dictionary<string, List<string>> md = GetHDF5Metadata();
                // The HDF5 helpers swallow every exception and return "" or null, so these reads
                // can fail quietly and the defaults below take over.
                PlatformType = GetHDF5CharacterArray("platform_type");
                PrimaryAxis = GetHDF5CharacterArray("primary_axis");
                ScanMode = GetHDF5CharacterArray2D("sweep_mode");
                
                SiteName = GetHDF5MetadataCharacterArray("site_name");
                InstrumentName = GetHDF5MetadataCharacterArray("instrument_name");

                // Null when the HDF5 read fails or finds an empty array, which triggers the NetCDF
                // fallbacks below.
                Frequencies = GetHDF5FloatArray("frequencies");
            }
            // Empty strings from failed HDF5 reads fall back to a fixed platform, the z axis and
            // azimuth surveillance.
            if (PlatformType.Length == 0) PlatformType = "fixed";
            if (PrimaryAxis.Length == 0) PrimaryAxis = "axis_z";
            if (ScanMode == null || ScanMode.Length == 0) ScanMode = new string[] { "azimuth_surveillance" };

            // Global attributes of this data set feed the time parsing below.
            NCData = new NetCDFDataSet(df.FilePath, ResourceOpenMode.ReadOnly);           
            MetadataDictionary md2 = NCData.Metadata;

            Dictionary<string, object> Metadata = md2.AsDictionary();

            VariableIDs = new Dictionary<string, int>();
            // Built before any Get*Array1D call, since those look names up here.
            foreach (Variable v in NCData.Variables) VariableIDs.Add(v.Name, v.ID);



            // Instrument name is checked second, so it wins: site "A" and instrument "B" give
            // RadarName "B".
            if (SiteName != null && SiteName != "UNKNOWN" && SiteName.Length > 0) RadarName = SiteName;
            if (InstrumentName != null && InstrumentName != "UNKNOWN" && InstrumentName.Length > 0) RadarName = InstrumentName;
            

            // Tried in order: the HDF5 result, then "frequencies", then "frequency", then a
            // one-element negative-infinity array, so Frequencies[0] always exists after this.
            if (Frequencies == null) Frequencies = GetFloatArray1D("frequencies");
            if (Frequencies == null) Frequencies = GetFloatArray1D("frequency");
            if (Frequencies == null || Frequencies.Length == 0) Frequencies = new float[] { float.NegativeInfinity };

            // Each getter casts GetData to its exact array type, so a variable stored at the other
            // precision throws InvalidCastException; the catch retries with the float getter and
            // widens each value to double. A missing variable returns null without throwing.
            try { Latitude = GetDoubleArray1D("latitude"); } catch { var lat = GetFloatArray1D("latitude"); Latitude = new double[lat.Length]; for (int i = 0; i < lat.Length; i++)  Latitude[i] = lat[i];  }
            try { Longitude = GetDoubleArray1D("longitude"); } catch { var lat = GetFloatArray1D("longitude"); Longitude = new double[lat.Length]; for (int i = 0; i < lat.Length; i++) Longitude[i] = lat[i]; }
            try { Altitude = GetDoubleArray1D("altitude"); } catch { var lat = GetFloatArray1D("altitude"); Altitude = new double[lat.Length]; for (int i = 0; i < lat.Length; i++) Altitude[i] = lat[i]; }
            // Heading, ray_start_range, ray_gate_spacing, unambiguous_range, rotation, range and
            // roll are read only as float, with no double retry.
            Heading = GetFloatArray1D("heading");
            // Same float-then-double retry as above, here narrowing doubles to float; one angle
            // per sweep.
            try { FixedAngles = GetFloatArray1D("fixed_angle"); } catch { FixedAngles = GetDoubleArray1D("fixed_angle").Select(x => (float)x).ToArray(); }
            RangeToFirstGate = GetFloatArray1D("ray_start_range");
            GateSize = GetFloatArray1D("ray_gate_spacing");
            try { NyquistVelocity = GetFloatArray1D("nyquist_velocity"); } catch { NyquistVelocity = GetDoubleArray1D("nyquist_velocity").Select(x => (float)x).ToArray(); }
            UnambiguousRange = GetFloatArray1D("unambiguous_range");

            SweepStartIndices = GetIntegerArray1D("sweep_start_ray_index");
            SweepEndIndices = GetIntegerArray1D("sweep_end_ray_index");


            // Null when ray_n_gates is absent; the moment setup below fills it in that case.
            GatesPerRay = GetIntegerArray1D("ray_n_gates");
            RayStartIndices = GetIntegerArray1D("ray_start_index");

            // Negative azimuths get 360 added, so -10 becomes 350; values in [-360, 0) end up in
            // [0, 360).
            try { Azimuths = GetFloatArray1D("azimuth").Select(x => x < 0 ? x + 360 : x).ToArray(); } catch { Azimuths = GetDoubleArray1D("azimuth").Select(x => x < 0 ? (float)x + 360 : (float)x).ToArray(); }
            try { Elevations = GetFloatArray1D("elevation"); } catch { Elevations = GetDoubleArray1D("elevation").Select(x => (float)x).ToArray(); }           
            RotationAngles = GetFloatArray1D("rotation");            
            Ranges = GetFloatArray1D("range");          
            Times = GetDoubleArray1D("time");
            Roll = GetFloatArray1D("roll");
            
            // Needs a variable named range: without one this indexer throws KeyNotFoundException,
            // which the constructor reports.
            Dictionary<string, object> rng = NCData.Variables.GetByID(VariableIDs["range"]).Metadata.AsDictionary();

            // Builds the missing per-ray first-gate range from the range variable's attribute,
            // using NyquistVelocity's length as the ray count: 720 Nyquist values and an attribute
            // of 2125 give 720 entries of 2125.
            if(RangeToFirstGate == null && NyquistVelocity != null && rng.ContainsKey("meters_to_center_of_first_gate"))
            {
                RangeToFirstGate = new float[NyquistVelocity.Length];
                float val = Convert.ToSingle(rng["meters_to_center_of_first_gate"]);
                for (int i = 0; i < RangeToFirstGate.Length; i++) RangeToFirstGate[i] = val;
            }
            // Same per-ray fill for gate spacing from meters_between_gates.
            if (GateSize == null && NyquistVelocity != null && rng.ContainsKey("meters_between_gates"))
            {
                GateSize = new float[NyquistVelocity.Length];
                float val = Convert.ToSingle(rng["meters_between_gates"]);
                for (int i = 0; i < GateSize.Length; i++) GateSize[i] = val;
            }

            // Times are taken from start_datetime, then start_time, then time_coverage_start, then
            // the time variable. The format accepts exactly yyyy-MM-ddTHH:mm:ssZ, a 20-character
            // string.
            if (Metadata.ContainsKey("start_datetime"))
            {
                string s = Metadata["start_datetime"].ToString();
                string e = Metadata["end_datetime"].ToString();
                // Longer strings, such as ones with fractional seconds, keep their first 19
                // characters plus "Z": a 24-character value ending ".123Z" loses the fraction.
                if (s.Length > 20) s = s.Substring(0, 19) + "Z"; // SPOL RADAR
                if (e.Length > 20) e = e.Substring(0, 19) + "Z"; // SPOL RADAR
                StartTime = DateTime.ParseExact(s, "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", CultureInfo.InvariantCulture);
                EndTime = DateTime.ParseExact(e, "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", CultureInfo.InvariantCulture);
            }
            else if (Metadata.ContainsKey("start_time"))
            {
                // Used as stored with no trimming; any other layout throws FormatException, which
                // reaches the constructor's catch.
                StartTime = DateTime.ParseExact(
                    Metadata["start_time"].ToString(),
                   "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'",
                   CultureInfo.InvariantCulture);
                EndTime = DateTime.ParseExact(
                    Metadata["end_time"].ToString(),
                   "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'",
                   CultureInfo.InvariantCulture);
            }
            else if (Metadata.ContainsKey("time_coverage_start"))
            {
                StartTime = DateTime.ParseExact(
                    Metadata["time_coverage_start"].ToString(),
                   "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'",
                   CultureInfo.InvariantCulture);
                EndTime = DateTime.ParseExact(
                    Metadata["time_coverage_end"].ToString(),
                   "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'",
                   CultureInfo.InvariantCulture);
            }
            else
            {
                try
                {
                    // Treats the first and last time values as seconds after midnight, 1 January
                    // 1970. A null or empty Times throws here, and the catch then spans the widest
                    // possible range.
                    StartTime = new DateTime(1970, 1, 1).AddSeconds(Times[0]);
                    EndTime = new DateTime(1970, 1, 1).AddSeconds(Times[Times.Length - 1]);
                }
                catch { StartTime = DateTime.MinValue; EndTime = DateTime.MaxValue; }
            }

            // For instrument "AIR", the file's frequency, axis, scan mode and platform are
            // replaced with fixed values. With NyquistVelocity present, each ray also gets a 30 m
            // gate size and zero unambiguous range and first-gate range, overriding what was read.
            if (InstrumentName == "AIR")
            {
                Frequencies = new float[] { 9.55E9f };
                PrimaryAxis = "axis_z";
                ScanMode = new string[] { "PPI" };
                PlatformType = "fixed";

                if (NyquistVelocity != null)
                {
                GateSize = new float[NyquistVelocity.Length];
                UnambiguousRange = new float[NyquistVelocity.Length];
                RangeToFirstGate = new float[NyquistVelocity.Length];
                GateSize = new float[NyquistVelocity.Length]; for (int i = 0; i < GateSize.Length; i++) GateSize[i] = 30f;
                }
                
            }

            // Last-resort defaults, applied only when NyquistVelocity exists (otherwise the arrays
            // stay null): zero first-gate range, 150 m gates, zero unambiguous range, each with a
            // printed warning.
            if (RangeToFirstGate == null && NyquistVelocity != null)
            {
                RangeToFirstGate = new float[NyquistVelocity.Length];
                Program.Print(Color.Red, "cfrad", "WARNING: range to first gate array not set. defaulting to 0.");

            }

            if (GateSize == null && NyquistVelocity != null)
            {
                GateSize = new float[NyquistVelocity.Length]; for (int i = 0; i < GateSize.Length; i++) GateSize[i] = 150f;
                Program.Print(Color.Red, "cfrad", "WARNING: gate size not set. using 150");
                
            }

            if (UnambiguousRange == null && NyquistVelocity != null)
            {
                UnambiguousRange = new float[NyquistVelocity.Length];
                Program.Print(Color.Red, "cfrad", "WARNING: unambiguous range not set");
            }

            // Element count of each variable is the product of its dimension lengths. The largest
            // count marks the moment fields: 720 rays × 1000 gates gives 720000 for 2D moments,
            // and flat 1D moments have the sum of ray_n_gates. Max throws
            // InvalidOperationException if the file has no variables.
            int MaxVariableSize = NCData.Variables.Select(x =>
            {
                int size = 1;
                foreach (var dim in x.Dimensions) { size *= dim.Length; }
                return size;
            }).Max();

            // Any variable whose element count equals the maximum counts as a moment; Reverse
            // flips file order.
            var Variables = NCData.Variables.Where(x =>
            {
                int size = 1;
                foreach (var dim in x.Dimensions) { size *= dim.Length; }
                return size == MaxVariableSize;
            }).Reverse().ToArray();

            // Ray count and default grid width; Gates_Len is widened below for uneven rays.
            int Azimuths_Len = Azimuths.Length;
            int Gates_Len = Ranges.Length;

            // Moments, Units and Data share one index per variable.
            Moments = Variables.Select(x => x.Name).ToArray();

            try
            {
                // One moment without a units attribute makes the whole projection throw, and then
                // every unit becomes "unk.".
                Units = Variables.Select(x => x.Metadata.AsDictionary()["units"].ToString()).ToArray();
            } catch
            {
                Units = new string[Variables.Length];
                for (int i = 0; i < Units.Length; i++) Units[i] = "unk.";
            }
            bool UnevenRays = false;
            // A ray_n_gates variable means flat, per-ray-length storage, so the grid is as wide as
            // the longest ray: counts {800, 1000, 950} give 1000 columns, and the shorter rays are
            // padded.
            if (VariableIDs.ContainsKey("ray_n_gates"))
            {
                UnevenRays = true;
                Gates_Len = GatesPerRay.Max();
            }
            else
            {
                // With uniform rays, every ray is given Ranges.Length gates, the same width passed
                // to GetMomentData.
                GatesPerRay = new int[Azimuths_Len];
                for (int i = 0; i < GatesPerRay.Length; i++) GatesPerRay[i] = Gates_Len;
            }
               
            // Copies each dense grid into jagged arrays of Gates_Len floats per ray.
            this.Data = new float[Variables.Length][][];
            for (int i = 0; i < Variables.Length; i++)
            {
                var grid = GetMomentData(Variables[i], Azimuths_Len, Gates_Len, UnevenRays, GatesPerRay);
                this.Data[i] = new float[Azimuths.Length][];
                for (int j = 0; j < Azimuths.Length; j++)
                {
                    this.Data[i][j] = new float[Gates_Len];
                    for (int k = 0; k < Gates_Len; k++)
                    {
                        this.Data[i][j][k] = grid[j,k];
                    }
                }
            }

            md2 = null;
            Metadata = null;

            // After this the NetCDF 1D getters no longer work, because NCData is null.
            NCData.Dispose();
            NCData = null;

        }

        /// <summary>
        /// Decodes one moment into a Beams × Gates grid. scale_factor and add_offset default to 1
        /// and 0 and are read as boxed float, else boxed double; any other attribute type keeps the
        /// default. The fill value defaults to -32768 unless _FillValue is given. Variables with
        /// other than one or two dimensions leave the result null.
        /// </summary>
        private float[,] GetMomentData(Variable Moment, int Beams, int Gates, bool UnevenGates = false, int[] NGates = null)
        {
            var MomentMetadata = Moment.Metadata.AsDictionary();
            float FillValue = -32768f;
            float ScaleFactor = 1;
            if (MomentMetadata.ContainsKey("scale_factor")) 
            { 
                try { ScaleFactor = (float)MomentMetadata["scale_factor"]; } catch (Exception) {
                    try { ScaleFactor = (float)(double)MomentMetadata["scale_factor"]; } catch (Exception) { }
                }
            }
            float Offset = 0;
            if (MomentMetadata.ContainsKey("add_offset"))
            {
                try { Offset = (float)MomentMetadata["add_offset"]; } catch (Exception) {
                    try { Offset = (float)(double)MomentMetadata["add_offset"]; } catch (Exception) { }
                }

            }

            float[,] MomentData = null;
            // Flat storage: rays are packed end to end, and each one is read from RayStartIndices
            // using its own gate count.
            if(Moment.Dimensions.Count == 1) // True Flat Array
            {
                float[] MomentDataRaw = new float[1];
                switch (Moment.TypeOfData.Name)
                {
                    
                    case "SByte":
                        if (MomentMetadata.ContainsKey("_FillValue")) FillValue = (sbyte)MomentMetadata["_FillValue"];
                        sbyte[] dataByte = ((sbyte[])Moment.GetData()).ToArray();
                        MomentDataRaw = new float[dataByte.Length];
                        for (int i = 0; i < MomentDataRaw.Length; i++) MomentDataRaw[i] = dataByte[i];
                        break;
                    case "Int16":
                    case "Short":
                        if (MomentMetadata.ContainsKey("_FillValue")) FillValue = (short)MomentMetadata["_FillValue"];
                        short[] dataShort = ((short[])Moment.GetData()).ToArray();
                        MomentDataRaw = new float[dataShort.Length];
                        for (int i = 0; i < MomentDataRaw.Length; i++) MomentDataRaw[i] = dataShort[i];
                        break;
                    case "Single":
                        if (MomentMetadata.ContainsKey("_FillValue")) FillValue = (float)MomentMetadata["_FillValue"];
                        MomentDataRaw = ((float[])Moment.GetData()).ToArray();
                        break;
                }
                MomentData = new float[Beams, Gates];
                for (int beam = 0; beam < Beams; beam++)
                {
                    // Reads NGates[beam] values starting at RayStartIndices[beam]: if ray 3 starts
                    // at 2400, gate 5 is element 2405.
                    for (int gate = 0; gate < NGates[beam]; gate++)
                    {
                        float MomentVal = MomentDataRaw[RayStartIndices[beam] + gate];

                        // The fill test uses the raw value before scaling; negative infinity times
                        // a positive scale plus an offset stays negative infinity.
                        if (MomentVal == FillValue) MomentVal = float.NegativeInfinity;
                        // Physical value is raw × scale + offset: raw 1200 with scale 0.01 and
                        // offset -32 gives -20.
                        MomentData[beam, gate] = MomentVal * ScaleFactor + Offset;
                    }

                    // Gates past this ray's count are set to negative infinity so the grid has no
                    // stray zeros.
                    if(NGates[beam] < Gates)
                    {
                        for(int gate = NGates[beam]; gate < Gates; gate++)
                        {
                            MomentData[beam, gate] = float.NegativeInfinity;
                        }
                    }
                }
            } else if (Moment.Dimensions.Count == 2) // Actually 2D Array
            {
                switch (Moment.TypeOfData.Name)
                {
                    case "Double":
                        // Convert.ToSingle accepts a fill attribute of any numeric type, whereas
                        // the casts in other branches need the exact boxed type.
                        if (MomentMetadata.ContainsKey("_FillValue")) FillValue = Convert.ToSingle(MomentMetadata["_FillValue"]);
                        double[,] MomentDataDouble = (double[,])Moment.GetData();
                        MomentData = new float[Beams, Gates];
                        for (int beam = 0; beam < Beams; beam++)
                        {
                            for (int gate = 0; gate < Gates; gate++)
                            {
                                // Double and Single moments are copied without scale or offset;
                                // only Int16 and SByte are scaled. The loops assume the stored
                                // array has at least Beams rows and Gates columns.
                                float MomentVal = (float)MomentDataDouble[beam, gate];
                                if (MomentVal == FillValue) MomentVal = float.NegativeInfinity;
                                MomentData[beam, gate] = MomentVal;
                            }
                        }
                        MomentDataDouble = null;
                        break;
                    case "Single":
                        // Unboxing with (float) needs a float-typed attribute; a double-typed
                        // _FillValue throws InvalidCastException here.
                        if (MomentMetadata.ContainsKey("_FillValue")) FillValue = (float)MomentMetadata["_FillValue"];
                        float[,] MomentDataFloat = (float[,])Moment.GetData();
                        MomentData = new float[Beams, Gates];
                        for (int beam = 0; beam < Beams; beam++)
                        {
                            for (int gate = 0; gate < Gates; gate++)
                            {
                                float MomentVal = (float)MomentDataFloat[beam, gate];
                                if (MomentVal == FillValue) MomentVal = float.NegativeInfinity;
                                MomentData[beam, gate] = MomentVal;
                            }
                        }
                        MomentDataFloat = null;
                        break;
                    case "Int16":
                        if (MomentMetadata.ContainsKey("_FillValue")) FillValue = (short)MomentMetadata["_FillValue"];
                        short[,] dataShort = (short[,])Moment.GetData();
                        MomentData = new float[Beams, Gates];
                        for (int beam = 0; beam < Beams; beam++)
                        {
                            for (int gate = 0; gate < Gates; gate++)
                            {
                                float MomentVal = dataShort[beam, gate];
                                if (MomentVal == FillValue) MomentVal = float.NegativeInfinity;
                                MomentData[beam, gate] = MomentVal * ScaleFactor + Offset;
                            }
                        }
                        dataShort = null;
                        break;
                    case "SByte":
                        if (MomentMetadata.ContainsKey("_FillValue"))
                        {
                            // Going through Convert.ToInt32 lets any numeric attribute type serve
                            // as the byte fill value.
                            int FillValueInt = Convert.ToInt32(MomentMetadata["_FillValue"]);
                            FillValue = FillValueInt;
                        }
                        sbyte[,] dataByte = (sbyte[,])Moment.GetData();
                        MomentData = new float[Beams, Gates];
                        for (int beam = 0; beam < Beams; beam++)
                        {
                            for (int gate = 0; gate < Gates; gate++)
                            {
                                float MomentVal = dataByte[beam, gate];
                                if (MomentVal == FillValue) MomentVal = float.NegativeInfinity;
                                MomentData[beam, gate] = MomentVal * ScaleFactor + Offset;
                            }
                        }
                        dataByte = null;
                        break;
                }
            }


            return MomentData;

           
           
            
        }

        /// <summary>
        /// Returns null for an absent name; the cast needs the variable to be stored as int, and
        /// ToArray returns a fresh array.
        /// </summary>
        private int[] GetIntegerArray1D(string Name)
        {
            
            if (!VariableIDs.ContainsKey(Name)) return null;
            int[] rtn = ((int[])NCData.Variables.GetByID(VariableIDs[Name]).GetData()).ToArray();

            return rtn;
        }
        private float[] GetFloatArray1D(string Name)
        {
            if (!VariableIDs.ContainsKey(Name)) return null;

            float[] rtn = ((float[])NCData.Variables.GetByID(VariableIDs[Name]).GetData()).ToArray();
                        
            return rtn;
        }
        private double[] GetDoubleArray1D(string Name)
        {
            if (!VariableIDs.ContainsKey(Name)) return null;
            Variable v = NCData.Variables.GetByID(VariableIDs[Name]);

            // Scalar variables have no dimensions, so their single value is wrapped in a
            // one-element array.
            if (v.Dimensions.Count == 0)
            {
                return new double[] { (double)v.GetData().GetValue(0)};
            }
            var rtn = ((double[])v.GetData()).ToArray();

            return rtn;
        }

        /// <summary>
        /// Opens the file through HDF5, reads its metadata keys and closes it; any exception gives
        /// null.
        /// </summary>
        private Dictionary<string, List<string>> GetHDF5Metadata()
        {
            
            long f = 0;
            try
            {
                f = H5F.open(df.FilePath, H5F.ACC_RDONLY);
                var returnKeys = HDFExtensions.ReadMetadataKeys(f);

                H5F.close(f);
                f = 0;
                return returnKeys;
            }
            catch (Exception e) { }
            return null;
        }
        /// <summary>
        /// Cuts the value at its first NUL, so "ABC\0\0" becomes "ABC"; any failure returns "".
        /// </summary>
        private string GetHDF5MetadataCharacterArray(string Name)
        {
            long f = 0;
            try
            {
                f = H5F.open(df.FilePath, H5F.ACC_RDONLY);
                string MD = HDFExtensions.ReadMetadata(f, Name);

                int nul = MD.IndexOf('\0');
                if (nul >= 0) MD = MD.Substring(0, nul);
                H5F.close(f);
                f = 0;
                return MD;
            }
            catch (Exception e) { }
            return "";
        }
        /// <summary>
        /// Reads a byte array, decodes it as UTF-8, removes every NUL and trims whitespace;
        /// failures return "".
        /// </summary>
        private string GetHDF5CharacterArray(string Name)
        {
            long f = 0;
            try
            {
                f = H5F.open(df.FilePath, H5F.ACC_RDONLY);
                byte[] data = HDFExtensions.Read1DArray<byte>(f, Name).ToArray();
                string rtn = Encoding.UTF8.GetString(data).Replace("\0", "").Trim();
                H5F.close(f);
                f = 0;
                return rtn;
            }
            catch (Exception e) { }
            return "";
        }
        /// <summary>
        /// An empty array returns null, the same as a failed read.
        /// </summary>
        private int[] GetHDF5IntegerArray(string Name)
        {
            long f = 0;
            try
            {
                f = H5F.open(df.FilePath, H5F.ACC_RDONLY);
                var value = HDFExtensions.Read1DArray<int>(f, Name).ToArray();
                H5F.close(f);
                f = 0;
                if (value.Length == 0) return null;
                return value;
            }
            catch (Exception e) { }
            return null;
        }
        private float[] GetHDF5FloatArray(string Name)
        {
            long f = 0;
            try
            {
                f = H5F.open(df.FilePath, H5F.ACC_RDONLY);
                var value = HDFExtensions.Read1DArray<float>(f, Name).ToArray();                
                H5F.close(f);
                f = 0;
                if (value.Length == 0) return null;
                return value;
            }
            catch (Exception e) { }
            return null;
        }
        private double[] GetHDF5DoubleArray(string Name)
        {
            long f = 0;
            try
            {
                f = H5F.open(df.FilePath, H5F.ACC_RDONLY);
                var value = HDFExtensions.Read1DArray<double>(f, Name).ToArray();
                H5F.close(f);
                f = 0;
                if (value.Length == 0) return null;
                return value;
            }
            catch (Exception e) { }
            return null;
        }
        /// <summary>
        /// The byte array holds d1 rows of d2 bytes each; row i starts at byte i × d2, so 3 sweeps
        /// of 32 bytes give three strings with NULs removed and whitespace trimmed.
        /// </summary>
        private string[] GetHDF5CharacterArray2D(string Name)
        {
            long f = 0;
            try
            {
                f = H5F.open(df.FilePath, H5F.ACC_RDONLY);
                int d1, d2;
                byte[] data = HDFExtensions.Read2DArray<byte>(f, Name, out d1, out d2);
                string[] rtn = new string[d1];
                for (int i = 0; i < d1; i++) rtn[i] = Encoding.UTF8.GetString(data, i * d2, d2).Replace("\0", "").Trim();
                H5F.close(f);
                f = 0;
                return rtn;
            }
            catch (Exception e) { }
            return null;
        }
        
        /// <summary>
        /// Get the sensor name from the specified CFRadial File
        /// </summary>
        /// <param name="df">Specified CFRadial File</param>
        /// <returns>CFRadial File Sensor Name</returns>
        public static string GetSensorName(DataFile df)
        {
            NetCDFDataSet NCData = new NetCDFDataSet(df.FilePath);
            
            
            MetadataDictionary md = NCData.Metadata;
            Dictionary<string, object> Metadata = md.AsDictionary();

            Dictionary<string, int> VariableIDs = new Dictionary<string, int>();
            foreach (Variable v in NCData.Variables) VariableIDs.Add(v.Name, v.ID);


            string SiteName = Metadata.ContainsKey("site_name") ? Metadata["site_name"].ToString() : null;
            string InstrumentName = Metadata["instrument_name"].ToString();
            float[] Frequency = new float[1];
            
            // If the frequency variable is absent or not float, Frequency stays a one-element
            // array holding 0.
            try { Frequency = ((float[])NCData.Variables.GetByID(VariableIDs["frequency"]).GetData()).ToArray(); } catch { }
            md = null;
            // Closed before the name is assembled, since only strings and the frequency are still
            // needed.
            try { NCData.Dispose(); } catch { }

            string rtn = InstrumentName;
            if (SiteName != null && SiteName.Length > InstrumentName.Length) rtn = SiteName;
            if(InstrumentName.Contains("DOW") || InstrumentName.Contains("COW")) rtn = InstrumentName;

            return rtn + " (" + Radar.GetBand(Frequency[0]) + ")";
        }



        public static bool isCFRadial(Stream s)
        {
            return true;
        }
    }
}
