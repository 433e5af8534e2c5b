/*
 * Lets the user create and remove instances of loaded color palettes, and edit each instance's
 * comments and assignment lines. The instance list box is rebuilt from
 * ColorPaletteManager.PaletteInstances in order, so a list position equals an instance index.
 * Text-box edits are committed to the previously selected instance when the selection changes or
 * OK is pressed. A commit clears the manager's cache and writes the configuration. Cancel closes
 * without committing the boxes' current text.
 */
using GURU2.Rendering;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GURU2
{
    /// <summary>
    /// Interaction logic for PaletteWin.xaml
    /// </summary>
    public partial class PaletteWindow : Window
    {
        /// <summary>
        /// Index into PaletteInstances, or -1 for none; it keeps the old selection so edits can be
        /// saved before switching.
        /// </summary>
        int SelectedInstance = -1;

        public PaletteWindow()
        {
            InitializeComponent();

            foreach (ColorPalette CPal in ColorPaletteManager.Palettes.Values)
            {
                AvailablePalettes.Items.Add(CPal.FileName);
            }

            if (AvailablePalettes.Items.Count > 0)
            {
                AvailablePalettes.SelectedIndex = 0;
            }

            UpdateInstanceBox(-1);
        }

        private void InstantiatePalette_Button_Click(object sender, RoutedEventArgs e)
        {
            if (AvailablePalettes.SelectedItem == null) return;
            string FileName = AvailablePalettes.SelectedItem.ToString();
            if (ColorPaletteManager.Palettes.ContainsKey(FileName))
            {
                ColorPaletteInstance palInst = ColorPaletteManager.Palettes[FileName].GetInstance();
                ColorPaletteManager.PaletteInstances.Add(palInst);
                // The new instance is appended, so its index is Count - 1, and the rebuilt list
                // selects it.
                int index = ColorPaletteManager.PaletteInstances.Count - 1;
                UpdateInstanceBox(index);
                Print("Created palette instance: " + palInst.ColorPalette.FileName);
            }
        }

        private void UnInstantiatePalette_Button_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedInstance == -1) return;
            ColorPaletteInstance palInst = ColorPaletteManager.PaletteInstances[SelectedInstance];
            Print("Removed palette instance: " + palInst.ColorPalette.FileName);
            ColorPaletteManager.PaletteInstances.RemoveAt(SelectedInstance);
            // Reset before rebuilding the list, so that any SelectionChanged raised during the
            // rebuild does not commit the text boxes into the instance now at the removed index.
            SelectedInstance = -1;
            UpdateInstanceBox(-1);
            UpdatePaletteTextBoxes(-1);
            ColorPaletteManager.ClearCache();
        }

        private void UpdateInstanceBox(int toSelect)
        {
            // When toSelect is -1 or out of range, nothing is selected.
            InstantiatedPalettes.Items.Clear();
            for (int i = 0; i < ColorPaletteManager.PaletteInstances.Count; ++i)
            {
                InstantiatedPalettes.Items.Add(ColorPaletteManager.PaletteInstances[i].ColorPalette.FileName);

                if (i == toSelect)
                {
                    InstantiatedPalettes.SelectedIndex = i;
                }
            }
        }

        private void UpdatePaletteInstance(int idx)
        {
            if (idx == -1 || ColorPaletteManager.PaletteInstances.Count == 0) return;
            string Comments = PaletteComment.Text;
            // Each non-empty line becomes one assignment. For example, "  red = 1\r\n\n" yields
            // just "red = 1". A line holding only spaces survives the split and becomes an empty
            // assignment after Trim.
            List<string> Assignments = PaletteAssignments.Text.Split(
                new char[] { '\n' },
                StringSplitOptions.RemoveEmptyEntries).ToList();
            for (int i = 0; i < Assignments.Count; ++i)
            {
                Assignments[i] = Assignments[i].Trim().Replace("\r", "").Replace("\t", "");
            }
            ColorPaletteInstance palInst = ColorPaletteManager.PaletteInstances[idx];
            palInst.Comments = Comments;
            palInst.Assignments = Assignments;
            Print("Update palette: " + palInst.ColorPalette.FileName);
            ColorPaletteManager.ClearCache();
            ColorPaletteManager.WriteConfiguration();
        }

        private void UpdatePaletteTextBoxes(int idx)
        {
            if (idx == -1)
            {
                PaletteComment.Text = "";
                PaletteAssignments.Text = "";
                return;
            }
            ColorPaletteInstance palInst = ColorPaletteManager.PaletteInstances[idx];
            PaletteComment.Text = palInst.Comments;
            string val = "";
            // Rebuilds the text with each assignment ending in "\n", which is the inverse of the
            // split in UpdatePaletteInstance.
            foreach (string s in palInst.Assignments)
            {
                val += s + "\n";
            }
            PaletteAssignments.Text = val;
        }

        private void InstantiatedPalettes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Order matters: the boxes still hold the old instance's text, so they are committed
            // before the new index replaces SelectedInstance.
            if (SelectedInstance > -1) UpdatePaletteInstance(SelectedInstance);
            SelectedInstance = InstantiatedPalettes.SelectedIndex;
            if (SelectedInstance > -1) UpdatePaletteTextBoxes(SelectedInstance);
        }

        void Print(string text)
        {
            Program.Print(Color.LightCyan, "Palette Manager", text);
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Commits the pending edits; edits already committed on earlier selection changes stay
            // in place even if Cancel is used.
            if (SelectedInstance > -1) UpdatePaletteInstance(SelectedInstance);
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
