/*
 * Shows a list of string options in a combo box and reports the user's pick through public fields
 * read after the window closes. OK stores the selected index in Result. Cancel sets Canceled and
 * resets Result to -1. Closing the window any other way leaves Result at -1 and Canceled false.
 */
using GURU2.Data;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace GURU2
{
    /// <summary>
    /// Interaction logic for DropdownPromptWindow.xaml
    /// </summary>
    public partial class DropdownPromptWindow : Window
    {
        public bool Canceled = false;

        public int Result = -1;

        public DropdownPromptWindow(string Title, List<string> Options)
        {
            InitializeComponent();

            this.Title = Title;


            Options.ForEach(x =>
            {
                cmbInput.Items.Add(x);
            });
            // Preselects the first option, so pressing OK without choosing anything returns 0.
            cmbInput.SelectedIndex = 0;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = -1;
            Canceled = true;
            Close();
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            Result = cmbInput.SelectedIndex;
            Close();
        }
    }
}
