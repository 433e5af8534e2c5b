/*
 * Reads one NetCDF satellite grid into a SatelliteDataset: band, satellite position, unpacked x
 * and y coordinates, and the Rad or CMI field. Packed Int16 values are converted to floats, and
 * kelvin values are shifted by 273. The grid is stored as Data[x, y] with y reversed, and the
 * times come from GOESFileInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GURU.Core.IO;
using GURU2.Data.Datatypes;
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
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.Tar;
using HDF;
using System.IO.Compression;
using ICSharpCode.SharpZipLib;
using GURU2.Polling;

namespace GURU2.Data.DataSources
{
    public class SatelliteDataset
    {
        public string SensorName = "Satellite";

        /// <summary>
        /// Negative infinity until FromNetCDF replaces it with the average step between
        /// coordinates.
        /// </summary>
        public double X_CellSize = double.NegativeInfinity;

        public double Y_CellSize = double.NegativeInfinity;
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public int Band;

        public string Product;
        public string Units;

        public float[,] Data;
        public float[] X;
        public float[] Y;

        public DateTime StartTime;
        public DateTime EndTime;

        public static SatelliteDataset FromNetCDF( DataFile df )
        {
            return FromNetCDF((df.FilePath));
        }

        public static SatelliteDataset FromNetCDF(string netcdf)
        {
            SatelliteDataset sat = new SatelliteDataset();
            // INITIALIZE DATA READ

            NetCDFDataSet ds = new NetCDFDataSet(netcdf);

            MetadataDictionary Metadata = ds.Metadata;
            var dm = Metadata.AsDictionary();

            Dictionary<string, int> varlist = new Dictionary<string, int>();
            foreach (Microsoft.Research.Science.Data.Variable v in ds.Variables)
            {
                varlist.Add(v.Name, v.ID);
            }

            sat.SensorName = "GOES";
            // Product name and units come from the variable with ID 1 whatever its name, and that
            // variable must carry a units attribute.
            sat.Product = ds.Variables.GetByID(1).Name;

            sat.Units = (string)ds.Variables.GetByID(1).Metadata["units"];

            // SATELLITE
            Microsoft.Research.Science.Data.Variable band_id = ds.Variables.GetByID(varlist["band_id"]);
            // Only Int32 and SByte band storage is read; any other type leaves Band at 0.
            switch(band_id.TypeOfData.Name)
            {
                case "Int32":
                    sat.Band = ((Int32[])band_id.GetData())[0];
                    break;
                case "SByte":
                    sat.Band = ((SByte[])band_id.GetData())[0];
                    break;
            }

            sat.Altitude = ((float[])ds.Variables.GetByID(varlist["nominal_satellite_height"]).GetData())[0];
            sat.Latitude = ((float[])ds.Variables.GetByID(varlist["nominal_satellite_subpoint_lat"]).GetData())[0];
            sat.Longitude = ((float[])ds.Variables.GetByID(varlist["nominal_satellite_subpoint_lon"]).GetData())[0];

            // DIMENSIONAL SCALING
            short[] x = (short[])ds.Variables.GetByID(varlist["x"]).GetData();
            float x_scaler = (float)ds.Variables.GetByID(varlist["x"]).Metadata["scale_factor"];
            float x_offset = (float)ds.Variables.GetByID(varlist["x"]).Metadata["add_offset"];

            short[] y = (short[])ds.Variables.GetByID(varlist["y"]).GetData();
            float y_scaler = (float)ds.Variables.GetByID(varlist["y"]).Metadata["scale_factor"];
            float y_offset = (float)ds.Variables.GetByID(varlist["y"]).Metadata["add_offset"];

            // Unpacked as raw times scale plus offset: raw 100 with scale 0.5 and offset -10 gives
            // 40.
            sat.X = x.Select(v => (v * x_scaler + x_offset)).ToArray();
            sat.Y = y.Select(v => (v * y_scaler + y_offset)).ToArray();

            sat.X_CellSize = GetArrayAverageDelta(sat.X);
            // Negated so that a descending axis such as 0.3, 0.2, 0.1, whose average step is -0.1,
            // gives a cell size of 0.1.
            sat.Y_CellSize = GetArrayAverageDelta(sat.Y)*-1;

            // RAD SCALING
            float radd = 0f;
            // Kelvin fields are relabelled C, and every unpacked value is lowered by 273.
            if( sat.Units == "K" ) { sat.Units = "C"; radd = 273f; }
            int dv_id = -1;
            // Prefers Rad, then CMI; when neither exists, TryGetValue writes 0 into dv_id, so the
            // variable with ID 0 is read.
            if (!varlist.TryGetValue("Rad", out dv_id)) varlist.TryGetValue("CMI", out dv_id);

            float[,] data = new float[sat.X.Length, sat.Y.Length];
            string type = ds.Variables.GetByID(dv_id).TypeOfData.Name;

            // Only Int16 data is unpacked; for any other type Data stays all zeros.
            if (type == "Int16")
            {

                short[,] temp_data = (short[,])ds.Variables.GetByID(dv_id).GetData();
                float scaling_factor = (float)ds.Variables.GetByID(dv_id).Metadata["scale_factor"];
                float additive_offset = (float)ds.Variables.GetByID(dv_id).Metadata["add_offset"];
                // After the first pass nodata holds the largest raw value, or -30000 if nothing
                // exceeds it, and every cell equal to it becomes negative infinity; with raw
                // values 5, 12 and 4095 only the 4095 cells are marked.
                short nodata = -30000;
                short yesdata = 30000;
                for (int i = 0; i < sat.X.Length; i++)
                    for (int j = 0; j < sat.Y.Length; j++)
                    {
                        if (temp_data[j, i] < yesdata) yesdata = temp_data[j, i];
                        if (temp_data[j, i] > nodata) nodata = temp_data[j, i];
                    }

                for (int i = 0; i < sat.X.Length; i++)
                    for (int j = 0; j < sat.Y.Length; j++)
                    {
                        if (temp_data[j, i] == nodata)
                            data[i, sat.Y.Length - j - 1] = float.NegativeInfinity;
                        else
                            data[i, sat.Y.Length - j - 1] = (temp_data[j, i] * scaling_factor + additive_offset )- radd;
                    }
            }

            sat.Data = data;

            // Start and end times come from GOESFileInfo, which is given only the file path.
            GOESFileInfo info = new GOESFileInfo("", netcdf, "", 0);

            sat.StartTime = info.StartTime;
            sat.EndTime = info.EndTime;
            ds.Dispose();

            return sat;
        }


        /// <summary>
        /// The mean of consecutive differences equals (last - first) / (n - 1); for 0, 2, 6 the
        /// steps are 2 and 4, giving 3. With one element there are no deltas and Average throws,
        /// and an empty array fails when allocating a length of -1.
        /// </summary>
        private static double GetArrayAverageDelta(float[] Array)
        {
            float[] deltas = new float[Array.Length - 1];

            for (int i = 0; i < Array.Length - 1; i++)
                deltas[i] = Array[i + 1] - Array[i];

            return deltas.Average();
        }
    }
}
