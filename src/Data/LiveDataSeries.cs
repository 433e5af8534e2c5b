using GURU2.Data.Ingestion;
using GURU2.Events;
using GURU2.Polling;
using System.Collections.Generic;

namespace GURU2.Data
{
    /// <summary>
    /// A data series fed by a poller. The files it fetches are ingested as an analysis series'
    /// files are, and only the newest App.MaxDatasets_Live datasets are kept.
    /// </summary>
    public class LiveDataSeries : AnalysisDataSeries
    {
        public DataSource PollingSource;
        public Poller Poller;
        public NEXRADMessageProcessor nmp;
        /// <summary>Plotting listeners by render-surface index.</summary>
        public Dictionary<int, List<Listener>> PlottingListeners = new Dictionary<int, List<Listener>>();
        public string PlotConfig;
        public string OverrideSensorName;
        public bool OverridePosition;
        public bool RequiresCorrection;
        public int[] MRMSBounds;

        public LiveDataSeries(string Name, string SensorName, DataSource Source) : base(Name, SensorName)
        {
            PollingSource = Source;
            Type = DataSeriesType.Live;
        }

        public void BeginPolling()
        {
            Poller.Begin();
        }

        public override void AddDataset(Dataset ds)
        {
            base.AddDataset(ds);
            DropOldest();
        }

        public override void AddOrUpdateDataset(Dataset ds)
        {
            base.AddOrUpdateDataset(ds);
            DropOldest();
        }

        void DropOldest()
        {
            foreach (Dataset old in TrimToCount(App.MaxDatasets_Live))
                old.Dispose();
        }
    }
}
