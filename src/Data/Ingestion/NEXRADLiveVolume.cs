/*
 * Builds a radar volume step by step from one NEXRAD data file that may still be growing. Each
 * read decodes only the bytes past the last compressed position. New messages are deduplicated by
 * sequence number and appended to per-sweep lists kept across reads. ProcessMessage31 or
 * ProcessMessage1 then groups complete sweeps into elevation layers and rebuilds the Cuts list. It
 * reuses GeoreferencedPPI sweeps already built in earlier passes, and publishes the resulting
 * RadarVolume to the LiveDataSeries. The owning NEXRADMessageProcessor is consulted to borrow
 * velocity sweeps from the preceding volume.
 */
using GURU2.Data.Metadata;
using GURU2.Events;
using GURU2.Utilities;
using SlimDX;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GURU2.Data.Ingestion
{
    /// <summary>
    /// One instance per file name. The state built up over successive UpdateFile calls is the
    /// parsed message lists, the seen sequence numbers and the built sweeps.
    /// </summary>
    public class NEXRADLiveVolume
    {
        /// <summary>
        /// Two elevation angles closer than this are treated as the same tilt, both when grouping
        /// consecutive sweeps and when merging layer angles.
        /// </summary>
        const float ElevationEquivalence = 0.0625f;

        public NEXRADMessageProcessor Processor;
        bool SeqnInitialized = false;
        ushort LastSeqn = 0;

        public DataSources.DataFile File;
        public LiveDataSeries DataSeries;
        /// <summary>
        /// Persists across updates so that messages decoded again in a later read are not appended
        /// twice.
        /// </summary>
        public HashSet<ushort> AllSeqn;
        /// <summary>
        /// Each inner list is one sweep, started whenever a message reports a sweep start. The last
        /// inner list may still be incomplete and grow on the next update.
        /// </summary>
        public List<List<DataSources.Message31>> SweepDataMessages;
        public List<List<DataSources.Message1>> SweepLegacyDataMessages;
        /// <summary>
        /// Cache of georeferenced sweeps indexed by position among complete sweeps. Entry k is
        /// reused instead of rebuilt when k is below Sweeps.Count.
        /// </summary>
        public List<List<GeoreferencedPPI>> Sweeps;
        /// <summary>
        /// Rebuilt from scratch on every processing pass. Other volumes read it through Volume.Cuts
        /// when borrowing velocity sweeps.
        /// </summary>
        public List<Cut> Cuts;
        public RadarVolume Volume;
        int VCP;

        /// <summary>
        /// Compressed-stream offset reached by the last decompression, where UpdateFile resumes
        /// reading.
        /// </summary>
        long LastCompressedPosition;

        /// <summary>
        /// Parses whatever the file already holds, and may publish a volume to the data series
        /// before the constructor returns.
        /// </summary>
        public NEXRADLiveVolume(LiveDataSeries lds, DataSources.DataFile df, NEXRADMessageProcessor nmp) {
            File = df;
            DataSeries = lds;
            Processor = nmp;

            AllSeqn = new HashSet<ushort>();
            SweepDataMessages = new List<List<DataSources.Message31>>();
            SweepLegacyDataMessages = new List<List<DataSources.Message1>>();
            Sweeps = new List<List<GeoreferencedPPI>>();
            Cuts = new List<Cut>();

            DataSources.NEXRADVolume nv = new DataSources.NEXRADVolume(df, true);

            LastCompressedPosition = df.LastCompressedPosition;

            ParseMessages(nv);

        }


        /// <summary>
        /// Resumes decompression at LastCompressedPosition, so each call parses only messages added
        /// since the previous read.
        /// </summary>
        public void UpdateFile(DataSources.DataFile df)
        {
            // A fresh stream ensures that only newly decompressed bytes become messages, rather
            // than appending to output that was already parsed.
            df.DecompressedStream = new System.IO.MemoryStream();
            df.CompressedStream.Position = LastCompressedPosition;
            df.CompleteDecompress();

            DataSources.NEXRADVolume nv = new DataSources.NEXRADVolume(df, false);

            LastCompressedPosition = df.LastCompressedPosition;

            ParseMessages(nv);
        }

        

        /// <summary>
        /// Messages of types other than 1 and 31 are ignored. After sorting, each format's sweep
        /// lists are processed only if non-empty.
        /// </summary>
        public void ParseMessages(DataSources.NEXRADVolume nv)
        {
            bool requireSequenceNumbers = true;
            // If every message in this read has sequence number zero, numbers are treated as
            // absent and deduplication is skipped. Otherwise all but the first message would be
            // discarded as duplicates.
            if (!nv.Messages.Any(x => x.SequenceNumber != ushort.MinValue))
                requireSequenceNumbers = false;
            for (int i = 0; i < nv.Messages.Count; i++)
            { //Code that adds messages to their proper chronological stacks
                DataSources.NEXRADMessage M = nv.Messages[i];
                if (requireSequenceNumbers && !AllSeqn.Add(M.SequenceNumber)) continue; // If this sequence has already been added, continue

                if (M.MessageType == 31) //If we have message 31: this is the most up-to-date messaging format
                {
                    DataSources.Message31 M31 = M as DataSources.Message31;
                    // The volume coverage pattern passed to new cuts is whatever the last parsed
                    // message reported.
                    VCP = M31.VolumeCoveragePattern;
                    // A sweep-start message must come before other messages of this type: Last()
                    // on the empty outer list throws.
                    if (M31.isSweepStart())
                        SweepDataMessages.Add(new List<DataSources.Message31>());
                    SweepDataMessages.Last().Add(M31);  //Adds messages into a 2D-list that collects all messages by their sweep and volume starts into one volume per sweep per file
                }
                else if (M.MessageType == 1) //If we have message 1
                {
                    DataSources.Message1 M1 = M as DataSources.Message1; //Cast as a message type 1, its own data structure for the older message format.
                    VCP = M1.VolumeCoveragePattern;
                    if (M1.isSweepStart()) //Same adding to a list as above, but with message 1.
                        SweepLegacyDataMessages.Add(new List<DataSources.Message1>());
                    SweepLegacyDataMessages.Last().Add(M1);
                }
            }
            if (SweepDataMessages != null && SweepDataMessages.Count > 0) //Sends out message 31 sweeps to be constructed into volumes by elevation angle
            {
                ProcessMessage31();
            }
            if (SweepLegacyDataMessages != null && SweepLegacyDataMessages.Count > 0) //Sends out message 1 sweeps to be constructed into volumes by elevation angle
            {
                ProcessMessage1();
            }
        }
        
        

        /// <summary>
        /// Handles the legacy message format. Data flows from complete sweeps to layers to cuts to
        /// a published volume, and the same grouping logic is repeated in ProcessMessage31.
        /// </summary>
        public void ProcessMessage1() 
        {
            List<int> CompleteSweeps = new List<int>();
            List<double> SweepAngles = new List<double>();

            for (int i = 0; i < SweepLegacyDataMessages.Count; i++)
            {
                if (SweepLegacyDataMessages[i].Count > 0)
                {
                    // A sweep counts as complete only if its first message opens a sweep or volume
                    // and its last message closes one. A sweep still being received is skipped
                    // until a later update finishes it.
                    if (SweepLegacyDataMessages[i].First().isVolumeStart() || SweepLegacyDataMessages[i].First().isSweepStart())
                    {
                        if (SweepLegacyDataMessages[i].Last().isVolumeEnd() || SweepLegacyDataMessages[i].Last().isSweepEnd())
                        {
                            CompleteSweeps.Add(i); //Adds complete sweeps to a list of complete sweeps to be parsed out by their elevation as cuts in later steps.
                            double sweepAngle = AngleMath.AverageAngles(SweepLegacyDataMessages[i].Select(x => x.ElevationAngle));
                            SweepAngles.Add(sweepAngle);
                        }
                    }
                }
            }

            // Without a complete sweep, nothing is published and the previous Cuts and Volume
            // remain.
            if (CompleteSweeps.Count == 0)
                return;

            int index = -1;
            double lastAngle = double.NegativeInfinity;

            List<List<int>> CompleteSweepsInLayers = new List<List<int>>();

            // Consecutive complete sweeps join one layer while each differs from the previous
            // sweep by at most ElevationEquivalence. Angles 0.48, 0.50, 0.88, 0.49 give layers
            // [0,1], [2], [3]. The stored values are positions in CompleteSweeps, not indices into
            // the message lists.
            for (int i = 0; i < CompleteSweeps.Count; i++)
            {
                double thisAngle = SweepAngles[i];
                if (Math.Abs(thisAngle - lastAngle) > ElevationEquivalence)
                {
                    CompleteSweepsInLayers.Add(new List<int>());
                    index++;
                }
                CompleteSweepsInLayers[index].Add(i);
                lastAngle = thisAngle;
            }

            // One angle per layer, the AngleMath average of its sweeps' angles, in the same order
            // as the layers.
            List<double> layerAngles = CompleteSweepsInLayers
                .Select(CSIL => AngleMath.AverageAngles
                    (CSIL.Select(CSI => SweepAngles[CSI]))).ToList();
            // Keeps the first of any angles within tolerance and drops the later ones, preserving
            // first-seen order without sorting. For example, [0.5, 1.5, 0.51, 2.4] becomes [0.5,
            // 1.5, 2.4]. Repeated tilts therefore share one entry.
            List<double> sortedLayerAngles = layerAngles.ToList();
            for (int i = 0; i < sortedLayerAngles.Count(); i++)
            {
                for (int j = i + 1; j < sortedLayerAngles.Count(); j++)
                {
                    if (Math.Abs(sortedLayerAngles[i] - sortedLayerAngles[j]) < ElevationEquivalence)
                    {
                        sortedLayerAngles.RemoveAt(j);
                        j--;
                    }
                }
            }

            // Cuts are rebuilt from every complete sweep on each pass. This works because sweeps
            // from earlier passes are taken from the Sweeps cache.
            Cuts = new List<Cut>();

            for (int i = 0; i < CompleteSweepsInLayers.Count; i++)
            {
                List<int> A = CompleteSweepsInLayers[i];
                bool newCut = false;
                List<Sweep> refSweeps = new List<Sweep>();
                for (int j = 0; j < A.Count; j++)
                {
                    int k = A[j];
                    // Layers are walked in order and k rises by one per complete sweep, so newly
                    // built sweeps are appended at index k and line up with later lookups.
                    if (k < Sweeps.Count)
                    {
                        refSweeps = refSweeps.Concat(Sweeps[k]).ToList();
                    }
                    else
                    {
                        // The legacy overload needs the radar site, looked up from the poller's
                        // sensor name.
                        Radar R = RadarIndex.getRadar(DataSeries.Poller.SensorName);
                        List<GeoreferencedPPI> NewSweeps = new List<GeoreferencedPPI>(GeoreferencedPPI.FromNEXRAD(DataSeries, R, SweepLegacyDataMessages[CompleteSweeps[k]], SweepAngles[k]).Select(x => x as GeoreferencedPPI));
                        if (NewSweeps.Count > 0)
                        {
                            Sweeps.Add(NewSweeps);
                            refSweeps = refSweeps.Concat(NewSweeps).ToList();
                            newCut = true;
                        }
                        else
                        {
                            throw new Exception("Messages produced no sweeps.");
                        }
                    }
                }
                // Maps this layer's angle to its entry in the merged angle list, so a revisited
                // tilt such as a second 0.5 pass gets the same LayerIndex as the first.
                int layerIndex = Statistics.GetClosestIndex(sortedLayerAngles, layerAngles[i]);
                Cut newCuttttt = new Cut(refSweeps, i, layerIndex, VCP);
                Cuts.Add(newCuttttt);
                // A cut with no A_VEL product gets one extra sweep. It comes from the previous cut
                // in the same layer of this volume, or, failing that, from the last A_VEL-bearing
                // cut in that layer of the preceding volume.
                if (!newCuttttt.GetAllProducts().Contains("A_VEL"))
                {
                    List<Cut> LastTilt = Cuts.Where(x => x.LayerIndex == newCuttttt.LayerIndex).ToList();
                    if (LastTilt.Count > 1)
                    {
                        // The new cut itself is the last match, so Count - 2 is the cut just
                        // before it at the same layer.
                        newCuttttt.Sweeps.Add(LastTilt[LastTilt.Count - 2].Sweeps.Last());
                    }
                    else
                    {
                        // Processor.Volumes is kept ordered by file name, so the entry before this
                        // one is the preceding file's volume.
                        int previousIndex = Processor.Volumes.IndexOf(this) - 1;
                        if (previousIndex >= 0 && Processor.Volumes[previousIndex].Volume != null)
                        {
                            LastTilt = Processor.Volumes[previousIndex].Volume.Cuts.Where(x => x.LayerIndex == newCuttttt.LayerIndex && x.GetAllProducts().Contains("A_VEL")).ToList();
                            if (LastTilt.Count > 0)
                            {
                                newCuttttt.Sweeps.Add(LastTilt.Last().Sweeps.Last());
                            }
                        }
                    }
                }

                // Republishing after each layer that contributed new sweeps lets the series show
                // the volume growing layer by layer within a single pass.
                if (newCut)
                {
                    RadarVolume RV = RadarVolume.FromNEXRADCuts(Cuts, sortedLayerAngles);
                    Volume = RV;
                    DataSeries.AddOrUpdateDataset(RV);
                }
            }

            // Always published once more after all layers, even when no new sweeps were built in
            // this pass.
            RadarVolume rv = RadarVolume.FromNEXRADCuts(Cuts, sortedLayerAngles);
            Volume = rv;
            DataSeries.AddOrUpdateDataset(rv);
        }

        

        /// <summary>
        /// Same grouping, caching and velocity-borrowing steps as ProcessMessage1, applied to
        /// message 31 sweeps. It also raises a SweepLoadedEvent for each newly built sweep, and a
        /// RadarVolumeLoadedEvent once the newest message closes the volume.
        /// </summary>
        public void ProcessMessage31()
        {
            List<int> CompleteSweeps = new List<int>();
            List<double> SweepAngles = new List<double>();

            for (int i = 0; i < SweepDataMessages.Count; i++)
            {
                if (SweepDataMessages[i].Count > 0)
                {
                    if (SweepDataMessages[i].First().isVolumeStart() || SweepDataMessages[i].First().isSweepStart())
                    {
                        if (SweepDataMessages[i].Last().isVolumeEnd() || SweepDataMessages[i].Last().isSweepEnd())
                        {
                            CompleteSweeps.Add(i);
                            double sweepAngle = AngleMath.AverageAngles(SweepDataMessages[i].Select(x => x.Elevation));
                            SweepAngles.Add(sweepAngle);
                        }
                    }
                }
            }

            if (CompleteSweeps.Count == 0)
                return;

            int index = -1;
            double lastAngle = double.NegativeInfinity;

            List<List<int>> CompleteSweepsInLayers = new List<List<int>>();

            for (int i = 0; i < CompleteSweeps.Count; i++)
            {
                double thisAngle = SweepAngles[i];
                if (Math.Abs(thisAngle - lastAngle) > ElevationEquivalence)
                {
                    CompleteSweepsInLayers.Add(new List<int>());
                    index++;
                }
                CompleteSweepsInLayers[index].Add(i);
                lastAngle = thisAngle;
            }

            List<double> layerAngles = CompleteSweepsInLayers
                .Select(CSIL => AngleMath.AverageAngles
                    (CSIL.Select(CSI => SweepAngles[CSI]))).ToList();
            List<double> sortedLayerAngles = layerAngles.ToList();
            for (int i = 0; i < sortedLayerAngles.Count(); i++)
            {
                for (int j = i + 1; j < sortedLayerAngles.Count(); j++)
                {
                    if (Math.Abs(sortedLayerAngles[i] - sortedLayerAngles[j]) < ElevationEquivalence)
                    {
                        sortedLayerAngles.RemoveAt(j);
                        j--;
                    }
                }
            }

            Cuts = new List<Cut>();

            for (int i = 0; i < CompleteSweepsInLayers.Count; i++)
            {
                List<int> A = CompleteSweepsInLayers[i];
                bool newCut = false;
                List<Sweep> refSweeps = new List<Sweep>();
                for (int j = 0; j < A.Count; j++)
                {
                    int k = A[j];
                    if (k < Sweeps.Count)
                    {
                        refSweeps = refSweeps.Concat(Sweeps[k]).ToList();
                    }
                    else
                    {
                        List<GeoreferencedPPI> NewSweeps = new List<GeoreferencedPPI>(GeoreferencedPPI.FromNEXRAD(DataSeries, SweepDataMessages[CompleteSweeps[k]], SweepAngles[k], double.PositiveInfinity, true).Select(x => x as GeoreferencedPPI));
                        if (NewSweeps.Count > 0)
                        {
                            // Fired only for freshly built sweeps, so a sweep reused from the
                            // cache is not announced again.
                            NewSweeps.ForEach(x => Dispatcher.SendEvent(new SweepLoadedEvent(DataSeries, x)));
                            Sweeps.Add(NewSweeps);
                            refSweeps = refSweeps.Concat(NewSweeps).ToList();
                            newCut = true;
                        }
                        else
                        {
                            throw new Exception("Messages produced no sweeps.");
                        }
                    }
                }
                int layerIndex = Statistics.GetClosestIndex(sortedLayerAngles, layerAngles[i]);
                Cut newCuttttt = new Cut(refSweeps, i, layerIndex, VCP);
                Cuts.Add(newCuttttt);
                if (!newCuttttt.GetAllProducts().Contains("A_VEL"))
                {
                    List<Cut> LastTilt = Cuts.Where(x => x.LayerIndex == newCuttttt.LayerIndex).ToList();
                    if (LastTilt.Count > 1)
                    {
                        newCuttttt.Sweeps.Add(LastTilt[LastTilt.Count - 2].Sweeps.Last());
                    }
                    else
                    {
                        int previousIndex = Processor.Volumes.IndexOf(this) - 1;
                        if (previousIndex >= 0 && Processor.Volumes[previousIndex].Volume != null)
                        {
                            LastTilt = Processor.Volumes[previousIndex].Volume.Cuts.Where(x => x.LayerIndex == newCuttttt.LayerIndex && x.GetAllProducts().Contains("A_VEL")).ToList();
                            if (LastTilt.Count > 0)
                            {
                                newCuttttt.Sweeps.Add(LastTilt.Last().Sweeps.Last());
                            }
                        }
                    }
                }

                if (newCut)
                {
                    RadarVolume RV = RadarVolume.FromNEXRADCuts(Cuts, sortedLayerAngles);
                    Volume = RV;
                    DataSeries.AddOrUpdateDataset(RV);
                }
            }

            RadarVolume rv = RadarVolume.FromNEXRADCuts(Cuts, sortedLayerAngles);
            Volume = rv;
            DataSeries.AddOrUpdateDataset(rv);

            // Checks only the newest message received. Until the volume-end message arrives, the
            // volume is published through AddOrUpdateDataset without the loaded event.
            if (SweepDataMessages.Last().Last().isVolumeEnd())
            {
                Dispatcher.SendEvent(new RadarVolumeLoadedEvent(DataSeries, Volume));
            }
        }
    }




}
