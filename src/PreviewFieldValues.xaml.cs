/*
 * Shows the unique values of one field, one per line, with the field name in the title; closing
 * hides the window so the same instance can be updated and shown again. PVWUpdateDelegate matches
 * the signature of Update.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace GURU2
{
    /// <summary>
    /// Interaction logic for PreviewFieldValues.xaml
    /// </summary>
    public partial class PreviewValuesWindow : Window
    {
        public delegate void PVWUpdateDelegate(string FieldName, List<string> Values);

        public PreviewValuesWindow()
        {
            InitializeComponent();
        }

        public void Update(string FieldName, List<string> Values)
        {
            this.Title = FieldName + " - Unique Values";
            StringBuilder sb = new StringBuilder(5000);
            foreach (string val in Values)
            {
                sb.AppendLine(val);
            }
            // A list of exactly 100 values is treated as cut at that limit and gets a marker line.
            if (Values.Count == 100)
            {
                sb.AppendLine("[LIMIT 100]");
            }
            txt.Text = sb.ToString();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            this.Hide();
        }
    }
}
