using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Interop;
using System.Threading;
using System.Runtime.InteropServices;
using GURU.Core;
using GURU2.Rendering;
using GURU2.Data.Ingestion;
using GURU2.Data.DataSources;

namespace GURU2.Data
{
    /// <summary>
    /// Base of every series kept in DataManager. Name must match its dictionary key, and
    /// DataManager rewrites both together.
    /// </summary>
    public abstract class DataSeries
    {
        /// <summary>
        /// In this file it is taken by Bind, GetFileDatasets and GetDatasetSlices.
        /// </summary>
        public object MutEx = new object(); // Mutex for changing Datasets, Bindings attached etc. - decided to leave it public for now.
        /// <summary>
        /// A non-empty Tag groups series in DataManager.MosaicOptions. "" means ungrouped.
        /// </summary>
        public string Tag = ""; // Used for some special data...
        public string Name = "NONE"; // Name, basically unique key. e.g. "corFARM Analysis 1902102100 20190210' etc etc etc
        public string SensorName = "NONE"; // NOT unique, just the name of the radar, e.g. "KTLX"
        /// <summary>
        /// Set by the DataManager create methods. UpdateSeriesNames appends it to every name once
        /// any sensor name repeats with different numbers.
        /// </summary>
        public int SequenceNumber; // When MORE THAN ONE OF THE *SAME* SENSOR NAME EXISTS, an incremental occurrence number is added
        public DataSeriesType Type;

        public List<Dataset> Datasets = new List<Dataset>(); // Each individual volume or sweep within this data series
        public List<DataBinding> Bindings = new List<DataBinding>(); // Each of the bindings attached to this particular DataSeries
        public MainWindow Parent;

        protected DataSeries()
        { }

        // Methods
        public abstract void GetQueueSize(ref int FileQueue, ref int SweepQueue);
        public abstract bool CanCreateVolumes();
        public abstract void AddDataset(Dataset ds);
        public abstract void AddDatasets(List<Dataset> ds);
        public abstract void RemoveDataset(Dataset ds);
        public abstract void AddOrUpdateDataset(Dataset ds);
        public abstract void Free();
        public abstract void DetachDependents();
        public void Bind(DataBinding db)
        {
            lock (MutEx)
            {
                // Duplicates are not checked, so a binding bound twice is listed and named twice.
                Bindings.Add(db);
            }
        }

        // Non-virtual stuff for v2.0+
        public List<Dataset> GetFileDatasets(string FileName)
        {
            // This local hides the field, hence this.Datasets below. The result is always a new
            // list, empty when nothing matches.
            List<Dataset> Datasets = new List<Dataset>();
            lock (MutEx)
            {
                foreach(Dataset ds in this.Datasets)
                {
                    // Exact, case-sensitive file-name match. A dataset with its own FileInfo is
                    // matched only on that, never through its layers.
                    if(ds.FileInfo != null && ds.FileInfo.FileName == FileName)
                    {
                        Datasets.Add(ds);
                    } else if (ds.FileInfo == null) // Check its layers in this case
                    {
                        foreach (DatasetLayerGroup slayer in ds.GetAllLayerGroups())
                        {
                            foreach (DatasetLayer slevel in slayer.GetAllLayers())
                            {
                                if (slevel.FileInfo != null && slevel.FileInfo.FileName == FileName)
                                {
                                    // There is no break, so a dataset is added once for every
                                    // layer that comes from the file.
                                    Datasets.Add(ds);
                                }
                            }
                        }
                    }
                }
            }

            return Datasets;
        }

        /// <summary>
        /// Retrieves a list, from all datasets in this collection, of all layer groups within +- Equality of the input slice.
        /// </summary>
        /// <param name="Slice"></param>
        /// <param name="Equality"></param>
        /// <returns></returns>
        public List<DatasetLayerGroup> GetDatasetSlices(double Slice, double Equality)
        {
            // A group matches when |slice - Slice| < Equality, strictly. With Slice 0.5 and
            // Equality 0.2, 0.45 matches and 0.75 does not.
            List<DatasetLayerGroup> LayerGroups = new List<DatasetLayerGroup>();
            lock (MutEx)
            {
                for (int i = 0; i < Datasets.Count; i++)
                {
                    LayerGroups = LayerGroups.Concat(Datasets[i].GetSliceLayerGroups(Slice, Equality)).ToList();
                }
            }
            return LayerGroups;
        }

        /// <summary>
        /// Gets a distinct list of all layer types.
        /// </summary>
        /// <returns></returns>
        public List<DatasetLayerType> GetDatasetLayerTypes()
        {
            // Gets a distinct list of all layer types
            List<DatasetLayerType> LayerTypes = new List<DatasetLayerType>();
            // This is the same list object as the field, not a copy, and the loops below run
            // without MutEx.
            List<Dataset> Datasets = this.Datasets;
            for(int i = 0; i < Datasets.Count; i++)
            {
                List<DatasetLayerGroup> LayerGroups = Datasets[i].GetAllLayerGroups();
                for(int l = 0; l < LayerGroups.Count; l++)
                {
                    List<DatasetLayer> Layers = LayerGroups[l].GetAllLayers();
                    for(int p = 0; p < Layers.Count; p++)
                    {
                        LayerTypes.Add(Layers[p].Type);
                    }
                }
            }
            return LayerTypes.Distinct().ToList();
        }
    }

    public abstract class Dataset : IDisposable
    {
        protected bool disposed = false;
        public string Name;
        public DataFile FileInfo;
        public DatasetType Type = DatasetType.Unknown;
        /// <summary>
        /// Wraps a zero handle that it does not own, so disposing it closes no OS handle (on Unix
        /// zero is descriptor 0, which an owning handle would close).
        /// </summary>
        protected SafeHandle handle = new Microsoft.Win32.SafeHandles.SafeFileHandle(IntPtr.Zero, false); // Used in disposal

        public abstract List<List<string>> GetProducts(DatasetLayerGroup LayerGroup);

        // V2.0.10. 3D/4D Volumes.
        // Common Dataset Methods
        public abstract int GetLayerCount(); // Get how many layers this dataset has

        // Get Layer Methods
        public abstract bool HasLayerNextByTime(DatasetLayerGroup LayerGroup, out DatasetLayerGroup RequestedLayer);
        public abstract bool HasLayerPreviousByTime(DatasetLayerGroup LayerGroup, out DatasetLayerGroup RequestedLayer);
        public abstract bool HasLayerNextByLevel(DatasetLayerGroup LayerGroup, double Level, out DatasetLayerGroup RequestedLayer);
        public abstract bool HasLayerPreviousByLevel(DatasetLayerGroup LayerGroup, double Level, out DatasetLayerGroup RequestedLayer);
        public abstract bool HasLayerUp(DatasetLayerGroup LayerGroup, out DatasetLayerGroup RequestedLayer);
        public abstract bool HasLayerDown(DatasetLayerGroup LayerGroup, out DatasetLayerGroup RequestedLayer);

        //NEW Dataset 3D
        public abstract List<DatasetLayerGroup> GetAllLayerGroups();

        public List<DatasetLayerGroup> GetSliceLayerGroups(double Slice, double Equality)
        {
            // Same strict tolerance as DataSeries.GetDatasetSlices. A single int argument picks
            // the abstract GetSliceLayerGroups(int Index) overload instead.
            return GetAllLayerGroups().Where(x => Math.Abs(x.GetSlice() - Slice) < Equality).ToList();
        }

        public abstract DatasetLayerGroup GetLowestLayer();
        public abstract DatasetLayerGroup GetHighestLayer();
        public abstract DatasetLayerGroup GetLayerGroup(int ID);

        public abstract DateTime GetStartTime(); // The first record in the volume!
        public abstract DateTime GetEndTime(); // The last record in the volume!

        public abstract bool CanExportMsg31();
        public abstract bool CanExtractRHI();
        public abstract bool CanExtractTrackedRHI();
        public int Index = -1;
        // V2.1.26 - 27/01/2020 - Slice methods
        public abstract List<double> GetSlices();
        public abstract List<DatasetLayerGroup> GetSliceLayerGroups(int Index);
        public abstract double GetSliceEquality();
        // V2.1.41 Queue Management - Memory counting functions
        public abstract long GetMemoryUsageBytes();
        public abstract long GetTextureMemoryUsageBytes();
        public abstract long GetGeometryMemoryUsageBytes();
        public abstract long GetDataMemoryUsageBytes();
        // Needed freeing memory
        public abstract void Dispose();
    }
}
