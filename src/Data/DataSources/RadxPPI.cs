/*
 * Opens a NetCDF file, sets StartTime and EndTime from its start_date character variable, and
 * disposes the dataset before Load returns. Load reads that variable once through HDF5 by file
 * path, then opens the file with the NetCDF library and builds a name-to-ID map. The private typed
 * getters read through NCData, so they need it open. GetSensorName is static and opens its own
 * dataset to form a label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GURU.Core.IO;
using GURU2.Data.Datatypes;
using GURU2.Polling;
using GURU2.Rendering.Colorization;
using GURU2.Rendering.Projection;
using GURU2.Rendering.Windows.Dialogs;
using GURU2.Utilities;
using GURU2.Utilities.Extensions;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32.SafeHandles;
using Microsoft.Research.Science.Data;
using Microsoft.Research.Science.Data.NetCDF4;
using SlimDX;
using SlimDX.Direct3D9;
using HDF.PInvoke;
using GURU2.Rendering.Helpers;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.Tar;
using HDF;
using System.IO.Compression;
using System.Windows.Markup;

namespace GURU2.Data.DataSources
{
    public class RadxPPI
    {
        private string SourcePath;

        public DateTime StartTime;
        public DateTime EndTime;
        public string path;

        /// <summary>
        /// Only open during Load, which creates it and then disposes and nulls it.
        /// </summary>
        NetCDFDataSet NCData = null;
        Dictionary<string, int> VariableIDs = null;
        /// <summary>
        /// Load failures are caught here and printed under the tag oban instead of propagating,
        /// leaving default times.
        /// </summary>
        public RadxPPI(string path)
        {
            SourcePath = path;

            try
            {
                Load(path);
            }
            catch (Exception e)
            {
                Program.Print(System.Drawing.Color.Red, "oban", e.Message);
            }
        }

        public void Load(string path)
        {
            this.path = path;
            // VariableIDs is null on the first Load, so GetHDF5CharacterArray skips its name check
            // and opens the file directly.
            string scanName = GetHDF5CharacterArray("start_date");

            NCData = new NetCDFDataSet(path, ResourceOpenMode.ReadOnly);

            MetadataDictionary Metadata = NCData.Metadata;
            var dm = Metadata.AsDictionary();

            VariableIDs = new Dictionary<string, int>();
            foreach (Microsoft.Research.Science.Data.Variable v in NCData.Variables)
                VariableIDs.Add(v.Name, v.ID);

            // Retrieve Start Time.

            Microsoft.Research.Science.Data.Variable start_date = NCData.Variables.GetByID(VariableIDs["start_date"]);
            // The missing value is set to a single space before the data is read.
            start_date.MissingValue = " ";

            sbyte[] data = (sbyte[])start_date.GetData();

            // Bytes are turned into chars one for one, without any encoding step.
            string ins_name = new string(data.Select(x => (char)x).ToArray());

            DateTime parsedStart;
            // Nulls are removed and whitespace trimmed, then the text is parsed as
            // invariant-culture UTC; on failure the previous times stay in place.
            if (DateTime.TryParse(ins_name.Replace("\0", "").Trim(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out parsedStart))
            {
                StartTime = parsedStart;
                // EndTime is set to the same instant as StartTime.
                EndTime = parsedStart;
            }

            Metadata = null;
            dm = null;
            // Closes the dataset, so the getters below need a later reopen of NCData before use.
            NCData.Dispose();
            NCData = null;

        }

        /// <summary>
        /// Each getter returns null for an unknown name and throws on a cast if the stored element
        /// type differs.
        /// </summary>
        private int[] GetIntegerArray(string Name)
        {
            if (!VariableIDs.ContainsKey(Name))
                return null;

            return ((int[])NCData.Variables.GetByID(VariableIDs[Name]).GetData()).ToArray();
        }

        private float[] GetFloatArray(string Name)
        {
            if (!VariableIDs.ContainsKey(Name))
                return null;

            return ((float[])NCData.Variables.GetByID(VariableIDs[Name]).GetData()).ToArray();
        }

        private float[,] Get2DFloatArray(string Name)
        {
            if (!VariableIDs.ContainsKey(Name))
                return null;

            return (float[,])NCData.Variables.GetByID(VariableIDs[Name]).GetData();
        }

        private double[] GetDoubleArray(string Name)
        {
            if (!VariableIDs.ContainsKey(Name))
                return null;

            return ((double[])NCData.Variables.GetByID(VariableIDs[Name]).GetData()).ToArray();
        }

        private string GetCharacterArray(string Name)
        {
            if (!VariableIDs.ContainsKey(Name))
                return null;

            Microsoft.Research.Science.Data.Variable v = NCData.Variables.GetByID(VariableIDs[Name]);

            Type t = v.TypeOfData;
            Array ray = v.GetData();

            return "test";

        }


        public static int[] HDFLock = new int[1];

        /// <summary>
        /// Yields null when VariableIDs exists and lacks the name, the trimmed UTF-8 text of the
        /// 1-D byte dataset when the read succeeds, or an empty string after any exception.
        /// </summary>
        private string GetHDF5CharacterArray(string Name)
        {
            if (VariableIDs != null && !VariableIDs.ContainsKey(Name))
                return null;
            long fid = 0;

            try
            {
                // Initialize the stack trace
                long err_stack = H5E.current_stack;

                // Clear the stack
                H5E.clear(err_stack);

                // Open file using the default properties.
                fid = H5F.open(path, H5F.ACC_RDONLY, H5P.DEFAULT);

                // A nonzero H5E.ERROR sends control to the catch block.
                if (H5E.ERROR != 0) { throw new Exception(); }

                byte[] vals = GURU2.Utilities.HDFExtensions.Read1DArray<byte>(fid, Name).ToArray();


                string val_string

                    = System.Text.Encoding.UTF8.GetString(vals).Replace("\0", "").Trim();

                H5F.close(fid);
                fid = 0;

                return val_string;
            }
            catch (Exception)
            {
                // Only a positive handle is closed, and fid is reset so it is not closed twice.
                if (fid > 0)
                {
                    H5F.close(fid);
                    fid = 0;
                }
                Program.Print(System.Drawing.Color.Red, "hdf-p", H5E.ERROR.ToString());
            }
            return "";
        }

        /// <summary>
        /// instrument_name and site_name must exist as global attributes. A failed frequency read
        /// is ignored and leaves freq holding a single 0.
        /// </summary>
        public static string GetSensorName(DataFile df)
        {
            NetCDFDataSet Data = new NetCDFDataSet(df.FilePath);

            MetadataDictionary Metadata = Data.Metadata;
            var dm = Metadata.AsDictionary();

            Dictionary<string, int> varlist = new Dictionary<string, int>();
            foreach (Microsoft.Research.Science.Data.Variable v in Data.Variables)
                varlist.Add(v.Name, v.ID);

            string inst = dm["instrument_name"].ToString();
            string instsite = dm["site_name"].ToString();
            float[] freq = new float[1];

            try
            {
                freq = ((float[])Data.Variables.GetByID(varlist["frequency"]).GetData()).ToArray();
            }
            catch { }

            Metadata = null;
            Data.Dispose();

            string name = inst;

            // The longer of the two names is used and ties keep the instrument, but an instrument
            // containing DOW overrides this; a 3-character instrument with an 8-character site
            // gives the site.
            if (instsite.Length > inst.Length)
                name = instsite;

            if (inst.Contains("DOW"))
                name = inst;

            return name + " (" + Radar.GetBand((double)freq[0]) + ")";
        }

        public static bool isNormanNC(Stream s)
        {
            return true;
        }

    }
}
