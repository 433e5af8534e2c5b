/*
 * Parses a binary .ggf grid from a DataFile's decompressed stream into header fields and per-layer
 * float grids. The constructor reads, in order: a 12-character ID, version, grid type, sensor
 * name, the version-2-only time range and metadata pairs, longitude origin, a skipped 32-bit
 * value, origin, cell size and dimensions. Then, for each vertical layer, it reads the altitude,
 * product names, units and data. Every count taken from the stream is checked against the bytes
 * left before anything is allocated, so truncated or corrupt input fails with
 * InvalidDataException. isGURUGridFile and GetSensorName reread only the header, starting at
 * position 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using GURU.Core.IO;

namespace GURU2.Data.DataSources
{
    public class GURUGridFile
    {
        public short Version = -1;
        public GridType GridType = GridType.Unknown;
        public string SensorName = "Unknown";
        public const short CurrentVersion = 2;

        public double LongitudeOrigin = double.NegativeInfinity; // v1 (legacy): the grid's mapping longitude
        public DateTime StartTime = new DateTime(1970, 1, 1);    // v2: scan time range; Unix epoch == unset
        public DateTime EndTime = new DateTime(1970, 1, 1);
        public Dictionary<string, string> Metadata = new Dictionary<string, string>(); // v2: provenance

        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Returns Default when the key is missing or its value does not parse with invariant
        /// culture. For example, "1.5e3" gives 1500, while "1,5" gives Default because thousands
        /// separators are not allowed.
        /// </summary>
        public double GetMetadataDouble(string Key, double Default)
        {
            string v;
            double d;
            return (Metadata.TryGetValue(Key, out v) && double.TryParse(v, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out d)) ? d : Default;
        }

        /// <summary>
        /// Each array has three entries, one per axis. Dimensions[0] and [1] are the X and Y sizes
        /// of one layer and Dimensions[2] is the layer count; Data is indexed [layer][product][x,
        /// y].
        /// </summary>
        public double[] Origin, CellSize;
        public int[] Dimensions;
        public double[] LayerAltitudesMSL;
        public string[][] LayerProducts, LayerUnits;
        public float[][][,] Data;

        public GURUGridFile(DataFile df)
        {
            BinaryReader br = new BinaryReader(df.DecompressedStream);
            // Rewinds so parsing always starts at the ID, whatever the stream's current position.
            br.BaseStream.Position = 0;
            char[] ID = br.ReadChars(12);
            Version = br.ReadInt16();
            GridType = (GridType)br.ReadInt16();
            // Newer versions are rejected; older ones are parsed, with the version check below
            // skipping fields that only version 2 has.
            if (Version > CurrentVersion) throw new InvalidDataException("This .ggf" +
                " file is version " + Version + "; this GURU2 reads up to version " + CurrentVersion + ".");

            SensorName = ReadString(br);
            if (Version >= 2)
            {
                StartTime = UnixEpoch.AddSeconds(br.ReadDouble());
                EndTime = UnixEpoch.AddSeconds(br.ReadDouble());
                int n = br.ReadInt32();
                // Each metadata pair needs at least two 4-byte length prefixes, so more than
                // Remaining/8 pairs cannot fit. For example, 80 bytes left allows at most 10
                // pairs.
                if (n < 0 || n > Remaining(br) / 8)
                    throw new InvalidDataException("Invalid .ggf metadata count " + n + ".");
                for (int i = 0; i < n; i++)
                {
                    string key = ReadString(br);
                    Metadata[key] = ReadString(br);
                }
            }

            LongitudeOrigin = br.ReadDouble();

            // A 32-bit value is read and discarded so the stream stays aligned with the layout.
            br.ReadInt32();

            Origin = new double[3] { br.ReadDouble(), br.ReadDouble(), br.ReadDouble() };
            CellSize = new double[3] { br.ReadDouble(), br.ReadDouble(), br.ReadDouble() };
            Dimensions = new int[3] { br.ReadInt32(), br.ReadInt32(), br.ReadInt32() };
            // Each layer needs at least an 8-byte altitude and a 4-byte product count, which gives
            // the Remaining/12 bound on the layer count.
            if (Dimensions[0] < 0 || Dimensions[1] < 0 || Dimensions[2] < 0 || Dimensions[2] > Remaining(br) / 12)
                throw new InvalidDataException("Invalid .ggf grid dimensions " + Dimensions[0] + "x" +
                    Dimensions[1] + "x" + Dimensions[2] + ".");

            LayerAltitudesMSL = new double[Dimensions[2]];
            LayerProducts = new string[Dimensions[2]][];
            LayerUnits = new string[Dimensions[2]][];
            Data = new float[Dimensions[2]][][,];

            for (int i = 0; i < Dimensions[2]; i++)
            {
                LayerAltitudesMSL[i] = br.ReadDouble();
                int ProdCount = br.ReadInt32();
                // Each product needs at least 8 bytes of name and unit prefixes plus X*Y*4 data
                // bytes; the product is computed in long to avoid int overflow. For example, a
                // 500x500 layer with 3 products needs 3,000,000 bytes left.
                if (ProdCount < 0 || ProdCount > Remaining(br) / 8 ||
                    (ProdCount > 0 && (long)Dimensions[0] * Dimensions[1] > Remaining(br) / 4 / ProdCount))
                    throw new InvalidDataException("Invalid .ggf product count " + ProdCount + " in layer " + i + ".");

                LayerProducts[i] = new string[ProdCount];
                for (int j = 0; j < ProdCount; j++)
                {
                    LayerProducts[i][j] = ReadString(br);
                }
                LayerUnits[i] = new string[ProdCount];
                // All unit strings follow all the name strings, in the same product order.
                for (int j = 0; j < ProdCount; j++)
                {
                    LayerUnits[i][j] = ReadString(br);
                }

                Data[i] = new float[ProdCount][,];
                for (int j = 0; j < ProdCount; j++)
                {

                    //Bulk product read, chunked at 64 scan rows so the decoded value buffer stays small.
                    Data[i][j] = ReadProduct(br, Dimensions[0], Dimensions[1]);

                }
            }
        }

        // reads X*Y little-endian float32 in row-major (scan) order directly into a [X,Y] array
        private static float[,] ReadProduct(BinaryReader br, int X, int Y)
        {
            // Values are stored as layer[x, y], while the stream holds them row by row with x
            // varying fastest.
            float[,] layer = new float[X, Y];
            // ReadSingle always decodes little-endian, so on big-endian hosts this per-value path
            // reads the same layout. The block copy below reinterprets bytes in host order, which
            // is why it runs only on little-endian hosts.
            if (!BitConverter.IsLittleEndian)
            {
                for (int y = 0; y < Y; y++)
                    for (int x = 0; x < X; x++)
                        layer[x, y] = br.ReadSingle();
                return layer;
            }

            const int chunkRows = 64;
            int rows = Math.Min(chunkRows, Y);
            if (X <= 0 || rows <= 0) return layer;
            // Both buffers are sized for one full chunk and reused for every chunk; for example, X
            // = 1000 gives 256,000 bytes.
            byte[] raw = new byte[(long)X * rows * 4];
            float[] vals = new float[(long)X * rows];
            for (int ya = 0; ya < Y; ya += chunkRows)
            {
                // The last chunk can be shorter: Y = 100 is read as 64 rows and then 36 rows.
                int h = Math.Min(chunkRows, Y - ya);
                int n = X * h * 4;
                Endian.ReadExactly(br, raw, 0, n);
                Buffer.BlockCopy(raw, 0, vals, 0, n);
                for (int x = 0; x < X; x++)
                    for (int k = 0; k < h; k++)
                        layer[x, ya + k] = vals[k * X + x];
            }
            return layer;
        }

        private static string ReadString(BinaryReader br)
        {
            int count = br.ReadInt32();
            // The length prefix is checked against the bytes left, so a corrupt count fails before
            // ReadChars runs.
            if (count < 0 || count > Remaining(br))
                throw new InvalidDataException("Invalid .ggf string length " + count + ".");
            // Surrounding whitespace is trimmed first, and then any null characters are removed.
            return (new string(br.ReadChars(count)).Trim().Replace("\0", ""));
        }

        private static long Remaining(BinaryReader br)
        {
            return br.BaseStream.Length - br.BaseStream.Position;
        }

        public static bool isGURUGridFile(DataFile df)
        {
            // Any exception, such as a stream shorter than 12 characters, makes the check return
            // false.
            try { BinaryReader br = new BinaryReader(df.DecompressedStream); br.BaseStream.Position = 0;
                char[] ID = br.ReadChars(12); string newchar = new string(ID);
                if (newchar == "GURUGridFile") return true;
            } catch { } return false;
        }

        // lightweight GGF header sniff (no data blocks read)
        public static string GetSensorName(DataFile df)
        {
            // The sensor name directly follows the 12-character ID and two 16-bit fields in every
            // version, so no version branch is needed.
            BinaryReader br = new BinaryReader(df.DecompressedStream); br.BaseStream.Position = 0;
            br.ReadChars(12); br.ReadInt16(); br.ReadInt16();
            return ReadString(br);
        }
    }
}
