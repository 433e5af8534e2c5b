/*
 * Manages streaming hosts and their credentials, held in StreamingTargetManager. Its Hosts,
 * APIKeys, Usernames, Passwords, HostSensorsByID and HostSecretsByID are indexed here by host
 * position. A tree lists each host with its sensors. Clicking a node records SelectedHost and
 * SelectedSensor from the node's tag and fills the credential boxes, and the update buttons write
 * those boxes back. Updating the key also calls BeginGetSensors. Closing hides the window and
 * saves the hosts file.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GURU2.Exports;

namespace GURU2
{
    /// <summary>
    /// Interaction logic for StreamingTargets.xaml
    /// </summary>
    public partial class StreamingTargetWindow : Window
    {
        public StreamingTargetWindow()
        {
            InitializeComponent();
        }

        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.Hide();
            e.Cancel = true;
            StreamingTargetManager.SaveHostsFile();
        }

        void UpdateHostsBox()
        {
            // Rebuilds the host list from StreamingTargetManager.Hosts; the tree is rebuilt
            // separately by PopulateTreeview.
            lbHosts.Items.Clear();
            foreach (string h in StreamingTargetManager.Hosts)
            {
                lbHosts.Items.Add(h);
            }
        }

        /// <summary>
        /// SelectedHost is a position in Hosts; SelectedSensor is a sensor ID key, not a position.
        /// Both use -1 for none.
        /// </summary>
        int SelectedHost = -1;
        int SelectedSensor = -1;

        private void btnAddHost_Click(object sender, RoutedEventArgs e)
        {
            Uri u;
            if (Uri.TryCreate(txtAddHost.Text, UriKind.Absolute, out u) &&
                (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
            {
                StreamingTargetManager.AddHost(u.AbsoluteUri);
            }
            else
            {
                MessageBox.Show("Please enter a valid URL:\nhttp://example.com/folder");
            }
            // The host list is refreshed whether or not a host was added; the tree is not rebuilt
            // here.
            this.Dispatcher.Invoke(new Action(UpdateHostsBox));
        }

        /// <summary>
        /// Each node's Tag holds {host index, sensor ID}, with -1 meaning the host itself. A host
        /// with no sensors gets a placeholder child that behaves like a click on the host.
        /// </summary>
        public void PopulateTreeview()
        {
            tviStreamingTargets.Items.Clear();
            for (int i = 0; i < StreamingTargetManager.Hosts.Count; ++i)
            {
                var tviHost = new TreeViewItem();
                tviHost.Header = StreamingTargetManager.Hosts[i];
                foreach (var kvp in StreamingTargetManager.HostSensorsByID[i])
                {
                    var tviSensor = new TreeViewItem();
                    tviSensor.Header = kvp.Value; // name
                    tviSensor.Tag = new object[] { i, kvp.Key }; // sensor id
                    tviSensor.PreviewMouseUp += HostSensor_PreviewMouseUp;
                    tviHost.Items.Add(tviSensor);
                }
                if (StreamingTargetManager.HostSensorsByID[i].Count == 0)
                {
                    var tviSensor = new TreeViewItem();
                    tviSensor.Header = "(no sensors available)";
                    tviSensor.Tag = new object[] { i, -1 }; // sensor id
                    tviSensor.PreviewMouseUp += Host_PreviewMouseUp;
                    tviHost.Items.Add(tviSensor);
                }
                tviHost.IsExpanded = true;
                tviHost.PreviewMouseUp += Host_PreviewMouseUp;
                tviHost.Tag = new object[] { i, -1 };
                tviStreamingTargets.Items.Add(tviHost);
            }
        }

        /// <summary>
        /// Selects the host only: the salt box is cleared and its button disabled, since salts are
        /// stored per sensor.
        /// </summary>
        private void Host_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            int idx = (int)((sender as TreeViewItem).Tag as object[])[0];
            SelectedHost = idx;
            SelectedSensor = -1;
            txtAPIKey.Text = StreamingTargetManager.APIKeys[SelectedHost];
            txtFTPUsername.Text = StreamingTargetManager.Usernames[SelectedHost];
            txtFTPPassword.Password = StreamingTargetManager.Passwords[SelectedHost];
            txtSecretSalt.Password = "";
            btnUpdateKey.IsEnabled = true;
            btnUpdateSalt.IsEnabled = false;
        }

        /// <summary>
        /// PreviewMouseUp tunnels from the host item down to the sensor item, so the host handler
        /// runs first and this one last, leaving the sensor selected.
        /// </summary>
        private void HostSensor_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            object[] idxs = (sender as TreeViewItem).Tag as object[];
            int H = (int)idxs[0]; // host index
            int S = (int)idxs[1]; // sensor ID
            SelectedHost = H;
            SelectedSensor = S;
            txtAPIKey.Text = StreamingTargetManager.APIKeys[H];
            txtFTPUsername.Text = StreamingTargetManager.Usernames[H];
            txtFTPPassword.Password = StreamingTargetManager.Passwords[H];
            txtSecretSalt.Password = "";
            string val = "";
            // A sensor with no stored salt leaves the box empty.
            if (StreamingTargetManager.HostSecretsByID[H].TryGetValue(S, out val))
            {
                txtSecretSalt.Password = val;
            }
            btnUpdateKey.IsEnabled = true;
            btnUpdateSalt.IsEnabled = true;
        }

        private void txtAPIKey_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void txtSecretSalt_PasswordChanged(object sender, RoutedEventArgs e)
        {

        }

        private void btnUpdateSalt_Click(object sender, RoutedEventArgs e)
        {
            // Saves only a non-empty salt, and only for a host still in range and a sensor that
            // host lists; an entry is created first if the sensor has none.
            if (txtSecretSalt.Password.Length == 0)
            {
                return;
            }
            if (SelectedHost == -1 || SelectedHost >= StreamingTargetManager.Hosts.Count)
            {
                return;
            }
            if (SelectedSensor == -1 || !StreamingTargetManager.HostSensorsByID[SelectedHost].ContainsKey(SelectedSensor))
            {
                return;
            }
            if (!StreamingTargetManager.HostSecretsByID[SelectedHost].ContainsKey(SelectedSensor))
            {
                StreamingTargetManager.HostSecretsByID[SelectedHost].Add(SelectedSensor, "");
            }
            StreamingTargetManager.HostSecretsByID[SelectedHost][SelectedSensor] = txtSecretSalt.Password;
        }

        private void btnUpdateKey_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedHost == -1 || SelectedHost >= StreamingTargetManager.Hosts.Count)
            {
                return;
            }
            // All three credentials are saved together, then sensors are requested again with
            // them.
            StreamingTargetManager.APIKeys[SelectedHost] = txtAPIKey.Text;
            StreamingTargetManager.Usernames[SelectedHost] = txtFTPUsername.Text;
            StreamingTargetManager.Passwords[SelectedHost] = txtFTPPassword.Password;
            StreamingTargetManager.BeginGetSensors();
        }

        private void tviStreamingTargets_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {

        }

        private void RemoveHost_Click(object sender, RoutedEventArgs e)
        {
            // Removal uses the host list box selection, not the tree selection.
            int r = lbHosts.SelectedIndex;
            if (r == -1) return;
            StreamingTargetManager.RemoveHost(r);
            // Positions shift after removal, so both selections are cleared and the buttons are
            // disabled until a node is clicked again.
            SelectedHost = -1;
            SelectedSensor = -1;
            btnUpdateKey.IsEnabled = false;
            btnUpdateSalt.IsEnabled = false;
            this.Dispatcher.Invoke(new Action(UpdateHostsBox));
            this.Dispatcher.Invoke(new Action(PopulateTreeview));
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs whenever the window is shown or hidden.
            this.Dispatcher.Invoke(new Action(UpdateHostsBox));
        }
    }
}
