/*
 * A WPF window whose Setup, Update and ContentRendered handlers do nothing; closing it is
 * cancelled and the window is hidden instead, so one instance can be shown repeatedly.
 */
using SlimDX;
using System;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;

namespace GURU2
{
    /// <summary>
    /// Interaction logic for CoprocessorWindow.xaml
    /// </summary>
    public partial class CoprocessorWindow : Window
    {
        public CoprocessorWindow()
        {
            InitializeComponent();
        }

        public void Setup()
        {

        }

        public void Update()
        {

        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling keeps the window usable, because WPF throws when Show is called on a
            // window that has actually closed.
            e.Cancel = true;
            this.Hide();
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {

        }
    }
}
