/*
 * Holds a gridded radar volume as a flat list of grid layers, wraps the layers into layer groups,
 * and buckets those groups by altitude slot so a viewer can step through them by time or by
 * height. Each static factory builds layers from one source: a single layer, an existing group,
 * Barnes or dual-Doppler interpolation output, or an MDV, GURU grid or ODIM file. It then fills
 * Layers, Altitudes and LayerGroups, puts the groups into the LayerGroupsByAltitude buckets with
 * their IndexByAltitude, and sets Name. Only after that does it call UpdateIndices, which sorts by
 * start time and renumbers. The navigation methods read those indices, and disposal and the memory
 * totals walk Layers.
 */
using GURU2.CUDA.Tasks;
using GURU2.Rendering;
using GURU2.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using GURU2.Data.DataSources;

namespace GURU2.Data
{
    /// <summary>
    /// Three index schemes live side by side here: a layer's position in Layers, a group's Index in
    /// LayerGroups (time order), and the pair AltitudeIndex and IndexByAltitude, which addresses
    /// the altitude buckets.
    /// </summary>
    public class GriddedDataset : Dataset
    {
        /// <summary>
        /// One entry per altitude slot. LayerGroupsByAltitude has one bucket at each matching
        /// position, and AltitudeIndex values point into both. The order follows the layer build
        /// order, except in FromODIM, where the entries are distinct and ascending.
        /// </summary>
        public List<double> Altitudes = new List<double>();
        /// <summary>
        /// Every layer of the dataset. After UpdateIndices the list is sorted by start time, and
        /// each layer's Index equals its position. Dispose disposes each entry.
        /// </summary>
        public List<DataGridLayer> Layers = new List<DataGridLayer>();
        /// <summary>
        /// Groups in start-time order after UpdateIndices. A group's Index is its position in this
        /// list, and the time-navigation methods rely on that.
        /// </summary>
        public List<DataGridLayerGroup> LayerGroups = new List<DataGridLayerGroup>();
        /// <summary>
        /// Buckets parallel to Altitudes, holding groups in the order they were added; a group's
        /// IndexByAltitude is its position in its bucket. UpdateIndices does not rebuild these, so
        /// bucket order reflects build order rather than the later time sort.
        /// </summary>
        public List<List<DataGridLayerGroup>> LayerGroupsByAltitude = new List<List<DataGridLayerGroup>>();

        public override List<List<string>> GetProducts(DatasetLayerGroup LayerGroup)
        {
            return LayerGroup.GetProducts();
        }

        /// <summary>
        /// Takes the first layer's start, which is the earliest once UpdateIndices has sorted
        /// Layers. Throws when Layers is empty.
        /// </summary>
        public override DateTime GetStartTime()
        {
            return Layers.First().GetStartTime();
        }

        /// <summary>
        /// Uses the end of the layer that starts last, which need not be the layer that ends last.
        /// </summary>
        public override DateTime GetEndTime()
        {
            return Layers.Last().GetEndTime();
        }

        /// <summary>
        /// ID is a position in LayerGroups, which matches a group's Index after UpdateIndices.
        /// Out-of-range values throw.
        /// </summary>
        public override DatasetLayerGroup GetLayerGroup(int ID)
        {
            return LayerGroups[ID];
        }

        /// <summary>
        /// Counts groups, not layers. In FromODIM one group can hold several layers at the same
        /// altitude.
        /// </summary>
        public override int GetLayerCount()
        {
            return LayerGroups.Count;
        }

        /// <summary>
        /// Returns a fresh upcast copy, so callers can change the list without touching
        /// LayerGroups.
        /// </summary>
        public override List<DatasetLayerGroup> GetAllLayerGroups()
        {
            List<DatasetLayerGroup> list = new List<DatasetLayerGroup>();
            foreach (DataGridLayerGroup current in LayerGroups)
            {
                list.Add(current);
            }
            return list;
        }

        /// <summary>
        /// Moves to the bucket at AltitudeIndex + 1 and picks the group at the same
        /// IndexByAltitude, clamped to that bucket's last entry. For example, IndexByAltitude 3
        /// with two groups in the next bucket yields the group at position 1. Returns false at the
        /// last slot. The next bucket must not be empty, because the clamp would then index -1.
        /// </summary>
        public override bool HasLayerUp(DatasetLayerGroup LayerGroup, out DatasetLayerGroup RequestedLayer)
        {
            DataGridLayerGroup dataSwpLayerGroup = LayerGroup as DataGridLayerGroup;
            int indexByAltitude = Statistics.GetClosestIndex(Altitudes, dataSwpLayerGroup.Altitude);
            int altitudeIndex = dataSwpLayerGroup.AltitudeIndex;
            // Only a slot before the last one has a neighbour at AltitudeIndex + 1.
            if (altitudeIndex < LayerGroupsByAltitude.Count - 1)
            {
                List<DataGridLayerGroup> list = LayerGroupsByAltitude[altitudeIndex + 1];
                DataGridLayerGroup dataSwpLayerGroup2 = null;
                if (dataSwpLayerGroup.IndexByAltitude < list.Count)
                {
                    int num = dataSwpLayerGroup.IndexByAltitude;
                    if (num >= list.Count)
                    {
                        num = list.Count - 1;
                    }
                    dataSwpLayerGroup2 = LayerGroupsByAltitude[altitudeIndex + 1][num];
                }
                else
                {
                    dataSwpLayerGroup2 = LayerGroupsByAltitude[altitudeIndex + 1][LayerGroupsByAltitude[altitudeIndex + 1].Count - 1];
                }
                if (dataSwpLayerGroup2 != null)
                {
                    RequestedLayer = dataSwpLayerGroup2;
                    return true;
                }
            }
            RequestedLayer = null;
            return false;
        }

        /// <summary>
        /// Mirror of HasLayerUp toward AltitudeIndex - 1: it takes the same position in the
        /// previous bucket, clamped to its last group, and returns false at slot 0.
        /// </summary>
        public override bool HasLayerDown(DatasetLayerGroup LayerGroup, out DatasetLayerGroup RequestedLayer)
        {
            DataGridLayerGroup dataSwpLayerGroup = LayerGroup as DataGridLayerGroup;
            int indexByAltitude = Statistics.GetClosestIndex(Altitudes, dataSwpLayerGroup.Altitude);
            int altitudeIndex = dataSwpLayerGroup.AltitudeIndex;
            if (altitudeIndex > 0)
            {
                List<DataGridLayerGroup> list = LayerGroupsByAltitude[altitudeIndex - 1];
                DataGridLayerGroup dataSwpLayerGroup2 = null;
                if (dataSwpLayerGroup.IndexByAltitude < list.Count)
                {
                    int num = dataSwpLayerGroup.IndexByAltitude;
                    if (num >= list.Count)
                    {
                        num = list.Count - 1;
                    }
                    dataSwpLayerGroup2 = LayerGroupsByAltitude[altitudeIndex - 1][num];
                }
                else
                {
                    dataSwpLayerGroup2 = LayerGroupsByAltitude[altitudeIndex - 1][LayerGroupsByAltitude[altitudeIndex - 1].Count - 1];
                }
                if (dataSwpLayerGroup2 != null)
                {
                    RequestedLayer = dataSwpLayerGroup2;
                    return true;
                }
            }
            RequestedLayer = null;
            return false;
        }

        /// <summary>
        /// A null group starts browsing at the first group in time; otherwise the method moves one
        /// Index forward and returns false from the last group. This relies on Index matching the
        /// position in LayerGroups, as UpdateIndices sets it. LayerGroups must be non-empty for the
        /// null case.
        /// </summary>
        public override bool HasLayerNextByTime(DatasetLayerGroup LayerGroup, out DatasetLayerGroup RequestedLayer)
        {
            if (LayerGroup == null)
            {
                RequestedLayer = LayerGroups[0];
                return true;
            }
            if (LayerGroup.Index == LayerGroups.Count() - 1)
            {
                RequestedLayer = null;
                return false;
            }
            else
            {
                RequestedLayer = LayerGroups[LayerGroup.Index + 1];
                return true;
            }
        }

        /// <summary>
        /// Reverse of HasLayerNextByTime: a null group starts from the last group, and Index 0 has
        /// no predecessor.
        /// </summary>
        public override bool HasLayerPreviousByTime(DatasetLayerGroup LayerGroup, out DatasetLayerGroup RequestedLayer)
        {
            if (LayerGroup == null)
            {
                RequestedLayer = LayerGroups.Last();
                return true;
            }
            if (LayerGroup.Index == 0)
            {
                RequestedLayer = null;
                return false;
            }
            else
            {
                RequestedLayer = LayerGroups[LayerGroup.Index - 1];
                return true;
            }
        }

        /// <summary>
        /// Walks forward inside the altitude bucket closest to Level, not the group's own bucket,
        /// using the passed group's IndexByAltitude as the position in that bucket. A null group
        /// returns the bucket's first entry. Returns false when that position is the bucket's last
        /// or when the slot lies past the end of the buckets.
        /// </summary>
        public override bool HasLayerNextByLevel(DatasetLayerGroup LayerGroup, double Level, out DatasetLayerGroup RequestedLayer)
        {
            int indexByAltitude = Statistics.GetClosestIndex(Altitudes, Level);
            if (LayerGroup != null)
            {
                int indexByAltitude2 = (LayerGroup as DataGridLayerGroup).IndexByAltitude;
                // The range test comes first, so the bucket lookup after || runs only for a slot
                // that exists.
                if (indexByAltitude >= LayerGroupsByAltitude.Count || indexByAltitude2 == LayerGroupsByAltitude[indexByAltitude].Count - 1)
                {
                    RequestedLayer = null;
                    return false;
                }
                else
                {
                    DataGridLayerGroup dataSwpLayerGroup = LayerGroupsByAltitude[indexByAltitude][indexByAltitude2 + 1];
                    RequestedLayer = dataSwpLayerGroup;
                    return true;
                }
            }
            else
            {
                DataGridLayerGroup dataSwpLayerGroup = LayerGroupsByAltitude[indexByAltitude][0];
                RequestedLayer = dataSwpLayerGroup;
                return true;
            }
        }

        /// <summary>
        /// Backward counterpart of HasLayerNextByLevel: a null group returns the last group of the
        /// bucket closest to Level, and position 0 returns false.
        /// </summary>
        public override bool HasLayerPreviousByLevel(DatasetLayerGroup LayerGroup, double Level, out DatasetLayerGroup RequestedLayer)
        {
            int indexByAltitude = Statistics.GetClosestIndex(Altitudes, Level);
            if (LayerGroup != null)
            {
                int indexByAltitude2 = (LayerGroup as DataGridLayerGroup).IndexByAltitude;
                if (indexByAltitude2 == 0)
                {
                    RequestedLayer = null;
                    return false;
                }
                else
                {
                    DataGridLayerGroup dataSwpLayerGroup = LayerGroupsByAltitude[indexByAltitude][indexByAltitude2 - 1];
                    RequestedLayer = dataSwpLayerGroup;
                    return true;
                }
            }
            else
            {
                DataGridLayerGroup dataSwpLayerGroup = LayerGroupsByAltitude[indexByAltitude].Last<DataGridLayerGroup>();
                RequestedLayer = dataSwpLayerGroup;
                return true;
            }
        }

        /// <summary>
        /// Returns the first group of the first bucket. It is the lowest only when Altitudes is
        /// ascending, as FromODIM ensures. Throws if there are no buckets or the first bucket is
        /// empty.
        /// </summary>
        public override DatasetLayerGroup GetLowestLayer()
        {
            return LayerGroupsByAltitude[0][0];
        }

        /// <summary>
        /// Counterpart of GetLowestLayer: the last group of the last bucket.
        /// </summary>
        public override DatasetLayerGroup GetHighestLayer()
        {
            return LayerGroupsByAltitude.Last<List<DataGridLayerGroup>>().Last<DataGridLayerGroup>();
        }

        /// <summary>
        /// Wraps one layer into a dataset with a single altitude slot holding a single group. The
        /// layer object is stored directly, so disposing the dataset disposes the caller's layer.
        /// </summary>
        public static GriddedDataset FromSingleLayer(DataSeries ds, DataGridLayer swp)
        {
            List<DataGridLayer> list = new List<DataGridLayer>();
            list.Add(swp);
            List<double> list2 = new List<double>();
            list2.Add(swp.AltitudeMSL);
            if (list2.Count > 0)
            {
                GriddedDataset dataSwpDataset = new GriddedDataset();
                dataSwpDataset.Layers = list;
                dataSwpDataset.Altitudes = list2;
                List<DataGridLayerGroup> list3 = new List<DataGridLayerGroup>();
                int num = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    List<DataGridLayer> list4 = new List<DataGridLayer>();
                    list4.Add(list[i]);
                    // Each group gets the next sequential index and the slot whose altitude is
                    // closest to the mean altitude of its layers. With one layer per group, that
                    // mean is simply the layer's AltitudeMSL.
                    list3.Add(new DataGridLayerGroup(list4, num++, Statistics.GetClosestIndex(list2, list4.Average((DataGridLayer x) => x.AltitudeMSL))));
                }
                dataSwpDataset.LayerGroups = list3;
                dataSwpDataset.LayerGroupsByAltitude = new List<List<DataGridLayerGroup>>();
                // Creates one empty bucket per altitude before filling them, so AltitudeIndex can
                // index the buckets directly.
                foreach (double d in list2)
                {
                    dataSwpDataset.LayerGroupsByAltitude.Add(new List<DataGridLayerGroup>());
                }
                foreach (DataGridLayerGroup current in dataSwpDataset.LayerGroups)
                {
                    // Appending and then reading Count - 1 records the group's position in its
                    // bucket; a second group landing in slot 2 gets IndexByAltitude 1.
                    dataSwpDataset.LayerGroupsByAltitude[current.AltitudeIndex].Add(current);
                    current.IndexByAltitude = dataSwpDataset.LayerGroupsByAltitude[current.AltitudeIndex].Count - 1;
                }
                // Name joins the start time, formatted as yyyyMMdd_HHmmss, with the first layer's
                // radar name. It is computed before UpdateIndices reorders Layers, so the time
                // comes from the first layer in build order.
                dataSwpDataset.Name = dataSwpDataset.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + list[0].RadarInfo.Name;
                // Sorting and renumbering come last, after Layers, LayerGroups and the buckets are
                // all set.
                dataSwpDataset.UpdateIndices();
                return dataSwpDataset;
            }
            return null;
        }

        /// <summary>
        /// Builds a one-slot dataset around an existing group without copying it. The same group
        /// object is stored, and its AltitudeIndex, IndexByAltitude, Index and LayerIndex are
        /// overwritten, which changes how it indexes into any dataset it already belonged to.
        /// Layers is a new list over the group's own layer objects, and this dataset disposes them.
        /// Returns null for a null group.
        /// </summary>
        public static GriddedDataset FromLayerGroup(DataSeries ds, DataGridLayerGroup Sweep)
        {
            if (Sweep == null)
            {
                return null;
            }
            List<double> list = new List<double>();
            list.Add(Sweep.Altitude);
            if (Sweep != null)
            {
                GriddedDataset dataSwpDataset = new GriddedDataset();
                dataSwpDataset.Layers = Sweep.Layers.ToList<DataGridLayer>();
                dataSwpDataset.Altitudes = list;
                List<DataGridLayerGroup> list2 = new List<DataGridLayerGroup>();
                list2.Add(Sweep);
                // With only one altitude in the list, the closest slot is 0.
                Sweep.AltitudeIndex = Statistics.GetClosestIndex(list, Sweep.Altitude);
                dataSwpDataset.LayerGroups = list2;
                dataSwpDataset.LayerGroupsByAltitude = new List<List<DataGridLayerGroup>>();
                foreach (double d in list)
                {
                    dataSwpDataset.LayerGroupsByAltitude.Add(new List<DataGridLayerGroup>());
                }
                foreach (DataGridLayerGroup current in dataSwpDataset.LayerGroups)
                {
                    dataSwpDataset.LayerGroupsByAltitude[current.AltitudeIndex].Add(current);
                    current.IndexByAltitude = dataSwpDataset.LayerGroupsByAltitude[current.AltitudeIndex].Count - 1;
                }
                dataSwpDataset.Name = dataSwpDataset.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + Sweep.Layers[0].RadarInfo.Name;
                dataSwpDataset.UpdateIndices();
                return dataSwpDataset;
            }
            return null;
        }

        /// <summary>
        /// Turns each z level of the Barnes interpolation into one layer, one group and one
        /// altitude slot; returns null when ZLayers is zero. The counter num is passed by reference
        /// through every layer build, so each call starts from the value the previous one left.
        /// </summary>
        public static GriddedDataset FromBarnesResults(DataSeries ds, GURU2.CUDA.Tasks.Barnes BarnesData)
        {
            int num = 0;
            List<DataGridLayer> slices = new List<DataGridLayer>();
            for (int i = 0; i < BarnesData.ZLayers; i++)
            {
                slices.Add(ProjectedSquareGrid.FromBarnesResults(ds, BarnesData, i, ref num));
            }
            // Altitudes follow z-layer order with one entry per layer, so slot i holds layer i's
            // altitude even when two levels share a height.
            List<double> list = slices.Select((DataGridLayer x) => x.AltitudeMSL).ToList<double>();
            if (list.Count > 0)
            {
                GriddedDataset dataSwpDataset = new GriddedDataset();
                dataSwpDataset.Layers = slices;
                dataSwpDataset.Altitudes = list;
                List<DataGridLayerGroup> list2 = new List<DataGridLayerGroup>();
                int num2 = 0;
                for (int j = 0; j < slices.Count; j++)
                {
                    List<DataGridLayer> list3 = new List<DataGridLayer>();
                    list3.Add(slices[j]);
                    list2.Add(new DataGridLayerGroup(list3, num2++, Statistics.GetClosestIndex(list, list3.Average((DataGridLayer x) => x.AltitudeMSL))));
                }
                dataSwpDataset.LayerGroups = list2;
                dataSwpDataset.LayerGroupsByAltitude = new List<List<DataGridLayerGroup>>();
                foreach (double d in list)
                {
                    dataSwpDataset.LayerGroupsByAltitude.Add(new List<DataGridLayerGroup>());
                }
                foreach (DataGridLayerGroup current in dataSwpDataset.LayerGroups)
                {
                    dataSwpDataset.LayerGroupsByAltitude[current.AltitudeIndex].Add(current);
                    current.IndexByAltitude = dataSwpDataset.LayerGroupsByAltitude[current.AltitudeIndex].Count - 1;
                }
                dataSwpDataset.Name = dataSwpDataset.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + slices[0].RadarInfo.Name;
                dataSwpDataset.UpdateIndices();
                return dataSwpDataset;
            }
            return null;
        }

        /// <summary>
        /// Builds dual-Doppler layers from the paired Barnes results, with BarnesA's ZLayers
        /// setting the level count. Synthesize runs over the whole list before the layers are
        /// upcast, so it sees every level at once. The rest of the assembly matches
        /// FromBarnesResults.
        /// </summary>
        public static GriddedDataset FromDualDopplerResults(DataSeries ds, GURU2.CUDA.Tasks.Barnes BarnesA, GURU2.CUDA.Tasks.Barnes BarnesB, GURU2.Analysis.DualDoppler.DualDopplerParameters Parameters)
        {
            int num = 0;
            List<DualDopplerGridLayer> ddslices = new List<DualDopplerGridLayer>();
            for (int i = 0; i < BarnesA.ZLayers; i++)
            {
                ddslices.Add(DualDopplerGridLayer.FromBarnesResults(ds, BarnesA, BarnesB, i, ref num) as DualDopplerGridLayer);
            }
            DualDopplerGridLayer.Synthesize(ddslices, Parameters);
            List<DataGridLayer> slices = ddslices.Select((DualDopplerGridLayer x) => x as DataGridLayer).ToList<DataGridLayer>();
            List<double> list = slices.Select((DataGridLayer x) => x.AltitudeMSL).ToList<double>();
            if (list.Count > 0)
            {
                GriddedDataset dataSwpDataset = new GriddedDataset();
                dataSwpDataset.Layers = slices;
                dataSwpDataset.Altitudes = list;
                List<DataGridLayerGroup> list2 = new List<DataGridLayerGroup>();
                int num2 = 0;
                for (int j = 0; j < slices.Count; j++)
                {
                    List<DataGridLayer> list3 = new List<DataGridLayer>();
                    list3.Add(slices[j]);
                    list2.Add(new DataGridLayerGroup(list3, num2++, Statistics.GetClosestIndex(list, list3.Average((DataGridLayer x) => x.AltitudeMSL))));
                }
                dataSwpDataset.LayerGroups = list2;
                dataSwpDataset.LayerGroupsByAltitude = new List<List<DataGridLayerGroup>>();
                foreach (double d in list)
                {
                    dataSwpDataset.LayerGroupsByAltitude.Add(new List<DataGridLayerGroup>());
                }
                foreach (DataGridLayerGroup current in dataSwpDataset.LayerGroups)
                {
                    dataSwpDataset.LayerGroupsByAltitude[current.AltitudeIndex].Add(current);
                    current.IndexByAltitude = dataSwpDataset.LayerGroupsByAltitude[current.AltitudeIndex].Count - 1;
                }
                dataSwpDataset.Name = dataSwpDataset.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + slices[0].RadarInfo.Name;
                dataSwpDataset.UpdateIndices();
                return dataSwpDataset;
            }
            return null;
        }

        /// <summary>
        /// Reads the MDV file inside a profiling scope named mdv.read, then builds one layer per z
        /// level up to max_nz. Layers are built only when the first field header's proj_type is 8;
        /// otherwise none are built and the method returns null. The rest of the assembly matches
        /// FromBarnesResults.
        /// </summary>
        public static GriddedDataset FromMDVFile(DataSeries ds, DataFile df)
        {
            int num = 0;
            MDVFile mDVFile;
            using (IngestProfiler.Scope _p = IngestProfiler.Measure("mdv.read"))
                mDVFile = new MDVFile(df);
            List<DataGridLayer> list = new List<DataGridLayer>();
            for (int i = 0; i < mDVFile.MasterHeader.max_nz; i++)
            {
                if (mDVFile.FieldHeaders[0].proj_type == 8)
                {
                    list.Add(ProjectedSquareGrid.FromMDVFlat(ds, df, mDVFile, i, ref num));
                }
            }
            List<double> list2 = list.Select((DataGridLayer x) => x.AltitudeMSL).ToList<double>();
            if (list2.Count > 0)
            {
                GriddedDataset dataSwpDataset = new GriddedDataset();
                dataSwpDataset.Layers = list;
                dataSwpDataset.Altitudes = list2;
                List<DataGridLayerGroup> list3 = new List<DataGridLayerGroup>();
                int num2 = 0;
                for (int j = 0; j < list.Count; j++)
                {
                    List<DataGridLayer> list4 = new List<DataGridLayer>();
                    list4.Add(list[j]);
                    list3.Add(new DataGridLayerGroup(list4, num2++, Statistics.GetClosestIndex(list2, list4.Average((DataGridLayer x) => x.AltitudeMSL))));
                }
                dataSwpDataset.LayerGroups = list3;
                dataSwpDataset.LayerGroupsByAltitude = new List<List<DataGridLayerGroup>>();
                foreach (double d in list2)
                {
                    dataSwpDataset.LayerGroupsByAltitude.Add(new List<DataGridLayerGroup>());
                }
                foreach (DataGridLayerGroup current in dataSwpDataset.LayerGroups)
                {
                    dataSwpDataset.LayerGroupsByAltitude[current.AltitudeIndex].Add(current);
                    current.IndexByAltitude = dataSwpDataset.LayerGroupsByAltitude[current.AltitudeIndex].Count - 1;
                }
                dataSwpDataset.Name = dataSwpDataset.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + list[0].RadarInfo.Name;
                dataSwpDataset.UpdateIndices();
                return dataSwpDataset;
            }
            return null;
        }

        /// <summary>
        /// Reads a GURU grid file and builds one layer per z level; Dimensions[2] gives the level
        /// count, and negative counts are treated as zero. Level 0 is built on the calling thread
        /// and the remaining levels in parallel, possibly sharing its mesh. Null results are
        /// dropped before assembly, and if none remain the method returns null.
        /// </summary>
        public static GriddedDataset FromGURUGridFile(DataSeries ds, DataFile df)
        {
            GURUGridFile gURUGridFile;
            using (IngestProfiler.Scope _p = IngestProfiler.Measure("ggf.read"))
                gURUGridFile = new GURUGridFile(df);
            int zLayers = gURUGridFile.Dimensions[2];
            // Each parallel iteration writes only its own slot, so the array needs no locking.
            var built = new DataGridLayer[Math.Max(0, zLayers)];

            // Chooses the builder by grid type, and any other type yields null, which is filtered
            // out below. num is local to each call, so parallel builds share no counter.
            Func<int, SharedMesh<MeshDatasetGeometry>, DataGridLayer> make = (z, mesh) =>
            {
                int num = 0;
                switch (gURUGridFile.GridType)
                {
                    case GridType.ConformalGrid:
                        return ProjectedSquareGrid.FromGURUGridFile(ds, df, gURUGridFile, z, ref num, mesh);
                    case GridType.ConformalDualDopplerGrid:
                        return DualDopplerGridLayer.FromGURUGridFile(ds, df, gURUGridFile, z, ref num, mesh);
                }
                return null;
            };

            if (zLayers > 0)
            {
                // The first level is built without a shared mesh so that its vertex buffer can
                // seed one.
                built[0] = make(0, null);
                var first = built[0] as ProjectedSquareGrid;
                SharedMesh<MeshDatasetGeometry> shared = null;
                // Only a ProjectedSquareGrid with a vbo produces a shared mesh; otherwise the
                // remaining levels receive a null mesh.
                if (first != null && first.vbo != null)
                {
                    shared = new SharedMesh<MeshDatasetGeometry>(first.vbo);
                    first.SharedVbo = shared;
                }
                try
                {
                    // Runs levels 1 to zLayers - 1 in parallel. With zLayers 4, level 0 was built
                    // above and levels 1, 2 and 3 run here.
                    Parallel.For(1, zLayers, IngestOptions.Options(), z =>
                    {
                        built[z] = make(z, shared);
                    });
                }
                catch (AggregateException ae)
                {
                    // Disposes every layer already built, including level 0, then rethrows the
                    // first inner exception with its original stack trace instead of the
                    // AggregateException.
                    foreach (var b in built) b?.Dispose();
                    ExceptionDispatchInfo.Capture(ae.InnerExceptions[0]).Throw();
                    throw;
                }
            }

            // Filtering keeps array order, so layers stay in z order even though they were built
            // in parallel.
            List<DataGridLayer> list = built.Where(b => b != null).ToList<DataGridLayer>();
            List<double> list2 = list.Select((DataGridLayer x) => x.AltitudeMSL).ToList<double>();
            if (list2.Count > 0)
            {
                GriddedDataset dataSwpDataset = new GriddedDataset();
                dataSwpDataset.Layers = list;
                dataSwpDataset.Altitudes = list2;
                List<DataGridLayerGroup> list3 = new List<DataGridLayerGroup>();
                int num2 = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    List<DataGridLayer> list4 = new List<DataGridLayer>();
                    list4.Add(list[i]);
                    list3.Add(new DataGridLayerGroup(list4, num2++, Statistics.GetClosestIndex(list2, list4.Average((DataGridLayer x) => x.AltitudeMSL))));
                }
                dataSwpDataset.LayerGroups = list3;
                dataSwpDataset.LayerGroupsByAltitude = new List<List<DataGridLayerGroup>>();
                foreach (double d in list2)
                {
                    dataSwpDataset.LayerGroupsByAltitude.Add(new List<DataGridLayerGroup>());
                }
                foreach (DataGridLayerGroup current in dataSwpDataset.LayerGroups)
                {
                    dataSwpDataset.LayerGroupsByAltitude[current.AltitudeIndex].Add(current);
                    current.IndexByAltitude = dataSwpDataset.LayerGroupsByAltitude[current.AltitudeIndex].Count - 1;
                }
                dataSwpDataset.Name = dataSwpDataset.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + list[0].RadarInfo.Name;
                dataSwpDataset.UpdateIndices();
                return dataSwpDataset;
            }
            return null;
        }

        /// <summary>
        /// Parses an ODIM file with polar loading off and returns one dataset per volume that
        /// GridVolumeBuilder plans, possibly several. File and per-layer warnings print in orange.
        /// A layer that fails to build prints in red and is skipped, and a volume left with no
        /// layers is skipped. CurrentOperation is passed by reference into every layer build.
        /// </summary>
        public static List<GriddedDataset> FromODIM(DataSeries ds, DataFile df, ref int CurrentOperation)
        {
            ODIM oDIM = new ODIM(df.DecompressedStream, new ODIMLoadOptions
            {
                LoadPolar = false,
                FileNameHint = df.FileName
            });
            List<GridLayerData> layers = GridLayerData.FromODIM(oDIM, null);
            foreach (string item in oDIM.Warnings.Concat(layers.SelectMany(l => l.Warnings)))
                Program.Print(Color.Orange, "ODIM", item);
            List<GriddedDataset> list = new List<GriddedDataset>();
            foreach (var volume in GridVolumeBuilder.PlanGriddedDatasets(layers))
            {
                var slices = new List<DataGridLayer>();
                foreach (var gl in volume)
                    try { slices.Add(ProjectedSquareGrid.FromGridLayerData(ds, df, gl, ref CurrentOperation)); }
                    catch (Exception e) { Program.Print(Color.Red, "ODIM", gl + ": " + e.Message); }
                if (slices.Count == 0) continue;
                var ds3 = new GriddedDataset { Layers = slices };
                // Unlike the other factories, altitudes here are distinct and ascending, and
                // layers with the same AltitudeMSL share one group. Altitudes 500, 500 and 1000
                // give Altitudes [500, 1000] and two groups, the first holding two layers.
                ds3.Altitudes = slices.Select(x => x.AltitudeMSL).Distinct()
                    .OrderBy(x => x).ToList();
                int idx = 0;
                ds3.LayerGroups = new List<DataGridLayerGroup>();
                // Groups are added in ascending altitude, and IndexOf finds the exact slot because
                // every key is in Altitudes. Each bucket therefore receives exactly one group.
                foreach (var g in slices.GroupBy(x => x.AltitudeMSL).OrderBy(x => x.Key))
                    ds3.LayerGroups.Add(new DataGridLayerGroup(g.ToList(), idx++,
                        ds3.Altitudes.IndexOf(g.Key)));
                ds3.LayerGroupsByAltitude = ds3.Altitudes
                    .Select(a => new List<DataGridLayerGroup>()).ToList();
                foreach (var g in ds3.LayerGroups)
                {
                    ds3.LayerGroupsByAltitude[g.AltitudeIndex].Add(g);
                    g.IndexByAltitude = ds3.LayerGroupsByAltitude[g.AltitudeIndex].Count - 1;
                }
                ds3.Name = ds3.GetStartTime().ToString("yyyyMMdd'_'HHmmss")
                    + "_" + slices[0].RadarInfo.Name;
                ds3.UpdateIndices();
                list.Add(ds3);
            }
            return list;
        }

        /// <summary>
        /// Sorts Layers by start ticks and LayerGroups by their first layer's start ticks. It then
        /// renumbers both so that Index equals position, gives LayerIndex the same value, and
        /// recomputes each group's AltitudeIndex as the slot closest to its Altitude. It does not
        /// touch LayerGroupsByAltitude or IndexByAltitude.
        /// </summary>
        public void UpdateIndices()
        {
            Layers = Layers.OrderBy((DataGridLayer x) => x.GetStartTime().Ticks).ToList<DataGridLayer>();
            // Groups with equal start times keep their previous relative order, because OrderBy is
            // stable.
            LayerGroups = LayerGroups.OrderBy((DataGridLayerGroup x) => x.Layers[0].GetStartTime().Ticks).ToList<DataGridLayerGroup>();
            for (int i = 0; i < Layers.Count; i++)
            {
                Layers[i].Index = i;
            }
            for (int j = 0; j < LayerGroups.Count; j++)
            {
                LayerGroups[j].Index = j;
                LayerGroups[j].LayerIndex = j;
            }
            foreach (DataGridLayerGroup current in LayerGroups)
            {
                current.AltitudeIndex = Statistics.GetClosestIndex(Altitudes, current.Altitude);
            }
        }

        /// <summary>
        /// Returns the live Altitudes list, not a copy.
        /// </summary>
        public override List<double> GetSlices()
        {
            return Altitudes;
        }

        public override double GetSliceEquality()
        {
            return 100.0;
        }

        /// <summary>
        /// Index is an altitude slot. A slot past the end returns null, while a negative one
        /// throws.
        /// </summary>
        public override List<DatasetLayerGroup> GetSliceLayerGroups(int Index)
        {
            if (Index >= LayerGroupsByAltitude.Count)
            {
                return null;
            }
            return LayerGroupsByAltitude[Index].Select((DataGridLayerGroup x) => x as DatasetLayerGroup).ToList<DatasetLayerGroup>();
        }

        /// <summary>
        /// Disposes the managed handle only on the disposing path, but disposes and clears the
        /// layers on either path. The disposed flag turns later calls into no-ops. Afterwards the
        /// memory totals read zero, because Layers is empty.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Dispose managed state (managed objects).
                    handle.Dispose();
                }

                foreach (var dataGridLayer in Layers)
                {
                    dataGridLayer.Dispose();
                }
                Layers.Clear();
                LayerGroups.Clear();
                LayerGroupsByAltitude.Clear();
                disposed = true;
            }
        }

        /// <summary>
        /// Sums each layer's total; the texture, geometry and data methods below sum their matching
        /// per-layer figures the same way.
        /// </summary>
        public override long GetMemoryUsageBytes()
        {
            long size = 0;
            foreach (DataGridLayer l in Layers) size += l.GetTotalMemoryUsageBytes();
            return size;
        }

        public override long GetTextureMemoryUsageBytes()
        {
            long size = 0;
            foreach (DataGridLayer l in Layers) size += l.GetTextureMemoryUsageBytes();
            return size;
        }

        public override long GetGeometryMemoryUsageBytes()
        {
            long size = 0;
            foreach (DataGridLayer l in Layers) size += l.GetGeometryMemoryUsageBytes();
            return size;
        }

        public override long GetDataMemoryUsageBytes()
        {
            long size = 0;
            foreach (DataGridLayer l in Layers) size += l.GetDataMemoryUsageBytes();
            return size;
        }

        /// <summary>
        /// SuppressFinalize follows the full dispose, so the runtime skips the finalizer for this
        /// object.
        /// </summary>
        public override void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer has an empty body, so nothing reaches Dispose(false) from here.
        /// </summary>
        ~GriddedDataset()
        {
        }

        /// <summary>
        /// Gridded datasets report no support for Msg31 export or for either kind of RHI
        /// extraction.
        /// </summary>
        public override bool CanExportMsg31()
        {
            return false;
        }

        public override bool CanExtractRHI()
        {
            return false;
        }

        public override bool CanExtractTrackedRHI()
        {
            return false;
        }
    }
}
