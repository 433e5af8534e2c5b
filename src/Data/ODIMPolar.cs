using System.Linq;

namespace GURU2.Data
{
    #region ODIM_H5 quantity names and units tables (Table 17a, Table 27)

    /// <summary>Standard ODIM_H5 quantity names with their units (ODIM_H5 Table 17 / national profiles).</summary>
    public static class ODIMQuantities
    {
        /// <summary>
        /// Lookups ignore case, so "dbzh" finds "DBZH". A new key that differs from an existing one
        /// only by case makes the initializer throw when the class is first used.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> Units =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                // Uncorrected reflectivity
                {"TH","dBZ"},{"TV","dBZ"},{"DBZH","dBZ"},{"DBZV","dBZ"},{"DBZHC","dBZ"},{"DBZVC","dBZ"},
                {"UDBZH","dBZ"},{"UDBZV","dBZ"},
                // Polarimetric
                {"ZDR","dB"},{"UZDR","dB"},{"ZDRC","dB"},{"LDR","dB"},{"ULDR","dB"},{"LDRH","dB"},{"LDRV","dB"},
                {"RHOHV","unitless"},{"URHOHV","unitless"},
                {"PHIDP","deg"},{"UPHIDP","deg"},{"KDP","deg/km"},{"PIA","dB"},
                // Doppler velocity
                {"VRAD","m/s"},{"VRADH","m/s"},{"VRADV","m/s"},{"VRADDH","m/s"},{"VRADDV","m/s"},{"VRADUH","m/s"},
                // Spectrum width
                {"WRAD","m/s"},{"WRADH","m/s"},{"WRADV","m/s"},{"UWRADH","m/s"},{"UWRADV","m/s"},
                // Quality moments
                {"SQI","unitless"},{"SQIH","unitless"},{"SQIV","unitless"},
                {"SNR","dB"},{"SNRH","dB"},{"SNRV","dB"},
                {"CCOR","dB"},{"CCORH","dB"},{"CCORV","dB"},
                {"CPA","unitless"},{"CSP","unitless"},{"QIND","unitless"},
                {"RATE","mm/h"},{"URATE","mm/h"},{"ACRR","mm"},{"HGHT","km"},{"VIL","kg/m2"},
                // Hydrometeor class
                {"POR","unitless"},{"HI","unitless"},{"HP","unitless"},{"CLASS","unitless"},{"BRDR","unitless"},
                // Retrieved wind (single-radar UF)
                {"ff","m/s"},{"dd","deg"},{"ff_dev","m/s"},{"dd_dev","deg"},{"n","count"},{"DBZH_dev","dBZ"},
                {"w","m/s"},{"w_dev","m/s"},{"div","1/s"},{"def","1/s"},{"ad","deg"}
            };

        /// <summary>Units for a quantity, or empty string if unknown.</summary>
        public static string GetUnits(string quantity)
        {
            string u;
            // The null check avoids TryGetValue throwing on a null key. Unknown quantities give
            // "".
            return quantity != null && Units.TryGetValue(quantity, out u) ? u : "";
        }
    }

    #endregion

    #region PolarSweepData

    /// <summary>Conversion options for PolarSweepData.</summary>
    public class PolarSweepOptions
    {
        /// <summary>Optional rename map used when building from ODIM: quantity -> product name.</summary>
        public System.Collections.Generic.Dictionary<string, string> ProductRename;

        /// <summary>Convert ODIM quality fields into "QI_" prefixed products. Default false.</summary>
        public bool IncludeQualityAsProducts = false;

        /// <summary>Suggested mapping to GURU radar naming for a canonical sweep set.</summary>
        public static System.Collections.Generic.Dictionary<string, string> SuggestedGuruNames()
        {
            // Both VRADH and VRAD map to VEL, so a scan holding both ends up with VEL and VEL_2
            // through the duplicate renaming.
            return new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                {"DBZH","DBZ"},{"TH","DBZ_TOT"},
                {"VRADH","VEL"},{"VRAD","VEL"},{"WRADH","WIDTH"},{"WRAD","WIDTH"},
                {"ZDR","ZDR"},{"RHOHV","RHOHV"},{"PHIDP","PHIDP"},{"KDP","KDP"},
                {"SQIH","SQI"},{"SNRH","SNR"}
            };
        }

        /// <summary>Static default options (no rename).</summary>
        public static PolarSweepOptions Default
        {
            // A fresh instance each call, so changing the returned options affects no other
            // caller.
            get { return new PolarSweepOptions(); }
        }

        /// <summary>How to name a duplicate product: "{name}_2", "_3", ...</summary>
        public string DuplicateSuffix = "_";
    }

    /// <summary>One polar sweep (PPI or RHI) with ray geometry and any number of named moment fields.
    /// This is the format-agnostic product.</summary>
    public class PolarSweepData
    {
        /// <summary>PPI or RHI.</summary>
        public PolarSweepMode Mode;

        /// <summary>PPI: elevation of the conical scan. RHI: the fixed azimuth plane.</summary>
        public double FixedAngle;

        /// <summary>Source radar name.</summary>
        public string RadarName = "UNKNOWN";

        public double Latitude = double.NaN, Longitude = double.NaN;
        public double AltitudeMSL = double.NaN;
        public double FrequencyHz = double.NaN;
        public double BeamWidthDeg = double.NaN;

        public string SourceFormat = "";
        public string SourceDescription = "";
        public int SourceSweepIndex = -1;

        public System.DateTime StartTime, EndTime;
        /// <summary>
        /// Must equal the length of every per-ray array and of each Data[k], as Validate checks.
        /// </summary>
        public int RayCount;

        // Per-ray geometry
        public double[] Azimuth, Elevation;
        public System.DateTime[] Time;
        /// <summary>
        /// One value per ray. FromODIM fills every ray with the same scan value.
        /// </summary>
        public float[] RangeToFirstGate, GateSize;   // metres
        public float[] NyquistVelocity;              // m/s; NaN if unknown
        public float[] UnambiguousRange;             // m; NaN if unknown
        /// <summary>
        /// Index of the ray in the source scan. FromODIM sets 0..n-1.
        /// </summary>
        public int[] SourceRay;

        // Moments
        public System.Collections.Generic.List<string> Products = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Products, Units and Data are parallel lists: index k refers to one moment in all three.
        /// </summary>
        public System.Collections.Generic.List<string> Units = new System.Collections.Generic.List<string>();
        /// <summary>Data[k][ray][gate].</summary>
        public System.Collections.Generic.List<float[][]> Data = new System.Collections.Generic.List<float[][]>();

        /// <summary>Maximum gates over all rays and products (rays can have different gate counts).</summary>
        public int MaxGates
        {
            get
            {
                // Recomputed on every call. Null rays are skipped, and no data gives 0.
                int n = 0;
                foreach (var f in Data)
                    foreach (var r in f)
                        if (r != null && r.Length > n) n = r.Length;
                return n;
            }
        }

        /// <summary>Angle that changes between rays (azimuth for PPI, elevation for RHI).</summary>
        public double RotationAngle(int ray) { return Mode == PolarSweepMode.PPI ? Azimuth[ray] : Elevation[ray]; }

        /// <summary>Angle that stays fixed during the sweep (elevation for PPI, azimuth for RHI).</summary>
        public double TiltAngle(int ray) { return Mode == PolarSweepMode.PPI ? Elevation[ray] : Azimuth[ray]; }

        /// <summary>
        /// Case-insensitive. Returns -1 when absent, which the duplicate renaming relies on.
        /// </summary>
        public int ProductIndex(string name)
        {
            for (int i = 0; i < Products.Count; i++)
                if (string.Equals(Products[i], name, System.StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>Digital conversion checks. Returns problems (deliberately collected, not thrown):
        /// counts, mixed lengths, duplicate names, missing geometry.</summary>
        public System.Collections.Generic.List<string> Validate()
        {
            // An empty list means every check passed.
            var p = new System.Collections.Generic.List<string>();
            int n = RayCount;
            if (n <= 0) p.Add("no rays");
            System.Action<string, System.Array> chk = delegate (string nm, System.Array a)
            {
                if (a == null || a.Length != n) p.Add(nm + " length " + (a == null ? "null" : a.Length.ToString()) + " != " + n);
            };
            chk("Azimuth", Azimuth); chk("Elevation", Elevation); chk("Time", Time);
            chk("RangeToFirstGate", RangeToFirstGate); chk("GateSize", GateSize);
            chk("NyquistVelocity", NyquistVelocity); chk("UnambiguousRange", UnambiguousRange);
            if (Products.Count != Data.Count) p.Add("Products/Data count mismatch");
            if (Products.Count != Units.Count) p.Add("Products/Units count mismatch");
            for (int k = 0; k < Data.Count; k++)
                if (Data[k].Length != n) p.Add(Products[k] + " has " + Data[k].Length + " rays");
            // Case-insensitive, matching ProductIndex.
            if (Products.Distinct(System.StringComparer.OrdinalIgnoreCase).Count() != Products.Count)
                p.Add("duplicate product names");
            if (double.IsNaN(Latitude) || double.IsNaN(Longitude)) p.Add("radar location unknown");
            return p;
        }

        public override string ToString()
        {
            // Invariant culture keeps "." as the decimal point, e.g. "0.50°".
            return SourceFormat + " " + RadarName + " " + Mode.ToString() + " "
                + FixedAngle.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "° "
                + StartTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                + " rays=" + RayCount + " gates=" + MaxGates + " [" + string.Join(",", Products) + "]";
        }

        #region ODIM mapping

        /// <summary>Build one PolarSweepData per polar scan in an ODIM file (scans without any moments are skipped).</summary>
        public static System.Collections.Generic.List<PolarSweepData> FromODIM(ODIM file,
            PolarSweepOptions options = null)
        {
            var result = new System.Collections.Generic.List<PolarSweepData>();
            foreach (ODIMPolarScan scan in file.Scans)
            {
                PolarSweepData s = FromODIM(file, scan, options);
                if (s != null) result.Add(s);
            }
            return result;
        }

        /// <summary>Build one sweep from one ODIM scan.</summary>
        public static PolarSweepData FromODIM(ODIM file, ODIMPolarScan scan, PolarSweepOptions options = null)
        {
            options = options ?? PolarSweepOptions.Default;
            // Returns null when no moment holds data. The list overload drops these.
            if (scan.Moments.Count == 0 || scan.Moments.All(delegate (ODIMMoment m) { return m.Data == null; })) return null;
            var s = new PolarSweepData();
            s.SourceFormat = "ODIM";
            s.SourceDescription = scan.Path + " " + scan.Product;
            // Set from DatasetIndex minus one. -1 is the default for sweeps not built here.
            s.SourceSweepIndex = scan.DatasetIndex - 1;

            // This fallback name is also the grouping key used when merging across files.
            s.RadarName = file.Source != null ? file.Source.BestName : "ODIM";
            // Per-scan location overrides the file-level value, which serves as the default.
            s.Latitude = scan.Where.GetDouble("lat", file.Latitude);
            s.Longitude = scan.Where.GetDouble("lon", file.Longitude);
            s.AltitudeMSL = scan.Where.GetDouble("height", file.HeightMSL);
            s.FrequencyHz = file.FrequencyHz;
            s.BeamWidthDeg = file.BeamWidthH;

            // Any scan mode other than RHI is treated as PPI.
            s.Mode = scan.ScanMode == ODIMScanMode.Rhi ? PolarSweepMode.RHI : PolarSweepMode.PPI;
            s.FixedAngle = s.Mode == PolarSweepMode.PPI ? scan.ElevationAngle : scan.AzimuthAngle;
            s.StartTime = scan.StartTime;
            s.EndTime = scan.EndTime;

            int nr = scan.NRays;
            s.RayCount = nr;
            // The angle and time arrays are cloned, so later edits do not reach the scan.
            s.Azimuth = (double[])scan.RayAzimuth.Clone();
            s.Elevation = (double[])scan.RayElevation.Clone();
            s.Time = (System.DateTime[])scan.RayTime.Clone();
            // One gate geometry for the whole scan, repeated on every ray as float.
            s.RangeToFirstGate = Fill(nr, (float)scan.RangeToFirstGateCenterM);
            s.GateSize = Fill(nr, (float)scan.RangeScaleM);
            s.UnambiguousRange = Fill(nr, (float)scan.UnambiguousRangeM);
            s.SourceRay = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(0, nr));

            // Nyquist: prefer the per-velocity-moment how/NI, else the dataset how/NI.
            double nyq = scan.NyquistVelocity;
            // Only the first moment starting with VRAD (e.g. VRADH, VRADDH) is consulted. A NaN NI
            // keeps the dataset value.
            ODIMMoment vel = scan.Moments.FirstOrDefault(delegate (ODIMMoment m)
            { return m.Quantity.StartsWith("VRAD", System.StringComparison.OrdinalIgnoreCase); });
            if (vel != null && !double.IsNaN(vel.How.GetDouble("NI", double.NaN))) nyq = vel.How.GetDouble("NI", double.NaN);
            s.NyquistVelocity = Fill(nr, (float)nyq);

            foreach (ODIMMoment m in scan.Moments)
            {
                // Moments whose row count differs from the ray count are skipped, keeping
                // Data[k].Length equal to RayCount. If every moment is skipped, the method returns
                // null at the end.
                if (m.Data == null || m.Rows != nr) continue;
                // The rename uses the original quantity. The data array is stored by reference,
                // not copied, so the sweep shares it with the ODIM moment.
                s.AddProduct(Rename(m.Quantity, options), m.Units, m.Data, options);
                // Per-moment quality products are named from the task tail and the unrenamed
                // quantity: task "x.y" on DBZH gives "QI_y_DBZH".
                if (options.IncludeQualityAsProducts)
                    foreach (ODIMQuality q in m.Quality)
                        if (q.Values != null && q.Values.Length == nr)
                            s.AddProduct("QI_" + ShortTask(q.Task) + "_" + m.Quantity, "unitless", q.Values, options);
            }
            // Scan-level quality products carry no quantity suffix, e.g. "QI_y". Repeats get the
            // duplicate suffix.
            if (options.IncludeQualityAsProducts)
                foreach (ODIMQuality q in scan.Quality)
                    if (q.Values != null && q.Values.Length == nr)
                        s.AddProduct("QI_" + ShortTask(q.Task), "unitless", q.Values, options);

            return s.Products.Count > 0 ? s : null;
        }

        static string Rename(string q, PolarSweepOptions o)
        {
            string v;
            // Case sensitivity follows the dictionary passed. SuggestedGuruNames ignores case.
            return o.ProductRename != null && o.ProductRename.TryGetValue(q, out v) ? v : q;
        }

        static string ShortTask(string task)
        {
            // A null or empty task becomes "q".
            if (string.IsNullOrEmpty(task)) return "q";
            // Keeps the text after the last dot. A trailing dot gives an empty tail.
            int d = task.LastIndexOf('.');
            return d < 0 ? task : task.Substring(d + 1);
        }

        void AddProduct(string name, string units, float[][] data, PolarSweepOptions o)
        {
            string unique = name;
            // Suffix numbering starts at 2, so repeats of "VEL" become "VEL", "VEL_2", "VEL_3"
            // with the default suffix "_".
            int k = 2;
            while (ProductIndex(unique) >= 0) unique = name + o.DuplicateSuffix + (k++);
            Products.Add(unique);
            // Null units are stored as "".
            Units.Add(units ?? "");
            Data.Add(data);
        }

        static float[] Fill(int n, float v)
        {
            var a = new float[n];
            for (int i = 0; i < n; i++) a[i] = v;
            return a;
        }

        #endregion
    }

    #endregion

    #region PolarVolumeBuilder

    /// <summary>Groups and merges single polar sweeps into volumes. Knows nothing about NetCDF,
    /// ODIM or any output format.</summary>
    public static class PolarVolumeBuilder
    {
        /// <summary>Distinct fixed angles present (rounded to resolution).</summary>
        public static System.Collections.Generic.List<double> UniqueFixedAngles(
            System.Collections.Generic.IEnumerable<PolarSweepData> sweeps, double resolution = 0.1)
        {
            // Sweeps at 0.47 and 0.52 count as one angle, 0.5.
            return sweeps.Select(delegate (PolarSweepData s) { return RoundAngle(s.FixedAngle, resolution); })
                         .Distinct().OrderBy(delegate (double a) { return a; }).ToList();
        }

        /// <summary>Round an angle to the nearest resolution step (e.g. 0.1° for PPI elevations).</summary>
        public static double RoundAngle(double a, double resolution = 0.1)
        {
            // Math.Round rounds midpoints to even by default. Example: 0.47 and 0.52 both give 0.5
            // at resolution 0.1. A resolution of zero yields NaN.
            return System.Math.Round(a / resolution) * resolution;
        }

        /// <summary>Group sweeps by their rounded fixed angle, ordered by angle; each group is ordered by start time.</summary>
        public static System.Collections.Generic.List<System.Collections.Generic.List<PolarSweepData>> GroupByFixedAngle(
            System.Collections.Generic.IEnumerable<PolarSweepData> sweeps, double resolution = 0.1)
        {
            // Groups are ordered by rounded angle, and sweeps within a group by start time.
            return sweeps.GroupBy(delegate (PolarSweepData s) { return RoundAngle(s.FixedAngle, resolution); })
                         .OrderBy(delegate (System.Linq.IGrouping<double, PolarSweepData> g) { return g.Key; })
                         .Select(delegate (System.Linq.IGrouping<double, PolarSweepData> g)
                             { return g.OrderBy(delegate (PolarSweepData s) { return s.StartTime; }).ToList(); })
                         .ToList();
        }

        /// <summary>Two sweeps can be merged if: same mode, same angle, start times close, same gate
        /// geometry and same number of rays in the same geometric order.</summary>
        public static bool AreMergeable(PolarSweepData a, PolarSweepData b,
            double angleTol = 0.05, double timeTolSeconds = 5)
        {
            // RayCount is checked before the azimuth loop, so both arrays are indexed within the
            // same ray count.
            if (a.Mode != b.Mode) return false;
            if (a.RayCount != b.RayCount) return false;
            if (System.Math.Abs(a.FixedAngle - b.FixedAngle) > angleTol) return false;
            if (System.Math.Abs((a.StartTime - b.StartTime).TotalSeconds) > timeTolSeconds) return false;
            // Only ray 0's gate geometry is compared, with a tolerance of 0.5 m.
            if (System.Math.Abs(a.RangeToFirstGate[0] - b.RangeToFirstGate[0]) > 0.5f ||
                System.Math.Abs(a.GateSize[0] - b.GateSize[0]) > 0.5f) return false;
            // Same rotation geometry: if azimuths differ the scans are not the same cut.
            for (int i = 0; i < a.RayCount; i++)
            {
                // Azimuths are compared on the circle, so 359.995 and 0.004 differ by 0.009 and
                // still match. Only azimuth is compared, also for RHI sweeps.
                double d = System.Math.Abs(a.Azimuth[i] - b.Azimuth[i]);
                if (System.Math.Min(d, 360 - d) > 0.01) return false;
            }
            return true;
        }

        /// <summary>Merge sweep b into a (in place). Duplicate product names are renamed.
        /// Result: more moments, same rays.</summary>
        public static PolarSweepData Merge(PolarSweepData a, PolarSweepData b, PolarSweepOptions o = null)
        {
            o = o ?? PolarSweepOptions.Default;
            for (int k = 0; k < b.Products.Count; k++)
            {
                // Same renaming scheme as AddProduct: if a already has DBZ, b's DBZ becomes DBZ_2.
                // The data arrays are shared with b, not copied.
                string name = b.Products[k];
                int suffix = 2;
                while (a.ProductIndex(name) >= 0) name = b.Products[k] + o.DuplicateSuffix + (suffix++);
                a.Products.Add(name);
                a.Units.Add(b.Units[k]);
                a.Data.Add(b.Data[k]);
            }
            // Fill unknown Nyquist values from the merged sweep.
            for (int i = 0; i < a.RayCount; i++)
                if (float.IsNaN(a.NyquistVelocity[i])) a.NyquistVelocity[i] = b.NyquistVelocity[i];
            a.SourceDescription = a.SourceDescription + " + " + b.SourceDescription;
            // StartTime stays as a's, and only EndTime can grow.
            if (b.EndTime > a.EndTime) a.EndTime = b.EndTime;
            return a;
        }

        /// <summary>Merge a whole list: greedy pairwise using AreMergeable, keeps order by start time.
        /// Use when an ODIM file stores alternate product sets as separate datasets
        /// and you want one sweep with all their moments.</summary>
        public static System.Collections.Generic.List<PolarSweepData> MergeCompatible(
            System.Collections.Generic.IEnumerable<PolarSweepData> sweeps, PolarSweepOptions o = null)
        {
            var output = new System.Collections.Generic.List<PolarSweepData>();
            // OrderBy is stable, so equal start times keep their input order.
            foreach (PolarSweepData s in sweeps.OrderBy(delegate (PolarSweepData x) { return x.StartTime; }))
            {
                // Each sweep merges into the first earlier output sweep that accepts it, and Merge
                // changes that sweep in place, so the input objects are altered. Later comparisons
                // use the first sweep's start time and rays.
                PolarSweepData m = output.FirstOrDefault(delegate (PolarSweepData t) { return AreMergeable(t, s); });
                if (m != null) Merge(m, s, o);
                else output.Add(s);
            }
            return output;
        }

        /// <summary>Read a list of ODIM files, convert each polar scan to a sweep and merge compatible ones.</summary>
        public static System.Collections.Generic.List<PolarSweepData> FromODIMFiles(
            System.Collections.Generic.IEnumerable<ODIM> files, PolarSweepOptions o = null)
        {
            var sweeps = new System.Collections.Generic.List<PolarSweepData>();
            // A null options value is passed on and replaced by defaults downstream. Radar
            // grouping compares names exactly, case-sensitive, so sweeps named "ODIM" for lack of
            // a source can merge across files.
            foreach (ODIM f in files) sweeps.AddRange(PolarSweepData.FromODIM(f, o));
            // Group by radar first: never merge different radars.
            return sweeps.GroupBy(delegate (PolarSweepData s) { return s.RadarName; })
                         .SelectMany(delegate (System.Linq.IGrouping<string, PolarSweepData> g)
                             { return MergeCompatible(g, o); })
                         .OrderBy(delegate (PolarSweepData s) { return s.StartTime; }).ToList();
        }

        /// <summary>Elevations at or above this (in degrees) are a vertical-pointing scan (VertScan lidar /
        /// radar step-stare) — each is its own observation time, never stacked with other elevations.</summary>
        public static double VerticalPointingMinElevation = 85.0;

        /// <summary>True when the sweep is an un-volumable vertical/near-zenith pointing.</summary>
        public static bool IsVerticalPointing(PolarSweepData s)
        {
            // Uses the absolute angle, so -88 counts as vertical. RHI sweeps and a NaN angle never
            // count.
            return s.Mode == PolarSweepMode.PPI && !double.IsNaN(s.FixedAngle) &&
                   System.Math.Abs(s.FixedAngle) >= VerticalPointingMinElevation;
        }

        /// <summary>Split sweeps into candidate volumes, one per pointing family (each is a separate file):
        ///   - non-vertical PPIs at more than one elevation form one volume; if they all share one
        ///     elevation, each PPI is its own volume,
        ///   - each PPI at a near-vertical elevation is its OWN volume (lidar/radar vertical scan
        ///     panels; each keeps its own observation time instead of being stacked at the first one),
        ///   - each RHI is its own volume.</summary>
        public static System.Collections.Generic.List<System.Collections.Generic.List<PolarSweepData>> PlanVolumes(
            System.Collections.Generic.IEnumerable<PolarSweepData> sweeps)
        {
            // Materialized once because it is enumerated three times.
            var all = sweeps.ToList();
            var plan = new System.Collections.Generic.List<System.Collections.Generic.List<PolarSweepData>>();

            // Non-vertical PPIs: several elevations make one volume, a single elevation gives one volume per sweep.
            var down = all.Where(delegate (PolarSweepData s)
                { return s.Mode == PolarSweepMode.PPI && !IsVerticalPointing(s); })
                          .OrderBy(delegate (PolarSweepData s) { return s.StartTime; }).ToList();
            if (down.Count > 0)
            {
                // Sweeps at 0.5 and 1.5 make one volume. If all share 0.5, each sweep is its own
                // volume.
                if (UniqueFixedAngles(down).Count > 1) plan.Add(down);
                else foreach (PolarSweepData d in down) plan.Add(new System.Collections.Generic.List<PolarSweepData> { d });
            }

            // VertScan / vertical stare: every near-vertical PPI is its own volume.
            foreach (PolarSweepData v in all.Where(PolarVolumeBuilder.IsVerticalPointing)
                                            .OrderBy(delegate (PolarSweepData s) { return s.StartTime; }))
                plan.Add(new System.Collections.Generic.List<PolarSweepData> { v });

            // RHI: every RHI is its own volume.
            foreach (PolarSweepData r in all.Where(delegate (PolarSweepData s) { return s.Mode == PolarSweepMode.RHI; }))
                plan.Add(new System.Collections.Generic.List<PolarSweepData> { r });

            // Plan order: non-vertical PPI volume(s), then vertical ones by start time, then RHIs
            // in input order.
            return plan;
        }
    }

    #endregion
}
