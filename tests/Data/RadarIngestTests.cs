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
        // A sweep labels itself with the renderer's font, which the program loads at start-up.
        static RadarIngestTests()
        {
            Renderer.OpenSans = new VectorFont(Path.Combine(AppContext.BaseDirectory, "Resources", "OpenSans.bin"));
        }

        static List<Dataset> Ingest(DataFile df)
        {
            df.CompleteDecompress();
            return new AnalysisDataSeries("test", df.SensorName).Ingestor.ProcessFile(df);
        }

        [Fact]
        public void ODIMPolarScanBecomesASweep()
        {
            // As RadarVolume.FromODIM does it, up to the sweep.
            DataFile df = new DataFile(RadarFiles.Odim());
            Assert.Equal(FileFormat.ODIM, df.Format);
            df.CompleteDecompress();
            ODIM odim = new ODIM(df.DecompressedStream, new ODIMLoadOptions() { LoadCartesian = false, FileNameHint = df.FileName });
            int op = 0;
            Sweep s = Sweep.FromPolarSweepData(new AnalysisDataSeries("test", df.SensorName), df, Assert.Single(PolarSweepData.FromODIM(odim)), ref op);

            Assert.IsType<GeoreferencedPPI>(s);
            Assert.Equal(2.5, s.FixedTiltAngle, 3);
            Assert.Equal(3, s.Rays.Count);
            Assert.Equal(20f, s.Rays[0].Moments[0][1]);
        }

        [Fact]
        public void ODIMFileWithoutScansGivesNothing()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "empty.h5");
            new H5File { ["what"] = new H5Group(), ["dataset1"] = new H5Group() }.Write(path);
            DataFile df = new DataFile(path);
            Assert.Equal(FileFormat.ODIM, df.Format);
            Assert.Null(Ingest(df));
        }

        [Fact]
        public void CfRadialFileIsReadForItsSweep()
        {
            DataFile df = new DataFile(RadarFiles.CfRadial());
            Assert.Equal(FileFormat.CFRadial, df.Format);
            df.CompleteDecompress();
            CFRadialVolume cf = new CFRadialVolume(df);
            Assert.Equal("KOUN", cf.RadarName);
            Assert.Equal(1.5f, Assert.Single(cf.FixedAngles));
            Assert.Equal(2, cf.SweepEndIndices[0] - cf.SweepStartIndices[0] + 1);
            Assert.Equal(30f, cf.Data[Array.IndexOf(cf.Moments, "DBZ")][1][2]);
        }

        [Fact]
        public void DORADEPerusalListsTheSweepFiles()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            foreach (string name in new[] { "swp.1240520213015.DOW7.0.1.5_SUR_v1", "swp.1240520213115.DOW7.0.1.5_SUR_v1" })
                File.WriteAllBytes(Path.Combine(dir, name), RadarFiles.Dorade(0).ToArray());
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a sweep");

            // The format DataManager.CreateDORADEPerusalDataSeries passes.
            PerusalDataSeries ps = new PerusalDataSeries(dir, FileFormat.DORADESweep);
            Assert.Equal(2, ps.DatasetPaths.Count);
            Assert.Equal(0, ps.RequestedFile);
            Assert.Equal("DOW7", ps.SensorName);
        }
    }
}
