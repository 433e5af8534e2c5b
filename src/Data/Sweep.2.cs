/*
 * Builds one radar sweep as a time-ordered list of Ray objects from one of five decoded inputs: a
 * DORADESweep, a SigmetRAWFile, a UFVolume, a CFRadialVolume, or a list of NormanNC files holding
 * one moment each. Each constructor fills RadarInfo, clamps its position and metadata, sets
 * Products and Units, and turns every source ray into a Ray with angles, location, Nyquist
 * velocity and unambiguous range before calling AddRay. Every constructor ends in FinishImport,
 * which sorts the rays by time, can trim them by quality rules, recomputes beam statistics and
 * extrema, and builds the angle lookup table and the layer name. The static From* methods pick the
 * concrete subclass from scan mode or platform type and return null for cases they do not build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Media.Media3D;
using Gavaghan.Geodesy;

using Rectangle = System.Drawing.Rectangle;
using Bitmap = System.Drawing.Bitmap;
using DataImage = System.Drawing.Imaging.BitmapData;
using Image = System.Drawing.Image;
using ImageFormat = System.Drawing.Imaging.PixelFormat;
using Color = System.Drawing.Color;
using GURU.Core.GIS;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SlimDXDevice = SlimDX.Direct3D9.Device;
using D3DFont = SlimDX.Direct3D9.Font;
using System.Windows.Input;
using GURU.Core.GIS.ESRI;
using GURU.Core.GIS.ImageServers;
using MultinstanceCommunication;
using GURU.Core.Scientific.Stats.GMM;
using GURU.Core.Scientific.Precipitation;
using Unosquare.FFME;
using MapControl;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Tar;
using GURU.Core.GIS.GDAL;
using OSGeo;
using GURU.Core.GIS.Shapefiles;
using OSGeo.OGR;
using GURU.Core.GIS.Overlays;
using Triangle;
using System.Xml.Serialization;
using SlimDX.Direct3D9;
using GURU.Core.GIS.RenderShapes;
using SlimDX;
using System.Drawing.Imaging;
using GURU.Core.Data.NEXRAD;
using GURU.Core.Scientific.FuzzyLogic;
using GURU.Core.IO.Gunzip;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

using GURU2.Data.DataSources;
using GURU2.Utilities;
using GURU2.Rendering;
using GURU2.GIS;
using System.Windows.Forms;
using GURU2.Registration;

namespace GURU2.Data
{
    public abstract class Sweep : DatasetLayer
    {
        /// <summary>
        /// Each import constructor creates this first. BoundGeography and BoundMetadata then adjust
        /// it in place, and FinishImport later reads its BeamWidth and Name.
        /// </summary>
        public Radar RadarInfo;
        public double FixedTiltAngle;

        /// <summary>
        /// AddRay fills this in source order. FinishImport replaces it with a copy sorted by time,
        /// and the QC methods remove entries in place. Ray.Index is set by IndexRays before the
        /// culls run, so after a cull it can differ from the ray's position in this list.
        /// </summary>
        public List<Ray> Rays = new List<Ray>();
        /// <summary>
        /// Stays -1 until FinishImport sets it to the longest moment array over all rays that
        /// remain after QC.
        /// </summary>
        protected int GateCount = -1;
        /// <summary>
        /// Bucket width in degrees for RayLookupTable. FinishImport sets it to twice the median
        /// angular spacing, so each bucket spans about two rays.
        /// </summary>
        protected float AngleDivisor;
        /// <summary>
        /// Maps the bucket of a rotation angle, BoundAngle(angle) / AngleDivisor rounded, to a ray
        /// index, with -1 where no ray falls. When two rays share a bucket, the one later in the
        /// time-sorted list wins.
        /// </summary>
        protected int[] RayLookupTable;

        /// <summary>
        /// These four fields start at negative infinity, which marks them as not yet computed.
        /// UpdateBeamStatistics fills the spacing, actual angle and rotation values, and
        /// FinishImport sets RayTolerance to the mean of the median spacing and the beam width.
        /// </summary>
        public float RayTolerance = float.NegativeInfinity;
        public double MedianAngularSpacing = float.NegativeInfinity;
        public double MedianActualAngle = float.NegativeInfinity;
        public double TotalRotation = float.NegativeInfinity;

        /// <summary>
        /// Among the constructors here, only the DORADE one assigns SwpNum, CutNum and VolNum. The
        /// other constructors leave them at -1.
        /// </summary>
        public int SwpNum = -1;
        public int CutNum = -1;
        public int VolNum = -1;
        public int SourceSweep = -1;
        public bool ProductsRenamed = false;
        public bool isLastSweep = false;
        public bool isVolumeStart = false;
        public bool isVolumeEnd = false;
        public int RotatesClockwise = -1;

        /// <summary>
        /// Running counter used by AddRay, so each ray gets a unique, increasing Index in arrival
        /// order until IndexRays renumbers the rays by their sorted position.
        /// </summary>
        private int RayIndex = 0;

        /// <summary>
        /// BoundGeography clears this when the source position is out of range. The CFRadialVolume
        /// constructor reads it right after that call to decide whether to use a live deployment
        /// fix.
        /// </summary>
        public bool Geolocated = true;

        /// <summary>
        /// Does no import and never calls FinishImport. GateCount, AngleDivisor and RayLookupTable
        /// therefore keep their default values.
        /// </summary>
        protected Sweep()
        {

        }

        /// <summary>
        /// Copies the radar description from the DORADE header and applies a site position and an
        /// azimuth offset chosen by radar name for sweeps in one range of days. It then turns each
        /// public ray into a Ray holding all its moments. Moments are taken in DataByProduct key
        /// order, the same order used to fill Products, so moment p of every Ray lines up with
        /// Products[p].
        /// </summary>
        protected Sweep(DORADESweep swp, DataFile df)
        {
            // copy radar info out of radar object
            RadarInfo = new Radar(swp.RadarInfo.Frequency);
            RadarInfo.AltitudeMSL = swp.RadarInfo.AltitudeMSL;
            RadarInfo.AntennaHeightAGL = 0;
            RadarInfo.AntennaHeading = swp.RadarInfo.AntennaHeading;
            RadarInfo.AntennaSpeed = swp.RadarInfo.AntennaSpeed;
            RadarInfo.BeamWidth = swp.RadarInfo.BeamWidth; // updated in ray constructor
            RadarInfo.Frequency = swp.RadarInfo.Frequency;
            RadarInfo.Latitude = swp.RadarInfo.Latitude;
            RadarInfo.Longitude = swp.RadarInfo.Longitude;
            RadarInfo.Name = swp.RadarInfo.Name;

            // This offset is added to every ray azimuth below. It stays 0 unless one of the name
            // checks inside the day range sets it.
            float AzimuthOffset = 0;

            // Only volumes whose year, month and day fall inside this range get the name-specific
            // position or offset. The name test uses ToLower, so case does not matter.
            if ((swp.VolumeDescriptionBlock.Year == 2022) && (swp.VolumeDescriptionBlock.Month == 4) && (swp.VolumeDescriptionBlock.Day > 12) && (swp.VolumeDescriptionBlock.Day < 15))
            {
                if (RadarInfo.Name.ToLower().StartsWith("cow1"))
                {
                    RadarInfo.Latitude = 36.442701D;
                    RadarInfo.Longitude = -89.89303;
                    AzimuthOffset = 359.9F;
                }
                if (RadarInfo.Name.ToLower().StartsWith("dow6"))
                {
                    AzimuthOffset = 178.8F; // user laser tracker survey
                }
            }

            Dictionary<string, double> CorrectionDictionary = new Dictionary<string, double>();

            // Runs before the rays are built because ray locations below add RadarInfo.AltitudeMSL
            // and AntennaHeightAGL, so BoundMetadata's clamp of implausible altitudes must already
            // be applied.
            BoundGeography();
            BoundMetadata();

            // The header fixed angle is only provisional. UpdateBeamStatistics in FinishImport
            // replaces FixedTiltAngle with the median actual tilt of the rays.
            FixedTiltAngle = swp.SweepInformationBlock.FixedAngle;
            SwpNum = swp.RadarInfo.SwpNum;
            CutNum = swp.RadarInfo.SwpNum;
            VolNum = swp.RadarInfo.VolNum;

            Dictionary<string, float> Minima = new Dictionary<string, float>();
            Dictionary<string, float> Maxima = new Dictionary<string, float>();
            int z = 0;

            int LongestRay = -1;

            Units = new Dictionary<string, string>();

            // Units come from ParameterDictionary while Products come from the DataByProduct keys.
            // A product therefore has a unit only if its name also appears as a parameter.
            foreach (string s in swp.ParameterDictionary.Keys)
                Units.Add(s, swp.ParameterDictionary[s].Units);

            foreach (string sz in swp.DataByProduct.Keys)
            {
                Maxima.Add(sz, float.NegativeInfinity);
                Minima.Add(sz, float.PositiveInfinity);
                Products.Add(sz);
            }

            for (int x = 0; x < swp.PublicRays.Count(); x++)
            {
                List<float[]> data = new List<float[]>();

                // Takes ray x of every product, in DataByProduct key order, so data[p] passed to
                // the Ray matches Products[p].
                List<FieldData> fData = swp.DataByProduct.Select(c => c.Key).Select(c => swp.DataByProduct[c][x]).ToList();

                foreach (FieldData fd in fData)
                {
                    float Min = float.PositiveInfinity;
                    float Max = float.NegativeInfinity;
                    data.Add(fd.Data);
                    // LongestRay is never reset inside the loop. Each ray's GateCount below is
                    // therefore the longest moment length seen in this ray and all earlier ones,
                    // not its own length.
                    if (fd.Data.Length > LongestRay)
                        LongestRay = fd.Data.Length;
                    for (int k = 0; k < fd.Data.Length; k++)
                    {
                        float zw = fd.Data[k];
                        // Negative infinity and NaN mark gates with no value and are left out of
                        // the range search.
                        if (float.IsNegativeInfinity(zw) || float.IsNaN(zw))
                            continue;

                        if (CorrectionDictionary.Count > 0)
                            if (CorrectionDictionary.ContainsKey(fd.Name))
                            {
                                fd.Data[k] += (float)CorrectionDictionary[fd.Name];
                                zw = fd.Data[k];
                            }

                        if (zw < Min)
                            Min = zw;
                        if (zw > Max)
                            Max = zw;
                    }
                    if (Min < Minima[fd.Name])
                        Minima[fd.Name] = Min;
                    if (Max > Maxima[fd.Name])
                        Maxima[fd.Name] = Max;
                }

                // Rebuilds the ray time from the volume year and the ray's day of year plus its
                // clock fields. For JulianDay 32, adding 31 days to January 1 gives February 1,
                // then hours, minutes, seconds and milliseconds are added.
                DateTime Date = new DateTime((int)swp.VolumeDescriptionBlock.Year, 1, 1, 0, 0, 0);
                Date = Date.AddDays(swp.PublicRays[x].RYIB.JulianDay - 1);
                Date = Date.AddHours(swp.PublicRays[x].RYIB.Hour);
                Date = Date.AddMinutes(swp.PublicRays[x].RYIB.Minute);
                Date = Date.AddSeconds(swp.PublicRays[x].RYIB.Second);
                DateTime TimeGM = Date.AddMilliseconds(swp.PublicRays[x].RYIB.Milliseconds);
                Ray r = new Ray(swp.PublicRays[x].RYIB.Azimuth + AzimuthOffset, swp.PublicRays[x].RYIB.Elevation, TimeGM,
                    swp.GetGateStart(),
                    swp.GetGateSize(),
                    data);

                r.SourceRay = swp.PublicRays[x].SourceIdx;

                // Decides which angle sweeps and which is held. PPI, surveillance and vertical
                // scan rotate in azimuth at the description-block site. RHI rotates in elevation
                // and holds azimuth. Airborne vertical sweeps take rotation and position from each
                // ray's ASIB, with altitude multiplied by 1000 to turn km into m. Any other mode
                // throws and stops the import.
                switch (swp.RadarDescriptionBlocks[0].ScanMode)
                {
                    case DORADEScanMode.PPI:
                    case DORADEScanMode.Surveillance:
                        r.RotationAngle = r.Azimuth;
                        r.ActualTiltAngle = r.RawElevation;
                        r.RadarLocation = new GlobalPosition(new GlobalCoordinates(swp.RadarDescriptionBlocks[0].Latitude, swp.RadarDescriptionBlocks[0].Longitude), RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL);
                        break;
                    case DORADEScanMode.RHI:
                        r.RotationAngle = r.RawElevation;
                        r.ActualTiltAngle = r.Azimuth;
                        r.RadarLocation = new GlobalPosition(new GlobalCoordinates(swp.RadarDescriptionBlocks[0].Latitude, swp.RadarDescriptionBlocks[0].Longitude), RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL);
                        break;
                    case DORADEScanMode.VerticalSweep:
                        r.RotationAngle = swp.PublicRays[x].ASIB.RotationAngle;
                        r.ActualTiltAngle = swp.SweepInformationBlock.FixedAngle;
                        r.RadarLocation = new GlobalPosition(new GlobalCoordinates(swp.PublicRays[x].ASIB.Latitude, swp.PublicRays[x].ASIB.Longitude), swp.PublicRays[x].ASIB.AltitudeASL * 1000);
                        break;
                    case DORADEScanMode.VerticalScan:
                        r.RotationAngle = r.Azimuth;
                        r.ActualTiltAngle = r.RawElevation;
                        r.RadarLocation = new GlobalPosition(new GlobalCoordinates(swp.RadarDescriptionBlocks[0].Latitude, swp.RadarDescriptionBlocks[0].Longitude), RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL);
                        break;
                    default:
                        throw new NotImplementedException();
                }

                // Adds one Nyquist velocity and one unambiguous range per product of this ray, in
                // moment order. A parameter's own Nyquist is used when it is positive; otherwise
                // the first radar description's value is used.
                foreach (string p in swp.PublicRays[x].Products.Keys)
                {
                    if (swp.ParameterDictionary[p].NyquistVelocity > 0)
                        r.NyquistVelocity.Add(swp.ParameterDictionary[p].NyquistVelocity);
                    else
                        r.NyquistVelocity.Add(swp.RadarDescriptionBlocks.First().NyquistVelocity);
                    r.UnambiguousRange.Add(swp.RadarDescriptionBlocks.First().UnambiguousRange * 1000); // DORADE all in km
                }

                r.GateCount = LongestRay;
                // MaxGates is read from the first product of the very first ray, so every ray in
                // this sweep gets that same value.
                r.MaxGates = swp.PublicRays[0].Products[swp.PublicRays[0].Products.Keys.ElementAt(0)].Data.Length;

                AddRay(r);
            }

            RayQC QCLevel = RayQC.None;

            // Standard QC is used only when the App setting for this format equals 1; any other
            // value imports the rays untrimmed.
            if (App.RayQC_Default_DORADE == 1)
                QCLevel = RayQC.Standard;

            FinishImport(QCLevel);
        }

        /// <summary>
        /// Builds sweep SweepIndex of a decoded RAW file. Products follow GetIngestibleProducts
        /// order, while names and units are taken position by position from GetProductNames and
        /// GetProductUnits, so index p in all three lists refers to the same product.
        /// </summary>
        protected Sweep(SigmetRAWFile RAW, DataFile df, int SweepIndex)
        {
            // The header frequency is in GHz, and multiplying by 1E9 gives Hz. For example, 5.6
            // GHz becomes 5.6E9 Hz.
            float Frequency = (float)(RAW.ProductHeader.ProductEnd.FrequencyGHz * 1E9);

            RadarInfo = new Radar(Frequency);
            RadarInfo.AltitudeMSL = RAW.ProductHeader.ProductEnd.AltitudeMSL;
            RadarInfo.AntennaHeightAGL = RAW.ProductHeader.ProductEnd.AntennaHeightAGL;
            RadarInfo.AntennaHeading = 0;
            RadarInfo.AntennaSpeed = 0;
            RadarInfo.BeamWidth = 1d; // updated in ray constructor

            RadarInfo.Latitude = RAW.ProductHeader.ProductEnd.Latitude;
            RadarInfo.Longitude = RAW.ProductHeader.ProductEnd.Longitude;
            // The radar name is stored NUL-padded, so the trailing '\0' characters are trimmed
            // off.
            RadarInfo.Name = SigmetRAWFile.GetRadarName(RAW.ProductHeader).Trim(new char[] { '\0' });
            BoundGeography();
            BoundMetadata();

            FixedTiltAngle = RAW.IngestDataHeaders[SweepIndex][0].FixedAngle;

            List<int> ProductOrder = RAW.GetIngestibleProducts();

            int SweepStart = 0;
            // The first ingestible product's array length sets how many ray slots are scanned.
            // Each slot is then checked for nulls in every product.
            int SweepEnd = RAW.SweepData[SweepIndex][ProductOrder[0]].Length - 1;
            int SweepCount = SweepEnd - SweepStart;

            Dictionary<string, float> Minima = new Dictionary<string, float>();
            Dictionary<string, float> Maxima = new Dictionary<string, float>();
            int z = 0;
            int LongestRay = -1;

            List<string> ProductNames = RAW.GetProductNames();
            List<string> ProductUnits = RAW.GetProductUnits();

            Products = ProductNames.ToList();
            Units = new Dictionary<string, string>();

            for (int p = 0; p < ProductNames.Count; p++)
            {
                Units.Add(ProductNames[p], ProductUnits[p]);
            }

            foreach (string s in ProductNames)
            {
                Maxima.Add(s, float.NegativeInfinity);
                Minima.Add(s, float.PositiveInfinity);
            }

            for (int x = SweepStart; x <= SweepEnd; x++)
            {
                // A slot that is null in any product is skipped entirely. Every kept Ray therefore
                // has one moment per product and stays aligned with Products.
                bool NullBeam = false;
                for (int p = 0; p < ProductNames.Count; p++)
                    if (RAW.SweepData[SweepIndex][ProductOrder[p]][x] == null)
                        NullBeam = true;

                if (NullBeam)
                    continue;

                List<float[]> data = new List<float[]>();

                for (int p = 0; p < ProductNames.Count; p++)
                {
                    float Min = float.PositiveInfinity;
                    float Max = float.NegativeInfinity;

                    int ProductIndex = ProductOrder[p];

                    // Copies only ActualGateCount values, which can be fewer than the stored Data
                    // array holds. Because this is a new array, later edits to the Ray do not
                    // reach RAW.
                    float[] FunkyCopy = new float[RAW.SweepData[SweepIndex][ProductIndex][x].ActualGateCount];
                    Array.ConstrainedCopy(RAW.SweepData[SweepIndex][ProductIndex][x].Data, 0, FunkyCopy, 0, FunkyCopy.Length);

                    data.Add(FunkyCopy);

                    if (FunkyCopy.Length > LongestRay)
                        LongestRay = FunkyCopy.Length;

                    for (int k = 0; k < FunkyCopy.Length; k++)
                    {
                        float zw = FunkyCopy[k];
                        if (float.IsNegativeInfinity(zw) || float.IsNaN(zw))
                            continue;
                        if (zw < Min)
                            Min = zw;
                        if (zw > Max)
                            Max = zw;
                    }
                    if (Min < Minima[ProductNames[p]])
                        Minima[ProductNames[p]] = Min;
                    if (Max > Maxima[ProductNames[p]])
                        Maxima[ProductNames[p]] = Max;
                }

                // All rays start from the product's sweep time. When per-ray millisecond offsets
                // exist and the list reaches index x, that ray's offset is added.
                DateTime TimeGM = RAW.ProductHeader.ProductConfiguration.SweepTime.Time;
                if ((RAW.HRDMilliseconds != null) && (RAW.HRDMilliseconds.Count > x))
                    TimeGM = TimeGM.AddMilliseconds(RAW.HRDMilliseconds[x]);
                int FirstProductIndex = ProductOrder[0];
                Ray r = new Ray(RAW.SweepData[SweepIndex][FirstProductIndex][x].Azimuth, RAW.SweepData[SweepIndex][FirstProductIndex][x].Elevation, TimeGM,
                    RAW.ProductHeader.ProductEnd.RangeToFirstGate,
                    RAW.ProductHeader.ProductEnd.ComputedGateSize,
                    data);

                r.SourceRay = x;

                // Modes 1 and 4 rotate in azimuth, using a per-ray INS position when one exists
                // for x. Mode 2 rotates in elevation at the site. Mode 7 is airborne. Modes 3 and
                // 5 leave angles and location as the Ray constructor set them, and any other mode
                // throws.
                switch (RAW.IngestHeader.TaskConfiguration.TaskScanInfo.AntennaScanMode)
                {
                    case 1:
                    case 4:
                        r.RotationAngle = r.Azimuth;
                        r.ActualTiltAngle = r.RawElevation;
                        if (RAW.HRDLatitudes.Count() > x)
                            r.RadarLocation = new GlobalPosition(new GlobalCoordinates(RAW.HRDLatitudes[x], RAW.HRDLongitudes[x]), RAW.HRDAltitudes[x]);
                        else
                            r.RadarLocation = new GlobalPosition(new GlobalCoordinates(RadarInfo.Latitude, RadarInfo.Longitude), RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL);
                        break;
                    case 2:
                        r.RotationAngle = r.RawElevation;
                        r.ActualTiltAngle = r.Azimuth;
                        r.RadarLocation = new GlobalPosition(new GlobalCoordinates(RadarInfo.Latitude, RadarInfo.Longitude), RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL);
                        break;
                    case 7:
                        r.RotationAngle = RAW.SweepData[SweepIndex][ProductOrder[0]][x].Elevation;
                        r.ActualTiltAngle = RAW.SweepData[SweepIndex][ProductOrder[0]][x].Azimuth;
                        // With INS records, ray x uses its own position and a CorrectTypeY
                        // attitude correction from pitch, roll and heading. If the records run out
                        // before x, the last record is reused and a warning is printed. With no
                        // records at all, the fixed site is used and no attitude correction is
                        // applied.
                        if (RAW.HRDLatitudes.Count() > 0)
                        {
                            if(RAW.HRDLatitudes.Count() > x)
                            {
                                r.RadarLocation = new GlobalPosition(new GlobalCoordinates(RAW.HRDLatitudes[r.SourceRay], RAW.HRDLongitudes[r.SourceRay]), RAW.HRDAltitudes[r.SourceRay]);
                                r.CorrectTypeY(RAW.HRDPitches[r.SourceRay], RAW.HRDRolls[r.SourceRay], RAW.HRDHeadings[r.SourceRay]);
                            }
                            else
                            {
                                r.RadarLocation = new GlobalPosition(new GlobalCoordinates(RAW.HRDLatitudes.Last(), RAW.HRDLongitudes.Last()), RAW.HRDAltitudes.Last());
                                r.CorrectTypeY(RAW.HRDPitches.Last(), RAW.HRDRolls.Last(), RAW.HRDHeadings.Last());
                                Program.Print(Color.Yellow, "SigmetRAW", "WARNING: Ray " + x.ToString() + " lacks INS data (" + RAW.HRDLatitudes.Count() + ")");
                            }
                        }
                        else
                            r.RadarLocation = new GlobalPosition(new GlobalCoordinates(RadarInfo.Latitude, RadarInfo.Longitude), RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL);
                        break;
                    case 3:
                        break;
                    case 5:
                        break;
                    default:
                        throw new NotImplementedException();
                }

                for (int p = 0; p < ProductNames.Count; p++)
                {
                    // Every product gets the same header Nyquist velocity and unambiguous range,
                    // cast to float.
                    r.NyquistVelocity.Add((float)RAW.ProductHeader.ProductEnd.NyquistVelocity);
                    r.UnambiguousRange.Add((float)RAW.ProductHeader.ProductEnd.UnambiguousRange);
                }

                r.GateCount = LongestRay;
                r.MaxGates = LongestRay;
                r.GateCount = LongestRay;
                // This assignment replaces the value set two lines above, so MaxGates ends up as
                // the longest array in this ray's Moments. GateCount, by contrast, stays the
                // running longest over all rays so far.
                r.MaxGates = r.Moments.Select(c => c.Length).Max();

                AddRay(r);
            }

            RayQC QCLevel = RayQC.None;

            // As with DORADE, only the App setting value 1 turns on Standard QC for this format.
            if (App.RayQC_Default_SigmetRAW == 1)
                QCLevel = RayQC.Standard;

            FinishImport(QCLevel);
        }

        /// <summary>
        /// Frequency, site position, name and pulse timing all come from ray 0 of the whole volume,
        /// not from the first ray of sweep SweepIndex.
        /// </summary>
        protected Sweep(UFVolume UF, DataFile df, int SweepIndex)
        {
            float Frequency = (float)UF.Rays[0].FieldHeaders[0].Frequency;

            RadarInfo = new Radar(Frequency);
            RadarInfo.AltitudeMSL = UF.Rays[0].MandatoryHeader.AntennaHeightASL;
            RadarInfo.AntennaHeightAGL = 0;
            RadarInfo.AntennaHeading = 0;
            RadarInfo.AntennaSpeed = 0;
            RadarInfo.BeamWidth = 1d; // updated in ray constructor

            RadarInfo.Latitude = UF.Rays[0].MandatoryHeader.Latitude;
            RadarInfo.Longitude = UF.Rays[0].MandatoryHeader.Longitude;
            RadarInfo.Name = UF.Rays[0].MandatoryHeader.RadarName;
            BoundGeography();
            BoundMetadata();

            // The fixed angle comes from the first ray of this sweep, but UpdateBeamStatistics
            // later replaces it with the median actual tilt.
            FixedTiltAngle = UF.Sweeps[SweepIndex][0].MandatoryHeader.FixedAngle;

            // Derives the Nyquist velocity and unambiguous range from the first field header's
            // pulse period, with PRT in seconds. UnambiguousRange is c·PRT/2, so a PRT of 0.001 s
            // gives about 149,896 m. Nyquist is the derived wavelength divided by 4·PRT.
            double SpeedOfLight = 299792458d;
            double PRT = UF.Rays[0].FieldHeaders[0].PRTMicroseconds / 1000000;
            double PRF = 1000000 / UF.Rays[0].FieldHeaders[0].PRTMicroseconds;
            double WavelengthMeters = UF.Rays[0].FieldHeaders[0].WavelengthCentimeters / 100 / 64;
            double NyquistVelocity = WavelengthMeters / (PRT * 4);
            double UnambiguousRange = SpeedOfLight * PRT / 2;

            int SweepStart = 0;
            int SweepEnd = UF.Sweeps[SweepIndex].Count - 1;
            int SweepCount = SweepEnd - SweepStart;

            List<string> ProductNames = UF.Rays[0].DataHeader.DataTypes.ToList();
            List<string> ReplacedNames = new List<string>();
            List<string> ProductUnits = new List<string>();

            // Maps UF field codes to this program's product names and units. The first
            // velocity-type code becomes VEL and later ones keep their own codes. Unmapped codes
            // keep their name with an empty unit. ReplacedNames and ProductUnits grow by exactly
            // one entry per source field, so index p still matches Data[p] in every ray.
            foreach (string s in ProductNames)
            {
                switch (s)
                {
                    case "VF":
                    case "VE":
                    case "VR":
                    case "VT":
                    case "VP":
                        if (!ReplacedNames.Contains("VEL"))
                        {
                            ReplacedNames.Add("VEL");
                            ProductUnits.Add("m/s");
                        }
                        else
                        {
                            ReplacedNames.Add(s);
                            ProductUnits.Add("m/s");
                        }
                        break;
                    case "DM":
                        ReplacedNames.Add("DM");
                        ProductUnits.Add("dBm");
                        break;
                    case "SW":
                        ReplacedNames.Add("SW");
                        ProductUnits.Add("m/s");
                        break;
                    case "DR":
                        ReplacedNames.Add("ZDR");
                        ProductUnits.Add("dB");
                        break;
                    case "ZT":
                    case "CZ":
                    case "DZ":
                        ReplacedNames.Add(s);
                        ProductUnits.Add("dBZ");
                        break;
                    case "RH":
                        ReplacedNames.Add("RHO");
                        ProductUnits.Add("");
                        break;
                    case "PH":
                        ReplacedNames.Add("PHI");
                        ProductUnits.Add("deg");
                        break;
                    case "KD":
                        ReplacedNames.Add("KDP");
                        ProductUnits.Add("deg/km");
                        break;
                    case "LH":
                        ReplacedNames.Add("LDR_H");
                        ProductUnits.Add("dB");
                        break;
                    case "LV":
                        ReplacedNames.Add("LDR_V");
                        ProductUnits.Add("dB");
                        break;
                    case "SQ":
                        ReplacedNames.Add("SQI");
                        ProductUnits.Add("");
                        break;
                    default:
                        ReplacedNames.Add(s);
                        ProductUnits.Add("");
                        break;
                }
            }

            // From here on, ProductNames holds the renamed list, and it is used as the key for
            // Units, Minima and Maxima.
            ProductNames = ReplacedNames;

            Units = new Dictionary<string, string>();
            for (int p = 0; p < ProductNames.Count; p++)
            {
                Units.Add(ProductNames[p], ProductUnits[p]);
            }

            Dictionary<string, float> Minima = new Dictionary<string, float>();
            Dictionary<string, float> Maxima = new Dictionary<string, float>();
            foreach (string s in ProductNames)
            {
                Maxima.Add(s, float.NegativeInfinity);
                Minima.Add(s, float.PositiveInfinity);
            }

            int LongestRay = -1;

            for (int x = SweepStart; x <= SweepEnd; x++)
            {
                List<float[]> data = new List<float[]>();

                for (int p = 0; p < ProductNames.Count; p++)
                {
                    float Min = float.PositiveInfinity;
                    float Max = float.NegativeInfinity;

                    // Data[p] is read by position. This relies on every ray of the sweep holding
                    // its fields in the same order as the DataTypes of ray 0.
                    float[] FunkyCopy = new float[UF.Sweeps[SweepIndex][x].Data[p].Length];
                    Array.ConstrainedCopy(UF.Sweeps[SweepIndex][x].Data[p], 0, FunkyCopy, 0, FunkyCopy.Length);

                    data.Add(FunkyCopy);

                    if (FunkyCopy.Length > LongestRay)
                        LongestRay = FunkyCopy.Length;

                    for (int k = 0; k < FunkyCopy.Length; k++)
                    {
                        float zw = FunkyCopy[k];
                        if (float.IsNegativeInfinity(zw) || float.IsNaN(zw))
                            continue;
                        if (zw < Min)
                            Min = zw;
                        if (zw > Max)
                            Max = zw;
                    }
                    if (Min < Minima[ProductNames[p]])
                        Minima[ProductNames[p]] = Min;
                    if (Max > Maxima[ProductNames[p]])
                        Maxima[ProductNames[p]] = Max;
                }

                // The UF header gives only whole seconds, so ray times built here have no
                // sub-second part.
                DateTime TimeGM = new DateTime((int)UF.Sweeps[SweepIndex][x].MandatoryHeader.Year,
                (int)UF.Sweeps[SweepIndex][x].MandatoryHeader.Month,
                (int)UF.Sweeps[SweepIndex][x].MandatoryHeader.Day,
                (int)UF.Sweeps[SweepIndex][x].MandatoryHeader.Hour,
                (int)UF.Sweeps[SweepIndex][x].MandatoryHeader.Minute,
                (int)UF.Sweeps[SweepIndex][x].MandatoryHeader.Second);

                UFMandatoryHeader MandatoryHeader = UF.Sweeps[SweepIndex][x].MandatoryHeader;
                // Start range and gate size come from each ray's first field header and are used
                // for all of that ray's moments.
                UFFieldHeader FieldHeader = UF.Sweeps[SweepIndex][x].FieldHeaders[0];

                Ray r = new Ray(MandatoryHeader.Azimuth, MandatoryHeader.Elevation, TimeGM,
                    FieldHeader.StartRangeMeters,
                    FieldHeader.GateSize,
                    data);

                r.SourceRay = x;

                for (int p = 0; p < ProductNames.Count; p++)
                {
                    r.NyquistVelocity.Add((float)NyquistVelocity);
                    r.UnambiguousRange.Add((float)UnambiguousRange);
                }

                // Both values are the running longest moment length, so rays built earlier can
                // carry smaller values than later ones.
                r.GateCount = LongestRay;
                r.MaxGates = LongestRay;
                AddRay(r);
            }

            RayQC QCLevel = RayQC.None;

            if (App.RayQC_Default_UFVolume == 1)
                QCLevel = RayQC.Standard;

            FinishImport(QCLevel);
        }

        /// <summary>
        /// Frequency stays negative infinity when the file has no frequency list.
        /// </summary>
        protected Sweep(CFRadialVolume cf, DataFile df, int SweepIndex)
        {
            float Frequency = float.NegativeInfinity;
            if (cf.Frequencies != null)
                Frequency = cf.Frequencies[0];

            RadarInfo = new Radar(Frequency);
            RadarInfo.AltitudeMSL = cf.Altitude[0];
            RadarInfo.AntennaHeightAGL = 0;
            RadarInfo.AntennaHeading = 0;
            RadarInfo.AntennaSpeed = 0;
            RadarInfo.BeamWidth = 1d; // updated in ray constructor

            RadarInfo.Latitude = cf.Latitude[0];
            RadarInfo.Longitude = cf.Longitude[0];
            RadarInfo.Name = cf.RadarName;
            BoundGeography();
            BoundMetadata();

            // With live correction on, an explicit position override from the deployment registry
            // wins. Otherwise, if BoundGeography marked the file's position invalid, a deployment
            // fix is used only when its FixTime, in Unix-epoch seconds, is within the last 12
            // hours. Both paths change only RadarInfo.
            if ((df.CorrectLiveData) && (df.OverridePosition))
            {
                Operations.DeployedRadar dr = Operations.Deployment.GetRadar(df.SensorName);
                if (dr != null)
                {
                    RadarInfo.Latitude = dr.Latitude;
                    RadarInfo.Longitude = dr.Longitude;
                    RadarInfo.AltitudeMSL = dr.Altitude;

                    Program.Print(Color.LawnGreen, "cf-geo", "override: " + RadarInfo.Latitude.ToString() + " " + RadarInfo.Longitude.ToString());
                }
            }
            else if ((df.CorrectLiveData) && (!Geolocated))
            {
                // cf radial geolocation
                Operations.DeployedRadar dr = Operations.Deployment.GetRadar(df.SensorName);
                if ((dr != null) && (dr.FixTime > (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds - 12 * 3600)) // 12 hours
                {
                    RadarInfo.Latitude = dr.Latitude;
                    RadarInfo.Longitude = dr.Longitude;
                    RadarInfo.AltitudeMSL = dr.Altitude;

                    Program.Print(Color.LawnGreen, "cf-geo", "geolocate: " + RadarInfo.Latitude.ToString() + " " + RadarInfo.Longitude.ToString());
                }
            }

            if ((df.CorrectLiveData) && (df.OverrideRadarName != null))
                RadarInfo.Name = df.OverrideRadarName;

            // Read before SweepIndex can be reset further down, so this always uses the caller's
            // index.
            FixedTiltAngle = cf.FixedAngles[SweepIndex];

            int SweepStart = 0;
            int SweepEnd = cf.Azimuths.Length - 1;

            // The whole file is treated as one sweep when SweepIndex is 0 and no end indices
            // exist. Otherwise the start and end arrays bound this sweep, and both bounds are
            // inclusive: start 360 and end 719 give 360 rays.
            if ((SweepIndex > 0) || (cf.SweepEndIndices != null))
            {
                SweepStart = cf.SweepStartIndices[SweepIndex];
                SweepEnd = cf.SweepEndIndices[SweepIndex];
            }

            int SweepCount = SweepEnd - SweepStart;

            Dictionary<string, float> Minima = new Dictionary<string, float>();
            Dictionary<string, float> Maxima = new Dictionary<string, float>();
            int z = 0;

            int LongestRay = -1;

            // Moments and Units are paired by position, so cf.Units[p] is the unit of
            // cf.Moments[p].
            Units = new Dictionary<string, string>();
            for (int p = 0; p < cf.Moments.Length; p++)
            {
                Units.Add(cf.Moments[p], cf.Units[p]);
            }

            foreach (string s in cf.Moments)
            {
                Maxima.Add(s, float.NegativeInfinity);
                Minima.Add(s, float.PositiveInfinity);
                Products.Add(s);
            }

            for (int x = SweepStart; x <= SweepEnd; x++)
            {
                List<float[]> data = new List<float[]>();

                for (int p = 0; p < cf.Moments.Length; p++)
                {
                    float Min = float.PositiveInfinity;
                    float Max = float.NegativeInfinity;

                    // cf.Data is indexed by moment and then ray, so Data[p][x] is moment p of ray
                    // x. The copy keeps later edits to the Ray from changing the volume's arrays.
                    float[] FunkyCopy = new float[cf.Data[p][x].Length];
                    Array.ConstrainedCopy(cf.Data[p][x], 0, FunkyCopy, 0, FunkyCopy.Length);

                    data.Add(FunkyCopy);

                    if (FunkyCopy.Length > LongestRay)
                        LongestRay = FunkyCopy.Length;

                    for (int k = 0; k < FunkyCopy.Length; k++)
                    {
                        float zw = FunkyCopy[k];
                        if (float.IsNegativeInfinity(zw) || float.IsNaN(zw))
                            continue;
                        if (zw < Min)
                            Min = zw;
                        if (zw > Max)
                            Max = zw;
                    }
                    if (Min < Minima[cf.Moments[p]])
                        Minima[cf.Moments[p]] = Min;
                    if (Max > Maxima[cf.Moments[p]])
                        Maxima[cf.Moments[p]] = Max;
                }

                // Times are offsets in seconds from the volume StartTime; an offset of 12.5 adds
                // 12.5 s.
                DateTime TimeGM = cf.StartTime.AddSeconds(cf.Times[x]);
                double Azimuth = cf.Azimuths[x];

                // cf radial georeference
                if (df.CorrectLiveData)
                {
                    if(df.UseNMEAData)
                    {
                        DateTime timeNow = TimeGM;
                        if (this.Rays.Count > 0)
                        {
                            timeNow = this.Rays[0].Time;
                        }
                        double heading = GURU.Core.Data.Georeference.NMEA.GetHeading(timeNow, TimeGM);
                        if (App.NMEAGeoreference == GeoreferenceType.GPSBearing)
                        {
                            Azimuth += heading;
                            Azimuth = AngleMath.BoundAngle(Azimuth);
                        }
                        else if (App.NMEAGeoreference == GeoreferenceType.CompassHeading)
                        {
                            Azimuth += App.NMEAOverrideHeading;
                            Azimuth = AngleMath.BoundAngle(Azimuth);
                        }
                        else if (App.NMEAGeoreference == GeoreferenceType.Deployment)
                        {
                            Azimuth += df.PlatformHeading;
                            Azimuth = AngleMath.BoundAngle(Azimuth);
                        }
                        else if (App.NMEAGeoreference == GeoreferenceType.Manual)
                        {
                            Azimuth += App.NMEAOverrideHeading;
                            Azimuth = AngleMath.BoundAngle(Azimuth);
                        }
                    }
                }

                Ray r = new Ray(Azimuth, cf.Elevations[x], TimeGM,
                    cf.RangeToFirstGate[x],
                    cf.GateSize[x],
                    data);
                r.SourceRay = x;
                // Starts at the first position entry and switches to entry x when the position
                // arrays reach that far, so moving platforms get per-ray positions. These
                // locations come from the file, not from RadarInfo, so the deployment overrides
                // above do not move the rays.
                r.RadarLocation = new GlobalPosition(new GlobalCoordinates(cf.Latitude[0], cf.Longitude[0]), cf.Altitude[0]);
                if (cf.Latitude.Length > x)
                    r.RadarLocation = new GlobalPosition(new GlobalCoordinates(cf.Latitude[x], cf.Longitude[x]), cf.Altitude[x]);

                // When ScanMode has fewer entries than there are sweeps, entry 0 is used. This
                // also changes which FixedAngles entry the axis_y case reads.
                if (SweepIndex >= cf.ScanMode.Length)
                    SweepIndex = 0;

                // For axis_z, PPI and surveillance rotate in azimuth and RHI rotates in elevation;
                // other scan modes and other axes leave RotationAngle and ActualTiltAngle as the
                // Ray constructor set them. For axis_y and axis_y_prime, the file's per-ray
                // rotation angle is used and the sweep's fixed angle is held.
                switch (cf.PrimaryAxis)
                {
                    case "axis_z":
                        if ((cf.ScanMode[SweepIndex] == "azimuth_surveillance") || (cf.ScanMode[SweepIndex] == "PPI"))
                        {
                            r.RotationAngle = r.Azimuth;
                            r.ActualTiltAngle = r.Elevation;
                        }
                        else if (cf.ScanMode[SweepIndex] == "RHI")
                        {
                            r.RotationAngle = r.Elevation;
                            r.ActualTiltAngle = r.Azimuth;
                        }
                        break;
                    case "axis_y":
                    case "axis_y_prime":
                        r.RotationAngle = cf.RotationAngles[x];
                        r.ActualTiltAngle = cf.FixedAngles[SweepIndex];
                        break;
                }

                for (int p = 0; p < cf.Moments.Length; p++)
                {
                    // Only the first Nyquist and unambiguous range entries are read, and they are
                    // repeated once per moment.
                    r.NyquistVelocity.Add(cf.NyquistVelocity[0]);
                    r.UnambiguousRange.Add(cf.UnambiguousRange[0]);
                }

                r.GateCount = LongestRay;
                r.MaxGates = LongestRay;
                AddRay(r);
            }

            // The name match is case-sensitive. Only sweeps in the 12 hours from the reference
            // time pass. Only RadarInfo moves; positions already stored in rays are unchanged.
            if (RadarInfo.Name.StartsWith("COW1"))
            {
                DateTime tOctEx = new DateTime(2022, 4, 13, 15, 0, 0);
                var Difference = GetStartTime() - tOctEx;
                if (Difference.TotalHours >= 0 && Difference.TotalHours < 12)
                {
                    RadarInfo.Latitude = 36.442701D;
                    RadarInfo.Longitude = -89.898303;
                }
            }

            RayQC QCLevel = RayQC.None;

            if (App.RayQC_Default_CFRadial == 1)
                QCLevel = RayQC.Standard;

            FinishImport(QCLevel);
        }

        /// <summary>
        /// Combines one file per moment into a single sweep. Site, times, angles and gate layout
        /// all come from the first file, and every file's Data is indexed by the first file's ray
        /// index i, so all files are read as if they hold the same rays in the same order.
        /// </summary>
        protected Sweep(List<NormanNC> NCFiles, DataFile df)
        {
            RadarInfo = new Radar(NCFiles[0].Frequencies[0]);
            RadarInfo.AltitudeMSL = NCFiles[0].Altitude;
            RadarInfo.AntennaHeightAGL = 0;
            RadarInfo.AntennaHeading = 0;
            RadarInfo.AntennaSpeed = 0;
            // Beam width is the mean of the first file's BeamSize values; BoundMetadata then
            // replaces it with 1 if that mean is below 0.1.
            RadarInfo.BeamWidth = NCFiles[0].BeamSize.Average(); // updated in ray constructor

            RadarInfo.Frequency = NCFiles[0].Frequencies[0];
            RadarInfo.Latitude = NCFiles[0].Latitude;
            RadarInfo.Longitude = NCFiles[0].Longitude;
            RadarInfo.Name = NCFiles[0].RadarName;
            BoundGeography();
            BoundMetadata();

            FixedTiltAngle = NCFiles[0].FixedAngle;

            Dictionary<string, float> Minima = new Dictionary<string, float>();
            Dictionary<string, float> Maxima = new Dictionary<string, float>();

            int Longest = -1;

            // Each file holds one moment, and the order of the files sets the order of the moments
            // in every ray. A later file that maps to a short name already listed keeps its own.
            List<string> MomentNames = NCFiles.Select(c => c.Moment).ToList();

            Units = new Dictionary<string, string>();
            Products = new List<string>();
            Dictionary<string, string> ShortNames = new Dictionary<string, string>();

            // Units uses the indexer for REF, VEL, ZDR and SNR, which several source moments can
            // map to, so a second such file overwrites the unit instead of throwing. The other
            // short names each have only one source moment and use Add.
            foreach (string name in MomentNames)
            {
                switch (name)
                {
                    case "Corrected_Intensity":
                        Products.Add("REF");
                        Units["REF"] = "dBZ";
                        ShortNames.Add("Corrected_Intensity", "REF");
                        break;
                    case "Radial_Velocity":
                        Products.Add("VEL");
                        Units["VEL"] = "m/s";
                        ShortNames.Add("Radial_Velocity", "VEL");
                        break;
                    case "Width":
                        Products.Add("WID");
                        Units.Add("WID", "m/s");
                        ShortNames.Add("Width", "WID");
                        break;
                    case "Differential_Reflectivity":
                        Products.Add("ZDR");
                        Units["ZDR"] = "dB";
                        ShortNames.Add("Differential_Reflectivity", "ZDR");
                        break;
                    case "RhoHV":
                        Products.Add("RHO");
                        Units.Add("RHO", "");
                        ShortNames.Add("RhoHV", "RHO");
                        break;
                    case "PhiDP":
                        Products.Add("PHI");
                        Units.Add("PHI", "deg");
                        ShortNames.Add("PhiDP", "PHI");
                        break;
                    case "Propagation_Phase":
                        Products.Add("PRP");
                        Units.Add("PRP", "deg");
                        ShortNames.Add("Propagation_Phase", "PRP");
                        break;
                    case "Reflectivity":
                        Products.Add("REF");
                        Units["REF"] = "dBZ";
                        ShortNames.Add("Reflectivity", "REF");
                        break;
                    case "ReflectivityLowPRF":
                        Products.Add("REF");
                        Units["REF"] = "dBZ";
                        ShortNames.Add("ReflectivityLowPRF", "REF");
                        break;
                    case "Velocity":
                        Products.Add("VEL");
                        Units["VEL"] = "m/s";
                        ShortNames.Add("Velocity", "VEL");
                        break;
                    case "SpectrumWidth":
                        Products.Add("SW");
                        Units.Add("SW", "m/s");
                        ShortNames.Add("SpectrumWidth", "SW");
                        break;
                    case "AliasedVelocity":
                        Products.Add("A_VEL");
                        Units.Add("A_VEL", "m/s");
                        ShortNames.Add("AliasedVelocity", "A_VEL");
                        break;
                    case "ConditionedVelocity":
                        Products.Add("C_VEL");
                        Units.Add("C_VEL", "m/s");
                        ShortNames.Add("ConditionedVelocity", "C_VEL");
                        break;
                    case "SignalToNoise":
                        Products.Add("SNR");
                        Units["SNR"] = "dB";
                        ShortNames.Add("SignalToNoise", "SNR");
                        break;
                    case "SignalToNoiseLowPRF":
                        Products.Add("SNR");
                        Units["SNR"] = "dB";
                        ShortNames.Add("SignalToNoiseLowPRF", "SNR");
                        break;
                    case "Zdr":
                        Products.Add("ZDR");
                        Units["ZDR"] = "dB";
                        ShortNames.Add("Zdr", "ZDR");
                        break;
                    case "ReflectivityPRF2":
                        Products.Add("REF_2");
                        Units.Add("REF_2", "dBZ");
                        ShortNames.Add("ReflectivityPRF2", "REF_2");
                        break;
                }
                // IndexOf finds the first match, so this is true only when the same short name
                // already appears earlier. For example, Reflectivity followed by
                // ReflectivityLowPRF gives Products REF and ReflectivityLowPRF, and ShortNames
                // maps the second to itself so its extrema are keyed by that long name.
                if (ShortNames.ContainsKey(name) && Products.IndexOf(ShortNames[name]) < Products.Count - 1)
                {
                    Units[name] = Units[ShortNames[name]];
                    Products[Products.Count - 1] = name;
                    ShortNames[name] = name;
                }
            }
            foreach (string s in Products)
            {
                Maxima.Add(s, float.NegativeInfinity);
                Minima.Add(s, float.PositiveInfinity);
            }

            // A moment the switch did not recognise has no ShortNames entry and is skipped here.
            // It therefore adds neither data to any ray nor a product, which keeps data and
            // Products aligned.
            for (int i = 0; i < NCFiles[0].Azimuths.Length; i++)
            {
                List<float[]> data = new List<float[]>();

                foreach (NormanNC nc in NCFiles)
                {
                    if (!ShortNames.ContainsKey(nc.Moment))
                        continue;
                    float Min = float.PositiveInfinity;
                    float Max = float.NegativeInfinity;

                    data.Add(nc.Data[i]);

                    if (nc.Data[i].Length > Longest)
                        Longest = nc.Data[i].Length;

                    for (int k = 0; k < nc.Data[i].Length; k++)
                    {
                        float zw = nc.Data[i][k];
                        if (float.IsNegativeInfinity(zw) || float.IsNaN(zw))
                            continue;
                        if (zw < Min)
                            Min = zw;
                        if (zw > Max)
                            Max = zw;
                    }
                    if (Min < Minima[ShortNames[nc.Moment]])
                        Minima[ShortNames[nc.Moment]] = Min;
                    if (Max > Maxima[ShortNames[nc.Moment]])
                        Maxima[ShortNames[nc.Moment]] = Max;
                }

                // Time, angles, start range and gate size all come from the first file's ray i.
                DateTime TimeGM = NCFiles[0].Times[i];

                Ray r = new Ray(NCFiles[0].Azimuths[i], NCFiles[0].Elevations[i], TimeGM,
                    NCFiles[0].RangeToFirstGate,
                    NCFiles[0].GateSize[i],
                    data);
                r.SourceRay = i;

                r.RotationAngle = r.Azimuth ;
                r.ActualTiltAngle = r.RawElevation;
                r.RadarLocation = new GlobalPosition(new GlobalCoordinates(NCFiles[0].Latitude, NCFiles[0].Longitude), RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL);

                // Uses the Nyquist and unambiguous range of the first file whose moment name
                // contains "velocity" in any case, such as Radial_Velocity; if there is none, the
                // first file's values are used. The search repeats for every ray and gives the
                // same index each time.
                int NyqIndex = 0;

                if (NCFiles.Count(c => c.Moment.ToLower().IndexOf("velocity") > -1) > 0)
                    NyqIndex = NCFiles.IndexOf(NCFiles.Where(c => c.Moment.ToLower().IndexOf("velocity") > -1).ToList()[0]);

                foreach (string s in Products)
                {
                    r.NyquistVelocity.Add(NCFiles[NyqIndex].NyquistVelocity);
                    r.UnambiguousRange.Add(NCFiles[NyqIndex].UnambiguousRange);
                }

                r.GateCount = Longest;
                r.MaxGates = Longest;
                AddRay(r);
            }
            
            // FinishImport later overwrites this value with the mean of the median spacing and the
            // beam width.
            RayTolerance = 1.0F;

            RayQC QCLevel = RayQC.None;

            if (App.RayQC_Default_WDSSIIpkg == 1)
                QCLevel = RayQC.Standard;

            FinishImport(QCLevel);
        }

        /// <summary>
        /// None skips all trimming. Standard runs the non-scanning, sparse-end, off-angle and
        /// excess-rotation culls. DOW95 runs those and then RepairRayRotations and
        /// RemoveUnorderedRotations.
        /// </summary>
        private enum RayQC
        {
            None = 0,
            Standard = 1,
            DOW95 = 2
        }

        /// <summary>
        /// The shared last step of every import constructor. Rays are sorted by time before
        /// IndexRays and UpdateBeamStatistics because every cull and statistic compares neighbours
        /// in list order; running them on the unsorted list would measure the wrong steps.
        /// </summary>
        private void FinishImport(RayQC QCLevel)
        {
            // Runs first because it only needs the complete Products list, which every constructor
            // has set by now.
            PopulateRGB();

            Rays = Rays.OrderBy(x => x.Time.Ticks).ToList();
            IndexRays();
            UpdateBeamStatistics();

            if (QCLevel == RayQC.Standard || QCLevel == RayQC.DOW95)
            {
                // Non-scanning rays go first, using a mean step of 0.05°. Then end rays are
                // removed whose step to their neighbour exceeds twice the median spacing that the
                // first cull just recomputed.
                Program.Print(Color.Honeydew, "Sweep", "Static Rays: " + CullNonScanningRays(0.05).ToString());
                Program.Print(Color.Honeydew, "Sweep", "Sparse Rays: " + CullSparseRays(MedianAngularSpacing * 2).ToString());

                // Both off-angle passes run only on sweeps that cover a full turn, and each
                // rechecks TotalRotation because the first may shrink it. They compare against
                // FixedTiltAngle, which UpdateBeamStatistics has reset to the median actual tilt.
                // The first allows two beam widths, 2° for a 1° beam; the second allows three
                // standard deviations of the remaining tilts.
                if(TotalRotation >= 360)
                {
                    int uno = CullNonFixedAngle(RadarInfo.BeamWidth * 2);
                    Program.Print(Color.Honeydew, "Sweep", "Off-Angle Rays: " + uno.ToString());
                }

                if (TotalRotation >= 360)
                {
                    double dStdDev = GURU2.Utilities.Statistics.StdDev(Rays.Select(x => x.ActualTiltAngle));

                    int dos = CullNonFixedAngle(dStdDev * 3.0);
                    Program.Print(Color.Honeydew, "Sweep", "Off-Angle Rays: " + dos.ToString());
                }

                int Excess = 0;
                // Drops the newest rays until the total rotation is under 360°. With 361.5° and
                // final steps of 1° each, two rays go and 359.5° remains.
                while (TotalRotation >= 360)
                {
                    TotalRotation -= AngleMath.GetAzimuthalSeparation(Rays[Rays.Count() - 2].RotationAngle, Rays[Rays.Count() - 1].RotationAngle);
                    Rays.RemoveAt(Rays.Count() - 1);
                    Excess++;
                }
                UpdateBeamStatistics();
                Program.Print(Color.Honeydew, "Sweep", "Excess Rays: " + Excess.ToString());
            }
            if (QCLevel == RayQC.DOW95)
            {
                int RepairedRotations = RepairRayRotations();
                UpdateBeamStatistics();
                Program.Print(Color.Honeydew, "Sweep", "Repaired Rotations: " + RepairedRotations.ToString());
                int UnresolvedRotations = RemoveUnorderedRotations();
                UpdateBeamStatistics();
                Program.Print(Color.Honeydew, "Sweep", "Irreparable Rotations: " + UnresolvedRotations.ToString());
            }

            // Uses the median from UpdateBeamStatistics. A 0.5° spacing and a 1° beam give a
            // tolerance of 0.75°.
            RayTolerance = (float)(MedianAngularSpacing + RadarInfo.BeamWidth) / 2;

            // GateCount becomes the longest moment array over every remaining ray and every
            // product.
            GateCount = Rays.Select(x => x.Moments.ToList().Select(y=>y.Length).Max()).Max();

            UpdateExtrema();

            // Recomputes the median from plain absolute differences of consecutive rotation angles
            // rather than AngleMath separations, so a step from 359.5° to 0.5° counts as 359°.
            // Spacings.Count / 2 picks the upper middle value when the count is even.
            List<double> Spacings = new List<double>(Rays.Count);

            for (int i = 1; i < Rays.Count; i++)
                Spacings.Add(Math.Abs(Rays[i].RotationAngle - Rays[i - 1].RotationAngle));
            Spacings.Sort();
            MedianAngularSpacing = Spacings[Spacings.Count / 2];
            // A zero median means more than half the steps were stationary. The median of the
            // nonzero steps is used instead, so AngleDivisor is not zero. If every step is zero,
            // the beam width is used.
            if (MedianAngularSpacing == 0)
            {
                Spacings = Spacings.Where(x => x != 0).ToList();
                if (Spacings.Count > 0)
                    MedianAngularSpacing = Spacings[Spacings.Count / 2];
                else
                    MedianAngularSpacing = RadarInfo.BeamWidth;
            }

            // For a 0.5° median spacing, AngleDivisor is 1°, the table has (int)360.5 + 1 = 361
            // slots, and a ray at 359.7° lands in slot (int)360.2 = 360, the last slot.
            AngleDivisor = (float)(MedianAngularSpacing * 2);
            RayLookupTable = new int[(int)((360 / AngleDivisor) + 0.5) + 1];
            for (int i = 0; i < RayLookupTable.Length; i++)
                RayLookupTable[i] = -1;
            for (int i = 0; i < Rays.Count(); i++)
                RayLookupTable[(int)((AngleMath.BoundAngle(Rays[i].RotationAngle) / AngleDivisor) + 0.5)] = i;

            // The layer name joins the start time as yyyyMMdd_HHmmss, the fixed tilt with one
            // decimal such as 0.5, and the radar name, separated by underscores.
            Name = GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + FixedTiltAngle.ToString("0.0") + "_" + RadarInfo.Name;

            // Labels are generated after Name, FixedTiltAngle and Products have reached their
            // final values.
            GenerateDescriptionLabel();
            UpdateProductLabels();
        }

        /// <summary>
        /// Flags each ray whose neighbourhood barely turns: the mean separation over consecutive
        /// pairs from up to four rays before it to three after, clamped at the list ends, is below
        /// Tolerance. A middle ray i averages seven steps. With fewer than three rays, some window
        /// has no pairs, Average throws, and the catch returns 0 after recomputing the statistics.
        /// </summary>
        private int CullNonScanningRays(double Tolerance)
        {
            try
            {
                int Radius = 4;
                List<int> RemoveIdx = new List<int>();

                for (int i = 0; i < Rays.Count(); i++)
                {
                    List<double> dRot = new List<double>();
                    int Low = i - Radius;
                    int High = i + Radius;

                    if (Low < 0)
                        Low = 0;
                    if (High >= Rays.Count())
                        High = Rays.Count() - 1;

                    for (int j = Low; j < High - 1; j++)
                        dRot.Add(AngleMath.GetAzimuthalSeparation(Rays[j].RotationAngle, Rays[j + 1].RotationAngle));

                    if (dRot.Average() < Tolerance)
                    {
                        RemoveIdx.Add(i);
                    }
                }
                // Indices were collected in ascending order and are removed from the highest down,
                // so each removal leaves the indices still to be removed valid.
                for (int k = RemoveIdx.Count() - 1; k >= 0; k--)
                    Rays.RemoveAt(RemoveIdx[k]);

                UpdateBeamStatistics();

                return RemoveIdx.Count();
            }
            catch { }

            UpdateBeamStatistics();
            return 0;
        }

        /// <summary>
        /// Trims only the two ends, never the interior. Leading rays are removed while the gap from
        /// the first ray to the second exceeds Tolerance, then trailing rays while the gap between
        /// the last two does, and each removal subtracts its gap from TotalRotation. The
        /// UpdateBeamStatistics call between the passes recomputes TotalRotation, so the trailing
        /// pass starts from a fresh total.
        /// </summary>
        private int CullSparseRays(double Tolerance)
        {
            int Result = 0;

            double Spacing = AngleMath.GetAzimuthalSeparation(Rays[0].RotationAngle, Rays[1].RotationAngle);
            while (Spacing > Tolerance)
            {
                Rays.RemoveAt(0);
                TotalRotation -= Spacing;
                Spacing = AngleMath.GetAzimuthalSeparation(Rays[0].RotationAngle, Rays[1].RotationAngle);
                Result++;
            }

            UpdateBeamStatistics();

            Spacing = AngleMath.GetAzimuthalSeparation(Rays[Rays.Count() - 1].RotationAngle, Rays[Rays.Count() - 2].RotationAngle);
            while (Spacing > Tolerance)
            {
                Rays.RemoveAt(Rays.Count() - 1);
                TotalRotation -= Spacing;
                Spacing = AngleMath.GetAzimuthalSeparation(Rays[Rays.Count() - 1].RotationAngle, Rays[Rays.Count() - 2].RotationAngle);
                Result++;
            }

            return Result;
        }

        /// <summary>
        /// Returns -999 without changes when the start year is past the cutoff year. Otherwise it
        /// picks the rotation direction and, for each ray k, looks ahead past rays that stall
        /// (under 0.001°) or jump back (over 180°). When a later ray advances by a gap between
        /// those limits, the skipped rays are spread evenly: k at 10°, k+1 at 10°, k+2 at 12° sets
        /// k+1 to 11°.
        /// </summary>
        private int RepairRayRotations() // 2021-06-22 for after 1995 to voltage-driven cleanup
        {
            // this is done so sweeps will count as full rotations even when combined around the 0/360 line

            if (GetStartTime().Year > 1996)
                return -999;

            int Verdict = 1;
            int NumFixes = 0;

            // The direction test compares the first ray with the ray up to ten places later. A
            // clockwise separation over 180° means the sweep turns counterclockwise.
            var UseTo = Math.Min(10, Rays.Count() - 1);
            if(UseTo == -1) return 0;

            // DETERMINE AZIMUTH DIRECTION
            if (AngleMath.GetClockwiseAzimuthalSeparation(Rays[0].RotationAngle, Rays[UseTo].RotationAngle) > 180)
                Verdict = -1;

            // REPAIR CLOCKWISE
            if (Verdict == 1)
            {
                double dRot = 0D;

                for (int k = 0; k < Rays.Count() - 2; k++)
                {
                    bool Jump = false;
                    int NextTicker = 1;

                    dRot = AngleMath.GetClockwiseAzimuthalSeparation(Rays[k].RotationAngle, Rays[k + NextTicker].RotationAngle);
                    // The look-ahead stops before the last two rays. If no advancing ray is found
                    // within that range, Jump is set but the gap check below fails, and nothing is
                    // changed.
                    while (((dRot > 180) || (dRot < 0.001)) && (k + NextTicker < Rays.Count() - 2))
                    {
                        Jump = true;
                        NextTicker++;
                        dRot = AngleMath.GetClockwiseAzimuthalSeparation(Rays[k].RotationAngle, Rays[k + NextTicker].RotationAngle);
                    }
                    if (Jump)
                    {
                        if ((dRot < 180) && (dRot > 0.001))
                        {
                            for (int i = 1; (i < NextTicker) && ((k + i) < Rays.Count()); i++)
                            {
                                float Fake = (float)AngleMath.BoundAngle(Rays[k].RotationAngle + (dRot * ((double)i / (double)NextTicker)));
                                Rays[k + i].RotationAngle = Fake;
                                NumFixes++;
                            }
                        }
                    }
                }
            }

            // REPAIR COUNTERCLOCKWISE
            else if (Verdict == -1)
            {
                double dRot = 0D;

                for (int k = 0; k < Rays.Count() - 2; k++)
                {
                    bool Jump = false;
                    int NextTicker = 1;

                    dRot = AngleMath.GetCounterclockwiseAzimuthalSeparation(Rays[k].RotationAngle, Rays[k + NextTicker].RotationAngle);
                    while (((dRot > 180) || (dRot < 0.001)) && (k + NextTicker < Rays.Count() - 2))
                    {
                        Jump = true;
                        NextTicker++;
                        dRot = AngleMath.GetCounterclockwiseAzimuthalSeparation(Rays[k].RotationAngle, Rays[k + NextTicker].RotationAngle);
               }
                    if (Jump)
                    {
                        if ((dRot < 180) && (dRot > 0.001))
                        {
                            for (int i = 1; (i < NextTicker) && ((k + i) < Rays.Count()); i++)
                            {
                                float Fake = (float)AngleMath.BoundAngle(Rays[k].RotationAngle - (dRot * ((double)i / (double)NextTicker)));
                                Rays[k + i].RotationAngle = Fake;
                                NumFixes++;
                            }
                        }
                    }
                }
            }

            UpdateBeamStatistics();
            return NumFixes;
        }

        /// <summary>
        /// Uses the same cutoff year and direction test as RepairRayRotations, but instead of
        /// interpolating it deletes every ray after k that does not advance by 0.001° to 180° in
        /// the chosen direction, always comparing the new follower with ray k. Clockwise 10°, 9°,
        /// 11° removes the 9° ray and keeps 11°. It returns the number removed, or -999 past the
        /// cutoff year.
        /// </summary>
        public int RemoveUnorderedRotations() // 2021-06-22 for after 1995 to voltage-driven cleanup
        {
            // this is done so sweeps will count as full rotations even when combined around the 0/360 line

            if (GetStartTime().Year > 1996)
                return -999;
                
            int Verdict = 1;
            int NumFixes = 0;
            var UseTo = Math.Min(10, Rays.Count - 1);
            if(UseTo == -1) return 0;

            // DETERMINE AZIMUTH DIRECTION
            if (AngleMath.GetClockwiseAzimuthalSeparation(Rays[0].RotationAngle, Rays[UseTo].RotationAngle) > 180)
                Verdict = -1;

            // REPAIR CLOCKWISE
            if (Verdict == 1)
            {
                double dRot = 0D;

                for (int k = 0; k < Rays.Count() - 1; k++)
                {
                    dRot = AngleMath.GetClockwiseAzimuthalSeparation(Rays[k].RotationAngle, Rays[k + 1].RotationAngle);
                    while (((dRot > 180) || (dRot < 0.001)) && (k + 1 < Rays.Count()))
                    {
                        Rays.RemoveAt(k + 1);
                        NumFixes++;
                        if (k == Rays.Count() - 1)
                        {
                            // fix crash when reaching the end of the list
                            break;
                        }
                        dRot = AngleMath.GetClockwiseAzimuthalSeparation(Rays[k].RotationAngle, Rays[k + 1].RotationAngle);
                    }
                }
            }

            // REPAIR COUNTERCLOCKWISE
            else if (Verdict == -1)
            {
                double dRot = 0D;
                for (int k = 0; k < Rays.Count() - 1; k++)
                {
                    dRot = AngleMath.GetCounterclockwiseAzimuthalSeparation(Rays[k].RotationAngle, Rays[k + 1].RotationAngle);
                    while (((dRot > 180) || (dRot < 0.001)) && (k + 1 < Rays.Count()))
                    {
                        Rays.RemoveAt(k + 1);
                        NumFixes++;
                        if (k == Rays.Count() - 1)
                        {
                            // fix crash when reaching the end of the list
                            break;
                        }
                        dRot = AngleMath.GetCounterclockwiseAzimuthalSeparation(Rays[k].RotationAngle, Rays[k + 1].RotationAngle);
                    }
                }
            }

            UpdateBeamStatistics();
            return NumFixes;
        }

        /// <summary>
        /// Trims from the end first and then from the start, stopping on each side at the first ray
        /// within Tolerance of FixedTiltAngle, so off-angle rays between those two points are kept.
        /// With a fixed angle of 0.5°, a 2° tolerance and tilts 0.4, 0.5 and 3.1, only the last ray
        /// is removed.
        /// </summary>
        public int CullNonFixedAngle(double Tolerance)
        {
            int Excess = 0;
            for (int i = Rays.Count() - 1; i >= 0; i--)
            {
                if (Math.Abs(Rays[i].ActualTiltAngle - FixedTiltAngle) > Tolerance)
                {
                    Rays.RemoveAt(i);
                    Excess++;
                }
                else
                    break;
            }
            for (int i = 0; i < Rays.Count(); )
            {
                if (Math.Abs(Rays[i].ActualTiltAngle - FixedTiltAngle) > Tolerance)
                {
                    Rays.RemoveAt(i);
                    Excess++;
                }
                else
                    break;
            }
            UpdateBeamStatistics();
            return Excess;
        }

        /// <summary>
        /// Prints the old value only when the change exceeds 0.5°, but always assigns the new
        /// angle.
        /// </summary>
        public void UpdateFixedAngle(double NewFixedTiltAngle)
        {
            if (Math.Abs(FixedTiltAngle - NewFixedTiltAngle) > 0.5)
                Program.Print(Color.Honeydew, "Sweep", "Initial Repaired Fixed Angle: " + FixedTiltAngle.ToString("0.000"));
                
            FixedTiltAngle = NewFixedTiltAngle;
        }

        /// <summary>
        /// Renumbers Index to match list position. FinishImport calls it right after sorting by
        /// time.
        /// </summary>
        public void IndexRays()
        {
            for (int i = 0; i < Rays.Count; i++)
                Rays[i].Index = i;
        }

        /// <summary>
        /// Gives the ray the next counter value, so indices follow the order in which rays were
        /// added until IndexRays is called.
        /// </summary>
        public void AddRay(Ray r)
        {
            r.Index = RayIndex++;
            Rays.Add(r);
        }

        /// <summary>
        /// Longitudes strictly between 180 and 360 are shifted down, so 270 becomes -90. Any
        /// position still out of range is replaced by a fixed default latitude, longitude and
        /// altitude, and Geolocated is cleared so the CFRadialVolume path can look for a live fix.
        /// </summary>
        private void BoundGeography()
        {
            if (RadarInfo.Longitude > 180 && RadarInfo.Longitude < 360)
                RadarInfo.Longitude -= 360;
            if (RadarInfo.Latitude > 90 || RadarInfo.Latitude < -90 || RadarInfo.Longitude > 180 || RadarInfo.Longitude < -180)
            {
                RadarInfo.Latitude = 40.036896;
                RadarInfo.Longitude = -105.228476;
                RadarInfo.AltitudeMSL = 1613;
                Geolocated = false;
            }
        }

        /// <summary>
        /// Altitude and antenna height below -500 m are set to 0, and a beam width under 0.1° is
        /// set to 1°.
        /// </summary>
        private void BoundMetadata()
        {
            if (RadarInfo.AltitudeMSL < -500)
                RadarInfo.AltitudeMSL = 0;
            if (RadarInfo.AntennaHeightAGL < -500)
                RadarInfo.AntennaHeightAGL = 0;
            if (RadarInfo.BeamWidth < .1)
                RadarInfo.BeamWidth = 1;
        }

        /// <summary>
        /// These abstract members are implemented per sweep geometry. AngleDivisor and
        /// RayLookupTable, built in FinishImport, are protected so derived classes can read them.
        /// </summary>
        public abstract int GetRotationDirection();

        public abstract void GetBeamAdjacency(out List<byte> NextAdjacency, out List<byte> PrevAdjacency);

        public abstract int GetRay(double Angle);
        public abstract int GetCloseRay(double Angle, double Tolerance);
        public abstract int GetClosestRay(double Angle);

        /// <summary>
        /// The code is the product's position in Products, which the constructors here keep equal
        /// to its moment index in every Ray. It is -1 when the product is absent, and for duplicate
        /// names the first position is returned.
        /// </summary>
        public override int GetProductCode(string Product)
        {
            if (Products.Contains(Product))
                return Products.IndexOf(Product);
            else
                return -1;
        }

        /// <summary>
        /// Rebuilds the per-product ranges from scratch, first refreshing each ray's own extrema.
        /// NaN and negative infinity are ignored, and a product with no valid value keeps +∞ as its
        /// minimum and -∞ as its maximum. Ray extrema are read by position prod, so this depends on
        /// Products order matching each ray's moment order.
        /// </summary>
        public override void UpdateExtrema()
        {
            Minima.Clear();
            Maxima.Clear();

            for (int prod = 0; prod < Products.Count; prod++)
            {

                float Min = Single.PositiveInfinity;
                float Max = Single.NegativeInfinity;

                for (int i = 0; i < Rays.Count; i++)
                {
                    Rays[i].UpdateExtrema();
                    float CurrentMin = Rays[i].Minima[prod];
                    float CurrentMax = Rays[i].Maxima[prod];
                    if (!float.IsNegativeInfinity(CurrentMin) && !float.IsNaN(CurrentMin))
                        if (CurrentMin < Min)
                            Min = CurrentMin;
                    if (!float.IsNegativeInfinity(CurrentMax) && !float.IsNaN(CurrentMax))
                        if (CurrentMax > Max)
                            Max = CurrentMax;
                }

                Minima.Add(Products[prod], Min);
                Maxima.Add(Products[prod], Max);
            }
        }

        /// <summary>
        /// Recomputes spacing, tilt and total rotation from the current list, and every method that
        /// removes or changes rays calls it afterwards. Steps between neighbours use
        /// AngleMath.GetAzimuthalSeparation. It also resets FixedTiltAngle to the median actual
        /// tilt through UpdateFixedAngle, so later off-angle culls compare against that median.
        /// </summary>
        public void UpdateBeamStatistics()
        {
            // Resolve Angular Difference
            double[] dRotations = new double[Rays.Count() - 1];
            MedianAngularSpacing = double.NegativeInfinity;
            TotalRotation = double.NegativeInfinity;
            for (int k = 0; k < Rays.Count() - 1; k++)
                dRotations[k] = (float)AngleMath.GetAzimuthalSeparation(Rays[k].RotationAngle, Rays[k + 1].RotationAngle);

            MedianAngularSpacing = Statistics.Median(dRotations);
            MedianActualAngle= Statistics.Median(Rays.Select(x => x.ActualTiltAngle));

            UpdateFixedAngle(MedianActualAngle);
            // TotalRotation is the sum of all neighbour steps, and FinishImport compares it with
            // 360 to decide whether the sweep covers a full turn.
            TotalRotation = dRotations.Sum();
        }

        public abstract long GetTotalMemoryUsageBytes();
        public abstract long GetTextureMemoryUsageBytes();
        public abstract long GetGeometryMemoryUsageBytes();
        public abstract long GetDataMemoryUsageBytes();
        public abstract override void Dispose();
        public abstract override string GetDescription();

        public abstract BeamGeometry GeometryToTarget(double Azimuth, double Elevation, double Range);
        public abstract BeamGeometry GeometryFromTarget(double X, double Y);

        protected abstract GlobalCoordinates GeometryToRender(double Azimuth, double Elevation, double Range);

        /// <summary>
        /// Decompresses and parses the file, then picks the subclass. Longitudes between 180 and
        /// 360 become negative. A latitude below -90 or a longitude below -180 is replaced by the
        /// first platform georeference block if its latitude is above -90, and is otherwise left at
        /// 0,0. A negative radar type is treated as ground.
        /// </summary>
        public static Sweep FromDORADE(DataSeries ds, DataFile df, bool Georeference, ref int CurrentOperation)
        {
            df.CompleteDecompress();
            DORADESweep dorSweep = new DORADESweep(df.DecompressedStream);
            RadarDescription desc = dorSweep.RadarDescriptionBlocks[0];
            DORADEScanMode ScanMode = desc.ScanMode;
            DORADERadarType DoradeType = desc.Type;
            if (desc.Longitude > 180 && desc.Longitude < 360)
                desc.Longitude -= 360;
            if (desc.Latitude < -90 || desc.Longitude < -180)
            {
                desc.Latitude = 0.0F;
                desc.Longitude = 0.0F;
                if ((dorSweep.PlatformGeoreferenceBlocks.Count > 0) && (dorSweep.PlatformGeoreferenceBlocks[0].Latitude > -90))
                {
                    desc.Latitude = dorSweep.PlatformGeoreferenceBlocks[0].Latitude;
                    desc.Longitude = dorSweep.PlatformGeoreferenceBlocks[0].Longitude;
                }
            }

            if ((int)DoradeType < 0)
                DoradeType = DORADERadarType.Ground;

            int IsBuildableType = 0;

            // Ground radars are built only when Georeference is true and the position is in range:
            // GeoreferencedPPI for PPI or surveillance, RHI for RHI. Airborne fore or aft vertical
            // sweeps become AirborneVerticalSweep, and every other case returns null. FileInfo is
            // set after construction, so the constructors see the file only through df.
            if (DoradeType == DORADERadarType.Ground)
            {
                if (Georeference)
                {
                    if (desc.Latitude > 90 || desc.Latitude < -90 || desc.Longitude > 180 || desc.Longitude < -180)
                    {
                        IsBuildableType = -1;
                    }

                    if (IsBuildableType != -1)
                    {
                        if ((ScanMode == DORADEScanMode.PPI) || (ScanMode == DORADEScanMode.Surveillance))
                        {
                            IsBuildableType = 1;
                            GeoreferencedPPI GPPI = new GeoreferencedPPI(dorSweep, df);
                            GPPI.FileInfo = df;
                            return GPPI;
                        }
                        else if (ScanMode == DORADEScanMode.RHI)
                        {
                            IsBuildableType = 1;
                            RHI rhi = new RHI(dorSweep, df);
                            rhi.FileInfo = df;
                            return rhi;
                        }
                    }
                }
            }
            else if (ScanMode == DORADEScanMode.VerticalSweep && (DoradeType == DORADERadarType.AirborneAft || DoradeType == DORADERadarType.AirborneFore))
            {
                AirborneVerticalSweep AVS = new AirborneVerticalSweep(dorSweep, df);
                AVS.FileInfo = df;
                return AVS;
            }
            return null;
        }

        /// <summary>
        /// Adds each multi-channel product whose three source products are all present, so one
        /// sweep can gain several. The first rule also requires a four-letter radar name starting
        /// with K, or one specific name. Entries are added without a duplicate check.
        /// </summary>
        public void PopulateRGB()
        {
            if (Products.Contains("REF") && Products.Contains("RHO") && Products.Contains("ZDR") && (RadarInfo.Name.StartsWith("K") || RadarInfo.Name == "NOP4") && RadarInfo.Name.Length == 4)
            {
                MultiChannelProducts.Add("CPSD-88D");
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

        /// <summary>
        /// The mode is the three characters starting six from the end of the file name: a name
        /// ending in _PPI.nc gives PPI, and a code starting with lowercase s is read as SUR.
        /// Aircraft platforms ignore the mode; fixed platforms build GeoreferencedPPI for SUR or
        /// PPI and RHI for RHI. Any other mode or platform returns null.
        /// </summary>
        public static Sweep FromCFRadial(DataSeries ds, DataFile df, CFRadialVolume cfrad, int Sweep, bool Georeference, ref int CurrentOperation)
        {
            string ModeCode = new string(df.FileName.Skip(df.FileName.Length - 6).Take(3).ToArray());
            if (ModeCode.StartsWith("s"))
                ModeCode = "SUR";

            switch (cfrad.PlatformType)
            {
                case "aircraft_fore":
                case "aircraft_aft":
                    return new AirborneVerticalSweep(cfrad, df, Sweep);
                case "fixed":
                    switch (ModeCode)
                    {
                        case "SUR":
                        case "PPI":
                            return new GeoreferencedPPI(cfrad, df, Sweep);
                        case "RHI":
                            return new RHI(cfrad, df, Sweep);
                        default:
                            return null;
                    }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only antenna scan modes 1 and 4, built as GeoreferencedPPI, and mode 7, built as
        /// AirborneVerticalSweep, produce a sweep; modes 2, 3, 5 and any unknown mode return null.
        /// </summary>
        public static Sweep FromSigmetRAW(DataSeries ds, DataFile df, SigmetRAWFile RAW, int Sweep, bool Georeference, ref int CurrentOperation)
        {
            switch (RAW.IngestHeader.TaskConfiguration.TaskScanInfo.AntennaScanMode)
            {
                case 1:
                case 4:
                    return new GeoreferencedPPI(RAW, df, Sweep);
                case 2:
                    break;
                case 7:
                    return new AirborneVerticalSweep(RAW, df, Sweep);
                case 3:
                    break;
                case 5:
                    break;
            }
            return null;
        }

        /// <summary>
        /// The sweep mode is read from ray 0 of the whole volume and applies to every sweep index.
        /// Only mode 1, PPI, builds a sweep.
        /// </summary>
        public static Sweep FromUFVolume(DataSeries ds, DataFile df, UFVolume UF, int Sweep, bool Georeference, ref int CurrentOperation)
        {
            short ScanMode = UF.Rays[0].MandatoryHeader.SweepMode;
            switch (ScanMode) //0 = calibration, 1 = PPI, 2 = coplane, 3 = RHI, 4 = vertical
            {
                case 1:
                    return new GeoreferencedPPI(UF, df, Sweep);
                default:
                    break;
            }
            return null;
        }
    }
}
