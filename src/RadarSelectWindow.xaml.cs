/*
 * Lists every site of a NEXRADL2DataSource with polling and favorite checkboxes, and applies the
 * user's choices when the window is closed. Each RadarEntry's Index equals its position in
 * PollingSources, which the checkbox handlers rely on through the checkbox Tag. On closing, polled
 * sites get an existing or newly created live data series, and unpolled sites that have a series
 * lose it. Favorites are then synced into the source and written out, and the window is hidden
 * rather than closed.
 */
using GURU2.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace GURU2
{
    public class RadarEntry
    {
        public bool Poll { get; set; }
        public bool Favorite { get; set; }
        public string Site { get; set; }
        public string WFO { get; set; }
        public string Location { get; set; }
        public string State { get; set; }
        public int Index { get; set; }
    }

    /// <summary>
    /// Interaction logic for RadarSelectWindow.xaml
    /// </summary>
    public partial class RadarSelectWindow : Window
    {
        public List<RadarEntry> PollingSources = new List<RadarEntry>();
        private NEXRADL2DataSource Source;
        public RadarSelectWindow(NEXRADL2DataSource src)
        {
            InitializeComponent();
            Source = src;
            for (int i = 0; i < src.Sites.Count; i++)
            {
                Radar radar = Data.Metadata.RadarIndex.getRadar(src.Sites[i]);
                if (radar != null)
                {
                    // Poll starts false for every site, so closing without checking a site removes
                    // any live series it already has. Sites known to RadarIndex take its metadata.
                    RadarEntry entry = new RadarEntry { Poll = false, Site = radar.Name, WFO = radar.WFO, Location = radar.Location, State = radar.State, Index = i, Favorite = src.Favorites.Contains(radar.Name) };
                    PollingSources.Add(entry);
                }
                else
                {
                    // Unknown sites fall back to the raw site code for both Site and WFO.
                    RadarEntry entry = new RadarEntry { Poll = false, Site = src.Sites[i], WFO = src.Sites[i], Location = "", State = "", Index = i, Favorite = src.Favorites.Contains(src.Sites[i]) };
                    PollingSources.Add(entry);
                }
            }
            foreach (RadarEntry entry in PollingSources)
            {
                lvRadarSites.Items.Add(entry);
            }
        }

        private void PollingCheckBox_CheckChanged(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            // The Tag is cast to int and used as the index into PollingSources, so it must hold
            // the row's Index. IsChecked.Value throws if the checkbox is in the indeterminate
            // state.
            PollingSources[(int)cb.Tag].Poll = cb.IsChecked.Value;
        }

        private void FavoriteCheckBox_CheckChanged(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            PollingSources[(int)cb.Tag].Favorite = cb.IsChecked.Value;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            List<LiveDataSeries> CreatedDataseries = new List<LiveDataSeries>();
            for (int i = 0; i < PollingSources.Count; i++)
            {
                RadarEntry entry = PollingSources[i];
                // The existing series is looked up for every entry, because both the poll branch
                // and the removal branch need it.
                LiveDataSeries match = DataManager.GetDataseriesByShortname(entry.Site, DataManager.LiveDataSeriesDict) as LiveDataSeries;
                if (entry.Poll)
                {
                    if (match != null)
                        CreatedDataseries.Add(match);
                    else
                    {
                        LiveDataSeries lds = DataManager.CreateGRLevelXLiveDataSeries(Source, entry.Site, Program.winMain) as LiveDataSeries;
                        CreatedDataseries.Add(lds);
                    } 
                }
                else if(match != null)
                {
                    // Clears the selected binding first if it points at the series about to be
                    // removed.
                    if (DataManager.GetSelectedDataBinding() != null)
                    {
                        if (DataManager.GetSelectedDataBinding().GetDataSeries() == match)
                        {
                            DataManager.SetSelectedDataBinding(null);
                        }
                    }

                    DataManager.RemoveDataSeries(match);
                }

                // Favorites are kept as a set: a site is added only if absent and removed only if
                // present.
                if (entry.Favorite)
                {
                    if (!Source.Favorites.Contains(entry.Site))
                        Source.Favorites.Add(entry.Site);
                }
                else
                {
                    if (Source.Favorites.Contains(entry.Site))
                        Source.Favorites.Remove(entry.Site);
                }

            }
            // Persists the updated favorites once, after all entries have been processed.
            DataSourceManager.WriteGRLevelX();
            // Receives only the series for polled sites, including ones that already existed.
            DataManager.AssignUnassignedFrames(CreatedDataseries);
            // Cancelling the close and hiding instead keeps this instance and its PollingSources
            // alive to be shown again.
            e.Cancel = true;
            Hide();
        }
    }
}
