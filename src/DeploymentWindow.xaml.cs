/*
 * Implements the editing window for a deployment layout: radars, dual-Doppler regions built from
 * pairs of radars, mesonet and nonmesonet vehicles, and pods, all held in the static Deployment
 * collections. Each category follows the same pattern. A list box position is mirrored in a
 * Selected* field, text boxes are filled from the selected item, and every edit writes the whole
 * item back. Detach/attach helpers silence those write-back handlers while the code fills the
 * boxes itself. Add and remove change the Deployment collection first and then rebuild the list
 * box from it, so list positions match collection positions. The working layout is kept in a
 * configuration file that is saved on close and before export, store and share; every import path
 * clears all collections and selections before loading.
 */
using GURU.Core.ALPACAS;
using GURU2.Operations;
using GURU2.Rendering;
using GURU2.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace GURU2
{
    /// <summary>
    /// Interaction logic for DeploymentWindow.xaml
    /// </summary>
    public partial class DeploymentWindow : Window
    {
        #region Fields

        /// <summary>
        /// Index into Deployment.Radars of the item being edited, or -1 when none is selected. It
        /// must match the lbRadars position because both lists are built in the same order. The
        /// four fields below follow the same rule for their own collections and list boxes.
        /// </summary>
        private int SelectedRadar = -1;
        private int SelectedDual = -1;
        private int SelectedMesonet = -1;
        private int SelectedNonmesonet = -1;
        private int SelectedPod = -1;
        /// <summary>
        /// Folder of the last export, kept only for the lifetime of this window. An empty value
        /// means the dialog starts in the user's Personal folder.
        /// </summary>
        private string LastSaveLocation = "";
        private string LastOpenLocation = "";

        #endregion

        #region Constructors

        /// <summary>
        /// The pulse combo box is filled before any radar is shown because a radar's Pulse is
        /// stored as an index into this combo. The deployment is loaded before the list boxes are
        /// built, since the boxes are rebuilt from the Deployment collections.
        /// </summary>
        public DeploymentWindow() 
        {
            InitializeComponent();
            for (int k = 0; k < Utilities.Pulses.ProjectPulses.Count; k++)
            {
                cmbPulse.Items.Add(Utilities.Pulses.ProjectPulses[k].ToString());
            }
            cmbPulse.SelectedIndex = 0;
            Deployment.LoadFromFile();
            UpdateListBoxes();
            UpdateStoredDeployments();
            Deployment.UpdateGeometry();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Rebuilds every list box from the current Deployment collections while keeping the stored
        /// selections. It does not touch the stored-deployment or ALPACAS lists.
        /// </summary>
        public void UpdateListBoxes()
        {
            UpdateRadarListBox();
            UpdateDualRadarListBox();
            UpdateDualsListBox();
            UpdateMMListBox();
            UpdateNVListBox();
            UpdatePodListBox();
        }

        /// <summary>
        /// Negative infinity is the "not set" value for numeric fields, so it is shown as an empty
        /// box rather than as text. Other values use the invariant culture so that ConditionalRead
        /// can parse them back; for example, -97.5 is shown as "-97.5".
        /// </summary>
        private void ConditionalUpdate(TextBox txt, double Value)
        {
            if (!double.IsNegativeInfinity(Value))
            {
                txt.Text = Value.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                txt.Text = "";
            }
        }

        private void ConditionalRead(TextBox txt, ref double Value, double Default = double.NegativeInfinity)
        {
            if (txt.Text.Length > 0)
            {
                double D;
                try
                {
                    D = Convert.ToDouble(txt.Text, CultureInfo.InvariantCulture);
                    Value = D;
                }
                catch
                {
                    Value = Default;
                }
            }
            else
            {
                Value = Default;
            }
        }

        #endregion

        #region Radar UI Event Handlers

        /// <summary>
        /// SelectedRadar is set to the new item before the boxes are cleared and reloaded. If the
        /// edit handlers are attached at that moment, the values they write land on the new radar
        /// and not on the one that was selected before.
        /// </summary>
        private void btnAddRadar_Click(object sender, RoutedEventArgs e)
        {
            DeployedRadar RADR = new DeployedRadar();
            Deployment.Radars.Add(RADR);
            SelectedRadar = Deployment.Radars.Count - 1;
            ClearRadarTextBoxes();
            UpdateRadarTextBoxes();
            UpdateRadarListBox();
            UpdateDualRadarListBox();
        }

        /// <summary>
        /// The model entry and the list item are removed together so positions stay aligned. The
        /// list's selection handler is detached during the item removal so the selection change it
        /// causes does not overwrite SelectedRadar.
        /// </summary>
        private void btnRemoveRadar_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedRadar == -1) return;
            Deployment.Radars.RemoveAt(SelectedRadar);
            lbRadars.SelectionChanged -= lbRadars_SelectionChanged;
            lbRadars.Items.RemoveAt(SelectedRadar);
            lbRadars.SelectionChanged += lbRadars_SelectionChanged;
            // Clamps the selection after the last item is removed. With 3 radars and index 2
            // removed, the count is 2, so the selection becomes 1. Removing the only radar gives a
            // count of 0, so the selection becomes -1.
            if (SelectedRadar >= lbRadars.Items.Count)
            {
                SelectedRadar--;
            }
            // Setting the index goes through lbRadars_SelectionChanged, which is attached again at
            // this point, so the text boxes are refreshed for the new selection.
            lbRadars.SelectedIndex = SelectedRadar;
            // Removing a radar can leave dual regions that refer to it. When any are removed, old
            // dual positions are no longer valid, so the dual selection is dropped and its list
            // rebuilt.
            if (Deployment.RemoveOrphanDuals())
            {
                SelectedDual = -1;
                UpdateDualsListBox();
            }
            UpdateRadarTextBoxes();
            UpdateRadarListBox();
            UpdateDualRadarListBox();
        }

        /// <summary>
        /// Runs on an edit to any radar box and rewrites every field of the selected radar, not
        /// only the one that changed. An empty heading becomes 0.0, while other empty or unparsable
        /// numbers become negative infinity. The name lists are rebuilt so a renamed radar shows at
        /// once.
        /// </summary>
        private void RadarParameter_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SelectedRadar < 0) return;
            DeployedRadar RADR = Deployment.Radars[SelectedRadar];
            RADR.Name = txtRadarName.Text;
            ConditionalRead(txtRadarHeading, ref RADR.Heading, 0.0);
            ConditionalRead(txtRadarLat, ref RADR.Latitude);
            ConditionalRead(txtRadarLon, ref RADR.Longitude);
            ConditionalRead(txtRadarNyquist1, ref RADR.Nyquist1);
            ConditionalRead(txtRadarNyquist2, ref RADR.Nyquist2);
            ConditionalRead(txtRadarLblOffset, ref RADR.LabelOffset);
            UpdateRadarListBox();
            UpdateDualRadarListBox();
        }

        /// <summary>
        /// Handlers are detached while the boxes are filled. Otherwise each assignment would fire
        /// RadarParameter_TextChanged and write partly filled values back into the radar, and
        /// setting cmbPulse would overwrite its Pulse.
        /// </summary>
        private void lbRadars_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DetachRadarHandlers();
            SelectedRadar = lbRadars.SelectedIndex;
            UpdateRadarTextBoxes();
            AttachRadarHandlers();
        }

        /// <summary>
        /// Removing a handler that is not attached has no effect. Calling this before
        /// AttachRadarHandlers therefore leaves each handler attached exactly once, however often a
        /// selection changes.
        /// </summary>
        private void DetachRadarHandlers()
        {
            txtRadarDuals.TextChanged -= RadarParameter_TextChanged;
            txtRadarHeading.TextChanged -= RadarParameter_TextChanged;
            txtRadarLat.TextChanged -= RadarParameter_TextChanged;
            txtRadarLon.TextChanged -= RadarParameter_TextChanged;
            txtRadarName.TextChanged -= RadarParameter_TextChanged;
            txtRadarNyquist1.TextChanged -= RadarParameter_TextChanged;
            txtRadarNyquist2.TextChanged -= RadarParameter_TextChanged;
            txtRadarLblOffset.TextChanged -= RadarParameter_TextChanged;
            cmbPulse.SelectionChanged -= cmbPulse_SelectionChanged;
        }

        /// <summary>
        /// With no selection the boxes are emptied. Otherwise every box is loaded from the selected
        /// radar. Unset numbers appear empty, and the combo is set to the radar's pulse index.
        /// </summary>
        private void UpdateRadarTextBoxes()
        {
            if (SelectedRadar == -1) 
            {
                ClearRadarTextBoxes(); 
                return; 
            }
            DeployedRadar RADR = Deployment.Radars[SelectedRadar];
            txtRadarDuals.Text = "";
            ConditionalUpdate(txtRadarHeading, RADR.Heading);
            ConditionalUpdate(txtRadarLat, RADR.Latitude);
            ConditionalUpdate(txtRadarLon, RADR.Longitude);
            ConditionalUpdate(txtRadarNyquist1, RADR.Nyquist1);
            ConditionalUpdate(txtRadarNyquist2, RADR.Nyquist2);
            ConditionalUpdate(txtRadarLblOffset, RADR.LabelOffset);
            txtRadarName.Text = RADR.Name;
            cmbPulse.SelectedIndex = RADR.Pulse;
        }

        private void ClearRadarTextBoxes()
        {
            txtRadarDuals.Text = "";
            txtRadarHeading.Text = "";
            txtRadarLat.Text = "";
            txtRadarLon.Text = "";
            txtRadarName.Text = "";
            txtRadarNyquist1.Text = "";
            txtRadarNyquist2.Text = "";
            txtRadarLblOffset.Text = "";
            cmbPulse.SelectedIndex = 0;
        }

        private void AttachRadarHandlers()
        {
            txtRadarDuals.TextChanged += RadarParameter_TextChanged;
            txtRadarHeading.TextChanged += RadarParameter_TextChanged;
            txtRadarLat.TextChanged += RadarParameter_TextChanged;
            txtRadarLon.TextChanged += RadarParameter_TextChanged;
            txtRadarName.TextChanged += RadarParameter_TextChanged;
            txtRadarNyquist1.TextChanged += RadarParameter_TextChanged;
            txtRadarNyquist2.TextChanged += RadarParameter_TextChanged;
            txtRadarLblOffset.TextChanged += RadarParameter_TextChanged;
            cmbPulse.SelectionChanged += cmbPulse_SelectionChanged;
        }

        /// <summary>
        /// The selection handler is detached because Items.Clear and the SelectedIndex assignment
        /// would otherwise raise it and reset SelectedRadar. Unnamed radars are listed as "Radar "
        /// plus their sequence number.
        /// </summary>
        private void UpdateRadarListBox()
        {
            lbRadars.SelectionChanged -= lbRadars_SelectionChanged;
            lbRadars.Items.Clear();
            foreach (DeployedRadar RADR in Deployment.Radars)
            {
                string Nm = RADR.Name;
                if (Nm == "") Nm = "Radar " + RADR.SequenceNumber.ToString();
                lbRadars.Items.Add(Nm);
            }
            if (SelectedRadar >= 0) lbRadars.SelectedIndex = SelectedRadar;
            lbRadars.SelectionChanged += lbRadars_SelectionChanged;
        }

        /// <summary>
        /// Stores the combo position as the radar's pulse, so the pulse index follows the order of
        /// Utilities.Pulses.ProjectPulses.
        /// </summary>
        private void cmbPulse_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SelectedRadar >= 0)
            {
                Deployment.Radars[SelectedRadar].Pulse = cmbPulse.SelectedIndex;
            }
        }

        #endregion 

        #region DualRadar UI Event Handlers

        /// <summary>
        /// This list only offers radars for pairing, and its selection is not tracked in a field,
        /// so it is rebuilt without detaching any handler. It uses the same fallback names as
        /// lbRadars so that both lists show the same entries in the same order.
        /// </summary>
        private void UpdateDualRadarListBox()
        {
            lbRadarsForDual.Items.Clear();
            foreach (DeployedRadar RADR in Deployment.Radars)
            {
                string Nm = RADR.Name;
                if (Nm == "") Nm = "Radar " + RADR.SequenceNumber.ToString();
                lbRadarsForDual.Items.Add(Nm);
            }
            if (SelectedRadar >= 0) lbRadarsForDual.SelectedIndex = SelectedRadar;
        }

        /// <summary>
        /// Lists dual regions by their Name as given by DualDopplerRegion, with no fallback for an
        /// empty name.
        /// </summary>
        private void UpdateDualsListBox()
        {
            lbDualDoppler.Items.Clear();
            foreach (DualDopplerRegion DUAL in Deployment.Duals)
            {
                lbDualDoppler.Items.Add(DUAL.Name);
            }
            if (SelectedDual >= 0) lbDualDoppler.SelectedIndex = SelectedDual;
        }

        /// <summary>
        /// Acts only when exactly two radars are selected. Each selected name is mapped back to its
        /// list position, which is also its position in Deployment.Radars. A region is added only
        /// when both radars pass isValidDual and an equal region is not already present according
        /// to DualExists.
        /// </summary>
        private void btnCreateDual_Click(object sender, RoutedEventArgs e)
        {
            DeployedRadar RD1, RD2;
            if (lbRadarsForDual.SelectedItems.Count == 2)
            {
                List<int> IDX = new List<int>();
                foreach (string item in lbRadarsForDual.SelectedItems)
                {
                    IDX.Add(lbRadarsForDual.Items.IndexOf(item));
                }
                RD1 = Deployment.Radars[IDX[0]];
                RD2 = Deployment.Radars[IDX[1]];
                if (RD1.isValidDual() && RD2.isValidDual())
                {
                    DualDopplerRegion DUAL = new DualDopplerRegion (RD1, RD2);
                    if (!Deployment.DualExists(DUAL))
                    {
                        Deployment.Duals.Add(DUAL);
                        UpdateDualsListBox();
                    }
                }
            }
        }

        /// <summary>
        /// Tracks only the index, which becomes -1 when the list is cleared or nothing is selected.
        /// </summary>
        private void lbDualDoppler_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectedDual = lbDualDoppler.SelectedIndex;
        }

        /// <summary>
        /// Unlike the other remove handlers, the selection handler stays attached here. Removing
        /// the list item can itself update SelectedDual before the clamp below runs.
        /// </summary>
        private void btnRemoveDual_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedDual == -1) return;
            Deployment.Duals.RemoveAt(SelectedDual);
            lbDualDoppler.Items.RemoveAt(SelectedDual);
            if(SelectedDual >= lbDualDoppler.Items.Count)
            {
                SelectedDual--;
            }
            UpdateDualsListBox();
        }

        #endregion

        #region MM UI Event Handlers

        /// <summary>
        /// Same sequence as adding a radar. The selection points at the new mesonet before its
        /// boxes are cleared and reloaded.
        /// </summary>
        private void btnAddMM_Click(object sender, RoutedEventArgs e)
        {
            DeployedMesonet MSN = new DeployedMesonet();
            Deployment.Mesonets.Add(MSN);
            SelectedMesonet = Deployment.Mesonets.Count - 1;
            ClearMMTextBoxes();
            UpdateMMTextBoxes();
            UpdateMMListBox();
        }

        /// <summary>
        /// Same removal and clamp as for radars. For example, removing index 1 of 2 leaves a count
        /// of 1, so the selection becomes 0.
        /// </summary>
        private void btnRemoveMM_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedMesonet == -1) return;
            Deployment.Mesonets.RemoveAt(SelectedMesonet);
            lbMM.SelectionChanged -= lbMM_SelectionChanged;
            lbMM.Items.RemoveAt(SelectedMesonet);
            lbMM.SelectionChanged += lbMM_SelectionChanged;
            if (SelectedMesonet >= lbMM.Items.Count)
            {
                SelectedMesonet--;
            }
            lbMM.SelectedIndex = SelectedMesonet;
            UpdateMMTextBoxes();
            UpdateMMListBox();
        }

        /// <summary>
        /// Rewrites the name, position, the four TS bounds and the label offset of the selected
        /// mesonet from its boxes on any single edit. Empty or unparsable numbers become negative
        /// infinity.
        /// </summary>
        private void MMParameters_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SelectedMesonet < 0) return;
            DeployedMesonet MSN = Deployment.Mesonets[SelectedMesonet];
            MSN.Name = txtMMName.Text;
            ConditionalRead(txtMMLat, ref MSN.Latitude);
            ConditionalRead(txtMMLon, ref MSN.Longitude);
            ConditionalRead(txtMMTSLatBgn, ref MSN.TSBgnLat);
            ConditionalRead(txtMMTSLatEnd, ref MSN.TSEndLat);
            ConditionalRead(txtMMTSLonBgn, ref MSN.TSBgnLon);
            ConditionalRead(txtMMTSLonEnd, ref MSN.TSEndLon);
            ConditionalRead(txtMMLblOffset, ref MSN.LabelOffset);
            UpdateMMListBox();
        }

        /// <summary>
        /// Unnamed mesonets are listed as "Mesonet " plus their sequence number. The selection
        /// handler is detached while the list is rebuilt so SelectedMesonet is not reset.
        /// </summary>
        private void UpdateMMListBox()
        {
            lbMM.SelectionChanged -= lbMM_SelectionChanged;
            lbMM.Items.Clear();
            foreach (DeployedMesonet MSN in Deployment.Mesonets)
            {
                string Nm = MSN.Name;
                if (Nm == "") Nm = "Mesonet " + MSN.SequenceNumber.ToString();
                lbMM.Items.Add(Nm);
            }
            if (SelectedMesonet >= 0) lbMM.SelectedIndex = SelectedMesonet;
            lbMM.SelectionChanged += lbMM_SelectionChanged;
        }

        /// <summary>
        /// Detaching around the reload keeps the box assignments, and the IsChecked assignment,
        /// from writing back into the mesonet.
        /// </summary>
        private void lbMM_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DetachMMHandlers();
            SelectedMesonet = lbMM.SelectedIndex;
            UpdateMMTextBoxes();
            AttachMMHandlers();

        }

        /// <summary>
        /// Checked and Unchecked share one handler because it reads the box state instead of
        /// assuming which event fired.
        /// </summary>
        private void DetachMMHandlers()
        {
            txtMMLat.TextChanged -= MMParameters_TextChanged;
            txtMMLon.TextChanged -= MMParameters_TextChanged;
            txtMMName.TextChanged -= MMParameters_TextChanged;
            txtMMTSLatBgn.TextChanged -= MMParameters_TextChanged;
            txtMMTSLatEnd.TextChanged -= MMParameters_TextChanged;
            txtMMTSLonBgn.TextChanged -= MMParameters_TextChanged;
            txtMMTSLonEnd.TextChanged -= MMParameters_TextChanged;
            txtMMLblOffset.TextChanged -= MMParameters_TextChanged;
            ckbIsSounding.Checked -= ckbIsSounding_Checked;
            ckbIsSounding.Unchecked -= ckbIsSounding_Checked;
        }

        /// <summary>
        /// The sounding check box is loaded along with the text boxes, so it is covered by the same
        /// detach in lbMM_SelectionChanged.
        /// </summary>
        private void UpdateMMTextBoxes()
        {
            if (SelectedMesonet == -1) 
            { 
                ClearMMTextBoxes();
                return;
            }
            DeployedMesonet MSN = Deployment.Mesonets[SelectedMesonet];
            txtMMName.Text = MSN.Name;
            ConditionalUpdate(txtMMLat, MSN.Latitude);
            ConditionalUpdate(txtMMLon, MSN.Longitude);
            ConditionalUpdate(txtMMTSLatBgn, MSN.TSBgnLat);
            ConditionalUpdate(txtMMTSLatEnd, MSN.TSEndLat);
            ConditionalUpdate(txtMMTSLonBgn, MSN.TSBgnLon);
            ConditionalUpdate(txtMMTSLonEnd, MSN.TSEndLon);
            ConditionalUpdate(txtMMLblOffset, MSN.LabelOffset);
            ckbIsSounding.IsChecked = MSN.isSoundingVehicle;
        }

        private void ClearMMTextBoxes()
        {
            txtMMLat.Text = "";
            txtMMLon.Text = "";
            txtMMName.Text = "";
            txtMMTSLatBgn.Text = "";
            txtMMTSLatEnd.Text = "";
            txtMMTSLonBgn.Text = "";
            txtMMTSLonEnd.Text = "";
            txtMMLblOffset.Text = "";
            ckbIsSounding.IsChecked = false;
        }

        private void AttachMMHandlers()
        {
            txtMMLat.TextChanged += MMParameters_TextChanged;
            txtMMLon.TextChanged += MMParameters_TextChanged;
            txtMMName.TextChanged += MMParameters_TextChanged;
            txtMMTSLatBgn.TextChanged += MMParameters_TextChanged;
            txtMMTSLatEnd.TextChanged += MMParameters_TextChanged;
            txtMMTSLonBgn.TextChanged += MMParameters_TextChanged;
            txtMMTSLonEnd.TextChanged += MMParameters_TextChanged;
            txtMMLblOffset.TextChanged += MMParameters_TextChanged;
            ckbIsSounding.Checked += ckbIsSounding_Checked;
            ckbIsSounding.Unchecked += ckbIsSounding_Checked;
        }

        /// <summary>
        /// Handles both Checked and Unchecked. IsChecked.Value assumes a two-state check box, since
        /// Value cannot be read from a null IsChecked.
        /// </summary>
        private void ckbIsSounding_Checked(object sender, RoutedEventArgs e)
        {
            if (SelectedMesonet >= 0)
            {
                Deployment.Mesonets[SelectedMesonet].isSoundingVehicle = ckbIsSounding.IsChecked.Value;
            }
        }

        #endregion

        #region NV UI Event Handlers

        /// <summary>
        /// Same add sequence as for radars and mesonets, applied to the nonmesonet collection.
        /// </summary>
        private void btnAddNV_Click(object sender, RoutedEventArgs e)
        {
            DeployedNonmesonet NMS = new DeployedNonmesonet();
            Deployment.Nonmesonets.Add(NMS);
            SelectedNonmesonet = Deployment.Nonmesonets.Count - 1;
            ClearNVTextBoxes();
            UpdateNVTextBoxes();
            UpdateNVListBox();
        }

        /// <summary>
        /// Same removal and clamp pattern as lbMM, using the nonmesonet list and collection.
        /// </summary>
        private void btnRemoveNV_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedNonmesonet == -1) return;
            Deployment.Nonmesonets.RemoveAt(SelectedNonmesonet);
            lbNV.SelectionChanged -= lbNV_SelectionChanged;
            lbNV.Items.RemoveAt(SelectedNonmesonet);
            lbNV.SelectionChanged += lbNV_SelectionChanged;
            if (SelectedNonmesonet >= lbNV.Items.Count)
            {
                SelectedNonmesonet--;
            }
            lbNV.SelectedIndex = SelectedNonmesonet;
            UpdateNVTextBoxes();
            UpdateNVListBox();
        }

        /// <summary>
        /// Only the name, position and label offset are read here. The sounding flag is written by
        /// ckbIsSoundingNV_Checked.
        /// </summary>
        private void NVParameters_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SelectedNonmesonet < 0) return;
            DeployedNonmesonet MSN = Deployment.Nonmesonets[SelectedNonmesonet];
            MSN.Name = txtNVName.Text;
            ConditionalRead(txtNVLat, ref MSN.Latitude);
            ConditionalRead(txtNVLon, ref MSN.Longitude);
            ConditionalRead(txtNVLblOffset, ref MSN.LabelOffset);
            UpdateNVListBox();
        }

        /// <summary>
        /// Unnamed entries are listed as "Nonmesonet " plus their sequence number. The selection
        /// handler is detached while the list is rebuilt.
        /// </summary>
        private void UpdateNVListBox()
        {
            lbNV.SelectionChanged -= lbNV_SelectionChanged;
            lbNV.Items.Clear();
            foreach (DeployedNonmesonet MSN in Deployment.Nonmesonets)
            {
                string Nm = MSN.Name;
                if (Nm == "") Nm = "Nonmesonet " + MSN.SequenceNumber.ToString();
                lbNV.Items.Add(Nm);
            }
            if (SelectedNonmesonet >= 0) lbNV.SelectedIndex = SelectedNonmesonet;
            lbNV.SelectionChanged += lbNV_SelectionChanged;
        }

        /// <summary>
        /// Same detach, load and attach order as the other categories, so loading the boxes does
        /// not write back into the item.
        /// </summary>
        private void lbNV_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DetachNVHandlers();
            SelectedNonmesonet = lbNV.SelectedIndex;
            UpdateNVTextBoxes();
            AttachNVHandlers();

        }

        private void DetachNVHandlers()
        {
            txtNVLat.TextChanged -= NVParameters_TextChanged;
            txtNVLon.TextChanged -= NVParameters_TextChanged;
            txtNVName.TextChanged -= NVParameters_TextChanged;
            txtNVLblOffset.TextChanged -= NVParameters_TextChanged;
            ckbIsSoundingNV.Checked -= ckbIsSoundingNV_Checked;
            ckbIsSoundingNV.Unchecked -= ckbIsSoundingNV_Checked;
        }

        /// <summary>
        /// Loads the selected nonmesonet, or clears the boxes when SelectedNonmesonet is -1.
        /// </summary>
        private void UpdateNVTextBoxes()
        {
            if (SelectedNonmesonet == -1)
            {
                ClearNVTextBoxes();
                return;
            }
            DeployedNonmesonet MSN = Deployment.Nonmesonets[SelectedNonmesonet];
            txtNVName.Text = MSN.Name;
            ConditionalUpdate(txtNVLat, MSN.Latitude);
            ConditionalUpdate(txtNVLon, MSN.Longitude);
            ConditionalUpdate(txtNVLblOffset, MSN.LabelOffset);
            ckbIsSoundingNV.IsChecked = MSN.isSoundingVehicle;
        }

        private void ClearNVTextBoxes()
        {
            txtNVLat.Text = "";
            txtNVLon.Text = "";
            txtNVName.Text = "";
            txtNVLblOffset.Text = "";
            ckbIsSoundingNV.IsChecked = false;
        }

        private void AttachNVHandlers()
        {
            txtNVLat.TextChanged += NVParameters_TextChanged;
            txtNVLon.TextChanged += NVParameters_TextChanged;
            txtNVName.TextChanged += NVParameters_TextChanged;
            txtNVLblOffset.TextChanged += NVParameters_TextChanged;
            ckbIsSoundingNV.Checked += ckbIsSoundingNV_Checked;
            ckbIsSoundingNV.Unchecked += ckbIsSoundingNV_Checked;
        }

        /// <summary>
        /// Shares the two-state assumption of ckbIsSounding_Checked.
        /// </summary>
        private void ckbIsSoundingNV_Checked(object sender, RoutedEventArgs e)
        {
            if (SelectedNonmesonet >= 0)
            {
                Deployment.Nonmesonets[SelectedNonmesonet].isSoundingVehicle = ckbIsSoundingNV.IsChecked.Value;
            }
        }

        #endregion

        #region Pods UI Event Handlers

        /// <summary>
        /// Pods have no check box, so only text boxes are cleared and reloaded after the new pod is
        /// selected.
        /// </summary>
        private void btnAddPod_Click(object sender, RoutedEventArgs e)
        {
            DeployedPod POD = new DeployedPod();
            Deployment.Pods.Add(POD);
            SelectedPod = Deployment.Pods.Count - 1;
            ClearPodTextBoxes();
            UpdatePodTextBoxes();
            UpdatePodListBox();
        }

        /// <summary>
        /// Same removal and clamp pattern as the other categories, applied to lbPods and
        /// Deployment.Pods.
        /// </summary>
        private void btnRemovePod_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedPod == -1) return;
            Deployment.Pods.RemoveAt(SelectedPod);
            lbPods.SelectionChanged -= lbPods_SelectionChanged;
            lbPods.Items.RemoveAt(SelectedPod);
            lbPods.SelectionChanged += lbPods_SelectionChanged;
            if (SelectedPod >= lbPods.Items.Count)
            {
                SelectedPod--;
            }
            lbPods.SelectedIndex = SelectedPod;
            UpdatePodTextBoxes();
            UpdatePodListBox();
        }

        /// <summary>
        /// Rewrites the name, position and label offset of the selected pod on any single edit.
        /// </summary>
        private void PodParameters_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SelectedPod < 0) return;
            DeployedPod POD = Deployment.Pods[SelectedPod];
            POD.Name = txtPodName.Text;
            ConditionalRead(txtPodLat, ref POD.Latitude);
            ConditionalRead(txtPodLon, ref POD.Longitude);
            ConditionalRead(txtPodLblOffset, ref POD.LabelOffset);
            UpdatePodListBox();
        }

        /// <summary>
        /// Unnamed pods are listed as "Pod " plus their sequence number.
        /// </summary>
        private void UpdatePodListBox()
        {
            lbPods.SelectionChanged -= lbPods_SelectionChanged;
            lbPods.Items.Clear();
            foreach (DeployedPod POD in Deployment.Pods)
            {
                string Nm = POD.Name;
                if (Nm == "") Nm = "Pod " + POD.SequenceNumber.ToString();
                lbPods.Items.Add(Nm);
            }
            if (SelectedPod >= 0) lbPods.SelectedIndex = SelectedPod;
            lbPods.SelectionChanged += lbPods_SelectionChanged;
        }

        /// <summary>
        /// Detach, load and attach, so filling the pod boxes does not write back into the pod.
        /// </summary>
        private void lbPods_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DetachPodHandlers();
            SelectedPod = lbPods.SelectedIndex;
            UpdatePodTextBoxes();
            AttachPodHandlers();
        }

        private void DetachPodHandlers()
        {
            txtPodLat.TextChanged -= PodParameters_TextChanged;
            txtPodLon.TextChanged -= PodParameters_TextChanged;
            txtPodName.TextChanged -= PodParameters_TextChanged;
            txtPodLblOffset.TextChanged -= PodParameters_TextChanged;
        }

        /// <summary>
        /// Loads the selected pod, or clears the boxes when SelectedPod is -1.
        /// </summary>
        private void UpdatePodTextBoxes()
        {
            if (SelectedPod == -1)
            {
                ClearPodTextBoxes();
                return;
            }
            DeployedPod POD = Deployment.Pods[SelectedPod];
            txtPodName.Text = POD.Name;
            ConditionalUpdate(txtPodLat, POD.Latitude);
            ConditionalUpdate(txtPodLon, POD.Longitude);
            ConditionalUpdate(txtPodLblOffset, POD.LabelOffset);
        }

        private void ClearPodTextBoxes()
        {
            txtPodLat.Text = "";
            txtPodLon.Text = "";
            txtPodName.Text = "";
            txtPodLblOffset.Text = "";
        }

        private void AttachPodHandlers()
        {
            txtPodLat.TextChanged += PodParameters_TextChanged;
            txtPodLon.TextChanged += PodParameters_TextChanged;
            txtPodName.TextChanged += PodParameters_TextChanged;
            txtPodLblOffset.TextChanged += PodParameters_TextChanged;
        }
        #endregion

        #region Import / Export Event Handlers   

        /// <summary>
        /// The close is cancelled and the window hidden, so this same instance and its selections
        /// remain available to be shown again. Geometry is updated before the layout is saved. A
        /// save failure is reported in a message instead of being raised.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Hide();
            e.Cancel = true;
            Deployment.UpdateGeometry();
            try
            {
                Deployment.SaveToFile();
            }
            catch
            {
                MessageBox.Show("Error saving deployment layout.");
            }


        }

        /// <summary>
        /// The working layout is saved first so the copied configuration file holds the latest
        /// edits. The suggested name carries the current date as eight digits. An existing target
        /// is overwritten.
        /// </summary>
        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            if (LastSaveLocation == "") LastSaveLocation = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            Deployment.SaveToFile();
            string SourcePath = GURU2.Utilities.ApplicationData.Folders["Configuration"] + "Deployment.cfg";
            System.Windows.Forms.SaveFileDialog prompt = new System.Windows.Forms.SaveFileDialog();
            prompt.InitialDirectory = LastSaveLocation;
            prompt.FileName = "Deployment_" + DateTime.Now.ToString("yyyyMMdd") + ".depl";
            prompt.DefaultExt = "depl";
            prompt.AddExtension = true;
            if (prompt.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string TargetPath = prompt.FileName;
                File.Copy(SourcePath, TargetPath, true);
                // Keeps the folder part of the chosen path, which is everything before the last
                // backslash, as the starting folder for the next export.
                LastSaveLocation = TargetPath.Substring(0, TargetPath.LastIndexOf('\\'));
            }
        }

        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            //Show a file explorer to retrieve where the Deployment file is located.
            if (LastOpenLocation == "") LastOpenLocation = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // Uses the Windows Forms dialog, as export does.
            System.Windows.Forms.OpenFileDialog prompt = new System.Windows.Forms.OpenFileDialog();
            prompt.InitialDirectory = LastOpenLocation;
            if (prompt.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                Import(prompt.FileName);
            }
        }

        /// <summary>
        /// Every collection and selection is cleared before loading, so no old index can point past
        /// the end of the newly loaded lists. The list boxes are then rebuilt from whatever
        /// LoadFromFile placed in the collections.
        /// </summary>
        private void Import(string path)
        {
            Deployment.Radars.Clear();
            Deployment.Duals.Clear();
            Deployment.Mesonets.Clear();
            Deployment.Nonmesonets.Clear();
            Deployment.Pods.Clear();

            SelectedRadar = -1;
            SelectedDual = -1;
            SelectedMesonet = -1;
            SelectedNonmesonet = -1;
            SelectedPod = -1;

            Deployment.LoadFromFile(path);
            UpdateRadarListBox();
            UpdateDualRadarListBox();
            UpdateDualsListBox();
            UpdateMMListBox();
            UpdateNVListBox();
            UpdatePodListBox();
        }
        /// <summary>
        /// Same reset-then-load sequence as Import, but it reads a deployment from text already in
        /// memory instead of from a path.
        /// </summary>
        private void ImportContent(string content)
        {
            Deployment.Radars.Clear();
            Deployment.Duals.Clear();
            Deployment.Mesonets.Clear();
            Deployment.Nonmesonets.Clear();
            Deployment.Pods.Clear();

            SelectedRadar = -1;
            SelectedDual = -1;
            SelectedMesonet = -1;
            SelectedNonmesonet = -1;
            SelectedPod = -1;

            Deployment.LoadFromFileContents(content);
            UpdateRadarListBox();
            UpdateDualRadarListBox();
            UpdateDualsListBox();
            UpdateMMListBox();
            UpdateNVListBox();
            UpdatePodListBox();
        }



        /// <summary>
        /// Closing goes through Window_Closing, so this button hides the window and saves the
        /// layout rather than destroying the window.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion

        #region Multiplayer

        /// <summary>
        /// Only an authenticated client can share. The layout is saved first so the file read below
        /// is current.
        /// </summary>
        private void btnShare_Click(object sender, RoutedEventArgs e)
        {
            if (Client.Authenticated)
            {
                Deployment.SaveToFile();
                List<PromptWindowInput> requests = new List<PromptWindowInput>();
                requests.Add(new PromptWindowInput("depl-name", "Deployment Name", PromptWindowInputType.Text, null));
                requests.Add(new PromptWindowInput("group", "Share to Group", PromptWindowInputType.Dropdown, Client.ChatGroupNames.ToArray()));
                DynamicPromptWindow prompt = new DynamicPromptWindow("Share Deployment", requests);
                prompt.ShowDialog();
                if (prompt.UserAccepted)
                {
                    // The hash is the MD5 of the ASCII bytes, written as lowercase hex with two
                    // digits per byte, giving 32 characters. Casting each byte to char and back
                    // returns the same value, so the hashed array equals bytestring.
                    string deployData = File.ReadAllText(ApplicationData.Folders["Configuration"] + "Deployment.cfg");
                    byte[] bytestring = Encoding.ASCII.GetBytes(deployData);
                    byte[] md5 = System.Security.Cryptography.MD5.Create().ComputeHash(bytestring.Select(x => (char)x).ToArray().Select(x => (byte)x).ToArray());
                    StringBuilder hash = new StringBuilder();
                    for (int i = 0; i < md5.Length; i++)
                    {
                        hash.Append(md5[i].ToString("x2"));
                    }
                    string checksum = hash.ToString();
                    // The chosen group name is turned into a position that is then used in
                    // ChatGroupIDs, so the two client lists must stay in the same order.
                    int gidx = Client.ChatGroupNames.IndexOf(prompt.ReturnValues["group"] as string);
                    Client.ShareDeployment(Client.ChatGroupIDs[gidx], prompt.ReturnValues["depl-name"] as string, bytestring, checksum);
                }
            }
        }
        #endregion

        #region Minor

        /// <summary>
        /// Clears only the lists that have a selection. For the tracked lists, the resulting
        /// selection events set the matching Selected* field to -1 and empty the boxes.
        /// </summary>
        public void UnselectElements()
        {
            if (lbRadars.SelectedIndex != -1)
            {
                lbRadars.SelectedIndex = -1;
            }
            if (lbRadarsForDual.SelectedIndex != -1)
            {
                lbRadarsForDual.SelectedIndex = -1;
            }
            if (lbDualDoppler.SelectedIndex != -1)
            {
                lbDualDoppler.SelectedIndex = -1;
            }
            if (lbMM.SelectedIndex != -1)
            {
                lbMM.SelectedIndex = -1;
            }
            if (lbNV.SelectedIndex != -1)
            {
                lbNV.SelectedIndex = -1;
            }
            if (lbPods.SelectedIndex != -1)
            {
                lbPods.SelectedIndex = -1;
            }

        }



        #endregion

        /// <summary>
        /// Rebuilds the list boxes each time the window is activated, so they match the Deployment
        /// collections as they are at that moment.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            UpdateListBoxes();
        }

        /// <summary>
        /// The current layout is saved first because the stored copy is made from the configuration
        /// file.
        /// </summary>
        private void btnStore_Click(object sender, RoutedEventArgs e)
        {
            Deployment.SaveToFile();
            List<PromptWindowInput> requests = new List<PromptWindowInput>();
            requests.Add(new PromptWindowInput("depl-name", "Deployment Name", PromptWindowInputType.Text, null));
            DynamicPromptWindow prompt = new DynamicPromptWindow("Store Deployment", requests);
            prompt.ShowDialog();
            if (prompt.UserAccepted)
            {
                // Asks again until the name is nonempty, contains no character that Windows
                // forbids in file names, and does not match an existing .depl file. The loop also
                // ends if the user cancels.
                while (prompt.UserAccepted)
                {
                    if (prompt.ReturnValues["depl-name"].ToString().IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0 || File.Exists( ApplicationData.Folders["Deployments"] + prompt.ReturnValues["depl-name"].ToString() + ".depl" ) || prompt.ReturnValues["depl-name"].ToString().Length ==0)
                    {
                        MessageBox.Show("Deployment name must not be in use and must be a valid file name.");
                        prompt = new DynamicPromptWindow("Store Deployment", requests);
                        prompt.ShowDialog();
                    }
                    else
                    {
                        break;
                    }
                }
                
                if (prompt.UserAccepted)
                {
                    // Copies without overwrite; the loop above has already rejected names whose
                    // file exists.
                    File.Copy(ApplicationData.Folders["Configuration"] + "Deployment.cfg", ApplicationData.Folders["Deployments"] + prompt.ReturnValues["depl-name"].ToString() + ".depl");
                    UpdateStoredDeployments();
                }
            }
        }

        /// <summary>
        /// Lists stored deployments by file name without folder or extension. For example, a path
        /// ending in "\Spring.depl" becomes "Spring": the text after the last backslash is kept,
        /// then its last 5 characters are dropped.
        /// </summary>
        private void UpdateStoredDeployments()
        {
            string[] DPLY = Directory.GetFiles(ApplicationData.Folders["Deployments"]).Where(x => x.EndsWith(".depl")).ToArray();
            lbStoredDeployments.Items.Clear();
            foreach (string dply in DPLY)
            {
                string Name = dply.Substring(dply.LastIndexOf('\\') + 1);
                Name = Name.Substring(0,Name.Length - 5);
                lbStoredDeployments.Items.Add(Name);
            }

        }

        /// <summary>
        /// Entries appear in the enumeration order of ALPACAS_Names.Keys, and btnUseALPACAS_Click
        /// relies on that order.
        /// </summary>
        public void UpdateALPACASDeployments()
        {
            lbALPACASDeployments.Items.Clear();
            foreach (long key in Deployment.ALPACAS_Names.Keys)
            {
                lbALPACASDeployments.Items.Add(Deployment.ALPACAS_Names[key]);
            }
        }

        /// <summary>
        /// Rebuilds the stored file path from the listed name, imports it, and re-renders so the
        /// display shows the new layout.
        /// </summary>
        private void btnUseStored_Click(object sender, RoutedEventArgs e)
        {
            if (lbStoredDeployments.SelectedIndex == -1) return;
            string ChosenDeployment = lbStoredDeployments.SelectedItem.ToString();
            string Filename = ApplicationData.Folders["Deployments"] + ChosenDeployment + ".depl";
            Import(Filename);
            Renderer.RerenderAll();
        }

        /// <summary>
        /// The list position is used directly as a position in ALPACAS_Deployments.Values, so that
        /// collection must enumerate in the same order as ALPACAS_Names.
        /// </summary>
        private void btnUseALPACAS_Click(object sender, RoutedEventArgs e)
        {
            if (lbALPACASDeployments.SelectedIndex == -1) return;
            ImportContent(Deployment.ALPACAS_Deployments.Values.ToList()[lbALPACASDeployments.SelectedIndex]);
            Renderer.RerenderAll();
        }
    }
}
