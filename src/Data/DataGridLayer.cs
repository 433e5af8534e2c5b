/*
 * Holds gridded radar data as one two-dimensional float field per product, along with grid
 * geometry, origin and time span. Subclasses supply the description, memory accounting and
 * disposal. Data and Products are parallel lists, so Data[s] belongs to Products[s]. UpdateExtrema
 * relies on that pairing to key Minima and Maxima, and GetProductCode returns a product's index in
 * that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GURU2.Utilities;

namespace GURU2.Data
{
    public abstract class DataGridLayer : DatasetLayer
    {
        public GridType GridType;
        public Radar RadarInfo;
        public double AltitudeMSL;
        public DateTime StartTime;
        public DateTime EndTime;

        /// <summary>
        /// One field per product, indexed first by x and then by y; its order must match Products.
        /// </summary>
        public List<float[,]> Data;

        public double OriginLatitude;
        public double OriginLongitude;

        public double X_CellSize;
        public double Y_CellSize;
        public double Z_CellSize;
        public int X_Dimension;
        public int Y_Dimension;
        public int Z_Dimension;

        public abstract override string GetDescription();

        public abstract long GetTotalMemoryUsageBytes();
        public abstract long GetTextureMemoryUsageBytes();
        public abstract long GetGeometryMemoryUsageBytes();
        public abstract long GetDataMemoryUsageBytes();

        public override int GetProductCode(string Product)
        {
            if (Products.Contains(Product)) return Products.IndexOf(Product);
            else
            {
                return -1;
            }
        }
        public override void UpdateExtrema()
        {
            using (var scope = IngestProfiler.Measure("grid.extrema"))
            {
                // Cleared first so that a repeated call rebuilds the extrema from scratch.
                Minima.Clear();
                Maxima.Clear();
                for (int s = 0; s < Data.Count; s++)
                {
                    var field = Data[s];
                    var xc = field.GetLength(0);
                    var yc = field.GetLength(1);
                    float min = float.PositiveInfinity;
                    float max = float.NegativeInfinity;
                    for (int x = 0; x < xc; x++)
                    {
                        for (int y = 0; y < yc; y++)
                        {
                            float value = field[x, y];
                            // NaN and negative infinity are skipped, but positive infinity is
                            // counted. For {1, NaN, -inf, 5} this gives min 1 and max 5, and a
                            // field with no counted cell keeps min +inf and max -inf.
                            if (!float.IsNegativeInfinity(value) && !float.IsNaN(value))
                            {
                                if (value < min) min = value;
                                if (value > max) max = value;
                            }
                        }
                    }
                    // Products needs at least Data.Count entries, since every field looks up its
                    // name by the same index.
                    Minima.Add(Products[s], min);
                    Maxima.Add(Products[s], max);
                }
            }
            
        }  
        public override List<string> GetProducts()
        {
            return Products;
        }
        public abstract override void Dispose();
    }
}
