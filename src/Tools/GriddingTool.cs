/*
 * Grids one selected radar volume over a chosen bounding box with a single Barnes task, then
 * stores the result in an analysis series named after the sensor. GriddingTool is a singleton that
 * holds the user's selection and every gridding setting. Its Launch validates them, builds and
 * configures the Barnes, and queues it on the Controller with a PendingGriddingTask whose callback
 * writes the finished grid. DualDopplerTool reads the same settings and bounding box when it
 * launches. Bounds-tab input and drawing go to the BoundsTool singleton.
 */
using GURU2;
using GURU2.CUDA;
using GURU2.CUDA.Tasks;
using GURU2.Data;
using GURU2.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GURU2.Tools
{
    public static class PendingGriddingTasks
    {
        /// <summary>
        /// Keeps a reference to each queued task, keyed by its SequenceNumber from an increasing
        /// static counter, so Add meets no duplicate key while the counter grows.
        /// </summary>
        private static Dictionary<int, PendingGriddingTask> PendingTasks = new Dictionary<int, PendingGriddingTask>();

        public static void QueueTask(PendingGriddingTask Task)
        {
            PendingTasks.Add(Task.SequenceNumber, Task);
        }
    }

    public class PendingGriddingTask
    {
        /// <summary>
        /// Shared by all instances; each constructor takes the current value and then increments
        /// it, so tasks are numbered 0, 1, 2 in creation order.
        /// </summary>
        private static int CurrentSequenceNumber = 0;

        public readonly int SequenceNumber = -1;

        /// <summary>
        /// The grid this task writes out; the completion callback reads its DataSource and results.
        /// </summary>
        public Barnes BarnesTask;

        public PendingGriddingTask(Barnes inTask)
        {
            SequenceNumber = CurrentSequenceNumber;
            CurrentSequenceNumber++;
            BarnesTask = inTask;
        }

        /// <summary>
        /// Runs when the grid finishes and works on BarnesTask, not on the argument. The series
        /// "&lt;sensor&gt; Grid" is reused when exactly one exists and created when none does.
        /// Several matches throw; that exception is not caught here, so it reaches whoever invoked
        /// the callback and no dataset is stored.
        /// </summary>
        public void GriddingTaskComplete(Barnes CompletedTask)
        {
            string SeriesName = BarnesTask.DataSource.SensorName + " Grid";
            List<DataSeries> Eligible = DataManager.GetEligibleAnalysisSeries(SeriesName);
            AnalysisDataSeries BarnesAnalysis = null;
            if (Eligible.Count > 1)
                throw new InvalidOperationException("More than one analysis series is named \"" + SeriesName + "\".");
            if (Eligible.Count == 1)
                BarnesAnalysis = Eligible[0] as AnalysisDataSeries;
            else
                BarnesAnalysis = DataManager.CreateAnalysisDataSeries(SeriesName, Program.winMain) as AnalysisDataSeries;

            Dataset gridded = GriddedDataset.FromBarnesResults(BarnesTask.DataSource, BarnesTask);
            BarnesAnalysis.AddOrUpdateDataset(gridded);
        }
    }

    public class GriddingTool : Tool
    {
        public System.Windows.Controls.ComboBox cbGriddingDB;
        public System.Windows.Controls.ComboBox cbGriddingBB;
        public System.Windows.Controls.SelectionChangedEventHandler cbGriddingDB_SelectionChanged;

        public RadioButton rbGriddingAutomatic;
        public RadioButton rbGriddingManual;
        public Button btnGriddingSelectData;
        public Label lblGriddingSelectedData;
        public Label lblGriddingDataStartTime;
        public Label lblGriddingDataDuration;

        public Button btnLaunchGridding;

        private DataBinding SelectedDataBinding = null;
        /// <summary>
        /// DualDopplerTool grids over this same box and rejects its launch while it is null.
        /// </summary>
        public BoundingBox SelectedBoundingBox = null;
        /// <summary>
        /// Replaced by OnChangeDataset with a one-volume list when automatic selection is on; while
        /// null, Launch rejects.
        /// </summary>
        private List<RadarVolume> SelectedDatasets = null;

        private static GriddingTool Instance = new GriddingTool();

        // Advanced gridding arguments.
        public double CellSize = 100;
        public int ZLayers = 1;
        public double ZLayerSpacing = 100;
        public double Coarseness = 250;
        public double SmoothingParameter = 1.33;
        public double ConvergenceParameter = 0.30;
        public int Passes = 2;
        public double CutoffRadius = 1000.0;
        public double LowestLayer = 0.0;
        public bool MotionCorrect = true;
        public double MotionU = 0.0;
        public double MotionV = 0.0;
        public bool IgnoreZ = false;

        // Coverage masking. Cloned into each queued Barnes so the mask a launch
        // records is the one it used.
        public CoverageMaskOptions Mask = new CoverageMaskOptions();

        public string ReflectivityProduct = "DZ";
        /// <summary>
        /// Its position in the intersected product list becomes the velocity index given to Barnes,
        /// here and in DualDopplerTool; a name absent from the list gives index -1.
        /// </summary>
        public string VelocityProduct = "VR";

        public static GURU2.Tools.Tool Get()
        {
            return Instance;
        }

        public override void OnSelect()
        {
            btnLaunchGridding.Visibility = System.Windows.Visibility.Visible;
            ToolCursor = System.Windows.Input.Cursors.Arrow;
        }

        public override void OnChangeTab(int NewTab, string Tab)
        {
            ToolCursor = System.Windows.Input.Cursors.Arrow;
            base.OnChangeTab(NewTab, Tab);
        }

        /// <summary>
        /// The current dataset is replayed through OnChangeDataset so the labels and
        /// SelectedDatasets follow the new binding at once; with automatic selection off, the
        /// replay changes nothing.
        /// </summary>
        public void SetDataBinding(DataBinding db)
        {
            SelectedDataBinding = db;
            if (db != null)
                OnChangeDataset(db, db.GetSelectedDataset());
        }

        public DataBinding GetSelectedDataBinding()
        {
            return SelectedDataBinding;
        }

        public void Launch()
        {
            // Reject at launch, with the reason recorded as a failed task.
            string RejectReason = null;
            // Checks run in order and only the first failure is reported. For example, CellSize 0
            // together with IgnoreZ and 3 layers reports the positivity reason, not the Ignore Z
            // one.
            if (SelectedDataBinding == null || SelectedDatasets == null || SelectedDatasets.Count == 0)
                RejectReason = "No radar volume is selected (Data tab).";
            else if (SelectedBoundingBox == null)
                RejectReason = "No bounding box is selected.";
            else if (CellSize <= 0 || ZLayers < 1 || ZLayerSpacing <= 0 || Passes < 1)
                RejectReason = "Cell size, layer count, layer spacing and passes must be positive.";
            else if (IgnoreZ && ZLayers > 1)
                RejectReason = "Ignore Z needs a single layer.";
            else if (IgnoreZ && SelectedDatasets.Count > 1)
                RejectReason = "Ignore Z needs a single input volume.";

            if (RejectReason != null)
            {
                GURU2.Processing.ParallelTaskManager.RegisterFailed("Gridding", 2, RejectReason);
                return;
            }

            // Input products are intersected over the volume's cuts.
            List<string> InputProducts = SelectedDatasets[0].CutsByAngle[0][0].GetAllProducts().ToList();
            // Only the first volume and the first entry of each angle group are examined. Cuts
            // with {DZ, VR, SW} and {VR, SW} leave {VR, SW}, and with VelocityProduct "VR" the
            // index passed below is 0.
            for (int i = 1; i < SelectedDatasets[0].CutsByAngle.Count; i++)
                InputProducts = InputProducts.Intersect(SelectedDatasets[0].CutsByAngle[i][0].GetAllProducts()).ToList();
            // An empty intersection is rejected before any Barnes is built.
            if (InputProducts.Count == 0)
            {
                GURU2.Processing.ParallelTaskManager.RegisterFailed("Gridding", 2, "No product is present in every cut of the selected volume.");
                return;
            }

            // A bad product name or index trips the Barnes constructor's
            // exception and nothing is queued.
            Barnes newBarnes;
            try
            {
                newBarnes = new Barnes(SelectedDataBinding.GetDataSeries(), SelectedDatasets, SelectedBoundingBox, InputProducts, InputProducts.IndexOf(VelocityProduct));
            }
            catch (Exception ex)
            {
                GURU2.Processing.ParallelTaskManager.RegisterFailed("Gridding", 2, ex.Message);
                return;
            }

            // Gridding arguments: cell size, layers, coarseness, smoothing,
            // convergence, passes, cutoff radius, lowest layer, motion vector,
            // ignore-Z.
            newBarnes.CellSize = CellSize;
            newBarnes.ZLayers = ZLayers;
            newBarnes.ZLayerSpacing = ZLayerSpacing;
            newBarnes.Coarseness = Coarseness;
            newBarnes.SmoothingParameter = SmoothingParameter;
            newBarnes.ConvergenceParameter = ConvergenceParameter;
            newBarnes.Passes = Passes;
            newBarnes.CutoffRadius = CutoffRadius;
            newBarnes.LowestLayer = LowestLayer;
            // Unlike the dual-Doppler launch, MotionCorrect follows this tool's own setting.
            newBarnes.MotionCorrect = MotionCorrect;
            newBarnes.MotionU = MotionU;
            newBarnes.MotionV = MotionV;
            newBarnes.IgnoreZ = IgnoreZ;
            newBarnes.Mask = Mask.Clone();
            // Base time for winds follows the selected volumes.
            newBarnes.BaseTime = SelectedDatasets[0].GetStartTime();

            // The callback is set and the task stored before the Controller receives the Barnes,
            // so both are in place however quickly the grid finishes.
            PendingGriddingTask PendingTask = new PendingGriddingTask(newBarnes);
            newBarnes.Callback = PendingTask.GriddingTaskComplete;

            PendingGriddingTasks.QueueTask(PendingTask);
            Controller.QueueTask(newBarnes);
        }

        public override void OnChangeDataset(DataBinding db, Dataset ds)
        {
            // Only radar volumes are handled, and only in automatic mode; in manual mode the
            // labels and SelectedDatasets stay as they were.
            if (db != null && ds != null && ds.Type == DatasetType.RadarVolume)
            {
                RadarVolume rv = ds as RadarVolume;
                Sweep sw = rv.Sweeps[0];

                if (rbGriddingAutomatic.IsChecked.Value)
                {
                    Threadsafe.UpdateLabel(lblGriddingSelectedData, rv.Sweeps.Count().ToString() + " sweeps in " + (1).ToString() + " volume");
                    Threadsafe.UpdateLabel(lblGriddingDataStartTime, rv.GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss") + " Z");

                    // Same split as in the dual-Doppler tool: 7265 s gives "2h 1m 5s ", and an
                    // exact boundary such as 3600 s gives "60m 0s ".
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

                    Threadsafe.UpdateLabel(lblGriddingDataDuration, DurationString);
                    // The list is replaced, not appended to, so it holds only the latest volume.
                    SelectedDatasets = new List<RadarVolume>();
                    SelectedDatasets.Add(rv);
                }
            }
        }

        /// <summary>
        /// Rebuilds the list from the Bounds tool on every call. Items read "Name (sequence)", for
        /// example "Unnamed (3)" for a box with an empty name, and carry the box in Tag. The
        /// current selection is re-selected by sequence number. If SelectedBoundingBox is not in
        /// the new list, including when it is null, the selection is cleared.
        /// </summary>
        public void UpdateBoundsCombobox()
        {
            cbGriddingBB.Items.Clear();

            List<BoundingBox> AllBoundingBoxes = (BoundsTool.Get() as BoundsTool).GetAllBoundingBoxes();
            for (int i = 0; i < AllBoundingBoxes.Count; i++)
            {
                string bbname = AllBoundingBoxes[i].Name;
                if (bbname == "")
                    bbname = "Unnamed";
                bbname = bbname + " (" + AllBoundingBoxes[i].SequenceNumber.ToString() + ")";

                System.Windows.Controls.ComboBoxItem bbitem = new System.Windows.Controls.ComboBoxItem();
                bbitem.Content = bbname;
                bbitem.Tag = AllBoundingBoxes[i];
                cbGriddingBB.Items.Add(bbitem);

                if (SelectedBoundingBox != null && SelectedBoundingBox.SequenceNumber == AllBoundingBoxes[i].SequenceNumber)
                    cbGriddingBB.SelectedIndex = i;
            }

            if (!AllBoundingBoxes.Contains(SelectedBoundingBox))
            {
                SelectedBoundingBox = null;
                cbGriddingBB.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// The Bounds tab shows the Bounds tool's full overlay; other tabs draw only the selected
        /// box, if there is one.
        /// </summary>
        public override void DrawOverlay(GURU2.Rendering.RenderSurface RenderSurface)
        {
            if (Tab == "Bounds")
                (BoundsTool.Get() as BoundsTool).DrawOverlay(RenderSurface);
            else
            {
                if (SelectedBoundingBox != null)
                    (BoundsTool.Get() as BoundsTool).DrawBoundingBox(RenderSurface, SelectedBoundingBox);
            }
        }

        /// <summary>
        /// Input hooks below forward to the Bounds tool only on the Bounds tab, passing back its
        /// result, and return false elsewhere without calling it.
        /// </summary>
        public override bool SuppressDrag()
        {
            return Tab == "Bounds" && (BoundsTool.Get() as BoundsTool).SuppressDrag();
        }

        public override bool SuppressMouseWheel()
        {
            return Tab == "Bounds" && (BoundsTool.Get() as BoundsTool).SuppressMouseWheel();
        }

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
