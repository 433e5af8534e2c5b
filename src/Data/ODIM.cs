/*
 * Loads an ODIM_H5 weather-radar HDF5 file into an object model: root conventions, metadata and
 * radar location, then polar sweeps or cartesian images with their scaled moment arrays. A
 * constructor finds the HDF5 signature, opens the file with PureHDF and hands the root group to
 * Load. Load reads the root attributes, then walks the datasetN groups, routing each to
 * LoadPolarScan or LoadCartesian, which in turn call LoadMoment, LoadQuality and ReadScaled.
 * Problems are appended to the shared Warnings list instead of aborting the load. The static
 * IsODIM, GetSensorName and BandLetter helpers probe a stream without building a full object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PureHDF;
using PureHDF.VOL.Native;

namespace GURU2.Data
{
    /// <summary>
    /// An ODIM_H5 radar file loaded from HDF5: the root <c>/what /where /how</c> attributes,
    /// plus every loaded <c>datasetN</c> (polar scans or sweeps) or cartesian image.
    /// </summary>
    public class ODIM
    {
        /// <summary>
        /// Root /what date and time; ODIMHdf.Epoch when those are absent, in which case Load later
        /// replaces it with the earliest dataset start time after Epoch, if there is one.
        /// </summary>
        public DateTime NominalTime;
        public ODIMSource Source;
        /// <summary>
        /// True when /what/source was empty and the radar name was recovered from
        /// Options.FileNameHint instead.
        /// </summary>
        public bool SourceFromFileName;
        /// <summary>
        /// True when lat/lon came from Options.SiteLookup rather than from /where.
        /// </summary>
        public bool LocationFromSiteLookup;
        /// <summary>
        /// Set from /how/simulated: true only when that string equals "True", ignoring case.
        /// </summary>
        public bool Simulated;

        /// <summary>/what attributes (object type, version, date/time, source).</summary>
        public ODIMAttributes RootWhat;

        /// <summary>/where attributes (lon, lat, height).</summary>
        public ODIMAttributes RootWhere;

        /// <summary>/how attributes (radar system, frequency, time offsets…).</summary>
        public ODIMAttributes RootHow;

        /// <summary>
        /// Never null after construction: a null argument is replaced by ODIMLoadOptions.Default.
        /// </summary>
        public ODIMLoadOptions Options;

        /// <summary>Root /Conventions attribute, e.g. <c>ODIM_H5/V2_3</c>; "" if absent.</summary>
        public string Conventions = "";

        /// <summary>File version per the conventions attribute, e.g. <c>ODIM_H5/V2_3</c> → 2.3; NaN if absent/unparseable.</summary>
        public double ConventionsVersion = double.NaN;

        /// <summary>Raw /what/version string; used for the version when /Conventions gives none.</summary>
        public string H5RadVersion = "";

        /// <summary>
        /// Parsed case-insensitively from ObjectTypeRaw; Unknown when the text matches no enum
        /// member. It decides whether datasets are treated as polar or cartesian.
        /// </summary>
        public ODIMObjectType ObjectType = ODIMObjectType.Unknown;
        public string ObjectTypeRaw = "";

        /// <summary>Radar location, degrees (NaN if absent and unknowable).</summary>
        public double Latitude = double.NaN, Longitude = double.NaN, HeightMSL = double.NaN;

        /// <summary>
        /// Always in Hz and set together with WavelengthM by ReadRadarCharacteristics; both stay
        /// NaN when /how has neither a positive frequency nor a positive wavelength.
        /// </summary>
        public double FrequencyHz = double.NaN;
        public double WavelengthM = double.NaN;
        /// <summary>
        /// Degrees from /how; BeamWidthV falls back to BeamWidthH when beamwV is absent.
        /// </summary>
        public double BeamWidthH = double.NaN, BeamWidthV = double.NaN;
        public string RadarSystem = "";
        public string Software = "", SoftwareVersion = "";

        /// <summary>
        /// Metres per second; used for frequency/wavelength conversion and for the unambiguous
        /// range.
        /// </summary>
        const double SpeedOfLight = 299792458.0;

        /// <summary>
        /// Filled in datasetN order; only datasets that loaded without an exception are added, so
        /// DatasetIndex values may have gaps.
        /// </summary>
        public List<ODIMPolarScan> Scans = new List<ODIMPolarScan>();
        public List<ODIMCartesianProduct> Images = new List<ODIMCartesianProduct>();
        /// <summary>
        /// Collects every non-fatal problem met while loading, in the order found; Describe prints
        /// them.
        /// </summary>
        public List<string> Warnings = new List<string>();

        /// <summary>Bytes skipped before the HDF5 signature (e.g. an archive member prefix), 0 if the stream starts at the signature.</summary>
        public long SkippedPrefixBytes;

        /// <summary>Human-readable summary of what was skipped before the HDF5 signature, "" if nothing was skipped.</summary>
        public string SkippedPrefix = "";

        /// <summary>Load from an ODIM HDF5 stream (standalone .hdf/.h5, or an ODIM entry extracted from an archive). Stream stays open for the caller.</summary>
        public ODIM(MemoryStream m) : this(m, ODIMLoadOptions.Default) { }

        /// <summary>Load from an ODIM HDF5 stream (standalone .hdf/.h5, or an ODIM entry extracted from an archive). Stream stays open for the caller.</summary>
        public ODIM(Stream s, ODIMLoadOptions options)
        {
            // Set before anything else because every later step reads Options (file-name hint,
            // site lookup, filters).
            Options = options ?? ODIMLoadOptions.Default;
            // Skip any container prefix in front of the HDF5 signature so the file opens
            // as plain HDF5 without depending on the caller having pre-stripped it.
            long prefix;
            // OpenableHDF5 returns either the same stream or a separate stream starting at the
            // signature; prefix receives how many bytes precede it.
            var h = ODIMHdf.OpenableHDF5(s, out prefix);
            if (h == null)
                throw new InvalidDataException("Not an HDF5 file (no HDF5 signature in the first " + 1024 + " bytes).");
            try
            {
                // Describes the skipped bytes only when something was actually skipped, leaving
                // SkippedPrefix empty otherwise.
                if (prefix > 0) NotePrefix(s, prefix);
                // leaveOpen keeps PureHDF from closing h, whose lifetime is handled in the finally
                // block.
                using (var file = H5File.Open(h, leaveOpen: true))
                    Load(file);
            }
            finally
            {
                // Only a separately created stream is disposed; the caller's stream is rewound to
                // 0, not to where it was, so the caller can read it again from the start.
                if (!ReferenceEquals(h, s)) h.Dispose();
                s.Position = 0;
            }
        }

        /// <summary>Load from a .h5/.hdf path.</summary>
        public ODIM(string path, ODIMLoadOptions options = null)
        {
            Options = options ?? ODIMLoadOptions.Default;
            // Without a hint, the file name is supplied so Load can recover the radar name when
            // /what/source is missing.
            if (Options.FileNameHint == null) Options = Options.WithFileName(Path.GetFileName(path));

            long prefix;
            // The file is opened once just to locate the signature and closed again before PureHDF
            // opens it.
            using (var fs = File.OpenRead(path)) prefix = ODIMHdf.FindHDF5Signature(fs);
            // When the signature sits where plain HDF5 expects it, PureHDF opens the path directly
            // and no sub-stream is needed.
            if (ODIMHdf.IsStandardSignatureOffset(prefix))
            {
                using (var file = H5File.OpenRead(path))
                    Load(file);
                return;
            }

            // Non-standard container (magic line prefix): open a sub-stream
            // positioned at the start of the HDF5 header and let PureHDF read from there.
            using (var fs = File.OpenRead(path))
            {
                long pre;
                // A second pass over a freshly opened stream yields a readable HDF5 view; its
                // prefix length is what NotePrefix records.
                var h = ODIMHdf.OpenableHDF5(fs, out pre);
                if (h == null)
                    throw new InvalidDataException("Not an HDF5 file (no HDF5 signature in the first " + 1024 + " bytes).");
                // Here h is always disposed, because fs is owned by this constructor; NotePrefix
                // must run while fs is still open.
                using (h)
                {
                    NotePrefix(fs, pre);
                    using (var file = H5File.Open(h, leaveOpen: true))
                        Load(file);
                }
            }
        }

        /// <summary>
        /// Records the prefix length and a text description of the bytes before the HDF5 header for
        /// diagnostics.
        /// </summary>
        void NotePrefix(Stream s, long prefix)
        {
            SkippedPrefixBytes = prefix;
            SkippedPrefix = ODIMHdf.DescribePrefix(s, prefix);
        }

        /// <summary>
        /// Order matters: root attributes and NominalTime must be set before datasets are read,
        /// because datasets inherit /what /where /how and fall back to NominalTime for missing
        /// start times, and ReadRadarCharacteristics must run first so Nyquist velocity can be
        /// derived per scan.
        /// </summary>
        void Load(IH5Group root)
        {
            // --- root attributes ---
            var rootAtt = new ODIMAttributes("/", null);
            // The root group's own attributes are read separately from /what, since /Conventions
            // lives on the root itself.
            rootAtt.ReadAll(root, Warnings);
            Conventions = rootAtt.GetString("Conventions", "");
            ConventionsVersion = ParseConventionsVersion(Conventions);
            // The three root groups are read with no parent; they become the parents passed when
            // each datasetN reads its own what/where/how.
            RootWhat = ODIMAttributes.FromGroup(root, "/", "what", null, Warnings);
            RootWhere = ODIMAttributes.FromGroup(root, "/", "where", null, Warnings);
            RootHow = ODIMAttributes.FromGroup(root, "/", "how", null, Warnings);
            if (string.IsNullOrEmpty(Conventions)) Warnings.Add("Missing /Conventions attribute; assuming ODIM_H5/V2_x conventions.");

            H5RadVersion = RootWhat.GetString("version", "");
            // Fallback chain: /Conventions version first, then the number in /what/version, e.g.
            // "H5rad 2.2" gives 2.2; both failing leaves NaN, which makes NormaliseRstart guess
            // units from magnitude.
            if (double.IsNaN(ConventionsVersion))
                ConventionsVersion = ParseH5RadVersion(H5RadVersion);

            ObjectTypeRaw = RootWhat.GetString("object", "");
            ODIMObjectType ot;
            ObjectType = Enum.TryParse(ObjectTypeRaw, true, out ot) ? ot : ODIMObjectType.Unknown;

            // A null result means the date or time is missing or unparseable; nominal stays
            // nullable so the later refinement step can tell that case apart.
            DateTime? nominal = ODIMHdf.ParseDateTime(RootWhat.GetString("date", null), RootWhat.GetString("time", null));
            NominalTime = nominal ?? ODIMHdf.Epoch;

            Source = new ODIMSource(RootWhat.GetString("source", ""));
            // Checked on the group link itself, since the attribute reads above cannot distinguish
            // an empty group from a missing one.
            if (!root.LinkExists("what"))
                Warnings.Add("Root /what group missing (mandatory in ODIM_H5): object type, source and nominal time are not in the file.");

            // --- radar location ---
            if (string.IsNullOrEmpty(Source.Raw))
            {
                // Missing /what/source: recover it from the file name.
                string nm = ODIMSource.NameFromFileName(Options.FileNameHint);
                if (nm != null)
                {
                    // The recovered name is wrapped as a NOD: identifier so ODIMSource can parse
                    // it like a normal source string.
                    Source = new ODIMSource("NOD:" + nm);
                    SourceFromFileName = true;
                    Warnings.Add("No /what/source; radar name '" + nm + "' taken from the file name.");
                }
            }
            Latitude = RootWhere.GetDouble("lat", double.NaN);
            Longitude = RootWhere.GetDouble("lon", double.NaN);
            HeightMSL = RootWhere.GetDouble("height", double.NaN);
            // Site lookup is consulted only if either coordinate is missing, and only when the
            // caller supplied one.
            if ((double.IsNaN(Latitude) || double.IsNaN(Longitude)) && Options.SiteLookup != null)
            {
                double[] site = null;
                // Any exception from the caller's lookup is swallowed and treated as no entry.
                try { site = Options.SiteLookup(Source.BestName); } catch { }
                if (site != null && site.Length >= 2)
                {
                    Latitude = site[0]; Longitude = site[1];
                    // A third element is used as height only when /where/height was also missing,
                    // so a file height is never overwritten.
                    if (site.Length > 2 && double.IsNaN(HeightMSL)) HeightMSL = site[2];
                    LocationFromSiteLookup = true;
                    Warnings.Add("No radar location in the file; using the site table entry for '" + Source.BestName + "'.");
                }
            }

            // --- radar system characteristics ---
            ReadRadarCharacteristics(RootHow);

            // --- datasets ---
            int skippedDatasets = 0;
            // Indices come back numerically sorted, so dataset2 is processed before dataset10.
            foreach (int n in EnumerateIndexed(root, "dataset"))
            {
                string datasetName = "dataset" + n;
                // Each dataset's what/where/how get the root groups as parents, so attributes
                // missing locally can come from the root.
                var dsGroup = root.Group(datasetName);
                string dsPath = "/" + datasetName;

                var what = ODIMAttributes.FromGroup(dsGroup, dsPath, "what", RootWhat, Warnings);
                var where = ODIMAttributes.FromGroup(dsGroup, dsPath, "where", RootWhere, Warnings);
                var how = ODIMAttributes.FromGroup(dsGroup, dsPath, "how", RootHow, Warnings);

                // decide what this dataset is: polar (has nrays/nbins or object is a scan) vs cartesian (has xsize/projdef or object IMAGE/COMP/CVOL)
                bool isPolar = where.HasLocal("nbins") || where.HasLocal("nrays") || ObjectType == ODIMObjectType.PVOL || ObjectType == ODIMObjectType.SCAN
                               || ObjectType == ODIMObjectType.ELEV || ObjectType == ODIMObjectType.AZIM || ObjectType == ODIMObjectType.RAY;
                // Cartesian is only considered when the polar test fails, so a dataset is never
                // both; the polar test looks only at the dataset's own where (HasLocal), the
                // cartesian one uses Has.
                bool isCart = !isPolar && (where.Has("xsize") || where.Has("projdef") || ObjectType == ODIMObjectType.IMAGE || ObjectType == ODIMObjectType.COMP || ObjectType == ODIMObjectType.CVOL);

                // Datasets excluded by the options are counted so that the "No loadable datasets"
                // warning is not raised for a file that was deliberately filtered.
                if ((isPolar && !Options.LoadPolar) || (isCart && !Options.LoadCartesian)) { skippedDatasets++; continue; }

                try
                {
                    if (isPolar && Options.LoadPolar)
                        Scans.Add(LoadPolarScan(dsGroup, dsPath, n, what, where, how));
                    else if (isCart && Options.LoadCartesian)
                        Images.Add(LoadCartesian(dsGroup, dsPath, n, what, where, how));
                    else if (!isPolar && !isCart)
                        Warnings.Add(dsPath + ": skipped (object " + ObjectTypeRaw + ", product " + what.GetString("product", "?") + " not supported)");
                }
                catch (Exception ex)
                {
                    // A failing dataset only adds a warning; the loop continues with the next one.
                    Warnings.Add(dsPath + ": failed to load (" + ex.Message + ")");
                }
            }

            if (Scans.Count == 0 && Images.Count == 0 && skippedDatasets == 0)
                Warnings.Add("No loadable datasets found.");

            // refine nominal time from first scan if root empty
            if (!nominal.HasValue)
            {
                // Starts equal to Epoch are excluded because they are what scans received when
                // neither their own times nor NominalTime were known.
                var starts = Scans.Select(x => x.StartTime).Concat(Images.Select(x => x.StartTime)).Where(t => t > ODIMHdf.Epoch);
                if (starts.Any()) NominalTime = starts.Min();
            }

            // scans without coordinates: try per-dataset where (some files put geometry there)
            if (Scans.Count > 0 && (double.IsNaN(Latitude) || double.IsNaN(Longitude)))
            {
                // Per-dataset where is checked because the root location may be missing while
                // individual sweeps still carry lat/lon.
                bool anyLoc = Scans.Any(x => !double.IsNaN(x.Where.GetDouble("lat", double.NaN)) && !double.IsNaN(x.Where.GetDouble("lon", double.NaN)));
                if (!anyLoc) Warnings.Add("Radar location unknown (no lat/lon in /where or any datasetN/where): sweeps will load as not geolocated.");
            }
        }

        void ReadRadarCharacteristics(ODIMAttributes how)
        {
            // Frequency wins over wavelength when both are present and positive; each is converted
            // to the other via the speed of light.
            double freq = how.GetDouble("frequency", double.NaN);
            double wl = how.GetDouble("wavelength", double.NaN);          // ODIM defines wavelength in cm
            if (!double.IsNaN(freq) && freq > 0)
            {
                // Values under 1000 are taken as GHz: 2.835 becomes 2.835e9 Hz, giving a
                // wavelength of about 0.1057 m.
                if (freq < 1000) freq *= 1e9;     // GHz written as e.g. 2.835 → Hz
                FrequencyHz = freq;
                WavelengthM = SpeedOfLight / freq;
            }
            else if (!double.IsNaN(wl) && wl > 0)
            {
                // Centimetres to metres: 5.3 cm gives 0.053 m and about 5.66e9 Hz.
                WavelengthM = wl / 100.0;
                FrequencyHz = SpeedOfLight / WavelengthM;
            }
            // beamwH is preferred, with beamwidth as the fallback name.
            BeamWidthH = how.GetDouble("beamwH", how.GetDouble("beamwidth", double.NaN));
            BeamWidthV = how.GetDouble("beamwV", BeamWidthH);
            RadarSystem = how.GetString("system", "");
            Software = how.GetString("software", "");
            SoftwareVersion = how.GetString("sw_version", "");
            Simulated = string.Equals(how.GetString("simulated", "False"), "True", StringComparison.OrdinalIgnoreCase);
        }

        ODIMPolarScan LoadPolarScan(IH5Group dsGroup, string path, int n, ODIMAttributes what, ODIMAttributes where, ODIMAttributes how)
        {
            // Dataset what/where/how are stored on the scan so BuildRayGeometry and callers can
            // read extra attributes later.
            var s = new ODIMPolarScan { DatasetIndex = n, Path = path, What = what, Where = where, How = how };
            s.Product = what.GetString("product", "SCAN");
            // An ELEV object or a product named exactly "RHI" makes this a range-height scan;
            // everything else is treated as PPI.
            s.ScanMode = (ObjectType == ODIMObjectType.ELEV || s.Product == "RHI") ? ODIMScanMode.Rhi : ODIMScanMode.Ppi;
            s.ElevationAngle = where.GetDouble("elangle", 0);
            s.AzimuthAngle = where.GetDouble("az_angle", double.NaN);
            // -1 marks nbins/nrays as absent; they are filled from the data shape further down.
            s.NBins = (int)where.GetLong("nbins", -1);
            s.NRays = (int)where.GetLong("nrays", -1);
            s.A1Gate = (int)where.GetLong("a1gate", 0);
            s.RangeScaleM = where.GetDouble("rscale", double.NaN);
            // rstart is converted to metres here, which depends on ConventionsVersion having been
            // set in Load.
            s.RangeStartM = NormaliseRstart(where.GetDouble("rstart", 0), s.RangeScaleM);
            s.SectorStartAz = where.GetDouble("startaz", double.NaN);
            s.SectorStopAz = where.GetDouble("stopaz", double.NaN);
            // A sector needs both startaz and stopaz; a single one is ignored.
            s.IsSector = !double.IsNaN(s.SectorStartAz) && !double.IsNaN(s.SectorStopAz);
            double antSpeed = how.GetDouble("antspeed", how.GetDouble("rpm", double.NaN));
            // Only a negative antenna speed flips the rotation sense; otherwise Clockwise keeps
            // its default.
            if (!double.IsNaN(antSpeed) && antSpeed < 0) s.Clockwise = false;

            DateTime? t0 = ODIMHdf.ParseDateTime(what.GetString("startdate", null), what.GetString("starttime", null));
            DateTime? t1 = ODIMHdf.ParseDateTime(what.GetString("enddate", null), what.GetString("endtime", null));
            double e0 = how.GetDouble("startepochs", double.NaN), e1 = how.GetDouble("endepochs", double.NaN);
            // Start time fallback order: startdate/starttime strings, then how/startepochs, then
            // the file's NominalTime; end time falls back to epochs and then to the start time.
            s.StartTime = t0 ?? (double.IsNaN(e0) ? NominalTime : ODIMHdf.FromEpoch(e0));
            s.EndTime = t1 ?? (double.IsNaN(e1) ? s.StartTime : ODIMHdf.FromEpoch(e1));

            s.NyquistVelocity = how.GetDouble("NI", double.NaN);
            s.HighPRF = how.GetDouble("highprf", double.NaN);
            s.LowPRF = how.GetDouble("lowprf", double.NaN);
            // The low PRF is preferred for the unambiguous range; with 1000 Hz this gives
            // 299792458 / 2000 ≈ 149.9 km.
            double prf = !double.IsNaN(s.LowPRF) && s.LowPRF > 0 ? s.LowPRF : s.HighPRF;
            if (!double.IsNaN(prf) && prf > 0) s.UnambiguousRangeM = SpeedOfLight / (2 * prf);
            // Derived only when NI is absent and both high PRF and wavelength are known; e.g.
            // 0.053 m × 1000 Hz / 4 = 13.25 m/s.
            if (double.IsNaN(s.NyquistVelocity) && !double.IsNaN(s.HighPRF) && !double.IsNaN(WavelengthM))
                s.NyquistVelocity = WavelengthM * s.HighPRF / 4.0; // = wavelength * prf / 4

            // --- moments ---
            foreach (int k in EnumerateIndexed(dsGroup, "data"))
            {
                // LoadMoment returns null for filtered-out quantities and unreadable data, and
                // those are left out of Moments.
                var mom = LoadMoment(dsGroup, path, "data" + k, what, how);
                if (mom != null) s.Moments.Add(mom);
            }
            if (Options.LoadQuality)
                foreach (int k in EnumerateIndexed(dsGroup, "quality"))
                    s.Quality.Add(LoadQuality(dsGroup, path, "quality" + k, how));

            // The first moment with rows supplies the reference shape; where/nrays,nbins fill in
            // when absent and are overridden when they disagree, so the data shape always wins.
            var shape = s.Moments.FirstOrDefault(m => m.Rows > 0);
            if (shape != null)
            {
                if (s.NRays <= 0) s.NRays = shape.Rows;
                if (s.NBins <= 0) s.NBins = shape.Columns;
                if (shape.Rows != s.NRays || shape.Columns != s.NBins)
                {
                    Warnings.Add(path + ": where/nrays,nbins (" + s.NRays + "," + s.NBins + ") disagree with data (" + shape.Rows + "," + shape.Columns + "); using data shape.");
                    s.NRays = shape.Rows; s.NBins = shape.Columns;
                }
            }
            // A non-positive or missing range scale is replaced by 1000 m so later range
            // calculations stay finite.
            if (double.IsNaN(s.RangeScaleM) || s.RangeScaleM <= 0)
            {
                Warnings.Add(path + ": missing where/rscale, assuming 1000 m.");
                s.RangeScaleM = 1000.0;
            }

            // Must run after NRays is reconciled, because it sizes the per-ray arrays from NRays.
            BuildRayGeometry(s, how);
            return s;
        }

        /// <summary>ODIM_H5 before v2.4 stores rstart in kilometres; v2.4 and later in metres. Without a parseable version: guess from magnitude.</summary>
        double NormaliseRstart(double rstart, double rscale)
        {
            // Only the version picks the units; rscale is accepted but not used in this decision.
            if (double.IsNaN(rstart)) return 0;
            // The threshold sits just below 2.4 so a parsed 2.4 stored as 2.3999… still counts as
            // metres; e.g. version 2.3 and rstart 1.5 gives 1500 m.
            if (!double.IsNaN(ConventionsVersion))
                return ConventionsVersion >= 2.399999999 ? rstart : rstart * 1000.0;
            // version unknown: km-scale values (<=100) that are clearly not metres
            return rstart <= 100 ? rstart * 1000.0 : rstart;
        }

        void BuildRayGeometry(ODIMPolarScan s, ODIMAttributes how)
        {
            int rays = s.NRays;
            s.RayAzimuth = new double[rays];
            s.RayElevation = new double[rays];
            s.RayTime = new DateTime[rays];
            // The arrays are allocated even for zero rays so callers always find non-null arrays.
            if (rays <= 0) return;

            // Each per-ray array from /how is used only when its length equals the ray count; a
            // wrong-length array is ignored as if absent.
            double[] saz = how.GetDoubleArray("startazA");
            double[] eaz = how.GetDoubleArray("stopazA");
            double[] sel = how.GetDoubleArray("startelA");
            double[] eel = how.GetDoubleArray("stopelA");
            double[] elA = how.GetDoubleArray("elangles");

            if (s.ScanMode == ODIMScanMode.Ppi)
            {
                if (IsLen(saz, rays) && IsLen(eaz, rays))
                {
                    // With both start and stop azimuths, each ray is centred between them in the
                    // scan sense, e.g. 350° to 10° clockwise gives 0°.
                    for (int i = 0; i < rays; i++) s.RayAzimuth[i] = CircularMid(saz[i], eaz[i], s.Clockwise);
                    s.RayAnglesFromFile = true;
                }
                else if (IsLen(saz, rays))
                {
                    // With starts only, half a nominal step is added: 360 rays gives a 1° step, so
                    // a ray starting at 10° is centred at 10.5°.
                    double step = s.IsSector ? SectorSpan(s) / rays : 360.0 / rays;
                    for (int i = 0; i < rays; i++) s.RayAzimuth[i] = Wrap360(saz[i] + (s.Clockwise ? step : -step) / 2.0);
                    s.RayAnglesFromFile = true;
                }
                else if (s.IsSector)
                {
                    double span = SectorSpan(s);
                    // A sector with no per-ray angles is split evenly from its start: 30° to 90°
                    // clockwise with 60 rays gives 30.5°, 31.5°, ….
                    for (int i = 0; i < rays; i++) s.RayAzimuth[i] = Wrap360(s.SectorStartAz + (s.Clockwise ? 1 : -1) * (i + 0.5) * span / rays);
                }
                else                       // strictly evenly spaced full circle, no angles in file
                {
                    // 360 rays give centres 0.5°, 1.5°, … 359.5°, with ray 0 assumed to start at
                    // north.
                    for (int i = 0; i < rays; i++) s.RayAzimuth[i] = (i + 0.5) * 360.0 / rays;
                }

                // Elevation fallback order: mean of start/stop, start alone, how/elangles, then
                // the scan's single elevation angle.
                if (IsLen(sel, rays) && IsLen(eel, rays))
                    for (int i = 0; i < rays; i++) s.RayElevation[i] = 0.5 * (sel[i] + eel[i]);
                else if (IsLen(sel, rays))
                    for (int i = 0; i < rays; i++) s.RayElevation[i] = sel[i];
                else if (IsLen(elA, rays))
                    for (int i = 0; i < rays; i++) s.RayElevation[i] = elA[i];
                else
                    for (int i = 0; i < rays; i++) s.RayElevation[i] = s.ElevationAngle;
            }
            else // RHI
            {
                // RHI azimuth comes from where/az_angle, else the mean of per-ray start azimuths,
                // else 0.
                double az = !double.IsNaN(s.AzimuthAngle) ? s.AzimuthAngle : (IsLen(saz, rays) ? saz.Average() : 0);
                // Without per-ray elevations, rays are spread evenly from startel to stopel,
                // defaulting to 0° and 90°: 90 rays give 0.5°, 1.5°, ….
                double el0 = s.Where.GetDouble("startel", 0), el1 = s.Where.GetDouble("stopel", 90);
                for (int i = 0; i < rays; i++)
                {
                    s.RayAzimuth[i] = Wrap360(IsLen(saz, rays) && IsLen(eaz, rays) ? CircularMid(saz[i], eaz[i], true) : az);
                    if (IsLen(sel, rays) && IsLen(eel, rays)) s.RayElevation[i] = 0.5 * (sel[i] + eel[i]);
                    else if (IsLen(sel, rays)) s.RayElevation[i] = sel[i];
                    else if (IsLen(elA, rays)) s.RayElevation[i] = elA[i];
                    else s.RayElevation[i] = el0 + (i + 0.5) * (el1 - el0) / rays;
                }
                // If where/az_angle was absent, the scan's azimuth becomes the mean of the
                // computed ray azimuths.
                s.AzimuthAngle = double.IsNaN(s.AzimuthAngle) ? s.RayAzimuth.Average() : s.AzimuthAngle;
                // For RHI only elevation arrays count as file-provided angles, since elevation is
                // what varies along the sweep.
                s.RayAnglesFromFile = IsLen(sel, rays) || IsLen(elA, rays);
            }

            // per-ray times
            double[] st = how.GetDoubleArray("startT") ?? how.GetDoubleArray("startazT");
            // startT/stopT are preferred, with startazT/stopazT as alternative names.
            double[] et = how.GetDoubleArray("stopT") ?? how.GetDoubleArray("stopazT");
            if (IsLen(st, rays))
            {
                for (int i = 0; i < rays; i++)
                    s.RayTime[i] = ODIMHdf.FromEpoch(IsLen(et, rays) ? 0.5 * (st[i] + et[i]) : st[i]);
                s.RayTimesFromFile = true;
                return;
            }
            double e0 = ODIMHdf.ToEpoch(s.StartTime), e1 = ODIMHdf.ToEpoch(s.EndTime);
            // When the end is not after the start, a span of rays × 0.001 epoch units is used so
            // synthetic ray times still increase.
            double span2 = e1 > e0 ? e1 - e0 : rays * 0.001;
            // the first ray in time is ray a1gate, so count time positions from there:
            int a1 = ((s.A1Gate % rays) + rays) % rays;
            for (int i = 0; i < rays; i++)
            {
                // Clockwise, ray a1 gets slot 0 and the index rises with time: with a1 = 90, ray
                // 91 is slot 1 and ray 89 is slot 359.
                int k = ((i - a1) % rays + rays) % rays;     // position in time starting at a1gate
                // Counter-clockwise the index falls with time: with a1 = 90, ray 89 is slot 1 and
                // ray 91 is slot 359.
                if (!s.Clockwise) k = ((a1 - i) % rays + rays) % rays;
                s.RayTime[i] = ODIMHdf.FromEpoch(e0 + (k + 0.5) * span2 / rays);
            }
        }

        ODIMMoment LoadMoment(IH5Group dsGroup, string dsPath, string name, ODIMAttributes dsWhat, ODIMAttributes dsHow)
        {
            var g = dsGroup.Group(name);
            string path = dsPath + "/" + name;
            var mom = new ODIMMoment { Path = path, What = ODIMAttributes.FromGroup(g, path, "what", dsWhat, Warnings), How = ODIMAttributes.FromGroup(g, path, "how", dsHow, Warnings) };
            // Missing quantity defaults to the group name upper-cased, e.g. "DATA1".
            mom.Quantity = mom.What.GetString("quantity", name.ToUpperInvariant());
            mom.Units = ODIMQuantities.GetUnits(mom.Quantity);
            // The quantity filter runs before any data is read, so skipped moments cost no array
            // read and yield null.
            if (Options.Quantities != null && !Options.Quantities.Contains(mom.Quantity, StringComparer.OrdinalIgnoreCase)) return null;
            mom.Gain = mom.What.GetDouble("gain", 1);
            mom.Offset = mom.What.GetDouble("offset", 0);
            mom.NoData = mom.What.GetDouble("nodata", double.NaN);
            mom.Undetect = mom.What.GetDouble("undetect", double.NaN);
            // Zero gain would collapse every value to the offset, so it is replaced by 1 with a
            // warning.
            if (mom.Gain == 0) { Warnings.Add(path + ": gain = 0, using 1."); mom.Gain = 1; }

            if (!g.LinkExists("data")) { Warnings.Add(path + ": no 'data' dataset."); return null; }
            var ds = g.Dataset("data");
            ulong[] dims = ds.Space.Dimensions;
            // Only 2-D arrays are accepted; any other rank drops the moment with a warning.
            if (dims.Length != 2) { Warnings.Add(path + "/data: expected 2-D data, got rank " + dims.Length + "."); return null; }
            mom.Rows = (int)dims[0]; mom.Columns = (int)dims[1];
            // Records the on-disk element type, e.g. "uint8" or "float32", regardless of whether
            // data is read.
            mom.StorageType = DescribeType(ds.Type);
            // In metadata-only mode Data is not filled but Rows and Columns are still set from the
            // dataspace.
            if (!Options.MetadataOnly)
                mom.Data = ReadScaled(ds, mom.Rows, mom.Columns, mom.Gain, mom.Offset, mom.NoData, mom.Undetect);

            // Moment-level quality groups inherit the moment's own how and are loaded alongside
            // the dataset-level ones.
            if (Options.LoadQuality)
                foreach (int k in EnumerateIndexed(g, "quality"))
                    mom.Quality.Add(LoadQuality(g, path, "quality" + k, mom.How));
            return mom;
        }

        ODIMQuality LoadQuality(IH5Group parent, string parentPath, string name, ODIMAttributes inheritHow)
        {
            var g = parent.Group(name);
            string path = parentPath + "/" + name;
            var q = new ODIMQuality { Path = path };
            // Quality what/how are read without a parent, so nothing is inherited from the moment
            // or dataset.
            q.What = ODIMAttributes.FromGroup(g, path, "what", null, Warnings);
            q.How = ODIMAttributes.FromGroup(g, path, "how", null, Warnings);
            // Task defaults to the group name, e.g. "quality1".
            q.Task = q.How.GetString("task", name);
            q.Gain = q.What.GetDouble("gain", 1);
            q.Offset = q.What.GetDouble("offset", 0);
            if (g.LinkExists("data") && !Options.MetadataOnly)
            {
                var ds = g.Dataset("data");
                ulong[] dims = ds.Space.Dimensions;
                // Non-2-D quality data is skipped silently, leaving Values unset.
                if (dims.Length == 2)
                    q.Values = ReadScaled(ds, (int)dims[0], (int)dims[1], q.Gain, q.Offset, double.NaN, double.NaN);
            }
            return q;
        }

        ODIMCartesianProduct LoadCartesian(IH5Group dsGroup, string path, int n, ODIMAttributes what, ODIMAttributes where, ODIMAttributes how)
        {
            var p = new ODIMCartesianProduct { DatasetIndex = n, Path = path, What = what, Where = where, How = how };
            // Product defaults to the root object type text when what/product is missing.
            p.Product = what.GetString("product", ObjectTypeRaw);
            p.ProductName = what.GetString("prodname", "");
            p.ProductParameter = what.GetDouble("prodpar", double.NaN);
            p.ProjDef = where.GetString("projdef", "");
            p.XSize = (int)where.GetLong("xsize", -1);
            p.YSize = (int)where.GetLong("ysize", -1);
            p.XScale = where.GetDouble("xscale", double.NaN);
            p.YScale = where.GetDouble("yscale", double.NaN);
            p.LL_Lon = where.GetDouble("LL_lon", double.NaN); p.LL_Lat = where.GetDouble("LL_lat", double.NaN);
            p.UL_Lon = where.GetDouble("UL_lon", double.NaN); p.UL_Lat = where.GetDouble("UL_lat", double.NaN);
            p.UR_Lon = where.GetDouble("UR_lon", double.NaN); p.UR_Lat = where.GetDouble("UR_lat", double.NaN);
            p.LR_Lon = where.GetDouble("LR_lon", double.NaN); p.LR_Lat = where.GetDouble("LR_lat", double.NaN);
            DateTime? t0 = ODIMHdf.ParseDateTime(what.GetString("startdate", null), what.GetString("starttime", null));
            DateTime? t1 = ODIMHdf.ParseDateTime(what.GetString("enddate", null), what.GetString("endtime", null));
            // Unlike polar scans, cartesian times have no epoch fallback: missing dates go
            // straight to NominalTime.
            p.StartTime = t0 ?? NominalTime;
            p.EndTime = t1 ?? p.StartTime;

            foreach (int k in EnumerateIndexed(dsGroup, "data"))
            {
                var mom = LoadMoment(dsGroup, path, "data" + k, what, how);
                if (mom != null) p.Moments.Add(mom);
            }
            var shape = p.Moments.FirstOrDefault(m => m.Rows > 0);
            if (shape != null)
            {
                // xsize maps to columns and ysize to rows; as for scans, the data shape overrides
                // disagreeing where values.
                if (p.XSize <= 0) p.XSize = shape.Columns;
                if (p.YSize <= 0) p.YSize = shape.Rows;
                if (shape.Columns != p.XSize || shape.Rows != p.YSize)
                {
                    Warnings.Add(path + ": where/xsize,ysize disagree with data shape; using data shape.");
                    p.XSize = shape.Columns; p.YSize = shape.Rows;
                }
            }
            if (string.IsNullOrEmpty(p.ProjDef)) Warnings.Add(path + ": no where/projdef; grid cannot be georeferenced.");
            return p;
        }

        // ---------- data readout ----------

        /// <summary>Reads a 2-D dataset as float32, applying gain/offset and substituting the no-data and undetect values.</summary>
        float[][] ReadScaled(IH5Dataset ds, int rows, int cols, double gain, double offset, double nodata, double undetect)
        {
            ulong[] dims;
            // The returned values are indexed row by row as r × cols + c, using the rows and cols
            // passed in.
            double[] raw = ODIMHdf.ReadNumericDataset(ds, out dims);
            float noSentinel = Options.NoDataValue, unSentinel = Options.UndetectValue;
            bool hasND = !double.IsNaN(nodata), hasUN = !double.IsNaN(undetect);
            var result = new float[rows][];
            for (int r = 0; r < rows; r++)
            {
                var row = new float[cols];
                int e = r * cols;
                for (int c = 0; c < cols; c++)
                {
                    double v = raw[e + c];
                    // Raw NaN and nodata map to Options.NoDataValue; nodata is tested before
                    // undetect, so a value equal to both becomes no-data.
                    if (double.IsNaN(v) || (hasND && v == nodata)) row[c] = noSentinel;
                    else if (hasUN && v == undetect) row[c] = unSentinel;
                    else row[c] = (float)(offset + gain * v);
                }
                result[r] = row;
            }
            return result;
        }

        static string DescribeType(PureHDF.IH5DataType t)
        {
            // Fixed-point and floating types are named from signedness and byte size, e.g. 2-byte
            // signed gives "int16"; other classes return the class name.
            if (t.Class == PureHDF.H5DataTypeClass.FixedPoint)
                return (t.FixedPoint.IsSigned ? "int" : "uint") + (t.Size * 8);
            if (t.Class == PureHDF.H5DataTypeClass.FloatingPoint)
                return "float" + (t.Size * 8);
            return t.Class.ToString();
        }

        // ---------- small helpers ----------

        /// <summary>Indices N of the children named prefixN (data1, data2…), in ascending order.</summary>
        static IEnumerable<int> EnumerateIndexed(IH5Group g, string prefix)
        {
            // Collected into a list and sorted so callers get numeric order, e.g. data2 before
            // data10, regardless of the order the library lists children.
            var idx = new List<int>();
            foreach (var child in g.Children())
            {
                string nm = child.Name;
                // Names must be longer than the prefix and start with it; "what" and the bare
                // prefix are skipped.
                if (nm.Length <= prefix.Length || !nm.StartsWith(prefix, StringComparison.Ordinal)) continue;
                int k;
                // NumberStyles.None rejects signs and spaces; with prefix "data", "dataset1"
                // leaves "set1" and is skipped.
                if (int.TryParse(nm.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out k)) idx.Add(k);
            }
            idx.Sort();
            return idx;
        }

        static bool IsLen(double[] a, int n) { return a != null && a.Length == n; }

        /// <summary>
        /// Maps any angle into [0, 360): -10 gives 350 and 360 gives 0.
        /// </summary>
        static double Wrap360(double a) { a %= 360; if (a < 0) a += 360; return a; }

        /// <summary>Mid-angle between two azimuths measured in the scan sense (CW if <paramref name="clockwise"/>).</summary>
        static double CircularMid(double a, double b, bool clockwise)
        {
            a = Wrap360(a); b = Wrap360(b);
            // Delta is positive clockwise and negative counter-clockwise: a = 10, b = 350
            // counter-clockwise gives -20 and a midpoint of 0.
            double delta = clockwise ? Wrap360(b - a) : -Wrap360(a - b);
            // Only reachable clockwise, since the counter-clockwise delta is at most 360 in size
            // but never below -360; e.g. 10° to 350° clockwise is 340, replaced by -20, mid 0°.
            if (Math.Abs(delta) > 180) // ambiguous; treat as the short way
                delta = (Wrap360(b - a) > 180 ? Wrap360(b - a) - 360 : Wrap360(b - a));
            return Wrap360(a + delta / 2.0);
        }

        static double SectorSpan(ODIMPolarScan s)
        {
            // Span is measured in the rotation sense: 30° to 90° clockwise gives 60°, and 90° to
            // 30° counter-clockwise also gives 60°.
            double span = s.Clockwise ? Wrap360(s.SectorStopAz - s.SectorStartAz) : Wrap360(s.SectorStartAz - s.SectorStopAz);
            // Equal start and stop azimuths are read as a full circle rather than an empty sector.
            return span == 0 ? 360.0 : span;
        }

        /// <summary>"ODIM_H5/V2_3" → 2.3 ; NaN if unparseable.</summary>
        static double ParseConventionsVersion(string conv)
        {
            if (string.IsNullOrEmpty(conv)) return double.NaN;
            int i = conv.IndexOf("/V", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return double.NaN;
            // Text after "/V" has underscores turned into dots, so "ODIM_H5/V2_3" becomes "2.3".
            string v = conv.Substring(i + 2).Replace('_', '.');
            double d;
            return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : double.NaN;
        }

        /// <summary>"H5rad 2.2" → 2.2 (takes the token after the last space); NaN if unparseable.</summary>
        static double ParseH5RadVersion(string ver)
        {
            if (string.IsNullOrEmpty(ver)) return double.NaN;
            string[] parts = ver.Split(' ');
            double d;
            // Only the final space-separated token is parsed; a trailing space leaves an empty
            // token and gives NaN.
            return double.TryParse(parts[parts.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : double.NaN;
        }

        /// <summary>
        /// Answers whether a stream holds ODIM_H5 data: a /Conventions starting with "ODIM_H5"
        /// means yes, one starting with "CF" means no, otherwise the file must have root /what and
        /// dataset1 with a /what/object that parses as an ODIMObjectType.
        /// </summary>
        public static bool IsODIM(Stream s)
        {
            if (s == null) return false;
            // The position is saved so the finally block can restore it; any exception while
            // probing yields false.
            long pos = s.Position;
            long prefix; Stream h = null;
            try
            {
                h = ODIMHdf.OpenableHDF5(s, out prefix);
                if (h == null) return false;
                using (var file = H5File.Open(h, leaveOpen: true))
                {
                    if (file.AttributeExists("Conventions"))
                    {
                        var att = file.Attribute("Conventions");
                        object c = ODIMHdf.ReadAttribute(att);
                        if (c is string && ((string)c).StartsWith("ODIM_H5", StringComparison.OrdinalIgnoreCase)) return true;
                        if (c is string && ((string)c).StartsWith("CF", StringComparison.OrdinalIgnoreCase)) return false;
                    }
                    if (file.LinkExists("what") && file.LinkExists("dataset1"))
                    {
                        var what = file.Group("what");
                        if (what.AttributeExists("object"))
                        {
                            object o = ODIMHdf.ReadAttribute(what.Attribute("object"));
                            ODIMObjectType t;
                            return o is string && Enum.TryParse((string)o, true, out t);
                        }
                    }
                }
            }
            catch { }
            finally
            {
                if (h != null && !ReferenceEquals(h, s)) h.Dispose();
                s.Position = pos;
            }
            return false;
        }

        static public string GetSensorName(MemoryStream m)
        {
            return GetSensorName(m, null);
        }

        /// <summary>System name extracted from an ODIM stream, e.g. "NAT (S)": /what/source first, falling back to the file name.</summary>
        static public string GetSensorName(MemoryStream m, string fileName)
        {
            long prefix;
            var h = ODIMHdf.OpenableHDF5(m, out prefix);
            // "ODIM" is returned when no HDF5 signature is found.
            if (h == null) return "ODIM";
            try
            {
                // The inner overload does the reading; the finally block disposes any separate
                // stream and rewinds m to 0 on every path.
                return GetSensorName(h, m, fileName);
            }
            finally
            {
                if (!ReferenceEquals(h, m)) h.Dispose();
                m.Position = 0;
            }
        }

        static string GetSensorName(Stream h, MemoryStream m, string fileName)
        {
            using (var file = H5File.Open(h, leaveOpen: true))
            {
                // A null warnings list is passed because this lightweight probe has nowhere to
                // report problems.
                ODIMAttributes what = ODIMAttributes.FromGroup(file, "/", "what", null, null);
                ODIMAttributes how = ODIMAttributes.FromGroup(file, "/", "how", null, null);
                ODIMSource src = new ODIMSource(what.GetString("source", ""));
                string name = src.BestName;
                // The file-name fallback applies only when /what/source is empty.
                if (string.IsNullOrEmpty(src.Raw)) name = ODIMSource.NameFromFileName(fileName) ?? name;
                double freq = how.GetDouble("frequency", double.NaN);       // ODIM_H5: Hz (older writers: GHz)
                if (double.IsNaN(freq))
                {
                    double wl = how.GetDouble("wavelength", double.NaN);    // ODIM_H5: cm
                    // Wavelength is used only when frequency is absent: 10 cm gives about 2.998e9
                    // Hz, so the name gets " (S)".
                    if (!double.IsNaN(wl) && wl > 0) freq = SpeedOfLight / (wl / 100.0);
                }
                else if (freq < 1000) freq *= 1e9;
                m.Position = 0;
                if (double.IsNaN(freq)) return name;
                string band = BandLetter(freq);
                // The band suffix is added only when the letter is non-empty, giving for example
                // "NAT (S)".
                return name + (band.Length > 0 ? " (" + band + ")" : "");
            }
        }

        /// <summary>IEEE radar band letter for a frequency in Hz ("U" if outside the listed bands).</summary>
        public static string BandLetter(double frequencyHz)
        {
            // Each band includes its lower edge and excludes its upper: 2e9 Hz is "S", 8e9 Hz is
            // "X", 0.5e9 Hz is "U".
            double ghz = frequencyHz / 1e9;
            if (ghz >= 1 && ghz < 2) return "L";
            if (ghz >= 2 && ghz < 4) return "S";
            if (ghz >= 4 && ghz < 8) return "C";
            if (ghz >= 8 && ghz < 12) return "X";
            if (ghz >= 12 && ghz < 18) return "Ku";
            if (ghz >= 18 && ghz < 26.5) return "K";
            if (ghz >= 26.5 && ghz < 40) return "Ka";
            if (ghz >= 40 && ghz < 75) return "V";
            if (ghz >= 75 && ghz < 110) return "W";
            return "U";
        }

        // ---------- diagnostics ----------

        public string Describe()
        {
            var sb = new StringBuilder();
            // First line: conventions, object type, radar name, UTC-formatted nominal time and,
            // when known, the frequency in GHz to three decimals.
            sb.AppendLine(Conventions + " " + ObjectTypeRaw + " " + Source.BestName + " " + NominalTime.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture) + (double.IsNaN(FrequencyHz) ? "" : " " + (FrequencyHz / 1e9).ToString("0.000", CultureInfo.InvariantCulture) + " GHz"));
            // Scans and images are listed via their own ToString, then warnings, each prefixed
            // with "!".
            foreach (var sc in Scans) sb.AppendLine("  " + sc);
            foreach (var im in Images) sb.AppendLine("  " + im);
            foreach (var w in Warnings) sb.AppendLine("  ! " + w);
            return sb.ToString();
        }
    }
}
