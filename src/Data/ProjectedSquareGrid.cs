/*
 * Turns gridded data from many sources into map layers and draws them with Direct3D 11. The
 * sources are GeoTIFF, Barnes analyses, MRMS GRIB2, satellite bands, .ggf grid files, ASCII and
 * GPM swaths, projected grid data, HRD and MDV files. Each single-source factory fills the radar
 * and time metadata, sets cell sizes and dimensions, and loads one float[X,Y] array per product
 * into Data. It then sets GeographicProjection and OriginCoordinates, and builds the mesh and the
 * product textures last, because both read those values and arrays. The mesh is a regular lattice
 * over the projected extent, inverse-projected to longitude/latitude, and the textures carry cell
 * values with large negative sentinels for missing data that Render passes to the shader. Layers
 * can also be exported as a float grid or a multi-layer .ggf file, and Dispose releases the
 * textures and an owned, shared or cached mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GURU2;
using GURU2.Rendering;
using Gavaghan.Geodesy;
using System.IO;
using System.IO.Compression;
using GURU2.Data.DataSources;
using GURU2.Utilities;
using GURU2.CUDA.Tasks;
using System.Threading.Tasks;
using GURU2.GIS;
using GURU2.GIS.Projections;
using GURU.Core.IO;


namespace GURU2.Data
{
    /// <summary>
    /// Rectangular cells in a projected plane: cell (i, j) starts at OriginCoordinates + (i *
    /// X_CellSize, j * Y_CellSize), and Data[k][i, j] holds the value of product k for that cell,
    /// with y growing away from the origin corner.
    /// </summary>
    public class ProjectedSquareGrid : DataGridLayer
    {
        /// <summary>
        /// Maps longitude/latitude to projected coordinates (Forward) and back (Inverse).
        /// CellFromCoordinates and BuildGeometry both depend on it, so it must be set before any
        /// geometry is generated.
        /// </summary>
        public Projection GeographicProjection;
        /// <summary>
        /// Corner of cell (0, 0) in the projection's own units. These are metres for the transverse
        /// Mercator and azimuthal grids, degrees for the plate carrée MRMS grid, and fractional
        /// ray/scan indices for GPM swaths.
        /// </summary>
        public double[] OriginCoordinates;
        /// <summary>
        /// Holds one texture per product, in the same order as Products and Data, so an index from
        /// GetProductCode selects its texture directly.
        /// </summary>
        public List<TextureObject2D> TextureData = new List<TextureObject2D>();
        /// <summary>
        /// Mesh drawn by Render. This layer owns it unless it came from SharedVbo or from the
        /// Renderer.MRMSGeometry cache; Dispose checks both before disposing it.
        /// </summary>
        public MeshDatasetGeometry vbo;
        /// <summary>
        /// Set only by UseSharedGeometry. When it is non-null, Dispose releases this reference
        /// instead of disposing vbo.
        /// </summary>
        public SharedMesh<MeshDatasetGeometry> SharedVbo;

        /// <summary>
        /// Set true by every factory here except FromGeoTIFF. WriteGridFile exports nothing when
        /// the first layer of the series has it false.
        /// </summary>
        public bool Generated = false;

        /// <summary>
        /// Holds the red, green and blue channel textures at indices 0, 1 and 2. Only the
        /// multi-band satellite factory fills it, and the RGB render modes read it by those fixed
        /// indices.
        /// </summary>
        private List<TextureObject2D> RGBTextures;

        public override string GetDescription()
        {
            // For example, an AltitudeMSL of 1500 gives "1.5km MSL GRID" after the start time and
            // radar name. The quoted space in the format is a literal separator.
            return GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss") + " " + RadarInfo.Name + " " + (AltitudeMSL/1000).ToString("0.0") + "km MSL GRID";
        }

        public override DateTime GetStartTime()
        {
            return StartTime;
        }

        public override DateTime GetEndTime()
        {
            return EndTime;
        }

        public override int GetProductCode(string Product)
        {
            return base.GetProductCode(Product);
        }

        public Gavaghan.Geodesy.GlobalCoordinates PositionOfTarget(double Azimuth, double Elevation, double Range)
        {
            // Treats the radar as the beam origin at height AltitudeMSL + AntennaHeightAGL and
            // leaves the propagation along azimuth, elevation and range to BeamGeometry.
            return BeamGeometry.GetFinalPosition(new Gavaghan.Geodesy.GlobalCoordinates(RadarInfo.Latitude, RadarInfo.Longitude), RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL, Azimuth, Elevation, Range);
        }
     
        public BeamGeometry GeometryToTarget(double Azimuth, double Elevation, double Range)
        {
            // Uses the same radar origin and antenna height as PositionOfTarget, but returns the
            // whole beam geometry instead of only the end point.
            return BeamGeometry.ToTarget(new Gavaghan.Geodesy.GlobalCoordinates(RadarInfo.Latitude, RadarInfo.Longitude), RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL, Azimuth, Elevation, Range);
        }

        public BeamGeometry GeometryFromTarget(double Latitude, double Longitude)
        {
            // Works in the opposite direction: the beam geometry runs from the radar to a given
            // ground latitude/longitude, with the same combined antenna height.
            return BeamGeometry.FromSweepTarget(new Gavaghan.Geodesy.GlobalCoordinates(RadarInfo.Latitude, RadarInfo.Longitude), new Gavaghan.Geodesy.GlobalCoordinates(Latitude, Longitude), RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL,0);

        }

        public int[] CellFromCoordinates(double Latitude, double Longitude)
        {
            double[] MeterCoords;
            // Forward takes longitude first. A NaN in either result means the point lies outside
            // the projection's valid area, and the method returns null.
            MeterCoords = GeographicProjection.Forward(Longitude, Latitude);

            if (double.IsNaN(MeterCoords[0]) || double.IsNaN(MeterCoords[1])) return null;

            // Shifting by the origin makes column 0 and row 0 start at zero, so dividing by the
            // cell size gives the cell index directly.
            MeterCoords[0] = MeterCoords[0] - OriginCoordinates[0];
            MeterCoords[1] = MeterCoords[1] - OriginCoordinates[1];


            int[] PickedPoint = null;

            double x = MeterCoords[0];
            double y = MeterCoords[1];

            double xx, yy;

            // Example: x = 2500 and X_CellSize = 1000 give xx = 2.5, which truncates to column 2.
            xx = x / X_CellSize;
            yy = y / Y_CellSize;

            PickedPoint = new int[] { (int)xx, (int)yy };

            // The xx/yy sign test is needed because the int cast truncates toward zero, so -0.5
            // would otherwise become cell 0. Points past either dimension also return null.
            if (xx < 0 || yy < 0 || PickedPoint[0] < 0 || PickedPoint[1] < 0 || PickedPoint[0] >= X_Dimension || PickedPoint[1] >= Y_Dimension)
            {
                return null;
            }

            return PickedPoint;



        }

        /// <summary>
        /// Loads the first 8-bit band of a GeoTIFF as a single product named "NLCD", placed by the
        /// file's own projection and lower-left corner.
        /// </summary>
        public static DataGridLayer FromGeoTIFF(DataSeries ds, DataFile df, ref int CurrentOperation)
        {
            // CurrentOperation is a progress count shared with the caller. It is set to 1 at the
            // start and decremented when the layer is complete.
            CurrentOperation = 1;
            ProjectedSquareGrid psg = new ProjectedSquareGrid();
            psg.Type = DatasetLayerType.GeoGrid;
            psg.GridType = GridType.ConformalGrid;
            psg.FileInfo = df;

            GeoTIFF f = new GeoTIFF(df.FilePath);

            // The radar fields here are fixed values. Map placement comes from
            // GeographicProjection and OriginCoordinates, not from this latitude/longitude.
            psg.RadarInfo = new Radar(5370.0e6);
            psg.RadarInfo.AltitudeMSL      = 0.0;
            psg.RadarInfo.AntennaHeightAGL = 0.0d;
            psg.RadarInfo.AntennaHeading   = double.NegativeInfinity;
            psg.RadarInfo.AntennaSpeed     = double.NegativeInfinity;
            psg.RadarInfo.BeamWidth        = 4.1;
            psg.RadarInfo.Frequency        = 5370.0e6;
            psg.RadarInfo.Latitude         = 0.0;
            psg.RadarInfo.Longitude        = 0.0;
            psg.RadarInfo.Name             = Path.GetFileNameWithoutExtension(df.FilePath);
            psg.AltitudeMSL = psg.RadarInfo.AltitudeMSL;

            // A latitude above 90 becomes exactly 90, one below -90 becomes -90, and longitude is
            // wrapped once by 360 into -180..180. The same block recurs in the other factories.
            if (psg.RadarInfo.Latitude > 90) psg.RadarInfo.Latitude -= (psg.RadarInfo.Latitude - 90);
            if (psg.RadarInfo.Latitude < -90) psg.RadarInfo.Latitude -= (psg.RadarInfo.Latitude - (-90));
            if (psg.RadarInfo.Longitude > 180) psg.RadarInfo.Longitude -= 360;
            if (psg.RadarInfo.Longitude < -180) psg.RadarInfo.Longitude += 360;
            // Odd artifact from conversion between hgt and rst WDSSII formats
            if (psg.RadarInfo.AltitudeMSL < -1000) psg.RadarInfo.AltitudeMSL = 0.0;



            // The layer gets a fixed year-long time range, because nothing is read from the file
            // for it.
            psg.StartTime = new DateTime(2011, 01, 01);
            psg.EndTime = new DateTime(2011, 12, 31);

            // Mins and Maxs only supply the product list at the end (Mins.Keys). Their single key
            // must match the Units key and the one array added to Data.
            Dictionary<string, float> Mins = new Dictionary<string, float>();
            Dictionary<string, float> Maxs = new Dictionary<string, float>();

            psg.Units = new Dictionary<string, string>();

            psg.Units.Add("NLCD", "");

            Mins.Add("NLCD", float.PositiveInfinity);
            Maxs.Add("NLCD", float.NegativeInfinity);


            // The GeoTIFF pixel scale gives the cell size on each axis, in the units of the file's
            // projection.
            psg.X_CellSize = f.ModelPixelScale[0];
            psg.Y_CellSize = f.ModelPixelScale[1];
            psg.Z_CellSize = f.ModelPixelScale[2];

            psg.X_Dimension = f.TIFF.Width;
            psg.Y_Dimension = f.TIFF.Height;
            psg.Z_Dimension = 1;

            psg.Data = new List<float[,]>();

            psg.Data.Add(new float[psg.X_Dimension, psg.Y_Dimension]);

            // Flip data on import to match composite orientation
            for (int x = 0; x < psg.X_Dimension; x++)
            {
                for (int y = 0; y < psg.Y_Dimension; y++)
                {
                    // Row y of the TIFF lands at Y_Dimension - 1 - y. With a height of 100, TIFF
                    // row 0 becomes Data row 99, so row 0 of Data sits at the lower-left origin.
                    psg.Data[0][x, psg.Y_Dimension - y - 1] = (float)(f.TIFF.Bands_8U[0][x,y]);
                }
            }

            psg.Products = Mins.Keys.ToList();
            // The lower-left corner is the right origin only because of the flip above, which puts
            // the bottom TIFF row at index 0.
            psg.OriginCoordinates = f.GetLowerLeftCorner();

            psg.GeographicProjection = f.GeographicProjection;

            // Geometry and textures are built only after the projection, origin and Data are all
            // set, since both read them.
            psg.GenerateSparseGeometry();
            psg.GenerateTextures();

            // The name has the form yyyyMMdd_HHmmss_0.0_<name>. The other factories use the same
            // pattern, some with the altitude in place of 0.0.
            psg.Name = psg.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_0.0_" + psg.RadarInfo.Name;

            CurrentOperation--;

            return psg;
        }

        /// <summary>
        /// Extracts one vertical Layer from the 4-D Barnes array GridValues[x, y, layer, product].
        /// A sine/cosine pair of products collapses into a single angle product (AZIMUTH or
        /// ELEVATION), and every other product is copied as is.
        /// </summary>
        public static DataGridLayer FromBarnesResults(DataSeries ds, Barnes BarnesResults, int Layer, ref int CurrentOperation)
        {
            CurrentOperation = 1; // Single-core limited

            ProjectedSquareGrid psg = new ProjectedSquareGrid();
            psg.Type = DatasetLayerType.GeoGrid;
            psg.GridType = GridType.ConformalGrid;
            psg.Generated = true;

            // This DataFile has an empty path and only carries the sensor name for the layer.
            DataFile fi = new DataFile("");
            fi.SensorName = ds.SensorName;
            psg.FileInfo = fi;

            // Radar metadata is copied from the first sweep of the first input dataset.
            Sweep sw = BarnesResults.inData[0].Sweeps[0];

            psg.RadarInfo = new Radar(sw.RadarInfo.Frequency);
            psg.RadarInfo.AltitudeMSL = sw.RadarInfo.AltitudeMSL;
            psg.RadarInfo.AntennaHeightAGL = sw.RadarInfo.AntennaHeightAGL;
            psg.RadarInfo.AntennaHeading = double.NegativeInfinity;
            psg.RadarInfo.AntennaSpeed = double.NegativeInfinity;
            psg.RadarInfo.BeamWidth = sw.RadarInfo.BeamWidth;
            psg.RadarInfo.Frequency = sw.RadarInfo.Frequency;
            psg.RadarInfo.Latitude = sw.RadarInfo.Latitude;
            psg.RadarInfo.Longitude = sw.RadarInfo.Longitude;
            psg.RadarInfo.Name = sw.RadarInfo.Name +  " Grid";

            // Example: LowestLayer 500, ZLayerSpacing 250 and Layer 2 give an AltitudeMSL of 1000.
            psg.AltitudeMSL = BarnesResults.LowestLayer + (BarnesResults.ZLayerSpacing * Layer);

            if (psg.RadarInfo.Latitude > 90) psg.RadarInfo.Latitude -= (psg.RadarInfo.Latitude - 90);
            if (psg.RadarInfo.Latitude < -90) psg.RadarInfo.Latitude -= (psg.RadarInfo.Latitude - (-90));
            if (psg.RadarInfo.Longitude > 180) psg.RadarInfo.Longitude -= 360;
            if (psg.RadarInfo.Longitude < -180) psg.RadarInfo.Longitude += 360;
            // Odd artifact from conversion between hgt and rst WDSSII formats
            if (psg.RadarInfo.AltitudeMSL < -1000) psg.RadarInfo.AltitudeMSL = 0.0;



            // The time range runs from the start of the first input dataset to the end of the
            // last.
            psg.StartTime = BarnesResults.inData.First().GetStartTime();
            psg.EndTime = BarnesResults.inData.Last().GetEndTime();

            psg.X_CellSize = BarnesResults.CellSize;
            psg.Y_CellSize = BarnesResults.CellSize;
            psg.Z_CellSize = BarnesResults.ZLayerSpacing;

            psg.X_Dimension = BarnesResults.CellCounts[0];
            psg.Y_Dimension = BarnesResults.CellCounts[1];
            psg.Z_Dimension = 1;

            psg.Data = new List<float[,]>();

            // Remaining holds the product names still to handle, Prods the output names, and j the
            // index of the output array being filled.
            List<string> Remaining = BarnesResults.Products.ToList();
            List<string> Prods = new List<string>();
            int j = 0;

            // Each pass appends exactly one array to Data, fills it at index j and adds one name
            // to Prods, so Data, Prods and j stay in step. A sine/cosine pass removes two names
            // from Remaining.
            while(Remaining.Count > 0) // Derivatives are first
            {
                psg.Data.Add(new float[psg.X_Dimension, psg.Y_Dimension]);
                // idx is the product's position in the original Barnes list, which is also its
                // fourth index into GridValues.
                int idx = BarnesResults.Products.IndexOf(Remaining[0]);
                string prod = BarnesResults.Products[idx];
                switch(prod)
                {
                    case "% SIN_AZ %":
                        // Both halves of the pair are looked up by name, because they may sit
                        // anywhere in the Barnes product list.
                        int saz = BarnesResults.Products.IndexOf("% SIN_AZ %");
                        int caz = BarnesResults.Products.IndexOf("% COS_AZ %");
                        for(int x = 0; x < psg.X_Dimension; x++)
                        {
                            for (int y = 0; y < psg.Y_Dimension; y++)
                            {
                                float sinv = BarnesResults.GridValues[x, y, Layer, saz];
                                float cosv = BarnesResults.GridValues[x, y, Layer, caz];

                                // A cell is written as negative infinity, the layer's no-data
                                // value, if either component is NaN or infinite.
                                if (float.IsNaN(sinv) || float.IsInfinity(sinv) || float.IsNaN(cosv) || float.IsInfinity(cosv))
                                {
                                    psg.Data[j][x, y] = float.NegativeInfinity;
                                }
                                else
                                {
                                    // Atan2 of the two scaled components gives the angle. Example:
                                    // 0.5 and -0.5 after scaling give 135°. BoundAngle then keeps
                                    // azimuths in its range.
                                    float val = (float)AngleMath.BoundAngle(AngleMath.Degrees(Math.Atan2((sinv / BarnesResults.TrigonometryScaler), (cosv / BarnesResults.TrigonometryScaler))));
                                    psg.Data[j][x, y] = val;
                                }
                            }
                        }
                        Prods.Add("AZIMUTH");

                        Remaining.Remove("% SIN_AZ %");
                        Remaining.Remove("% COS_AZ %");
                        j++;
                        break;
                    case "% SIN_EL %":
                        int sel = BarnesResults.Products.IndexOf("% SIN_EL %");
                        int cel = BarnesResults.Products.IndexOf("% COS_EL %");
                        for (int x = 0; x < psg.X_Dimension; x++)
                        {
                            for (int y = 0; y < psg.Y_Dimension; y++)
                            {
                                float sinv = BarnesResults.GridValues[x, y, Layer, sel];
                                float cosv = BarnesResults.GridValues[x, y, Layer, cel];

                                if (float.IsNaN(sinv) || float.IsInfinity(sinv) || float.IsNaN(cosv) || float.IsInfinity(cosv))
                                {
                                    psg.Data[j][x, y] = float.NegativeInfinity;
                                }
                                else
                                {
                                    // Elevation is not passed through BoundAngle, so it keeps the
                                    // -180..180 range of Atan2 converted to degrees.
                                    float val = (float)AngleMath.Degrees(Math.Atan2((sinv / BarnesResults.TrigonometryScaler), (cosv / BarnesResults.TrigonometryScaler)));
                                    psg.Data[j][x, y] = val;
                                }
                            }
                        }

                        Prods.Add("ELEVATION");
                        Remaining.Remove("% SIN_EL %");
                        Remaining.Remove("% COS_EL %");
                        j++;
                        break;
                    default:
                        // Other products are copied cell by cell unchanged. NaN or infinite values
                        // pass through here and are encoded later by GenerateTextures.
                        for (int i = 0; i < psg.X_Dimension; i++)
                        {
                            for (int k = 0; k < psg.Y_Dimension; k++)
                            {
                                psg.Data[j][i, k] = BarnesResults.GridValues[i,k,Layer,idx];
                            }
                        }

                        // Only this one name is removed. A product whose name appears twice would
                        // take two passes and produce two arrays.
                        Remaining.Remove(prod);
                        Prods.Add(prod);
                        j++;
                        break;
                }
            }

            psg.Products = Prods;
            psg.Units = new Dictionary<string, string>();
            foreach(string p in psg.Products)
            {
                // The two derived angle products get "deg". Every other output product must have
                // an entry in BarnesResults.Units, or the indexer throws.
                if(p == "AZIMUTH" || p == "ELEVATION")
                {
                    psg.Units.Add(p, "deg");
                }
                else
                {
                    psg.Units.Add(p, BarnesResults.Units[p]);
                }        
            }
                 
            // Extrema are computed only after every product array is filled.
            psg.UpdateExtrema();

            // The projection and origin come straight from the Barnes analysis, so cell indices
            // match its GridValues layout.
            psg.GeographicProjection = BarnesResults.CoordinateSystem;
            psg.OriginCoordinates = BarnesResults.ProjectedOrigin;

            psg.GenerateSparseGeometry();
            psg.GenerateTextures();
            psg.GenerateDescriptionLabel();
            psg.UpdateProductLabels();

            psg.Name = psg.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_0.0_" + psg.RadarInfo.Name;

            CurrentOperation--;

            return psg;
        }

        public static DataGridLayer FromSatelliteData(DataSeries ds, List<SatelliteDataset> sd, ref int CurrentOperation)
        {
            // All four bands 1, 2, 3 and 13 must be present, because indexing an empty array
            // throws IndexOutOfRangeException. When a band appears more than once, the first match
            // is used.
            SatelliteDataset r = sd.Where(x => x.Band == 2).ToArray()[0];
            SatelliteDataset g = sd.Where(x => x.Band == 3).ToArray()[0];
            SatelliteDataset b = sd.Where(x => x.Band == 1).ToArray()[0];
            SatelliteDataset c4 = sd.Where(x => x.Band == 13).ToArray()[0];

            // Each colour channel is scaled as value * π * k / channel maximum. For example, a red
            // value equal to R_Max becomes π * 0.3 ≈ 0.942.
            const double R_Max = 663.274497;
            const double G_Max = 441.868715;
            const double B_Max = 726.721072;
            const double k = 0.3; // Stretch constant

            // The base layer is built from band 13 through the single-dataset overload. Its one
            // product becomes Products[0], whose value texture and palette the RGB+IR and R+IR
            // modes use.
            ProjectedSquareGrid psg = FromSatelliteData(ds, c4, ref CurrentOperation) as ProjectedSquareGrid;
            // The three composite names are registered. Only RGB+IR and R+IR are mapped to the
            // base product in MCPMap; RGB draws from the colour textures alone.
            psg.MultiChannelProducts.Add("R+IR");
            psg.MultiChannelProducts.Add("RGB+IR");
            psg.MultiChannelProducts.Add("RGB");
            psg.MCPMap.Add("RGB+IR", psg.Products[0]);

            psg.MCPMap.Add("R+IR", psg.Products[0]);

            psg.RGBTextures = new List<TextureObject2D>();

            int j = 0;

            // Each band uses its own array dimensions. The flattening index x * y_dim + y is the
            // same x-major order that GenerateTextures uses.
            int x_dim = r.Data.GetLength(0);
            int y_dim = r.Data.GetLength(1);

            j = 0;
            float[] floats = new float[x_dim * y_dim];
            for (int x = 0; x < x_dim; x++)
            {
                for (int y = 0; y < y_dim; y++)
                {
                    double val;
                    // Negative infinity, meaning no data, becomes 0 in the colour textures rather
                    // than a sentinel.
                    if (!float.IsNegativeInfinity(r.Data[x, y])) val = ((r.Data[x, y] * Math.PI * k) / R_Max);
                    else val = 0;
                    floats[j++] = (float)val;
                }
            }
            // The textures must be added in red, green, blue order, because Render binds
            // RGBTextures[0], [1] and [2] to the R, G and B slots.
            psg.RGBTextures.Add(TextureObject2D.FromSweepData(floats, x_dim, y_dim));

            x_dim = g.Data.GetLength(0);
            y_dim = g.Data.GetLength(1);

            j = 0;
            float[] floatsG = new float[x_dim * y_dim];
            for (int x = 0; x < x_dim; x++)
            {
                for (int y = 0; y < y_dim; y++)
                {
                    double val;
                    if (!float.IsNegativeInfinity(g.Data[x, y])) val = ((g.Data[x, y] * Math.PI * k) / G_Max);
                    else val = 0;
                    floatsG[j++] = (float)val;
                }
            }
            psg.RGBTextures.Add(TextureObject2D.FromSweepData(floatsG, x_dim, y_dim));

            x_dim = b.Data.GetLength(0);
            y_dim = b.Data.GetLength(1);


            j = 0;
            float[] floatsB = new float[x_dim * y_dim];
            for (int x = 0; x < x_dim; x++)
            {
                for (int y = 0; y < y_dim; y++)
                {
                    double val;
                    if (!float.IsNegativeInfinity(b.Data[x, y])) val = ((b.Data[x, y] * Math.PI * k) / B_Max);
                    else val = 0;
                    floatsB[j++] = (float)val;
                }
            }
            psg.RGBTextures.Add(TextureObject2D.FromSweepData(floatsB, x_dim, y_dim));

            // Product labels are refreshed after the composite names are added, so those names
            // show up alongside the base product.
            psg.UpdateProductLabels();

            return psg;
        }

        /// <summary>
        /// Builds one product per GRIB2 message. All messages share the first message's time, grid
        /// definition and crop window.
        /// </summary>
        public static DataGridLayer FromMRMSGRIB2(DataSeries ds, List<MRMSGRIB2> GRIBs, ref int CurrentOperation)
        {
            CurrentOperation = 1;

            ProjectedSquareGrid psg = new ProjectedSquareGrid();
            psg.Type = DatasetLayerType.GeoGrid;
            psg.GridType = GridType.ConformalGrid;
            psg.Generated = true;
            psg.SensorName = ds.SensorName;


            DataFile fi = new DataFile("");
            fi.SensorName = ds.SensorName;
            psg.FileInfo = fi;
            psg.RadarInfo = new Radar(double.NegativeInfinity);
            psg.RadarInfo.AltitudeMSL = 0.0;
            psg.RadarInfo.AntennaHeightAGL = 0.0d;
            psg.RadarInfo.AntennaHeading = double.NegativeInfinity;
            psg.RadarInfo.AntennaSpeed = double.NegativeInfinity;
            psg.RadarInfo.BeamWidth = double.NegativeInfinity;
            psg.RadarInfo.Frequency = double.NegativeInfinity;
            psg.RadarInfo.Latitude = 0.0;
            psg.RadarInfo.Longitude = 0.0;
            psg.RadarInfo.Name = ds.SensorName;

            if (psg.RadarInfo.Latitude > 90) psg.RadarInfo.Latitude -= (psg.RadarInfo.Latitude - 90);
            if (psg.RadarInfo.Latitude < -90) psg.RadarInfo.Latitude -= (psg.RadarInfo.Latitude - (-90));
            if (psg.RadarInfo.Longitude > 180) psg.RadarInfo.Longitude -= 360;
            if (psg.RadarInfo.Longitude < -180) psg.RadarInfo.Longitude += 360;
            // Odd artifact from conversion between hgt and rst WDSSII formats
            if (psg.RadarInfo.AltitudeMSL < -1000) psg.RadarInfo.AltitudeMSL = 0.0;

            GRIB2IdentificationSection IDSection = GRIBs[0].IdentificationSection;

            // The start time comes from the first message's identification section, and the end is
            // fixed one minute later.
            psg.StartTime = new DateTime((int)IDSection.Year, (int)IDSection.Month, (int)IDSection.Day, (int)IDSection.Hour, (int)IDSection.Minute, (int)IDSection.Second);
            psg.EndTime = psg.StartTime.AddMinutes(1);

            // The increments are used in the same units as the Longitude/Latitude bounds in the
            // origin calculation below, which suits the plate carrée projection set later.
            psg.X_CellSize = GRIBs[0].GridDefinitionSection.XIncrement;
            psg.Y_CellSize = GRIBs[0].GridDefinitionSection.YIncrement;
            psg.Z_CellSize = 1;

            psg.X_Dimension = (int)GRIBs[0].GridDefinitionSection.ParallelPointCount;
            psg.Y_Dimension = (int)GRIBs[0].GridDefinitionSection.MeridianPointCount;
            psg.Z_Dimension = 1;

            // The crop window is given in source grid points: it starts at (Px_X, Px_Y) and ends,
            // exclusive, at (Px_XM, Px_YM). These defaults apply whenever GetBounds returns null
            // for the sensor.
            int Px_X = 0;
            int Px_Y = 0;
            int Px_XM = 7000;
            int Px_YM = 3500;

            int[] bounds = MRMSGRIB2.GetBounds(ds.SensorName);

            if(bounds != null)
            {
                Px_X = bounds[0];
                Px_Y = bounds[1];
                Px_XM = bounds[2];
                Px_YM = bounds[3];
            }

            // When the source has more than 7000 columns, all four bounds are doubled. The default
            // window, for example, becomes 0..14000 by 0..7000.
            if(psg.X_Dimension > 7000)
            {
                Px_X *= 2;
                Px_Y *= 2;
                Px_XM *= 2;
                Px_YM *= 2;
            }

            // The source row count is kept before the dimensions are replaced by the crop size,
            // because ToFloatGrid still needs it to address rows in the full grid.
            int dim_Y = psg.Y_Dimension;

            // Should be cropped to continential US
            psg.X_Dimension = Px_XM - Px_X;
            // Example: bounds of (100, 50, 1100, 850) give a 1000 × 800 layer.
            psg.Y_Dimension = Px_YM - Px_Y;

            psg.Products = new List<string>();
            psg.Units = new Dictionary<string, string>();
            psg.Data = new List<float[,]>();
            psg.Minima = new Dictionary<string, float>();
            psg.Maxima = new Dictionary<string, float>();

            float Max;
            float Min;

            foreach (MRMSGRIB2 g in GRIBs)
            {
                string prod = g.ProductInfo.ShortName;
                psg.Products.Add(prod);
                psg.Units.Add(prod, g.ProductInfo.Unit);
                psg.Minima.Add(prod, float.PositiveInfinity);
                psg.Maxima.Add(prod, float.NegativeInfinity);



                // ToFloatGrid returns the cropped grid together with its minimum and maximum.
                // These go straight into Minima/Maxima, so UpdateExtrema is not called here.
                float[,] gridData = MRMSFastConvert.ToFloatGrid(g, Px_X, Px_Y, psg.X_Dimension, psg.Y_Dimension, dim_Y, out Min, out Max);

                psg.Minima[prod] = Min;
                psg.Maxima[prod] = Max;

                psg.Data.Add(gridData);

                // The decoded GRIB payload is dropped once it has been converted, so each message
                // holds its full-size data only during its own pass.
                g.DataSection.Data = null;
            }

            psg.GeographicProjection = new PlateCarree();

            // Takes the smaller of the two corner longitudes/latitudes, steps in by the crop
            // offset, and subtracts half a cell. This turns the first kept grid point into the
            // lower-left cell edge that OriginCoordinates expects.
            psg.OriginCoordinates = new double[] {
                Math.Min(GRIBs[0].GridDefinitionSection.Longitude1,GRIBs[0].GridDefinitionSection.Longitude2) + (Px_X * psg.X_CellSize) - (psg.X_CellSize / 2.0),
                Math.Min(GRIBs[0].GridDefinitionSection.Latitude1,GRIBs[0].GridDefinitionSection.Latitude2) + (Px_Y * psg.Y_CellSize) - (psg.Y_CellSize / 2.0) };

            MeshDatasetGeometry vbo = null;

            // Renderer.MRMSGeometry holds one mesh per sensor name. The first layer builds and
            // stores it, later layers of that sensor reuse it, and Dispose leaves cached meshes
            // alone.
            if (Renderer.MRMSGeometry.TryGetValue(ds.SensorName,out vbo))
            {
                psg.vbo = Renderer.MRMSGeometry[ds.SensorName];
            }
            else
            {
                psg.GenerateSparseGeometry();

                Renderer.MRMSGeometry.Add(ds.SensorName, psg.vbo);
            }

            psg.GenerateTextures();

            // AltitudeMSL is never set by this factory, so the name carries its unchanged value
            // between the time and the sensor.
            psg.Name = psg.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + psg.AltitudeMSL.ToString() + "_" + psg.RadarInfo.Name;

            psg.GenerateDescriptionLabel();
            psg.UpdateProductLabels();
            CurrentOperation--;

            return psg;
        }

        /// <summary>
        /// Wraps one satellite band as a single-product layer, using the dataset's own projection
        /// and cell-centre coordinate arrays.
        /// </summary>
        public static DataGridLayer FromSatelliteData(DataSeries ds, SatelliteDataset sd, ref int CurrentOperation)
        {
            CurrentOperation = 1;

            ProjectedSquareGrid psg = new ProjectedSquareGrid();
            psg.Type = DatasetLayerType.GeoGrid;
            psg.GridType = GridType.ConformalGrid;
            psg.Generated = true;

            DataFile fi = new DataFile("");
            fi.SensorName = ds.SensorName;
            psg.FileInfo = fi;
            psg.RadarInfo = new Radar(double.NegativeInfinity);
            psg.RadarInfo.AltitudeMSL = sd.Altitude;
            psg.RadarInfo.AntennaHeightAGL = 0.0d;
            psg.RadarInfo.AntennaHeading = double.NegativeInfinity;
            psg.RadarInfo.AntennaSpeed = double.NegativeInfinity;
            psg.RadarInfo.BeamWidth = double.NegativeInfinity;
            psg.RadarInfo.Frequency = double.NegativeInfinity;
            psg.RadarInfo.Latitude = sd.Latitude;
            psg.RadarInfo.Longitude = sd.Longitude;
            // At most six characters; a dropped package's sensor (e.g. "G16C") may be shorter.
            psg.RadarInfo.Name = ds.SensorName.Substring(0, Math.Min(6, ds.SensorName.Length));
            // Two sensor-name prefixes override the dataset longitude with fixed values, and these
            // replace the value set a few lines above.
            if (ds.SensorName.StartsWith("GOES-W")) psg.RadarInfo.Longitude = -137;
            if (ds.SensorName.StartsWith("GOES-E")) psg.RadarInfo.Longitude = -75;
            psg.AltitudeMSL = 0.0; // Suppresses "low altitude" Beam warnings


            if (psg.RadarInfo.Latitude > 90) psg.RadarInfo.Latitude -= (psg.RadarInfo.Latitude - 90);
            if (psg.RadarInfo.Latitude < -90) psg.RadarInfo.Latitude -= (psg.RadarInfo.Latitude - (-90));
            if (psg.RadarInfo.Longitude > 180) psg.RadarInfo.Longitude -= 360;
            if (psg.RadarInfo.Longitude < -180) psg.RadarInfo.Longitude += 360;
            // Odd artifact from conversion between hgt and rst WDSSII formats
            if (psg.RadarInfo.AltitudeMSL < -1000) psg.RadarInfo.AltitudeMSL = 0.0;

            psg.StartTime = sd.StartTime;
            psg.EndTime = sd.EndTime;

            psg.X_CellSize = sd.X_CellSize;
            psg.Y_CellSize = sd.Y_CellSize;
            psg.Z_CellSize = 1;

            psg.X_Dimension = sd.X.Length;
            psg.Y_Dimension = sd.Y.Length;
            psg.Z_Dimension = 1;

            psg.Data = new List<float[,]>();

            // The dataset's array is added by reference, not copied, so the layer and sd share the
            // same cell values.
            psg.Data.Add(sd.Data);

            // The product name appends the band in parentheses, for example band 13 gives
            // "<product> (13)". The Units key must use the same string.
            string prod = sd.Product + " (" + sd.Band.ToString() + ")";
            psg.Products = new List<string>();
            psg.Products.Add(prod);
            psg.Units = new Dictionary<string, string>();
            psg.Units.Add(prod, sd.Units);

            psg.UpdateExtrema();

            psg.GeographicProjection = sd.GetProjection();
            // X[0] and the last Y entry are both cell centres. Subtracting half a cell on each
            // axis turns them into the origin edge, so the last Y entry is treated as the bottom
            // row.
            psg.OriginCoordinates = new double[] { sd.X[0] - (sd.X_CellSize / 2.0), sd.Y[sd.Y.Length-1] - (sd.Y_CellSize / 2.0) };

            psg.GenerateSparseGeometry();
            psg.GenerateTextures();

            psg.Name = psg.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + psg.AltitudeMSL.ToString() + "_" + psg.RadarInfo.Name;

            psg.GenerateDescriptionLabel();
            psg.UpdateProductLabels();
            CurrentOperation--;

            return psg;
        }

        /// <summary>
        /// Reads one Layer of a .ggf file into a DualDopplerGridLayer, which is a
        /// ProjectedSquareGrid itself since its protected geometry methods are called here.
        /// Optionally it reuses a mesh shared with the file's other layers.
        /// </summary>
        public static DataGridLayer FromGURUGridFile(DataSeries ds, DataFile df, GURUGridFile ggf, int Layer, ref int CurrentOperation, SharedMesh<MeshDatasetGeometry> sharedMesh = null)
        {
            CurrentOperation = 1;

            DualDopplerGridLayer psg = new DualDopplerGridLayer();
            psg.Type = DatasetLayerType.GeoGrid;
            psg.GridType = GridType.ConformalGrid;
            psg.Generated = true;


            psg.FileInfo = df;
            psg.RadarInfo = new Radar(double.NegativeInfinity);
            // Origin[2] is the file-wide origin altitude. The layer's own altitude comes from
            // LayerAltitudesMSL just below.
            psg.RadarInfo.AltitudeMSL = ggf.Origin[2];
            psg.RadarInfo.AntennaHeightAGL = 0.0d;
            psg.RadarInfo.AntennaHeading = double.NegativeInfinity;
            psg.RadarInfo.AntennaSpeed = double.NegativeInfinity;
            psg.RadarInfo.BeamWidth = double.NegativeInfinity;
            psg.RadarInfo.Frequency = double.NegativeInfinity;
            psg.RadarInfo.Latitude = 0;
            psg.RadarInfo.Longitude = ggf.LongitudeOrigin;
            psg.RadarInfo.Name = df.SensorName;

            psg.AltitudeMSL = ggf.LayerAltitudesMSL[Layer];

            if (psg.RadarInfo.Latitude > 90) psg.RadarInfo.Latitude -= (psg.RadarInfo.Latitude - 90);
            if (psg.RadarInfo.Latitude < -90) psg.RadarInfo.Latitude -= (psg.RadarInfo.Latitude - (-90));
            if (psg.RadarInfo.Longitude > 180) psg.RadarInfo.Longitude -= 360;
            if (psg.RadarInfo.Longitude < -180) psg.RadarInfo.Longitude += 360;
            // Odd artifact from conversion between hgt and rst WDSSII formats
            if (psg.RadarInfo.AltitudeMSL < -1000) psg.RadarInfo.AltitudeMSL = 0.0;

            psg.StartTime = ggf.StartTime;
            psg.EndTime = ggf.EndTime;

            psg.X_CellSize = ggf.CellSize[0];
            psg.Y_CellSize = ggf.CellSize[1];
            psg.Z_CellSize = ggf.CellSize[2];

            psg.X_Dimension = ggf.Dimensions[0];
            psg.Y_Dimension = ggf.Dimensions[1];
            psg.Z_Dimension = 1;

            psg.Data = new List<float[,]>();

            // LayerProducts, LayerUnits and Data are lists indexed the same way for each layer, so
            // entry i of one matches entry i of the others.
            psg.Products = ggf.LayerProducts[Layer].ToList();
            psg.Units = new Dictionary<string, string>();

            for(int i=0;i<psg.Products.Count;i++)
            {
                psg.Units.Add(psg.Products[i], ggf.LayerUnits[Layer][i]);
                // The file's arrays are added by reference, not copied, so the layer shares them
                // with ggf.
                psg.Data.Add(ggf.Data[Layer][i]);
            }

            psg.UpdateExtrema();

            // This rebuilds the same transverse Mercator that WriteGridFile records, which it
            // stores as LongitudeOrigin, so an exported grid reloads at the same place.
            psg.GeographicProjection = new TransverseMercator(ggf.LongitudeOrigin, Ellipsoid.WGS84.SemiMajorAxis, Ellipsoid.WGS84.SemiMinorAxis);
            psg.OriginCoordinates = ggf.Origin;

            // A caller-supplied sharedMesh lets several layers on the same grid draw from one mesh
            // instead of each building its own.
            if (sharedMesh == null)
            {
                psg.GenerateSparseGeometry();
            }
            else
            {
                psg.UseSharedGeometry(sharedMesh);
            }

            psg.GenerateTextures();
            psg.GenerateDescriptionLabel();
            psg.UpdateProductLabels();
            // UProd and VProd are -1 when the layer has no "U" or "V" product, because IndexOf
            // returns -1 for a missing name.
            psg.UProd = psg.Products.IndexOf("U");
            psg.VProd = psg.Products.IndexOf("V");
            psg.Name = psg.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_0.0_" + psg.RadarInfo.Name;

            CurrentOperation--;
            return psg;

        }

        /// <summary>
        /// Loads an ASCII swath as one product on a transverse Mercator grid centred on the swath's
        /// origin longitude.
        /// </summary>
        public static DataGridLayer FromSwathASCII(DataSeries ds, DataFile df, GURU2.Data.Data_Sources.Grid.SwathASCII swath, ref int CurrentOperation)
        {
            CurrentOperation = 1;

            ProjectedSquareGrid psg = new ProjectedSquareGrid();
            psg.Type = DatasetLayerType.GeoGrid;
            psg.GridType = GridType.ConformalGrid;
            psg.Generated = true;


            psg.FileInfo = df;
            psg.RadarInfo = new Radar(double.NegativeInfinity);
            psg.RadarInfo.AltitudeMSL = swath.OriginAltitude;
            psg.RadarInfo.AntennaHeightAGL = 0.0d;
            psg.RadarInfo.AntennaHeading = double.NegativeInfinity;
            psg.RadarInfo.AntennaSpeed = double.NegativeInfinity;
            psg.RadarInfo.BeamWidth = double.NegativeInfinity;
            psg.RadarInfo.Frequency = double.NegativeInfinity;
            psg.RadarInfo.Latitude = swath.OriginLatitude;
            psg.RadarInfo.Longitude = swath.OriginLongitude;
            psg.RadarInfo.Name = swath.Sensor;

            psg.AltitudeMSL = swath.OriginAltitude;

            if (psg.RadarInfo.Latitude > 90) psg.RadarInfo.Latitude -= (psg.RadarInfo.Latitude - 90);
            if (psg.RadarInfo.Latitude < -90) psg.RadarInfo.Latitude -= (psg.RadarInfo.Latitude - (-90));
            if (psg.RadarInfo.Longitude > 180) psg.RadarInfo.Longitude -= 360;
            if (psg.RadarInfo.Longitude < -180) psg.RadarInfo.Longitude += 360;
            // Odd artifact from conversion between hgt and rst WDSSII formats
            if (psg.RadarInfo.AltitudeMSL < -1000) psg.RadarInfo.AltitudeMSL = 0.0;

            // UnixTime counts seconds from 1970-01-01. Start and end are the same instant.
            psg.StartTime = (new DateTime(1970, 1, 1)).AddSeconds(swath.UnixTime);
            psg.EndTime = psg.StartTime;

            psg.X_CellSize = swath.dX;
            psg.Y_CellSize = swath.dY;
            psg.Z_CellSize = 1;

            psg.X_Dimension = swath.nX;
            psg.Y_Dimension = swath.nY;
            psg.Z_Dimension = 1;

            psg.Data = new List<float[,]>();

            psg.Products = new List<string> { swath.Product  };
            psg.Units = new Dictionary<string, string>();

            // The loop runs once, since Products has exactly one entry, and it adds the swath's
            // array by reference.
            for (int i = 0; i < psg.Products.Count; i++)
            {
                psg.Units.Add(psg.Products[i], swath.Unit);
                psg.Data.Add(swath.Data);
            }

            psg.UpdateExtrema();

            // Both ellipsoid axes are enlarged by the origin altitude, so projected distances are
            // measured on a surface raised to that height.
            psg.GeographicProjection = new TransverseMercator(swath.OriginLongitude, Ellipsoid.WGS84.SemiMajorAxis + swath.OriginAltitude, Ellipsoid.WGS84.SemiMinorAxis + swath.OriginAltitude);
            double[] x = psg.GeographicProjection.Forward(swath.OriginLongitude, swath.OriginLatitude);

            // The origin is the projected origin point shifted by the swath's X0/Y0 offsets, both
            // in projected units.
            psg.OriginCoordinates = new double[] {x[0] + swath.X0, x[1] + swath.Y0 };

            // Five steps per axis give a coarse 6 × 6 vertex lattice over the whole swath.
            psg.GenerateSparseGeometry(5);
            psg.GenerateTextures();
            psg.GenerateDescriptionLabel();
            psg.UpdateProductLabels();
            psg.Name = psg.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_0.0_" + psg.RadarInfo.Name;

            CurrentOperation--;

            return psg;

        }

        /// <summary>
        /// Loads a GPM swath in ray/scan index space. The projection converts fractional indices to
        /// longitude/latitude through the file's own per-pixel geolocation.
        /// </summary>
        public static DataGridLayer FromGPMSwath(DataSeries ds, DataFile df, GPMSwathFile g, ref int CurrentOperation)
        {
            CurrentOperation = 1;

            ProjectedSquareGrid psg = new ProjectedSquareGrid();
            psg.Type = DatasetLayerType.GeoGrid;
            psg.GridType = GridType.ConformalGrid;
            psg.Generated = true;

            psg.FileInfo = df;

            GURU2.GIS.Projections.SwathGeolocation proj = new GURU2.GIS.Projections.SwathGeolocation(g.Latitude, g.Longitude, -9999);
            double Lon;
            double Lat;
            // Taking the inverse at the central ray and scan gives a representative position for
            // the radar record. With NRay = 49, the ray index is 24.
            proj.Inverse((g.NRay-1) / 2.0, (g.NScan-1)/2.0, out Lon, out Lat);


            psg.RadarInfo = new Radar(double.NegativeInfinity);
            psg.RadarInfo.AltitudeMSL = 0.0;
            psg.RadarInfo.AntennaHeightAGL = 0.0d;
            psg.RadarInfo.AntennaHeading = double.NegativeInfinity;
            psg.RadarInfo.AntennaSpeed = double.NegativeInfinity;
            psg.RadarInfo.BeamWidth = double.NegativeInfinity;
            psg.RadarInfo.Frequency = double.NegativeInfinity;
            // A NaN centre, where geolocation fails at that index, falls back to 0.
            psg.RadarInfo.Latitude = double.IsNaN(Lat) ? 0.0 : Lat;
            psg.RadarInfo.Longitude = double.IsNaN(Lon) ? 0.0 : Lon;
            psg.RadarInfo.Name = df.SensorName;

            psg.AltitudeMSL = 0;


            psg.StartTime = g.StartTime;
            psg.EndTime = g.EndTime;

            // Unit cells and an origin of -0.5 make cell i span i - 0.5 to i + 0.5, so each cell
            // is centred on its own index.
            psg.X_CellSize = 1;
            psg.Y_CellSize = 1;
            psg.Z_CellSize = 1;

            psg.X_Dimension = g.NRay;
            psg.Y_Dimension = g.NScan;
            psg.Z_Dimension = 1;

            psg.GeographicProjection = proj;
            psg.OriginCoordinates = new double[] { -0.5,-0.5 };

            psg.Products = new List<string>();
            psg.Units = new Dictionary<string, string>();
            psg.Data = new List<float[,]>();

            foreach(KeyValuePair<string,float[,]> kvp in g.Fields)
            {
                float[,] Field = new float[g.NRay,g.NScan];

                for(int j=0;j<g.NScan;j++)
                {
                    for(int i=0;i<g.NRay;i++)
                    {
                        // Source fields are stored [scan, ray] and are transposed into [ray,
                        // scan]. Values of -9999 or less become negative infinity.
                        float val = kvp.Value[j, i];
                        Field[i, j] = val <= -9999 ? float.NegativeInfinity : val;
                    }
                }

                psg.Products.Add(kvp.Key);
                psg.Units.Add(kvp.Key, g.Units[kvp.Key]);
                psg.Data.Add(Field);

            }

            psg.UpdateExtrema();

            // One lattice step per ray and per scan puts a vertex on every cell edge. With NRay =
            // 49, XStep is 1 and the vertices run from -0.5 to 48.5.
            psg.GenerateSparseGeometry(g.NRay, g.NScan);
            psg.GenerateTextures();
            psg.GenerateDescriptionLabel();
            psg.UpdateProductLabels();
            psg.Name = psg.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_0.0_" + psg.RadarInfo.Name;

            CurrentOperation--;

            return psg;

        }

        /// <summary>
        /// Builds a layer from GridLayerData. The cell arrays are taken by reference and the grid's
        /// projection is wrapped in ODIMGridProjection.
        /// </summary>
        public static DataGridLayer FromGridLayerData(DataSeries ds, DataFile df, GridLayerData g, ref int CurrentOperation)
        {
            CurrentOperation = 1;

            ProjectedSquareGrid psg = new ProjectedSquareGrid();
            psg.Type = DatasetLayerType.GeoGrid;
            psg.GridType = GridType.ConformalGrid;
            psg.Generated = true;


            psg.FileInfo = df;
            // The data file's sensor name takes priority; the grid's own name is used only when df
            // is null.
            psg.SensorName = df != null ? df.SensorName : g.SensorName;


            psg.StartTime = g.StartTime;
            psg.EndTime = g.EndTime;

            psg.AltitudeMSL = g.AltitudeMSL;

            psg.X_CellSize = g.CellSizeX;
            psg.Y_CellSize = g.CellSizeY;
            psg.Z_CellSize = 1;

            psg.X_Dimension = g.XSize;
            psg.Y_Dimension = g.YSize;
            psg.Z_Dimension = 1;

            double[] Coord;
            // The inverse of the grid centre positions the radar record; this overload takes
            // Coord[0] as latitude and Coord[1] as longitude.
            Coord = g.Projection.Inverse(g.OriginX + (g.XSize * g.CellSizeX / 2.0), g.OriginY + (g.YSize * g.CellSizeY / 2.0));

            psg.RadarInfo = new Radar(double.NegativeInfinity);
            psg.RadarInfo.Latitude = Coord[0];
            psg.RadarInfo.Longitude = Coord[1];
            psg.RadarInfo.AltitudeMSL = 0.0;
            psg.RadarInfo.AntennaHeightAGL = 0.0d;
            psg.RadarInfo.AntennaHeading = double.NegativeInfinity;
            psg.RadarInfo.AntennaSpeed = double.NegativeInfinity;
            psg.RadarInfo.BeamWidth = double.NegativeInfinity;
            psg.RadarInfo.Name = psg.SensorName;

            psg.Products = g.Products.ToList();
            psg.Units = new Dictionary<string, string>();

            for (int i = 0; i < g.Products.Count; i++)
            {
                // Units are matched to products by position. A repeated product name keeps the
                // last unit, because the indexer overwrites.
                psg.Units[g.Products[i]] = g.Units[i];
            }

            // Data is the same list object as g.Data, not a copy.
            psg.Data = g.Data;

            psg.UpdateExtrema();

            // Wraps g.Projection so that it serves as this layer's Projection type.
            psg.GeographicProjection = new ODIMGridProjection(g.Projection);
            psg.OriginCoordinates = new double[] { g.OriginX, g.OriginY };

            psg.GenerateSparseGeometry();
            psg.GenerateTextures();
            psg.Name = psg.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + psg.AltitudeMSL.ToString() + "_" + psg.RadarInfo.Name;
            psg.GenerateDescriptionLabel();
            psg.UpdateProductLabels();

            CurrentOperation--;

            return psg;
        }

        protected void GenerateGeometry(SlimDX.Direct3D11.Device device)
        {
        }

        protected void GenerateHexGeometry(SlimDX.Direct3D11.Device device)
        {
        }

        protected void UseSharedGeometry(SharedMesh<MeshDatasetGeometry> shared)
        {
            // AddRef takes a counted reference that Dispose later releases. Call this instead of
            // GenerateSparseGeometry, not as well as it.
            SharedVbo = shared.AddRef();
            vbo = shared.Mesh;
        }

        /// <summary>
        /// The default of 1000 steps per axis gives 1001 × 1001 vertices whatever the cell count.
        /// The mesh density does not depend on the data resolution.
        /// </summary>
        protected void GenerateSparseGeometry(int Steps = 1000)
        {
            GenerateSparseGeometry(Steps, Steps);
        }

        protected void GenerateSparseGeometry(int StepsX, int StepsY)
        {
            // The build is timed under the "grid.geometry" profiler label.
            using (var scope = IngestProfiler.Measure("grid.geometry")) vbo = BuildGeometry(StepsX, StepsY);

            // Select maps each zero element to 1, so the arrays are all 1s except a 0 at the last
            // column (Next) or the first column (Prev). With X_Dimension 4, Next is {1,1,1,0} and
            // Prev is {0,1,1,1}.
            byte[] NextBeamAdjacency = Enumerable.Select(new byte[X_Dimension], x => (byte)(x + 1)).ToArray();
            NextBeamAdjacency[NextBeamAdjacency.Length - 1] = 0;

            byte[] PrevBeamAdjacency = Enumerable.Select(new byte[X_Dimension], x => (byte)(x + 1)).ToArray();
            PrevBeamAdjacency[0] = 0;

            // The adjacency textures are stored on the mesh, so a shared or cached mesh carries
            // the ones built by the layer that created it.
            vbo.NextBeamAdjacency = TextureObject1D.FromArray(NextBeamAdjacency);
            vbo.PrevBeamAdjacency = TextureObject1D.FromArray(PrevBeamAdjacency);
        }

        protected void GenerateTextures()
        {
            // GenerateTextures appends to TextureData without clearing it;
            // RegenerateProductTextures disposes and clears the list before rebuilding.
            int Size = X_Dimension * Y_Dimension;

            for (int k = 0; k < Products.Count; k++)
            {
                float[] FinalValues = new float[Size];

                float[,] Values = Data[k];

                for (int i = 0; i < X_Dimension; i++)
                {
                    for (int j = 0; j < Y_Dimension; j++)
                    {
                        float f = Values[i, j];

                        // Negative infinity (no data) becomes -200e36 and NaN becomes -300e36.
                        // Render passes these same constants to the shader as DAT_NoData and
                        // DAT_RF, so the two places must stay in sync.
                        if (float.IsNegativeInfinity(f)) f = -200.0e36f;
                        if (float.IsNaN(f)) f = -300.0e36f;

                        // The layout is x-major. With Y_Dimension 2, cell (1, 1) goes to index 1 *
                        // 2 + 1 = 3.
                        FinalValues[(i * Y_Dimension) + j] = f;
                    }
                }

                this.TextureData.Add(TextureObject2D.FromSweepData(FinalValues, X_Dimension, Y_Dimension));
            }
        }


        protected MeshDatasetGeometry BuildGeometry(int Steps = 1000)
        {
            return BuildGeometry(Steps, Steps);
        }
        protected MeshDatasetGeometry BuildGeometry(int StepsX, int StepsY)
        {
            // Builds the mesh as a lattice of StepsX × StepsY quads spread evenly over the
            // projected extent. Lattice points that cannot be inverse-projected are dropped, along
            // with every quad that touches them.
            int Width = StepsX + 1;
            int Height = StepsY + 1;
            // Example: 500 cells of 1000 m and 1000 steps give an XStep of 500 m, with 1001
            // vertices across.
            double XStep = X_CellSize * X_Dimension / StepsX;
            double YStep = Y_CellSize * Y_Dimension / StepsY;

            int[,] Lats = new int[Width, Height];
            int[,] Lons = new int[Width, Height];
            float[,] TexX = new float[Width, Height];
            float[,] TexY = new float[Width, Height];
            int[,] VertexIndex = new int[Width, Height];

            // Each vertex is 16 bytes: integer longitude, integer latitude, then float texture X
            // and Y, written in that order below.
            const int VertexSize = 16;

            int Valid = 0;

            double OriginX = OriginCoordinates[0];
            double OriginY = OriginCoordinates[1];

            Projection Proj = GeographicProjection;

            // Columns run in parallel. Each iteration writes only its own column of the arrays, so
            // no locking is needed.
            Parallel.For(0, Width, IngestOptions.Options(), x =>
            {
                for (int y = 0; y < Height; y++)
                {
                    double xx = OriginX + x * XStep;
                    double yy = OriginY + y * YStep;
                    double Lat;
                    double Lon;

                    // Inverse returns longitude first. A NaN means the lattice point lies outside
                    // the projection's valid area.
                    Proj.Inverse(xx, yy, out Lon, out Lat);

                    if (double.IsNaN(Lat) || double.IsNaN(Lon))
                    {
                        // -1 marks an unusable point. Valid points keep the default 0 until the
                        // sequential numbering pass replaces it.
                        VertexIndex[x, y] = -1;
                    }
                    else
                    {
                        // Degrees are scaled into fixed-point integers for the vertex format.
                        int ilat = (int)(Lat * 2.3860929422222223e+07);
                        int ilon = (int)(Lon * 1.1930464711111112e+07);

                        // If the int cast produces a sign opposite to the input, the value is
                        // pinned to int.MaxValue or int.MinValue instead.
                        if (ilon < 0 && Lon > 0) ilon = int.MaxValue;
                        if (ilon > 0 && Lon < 0) ilon = int.MinValue;

                        Lats[x, y] = ilat;
                        Lons[x, y] = ilon;
                        // Texture coordinates run from 0 to 1 across the lattice, so each vertex
                        // samples the cell texture at its relative position.
                        TexX[x, y] = (float)x / (float)(StepsX);
                        TexY[x, y] = (float)y / (float)(StepsY);                        
                    }
                }
            });

            // Vertices are numbered in the same x-then-y order as the vertex write loop below. The
            // index buffer depends on this, so both loops must keep the same order.
            int j = 0;
            for (int x = 0; x < Width; x++)
            {
                for (int y = 0; y < Height; y++)
                {
                    if (VertexIndex[x, y] != -1)
                    {
                        VertexIndex[x, y] = j++;
                        Valid++;
                    }
                }
            }

            int Triangles = 0;

            // Only quads whose four corners are all valid count, at two triangles each. Partial
            // quads at a projection's edge are left as holes.
            for (int x = 0; x < Width - 1; x++)
            {
                for (int y = 0; y < Height - 1; y++)
                {
                    if (VertexIndex[x, y] != -1 &&
                        VertexIndex[x + 1, y] != -1 &&
                        VertexIndex[x, y + 1] != -1 &&
                        VertexIndex[x + 1, y + 1] != -1)
                    {
                        Triangles += 2;
                    }
                }
            }

            // The vertex stream holds Valid vertices of 16 bytes each. Both streams are created
            // writable and not readable, then rewound before being handed to the mesh.
            SlimDX.DataStream buffer = new SlimDX.DataStream(Valid * VertexSize, false, true);
            SlimDX.DataStream dstream = new SlimDX.DataStream(Triangles * sizeof(int) * 6, false, true);
            for (int x = 0; x < Width; x++)
            {
                for (int y = 0; y < Height; y++)
                {
                    if (VertexIndex[x, y] != -1)
                    {
                        buffer.Write<int>(Lons[x, y]);
                        buffer.Write<int>(Lats[x, y]);
                        buffer.Write<float>(TexX[x, y]);
                        buffer.Write<float>(TexY[x, y]);
                    }
                }
            }

            for (int x = 0; x < Width - 1; x++)
            {
                for (int y = 0; y < Height - 1; y++)
                {
                    if (VertexIndex[x, y] != -1 &&
                        VertexIndex[x + 1, y] != -1 &&
                        VertexIndex[x, y + 1] != -1 &&
                        VertexIndex[x + 1, y + 1] != -1)
                    {
                        // The two triangles per quad are (x,y)–(x,y+1)–(x+1,y+1) and
                        // (x,y)–(x+1,y+1)–(x+1,y), which share the diagonal and keep the same
                        // winding.
                        dstream.Write<int>(VertexIndex[x, y]);
                        dstream.Write<int>(VertexIndex[x, y + 1]);
                        dstream.Write<int>(VertexIndex[x + 1, y + 1]);
                        dstream.Write<int>(VertexIndex[x, y]);
                        dstream.Write<int>(VertexIndex[x + 1, y + 1]);
                        dstream.Write<int>(VertexIndex[x + 1, y]);
                    }
                }
            }

            // Positions are reset to 0 so that the mesh reads both streams from the start.
            buffer.Position = 0;
            dstream.Position = 0;

            return new MeshDatasetGeometry(VertexSize, Valid, Triangles, buffer, dstream);
        }



        public void RegenerateProductTextures()
        {
            // Rebuilds every product texture from the current Data. Call it after cell values
            // change, since the existing textures are disposed first so they are not leaked or
            // duplicated.
            ProjectedSquareGrid psg = this;

            foreach (TextureObject2D t in TextureData)
            {
                t.Dispose();
            }

            TextureData.Clear();

            int Size = psg.X_Dimension * psg.Y_Dimension;

            for (int k = 0; k < Products.Count; k++)
            {
                float[] FinalValues = new float[Size];

                float[,] Values = Data[k];

                for (int i = 0; i < psg.X_Dimension; i++)
                {
                    for (int j = 0; j < psg.Y_Dimension; j++)
                    {
                        float f = Values[i, j];

                        if (float.IsNegativeInfinity(f)) f = -200.0e36f;
                        if (float.IsNaN(f)) f = -300.0e36f;

                        // The layout matches GenerateTextures exactly, sentinel values included,
                        // so Render treats rebuilt textures the same way.
                        FinalValues[(i * psg.Y_Dimension) + j] = f;
                    }
                }

                this.TextureData.Add(TextureObject2D.FromSweepData(FinalValues, psg.X_Dimension, psg.Y_Dimension));
            }
        }

        public void TestExportGridFloat()
        {
            // Exports product 0 as an ESRI-style float grid (DummyGrid.flt with .hdr and .prj) in
            // the exports folder. The header has a single cellsize field, so non-square cells
            // throw.
            if (X_CellSize != Y_CellSize) throw new Exception("Non-square cells not permitted!");


            ProjectedSquareGrid psg = this;

            string prj = psg.GeographicProjection.GetPRJ();

            string gridFileName = ApplicationData.Folders["Exports"] + "DummyGrid.flt";
            string headerFileName = gridFileName.Replace(".flt", ".hdr");
            string prjFileName = gridFileName.Replace(".flt", ".prj");

            BinaryWriter gridFile = new BinaryWriter(new FileStream(gridFileName, FileMode.Create));

            // Rows are written top first (j descending) because the header gives the lower-left
            // corner while the float file runs from the top row down.
            for (int j = Y_Dimension - 1; j >= 0; j--)
            {
                for (int i = 0; i < X_Dimension; i++)
                {
                    float val = Data[0][i, j];
                    // Only negative infinity becomes the -9999 NODATA value. NaN is written as is.
                    if (float.IsNegativeInfinity(val)) gridFile.Write(-9999.0f);
                    else gridFile.Write(val);
                }
            }

            gridFile.Close();

            StreamWriter header = new StreamWriter(headerFileName);
            header.WriteLine("ncols         " + X_Dimension.ToString());
            header.WriteLine("nrows         " + Y_Dimension.ToString());
            header.WriteLine("xllcorner     " + OriginCoordinates[0].ToString());
            header.WriteLine("yllcorner     " + OriginCoordinates[1].ToString());
            header.WriteLine("cellsize      " + X_CellSize.ToString());
            header.WriteLine("NODATA_value  " + (-9999).ToString());
            header.WriteLine("byteorder     LSBFIRST");
            header.WriteLine("NODATA        " + (-9999).ToString());
            header.Close();

            // The .prj file is written only when the projection supplies a PRJ string.
            if (prj != null)
            {
                StreamWriter prjFile = new StreamWriter(prjFileName);
                prjFile.WriteLine(prj);
                prjFile.Close();
            }
        }

        /// <summary>
        /// Binary file writing, groups layers of a radar volume into one file instead of a file stack
        /// </summary>
        /// <param name="Layers"></param>

        public static void WriteGridFile(List<ProjectedSquareGrid> Layers)
        {
            // Writes a .ggf file. It returns silently on an empty list or an ungenerated first
            // layer, and prints a message and stops when the projection is not transverse
            // Mercator, the only type the format records.
            if (Layers.Count == 0) return;
            if (!Layers[0].Generated) return;
            TransverseMercator p = Layers[0].GeographicProjection as TransverseMercator;
            if (p == null)
            {
                Program.Print(System.Drawing.Color.OrangeRed, "GridExport", "Only Transverse Mercator grids can be saved as .ggf (this grid uses " + (Layers[0].GeographicProjection != null ? Layers[0].GeographicProjection.GetType().Name : "no projection") + ").");
                return;
            }

            // Every altitude step must equal the first one. For example, 500, 1000, 1500 passes,
            // while 500, 1000, 2000 makes the method return without writing anything.
            for (int k = 1; k < Layers.Count - 1; k++)
            {
                if (Layers[k + 1].AltitudeMSL - Layers[k].AltitudeMSL != Layers[1].AltitudeMSL - Layers[0].AltitudeMSL) return;
            }

            // The file is named <sensor>_<yyyyMMdd_HHmmss>.ggf, with spaces in the sensor name
            // replaced by underscores.
            string sensor = Layers[0].FileInfo.SensorName;
            sensor = sensor.Replace(' ', '_');
            string date = Layers[0].GetStartTime().ToString("yyyyMMdd'_'HHmmss");
            string path = ApplicationData.Folders["Exports"];

            path += sensor + "_" + date + ".ggf";

            DualBinaryWriter bw = new DualBinaryWriter(new FileStream(path, FileMode.Create));

            // The header is the magic text, format version 2, then a grid-type code: 1 for
            // ConformalGrid and 2 for ConformalDualDopplerGrid. Other grid types write no code.
            bw.Write("GURUGridFile".ToCharArray());
            bw.Write((short)2);
            switch (Layers[0].GridType)
            {
                case GridType.ConformalGrid:
                    bw.Write((short)1);
                    break;
                case GridType.ConformalDualDopplerGrid:
                    bw.Write((short)2);
                    break;

            }
            // Each string is preceded by its length rounded up to a multiple of 4 and padded with
            // spaces. "KTLX" stays at 4, and "ABCDE" is written as 8.
            int totallen = (int)(Math.Ceiling(sensor.Length / 4.0) * 4);

            bw.Write(totallen);
            bw.Write(sensor.PadRight(totallen, ' ').ToCharArray());

            // Times are stored as double seconds since GURUGridFile.UnixEpoch.
            bw.Write((Layers[0].GetStartTime() - GURUGridFile.UnixEpoch).TotalSeconds);
            bw.Write((Layers[0].GetEndTime() - GURUGridFile.UnixEpoch).TotalSeconds);

            // Dual-Doppler extension block (label + key-value pairs). Empty for plain grids.
            Dictionary<string, string> extras = new Dictionary<string, string>();
            // Only dual-Doppler layers add extra entries. Numbers use the "R" format with the
            // invariant culture so that they read back exactly.
            DualDopplerGridLayer dd = Layers[0] as DualDopplerGridLayer;
            if (dd != null)
            {
                System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
                extras["velocity_a"] = dd.VelocityProductA;
                extras["velocity_b"] = dd.VelocityProductB;
                if (!double.IsNaN(dd.GroundAltitudeMSL)) extras["ground_msl"] = dd.GroundAltitudeMSL.ToString("R", inv);
                extras["min_beam_crossing_deg"] = dd.SynthesisParameters.MinBeamCrossingDeg.ToString("R", inv);
                extras["max_elevation_deg"] = dd.SynthesisParameters.MaxElevationDeg.ToString("R", inv);
                extras["storm_u"] = dd.SynthesisParameters.StormU.ToString("R", inv);
                extras["storm_v"] = dd.SynthesisParameters.StormV.ToString("R", inv);
            }
            // The count comes first, then each key and value as a padded string, in the
            // dictionary's enumeration order.
            bw.Write(extras.Count);
            foreach (KeyValuePair<string, string> kv in extras)
            {
                foreach (string item in new string[] { kv.Key, kv.Value })
                {
                    int len = (int)(Math.Ceiling(item.Length / 4.0) * 4);
                    bw.Write(len);
                    bw.Write(item.PadRight(len, ' ').ToCharArray());
                }
            }

            // Only the central longitude is stored. FromGURUGridFile rebuilds the projection from
            // it using WGS84 axes.
            bw.Write(p.LongitudeOrigin);

            int flag = 1;
            bw.Write(flag);

            // The origin, cell sizes and dimensions of layer 0 are written once and stand for
            // every layer in the file.
            bw.Write(Layers[0].OriginCoordinates[0]);
            bw.Write(Layers[0].OriginCoordinates[1]);
            bw.Write(Layers[0].AltitudeMSL);

            bw.Write(Layers[0].X_CellSize);
            bw.Write(Layers[0].Y_CellSize);
            bw.Write(Layers[0].Z_CellSize);

            bw.Write(Layers[0].X_Dimension);
            bw.Write(Layers[0].Y_Dimension);

            bw.Write(Layers.Count);


            // Each layer block holds its altitude, product count, padded product names, padded
            // units, then the cell values.
            for (int i = 0; i < Layers.Count; i++)
            {
                bw.Write(Layers[i].AltitudeMSL);

                bw.Write(Layers[i].Products.Count);

                for (int j = 0; j < Layers[i].Products.Count; j++)
                {
                    int len = (int)(Math.Ceiling(Layers[i].Products[j].Length / 4.0) * 4);

                    bw.Write(len);

                    bw.Write(Layers[i].Products[j].PadRight(len, ' ').ToCharArray());
                }

                for (int j = 0; j < Layers[i].Products.Count; j++)
                {
                    int len = (int)(Math.Ceiling(Layers[i].Units[Layers[i].Products[j]].Length / 4.0) * 4);

                    bw.Write(len);

                    bw.Write(Layers[i].Units[Layers[i].Products[j]].PadRight(len, ' ').ToCharArray());
                }

                // Values are ordered by product first, then by row y, then by column x.
                for (int j = 0; j < Layers[i].Products.Count; j++)
                {
                    for (int y = 0; y < Layers[i].Y_Dimension; y++)
                    {
                        for (int x = 0; x < Layers[i].X_Dimension; x++)
                        {
                            bw.Write(Layers[i].Data[j][x, y]);
                        }
                    }
                }
            }
            bw.Close();
        }

        public override void Render(string prod, string filter)
        {
            // Binds this layer's mesh as a triangle list. The vertex stride comes from the mesh,
            // matching the 16-byte vertices written by BuildGeometry.
            Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.DAT_InputLayout_Textured;
            Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.TriangleList;
            Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new SlimDX.Direct3D11.VertexBufferBinding(vbo.VertexBuffer, vbo.VertexSize, 0));
            Renderer.device.ImmediateContext.InputAssembler.SetIndexBuffer(vbo.IndexBuffer, vbo.IndexBufferFormat, 0);


            // These are the same sentinels GenerateTextures writes, so the shader can tell NaN
            // cells from no-data cells.
            Renderer.DAT_RF.Set(-300.0e36f);
            Renderer.DAT_NoData.Set(-200.0e36f);

            // The filter texture is bound only when the filter name is a known product. Otherwise
            // the slot is left as it was.
            int Filter = GetProductCode(filter);

            if (Filter != -1)
            {
                Renderer.DAT_filterData.SetResource(this.TextureData[Filter].TextureSRV);
            }



            // RGB+IR draws the base product's value texture with its palette together with all
            // three colour textures, selected by mode 3.
            if (prod == "RGB+IR")
            {
                Renderer.DAT_valueData.SetResource(this.TextureData[0].TextureSRV);

                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                GURU2.Rendering.ColorPaletteInstance targetColorPalette = ColorPaletteManager.Get(Products[0]);

                Renderer.DAT_ColorSteps.SetResource(targetColorPalette.ColorPalette.PaletteTexture.TextureSRV);
                Renderer.DAT_nSteps.Set(targetColorPalette.ColorPalette.Values.Count);
                Renderer.DAT_UserScaler.Set((float)targetColorPalette.UserScaler);
                Renderer.DAT_UserOffset.Set((float)targetColorPalette.UserOffset);
                Renderer.DAT_Scaler.Set((float)targetColorPalette.Scaler);
                Renderer.DAT_Offset.Set((float)targetColorPalette.Offset);


                Renderer.DAT_EnableRGB.Set(3);

               

                Renderer.DAT_RData.SetResource(RGBTextures[0].TextureSRV);
                Renderer.DAT_GData.SetResource(RGBTextures[1].TextureSRV);
                Renderer.DAT_BData.SetResource(RGBTextures[2].TextureSRV);
               

                // Each pass of the effect is applied in turn and the whole index buffer is drawn
                // once per pass.
                for (int k = 0; k < Renderer.DAT_RenderGeographicalMeshRGB_Textured.Description.PassCount; k++)
                {
                    Renderer.DAT_RenderGeographicalMeshRGBV_Textured.GetPassByIndex(k).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
                }

                return;
            }
            // R+IR uses the value texture and palette with the red channel only, selected by mode
            // 4.
            if (prod == "R+IR")
            {
                Renderer.DAT_valueData.SetResource(this.TextureData[0].TextureSRV);
                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                GURU2.Rendering.ColorPaletteInstance targetColorPalette = ColorPaletteManager.Get(Products[0]);

                Renderer.DAT_ColorSteps.SetResource(targetColorPalette.ColorPalette.PaletteTexture.TextureSRV);
                Renderer.DAT_nSteps.Set(targetColorPalette.ColorPalette.Values.Count);
                Renderer.DAT_UserScaler.Set((float)targetColorPalette.UserScaler);
                Renderer.DAT_UserOffset.Set((float)targetColorPalette.UserOffset);
                Renderer.DAT_Scaler.Set((float)targetColorPalette.Scaler);
                Renderer.DAT_Offset.Set((float)targetColorPalette.Offset);


                Renderer.DAT_EnableRGB.Set(4);

                Renderer.DAT_RData.SetResource(RGBTextures[0].TextureSRV);
               
                for (int k = 0; k < Renderer.DAT_RenderGeographicalMeshRGB_Textured.Description.PassCount; k++)
                {
                    Renderer.DAT_RenderGeographicalMeshRGBV_Textured.GetPassByIndex(k).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
                }

                return;
            }
            // RGB binds no value texture or palette. It draws only the three colour channels with
            // the RGB effect.
            if (prod == "RGB")
            {
                Renderer.DAT_EnableRGB.Set(3);

                Renderer.DAT_RData.SetResource(RGBTextures[0].TextureSRV);
                Renderer.DAT_GData.SetResource(RGBTextures[1].TextureSRV);
                Renderer.DAT_BData.SetResource(RGBTextures[2].TextureSRV);
                
                for (int k = 0; k < Renderer.DAT_RenderGeographicalMeshRGB_Textured.Description.PassCount; k++)
                {
                    Renderer.DAT_RenderGeographicalMeshRGB_Textured.GetPassByIndex(k).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
                }

                return;
            }
            // A regular product uses its own palette and texture in mode 0. An unknown name draws
            // nothing.
            int idx = GetProductCode(prod);


            if (idx != -1)
            {
                GURU2.Rendering.ColorPaletteInstance targetColorPalette = ColorPaletteManager.Get(prod);

                Renderer.DAT_valueData.SetResource(this.TextureData[idx].TextureSRV);
                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                Renderer.DAT_EnableRGB.Set(0);
                Renderer.DAT_nSteps.Set(targetColorPalette.ColorPalette.Values.Count);
                Renderer.DAT_ColorSteps.SetResource(targetColorPalette.ColorPalette.PaletteTexture.TextureSRV);

                
                Renderer.DAT_UserScaler.Set((float)targetColorPalette.UserScaler);
                Renderer.DAT_UserOffset.Set((float)targetColorPalette.UserOffset);
                Renderer.DAT_Scaler.Set((float)targetColorPalette.Scaler);
                Renderer.DAT_Offset.Set((float)targetColorPalette.Offset);

                for (int k = 0; k < Renderer.DAT_RenderGeographicalMeshPalette_Textured.Description.PassCount; k++)
                {
                    Renderer.DAT_RenderGeographicalMeshPalette_Textured.GetPassByIndex(k).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
                }
            }
        }

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            // Runs once. The managed handle is disposed only on an explicit Dispose, but textures
            // and the mesh are released on both paths.
            if (disposed)
                return;

            if (disposing)
            {
                handle.Dispose();
            }

            // Only this layer's references to the arrays are dropped. Arrays shared with a source
            // object, such as sd.Data, ggf.Data or g.Data, stay alive there.
            if (this.Data != null)
            {
                for (int i = 0; i < this.Data.Count; i++)
                {
                    this.Data[i] = null;
                }
            }

            foreach (var v in TextureData)
                v.Dispose();

            if (RGBTextures != null)
                foreach (var v in RGBTextures)
                    v.Dispose();

            // The cache is looked up by this layer's SensorName. If a mesh is cached under that
            // name, vbo is not disposed here.
            bool isSharedMRMSGeometry = Renderer.MRMSGeometry.ContainsKey(SensorName);

            // A shared reference is released first. Otherwise an owned vbo is disposed unless the
            // sensor has a cached mesh.
            if (SharedVbo != null)
            {
                // Shared geometry survives until the last referencing layer goes.
                SharedVbo.Release();
                SharedVbo = null;
            }
            else if (vbo != null && !isSharedMRMSGeometry)
            {
                vbo.Dispose();
            }

            disposed = true;
        }

        public override long GetTotalMemoryUsageBytes()
        {
            // The total is the sum of the three partial figures below. The texture figure counts
            // TextureData only.
            return GetDataMemoryUsageBytes() + GetTextureMemoryUsageBytes() + GetGeometryMemoryUsageBytes();
        }

        public override long GetTextureMemoryUsageBytes()
        {
            long result = 0;
            foreach (TextureObject2D t in TextureData)
                if (t != null) result += t.GetMemoryUsageBytes();
            return result;
        }

        public override long GetGeometryMemoryUsageBytes()
        {
            return vbo != null ? vbo.GetMemoryUsageBytes() : 0;
        }

        public override long GetDataMemoryUsageBytes()
        {
            long result = 0;
            // The size is elements × 4 bytes. A 1000 × 500 array, for example, counts as 2,000,000
            // bytes.
            if (Data != null)
                foreach (float[,] d in Data)
                    if (d != null) result += (long)d.Length * sizeof(float);
            return result;
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ProjectedSquareGrid()
        {
            Dispose(false);
        }

#region Post-2011 file formats

        /// <summary>
        /// These static HRD import settings are read at load time, so changing them affects only
        /// layers loaded afterwards.
        /// </summary>
        public static bool HRD_UseTransverseMercator = false;
        public static bool HRD_ApplyHeaderRotation = false;
        public static int HRD_MeshSteps = 16;
        public static string HRD_ProductName = "REF_LF";
        public static bool HRD_LoadAllSweeps = true;

        /// <summary>
        /// Loads every sweep of an HRD file as its own layer, or only the first when
        /// HRD_LoadAllSweeps is false. Problems are reported through Warn instead of being thrown,
        /// except for the first sweep.
        /// </summary>
        public static List<DataGridLayer> FromHRDFile(DataSeries ds, DataFile df, ref int CurrentOperation, Action<string> Warn = null)
        {
            // When no callback is given, warnings are discarded.
            if (Warn == null) Warn = m => { };

            if (!HRD_LoadAllSweeps)
                return new List<DataGridLayer> { FromHRD(ds, df, ref CurrentOperation, Warn) };

            long trailingBytes;
            string stopReason;
            // ReadAll returns the sweeps it could read and reports either the bytes left over
            // after the last one or why reading stopped.
            List<HRDGrid> sweeps = HRDGrid.ReadAll(df.DecompressedStream, out trailingBytes, out stopReason);
            // Progress starts at the sweep count and drops by one per sweep, whether the sweep is
            // loaded or skipped.
            CurrentOperation = sweeps.Count;

            List<DataGridLayer> layers = new List<DataGridLayer>();
            HRDGrid previous = null;

            for (int s = 0; s < sweeps.Count; s++)
            {
                HRDGrid sweep = sweeps[s];
                // In multi-sweep files each warning gets a prefix such as "Sweep 2 of 3
                // (HH:mm:ss): ". A single-sweep file gets no prefix.
                string tag = sweeps.Count > 1 ? "Sweep " + (s + 1).ToString() + " of " + sweeps.Count.ToString() + " (" + sweep.StartTime.ToString("HH:mm:ss") + "): " : "";
                Action<string> sweepWarn = m => Warn(tag + m);

                // The first sweep is loaded without checks or a try block, so any exception it
                // raises aborts the whole file.
                if (s == 0)
                {
                    layers.Add(FromHRDSweep(df, sweep, sweepWarn));
                    previous = sweep;
                }
                else
                {
                    // Later sweeps are compared with the first sweep for identity and with the
                    // last accepted sweep for time order.
                    string defect = HRDSweepDefect(sweeps[0], previous, sweep);
                    if (defect != null)
                    {
                        sweepWarn("skipped, " + defect + ".");
                    }
                    else
                    {
                        try
                        {
                            layers.Add(FromHRDSweep(df, sweep, sweepWarn));
                            // previous only moves forward on success, so a skipped sweep never
                            // becomes the time reference for the next one.
                            previous = sweep;
                        }
                        catch (Exception ex)
                        {
                            sweepWarn("skipped, " + ex.Message);
                        }
                    }
                }

                CurrentOperation--;
            }

            // A stop reason is reported in preference to leftover bytes; only one of the two
            // messages is issued.
            if (stopReason != null)
                Warn("Stopped reading the file: " + stopReason);
            else if (trailingBytes > 0)
                Warn(trailingBytes + " unexpected bytes after the last sweep were ignored.");

            return layers;
        }

        /// <summary>Why a secondary sweep can not be loaded: its record layout is off, it belongs to another
        /// flight or radar, its header times are inverted, or it does not start after the previous sweep.
        /// Null when it is usable.</summary>
        public static string HRDSweepDefect(HRDGrid First, HRDGrid Previous, HRDGrid Sweep)
        {
            // The checks run in this order and the first failure is returned, so a sweep with a
            // bad layout is never also tested for flight or time.
            if (Sweep.ID != 256 || Sweep.RecordMarkerMismatches > 0)
                return "its record layout is not as expected";
            if (Sweep.FlightIdentifier != First.FlightIdentifier || Sweep.Radar != First.Radar)
                return "it is from a different flight or radar (" + Sweep.FlightIdentifier.Trim() + " " + Sweep.Radar.Trim() + ")";
            if (Sweep.TimesInverted)
                return "its end time (" + Sweep.EndTime.ToString("HH:mm:ss") + ") is before its start time (header defect; its position is likely stale too)";
            // An equal start time also counts as not starting after the previous sweep.
            if (Sweep.StartTime <= Previous.StartTime) return "it does not start after the previous sweep (" + Previous.StartTime.ToString("HH:mm:ss") + ")";
            return null;
        }

        public static DataGridLayer FromHRD(DataSeries ds, DataFile df, ref int CurrentOperation, Action<string> Warn = null)
        {
            // Loads only the first sweep, but warns when the file holds more sweeps or leftover
            // bytes.
            CurrentOperation = 1;
            if (Warn == null) Warn = m => { };

            HRDGrid hrd = new HRDGrid(df.DecompressedStream);
            if (hrd.AdditionalSweeps > 0)
                Warn("File holds " + hrd.AdditionalSweeps + " more sweep(s) after the first; only the first (" + hrd.StartTime.ToString("HH:mm:ss") + ") is loaded.");
            else if (hrd.TrailingBytes > 0)
                Warn(hrd.TrailingBytes + " unexpected bytes after the sweep were ignored.");
            ProjectedSquareGrid layer = FromHRDSweep(df, hrd, Warn);

            CurrentOperation--;
            return layer;
        }

        /// <summary>One grid record -> one layer. Only the first level is read.</summary>
        private static ProjectedSquareGrid FromHRDSweep(DataFile df, HRDGrid swp, Action<string> Warn)
        {
            // Builds one layer from one sweep. The header checks below only warn; the method
            // throws only for an out-of-range latitude or a reference point that cannot be
            // projected.
            if (swp.ID != 256)
                Warn("Header record marker is " + swp.ID + " (expected 256); layout may differ from the reader's assumptions.");
            if (swp.RecordMarkerMismatches > 0)
                Warn(swp.RecordMarkerMismatches + " of " + swp.YDim + " row record markers did not match the row length; the grid may be mis-decoded.");
            if (swp.TimesInverted)
                Warn("end time is before start time in the header; using the start time.");
            if (!swp.IsAircraftRelative)
                Warn("DataCenter = " + swp.DataCenter + " (not aircraft-relative; not seen in validated files); placing it from the header reference point.");
            if (swp.ZDim > 1)
                Warn("ZDim = " + swp.ZDim + "; only the first level is read.");
            if (!float.IsNaN(swp.RotationAvgTrack) && swp.RotationAvgTrack != 0f)
                Warn("RotationAvgTrack = " + swp.RotationAvgTrack + " deg (" +
                     (HRD_ApplyHeaderRotation ? "applied, clockwise; sign unverified" : "ignored; grid drawn north-up") + ").");

            ProjectedSquareGrid psg = new ProjectedSquareGrid();
            psg.Type = DatasetLayerType.GeoGrid;
            psg.GridType = GridType.ConformalGrid;
            psg.Generated = true;
            psg.FileInfo = df;

            // The radar name prefix depends on whether the trimmed model ID equals "LB".
            string modelID = swp.Radar.Trim();
            psg.RadarInfo = new Radar(5370.0e6);
            psg.RadarInfo.AntennaHeightAGL = 0.0d;
            psg.RadarInfo.AntennaHeading = double.NegativeInfinity;
            psg.RadarInfo.AntennaSpeed = double.NegativeInfinity;
            psg.RadarInfo.BeamWidth = 4.1;
            psg.RadarInfo.Frequency = 5370.0e6;
            psg.RadarInfo.Latitude = swp.ReferenceLatitude;
            psg.RadarInfo.Longitude = swp.ReferenceLongitude;
            psg.RadarInfo.Name = (modelID == "LB" ? "HRD " : "NOAA P3 ") + modelID;

            double flightAltitude = swp.RadarAltitude;
            // A NaN or infinite radar altitude falls back to 0 for both the radar and the layer
            // altitude.
            if (double.IsNaN(flightAltitude) || double.IsInfinity(flightAltitude)) flightAltitude = 0.0;
            psg.RadarInfo.AltitudeMSL = flightAltitude;
            psg.AltitudeMSL = flightAltitude;

            if (psg.RadarInfo.Longitude > 180) psg.RadarInfo.Longitude -= 360;
            if (psg.RadarInfo.Longitude < -180) psg.RadarInfo.Longitude += 360;
            // A latitude beyond ±89 is rejected before any projection is built.
            if (Math.Abs(psg.RadarInfo.Latitude) > 89) throw new Exception("HRD reference latitude " + psg.RadarInfo.Latitude + " is out of range.");

            psg.StartTime = swp.StartTime;
            psg.EndTime = swp.EndTime;
            // HRD cell sizes are in kilometres and are converted to metres.
            psg.X_CellSize = swp.XScaleKilometers * 1000;
            psg.Y_CellSize = swp.YScaleKilometers * 1000;
            psg.Z_CellSize = swp.ZScaleKilometers * 1000;
            psg.X_Dimension = swp.XDim;
            psg.Y_Dimension = swp.YDim;
            psg.Z_Dimension = 1;

            psg.Products = new List<string> { HRD_ProductName };
            psg.Units = new Dictionary<string, string>();
            psg.Units.Add(HRD_ProductName, "dBZ");
            psg.Data = new List<float[,]>();
            psg.Data.Add(swp.Data);
            psg.UpdateExtrema();

            // Placement: the header reference point sits XOffset/YOffset km from the grid's lower left corner.
            Projection frame;
            // Both frames are centred on the reference point. The transverse Mercator uses that
            // longitude as its central meridian.
            if (HRD_UseTransverseMercator)
                frame = new TransverseMercator(psg.RadarInfo.Longitude, Spheroid.WGS84, 0.9996, 0.0, 0.0, 0.0);
            else
                frame = new AzimuthalEquidistant(psg.RadarInfo.Latitude, psg.RadarInfo.Longitude, Spheroid.WGS84);

            // The projected reference point is the anchor from which the grid's corner is
            // measured.
            double[] center = frame.Forward(psg.RadarInfo.Longitude, psg.RadarInfo.Latitude);
            if (double.IsNaN(center[0]) || double.IsNaN(center[1])) throw new Exception("HRD reference point (" + psg.RadarInfo.Latitude + ", " + psg.RadarInfo.Longitude + ") could not be projected.");

            double extentX = psg.X_Dimension * psg.X_CellSize;
            double extentY = psg.Y_Dimension * psg.Y_CellSize;

            double fromLeft = swp.XOffset * 1000;
            double fromBottom = swp.YOffset * 1000;
            // Offsets must lie within (0, extent] on both axes; otherwise the grid is centred.
            // Example: 360 cells of 2 km give an extent of 720,000 m, so an XOffset of 360 km is
            // accepted.
            if (!(fromLeft > 0 && fromLeft <= extentX && fromBottom > 0 && fromBottom <= extentY))
            {
                Warn("XOffset/YOffset (" + swp.XOffset + ", " + swp.YOffset + " km) are not inside the grid; centring the grid on the reference point.");
                fromLeft = extentX / 2;
                fromBottom = extentY / 2;
            }
            // The corner lies fromLeft and fromBottom metres before the reference point. An
            // XOffset of 360 km puts it 360,000 m west of the centre.
            psg.OriginCoordinates = new double[] { center[0] - fromLeft, center[1] - fromBottom };

            // Rotation is applied about the projected reference point, and only when it is enabled
            // and the header value is a non-zero number.
            if (HRD_ApplyHeaderRotation && !float.IsNaN(swp.RotationAvgTrack) && swp.RotationAvgTrack != 0f)
                psg.GeographicProjection = new RotatedProjection(frame, center[0], center[1], swp.RotationAvgTrack);
            else
                psg.GeographicProjection = frame;

            // The mesh step count is at least 1, so a zero or negative setting still gives a 2 × 2
            // vertex lattice.
            psg.GenerateSparseGeometry(Math.Max(1, HRD_MeshSteps));
            psg.GenerateTextures();
            psg.GenerateDescriptionLabel();
            psg.UpdateProductLabels();
            psg.Name = psg.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_0.0_" + psg.RadarInfo.Name;

            return psg;
        }

        /// <summary>
        /// One MDV level of every MDV field as a static grid layer.
        /// </summary>
        public static DataGridLayer FromMDVFlat(DataSeries ds, DataFile df, MDVFile mdv, int Layer, ref int CurrentOperation)
        {
            // The header of field 0 defines the grid, cell sizes and projection for every field,
            // so all fields are read with its nx and ny.
            CurrentOperation = 1;
            FieldHeader fh = mdv.FieldHeaders[0];

            ProjectedSquareGrid psg = new ProjectedSquareGrid();
            psg.Type = DatasetLayerType.GeoGrid;
            psg.GridType = GridType.ConformalGrid;
            psg.Generated = true;
            psg.FileInfo = df;

            psg.RadarInfo = new Radar(double.NegativeInfinity);
            psg.RadarInfo.AltitudeMSL = mdv.MasterHeader.sensor_alt;
            psg.RadarInfo.AntennaHeightAGL = 0.0d;
            psg.RadarInfo.Latitude = fh.proj_origin_lat;
            psg.RadarInfo.Longitude = fh.proj_origin_lon;
            // The fixed-size character field is turned into a string, then trimmed and stripped of
            // NUL characters.
            psg.RadarInfo.Name = new string(mdv.MasterHeader.data_set_name).Trim().Replace("\0", "");
            // The vertical level of field 0 is given in kilometres and is converted to metres for
            // AltitudeMSL.
            psg.AltitudeMSL = mdv.VLevelHeaders[0].level[Layer] * 1000.0;

            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0);
            psg.StartTime = epoch.AddSeconds(mdv.MasterHeader.time_begin);
            psg.EndTime = epoch.AddSeconds(mdv.MasterHeader.time_end);

            psg.X_CellSize = fh.grid_dx * 1000;
            psg.Y_CellSize = fh.grid_dy * 1000;
            psg.Z_CellSize = fh.grid_dz * 1000;
            psg.X_Dimension = fh.nx;
            psg.Y_Dimension = fh.ny;
            psg.Z_Dimension = 1;

            psg.Units = new Dictionary<string, string>();
            psg.Products = new List<string>();
            psg.Data = new List<float[,]>();

            for (int i = 0; i < mdv.FieldData.Length; i++)
            {
                FieldHeader f = mdv.FieldHeaders[i];

                string name = new string(f.field_name).Trim().Replace("\0", "");
                psg.Products.Add(name);
                psg.Units.Add(name, new string(f.units).Trim().Replace("\0", ""));

                float[,] field = new float[psg.X_Dimension, psg.Y_Dimension];
                // A field with fewer levels than max_nz has no data above its own nz.
                byte[] buffer = Layer < mdv.FieldData[i].DecompressedData.Length ? mdv.FieldData[i].DecompressedData[Layer] : null;
                for (int y = 0; y < psg.Y_Dimension; y++)
                    for (int x = 0; x < psg.X_Dimension; x++)
                    {
                        if (buffer == null) { field[x, y] = float.NegativeInfinity; continue; }
                        // Each level is one byte per cell, stored row by row. Cell (x, y) is at y
                        // * nx + x, so with nx 200, cell (3, 2) is at 403.
                        float raw = buffer[y * psg.X_Dimension + x];
                        // Missing and bad codes become negative infinity. Other bytes become raw *
                        // scale + bias, so raw 100 with scale 0.5 and bias -32 gives 18.
                        field[x, y] = (raw == f.missing_data_value || raw == f.bad_data_value) ? float.NegativeInfinity : raw * f.scale + f.bias;
                    }
                psg.Data.Add(field);
            }
            psg.UpdateExtrema();

            AzimuthalEquidistant aeqd = new AzimuthalEquidistant(fh.proj_origin_lat, fh.proj_origin_lon, Spheroid.WGS84);

            // grid_minx/grid_miny are cell centres in kilometres. Subtracting half a cell gives
            // the lower-left edge, which is then converted to metres.
            psg.OriginCoordinates = new double[] { (fh.grid_minx - fh.grid_dx / 2.0) * 1000.0, (fh.grid_miny - fh.grid_dy / 2.0) * 1000.0 };
            // A non-zero proj_rotation wraps the azimuthal frame in a rotation about the
            // projection origin (0, 0).
            psg.GeographicProjection = fh.proj_rotation == 0 ? (Projection)aeqd : new RotatedProjection(aeqd, 0.0, 0.0, fh.proj_rotation);

            psg.GenerateSparseGeometry(16);
            psg.GenerateTextures();
            psg.GenerateDescriptionLabel();
            psg.UpdateProductLabels();
            // The altitude appears in the name in kilometres with one decimal, for example 1500 m
            // becomes "1.5".
            psg.Name = psg.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + (psg.AltitudeMSL / 1000.0).ToString("0.0") + "_" + psg.RadarInfo.Name;

            CurrentOperation--;
            return psg;
        }

        public static DataGridLayer FromGridLayerData(DataSeries ds, DataFile df, GridLayerData g, ref int CurrentOperation, SharedMesh<MeshDatasetGeometry> sharedMesh = null)
        {
            // This overload builds the same kind of layer as the one above, but takes the centre
            // from the wrapped projection's out parameters and can reuse a shared mesh.
            CurrentOperation = 1;

            ProjectedSquareGrid psg = new ProjectedSquareGrid();
            psg.Type = DatasetLayerType.GeoGrid;
            psg.GridType = GridType.ConformalGrid;
            psg.Generated = true;
            psg.FileInfo = df;
            psg.SensorName = df != null ? df.SensorName : g.SensorName;

            psg.StartTime = g.StartTime;
            psg.EndTime = g.EndTime;
            psg.AltitudeMSL = g.AltitudeMSL;

            psg.X_CellSize = g.CellSizeX;
            psg.Y_CellSize = g.CellSizeY;
            psg.Z_CellSize = 1;
            psg.X_Dimension = g.XSize;
            psg.Y_Dimension = g.YSize;
            psg.Z_Dimension = 1;

            psg.GeographicProjection = new ODIMGridProjection(g.Projection);
            psg.OriginCoordinates = new double[] { g.OriginX, g.OriginY };

            double lon, lat;
            // The inverse of the grid centre gives the longitude/latitude stored in the radar
            // record.
            psg.GeographicProjection.Inverse(g.OriginX + (g.XSize * g.CellSizeX / 2.0), g.OriginY + (g.YSize * g.CellSizeY / 2.0), out lon, out lat);

            psg.RadarInfo = new Radar(double.NegativeInfinity);
            psg.RadarInfo.Latitude = lat;
            psg.RadarInfo.Longitude = lon;
            psg.RadarInfo.AltitudeMSL = 0.0;
            psg.RadarInfo.AntennaHeightAGL = 0.0d;
            psg.RadarInfo.AntennaHeading = double.NegativeInfinity;
            psg.RadarInfo.AntennaSpeed = double.NegativeInfinity;
            psg.RadarInfo.BeamWidth = double.NegativeInfinity;
            psg.RadarInfo.Name = psg.SensorName;

            psg.Products = g.Products.ToList();
            psg.Units = new Dictionary<string, string>();
            for (int i = 0; i < g.Products.Count; i++)
                psg.Units[g.Products[i]] = g.Units[i];

            psg.Data = g.Data;
            psg.UpdateExtrema();

            // Without a shared mesh, the lattice uses ODIMMeshSteps per axis, 64 by default, which
            // gives 65 × 65 vertices.
            if (sharedMesh == null) psg.GenerateSparseGeometry(ODIMMeshSteps);
            else psg.UseSharedGeometry(sharedMesh);
            psg.GenerateTextures();
            psg.GenerateDescriptionLabel();
            psg.UpdateProductLabels();
            psg.Name = psg.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + (psg.AltitudeMSL / 1000.0).ToString("0.0") + "_" + psg.RadarInfo.Name;

            CurrentOperation--;
            return psg;
        }

        /// <summary>
        /// This static step count for these grid meshes is read at each load, so changing it
        /// affects only later loads.
        /// </summary>
        public static int ODIMMeshSteps = 64;

        #endregion
    }
}
