/*
 * Edits the shared list Placemark.CurrentMarks: it loads the list on open, adds and removes marks,
 * and writes name, latitude and longitude from the text boxes back to the selected mark as the
 * user types. The list box is rebuilt from CurrentMarks after each change, so its index matches
 * SelectedPlacemark. Handlers are detached while the code itself sets selection or box text, so
 * those updates are not read back as edits. Closing saves, regenerates and rerenders, then hides
 * the window instead of closing it, so it can be shown again.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GURU2.GIS;

namespace GURU2
{
    /// <summary>
    /// Interaction logic for PlacemarkWin.xaml
    /// </summary>
    public partial class PlacemarkWindow : Window
    {
        /// <summary>
        /// Index into CurrentMarks, or -1 when nothing is selected.
        /// </summary>
        int SelectedPlacemark = -1;


        public PlacemarkWindow()
        {
            InitializeComponent();

            Placemark.LoadFromFile();
            ClearPlacemarkTextBoxes();
            UpdatePlacemarkTextBoxes();
            UpdatePlacemarkListBox();
        }

        /// <summary>
        /// NegativeInfinity marks an unset coordinate and is shown as an empty box; the invariant
        /// culture keeps "." as the decimal point whatever the user's locale.
        /// </summary>
        private void ConditionalUpdate(TextBox txt, double Value)
        {
            if (Value != double.NegativeInfinity)
                txt.Text = Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            else txt.Text = "";
        }

        /// <summary>
        /// Empty or unparsable text stores NegativeInfinity, so typing just "-" leaves the
        /// coordinate unset until a number is complete.
        /// </summary>
        private void ConditionalRead(TextBox txt, ref double Value)
        {
            if (txt.Text.Length > 0)
            {
                try
                {
                    double v = Convert.ToDouble(txt.Text, System.Globalization.CultureInfo.InvariantCulture);
                    Value = v;
                    return;
                }
                catch { }
            }
            Value = double.NegativeInfinity;
        }

        private void btnAddPlacemark_Click(object sender, RoutedEventArgs e)
        {
            Placemark p = new Placemark();
            Placemark.CurrentMarks.Add(p);
            SelectedPlacemark = Placemark.CurrentMarks.Count - 1;
            ClearPlacemarkTextBoxes();
            UpdatePlacemarkTextBoxes();
            UpdatePlacemarkListBox();
        }

        private void btnRmvPlacemark_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedPlacemark == -1) return;
            Placemark.CurrentMarks.RemoveAt(SelectedPlacemark);
            lbPlacemarks.Items.RemoveAt(SelectedPlacemark);
            // Keeps the selection in range. With three marks, removing index 2 leaves a count of
            // 2, so the selection moves to 1. Removing the only mark gives 0 >= 0, so the
            // selection becomes -1.
            if (SelectedPlacemark >= lbPlacemarks.Items.Count) SelectedPlacemark--;
            ClearPlacemarkTextBoxes();
            UpdatePlacemarkTextBoxes();
            UpdatePlacemarkListBox();
        }

        private void PlacemarkParameters_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every keystroke in any of the three boxes rewrites all three fields of the selected
            // mark, then rebuilds the list so it shows the new name.
            if (SelectedPlacemark >= 0)
            {
                Placemark p = Placemark.CurrentMarks[SelectedPlacemark];
                p.Name = txtPlacemarkName.Text;
                this.ConditionalRead(txtPlacemarkLat, ref p.Latitude);
                this.ConditionalRead(txtPlacemarkLon, ref p.Longitude);
                UpdatePlacemarkListBox();
            }
        }

        private void lbPlacemarks_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Detached so that filling the boxes from the newly selected mark is not written back
            // into it.
            this.DetachPlacemarkHandlers();
            SelectedPlacemark = lbPlacemarks.SelectedIndex;
            UpdatePlacemarkTextBoxes();
            this.AttachPlacemarkHandlers();
        }

        private void UpdatePlacemarkListBox()
        {
            // Unsubscribed so that clearing, refilling and reselecting the list does not re-enter
            // lbPlacemarks_SelectionChanged.
            lbPlacemarks.SelectionChanged -= lbPlacemarks_SelectionChanged;
            lbPlacemarks.Items.Clear();
            foreach (Placemark p in Placemark.CurrentMarks)
            {
                string n = p.Name;
                // Unnamed marks are listed as "Pod " plus their sequence number.
                if (n == "") n = "Pod " + p.SequenceNumber;
                lbPlacemarks.Items.Add(n);
            }
            if (SelectedPlacemark >= 0) lbPlacemarks.SelectedIndex = SelectedPlacemark;
            lbPlacemarks.SelectionChanged += lbPlacemarks_SelectionChanged;
        }

        private void DetachPlacemarkHandlers()
        {
            this.txtPlacemarkLat.TextChanged -= PlacemarkParameters_TextChanged;
            this.txtPlacemarkLon.TextChanged -= PlacemarkParameters_TextChanged;
            this.txtPlacemarkName.TextChanged -= PlacemarkParameters_TextChanged;
        }

        private void UpdatePlacemarkTextBoxes()
        {
            if (SelectedPlacemark == -1)
            {
                ClearPlacemarkTextBoxes();
                return;
            }
            Placemark p = Placemark.CurrentMarks[SelectedPlacemark];
            txtPlacemarkName.Text = p.Name;
            ConditionalUpdate(txtPlacemarkLat, p.Latitude);
            ConditionalUpdate(txtPlacemarkLon, p.Longitude);
        }

        private void ClearPlacemarkTextBoxes()
        {
            txtPlacemarkLat.Text = "";
            txtPlacemarkLon.Text = "";
            txtPlacemarkName.Text = "";
        }

        private void AttachPlacemarkHandlers()
        {
            this.txtPlacemarkLat.TextChanged += PlacemarkParameters_TextChanged;
            this.txtPlacemarkLon.TextChanged += PlacemarkParameters_TextChanged;
            this.txtPlacemarkName.TextChanged += PlacemarkParameters_TextChanged;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Placemark.SaveToFile();
            Placemark.RegeneratePlacemarks();
            Rendering.Renderer.RerenderAll();
            // Cancelling the close and hiding keeps the window reusable; the save, regenerate and
            // rerender steps run on every close attempt.
            e.Cancel = true;
            this.Hide();
        }
    }
}
