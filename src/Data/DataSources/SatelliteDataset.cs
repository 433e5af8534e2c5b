/*
 * Loads a GOES-style NetCDF imager file into an in-memory grid with its projection metadata. Two
 * loaders fill the same fields: FromNetCDF reads through NetCDFDataSet and converts only Int16
 * data, while FromNetCDFFile reads through NetCDFFile and unpacks the values to doubles. Both
 * decode the x and y coordinates and compute average cell sizes. Both convert kelvin to Celsius
 * and store Data indexed [x, y] with the y order reversed. Both take start and end times from a
 * GOESFileInfo built on the path, and GetProjection then builds the geostationary projection from
 * the stored fields.
 */
using GURU.Core.IO.NetCDF;
using GURU2.GIS.Projections;
using GURU2.Polling;
using Microsoft.Research.Science.Data.NetCDF4;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GURU2.Data.DataSources
{
    public class SatelliteDataset
    {
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public string SensorName = "Satellite";
        public int Band;
        public string Product;
        public string Units;

        /// <summary>
        /// NaN means no projection origin was read, and GetProjection then uses the sub-satellite
        /// Longitude instead.
        /// </summary>
        public double ProjectionOrigin = double.NaN;
        /// <summary>
        /// These defaults stay in place unless a goes_imager_projection variable overrides them;
        /// FromNetCDFFile also keeps each default whose attribute is missing.
        /// </summary>
        public double PerspectiveHeight = 35786023;
        public double SemiMajorAxis = 6378137;
        public double SemiMinorAxis = 6356752.31414;
        public string SweepAxis = "x";

        /// <summary>
        /// Any sweep axis other than "y", including the "x" default, passes true as the last
        /// argument.
        /// </summary>
        public GeostationarySatellite GetProjection() => new GeostationarySatellite(double.IsNaN(ProjectionOrigin) ? Longitude : ProjectionOrigin, PerspectiveHeight,
            Spheroid.FromAxes("GOES_Imager", SemiMajorAxis, SemiMinorAxis), SweepAxis != "y");

        /// <summary>
        /// Grid values are indexed [x, y], and cells with no data hold negative infinity.
        /// </summary>
        public float[,] Data;
        public float[] X;
        public float[] Y;
        /// <summary>
        /// Negative infinity marks a cell size not yet computed; both loaders replace it.
        /// </summary>
        public double X_CellSize = double.NegativeInfinity;
        public double Y_CellSize = double.NegativeInfinity;

        public DateTime StartTime;
        public DateTime EndTime;

        public static SatelliteDataset FromNetCDF(DataFile df) => FromNetCDF(df.FilePath);

        public static SatelliteDataset FromNetCDF(string netcdf)
        {
            SatelliteDataset dataset = new SatelliteDataset();
            var d = new NetCDFDataSet(netcdf);
            var meta = d.Metadata.AsDictionary();
            // Maps each variable name to its ID for lookups below; a duplicate name would make Add
            // throw.
            Dictionary<string, int> varIndex = new Dictionary<string, int>();
            foreach (var v in d.Variables)
                varIndex.Add(v.Name, v.ID);
            int VarID = -1;
            // When Rad is missing, TryGetValue leaves 0, which the < 1 test treats as absent, so
            // CMI is tried instead.
            varIndex.TryGetValue("Rad", out VarID);
            if (VarID < 1)
                varIndex.TryGetValue("CMI", out VarID);
            var products = d.Variables.GetByID(VarID).Metadata.AsDictionary();
            dataset.SensorName = "GOES";
            dataset.Product = d.Variables.GetByID(VarID).Name;
            dataset.Units = products["units"].ToString();
            var bv = d.Variables.GetByID(varIndex["band_id"]);
            // The band is read from whichever of these two integer types the file uses; any other
            // type leaves Band at 0.
            switch (bv.TypeOfData.Name)
            {
                case "Int32":
                    dataset.Band = ((int[])bv.GetData()).First();
                    break;
                case "SByte":
                    dataset.Band = ((sbyte[])bv.GetData()).First();
                    break;
            }
            // Each of these casts expects float storage and takes the first element.
            dataset.Altitude = ((float[])d.Variables.GetByID(varIndex["nominal_satellite_height"]).GetData()).First();
            dataset.Latitude = ((float[])d.Variables.GetByID(varIndex["nominal_satellite_subpoint_lat"]).GetData()).First();
            dataset.Longitude = ((float[])d.Variables.GetByID(varIndex["nominal_satellite_subpoint_lon"]).GetData()).First();

            int projectionIndex;
            if (varIndex.TryGetValue("goes_imager_projection", out projectionIndex))
            {
                var proj = d.Variables.GetByID(projectionIndex);
                dataset.ProjectionOrigin = Convert.ToDouble(proj.Metadata["longitude_of_projection_origin"]);
                dataset.PerspectiveHeight = Convert.ToDouble(proj.Metadata["perspective_point_height"]);
                dataset.SemiMajorAxis = Convert.ToDouble(proj.Metadata["semi_major_axis"]);
                dataset.SemiMinorAxis = Convert.ToDouble(proj.Metadata["semi_minor_axis"]);
                dataset.SweepAxis = Convert.ToString(proj.Metadata["sweep_angle_axis"]);
            }

            // Coordinates are stored packed as short and are decoded as value * scale_factor +
            // add_offset, e.g. 100 * 0.5 + 10 = 60.
            var X = (short[])d.Variables.GetByID(varIndex["x"]).GetData();
            float x_scaler = (float)d.Variables.GetByID(varIndex["x"]).Metadata["scale_factor"];
            float x_offset = (float)d.Variables.GetByID(varIndex["x"]).Metadata["add_offset"];
            var Y = (short[])d.Variables.GetByID(varIndex["y"]).GetData();
            float y_scaler = (float)d.Variables.GetByID(varIndex["y"]).Metadata["scale_factor"];
            float y_offset = (float)d.Variables.GetByID(varIndex["y"]).Metadata["add_offset"];

            dataset.X = X.Select(v => v * x_scaler + x_offset).ToArray();
            dataset.Y = Y.Select(v => v * y_scaler + y_offset).ToArray();
            dataset.X_CellSize = GetArrayAverageDelta(dataset.X);
            // Y is negated so the cell size is positive when y decreases along the array, e.g. y =
            // 3, 2, 1 has average delta -1 and cell size 1.
            dataset.Y_CellSize = GetArrayAverageDelta(dataset.Y) * -1;

            // For kelvin input each value has 273 subtracted and the units become C; other units
            // pass through unchanged.
            float FlipFactor = 0;
            if (dataset.Units == "K")
            {
                dataset.Units = "C";
                FlipFactor = 273;
            }

            // The output is transposed from the file's [y, x] layout to [x, y]; if the data
            // variable is not Int16, it stays all zeros.
            var ret = new float[dataset.X.Length, dataset.Y.Length];
            if (d.Variables.GetByID(VarID).TypeOfData.Name == "Int16")
            {
                var p = (short[,])d.Variables.GetByID(VarID).GetData();
                var xScaler = (float)d.Variables.GetByID(VarID).Metadata["scale_factor"];
                var xOffset = (float)d.Variables.GetByID(VarID).Metadata["add_offset"];

                //auto clip
                short cnullify = (short)-30000;
                //min set to 30000
                short clip = (short)30000;

                // The first pass scans every cell for the smallest raw value (clip) and the
                // largest (cnullify).
                for (int i = 0; i < dataset.X.Length; i++)
                {
                    for (int j = 0; j < dataset.Y.Length; j++)
                    {
                        if (p[j, i] < clip)
                            clip = p[j, i];
                        if (p[j, i] > cnullify)
                            cnullify = p[j, i];
                    }
                }

                // The second pass treats each cell equal to the largest raw value as no data. It
                // flips the rows so that file row j lands at y index ny - j - 1, e.g. with 500
                // rows, row 0 goes to index 499.
                for (int i = 0; i < dataset.X.Length; i++)
                {
                    for (int j = 0; j < dataset.Y.Length; j++)
                    {
                        if (p[j, i] == cnullify)
                            ret[i, dataset.Y.Length - j - 1] = float.NegativeInfinity;
                        else
                            ret[i, dataset.Y.Length - j - 1] = p[j, i] * xScaler + xOffset - FlipFactor;
                    }
                }
            }
            dataset.Data = ret;
            // Start and end times come from a GOESFileInfo built on the path.
            var gff = new GOESFileInfo("", netcdf, "", 0);
            dataset.StartTime = gff.StartTime;
            dataset.EndTime = gff.EndTime;
            d.Dispose();
            return dataset;
        }

        public static SatelliteDataset FromNetCDFFile(string netcdf)
        {
            SatelliteDataset dataset = new SatelliteDataset();

            // The using block closes the file even when a required variable is missing or the
            // shape check throws.
            using (NetCDFFile f = NetCDFFile.Open(netcdf))
            {
                // Rad is preferred, then CMI; if neither exists, loading fails here with the file
                // path in the message.
                NcVariable v = f.Variable("Rad") ?? f.Variable("CMI")
                    ?? throw new KeyNotFoundException("neither Rad nor CMI found in " + netcdf);

                dataset.SensorName = "GOES";
                dataset.Product = v.Name;
                // Units is null when the attribute is missing, and a null unit also skips the
                // kelvin conversion below.
                dataset.Units = v.Attributes.GetString("units", null);

                // The first element of each variable is taken, and the band is truncated to int.
                dataset.Band = (int)f.RequireVariable("band_id").ReadDoubles()[0];
                dataset.Altitude = f.RequireVariable("nominal_satellite_height").ReadDoubles()[0];
                dataset.Latitude = f.RequireVariable("nominal_satellite_subpoint_lat").ReadDoubles()[0];
                dataset.Longitude = f.RequireVariable("nominal_satellite_subpoint_lon").ReadDoubles()[0];

                NcVariable pv = f.Variable("goes_imager_projection");
                if (pv != null)
                {
                    // Each attribute falls back to the current default when absent, so a
                    // projection variable that has only some attributes still gives a complete
                    // set.
                    dataset.ProjectionOrigin = pv.Attributes.GetDouble("longitude_of_projection_origin", dataset.ProjectionOrigin);
                    dataset.PerspectiveHeight = pv.Attributes.GetDouble("perspective_point_height", dataset.PerspectiveHeight);
                    dataset.SemiMajorAxis = pv.Attributes.GetDouble("semi_major_axis", dataset.SemiMajorAxis);
                    dataset.SemiMinorAxis = pv.Attributes.GetDouble("semi_minor_axis", dataset.SemiMinorAxis);
                    dataset.SweepAxis = pv.Attributes.GetString("sweep_angle_axis", dataset.SweepAxis);
                }

                // Unpack applies scale_factor and add_offset, defaulting to 1 and 0, so unpacked
                // coordinates pass through as stored.
                dataset.X = Unpack(f.RequireVariable("x"));
                dataset.Y = Unpack(f.RequireVariable("y"));
                dataset.X_CellSize = GetArrayAverageDelta(dataset.X);
                dataset.Y_CellSize = GetArrayAverageDelta(dataset.Y) * -1;

                float flipFactor = 0;
                if (dataset.Units == "K")
                {
                    dataset.Units = "C";
                    flipFactor = 273;
                }

                int nx = dataset.X.Length, ny = dataset.Y.Length;
                // Requires a 2-D variable with y first and x second, matching the X and Y arrays,
                // so the flat index below matches the grid.
                if (v.Rank != 2 || v.Dimensions[0].Length != ny || v.Dimensions[1].Length != nx)
                    throw new System.IO.InvalidDataException(v.Name + " is not (y, x) = (" + ny + ", " + nx + ")");

                // NaN is passed as the value that the loop below turns into negative infinity, as
                // the other loader does for cells with no data.
                double[] raw = v.ReadUnpacked(double.NaN);
                var ret = new float[nx, ny];
                for (int j = 0; j < ny; j++)
                {
                    for (int i = 0; i < nx; i++)
                    {
                        // Row-major index j * nx + i is computed in long so large grids cannot
                        // overflow int, e.g. nx = 5000, j = 2, i = 3 gives 10003.
                        double val = raw[(long)j * nx + i];
                        ret[i, ny - j - 1] = double.IsNaN(val) ? float.NegativeInfinity : (float)val - flipFactor;
                    }
                }
                dataset.Data = ret;
            }

            var gff = new GOESFileInfo("", netcdf, "", 0);
            dataset.StartTime = gff.StartTime;
            dataset.EndTime = gff.EndTime;
            return dataset;
        }

        /// <summary>
        /// Decodes a coordinate variable as value * scale + offset in float, with scale 1 and
        /// offset 0 when the attributes are absent.
        /// </summary>
        private static float[] Unpack(NcVariable v)
        {
            float scale = (float)v.Attributes.GetDouble("scale_factor", 1);
            float offset = (float)v.Attributes.GetDouble("add_offset", 0);
            return v.ReadDoubles().Select(x => (float)x * scale + offset).ToArray();
        }

        /// <summary>
        /// Averages the steps between neighbours, which equals (last - first) / (n - 1) up to float
        /// rounding, e.g. 0, 2, 6 gives steps 2 and 4, average 3. An array with fewer than two
        /// elements makes this throw.
        /// </summary>
        private static double GetArrayAverageDelta(float[] Array)
        {
            var tmp = new float[Array.Length - 1];
            for (int i = 0; i < Array.Length - 1; i++)
                tmp[i] = Array[i + 1] - Array[i];
            return tmp.Average();
        }
    }

}
