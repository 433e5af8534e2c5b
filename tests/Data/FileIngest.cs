using System;
using System.Collections.Generic;
using System.IO;
using GURU2.Data;
using GURU2.Data.DataSources;
using GURU2.Rendering;

namespace GURU2.Tests.Data
{
    /// <summary>
    /// Drops a file on an analysis series the way FileLoaderDaemon/DataFileIngestor do, with the
    /// start-up state the loaders need: the label font and the MRMS mesh cache
    /// (Renderer.Initialize creates it).
    /// </summary>
    static class FileIngest
    {
        static FileIngest()
        {
            Renderer.OpenSans = new VectorFont(Path.Combine(AppContext.BaseDirectory, "Resources", "OpenSans.bin"));
            Renderer.MRMSGeometry = new Dictionary<string, MeshDatasetGeometry>();
        }

        public static List<Dataset> Ingest(string path) { return Ingest(new DataFile(path)); }

        public static List<Dataset> Ingest(DataFile df)
        {
            if (df.Format != FileFormat.GURU_PK)
                df.CompleteDecompress();
            return new AnalysisDataSeries("test", df.SensorName).Ingestor.ProcessFile(df);
        }
    }
}
