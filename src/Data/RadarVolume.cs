/*
 * Holds a radar volume as sweeps grouped into cuts, and buckets those cuts by fixed elevation
 * angle so callers can step through it by time or by angle. The static factories read NEXRAD
 * (Message1 or Message31), CFRadial, ODIM or other polar sweep data, IRIS RAW and UF files, single
 * sweeps, live sweep streams and merged volumes. Most of them end in FromCuts or FromNEXRADCuts.
 * Those sort and index the cuts, then fill CutsByAngle so that each Cut's Index, LayerIndex and
 * IndexWithinLayer point back into Cuts, FixedAngles and CutsByAngle. The NEXRAD readers publish a
 * rebuilt partial volume through ds.AddOrUpdateDataset and events each time a cut closes, so
 * viewers see the volume grow. RHI extraction samples one ray per elevation layer toward an
 * azimuth or location and wraps the result in a one-cut volume.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json;
using System.Runtime.InteropServices;
using GURU2.Data.DataSources;
using GURU2.GIS;
using GURU2.Utilities;
using System.IO;
using System.Drawing;
using GURU2.Events;
using System.Threading;

namespace GURU2.Data
{
    /// <summary>
    /// A Dataset made of radar sweeps. Sweeps owns every sweep for disposal, Cuts orders the cuts
    /// in time, and CutsByAngle groups those same Cut objects by elevation layer. The three
    /// collections and FixedAngles must be rebuilt together whenever cuts change.
    /// </summary>
    public class RadarVolume : Dataset
    {
        /// <summary>
        /// Elevation angles, one per layer. CutsByAngle has one list per entry in the same order,
        /// and a Cut's LayerIndex is a position in this list, so the two must keep the same length.
        /// FromMerger leaves it ascending; the other factories keep the order in which angles were
        /// found.
        /// </summary>
        [JsonIgnore]
        public List<double> FixedAngles = new List<double>();
        /// <summary>
        /// All sweeps of all cuts, flattened. It is the only collection here that is serialized,
        /// and the memory totals and Dispose walk it. IndexSweeps sorts it by start time, while
        /// NEXRADIndexSweeps keeps the order in which sweeps were added.
        /// </summary>
        public List<Sweep> Sweeps = new List<Sweep>();
        /// <summary>
        /// Cuts in time order once IndexSweeps or NEXRADIndexSweeps has run, with each Cut.Index
        /// equal to its position. The by-time navigation and GetLayerGroup index this list
        /// directly.
        /// </summary>
        [JsonIgnore]
        public List<Cut> Cuts = new List<Cut>();
        /// <summary>
        /// One list per FixedAngles entry, holding the cuts at that angle in the order they appear
        /// in Cuts (time order). A cut's IndexWithinLayer is its position in its list.
        /// </summary>
        [JsonIgnore]
        public List<List<Cut>> CutsByAngle = new List<List<Cut>>();
        /// <summary>
        /// Message1 messages from a sweep the file ended before finishing. StoreOrphanRays groups
        /// them into one inner list per run of equal sweep numbers.
        /// </summary>
        [JsonIgnore]
        public List<List<Message1>> OrphanMessage1 = new List<List<Message1>>();
        /// <summary>
        /// Message31 messages from a sweep that did not finish, grouped the same way as
        /// OrphanMessage1.
        /// </summary>
        [JsonIgnore]
        public List<List<Message31>> OrphanMessage31 = new List<List<Message31>>();

        /// <summary>
        /// Extra sweeps outside the cut structure. GetProducts appends one product list per entry,
        /// and Dispose clears the list.
        /// </summary>
        [JsonIgnore]
        public List<Sweep> AnalysisSweeps = new List<Sweep>();

        /// <summary>
        /// Volume coverage pattern number. It stays -1 unless a NEXRAD factory copies it from the
        /// first message of the file.
        /// </summary>
        public int VCP = -1;

        public RadarVolume()
        {
            // Tags the dataset so generic Dataset code can tell a radar volume apart.
            this.Type = DatasetType.RadarVolume;
        }

        /// <summary>
        /// Get the list of all products available for this volume
        /// </summary>
        public override List<List<string>> GetProducts(DatasetLayerGroup LayerGroup)
        {
            // Starts from the products of the chosen cut and then adds one list for each analysis
            // sweep. The result has one list per sweep in the cut, followed by the analysis lists.
            List<List<string>> Products = LayerGroup.GetProducts();

            foreach (Sweep a in AnalysisSweeps)
            {
                Products.Add(a.GetProducts());
            }

            return Products;
        }

        /// <summary>
        /// Get the start time of this volume
        /// </summary>
        public override DateTime GetStartTime()
        {
            // An empty volume reports 1970-01-01 as a sentinel. Otherwise this is the first sweep
            // in list order, which is the earliest only after IndexSweeps has sorted Sweeps.
            if(Sweeps.Count > 0)
            {
                return Sweeps.First().GetStartTime();
            }
            return new DateTime(1970, 01, 01);
        }

        /// <summary>
        /// Get the end time of this volume
        /// </summary>
        public override DateTime GetEndTime()
        {
            if (Sweeps.Count > 0)
            {
                // Uses the last sweep in list order. GetEndTime and GetStartTime together span the
                // volume only while Sweeps is time-ordered.
                return Sweeps.Last().GetEndTime();
            }
            return new DateTime(1970, 01, 01);
        }

        public override DatasetLayerGroup GetLayerGroup(int ID)
        {
            // ID is a position in Cuts (the same value as Cut.Index). An ID outside 0..Count-1
            // throws ArgumentOutOfRangeException.
            return Cuts[ID];
        }

        public override int GetLayerCount()
        {
            // Counts cuts, not sweeps. A cut that holds a split pair of sweeps counts once.
            return Cuts.Count;
        }

        /// <summary>
        /// Iterate to the next higher layer at the closest angle
        /// </summary>
        public override bool HasLayerUp(DatasetLayerGroup LayerGroup, out DatasetLayerGroup RequestedLayer)
        {
            // LayerGroup must be a Cut from this volume. Any other type gives null here, and
            // reading FixedAngle on the next line then throws.
            Cut FromLayer = LayerGroup as Cut;

            int Cloestest = Utilities.Statistics.GetClosestIndex(FixedAngles, FromLayer.FixedAngle);

            // LayerIndex is the cut's position in FixedAngles and CutsByAngle. Going up means
            // taking the next CutsByAngle entry, which is the next higher angle when FixedAngles
            // is ascending.
            int layerIndex = FromLayer.LayerIndex;

            // The last layer has nothing above it, so the method returns false with a null layer
            // and does not wrap around.
            if (layerIndex < (CutsByAngle.Count - 1))
            {
                List<Cut> td = CutsByAngle[layerIndex + 1];

                Cut td2 = null;

                // Keeps the same position within the layer, so the step moves to the cut scanned
                // at about the same point in the volume sequence. If the target layer has fewer
                // cuts, the else branch takes its last one. For example, IndexWithinLayer 3 into a
                // layer of two cuts lands on index 1.
                if (FromLayer.IndexWithinLayer < td.Count)
                {
                    int indexf = FromLayer.IndexWithinLayer;

                    if (indexf >= td.Count)
                    {
                        indexf = td.Count - 1;
                    }

                    td2 = CutsByAngle[layerIndex + 1][indexf];
                }
                else
                {
                    td2 = CutsByAngle[layerIndex + 1][CutsByAngle[layerIndex + 1].Count - 1];
                }

                if (td2 != null)
                {
                    RequestedLayer = td2;
                    return true;
                }
            }

            RequestedLayer = null;
            return false;
        }

        /// <summary>
        /// Iterate to the next lower layer at the closest angle
        /// </summary>
        public override bool HasLayerDown(DatasetLayerGroup LayerGroup, out DatasetLayerGroup RequestedLayer)
        {
            // Mirror of HasLayerUp: the same Cut precondition applies, and the step goes to the
            // previous CutsByAngle entry instead of the next.
            Cut FromLayer = LayerGroup as Cut;

            int Cloestest = Utilities.Statistics.GetClosestIndex(FixedAngles, FromLayer.FixedAngle);

            int layerIndex = FromLayer.LayerIndex;

            // Layer 0 is the bottom, so the method returns false with a null layer.
            if (layerIndex > 0)
            {
                List<Cut> td = CutsByAngle[layerIndex - 1];

                Cut td2 = null;

                // Keeps the same position within the target layer and falls back to its last cut
                // when that layer is shorter. For example, IndexWithinLayer 2 into a one-cut layer
                // gives index 0.
                if (FromLayer.IndexWithinLayer < td.Count)
                {
                    int indexf = FromLayer.IndexWithinLayer;

                    if (indexf >= td.Count)
                    {
                        indexf = td.Count - 1;
                    }

                    td2 = CutsByAngle[layerIndex - 1][indexf];
                }
                else
                {
                    td2 = CutsByAngle[layerIndex - 1][CutsByAngle[layerIndex - 1].Count - 1];
                }

                if (td2 != null)
                {
                    RequestedLayer = td2;
                    return true;
                }
            }

            RequestedLayer = null;
            return false;
        }

        /// <summary>
        /// Iterate through time
        /// </summary>
        public override bool HasLayerNextByTime(DatasetLayerGroup LayerGroup, out DatasetLayerGroup RequestedLayer)
        {
            // With no current layer, the walk starts at the earliest cut. An empty Cuts list
            // throws here.
            if (LayerGroup == null)
            {
                RequestedLayer = Cuts[0];
                return true;
            }

            // Index is the position in Cuts set during indexing, so Index + 1 is the next cut in
            // time whatever its angle.
            int layerIdx = LayerGroup.Index;

            // The newest cut ends the walk; the method returns false instead of wrapping to the
            // start.
            if(layerIdx == Cuts.Count() - 1)
            {
                RequestedLayer = null;
                return false;
            }
            else
            {
                Cut cut2 = Cuts[layerIdx + 1];

                RequestedLayer = cut2;
                return true;
            }
        }

        /// <summary>
        /// Iterate through time backwards
        /// </summary>
        public override bool HasLayerPreviousByTime(DatasetLayerGroup LayerGroup, out DatasetLayerGroup RequestedLayer)
        {
            if (LayerGroup == null)
            {
                // With no current layer, the backward walk starts at the newest cut.
                RequestedLayer = Cuts.Last();
                return true;
            }

            int layerIdx = LayerGroup.Index;

            // The earliest cut ends the backward walk, so the method returns false.
            if (layerIdx == 0)
            {
                RequestedLayer = null;
                return false;
            }
            else
            {
                Cut cut2 = Cuts[layerIdx - 1];
                RequestedLayer = cut2;
                return true;
            }
        }

        public override bool HasLayerNextByLevel(DatasetLayerGroup LayerGroup, double Level, out DatasetLayerGroup RequestedLayer)
        {
            // Level picks the layer whose fixed angle GetClosestIndex finds nearest. Stepping then
            // goes through time inside that one layer using IndexWithinLayer, so the elevation
            // stays fixed while time advances.
            int index = Utilities.Statistics.GetClosestIndex(FixedAngles, Level);

            if (LayerGroup != null)
            {
                Cut FromLayer = LayerGroup as Cut;

                // The position comes from the starting cut, even if that cut belongs to a
                // different layer than the one Level picked. The step is made by that position in
                // the chosen layer.
                int layerIdx = FromLayer.IndexWithinLayer;

                // A volume with no layers has nothing to step to, so the method returns false.
                if (CutsByAngle.Count == 0)
                {
                    RequestedLayer = null;
                    return false;
                }

                // The last cut at this angle ends the walk forward in time.
                if (layerIdx == (CutsByAngle[index].Count - 1))
                {
                    RequestedLayer = null;
                    return false;
                }

                Cut cut2 = CutsByAngle[index][layerIdx + 1];
                RequestedLayer = cut2;
                return true;
            }
            else
            {
                // With no current layer, the walk starts at the earliest cut at the chosen angle.
                Cut cut2 = CutsByAngle[index][0];
                RequestedLayer = cut2;
                return true;
            }
        }

        public override bool HasLayerPreviousByLevel(DatasetLayerGroup LayerGroup, double Level, out DatasetLayerGroup RequestedLayer)
        {
            // Same layer choice as HasLayerNextByLevel, but the step goes back one position in
            // time inside the layer.
            int index = Utilities.Statistics.GetClosestIndex(FixedAngles, Level);

            if (LayerGroup != null)
            {
                Cut FromLayer = LayerGroup as Cut;

                int layerIdx = FromLayer.IndexWithinLayer;

                if (CutsByAngle.Count == 0)
                {
                    RequestedLayer = null;
                    return false;
                }

                // Position 0 is the earliest cut at this angle, so the method returns false.
                if (layerIdx == 0)
                {
                    RequestedLayer = null;
                    return false;
                }

                Cut cut2 = CutsByAngle[index][layerIdx - 1];
                RequestedLayer = cut2;
                return true;
            }
            else
            {
                // With no current layer, the backward walk starts at the newest cut at the chosen
                // angle.
                Cut cut2 = CutsByAngle[index].Last();

                RequestedLayer = cut2;
                return true;
            }
        }

        public override DatasetLayerGroup GetLowestLayer()
        {
            // The first cut in the first layer. It is the lowest angle when FixedAngles is
            // ascending, and the call throws when there are no layers.
            return CutsByAngle[0][0];
        }

        public override DatasetLayerGroup GetHighestLayer()
        {
            // The newest cut in the last CutsByAngle list.
            return CutsByAngle.Last().Last();
        }

        public override List<DatasetLayerGroup> GetAllLayerGroups()
        {
            // Builds a new list typed as the base class. Callers can reorder or trim it without
            // touching Cuts.
            List<DatasetLayerGroup> LayerGroups = new List<DatasetLayerGroup>();

            foreach (Cut c in Cuts)
            {
                LayerGroups.Add(c);
            }

            return LayerGroups;
        }

        /// <summary>
        /// Must run after FixedAngles is set and before CutsByAngle is filled, because filling
        /// buckets by the LayerIndex set here. Every cut needs at least one sweep, since its first
        /// sweep's start time is the sort key.
        /// </summary>
        public void IndexSweeps()
        {
            /*
             * Sort the sweeps by start time and set their IDs.
             */

            Sweeps = Sweeps.OrderBy(x => x.GetStartTime().Ticks).ToList();
            // OrderBy is stable, so cuts whose first sweeps start at the same tick keep their
            // previous relative order.
            Cuts = Cuts.OrderBy(x => x.Sweeps[0].GetStartTime().Ticks).ToList();

            for (int a = 0; a < Sweeps.Count; a++)
            {
                // After the sort, Sweep.Index is the sweep's rank in time across the whole volume.
                Sweeps[a].Index = a;
            }

            for (int a = 0; a < Cuts.Count; a++)
            {
                Cuts[a].Index = a;
            }

            foreach (Cut c in Cuts)
            {
                // Recomputes each cut's layer from its own FixedAngle, taking the FixedAngles
                // entry that GetClosestIndex picks. Any LayerIndex passed to the Cut constructor
                // is overwritten.
                c.LayerIndex = GURU2.Utilities.Statistics.GetClosestIndex(FixedAngles, c.FixedAngle);
            }
        }

        /// <summary>
        /// Same as IndexSweeps except that Sweeps is not re-sorted. Sweep.Index therefore follows
        /// the order in which the NEXRAD factories added sweeps, while Cuts is still sorted by the
        /// start of each cut's first sweep.
        /// </summary>
        public void NEXRADIndexSweeps()
        {
            Cuts = Cuts.OrderBy(x => x.Sweeps[0].GetStartTime().Ticks).ToList();

            for (int a = 0; a < Sweeps.Count; a++)
            {
                Sweeps[a].Index = a;
            }

            for (int a = 0; a < Cuts.Count; a++)
            {
                Cuts[a].Index = a;
            }

            foreach (Cut c in Cuts)
            {
                c.LayerIndex = GURU2.Utilities.Statistics.GetClosestIndex(FixedAngles, c.FixedAngle);
            }
        }

        public override bool CanExportMsg31()
        {
            // Export needs every sweep to be a georeferenced PPI. One sweep of another type is
            // enough to refuse, and an empty volume passes.
            foreach (Sweep swp in Sweeps)
            {
                if (swp.Type != DatasetLayerType.GeoPPI)
                    return false;
            }

            return true;
        }

        public override bool CanExtractRHI()
        {
            // ExtractRHI checks this first and returns null when it is false.
            return false;
        }

        public override bool CanExtractTrackedRHI()
        {
            // Reports tracked RHI extraction as unavailable for radar volumes.
            return false;
        }

        /// <summary>
        /// Create a new volume from a merged collection of volumes.
        /// It's assumed that the volumes do not overlap in time. All cuts are kept, sorted by time.
        /// </summary>
        public static RadarVolume FromMerger(List<RadarVolume> ToVolumize)
        {
            /*
             * Combine fixed angles
             */
            List<double> FixedAngles = new List<double>();
            // Collects every cut of every input volume. No cut is dropped, even when its angle is
            // already in FixedAngles.
            List<Cut> Cuts = new List<Cut>();

            // Orders the inputs by start time, then by the tilt of the first sweep of the first
            // layer group. Each input volume must have at least one cut whose first layer is a
            // Sweep.
            ToVolumize = ToVolumize.OrderBy(x => x.GetStartTime()).ThenBy(x => ((x.GetAllLayerGroups()[0].GetAllLayers()[0] as Sweep).FixedTiltAngle)).ToList();

            foreach (RadarVolume rv in ToVolumize)
            {
                for (int a = 0; a < rv.Cuts.Count; a++)
                {
                    //Determine whether this Cut belongs in this volume
                    double roundedcut = (int)(rv.Cuts[a].FixedAngle * 10 + 0.5) / 10.0;

                    // roundedcut rounds the angle to tenths, half up for positive angles. For
                    // example, 0.48 gives (int)(4.8 + 0.5) = 5, which becomes 0.5. The angle joins
                    // FixedAngles only if no stored angle lies within 0.1 of it, so 0.5 and 0.52
                    // share a layer.
                    bool toadd = true;
                    foreach (double ff in FixedAngles)
                    {
                        if (Math.Abs(roundedcut - ff) < 0.1)
                        {
                            toadd = false;
                            break;
                        }
                    }

                    if (toadd)
                    {
                        FixedAngles.Add(roundedcut);
                    }

                    // The merged volume holds the same Cut objects as the source volumes.
                    // Re-indexing in FromCuts therefore rewrites their Index, LayerIndex and
                    // IndexWithinLayer too, and disposing either volume disposes the shared
                    // sweeps.
                    Cuts.Add(rv.Cuts[a]);
                }
            }

            // Sorting ascending makes layer position follow elevation, which HasLayerUp and
            // HasLayerDown depend on.
            FixedAngles = FixedAngles.OrderBy(x => x).ToList();

            foreach (RadarVolume rv in ToVolumize)
            {
                for (int a = 0; a < rv.Cuts.Count; a++)
                {
                    //Determine whether this Cut belongs in this volume
                    double roundedcut = (int)(rv.Cuts[a].FixedAngle * 10 + 0.5) / 10.0;

                    // Gives each cut the position of the first stored angle within 0.1 of its
                    // rounded angle.
                    for (int b = 0; b < FixedAngles.Count; b++)
                    {
                        if (Math.Abs(roundedcut - FixedAngles[b]) < 0.1)
                        {
                            rv.Cuts[a].LayerIndex = b;
                            break;
                        }
                    }
                }
            }

            // Sorts by the start time of each cut's first layer, breaking ties by angle, before
            // the volume is assembled.
            Cuts = Cuts.OrderBy(x => x.GetAllLayers()[0].GetStartTime()).ThenBy(x => x.FixedAngle).ToList();

            // FromCuts removes exact duplicate angles, indexes the cuts and fills CutsByAngle.
            return FromCuts(Cuts, FixedAngles);
        }


        /// <summary>
        /// Builds an RHI toward a fixed azimuth. The first cut of each elevation layer supplies one
        /// ray nearest the azimuth, only products every layer can provide are kept, and the rays
        /// are wrapped as one RHI cut in a new volume.
        /// </summary>
        public RadarVolume ExtractRHI(DataSeries ds, double Azimuth)
        {
            if (CanExtractRHI() == false)
                return null;

            /*
             * Iterate across all unique products.
             */
            List<string> UniqueProducts = new List<string>();

            // Collects the union of product codes over all cuts.
            foreach (Cut cut in Cuts)
            {
                foreach (List<string> lss in cut.GetProducts())
                {
                    foreach (string prod in lss)
                    {
                        if (UniqueProducts.Contains(prod) == false)
                        {
                            UniqueProducts.Add(prod);
                        }
                    }
                }
            }

            //Remove unique products without an analog in each cut.
            foreach (Cut cut in Cuts)
            {
                // Flattens this cut's per-sweep product lists into one list so membership can be
                // tested across the whole cut.
                List<string> availprods = new List<string>();
                foreach (List<string> lss in cut.GetProducts())
                {
                    availprods = availprods.Concat(lss).ToList();
                }

                // Narrows the union to products every cut offers. RemoveAt(a--) keeps the loop on
                // the element that slid into the removed slot.
                for (int a = 0; a < UniqueProducts.Count; a++)
                {
                    if (availprods.Contains(UniqueProducts[a]) == false)
                    {
                        UniqueProducts.RemoveAt(a--);
                    }
                }
            }

            //Now we have all products across types... 

            /*
             * Determine which sweeps to pull out of each cut for the RHI
             */

            //Build an output RadarVolume
            List<Cut> OutputCuts = new List<Cut>();

            // Takes one representative cut per elevation layer: the first, which is the earliest
            // at that angle.
            for (int a = 0; a < CutsByAngle.Count; a++)
            {
                OutputCuts.Add(CutsByAngle[a][0]);
            }

            double DesiredAzimuth = Azimuth;

            // The most sweeps any cut holds. One RHI sweep is produced per sweep slot up to this
            // count.
            int MaxExC = Cuts.Select(x => x.Sweeps.Count).Max();

            //Super silly that this should work this way...
            List<List<string>> SelectedProducts = new List<List<string>>();

            // Each sweep slot of the first representative cut starts with that sweep's own product
            // list. Later layers can only shrink these lists.
            for (int b = 0; b < OutputCuts[0].Sweeps.Count; b++)
            {
                SelectedProducts.Add(new List<string>());
                foreach (string prod in OutputCuts[0].Sweeps[b].Products)
                {
                    SelectedProducts[b].Add(prod);
                }
            }

            for (int a = 1; a < OutputCuts.Count; a++)
            {
                // A layer with more sweep slots than the first layer has no slot list to match
                // against, so the method throws.
                if (OutputCuts[a].Sweeps.Count > SelectedProducts.Count)
                    throw new Exception("Too many sweeps in this cut!");

                // A cut with several sweeps is intersected slot by slot. Sweep b of this cut
                // filters slot b's product list.
                if (OutputCuts[a].Sweeps.Count > 1)
                {
                    for (int b = 0; b < OutputCuts[a].Sweeps.Count; b++)
                    {
                        List<string> availproducts = OutputCuts[a].Sweeps[b].GetProducts();
                        for (int c = SelectedProducts[b].Count - 1; c >= 0; c--)
                        {
                            if (availproducts.Contains(SelectedProducts[b][c]) == false)
                            {
                                SelectedProducts[b].RemoveAt(c);
                            }
                        }
                    }
                }
                else
                {
                    // A single-sweep cut filters every slot against its one sweep. For example,
                    // slots [REF, VEL] and [ZDR, RHO] filtered by a sweep offering [REF, ZDR]
                    // leave [REF] and [ZDR].
                    List<string> cutProducts = OutputCuts[a].Sweeps[0].GetProducts();
                    for (int b = 0; b < SelectedProducts.Count; b++)
                    {
                        for (int c = SelectedProducts[b].Count - 1; c >= 0; c--)
                        {
                            if (cutProducts.Contains(SelectedProducts[b][c]) == false)
                            {
                                SelectedProducts[b].RemoveAt(c);
                            }
                        }
                    }
                }
            }

            /*
             * Azimuthal decisions made, products selected.
             */

            List<List<Ray>> Extractions = new List<List<Ray>>();

            // For each sweep slot, gathers at most one ray from each elevation layer.
            for (int a = 0; a < MaxExC; a++)
            {
                Extractions.Add(new List<Ray>());

                for (int i = 0; i < OutputCuts.Count; i++)
                {
                    // Finds, in this layer's cut, the sweep carrying the slot's first selected
                    // product and treats it as a georeferenced PPI. Each slot must keep at least
                    // one product.
                    GeoreferencedPPI q = OutputCuts[i].GetSweep(SelectedProducts[a][0]) as GeoreferencedPPI;

                    // -1 means no ray lies within the sweep's RayTolerance of the azimuth. That
                    // layer is then skipped, so a slot can end up with fewer rays than layers.
                    int closeRay = q.GetCloseRay(DesiredAzimuth, q.RayTolerance);

                    if (closeRay != -1)
                    {
                        //Clone the selected ray, remove products we don't need.
                        Ray newRay = q.Rays[closeRay].Clone();

                        // Walks moments from the end so each removal leaves lower indices
                        // unchanged. Index c then still lines up with q.Products[c], which names
                        // moment c.
                        for (int c = newRay.Moments.Count - 1; c >= 0; c--)
                        {
                            string ProductCode = q.Products[c];

                            if (SelectedProducts[a].Contains(ProductCode) == false)
                            {
                                newRay.Moments.RemoveAt(c);
                            }
                        }

                        Extractions[a].Add(newRay);
                    }
                }
            }

            /*
             * For each merged sweep, extract a radar volume.
             */

            List<Sweep> RHIs = new List<Sweep>();

            // One RHI sweep per slot, using the matching sweep of the first representative cut as
            // its template.
            for (int i = 0; i < Extractions.Count; i++)
            {
                List<Ray> extractionRays = Extractions[i];
                RHIs.Add(RHI.FromExtractedRays(ds, OutputCuts[0].Sweeps[i], SelectedProducts[i], extractionRays, (float)DesiredAzimuth));
            }

            // All RHI sweeps go into a single cut, so the resulting volume has one layer.
            Cut RHICut = new Cut(RHIs, 0, 0, -1);

            List<Cut> RHICuts = new List<Cut>();

            List<double> FixedAngles = new List<double>();

            RHICuts.Add(RHICut);
            // The azimuth serves as the cut's fixed angle. FromCuts skips duplicate-angle removal
            // for RHI sweeps.
            FixedAngles.Add(DesiredAzimuth);

            RadarVolume RHIVolume = RadarVolume.FromCuts(RHICuts, FixedAngles);

            // Announces the new volume before handing it back, so listeners see it even if the
            // caller ignores the return value.
            Dispatcher.SendEvent(new RadarVolumeLoadedEvent(ds, RHIVolume));

            return RHIVolume;
        }

        /// <summary>
        /// Same as the azimuth overload, except the azimuth is computed from the radar site toward
        /// one target location.
        /// </summary>
        public RadarVolume ExtractRHI(DataSeries ds, double[] Location)
        {
            if (CanExtractRHI() == false)
                return null;

            /*
             * Iterate across all unique products.
             */
            List<string> UniqueProducts = new List<string>();

            foreach (Cut cut in Cuts)
            {
                foreach (List<string> lss in cut.GetProducts())
                {
                    foreach (string prod in lss)
                    {
                        if (UniqueProducts.Contains(prod) == false)
                        {
                            UniqueProducts.Add(prod);
                        }
                    }
                }
            }

            //Remove unique products without an analog in each cut.
            foreach (Cut cut in Cuts)
            {
                List<string> availprods = new List<string>();
                foreach (List<string> lss in cut.GetProducts())
                {
                    availprods = availprods.Concat(lss).ToList();
                }

                for (int a = 0; a < UniqueProducts.Count; a++)
                {
                    if (availprods.Contains(UniqueProducts[a]) == false)
                    {
                        UniqueProducts.RemoveAt(a--);
                    }
                }
            }

            //Now we have all products across types... 

            /*
             * Determine which sweeps to pull out of each cut for the RHI
             */

            //Build an output RadarVolume
            List<Cut> OutputCuts = new List<Cut>();

            for (int a = 0; a < CutsByAngle.Count; a++)
            {
                OutputCuts.Add(CutsByAngle[a][0]);
            }

            // The site position comes from the first sweep's RadarInfo. Location is read as
            // longitude at [0] and latitude at [1], because it is passed in
            // latitude-then-longitude order after the site's latitude and longitude.
            double DesiredAzimuth = Haversine.GetGreatCircleAzimuth(Sweeps[0].RadarInfo.Latitude, Sweeps[0].RadarInfo.Longitude, Location[1], Location[0]);

            int MaxExC = Cuts.Select(x => x.Sweeps.Count).Max();

            //Super silly that this should work this way...
            List<List<string>> SelectedProducts = new List<List<string>>();

            for (int b = 0; b < OutputCuts[0].Sweeps.Count; b++)
            {
                SelectedProducts.Add(new List<string>());
                foreach (string prod in OutputCuts[0].Sweeps[b].Products)
                {
                    SelectedProducts[b].Add(prod);
                }
            }

            for (int a = 1; a < OutputCuts.Count; a++)
            {
                if (OutputCuts[a].Sweeps.Count > SelectedProducts.Count)
                    throw new Exception("Too many sweeps in this cut!");

                if (OutputCuts[a].Sweeps.Count > 1)
                {
                    for (int b = 0; b < OutputCuts[a].Sweeps.Count; b++)
                    {
                        List<string> availproducts = OutputCuts[a].Sweeps[b].GetProducts();
                        for (int c = SelectedProducts[b].Count - 1; c >= 0; c--)
                        {
                            if (availproducts.Contains(SelectedProducts[b][c]) == false)
                            {
                                SelectedProducts[b].RemoveAt(c);
                            }
                        }
                    }
                }
                else
                {
                    List<string> cutProducts = OutputCuts[a].Sweeps[0].GetProducts();
                    for (int b = 0; b < SelectedProducts.Count; b++)
                    {
                        for (int c = SelectedProducts[b].Count - 1; c >= 0; c--)
                        {
                            if (cutProducts.Contains(SelectedProducts[b][c]) == false)
                            {
                                SelectedProducts[b].RemoveAt(c);
                            }
                        }
                    }
                }
            }

            /*
             * Azimuthal decisions made, products selected.
             */

            List<List<Ray>> Extractions = new List<List<Ray>>();

            for (int a = 0; a < MaxExC; a++)
            {
                Extractions.Add(new List<Ray>());

                for (int i = 0; i < OutputCuts.Count; i++)
                {
                    // As in the azimuth overload, each layer's cut supplies the sweep carrying the
                    // slot's first selected product, searched at the one azimuth toward Location.
                    GeoreferencedPPI q = OutputCuts[i].GetSweep(SelectedProducts[a][0]) as GeoreferencedPPI;

                    int closeRay = q.GetCloseRay(DesiredAzimuth, q.RayTolerance);

                    if (closeRay != -1)
                    {
                        //Clone the selected ray, remove products we don't need.
                        Ray newRay = q.Rays[closeRay].Clone();

                        for (int c = newRay.Moments.Count - 1; c >= 0; c--)
                        {
                            string ProductCode = q.Products[c];

                            if (SelectedProducts[a].Contains(ProductCode) == false)
                            {
                                newRay.Moments.RemoveAt(c);
                            }
                        }

                        Extractions[a].Add(newRay);
                    }
                }
            }

            /*
             * For each merged sweep, extract a radar volume.
             */

            List<Sweep> RHIs = new List<Sweep>();

            for (int i = 0; i < Extractions.Count; i++)
            {
                List<Ray> extractionRays = Extractions[i];
                RHIs.Add(RHI.FromExtractedRays(ds, OutputCuts[0].Sweeps[i], SelectedProducts[i], extractionRays, (float)DesiredAzimuth));
            }

            Cut RHICut = new Cut(RHIs, 0, 0, -1);

            List<Cut> RHICuts = new List<Cut>();
            List<double> FixedAngles = new List<double>();

            RHICuts.Add(RHICut);
            FixedAngles.Add(DesiredAzimuth);

            RadarVolume RHIVolume = RadarVolume.FromCuts(RHICuts, FixedAngles);

            Dispatcher.SendEvent(new RadarVolumeLoadedEvent(ds, RHIVolume));

            return RHIVolume;
        }

        /// <summary>
        /// Same as the single-location overload, but each elevation layer is sampled toward its own
        /// location. Locations needs at least one entry per layer.
        /// </summary>
        public RadarVolume ExtractRHI(DataSeries ds, double[][] Locations)
        {
            if (CanExtractRHI() == false)
                return null;

            /*
             * Iterate across all unique products.
             */
            List<string> UniqueProducts = new List<string>();

            foreach (Cut cut in Cuts)
            {
                foreach (List<string> lss in cut.GetProducts())
                {
                    foreach (string prod in lss)
                    {
                        if (UniqueProducts.Contains(prod) == false)
                        {
                            UniqueProducts.Add(prod);
                        }
                    }
                }
            }

            //Remove unique products without an analog in each cut.
            foreach (Cut cut in Cuts)
            {
                List<string> availprods = new List<string>();
                foreach (List<string> lss in cut.GetProducts())
                {
                    availprods = availprods.Concat(lss).ToList();
                }

                for (int a = 0; a < UniqueProducts.Count; a++)
                {
                    if (availprods.Contains(UniqueProducts[a]) == false)
                    {
                        UniqueProducts.RemoveAt(a--);
                    }
                }
            }

            //Now we have all products across types... 

            /*
             * Determine which sweeps to pull out of each cut for the RHI
             */

            //Build an output RadarVolume
            List<Cut> OutputCuts = new List<Cut>();

            for (int a = 0; a < CutsByAngle.Count; a++)
            {
                OutputCuts.Add(CutsByAngle[a][0]);
            }

            double[] DesiredAzimuth = new double[Locations.Length];

            // Computes one great-circle azimuth from the site per location, reading each location
            // as [longitude, latitude].
            for (int i = 0; i < DesiredAzimuth.Length; i++)
            {
                DesiredAzimuth[i] = Haversine.GetGreatCircleAzimuth(Sweeps[0].RadarInfo.Latitude, Sweeps[0].RadarInfo.Longitude, Locations[i][1], Locations[i][0]);
            }

            int MaxExC = Cuts.Select(x => x.Sweeps.Count).Max();

            //Super silly that this should work this way...
            List<List<string>> SelectedProducts = new List<List<string>>();

            for (int b = 0; b < OutputCuts[0].Sweeps.Count; b++)
            {
                SelectedProducts.Add(new List<string>());
                foreach (string prod in OutputCuts[0].Sweeps[b].Products)
                {
                    SelectedProducts[b].Add(prod);
                }
            }

            for (int a = 1; a < OutputCuts.Count; a++)
            {
                if (OutputCuts[a].Sweeps.Count > SelectedProducts.Count)
                    throw new Exception("Too many sweeps in this cut!");

                if (OutputCuts[a].Sweeps.Count > 1)
                {
                    for (int b = 0; b < OutputCuts[a].Sweeps.Count; b++)
                    {
                        List<string> availproducts = OutputCuts[a].Sweeps[b].GetProducts();
                        for (int c = SelectedProducts[b].Count - 1; c >= 0; c--)
                        {
                            if (availproducts.Contains(SelectedProducts[b][c]) == false)
                            {
                                SelectedProducts[b].RemoveAt(c);
                            }
                        }
                    }
                }
                else
                {
                    List<string> cutProducts = OutputCuts[a].Sweeps[0].GetProducts();
                    for (int b = 0; b < SelectedProducts.Count; b++)
                    {
                        for (int c = SelectedProducts[b].Count - 1; c >= 0; c--)
                        {
                            if (cutProducts.Contains(SelectedProducts[b][c]) == false)
                            {
                                SelectedProducts[b].RemoveAt(c);
                            }
                        }
                    }
                }
            }

            /*
             * Azimuthal decisions made, products selected.
             */

            List<List<Ray>> Extractions = new List<List<Ray>>();

            for (int a = 0; a < MaxExC; a++)
            {
                Extractions.Add(new List<Ray>());

                for (int i = 0; i < OutputCuts.Count; i++)
                {
                    GeoreferencedPPI q = OutputCuts[i].GetSweep(SelectedProducts[a][0]) as GeoreferencedPPI;

                    // Layer i uses azimuth i, so the rays of one RHI can point in different
                    // directions.
                    int closeRay = q.GetCloseRay(DesiredAzimuth[i], q.RayTolerance);

                    if (closeRay != -1)
                    {
                        //Clone the selected ray, remove products we don't need.
                        Ray newRay = q.Rays[closeRay].Clone();

                        for (int c = newRay.Moments.Count - 1; c >= 0; c--)
                        {
                            string ProductCode = q.Products[c];

                            if (SelectedProducts[a].Contains(ProductCode) == false)
                            {
                                newRay.Moments.RemoveAt(c);
                            }
                        }

                        Extractions[a].Add(newRay);
                    }
                }
            }

            /*
             * For each merged sweep, extract a radar volume.
             */

            List<Sweep> RHIs = new List<Sweep>();

            for (int i = 0; i < Extractions.Count; i++)
            {
                List<Ray> extractionRays = Extractions[i];
                // Every RHI sweep is labelled with the first location's azimuth, whatever azimuths
                // the individual rays came from.
                RHIs.Add(RHI.FromExtractedRays(ds, OutputCuts[0].Sweeps[i], SelectedProducts[i], extractionRays, (float)DesiredAzimuth[0]));
            }

            Cut RHICut = new Cut(RHIs, 0, 0, -1);

            List<Cut> RHICuts = new List<Cut>();
            List<double> FixedAngles = new List<double>();

            RHICuts.Add(RHICut);
            // The first azimuth also becomes the single fixed angle of the output volume.
            FixedAngles.Add(DesiredAzimuth[0]);

            RadarVolume RHIVolume = RadarVolume.FromCuts(RHICuts, FixedAngles);

            Dispatcher.SendEvent(new RadarVolumeLoadedEvent(ds, RHIVolume));

            return RHIVolume;
        }

        /// <summary>
        /// Wraps one sweep as a one-cut, one-layer volume. The constructor's layer index is later
        /// replaced by IndexSweeps.
        /// </summary>
        public static RadarVolume FromSweep(DataSeries ds, Sweep swp)
        {
            List<Sweep> swps = new List<Sweep>();
            swps.Add(swp);


            // With one sweep this gives exactly one angle: the tilt rounded half up to tenths.
            List<double> fixedAngles = GetFixedAngles(swps);

            if (fixedAngles.Count > 0)
            {
                //Store the cuts from the dataset to loadlayers/layergroups

                RadarVolume RV = new RadarVolume();

                RV.Sweeps = swps;

                RV.FixedAngles = fixedAngles;
                List<Cut> Cuts = new List<Cut>();

                int index = 0;
                for (int a = 0; a < swps.Count; a++)
                {
                    List<Sweep> tss = new List<Sweep>();
                    tss.Add(swps[a]);
                    // The layer is the FixedAngles entry closest to the average tilt of the cut's
                    // sweeps.
                    Cuts.Add(new Cut(tss, index++, GURU2.Utilities.Statistics.GetClosestIndex(fixedAngles,tss.Average(x => x.FixedTiltAngle)), -1));
                }

                RV.Cuts = Cuts;

                RV.CutsByAngle = new List<List<Cut>>();
                foreach (double a in fixedAngles)
                {
                    RV.CutsByAngle.Add(new List<Cut>());
                }

                // Files each cut into its angle bucket and records its position there, so the
                // level-navigation methods can step inside the bucket.
                foreach (Cut c in RV.Cuts)
                {
                    RV.CutsByAngle[c.LayerIndex].Add(c);
                    c.IndexWithinLayer = RV.CutsByAngle[c.LayerIndex].Count - 1;
                }

                // The name is the start time in yyyyMMdd_HHmmss form followed by the radar name.
                RV.Name = RV.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + swps[0].RadarInfo.Name;
                RV.IndexSweeps();
                return RV;
            }

            return null;
        }

        /// <summary>
        /// Create a new radar volume from a list of cuts and their fixed angles.
        /// </summary>
        public static RadarVolume FromCuts(List<Cut> swps, List<double> inFixedAngles)
        {
            // Works on a copy, so removing duplicates never changes the caller's list.
            List<double> fixedAngles = inFixedAngles.ToList();

            // Exact duplicate angles are removed only for sweep types other than GeoRHI and
            // AirborneVertical. For example, [0.5, 0.5, 0.9, 0.5] becomes [0.5, 0.9], and the b--
            // rechecks the slot a removal fills. The first cut must have at least one sweep.
            if (swps[0].Sweeps[0].Type != DatasetLayerType.GeoRHI && swps[0].Sweeps[0].Type != DatasetLayerType.AirborneVertical)
            {
                for (int a = 0; a < fixedAngles.Count - 1; a++)
                {
                    for (int b = a + 1; b < fixedAngles.Count; b++)
                    {
                        if (fixedAngles[a] == fixedAngles[b])
                        {
                            fixedAngles.RemoveAt(b);
                            b--;
                        }
                    }
                }
            }

            RadarVolume RV = new RadarVolume();

            RV.Sweeps = new List<Sweep>();

            RV.FixedAngles = fixedAngles;

            // Sorts cuts by their first sweep's start, so RV.Sweeps is filled in that cut order.
            swps = swps.OrderBy(x => x.Sweeps[0].GetStartTime()).ToList();

            foreach (Cut cc in swps)
            {
                foreach (Sweep ss in cc.Sweeps)
                {
                    RV.Sweeps.Add(ss);
                }
            }
            
            // The volume keeps the caller's Cut objects rather than copies. Indexing below
            // rewrites their fields.
            RV.Cuts = swps;

            // Must come before the buckets are filled, because it sets the LayerIndex they are
            // keyed by.
            RV.IndexSweeps();

            RV.CutsByAngle = new List<List<Cut>>();
            foreach (double a in fixedAngles)
            {
                RV.CutsByAngle.Add(new List<Cut>());
            }

            // Cuts is now time-ordered, so each bucket is filled oldest first. IndexWithinLayer is
            // therefore the cut's rank in time at that angle.
            foreach (Cut c in RV.Cuts)
            {
                RV.CutsByAngle[c.LayerIndex].Add(c);
                c.IndexWithinLayer = RV.CutsByAngle[c.LayerIndex].Count - 1;
            }

            RV.Name = RV.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + swps[0].Sweeps[0].RadarInfo.Name;

            return RV;
        }


        /// <summary>
        /// Like FromCuts, but angles within 0.125 degrees are merged, angles with no matching cut
        /// are dropped, and Sweeps keeps the given cut order.
        /// </summary>
        public static RadarVolume FromNEXRADCuts(List<Cut> swps, List<double> inFixedAngles)
        {
            List<double> fixedAngles = inFixedAngles.ToList();

            /*
             * merge fixed angles closer than 0.125 deg
             */
            for (int a = 0; a < fixedAngles.Count - 1; a++)
            {
                // Each later angle within 0.125 of an earlier kept one is removed. For example,
                // [0.5, 0.53, 0.9] becomes [0.5, 0.9].
                for (int b = a + 1; b < fixedAngles.Count; b++)
                {
                    if (Math.Abs(fixedAngles[a] - fixedAngles[b]) < 0.125)
                    {
                        fixedAngles.RemoveAt(b);
                        b--;
                    }
                }
            }

            // Drops any angle with no cut within 0.125 of it. This happens when the cuts passed in
            // are a filtered subset, such as those under App.Msg31_IgnoreAbove.
            List<double> rr = swps.Select(x => x.FixedAngle).ToList();
            for (int a = 0; a < fixedAngles.Count; a++)
            {
                if (Math.Abs(rr[Statistics.GetClosestIndex(rr, fixedAngles[a])] - fixedAngles[a]) > 0.125)
                {
                    fixedAngles.RemoveAt(a--);
                }
            }

            RadarVolume RV = new RadarVolume();

            RV.Sweeps = new List<Sweep>();

            RV.FixedAngles = fixedAngles;

            // Sweeps are added in the order the cuts were passed in. NEXRADIndexSweeps then keeps
            // that order.
            foreach (Cut cc in swps)
            {
                foreach (Sweep ss in cc.Sweeps)
                {
                    RV.Sweeps.Add(ss);
                }
            }
            
            RV.Cuts = swps;

            // Sorts the cuts and assigns Index and LayerIndex before the buckets are filled.
            RV.NEXRADIndexSweeps();

            RV.CutsByAngle = new List<List<Cut>>();
            foreach (double a in fixedAngles)
            {
                RV.CutsByAngle.Add(new List<Cut>());
            }

            foreach (Cut c in RV.Cuts)
            {
                RV.CutsByAngle[c.LayerIndex].Add(c);
                c.IndexWithinLayer = RV.CutsByAngle[c.LayerIndex].Count - 1;
            }

            RV.Name = "";

            // With no cuts the name stays empty, since there is no first sweep to take the radar
            // name from.
            if (swps.Count > 0)
            {
                RV.Name = RV.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + swps[0].Sweeps[0].RadarInfo.Name;
            }

            return RV;
        }

        /// <summary>
        /// Create a new volume from a streaming set of computed message 31 sweeps.
        /// If OldSweeps is provided, will use the old sweeps to update the volume rather than create a new one.
        /// </summary>
        public static RadarVolume FromLiveSweeps(DataSeries ds, DataFile df, List<Sweep> OldSweeps, List<Sweep> NewSweeps, int VCP = -1)
        {
            /*
             * Combine the old and new sweeps, split them into the layers they belong to.
             */
            double lastLayer = double.NegativeInfinity;
            // FixedAngles holds the distinct layer angles. CutAngles and SweepsByPosition hold the
            // opening angle and the sweeps of each run of consecutive sweeps at one tilt, and each
            // run becomes one Cut.
            List<double> FixedAngles = new List<double>();
            List<double> CutAngles = new List<double>();
            List<List<Sweep>> SweepsByPosition = new List<List<Sweep>>();

            List<Cut> Cuts = new List<Cut>();

            int curCutIndex = 0;

            int lastCount = OldSweeps.Count;

            Sweep SharedSweep = null;

            // AllSweeps is OldSweeps itself when nothing new arrived. Otherwise it is a new
            // concatenated list.
            List<Sweep> AllSweeps = OldSweeps;

            if (NewSweeps != null && NewSweeps.Count > 0)
            {
                // A new first sweep starting at the same time as the last old sweep is a newer
                // copy of that sweep. The old copy is removed from the caller's OldSweeps list and
                // disposed only after the new volume is built.
                if (OldSweeps.Count > 0 && OldSweeps.Last().GetStartTime() == NewSweeps.First().GetStartTime())
                {
                    SharedSweep = OldSweeps.Last();
                    OldSweeps.RemoveAt(OldSweeps.Count - 1);
                }

                AllSweeps = OldSweeps.Concat(NewSweeps).ToList();
            }

            // Returns null when there are no sweeps at all.
            if (AllSweeps.Count == 0)
                return null;

            for (int a = 1; a < AllSweeps.Count; a++)
            {
                // Gives every sweep the first sweep's frequency.
                AllSweeps[a].RadarInfo.SetFrequency(AllSweeps[0].RadarInfo.Frequency);
            }

            //At least one sweep exists. So initialize:

            for (int a = 0; a < AllSweeps.Count; a++)
            {
                double roundedfixed = AllSweeps[a].FixedTiltAngle;
                double roundedfixed2 = (int)(roundedfixed * 10 + 0.5) / 10.0;

                // Adds a layer angle only when no stored angle is within 0.125. For example, with
                // [0.5] stored, 0.52 is not added but 0.9 is.
                if (FixedAngles.Count == 0 || Math.Abs(FixedAngles[Statistics.GetClosestIndex(FixedAngles, roundedfixed)] - roundedfixed) > 0.125)
                {
                    FixedAngles.Add(roundedfixed);
                }

                // The first sweep opens the first run.
                if(CutAngles.Count == 0)
                {
                    CutAngles.Add(roundedfixed);
                    SweepsByPosition.Add(new List<Sweep>());
                }

                // A sweep within 0.125 of the run's opening angle joins that run; otherwise it
                // starts a new run.
                if(Math.Abs(roundedfixed - CutAngles.Last()) < 0.125)
                {
                    SweepsByPosition[SweepsByPosition.Count - 1].Add(AllSweeps[a]);
                }
                else
                {
                    CutAngles.Add(roundedfixed);
                    SweepsByPosition.Add(new List<Sweep>());
                    SweepsByPosition[SweepsByPosition.Count - 1].Add(AllSweeps[a]);
                }

                // A jump of more than 0.125 from the previous sweep closes the run at curCutIndex
                // as a Cut. For tilts 0.5, 0.5, 0.9: at the third sweep a new run opens and run 0
                // becomes cut 0; then, as that sweep is the last, run 1 becomes cut 1.
                if(Math.Abs(roundedfixed - lastLayer) > 0.125 && double.IsNegativeInfinity(lastLayer) == false)
                {
                    //Previous sweep is the last in the layer.
                    Cut c = new Cut(SweepsByPosition[curCutIndex], curCutIndex, Statistics.GetClosestIndex(FixedAngles,SweepsByPosition[curCutIndex].Average(x=>x.FixedTiltAngle)), VCP);
                    Cuts.Add(c);
                    curCutIndex++;

                    if(ds != null)
                    {
                        Dispatcher.SendEvent(new CutLoadedEvent(ds, c));
                    }
                }

                // The last sweep always closes the newest run. A single sweep therefore yields one
                // cut.
                if(a == AllSweeps.Count - 1)
                {
                    Cut c = new Cut(SweepsByPosition[SweepsByPosition.Count - 1], curCutIndex, Statistics.GetClosestIndex(FixedAngles, SweepsByPosition[SweepsByPosition.Count - 1].Average(x => x.FixedTiltAngle)), VCP);
                    Cuts.Add(c);
                    curCutIndex++;
                    if (ds != null)
                    {
                        Dispatcher.SendEvent(new CutLoadedEvent(ds, c));
                    }
                }

                lastLayer = roundedfixed;
            }

            // Closes the newest run if it was left without a cut, so every run ends up in Cuts.
            if(SweepsByPosition.Count != Cuts.Count)
            {
                Cut c = new Cut(SweepsByPosition[SweepsByPosition.Count - 1], curCutIndex, Statistics.GetClosestIndex(FixedAngles, SweepsByPosition[SweepsByPosition.Count - 1].Average(x => x.FixedTiltAngle)), VCP);
                Cuts.Add(c);
                curCutIndex++;

                Dispatcher.SendEvent(new CutLoadedEvent(ds, c));
            }

            // FromNEXRADCuts merges close angles and buckets the cuts. The re-index and FileInfo
            // make the volume ready to replace the earlier one.
            RadarVolume RV = FromNEXRADCuts(Cuts, FixedAngles);
            RV.NEXRADIndexSweeps();
            RV.FileInfo = df;

            if(SharedSweep != null)
            {
                // The replaced sweep is disposed only now, after the new volume no longer refers
                // to it.
                SharedSweep.Dispose();
            }

            return RV;
        }

        /// <summary>
        /// Disposes any sweeps that weren't claimed by the completion path
        /// after a failure. Builds still running are awaited so
        /// nothing leaks.
        /// </summary>
        private static void DisposeUntakenSweeps(Task<Sweep>[] builds)
        {
            // Slots still holding a task are builds the consumer never took, because taken slots
            // are set to null.
            foreach (Task<Sweep> task in builds)
            {
                if (task == null)
                    continue;

                Sweep leftover;
                try
                {
                    // GetResult blocks until a running build finishes, so its sweep can be
                    // disposed rather than left alive. It rethrows the build's own exception,
                    // which the catch treats as nothing to free.
                    leftover = task.GetAwaiter().GetResult();
                }
                catch
                {
                    continue; //faulted or cancelled; nothing live to dispose
                }

                // A build that returned null has nothing to dispose.
                leftover?.Dispose();
            }
        }

        /// <summary>
        /// Variant of the above for builds that produce several sweeps each.
        /// </summary>
        private static void DisposeUntakenSweeps(Task<List<Sweep>>[] builds)
        {
            foreach (Task<List<Sweep>> task in builds)
            {
                if (task == null)
                    continue;

                List<Sweep> leftover;
                try
                {
                    // Waits for each untaken build. Faulted or cancelled builds are skipped;
                    // otherwise every sweep in the returned list is disposed.
                    leftover = task.GetAwaiter().GetResult();
                }
                catch
                {
                    continue; //faulted or cancelled; nothing live to dispose
                }

                foreach (Sweep sw in leftover)
                    sw.Dispose();
            }
        }

        /// <summary>
        /// Create a new volume from a NEXRAD file. Optimized for handling streaming data.
        /// </summary>
        public static RadarVolume FromNEXRAD(DataSeries ds, DataFile df, ref int Remaining)
        {
            // Parses the whole file up front. The two branches below handle either Message1 or
            // Message31 radar data.
            NEXRADVolume nrv;
            using (IngestProfiler.Measure("nexrad.parse"))
                nrv = new NEXRADVolume(df, true);
            // passes is shared by the loops below. After the Message1 build loop it is either
            // Count + 1 or the number of the sweep where a live read stopped, and the final orphan
            // check uses it.
            int passes = 1;
            if (nrv.DigitalRadarDataMessages.Count > 0)
            {
                /*
                 * Group the messages by their sweep number.
                 */
                Dictionary<int, List<Message1>> Sweeps = new Dictionary<int, List<Message1>>();

                // Groups messages by SweepNumber. The loops below read Sweeps[1] through
                // Sweeps[Count], so the sweep numbers must run from 1 with no gaps.
                foreach (Message1 m1 in nrv.DigitalRadarDataMessages)
                {
                    if (Sweeps.ContainsKey(m1.SweepNumber) == false)
                        Sweeps.Add(m1.SweepNumber, new List<Message1>());

                    Sweeps[m1.SweepNumber].Add(m1);
                }

                // Remaining is a progress counter the caller reads by ref. It starts at the sweep
                // count and drops by one per sweep handled.
                Remaining = Sweeps.Count;

                List<double> FixedAngles = new List<double>();
                List<double> CutAngles = new List<double>();
                List<List<Sweep>> SweepsByPosition = new List<List<Sweep>>();

                double lastLayer = double.NegativeInfinity;

                /*
                 * Grab the unique products for each sweep
                 */

                List<List<int>> uniqueCutSweeps = new List<List<int>>();
                List<List<List<string>>> uniqueCutProducts = new List<List<List<string>>>();
                List<List<Dictionary<string, string>>> uniqueCutMap = new List<List<Dictionary<string, string>>>();

                /*
                 * Iterate across sweeps, calculate the fixed angles.
                 */

                passes = 1;
                // Consecutive sweeps whose median elevation rounds to the same tenth share one
                // group. For example, medians 0.48 and 0.52 both give 0.5, so sweeps 1 and 2 form
                // one group.
                for (; passes <= Sweeps.Count; passes++)
                {
                    double roundedFixed = (int)(Statistics.Median(Sweeps[passes].Select(x => x.ElevationAngle).ToList()) * 10 + 0.5) / 10.0;

                    if (roundedFixed != lastLayer)
                    {
                        uniqueCutSweeps.Add(new List<int>());
                        uniqueCutProducts.Add(new List<List<string>>());
                        uniqueCutMap.Add(new List<Dictionary<string, string>>());
                    }

                    uniqueCutSweeps.Last().Add(passes);
                    uniqueCutProducts.Last().Add(new List<string>());
                    uniqueCutMap.Last().Add(new Dictionary<string, string>());

                    List<string> availproducts = new List<string>();

                    // A product counts as present when its data pointer in the first message is
                    // non-zero.
                    if (Sweeps[passes][0].ReflectivityPointer > 0)
                    {
                        availproducts.Add("REF");
                    }
                    if (Sweeps[passes][0].VelocityPointer > 0)
                    {
                        availproducts.Add("VEL");
                    }
                    if (Sweeps[passes][0].SpectrumWidthPointer > 0)
                    {
                        availproducts.Add("SW");
                    }

                    foreach (string s in availproducts)
                    {
                        uniqueCutProducts.Last().Last().Add(s);
                    }

                    lastLayer = roundedFixed;
                }

                Dictionary<int, Dictionary<string, string>> toAssign = new Dictionary<int, Dictionary<string, string>>();

                // The coverage pattern comes from the first message of sweep 1 and is stamped on
                // every cut and volume built below.
                int volumeCoveragePattern = Sweeps[1][0].VolumeCoveragePattern;

                for (int i = 0; i < uniqueCutSweeps.Count; i++)
                {
                    int cutLength = uniqueCutSweeps[i].Count;

                    if (volumeCoveragePattern == 121) //If split cut
                    {
                        for (int j = 0; j < uniqueCutSweeps[i].Count; j++)
                        {
                            toAssign.Add(uniqueCutSweeps[i][j], new Dictionary<string, string>());

                            // The PRF number comes from NEXRADVolume.GetPRFNumber on the Nyquist
                            // velocity. A Nyquist of zero forces 0, which gives the "_S" suffix; a
                            // PRF of 5 turns REF into REF_5.
                            float nyquist = Sweeps[j + 1][0].NyquistVelocity;

                            int prfNumber = NEXRADVolume.GetPRFNumber(nyquist);

                            if (Sweeps[j + 1][0].NyquistVelocity == 0)
                            {
                                prfNumber = 0;
                            }

                            foreach (string product in uniqueCutProducts[i][j])
                            {
                                if (prfNumber > 0)
                                {
                                    toAssign[uniqueCutSweeps[i][j]].Add(product, product + "_" + prfNumber.ToString());
                                }
                                else
                                {
                                    toAssign[uniqueCutSweeps[i][j]].Add(product, product + "_S");
                                }
                            }
                        }
                    }
                    else
                    {
                        // Outside split cuts a group may hold one or two sweeps. Three or more
                        // throws.
                        if (uniqueCutSweeps[i].Count > 2)
                        {
                            throw new Exception("Unsupported sweep count in cut.");
                        }

                        // The first sweep's products keep their names. In a two-sweep group, a
                        // product also in the first sweep gets "_D": first [REF] and second [REF,
                        // VEL] map to REF_D and VEL.
                        toAssign.Add(uniqueCutSweeps[i][0], new Dictionary<string, string>());

                        foreach (string product in uniqueCutProducts[i][0])
                        {
                            toAssign[uniqueCutSweeps[i][0]].Add(product, product);
                        }

                        if (uniqueCutSweeps[i].Count == 2)
                        {
                            toAssign.Add(uniqueCutSweeps[i][1], new Dictionary<string, string>());

                            foreach (string product in uniqueCutProducts[i][1])
                            {
                                /*
                                 * If product for dual pol in line with another, tag with _D.
                                 */
                                if (uniqueCutProducts[i][0].Contains(product))
                                {
                                    toAssign[uniqueCutSweeps[i][1]].Add(product, product + "_D");
                                }
                                else
                                {
                                    toAssign[uniqueCutSweeps[i][1]].Add(product, product);
                                }
                            }
                        }
                    }
                }

                lastLayer = double.NegativeInfinity; ;

                // 3e9 is passed to each Radar constructor unless RDA adaptation messages exist, in
                // which case nrv.GetFrequency() is used.
                double lowestFixed = 3e9;

                if(nrv.RDAAdaptationMessages.Count > 0)
                {
                    lowestFixed = nrv.GetFrequency();
                }

                List<Cut> Cuts = new List<Cut>();

                int curCutIndex = 0;

                double lastfixedangle = double.NegativeInfinity;

                for (passes = 1; passes <= Sweeps.Count; passes++)
                {
                    // A sweep lacking its start or end message is incomplete. Live series stop
                    // here and count it off Remaining; other series build it anyway.
                    if (Sweeps[passes].First().isSweepStart() == false || Sweeps[passes].Last().isSweepEnd() == false)
                    {
                        if (ds.Type == DataSeriesType.Live)
                        {
                            Remaining = Remaining - 1;
                            break;
                        }
                    }

                    // The unrounded median elevation serves as the sweep's fixed angle from here
                    // on.
                    double roundedFixed = Statistics.Median(Sweeps[passes].Select(x => x.ElevationAngle).ToList());
                    double roundedFixed2 = (int)(roundedFixed * 10 + 0.5) / 10.0;

                    //NEXRAD sites do not have an ID baked into the file.
                    string FirstFour = df.FileName.Substring(0, 4);

                    Radar newRadarInfo;

                    // Site metadata is looked up by the first four characters of the file name.
                    // Position and heights come from the index, while beam width and frequency are
                    // fixed values either way.
                    if (Metadata.RadarIndex.RadarEntries.ContainsKey(FirstFour))
                    {
                        Radar r = Metadata.RadarIndex.getRadar(FirstFour);
                        newRadarInfo = new Radar(lowestFixed);
                        newRadarInfo.AltitudeMSL = r.AltitudeMSL;
                        newRadarInfo.AntennaHeightAGL = r.AntennaHeightAGL;
                        newRadarInfo.AntennaHeading = 0;
                        newRadarInfo.AntennaSpeed = 0;
                        newRadarInfo.BeamWidth = 0.92; //3 dB beam width
                        newRadarInfo.Frequency = 2.85e9;
                        newRadarInfo.Latitude = r.Latitude;
                        newRadarInfo.Longitude = r.Longitude;
                        newRadarInfo.Name = r.Name;
                    }
                    else
                    {
                        // When the site is not in the index, fixed fallback position, height and
                        // name values are used.
                        newRadarInfo = new Radar(lowestFixed);
                        //Use VELRENIA if not found.
                        newRadarInfo.AltitudeMSL = 1655;
                        newRadarInfo.AntennaHeightAGL = 15;
                        newRadarInfo.AntennaHeading = 0;
                        newRadarInfo.AntennaSpeed = 0;
                        newRadarInfo.BeamWidth = 0.92; //3 dB beam width
                        newRadarInfo.Frequency = 2.85e9;
                        newRadarInfo.Latitude = 40.036945;
                        newRadarInfo.Longitude = -105.228239;
                        newRadarInfo.Name = "VELRENIA";
                    }

                    List<Sweep> s;
                    using (IngestProfiler.Measure("nexrad.sweep"))
                        s = GeoreferencedPPI.FromNEXRAD(ds, newRadarInfo, Sweeps[passes], roundedFixed);

                    foreach (Sweep swp in s)
                    {
                        Message1 m1 = Sweeps[passes][0];

                        // Sweep and cut numbers are both set to the pass, which is the file's
                        // 1-based sweep number.
                        swp.SwpNum = passes;
                        swp.CutNum = passes;
                        swp.VolNum = nrv.VolumeNumber;
                    }

                    // Same layer-angle and run grouping as FromLiveSweeps: a new angle needs more
                    // than 0.125 from every stored one, and a run continues while sweeps stay
                    // within 0.125 of its opening angle.
                    if (FixedAngles.Count == 0 || Math.Abs(FixedAngles[Statistics.GetClosestIndex(FixedAngles, roundedFixed)] - roundedFixed) > 0.125)
                    {
                        FixedAngles.Add(roundedFixed);
                    }

                    if (CutAngles.Count == 0)
                    {
                        CutAngles.Add(roundedFixed);
                        SweepsByPosition.Add(new List<Sweep>());
                    }

                    if (Math.Abs(roundedFixed - CutAngles.Last()) < 0.125)
                    {
                        SweepsByPosition[SweepsByPosition.Count - 1] = SweepsByPosition[SweepsByPosition.Count - 1].Concat(s).ToList();
                    }
                    else
                    {
                        CutAngles.Add(roundedFixed);
                        SweepsByPosition.Add(s);
                    }

                    // A tilt jump closes the previous run as a cut. A partial volume is then
                    // rebuilt and handed to ds.AddOrUpdateDataset, so viewers see the volume grow
                    // one cut at a time.
                    if (Math.Abs(roundedFixed - lastfixedangle) > 0.125 && double.IsNegativeInfinity(lastfixedangle) == false)
                    {
                        //Previous sweep is the last in the layer.
                        Cut c = new Cut(SweepsByPosition[curCutIndex], curCutIndex, Statistics.GetClosestIndex(FixedAngles, SweepsByPosition[curCutIndex].Average(x => x.FixedTiltAngle)), volumeCoveragePattern);
                        Cuts.Add(c);
                        curCutIndex++;

                        RadarVolume rv;
                        // When App.Msg31_IgnoreAbove is finite, cuts above it have their sweeps
                        // disposed and are left out of the published volume; only cuts at or below
                        // it are kept.
                        if (!float.IsPositiveInfinity(App.Msg31_IgnoreAbove))
                        {
                            List<Cut> ff = Cuts.Where(x => x.FixedAngle <= App.Msg31_IgnoreAbove).ToList();
                            foreach (Cut ccc in Cuts.Where(x => x.FixedAngle > App.Msg31_IgnoreAbove).ToList())
                            {
                                for (int a = 0; a < ccc.Sweeps.Count; a++)
                                {
                                    ccc.Sweeps[a].Dispose();
                                }
                            }
                            rv = FromNEXRADCuts(ff, ff.Select(x => x.FixedAngle).ToList());
                        }
                        else
                        {
                            rv = FromNEXRADCuts(Cuts, FixedAngles);
                        }
                        rv.VCP = volumeCoveragePattern;
                        rv.NEXRADIndexSweeps();
                        rv.FileInfo = df;
                        ds.AddOrUpdateDataset(rv);

                        Dispatcher.SendEvent(new CutLoadedEvent(ds, c));
                    }

                    // The final pass closes the newest run and publishes the volume again.
                    if (passes == Sweeps.Count)
                    {
                        Cut c = new Cut(SweepsByPosition[SweepsByPosition.Count - 1], curCutIndex, Statistics.GetClosestIndex(FixedAngles, SweepsByPosition[SweepsByPosition.Count - 1].Average(x => x.FixedTiltAngle)), volumeCoveragePattern);
                        Cuts.Add(c);
                        curCutIndex++;

                        RadarVolume rv;
                        if (!float.IsPositiveInfinity(App.Msg31_IgnoreAbove))
                        {
                            List<Cut> ff = Cuts.Where(x => x.FixedAngle <= App.Msg31_IgnoreAbove).ToList();
                            foreach (Cut ccc in Cuts.Where(x => x.FixedAngle > App.Msg31_IgnoreAbove).ToList())
                            {
                                for (int a = 0; a < ccc.Sweeps.Count; a++)
                                {
                                    ccc.Sweeps[a].Dispose();
                                }
                            }
                            rv = FromNEXRADCuts(ff, ff.Select(x => x.FixedAngle).ToList());
                        }
                        else
                        {
                            rv = FromNEXRADCuts(Cuts, FixedAngles);
                        }
                        rv.VCP = volumeCoveragePattern;
                        rv.NEXRADIndexSweeps();
                        rv.FileInfo = df;
                        ds.AddOrUpdateDataset(rv);

                        Dispatcher.SendEvent(new CutLoadedEvent(ds, c));

                    }

                    lastfixedangle = roundedFixed;

                    Remaining = Remaining - 1;
                }

                // A run still without a cut, for example after a live read stopped early, is
                // closed and published here.
                if (SweepsByPosition.Count != Cuts.Count)
                {
                    Cut c = new Cut(SweepsByPosition[SweepsByPosition.Count - 1], curCutIndex, Statistics.GetClosestIndex(FixedAngles, SweepsByPosition[SweepsByPosition.Count - 1].Average(x => x.FixedTiltAngle)), volumeCoveragePattern);
                    Cuts.Add(c);
                    curCutIndex++;

                    RadarVolume rv;
                    if (!float.IsPositiveInfinity(App.Msg31_IgnoreAbove))
                    {
                        List<Cut> ff = Cuts.Where(x => x.FixedAngle <= App.Msg31_IgnoreAbove).ToList();
                        foreach (Cut ccc in Cuts.Where(x => x.FixedAngle > App.Msg31_IgnoreAbove).ToList())
                        {
                            for (int a = 0; a < ccc.Sweeps.Count; a++)
                            {
                                ccc.Sweeps[a].Dispose();
                            }
                        }
                        rv = FromNEXRADCuts(ff, ff.Select(x => x.FixedAngle).ToList());
                    }
                    else
                    {
                        rv = FromNEXRADCuts(Cuts, FixedAngles);
                    }
                    rv.VCP = volumeCoveragePattern;
                    rv.NEXRADIndexSweeps();
                    rv.FileInfo = df;
                    ds.AddOrUpdateDataset(rv);

                    Dispatcher.SendEvent(new CutLoadedEvent(ds, c));
                }

                // Builds and publishes the final volume, filtered the same way as the partial
                // ones.
                if (!float.IsPositiveInfinity(App.Msg31_IgnoreAbove))
                {
                    List<Cut> ff = Cuts.Where(x => x.FixedAngle <= App.Msg31_IgnoreAbove).ToList();
                    foreach (Cut ccc in Cuts.Where(x => x.FixedAngle > App.Msg31_IgnoreAbove).ToList())
                    {
                        for (int a = 0; a < ccc.Sweeps.Count; a++)
                        {
                            ccc.Sweeps[a].Dispose();
                        }
                    }
                    RadarVolume rv = FromNEXRADCuts(ff, ff.Select(x => x.FixedAngle).ToList());
                    rv.VCP = volumeCoveragePattern;
                    rv.NEXRADIndexSweeps();
                    rv.FileInfo = df;

                    ds.AddOrUpdateDataset(rv);
                    // Math.Min keeps the index in range. A finished loop leaves passes at Count +
                    // 1, so the last sweep is checked; a live stop at pass 7 checks sweep 7.
                    // Messages of a sweep lacking its end are kept as orphans.
                    if(Sweeps[Math.Min(passes, Sweeps.Count)].Last().isSweepEnd() == false)
                    {
                        rv.StoreOrphanRays(Sweeps[Math.Min(passes, Sweeps.Count)]);
                    }
                    Dispatcher.SendEvent(new RadarVolumeLoadedEvent(ds, rv));
                    return rv;
                }
                else
                {
                    RadarVolume rv = FromNEXRADCuts(Cuts, FixedAngles);
                    rv.VCP = volumeCoveragePattern;
                    rv.NEXRADIndexSweeps();
                    rv.FileInfo = df;

                    ds.AddOrUpdateDataset(rv);
                    if (Sweeps[Math.Min(passes, Sweeps.Count)].Last().isSweepEnd() == false)
                    {
                        rv.StoreOrphanRays(Sweeps[Math.Min(passes, Sweeps.Count)]);
                    }
                    Dispatcher.SendEvent(new RadarVolumeLoadedEvent(ds, rv));
                    return rv;
                }
            }
            else if (nrv.RadarDataGenericMessages.Count > 0) //If operational scan
            {
                //Sort the products by what cuts they belong to
                List<List<Message31>> Sweeps = new List<List<Message31>>();

                //Iterate across message31s in file
                List<float> uniqueFixedAngles = new List<float>();
                float lastFixedAngle = 0;

                // Starts a new message list at each sweep-start message.
                foreach (Message31 m31 in nrv.RadarDataGenericMessages)
                {
                    if (m31.isSweepStart())
                    {
                        Sweeps.Add(new List<Message31>());
                    }

                    Sweeps.Last().Add(m31);

                    //Add fixed angles to list of unique angles
                    if (Math.Abs(m31.Elevation - lastFixedAngle) > 0.1)
                    {
                        uniqueFixedAngles.Add(m31.Elevation);
                    }

                    lastFixedAngle = m31.Elevation;
                }

                //Build the cuts.

                passes = 0;

                //Some sites are going to try to service the 0.2 RHI fine tilts but don't let those confuse the rest.
                if (uniqueFixedAngles.Count > Sweeps.Count && nrv.StationID.Contains("PAR"))
                {
                    // For station IDs containing "PAR" that show more elevation changes than
                    // sweeps, the messages are regrouped by elevation steps of more than 0.0625,
                    // and each message's SweepNumber is overwritten.
                    Sweeps.Clear();
                    lastFixedAngle = 0;

                    foreach (Message31 m31 in nrv.RadarDataGenericMessages)
                    {
                        if (Math.Abs(m31.Elevation - lastFixedAngle) > 0.0625)
                        {
                            passes++;
                        }

                        m31.SweepNumber = (byte)passes;
                        lastFixedAngle = m31.Elevation;
                    }

                    //Split the messages into sweeps by their new sweep numbers.
                    int cut = 0;
                    // Opens a new list whenever the renumbered sweep number changes from the
                    // previous message's.
                    foreach (Message31 gg in nrv.RadarDataGenericMessages)
                    {
                        if (gg.SweepNumber != cut)
                        {
                            Sweeps.Add(new List<Message31>());
                        }

                        Sweeps.Last().Add(gg);
                        cut = gg.SweepNumber;
                    }

                    /*
                     * Remove any sweeps that have atypically low ray counts.
                     */
                    int maxc = Sweeps.Select(x => x.Count).Max();
                    // Drops sweeps with fewer than half the largest message count. With integer
                    // division, a largest count of 361 gives a cutoff of 180.
                    for (int a = Sweeps.Count - 1; a >= 0; a--)
                    {
                        if (Sweeps[a].Count < (maxc / 2))
                        {
                            Sweeps.RemoveAt(a);
                        }
                    }

                    /*
                     * Re-Index the sweeps.
                     */
                    int sindex = 1;
                    // Renumbers the remaining sweeps 1..n in order, so numbers stay consecutive
                    // after the drops.
                    List<List<Message31>> nsweeps = new List<List<Message31>>();
                    foreach (List<Message31> lm31 in Sweeps)
                    {
                        foreach (Message31 m31 in lm31)
                        {
                            m31.SweepNumber = (byte)sindex;
                        }
                        nsweeps.Add(lm31);
                        sindex++;
                    }

                    Sweeps.Clear();
                    Sweeps = nsweeps;
                }

                Remaining = Sweeps.Count;

                //Sweeps to layer
                List<double> FixedAngles = new List<double>();
                List<double> CutAngles = new List<double>();
                List<List<Sweep>> SweepsByPosition = new List<List<Sweep>>();

                /*
                 * Elevation and PRF number of each sweep. The VCP message is used when it lists one entry per sweep.
                 */
                List<double> SweepElevations = new List<double>();
                List<int> SweepPRFNumbers = new List<int>();

                // Elevation and PRF number per sweep. The VCP message's list is used only when it
                // has exactly one entry per sweep; otherwise median elevations and PRF 0 are used.
                if (nrv.VolumeCoveragePatternMessages.Count == 0)
                {
                    foreach (List<Message31> sweep in Sweeps)
                    {
                        SweepElevations.Add(Statistics.Median(sweep.Select(x => x.Elevation)));
                        SweepPRFNumbers.Add(0);
                    }
                }
                else
                {
                    foreach (ElevationInfo ei in nrv.VolumeCoveragePatternMessages[0].Elevations)
                    {
                        SweepElevations.Add(ei.ElevationAngle);
                        SweepPRFNumbers.Add((int)ei.DopplerPRFNumberS1);
                    }

                    if (Sweeps.Count != SweepElevations.Count)
                    {
                        SweepElevations.Clear();
                        SweepPRFNumbers.Clear();

                        foreach (List<Message31> sweep in Sweeps)
                        {
                            SweepElevations.Add(Statistics.Median(sweep.Select(x => x.Elevation)));
                            SweepPRFNumbers.Add(0);
                        }
                    }
                }

                /*
                 * Check whether every sweep carries the same products as the first one.
                 */
                bool matchPassProducts = true;
                // True when every sweep's first message has the same moment names in the same
                // order as the first sweep's. A single-sweep file stays true.
                for (passes = 1; passes < Sweeps.Count; passes++)
                {
                    if (Sweeps[passes][0].Moments.Keys.SequenceEqual(Sweeps[0][0].Moments.Keys) == false)
                    {
                        matchPassProducts = false;
                        break;
                    }
                }

                double lastLayer = double.NegativeInfinity;

                /*
                 * Grab the unique products for each sweep
                 */
                List<List<int>> uniqueCutSweeps = new List<List<int>>();
                List<List<List<string>>> uniqueCutProducts = new List<List<List<string>>>();
                List<List<Dictionary<string, string>>> uniqueCutMap = new List<List<Dictionary<string, string>>>();

                for (passes = 0; passes < Sweeps.Count; passes++)
                {
                    double roundedFixed = (int)(SweepElevations[passes] * 10 + 0.5) / 10.0;

                    //With matching products, every sweep starts its own cut.
                    if (matchPassProducts || roundedFixed != lastLayer)
                    {
                        uniqueCutSweeps.Add(new List<int>());
                        uniqueCutProducts.Add(new List<List<string>>());
                        uniqueCutMap.Add(new List<Dictionary<string, string>>());
                    }

                    uniqueCutSweeps.Last().Add(passes);
                    uniqueCutProducts.Last().Add(new List<string>());
                    uniqueCutMap.Last().Add(new Dictionary<string, string>());

                    foreach (string product in Sweeps[passes][0].Moments.Keys)
                    {
                        // Product names are trimmed before use.
                        uniqueCutProducts.Last().Last().Add(product.Trim());
                    }

                    lastLayer = roundedFixed;
                }

                Dictionary<int, Dictionary<string, string>> toAssign = new Dictionary<int, Dictionary<string, string>>();

                int volumeCoveragePattern = Sweeps[0][0].VolumeCoveragePattern;

                for (int i = 0; i < uniqueCutSweeps.Count; i++)
                {
                    // In these split-cut patterns, REF, VEL and SW get the sweep's PRF suffix when
                    // its PRF number is above 0, and other products keep their names. With PRF 3,
                    // VEL becomes VEL_3 and ZDR stays ZDR.
                    if (volumeCoveragePattern == 121 || volumeCoveragePattern == 112 || volumeCoveragePattern == 212) //If split cut
                    {
                        for (int j = 0; j < uniqueCutSweeps[i].Count; j++)
                        {
                            toAssign.Add(uniqueCutSweeps[i][j], new Dictionary<string, string>());

                            int prfNumber = SweepPRFNumbers[uniqueCutSweeps[i][j]];

                            foreach (string product in uniqueCutProducts[i][j])
                            {
                                if (product != "REF" && product != "VEL" && product != "SW")
                                {
                                    toAssign[uniqueCutSweeps[i][j]].Add(product, product == null ? "" : product);
                                }
                                else if (prfNumber > 0)
                                {
                                    toAssign[uniqueCutSweeps[i][j]].Add(product, product + "_" + prfNumber.ToString());
                                }
                                else
                                {
                                    toAssign[uniqueCutSweeps[i][j]].Add(product, product == null ? "" : product);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Other patterns use the Message1 rule: at most two sweeps per group, and
                        // a repeated product in the second sweep gets "_D".
                        if (uniqueCutSweeps[i].Count > 2)
                        {
                            throw new Exception("Unsupported sweep count in cut.");
                        }

                        toAssign.Add(uniqueCutSweeps[i][0], new Dictionary<string, string>());

                        foreach (string product in uniqueCutProducts[i][0])
                        {
                            toAssign[uniqueCutSweeps[i][0]].Add(product, product);
                        }

                        if (uniqueCutSweeps[i].Count == 2)
                        {
                            toAssign.Add(uniqueCutSweeps[i][1], new Dictionary<string, string>());

                            foreach (string product in uniqueCutProducts[i][1])
                            {
                                /*
                                 * If product for dual pol in line with another, tag with _D.
                                 */
                                if (uniqueCutProducts[i][0].Contains(product))
                                {
                                    toAssign[uniqueCutSweeps[i][1]].Add(product, product + "_D");
                                }
                                else
                                {
                                    toAssign[uniqueCutSweeps[i][1]].Add(product, product);
                                }
                            }
                        }
                    }
                }

                lastLayer = double.NegativeInfinity;

                List<Cut> Cuts = new List<Cut>();

                int curCutIndex = 0;

                double lastfixedangle = double.NegativeInfinity;

                /*
                 * Only complete sweeps are built. In live mode the first incomplete sweep ends the volume.
                 */
                int firstBadMessage = 0;
                // Counts the leading sweeps that can be built. Each must begin with a sweep-start
                // message, and in live mode must also end with a sweep-end message. For example,
                // if live sweep 4 (index 3) lacks its end, the count is 3.
                for (; firstBadMessage < Sweeps.Count && Sweeps[firstBadMessage].First().isSweepStart() && (Sweeps[firstBadMessage].Last().isSweepEnd() || ds.Type != DataSeriesType.Live); firstBadMessage++)
                {
                }

                double[] SweepFixedAngles = new double[firstBadMessage];
                for (int i = 0; i < firstBadMessage; i++)
                {
                    // Each sweep's fixed angle is the AngleMath average of its elevations.
                    SweepFixedAngles[i] = AngleMath.AverageAngles(Sweeps[i].Select(x => x.Elevation));
                }

                double lowestFixed = double.NegativeInfinity;
                // Frequency stays negative infinity unless at least one sweep is buildable and RDA
                // adaptation messages exist.
                if (firstBadMessage > 0 && nrv.RDAAdaptationMessages.Count > 0)
                {
                    lowestFixed = nrv.GetFrequency();
                }

                /* Fan the per-sweep builds out across the ingest pool. */
                Task<List<Sweep>>[] builds = null;
                // Builds run in parallel only when more than one worker is allowed and more than
                // one sweep is buildable. The ConcurrentScheduler of the pair runs at most
                // MaxWorkers tasks at a time.
                if (IngestOptions.MaxWorkers > 1 && firstBadMessage > 1) {
                    TaskScheduler pool = new ConcurrentExclusiveSchedulerPair(TaskScheduler.Default, IngestOptions.MaxWorkers).ConcurrentScheduler;
                    builds = new Task<List<Sweep>>[firstBadMessage];
                    for (int i = 0; i < firstBadMessage; i++)
                    {
                        // idx is a per-iteration copy, so each task reads its own sweep rather
                        // than the loop variable.
                        int idx = i + 0;
                        builds[idx] = Task.Factory.StartNew<List<Sweep>>(() => {
                            using (IngestProfiler.Measure("nexrad.sweep"))
                                return GeoreferencedPPI.FromNEXRAD(ds, Sweeps[idx], SweepFixedAngles[idx], double.PositiveInfinity, false);
                        }, CancellationToken.None, TaskCreationOptions.None, pool);
                    }
                }

                try
                {
                    // Sweeps are taken in order, so cuts are built in scan order even when the
                    // builds finish out of order.
                    for (passes = 0; passes < Sweeps.Count; passes++)
                    {
                        // Stops at the first unbuildable sweep and counts it off Remaining.
                        if (passes >= firstBadMessage)
                        {
                            Remaining = Remaining - 1;
                            break;
                        }

                        double roundedFixed = SweepFixedAngles[passes];

                        List<Sweep> s;
                        if (builds != null) {
                            // Waits for this sweep's build. Clearing the slot marks it as taken,
                            // so the catch below does not dispose a sweep that is now in use.
                            s = builds[passes].GetAwaiter().GetResult();
                            builds[passes] = null;
                            // The pooled path raises SweepLoadedEvent for the first sweep here.
                            // The sequential call passes true where the pooled call passes false.
                            Dispatcher.SendEvent(new SweepLoadedEvent(ds, s[0]));
                        } else {
                            using (IngestProfiler.Measure("nexrad.sweep"))
                                s = GeoreferencedPPI.FromNEXRAD(ds, Sweeps[passes], roundedFixed, double.PositiveInfinity, true);
                        }

                        foreach (Sweep ss in s)
                        {
                            ss.RadarInfo.SetFrequency(lowestFixed);
                        }

                        foreach (Sweep ss in s)
                        {
                            Message31 m31f = Sweeps[passes][0];

                            // SwpNum is the 1-based message sweep number minus one. CutNum is
                            // curCutIndex - 1, so it is -1 while the first cut is still open.
                            ss.SwpNum = m31f.SweepNumber - 1;
                            ss.CutNum = curCutIndex - 1;
                            ss.VolNum = nrv.VolumeNumber;
                        }

                        //Build the fixed angles and unique angles
                        if (FixedAngles.Count == 0 || Math.Abs(FixedAngles[Statistics.GetClosestIndex(FixedAngles, roundedFixed)] - roundedFixed) > 0.125)
                        {
                            FixedAngles.Add(roundedFixed);
                        }

                        // Opens a new run when there is none yet, or when the previous run has
                        // just been closed as a cut.
                        if (CutAngles.Count == 0 || curCutIndex == SweepsByPosition.Count)
                        {
                            CutAngles.Add(roundedFixed);
                            SweepsByPosition.Add(new List<Sweep>());
                        }

                        bool isDualPol = false;
                        List<string> sweepProducts = new List<string>();
                        foreach (Sweep ss in s)
                        {
                            sweepProducts = sweepProducts.Concat(ss.Products).ToList();
                        }

                        // A sweep counts as dual-pol when its sweeps together offer both VEL and
                        // RHO.
                        isDualPol = sweepProducts.Contains("VEL") && sweepProducts.Contains("RHO");

                        // Appends to the open run if it is empty. It also appends when the sweep
                        // is not dual-pol, lies within 0.125 of the run's angle and has different
                        // moment names from the previous sweep; when it is dual-pol and the first
                        // run is still empty; or when all passes match, the current run is empty
                        // and there is more than one sweep. Otherwise the sweep starts a new run.
                        // At pass 0 the first test is true, so the check that reads Sweeps[passes
                        // - 1] is never evaluated.
                        if (SweepsByPosition.Last().Count == 0 || (isDualPol == false && Math.Abs(roundedFixed - CutAngles.Last()) < 0.125 && Sweeps[passes][0].Moments.Keys.SequenceEqual(Sweeps[passes - 1][0].Moments.Keys) == false || (isDualPol && CutAngles.Count == 1 && SweepsByPosition.Last().Count == 0 || matchPassProducts && SweepsByPosition[curCutIndex].Count == 0 && Sweeps.Count > 1)))
                        {
                            SweepsByPosition[SweepsByPosition.Count - 1] = SweepsByPosition[SweepsByPosition.Count - 1].Concat(s).ToList();
                        }
                        else
                        {
                            CutAngles.Add(roundedFixed);
                            SweepsByPosition.Add(s);
                        }

                        // Closes the current run on a tilt jump of more than 0.125, or always when
                        // all passes carry the same products, so that each sweep becomes its own
                        // cut. A filtered partial volume is then published.
                        if (Math.Abs(roundedFixed - lastfixedangle) > 0.125 && double.IsNegativeInfinity(lastfixedangle) == false || matchPassProducts)
                        {
                            //Previous sweep is the last in the layer.
                            Cut c = new Cut(SweepsByPosition[curCutIndex], curCutIndex, Statistics.GetClosestIndex(FixedAngles, AngleMath.AverageAngles(SweepsByPosition[curCutIndex].Select(x => x.FixedTiltAngle))), volumeCoveragePattern);
                            Cuts.Add(c);
                            curCutIndex++;

                            RadarVolume rv;
                            if (!float.IsPositiveInfinity(App.Msg31_IgnoreAbove))
                            {
                                List<Cut> ff = Cuts.Where(x => x.FixedAngle <= App.Msg31_IgnoreAbove).ToList();
                                foreach (Cut ccc in Cuts.Where(x => x.FixedAngle > App.Msg31_IgnoreAbove).ToList())
                                {
                                    for (int a = 0; a < ccc.Sweeps.Count; a++)
                                    {
                                        ccc.Sweeps[a].Dispose();
                                    }
                                }
                                rv = FromNEXRADCuts(ff, ff.Select(x => x.FixedAngle).ToList());
                            }
                            else
                            {
                                rv = FromNEXRADCuts(Cuts, FixedAngles);
                            }
                            rv.VCP = volumeCoveragePattern;
                            rv.NEXRADIndexSweeps();
                            rv.FileInfo = df;
                            ds.AddOrUpdateDataset(rv);

                            Dispatcher.SendEvent(new CutLoadedEvent(ds, c));
                        }

                        lastfixedangle = roundedFixed;

                        Remaining = Remaining - 1;
                    }
                } catch {
                    // On any failure, builds that were started but not taken are awaited and their
                    // sweeps disposed before the exception is rethrown.
                    if (builds != null) DisposeUntakenSweeps(builds); //usual pattern assumes this is not desired.
                    throw;
                }

                // Closes a final run left without a cut and publishes it.
                if (SweepsByPosition.Count != Cuts.Count)
                {
                    Cut c = new Cut(SweepsByPosition[SweepsByPosition.Count - 1], curCutIndex, Statistics.GetClosestIndex(FixedAngles, AngleMath.AverageAngles(SweepsByPosition[SweepsByPosition.Count - 1].Select(x => x.FixedTiltAngle))), volumeCoveragePattern);
                    Cuts.Add(c);
                    curCutIndex++;

                    RadarVolume rv;
                    if (!float.IsPositiveInfinity(App.Msg31_IgnoreAbove))
                    {
                        List<Cut> ff = Cuts.Where(x => x.FixedAngle <= App.Msg31_IgnoreAbove).ToList();
                        foreach (Cut ccc in Cuts.Where(x => x.FixedAngle > App.Msg31_IgnoreAbove).ToList())
                        {
                            for (int a = 0; a < ccc.Sweeps.Count; a++)
                            {
                                ccc.Sweeps[a].Dispose();
                            }
                        }
                        rv = FromNEXRADCuts(ff, ff.Select(x => x.FixedAngle).ToList());
                    }
                    else
                    {
                        rv = FromNEXRADCuts(Cuts, FixedAngles);
                    }
                    rv.VCP = volumeCoveragePattern;
                    rv.NEXRADIndexSweeps();
                    rv.FileInfo = df;
                    ds.AddOrUpdateDataset(rv);

                    Dispatcher.SendEvent(new CutLoadedEvent(ds, c));
                }

                // Builds, publishes and returns the final volume, with cuts above
                // App.Msg31_IgnoreAbove removed when that setting is finite.
                if (!float.IsPositiveInfinity(App.Msg31_IgnoreAbove))
                {
                    List<Cut> ff = Cuts.Where(x => x.FixedAngle <= App.Msg31_IgnoreAbove).ToList();
                    foreach (Cut ccc in Cuts.Where(x => x.FixedAngle > App.Msg31_IgnoreAbove).ToList())
                    {
                        for (int a = 0; a < ccc.Sweeps.Count; a++)
                        {
                            ccc.Sweeps[a].Dispose();
                        }
                    }
                    RadarVolume rv = FromNEXRADCuts(ff, ff.Select(x => x.FixedAngle).ToList());
                    rv.VCP = volumeCoveragePattern;
                    rv.NEXRADIndexSweeps();
                    rv.FileInfo = df;
                    ds.AddOrUpdateDataset(rv);
                    Dispatcher.SendEvent(new RadarVolumeLoadedEvent(ds, rv));
                    return rv;
                }
                else
                {
                    RadarVolume rv = FromNEXRADCuts(Cuts, FixedAngles);
                    rv.VCP = volumeCoveragePattern;
                    rv.NEXRADIndexSweeps();
                    rv.FileInfo = df;
                    ds.AddOrUpdateDataset(rv);
                    Dispatcher.SendEvent(new RadarVolumeLoadedEvent(ds, rv));
                    return rv;
                }
            }

            // A file with neither Message1 nor Message31 data gives no volume.
            return null;
        }

        /// <summary>Create a List of RadarVolumes from a CFRadial file.</summary>
        /// <param name="ds">DataSeries to register the RadarVolume in.</param>
        /// <param name="df">DataFile that was opened.</param>
        /// <param name="CurrentOperation">Progress bar keeper.</param>
        /// <returns>The List of generated RadarVolumes.</returns>
        public static List<RadarVolume> FromCFRadial(DataSeries ds, DataFile df, ref int CurrentOperation)
        {
            CFRadialVolume cfrad;
            using (IngestProfiler.Measure("cfrad.read"))
                cfrad = new CFRadialVolume(df);

            // Without sweep start indices the whole file is read as one sweep.
            int sweepCount = 1; /* Default value if SweepStartIndices wasn't listed */

            if (cfrad.SweepStartIndices != null)
            {
                sweepCount = cfrad.SweepStartIndices.Length;
            }

            // Radar names starting with "SR" get a beam size of 2 and a fixed platform type,
            // whatever the file states.
            if (cfrad.RadarName.StartsWith("SR"))
            {
                cfrad.BeamSize = 2f;
                cfrad.PlatformType = "fixed";
            }

            List<RadarVolume> rvs = new List<RadarVolume>();

            List<Cut> cuts = new List<Cut>();
            List<Sweep> swps = new List<Sweep>();
            /* Fan the per-sweep builds out across the ingest pool, unless correcting live data. */
            Task<Sweep>[] builds = null;
            // Files marked CorrectLiveData are always built one sweep at a time.
            if (!df.CorrectLiveData && IngestOptions.MaxWorkers > 1 && sweepCount > 1) {
                TaskScheduler pool = new ConcurrentExclusiveSchedulerPair(TaskScheduler.Default, IngestOptions.MaxWorkers).ConcurrentScheduler;
                builds = new Task<Sweep>[sweepCount];
                for (int i = 0; i < sweepCount; i++) {
                    int idx = i + 0;
                    // Each pooled build gets its own throwaway progress counter, and the consumer
                    // loop counts progress down instead.
                    builds[idx] = Task.Factory.StartNew<Sweep>(() => { int _cop = 0; using (IngestProfiler.Measure("cfrad.sweep")) return Sweep.FromCFRadial(ds, df, cfrad, idx, true, ref _cop); }, CancellationToken.None, TaskCreationOptions.None, pool);
                }
            }
            // Progress starts at the sweep count and drops once per non-null sweep.
            CurrentOperation = sweepCount;
            try {
                for (int i = 0; i < sweepCount; i++) {
                    Sweep s;
                    if (builds != null) {
                        s = builds[i].GetAwaiter().GetResult();
                        // Clearing the slot marks the sweep as taken, so the catch does not
                        // dispose it.
                        builds[i] = null;
                    } else {
                        using (IngestProfiler.Measure("cfrad.sweep"))
                            s = Sweep.FromCFRadial(ds, df, cfrad, i, true, ref CurrentOperation);
                    }
                    // A null sweep is skipped and does not lower the progress counter.
                    if (s != null)
                    {
                        /* All PPIs can be combined automatically into rvs, but RHIs get their own separate rvs. */
                        if (s.Type == DatasetLayerType.GeoPPI)
                        {
                            swps.Add(s);
                            cuts.Add(new Cut(s, -1, -1));
                            Dispatcher.SendEvent(new CutLoadedEvent(ds, cuts.Last()));
                        }
                        else
                        {
                            Cut c = new Cut(s, -1, -1);
                            Dispatcher.SendEvent(new CutLoadedEvent(ds, c));
                            // A non-PPI sweep becomes its own one-cut volume straight away.
                            rvs.Add(FromCuts(new Cut[1] { c }.ToList(), new double[1] { c.FixedAngle }.ToList()));
                            Dispatcher.SendEvent(new RadarVolumeLoadedEvent(ds, rvs.Last()));
                        }

                        CurrentOperation--;
                    }
                }
            } catch {
                if (builds != null) DisposeUntakenSweeps(builds); //usual pattern assumes this is not desired.
                throw;
            }

            //With an UNIV or EQUI file, all Cuts exist in the same Cut list, but this isn't true
            //for other file types. In case they do, we create the RadarVolume now.
            int uniqueFixedAngles = cuts.Select(x => (int)(x.FixedAngle * 10 + 0.5)).Distinct().Count();

            //Does nothing for RHI.
            if (rvs.Count == 0 && swps.Count > 0)
            {   /* Only true if using UNIV or EQUI file */
                // With two or more distinct angles, all PPI cuts form one volume. Its fixed angles
                // are truncated to tenths, so 0.56 becomes 0.5 there while it counted as 0.6
                // above.
                if (uniqueFixedAngles > 1)
                {
                    RadarVolume swp = RadarVolume.FromCuts(cuts, cuts.Select(x => (double)(int)(x.FixedAngle * 10.0) / 10.0).ToList());
                    rvs.Add(swp);
                    Dispatcher.SendEvent(new RadarVolumeLoadedEvent(ds, swp));
                }
                else
                {/* AFTR file */
                    // When every PPI shares one angle, each cut becomes its own volume.
                    foreach (Cut cut in cuts)
                    {
                        rvs.Add(RadarVolume.FromCuts(new Cut[1] { cut }.ToList(), new double[1] { cut.FixedAngle }.ToList()));
                        Dispatcher.SendEvent(new RadarVolumeLoadedEvent(ds, rvs.Last()));
                    }
                }
            }

            if(rvs.Count == 0)
            {
                // Returns null rather than an empty list when nothing was built.
                return null;
            }

            return rvs;
        }

        public static List<RadarVolume> FromODIM(DataSeries ds, DataFile df, ref int CurrentOperation) {
            ODIM odim;
            // Reads the decompressed stream, skipping Cartesian products and passing the file name
            // as a hint.
            using (IngestProfiler.Measure("odim.read"))
                odim = new ODIM(df.DecompressedStream, new ODIMLoadOptions() { LoadCartesian = false, FileNameHint = df.FileName });
            foreach (string warning in odim.Warnings)
            {
                // Reader warnings are printed in orange and do not stop the load.
                Program.Print(Color.Orange, "ODIM", warning);
            }
            // The rest of the work is the format-neutral path shared with other polar sweep
            // sources.
            return FromPolarSweepData(ds, df, PolarSweepData.FromODIM(odim), ref CurrentOperation);
        }

        /// <summary>Runs planning, per-sweep construction (fanned out when IngestOptions
        /// allows), and volume assembly for an already-extracted sweep list, such as
        /// one from an ODIM file. Sweeps are consumed in plan order, and each planned
        /// group of sweeps becomes one RadarVolume.</summary>
        public static List<RadarVolume> FromPolarSweepData(DataSeries ds, DataFile df, List<PolarSweepData> sweeps, ref int CurrentOperation) {
            // Null or empty input gives null.
            if (sweeps == null || sweeps.Count == 0) return null;

            // PlanVolumes splits the sweeps into groups, one volume each. Flattening gives the
            // order in which builds are indexed, and flatIndex walks that same order below.
            List<List<PolarSweepData>> planned = PolarVolumeBuilder.PlanVolumes(sweeps);
            List<PolarSweepData> order = planned.SelectMany(p => p).ToList();

            /* Fan the per-sweep builds out across the ingest pool, unless correcting live data. */
            Task<Sweep>[] builds = null;
            if (!df.CorrectLiveData && IngestOptions.MaxWorkers > 1 && order.Count > 1) {
                TaskScheduler pool = new ConcurrentExclusiveSchedulerPair(TaskScheduler.Default, IngestOptions.MaxWorkers).ConcurrentScheduler;
                builds = new Task<Sweep>[order.Count];
                for (int i = 0; i < order.Count; i++) {
                    // psd is a per-iteration local, so each task builds its own sweep.
                    PolarSweepData psd = order[i];
                    builds[i] = Task.Factory.StartNew<Sweep>(() => { int _cop = 0; using (IngestProfiler.Measure("odim.sweep")) return Sweep.FromPolarSweepData(ds, df, psd, ref _cop); }, CancellationToken.None, TaskCreationOptions.None, pool);
                }
            }

            List<RadarVolume> rvs = new List<RadarVolume>();
            CurrentOperation = order.Count;
            int flatIndex = 0;
            try {
                foreach (List<PolarSweepData> psdCut in planned) {
                    List<Cut> cuts = new List<Cut>();

                    foreach (PolarSweepData psd in psdCut) {
                        Sweep s = null;
                        // A failing sweep is logged in red and skipped, and the rest of its group
                        // still loads.
                        try
                        {
                            if (builds != null)
                            {
                                s = builds[flatIndex].GetAwaiter().GetResult();
                                builds[flatIndex] = null;
                            }
                            else
                            {
                                using (IngestProfiler.Measure("odim.sweep"))
                                    s = Sweep.FromPolarSweepData(ds, df, psd, ref CurrentOperation);
                            }
                        } catch (Exception ex) {
                            // The faulted slot is cleared so the outer cleanup does not wait on it
                            // again.
                            if (builds != null) builds[flatIndex] = null; //faulted; don't dispose later
                            Program.Print(Color.Red, "ODIM", psd.ToString() + ": " + ex.Message);
                        }
                        // flatIndex advances even after a failure, keeping it aligned with the
                        // build array.
                        flatIndex++;
                        CurrentOperation--;

                        if (s != null) {
                            Cut c = new Cut(s, -1, -1);
                            cuts.Add(c);
                            Dispatcher.SendEvent(new CutLoadedEvent(ds, c));
                        }
                    }

                    // A group whose sweeps all failed produces no volume.
                    if (cuts.Count == 0) continue;

                    // Fixed angles are rounded by PolarVolumeBuilder.RoundAngle at a 0.1 step
                    // before FromCuts removes exact duplicates.
                    RadarVolume rv = FromCuts(cuts, cuts.Select(x => PolarVolumeBuilder.RoundAngle(x.FixedAngle, 0.1)).ToList());
                    if (rv != null) {
                        rvs.Add(rv);
                        Dispatcher.SendEvent(new RadarVolumeLoadedEvent(ds, rv));
                    }
                }
            } catch {
                // Reached only by failures outside the per-sweep catch, such as in FromCuts or an
                // event handler. Unclaimed builds are disposed before the exception is rethrown.
                if (builds != null) DisposeUntakenSweeps(builds); //usual pattern assumes this is not desired.
                throw;
            }

            if (rvs.Count == 0) {
                return null;
            }

            return rvs;
        }

        /// <summary>Reads an IRIS RAW file into RadarVolumes. Sweeps are read one
        /// at a time; PPIs are combined into one RadarVolume, other sweeps each get
        /// their own.</summary>
        /// <param name="ds">DataSeries to register the RadarVolume in.</param>
        /// <param name="df">DataFile that was opened.</param>
        /// <param name="CurrentOperation">Progress bar keeper.</param>
        /// <returns>The List of generated RadarVolumes.</returns>
        public static List<RadarVolume> FromSigmetRAW(DataSeries ds, DataFile df, ref int CurrentOperation) {
            SigmetRAWFile rawf = SigmetRAWFile.FromFile(df);
            int sweepCount = rawf.SweepData.Count;

            List<RadarVolume> rvs = new List<RadarVolume>();

            List<Cut> cuts = new List<Cut>();
            List<Sweep> swps = new List<Sweep>();
            CurrentOperation = sweepCount;
            for (int i = 0; i < sweepCount; i++) {
                // Sweeps are read one at a time on the calling thread. The result is used without
                // a null check, so each index must yield a sweep.
                Sweep s = Sweep.FromSigmetRAW(ds, df, rawf, i, true, ref CurrentOperation);
                if (s.Type == DatasetLayerType.GeoPPI)
                {
                    swps.Add(s);
                    cuts.Add(new Cut(s, -1, -1));
                    Dispatcher.SendEvent(new CutLoadedEvent(ds, cuts.Last()));
                }
                else
                {
                    // Non-PPI sweeps become single-cut volumes immediately.
                    Cut c = new Cut(s, -1, -1);
                    Dispatcher.SendEvent(new CutLoadedEvent(ds, c));
                    rvs.Add(FromCuts(new Cut[1] { c }.ToList(), new double[1] { c.FixedAngle }.ToList()));
                    Dispatcher.SendEvent(new RadarVolumeLoadedEvent(ds, rvs.Last()));
                }

                CurrentOperation--;
            }

            //Does nothing for RHI.
            if (rvs.Count == 0 && swps.Count > 0) {
                // PPI angles are rounded half up to tenths here, so 0.46 becomes 0.5, whereas the
                // UF reader truncates it to 0.4.
                RadarVolume swp = RadarVolume.FromCuts(cuts, cuts.Select(x => (double)(int)(x.FixedAngle * 10.0 + 0.5) / 10.0).ToList());
                rvs.Add(swp);
                Dispatcher.SendEvent(new RadarVolumeLoadedEvent(ds, swp));
            }

            // Returns an empty list, not null, when the file has no sweeps.
            return rvs;
        }

        /// <summary>Reads a UF volume file into RadarVolumes. Sweeps
        /// are processed one at a time.</summary>
        /// <param name="ds">DataSeries to register the RadarVolume in.</param>
        /// <param name="df">DataFile that was opened.</param>
        /// <param name="CurrentOperation">Progress bar keeper.</param>
        /// <returns>The List of generated RadarVolumes.</returns>
        public static List<RadarVolume> FromUFVolume(DataSeries ds, DataFile df, ref int CurrentOperation) {
            UFVolume ufv = UFVolume.FromFile(df);
            int sweepCount = ufv.Sweeps.Count;

            List<RadarVolume> rvs = new List<RadarVolume>();

            List<Cut> cuts = new List<Cut>();
            List<Sweep> swps = new List<Sweep>();
            CurrentOperation = sweepCount;
            for (int i = 0; i < sweepCount; i++) {
                // As with IRIS RAW, sweeps are read in turn on the calling thread, and each call
                // must return a sweep.
                Sweep s = Sweep.FromUFVolume(ds, df, ufv, i, true, ref CurrentOperation);
                if (s.Type == DatasetLayerType.GeoPPI)
                {
                    swps.Add(s);
                    cuts.Add(new Cut(s, -1, -1));
                    Dispatcher.SendEvent(new CutLoadedEvent(ds, cuts.Last()));
                }
                else
                {
                    Cut c = new Cut(s, -1, -1);
                    Dispatcher.SendEvent(new CutLoadedEvent(ds, c));
                    rvs.Add(FromCuts(new Cut[1] { c }.ToList(), new double[1] { c.FixedAngle }.ToList()));
                    Dispatcher.SendEvent(new RadarVolumeLoadedEvent(ds, rvs.Last()));
                }

                CurrentOperation--;
            }

            //Does nothing for RHI.
            if (rvs.Count == 0 && swps.Count > 0) {
                // PPI angles are truncated to tenths, so 0.46 becomes 0.4.
                RadarVolume swp = RadarVolume.FromCuts(cuts, cuts.Select(x => (double)(int)(x.FixedAngle * 10.0) / 10.0).ToList());
                rvs.Add(swp);
                Dispatcher.SendEvent(new RadarVolumeLoadedEvent(ds, swp));
            }

            return rvs;
        }

        public static List<double> GetFixedAngles(List<Sweep> swps)
        {
            List<double> fixedAngles = new List<double>();
            // The first sweep's tilt is rounded half up to tenths as a float and widened to
            // double. The list must hold at least one sweep.
            fixedAngles.Add((int)(swps[0].FixedTiltAngle * 10.0 + 0.5) / 10.0f);

            for (int a = 1; a < swps.Count; a++)
            {
                // Each later tilt goes through the same float arithmetic, so equal rounded values
                // compare equal in Contains. Tilts 0.48, 0.52 and 0.9 give [0.5, 0.9].
                float tv = (float)(int)(swps[a].FixedTiltAngle * 10.0 + 0.5) / 10.0f;
                if (fixedAngles.Contains(tv) == false)
                {
                    fixedAngles.Add(tv);
                }
            }

            return fixedAngles;
        }

        public void StoreOrphanRays(List<Message1> Rays)
        {
            // Continues from the last stored orphan's sweep number. Rays from a sweep already in
            // the orphan lists join its list instead of opening a new one.
            int SweepIndex = -1;

            if (OrphanMessage1.Count > 0)
            {
                SweepIndex = OrphanMessage1.Last().Last().SweepNumber;
            }

            foreach (Message1 m1 in Rays)
            {
                // A change of sweep number starts a new inner list. With a last stored number of 5
                // and incoming numbers 5, 5, 6, the two 5s join the last list and the 6 opens a
                // new one.
                if (m1.SweepNumber != SweepIndex)
                {
                    OrphanMessage1.Add(new List<Message1>());
                }

                OrphanMessage1.Last().Add(m1);

                SweepIndex = m1.SweepNumber;
            }
        }
        public void StoreOrphanRays(List<Message31> Rays)
        {
            // Same grouping as the Message1 version, applied to OrphanMessage31.
            int SweepIndex = -1;

            if (OrphanMessage31.Count > 0)
            {
                //Last sweep number in last cut in orphan rays
                SweepIndex = OrphanMessage31.Last().Last().SweepNumber;
            }

            foreach (Message31 m1 in Rays)
            {
                if (m1.SweepNumber != SweepIndex)
                {
                    OrphanMessage31.Add(new List<Message31>());
                }

                OrphanMessage31.Last().Add(m1);

                SweepIndex = m1.SweepNumber;
            }
        }

        public override List<double> GetSlices()
        {
            // Returns the volume's own list, not a copy, so a caller that changes it changes the
            // layers.
            return FixedAngles;
        }

        public override List<DatasetLayerGroup> GetSliceLayerGroups(int Index)
        {
            // An index outside CutsByAngle gives null rather than throwing.
            if (Index < 0 || Index >= CutsByAngle.Count)
            {
                return null;
            }

            // The cuts at that angle in time order, typed as the base class.
            return CutsByAngle[Index].Select(x => x as DatasetLayerGroup).ToList();
        }

        public override double GetSliceEquality()
        {
            return 0.15;
        }

        public override long GetMemoryUsageBytes()
        {
            long size = 0;

            // Totals over Sweeps, the list that owns every cut's sweeps.
            foreach (Sweep swp in Sweeps)
            {
                size += swp.GetTotalMemoryUsageBytes();
            }

            return size;
        }

        public override long GetTextureMemoryUsageBytes() {
            long size = 0;

            foreach (Sweep swp in Sweeps)
            {
                size += swp.GetTextureMemoryUsageBytes();
            }

            return size;
        }

        public override long GetGeometryMemoryUsageBytes() {
            long size = 0;

            foreach (Sweep swp in Sweeps)
            {
                size += swp.GetGeometryMemoryUsageBytes();
            }

            return size;
        }

        public override long GetDataMemoryUsageBytes() {
            long size = 0;

            foreach (Sweep swp in Sweeps)
            {
                size += swp.GetDataMemoryUsageBytes();
            }

            return size;
        }

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated calls do nothing.
            if (!disposed)
            {
                if (disposing)
                {
                    // handle is released only on the Dispose() path.
                    handle.Dispose();
                }

                //Important to clear out all sweeps
                foreach (Sweep s in Sweeps)
                {
                    // Sweeps shared with another volume, as after FromMerger, are disposed for
                    // that volume too.
                    s.Dispose();
                }

                // Clearing the lists leaves an empty volume: the layer counts drop to zero and the
                // start time returns its sentinel.
                Sweeps.Clear();
                Cuts.Clear();
                CutsByAngle.Clear();
                AnalysisSweeps.Clear();

                disposed = true;
            }
        }

        public override void Dispose()
        {
            Dispose(true);

            // Finalization is suppressed because cleanup has already run.
            GC.SuppressFinalize(this);
        }
        ~RadarVolume()
        {
        }

        #endregion IDisposable Support
    }
}
