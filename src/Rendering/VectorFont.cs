/*
 * Loads a signed-distance-field font from a binary file and turns it into three textures and a
 * label factory. The constructor reads a four-character header and four ints, then Records glyph
 * records through SignedDistanceField.FromReader, and splits their fields into per-attribute lists
 * in record order. Make2D lays each list out on a RowSize by RowCount grid. Texture coordinates
 * are then shifted into each glyph's atlas cell, and all distance samples are copied into one
 * large grid with the same slot layout.
 */
using GURU2.Rendering;
using SlimDX;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GURU2.Rendering
{
    public class VectorFont
    {
        public string Name = "UNNAMED";
        public string Header;
        public int Version;
        /// <summary>
        /// Resolution is passed to FromReader for each record and is the side length of each
        /// glyph's block in the distance grid. RowSize is how many consecutive records fill the
        /// first grid index before the second one advances.
        /// </summary>
        public int Resolution;
        public int Records;
        public int RowSize;

        public TextureObject2D VTex;
        public TextureObject2D TTex;
        public TextureObject2D DTex;
        public VectorLabelFactory labelFactory;

        public VectorFont(string file)
        {
            BinaryReader reader = new BinaryReader(new FileStream(file, FileMode.Open));

            // LastIndexOf returns -1 when there is no backslash, so a bare file name is kept
            // whole; forward slashes are not treated as separators.
            Name = file.Substring(file.LastIndexOf('\\') + 1);
            Header = new string(reader.ReadChars(4));
            Version = reader.ReadInt32();
            Resolution = reader.ReadInt32();
            Records = reader.ReadInt32();
            RowSize = reader.ReadInt32();
            // Rounded up so a partly filled last row still gets a row: 100 records with RowSize 16
            // give 7 rows and 112 slots, and the last 12 slots are left at zero.
            int RowCount = (int)Math.Ceiling(((float)Records / (float)RowSize));

            List<SignedDistanceField> SDFs = new List<SignedDistanceField>();

            for (int i = 0; i < Records; i++)
            {
                SDFs.Add(SignedDistanceField.FromReader(reader, Resolution));
            }
            reader.Close();

            List<int> IDs = SDFs.Select(x => x.ID).ToList();
            List<char> Characters = SDFs.Select(x => x.Character).ToList();
            List<float> Widths = SDFs.Select(x => x.Width).ToList();
            List<float> Heights = SDFs.Select(x => x.Height).ToList();

            List<float> x1v = SDFs.Select(x => x.x1v).ToList();
            List<float> x2v = SDFs.Select(x => x.x2v).ToList();
            List<float> y1v = SDFs.Select(x => x.y1v).ToList();
            List<float> y2v = SDFs.Select(x => x.y2v).ToList();

            List<float> x1t = SDFs.Select(x => x.x1t).ToList();
            List<float> x2t = SDFs.Select(x => x.x2t).ToList();
            List<float> y1t = SDFs.Select(x => x.y1t).ToList();
            List<float> y2t = SDFs.Select(x => x.y2t).ToList();

            List<float[,]> Distances = SDFs.Select(x => x.Distances).ToList();

            float[,] X1Vs = Make2D(x1v, RowSize, RowCount);
            float[,] X2Vs = Make2D(x2v, RowSize, RowCount);
            float[,] Y1Vs = Make2D(y1v, RowSize, RowCount);
            float[,] Y2Vs = Make2D(y2v, RowSize, RowCount);
            float[,] X1Ts = Make2D(x1t, RowSize, RowCount);
            float[,] X2Ts = Make2D(x2t, RowSize, RowCount);
            float[,] Y1Ts = Make2D(y1t, RowSize, RowCount);

            float[,] Y2Ts = Make2D(y2t, RowSize, RowCount);


            float Unit = 1.0f / (float)RowCount;
            float Page = 1.0f / (float)RowSize;

            // Maps each glyph's own texture coordinates into its cell of the atlas, scaling the
            // first index by Page and the second by Unit. With RowSize 16, Page is 0.0625, so an
            // X1T of 0.5 in slot 3 becomes 0.1875 + 0.03125 = 0.21875.
            for (int y = 0; y < RowSize; y++)
            {
                for (int x = 0; x < RowCount; x++)
                {

                    X1Ts[y, x] = y * Page + X1Ts[y, x] * Page;
                    X2Ts[y, x] = y * Page + X2Ts[y, x] * Page;
                    Y1Ts[y, x] = x * Unit + Y1Ts[y, x] * Unit;
                    Y2Ts[y, x] = x * Unit + Y2Ts[y, x] * Unit;
                }
            }

            float maxDist = float.NegativeInfinity;

            float SDMIN = float.PositiveInfinity;


            float[,] distTex = new float[RowSize * Resolution, RowCount * Resolution];

            for (int i = 0; i < Distances.Count; i++)
            {
                // Uses the same slot as Make2D gives record i. With Resolution 32 and RowSize 16,
                // record 20 lands at x 4, y 1, so its block starts at [128, 32].
                int x = i % RowSize;
                int y = i / RowSize;

                int xOff = x * Resolution;
                int yOff = y * Resolution;
                for (int yi = 0; yi < Resolution; yi++)
                {
                    for (int xi = 0; xi < Resolution; xi++)
                    {
                        distTex[xOff + yi, yOff + xi] = Distances[i][yi, xi];

                        if (Distances[i][yi, xi] >= 500)
                        {
                        }
                        else
                        {
                            if (Distances[i][yi, xi] < SDMIN)
                            {
                                SDMIN = Distances[i][yi, xi];
                            }
                            if (Distances[i][yi, xi] > maxDist)
                            {
                                maxDist = Distances[i][yi, xi];
                            }
                        }
                    }
                }
            }
            
            VTex = new TextureObject2D(X1Vs, X2Vs, Y1Vs, Y2Vs);
            TTex = new TextureObject2D(X1Ts, X2Ts, Y1Ts, Y2Ts);
            DTex = new TextureObject2D(distTex);


            // The lists keep record order, so the factory's character IDs are record indices and
            // match the atlas slots above.
            labelFactory = new VectorLabelFactory(Characters, Widths, Heights);
        }

        /// <summary>
        /// Fills the first index fastest, so value k goes to [k % RowSize, k / RowSize] and
        /// unfilled slots stay 0. The list may hold at most RowSize * RowCount items, which the
        /// rounded-up RowCount guarantees for the constructor's lists.
        /// </summary>
        static float[,] Make2D(List<float> Values, int RowSize, int RowCount)
        {
            float[,] array = new float[RowSize, RowCount];
            int j = 0;
            int i = 0;
            foreach (float v in Values)
            {
                array[i++, j] = v;
                if (i == RowSize)
                {
                    j++; i = 0;
                }
            }
            return array;
        }
        static int[,] Make2D(List<int> Values, int RowSize, int RowCount)
        {
            int[,] array = new int[RowSize, RowCount];
            int j = 0;
            int i = 0;
            foreach (int v in Values)
            {
                array[i++, j] = v;
                if (i == RowSize)
                {
                    j++; i = 0;
                }
            }
            return array;
        }
    }
}
