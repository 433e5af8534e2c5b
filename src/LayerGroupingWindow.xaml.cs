/*
 * Lets the user regroup a DataSeries's radar datasets into single sweeps or multi-layer volumes.
 * UpdateListBoxes splits ManagedSeries.Datasets by layer count into two list boxes, and each
 * item's Tag holds its RadarVolume. The buttons read selections back through those tags, remove
 * the originals from the series, add the merged or split results, and then rebuild the lists.
 * After a manual merge, AutoVolumize looks through the remaining sweeps for runs whose angles
 * match the new volume and merges those the same way.
 */
using GURU2.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace GURU2
{
    /// <summary>
    /// Interaction logic for LayerGroupingWindow.xaml
    /// </summary>
    public partial class LayerGroupingWindow : Window
    {
        /// <summary>
        /// The series is edited in place: every button change is applied to it immediately, and OK
        /// and Cancel both only close the window.
        /// </summary>
        private DataSeries ManagedSeries;

        public LayerGroupingWindow(DataSeries ds)
        {
            InitializeComponent();

            this.Topmost = true;
            this.ManagedSeries = ds;
            UpdateListBoxes();
        }

        private void UpdateListBoxes()
        {
            List<Dataset> Singles = new List<Dataset>();
            List<Dataset> Multis = new List<Dataset>();

            foreach (Dataset s in ManagedSeries.Datasets)
            {
                // Only a layer count above one counts as a volume; datasets with one layer or zero
                // layers are listed as sweeps. Each dataset is then cast to RadarVolume.
                if (s.GetLayerCount() > 1)
                    Multis.Add(s);
                else
                    Singles.Add(s);
            }

            SweepsListBox.Items.Clear();
            foreach(Dataset s in Singles)
            {
                RadarVolume Vol = s as RadarVolume;
                DateTime dt = Vol.GetStartTime();
                double ang = Vol.Cuts[0].FixedAngle;

                ListBoxItem LBI = new ListBoxItem();
                // For example, "0.50° - 12:34:56".
                LBI.Content = ang.ToString("0.00") + "° - " + dt.ToString("HH:mm:ss");
                LBI.Tag = Vol;
                SweepsListBox.Items.Add(LBI);
            }

            VolumesListBox.Items.Clear();
            foreach (Dataset s in Multis)
            {
                RadarVolume Vol = s as RadarVolume;
                DateTime dt = Vol.GetStartTime();
                double ang = Vol.Cuts[0].FixedAngle;

                ListBoxItem LBI = new ListBoxItem();
                // Shows the start time and the cut count, for example "12:34:56 (14)".
                LBI.Content = dt.ToString("HH:mm:ss") + " (" + Vol.Cuts.Count.ToString() + ")";
                LBI.Tag = Vol;
                VolumesListBox.Items.Add(LBI);
            }
        }

        private void ButtonMakeVolume_Click(object sender, RoutedEventArgs e)
        {
            List<RadarVolume> Selected = GetSelectedVolumes(SweepsListBox);
            RadarVolume NV = MakeVolume(Selected);
            if (NV != null)
            {
                ManagedSeries.AddDataset(NV);
                // The lists must be refreshed before AutoVolumize, because it reads the remaining
                // sweeps from SweepsListBox, which still shows the just-merged sweeps until
                // rebuilt.
                UpdateListBoxes();
                AutoVolumize(NV);
                UpdateListBoxes();
            }
        }

        private void ButtonMakeSweeps_Click(object sender, RoutedEventArgs e)
        {
            List<RadarVolume> Selected = GetSelectedVolumes(VolumesListBox);
            foreach (RadarVolume RV in Selected)
            {
                ManagedSeries.RemoveDataset(RV);
            }
            // All selected volumes leave the series before any of their cuts are re-added as
            // single-cut volumes.
            foreach(RadarVolume RV in Selected)
            {
                foreach(Cut C in RV.Cuts)
                {
                    // Index fields are reset because each cut becomes the only cut of its own new
                    // volume.
                    C.Index = 0;
                    C.LayerIndex = 0;
                    C.IndexWithinLayer = 0;
                    var c = new List<Cut>();
                    c.Add(C);
                    var f = new List<double>();
                    f.Add(C.FixedAngle);
                    var newsweep = RadarVolume.FromCuts(c, f);
                    ManagedSeries.AddDataset(newsweep);

                }
            }
            UpdateListBoxes();
        }

        /// <summary>
        /// Removes the inputs from the series and returns the merged volume without adding it; the
        /// caller adds it.
        /// </summary>
        private RadarVolume MakeVolume(List<RadarVolume> ToVolumize)
        {
            foreach(RadarVolume RV in ToVolumize)
            {
                ManagedSeries.RemoveDataset(RV);
            }
            RadarVolume NV = RadarVolume.FromMerger(ToVolumize);
            return NV;
        }

        private void AutoVolumize(RadarVolume rv)
        {
            var reqAngles = rv.FixedAngles;
            var aggregateSweeps = GetAllVolumes(SweepsListBox);

            // Slides a window of reqAngles.Count consecutive sweeps through the list. For example,
            // 10 sweeps and 3 angles give start positions 0 through 7. With fewer sweeps than
            // angles, the loop does not run.
            for (int n = 0; n < aggregateSweeps.Count - reqAngles.Count + 1; n++)
            {
                List<double> diffs = new List<double>();

                for (int i = 0; i < reqAngles.Count; i++)
                {
                    // Rounds each angle to one decimal before comparing, so 0.48 becomes (int)5.3
                    // = 5, which gives 0.5.
                    double curval = ((int)(aggregateSweeps[n + i].Cuts[0].FixedAngle * 10 + 0.5)) / 10d;
                    diffs.Add(Math.Abs(curval - reqAngles[i]));
                }

                // Compares the mean difference, not each one. Differences of 0.0, 0.1 and 0.4
                // average 0.167 and still match.
                if (diffs.Average() <= 0.2)
                {
                    var peelVols = new List<RadarVolume>();
                    for (int i = 0; i < reqAngles.Count; i++)
                    {
                        // Always takes index n, because each RemoveAt shifts the next sweep into
                        // that slot.
                        peelVols.Add(aggregateSweeps[n]);
                        ManagedSeries.RemoveDataset(aggregateSweeps[n]);
                        aggregateSweeps.RemoveAt(n);
                    }

                    var newVolume = MakeVolume(peelVols);
                    if (newVolume != null) ManagedSeries.AddDataset(newVolume);

                    // Together with the loop increment, this retries the same start position
                    // against the sweeps that shifted into it.
                    n--;
                }
            }
        }

        private List<RadarVolume> GetSelectedVolumes(ListBox LB)
        {
            var rvs = new List<RadarVolume>();
            // The RadarVolume is recovered from the Tag set in UpdateListBoxes.
            foreach(ListBoxItem i in LB.SelectedItems)
            {
                rvs.Add(i.Tag as RadarVolume);
            }
            return rvs;
        }

        private List<RadarVolume> GetAllVolumes(ListBox LB)
        {
            var rvs = new List<RadarVolume>();
            foreach (ListBoxItem i in LB.Items)
            {
                rvs.Add(i.Tag as RadarVolume);
            }
            return rvs;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ButtonCN_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
