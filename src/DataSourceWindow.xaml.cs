/*
 * Edits the FTP and NEXRADL2 (GRLevelX) source lists held by DataSourceManager through two list
 * boxes and their detail fields. Each list has a selected index, where -1 means none. The
 * Update...Listbox methods rebuild a list box from the manager's list, and the Update...Interface
 * methods copy the selected source into the fields; both detach their change handlers first so the
 * refresh does not write back. A field edit calls UpdateSelected..., which parses all fields into
 * the source and rebuilds the list. Closing saves the config, hides the window, prepares GRLevelX
 * site windows and reinitializes the manager.
 */
using GURU2.Data;
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace GURU2
{
    /// <summary>
    /// Interaction logic for DataSourceWindow.xaml
    /// </summary>
    public partial class DataSourceWindow : Window
    {
        /// <summary>
        /// Index into DataSourceManager.FTPSources of the source shown in the FTP fields; -1 means
        /// none and disables those fields.
        /// </summary>
        private int SelectedFTPDataSource = -1;
        /// <summary>
        /// Index into DataSourceManager.GRLevelXSources of the source shown in the GRLevelX fields;
        /// -1 means none.
        /// </summary>
        private int SelectedGRLevelXDataSource = -1;

        public DataSourceWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Selects the last entry after creation, then rebuilds the list and fills the fields from
        /// that entry.
        /// </summary>
        private void btnCreateGRX_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DataSourceManager.CreateGRLevelXDataSource();

            SelectedGRLevelXDataSource = DataSourceManager.GRLevelXSources.Count - 1;
            UpdateGRXListbox();
            UpdateGRXInterface();
        }

        private void btnDeleteGRX_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // With nothing selected, nothing is removed. After a removal, an index past the end
            // moves to the new last entry. Deleting index 2 of 3 leaves Count 2, so the selection
            // becomes 1. Deleting index 1 of 3 keeps 1, which is now the next source. Deleting the
            // only source gives -1, which disables the fields.
            if (SelectedGRLevelXDataSource > -1)
            {
                DataSourceManager.GRLevelXSources.RemoveAt(SelectedGRLevelXDataSource);
            }
            if (SelectedGRLevelXDataSource >= DataSourceManager.GRLevelXSources.Count)
            {
                SelectedGRLevelXDataSource = DataSourceManager.GRLevelXSources.Count - 1;
            }
            UpdateGRXListbox();
            UpdateGRXInterface();
        }

        private void lbGRXSources_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The list box reports -1 when nothing is selected, and UpdateGRXInterface treats that
            // as no source.
            SelectedGRLevelXDataSource = lbGRXSources.SelectedIndex;
            UpdateGRXInterface();
        }

        private void UpdateFTPListbox()
        {
            // Detaching first stops Clear and the SelectedIndex assignment from raising
            // SelectionChanged. Otherwise Clear would reset SelectedFTPDataSource to -1 before the
            // saved selection could be restored.
            lbFTPSources.SelectionChanged -= lbFTPSources_SelectionChanged;

            lbFTPSources.Items.Clear();
            foreach (FTPDataSource nds in DataSourceManager.FTPSources)
            {
                string sName = nds.Name;
                // Only an exactly empty name is replaced, so the entry still shows readable text.
                if (sName == "") sName = "(Unnamed)";
                lbFTPSources.Items.Add(sName);
            }
            // The selection is restored by position, so list box order must match
            // DataSourceManager.FTPSources.
            lbFTPSources.SelectedIndex = SelectedFTPDataSource;

            lbFTPSources.SelectionChanged += lbFTPSources_SelectionChanged;
        }

        private void UpdateFTPInterface()
        {
            if (SelectedFTPDataSource > -1)
            {
                txtFTPName.IsEnabled = true;
                txtFTPHost.IsEnabled = true;
                txtFTPPort.IsEnabled = true;
                txtFTPRootDir.IsEnabled = true;
                txtFTPUser.IsEnabled = true;
                txtFTPPass.IsEnabled = true;
                txtFTPInterval.IsEnabled = true;

                // Handlers are off while the fields are filled. Otherwise each assignment would
                // call UpdateSelectedFTP, which reads every field. It would then write a mix of
                // new and old values into the source, for example the new name with the previous
                // source's host.
                txtFTPName.TextChanged -= txtFTPName_TextChanged;
                txtFTPHost.TextChanged -= txtFTPHost_TextChanged;
                txtFTPPort.TextChanged -= txtFTPPort_TextChanged;
                txtFTPRootDir.TextChanged -= txtFTPRootDir_TextChanged;
                txtFTPUser.TextChanged -= txtFTPUser_TextChanged;
                txtFTPPass.PasswordChanged -= txtFTPPass_PasswordChanged;
                txtFTPInterval.TextChanged -= txtFTPInterval_TextChanged;

                FTPDataSource ds = DataSourceManager.FTPSources[SelectedFTPDataSource];
                txtFTPName.Text = ds.Name;
                txtFTPHost.Text = ds.Host;
                txtFTPPort.Text = ds.Port.ToString();
                txtFTPRootDir.Text = ds.RootDirectory;
                txtFTPUser.Text = ds.Username;
                txtFTPPass.Password = ds.Password;
                txtFTPInterval.Text = ds.IntervalSeconds.ToString();

                txtFTPName.TextChanged += txtFTPName_TextChanged;
                txtFTPHost.TextChanged += txtFTPHost_TextChanged;
                txtFTPPort.TextChanged += txtFTPPort_TextChanged;
                txtFTPRootDir.TextChanged += txtFTPRootDir_TextChanged;
                txtFTPUser.TextChanged += txtFTPUser_TextChanged;
                txtFTPPass.PasswordChanged += txtFTPPass_PasswordChanged;
                txtFTPInterval.TextChanged += txtFTPInterval_TextChanged;
            }
            else
            {
                // With no selection, the fields keep their last text but are disabled, so nothing
                // can be typed into a source that is not there.
                txtFTPName.IsEnabled = false;
                txtFTPHost.IsEnabled = false;
                txtFTPPort.IsEnabled = false;
                txtFTPRootDir.IsEnabled = false;
                txtFTPUser.IsEnabled = false;
                txtFTPPass.IsEnabled = false;
                txtFTPInterval.IsEnabled = false;
            }
        }

        private void UpdateGRXListbox()
        {
            // Same detach-rebuild-reattach order as UpdateFTPListbox, so the stored GRLevelX
            // selection survives Clear.
            lbGRXSources.SelectionChanged -= lbGRXSources_SelectionChanged;

            lbGRXSources.Items.Clear();
            foreach (NEXRADL2DataSource nds in DataSourceManager.GRLevelXSources)
            {
                string sName = nds.Name;
                if (sName == "") sName = "(Unnamed)";
                lbGRXSources.Items.Add(sName);
            }
            lbGRXSources.SelectedIndex = SelectedGRLevelXDataSource;

            lbGRXSources.SelectionChanged += lbGRXSources_SelectionChanged;
        }

        private void UpdateGRXInterface()
        {
            if (SelectedGRLevelXDataSource > -1)
            {
                txtGRXName.IsEnabled = true;
                txtGRXURL.IsEnabled = true;
                txtGRXInterval.IsEnabled = true;

                // Detached for the same reason as in UpdateFTPInterface: filling one field must
                // not push the others' stale text into the source.
                txtGRXName.TextChanged -= txtGRXName_TextChanged;
                txtGRXURL.TextChanged -= txtGRXURL_TextChanged;
                txtGRXInterval.TextChanged -= txtGRXInterval_TextChanged;

                NEXRADL2DataSource ds = DataSourceManager.GRLevelXSources[SelectedGRLevelXDataSource];
                txtGRXName.Text = ds.Name;
                txtGRXURL.Text = ds.URL;
                txtGRXInterval.Text = ds.IntervalSeconds.ToString();

                txtGRXName.TextChanged += txtGRXName_TextChanged;
                txtGRXURL.TextChanged += txtGRXURL_TextChanged;
                txtGRXInterval.TextChanged += txtGRXInterval_TextChanged;
            }
            else
            {
                txtGRXName.IsEnabled = false;
                txtGRXURL.IsEnabled = false;
                txtGRXInterval.IsEnabled = false;
            }
        }

        private void UpdateSelectedFTP()
        {
            // Runs on every field change and rewrites every property of the selected source from
            // the fields, not just the one that changed.
            if (SelectedFTPDataSource > -1)
            {
                FTPDataSource ds = DataSourceManager.FTPSources[SelectedFTPDataSource];
                ds.Name = txtFTPName.Text;
                ds.Host = txtFTPHost.Text;
                // 21 stays in place when Convert.ToInt32 throws, for example on an empty field or
                // letters.
                ds.Port = 21;
                try { ds.Port = Convert.ToInt32(txtFTPPort.Text); } catch { }
                ds.RootDirectory = txtFTPRootDir.Text;
                ds.Username = txtFTPUser.Text;
                ds.Password = txtFTPPass.Password;
                ds.IntervalSeconds = 30;
                try { ds.IntervalSeconds = Convert.ToInt32(txtFTPInterval.Text); } catch { }
                // The interval falls back to 30 on unparsable text and is raised to at least 10:
                // "abc" gives 30, "5" gives 10, "45" stays 45. The field still shows what was
                // typed.
                if (ds.IntervalSeconds <= 10) ds.IntervalSeconds = 10;

                // Rebuilds only the list box so a renamed source shows its new name; the fields
                // are not refilled while the user types.
                UpdateFTPListbox();
            }
        }

        private void UpdateSelectedGRLevelX()
        {
            if (SelectedGRLevelXDataSource > -1)
            {
                NEXRADL2DataSource ds = DataSourceManager.GRLevelXSources[SelectedGRLevelXDataSource];
                ds.Name = txtGRXName.Text;
                ds.URL = txtGRXURL.Text;
                // Same interval rules as the FTP sources: 30 when the text does not parse, and
                // never below 10.
                ds.IntervalSeconds = 30;
                try { ds.IntervalSeconds = Convert.ToInt32(txtGRXInterval.Text); } catch { }
                if (ds.IntervalSeconds <= 10) ds.IntervalSeconds = 10;

                UpdateGRXListbox();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Saves before hiding so edits made in the fields are written even though the close
            // itself is cancelled.
            DataSourceManager.WriteConfig();
            e.Cancel = true;
            this.Visibility = System.Windows.Visibility.Hidden;

            // Each GRLevelX source without a selection window gets its site list downloaded here
            // on the UI thread, and then gets its RadarSelectWindow. The lock on the source keeps
            // this from overlapping a TestGRX download of the same source on a pool thread.
            foreach (NEXRADL2DataSource ds in DataSourceManager.GRLevelXSources)
            {
                if (ds.selectWindow == null)
                {
                    lock (ds)
                    {
                        ds.DownloadSites();
                        ds.selectWindow = new RadarSelectWindow(ds);
                    }
                }
            }

            // Called last, after every GRLevelX source has its selection window.
            DataSourceManager.Reinitialize();
        }

        /// <summary>
        /// Each FTP field handler, including the password box, funnels into UpdateSelectedFTP, so
        /// every keystroke is saved to the source.
        /// </summary>
        private void txtFTPName_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSelectedFTP();
        }

        private void txtFTPHost_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSelectedFTP();
        }

        private void txtFTPPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSelectedFTP();
        }

        private void txtFTPRootDir_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSelectedFTP();
        }

        private void txtFTPUser_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSelectedFTP();
        }

        private void txtFTPPass_PasswordChanged(object sender, RoutedEventArgs e)
        {
            UpdateSelectedFTP();
        }

        private void txtFTPInterval_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSelectedFTP();
        }

        /// <summary>
        /// The GRLevelX field handlers all funnel into UpdateSelectedGRLevelX.
        /// </summary>
        private void txtGRXName_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSelectedGRLevelX();
        }

        private void txtGRXURL_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSelectedGRLevelX();
        }

        private void txtGRXInterval_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSelectedGRLevelX();
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // Rebuilding on every activation keeps the lists in step with DataSourceManager each
            // time the window is shown or refocused. The stored selections are reapplied by index.
            UpdateFTPListbox();
            UpdateFTPInterface();
            UpdateGRXListbox();
            UpdateGRXInterface();
        }

        private void lbFTPSources_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reads the index after the user clicks; rebuilds do not reach here because they
            // detach this handler.
            SelectedFTPDataSource = lbFTPSources.SelectedIndex;
            UpdateFTPInterface();
        }

        private void btnCreateFTP_Click(object sender, RoutedEventArgs e)
        {
            // Selects the last entry after creation, matching the GRLevelX create button.
            DataSourceManager.CreateFTPDataSource();

            SelectedFTPDataSource = DataSourceManager.FTPSources.Count - 1;
            UpdateFTPListbox();
            UpdateFTPInterface();
        }

        private void btnDeleteFTP_Click(object sender, RoutedEventArgs e)
        {
            // Follows the same removal and reselection rules as btnDeleteGRX_Click.
            if (SelectedFTPDataSource > -1)
            {
                DataSourceManager.FTPSources.RemoveAt(SelectedFTPDataSource);
            }
            if (SelectedFTPDataSource >= DataSourceManager.FTPSources.Count)
            {
                SelectedFTPDataSource = DataSourceManager.FTPSources.Count - 1;
            }
            UpdateFTPListbox();
            UpdateFTPInterface();
        }

        private void btnFTPTest_Click(object sender, RoutedEventArgs e)
        {
            // Takes the selected source at click time and passes it to a pool thread, so
            // the download does not block the UI.
            int iDatasource = lbFTPSources.SelectedIndex;
            if (iDatasource != -1)
            {
                System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(TestFTP), DataSourceManager.FTPSources[iDatasource]);
            }
        }

        /// <summary>
        /// Runs on a pool thread. It downloads the site list, then shows the site count and at most
        /// the first ten names, or the failure text when no sites came back.
        /// </summary>
        private void TestFTP(object StateInfo)
        {
            FTPDataSource ds = (FTPDataSource)StateInfo;
            ds.DownloadSites();
            string sTestResult = "Unable to download data source sensor names. Please check data source configuration and try again.";
            if (ds.Sites.Count > 0)
            {
                sTestResult = "Found " + ds.Sites.Count.ToString() + " folders which will be interpreted as sensors:\n";
                // Take(10) caps the listing: 25 sites give the count 25 followed by ten names.
                ds.Sites.Take(10).ToList().ForEach(x => { sTestResult += "\n" + x; });
            }
            MessageBox.Show(sTestResult);
        }

        private void btnGRXTest_Click(object sender, RoutedEventArgs e)
        {
            // Reads the list box selection at click time and hands the source object, not the
            // index, to the pool thread.
            int iDatasource = lbGRXSources.SelectedIndex;
            if (iDatasource != -1)
            {
                System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(TestGRX), DataSourceManager.GRLevelXSources[iDatasource]);
            }
        }

        private void TestGRX(object StateInfo)
        {
            NEXRADL2DataSource ds = (NEXRADL2DataSource)StateInfo;
            string sTestResult = "Unable to download data source sensor names. Please check data source configuration and try again.";
            // The lock keeps this download from running at the same time as the one Window_Closing
            // does for the same source.
            lock (ds)
            {
                ds.DownloadSites();
                if (ds.Sites.Count > 0)
                {
                    sTestResult = "Found " + ds.Sites.Count.ToString() + " folders which will be interpreted as sensors:\n";
                    ds.Sites.Take(10).ToList().ForEach(x => { sTestResult += "\n" + x; });
                }
            }
            // Shown after the lock is released, so the source is not held while the message box
            // waits for the user.
            MessageBox.Show(sTestResult);
        }
    }
}
