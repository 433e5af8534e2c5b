/*
 * Loads one satellite swath from an HDF5 file into in-memory float grids. Read opens the file,
 * picks the first root group from SwathGroups that exists, and reads Latitude and Longitude to fix
 * the [scan, ray] shape. It then adds each listed product and each brightness-temperature channel
 * whose shape matches into Fields and Units under a short key. All dataset access goes through the
 * OpenGroup/OpenDataset path walk and ReadFloats, which returns a flat float array that Read2D and
 * Read3D copy into shaped arrays. ReadScanTimes runs last and sets StartTime and EndTime from the
 * chosen group's per-scan time arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PureHDF;
using PureHDF.VOL.Native;

namespace GURU2.Data.DataSources
{
    // GPM reader (HDF5, read via PureHDF). Reads the first standard swath group found
    // (FS/NS/MS/HS/S1/Swath) with any product list, so legacy TRMM 2A12 (+Tb) uses one reader:
    // rain rate + reflectivity for radar scans, brightness temperature per channel for passive.
    // Datasets may be int or float.
    public class GPMSwathFile
    {
        /// <summary>
        /// Labels for the channels along Tb's third axis, keyed by swath group. A group with no
        /// entry, or a channel index past the end of its list, gets a generated "chN" label
        /// instead.
        /// </summary>
        private static readonly Dictionary<string, string[]> TbChannels = new Dictionary<string, string[]>
        {
            { "S1", new[] { "10V", "10H", "19V", "19H", "23V", "37V", "37H", "89V", "89H" } },
            { "S2", new[] { "166V", "166H", "183-3V", "183-7V" } },
        };
        /// <summary>
        /// Order matters here: the first name present at the file root wins, so a file holding both
        /// FS and NS is read as FS only.
        /// </summary>
        private static readonly string[] SwathGroups = { "FS", "NS", "MS", "HS", "S1", "Swath" };
        /// <summary>
        /// Each row is {path under the swath group, unit}. Fields are keyed by the last path
        /// segment, so SLV/precipRateNearSurface and precipRateNearSurface share one key, and the
        /// later row overwrites the earlier one when both exist.
        /// </summary>
        private static readonly string[,] Products = {
            { "SLV/precipRateNearSurface", "mm/h" },
            { "SLV/zFactorFinalNearSurface", "dBZ" },
            { "surfacePrecipitation", "mm/h" },
            { "precipRateNearSurface", "mm/h" } };
        public const float FillValue = -9999.9f;

        public string Swath;
        /// <summary>
        /// Both counts come from Latitude's shape, and every array stored in Fields has exactly
        /// this shape.
        /// </summary>
        public int NScan, NRay;
        public float[,] Latitude, Longitude;
        /// <summary>
        /// Keyed by a product leaf name or by "Tb &lt;channel&gt;"; Units always gets the same key
        /// at the same time.
        /// </summary>
        public Dictionary<string, float[,]> Fields = new Dictionary<string, float[,]>();
        public Dictionary<string, string> Units = new Dictionary<string, string>();
        public DateTime StartTime, EndTime;

        public static GPMSwathFile Read(string path)
        {
            NativeFile file;
            try
            {
                file = H5File.OpenRead(path);
            }
            catch (Exception ex)
            {
                // The original exception survives only as message text inside the new plain
                // Exception.
                throw new Exception("Cannot open HDF5 file " + path + ": " + ex.Message);
            }
            // The file is disposed at the end of this block, so every dataset read has to finish
            // inside it; the returned object holds only arrays that were already read.
            using (file)
            {
                GPMSwathFile g = new GPMSwathFile();
                g.Swath = SwathGroups.FirstOrDefault(name => file.LinkExists(name));
                if (g.Swath == null) throw new Exception("No swath group (FS/NS/MS/HS/S1/Swath) in " + path);
                g.Latitude = Read2D(file, g.Swath + "/Latitude", out g.NScan, out g.NRay);
                int r, c;
                g.Longitude = Read2D(file, g.Swath + "/Longitude", out r, out c);
                // Longitude has to match Latitude's shape exactly; otherwise the whole read fails
                // rather than keeping mismatched geolocation.
                if (g.Latitude == null || g.Longitude == null || r != g.NScan || c != g.NRay)
                    throw new Exception("Latitude/Longitude missing or inconsistent in " + g.Swath);
                // known 2-D products (path relative to swath); non-numeric datasets skipped
                for (int p = 0; p < Products.GetLength(0); p++)
                {
                    string dsPath = g.Swath + "/" + Products[p, 0];
                    // Products that are missing, not 2-D, or shaped differently from the
                    // geolocation are skipped, and the read goes on.
                    if (!PathExists(file, dsPath)) continue;
                    float[,] f = Read2D(file, dsPath, out r, out c);
                    if (f == null || r != g.NScan || c != g.NRay) continue;
                    // For example, "SLV/zFactorFinalNearSurface" is stored under the key
                    // "zFactorFinalNearSurface".
                    string key = Products[p, 0].Split('/').Last();
                    g.Fields[key] = f;
                    g.Units[key] = Products[p, 1];
                }
                // brightness temperature [nscan, nray, nchannel]
                if (PathExists(file, g.Swath + "/Tb"))
                {
                    int d0, d1, d2;
                    float[,,] tb = Read3D(file, g.Swath + "/Tb", out d0, out d1, out d2);
                    // Only the first two axes have to match the geolocation; any channel count d2
                    // is accepted.
                    if (tb != null && d0 == g.NScan && d1 == g.NRay)
                    {
                        string[] names;
                        TbChannels.TryGetValue(g.Swath, out names);
                        for (int k = 0; k < d2; k++)
                        {
                            // Copies channel k out of the interleaved [scan, ray, channel] array,
                            // one value per cell.
                            float[,] f = new float[d0, d1];
                            for (int a = 0; a < d0; a++)
                                for (int b = 0; b < d1; b++)
                                    f[a, b] = tb[a, b, k];
                            // For example, swath S1 with k = 0 gives "Tb 10V", while swath FS with
                            // k = 2 gives "Tb ch3".
                            string key = "Tb " + (names != null && k < names.Length ? names[k] : "ch" + (k + 1));
                            g.Fields[key] = f;
                            g.Units[key] = "K";
                        }
                    }
                }
                // The read succeeds only if at least one product or Tb channel was stored.
                if (g.Fields.Count == 0) throw new Exception("No supported 2-D product found under " + g.Swath);
                // If any time array is missing, both times stay at DateTime.MinValue and the read
                // still returns.
                g.ReadScanTimes(file);
                return g;
            }
        }

        // existence test: dataset OR group, relative path from the file root
        private static bool PathExists(IH5Group root, string path)
        {
            // The dataset lookup runs first; the group walk is used only when no dataset is found
            // at that path.
            return OpenDataset(root, path) != null || OpenGroup(root, path) != null;
        }

        // relative path from the file root; each element may itself contain '/'
        private static IH5Group OpenGroup(IH5Group root, string path)
        {
            IH5Group cur = root;
            // RemoveEmptyEntries drops leading, trailing or doubled slashes, and an empty path
            // returns root itself.
            foreach (string elem in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!cur.LinkExists(elem)) return null;
                // A dataset found partway along the path makes the cast yield null, so the walk
                // stops with null.
                cur = cur.Get(elem) as IH5Group;
                if (cur == null) return null;
            }
            return cur;
        }

        private static IH5Dataset OpenDataset(IH5Group root, string path)
        {
            // For example, "FS/SLV/precipRateNearSurface" opens group "FS/SLV" and then looks up
            // "precipRateNearSurface" in it; a path with no slash is looked up directly in root.
            int cut = path.LastIndexOf('/');
            IH5Group grp = cut < 0 ? root : OpenGroup(root, path.Substring(0, cut));
            string name = cut < 0 ? path : path.Substring(cut + 1);
            if (grp == null) return null;
            if (!grp.LinkExists(name)) return null;
            return grp.Get(name) as IH5Dataset;
        }

        // read float32 natively, coerce anything else (int/other float widths) through double
        private static float[] ReadFloats(IH5Dataset ds, out ulong[] dims)
        {
            dims = ds.Space.Dimensions;
            // 4-byte floating-point data is read as float[] directly. Any other type goes through
            // ODIMHdf.ReadNumericDataset, which also supplies dims through its out parameter.
            if (ds.Type.Class == H5DataTypeClass.FloatingPoint && ds.Type.Size == 4)
                return ds.Read<float[]>();
            double[] d = ODIMHdf.ReadNumericDataset(ds, out dims);
            float[] f = new float[d.Length];
            // Narrowing from double to float can lose precision for large integers or wide floats.
            for (int i = 0; i < d.Length; i++) f[i] = (float)d[i];
            return f;
        }

        private static float[,,] Read3D(IH5Group file, string path, out int d0, out int d1, out int d2)
        {
            d0 = d1 = d2 = -1;
            IH5Dataset ds = OpenDataset(file, path);
            // Only rank-3 datasets are read; otherwise null is returned and the out dimensions
            // stay -1.
            if (ds == null || ds.Space.Dimensions.Length != 3) return null;
            ulong[] dims;
            float[] flat = ReadFloats(ds, out dims);
            d0 = (int)dims[0]; d1 = (int)dims[1]; d2 = (int)dims[2];
            float[,,] arr = new float[d0, d1, d2];
            // The byte-wise copy keeps row-major order, so the last index varies fastest, matching
            // the flat array from ReadFloats.
            Buffer.BlockCopy(flat, 0, arr, 0, flat.Length * 4);
            return arr;
        }

        private static float[,] Read2D(IH5Group file, string path, out int rows, out int cols)
        {
            rows = cols = -1;
            IH5Dataset ds = OpenDataset(file, path);
            // Only rank-2 datasets are read; otherwise null is returned and rows and cols stay -1,
            // which Read rejects through its shape checks.
            if (ds == null || ds.Space.Dimensions.Length != 2) return null;
            ulong[] dims;
            float[] flat = ReadFloats(ds, out dims);
            rows = (int)dims[0]; cols = (int)dims[1];
            float[,] arr = new float[rows, cols];
            Buffer.BlockCopy(flat, 0, arr, 0, flat.Length * 4);
            return arr;
        }

        /// <summary>
        /// No rank is checked, so every element is returned in flat order. The cast truncates
        /// toward zero: 2019.0 gives 2019 and 59.9 gives 59.
        /// </summary>
        private static int[] Read1DInt(IH5Group file, string path)
        {
            IH5Dataset ds = OpenDataset(file, path);
            if (ds == null) return null;
            ulong[] dims;
            double[] d = ODIMHdf.ReadNumericDataset(ds, out dims);
            int[] o = new int[d.Length];
            for (int i = 0; i < d.Length; i++) o[i] = (int)d[i];
            return o;
        }

        private void ReadScanTimes(IH5Group file)
        {
            string b = Swath + "/ScanTime/";
            int[] Y = Read1DInt(file, b + "Year"), Mo = Read1DInt(file, b + "Month"),
                  D = Read1DInt(file, b + "DayOfMonth"), H = Read1DInt(file, b + "Hour"),
                  Mi = Read1DInt(file, b + "Minute"), S = Read1DInt(file, b + "Second"),
                  Ms = Read1DInt(file, b + "MilliSecond");
            // Both times are reset first, so an early return leaves them at MinValue.
            StartTime = EndTime = DateTime.MinValue;
            if (Y == null || Mo == null || D == null || H == null || Mi == null || S == null || Ms == null)
                return;
            // scan lines with synthetic/garbage times are excluded from the time range
            Func<int, bool> ok = (i) => Y[i] > 1990 && Mo[i] >= 1 && Mo[i] <= 12 && D[i] >= 1
                && D[i] <= 31 && H[i] >= 0 && H[i] < 24 && Mi[i] >= 0 && Mi[i] < 60 && S[i] >= 0 && S[i] < 61;
            // The check above lets second 60 through, but here it is clamped to 59, and negative
            // milliseconds count as 0. For example, 12:30:60 with 250 ms becomes 12:30:59.250 UTC.
            Func<int, DateTime> dt = (i) => new DateTime(Y[i], Mo[i], D[i], H[i], Mi[i],
                Math.Min(S[i], 59), DateTimeKind.Utc).AddMilliseconds(Math.Max(0, Ms[i]));
            int first = -1, last = -1;
            // Start and end come from the first and the last valid scan by position, not from a
            // minimum or maximum over all scans.
            for (int i = 0; i < Y.Length; i++) if (ok(i)) { first = i; break; }
            for (int i = Y.Length - 1; i >= 0; i--) if (ok(i)) { last = i; break; }
            // If no scan passes the check, both times stay at MinValue.
            if (first < 0) return;
            StartTime = dt(first);
            EndTime = dt(last);
        }
    }
}
