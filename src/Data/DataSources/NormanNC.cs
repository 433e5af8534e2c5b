/*
 * Loads one radar sweep from a netCDF file into public fields: site and beam metadata, per-ray
 * azimuth, elevation and time, and a ray-by-gate moment grid. The constructor picks the reader
 * from NetCDFMigration.Mode. Load works through NetCDFDataSet and the private Get*Array helpers,
 * and LoadNetCDF works through NetCDFFile. Both must fill the same fields the same way, so Compare
 * mode can record their results side by side. Only Load keeps state across calls: the NCData
 * handle and the VariableIDs name map, which it fills before any helper runs and releases before
 * it returns. GetSensorName is a separate static path that opens a file only to build a display
 * name.
 */
using GURU.Core.IO;
using GURU.Core.IO.NetCDF;
using GURU2;
using GURU2.Data;
using GURU2.Utilities;
using HDF.PInvoke;
using Microsoft.Research.Science.Data;
using Microsoft.Research.Science.Data.NetCDF4;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;


namespace GURU2.Data.DataSources
{
    /// <summary>
    /// Field defaults ("UNKNOWN", negative infinity) mark values that a loader has not set.
    /// </summary>
    public class NormanNC
    {
        string SourcePath;

        public string RadarName = "UNKNOWN";
        public string PlatformType = "UNKNOWN";
        public string InstrumentName = "UNKNOWN";
        public string PrimaryAxis = "UNKNOWN";

        public double Latitude = double.NegativeInfinity;
        public double Longitude = double.NegativeInfinity;
        public double Altitude = double.NegativeInfinity;
        public float Heading = float.NegativeInfinity;
        public float FixedAngle = float.NegativeInfinity;

        public float[] Frequencies;
        public float[] BeamSize;
        public int GatesPerRay;

        public string Moment;
        public string Unit;

        public float[] Azimuths;
        public float[] Elevations;
        public float[] RotationAngles;
        public float[] Ranges;
        /// <summary>
        /// Indexed [ray][gate]. After loading, cells equal to the file's missing-data value hold
        /// negative infinity and range-folded cells hold NaN. In the ragged layout, cells that no
        /// run covers stay 0.
        /// </summary>
        public float[][] Data;
        public DateTime[] Times;
        public float RangeToFirstGate;
        public float[] GateSize;

        public float NyquistVelocity;
        public float UnambiguousRange;
        public float[] Roll;

        public DateTime StartTime;
        public DateTime EndTime;

        public string path;
        /// <summary>
        /// Open only while Load runs. The Get*Array helpers read through it, and it is disposed and
        /// set to null before Load returns.
        /// </summary>
        Microsoft.Research.Science.Data.NetCDF4.NetCDFDataSet NCData;
        /// <summary>
        /// Maps variable names to dataset IDs and is filled at the start of Load. The helpers treat
        /// a name that is not here as an absent variable and return null.
        /// </summary>
        Dictionary<string, int> VariableIDs;

        /// <summary>
        /// Loads immediately, so a constructed instance is either populated or the constructor
        /// throws. In Compare mode this instance keeps the Load result, and a second instance made
        /// with the private constructor takes the LoadNetCDF result. Both instances and any
        /// exceptions go to NetCDFMigration.Record. Only Load's exception is rethrown, so a
        /// LoadNetCDF failure on its own does not stop construction.
        /// </summary>
        public NormanNC(string path)
        {
            SourcePath = path;
            try
            {
                switch (NetCDFMigration.Mode)
                {
                    case NetCDFPath.Legacy:
                        Load(path);
                        break;
                    case NetCDFPath.New:
                        LoadNetCDF(path);
                        break;
                    case NetCDFPath.Compare:
                        Exception legacyEx = null, newEx = null;
                        try { Load(path); } catch (Exception ex) { legacyEx = ex; }
                        var compare = new NormanNC { SourcePath = path };
                        try { compare.LoadNetCDF(path); } catch (Exception ex) { newEx = ex; }
                        NetCDFMigration.Record("normannc", Path.GetFileName(path), this, compare, legacyEx, newEx);
                        if (legacyEx != null) throw legacyEx;
                        break;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Leaves every field at its default. Within this class it is used only for the comparison
        /// instance, which LoadNetCDF then fills.
        /// </summary>
        private NormanNC() { }

        /// <summary>
        /// Reads the same content as Load through NetCDFFile. The using block closes the file even
        /// when a required attribute or variable is absent and an exception escapes.
        /// </summary>
        public void LoadNetCDF(string path)
        {
            this.path = path;
            using (var nc = NetCDFFile.Open(path))
            {
                // Strict: root-level attributes only (no enumerating variables)
                Func<string, NcAttribute> GetGlobal = (name) =>
                {
                    var v = nc.Attributes[name];
                    if (v == null)
                        throw new KeyNotFoundException("global attribute '" + name + "' not found");
                    return v;
                };

                // Optional variables: returns null when the variable is absent, otherwise every
                // value read as double and narrowed to float.
                Func<string, float[]> GetFloats = (name) =>
                {
                    var v = nc.Variable(name);
                    return v == null ? null : v.ReadDoubles().Select(x => (float)x).ToArray();
                };

                // ---- Scalar metadata from global attributes only ----
                RadarName = GetGlobal("radarName-value").GetString();
                InstrumentName = GetGlobal("radarName-value").GetString();

                // A fixed value, not read from the file; Load sets the same one.
                Frequencies = new float[] { 9.5e9f };

                Latitude = GetGlobal("Latitude").GetDouble(0, double.NaN);
                Longitude = GetGlobal("Longitude").GetDouble(0, double.NaN);
                Altitude = GetGlobal("Height").GetDouble(0, double.NaN);
                Heading = 0;
                FixedAngle = (float)GetGlobal("Elevation").GetDouble(0, double.NaN);
                RangeToFirstGate = (float)GetGlobal("RangeToFirstGate").GetDouble(0, double.NaN);

                // Gate / beam arrays from variables
                GateSize = GetFloats("GateWidth");
                BeamSize = GetFloats("Beamwidth");
                if (BeamSize == null) BeamSize = GetFloats("BeamWidth");   // handle both spellings

                if (nc.Attributes.Contains("Nyquist_Vel-value"))
                    NyquistVelocity = (float)nc.Attributes["Nyquist_Vel-value"].GetDouble(0, double.NaN);
                if (nc.Attributes.Contains("MaximumRange-value"))
                    UnambiguousRange = (float)nc.Attributes["MaximumRange-value"].GetDouble(0, double.NaN) * 1000;

                // A NyquistVelocity variable overrides the global attribute.
                {
                    var v = GetFloats("NyquistVelocity");
                    // Only element 0 of the variable is used.
                    if (v != null) NyquistVelocity = v[0];
                }

                // ---- Per-ray variables: one netCDF4 call each ----
                Azimuths = GetFloats("Azimuth").Select(x => x < 0 ? x + 360 : x).ToArray();

                Elevations = GetFloats("Elevation");
                // The Elevation attribute was already required above, so an absent Elevation
                // variable gives one FixedAngle copy per azimuth.
                if (Elevations == null && nc.Attributes.Contains("Elevation"))
                    Elevations = Azimuths.Select(_ => FixedAngle).ToArray();

                // ---- Timestamps (base time plus one millisecond per ray) ----
                int baseTime = Convert.ToInt32(GetGlobal("Time").GetDouble(0, double.NaN));
                Times = new DateTime[Azimuths.Length];
                for (int i = 0; i < Azimuths.Length; i++)
                    Times[i] = new DateTime(1970, 1, 1).AddSeconds(baseTime).AddMilliseconds(i);

                // ---- Moment data ----
                Moment = GetGlobal("TypeName").GetString();
                // Both sentinels are compared with exact float equality below, so a NaN sentinel
                // never matches any cell.
                float missing = (float)GetGlobal("MissingData").GetDouble(0, double.NaN);
                float folded = (float)GetGlobal("RangeFolded").GetDouble(0, double.NaN);

                // Rank decides the layout. Any rank other than 1 or 2 leaves Data as it was.
                var ncvar = nc.RequireVariable(Moment);

                if (ncvar.Rank == 2)
                {
                    // Regularly gridded: one read, no US-STORM loop
                    var flat = ncvar.ReadDoubles().Select(x => (float)x).ToArray();
                    int nRays = (int)ncvar.Dimensions[0].Length;
                    int nGates = (int)ncvar.Dimensions[1].Length;
                    Data = new float[nRays][];
                    for (int i = 0; i < nRays; i++)
                    {
                        Data[i] = new float[nGates];
                        for (int j = 0; j < nGates; j++)
                        {
                            // Values are row-major, so ray i, gate j sits at i*nGates+j. With 1000
                            // gates, ray 2 gate 5 is element 2005.
                            float d = flat[i * nGates + j];
                            // Missing is tested first, so if both sentinels are equal the cell
                            // becomes negative infinity.
                            if (d == missing) d = float.NegativeInfinity;
                            else if (d == folded) d = float.NaN;
                            Data[i][j] = d;
                        }
                    }
                }
                else if (ncvar.Rank == 1)
                {
                    // US-STORM: ragged rows
                    var pixelCount = nc.RequireVariable("pixel_count").ReadDoubles().Select(x => (int)x).ToArray();
                    var pixelX = nc.RequireVariable("pixel_x").ReadDoubles().Select(x => (int)x).ToArray();
                    var pixelY = nc.RequireVariable("pixel_y").ReadDoubles().Select(x => (int)x).ToArray();
                    var vals = ncvar.ReadDoubles().Select(x => (float)x).ToArray();

                    // Each entry i is a run: ray pixelX[i], starting gate pixelY[i], and
                    // pixelCount[i] consecutive gates, all set to vals[i]. The gate count is
                    // max(y+c)+1, so a run at gate 10 of length 5 fills gates 10..14 and gives 16
                    // gates; Load sizes the grid the same way. Empty pixel arrays make Max throw
                    // InvalidOperationException.
                    int nRays = pixelX.Max() + 1;
                    int nGates = pixelY.Zip(pixelCount, (y, c) => y + c).Max() + 1;
                    Data = new float[nRays][];
                    // Cells that no run covers stay 0 rather than a sentinel.
                    for (int i = 0; i < nRays; i++) Data[i] = new float[nGates];

                    for (int i = 0; i < pixelCount.Length; i++)
                    {
                        // The four arrays are read in parallel by index i. A negative pixel index
                        // throws IndexOutOfRangeException.
                        float d = vals[i];
                        if (d == missing) d = float.NegativeInfinity;
                        else if (d == folded) d = float.NaN;
                        for (int j = 0; j < pixelCount[i]; j++)
                            Data[pixelX[i]][pixelY[i] + j] = d;
                    }
                }
            }
        }

        /// <summary>
        /// Reads all global attributes into a dictionary and indexes the variables by name before
        /// any helper is called. Numeric conversions use the invariant culture, so text attributes
        /// parse with '.' as the decimal separator.
        /// </summary>
        public void Load(string path)
        {
            this.path = path;


            NCData = new Microsoft.Research.Science.Data.NetCDF4.NetCDFDataSet(path, ResourceOpenMode.ReadOnly);
            MetadataDictionary gMD = NCData.Metadata;
            var Metadata = gMD.AsDictionary();

            VariableIDs = new Dictionary<string, int>();

            // Add throws ArgumentException if two variables share a name.
            foreach (Variable v0 in NCData.Variables)
            {
                VariableIDs.Add(v0.Name, v0.ID);
                var d = v0.Metadata.AsDictionary();
            }

            // The dictionary indexer throws KeyNotFoundException for any attribute the file lacks.
            RadarName = Metadata["radarName-value"].ToString();
            InstrumentName = Metadata["radarName-value"].ToString();

            Frequencies = new float[] { 9.5e9f };

            Latitude = Convert.ToDouble(Metadata["Latitude"], CultureInfo.InvariantCulture);
            Longitude = Convert.ToDouble(Metadata["Longitude"], CultureInfo.InvariantCulture);
            Altitude = Convert.ToDouble(Metadata["Height"], CultureInfo.InvariantCulture);
            Heading = 0;
            FixedAngle = Convert.ToSingle(Metadata["Elevation"], CultureInfo.InvariantCulture);
            RangeToFirstGate = Convert.ToSingle(Metadata["RangeToFirstGate"], CultureInfo.InvariantCulture);

            GateSize = GetFloatArray("GateWidth");
            BeamSize = GetFloatArray("Beamwidth");
            if (BeamSize == null)
                BeamSize = GetFloatArray("BeamWidth");

            if (Metadata.ContainsKey("Nyquist_Vel-value"))
                NyquistVelocity = Convert.ToSingle(Metadata["Nyquist_Vel-value"], CultureInfo.InvariantCulture);
            if (Metadata.ContainsKey("MaximumRange-value"))
                UnambiguousRange = Convert.ToSingle(Metadata["MaximumRange-value"], CultureInfo.InvariantCulture) * 1000;

            float[] nq = GetFloatArray("NyquistVelocity");
            if (nq != null)
                NyquistVelocity = nq[0];

            // Same wrap as in LoadNetCDF. GetFloatArray returns null for an absent Azimuth, and
            // Select then throws.
            Azimuths = GetFloatArray("Azimuth").Select(x => { return x < 0 ? x + 360 : x; }).ToArray();
            Elevations = GetFloatArray("Elevation");
            if (Elevations == null && Metadata.ContainsKey("Elevation"))
                Elevations = Azimuths.Select(x => Convert.ToSingle(Metadata["Elevation"], CultureInfo.InvariantCulture)).ToArray();

            // Uses the same per-ray millisecond stepping from the epoch as LoadNetCDF.
            int TimeBase = Convert.ToInt32(Metadata["Time"]);
            Times = new DateTime[Azimuths.Length];
            for (int i = 0; i < Azimuths.Length; i++)
                Times[i] = new DateTime(1970, 1, 1).AddSeconds(TimeBase).AddMilliseconds(i);

            Moment = Metadata["TypeName"].ToString();
            float MISSING_DATA = Convert.ToSingle(Metadata["MissingData"], CultureInfo.InvariantCulture);
            float RANGE_FOLDED = Convert.ToSingle(Metadata["RangeFolded"], CultureInfo.InvariantCulture);

            // The indexer throws KeyNotFoundException when no variable carries the moment's name.
            Variable vv = NCData.Variables.GetByID(VariableIDs[Moment]);
            var ddd = vv.Metadata.AsDictionary();

            if (vv.Dimensions.Count() == 2)
            {
                // The cast inside Get2DFloatArray requires the variable to be stored as float; any
                // other storage type throws InvalidCastException.
                float[,] Data2D = Get2DFloatArray(Moment);

                this.Data = new float[Data2D.GetLength(0)][];
                for (int i = 0; i < Data2D.GetLength(0); i++)
                {
                    this.Data[i] = new float[Data2D.GetLength(1)];
                    for (int j = 0; j < Data2D.GetLength(1); j++)
                    {
                        float v = Data2D[i, j];
                        if (v == MISSING_DATA)
                            v = float.NegativeInfinity;
                        else if (v == RANGE_FOLDED)
                            v = float.NaN;
                        this.Data[i][j] = v;
                    }
                }
            }
            else if (vv.Dimensions.Count() == 1) //US-STORM
            {
                // For the helper casts to succeed, pixel_count must be stored as 32-bit integers
                // and pixel_x and pixel_y as 16-bit integers.
                var pixel_count = GetIntegerArray("pixel_count");
                var pixel_x = GetIntegerArray16("pixel_x");
                var pixel_y = GetIntegerArray16("pixel_y");
                var dd = GetFloatArray(Moment);

                var npixels = pixel_count.Max();
                int nrays = pixel_x.Max();
                int ngates = pixel_y.Max();

                // The gate count comes from the furthest run end, not from the largest start gate.
                ngates = pixel_y.Zip(pixel_count, (y, c) => y + c).Max();

                // Covers rays 0..nrays and gates 0..ngates inclusive, the same sizes LoadNetCDF
                // produces.
                this.Data = new float[nrays + 1][];
                for (var r = 0; r <= nrays; r++)
                    this.Data[r] = new float[ngates + 1];

                for (int i = 0; i < pixel_count.Length; i++)
                {
                    float v = dd[i];
                    if (v == MISSING_DATA)
                        v = float.NegativeInfinity;
                    else if (v == RANGE_FOLDED)
                        v = float.NaN;
                    for (int j = 0; j < pixel_count[i]; j++)
                    {
                        this.Data[pixel_x[i]][pixel_y[i] + j] = v;
                    }
                }
            }
            // Dropping the dataset handle means the Get*Array helpers can run only inside Load.
            gMD = null;
            Metadata = null;

            NCData.Dispose();
            NCData = null;


        }

        /// <summary>
        /// The helpers share one pattern. They return null when the name was not indexed. Otherwise
        /// they return the variable's data cast to the exact array type, and a different stored
        /// type throws InvalidCastException.
        /// </summary>
        private int[] GetIntegerArray(string Name)
        {
            if (!VariableIDs.ContainsKey(Name))
                return null;
            var v = NCData.Variables.GetByID(VariableIDs[Name]).GetData();
            return ((int[])v).ToArray();
        }
        private short[] GetIntegerArray16(string Name)
        {
            if (!VariableIDs.ContainsKey(Name))
                return null;
            var v = NCData.Variables.GetByID(VariableIDs[Name]).GetData();
            return ((short[])v).ToArray();
        }
        private float[] GetFloatArray(string Name)
        {
            if (!VariableIDs.ContainsKey(Name))
                return null;
            var v = NCData.Variables.GetByID(VariableIDs[Name]).GetData();
            return ((float[])v).ToArray();
        }
        private float[,] Get2DFloatArray(string Name)
        {
            if (!VariableIDs.ContainsKey(Name))
                return null;
            var v = NCData.Variables.GetByID(VariableIDs[Name]).GetData();
            return ((float[,])v);
        }
        private double[] GetDoubleArray(string Name)
        {
            if (!VariableIDs.ContainsKey(Name))
                return null;
            var v = NCData.Variables.GetByID(VariableIDs[Name]).GetData();
            return ((double[])v).ToArray();
        }
        private string GetCharacterArray(string Name)
        {
            if (!VariableIDs.ContainsKey(Name))
                return null;
            var v = NCData.Variables.GetByID(VariableIDs[Name]);
            var td = v.TypeOfData;
            var gg = v.GetData();
            return "test";
        }

        private string GetHDF5CharacterArray(string Name)
        {
            if (VariableIDs != null && !VariableIDs.ContainsKey(Name))
                return null;

            long fApI = 0;
            try
            {
                fApI = H5F.open(path, H5F.ACC_RDONLY);
                var res = HDFExtensions.Read1DArray<byte>(fApI, Name).ToArray();
                Encoding myEncoding = Encoding.UTF8;
                string result = myEncoding.GetString(res);
                result = result.Replace("\0", "").Trim();
                H5F.close(fApI);
                fApI = 0;
                return result;
            }
            catch (Exception)
            {
                if (fApI > 0) H5F.close(fApI);
            }
            return "";

        }

        /// <summary>
        /// Opens the file separately from any loader and requires the instrument_name and site_name
        /// attributes. Frequency is optional: it stays 0 when absent or not a float array, so
        /// GetBand then receives 0. The longer of the two names wins unless the instrument name
        /// contains "DOW". For example, instrument "ABC" with site "North Site" gives "North Site
        /// (" + band + ")".
        /// </summary>
        public static string GetSensorName(DataFile df)
        {
            var dset = new Microsoft.Research.Science.Data.NetCDF4.NetCDFDataSet(df.FilePath);
            var Metadata = dset.Metadata.AsDictionary();


            var VariableIDs = new Dictionary<string, int>();

            foreach (Variable v0 in dset.Variables)
            {
                VariableIDs.Add(v0.Name, v0.ID);
            }


            string nameInstrument = Metadata["instrument_name"].ToString();
            string nameSite = Metadata["site_name"].ToString();

            var f = new float[1];
            try
            {
                f = ((float[])dset.Variables.GetByID(VariableIDs["frequency"]).GetData()).ToArray();
            }
            catch { }
            dset.Dispose();

            string name = nameInstrument;
            if (nameSite.Length > nameInstrument.Length )
                name = nameSite;
            if(nameInstrument.Contains("DOW"))
                name = nameInstrument;
            return name + " (" + Radar.GetBand(f[0]) + ")";
        }

        #region Static

        public static int[] HDFLock = new int[] { 0 };

     

        public static bool isNormanNC(Stream s)
        {

            return true;
        }
        #endregion



    }


}
