/*
 * Builds a synthetic hexagonal-grid radar layer, draws it and writes grids out to files. FromDummy
 * fills a 50 by 50 grid of noisy values and sets a Transverse Mercator projection with its origin.
 * Only then can it build the hexagon mesh, the per-product float textures and the labels, because
 * the mesh needs the projection and origin, and the textures need Data. Render binds that mesh and
 * those textures to the shader effect, using the sentinel values the texture builders write. The
 * export methods write the first product as a float raster with header and projection files, or
 * write a list of square-grid layers to a binary .ggf file.
 */
using Gavaghan.Geodesy;
using GURU.Core.IO;
using GURU2.CUDA.Tasks;
using GURU2.Data.DataSources;
using GURU2.Rendering;
using GURU2.Utilities;
using SlimDX;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using static GURU2.Rendering.ColorPaletteManager;

namespace GURU2.Data
{
    /// <summary>
    /// Cell values live in Data, one 2D array per entry of Products, and are drawn as a hexagon
    /// honeycomb rather than as square cells.
    /// </summary>
    public class ProjectedHexagonalGrid : DataGridLayer
    {
        /// <summary>
        /// Used forward to place the grid origin, inverse to turn every mesh vertex into geographic
        /// coordinates, and by TestExportGridFloat for the .prj text.
        /// </summary>
        public GIS.Projections.Projection GeographicProjection;

        public double[] OriginCoordinates; //In geographic projection coordinate system, not lat/lon

        /// <summary>
        /// Mesh built by BuildHexGeometry, with its two adjacency textures; Render binds it and
        /// Dispose releases it.
        /// </summary>
        public MeshDatasetGeometry vbo;
        /// <summary>
        /// Set to true by FromDummy; WriteGridFile checks the same flag on the first layer it is
        /// given and returns early when it is false.
        /// </summary>
        public bool Generated;

        /// <summary>
        /// One texture per product, in the same order as Products, so a product code from
        /// GetProductCode indexes straight into this list.
        /// </summary>
        public List<TextureObject2D> TextureData = new List<TextureObject2D>();

        /// <summary>
        /// Only touched by Dispose here, which releases each entry when the list is non-null.
        /// </summary>
        private List<TextureObject2D> RGBTextures;

        public override string GetDescription()
        {
            // Uses the start time, radar name and altitude in km with one decimal; the dummy
            // altitude of 1600 m gives "1.6km MSL GRID".
            return GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss") + " " + RadarInfo.Name +" "+ (AltitudeMSL / 1000.0).ToString("0.0") + "km MSL GRID";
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

        /// <summary>
        /// Beam geometry helpers start at the radar position, with antenna height above ground
        /// added to station altitude as the beam start height.
        /// </summary>
        public GlobalCoordinates PositionOfTarget(double Azimuth, double Elevation, double Range)
        {
            return GURU2.GIS.BeamGeometry.GetFinalPosition(new GlobalCoordinates(RadarInfo.Latitude, RadarInfo.Longitude), RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL, Azimuth, Elevation, Range);
        }

        public GURU2.GIS.BeamGeometry GeometryToTarget(double Azimuth, double Elevation, double Range)
        {
            return GURU2.GIS.BeamGeometry.ToTarget(new GlobalCoordinates(RadarInfo.Latitude, RadarInfo.Longitude), RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL, Azimuth, Elevation, Range);
        }

        public GURU2.GIS.BeamGeometry GeometryFromTarget(double Latitude, double Longitude)
        {
            return GURU2.GIS.BeamGeometry.FromSweepTarget(new GlobalCoordinates(RadarInfo.Latitude, RadarInfo.Longitude), new Gavaghan.Geodesy.GlobalCoordinates(Latitude, Longitude), RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL, 0);
        }

        public int[] CellFromCoordinates(double Latitude, double Longitude)
        {
            return new int[2];
        }

        /// <summary>
        /// CurrentOperation is a progress counter that the caller passes by reference: it is 1
        /// while the grid is built and back to 0 when this returns.
        /// </summary>
        public static DataGridLayer FromDummy(DataSeries ds, ref int CurrentOperation)
        {
            CurrentOperation = 1;

            ProjectedHexagonalGrid gridLayer = new ProjectedHexagonalGrid();
            gridLayer.Type = DatasetLayerType.GeoGrid;
            gridLayer.GridType = GridType.ConformalGrid;
            gridLayer.Generated = true;

            gridLayer.FileInfo = null;

            // The position, altitudes and name get finite values; the other radar fields are set
            // to negative infinity.
            gridLayer.RadarInfo = new Radar(double.NegativeInfinity);
            gridLayer.RadarInfo.AltitudeMSL = 1600;
            gridLayer.RadarInfo.AntennaHeightAGL = 0;
            gridLayer.RadarInfo.AntennaHeading = double.NegativeInfinity;
            gridLayer.RadarInfo.AntennaSpeed = double.NegativeInfinity;
            gridLayer.RadarInfo.BeamWidth = double.NegativeInfinity;
            gridLayer.RadarInfo.Frequency = double.NegativeInfinity;
            gridLayer.RadarInfo.Latitude = 40;
            gridLayer.RadarInfo.Longitude = -105;
            gridLayer.RadarInfo.Name = "HEX";
            // The layer altitude mirrors the radar altitude, which is what GetDescription and the
            // projection axes use.
            gridLayer.AltitudeMSL = gridLayer.RadarInfo.AltitudeMSL;

            // Correct grid latitudes and longitudes to valid values
            if (gridLayer.RadarInfo.Latitude > 90) gridLayer.RadarInfo.Latitude -= gridLayer.RadarInfo.Latitude - 90;
            if (gridLayer.RadarInfo.Latitude < -90) gridLayer.RadarInfo.Latitude -= gridLayer.RadarInfo.Latitude - -90;
            if (gridLayer.RadarInfo.Longitude > 180) gridLayer.RadarInfo.Longitude -= 360;
            if (gridLayer.RadarInfo.Longitude < -180) gridLayer.RadarInfo.Longitude += 360;
            if (gridLayer.RadarInfo.AltitudeMSL < -1000) gridLayer.RadarInfo.AltitudeMSL = 0; //Fix bad altitudes

            // Start and end times are equal, so the layer covers a single instant.
            gridLayer.StartTime = new DateTime(2025, 9, 13);
            gridLayer.EndTime = gridLayer.StartTime;

            // X_CellSize is read in BuildHexGeometry as twice the hexagon corner radius. With 100,
            // the corners lie 50 from each center, centers in a row are about 86.6 apart and rows
            // are 75 apart.
            gridLayer.X_CellSize = 100;
            gridLayer.Y_CellSize = gridLayer.X_CellSize;
            gridLayer.Z_CellSize = 1;
            gridLayer.X_Dimension = 50;
            gridLayer.Y_Dimension = 50;
            gridLayer.Z_Dimension = 1;


            // Each product gets its own float[Y_Dimension, X_Dimension] array; the loop below
            // fills only the first.
            gridLayer.Data = new List<float[,]>();

            Random gen = new Random();

            gridLayer.Products = new List<string>(new string[] { "PRODUCT" });
            gridLayer.Units = new Dictionary<string, string>();

            for (int j = 0; j < gridLayer.Products.Count; j++)
            {
                gridLayer.Units.Add(gridLayer.Products[j], "NONE");
                gridLayer.Data.Add(new float[gridLayer.Y_Dimension, gridLayer.X_Dimension]);

                // Each value is x*y plus uniform noise in [-250, 250); at x=10, y=20 that gives
                // 200 give or take up to 250, so values rise toward the far corner.
                for (int x = 0; x < gridLayer.X_Dimension; x++)
                    for (int y = 0; y < gridLayer.X_Dimension; y++)
                        gridLayer.Data[0][x, y] = (x * y) + (float)((gen.NextDouble() - 0.5) * 500);
            }


            Dictionary<string, float> MinRange = new Dictionary<string, float>();
            Dictionary<string, float> MaxRange = new Dictionary<string, float>();

            foreach (string prod in gridLayer.Products)
            {
                MinRange.Add(prod, float.PositiveInfinity);
                MaxRange.Add(prod, float.NegativeInfinity);
            }


            // Called after Data is filled, so the extrema reflect the generated values.
            gridLayer.UpdateExtrema();

            // Setup projection from formation data, needed for interfaces between levels
            gridLayer.GeographicProjection = new GIS.Projections.TransverseMercator(-105, Ellipsoid.WGS84.SemiMajorAxis + gridLayer.RadarInfo.AltitudeMSL, Ellipsoid.WGS84.SemiMinorAxis + gridLayer.RadarInfo.AltitudeMSL);
            // Projected coordinates of the point (-105, 40), the radar position. The mesh and the
            // exports treat them as the grid's origin.
            double[] Origin = gridLayer.GeographicProjection.Forward(-105, 40);
            gridLayer.OriginCoordinates = new double[] { Origin[0], Origin[1] }; //Origin should be the same

            // The geometry must follow the projection and origin, because BuildHexGeometry reads
            // both for every vertex; textures follow Data.
            gridLayer.GenerateHexGeometry();

            gridLayer.GenerateTextures();

            gridLayer.GenerateDescriptionLabel();
            gridLayer.UpdateProductLabels();

            // Gives a name of the form timestamp, "_0.0_", then the radar name.
            gridLayer.Name = (gridLayer.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_0.0_" + gridLayer.RadarInfo.Name);

            // Returns the progress counter to 0, matching the 1 set on entry.
            CurrentOperation--;

            return gridLayer;
        }

        /// Generate the grid geometry using a flat hexagonal honeycomb grid.
        protected void GenerateHexGeometry()
        {
            // The mesh comes first, because the adjacency textures are attached to it.
            vbo = BuildHexGeometry();

            //Generate 1D adjacency textures
            //This allows access to prev/next neighboring bins for dynamic tesselation
            byte[] next = new byte[X_Dimension].Select(x => (byte)(x + 1)).ToArray();
            // Each entry comes from a zero byte plus one, so every entry is 1. The last entry of
            // next is then set to 0, and further down the first entry of prev, so the two ends of
            // an X_Dimension-long row hold 0.
            next[next.Length - 1] = 0;
            byte[] prev = new byte[X_Dimension].Select(x => (byte)(x + 1)).ToArray();
            prev[0] = 0;

            // Stored on the mesh so Render can bind them as the next and previous adjacency
            // resources.
            vbo.NextBeamAdjacency = TextureObject1D.FromArray(next);
            vbo.PrevBeamAdjacency = TextureObject1D.FromArray(prev);
        }

        /// <summary>
        /// Appends to TextureData without clearing it, so repeated calls would add duplicate
        /// textures; RegenerateProductTextures is the path that first disposes the old ones.
        /// </summary>
        protected void GenerateTextures()
        {
            int texels = X_Dimension * Y_Dimension;

            for (int i = 0; i < Products.Count; i++)
            {
                float[] texturedata = new float[texels];

                float[,] hugeCube = Data[i];

                for (int a = 0; a < X_Dimension; a++)
                {
                    for (int r = 0; r < Y_Dimension; r++)
                    {
                        // Sentinels replace values a shader cannot compare reliably. Negative
                        // infinity becomes -2E38 and NaN becomes -3E38, the same constants Render
                        // sets as the no-data and RF values.
                        float val = hugeCube[a, r];
                        if (float.IsNegativeInfinity(val))
                            val = -2E38f;
                        if (float.IsNaN(val))
                            val = -3E38f;

                        // Flattens with the first index as the major axis: element [a, r] lands at
                        // a*Y_Dimension + r, so [1, 0] on a 50 by 50 grid is texel 50.
                        texturedata[(a * Y_Dimension) + r] = val;
                    }
                }

                TextureData.Add(TextureObject2D.FromSweepData(texturedata, X_Dimension, Y_Dimension));
            }
        }

        /// <summary>
        /// Builds a pointy-top hexagon per cell as a fan of six triangles around a center vertex.
        /// Corners that two cells share are written once and reused by address, so the vertex
        /// stream holds centers first, then corners in the order they are first needed. The index
        /// stream holds 18 indices per cell.
        /// </summary>
        protected MeshDatasetGeometry BuildHexGeometry()
        {
            //Addressing scheme
            int[,][] Addresses = new int[Y_Dimension, X_Dimension][];
            // Keeps each cell center in projected units so the second pass can offset corners from
            // it without inverting the projection again.
            double[,][] NewCoords1D = new double[Y_Dimension, X_Dimension][];

            // Each cell adds its center and its two right-hand corners. The grid edges add two
            // corners per column along the top row and two per row along the left and right sides,
            // so 50 by 50 needs 7500 + 100 + 100 = 7700. Traced through the sharing rules below,
            // the actual count comes out equal to this.
            int NumVerts = (X_Dimension * Y_Dimension * 3) + (X_Dimension * 2) + (Y_Dimension * 2);
            // Six triangles of three indices each per cell: 50 by 50 gives 45000 indices.
            int NumElements = (18 * X_Dimension * Y_Dimension);
            int BytesPerElement = sizeof(int);
            int CurrentAddress = 0;
            // The number of triangles, 15000 for 50 by 50, passed on so Render can draw
            // PrimitiveCount * 3 indices.
            int RenderedVerts = NumElements / 3;
            // Each vertex is 16 bytes: two ints for the scaled geographic coordinates, then two
            // floats for the texture coordinate.
            int VertexSize = sizeof(int) + sizeof(int) + sizeof(float) + sizeof(float);

            // Inverse-projected coordinates are multiplied by these fixed scales and truncated to
            // int before being written as the first two vertex fields.
            const double LatScale = 11930464.711111112;
            const double LonScale = 23860929.422222223;

            double WidthMeters = X_CellSize / 2.0;// Does not represent diameter of hexagon, rather distance for 1D Index to 1D Index
            // For a cell size of 100: WidthMeters is 50 (the corner radius), HeightMeters is 75
            // (the row spacing, 1.5 radii), and InnerRadius is about 43.3 (center to edge
            // midpoint, half the spacing within a row).
            double HeightMeters = WidthMeters * 3.0 / 2.0;
            double InnerRadius = (Math.Sqrt(3) * WidthMeters / 2);

            Program.Print(Color.DeepSkyBlue, "HEX", "Verts Expected: " + NumVerts.ToString());

            // Capacity is twice the expected vertex bytes: 7700 * 16 * 2 = 246400 for the dummy
            // grid.
            DataStream VertStream = new DataStream(NumVerts * VertexSize * 2, false, true);
            DataStream ElementStream = new DataStream(NumElements * BytesPerElement, false, true); //Used for indexing directly, not data

            for (int i = 0; i < Y_Dimension; i++)
                for (int j = 0; j < X_Dimension; j++)
                {
                    // Slot 0 is the cell center and slots 1 to 6 are corners at 90, 30, -30, -90,
                    // -150 and -210 degrees; -1 marks a corner whose vertex has not been assigned
                    // yet.
                    Addresses[i, j] = new int[]{
                        CurrentAddress, //Center
                        -1,
                        -1,
                        -1,
                        -1,
                        -1,
                        -1
                    };

                    // The first projected coordinate steps 2*InnerRadius per column. Odd rows
                    // shift one InnerRadius further to interleave with even rows. Cell (0,0) sits
                    // at origin + 43.3 for cell size 100.
                    double newLat = (OriginCoordinates[0] + (j * InnerRadius * 2)) + (i % 2 * InnerRadius) + InnerRadius;
                    // Row 0 is the top row: the second coordinate starts Y_Dimension row heights
                    // plus half a row above the origin and drops one row height per row. For 50
                    // rows of 75 that is origin + 3787.5.
                    double newLon = OriginCoordinates[1] + (HeightMeters * Y_Dimension) - (i * HeightMeters) + (HeightMeters / 2);

                    NewCoords1D[i, j] = new double[]{
                        newLat,
                        newLon
                    };

                    // Turns the projected center back into geographic coordinates; the corner
                    // blocks below do the same for each new corner.
                    double[] final = GeographicProjection.Inverse(newLat, newLon);

                    VertStream.Write((int)(final[0] * LatScale)); //Lat
                    VertStream.Write((int)(final[1] * LonScale)); //Lon

                    // Centers sample the middle of their texel, with v flipped so row 0 maps near
                    // v = 1. For cell (0,0) on 50 by 50 the texture coordinate is (0.01, 0.99).
                    VertStream.Write((float)((j + 0.5) / X_Dimension));
                    VertStream.Write((float)(1.0 - ((i + 0.5) / Y_Dimension)));

                    // Centers are written in row-major order, so the center of cell (i, j) is
                    // vertex i*X_Dimension + j; corners start after all centers.
                    Addresses[i, j][0] = CurrentAddress;
                    CurrentAddress++;
                }


            // The second pass walks cells in the same order, so the cell above and the cell to the
            // left have always filled their corners before they are borrowed.
            for (int i = 0; i < Y_Dimension; i++)
            {
                for (int j = 0; j < X_Dimension; j++)
                {
                    double[] VertLatLon = NewCoords1D[i, j];
                    // convey is 1 on odd rows; with their half-cell shift, the upper-right
                    // neighbor of (i, j) is (i-1, j+convey).
                    int convey = i % 2;

                    // Triangle (center, 90, 30). Its corners can only come from the row above, or
                    // be created new.
                    int[] Vertices0 = new int[] { Addresses[i, j][0], Addresses[i, j][1], Addresses[i, j][2] };

                    if (i > 0)
                    {
                        // The upper-right neighbor exists for every even-row cell, and for odd-row
                        // cells except the last column.
                        if (j < X_Dimension - 1 || convey == 0)
                        {
                            // Our top corner is the upper-right neighbor's -150 degree corner. For
                            // cell size 100, the neighbor sits at (+43.3, +75), and that corner
                            // lands at (0, +50) from our center, the same point.
                            if (Vertices0[1] == -1 && Addresses[i - 1, j + convey][5] > -1)
                            {
                                Vertices0[1] = Addresses[i - 1, j + convey][5];
                                Addresses[i, j][1] = Addresses[i - 1, j + convey][5];
                            }

                            // Likewise our 30 degree corner at (+43.3, +25) is that neighbor's -90
                            // degree corner.
                            if (Vertices0[2] == -1 && Addresses[i - 1, j + convey][4] > -1)
                            {
                                Vertices0[2] = Addresses[i - 1, j + convey][4];
                                Addresses[i, j][2] = Addresses[i - 1, j + convey][4];
                            }
                        } else if (convey == 1) { //End of list

                            // Odd rows' last cell has no upper-right neighbor, so the top corner
                            // is taken from the upper-left cell (i-1, j), whose -30 degree corner
                            // is the same point.
                            if (Vertices0[1] == -1 && Addresses[i - 1, j][3] > -1)
                            {
                                Vertices0[1] = Addresses[i - 1, j][3];
                                Addresses[i, j][1] = Addresses[i - 1, j][3];
                            }
                        }
                    }

                    // Only reached for the top row, or for cells whose neighbor had no such
                    // vertex. The corner is placed one WidthMeters straight up from the center.
                    if (Vertices0[1] == -1)
                    {
                        double[] NewCoords = new double[] {
                            VertLatLon[0] + (Math.Cos(AngleMath.Radians(90)) * WidthMeters),
                            VertLatLon[1] + (Math.Sin(AngleMath.Radians(90)) * WidthMeters)
                        };

                        double[] final = GeographicProjection.Inverse(NewCoords[0], NewCoords[1]);

                        VertStream.Write((int)(final[0] * LatScale)); //Lat
                        VertStream.Write((int)(final[1] * LonScale)); //Lon

                        // Corner vertices get texture coordinate (-1, -1), so only centers carry a
                        // real texel position.
                        VertStream.Write((float)(-1.0)); //UV
                            VertStream.Write((float)(-1.0));

                        Addresses[i, j][1] = CurrentAddress;
                        Vertices0[1] = Addresses[i, j][1];
                        CurrentAddress++;
                    }

                    // New 30 degree corner, needed along the top row and on the last cell of odd
                    // rows.
                    if (Vertices0[2] == -1)
                    {
                        double[] NewCoords = new double[] {
                            VertLatLon[0] + (Math.Cos(AngleMath.Radians(30)) * WidthMeters),
                            VertLatLon[1] + (Math.Sin(AngleMath.Radians(30)) * WidthMeters)
                        };

                        double[] final = GeographicProjection.Inverse(NewCoords[0], NewCoords[1]);

                        VertStream.Write((int)(final[0] * LatScale)); //Lat
                        VertStream.Write((int)(final[1] * LonScale)); //Lon

                        VertStream.Write((float)(-1.0)); //UV
                            VertStream.Write((float)(-1.0));

                        Addresses[i, j][2] = CurrentAddress;
                        Vertices0[2] = Addresses[i, j][2];
                        CurrentAddress++;
                    }

                    ElementStream.Write(Vertices0[0]);
                    ElementStream.Write(Vertices0[1]);
                    ElementStream.Write(Vertices0[2]);

                    int[] Vertices1 = new int[] { Addresses[i, j][0], Addresses[i, j][2], Addresses[i, j][3] };

                    // The -30 degree corner is never borrowed, since cells to the right and below
                    // are not built yet, so every cell creates it.
                    if (Vertices1[2] == -1)
                    {
                        double[] NewCoords = new double[] {
                            VertLatLon[0] + (Math.Cos(AngleMath.Radians(-30)) * WidthMeters),
                            VertLatLon[1] + (Math.Sin(AngleMath.Radians(-30)) * WidthMeters)
                        };

                        double[] final = GeographicProjection.Inverse(NewCoords[0], NewCoords[1]);

                        VertStream.Write((int)(final[0] * LatScale)); //Lat
                        VertStream.Write((int)(final[1] * LonScale)); //Lon

                        VertStream.Write((float)(-1.0)); //UV
                            VertStream.Write((float)(-1.0));

                        Addresses[i, j][3] = CurrentAddress;
                        Vertices1[2] = Addresses[i, j][3];
                        CurrentAddress++;
                    }

                    ElementStream.Write(Vertices1[0]);
                    ElementStream.Write(Vertices1[1]);
                    ElementStream.Write(Vertices1[2]);

                    int[] Vertices2 = new int[] { Addresses[i, j][0], Addresses[i, j][3], Addresses[i, j][4] };

                    // The -90 degree bottom corner is likewise always new, which with the center
                    // and the -30 corner makes the three vertices per cell in NumVerts.
                    if (Vertices2[2] == -1)
                    {
                        double[] NewCoords = new double[] {
                            VertLatLon[0] + (Math.Cos(AngleMath.Radians(-90)) * WidthMeters),
                            VertLatLon[1] + (Math.Sin(AngleMath.Radians(-90)) * WidthMeters)
                        };

                        double[] final = GeographicProjection.Inverse(NewCoords[0], NewCoords[1]);

                        VertStream.Write((int)(final[0] * LatScale)); //Lat
                        VertStream.Write((int)(final[1] * LonScale)); //Lon

                        VertStream.Write((float)(-1.0)); //UV
                            VertStream.Write((float)(-1.0));

                        Addresses[i, j][4] = CurrentAddress;
                        Vertices2[2] = Addresses[i, j][4];
                        CurrentAddress++;
                    }

                    ElementStream.Write(Vertices2[0]);
                    ElementStream.Write(Vertices2[1]);
                    ElementStream.Write(Vertices2[2]);

                    int[] Vertices3 = new int[] { Addresses[i, j][0], Addresses[i, j][4], Addresses[i, j][5] };

                    // The -150 degree corner equals the left neighbor's -30 degree corner: (-43.3,
                    // -25) from our center in both cases.
                    if (j > 0 && Vertices3[2] == -1)
                    {
                        if (Addresses[i, j - 1][3] > -1)
                        {
                            Vertices3[2] = Addresses[i, j - 1][3];
                            Addresses[i, j][5] = Addresses[i, j - 1][3];
                        }
                    }

                    // Only the first column reaches this, since every other cell borrows from its
                    // left neighbor.
                    if (Vertices3[2] == -1)
                    {
                        double[] NewCoords = new double[] {
                            VertLatLon[0] + (Math.Cos(AngleMath.Radians(-150)) * WidthMeters),
                            VertLatLon[1] + (Math.Sin(AngleMath.Radians(-150)) * WidthMeters)
                        };

                        double[] final = GeographicProjection.Inverse(NewCoords[0], NewCoords[1]);

                        VertStream.Write((int)(final[0] * LatScale)); //Lat
                        VertStream.Write((int)(final[1] * LonScale)); //Lon

                        VertStream.Write((float)(-1.0)); //UV
                            VertStream.Write((float)(-1.0));

                        Addresses[i, j][5] = CurrentAddress;
                        Vertices3[2] = Addresses[i, j][5];
                        CurrentAddress++;
                    }

                    ElementStream.Write(Vertices3[0]);
                    ElementStream.Write(Vertices3[1]);
                    ElementStream.Write(Vertices3[2]);

                    int[] Vertices4 = new int[] { Addresses[i, j][0], Addresses[i, j][5], Addresses[i, j][6] };

                    // The -210 degree (upper-left) corner is the left neighbor's 30 degree corner.
                    if (j > 0)
                    {
                        if (Vertices4[2] == -1 && Addresses[i, j-1][2] > -1)
                        {
                            Vertices4[2] = Addresses[i, j - 1][2];
                            Addresses[i, j][6] = Addresses[i, j - 1][2];
                        }
                    }
                    else if (i > 0 && convey == 1)
                    {
                        // In the first column, an odd row's upper-left corner is the -90 degree
                        // corner of cell (i-1, 0) above it.
                        if (Vertices4[2] == -1 && Addresses[i-1, j][4] > -1)
                        {
                            Vertices4[2] = Addresses[i-1, j][4];
                            Addresses[i, j][6] = Addresses[i-1, j][4];
                        }
                    }

                    // Left for new creation only for the first column of even rows, where no
                    // neighbor holds this point.
                    if (Vertices4[2] == -1)
                    {
                        double[] NewCoords = new double[] {
                            VertLatLon[0] + (Math.Cos(AngleMath.Radians(-210)) * WidthMeters),
                            VertLatLon[1] + (Math.Sin(AngleMath.Radians(-210)) * WidthMeters)
                        };

                        double[] final = GeographicProjection.Inverse(NewCoords[0], NewCoords[1]);

                        VertStream.Write((int)(final[0] * LatScale)); //Lat
                        VertStream.Write((int)(final[1] * LonScale)); //Lon

                        VertStream.Write((float)(-1.0)); //UV
                            VertStream.Write((float)(-1.0));

                        Addresses[i, j][6] = CurrentAddress;
                        Vertices4[2] = Addresses[i, j][6];
                        CurrentAddress++;
                    }

                    ElementStream.Write(Vertices4[0]);
                    ElementStream.Write(Vertices4[1]);
                    ElementStream.Write(Vertices4[2]);

                    // Closes the fan from the upper-left corner back to the top corner; both slots
                    // have been assigned by the blocks above.
                    int[] Vertices5 = new int[] { Addresses[i, j][0], Addresses[i, j][6], Addresses[i, j][1] };



                    //POST PROCESSING
                    if (convey == 0)
                    {
                        if (j > 0 && Vertices5[1] == -1 && Addresses[i, j - 1][2] > -1)
                        {
                            Vertices5[1] = Addresses[i, j - 1][2];
                            Addresses[i, j][6] = Addresses[i, j - 1][2];
                        }

                        if (i > 0 && Vertices5[2] == -1 && Addresses[i - 1, j][4] > -1)
                        {
                            Vertices5[2] = Addresses[i - 1, j][4];
                            Addresses[i, j][1] = Addresses[i - 1, j][4];
                        }
                    }
                    else
                    {
                        if (i > 0 && Vertices5[1] == -1 && Addresses[i - 1, j][4] > -1)
                        {
                            Vertices5[1] = Addresses[i - 1, j][4];
                            Addresses[i, j][6] = Addresses[i - 1, j][4];
                        }

                        if (i > 0 && Vertices5[2] == -1 && Addresses[i - 1, j][3] > -1)
                        {
                            Vertices5[2] = Addresses[i - 1, j][3];
                            Addresses[i, j][1] = Addresses[i - 1, j][3];
                        }
                    }

                    ElementStream.Write(Vertices5[0]);
                    ElementStream.Write(Vertices5[1]);
                    ElementStream.Write(Vertices5[2]);

                }
            }


            // Logged beside the expected count so a layout change that breaks corner sharing shows
            // up as a mismatch.
            Program.Print(Color.DeepSkyBlue, "HEX", "Verts Actual: " + CurrentAddress.ToString());

            // Counts slots still at -1 after both passes, for the log line below.
            int c = 0;
            for (int i = 0; i < Y_Dimension; i++)
                for (int j = 0; j < X_Dimension; j++)
                    for (int k = 0; k < Addresses[i, j].Length; k++)
                        c = Addresses[i, j][k] == -1 ? c + 1 : c;

            Program.Print(Color.DeepSkyBlue, "HEX", "Unaddressed: " + c.ToString());

            // Both streams are rewound so the mesh constructor reads them from the start.
            VertStream.Position = 0;
            ElementStream.Position = 0;

            return new MeshDatasetGeometry(VertexSize, NumVerts, RenderedVerts, VertStream, ElementStream);
        }

        /// <summary>
        /// Disposes and clears the old textures first, then rebuilds one per product with the same
        /// sentinel and flattening rules as GenerateTextures, so product codes still index
        /// TextureData.
        /// </summary>
        public void RegenerateProductTextures()
        {
            DataGridLayer dsg = this;

            //Dispose textures
            foreach (TextureObject2D t in TextureData)
                t.Dispose();

            TextureData.Clear();
            //Regenerate textures
            int texels = dsg.X_Dimension * dsg.Y_Dimension;

            for (int i = 0; i < (Products.Count); i++)
            {
                var texturedata = new float[texels];

                float[,] hugeCube = dsg.Data[i];

                for (int a = 0; a < dsg.X_Dimension; a++)
                {
                    for (int r = 0; r < dsg.Y_Dimension; r++)
                    {
                        var val = hugeCube[a, r];
                        if (float.IsNegativeInfinity(val))
                            val = -2E38f;
                        if (float.IsNaN(val))
                            val = -3E38f;

                        texturedata[(a * dsg.Y_Dimension) + r] = val;
                    }
                }

                TextureData.Add(TextureObject2D.FromSweepData(texturedata, dsg.X_Dimension, dsg.Y_Dimension));
            }
        }

        public void TestExportGridFloat()
        {
            // The header has a single cellsize entry, so unequal X and Y sizes cannot be
            // described.
            if (X_CellSize != Y_CellSize)
                throw new Exception("Non-square cells not permitted!"); //Because ESRI wants you to waste disk space with redundant duplicate values.

            // Create the projection information file.
            string prj = GeographicProjection.GetPRJ();

            // Always writes DummyGrid.flt in the exports folder, with .hdr and .prj names derived
            // from it; existing files are overwritten.
            string file = ApplicationData.Folders["Exports"] + "DummyGrid.flt";
            string fileH = file.Replace(".flt", ".hdr");
            string fileP = file.Replace(".flt", ".prj");

            // Writes only the first product
            BinaryWriter ExportBinaryFile = new BinaryWriter(new FileStream(file, FileMode.Create));
            // Loop Ycells from most north cell first

            for (int y = Y_Dimension - 1; y >= 0; y--)
            {
                for (int x = 0; x < X_Dimension; x++)
                {
                    // Rows go from the highest y index down to 0, with x varying fastest inside
                    // each row.
                    float val = Data[0][x, y];
                    // Negative infinity becomes -9999, the value the header declares as NODATA;
                    // NaN and other values are written unchanged.
                    if (float.IsNegativeInfinity(val))
                        ExportBinaryFile.Write((float)-9999);
                    else
                        ExportBinaryFile.Write((float)val);
                }
            }

            ExportBinaryFile.Close();

            // Header is the .hdr file that is used to store the grid extents in meters, number of columns x,y,z,
            StreamWriter bw = new StreamWriter(fileH);
            // The lower-left corner is the projected grid origin, and cellsize is X_CellSize.
            bw.WriteLine("ncols         " + X_Dimension);
            bw.WriteLine("nrows         " + Y_Dimension);
            bw.WriteLine("xllcorner     " + OriginCoordinates[0]);
            bw.WriteLine("yllcorner     " + OriginCoordinates[1]);
            bw.WriteLine("cellsize      " + X_CellSize);
            bw.WriteLine("NODATA_value  " + -9999);
            bw.WriteLine("byteorder     LSBFIRST");
            bw.WriteLine("NODATA        " + -9999);
            bw.Close();

            // Proj is the projection .prj file.
            if (prj != null)
            {
                // The .prj file is written only when the projection returned text for it.
                StreamWriter bw2 = new StreamWriter(fileP);
                bw2.WriteLine(prj);
                bw2.Close();
            }
        }

        /// <summary>
        /// Returns without writing on an empty list, a first layer not marked Generated, or a
        /// projection other than Transverse Mercator. It also returns when altitude steps differ,
        /// comparing each step after the first with the step between layers 0 and 1 by exact
        /// equality: 1000, 1500, 2000 passes, while 1000, 1500, 2100 writes nothing.
        /// </summary>
        public static void WriteGridFile(List<ProjectedSquareGrid> Layers)
        {
            if (Layers.Count == 0)
                return;

            if (!Layers[0].Generated)
                return;

            GIS.Projections.TransverseMercator tm = Layers[0].GeographicProjection as GIS.Projections.TransverseMercator;

            if (tm == null)
            {
                Program.Print(Color.OrangeRed, "GridExport", "Only Transverse Mercator grids can be saved as .ggf (this grid uses " + (Layers[0].GeographicProjection == null ? "no projection" : Layers[0].GeographicProjection.GetType().Name) + ").");
                return;
            }

            //Verify equal spacing between layers
            for (int i = 1; i < Layers.Count - 1; i++)
                if (Layers[i + 1].AltitudeMSL - Layers[i].AltitudeMSL != Layers[1].AltitudeMSL - Layers[0].AltitudeMSL)
                    return;

            //Write each layer

            //For YYYYMMDD_HHMMSS data
            string SensorName = Layers[0].FileInfo.SensorName;
            // Spaces in the sensor name become underscores, because the name forms part of the
            // output file name.
            SensorName = SensorName.Replace(' ', '_');
            string Timestamp = Layers[0].GetStartTime().ToString("yyyyMMdd'_'HHmmss");

            string gFile = ApplicationData.Folders["Exports"];

            // The file is named sensor_timestamp.ggf in the exports folder and is overwritten if
            // it exists.
            gFile += SensorName + "_" + Timestamp + ".ggf";

            // Create new writer.
            BinaryWriter bw = new DualBinaryWriter(new FileStream(gFile, FileMode.Create));

            // Write header.
            bw.Write("GURUGridFile".ToCharArray());
            // The header is the characters "GURUGridFile", a short version of 1, then a short
            // grid-type code. Grid types other than the two listed write no code.
            bw.Write((short)1); //Version

            switch (Layers[0].GridType)
            {
                case GridType.ConformalGrid:
                    bw.Write((short)1); //ConformalGrid
                    break;

                case GridType.ConformalDualDopplerGrid:
                    bw.Write((short)2); //ConformalDualDopplerGrid
                    break;
            }

            //Write projection data
            int sLength = (int)(Math.Ceiling(SensorName.Length / 4.0) * 4); //4 step boundaries for memory alignment
            bw.Write(sLength);
            bw.Write(SensorName.PadRight(sLength, ' ').ToCharArray());

            // The central meridian, a 1 for the offset coordinate mode, the origin, the base
            // altitude, the cell sizes, the dimensions and the layer count are all taken from the
            // first layer.
            bw.Write(tm.LongitudeOrigin);
            bw.Write(1); //Griding coordinates are only stored with an offset, this means the top left corner of the grid in local coordinates is 0,0; x = greater to the east, y = greater north
            bw.Write(Layers[0].OriginCoordinates[0]);
            bw.Write(Layers[0].OriginCoordinates[1]);
            bw.Write(Layers[0].AltitudeMSL);
            bw.Write(Layers[0].X_CellSize);
            bw.Write(Layers[0].Y_CellSize);
            bw.Write(Layers[0].Z_CellSize);
            bw.Write(Layers[0].X_Dimension);
            bw.Write(Layers[0].Y_Dimension);
            bw.Write(Layers.Count); //Layers

            // Each layer writes its altitude, its product count, the padded product names, then
            // the padded unit strings in the same product order.
            for (int i = 0; i < Layers.Count; i++)
            {
                bw.Write(Layers[i].AltitudeMSL); //Write layer level

                bw.Write(Layers[i].Products.Count); //Write layers products and units
                for (int j = 0; j < Layers[i].Products.Count; j++)
                {
                    int fSize = (int)(Math.Ceiling(Layers[i].Products[j].Length / 4.0) * 4);
                    bw.Write(fSize);
                    bw.Write(Layers[i].Products[j].PadRight(fSize, ' ').ToCharArray());
                }

                for (int j = 0; j < Layers[i].Products.Count; j++)
                {
                    int fSize = (int)(Math.Ceiling(Layers[i].Units[Layers[i].Products[j]].Length / 4.0) * 4);
                    bw.Write(fSize);
                    bw.Write(Layers[i].Units[Layers[i].Products[j]].PadRight(fSize, ' ').ToCharArray());
                }

                // Values follow per product, with y outer and x inner, reading Data[h][x, y].
                for (int h = 0; h < Layers[i].Products.Count; h++) //Loop products
                {
                    //Loop in YXZ order
                    for (int y = 0; y < Layers[i].Y_Dimension; y++)
                        for (int x = 0; x < Layers[i].X_Dimension; x++)
                            bw.Write(Layers[i].Data[h][x, y]);
                }
            }

            bw.Close();

        }

        /// <summary>
        /// Binds the mesh buffers and shader constants, then draws every pass of the hexagon
        /// palette effect. When the product name has no code, nothing is drawn.
        /// </summary>
        public override void Render(string prod, string filter)
        {
            // Render the mesh
            Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.DAT_InputLayout_Textured;
            Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.TriangleList;
            Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new SlimDX.Direct3D11.VertexBufferBinding(vbo.VertexBuffer, vbo.VertexSize, 0));
            Renderer.device.ImmediateContext.InputAssembler.SetIndexBuffer(vbo.IndexBuffer, vbo.IndexBufferFormat, 0);

            // These match the sentinels that the texture builders substitute for NaN and negative
            // infinity.
            Renderer.DAT_RF.Set(-3E38f);
            Renderer.DAT_NoData.Set(-2E38f);

            // The filter texture is bound only when the filter name maps to a product; otherwise
            // the binding is left unchanged.
            int filterCode = GetProductCode(filter);
            if (filterCode != -1)
                Renderer.DAT_filterData.SetResource(TextureData[filterCode].TextureSRV);

            int prodCode = GetProductCode(prod);
            if (prodCode != -1)
            {
                //Set Unique Data
                ColorPaletteInstance info = ColorPaletteManager.Get(prod);
                Renderer.DAT_valueData.SetResource(TextureData[prodCode].TextureSRV);

                Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
                Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

                // render palette stuff
                Renderer.DAT_EnableRGB.Set(0);
                // Palette step count, palette texture, and the user and base scale/offset pairs
                // all come from the palette registered for this product name.
                Renderer.DAT_nSteps.Set(info.ColorPalette.Values.Count);
                Renderer.DAT_ColorSteps.SetResource(info.ColorPalette.PaletteTexture.TextureSRV);
                Renderer.DAT_UserScaler.Set((float)info.UserScaler);
                Renderer.DAT_UserOffset.Set((float)info.UserOffset);
                Renderer.DAT_Scaler.Set((float)info.Scaler);
                Renderer.DAT_Offset.Set((float)info.Offset);

                // dispatch
                for (int pass = 0; pass < Renderer.DAT_RenderGeographicalHexagonalMeshPalette.Description.PassCount; pass++)
                {
                    Renderer.DAT_RenderGeographicalHexagonalMeshPalette.GetPassByIndex(pass).Apply(Renderer.device.ImmediateContext);
                    // Draws PrimitiveCount triangles of three indices from the start of the index
                    // buffer, once per effect pass.
                    Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
                }
            }
        }

        /// <summary>
        /// Guarded by disposed so textures and geometry are released at most once. handle is
        /// disposed only on the explicit path, not from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Dispose of managed resources.
                    handle.Dispose();
                }

                // Dropping the array references lets the grid data be collected even if this
                // object stays reachable.
                for (int i = 0; i < Data.Count; i++) { Data[i] = null; }

                foreach (TextureObject2D t in TextureData)
                    t.Dispose();

                if (RGBTextures != null)
                    foreach (TextureObject2D t in RGBTextures)
                        t.Dispose();

                // The mesh is not disposed when the renderer's MRMSGeometry dictionary holds an
                // entry under SensorName; in that case the geometry is left in place.
                bool a = Renderer.MRMSGeometry.ContainsKey(SensorName);
                if (vbo != null && !a)
                    vbo.Dispose();

                disposed = true;
            }
        }

        /// <summary>
        /// The sum of the raw grid arrays, the product textures and the mesh, each computed by the
        /// methods below.
        /// </summary>
        public override long GetTotalMemoryUsageBytes()
        {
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

        /// <summary>
        /// Counts four bytes per float, skipping nulled arrays: one 50 by 50 product is 10000
        /// bytes.
        /// </summary>
        public override long GetDataMemoryUsageBytes()
        {
            long result = 0;
            if (Data != null)
                foreach (float[,] d in Data)
                    if (d != null) result += (long)d.Length * sizeof(float);
            return result;
        }

        /// <summary>
        /// Finalization is suppressed after explicit disposal, because Dispose(true) has already
        /// released everything the finalizer would.
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer path skips the managed handle and releases only the data, textures and
        /// geometry.
        /// </summary>
        ~ProjectedHexagonalGrid()
        {
            Dispose(false);
        }
    }
}
