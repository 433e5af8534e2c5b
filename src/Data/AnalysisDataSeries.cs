/*
 * Keeps a series of analysis datasets sorted by start time, with files handed to a
 * DataFileIngestor that each constructor creates for the series. Every change follows one pattern
 * under MutEx: copy the current list, edit the copy, then publish it through PublishUnsafe, which
 * sorts and re-indexes before swapping it in. Bindings are copied while the lock is held and
 * notified after it is released, so handlers run without holding MutEx. PPI or GeoPPI datasets
 * whose start time matches an existing dataset are merged with it into one RadarVolume instead of
 * being appended.
 */
using GURU2.Data.DataSources;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;

namespace GURU2.Data
{
    public class AnalysisDataSeries : DataSeries
    {
        public DataFileIngestor Ingestor;
        private List<string> IngestedFiles = new List<string>();

        #region Constructors

        public AnalysisDataSeries() {
            Ingestor = new DataFileIngestor(this);
            Type = DataSeriesType.Analysis;
        }

        public AnalysisDataSeries(string Name, string SensorName) {
            this.Name = Name;
            this.SensorName = SensorName;
            Ingestor = new DataFileIngestor(this);
            Type = DataSeriesType.Analysis;
        }

        public AnalysisDataSeries(string Name, string SensorName, List<DataFile> df)
        {
            this.Name = Name;
            this.SensorName = SensorName;
            Ingestor = new DataFileIngestor(this);
            // Ingestor must exist before this call, because queuing goes through it.
            IngestDataFiles(df);
            Type = DataSeriesType.Analysis;
        }

        #endregion

        #region File Ingestion

        public virtual void IngestDataFiles(List<DataFile> df)
        {
            Ingestor.QueueFiles(df, false);
        }

        public virtual void IngestDataFile(DataFile df)
        {
            Ingestor.QueueFiles(new List<DataFile>() { df }, false);
        }

        #endregion

        #region DataSeries Data Management

        /// <summary>
        /// Adds a dataset to this series.
        /// </summary>
        public override void AddDataset(Dataset ds)
        {
            // Declared outside the lock so notifications can run after MutEx is released.
            DataBinding[] targets;
            bool isMergeCandidate;
            bool mergedInPlace = false;

            lock (MutEx)
            {
                Dataset TestDataset = ds;
                // The cap applies only when it is positive; zero or less disables it. With a cap
                // of 50 and 50 datasets held, the dataset is dropped silently and no binding is
                // notified.
                if (this.Datasets.Count >= App.MaxDatasets_Analysis && App.MaxDatasets_Analysis > 0)
                    return;

                List<Dataset> proposed = new List<Dataset>(this.Datasets);

                // Assumes the dataset has at least one layer group with at least one layer; that
                // first layer alone decides whether a merge is attempted.
                DatasetLayer TestLayer = TestDataset.GetAllLayerGroups()[0].GetAllLayers()[0];
                isMergeCandidate = TestLayer.Type == DatasetLayerType.GeoPPI || TestLayer.Type == DatasetLayerType.PPI;
                if (isMergeCandidate)
                {
                    List<Dataset> matches = proposed.Where(x => x.GetStartTime() == TestLayer.GetStartTime()).ToList();
                    if (matches.Count > 1)
                        throw new Exception("ERROR: Multiple simultaneous datasets.");

                    if (matches.Count == 1) {
                        // The merged volume takes the matched dataset's slot, so the count is
                        // unchanged and bindings get no DatasetAdded, only the size-change notice
                        // below.
                        ds = RadarVolume.FromMerger(new List<RadarVolume>() { matches[0] as RadarVolume, ds as RadarVolume });
                        proposed[proposed.IndexOf(matches[0])] = ds;
                        mergedInPlace = true;
                    } else
                        proposed.Add(TestDataset);
                }
                else
                    proposed.Add(TestDataset);

                PublishUnsafe(proposed);
                targets = SnapshotBindingsUnsafe();
            }

            // Merge candidates always get DataSeriesSizeChanged, whether merged or appended; other
            // datasets only get DatasetAdded.
            if (!mergedInPlace)
                Notify(targets, db => db.DatasetAdded(ds));
            if (isMergeCandidate)
                Notify(targets, db => db.DataSeriesSizeChanged());
        }

        public override void AddOrUpdateDataset(Dataset ds)
        {
			Dataset   refIfReplaced = null;
			DataBinding[] targets;

            lock (MutEx)
            {
                List<Dataset> proposed = new List<Dataset>(Datasets);
                // A dataset with the same start time replaces the existing one, so the capacity
                // check below applies only to appends.
                List<Dataset> matches  = proposed.Where(x => x.GetStartTime() == ds.GetStartTime()).ToList();

                if (matches.Count > 1)
                    throw new Exception("ERROR: Multiple simultaneous datasets.");

                if (matches.Count == 1) {
                    refIfReplaced = matches[0];
                    // Stops the runtime from finalizing the replaced dataset; it is handed to
                    // bindings in DatasetReplaced rather than disposed here.
                    GC.SuppressFinalize(refIfReplaced);
                    proposed[proposed.IndexOf(refIfReplaced)] = ds;
                }
                else {
                    if (Datasets.Count >= App.MaxDatasets_Analysis && App.MaxDatasets_Analysis > 0)
                        return;
                    proposed.Add(ds);
                }

                PublishUnsafe(proposed);
                targets = SnapshotBindingsUnsafe();
            }

            if (refIfReplaced != null)
                Notify(targets, db => db.DatasetReplaced(refIfReplaced, ds));
            else
                Notify(targets, db => db.DatasetAdded(ds));

            // Sent after both replacement and append; only the capacity return skips it.
            Notify(targets, db => db.DataSeriesSizeChanged());
        }

        public override void RemoveDataset(Dataset ds)
        {
            DataBinding[] targets;

            lock (MutEx)
            {
                // Removes by reference, dropping every occurrence; if ds is absent, the list is
                // still republished and bindings are still notified.
                List<Dataset> proposed = Datasets.Where(x => x != ds).ToList();
                PublishUnsafe(proposed);
                targets = SnapshotBindingsUnsafe();
            }

            Notify(targets, db => db.DataSeriesSizeChanged());
        }

        /// <summary>
        /// Renumbers in place, without MutEx and without sorting; PublishUnsafe already does this
        /// for each published list.
        /// </summary>
        public void IndexDatasets() {
            for (int i = 0; i < Datasets.Count; i++)
                Datasets[i].Index = i;
        }

        public override void AddDatasets(List<Dataset> ds)
        {
            // Each dataset takes the lock and notifies on its own, so once the cap is reached the
            // remaining datasets are skipped one by one.
            foreach (var s in ds)
                AddDataset(s);
        }

        public override void DetachDependents()
        {
            // Clears selections, rerenders and detaches surfaces for each binding before the list
            // is emptied; this runs without MutEx.
            for (int i = 0; i < Bindings.Count; i++)
            {
                var c = Bindings[i];
                c.ClearSelections();
                c.RerenderAttached();
                c.DetachAllSurfaces();
            }
            Bindings.Clear();
        }

        #endregion

        public override void Free()
        {
            lock (MutEx)
            {
                for (int i = 0; i < Datasets.Count; i++)
                    Datasets[i].Dispose();

                // After this, members that read Datasets (Count, foreach) throw
                // NullReferenceException.
                Datasets = null;
            }
        }

        /// <summary>
        /// Delegates to the ingestor, which fills both counters.
        /// </summary>
        public override void GetQueueSize(ref int FileQueue, ref int SweepQueue)
            => Ingestor.GetQueueSize(ref FileQueue, ref SweepQueue);

        public override bool CanCreateVolumes()
        {
            // Counts datasets whose first layer group holds only GeoPPI layers, or that have no
            // layer groups. A dataset with two GeoPPI layers gives layerCount 0 and is counted;
            // one with a PPI layer is not.
            int? polarCount = 0;

            foreach (var d in Datasets) {
                var lg = d.GetAllLayerGroups();
                int layerCount = 0;

                if (lg.Count > 0) {
                    var layer = lg[0].GetAllLayers();
                    foreach (var l in layer) {
                        if (l.Type != DatasetLayerType.GeoPPI)
                            layerCount++;
                    }
                }

                if (layerCount == 0)
                    polarCount++;
            }
            // True as soon as one such dataset exists.
            return (polarCount > 0);
        }

        #region Capacity / Snapshot Module Helpers

        /// <summary>
        /// MUST be called under MutEx. Publishes a new backing list as a single atomic
        /// reference swap — sorting first, then re-indexing, so the persisted Index
        /// values always match the list ordering readers observe.
        /// </summary>
        protected void PublishUnsafe(List<Dataset> next)
        {
            // OrderBy is stable, so datasets with equal start ticks keep their relative order.
            next = next.OrderBy(x => x.GetStartTime().Ticks).ToList();
            for (int i = 0; i < next.Count; i++)
                next[i].Index = i;
            Datasets = next;
        }

        /// <summary>
        /// Snapshot of the current bindings TO notify. MUST be called under MutEx —
        /// the returned array is a stable copy, notified AFTER the lock is released.
        /// </summary>
        protected DataBinding[] SnapshotBindingsUnsafe() => Bindings.ToArray();

        /// <summary>
        /// Notifies every binding, isolating failures: a handler that throws cannot
        /// take down the caller or skip the remaining bindings.
        /// </summary>
        protected static void Notify(DataBinding[] targets, Action<DataBinding> action)
        {
            // Iterates the snapshot, so bindings added or removed during notification do not
            // affect this pass.
            foreach (var b in targets) {
                try { action(b); }
                catch (Exception ex) {
                    Program.Print(Color.Red, "DataSeries", "Binding notification failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Drops datasets past a series capacity cap in ONE allocation, publishing the
        /// trimmed list under MutEx and announcing the size change after the lock is
        /// released. Returns the dropped datasets (oldest first) for the caller to Dispose.
        /// </summary>
        protected List<Dataset> TrimToCount(int maxCount)
        {
            List<Dataset> removed;
            DataBinding[] targets;

            lock (MutEx)
            {
                // The list is sorted oldest first, so with 12 datasets and maxCount 10, drop is 2
                // and the two oldest are removed.
                int drop = Datasets.Count - maxCount;
                // A non-positive cap means no limit, and an empty list is returned without
                // publishing or notifying.
                if (maxCount <= 0 || drop <= 0)
                    return new List<Dataset>();

                removed = Datasets.Take(drop).ToList();
                PublishUnsafe(Datasets.Skip(drop).ToList());
                targets = SnapshotBindingsUnsafe();
            }

            Notify(targets, db => db.DataSeriesSizeChanged());
            return removed;
        }

        /// <summary>
        /// Snapshot of the current bindings TO notify, taken under MutEx.
        /// </summary>
        protected DataBinding[] SnapshotBindings()
        {
            // Locking variant for callers that do not already hold MutEx.
            lock (MutEx) {
                return Bindings.ToArray();
            }
        }

        #endregion
    }
}
