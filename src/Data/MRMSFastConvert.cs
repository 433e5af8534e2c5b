using System;
using System.Linq;
using System.Threading.Tasks;
using GURU2.Utilities;

namespace GURU2.Data
{
    // Pixel -> physical value conversion for MRMS/NSSL GRIB2.
    //   - the 65 536 (or 256 for 8-bit) possible outcomes of the
    //     simple-packing transfer function are computed ONCE into a LUT;
    //   - the extents pass is fused into the conversion pass (no second
    //     read of the array);
    //   - blocks of rows are processed in parallel with a per-block
    //     min/max reduction.
    public static class MRMSFastConvert
    {
        /// <summary>Convert a window of an MRMSGRIB2. X1/Y1 are the
        /// grid offsets of the window's first column and bottom row.</summary>
        public static float[,] ToFloatGrid(MRMSGRIB2 grib, int X1, int Y1,
                                           int XDim, int YDim, int FullHeight,
                                           out float ProdMin, out float ProdMax)
        {
            // ImageData2D rows run top-down, while the window's Y counts from the bottom (see the
            // flip below).
            byte[][] rows = grib.DataSection.Data.ImageData2D;
            int      bpp  = grib.DataSection.Data.BytesPerPixel;
            int      noData = grib.ProductInfo.NoData;
            int      noCov  = grib.ProductInfo.NoCoverage;
            float    A = grib.DataRepresentationSection.ReferenceValue;
            float    E = grib.DataRepresentationSection.SignedBinaryScaleFactor;
            float    D = grib.DataRepresentationSection.SignedDecimalScaleFactor;

            // Simple packing gives (code·2^E + A) / 10^D. With A=0, E=0, D=1, code 235 becomes
            // 23.5.
            double Ep = Math.Pow(2.0, E), Dp = Math.Pow(10.0, D);
            // Two-byte pixels can hold any of 65536 codes, one-byte pixels 256.
            float[] lut = new float[bpp > 1 ? 65536 : 256];
            for (int v = 0; v < lut.Length; v++)
            {
                float x;
                // Sentinels are matched against the raw code, before any scaling.
                if (v == noData || v == noCov) x = float.NegativeInfinity;
                else
                {
                    x = (float)((v * Ep + A) / Dp);
                    // a converted value may land exactly on a sentinel
                    // code; treat it as missing too.
                    if (x == noData || x == noCov) x = float.NegativeInfinity;
                }
                lut[v] = x;
            }

            float[,] Data = new float[XDim, YDim];
            // Work is split into blocks of 64 rows. YDim=130 gives nb=3 blocks of 64, 64 and 2
            // rows.
            int nb = (YDim + 64 - 1) / 64;
            float[] bmin = new float[nb], bmax = new float[nb];

            Action<int> work = b =>
            {
                int r0 = b * 64, r1 = Math.Min(YDim, r0 + 64);
                float lmin = float.PositiveInfinity, lmax = float.NegativeInfinity;
                // row refs hoisted out of the pixel loop
                byte[][] seg = new byte[r1 - r0][];
                // Window row y maps to image row FullHeight-1-Y1-y. With FullHeight=3500, Y1=0 and
                // y=0, that is row 3499.
                for (int y = r0; y < r1; y++) seg[y - r0] = rows[FullHeight - 1 - Y1 - y];
                for (int x = 0; x < XDim; x++)
                {
                    int col = (x + X1) * bpp;
                    for (int y = r0; y < r1; y++)
                    {
                        byte[] row = seg[y - r0];
                        // Two-byte codes are big-endian.
                        int v = bpp > 1 ? ((int)row[col] << 8) | row[col + 1] : row[col];
                        float val = lut[v];
                        Data[x, y] = val;
                        if (val > lmax) lmax = val;
                        // Missing values are left out of the minimum. A block with only missing
                        // values keeps lmin=+∞ and lmax=-∞, and so do ProdMin and ProdMax if every
                        // block is missing.
                        if (val < lmin && val != float.NegativeInfinity) lmin = val;
                    }
                }
                // Each block writes only its own slot and its own rows of Data, so no locking is
                // needed.
                bmin[b] = lmin; bmax[b] = lmax;
            };

            Parallel.For(0, nb, IngestOptions.Options(), work);

            ProdMin = float.PositiveInfinity; ProdMax = float.NegativeInfinity;
            for (int b = 0; b < nb; b++)
            {
                if (bmin[b] < ProdMin) ProdMin = bmin[b];
                if (bmax[b] > ProdMax) ProdMax = bmax[b];
            }
            return Data;
        }
    }
}
