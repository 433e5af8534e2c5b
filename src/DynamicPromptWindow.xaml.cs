/*
 * Builds a form at runtime from a list of PromptWindowInput descriptions and returns the entered
 * values by field name. For each field, the constructor stacks a caption and an input control into
 * SPMain, stores that control on the field's FormElement and appends it to DynamicControls in tab
 * order. OK walks the same field list, reads each FormElement according to its type, fills
 * ReturnValues and sets UserAccepted, while Cancel only clears UserAccepted. Enter and Escape
 * reach the same two handlers. Callers read UserAccepted and ReturnValues once the window has
 * closed.
 */
using GURU2.Data;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace GURU2
{
    /// <summary>
    /// Describes one form field. What InputParams holds depends on Type: an optional float default
    /// for Float, or the string array of choices for Dropdown.
    /// </summary>
    public class PromptWindowInput
    {
        public string Name;

        public string Label;

        public PromptWindowInputType Type;

        public object InputParams;

        /// <summary>
        /// Assigned by the DynamicPromptWindow constructor to the control read back on OK. For File
        /// fields this is the path text box, not the Browse button.
        /// </summary>
        public Control FormElement;

        public PromptWindowInput(string Name, string Label, PromptWindowInputType Type, object InputParams = null)
        {
            this.Name = Name;
            this.Label = Label;
            this.Type = Type;
            this.InputParams = InputParams;
        }
    }
    
    public partial class DynamicPromptWindow : Window
    {
        /// <summary>
        /// Holds every focusable control in the order its TabIndex was assigned, so the first entry
        /// is the first field's input, or the OK button when there are no fields.
        /// </summary>
        private List<Control> DynamicControls = new List<Control>();

        private List<PromptWindowInput> Fields;

        public bool UserAccepted = false;

        /// <summary>
        /// Keyed by each field's Name and filled only by OK. Dictionary.Add throws if two fields
        /// share a name.
        /// </summary>
        public Dictionary<string, object> ReturnValues = new Dictionary<string, object>();

        public DynamicPromptWindow(string Title, List<PromptWindowInput> Fields)
        {
            InitializeComponent();

            this.Title = Title;
            this.Fields = Fields;
            
            // One counter runs across all fields and both buttons, so tab order follows creation
            // order. A File field uses two indices, one for its box and one for Browse.
            int tabindex = 0;
            foreach (var Field in Fields)
            {
                Label Caption = new Label();
                Caption.Content = Field.Label + ":";
                Caption.HorizontalAlignment = HorizontalAlignment.Left;
                Caption.VerticalAlignment = VerticalAlignment.Top;
                Caption.Margin = new Thickness(2, 2, 2, 0);
                SPMain.Children.Add(Caption);
                switch (Field.Type)
                { 
                    case PromptWindowInputType.Text:
                        TextBox textBox = new TextBox();
                        textBox.HorizontalAlignment = HorizontalAlignment.Stretch;
                        textBox.Margin = new Thickness(12, 0, 6, 0);
                        textBox.TabIndex = tabindex++;
                        DynamicControls.Add(textBox);
                        SPMain.Children.Add(textBox);
                        Field.FormElement = textBox;
                        break;
                    case PromptWindowInputType.Float:
                        TextBox floatBox = new TextBox();
                        if (Field.InputParams != null)
                            floatBox.Text = ((float)Field.InputParams).ToString(System.Globalization.CultureInfo.InvariantCulture);
                        floatBox.HorizontalAlignment = HorizontalAlignment.Stretch;
                        floatBox.Margin = new Thickness(12, 0, 6, 0);
                        floatBox.TabIndex = tabindex++;
                        DynamicControls.Add(floatBox);
                        SPMain.Children.Add(floatBox);
                        Field.FormElement = floatBox;
                        break;
                    case PromptWindowInputType.Dropdown:
                        ComboBox comboBox = new ComboBox();

                        // For Dropdown fields, InputParams must be a non-null string array of the
                        // choices.
                        foreach (string entry in (string[])Field.InputParams)
                            comboBox.Items.Add(entry);

                        // Preselects the first entry so SelectedItem is set when OK reads it.
                        comboBox.SelectedIndex = 0;
                        comboBox.HorizontalAlignment = HorizontalAlignment.Stretch;
                        comboBox.Margin = new Thickness(12, 0, 6, 0);
                        comboBox.TabIndex = tabindex++;
                        SPMain.Children.Add(comboBox);
                        DynamicControls.Add(comboBox);
                        Field.FormElement = comboBox;
                        break;
                    case PromptWindowInputType.File:
                        Grid pnlFilePicker = new Grid();

                        TextBox filePath = new TextBox();
                        filePath.IsReadOnly = true;
                        filePath.IsReadOnlyCaretVisible = false;
                        filePath.HorizontalAlignment = HorizontalAlignment.Stretch;
                        // The right margin of 68 equals the Browse button's width of 60 plus its 6
                        // right margin plus a 2 gap, because both sit in the same Grid cell.
                        filePath.Margin = new Thickness(12, 0, 68, 0);
                        filePath.TabIndex = tabindex++;
                        DynamicControls.Add(filePath);
                        pnlFilePicker.Children.Add(filePath);

                        Button btnBrowse = new Button();
                        btnBrowse.Content = "Browse...";
                        btnBrowse.HorizontalAlignment = HorizontalAlignment.Right;
                        btnBrowse.Width = 60;
                        btnBrowse.Margin = new Thickness(0, 0, 6, 0);
                        btnBrowse.TabIndex = tabindex++;
                        DynamicControls.Add(btnBrowse);
                        pnlFilePicker.Children.Add(btnBrowse);

                        SPMain.Children.Add(pnlFilePicker);
                        // BtnOK_Click has no File case, so File fields are stored in ReturnValues
                        // with a null value.
                        Field.FormElement = filePath;
                        break;
                }
                
            }

            // OK and Cancel share one Grid cell and are both right-aligned. Cancel's right margin
            // of 55 equals OK's width of 45 plus OK's margin of 6 plus a 4 gap, which places
            // Cancel just left of OK.
            Grid buttons = new Grid();
            Button btnOK = new Button();
            btnOK.Content = "OK";
            btnOK.HorizontalAlignment = HorizontalAlignment.Right;
            btnOK.Width = 45;
            btnOK.Height = 28;
            btnOK.Margin = new Thickness(0, 12, 6, 6);
            btnOK.TabIndex = tabindex++;
            DynamicControls.Add(btnOK);
            btnOK.Click += BtnOK_Click;

            Button btnCancel = new Button();
            btnCancel.Content = "Cancel";
            btnCancel.HorizontalAlignment = HorizontalAlignment.Right;
            btnCancel.Width = 45;
            btnCancel.Height = 28;
            btnCancel.Margin = new Thickness(0, 12, 55, 6);
            btnCancel.TabIndex = tabindex++;
            DynamicControls.Add(btnCancel);
            btnCancel.Click += BtnCancel_Click;

            buttons.Children.Add(btnOK);
            buttons.Children.Add(btnCancel);
            SPMain.Children.Add(buttons);
            
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The mouse position is relative to the main window, so adding that window's Top and
            // Left turns it into screen coordinates. For example, the mouse at (100, 50) inside a
            // window at (300, 200) gives Left 400 and Top 250.
            var mouse = Mouse.GetPosition(Program.winMain);
            this.Top = mouse.Y + Program.winMain.Top;
            this.Left = mouse.X + Program.winMain.Left;

        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.UserAccepted = false;
            this.Close();
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            this.UserAccepted = true;
            // Fields are read in their original order, each through the control the constructor
            // stored on it.
            foreach (PromptWindowInput field in this.Fields)
            {
                Object returnValue = null;
                switch (field.Type)
                {
                    case PromptWindowInputType.Text:
                        returnValue = (field.FormElement as TextBox).Text;
                        break;
                    case PromptWindowInputType.Dropdown:
                        // Returns the chosen entry's text rather than its index.
                        returnValue = (field.FormElement as ComboBox).SelectedItem.ToString();
                        break;
                    case PromptWindowInputType.Float:
                        // Falls back to the field's default, or to 10 when none was given. The
                        // empty catch keeps this fallback when parsing fails, so typing "abc" with
                        // a default of 2.5 returns 2.5f.
                        returnValue = field.InputParams != null ? (float)field.InputParams : 10f;
                        try
                        {
                            returnValue = Convert.ToSingle((field.FormElement as TextBox).Text, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        catch { }
                        break;
                }
                // Adds the value under the field's Name. A File field, or any type without a case
                // above, adds null.
                this.ReturnValues.Add(field.Name, returnValue);
            }
            this.Close();
        }

        /// <summary>
        /// Fires both when the window is shown and when it is hidden, and each time moves focus to
        /// the first generated control.
        /// </summary>
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Focus first control
            if (DynamicControls.Count > 0)
                DynamicControls[0].Focus();
        }

        /// <summary>
        /// PreviewKeyDown reaches the window before the focused child, so Enter submits even while
        /// a text box has focus. Setting Handled stops the child from also acting on the key.
        /// Passing nulls works because both handlers ignore their arguments.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                BtnOK_Click(null, null);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                BtnCancel_Click(null, null);
                e.Handled = true;
            }
        }
    }
}
