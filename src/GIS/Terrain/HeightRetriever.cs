using GURU2.Utilities;
using System;
using System.Collections.Generic;
using System.IO;

namespace GURU2.GIS.Terrain
{
    /// <summary>
    /// Terrain height in metres MSL from SRTM .hgt tiles in the GIS\Terrain folder: 1° squares
    /// named by their south-west corner (N35W098.hgt) holding big-endian 16-bit heights, rows
    /// north to south, 1201² or 3601² samples. Where no tile covers a point, or the sample is
    /// void, the height is 0.
    /// </summary>
    public static class HeightRetriever
    {
        static readonly Dictionary<string, string> TilePaths = new Dictionary<string, string>();
        static readonly Dictionary<string, short[]> Tiles = new Dictionary<string, short[]>();

        public static void Initialize()
        {
            lock (Tiles)
            {
                TilePaths.Clear();
                Tiles.Clear();
                string gis;
                if (!ApplicationData.Folders.TryGetValue("GIS", out gis) || !Directory.Exists(gis + "Terrain"))
                    return;
                foreach (string f in Directory.GetFiles(gis + "Terrain", "*.hgt"))
                    TilePaths[Path.GetFileNameWithoutExtension(f).ToUpperInvariant()] = f;
            }
        }

        public static float GetValue(double Latitude, double Longitude)
        {
            int south = (int)Math.Floor(Latitude), west = (int)Math.Floor(Longitude);
            string name = (south < 0 ? "S" : "N") + Math.Abs(south).ToString("00") + (west < 0 ? "W" : "E") + Math.Abs(west).ToString("000");

            short[] tile;
            lock (Tiles)
            {
                if (!Tiles.TryGetValue(name, out tile))
                {
                    string path;
                    if (TilePaths.TryGetValue(name, out path))
                        tile = Load(path);
                    Tiles[name] = tile;
                }
            }
            if (tile == null)
                return 0;

            int n = (int)Math.Sqrt(tile.Length);
            int row = (int)Math.Round((south + 1 - Latitude) * (n - 1));
            int col = (int)Math.Round((Longitude - west) * (n - 1));
            short h = tile[row * n + col];
            return h == short.MinValue ? 0 : h;
        }

        static short[] Load(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            short[] h = new short[b.Length / 2];
            for (int i = 0; i < h.Length; i++)
                h[i] = (short)((b[2 * i] << 8) | b[2 * i + 1]);
            return h;
        }
    }
}
