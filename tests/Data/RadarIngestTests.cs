/*
 * Runs FileIngest.Ingest on the files built by RadarFiles and checks that each format comes back
 * as one RadarVolume. Its sweeps must hold the expected tilt, ray count, time, location and
 * decoded gate values, including for truncated input. A few tests cover single steps instead: the
 * airborne azimuth correction on one Ray, the sequence numbers of analysis series, and the listing
 * of DORADE sweep files for a perusal series.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GURU2.Data;
using GURU2.Data.DataSources;
using GURU2.Rendering;
using PureHDF;
using Xunit;

namespace GURU2.Tests.Data
{
    public class RadarIngestTests
    {
        /// <summary>
        /// Asserts exactly one dataset, that it is a RadarVolume, and that it has exactly one
        /// sweep, then returns that sweep.
        /// </summary>
        static Sweep OnlySweep(List<Dataset> datasets)
        {
            return Assert.Single(Assert.IsType<RadarVolume>(Assert.Single(datasets)).Sweeps);
        }

        static DataFile DoradeFile(int cut)
        {
            // The file gets a DORADE sweep-style name in its own new temp folder.
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "swp.1240520213015.DOW7.0.1.5_SUR_v1");
            File.WriteAllBytes(path, RadarFiles.Dorade(cut).ToArray());
            return new DataFile(path);
        }

        [Fact]
        public void DORADESweepBecomesAVolume()
        {
            Sweep s = OnlySweep(FileIngest.Ingest(DoradeFile(0)));
            Assert.Equal(1.5, s.FixedTiltAngle, 3);
            Assert.Equal(3, s.Rays.Count);
            Assert.Equal(new DateTime(2024, 5, 20, 21, 30, 15), s.Rays[0].Time);
            // Ray 1 gate 2 is 2550 at scale 100, so 25.5; gate 1 holds the -32768 bad-data value.
            Assert.Equal(25.5f, s.Rays[1].Moments[0][2]);
            Assert.True(float.IsNegativeInfinity(s.Rays[1].Moments[0][1]));
            Assert.Equal(35.2, s.Rays[0].RadarLocation.Latitude.Degrees, 3);

            // A sweep cut short in its last ray keeps the rays before the cut.
            Assert.Equal(2, OnlySweep(FileIngest.Ingest(DoradeFile(90))).Rays.Count);
        }

        [Fact]
        public void UFFileBecomesAVolumeOfItsSweeps()
        {
            List<Sweep> sweeps = Assert.IsType<RadarVolume>(Assert.Single(FileIngest.Ingest(RadarFiles.UF()))).Sweeps;
            // The tilts 0.5 and 1.5 come from sweep - 0.5 in UFBytes.
            Assert.Equal(new[] { 0.5, 1.5 }, sweeps.Select(x => x.FixedTiltAngle));
            Assert.All(sweeps, x => Assert.Equal(2, x.Rays.Count));
            Assert.Equal(new[] { "DZ" }, sweeps[1].Products);
            Assert.Equal(new DateTime(2024, 5, 20, 21, 30, 15), sweeps[1].Rays[0].Time);
            Assert.Equal(25.5f, sweeps[1].Rays[1].Moments[0][2]);
            // Stored as -97 degrees and -30 minutes.
            Assert.Equal(-97.5, sweeps[1].Rays[1].RadarLocation.Longitude.Degrees, 3);
        }

        [Fact]
        public void SigmetRAWFileBecomesAVolumeAtItsSite()
        {
            DataFile df = RadarFiles.Sigmet();
            // The site name is set and the hardware name blank: the blank one is not the sensor.
            Assert.Equal("PERTH (C)", df.SensorName);
            Sweep s = OnlySweep(FileIngest.Ingest(df));
            Assert.Equal("PERTH", s.RadarInfo.Name);
            // 1.40625 is the 0x0100 binary-angle tilt: 256 / 65536 * 360.
            Assert.Equal(1.40625, s.FixedTiltAngle, 5);
            Assert.Equal(2, s.Rays.Count);
            // Raw 104 decodes as 20 and raw 0 as negative infinity.
            Assert.Equal(20f, s.Rays[1].Moments[0][1]);
            Assert.True(float.IsNegativeInfinity(s.Rays[1].Moments[0][2]));
            // South of the equator.
            Assert.Equal(-31.9456, s.RadarInfo.Latitude, 4);
            Assert.Equal(115.9767, s.RadarInfo.Longitude, 4);
            Assert.Equal(-31.9456, s.Rays[0].RadarLocation.Latitude.Degrees, 4);
        }

        // A tail radar beam at rotation 0 tilted 20 deg aft points 110 deg from the heading.
        [Fact]
        public void AftTiltedAirborneRayKeepsItsSide()
        {
            // A one-gate ray; only the rotation and tilt set below feed CorrectTypeY here, and it
            // is given zeros.
            Ray r = new Ray(0, 0, DateTime.MinValue, 0, 1, new List<float[]> { new float[] { 1f } });
            r.RotationAngle = 0;
            r.ActualTiltAngle = -20;
            r.CorrectTypeY(0, 0, 0);
            // 110 is 90 + 20 for a rotation of 0 and an aft tilt of 20.
            Assert.Equal(110, r.Azimuth, 6);
        }

        [Fact]
        public void SigmetCorrectedReflectivityAndKDPAreDecoded()
        {
            Sweep s = OnlySweep(FileIngest.Ingest(RadarFiles.Sigmet(DataType.DB_DBZ, DataType.DB_DBZC, DataType.DB_KDP)));
            // Products follow the order of the types passed in, with DB_DBZ listed as REF.
            Assert.Equal(new[] { "REF", "DBZC", "KDP" }, s.Products);
            // The corrected reflectivity decodes raw 104 to 20, like DB_DBZ.
            Assert.Equal(20f, s.Rays[1].Moments[1][1]);
            // 8-bit KDP is on a log scale: 104 is -0.25 * 600^(23/126) / 5.3 cm.
            Assert.Equal(-0.25 * Math.Pow(600, 23 / 126.0) / 5.3, s.Rays[1].Moments[2][1], 4);
        }

        [Fact]
        public void LevelIIFileBecomesAVolume()
        {
            Sweep s = OnlySweep(FileIngest.Ingest(RadarFiles.Level2(0)));
            Assert.Equal("KTLX", s.RadarInfo.Name);
            Assert.Equal(0.5, s.FixedTiltAngle, 3);
            // The fixed tilt comes from the 0.5 degree elevation of the radials.
            Assert.Equal(new[] { "REF", "VEL" }, s.Products);
            Assert.Equal(2, s.Rays.Count);
            // The second record's azimuth of 1.5 is kept as written.
            Assert.Equal(1.5, s.Rays[1].Azimuth, 3);
            Assert.Equal(20f, s.Rays[1].Moments[0][1]);
            Assert.True(float.IsNegativeInfinity(s.Rays[1].Moments[0][2]));
            // VEL decodes as (106 - 129) / 2 = -11.5.
            Assert.Equal(-11.5f, s.Rays[1].Moments[1][1]);

            // A record cut short is left out.
            Assert.Single(OnlySweep(FileIngest.Ingest(RadarFiles.Level2(5))).Rays);
        }

        [Fact]
        public void CfRadialFileBecomesAVolume()
        {
            DataFile df = new DataFile(RadarFiles.CfRadial());
            Assert.Equal(FileFormat.CFRadial, df.Format);
            Sweep s = OnlySweep(FileIngest.Ingest(df));
            Assert.Equal("KOUN", s.RadarInfo.Name);
            Assert.Equal(1.5, s.FixedTiltAngle, 3);
            Assert.Equal(2, s.Rays.Count);
            // The time variable puts ray 1 one second after time_coverage_start.
            Assert.Equal(new DateTime(2024, 5, 20, 21, 30, 16), s.Rays[1].Time);
            // DBZ is stored row-major as [time, range], so ray 1 gate 2 is the seventh value, 30.
            Assert.Equal(30f, s.Rays[1].Moments[0][2]);
            Assert.Equal(35.18, s.Rays[0].RadarLocation.Latitude.Degrees, 3);
        }

        [Fact]
        public void ODIMPolarScanBecomesAVolume()
        {
            DataFile df = new DataFile(RadarFiles.Odim());
            Assert.Equal(FileFormat.ODIM, df.Format);
            Sweep s = OnlySweep(FileIngest.Ingest(df));
            // ODIM polar scans come back as the GeoreferencedPPI kind of sweep.
            Assert.IsType<GeoreferencedPPI>(s);
            Assert.Equal(2.5, s.FixedTiltAngle, 3);
            Assert.Equal(3, s.Rays.Count);
            // Raw 104 with gain 0.5 and offset -32 gives 20.
            Assert.Equal(20f, s.Rays[0].Moments[0][1]);
            Assert.Equal(59.65, s.RadarInfo.Latitude, 3);
        }

        [Fact]
        public void ODIMFileWithoutScansGivesNothing()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "empty.h5");
            // Groups with neither attributes nor data are still detected as ODIM.
            new H5File { ["what"] = new H5Group(), ["dataset1"] = new H5Group() }.Write(path);
            DataFile df = new DataFile(path);
            Assert.Equal(FileFormat.ODIM, df.Format);
            // With no scans, Ingest returns null rather than an empty list.
            Assert.Null(FileIngest.Ingest(df));
        }

        [Fact]
        public void AnalysisSeriesOfOneSensorGetTheirOwnNumbers()
        {
            // A tool's series (max-based numbering) and a dropped file's series (counter) for one
            // sensor.
            DataSeries first = DataManager.CreateAnalysisDataSeries("KCRI", null);
            // The two overloads must not hand out the same sequence number for one sensor.
            DataSeries second = DataManager.CreateAnalysisDataSeries("KCRI", new List<DataFile>(), null);
            Assert.NotEqual(first.SequenceNumber, second.SequenceNumber);
        }

        [Fact]
        public void DORADEPerusalListsTheSweepFiles()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            foreach (string name in new[] { "swp.1240520213015.DOW7.0.1.5_SUR_v1", "swp.1240520213115.DOW7.0.1.5_SUR_v1" })
                File.WriteAllBytes(Path.Combine(dir, name), RadarFiles.Dorade(0).ToArray());
            // A file that is not a sweep sits alongside the two sweeps and must not be listed.
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a sweep");

            // The format DataManager.CreateDORADEPerusalDataSeries passes.
            PerusalDataSeries ps = new PerusalDataSeries(dir, FileFormat.DORADESweep);
            Assert.Equal(2, ps.DatasetPaths.Count);
            // The series starts at the first listed file.
            Assert.Equal(0, ps.RequestedFile);
            // The sensor name comes from the sweep files, whose headers carry DOW7.
            Assert.Equal("DOW7", ps.SensorName);
        }
    }
}
