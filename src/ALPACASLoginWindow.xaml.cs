/*
 * Collects a username and password and runs authentication on a thread-pool thread, which keeps
 * the window responsive. Status text, re-enabling the button and closing are all sent back to the
 * UI thread through the Dispatcher. The Status field is written by the worker and read by
 * UpdateStatusLabel on the UI thread, so each write is followed by an Invoke before the next one.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace GURU2
{
    /// <summary>
    /// Interaction logic for ALPACASLoginWindow.xaml
    /// </summary>
    public partial class ALPACASLoginWindow : Window
    {
        /// <summary>
        /// Shared between the worker and the UI thread; set just before each Invoke of
        /// UpdateStatusLabel.
        /// </summary>
        string Status = "";

        public ALPACASLoginWindow(string username, bool remember)
        {
            InitializeComponent();
            txtUsername.Text = username;
            ckbStaySignedIn.IsChecked = remember;
        }

        private void btnSignIn_Click(object sender, RoutedEventArgs e)
        {
            if (txtUsername.Text.Length == 0 || txtPassword.Password.Length == 0)
            {
                return;
            }
            // Becomes 1 or 0 as an int, because DoSignIn unboxes it with an (int) cast.
            int PersistValue = ckbStaySignedIn.IsChecked.Value ? 1 : 0;
            // QueueUserWorkItem passes a single state object, so the values are packed in the
            // order username, password, flag that DoSignIn unpacks.
            object[] fields = { txtUsername.Text, txtPassword.Password, PersistValue };
            // Blocks a second sign-in while one runs; it is re-enabled only when authentication
            // fails.
            btnSignIn.IsEnabled = false;
            System.Threading.ThreadPool.QueueUserWorkItem(this.DoSignIn, fields);
        }

        private void DoSignIn(object StateInfo)
        {
            object[] fields = (object[])StateInfo;
            string[] credentials = { (string)fields[0], (string)fields[1] };
            int PersistValue = (int)fields[2];
            this.Status = "authenticating...";
            this.Dispatcher.Invoke(new Action(UpdateStatusLabel));
            string ret = GURU.Core.ALPACAS.Client.Authenticate(credentials[0], credentials[1], PersistValue);
            // A non-null result is shown as the status message; null means success and closes the
            // window.
            if (ret != null)
            {
                this.Status = ret;
                this.Dispatcher.Invoke(new Action(UpdateStatusLabel));
                this.Dispatcher.Invoke(new Action(EnableSignInButton));
                return;
            }
            this.Dispatcher.Invoke(new Action(Close));
        }

        private void UpdateStatusLabel()
        {
            lblStatus.Content = Status;
        }

        private void EnableSignInButton()
        {
            btnSignIn.IsEnabled = true;
        }
    }
}
