/*
 * Turns radar sweep data from several sources (DORADESweep, SigmetRAWFile, UFVolume,
 * CFRadialVolume, PolarSweepData and a list of NormanNC files) into one list of Ray objects. Each
 * ray carries per-product gate arrays, Nyquist and unambiguous-range lists, a rotation angle, a
 * tilt angle and a radar position. Each source constructor fills RadarInfo, clamps it with
 * BoundGeography and BoundMetadata, appends rays through AddRay and ends in FinishImport.
 * FinishImport sorts the rays by time, refreshes the beam statistics, optionally culls or repairs
 * rays, and builds the angle lookup table, extrema and name. The static From... factories pick the
 * concrete subclass from scan mode and platform, and return null when none fits.
 */
using System;
using System.Collections.Generic;
using Gavaghan.Geodesy;
using GURU2.Data.DataSources;
using System.Linq;
using System.Windows.Media.Media3D;
using System.Drawing;
using static GURU.Core.Data.Georeference.NMEA;

namespace GURU2.Data
{
    public abstract class Sweep : DatasetLayer
    {
        /// <summary>
        /// QC level passed to FinishImport. None skips all culling. Standard runs the static,
        /// sparse, off-angle and excess-rotation culls. DOW95 runs those too and then the rotation
        /// repair and unordered-ray removal. No constructor in this class selects DOW95; they
        /// choose None or Standard from an App setting, and the PolarSweepData path always uses
        /// None.
        /// </summary>
        private enum RayQC
        {
            None,
            Standard,
            DOW95
        }

        /// <summary>
        /// Site, frequency, beam width and name. Every constructor builds it first and then passes
        /// it through BoundGeography and BoundMetadata, so later code can rely on latitude and
        /// longitude being within range.
        /// </summary>
        public Radar RadarInfo;
        /// <summary>
        /// After FinishImport this list is sorted by ray time. The QC steps only remove rays or
        /// rewrite rotation angles, so the time order is kept.
        /// </summary>
        public List<Ray> Rays = new List<Ray>();
        /// <summary>
        /// The total count of gates in one ray of the sweep (gates beyond the number of raw gates are padded with no data flags).
        /// </summary>
        protected int GateCount = -1;
        /// <summary>
        /// Angular spacing beyond which an incoming ray should not be snapped to this sweep.
        /// </summary>
        public float RayTolerance = float.NegativeInfinity;
        /// <summary>
        /// Set by UpdateBeamStatistics from the separations between consecutive rays. FinishImport
        /// then recomputes it from plain absolute differences and replaces a zero result, because
        /// AngleDivisor is derived from it.
        /// </summary>
        public double MedianAngularSpacing = float.NegativeInfinity;
        /// <summary>
        /// Median of every ray's ActualTiltAngle. UpdateBeamStatistics also copies it into
        /// FixedTiltAngle.
        /// </summary>
        public double MedianActualAngle = float.NegativeInfinity;
        /// <summary>
        /// Starts as the fixed angle from the file header. Each call to UpdateBeamStatistics
        /// overwrites it with the median measured tilt, so CullNonFixedAngle compares rays against
        /// that median rather than the header value.
        /// </summary>
        public double FixedTiltAngle;
        /// <summary>
        /// Sum of the separations between consecutive rays, in degrees. FinishImport treats a value
        /// of 360 or more as a full circle and trims trailing rays until it drops below 360.
        /// </summary>
        public double TotalRotation = double.NegativeInfinity;
        public int SwpNum = -1;
        public int CutNum = -1;  //Index of sweep in RadarData.SwpFile.Sweeps
        /// <summary>
        /// Among the constructors shown, only the DORADE one assigns SwpNum, CutNum and VolNum.
        /// </summary>
        public int VolNum = -1;
        /// <summary>
        /// Only the PolarSweepData constructor sets this, from psd.SourceSweepIndex.
        /// </summary>
        public int SourceSweep = -1;
        public int RotatesClockwise = -1;
        /// <summary>
        /// Cleared by BoundGeography when the position is out of range and the backup site is used.
        /// The CF/Radial constructor reads it to decide whether to look up a deployed position.
        /// </summary>
        public bool Geolocated = true;
        public bool isLastSweep;
        /// <summary>
        /// Bucket width in degrees for RayLookupTable, always twice MedianAngularSpacing as set in
        /// FinishImport.
        /// </summary>
        protected float AngleDivisor;
        /// <summary>
        /// Maps an angle bucket to a ray index, with -1 for an empty bucket. It is built at the end
        /// of FinishImport.
        /// </summary>
        protected int[] RayLookupTable;
        public bool ProductsRenamed;
        public bool isVolumeStart;  // True if this is the first sweep of a new volume.
        public bool isVolumeEnd;    // True if this is the last sweep of a volume.
        /// <summary>
        /// Next index AddRay hands out. IndexRays renumbers the rays but does not change this
        /// counter.
        /// </summary>
        private int RayIndex;

        public abstract int GetRotationDirection();

        public abstract void GetBeamAdjacency(out List<byte> NextAdjacency, out List<byte> PrevAdjacency);

        /// <summary>
        /// Subclasses implement these angle lookups. RayLookupTable and AngleDivisor, built in
        /// FinishImport, are available to them as protected state.
        /// </summary>
        public abstract int GetRay(double Angle);
        public abstract int GetCloseRay(double Angle, double Tolerance);
        public abstract int GetClosestRay(double Angle);

        #region GPU Memory Usage

        public abstract long GetTotalMemoryUsageBytes();

        public abstract long GetTextureMemoryUsageBytes();

        public abstract long GetGeometryMemoryUsageBytes();

        public abstract long GetDataMemoryUsageBytes();

        #endregion

        public abstract override void Dispose();

        public abstract override string GetDescription();

        public abstract GIS.BeamGeometry GeometryToTarget(double Azimuth, double Elevation, double Range);

        public abstract GIS.BeamGeometry GeometryFromTarget(double X, double Y);

        protected abstract GlobalCoordinates GeometryToRender(double Azimuth, double Elevation, double Range);

        /// <summary>
        /// Adds the provided ray to the end of the sweep's ray list, assigning it an appropriate index.
        /// This should be the only function used to add rays, and should be called in order of time.
        /// </summary>
        /// <param name="r">The ray to add to the sweep.</param>
        public void AddRay(Ray r)
        {
            // The index is the arrival order. FinishImport later sorts by time and calls
            // IndexRays, so the final index reflects time order, not file order.
            r.Index = RayIndex++;
            Rays.Add(r);
        }

        /// <summary>
        /// Sets each ray's index according to the order of the list (0 through n(-1)). This
        /// function should be used if rays are sorted or culled after being added.
        /// </summary>
        public void IndexRays()
        {
            // Needed after any reorder, because the index stored in each ray must match its
            // position in Rays.
            for (int a = 0; a < Rays.Count; a++)
            {
                Rays[a].Index = a;
            }
        }

        public override int GetProductCode(string Product)
        {
            // Returns the position of the first matching product name, or -1 when the name is
            // absent. Products and each ray's moment list share this order, so the result also
            // indexes a ray's moments.
            if (Products.Contains(Product))
            {
                return Products.IndexOf(Product);
            }

            return -1;
        }

        #region Basic Sweep Stats Functions

        /// <summary>
        /// A function that computes relevant statistics about the sweep as a whole after the sweep has finished constructing.
        /// </summary>
        public override void UpdateExtrema()
        {
            // Both dictionaries are cleared first because Add below would throw on a product name
            // already present. The same holds if Products itself repeats a name.
            Minima.Clear();
            Maxima.Clear();

            for (int r = 0; r < Rays.Count; r++)
            {
                // Each ray's Minima and Maxima are indexed by product position p below, so each
                // ray must hold one entry per product in Products order.
                Rays[r].UpdateExtrema();
            }

            for (int p = 0; p < Products.Count; p++)
            {
                float min = float.PositiveInfinity;
                float max = float.NegativeInfinity;

                for (int r = 0; r < Rays.Count; r++)
                {
                    float rmin = Rays[r].Minima[p];
                    float rmax = Rays[r].Maxima[p];
                    // Negative infinity marks no data and is skipped, as is NaN. A product with no
                    // valid gate in any ray keeps min = +∞ and max = -∞.
                    if (!float.IsNegativeInfinity(rmin) && !float.IsNaN(rmin) && rmin < min)
                    {
                        min = rmin;
                    }

                    if (!float.IsNegativeInfinity(rmax) && !float.IsNaN(rmax) && rmax > max)
                    {
                        max = rmax;
                    }
                }

                Minima.Add(Products[p], min);
                Maxima.Add(Products[p], max);
            }
        }

        public void UpdateBeamStatistics()
        {
            // There is one separation per adjacent pair, so n rays give n-1 entries. With no rays
            // the size is -1 and the array allocation throws, so at least one ray is required.
            double[] rayAngularSpacing = new double[Rays.Count() - 1];
            MedianAngularSpacing = float.NegativeInfinity;
            TotalRotation = float.NegativeInfinity;

            for (int r = 0; r < Rays.Count() - 1; r++)
            {
                // Spacing is measured on RotationAngle, which is azimuth for PPI rays and
                // elevation for RHI rays, so the same statistics serve both scan types.
                rayAngularSpacing[r] = (float)Utilities.AngleMath.GetAzimuthalSeparation(Rays[r].RotationAngle, Rays[r + 1].RotationAngle);
            }

            MedianAngularSpacing = Utilities.Statistics.Median(rayAngularSpacing);

            MedianActualAngle = Utilities.Statistics.Median(Rays.Select(x => x.ActualTiltAngle));
            // This always replaces FixedTiltAngle with the median measured tilt. For example, a
            // header angle of 0.5 with rays tilted around 0.48 ends up as 0.48. UpdateFixedAngle
            // only prints a note when the change exceeds 0.5 degrees.
            UpdateFixedAngle(MedianActualAngle);
            // The total is used by FinishImport to detect a sweep that covers 360 degrees or more.
            TotalRotation = rayAngularSpacing.Sum();
        }

        #endregion

        #region Import

        private void BoundGeography()
        {
            // Converts a 0–360 longitude to -180–180; for example, 265 becomes -95. A value of
            // exactly 360 is not shifted and fails the range check below.
            if (RadarInfo.Longitude > 180d && RadarInfo.Longitude < 360d) //Longitude defined 0-360
            {
                RadarInfo.Longitude -= 360d;
            }
            // NaN fails every comparison here and passes through unchanged. The PolarSweepData
            // constructor therefore maps NaN to negative infinity so that this check catches it.
            if (RadarInfo.Latitude > 90d || RadarInfo.Latitude < -90d || RadarInfo.Longitude > 180d || RadarInfo.Longitude < -180d)
            {
                RadarInfo.Latitude = 40.036896d; //NCAR site as backup
                RadarInfo.Longitude = -105.228476d;
                RadarInfo.AltitudeMSL = 1613d;
                Geolocated = false;
            }
        }

        private void BoundMetadata()
        {
            // Values below -500 are taken as missing and set to zero. A beam width under 0.1
            // degree is replaced by 1 degree because RayTolerance and CullNonFixedAngle use it.
            if (RadarInfo.AltitudeMSL < -500d)
            {
                RadarInfo.AltitudeMSL = 0d;
            }

            if (RadarInfo.AntennaHeightAGL < -500d)
            {
                RadarInfo.AntennaHeightAGL = 0d;
            }

            if (RadarInfo.BeamWidth < 0.1d)
            {
                RadarInfo.BeamWidth = 1d;
            }
        }

        protected Sweep()
        {
        }

        /// <summary>
        /// Builds a sweep from a parsed DORADE sweep. Products follow the key order of
        /// swp.DataByProduct, and rays that lack any product are skipped.
        /// </summary>
        protected Sweep(DORADESweep swp, DataFile df)
        {
            RadarInfo = new Radar(swp.RadarInfo.Frequency);
            RadarInfo.AltitudeMSL = swp.RadarInfo.AltitudeMSL;
            RadarInfo.AntennaHeightAGL = 0d;
            RadarInfo.AntennaHeading = swp.RadarInfo.AntennaHeading;
            RadarInfo.AntennaSpeed = swp.RadarInfo.AntennaSpeed;
            RadarInfo.BeamWidth = swp.RadarInfo.BeamWidth;
            RadarInfo.Frequency = swp.RadarInfo.Frequency;
            RadarInfo.Latitude = swp.RadarInfo.Latitude;
            RadarInfo.Longitude = swp.RadarInfo.Longitude;
            RadarInfo.Name = swp.RadarInfo.Name;

            float rotate = 0f;
            // For sweeps dated within one short, fixed range of days, radars whose names start
            // with "cow1" get a fixed position and a 359.9-degree azimuth offset, and those
            // starting with "dow6" get a 178.8-degree offset. The offset is added to every ray
            // azimuth below.
            if (swp.VolumeDescriptionBlock.Year == 2022 && swp.VolumeDescriptionBlock.Month == 4 &&
                swp.VolumeDescriptionBlock.Day > 12 && swp.VolumeDescriptionBlock.Day < 15)
            {
                if (RadarInfo.Name.ToLower().StartsWith("cow1"))
                {
                    RadarInfo.Latitude = 36.442701;
                    RadarInfo.Longitude = -89.893030;
                    rotate = 359.9f;
                }

                if (RadarInfo.Name.ToLower().StartsWith("dow6"))
                {
                    rotate = 180f - 1.2f;
                }
            }

            Dictionary<string, double> correctionFactors = new Dictionary<string, double>();

            // Clamping runs after the name-based overrides above, so an overridden position is
            // also range-checked.
            BoundGeography();
            BoundMetadata();
            FixedTiltAngle = swp.SweepInformationBlock.FixedAngle;
            SwpNum = swp.RadarInfo.SwpNum;
            CutNum = swp.RadarInfo.SwpNum;
            VolNum = swp.RadarInfo.VolNum;

            Dictionary<string, float> prodMin = new Dictionary<string, float>();
            Dictionary<string, float> prodMax = new Dictionary<string, float>();
            int maxGateCount = -1;

            Units = new Dictionary<string, string>();
            foreach (string p in swp.ParameterDictionary.Keys)
            {
                Units.Add(p, swp.ParameterDictionary[p].Units);
            }

            // Products are added in the key order of DataByProduct. fData below takes Values from
            // the same dictionary, so fData[f] lines up with Products[f] and with the order of
            // each ray's moments.
            foreach (string p in swp.DataByProduct.Keys)
            {
                prodMax.Add(p, float.NegativeInfinity);
                prodMin.Add(p, float.PositiveInfinity);
                Products.Add(p);
            }

            List<FieldData>[] fData = swp.DataByProduct.Values.ToArray();

            int RayCount = swp.PublicRays.Count;
            // RDB and MaxGates are only read inside the ray loop, so the null and zero used for an
            // empty sweep are never dereferenced.
            RadarDescription RDB = RayCount > 0 ? swp.RadarDescriptionBlocks.First() : null;
            // MaxGates is the gate count of the first product of the first ray. It is stored
            // unchanged on every ray.
            int MaxGates = RayCount > 0 ? swp.PublicRays[0].Products[swp.PublicRays[0].Products.Keys.ElementAt(0)].Data.Length : 0;
            for (int r = 0; r < RayCount; r++)
            {
                // A sweep cut short can end on a ray whose data never arrived; that ray is left out.
                if (swp.PublicRays[r].Products.Count < fData.Length) continue;
                List<float[]> moments = new List<float[]>(fData.Length);
                for (int f = 0; f < fData.Length; f++)
                {
                    // fData[f] is indexed by the same ray number r as PublicRays, so both lists
                    // must have the same ray order.
                    FieldData g = fData[f][r];
                    float[] dat = g.Data;
                    moments.Add(dat);
                    // maxGateCount is a running maximum. Each ray stores the largest length seen
                    // up to and including itself, not the maximum over the whole sweep.
                    if (dat.Length > maxGateCount)
                    {
                        maxGateCount = dat.Length;
                    }

                    // correctionFactors is created empty above, so this offset step adds nothing
                    // unless entries are put into the dictionary.
                    if (correctionFactors.Count > 0)
                    {
                        if (correctionFactors.TryGetValue(g.Name, out double cf))
                        {
                            for (int i = 0; i < dat.Length; i++)
                            {
                                float val = dat[i];
                                if (!float.IsNegativeInfinity(val) && !float.IsNaN(val))
                                {
                                    dat[i] += (float)cf;
                                }
                            }
                        }
                    }
                }

                // Time is built from January 1 of the volume year plus (JulianDay - 1) days and
                // then the clock fields. For example, JulianDay 32 at 10:05:03.250 gives February
                // 1, 10:05:03.250.
                DateTime start = new DateTime((int)swp.VolumeDescriptionBlock.Year, 1, 1, 0, 0, 0);
                start = start.AddDays(swp.PublicRays[r].RYIB.JulianDay - 1);
                start = start.AddHours(swp.PublicRays[r].RYIB.Hour);
                start = start.AddMinutes(swp.PublicRays[r].RYIB.Minute);
                start = start.AddSeconds(swp.PublicRays[r].RYIB.Second);
                DateTime time = start.AddMilliseconds(swp.PublicRays[r].RYIB.Milliseconds);

                Ray ray = new Ray(
                    azimuth: swp.PublicRays[r].RYIB.Azimuth + rotate,
                    elevation: swp.PublicRays[r].RYIB.Elevation,
                    time: time,
                    firstGate: swp.GetGateStart(),
                    gateSize: swp.GetGateSize(),
                    moments: moments
                );
                ray.SourceRay = swp.PublicRays[r].SourceIdx;
                // The scan mode comes from the first radar description block and applies to every
                // ray. An unlisted mode throws NotImplementedException and aborts the whole sweep.
                DORADEScanMode RYB_Mode = swp.RadarDescriptionBlocks[0].ScanMode;
                switch (RYB_Mode)
                {
                    case DORADEScanMode.PPI:
                    case DORADEScanMode.Surveillance:
                        ray.RotationAngle = ray.Azimuth;
                        ray.ActualTiltAngle = ray.RawElevation;
                        ray.RadarLocation = new GlobalPosition(
                            new GlobalCoordinates(
                                swp.RadarDescriptionBlocks[0].Latitude, swp.RadarDescriptionBlocks[0].Longitude),
                                RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL);
                        break;
                    case DORADEScanMode.RHI:
                        // For RHI the roles swap: elevation is the angle that sweeps and azimuth
                        // is the fixed tilt, so spacing and lookup work on elevation.
                        ray.RotationAngle = ray.RawElevation;
                        ray.ActualTiltAngle = ray.Azimuth;
                        ray.RadarLocation = new GlobalPosition(
                            new GlobalCoordinates(
                                swp.RadarDescriptionBlocks[0].Latitude, swp.RadarDescriptionBlocks[0].Longitude),
                                RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL);
                        break;
                    case DORADEScanMode.VerticalSweep:
                        // Vertical sweeps take the rotation angle and position from each ray's own
                        // ASIB block, because the platform can move. Tilt is the sweep's fixed
                        // angle, and the altitude is multiplied by 1000.
                        ray.RotationAngle = swp.PublicRays[r].ASIB.RotationAngle;
                        ray.ActualTiltAngle = swp.SweepInformationBlock.FixedAngle;
                        ray.RadarLocation = new GlobalPosition(
                            new GlobalCoordinates(
                                swp.PublicRays[r].ASIB.Latitude, swp.PublicRays[r].ASIB.Longitude),
                                swp.PublicRays[r].ASIB.AltitudeASL * 1000d);
                        break;
                    case DORADEScanMode.VerticalScan:
                        ray.RotationAngle = ray.Azimuth;
                        ray.ActualTiltAngle = ray.RawElevation;
                        ray.RadarLocation = new GlobalPosition(
                            new GlobalCoordinates(
                                swp.RadarDescriptionBlocks[0].Latitude, swp.RadarDescriptionBlocks[0].Longitude),
                                RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL);
                        break;
                    default:
                        throw new NotImplementedException();
                }

                foreach (string p in swp.PublicRays[r].Products.Keys)
                {
                    // Each product gets its own Nyquist velocity when the parameter gives a
                    // positive value; otherwise the radar description block's value is used.
                    // Unambiguous range always comes from the block, multiplied by 1000.
                    if (swp.ParameterDictionary[p].NyquistVelocity > 0f)
                    {
                        ray.NyquistVelocity.Add(swp.ParameterDictionary[p].NyquistVelocity);
                    }
                    else
                    {
                        ray.NyquistVelocity.Add(RDB.NyquistVelocity);
                    }
                    ray.UnambiguousRange.Add(RDB.UnambiguousRange * 1000f);
                }

                ray.GateCount = maxGateCount;
                ray.MaxGates = MaxGates;

                AddRay(ray);
            }

            // The App setting decides whether this format gets Standard QC. Any value other than 1
            // means no culling.
            RayQC QC = RayQC.None;
            if (App.RayQC_Default_DORADE == 1)
            {
                QC = RayQC.Standard;
            }

            FinishImport(QC);
        }

        /// <summary>
        /// Builds one sweep of a Sigmet RAW file. Products are taken from GetProductNames and the
        /// data from the matching entries of GetIngestibleProducts.
        /// </summary>
        protected Sweep(SigmetRAWFile RAW, DataFile df, int SweepIndex)
        {
            // The header frequency is in GHz, so it is multiplied by 1e9 to give Hz. For example,
            // 5.6 gives 5.6e9.
            float freq = (float)(RAW.ProductHeader.ProductEnd.FrequencyGHz * 1000000000d);
            RadarInfo = new Radar(freq);
            RadarInfo.AltitudeMSL = RAW.ProductHeader.ProductEnd.AltitudeMSL;
            RadarInfo.AntennaHeightAGL = RAW.ProductHeader.ProductEnd.AntennaHeightAGL;
            RadarInfo.AntennaHeading = 0;
            RadarInfo.AntennaSpeed = 0;
            RadarInfo.BeamWidth = 1;
            RadarInfo.Latitude = RAW.ProductHeader.ProductEnd.Latitude;
            RadarInfo.Longitude = RAW.ProductHeader.ProductEnd.Longitude;
            // The name field can hold trailing NUL characters; they are trimmed so that later name
            // checks and labels match.
            RadarInfo.Name = SigmetRAWFile.GetRadarName(RAW.ProductHeader).Trim('\0');

            BoundGeography();
            BoundMetadata();
            FixedTiltAngle = RAW.IngestDataHeaders[SweepIndex][0].FixedAngle;


            List<int> IngestibleProducts = RAW.GetIngestibleProducts();

            int FirstRay = 0;
            // The ray count comes from the first ingestible product's array for this sweep. The
            // other products are expected to have at least as many entries.
            int LastRay = RAW.SweepData[SweepIndex][IngestibleProducts[0]].Length - 1;

            Dictionary<string, float> prodMin = new Dictionary<string, float>();
            Dictionary<string, float> prodMax = new Dictionary<string, float>();
            int maxGateCount = -1;
            List<string> Names = RAW.GetProductNames();
            List<string> ProductUnits = RAW.GetProductUnits();
            Products = Names.ToList();

            Units = new Dictionary<string, string>();
            for (int n = 0; n < Names.Count; n++)
            {
                Units.Add(Names[n], ProductUnits[n]);
            }

            foreach (string s in Names)
            {
                prodMax.Add(s, float.NegativeInfinity);
                prodMin.Add(s, float.PositiveInfinity);
            }

            // Iterate through all rays
            for (int r = FirstRay; r <= LastRay; r++)
            {
                bool missingData = false;
                // Names[i] is paired with IngestibleProducts[i], so the two lists must have the
                // same length and order. A ray missing any product is dropped entirely, which
                // keeps every ray's moment list aligned with Products.
                for (int i = 0; i < Names.Count; i++)
                {
                    if (RAW.SweepData[SweepIndex][IngestibleProducts[i]][r] == null)
                    {
                        missingData = true;
                    }
                }

                if (missingData)
                {
                    continue;
                }

                List<float[]> moments = new List<float[]>();
                // Get each set of gates
                for (int i = 0; i < Names.Count; i++)
                {
                    // Get product index in RAW data
                    int p = IngestibleProducts[i];

                    // Copy array into a new array
                    // Constrics array to the actual gate count information
                    // GateDataItemCounts[p][r] is the same as RayHeaders[r].RayConfiguration.NumberNewSegmentDataItems[p]
                    float[] gates = new float[RAW.SweepData[SweepIndex][p][r].ActualGateCount];
                    Array.ConstrainedCopy(RAW.SweepData[SweepIndex][p][r].Data, 0, gates, 0, gates.Length);
                    moments.Add(gates);

                    if (gates.Length > maxGateCount)
                    {
                        maxGateCount = gates.Length;
                    }
                }

                DateTime start = RAW.ProductHeader.ProductConfiguration.SweepTime.Time;

                // Every ray starts at the sweep time. When a per-ray millisecond table is long
                // enough, that ray's offset is added; otherwise the ray keeps the sweep start
                // time.
                if (RAW.HRDMilliseconds != null && RAW.HRDMilliseconds.Count > r)
                {
                    start = start.AddMilliseconds(RAW.HRDMilliseconds[r]);
                }

                int prod1 = IngestibleProducts[0];

                Ray ray = new Ray(
                    azimuth: RAW.SweepData[SweepIndex][prod1][r].Azimuth,
                    elevation: RAW.SweepData[SweepIndex][prod1][r].Elevation,
                    time: start,
                    firstGate: RAW.ProductHeader.ProductEnd.RangeToFirstGate,
                    gateSize: RAW.ProductHeader.ProductEnd.ComputedGateSize,
                    moments: moments
                );
                ray.SourceRay = r;
                // Codes 1 and 4 are handled like a PPI, code 2 like an RHI, and code 7 like an
                // airborne sweep with attitude correction. Codes 3 and 5 leave the rotation angle,
                // tilt and location as the Ray constructor set them, and any other code throws.
                ushort ScanMode = RAW.IngestHeader.TaskConfiguration.TaskScanInfo.AntennaScanMode;

                switch (ScanMode)
                {
                    case 1:
                    case 4:
                        ray.RotationAngle = ray.Azimuth;
                        ray.ActualTiltAngle = ray.RawElevation;
                        // A per-ray position is used when the HRD latitude table covers this ray;
                        // otherwise every ray sits at the header site.
                        if (RAW.HRDLatitudes.Count() > r)
                        {
                            ray.RadarLocation = new GlobalPosition(
                                new GlobalCoordinates(RAW.HRDLatitudes[r], RAW.HRDLongitudes[r]), RAW.HRDAltitudes[r]);
                        }
                        else
                        {
                            ray.RadarLocation = new GlobalPosition(new GlobalCoordinates(
                                RadarInfo.Latitude, RadarInfo.Longitude), RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL);
                        }
                        break;
                    case 2:
                        ray.RotationAngle = ray.RawElevation;
                        ray.ActualTiltAngle = ray.Azimuth;
                        ray.RadarLocation = new GlobalPosition(
                            new GlobalCoordinates(
                                RadarInfo.Latitude, RadarInfo.Longitude),
                                RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL);
                        break;
                    case 3:
                    case 5:
                        break;
                    case 7:
                        ray.RotationAngle = RAW.SweepData[SweepIndex][IngestibleProducts[0]][r].Elevation;
                        ray.ActualTiltAngle = RAW.SweepData[SweepIndex][IngestibleProducts[0]][r].Azimuth;

                        // With INS tables present, a ray beyond their end reuses the last INS
                        // entry and prints a warning. With no INS tables at all, the ray falls
                        // back to the header site without pitch, roll or heading correction.
                        if (RAW.HRDLatitudes.Count() > 0)
                        {
                            if (RAW.HRDLatitudes.Count() > r)
                            {
                                ray.RadarLocation = new GlobalPosition(
                                    new GlobalCoordinates(RAW.HRDLatitudes[ray.SourceRay], RAW.HRDLongitudes[ray.SourceRay]), RAW.HRDAltitudes[ray.SourceRay]);
                                // CorrectTypeY receives pitch, roll and heading from the same
                                // table row as the position, indexed by SourceRay, which equals r
                                // here.
                                ray.CorrectTypeY(RAW.HRDPitches[ray.SourceRay], RAW.HRDRolls[ray.SourceRay], RAW.HRDHeadings[ray.SourceRay]);
                            }
                            else
                            {
                                ray.RadarLocation = new GlobalPosition(
                                    new GlobalCoordinates(RAW.HRDLatitudes.Last(), RAW.HRDLongitudes.Last()), RAW.HRDAltitudes.Last());
                                ray.CorrectTypeY(RAW.HRDPitches.Last(), RAW.HRDRolls.Last(), RAW.HRDHeadings.Last());
                                Program.Print(Color.Yellow, "SigmetRAW", "WARNING: Ray " + r + " lacks INS data (" + RAW.HRDLatitudes.Count() + ")");
                            }
                        }
                        else
                        {
                            ray.RadarLocation = new GlobalPosition(
                                new GlobalCoordinates(RadarInfo.Latitude, RadarInfo.Longitude),
                                    RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL);
                        }
                        break;
                    default:
                        throw new NotImplementedException();
                }

                for (int p = 0; p < Names.Count; p++)
                {
                    // Sigmet supplies one Nyquist velocity and one unambiguous range per file, so
                    // every product of every ray gets the same pair.
                    ray.NyquistVelocity.Add((float)RAW.ProductHeader.ProductEnd.NyquistVelocity);
                    ray.UnambiguousRange.Add((float)RAW.ProductHeader.ProductEnd.UnambiguousRange);
                }

                ray.GateCount = maxGateCount;
                ray.MaxGates = maxGateCount; // so RawMoments isn't padded in Render_2D_Data
                ray.GateCount = maxGateCount;
                // MaxGates ends as the longest moment array of this ray, replacing the running
                // maximum assigned two lines earlier.
                ray.MaxGates = ray.Moments.Max(x => x.Length);
                AddRay(ray);
            }

            RayQC QC = RayQC.None;
            if (App.RayQC_Default_SigmetRAW == 1)
            {
                QC = RayQC.Standard;
            }

            FinishImport(QC);
        }

        /// <summary>
        /// Builds one sweep of a UF volume. Radar metadata and the frequency come from the first
        /// ray of the whole volume, and all rays are placed at that site.
        /// </summary>
        protected Sweep(UFVolume UF, DataFile df, int SweepIndex)
        {
            float freq = (float)UF.Rays[0].FieldHeaders[0].Frequency;
            RadarInfo = new Radar(freq);
            RadarInfo.AltitudeMSL = UF.Rays[0].MandatoryHeader.AntennaHeightASL;
            RadarInfo.AntennaHeightAGL = 0;
            RadarInfo.AntennaHeading = 0;
            RadarInfo.AntennaSpeed = 0;
            RadarInfo.BeamWidth = 1;
            RadarInfo.Latitude = UF.Rays[0].MandatoryHeader.Latitude;
            RadarInfo.Longitude = UF.Rays[0].MandatoryHeader.Longitude;
            RadarInfo.Name = UF.Rays[0].MandatoryHeader.RadarName;

            BoundGeography();
            BoundMetadata();
            FixedTiltAngle = UF.Sweeps[SweepIndex][0].MandatoryHeader.FixedAngle;

            double FrequencyHz = 299792458; //Speed of light

            // Both values are computed once from the first ray's first field header, using the PRT
            // converted to seconds and the wavelength converted to meters. Every ray and product
            // below receives the same Nyquist and Unambig pair.
            double PRF = UF.Rays[0].FieldHeaders[0].PRTMicroseconds / 1000000; //Microseconds -> s
            double WavelengthMeters = UF.Rays[0].FieldHeaders[0].WavelengthCentimeters / 100;

            double Nyquist = WavelengthMeters / 64 / 4 / PRF;
            double Unambig = FrequencyHz * PRF / 2;

            int FirstRay = 0;
            int LastRay = UF.Sweeps[SweepIndex].Count - 1;
            // Data types come from the first ray's data header. Each ray's Data[i] is read by the
            // same position i, so all rays must list their fields in this order.
            List<string> UF_sourcemoments = UF.Rays[0].DataHeader.DataTypes.ToList();

            List<string> CFnames = new List<string>();
            List<string> CFUnits = new List<string>();

            foreach (string m in UF_sourcemoments)
            {
                switch (m)
                {
                    case "VF":
                    case "VE":
                    case "VR":
                    case "VT":
                    case "VP":
                        // Only the first velocity-type field becomes "VEL"; later ones keep their
                        // source code. For example, VR followed by VE yields "VEL" and "VE", which
                        // keeps names unique.
                        if (!CFnames.Contains("VEL"))
                        {
                            CFnames.Add("VEL");
                            CFUnits.Add("m/s");
                        }
                        else
                        {
                            CFnames.Add(m);
                            CFUnits.Add("m/s");
                        }
                        break;
                    case "DM":
                        CFnames.Add("DM");
                        CFUnits.Add("dBm");
                        break;
                    case "SW":
                        CFnames.Add("SW");
                        CFUnits.Add("m/s");
                        break;
                    case "DR":
                        CFnames.Add("ZDR");
                        CFUnits.Add("dB");
                        break;
                    case "ZT":
                    case "CZ":
                    case "DZ":
                        CFnames.Add(m);
                        CFUnits.Add("dBZ");
                        break;
                    case "RH":
                        CFnames.Add("RHO");
                        CFUnits.Add("");
                        break;
                    case "PH":
                        CFnames.Add("PHI");
                        CFUnits.Add("deg");
                        break;
                    case "KD":
                        CFnames.Add("KDP");
                        CFUnits.Add("deg/km");
                        break;
                    case "LH":
                        CFnames.Add("LDR_H");
                        CFUnits.Add("dB");
                        break;
                    case "LV":
                        CFnames.Add("LDR_V");
                        CFUnits.Add("dB");
                        break;
                    case "SQ":
                        CFnames.Add("SQI");
                        CFUnits.Add("");
                        break;
                    default:
                        CFnames.Add(m);
                        CFUnits.Add("");
                        break;
                }
            }
            Units = new Dictionary<string, string>();
            for (int n = 0; n < CFnames.Count; n++)
            {
                // Units.Add throws on a repeated name, so two source fields that map to the same
                // name (for example, DZ twice) would abort the import.
                Units.Add(CFnames[n], CFUnits[n]);
            }
            Products = CFnames.ToList();

            Dictionary<string, float> prodMin = new Dictionary<string, float>();
            Dictionary<string, float> prodMax = new Dictionary<string, float>();
            foreach (string s in CFnames)
            {
                prodMax.Add(s, float.NegativeInfinity);
                prodMin.Add(s, float.PositiveInfinity);
            }

            int maxGateCount = -1;

            for (int r = FirstRay; r <= LastRay; r++)
            {
                List<float[]> moments = new List<float[]>();
                // Get each set of gates
                for (int i = 0; i < CFnames.Count; i++)
                {
                    float[] gates = new float[UF.Sweeps[SweepIndex][r].Data[i].Length];
                    Array.ConstrainedCopy(UF.Sweeps[SweepIndex][r].Data[i], 0, gates, 0, gates.Length);
                    moments.Add(gates);

                    if (gates.Length > maxGateCount)
                    {
                        maxGateCount = gates.Length;
                    }
                }

                // UF headers carry whole seconds only, so rays within the same second share a
                // timestamp and keep their relative order through the time sort.
                DateTime start = new DateTime((int)UF.Sweeps[SweepIndex][r].MandatoryHeader.Year,
                                              (int)UF.Sweeps[SweepIndex][r].MandatoryHeader.Month,
                                              (int)UF.Sweeps[SweepIndex][r].MandatoryHeader.Day,
                                              (int)UF.Sweeps[SweepIndex][r].MandatoryHeader.Hour,
                                              (int)UF.Sweeps[SweepIndex][r].MandatoryHeader.Minute,
                                              (int)UF.Sweeps[SweepIndex][r].MandatoryHeader.Second);

                UFMandatoryHeader mh = UF.Sweeps[SweepIndex][r].MandatoryHeader;
                UFFieldHeader fd = UF.Sweeps[SweepIndex][r].FieldHeaders[0];

                Ray ray = new Ray(
                    azimuth: mh.Azimuth,
                    elevation: mh.Elevation,
                    time: start,
                    firstGate: fd.StartRangeMeters,
                    gateSize: fd.GateSize,
                    moments: moments
                );
                ray.SourceRay = r;
                ray.RotationAngle = ray.Azimuth;
                ray.ActualTiltAngle = ray.RawElevation;
                ray.RadarLocation = new GlobalPosition(new GlobalCoordinates(
                    RadarInfo.Latitude, RadarInfo.Longitude), RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL);

                for (int p = 0; p < CFnames.Count; p++)
                {
                    ray.NyquistVelocity.Add((float)Nyquist);
                    ray.UnambiguousRange.Add((float)Unambig);
                }

                ray.GateCount = maxGateCount;
                ray.MaxGates = maxGateCount;
                AddRay(ray);
            }

            RayQC QC = RayQC.None;
            if (App.RayQC_Default_UFVolume == 1)
            {
                QC = RayQC.Standard;
            }

            FinishImport(QC);
        }

        /// <summary>
        /// Builds one sweep of a CF/Radial volume. Site values come from index 0 of the position
        /// arrays, and frequency falls back to negative infinity when the file lists none.
        /// </summary>
        protected Sweep(CFRadialVolume cf, DataFile df, int SweepIndex)
        {
            float freq = float.NegativeInfinity;
            if (cf.Frequencies != null)
            {
                freq = cf.Frequencies[0];
            }

            RadarInfo = new Radar(freq);
            RadarInfo.AltitudeMSL = cf.Altitude[0];
            RadarInfo.AntennaHeightAGL = 0;
            RadarInfo.AntennaHeading = 0;
            RadarInfo.AntennaSpeed = 0;
            RadarInfo.BeamWidth = 1;
            RadarInfo.Latitude = cf.Latitude[0];
            RadarInfo.Longitude = cf.Longitude[0];
            RadarInfo.Name = cf.RadarName;

            BoundGeography();
            BoundMetadata();

            // For live data, OverridePosition always replaces the site with the deployed radar's
            // position. Without it, the deployment is consulted only when BoundGeography fell back
            // to the backup site.
            if (df.CorrectLiveData)
            {
                if (df.OverridePosition)
                {
                    Operations.DeployedRadar r = Operations.Deployment.GetRadar(df.SensorName);
                    if (r != null)
                    {
                        RadarInfo.Latitude = r.Latitude;
                        RadarInfo.Longitude = r.Longitude;
                        RadarInfo.AltitudeMSL = r.Altitude;
                        Program.Print(Color.LawnGreen, "cf-geo", "override: " + RadarInfo.Latitude + " " + RadarInfo.Longitude);
                    }
                }
                else
                {
                    if (!Geolocated)
                    {
                        Operations.DeployedRadar r = Operations.Deployment.GetRadar(df.SensorName);
                        if (r != null)
                        {
                            // FixTime is compared with the current Unix time in seconds minus
                            // 43200, so only a fix from the last 12 hours is used. For example, a
                            // fix six hours old is accepted, but one thirteen hours old is not.
                            // Geolocated is not reset here.
                            if (r.FixTime > (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds - 12 * 60 * 60)
                            {
                                RadarInfo.Latitude = r.Latitude;
                                RadarInfo.Longitude = r.Longitude;
                                RadarInfo.AltitudeMSL = r.Altitude;
                                Program.Print(Color.LawnGreen, "cf-geo", "geolocate: " + RadarInfo.Latitude + " " + RadarInfo.Longitude);
                            }
                        }
                    }
                }
            }

            if (df.CorrectLiveData)
            {
                if (df.OverrideRadarName != null)
                {
                    RadarInfo.Name = df.OverrideRadarName;
                }

            }

            FixedTiltAngle = cf.FixedAngles[SweepIndex];


            int FirstRayIndex = 0;
            // By default the whole azimuth array is one sweep. When this is not sweep 0 or the
            // file has sweep end indices, the start and end index arrays bound the rays, inclusive
            // at both ends.
            int LastRayIndex = cf.Azimuths.Length - 1;

            if (SweepIndex > 0 || cf.SweepEndIndices != null)
            {
                FirstRayIndex = cf.SweepStartIndices[SweepIndex];
                LastRayIndex = cf.SweepEndIndices[SweepIndex];
            }

            Dictionary<string, float> prodMin = new Dictionary<string, float>();
            Dictionary<string, float> prodMax = new Dictionary<string, float>();
            int maxGateCount = -1;
            Units = new Dictionary<string, string>();
            // cf.Moments, cf.Units and cf.Data share their order, so Products[i] and each ray's
            // moment i refer to the same field.
            for (int n = 0; n < cf.Moments.Length; n++)
            {
                Units.Add(cf.Moments[n], cf.Units[n]);
            }
            foreach (string s in cf.Moments)
            {
                prodMax.Add(s, float.NegativeInfinity);
                prodMin.Add(s, float.PositiveInfinity);
                Products.Add(s);
            }

            for (int r = FirstRayIndex; r <= LastRayIndex; r++)
            {
                List<float[]> moments = new List<float[]>();
                // Get each set of gates
                for (int i = 0; i < cf.Moments.Length; i++)
                {
                    float[] gates = new float[cf.Data[i][r].Length];
                    Array.ConstrainedCopy(cf.Data[i][r], 0, gates, 0, gates.Length);
                    moments.Add(gates);

                    if (gates.Length > maxGateCount)
                    {
                        maxGateCount = gates.Length;
                    }
                }

                // Ray time is the volume start plus the per-ray offset in seconds from cf.Times.
                DateTime start = cf.StartTime.AddSeconds(cf.Times[r]);

                double rotationAngle = cf.Azimuths[r];

                if (df.CorrectLiveData)
                {
                    if (df.UseNMEAData)
                    {
                        // The heading query uses the first ray already added as its reference
                        // time, or this ray's own time when it is the first.
                        DateTime now = start;
                        if (Rays.Count > 0)
                        {
                            now = Rays[0].Time;
                        }

                        double hdg = GetHeading(now, start);

                        // The georeference mode picks the offset added to the azimuth: the
                        // NMEA-derived heading for GPSBearing, the app's override heading for
                        // CompassHeading and Manual, and the data file's platform heading for
                        // Deployment. The sum is then passed through BoundAngle.
                        if (App.NMEAGeoreference == GeoreferenceType.GPSBearing)
                        {                            
                            rotationAngle += hdg;
                            rotationAngle = Utilities.AngleMath.BoundAngle(rotationAngle);
                        }
                        else if (App.NMEAGeoreference == GeoreferenceType.CompassHeading)
                        {
                            rotationAngle += App.NMEAOverrideHeading;
                            rotationAngle = Utilities.AngleMath.BoundAngle(rotationAngle);
                        }
                        else if (App.NMEAGeoreference == GeoreferenceType.Deployment)
                        {
                            rotationAngle += df.PlatformHeading;
                            rotationAngle = Utilities.AngleMath.BoundAngle(rotationAngle);
                        }
                        else if (App.NMEAGeoreference == GeoreferenceType.Manual)
                        {
                            rotationAngle += App.NMEAOverrideHeading;
                            rotationAngle = Utilities.AngleMath.BoundAngle(rotationAngle);
                        }
                    }
                }

                Ray ray = new Ray(
                    azimuth: rotationAngle,
                    elevation: cf.Elevations[r],
                    time: start,
                    firstGate: cf.RangeToFirstGate[r],
                    gateSize: cf.GateSize[r],
                    moments: moments
                );
                ray.SourceRay = r;

                // The position comes straight from the file's arrays, not from RadarInfo, so the
                // deployment and name overrides above do not move the rays. Per-ray entries
                // replace the first entry when the arrays are long enough.
                ray.RadarLocation = new GlobalPosition(
                    new GlobalCoordinates((Angle)cf.Latitude[0], (Angle)cf.Longitude[0]), cf.Altitude[0]);

                if (cf.Latitude.Length > r)
                {
                    ray.RadarLocation = new GlobalPosition(
                        new GlobalCoordinates((Angle)cf.Latitude[r], (Angle)cf.Longitude[r]), cf.Altitude[r]);
                }

                // A file with fewer scan-mode entries than sweeps falls back to entry 0. Because
                // SweepIndex itself is reassigned, the fallback also affects the later fixed-angle
                // lookup for axis_y rays.
                if (SweepIndex >= cf.ScanMode.Length)
                {
                    SweepIndex = 0;
                }

                switch (cf.PrimaryAxis)
                {
                    case "axis_z":
                        // For axis_z, only the listed PPI-like and RHI mode strings set the
                        // rotation angle and tilt. Any other mode string, like an unknown primary
                        // axis, leaves them as the Ray constructor set them.
                        if (cf.ScanMode[SweepIndex] == "azimuth_surveillance" || cf.ScanMode[SweepIndex] == "PPI" || cf.ScanMode[SweepIndex] == "ppi"
                             || cf.ScanMode[SweepIndex] == "sector")
                        {
                            ray.RotationAngle = ray.Azimuth;
                            ray.ActualTiltAngle = ray.Elevation;
                        }
                        else if (cf.ScanMode[SweepIndex] == "RHI" || cf.ScanMode[SweepIndex] == "rhi")
                        {
                            ray.RotationAngle = ray.Elevation;
                            ray.ActualTiltAngle = ray.Azimuth;
                        }
                        break;
                    case "axis_y":
                    case "axis_y_prime":
                        // For axis_y platforms the rotation angle comes from the file's own
                        // per-ray array, and the tilt is the sweep's fixed angle.
                        ray.RotationAngle = cf.RotationAngles[r];
                        ray.ActualTiltAngle = cf.FixedAngles[SweepIndex];
                        break;
                    default:
                        break;
                }

                for (int p = 0; p < cf.Moments.Length; p++)
                {
                    ray.NyquistVelocity.Add(cf.NyquistVelocity[0]);
                    ray.UnambiguousRange.Add(cf.UnambiguousRange[0]);
                }

                ray.GateCount = maxGateCount;
                ray.MaxGates = maxGateCount;
                AddRay(ray);
            }

            // For radars named "COW1", a start time within the 12 hours after a fixed instant
            // replaces RadarInfo's site. The rays keep the positions already assigned above.
            if (RadarInfo.Name.StartsWith("COW1"))
            {
                double hoursSince = (GetStartTime() - new DateTime(2022, 4, 13, 15, 0, 0)).TotalHours;
                if (hoursSince >= 0 && hoursSince < 12)
                {
                    RadarInfo.Latitude = 36.442701;
                    RadarInfo.Longitude = -89.898303;
                }
            }

            RayQC QC = RayQC.None;
            if (App.RayQC_Default_CFRadial == 1)
            {
                QC = RayQC.Standard;
            }

            FinishImport(QC);
        }

        public static Sweep FromPolarSweepData(DataSeries ds, DataFile df, PolarSweepData psd, ref int CurrentOperation)
        {
            // A missing source, or one with no rays or no products, yields null. Only PPI and RHI
            // modes produce a sweep; any other mode also yields null.
            if (psd == null || psd.RayCount == 0 || psd.Products.Count == 0)
            {
                return null;
            }

            switch (psd.Mode)
            {
                case PolarSweepMode.PPI:
                    return new GeoreferencedPPI(psd, df);
                case PolarSweepMode.RHI:
                    return new RHI(psd, df);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds a sweep from already-decoded polar data. NaN fields are mapped to fallbacks
        /// before clamping, and no QC culling is applied.
        /// </summary>
        protected Sweep(PolarSweepData psd, DataFile df)
        {
            RadarInfo = new Radar(double.IsNaN(psd.FrequencyHz) ? float.NegativeInfinity : psd.FrequencyHz);
            RadarInfo.AltitudeMSL = double.IsNaN(psd.AltitudeMSL) ? 0 : psd.AltitudeMSL;
            RadarInfo.AntennaHeightAGL = 0;
            RadarInfo.AntennaHeading = 0;
            RadarInfo.AntennaSpeed = 0;
            RadarInfo.BeamWidth = double.IsNaN(psd.BeamWidthDeg) ? 1 : psd.BeamWidthDeg;
            // NaN coordinates become negative infinity so that BoundGeography rejects them,
            // substitutes the backup site and clears Geolocated. NaN itself would pass its range
            // checks unchanged.
            RadarInfo.Latitude = double.IsNaN(psd.Latitude) ? float.NegativeInfinity : psd.Latitude;
            RadarInfo.Longitude = double.IsNaN(psd.Longitude) ? float.NegativeInfinity : psd.Longitude;
            RadarInfo.Name = psd.RadarName;

            // df can be null here; the name override applies only when a data file with live
            // correction and an override name is given.
            if (df != null && df.CorrectLiveData && df.OverrideRadarName != null)
            {
                RadarInfo.Name = df.OverrideRadarName;
            }

            BoundGeography();
            BoundMetadata();
            FixedTiltAngle = psd.FixedAngle;
            SourceSweep = psd.SourceSweepIndex;
            FileInfo = df;

            Units = new Dictionary<string, string>();
            for (int p = 0; p < psd.Products.Count; p++)
            {
                Products.Add(psd.Products[p]);
                // The indexer is used for units, so a repeated product name overwrites its unit
                // instead of throwing. Products still receives both entries.
                Units[psd.Products[p]] = psd.Units[p];
            }

            int MaxGates = psd.MaxGates;

            // Built after clamping, so every ray shares one position object that reflects any
            // fallback site.
            GlobalPosition RadarPosition = new GlobalPosition(
                new GlobalCoordinates((Angle)RadarInfo.Latitude, (Angle)RadarInfo.Longitude),
                RadarInfo.AltitudeMSL);

            for (int r = 0; r < psd.RayCount; r++)
            {
                List<float[]> moments = new List<float[]>(psd.Products.Count);
                for (int p = 0; p < psd.Products.Count; p++)
                {
                    float[] dat = psd.Data[p][r];
                    // Arrays already MaxGates long are added as they are, without a copy. Shorter
                    // arrays are copied and padded with negative infinity, the no-data flag. An
                    // array longer than MaxGates makes Array.Copy throw.
                    if (dat.Length == MaxGates)
                    {
                        moments.Add(dat);
                    }
                    else
                    {
                        float[] padded = new float[MaxGates];
                        Array.Copy(dat, padded, dat.Length);
                        for (int i = dat.Length; i < MaxGates; i++)
                        {
                            padded[i] = float.NegativeInfinity;
                        }
                        moments.Add(padded);
                    }
                }

                Ray ray = new Ray(
                    azimuth: psd.Azimuth[r],
                    elevation: psd.Elevation[r],
                    time: psd.Time[r],
                    firstGate: psd.RangeToFirstGate[r],
                    gateSize: psd.GateSize[r],
                    moments: moments
                );
                ray.SourceRay = psd.SourceRay[r];
                ray.RotationAngle = psd.RotationAngle(r);
                ray.ActualTiltAngle = psd.TiltAngle(r);
                ray.RadarLocation = RadarPosition;

                // NaN Nyquist or unambiguous-range values become negative infinity, the same
                // no-data value that UpdateExtrema skips.
                float nyq = float.IsNaN(psd.NyquistVelocity[r]) ? float.NegativeInfinity : psd.NyquistVelocity[r];
                float unabig = float.IsNaN(psd.UnambiguousRange[r]) ? float.NegativeInfinity : psd.UnambiguousRange[r];
                for (int p = 0; p < psd.Products.Count; p++)
                {
                    ray.NyquistVelocity.Add(nyq);
                    ray.UnambiguousRange.Add(unabig);
                }

                ray.GateCount = MaxGates;
                ray.MaxGates = MaxGates;
                AddRay(ray);
            }

            FinishImport(RayQC.None);
        }

        /// <summary>
        /// Builds a sweep from a list of NormanNC files, one moment per file. Site, timing and
        /// angles come from the first file.
        /// </summary>
        protected Sweep(List<NormanNC> NCFiles, DataFile df)
        {
            // RadarInfo.Frequency is set again below to the same first frequency. BeamWidth is the
            // mean of the first file's beam sizes.
            RadarInfo = new Radar(NCFiles[0].Frequencies[0]);
            RadarInfo.AltitudeMSL = NCFiles[0].Altitude;
            RadarInfo.AntennaHeightAGL = 0;
            RadarInfo.AntennaHeading = 0;
            RadarInfo.AntennaSpeed = 0;
            RadarInfo.BeamWidth = NCFiles[0].BeamSize.Average();
            RadarInfo.Frequency = NCFiles[0].Frequencies[0];
            RadarInfo.Latitude = NCFiles[0].Latitude;
            RadarInfo.Longitude = NCFiles[0].Longitude;
            RadarInfo.Name = NCFiles[0].RadarName;

            BoundGeography();
            BoundMetadata();
            FixedTiltAngle = NCFiles[0].FixedAngle;

            Dictionary<string, float> prodMin = new Dictionary<string, float>();
            Dictionary<string, float> prodMax = new Dictionary<string, float>();
            int maxGateCount = -1;

            List<string> nMoments = NCFiles.Select(x => x.Moment).ToList();

            Units = new Dictionary<string, string>();
            Products = new List<string>();
            // Maps each file's moment name to its product name. Moments without an entry
            // contribute no product and are skipped in the ray loop. A moment name that appears in
            // two files makes Add throw.
            Dictionary<string, string> ProductTranslation = new Dictionary<string, string>();
            // Moments not listed here add no product, and their data is skipped below.
            foreach (string m in nMoments)
            {
                switch (m)
                {
                    case "Corrected_Intensity":
                        Products.Add("REF");
                        // Some cases set units with the indexer and others with Add. Only the Add
                        // cases throw when a second file yields the same product name.
                        Units["REF"] = "dBZ";
                        ProductTranslation.Add("Corrected_Intensity", "REF");
                        break;
                    case "Radial_Velocity":
                        Products.Add("VEL");
                        Units["VEL"] = "m/s";
                        ProductTranslation.Add("Radial_Velocity", "VEL");
                        break;
                    case "Width":
                        Products.Add("WID");
                        Units.Add("WID", "m/s");
                        ProductTranslation.Add("Width", "WID");
                        break;
                    case "Differential_Reflectivity":
                        Products.Add("ZDR");
                        Units["ZDR"] = "dB";
                        ProductTranslation.Add("Differential_Reflectivity", "ZDR");
                        break;
                    case "RhoHV":
                        Products.Add("RHO");
                        Units.Add("RHO", "");
                        ProductTranslation.Add("RhoHV", "RHO");
                        break;
                    case "PhiDP":
                        Products.Add("PHI");
                        Units.Add("PHI", "deg");
                        ProductTranslation.Add("PhiDP", "PHI");
                        break;
                    case "Propagation_Phase":
                        Products.Add("PRP");
                        Units.Add("PRP", "deg");
                        ProductTranslation.Add("Propagation_Phase", "PRP");
                        break;
                    case "Reflectivity":
                        Products.Add("REF");
                        Units["REF"] = "dBZ";
                        ProductTranslation.Add("Reflectivity", "REF");
                        break;
                    case "ReflectivityLowPRF":
                        Products.Add("REF");
                        Units["REF"] = "dBZ";
                        ProductTranslation.Add("ReflectivityLowPRF", "REF");
                        break;
                    case "Velocity":
                        Products.Add("VEL");
                        Units["VEL"] = "m/s";
                        ProductTranslation.Add("Velocity", "VEL");
                        break;
                    case "SpectrumWidth":
                        Products.Add("SW");
                        Units.Add("SW", "m/s");
                        ProductTranslation.Add("SpectrumWidth", "SW");
                        break;
                    case "AliasedVelocity":
                        Products.Add("A_VEL");
                        Units.Add("A_VEL", "m/s");
                        ProductTranslation.Add("AliasedVelocity", "A_VEL");
                        break;
                    case "ConditionedVelocity":
                        Products.Add("C_VEL");
                        Units.Add("C_VEL", "m/s");
                        ProductTranslation.Add("ConditionedVelocity", "C_VEL");
                        break;
                    case "SignalToNoise":
                        Products.Add("SNR");
                        Units["SNR"] = "dB";
                        ProductTranslation.Add("SignalToNoise", "SNR");
                        break;
                    case "SignalToNoiseLowPRF":
                        Products.Add("SNR");
                        Units["SNR"] = "dB";
                        ProductTranslation.Add("SignalToNoiseLowPRF", "SNR");
                        break;
                    case "Zdr":
                        Products.Add("ZDR");
                        Units["ZDR"] = "dB";
                        ProductTranslation.Add("Zdr", "ZDR");
                        break;
                    case "ReflectivityPRF2":
                        Products.Add("REF_2");
                        Units.Add("REF_2", "dBZ");
                        ProductTranslation.Add("ReflectivityPRF2", "REF_2");
                        break;
                }

                // A later moment that maps to a product already listed, such as ReflectivityLowPRF
                // after Reflectivity, keeps its own name, so product names stay distinct.
                if (ProductTranslation.ContainsKey(m) && Products.IndexOf(ProductTranslation[m]) < Products.Count - 1)
                {
                    Units[m] = Units[ProductTranslation[m]];
                    Products[Products.Count - 1] = m;
                    // After renaming, the translation points to the moment's own name, so the
                    // per-product dictionaries built from Products use that key for this file.
                    ProductTranslation[m] = m;
                }
            }

            foreach (string s in Products)
            {
                prodMax.Add(s, float.NegativeInfinity);
                prodMin.Add(s, float.PositiveInfinity);
            }

            // Ray count, times, angles and first-gate range come from the first file. Every file
            // must hold at least as many rays in the same order.
            for (int r = 0; r < NCFiles[0].Azimuths.Length; r++)
            {
                List<float[]> moments = new List<float[]>();
                // Get each set of gates
                foreach (NormanNC NC in NCFiles)
                {
                    // Files are visited in list order and untranslated ones are skipped, which is
                    // the same filter and order that built Products. Moment i of each ray
                    // therefore matches Products[i].
                    if (!ProductTranslation.ContainsKey(NC.Moment))
                        continue;
                    float min = float.PositiveInfinity;
                    float max = float.NegativeInfinity;
                    moments.Add(NC.Data[r]);

                    if (NC.Data[r].Length > maxGateCount)
                    {
                        maxGateCount = NC.Data[r].Length;
                    }

                    for (int g = 0; g < NC.Data[r].Length; g++)
                    {
                        float val = NC.Data[r][g];
                        if (!float.IsNegativeInfinity(val) && !float.IsNaN(val))
                        {
                            if (val < min)
                            {
                                min = val;
                            }

                            if (val > max)
                            {
                                max = val;
                            }
                        }
                    }

                    if (min < prodMin[ProductTranslation[NC.Moment]])
                    {
                        prodMin[ProductTranslation[NC.Moment]] = min;
                    }

                    if (max > prodMax[ProductTranslation[NC.Moment]])
                    {
                        prodMax[ProductTranslation[NC.Moment]] = max;
                    }
                }

                DateTime start = NCFiles[0].Times[r];

                Ray ray = new Ray(
                    azimuth: NCFiles[0].Azimuths[r],
                    elevation: NCFiles[0].Elevations[r],
                    time: start,
                    firstGate: NCFiles[0].RangeToFirstGate,
                    gateSize: NCFiles[0].GateSize[r],
                    moments: moments
                );
                ray.SourceRay = r;
                ray.RotationAngle = ray.Azimuth;
                ray.ActualTiltAngle = ray.RawElevation;
                ray.RadarLocation = new GlobalPosition(
                    new GlobalCoordinates((Angle)NCFiles[0].Latitude, (Angle)NCFiles[0].Longitude),
                        RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL);

                // The first file whose moment name contains "velocity", in any case, supplies the
                // Nyquist velocity and unambiguous range for every product. If there is none, the
                // first file supplies them.
                int VelIndex = 0;
                if (NCFiles.Where(x => x.Moment.ToLower().IndexOf("velocity") > -1).Count() > 0)
                {
                    VelIndex = NCFiles.IndexOf(NCFiles.Where(x => x.Moment.ToLower().IndexOf("velocity") > -1).ToList()[0]);
                }
                foreach (string p in Products)
                {
                    ray.NyquistVelocity.Add(NCFiles[VelIndex].NyquistVelocity);
                    ray.UnambiguousRange.Add(NCFiles[VelIndex].UnambiguousRange);
                }

                ray.GateCount = maxGateCount;
                ray.MaxGates = maxGateCount;

                AddRay(ray);
            }

            RayTolerance = 1.0f;

            RayQC QC = RayQC.None;
            if (App.RayQC_Default_WDSSIIpkg == 1)
            {
                QC = RayQC.Standard;
            }

            FinishImport(QC);
        }

        private void FinishImport(RayQC QCLevel)
        {
            // Multi-channel products depend only on the product list and radar name, which are
            // final at this point, so PopulateRGB can run before any ray QC.
            PopulateRGB();

            //Sort by time, so if the file is out of order, or padded (e.g. RaXPol), it should be fine
            Rays = Rays.OrderBy(x => x.Time.Ticks).ToList();
            // Indices are renumbered right after the sort so they follow time order. The QC steps
            // below remove rays without renumbering again.
            IndexRays(); // Update indexing after sorting

            // Do Ray QC
            UpdateBeamStatistics();

            // For DOW 95, must go through and cull sparse rays at beginning and end
            if (QCLevel == RayQC.Standard || QCLevel == RayQC.DOW95)
            {
                // The static-ray cull uses a 0.05-degree mean-spacing threshold. The sparse cull
                // then uses twice the median spacing from the statistics just computed; for
                // example, a 1-degree median drops end rays more than 2 degrees from their
                // neighbour.
                int cullcount = CullNonScanningRays(0.05);
                Program.Print(Color.Honeydew, "Sweep", "Static Rays: " + cullcount);

                int cullcount2 = CullSparseRays(2.0 * MedianAngularSpacing);
                Program.Print(Color.Honeydew, "Sweep", "Sparse Rays: " + cullcount2);

                // The off-angle culls run only on sweeps covering a full circle. The first uses
                // twice the beam width, for example 2 degrees for a 1-degree beam. The second uses
                // three standard deviations of the remaining tilts, and both compare against
                // FixedTiltAngle, which is itself the median tilt.
                if (TotalRotation >= 360)
                {
                    int cullcount3 = CullNonFixedAngle(
                        RadarInfo.BeamWidth * 2);
                    Program.Print(Color.Honeydew, "Sweep", "Off-Angle Rays: " + cullcount3);
                }

                if (TotalRotation >= 360) // Test implementation of standard deviation fixed angle
                {
                    double stdv = Utilities.Statistics.StdDev(Rays.Select(ray => ray.ActualTiltAngle));
                    int cullcount3 = CullNonFixedAngle(stdv * 3);
                    Program.Print(Color.Honeydew, "Sweep", "Off-Angle Rays: " + cullcount3);
                }

                int rayCount = 0;
                // Trailing rays are dropped while the sweep still covers 360 degrees or more. For
                // example, 361.5 degrees with 1-degree steps loses two rays (361.5 → 360.5 →
                // 359.5).
                while (TotalRotation >= 360)
                {
                    TotalRotation -= Utilities.AngleMath.GetAzimuthalSeparation(
                        Rays[Rays.Count() - 2].RotationAngle, Rays[Rays.Count() - 1].RotationAngle);
                    Rays.RemoveAt(Rays.Count() - 1);
                    rayCount++;
                }
                UpdateBeamStatistics();
                Program.Print(Color.Honeydew, "Sweep", "Excess Rays: " + rayCount);
            }

            if (QCLevel == RayQC.DOW95)
            {
                // Both DOW95 steps return -999 for sweeps that start after 1996, and that value is
                // printed as the count.
                int rayCount = RepairRayRotations(); // Repair DOW95 specific rotations
                UpdateBeamStatistics();
                Program.Print(Color.Honeydew, "Sweep", "Repaired Rotations: " + rayCount);
                rayCount = RemoveUnorderedRotations(); // Remove more  irreparable rays after DOW95 checks
                UpdateBeamStatistics();
                Program.Print(Color.Honeydew, "Sweep", "Irreparable Rotations: " + rayCount);
            }

            // Half the sum of median spacing and beam width. For example, 1-degree spacing and a
            // 1-degree beam give a 1-degree tolerance.
            RayTolerance = (float)(MedianAngularSpacing + RadarInfo.BeamWidth) / 2.0f;

            // GateCount is the longest moment array of any ray, so shorter rays are treated as
            // padded up to it.
            GateCount = Rays.Select(x => x.Moments.ToList().Select(y => y.Length).Max()).Max();
            UpdateExtrema();

            List<double> AngularSpacing = new List<double>(Rays.Count);
            // Differences here are plain absolute values, not wrapped separations, and at least
            // two rays are required because the median indexing below reads element Count/2 of
            // this list.
            for (int i = 1; i < Rays.Count; i++)
            {
                AngularSpacing.Add(Math.Abs(Rays[i].RotationAngle - Rays[i - 1].RotationAngle));
            }
            AngularSpacing.Sort();
            // Count/2 picks the upper middle of an even-length list. For example, the steps [0.9,
            // 1.0, 1.0, 1.1] give index 2, which is 1.0.
            MedianAngularSpacing = AngularSpacing[AngularSpacing.Count / 2];

            // If more than half the steps are exactly zero (repeated angles), the median is taken
            // over the non-zero steps instead. If every step is zero, the beam width is used.
            if (MedianAngularSpacing == 0d)
            {
                AngularSpacing = AngularSpacing.Where(x => x != 0d).ToList();
                if (AngularSpacing.Count > 0)
                {
                    MedianAngularSpacing = AngularSpacing[AngularSpacing.Count / 2];
                }
                else
                {
                    MedianAngularSpacing = RadarInfo.BeamWidth;
                }
            }

            // Twice the median spacing sets the bucket width for RayLookupTable. A zero spacing
            // would give a zero divisor, which is why zero steps are replaced above.
            AngleDivisor = (float)(MedianAngularSpacing * 2.0);

            // The table spans 360 degrees in AngleDivisor-wide buckets, rounded to nearest, plus
            // one slot. For example, with a 1-degree median the divisor is 2 and the table length
            // is (int)(180 + 0.5) + 1 = 181.
            RayLookupTable = new int[(int)((360.0 / AngleDivisor) + 0.5) + 1];
            for (int n = 0; n < RayLookupTable.Length; n++)
            {
                RayLookupTable[n] = -1;
            }
            for (int n = 0; n < Rays.Count; n++)
            {
                // The angle is divided by the bucket width and rounded to nearest. For example,
                // 359.5 / 2 + 0.5 gives bucket 180, and 0.4 / 2 + 0.5 gives bucket 0. When two
                // rays land in one bucket, the later ray in time order overwrites the earlier.
                RayLookupTable[(int)((Utilities.AngleMath.BoundAngle(Rays[n].RotationAngle) / AngleDivisor) + 0.5)] = n;
            }

            // The name is the start time formatted as yyyyMMdd_HHmmss, then the fixed angle to one
            // decimal, then the radar name, joined by underscores. Because FixedTiltAngle is by
            // now the median measured tilt, the angle shown is the measured value.
            Name = GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + FixedTiltAngle.ToString("0.0") + "_" + RadarInfo.Name;
            GenerateDescriptionLabel();
            UpdateProductLabels();
        }

        /// <summary>
        /// Removes rays around which the antenna is not rotating, i.e. where the mean azimuthal separation
        /// of the neighbouring rays is below the tolerance.
        /// </summary>
        /// <returns>The number of rays removed.</returns>
        private int CullNonScanningRays(double Tolerance)
        {
            try
            {
                // Each ray is judged on a window of up to four rays on each side. For ray 10 in a
                // long sweep, the window spans rays 6–14 and averages the separations for pairs
                // starting at 6 through 12.
                int Range = 4;
                List<int> Indices = new List<int>();
                for (int n = 0; n < Rays.Count(); n++)
                {
                    List<double> Azimuthal = new List<double>();
                    int start = n - Range;
                    int end = n + Range;

                    if (start < 0)
                    {
                        start = 0;
                    }
                    if (end >= Rays.Count())
                    {
                        end = Rays.Count() - 1;
                    }

                    for (int s = start; s < end - 1; s++)
                    {
                        Azimuthal.Add(Utilities.AngleMath.GetAzimuthalSeparation(Rays[s].RotationAngle, Rays[s + 1].RotationAngle));
                    }
                    // A window with no separations, as in a two-ray sweep, makes Average throw.
                    // The catch below then skips all removals and returns 0.
                    if (Azimuthal.Average() < Tolerance)
                    {
                        Indices.Add(n);
                    }
                }

                // Indices are removed from highest to lowest, so earlier removals do not shift the
                // positions still to be removed.
                for (int n = Indices.Count - 1; n >= 0; n--)
                {
                    Rays.RemoveAt(Indices[n]);
                }

                UpdateBeamStatistics();

                return Indices.Count;
            }
            catch { }

            UpdateBeamStatistics();
            return 0;
        }

        /// <summary>
        /// Removes rays at the start and end of the sweep that are separated from their neighbour by more than the tolerance.
        /// </summary>
        /// <returns>Count of rays removed.</returns>
        private int CullSparseRays(double Tolerance)
        {
            // At least two rays are needed, since the first and last pairs are read directly. Each
            // removed separation is subtracted from TotalRotation, though UpdateBeamStatistics
            // between the two passes recomputes it.
            int CullCount = 0;

            double Separation = Utilities.AngleMath.GetAzimuthalSeparation(
                Rays[0].RotationAngle, Rays[1].RotationAngle);
            // Leading rays are dropped until the first two are within tolerance. For example, with
            // a 2-degree tolerance, a first ray 5 degrees from the second is removed and the check
            // repeats on the new first pair.
            while (Separation > Tolerance)
            {
                Rays.RemoveAt(0);
                TotalRotation -= Separation;
                Separation = Utilities.AngleMath.GetAzimuthalSeparation(Rays[0].RotationAngle, Rays[1].RotationAngle);
                CullCount++;
            }

            UpdateBeamStatistics();

            Separation = Utilities.AngleMath.GetAzimuthalSeparation(Rays[Rays.Count() - 1].RotationAngle, Rays[Rays.Count() - 2].RotationAngle);
            // The same trimming is applied from the end of the sweep, comparing the last ray with
            // the one before it.
            while (Separation > Tolerance)
            {
                Rays.RemoveAt(Rays.Count() - 1);
                TotalRotation -= Separation;
                Separation = Utilities.AngleMath.GetAzimuthalSeparation(
                    Rays[Rays.Count() - 1].RotationAngle, Rays[Rays.Count() - 2].RotationAngle);
                CullCount++;
            }

            return CullCount;
        }

        private int RepairRayRotations()
        {
            if (GetStartTime().Year > 1996)
            {
                // Don't process. This only applies to DOW95
                return -999;
            }
            int Direction = 1;
            int Cull = 0;

            // The direction is read from ray 0 and ray 10, or the last ray for short sweeps. A
            // clockwise separation above 180 degrees means the antenna turns counterclockwise.
            int index = Math.Min(10, Rays.Count() - 1);
            if (index == -1) return 0;
            if (Utilities.AngleMath.GetClockwiseAzimuthalSeparation(Rays[0].RotationAngle, Rays[index].RotationAngle) > 180)
            {
                Direction = -1;
            }

            if (Direction == 1)
            {
                double Separation = 0;
                for (int n = 0; n < Rays.Count() - 2; n++)
                {
                    bool FoundGap = false;
                    int offset = 1;
                    Separation = Utilities.AngleMath.GetClockwiseAzimuthalSeparation(
                        Rays[n].RotationAngle, Rays[n + offset].RotationAngle);
                    // The look-ahead extends while the later ray is behind (more than 180 degrees)
                    // or not advanced (under 0.001 degrees), up to two rays before the end.
                    while ((Separation > 180 || Separation < 0.001) && n + offset < Rays.Count() - 2)
                    {
                        FoundGap = true;
                        offset++;
                        Separation = Utilities.AngleMath.GetClockwiseAzimuthalSeparation(
                            Rays[n].RotationAngle, Rays[n + offset].RotationAngle);
                    }

                    // The rays between n and the first advancing ray are spread evenly over the
                    // gap. For example, with rays at 10, 10, 9 and 13 degrees clockwise, offset
                    // reaches 3 with a 3-degree separation, so the middle rays become 11 and 12.
                    // The return value counts the rays rewritten, not removed.
                    if (FoundGap && Separation < 180 && Separation > 0.001)
                    {
                        for (int r = 1; r < offset && n + r < Rays.Count; r++)
                        {
                            float Repair = (float)(Utilities.AngleMath.BoundAngle(Rays[n].RotationAngle + (Separation * (r / (double)offset))));
                            Rays[n + r].RotationAngle = Repair;
                            Cull++;
                        }
                    }
                }
            }
            else if (Direction == -1)
            {
                double Separation = 0;
                for (int n = 0; n < Rays.Count() - 2; n++)
                {
                    bool FoundGap = false;
                    int offset = 1;
                    Separation = Utilities.AngleMath.GetCounterclockwiseAzimuthalSeparation(
                        Rays[n].RotationAngle, Rays[n + offset].RotationAngle);
                    while ((Separation > 180 || Separation < 0.001) && n + offset < Rays.Count() - 2)
                    {
                        FoundGap = true;
                        offset++;
                        Separation = Utilities.AngleMath.GetCounterclockwiseAzimuthalSeparation(
                            Rays[n].RotationAngle, Rays[n + offset].RotationAngle);
                    }

                    if (FoundGap && Separation < 180 && Separation > 0.001)
                    {
                        for (int r = 1; r < offset && n + r < Rays.Count; r++)
                        {
                            // For counterclockwise rotation the interpolation subtracts, so the
                            // repaired angles decrease from ray n toward the next good ray.
                            float Repair = (float)(Utilities.AngleMath.BoundAngle(Rays[n].RotationAngle - (Separation * (r / (double)offset))));
                            Rays[n + r].RotationAngle = Repair;
                            Cull++;
                        }
                    }
                }
            }

            UpdateBeamStatistics();

            return Cull;
        }


        /// <summary>
        /// Ensures that second half of rotation comes back through. DOW95 specific QC
        /// </summary>
        /// <returns></returns>
        public int RemoveUnorderedRotations()
        {
            if (GetStartTime().Year > 1996)
            {
                // Don't process. This only applies to DOW95
                return -999;
            }
            int Direction = 1;
            int Culled = 0;

            int index = Math.Min(10, Rays.Count - 1);
            if (index == -1) return 0;

            if (Utilities.AngleMath.GetClockwiseAzimuthalSeparation(Rays[0].RotationAngle, Rays[index].RotationAngle) > 180)
            {
                Direction = -1;
            }

            if (Direction == 1)
            {
                //Assuming clockwise counting:
                // bad=196.7, prev=196.2 --split--> bad=2.3, prev=196.2

                double Separation = 0;
                // Any ray that fails to advance past ray n in the rotation direction is removed
                // until one does. For example, rays at 10, 11, 10.5 and 12 lose 10.5, because 11
                // to 10.5 clockwise is 359.5 degrees.
                for (int n = 0; n < Rays.Count() - 1; n++)
                {
                    Separation = Utilities.AngleMath.GetClockwiseAzimuthalSeparation(
                        Rays[n].RotationAngle, Rays[n + 1].RotationAngle);
                    while ((Separation > 180 || Separation < 0.001) && n + 1 < Rays.Count())
                    {
                        Rays.RemoveAt(n + 1);
                        Culled++;
                        // Stops when ray n has become the last ray, so the separation is never
                        // read past the end of the list.
                        if (n == Rays.Count() - 1) break;
                        Separation = Utilities.AngleMath.GetClockwiseAzimuthalSeparation(
                            Rays[n].RotationAngle, Rays[n + 1].RotationAngle);
                    }
                }
            }
            else if (Direction == -1)
            {
                double Separation = 0;
                for (int n = 0; n < Rays.Count() - 1; n++)
                {
                    Separation = Utilities.AngleMath.GetCounterclockwiseAzimuthalSeparation(
                        Rays[n].RotationAngle, Rays[n + 1].RotationAngle);
                    while ((Separation > 180 || Separation < 0.001) && n + 1 < Rays.Count())
                    {
                        Rays.RemoveAt(n + 1);
                        Culled++;
                        if (n == Rays.Count() - 1) break;
                        Separation = Utilities.AngleMath.GetCounterclockwiseAzimuthalSeparation(
                            Rays[n].RotationAngle, Rays[n + 1].RotationAngle);
                    }
                }
            }

            UpdateBeamStatistics();

            return Culled;
        }

        /// <summary>
        /// Only rays at the ends are removed. Each pass stops at the first ray whose tilt is within
        /// tolerance of FixedTiltAngle, so an off-angle ray in the middle is kept. For example,
        /// with tolerance 2 and fixed angle 0.5, a trailing ray at 3.0 (off by 2.5) is removed.
        /// </summary>
        public int CullNonFixedAngle(double Tolerance)
        {
            int CullCount = 0;

            // Check backwards (CullUnusedRaysAfterEnd)
            int n = Rays.Count() - 1;
            while (n >= 0)
            {
                if (Math.Abs(Rays[n].ActualTiltAngle - FixedTiltAngle) > Tolerance)
                {
                    Rays.RemoveAt(n);
                    CullCount++;
                    // The index is reset to the new last ray after each removal, so the backward
                    // pass keeps trimming until a good ray or an empty list.
                    n = Rays.Count() - 1;
                }
                else
                {
                    break;
                }
            }

            // Check forwards
            n = 0;
            while (n < Rays.Count())
            {
                if (Math.Abs(Rays[n].ActualTiltAngle - FixedTiltAngle) > Tolerance)
                {
                    Rays.RemoveAt(n);
                    CullCount++;
                }
                else
                {
                    break;
                }
            }

            UpdateBeamStatistics();

            return CullCount;
        }

        public void UpdateFixedAngle(double NewFixedTiltAngle)
        {
            // The message only reports large changes, over 0.5 degree. The assignment below always
            // happens.
            if (Math.Abs(FixedTiltAngle - NewFixedTiltAngle) > 0.5)
            {
                Program.Print(Color.Honeydew, "Sweep", "Initial Repaired Fixed Angle: " + FixedTiltAngle.ToString("0.000"));
            }
            FixedTiltAngle = NewFixedTiltAngle;
        }

        public static Sweep FromDORADE(DataSeries ds, DataFile df, bool Georeference, ref int CurrentOperation)
        {
            // The stream is decompressed before the parse because DORADESweep reads
            // df.DecompressedStream.
            df.CompleteDecompress();
            DORADESweep Swp;
            using (GURU2.Utilities.IngestProfiler.Scope _sTotal = GURU2.Utilities.IngestProfiler.Measure("dorade.parse"))
                Swp = new DORADESweep(df.DecompressedStream);

            // Assuming only one radar per sweep.
            RadarDescription Radar = Swp.RadarDescriptionBlocks[0];
            var ScanMode = Radar.ScanMode;
            var RadarType = Radar.Type;

            // Longitude 180–360 is shifted to the negative range. Invalid coordinates are zeroed
            // and then taken from the first platform georeference block when that block holds a
            // latitude above -90.
            if (Radar.Longitude > 180d && Radar.Longitude < 360d)
            {
                Radar.Longitude = Radar.Longitude - 360f;
            }
            if (Radar.Latitude < -90 || Radar.Longitude < -180)
            {
                Radar.Latitude = 0;
                Radar.Longitude = 0;
                if (Swp.PlatformGeoreferenceBlocks.Count > 0 && Swp.PlatformGeoreferenceBlocks[0].Latitude > -90)
                {
                    Radar.Latitude = Swp.PlatformGeoreferenceBlocks[0].Latitude;
                    Radar.Longitude = Swp.PlatformGeoreferenceBlocks[0].Longitude;
                }
            }
            // A negative radar type is treated as a ground radar.
            if ((int)RadarType < 0)
            {
                RadarType = DORADERadarType.Ground;
            }
            int Result = 0;
            // Ground radars need Georeference and in-range coordinates, and only PPI, Surveillance
            // or RHI modes build a sweep. Non-ground radars produce a sweep only for VerticalSweep
            // mode with an airborne fore or aft type. Every other combination returns null.
            if (RadarType == DORADERadarType.Ground)
            {
                if (Georeference)
                {
                    if (Radar.Latitude > 90 || Radar.Latitude < -90 || Radar.Longitude > 180d || Radar.Longitude < -180)
                    {
                        Result = -1;
                    }

                    if (Result != -1)
                    {
                        if (ScanMode == DORADEScanMode.PPI || ScanMode == DORADEScanMode.Surveillance)
                        {
                            Result = 1;
                            using (GURU2.Utilities.IngestProfiler.Scope _s = GURU2.Utilities.IngestProfiler.Measure("dorade.sweep"))
                            {
                                GeoreferencedPPI ret = new GeoreferencedPPI(Swp, df);
                                ret.FileInfo = df;
                                return ret;
                            }
                        }
                        else if (ScanMode == DORADEScanMode.RHI)
                        {
                            Result = 1;
                            return new RHI(Swp, df)
                            {
                                FileInfo = df
                            };
                        }
                    }
                }
            }
            else if (ScanMode == DORADEScanMode.VerticalSweep)
            {
                if (RadarType == DORADERadarType.AirborneAft || RadarType == DORADERadarType.AirborneFore)
                {
                    return new AirborneVerticalSweep(Swp, df)
                    {
                        FileInfo = df
                    };
                }
            }

            return null;
        }

        public void PopulateRGB()
        {
            // Each rule adds a multi-channel product when all three of its source products are
            // present. One product set can satisfy several rules; for example, DBZHCC, RHOHV and
            // ZDRC together add CPSDC-W-DOW, CPSDC-DOW and RGB-CPSD.
            if (Products.Contains("REF") && Products.Contains("RHO") && Products.Contains("ZDR"))
            {
                // CPSD-88D is added only for four-character radar names that start with "K", or
                // for the name "NOP4".
                if (RadarInfo.Name.StartsWith("K") || RadarInfo.Name == "NOP4")
                {
                    if (RadarInfo.Name.Length == 4)
                        MultiChannelProducts.Add("CPSD-88D");
                }
            }
            if (Products.Contains("DBZHC") && Products.Contains("RHOHV") && Products.Contains("ZDR"))
            {
                MultiChannelProducts.Add("CPSD-DOW");
            }

            if (Products.Contains("DBZHCC") && Products.Contains("RHOHV") && Products.Contains("ZDRC"))
            {
                MultiChannelProducts.Add("CPSDC-W-DOW");
            }

            if (Products.Contains("KDPC") && Products.Contains("RHOHV") && Products.Contains("ZDRC"))
            {
                MultiChannelProducts.Add("CPSDC-W2-DOW");
            }

            if (Products.Contains("KDPC") && Products.Contains("DBZHCC") && Products.Contains("ZDRC"))
            {
                MultiChannelProducts.Add("CPSDC-W3-DOW");
            }

            if (Products.Contains("DBZHCC") && Products.Contains("RHOHV") && Products.Contains("ZDRC"))
            {
                MultiChannelProducts.Add("CPSDC-DOW");
            }

            if (Products.Contains("DBZHC") && Products.Contains("RHOHV") && Products.Contains("ZDRM"))
            {
                MultiChannelProducts.Add("CPSDM-DOW");
            }
            if (Products.Contains("DBZ") && Products.Contains("RHOHV") && Products.Contains("ZDR"))
            {
                MultiChannelProducts.Add("CPSD-RaXP");
            }
            if (Products.Contains("DBZHC_F") && Products.Contains("RHOHV_F") && Products.Contains("ZDR_F"))
            {
                MultiChannelProducts.Add("CPSD-DOW-F");
            }
            if (Products.Contains("DBZHCC") && Products.Contains("ZDRM") && Products.Contains("LDRHM"))
            {
                MultiChannelProducts.Add("RGB-XPDR");
            }
            if (Products.Contains("DBZHCC") && Products.Contains("ZDRC") && Products.Contains("RHOHV"))
            {
                MultiChannelProducts.Add("RGB-CPSD");
            }
            if (Products.Contains("DZ") && Products.Contains("DB_RHOHV") && Products.Contains("DB_ZDR"))
            {
                MultiChannelProducts.Add("CPSD-X");
            }
        }

        public static Sweep FromCFRadial(DataSeries ds, DataFile df, CFRadialVolume cfrad, int Sweep, bool Georeference, ref int CurrentOperation)
        {
            // For user-supplied scan modes
            string scanMode = new string((df.FileName.Skip(df.FileName.Length - 6).Take(3)).ToArray<char>());
            if (scanMode.StartsWith("s"))
            {
                scanMode = "SUR";
            }
            if (scanMode != "SUR" && scanMode != "PPI" && scanMode != "RHI")
            {
                scanMode = ScanModeFromSweepMode(cfrad, Sweep) ?? scanMode;
            }

            // Check for non-standard scans first (e.g., shallow vertical sweeps from orthogonal-antenna airborne radars)
            if (CFRadialVolume.IsAirborneVertical(cfrad, Sweep))
                return new AirborneVerticalSweep(cfrad, df, Sweep);

            // A platform type other than the airborne ones or "fixed", or a fixed platform with an
            // unrecognised mode, returns null.
            switch (cfrad.PlatformType)
            {
                case "aircraft_fore":
                case "aircraft_aft":
                    return new AirborneVerticalSweep(cfrad, df, Sweep);
                case "fixed":
                    switch (scanMode)
                    {
                        case "SUR":
                        case "PPI":
                        case "sur":
                        case "ppi":
                            return new GeoreferencedPPI(cfrad, df, Sweep);
                        case "RHI":
                        case "rhi":
                            return new RHI(cfrad, df, Sweep);
                    }
                    break;
            }

            return null;
        }

        /// <summary>
        /// Returns the canonical ScanMode string ("PPI"/"RHI") taken from the file's sweep mode for sweep 'Sweep'
        /// (falling back to the first sweep's mode), or null if the file contains no modes or the value isn't recognised.
        /// </summary>
        private static string ScanModeFromSweepMode(CFRadialVolume cfrad, int Sweep)
        {
            if (cfrad.ScanMode == null || cfrad.ScanMode.Length == 0)
                return null;

            // A sweep index beyond the array falls back to entry 0. The value is trimmed and
            // lowercased before matching; for example, " Manual_PPI " becomes "manual_ppi" and
            // maps to "PPI".
            string mode = cfrad.ScanMode[Sweep < cfrad.ScanMode.Length ? Sweep : 0]
                .Trim().ToLowerInvariant();

            switch (mode)
            {
                case "azimuth_surveillance":
                case "sector":
                case "manual_ppi":
                case "ppi":
                case "sur":
                    return "PPI";
                case "manual_rhi":
                case "rhi":
                    return "RHI";
                default:
                    return null;
            }
        }

        public static Sweep FromSigmetRAW(DataSeries ds, DataFile df, SigmetRAWFile RAW, int Sweep, bool Georeference, ref int CurrentOperation)
        {
            ushort ScanMode = RAW.IngestHeader.TaskConfiguration.TaskScanInfo.AntennaScanMode;
            // Only codes 1 and 4, which build a PPI, and code 7, which builds an airborne vertical
            // sweep, produce a sweep here. Every other code, including those the constructor
            // handles, returns null.
            switch (ScanMode)
            {
                case 1:
                case 4:
                    return new GeoreferencedPPI(RAW, df, Sweep);
                case 7:
                    return new AirborneVerticalSweep(RAW, df, Sweep);
                case 2:
                case 3:
                default:
                    return null;
            }
        }

        public static Sweep FromUFVolume(DataSeries ds, DataFile df, UFVolume UF, int Sweep, bool Georeference, ref int CurrentOperation)
        {
            // The sweep mode of the volume's first ray decides for every sweep. Only mode 1 builds
            // a sweep, as a georeferenced PPI.
            var SweepMode = UF.Rays[0].MandatoryHeader.SweepMode;
            if (SweepMode == 1)
            {
                return new GeoreferencedPPI(UF, df, Sweep);
            }
            else
            {
                return null;
            }
        }
    }

    #endregion
}
