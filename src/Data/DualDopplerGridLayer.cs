/*
 * Builds single-altitude dual-Doppler grid layers and fills in their wind products.
 * FromBarnesResults builds a layer from two radars' Barnes analyses at one vertical index, and
 * FromGURUGridFile builds one from one layer of a grid file. Both set empty or stored output
 * products (U, V, W, vorticity and related) and geometry, then textures and labels. Synthesize
 * takes a stack of these layers ordered by altitude and reads each radar's velocity, azimuth and
 * elevation from every level. It runs DualDopplerWinds over the whole volume and writes the
 * results back into each layer's output arrays.
 */
using Gavaghan.Geodesy;
using GURU2.Analysis.DualDoppler;
using GURU2.CUDA.Tasks;
using GURU2.Data.DataSources;
using GURU2.GIS.Projections;
using GURU2.Rendering;
using GURU2.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GURU2.Data
{
    public class DualDopplerGridLayer : ProjectedSquareGrid
    {
        /// <summary>
        /// Mesh of wind points owned by this layer; Dispose releases it and clears the field.
        /// </summary>
        public SharedMesh<WindPointGeometry> WindPoints;
        /// <summary>
        /// Two-element reference pair, NaN when unset; Synthesize resets both entries to NaN after
        /// every run.
        /// </summary>
        public double[] WindReference = new double[] { double.NaN, double.NaN };
        /// <summary>
        /// Indexes of the U and V products in Products, or -1 when a layer lacks them; both
        /// factories and Synthesize recompute them after the product list changes.
        /// </summary>
        public int UProd = -1;
        public int VProd = -1;
        /// <summary>
        /// Names of the products holding radar A's and radar B's radial velocity. Synthesize reads
        /// them from the first layer, and the factories overwrite these defaults.
        /// </summary>
        public string VelocityProductA = "A_VR";
        public string VelocityProductB = "B_VR";
        /// <summary>
        /// NaN means unknown; Synthesize then takes ground density from the lowest layer's altitude
        /// instead.
        /// </summary>
        public double GroundAltitudeMSL = double.NaN;
        public DualDopplerParameters SynthesisParameters = new DualDopplerParameters();


        /// <summary>
        /// Create a new ground grid from Barnes results
        /// </summary>
        public static DataGridLayer FromBarnesResults(
            DataSeries ds,
            Barnes BarnesA,
            Barnes BarnesB,
            int Layer,
            ref int CurrentOperation)
        {
            // CurrentOperation acts as a progress flag. It is 1 while building and is decremented
            // back to 0 just before the return, so it stays 1 if anything throws.
            CurrentOperation = 1;
            DualDopplerGridLayer Dataset = new DualDopplerGridLayer();
            Dataset.Type = DatasetLayerType.GeoGrid;
            Dataset.GridType = GridType.ConformalDualDopplerGrid;
            Dataset.Generated = true;
            Dataset.FileInfo = new GURU2.Data.DataSources.DataFile("");
            Dataset.FileInfo.SensorName = ds.SensorName;

            Sweep SweepA = BarnesA.inData[0].Sweeps[0];
            Sweep SweepB = BarnesB.inData[0].Sweeps[0];
            Dataset.RadarInfo = new Radar(SweepA.RadarInfo.Frequency);
            Dataset.RadarInfo.AltitudeMSL = SweepA.RadarInfo.AltitudeMSL;
            Dataset.RadarInfo.AntennaHeightAGL = SweepA.RadarInfo.AntennaHeightAGL;
            Dataset.RadarInfo.AntennaHeading = double.NegativeInfinity;
            Dataset.RadarInfo.AntennaSpeed = double.NegativeInfinity;
            Dataset.RadarInfo.BeamWidth = SweepA.RadarInfo.BeamWidth;
            Dataset.RadarInfo.Frequency = SweepA.RadarInfo.Frequency;
            Dataset.RadarInfo.Latitude = SweepA.RadarInfo.Latitude;
            Dataset.RadarInfo.Longitude = SweepA.RadarInfo.Longitude;
            Dataset.RadarInfo.Name = SweepA.RadarInfo.Name + " / " + SweepB.RadarInfo.Name + " Dual";

            // The lower of the two radar altitudes is kept as ground level for the density at the
            // ground in Synthesize.
            Dataset.GroundAltitudeMSL = Math.Min(SweepA.RadarInfo.AltitudeMSL, SweepB.RadarInfo.AltitudeMSL);
            // Layer altitude is the analysis' lowest layer plus whole spacings, e.g. LowestLayer
            // 500, spacing 250, Layer 3 gives 1250 m.
            Dataset.AltitudeMSL = BarnesA.LowestLayer + BarnesA.ZLayerSpacing * Layer;
            // Subtracting the excess pins the value to the pole, e.g. 92 minus (92 − 90) gives 90;
            // the next line does the same at −90.
            if (Dataset.RadarInfo.Latitude > 90) { Dataset.RadarInfo.Latitude -= Dataset.RadarInfo.Latitude - 90; }
            if (Dataset.RadarInfo.Latitude < -90) { Dataset.RadarInfo.Latitude -= Dataset.RadarInfo.Latitude - -90; }
            // Longitude is wrapped once by 360, so 190 becomes −170; values beyond ±540 would stay
            // out of range.
            if (Dataset.RadarInfo.Longitude > 180) { Dataset.RadarInfo.Longitude -= 360; }
            if (Dataset.RadarInfo.Longitude < -180) { Dataset.RadarInfo.Longitude += 360; }
            // Altitudes below −1000 m are treated as invalid and replaced with sea level.
            if (Dataset.RadarInfo.AltitudeMSL < -1000) { Dataset.RadarInfo.AltitudeMSL = 0; }
            Dataset.StartTime = BarnesA.inData.First().GetStartTime();
            Dataset.EndTime = BarnesA.inData.Last().GetEndTime();
            Dataset.X_CellSize = BarnesA.CellSize;
            Dataset.Y_CellSize = BarnesA.CellSize;
            Dataset.Z_CellSize = BarnesA.ZLayerSpacing;

            // The grid takes radar A's horizontal size and cell size; radar B's GridValues are
            // indexed with the same x, y bounds, so both analyses must share this grid.
            Dataset.X_Dimension = BarnesA.CellCounts[0];
            Dataset.Y_Dimension = BarnesA.CellCounts[1];
            Dataset.Z_Dimension = 1;
            Dataset.Data = new List<float[,]>();

            // Both analyses go through the same loop, paired with a prefix so their product names
            // stay distinct when merged into one Units dictionary, which throws on duplicate keys.
            List<Barnes> Results = new List<Barnes>();
            Results.Add(BarnesA);
            Results.Add(BarnesB);
            List<string> Labels = new List<string>();
            Labels.Add("A");
            Labels.Add("B");

            List<string> Products = new List<string>();
            Dataset.Units = new Dictionary<string, string>();
            // Index of the next array in Dataset.Data; it advances once per output product so Data
            // and Products stay parallel.
            int ProductCounter = 0;
            for (int BarnesIndex = 0; BarnesIndex < Results.Count; BarnesIndex++)
            {
                Barnes B = Results[BarnesIndex];
                string Label = Labels[BarnesIndex];
                if (BarnesIndex == 0)
                {
                    // Names radar A's velocity product with the same prefix the copy below gives
                    // it, so Synthesize can find it by this name.
                    Dataset.VelocityProductA = Label + "_" + B.InputProducts[B.VelocityProductID];
                }
                else
                {
                    Dataset.VelocityProductB = Label + "_" + B.InputProducts[B.VelocityProductID];
                }
                // A worklist of product names still to emit; entries are removed as handled, so a
                // sine/cosine pair yields one output product, not two.
                List<string> CopyOfProductList = B.Products.ToList<string>();
                while (CopyOfProductList.Count > 0)
                {
                    // One output array is allocated per pass, and each branch below fills it and
                    // advances ProductCounter.
                    Dataset.Data.Add(new float[Dataset.X_Dimension, Dataset.Y_Dimension]);
                    // Azimuth Computation
                    string Product = B.Products[B.Products.IndexOf(CopyOfProductList[0])];
                    // The sine and cosine components are merged into one angle when the sine entry
                    // comes up. E.g. products [VR, % SIN_AZ %, % COS_AZ %, DBZ] give A_VR,
                    // A_AZIMUTH, A_DBZ.
                    if (Product == "% SIN_AZ %")
                    {
                        int SinAzIndex = B.Products.IndexOf("% SIN_AZ %");
                        int CosAzIndex = B.Products.IndexOf("% COS_AZ %");
                        for (int x = 0; x < Dataset.X_Dimension; x++)
                        {
                            for (int y = 0; y < Dataset.Y_Dimension; y++)
                            {
                                float SinAzimuth = B.GridValues[x, y, Layer, SinAzIndex];
                                float CosAzimuth = B.GridValues[x, y, Layer, CosAzIndex];

                                // Cells where either component is NaN or infinite get negative
                                // infinity, the no-data value used throughout this layer.
                                if (float.IsNaN(SinAzimuth) ||
                                    float.IsInfinity(SinAzimuth) ||
                                    float.IsNaN(CosAzimuth) ||
                                    float.IsInfinity(CosAzimuth))
                                {
                                    Dataset.Data[ProductCounter][x, y] = float.NegativeInfinity;
                                }
                                else
                                {
                                    // Both components are divided by the same scaler before Atan2,
                                    // and the angle in degrees then passes through
                                    // AngleMath.BoundAngle.
                                    double SinAz = SinAzimuth / B.TrigonometryScaler;
                                    double CosAz = CosAzimuth / B.TrigonometryScaler;
                                    float Azimuth = (float)AngleMath.BoundAngle(AngleMath.Degrees(Math.Atan2(SinAz, CosAz)));
                                    Dataset.Data[ProductCounter][x, y] = Azimuth;
                                }
                            }
                        }
                        Products.Add(Label + "_AZIMUTH");
                        // Removing both names keeps the cosine entry from reaching the plain-copy
                        // branch later.
                        CopyOfProductList.Remove("% SIN_AZ %");
                        CopyOfProductList.Remove("% COS_AZ %");
                        Dataset.Units.Add(Label + "_AZIMUTH", "deg");
                        ProductCounter++;
                    }
                    else if (Product == "% SIN_EL %")
                    {
                        int SinElIndex = B.Products.IndexOf("% SIN_EL %");
                        int CosElIndex = B.Products.IndexOf("% COS_EL %");
                        for (int x = 0; x < Dataset.X_Dimension; x++)
                        {
                            for (int y = 0; y < Dataset.Y_Dimension; y++)
                            {
                                float SinElevation = B.GridValues[x, y, Layer, SinElIndex];
                                float CosElevation = B.GridValues[x, y, Layer, CosElIndex];

                                if (float.IsNaN(SinElevation) ||
                                    float.IsInfinity(SinElevation) ||
                                    float.IsNaN(CosElevation) ||
                                    float.IsInfinity(CosElevation))
                                {
                                    Dataset.Data[ProductCounter][x, y] = float.NegativeInfinity;
                                }
                                else
                                {
                                    double SinEl = SinElevation / B.TrigonometryScaler;
                                    double CosEl = CosElevation / B.TrigonometryScaler;
                                    // Unlike azimuth, elevation goes into the layer straight from
                                    // Atan2 in degrees without BoundAngle.
                                    float Elevation = (float)AngleMath.Degrees(Math.Atan2(SinEl, CosEl));
                                    Dataset.Data[ProductCounter][x, y] = Elevation;
                                }
                            }
                        }
                        Products.Add(Label + "_ELEVATION");
                        CopyOfProductList.Remove("% SIN_EL %");
                        CopyOfProductList.Remove("% COS_EL %");
                        Dataset.Units.Add(Label + "_ELEVATION", "deg");
                        ProductCounter++;
                    }
                    else
                    {
                        // Data Copy
                        for (int x = 0; x < Dataset.X_Dimension; x++)
                        {
                            for (int y = 0; y < Dataset.Y_Dimension; y++)
                            {
                                // Any other product is copied cell by cell from the chosen
                                // vertical layer, keeping the analysis' unit under the prefixed
                                // name.
                                Dataset.Data[ProductCounter][x, y] = B.GridValues[x, y, Layer, B.Products.IndexOf(Product)];
                            }
                        }
                        CopyOfProductList.Remove(Product);
                        Products.Add(Label + "_" + Product);
                        Dataset.Units.Add(Label + "_" + Product, B.Units[Product]);
                        ProductCounter++;
                    }
                }
            }
            Dataset.Products = Products;
            // Output products are added after all copied ones, filled with negative infinity until
            // Synthesize writes real values.
            AddOutputProducts(Dataset, new string[] { "U", "V", "W", "H_SPD" }, "m/s");
            AddOutputProducts(Dataset, new string[] { "DIV", "Z_VORT", "X_VORT", "Y_VORT", "H_VORT", "T_VORT", "SW_VORT" }, "s-1");
            AddOutputProducts(Dataset, new string[] { "SW_RATIO" }, "");

            // Looked up only now, because U and V exist only after AddOutputProducts; IndexOf
            // gives -1 if absent.
            Dataset.UProd = Dataset.Products.IndexOf("U");
            Dataset.VProd = Dataset.Products.IndexOf("V");

            Dataset.UpdateExtrema();
            Dataset.GeographicProjection = BarnesA.CoordinateSystem;

            Dataset.OriginCoordinates = BarnesA.ProjectedOrigin;
            // The geometry and texture steps run after the projection, origin, products and
            // extrema are set.
            Dataset.GenerateSparseGeometry(1000);
            Dataset.GenerateTextures();
            Dataset.GenerateDescriptionLabel();
            Dataset.UpdateProductLabels();
            // The name is the start time as yyyyMMdd_HHmmss, then "_0.0_", then the combined radar
            // name.
            Dataset.Name = Dataset.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_0.0_" + Dataset.RadarInfo.Name;
            CurrentOperation--;
            return Dataset;
        }

        public static DataGridLayer FromGURUGridFile(DataSeries ds, DataFile df, GURUGridFile ggf, int Layer, ref int CurrentOperation, SharedMesh<MeshDatasetGeometry> sharedMesh = null)
        {
            // Rebuilds a layer from one vertical layer of a stored grid file, optionally reusing
            // another layer's mesh.
            CurrentOperation = 1;
            DualDopplerGridLayer Data = new DualDopplerGridLayer();
            Data.Type = DatasetLayerType.GeoGrid;
            Data.GridType = GridType.ConformalDualDopplerGrid;
            Data.Generated = true;
            Data.FileInfo = df;

            // A grid file carries no single radar, so beam and antenna fields are negative
            // infinity. Latitude is fixed at 0, so only the longitude and altitude checks below
            // can change anything.
            Data.RadarInfo = new Radar(double.NegativeInfinity);
            Data.RadarInfo.AltitudeMSL = ggf.Origin[2];
            Data.RadarInfo.AntennaHeightAGL = 0.0;
            Data.RadarInfo.AntennaHeading = double.NegativeInfinity;
            Data.RadarInfo.AntennaSpeed = double.NegativeInfinity;
            Data.RadarInfo.BeamWidth = double.NegativeInfinity;
            Data.RadarInfo.Frequency = double.NegativeInfinity;
            Data.RadarInfo.Latitude = 0.0;
            Data.RadarInfo.Longitude = ggf.LongitudeOrigin;
            Data.RadarInfo.Name = df.SensorName;

            Data.AltitudeMSL = ggf.LayerAltitudesMSL[Layer];
            if (Data.RadarInfo.Latitude > 90) { Data.RadarInfo.Latitude -= Data.RadarInfo.Latitude - 90; }
            if (Data.RadarInfo.Latitude < -90) { Data.RadarInfo.Latitude -= Data.RadarInfo.Latitude - -90; }
            if (Data.RadarInfo.Longitude > 180) { Data.RadarInfo.Longitude -= 360; }
            if (Data.RadarInfo.Longitude < -180) { Data.RadarInfo.Longitude += 360; }
            if (Data.RadarInfo.AltitudeMSL < -1000) { Data.RadarInfo.AltitudeMSL = 0; }
            Data.StartTime = ggf.StartTime;
            Data.EndTime = ggf.EndTime;
            // Stored names and synthesis settings override the defaults only when the metadata
            // keys exist; storm motion defaults to 0 and ground level to NaN.
            if (ggf.Metadata.TryGetValue("velocity_a", out string velA))
            {
                Data.VelocityProductA = velA;
            }
            if (ggf.Metadata.TryGetValue("velocity_b", out string velB))
            {
                Data.VelocityProductB = velB;
            }
            Data.GroundAltitudeMSL = ggf.GetMetadataDouble("ground_msl", double.NaN);
            Data.SynthesisParameters.MinBeamCrossingDeg = ggf.GetMetadataDouble("min_beam_crossing_deg", Data.SynthesisParameters.MinBeamCrossingDeg);
            Data.SynthesisParameters.MaxElevationDeg = ggf.GetMetadataDouble("max_elevation_deg", Data.SynthesisParameters.MaxElevationDeg);
            Data.SynthesisParameters.StormU = ggf.GetMetadataDouble("storm_u", 0);
            Data.SynthesisParameters.StormV = ggf.GetMetadataDouble("storm_v", 0);

            Data.X_CellSize = ggf.CellSize[0];
            Data.Y_CellSize = ggf.CellSize[1];
            Data.Z_CellSize = ggf.CellSize[2];
            Data.X_Dimension = ggf.Dimensions[0];
            Data.Y_Dimension = ggf.Dimensions[1];
            Data.Z_Dimension = 1;
            Data.Data = new List<float[,]>();
            Data.Products = ggf.LayerProducts[Layer].ToList<string>();
            Data.Units = new Dictionary<string, string>();
            // Units and data are taken in the file's product order, one entry per product. The
            // arrays are added by reference, so this layer shares them with ggf.
            for (int i = 0; i < Data.Products.Count; i++)
            {
                Data.Units.Add(Data.Products[i], ggf.LayerUnits[Layer][i]);
                Data.Data.Add(ggf.Data[Layer][i]);
            }

            Data.UpdateExtrema();

            // The projection is a WGS84 transverse Mercator centred on the file's origin
            // longitude.
            Data.GeographicProjection = new TransverseMercator(ggf.LongitudeOrigin, Ellipsoid.WGS84.SemiMajorAxis, Ellipsoid.WGS84.SemiMinorAxis);

            Data.OriginCoordinates = ggf.Origin;
            // With a shared mesh the layer reuses that geometry instead of building its own.
            if (sharedMesh == null)
            {
                Data.GenerateSparseGeometry(1000);
            }
            else
            {
                Data.UseSharedGeometry(sharedMesh);
            }
            Data.GenerateTextures();
            Data.GenerateDescriptionLabel();
            Data.UpdateProductLabels();
            Data.UProd = Data.Products.IndexOf("U");
            Data.VProd = Data.Products.IndexOf("V");

            Data.Name = Data.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_0.0_" + Data.RadarInfo.Name;
            CurrentOperation--;
            return Data;
        }

        /// <summary>
        /// Releases the wind-point mesh before base disposal and nulls it, so a second Dispose call
        /// skips it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (WindPoints != null)
            {
                WindPoints.Release();
                WindPoints = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Appends one product per name, all sharing one unit, with every cell set to negative
        /// infinity; names must not already be in Units or Add throws.
        /// </summary>
        static void AddOutputProducts(DualDopplerGridLayer s, string[] Names, string Unit)
        {
            foreach (string Name in Names)
            {
                float[,] Data = new float[s.X_Dimension, s.Y_Dimension];
                for (int x = 0; x < s.X_Dimension; x++)
                {
                    for (int y = 0; y < s.Y_Dimension; y++)
                    {
                        Data[x, y] = float.NegativeInfinity;
                    }
                }
                s.Products.Add(Name);
                s.Data.Add(Data);
                s.Units.Add(Name, Unit);
            }
        }

        /// <summary>
        /// Layers must be ordered bottom to top and share the first layer's grid size and cell
        /// size, since those define the volume. Returns the solver's log messages.
        /// </summary>
        public static List<string> Synthesize(List<DualDopplerGridLayer> Layers, DualDopplerParameters Parameters)
        {
            if (Layers == null || Layers.Count == 0)
                throw new InvalidOperationException("The dataset has no levels.");
            DualDopplerGridLayer First = Layers[0];
            int Levels = Layers.Count;
            // Dz is the gap between the first two layers, e.g. 500 and 750 m give 250. A single
            // layer falls back to its own Z_CellSize. Density is looked up per level, and ground
            // density from the lowest layer when ground altitude is unknown.
            DualDopplerWinds.Input In = new DualDopplerWinds.Input
            {
                Nx = First.X_Dimension, Ny = First.Y_Dimension, Nz = Levels,
                Dx = First.X_CellSize, Dy = First.Y_CellSize,
                Dz = Levels > 1 ? Layers[1].AltitudeMSL - Layers[0].AltitudeMSL : First.Z_CellSize,
                LevelMSL = Layers.Select(L => L.AltitudeMSL).ToArray(),
                GroundMSL = First.GroundAltitudeMSL,
                Rho = Layers.Select(L => StandardAtmosphere.GetDensity(L.AltitudeMSL)).ToArray(),
                RhoGround = double.IsNaN(First.GroundAltitudeMSL) ? StandardAtmosphere.GetDensity(Layers[0].AltitudeMSL)
                    : StandardAtmosphere.GetDensity(First.GroundAltitudeMSL),
                Vr1 = Read(Layers, First.VelocityProductA), Az1 = Read(Layers, "A_AZIMUTH"), El1 = Read(Layers, "A_ELEVATION"),
                Vr2 = Read(Layers, First.VelocityProductB), Az2 = Read(Layers, "B_AZIMUTH"), El2 = Read(Layers, "B_ELEVATION")
            };
            // Output arrays are indexed by level in the same order as Layers.
            DualDopplerWinds.Output Out = DualDopplerWinds.Run(In, Parameters);
            // Each result replaces the matching product array in every layer that has it; layers
            // lacking a product are skipped.
            Write(Layers, "U", Out.U); Write(Layers, "V", Out.V); Write(Layers, "W", Out.W); Write(Layers, "H_SPD", Out.HSpd);
            Write(Layers, "DIV", Out.Div); Write(Layers, "X_VORT", Out.XVort); Write(Layers, "Y_VORT", Out.YVort);
            Write(Layers, "Z_VORT", Out.ZVort); Write(Layers, "H_VORT", Out.HVort); Write(Layers, "T_VORT", Out.TVort);
            Write(Layers, "SW_VORT", Out.SwVort); Write(Layers, "SW_RATIO", Out.SwRatio);
            // Every layer gets its own copy of the parameters, cleared wind reference, fresh U/V
            // indexes and rebuilt extrema and textures, so displays reflect the new values.
            foreach (DualDopplerGridLayer L in Layers)
            {
                L.SynthesisParameters = Parameters.Clone();
                L.WindReference[0] = L.WindReference[1] = double.NaN;
                L.UProd = L.GetProductCode("U"); L.VProd = L.GetProductCode("V");
                L.UpdateExtrema(); L.RegenerateProductTextures();
            }
            // Each message is logged with the radar name prefix, then the list is returned
            // unchanged.
            foreach (string Message in Out.Log)
                Logger.Log("DualDoppler", First.RadarInfo.Name + ": " + Message);
            return Out.Log;
        }

        /// <summary>
        /// Gathers one product from every level into a level-indexed array holding each layer's own
        /// arrays, not copies. It throws naming the level's altitude if any layer lacks the
        /// product.
        /// </summary>
        static float[][,] Read(List<DualDopplerGridLayer> Layers, string Product)
        {
            float[][,] Scratch = new float[Layers.Count][,];
            for (int i = 0; i < Layers.Count; i++)
            {
                int Code = Layers[i].GetProductCode(Product);
                if (Code == -1)
                    throw new InvalidOperationException("Product \"" + Product + "\" is missing at " + Layers[i].AltitudeMSL.ToString("F0") + " m MSL.");
                Scratch[i] = Layers[i].Data[Code];
            }
            return Scratch;
        }

        /// <summary>
        /// Stores each level's result array in place of the layer's existing array for that
        /// product, by reference.
        /// </summary>
        static void Write(List<DualDopplerGridLayer> Layers, string Product, float[][,] Scratch)
        {
            for (int i = 0; i < Layers.Count; i++)
            {
                int Code = Layers[i].GetProductCode(Product);
                if (Code != -1) Layers[i].Data[Code] = Scratch[i];
            }
        }
    }
}
