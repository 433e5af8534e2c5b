/*
 * Lets the user pick one radar volume for each of two data bindings, grids each volume over the
 * Gridding tool's selected bounding box with its own Barnes task, and then synthesizes winds from
 * the two grids. Launch checks the selection and copies the gridding settings from the
 * GriddingTool singleton into both Barnes objects. It then wires their completion and failure
 * callbacks to a PendingDualDopplerTask before queuing both on the Controller. That task records
 * finished grids under a lock. Once both are done, it stores the synthesized dataset in an
 * analysis series named after the two sensors. Bounds-tab input and drawing are handed to the
 * BoundsTool singleton.
 */
using GURU2;
using GURU2.CUDA;
using GURU2.CUDA.Tasks;
using GURU2.Data;
using GURU2.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace GURU2.Tools
{
    /// <summary>
    /// Holds each queued dual-Doppler pair by sequence number, so each pair stays referenced
    /// alongside the Barnes callbacks that point into it until its synthesis has finished.
    /// </summary>
    public static class PendingDualDopplerTasks
    {
        /// <summary>
        /// Keyed by SequenceNumber, which each PendingDualDopplerTask takes from a static counter
        /// that only grows, so Add meets no duplicate key while the counter increases.
        /// </summary>
        private static Dictionary<int, PendingDualDopplerTask> PendingTasks = new Dictionary<int, PendingDualDopplerTask>();

        public static void QueueTask(PendingDualDopplerTask Task)
        {
            // Pairs whose Synthesis has finished are dropped before the new pair is added. ToList
            // snapshots the keys first, because removing entries from a dictionary while a query
            // over it is still being enumerated throws.
            foreach (int Key in PendingTasks.Where(p => p.Value.Synthesis.IsFinished).Select(p => p.Key).ToList())
                PendingTasks.Remove(Key);
            PendingTasks.Add(Task.SequenceNumber, Task);
        }
    }

    public class PendingDualDopplerTask
    {
        /// <summary>
        /// Shared by all instances; each constructor takes the current value and then increments
        /// it, so pairs are numbered 0, 1, 2 in creation order.
        /// </summary>
        private static int CurrentSequenceNumber = 0;

        public readonly int SequenceNumber = -1;

        /// <summary>
        /// Guards AComplete and BComplete so that each completion callback records its flag and
        /// tests both flags as one step.
        /// </summary>
        private readonly object Sync = new object();

        /// <summary>
        /// The two grids, compared by reference in RecordCompletion and GriddingTaskFailed to tell
        /// which one reported.
        /// </summary>
        public Barnes BarnesA;
        public Barnes BarnesB;
        public readonly Analysis.DualDoppler.DualDopplerParameters Parameters;

        /// <summary>
        /// Set once per grid by RecordCompletion and read only inside the Sync lock.
        /// </summary>
        private bool AComplete = false;
        private bool BComplete = false;
        /// <summary>
        /// Progress entry for the synthesis step itself; its IsFinished drives the cleanup in
        /// PendingDualDopplerTasks.QueueTask and stops a second run in GriddingTaskComplete.
        /// </summary>
        public readonly Processing.ParallelTask Synthesis;

        public PendingDualDopplerTask(Barnes inBarnesA, Barnes inBarnesB, Analysis.DualDoppler.DualDopplerParameters inParameters)
        {
            SequenceNumber = CurrentSequenceNumber;
            CurrentSequenceNumber++;

            BarnesA = inBarnesA;
            BarnesB = inBarnesB;
            Parameters = inParameters;

            // One bar per pair; the two gridding subtasks keep their own.
            Synthesis = Processing.ParallelTaskManager.Register(
                BarnesA.DataSource.SensorName + " / " + BarnesB.DataSource.SensorName + " Dual-Doppler", 0);
            Synthesis.SetOperation("Waiting for both grids (0 of 2 done)");
        }

        /// <summary>
        /// Called by each Barnes when its grid is done. The first caller only updates the waiting
        /// text. The caller that completes the pair runs the synthesis on its own thread. Finding
        /// or creating the series, building the dataset and storing it all sit in one try, so any
        /// exception marks Synthesis failed instead of leaving the callback.
        /// </summary>
        public void GriddingTaskComplete(Barnes CompletedTask)
        {
            bool Fire;
            // Recording and testing under one lock means the two callbacks cannot both read the
            // flags before either has set its own. For example, A records, sees false and returns;
            // then B records and sees true.
            lock (Sync)
            {
                RecordCompletion(CompletedTask);
                Fire = BothComplete();
            }

            if (!Fire)
            {
                Synthesis.SetOperation("Waiting for both grids (1 of 2 done)");
                return;
            }

            // A synthesis that has already finished, for example one failed by GriddingTaskFailed,
            // is not run.
            if (Synthesis.IsFinished)
                return;

            try
            {
                Synthesis.Start("Synthesizing winds", -1);
                string SeriesName = BarnesA.DataSource.SensorName + " / " + BarnesB.DataSource.SensorName + " Dual";
                // The series is found by name: one match is reused, none creates a new series, and
                // several throw, which the catch below turns into a failed Synthesis.
                List<DataSeries> Eligible = DataManager.GetEligibleAnalysisSeries(SeriesName);
                AnalysisDataSeries SynthesisAnalysis = null;
                if (Eligible.Count > 1)
                    throw new InvalidOperationException("More than one analysis series is named \"" + SeriesName + "\".");
                if (Eligible.Count == 1)
                    SynthesisAnalysis = Eligible[0] as AnalysisDataSeries;
                else
                    SynthesisAnalysis = DataManager.CreateAnalysisDataSeries(SeriesName, Program.winMain) as AnalysisDataSeries;

                // The primary grid's data source is passed as the source of the combined dataset;
                // Parameters carries the storm motion set in Launch.
                Dataset syn = GriddedDataset.FromDualDopplerResults(BarnesA.DataSource, BarnesA, BarnesB, Parameters);
                SynthesisAnalysis.AddOrUpdateDataset(syn);
                Synthesis.Complete("Done");
            }
            catch (Exception ex)
            {
                Synthesis.Fail(ex);
                try
                {
                    // Carriage returns are dropped and line feeds become " | ", so a two-line
                    // trace is logged as "first | second" on one entry. Any logging error is
                    // swallowed so it cannot escape the callback after the task is already marked
                    // failed.
                    GURU2.Utilities.Logger.Log("Tasks", Synthesis.Name + " failed: " + ex.ToString().Replace("\r", "").Replace("\n", " | "));
                }
                catch { }
            }
        }

        /// <summary>
        /// Called when either grid fails. The pair can no longer be synthesized, so Synthesis fails
        /// at once, naming the grid by comparing it with BarnesA. A null Error leaves the message
        /// tail empty. The other grid is asked to cancel while its status is still running.
        /// </summary>
        public void GriddingTaskFailed(Barnes FailedTask, Exception Error)
        {
            string WhichOne = FailedTask == BarnesA ? "Primary" : "Secondary";
            Synthesis.Fail(4, WhichOne + " gridding (" + FailedTask.Name + ") did not complete: " + (Error == null ? "" : Error.Message));

            // A doomed synthesis should not keep the other grid running.
            Barnes Other = FailedTask == BarnesA ? BarnesB : BarnesA;
            // The null test covers a grid without a Status; Launch registers one on both grids
            // before queuing them.
            if (Other.Status != null && !Other.Status.IsFinished)
                Other.Status.RequestCancel();
        }

        /// <summary>
        /// A Barnes that is neither grid leaves both flags unchanged; a grid that reports twice
        /// just sets its flag again.
        /// </summary>
        private void RecordCompletion(Barnes Completed)
        {
            if (Completed == BarnesA)
                AComplete = true;
            if (Completed == BarnesB)
                BComplete = true;
        }

        private bool BothComplete()
        {
            return AComplete && BComplete;
        }
    }

    public class DualDopplerTool : Tool
    {
        public RadioButton rbDDPrimaryDBAutomatic;
        public RadioButton rbDDPrimaryDBManual;
        public Button btnDDPrimaryDBSelectData;
        public Label lblDDPrimaryDBSelectedData;
        public Label lblDDPrimaryDBDataStartTime;
        public Label lblDDPrimaryDBDataDuration;

        public RadioButton rbDDSecondaryDBAutomatic;
        public RadioButton rbDDSecondaryDBManual;
        public Button btnDDSecondaryDBSelectData;
        public Label lblDDSecondaryDBSelectedData;
        public Label lblDDSecondaryDBDataStartTime;
        public Label lblDDSecondaryDBDataDuration;

        public Button btnLaunchGriding;

        /// <summary>
        /// Created when the type initializes; Get returns this one instance, so every caller shares
        /// its selections and SynthesisParameters.
        /// </summary>
        private static DualDopplerTool Instance = new DualDopplerTool();

        private DataBinding PrimaryDB = null;
        private DataBinding SecondaryDB = null;
        /// <summary>
        /// When true, OnChangeDataset follows the binding's selected dataset, updating the labels
        /// and the volume list; when false, dataset changes for that radar are ignored.
        /// </summary>
        public bool PrimaryDBAutoSelect = true;
        public bool SecondaryDBAutoSelect = true;
        /// <summary>
        /// Set only by OnChangeDataset, each time to a new one-volume list; while null, Launch
        /// rejects.
        /// </summary>
        private List<RadarVolume> PrimaryDatasets = null;
        private List<RadarVolume> SecondaryDatasets = null;

        // Advanced synthesis arguments.
        public Analysis.DualDoppler.DualDopplerParameters SynthesisParameters = new Analysis.DualDoppler.DualDopplerParameters();

        public static GURU2.Tools.Tool Get()
        {
            return Instance;
        }

        public override void OnSelect()
        {
            // The launch button is hidden while this tool is selected; Launch is reached by other
            // means.
            btnLaunchGriding.Visibility = System.Windows.Visibility.Hidden;
        }

        public override void OnChangeTab(int NewTab, string Tab)
        {
            ToolCursor = System.Windows.Input.Cursors.Arrow;
            base.OnChangeTab(NewTab, Tab);
        }

        public DataBinding GetPrimaryDataBinding()
        {
            return PrimaryDB;
        }

        public DataBinding GetSecondaryDataBinding()
        {
            return SecondaryDB;
        }

        /// <summary>
        /// Storing the binding and then replaying its current dataset through OnChangeDataset fills
        /// the labels and volume list at once. A null binding skips the replay and keeps the old
        /// volume list, but Launch still rejects because the binding itself is null.
        /// </summary>
        public void SetPrimaryDataBinding(DataBinding db)
        {
            PrimaryDB = db;
            if (db != null)
                OnChangeDataset(db, db.GetSelectedDataset());
        }

        public void SetSecondaryDataBinding(DataBinding db)
        {
            SecondaryDB = db;
            if (db != null)
                OnChangeDataset(db, db.GetSelectedDataset());
        }

        //
        // Grids both selected radars over the Gridding tool's bounding box and
        // queues the synthesis to run once both grids are done.
        //
        public void Launch()
        {
            // The Gridding tool supplies the bounding box, velocity product and every grid
            // setting, so both grids share one configuration.
            GriddingTool gt = GriddingTool.Get() as GriddingTool;

            string RejectReason = null;
            // Checks run in order and the first failure wins; with no primary binding and no
            // bounding box, only the primary reason is reported. The Ignore Z checks can index [0]
            // because both volume lists were already found non-empty.
            if (PrimaryDB == null || PrimaryDatasets == null || PrimaryDatasets.Count == 0)
                RejectReason = "No primary radar volume is selected (Data tab).";
            else if (SecondaryDB == null || SecondaryDatasets == null || SecondaryDatasets.Count == 0)
                RejectReason = "No secondary radar volume is selected (Data tab).";
            else if (gt.SelectedBoundingBox == null)
                RejectReason = "No bounding box is selected (Gridding tool, Bounds tab).";
            else if (gt.IgnoreZ && gt.ZLayers > 1)
                RejectReason = "Ignore Z needs a single layer.";
            else if (gt.IgnoreZ && (PrimaryDatasets.Count > 1 || SecondaryDatasets.Count > 1))
                RejectReason = "Ignore Z needs a single input volume per radar.";
            else if (gt.IgnoreZ && (PrimaryDatasets[0].Cuts.Count > 1 || SecondaryDatasets[0].Cuts.Count > 1))
                RejectReason = "Ignore Z needs a single cut per radar.";

            if (RejectReason != null)
            {
                GURU2.Processing.ParallelTaskManager.RegisterFailed("Dual-Doppler", 2, RejectReason);
                return;
            }

            // Each radar's products are intersected over its own cuts; the two
            // radars need not share a cut list.
            List<string> PrimaryCuts = PrimaryDatasets[0].CutsByAngle[0][0].GetAllProducts().ToList();
            // Only the first volume of each list and the first entry of each CutsByAngle group are
            // examined. For example, cuts with {DZ, VR, SW} and {DZ, VR} leave {DZ, VR}.
            for (int i = 1; i < PrimaryDatasets[0].CutsByAngle.Count; i++)
                PrimaryCuts = PrimaryCuts.Intersect(PrimaryDatasets[0].CutsByAngle[i][0].GetAllProducts()).ToList();
            List<string> SecondaryCuts = SecondaryDatasets[0].CutsByAngle[0][0].GetAllProducts().ToList();
            for (int i = 1; i < SecondaryDatasets[0].CutsByAngle.Count; i++)
                SecondaryCuts = SecondaryCuts.Intersect(SecondaryDatasets[0].CutsByAngle[i][0].GetAllProducts()).ToList();
            // Velocity must survive both intersections because its position in each list becomes
            // the velocity index given to Barnes. The two indexes can differ, for example 1 in
            // {DZ, VR} and 0 in {VR}.
            if (!PrimaryCuts.Contains(gt.VelocityProduct) || !SecondaryCuts.Contains(gt.VelocityProduct))
            {
                GURU2.Processing.ParallelTaskManager.RegisterFailed("Dual-Doppler", 2, "Velocity product \"" + gt.VelocityProduct + "\" is not in every cut of both volumes (Gridding tab, Velocity box).");
                return;
            }

            Barnes BarnesPrimary;
            Barnes BarnesSecondary;
            // An exception from either Barnes constructor becomes a failed task entry, and neither
            // grid is queued.
            try
            {
                BarnesPrimary = new Barnes(PrimaryDB.GetDataSeries(), PrimaryDatasets, gt.SelectedBoundingBox, PrimaryCuts, PrimaryCuts.IndexOf(gt.VelocityProduct));
                BarnesSecondary = new Barnes(SecondaryDB.GetDataSeries(), SecondaryDatasets, gt.SelectedBoundingBox, SecondaryCuts, SecondaryCuts.IndexOf(gt.VelocityProduct));
            }
            catch (Exception ex)
            {
                GURU2.Processing.ParallelTaskManager.RegisterFailed("Dual-Doppler", 2, ex.Message);
                return;
            }
            // Every setting is copied from the Gridding tool except MotionCorrect, which is always
            // on for both grids.
            BarnesPrimary.CellSize = gt.CellSize;
            BarnesPrimary.ZLayers = gt.ZLayers;
            BarnesPrimary.ZLayerSpacing = gt.ZLayerSpacing;
            BarnesPrimary.Coarseness = gt.Coarseness;
            BarnesPrimary.SmoothingParameter = gt.SmoothingParameter;
            BarnesPrimary.ConvergenceParameter = gt.ConvergenceParameter;
            BarnesPrimary.Passes = gt.Passes;
            BarnesPrimary.CutoffRadius = gt.CutoffRadius;
            BarnesPrimary.LowestLayer = gt.LowestLayer;
            BarnesPrimary.MotionCorrect = true;
            BarnesPrimary.BaseTime = PrimaryDatasets[0].GetStartTime();
            BarnesPrimary.MotionU = gt.MotionU;
            BarnesPrimary.MotionV = gt.MotionV;
            BarnesPrimary.IgnoreZ = gt.IgnoreZ;
            // Each grid gets its own Clone of the Gridding tool's mask rather than the shared Mask
            // object.
            BarnesPrimary.Mask = gt.Mask.Clone();

            BarnesSecondary.CellSize = gt.CellSize;
            BarnesSecondary.ZLayers = gt.ZLayers;
            BarnesSecondary.ZLayerSpacing = gt.ZLayerSpacing;
            BarnesSecondary.Coarseness = gt.Coarseness;
            BarnesSecondary.SmoothingParameter = gt.SmoothingParameter;
            BarnesSecondary.ConvergenceParameter = gt.ConvergenceParameter;
            BarnesSecondary.Passes = gt.Passes;
            BarnesSecondary.CutoffRadius = gt.CutoffRadius;
            BarnesSecondary.LowestLayer = gt.LowestLayer;
            BarnesSecondary.MotionCorrect = true;
            // The secondary grid also takes the primary volume's start time, so both grids share
            // one BaseTime.
            BarnesSecondary.BaseTime = PrimaryDatasets[0].GetStartTime();
            BarnesSecondary.MotionU = gt.MotionU;
            BarnesSecondary.MotionV = gt.MotionV;
            BarnesSecondary.IgnoreZ = gt.IgnoreZ;
            BarnesSecondary.Mask = gt.Mask.Clone();

            // One bar for each of the two grid subtasks.
            BarnesPrimary.Status = Processing.ParallelTaskManager.Register(BarnesPrimary.Name + " (primary)", 0);
            BarnesSecondary.Status = Processing.ParallelTaskManager.Register(BarnesSecondary.Name + " (secondary)", 0);

            // Storm motion comes from the Gridding tool's motion vector.
            Analysis.DualDoppler.DualDopplerParameters SynthesisArgs = SynthesisParameters.Clone();
            SynthesisArgs.StormU = gt.MotionU;
            SynthesisArgs.StormV = gt.MotionV;

            // Constructing the pair registers its Synthesis progress entry immediately, showing it
            // as waiting.
            PendingDualDopplerTask PendingTask = new PendingDualDopplerTask(BarnesPrimary, BarnesSecondary, SynthesisArgs);
            // Both grids call into the same pair, which is why the callbacks receive the Barnes
            // and compare it with BarnesA and BarnesB.
            BarnesPrimary.Callback = PendingTask.GriddingTaskComplete;
            BarnesSecondary.Callback = PendingTask.GriddingTaskComplete;
            BarnesPrimary.FailureCallback = PendingTask.GriddingTaskFailed;
            BarnesSecondary.FailureCallback = PendingTask.GriddingTaskFailed;

            // The pair is stored and its callbacks wired before either grid reaches the
            // Controller, so whichever grid finishes first already finds them in place.
            PendingDualDopplerTasks.QueueTask(PendingTask);

            Controller.QueueTask(BarnesPrimary);
            Controller.QueueTask(BarnesSecondary);
        }

        /// <summary>
        /// Acts only when ds.Type is 0 and db is the primary or secondary binding with auto-select
        /// on; in every other case nothing changes.
        /// </summary>
        public override void OnChangeDataset(DataBinding db, Dataset ds)
        {
            if (db != null && ds != null && ds.Type == 0)
            {
                RadarVolume rv = ds as RadarVolume;
                Sweep sw = rv.Sweeps[0];

                Label lblSelectedData = null;
                Label lblSelectedDataStartTime = null;
                Label lblSelectedDataDuration = null;

                // The primary is tested first, so a binding that is both primary and secondary
                // with primary auto-select on fills the primary labels.
                if (db == PrimaryDB && PrimaryDBAutoSelect)
                {
                    lblSelectedData = lblDDPrimaryDBSelectedData;
                    lblSelectedDataStartTime = lblDDPrimaryDBDataStartTime;
                    lblSelectedDataDuration = lblDDPrimaryDBDataDuration;
                }
                else if (db == SecondaryDB && SecondaryDBAutoSelect)
                {
                    lblSelectedData = lblDDSecondaryDBSelectedData;
                    lblSelectedDataStartTime = lblDDSecondaryDBDataStartTime;
                    lblSelectedDataDuration = lblDDSecondaryDBDataDuration;
                }

                if (lblSelectedData != null)
                {
                    Threadsafe.UpdateLabel(lblSelectedData, rv.Sweeps.Count().ToString() + " sweeps in " + (1).ToString() + " volume");
                    Threadsafe.UpdateLabel(lblSelectedDataStartTime, rv.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss") + " Z");

                    // The duration is split into whole hours, minutes and seconds. For 3725 s the
                    // hour step takes 1h, leaving 125 s; the minute step takes 2m, leaving 5 s;
                    // the result is "1h 2m 5s ". The tests are strict, so exactly 3600 s shows
                    // "60m 0s " and exactly 60 s shows "60s ". Fractional seconds are truncated.
                    TimeSpan dur = rv.GetEndTime() - rv.GetStartTime();
                    string DurationString = "";
                    if (dur.TotalSeconds > 3600)
                    {
                        int hr = (int)dur.TotalSeconds / 3600;
                        dur = dur.Subtract(new TimeSpan(hr, 0, 0));
                        DurationString = DurationString + hr.ToString() + "h ";
                    }
                    if (dur.TotalSeconds > 60)
                    {
                        int min = (int)dur.TotalSeconds / 60;
                        dur = dur.Subtract(new TimeSpan(0, min, 0));
                        DurationString = DurationString + min.ToString() + "m ";
                    }
                    int s = (int)dur.TotalSeconds;
                    DurationString = DurationString + s.ToString() + "s ";

                    Threadsafe.UpdateLabel(lblSelectedDataDuration, DurationString);
                    // The list is chosen by db alone, primary first, and is replaced with a new
                    // one-volume list rather than appended to.
                    if (db == PrimaryDB)
                    {
                        PrimaryDatasets = new List<RadarVolume>();
                        PrimaryDatasets.Add(rv);
                    }
                    else if (db == SecondaryDB)
                    {
                        SecondaryDatasets = new List<RadarVolume>();
                        SecondaryDatasets.Add(rv);
                    }
                }
            }
        }

        public override void DrawOverlay(GURU2.Rendering.RenderSurface RenderSurface)
        {
            // On the Bounds tab the Bounds tool draws its full editing overlay; on other tabs only
            // the Gridding tool's selected box is drawn, since that is the box Launch grids over.
            if (Tab == "Bounds")
                (BoundsTool.Get() as BoundsTool).DrawOverlay(RenderSurface);
            else
            {
                GriddingTool gt = GriddingTool.Get() as GriddingTool;
                if (gt.SelectedBoundingBox != null)
                    (BoundsTool.Get() as BoundsTool).DrawBoundingBox(RenderSurface, gt.SelectedBoundingBox);
            }
        }

        /// <summary>
        /// Each input hook below forwards to the Bounds tool only on the Bounds tab; elsewhere the
        /// &amp;&amp; short-circuits to false without calling it.
        /// </summary>
        public override bool SuppressDrag()
        {
            return Tab == "Bounds" && (BoundsTool.Get() as BoundsTool).SuppressDrag();
        }

        public override bool SuppressMouseWheel()
        {
            return Tab == "Bounds" && (BoundsTool.Get() as BoundsTool).SuppressMouseWheel();
        }

        /// <summary>
        /// The Bounds tool's return value is passed back unchanged.
        /// </summary>
        public override bool MouseDown()
        {
            return Tab == "Bounds" && (BoundsTool.Get() as BoundsTool).MouseDown();
        }

        public override bool MouseUp()
        {
            return Tab == "Bounds" && (BoundsTool.Get() as BoundsTool).MouseUp();
        }

        public override bool MouseMove(Rendering.RenderSurface RenderSurface)
        {
            return Tab == "Bounds" && (BoundsTool.Get() as BoundsTool).MouseMove(RenderSurface);
        }

        public override bool MouseWheel()
        {
            return Tab == "Bounds" && (BoundsTool.Get() as BoundsTool).MouseWheel();
        }

        public override bool MouseEnter(Rendering.RenderSurface RenderSurface)
        {
            return Tab == "Bounds" && (BoundsTool.Get() as BoundsTool).MouseEnter(RenderSurface);
        }

        public override bool MouseLeave(Rendering.RenderSurface RenderSurface)
        {
            return Tab == "Bounds" && (BoundsTool.Get() as BoundsTool).MouseLeave(RenderSurface);
        }

        public override bool KeyDown()
        {
            return Tab == "Bounds" && (BoundsTool.Get() as BoundsTool).KeyDown();
        }

        public override bool KeyUp()
        {
            return Tab == "Bounds" && (BoundsTool.Get() as BoundsTool).KeyUp();
        }
    }
}
