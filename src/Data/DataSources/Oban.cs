/*
 * Reads the start time from OBAN and Radx NetCDF files and builds a sensor label from NetCDF
 * metadata. ObanNC's public constructor picks a loading path from NetCDFMigration.Mode. The legacy
 * path does an HDF5 read of start_date and then reads it through the NetCDF4 dataset library,
 * while the new path reads it through NetCDFFile. Compare mode runs both paths on separate
 * instances and passes both outcomes to NetCDFMigration.Record. Each path parses the text as UTC
 * into StartTime and EndTime, and RadxPPI's constructor runs its Load directly. Both constructors
 * catch any exception and print its message instead of throwing, so a failed load leaves an object
 * whose times may still be default.
 */
using GURU.Core.IO.NetCDF;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GURU2.Utilities;
using HDF.PInvoke;

namespace GURU2.Data.DataSources
{
    /// <summary>
    /// NCData exists only while Load runs, since Load disposes it and sets it to null before
    /// returning, while VariableIDs keeps the variable names from the last Load.
    /// </summary>
    public class ObanNC
    {
        private string SourcePath;
        public DateTime StartTime;
        public DateTime EndTime;
        public string path;

        #region Norman 
        Microsoft.Research.Science.Data.NetCDF4.NetCDFDataSet NCData = null;
        Dictionary<string, int> VariableIDs;

        public ObanNC(string path)
        {
            SourcePath = path;
            try
            {
                // Mode is read on every construction, so changing it affects only objects built
                // afterwards.
                switch (Utilities.NetCDFMigration.Mode){
                    case Utilities.NetCDFPath.Legacy:
                        Load(path);
                        break;
                    case Utilities.NetCDFPath.New:
                        LoadNetCDF(path);
                        break;
                    case Utilities.NetCDFPath.Compare:
                        Exception eLegacy = null;
                        Exception eNew = null;
                        try
                        {
                            Load(path);
                        }
                        catch (Exception e)
                        {
                            eLegacy = e;
                        }
                        // The new path runs on a second instance built with the private
                        // constructor, so its results never overwrite this object's fields; only
                        // the legacy results stay on this object.
                        var nc = new ObanNC();
                        nc.SourcePath = path;
                        try
                        {
                            nc.LoadNetCDF(path);
                        }
                        catch (Exception e)
                        {
                            eNew = e;
                        }

                        // Both instances and both exceptions, either of which may be null, go to
                        // Record before any rethrow, so a failing legacy load is still recorded.
                        Utilities.NetCDFMigration.Record("oban", Path.GetFileName(path), this, nc, eLegacy, eNew);

                        // Only a legacy failure propagates, and the outer catch then prints it; a
                        // failure on the new path is only recorded.
                        if (eLegacy != null) throw eLegacy;

                        break;

                }

            }
            catch (Exception e) { Program.Print(System.Drawing.Color.Red, "oban", e.Message); }

        }

        /// <summary>
        /// Builds an instance without loading anything, for compare mode; SourcePath, path and the
        /// times stay default until set.
        /// </summary>
        private ObanNC() {
        }

        /// <summary>
        /// Reads start_date, throwing KeyNotFoundException when it is absent, and sets StartTime and
        /// EndTime from it when it parses. The file closes when the using block ends.
        /// </summary>
        public void LoadNetCDF(string path) {
            this.path = path;
            using (var ncf = NetCDFFile.Open(path))
            {
                var txt = ncf.GetText("start_date");
                if (txt == null) throw new KeyNotFoundException("start_date not found");

                DateTime parsedStart;
                // NUL padding and surrounding whitespace are removed first; AssumeUniversal with
                // AdjustToUniversal treats text without a zone as UTC and converts text with an
                // offset, so 14:00 at +02:00 becomes 12:00 UTC. If parsing fails, both times keep
                // their previous values.
                if (DateTime.TryParse(txt.Replace("\0", "").Trim(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out parsedStart))
                {
                    // Only one timestamp is read, so EndTime is set equal to StartTime.
                    StartTime = parsedStart;
                    EndTime = parsedStart;
                }

            }
        }
        /// <summary>
        /// Retrieves the contents of an OBAN NetCDF file
        /// </summary>
        /// <param name="path"></param>
        public void Load(string path)
        {
            // The path must be set first because GetHDF5CharacterArray opens this.path rather than
            // taking the path as an argument.
            this.path = path;

            // On a first Load VariableIDs is still null, so the name check inside is skipped and
            // the HDF5 read is always attempted.
            string mvstr = GetHDF5CharacterArray("start_date");

            NCData = new Microsoft.Research.Science.Data.NetCDF4.NetCDFDataSet(path, Microsoft.Research.Science.Data.ResourceOpenMode.ReadOnly);

            var Meta = NCData.Metadata.AsDictionary();

            // Rebuilt on each Load; Add throws ArgumentException if the dataset reports two
            // variables with the same name.
            VariableIDs = new Dictionary<string, int>();
            foreach (Microsoft.Research.Science.Data.Variable v in NCData.Variables)
            {
                VariableIDs.Add(v.Name, v.ID);
            }
            // The indexer throws KeyNotFoundException when start_date is absent, and the
            // constructor catches and prints it.
            var vx = NCData.Variables.GetByID(VariableIDs["start_date"]);
            vx.MissingValue = " ";
            var z = vx.GetData();
            // Each signed byte is cast straight to char, so only ASCII bytes map to themselves,
            // while negative values become characters near U+FFFF.
            var fbase= new string(((sbyte[])z).Select(x => (char)x).ToArray());

            DateTime parsedStart;
            if (DateTime.TryParse(fbase.Replace("\0", "").Trim(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out parsedStart))
            {
                StartTime = parsedStart;
                EndTime = parsedStart;
            }

            // Disposing and clearing here means NCData is always null once Load returns normally.
            NCData.Dispose();
            NCData = null;
        }

        /// <summary>
        /// Returns null when the name was not listed by the last Load; otherwise casts the
        /// variable's data, which throws InvalidCastException on a different element type, and
        /// copies it with ToArray.
        /// </summary>
        private int[] GetIntegerArray(string Name)
        {
            if (!(VariableIDs.ContainsKey(Name)))
            {
                return null;
            }
            return ((int[])NCData.Variables.GetByID(VariableIDs[Name]).GetData()).ToArray();
        }
        private float[] GetFloatArray(string Name)
        {
            if (!(VariableIDs.ContainsKey(Name)))
            {
                return null;
            }
            return ((float[])NCData.Variables.GetByID(VariableIDs[Name]).GetData()).ToArray();
        }
        private float[,] Get2DFloatArray(string Name)
        {
            if (!(VariableIDs.ContainsKey(Name)))
            {
                return null;
            }
            return ((float[,])NCData.Variables.GetByID(VariableIDs[Name]).GetData());
        }
        private double[] GetDoubleArray(string Name)
        {
            if (!(VariableIDs.ContainsKey(Name)))
            {
                return null;
            }
            return ((double[])NCData.Variables.GetByID(VariableIDs[Name]).GetData()).ToArray();
        }
        private string GetCharacterArray(string Name)
        {
            if (!(VariableIDs.ContainsKey(Name)))
            {
                return null;
            }
            var variable = NCData.Variables.GetByID(VariableIDs[Name]);
            var val = variable.TypeOfData;
            var nu = variable.GetData();

            return "test";
        }

        /// <summary>
        /// HDF5 Interface to get a Character array
        /// Because HDF reads array strings as 1 dimensional arrays of bytes from NetCDF
        /// we have to convert it into a set of characters
        /// </summary>
        /// <param name="Name"></param>
        /// <returns></returns>
        private string GetHDF5CharacterArray(string Name)
        {
            // A null VariableIDs skips the check, so names are filtered only after a Load has
            // filled the dictionary.
            if (!(VariableIDs == null) && !(VariableIDs.ContainsKey(Name)))
            {
                return null;
            }

            long _file_id = 0;

            try
            {
                var estack_id = H5E.clear(H5E.current_stack);
                _file_id = H5F.open(this.path, H5F.ACC_RDONLY);

                if (!(H5E.ERROR == 0))
                {
                    throw new Exception();
                }

                byte[] myint;
                // Reads the whole variable as one byte array and decodes it as UTF-8, so non-ASCII
                // bytes form multi-byte characters here rather than one character per byte as in
                // Load.
                myint =  HDFExtensions.Read1DArray<byte>(_file_id, Name).ToArray();
                var ret = Encoding.UTF8.GetString(myint).Replace("\0", "").Trim();


                H5F.close(_file_id);
                // Zeroing the id after closing keeps the catch block from closing the same file a
                // second time.
                _file_id = 0;
                return ret;

            }
            catch (Exception e)
            {
                Program.Print(System.Drawing.Color.Red, "hdf-p", H5E.ERROR.ToString());
                if (_file_id > 0) H5F.close(_file_id);
            }
            // Any failure returns an empty string, which differs from the null returned when the
            // name is not in VariableIDs.
            return "";
        }

        /// <summary>
        /// Retrieves the sensor name according to the Metadata in a NetCDF file
        /// </summary>
        /// <param name="df"></param>
        /// <returns></returns>
        public static string GetSensorName(DataFile df)
        {
            Microsoft.Research.Science.Data.NetCDF4.NetCDFDataSet NCData = new Microsoft.Research.Science.Data.NetCDF4.NetCDFDataSet(df.FilePath);
            var Meta = NCData.Metadata.AsDictionary();

            Dictionary<string, int> VariableIDs = new Dictionary<string, int>();
            foreach (Microsoft.Research.Science.Data.Variable v in NCData.Variables)
            {
                VariableIDs.Add(v.Name, v.ID);
            }
            // Both names come from the dataset's global metadata, while frequency is looked up
            // among the variables listed just above.
            string instrument_name = Meta["instrument_name"].ToString();

            // deal with SGP facility being defined by constant site_name of datafile
            string site_name = Meta["site_name"].ToString();
            // A single 0 is the default, so frequency[0] still has a value when the frequency
            // variable is missing or not float; the empty catch swallows that failure.
            float[] frequency = new float[1];
            try
            {
                frequency = ((float[])NCData.Variables.GetByID(VariableIDs["frequency"]).GetData()).ToArray();
            }
            catch { }
            NCData.Dispose();
            
            // Takes the longer of instrument_name and site_name and keeps instrument_name on a
            // tie, but any instrument name containing DOW wins. For example, instrument RAD1 with
            // site SITE01 gives SITE01, and instrument DOW7 gives DOW7 with any site.
            string key=instrument_name;
            if (site_name.Length > instrument_name.Length)
            {
                key = site_name;
            }

            if (instrument_name.Contains("DOW"))
            {
                key = instrument_name;
            }
            return key + " (" + Radar.GetBand(frequency[0]) + ")";
        }




        #endregion
        /// <summary>
        /// Entry point to push the supplied NetCDF stream through to the different checks
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool isNormanNC(Stream s)
        {
            return true;
        }

        public static int[] HDFLock = new int[1];
    }


    /// <summary>
    /// Has the same fields and helpers as ObanNC, but its constructor always takes the Load path
    /// whatever NetCDFMigration.Mode says.
    /// </summary>
    public class RadxPPI
    {
        private string SourcePath;
        public DateTime StartTime;
        public DateTime EndTime;
        public string path;

        #region Norman 
        Microsoft.Research.Science.Data.NetCDF4.NetCDFDataSet NCData = null;
        Dictionary<string, int> VariableIDs;

        public RadxPPI(string path)
        {
            SourcePath = path;
            try { 
                        Load(path);  

            }
            catch (Exception e) { Program.Print(System.Drawing.Color.Red, "oban", e.Message); }
        }


        /// <summary>
        /// Retrieves the contents of an OBAN NetCDF file
        /// </summary>
        /// <param name="path"></param>
        public void Load(string path)
        {
            // Set before the HDF5 read because GetHDF5CharacterArray opens this.path.
            this.path = path;

            string mvstr = GetHDF5CharacterArray("start_date");

            NCData = new Microsoft.Research.Science.Data.NetCDF4.NetCDFDataSet(path, Microsoft.Research.Science.Data.ResourceOpenMode.ReadOnly);

            var Meta = NCData.Metadata.AsDictionary();

            VariableIDs = new Dictionary<string, int>();
            foreach (Microsoft.Research.Science.Data.Variable v in NCData.Variables)
            {
                VariableIDs.Add(v.Name, v.ID);
            }
            var vx = NCData.Variables.GetByID(VariableIDs["start_date"]);
            vx.MissingValue = " ";
            var z = vx.GetData();
            var fbase = new string(((sbyte[])z).Select(x => (char)x).ToArray());

            // As in ObanNC, the dataset is closed before returning, so NCData is null afterwards.
            NCData.Dispose();
            NCData = null;
        }

        private int[] GetIntegerArray(string Name)
        {
            if (!(VariableIDs.ContainsKey(Name)))
            {
                return null;
            }
            return ((int[])NCData.Variables.GetByID(VariableIDs[Name]).GetData()).ToArray();
        }
        private float[] GetFloatArray(string Name)
        {
            if (!(VariableIDs.ContainsKey(Name)))
            {
                return null;
            }
            return ((float[])NCData.Variables.GetByID(VariableIDs[Name]).GetData()).ToArray();
        }
        private float[,] Get2DFloatArray(string Name)
        {
            if (!(VariableIDs.ContainsKey(Name)))
            {
                return null;
            }
            return ((float[,])NCData.Variables.GetByID(VariableIDs[Name]).GetData());
        }
        private double[] GetDoubleArray(string Name)
        {
            if (!(VariableIDs.ContainsKey(Name)))
            {
                return null;
            }
            return ((double[])NCData.Variables.GetByID(VariableIDs[Name]).GetData()).ToArray();
        }
        private string GetCharacterArray(string Name)
        {
            if (!(VariableIDs.ContainsKey(Name)))
            {
                return null;
            }
            var variable = NCData.Variables.GetByID(VariableIDs[Name]);
            var val = variable.TypeOfData;
            var nu = variable.GetData();

            return "test";
        }

        /// <summary>
        /// HDF5 Interface to get a Character array
        /// Because HDF reads array strings as 1 dimensional arrays of bytes from NetCDF
        /// we have to convert it into a set of characters
        /// </summary>
        /// <param name="Name"></param>
        /// <returns></returns>
        private string GetHDF5CharacterArray(string Name)
        {
            // Same HDF5 read as ObanNC.GetHDF5CharacterArray: null when a filled VariableIDs lacks
            // the name, an empty string on any failure.
            if (!(VariableIDs == null) && !(VariableIDs.ContainsKey(Name)))
            {
                return null;
            }

            long _file_id = 0;

            try
            {
                var estack_id = H5E.clear(H5E.current_stack);
                _file_id = H5F.open(this.path, H5F.ACC_RDONLY);

                if (!(H5E.ERROR == 0))
                {
                    throw new Exception();
                }

                byte[] myint;
                myint = HDFExtensions.Read1DArray<byte>(_file_id, Name).ToArray();
                var ret = Encoding.UTF8.GetString(myint).Replace("\0", "").Trim();


                H5F.close(_file_id);
                _file_id = 0;
                return ret;

            }
            catch (Exception e)
            {
                Program.Print(System.Drawing.Color.Red, "hdf-p", H5E.ERROR.ToString());
                if (_file_id > 0) H5F.close(_file_id);
            }
            return "";
        }

        /// <summary>
        /// Retrieves the sensor name according to the Metadata in a NetCDF file
        /// </summary>
        /// <param name="df"></param>
        /// <returns></returns>
        public static string GetSensorName(DataFile df)
        {
            // Same labelling rule as ObanNC.GetSensorName: the longer of site and instrument name,
            // instrument names containing DOW winning, then the band of the first frequency in
            // parentheses.
            Microsoft.Research.Science.Data.NetCDF4.NetCDFDataSet NCData = new Microsoft.Research.Science.Data.NetCDF4.NetCDFDataSet(df.FilePath);
            var Meta = NCData.Metadata.AsDictionary();

            Dictionary<string, int> VariableIDs = new Dictionary<string, int>();
            foreach (Microsoft.Research.Science.Data.Variable v in NCData.Variables)
            {
                VariableIDs.Add(v.Name, v.ID);
            }
            string instrument_name = Meta["instrument_name"].ToString();

            // deal with SGP facility being defined by constant site_name of datafile
            string site_name = Meta["site_name"].ToString();
            float[] frequency = new float[1];
            try
            {
                frequency = ((float[])NCData.Variables.GetByID(VariableIDs["frequency"]).GetData()).ToArray();
            }
            catch { }
            NCData.Dispose();

            string key = instrument_name;
            if (site_name.Length > instrument_name.Length)
            {
                key = site_name;
            }

            if (instrument_name.Contains("DOW"))
            {
                key = instrument_name;
            }
            return key + " (" + Radar.GetBand(frequency[0]) + ")";
        }




        #endregion
        /// <summary>
        /// Entry point to push the supplied NetCDF stream through to the different checks
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool isNormanNC(Stream s)
        {
            return true; 
        }

        public static int[] HDFLock = new int[1];
    }

}
