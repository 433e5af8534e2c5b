using GURU2.Data.DataSources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GURU2.Data
{
    /// <summary>
    /// This is a "special" data series that is allowed to isolate loading of a single dataset from a series.
    /// Therefore, the requested file is known and specified by the binding internally.
    /// </summary>
    public class PerusalDataSeries : AnalysisDataSeries
    {
        /// <summary>
        /// The sensor name is taken from the first single file ingested, and only once.
        /// </summary>
        public bool RequiresRename = true;
        public int RequestedFile = -1;

        public List<string> DatasetPaths = new List<string>();
        public List<string> DatasetNames = new List<string>();

        public PerusalDataSeries(string path, FileFormat format)
        {
            Type = DataSeriesType.Perusal;

            switch (format)
            {
                case FileFormat.Swp:
                case FileFormat.DORADESweep:
                    // Swp and DORADESweep fill the lists from swp.* files. For other formats they stay
                    // empty and RequestedFile stays -1. Names are the text after the last backslash.
                    var files = Directory.GetFiles(path, "swp.*");
                    DatasetPaths = files.ToList();
                    DatasetNames = files.Select(x => x.Substring(x.LastIndexOf('\\') + 1)).ToList();
                    break;
            }

            // The first file is loaded straight away when any exist.
            if (DatasetNames.Count > 0)
            {
                RequestedFile = 0;
                var df = new DataFile(DatasetPaths[RequestedFile]);
                IngestDataFile(df);
            }


        }
        public void UpdateLoadedFile()
        {
            if (RequestedFile != -1)
            {
                var df = new DataFile(DatasetPaths[RequestedFile]);
                IngestDataFile(df);         
            }
        }
        public override void IngestDataFile(DataFile df)
        {
            Ingestor.QueueFiles(new DataFile[] { df }.ToList(), false);

            if (RequiresRename)
            {
                SensorName = df.SensorName;
                DataManager.UpdateSeriesNames();
                DataManager.UpdateBindingNames();
                RequiresRename = false;
            }

        }
        public override void IngestDataFiles(List<DataFile> df)
        {
            Ingestor.QueueFiles(df, false);

            if (RequiresRename)
            {
                // Uses the first file's sensor name for the whole batch.
                SensorName = df[0].SensorName;
                DataManager.UpdateSeriesNames();
                DataManager.UpdateBindingNames();
            }

        }

        /// <summary>
        /// Holds at most one dataset: the previous one is removed before the new one is added.
        /// </summary>
        public override void AddDataset(Dataset ds)
        {
            if (Datasets.Count > 0) RemoveDataset(Datasets[0]);
            base.AddDataset(ds);
        }

    }
}
