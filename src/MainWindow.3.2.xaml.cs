/*
 * These handlers serve the main window's context menus. Most of them act on ClickedSurface and its
 * data binding: they change a setting, then either rerender every surface or store the choice with
 * App.WriteGeneralSettings. The color palette controls are two text boxes and two sliders found by
 * name in a menu item's template. The boxes write the palette's UserScaler and UserOffset, and the
 * sliders only write text into the boxes. The IgnoreScalerChange and IgnoreOffsetChange flags stop
 * a slider update made from a text box from writing back into that box. The RHI handlers extract a
 * cross section from a RadarVolume and add it to the first eligible analysis series for a derived
 * name, creating that series when none exists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GURU2.SiloUI;
using GURU2.Utilities;
using Microsoft.Win32;
using System.Globalization;
using System.Windows.Markup;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using static GURU2.Rendering.Viewports.ViewportSet;
using Microsoft.Research.Science.Data;
using MenuItem = System.Windows.Controls.MenuItem;
using Point = System.Windows.Point;
using ComboBox = System.Windows.Controls.ComboBox;
using ToolTip = System.Windows.Controls.ToolTip;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using Label = System.Windows.Controls.Label;
using MessageBox = System.Windows.MessageBox;
using Matlab = GURU2.VersionControl.Matlab;
using Microsoft.Win32.SafeHandles;
using GURU2.Forms;
using SlimDX.Windows;
using Triangle.Meshing;
using Cudafy;
using Cudafy.Host;
using Cudafy.Translator;
using GURU2.GIS;
using GURU2.Data;
using GURU2.Operations;
using System.CodeDom;
using System.Windows.Media.TextFormatting;
using Cudafy.Compilers;
using GURU2.Tools;
using System.Linq.Expressions;
using System.Security.Policy;
using System.Windows.Media.Media3D;
using csmatio.types;
using csmatio.io;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.TaskbarClock;
using System.Text.RegularExpressions;
using static System.Windows.Forms.DataFormats;
using System.Windows.Media.TextFormatting;
using GURU2.Data;

namespace GURU2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, GURU.Core.GURUApplication
    {
        private void OpenStreetMapLookup_Click(object sender, RoutedEventArgs e)
        {
            if(ClickedSurface != null)
            {
                // The panel is the index of the clicked surface in RenderSurfaces. The same index
                // goes to the OpenStreetMap sampler and to App.OSM_SamplePanel, and the settings
                // are then written so the chosen panel is stored.
                int Frame = RenderSurfaces.IndexOf(ClickedSurface);
                OpenStreetMap.SamplingPanel = Frame;
                OpenStreetMap.TriggerSampling();

                App.OSM_SamplePanel = Frame;
                App.WriteGeneralSettings();
            }
            
        }

        private void Topology_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's Tag holds two entries: the DataBinding at index 0 and the
            // DatasetLayerType at index 1.
            object[] Settings = (sender as MenuItem).Tag as object[];
            DataBinding Binding = Settings[0] as DataBinding;
            DatasetLayerType Type = (DatasetLayerType)Settings[1];

            // Choosing the restriction that is already active works as a toggle and clears it back
            // to Unset. Any other choice replaces the current restriction.
            if (Binding.TopologyRestriction == Type)
            {
                Binding.TopologyRestriction = DatasetLayerType.Unset;
            }
            else
            {
                Binding.TopologyRestriction = Type;
            }

            DatasetLayerGroup Group = Binding.GetSelectedDatasetLayerGroup();
            if(Group != null)
            {
                // The group's type is taken from its first layer, so GetAllLayers must return at
                // least one layer. If that type differs from the new restriction, SelectByTime is
                // called with the group's start time.
                if(Group.GetAllLayers()[0].Type != Binding.TopologyRestriction)
            {
                    Binding.SelectByTime(Group.GetStartTime(), false);
                }
            }
        }

        private void DockChat_Click(object sender, RoutedEventArgs e)
        {
            if (ClickedSurface != null)
            {
                // The chat is docked to the panel at the clicked surface's index. DockChat is set
                // to 1 and the frame is stored, so the writes below keep both values.
                int Frame = RenderSurfaces.IndexOf(ClickedSurface);
                DockChat(Frame);

                App.DockChat = 1;
                App.DockChatFrame = Frame;
                App.WriteGeneralSettings();
            }

        }

        private void MosaicProductSelect_Click(object sender, RoutedEventArgs e)
        {
            MenuItem Item = sender as MenuItem;
            // The Tag holds four entries: the mosaic binding, the radar key, the product name and
            // the parent menu item that lists the product choices for that radar.
            object[] Tag = Item.Tag as object[];
            MosaicBinding Binding = Tag[0] as MosaicBinding;
            string radar = Tag[1] as string;
            string product = Tag[2] as string;
            MenuItem ProductItem = Tag[3] as MenuItem;

            // Every MenuItem sibling under the parent is unchecked before the clicked one is
            // checked, so only one product shows as checked for each radar. Entries that are not
            // MenuItems, such as separators, give null and are skipped.
            for (int pp = 0; pp < ProductItem.Items.Count; pp++)
            {
                var lroot = (ProductItem.Items.GetItemAt(pp) as MenuItem);
                if(lroot != null)
                    lroot.IsChecked = false;
            }

            Item.IsChecked = true;
            // The chosen product is stored under the radar's key. A full rerender then makes every
            // surface pick up the choice.
            Binding.SelectedProducts[radar] = product;

            Rendering.Renderer.RerenderAll();
        }


        private void MosaicBindingAssign_Click(object sender, RoutedEventArgs e)
        {
            if (ClickedSurface == null)
                return;

            MosaicBinding Binding = (sender as MenuItem).Tag as MosaicBinding;

            // The surface is first bound to the first binding of the mosaic's first member. It is
            // then switched to RadarMosaic mode and given the mosaic itself.
            ClickedSurface.SetDataBinding(Binding.Members[0].Bindings[0]);


            ClickedSurface.RenderMode = Rendering.RenderMode.RadarMosaic;
            ClickedSurface.Mosaic = Binding;
        }

        private void AddToDeployment_Click(object sender, RoutedEventArgs e)
        {
            // Only the group's first layer is checked. If that layer is not a GeoreferencedPPI,
            // the cast gives null and nothing is added.
            GeoreferencedPPI PPI = ((sender as MenuItem).Tag as DatasetLayerGroup).GetAllLayers()[0] as GeoreferencedPPI;
            if(PPI != null)
            {
                // A radar annotation is added using the radar's name, latitude and longitude.
                Deployment.AddItem(GURU2.Tools.AnnotationCreationType.Radar, PPI.RadarInfo.Name, PPI.RadarInfo.Latitude, PPI.RadarInfo.Longitude);
            }

        }

        private void ComparisonSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo box index is used directly as the filter operation code, so the order of
            // the items must match the codes. WPF reports -1 when nothing is selected.
            ClickedSurface.dataBinding.FilterOperation = (sender as ComboBox).SelectedIndex;
        }

        private void Smoothing_Click(object sender, RoutedEventArgs e)
        {
            if (ClickedSurface != null)
            {
                // Only this surface's control is rerendered after the toggle, not every surface.
                ClickedSurface.Smoothe = !ClickedSurface.Smoothe;
                ClickedSurface.control.Rerender();
            }
        }

        private void SynchronizeLow_Click(object sender, RoutedEventArgs e)
        {
            if(ClickedSurface.dataBinding != null)
                ClickedSurface.dataBinding.SynchronizeLow = !ClickedSurface.dataBinding.SynchronizeLow;
        }

        private void SynchronizeBinding_Click(object sender, RoutedEventArgs e)
        {
            MenuItem MI = (sender as MenuItem);
            DataBinding To = MI.Tag as DataBinding;
            DataBinding From = ClickedSurface.dataBinding;
            // A checked item means this target is already synchronized, so clicking it ends
            // synchronization on the target. Otherwise the clicked surface's binding starts
            // synchronizing with the target.
            if (MI.IsChecked)
            {
                To.EndSynchronization();

                

            }
            else
            {
                From.BeginSynchronization(To);
            }
        }

        private void LegacyExport_Click(object sender, RoutedEventArgs e)
        {
            Dataset ViewDataset = ClickedSurface.GetSelectedDataset();

            if (ViewDataset != null)
            {
                RadarVolume volume = ViewDataset as RadarVolume;
                Utilities.Legacy.ExportToMsg31_RadarScope(volume);
            }
        }

        private void ExportGridToFile_Click(object sender, RoutedEventArgs e)
        {
            DatasetLayer Layer = ClickedSurface.GetSelectedDatasetLayer();
            if(Layer != null)
            {
                // The export runs only for GeoGrid layers whose grid type is ConformalGrid or
                // ConformalDualDopplerGrid.
                if(Layer.Type == DatasetLayerType.GeoGrid)
                {
                    DataGridLayer Grid = Layer as DataGridLayer;
                    if(Grid.GridType == GridType.ConformalGrid || Grid.GridType == GridType.ConformalDualDopplerGrid)
                    {
                        GriddedDataset GriddedRawData = ClickedSurface.GetSelectedDataset() as GriddedDataset;

                        // Every layer of the selected gridded dataset goes into the list, kept in
                        // the order of Layers. A layer that is not a ProjectedSquareGrid becomes a
                        // null entry.
                        List<ProjectedSquareGrid> xAxis = GriddedRawData.Layers.Select(x => x as ProjectedSquareGrid).ToList();

                        ProjectedSquareGrid.WriteGridFile(xAxis);
                    }
                }
            }
        }

        private void RecalculateWinds_Click(object sender, RoutedEventArgs e)
        {
            DatasetLayer Layer = ClickedSurface.GetSelectedDatasetLayer();
            if (Layer != null)
            {
                if (Layer.Type == DatasetLayerType.GeoGrid)
                {
                    DataGridLayer Grid = Layer as DataGridLayer;
                    // The same gate as the grid export is used here: a GeoGrid layer with a
                    // conformal or conformal dual-Doppler grid type.
                    if (Grid.GridType == GridType.ConformalGrid || Grid.GridType == GridType.ConformalDualDopplerGrid)
                    {
                        GriddedDataset GriddedRawData = ClickedSurface.GetSelectedDataset() as GriddedDataset;

                        List<DualDopplerGridLayer> xAxis = GriddedRawData.Layers.Select(x => x as DualDopplerGridLayer).ToList();
                        // One density is computed per layer from the standard atmosphere at that
                        // layer's AltitudeMSL. The list keeps the same index order as the layers
                        // it is paired with.
                        List<double> Densities = xAxis.Select(x=>StandardAtmosphere.GetDensity(x.AltitudeMSL)).ToList();

                        // The vertical velocity is integrated upward over the layers first. The 3D
                        // wind products are then calculated on the same layer list.
                        DualDopplerGridLayer.IntegrateVerticalVelocityUpward(xAxis, Densities);

                        DualDopplerGridLayer.Calculate3DWindProducts(xAxis);                        
                    }
                }
            }
        }

        private void PlaceMarker_Click(object sender, RoutedEventArgs e)
        {

        }

        private void RemoveMarker_Click(object sender, RoutedEventArgs e)
        {
            DatasetLayerGroup Group = (sender as MenuItem).Tag as DatasetLayerGroup;
            // Clearing Marked and rerendering every surface removes the group's marker from view.
            Group.Marked = false;
            Rendering.Renderer.RerenderAll();
        }


        private void AutorangeButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag is the context menu item, and the scaler and offset boxes are
            // looked up by name in that item's template.
            Button Send = sender as Button;
            MenuItem ContextItem = Send.Tag as MenuItem;
            TextBox ScalerBox = (TextBox)ContextItem.Template.FindName("ScalerTextBox", ContextItem);
            TextBox OffsetBox = (TextBox)ContextItem.Template.FindName("OffsetTextBox", ContextItem);

            DatasetLayer TestLayer = ClickedSurface.dataBinding.GetSelectedDatasetLayer(ClickedSurface.Product);
            string Name = ClickedSurface.Product;
            // The palette name is the surface's product when the layer lists it as a product. If
            // the product is a multi-channel product with an MCPMap entry, the mapped name is
            // used. Otherwise the name is null and the handler does nothing.
            if (!TestLayer.Products.Contains(Name))
            {
                if (TestLayer.MultiChannelProducts.Contains(Name) && TestLayer.MCPMap.ContainsKey(Name))
                {
                    Name = TestLayer.MCPMap[ClickedSurface.Product];
                }
                else
                {
                    Name = null;
                }
            }

            if (Name != null)
            {
                Rendering.ColorPaletteInstance Palette = Rendering.ColorPaletteManager.Get(Name);
                double UserMin = Palette.Min;
                double UserMax = Palette.Max;

                DatasetLayer Layer = ClickedSurface.GetSelectedDatasetLayer();
                double Min = Layer.Minima[Name];
                double Max = Layer.Maxima[Name];

                // When the layer has no finite range, a range of 0 to 100 is used instead.
                if (Double.IsInfinity(Min) || Double.IsInfinity(Max))
                {
                    Min = 0;
                    Max = 100;
                }

                double CurrentCenter = Min + (Max - Min) / 2.0;

                // A worked example of the steps below. Take palette Min -10, Max 70, Scaler 1 and
                // Offset 0, with data from 0 to 40. The center is 20, the target span is 80 and
                // the data span is 40, so Scaler is 2. The target bounds then become -5 and 35,
                // with center 15, so TargetOffset is 15 - 20 = -5.
                double TargetMax = UserMax / Palette.Scaler - Palette.Offset;
                double TargetMin = UserMin / Palette.Scaler - Palette.Offset;
                double TargetCenter = TargetMin + (TargetMax - TargetMin) / 2.0;

                double TargetDelta = TargetMax - TargetMin;
                double CurrentDelta = Max - Min;
                // A flat layer has a span of 0. Adding 0.01 keeps the division below finite.
                if (CurrentDelta == 0)
                    CurrentDelta += 0.01;

                double Scaler = TargetDelta / CurrentDelta;
                // The target bounds are computed again with the new scaler applied, so the offset
                // centers the scaled data on the palette.
                TargetMax = UserMax / (Palette.Scaler * Scaler) - Palette.Offset;
                TargetMin = UserMin / (Palette.Scaler * Scaler) - Palette.Offset;
                TargetCenter = TargetMin + (TargetMax - TargetMin) / 2.0;

                double TargetOffset = TargetCenter - CurrentCenter;

                ScalerBox.Text = Scaler.ToString("0.00");
                // In the example the boxes get "2.00" and "-10.00", because the offset box shows
                // the offset multiplied by the scaler. Setting the text fires the boxes'
                // TextChanged handlers, and those handlers write the values into the palette.
                OffsetBox.Text = (TargetOffset * Scaler).ToString("0.00");

                Rendering.Renderer.RerenderAll();


            }
        }

        private void ScalerTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox ScalerBox = sender as TextBox;
            MenuItem ContextItem = ScalerBox.Tag as MenuItem;
            Slider ScalerSlider = (Slider)ContextItem.Template.FindName("ScalerSlider", ContextItem);
            TextBox OffsetBox = (TextBox)ContextItem.Template.FindName("OffsetTextBox", ContextItem);

            DatasetLayer TestLayer = ClickedSurface.dataBinding.GetSelectedDatasetLayer(ClickedSurface.Product);
            string Name = ClickedSurface.Product;
            if (!TestLayer.Products.Contains(Name))
            {
                if (TestLayer.MultiChannelProducts.Contains(Name) && TestLayer.MCPMap.ContainsKey(Name))
                {
                    Name = TestLayer.MCPMap[ClickedSurface.Product];
                }
                else
                {
                    Name = null;
                }
            }

            if (Name != null)
            {
                Rendering.ColorPaletteInstance Palette = Rendering.ColorPaletteManager.Get(Name);
                double Value = 1;
                try
                {
                    // PadLeft(1, '1') turns an empty box into "1", so clearing the text gives a
                    // scaler of 1. A zero entry keeps the previous UserScaler, so the value is
                    // never set to zero.
                    Value = Convert.ToDouble(ScalerBox.Text.PadLeft(1, '1'), CultureInfo.InvariantCulture);
                    if (Value == 0)
                        Value = Palette.UserScaler;

                    Palette.UserScaler = Value;
                }
                catch { }

                // The flag tells ScalerSlider_ValueChanged not to write back into this box when
                // the slider is moved just below. A write-back would reformat the text while it is
                // being typed.
                IgnoreScalerChange = true;
                double UserScaler = Palette.UserScaler;
                // The slider position is the log of the scaler in base ScalerBase, multiplied by
                // SliderDivisor and measured from half the slider's span. For example, a scaler of
                // 1 gives a log of 0, so a slider from 0 to 100 sits at 50. The position is then
                // clamped to the slider's limits.
                double SliderValue = Math.Log(UserScaler, ScalerBase);
                SliderValue *= SliderDivisor;
                double NewSliderValue = (ScalerSlider.Maximum - ScalerSlider.Minimum) / 2.0 + SliderValue;
                if (NewSliderValue < ScalerSlider.Minimum)
                    NewSliderValue = ScalerSlider.Minimum;
                if (NewSliderValue > ScalerSlider.Maximum)
                    NewSliderValue = ScalerSlider.Maximum;
                ScalerSlider.Value = NewSliderValue;

                // The stored UserOffset is kept, and the box is rewritten in the new scaled units.
                // Its TextChanged handler divides by the same scaler, so the offset comes back
                // unchanged. For example, -5 at scaler 2 shows "-10.00", and -10 / 2 gives -5
                // again.
                OffsetBox.Text = (Palette.UserOffset * Palette.UserScaler).ToString("0.00");

                Palette.UpdateLegend();
                Rendering.Renderer.RerenderAll();
            }
        }

        private void OffsetTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox OffsetBox = sender as TextBox;
            MenuItem ContextItem = OffsetBox.Tag as MenuItem;
            Slider OffsetSlider = (Slider)ContextItem.Template.FindName("OffsetSlider", ContextItem);

            DatasetLayer TestLayer = ClickedSurface.dataBinding.GetSelectedDatasetLayer(ClickedSurface.Product);
            string Name = ClickedSurface.Product;
            if (!TestLayer.Products.Contains(Name))
            {
                if (TestLayer.MultiChannelProducts.Contains(Name) && TestLayer.MCPMap.ContainsKey(Name))
                {
                    Name = TestLayer.MCPMap[ClickedSurface.Product];
                }
                else
                {
                    Name = null;
                }
            }

            if (Name != null)
            {
                Rendering.ColorPaletteInstance Palette = Rendering.ColorPaletteManager.Get(Name);
                double Value = 1;
                try
                {
                    Value = Convert.ToDouble(OffsetBox.Text, CultureInfo.InvariantCulture);
                    // The box shows the offset in scaled units, so the stored offset is the
                    // entered value divided by the current UserScaler.
                    Palette.UserOffset = Value / Palette.UserScaler;
                }
                catch { }

                // The flag keeps OffsetSlider_ValueChanged from rewriting this box when the slider
                // is moved below.
                IgnoreOffsetChange = true;

                double LowBound = Palette.MaxUserOffset * -1;
                double HighBound = Palette.MaxUserOffset;
                double Center = 0;
                double Setting = Palette.UserOffset;
                // The ratio places UserOffset inside the range from -MaxUserOffset to
                // +MaxUserOffset. For example, with MaxUserOffset 50 and UserOffset -5, the ratio
                // is 45 / 100 = 0.45. The ratio is clamped to 0..1, and a NaN ratio is set to 0.
                // NaN comes from 0 / 0 when MaxUserOffset is 0 and the offset is 0.
                double Ratio = (Center + Setting - LowBound) / (HighBound - LowBound);
                if (Ratio > 1)
                    Ratio = 1;
                if (Ratio < 0)
                    Ratio = 0;
                if (double.IsNaN(Ratio))
                    Ratio = 0;
                // The position is the ratio times Maximum, measured from zero, so the example
                // gives 45 on a slider from 0 to 100.
                OffsetSlider.Value = Ratio * OffsetSlider.Maximum;

                Palette.UpdateLegend();
                Rendering.Renderer.RerenderAll();
            }
        }

        private void OffsetSlider_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Slider Send = sender as Slider;
            MenuItem ContextItem = Send.Tag as MenuItem;
            TextBox OffsetBox = (TextBox)ContextItem.Template.FindName("OffsetTextBox", ContextItem);
            // Double-clicking resets the text to zero. The box's TextChanged handler then stores a
            // zero offset and recenters the slider.
            OffsetBox.Text = "0.00";
        }
        private void ScalerSlider_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Slider Send = sender as Slider;
            MenuItem ContextItem = Send.Tag as MenuItem;
            TextBox ScalerBox = (TextBox)ContextItem.Template.FindName("ScalerTextBox", ContextItem);
            // Double-clicking resets the text to 1. The box's TextChanged handler then stores a
            // scaler of 1, and the slider moves to its middle position.
            ScalerBox.Text = "1.00";
        }

        private void ScalerSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider Send = sender as Slider;
            MenuItem ContextItem = Send.Tag as MenuItem;
            TextBox ScalerBox = (TextBox)ContextItem.Template.FindName("ScalerTextBox", ContextItem);

            DatasetLayer TestLayer = ClickedSurface.dataBinding.GetSelectedDatasetLayer(ClickedSurface.Product);
            if (TestLayer == null)
                return;
            string Name = ClickedSurface.Product;
            if (!TestLayer.Products.Contains(Name))
            {
                if (TestLayer.MultiChannelProducts.Contains(Name) && TestLayer.MCPMap.ContainsKey(Name))
                {
                    Name = TestLayer.MCPMap[ClickedSurface.Product];
                }
                else
                {
                    Name = null;
                }
            }

            if (Name != null)
            {
                Rendering.ColorPaletteInstance Palette = Rendering.ColorPaletteManager.Get(Name);
                double Value = Send.Value;
                // This inverts the text box's mapping. The position minus half the slider's span,
                // divided by SliderDivisor, is the exponent for ScalerBase, so the middle position
                // gives a scale of 1.
                double SliderVal = Value - (Send.Maximum - Send.Minimum) / 2.0;
                SliderVal /= SliderDivisor;
                double Scale = Math.Pow(ScalerBase, SliderVal);

                // A slider move caused by the text box only clears the flag. A move made by the
                // user writes the scale into the box, and the box then stores it in the palette.
                if (!IgnoreScalerChange)
                    ScalerBox.Text = Scale.ToString("0.00");

                IgnoreScalerChange = false;
            }
        }

        private void OffsetSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider Send = sender as Slider;
            MenuItem ContextItem = Send.Tag as MenuItem;
            TextBox OffsetBox = (TextBox)ContextItem.Template.FindName("OffsetTextBox", ContextItem);

            DatasetLayer TestLayer = ClickedSurface.dataBinding.GetSelectedDatasetLayer(ClickedSurface.Product);
            if (TestLayer == null)
                return;
            string Name = ClickedSurface.Product;
            if (!TestLayer.Products.Contains(Name))
            {
                if (TestLayer.MultiChannelProducts.Contains(Name) && TestLayer.MCPMap.ContainsKey(Name))
                {
                    Name = TestLayer.MCPMap[ClickedSurface.Product];
                }
                else
                {
                    Name = null;
                }
            }

            if (Name != null)
            {
                Rendering.ColorPaletteInstance Palette = Rendering.ColorPaletteManager.Get(Name);
                double Value = Send.Value;
                // The position is mapped onto the range -1 to 1. For example, 45 on a slider from
                // 0 to 100 gives (0.45 - 0.5) * 2 = -0.1.
                double SliderVal = ((Value - Send.Minimum) / (Send.Maximum - Send.Minimum) - 0.5) * 2.0;

                double LowBound = Palette.MaxUserOffset * -1;
                double HighBound = Palette.MaxUserOffset;
                double Center = 0;
                double Range = Center - LowBound;
                double Ratio = SliderVal * Range;
                // The offset in scaled units is SliderVal times MaxUserOffset; it is divided and
                // then multiplied by UserScaler again before display. In the example, with
                // MaxUserOffset 50, the box gets "-5.00".
                double Offset = Ratio / Palette.UserScaler;

                if (!IgnoreOffsetChange)
                    OffsetBox.Text = (Offset * Palette.UserScaler).ToString("0.00");

                IgnoreOffsetChange = false;
            }
        }

        private void FilterSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The "[none]" entry means no filter product is chosen, so slider moves are ignored.
            if (ClickedSurface.dataBinding.FilterProduct == "[none]")
                return;

            Slider Send = sender as Slider;
            Label FilterLabel = Send.Tag as Label;
            string Name = ClickedSurface.dataBinding.FilterProduct;
            DatasetLayer Layer = ClickedSurface.GetSelectedDatasetLayer(Name);
            if (Layer == null)
                return;

            // SliderState is the slider's fraction from 0 to 1. The layer's Minima and Maxima give
            // the value range for the filter product.
            float SliderState = (float)((Send.Value - Send.Minimum) / (Send.Maximum - Send.Minimum));
            float Min = Layer.Minima[Name];
            float Max = Layer.Maxima[Name];
            // The range is used only when neither bound is NaN or negative infinity. Otherwise
            // FilterValue stays as it was, but a rerender still happens.
            if (!(float.IsNaN(Min) || float.IsNegativeInfinity(Min) || float.IsNaN(Max) || float.IsNegativeInfinity(Max)))
            {
                float Value = float.NegativeInfinity;
                // A slider within 0.001 of its minimum gives negative infinity, the same value the
                // product selection uses as its reset. Any other position interpolates: for Min 0,
                // Max 60 and a state of 0.25, the value is 15 and the label shows "15.00".
                if (Send.Value - Send.Minimum > 0.001)
                    Value = Min + (Max - Min) * SliderState;

                ClickedSurface.dataBinding.FilterValue = Value;

                FilterLabel.Content = Value.ToString("0.00");
            }

            Rendering.Renderer.RerenderAll();
        }

        private void FilterProduct_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox Send = sender as ComboBox;
            // The controls are chained through Tags: the combo box's Tag is the slider, and the
            // slider's Tag is the label.
            Slider FilterSlider = Send.Tag as Slider;
            Label FilterLabel = FilterSlider.Tag as Label;

            ClickedSurface.dataBinding.FilterProduct = Send.SelectedItem.ToString();
            // The filter value is reset before the layer lookup. If the new product has no layer,
            // the filter stays at negative infinity.
            ClickedSurface.dataBinding.FilterValue = float.NegativeInfinity;

            string Name = ClickedSurface.dataBinding.FilterProduct;
            DatasetLayer Layer = ClickedSurface.GetSelectedDatasetLayer(Name);
            if (Layer == null)
                return;

            // The slider's current position is applied to the new product's range, so the slider
            // keeps its place when the product changes. The same 0.001 rule as
            // FilterSlider_ValueChanged applies.
            float SliderState = (float)((FilterSlider.Value - FilterSlider.Minimum) / (FilterSlider.Maximum - FilterSlider.Minimum));
            float Min = Layer.Minima[Name];
            float Max = Layer.Maxima[Name];
            if (!(float.IsNaN(Min) || float.IsNegativeInfinity(Min) || float.IsNaN(Max) || float.IsNegativeInfinity(Max)))
            {
                float Value = float.NegativeInfinity;
                if (FilterSlider.Value - FilterSlider.Minimum > 0.001)
                    Value = Min + (Max - Min) * SliderState;

                ClickedSurface.dataBinding.FilterValue = Value;

                FilterLabel.Content = Value.ToString("0.00");
            }

            Rendering.Renderer.RerenderAll();
        }

        private void GetTerrain_Click(object sender, RoutedEventArgs e)
        {
            Dataset ViewDataset = ClickedSurface.dataBinding.GetSelectedDataset();
            if (ViewDataset != null)
            {
                DatasetLayerGroup Group = ClickedSurface.dataBinding.GetSelectedDatasetLayerGroup();
                // Each inner list of products is looked up by its first name. The group's first
                // product decides whether the group is treated as GeoRHI.
                List<List<string>> Products = Group.GetProducts();

                if (Group.GetLayer(Products[0][0]).Type == DatasetLayerType.GeoRHI)
                {
                    for (int a = 0; a < Products.Count; a++)
                    {
                        DatasetLayer Layer = Group.GetLayer(Products[a][0]);
                        if (Layer.Type == DatasetLayerType.GeoRHI)
                        {

                        }
                    }



                }
            }
        }

        private void ExtractRHI_Click(object sender, RoutedEventArgs e)
        {
            // This uses the last click recorded for the PPI viewport.
            double[] Location = ClickedSurface.viewport.GetLastClick(DatasetLayerType.GeoPPI);
            Dataset ViewDataset = ClickedSurface.GetSelectedDataset();
            RadarVolume volume = ViewDataset as RadarVolume;
            string Name = ClickedSurface.dataBinding.GetDataSeries().SensorName;
            // The series name is the sensor name with " RHI" placed before its first " (". For
            // example, "Unit (A)" becomes "Unit RHI (A)". A name without " (" is left unchanged.
            Name = Name.Replace(" (", " RHI (");

            RadarVolume Cross = null;
            try
            {
                Program.Print(System.Drawing.Color.SlateGray, "RHI", "Extracting RHI: " + Location[0].ToString() + " " + Location[1].ToString());
                Cross = volume.ExtractRHI(ClickedSurface.dataBinding.GetDataSeries(), Location);
            }
            catch
            {
                MessageBox.Show("Unable to extract pseudo-RHI.");
            }
            if (Cross != null)
            {
                // The cross section goes to the first eligible analysis series with this name. If
                // there is none, a new series is created for it.
                List<DataSeries> CandidatePlanes = DataManager.GetEligibleAnalysisSeries(Name);
                DataSeries Retval = null;
                if (CandidatePlanes.Count == 0)
                    Retval = DataManager.CreateAnalysisDataSeries(Name, this);
                else
                    Retval = CandidatePlanes[0];

                Retval.AddDataset(Cross);
            }
        }


        public void ExtractRHIConsole(double Latitude, double Longitude)
        {
            // The location is ordered longitude first, then latitude, which is the same order the
            // tracked extraction uses for its markers. The volume comes from the first render
            // surface, not the clicked one.
            double[] Location = new double[] { Longitude, Latitude };
            Dataset ViewDataset = RenderSurfaces[0].GetSelectedDataset();
            RadarVolume volume = ViewDataset as RadarVolume;
            string Name = "";
            // The sensor name comes from the volume's FileInfo. If that is missing, the first
            // sweep of the first cut supplies it, and if neither has one, an exception is thrown
            // before any extraction.
            if(volume.FileInfo != null)
            {
                Name = volume.FileInfo.SensorName;
                Name = Name.Replace(" (", " RHI (");
            }
            else if(volume.Cuts[0].Sweeps[0].FileInfo != null)
            {
                Name = volume.Cuts[0].Sweeps[0].FileInfo.SensorName;
                Name = Name.Replace(" (", " RHI (");
            }
            else
            {
                throw new Exception("This volume doesn't appear to have come from files, which is pretty neat.");
            }

            RadarVolume Cross = null;
            try
            {
                Program.Print(System.Drawing.Color.SlateGray, "RHI", "Extracting RHI manually: " + Location[0].ToString() + " " + Location[1].ToString());
                Cross = volume.ExtractRHI(RenderSurfaces[0].dataBinding.GetDataSeries(), Location);
            }
            catch
            {
                MessageBox.Show("Unable to extract pseudo-RHI.");
            }
            if (Cross != null)
            {
                List<DataSeries> CandidatePlanes = DataManager.GetEligibleAnalysisSeries(Name);
                DataSeries Retval = null;
                if (CandidatePlanes.Count == 0)
                    Retval = DataManager.CreateAnalysisDataSeries(Name, this);
                else
                    Retval = CandidatePlanes[0];

                Retval.AddDataset(Cross);
            }
        }

        /// <summary>
        /// Begin and End are inclusive ray indices in the volume's first sweep. Each of those rays
        /// gives one azimuth, and each azimuth gives one cross section.
        /// </summary>
        public void ExtractMultiRHIConsole(int Begin, int End)
        {
            if(DataManager.GetSelectedDataBinding() == null)
                return;
            
            // The dataset comes from the selected data binding. The data series passed to
            // ExtractRHI comes from the first render surface.
            Dataset ViewDataset = DataManager.GetSelectedDataBinding().GetSelectedDataset();

            if (ViewDataset == null)
                return;

            RadarVolume volume = ViewDataset as RadarVolume;
            string Name = "";
            if (volume.FileInfo != null)
            {
                Name = volume.FileInfo.SensorName;
                Name = Name.Replace(" (", " RHI (");
            }
            else if (volume.Cuts[0].Sweeps[0].FileInfo != null)
            {
                Name = volume.Cuts[0].Sweeps[0].FileInfo.SensorName;
                Name = Name.Replace(" (", " RHI (");
            }
            else
            {
                throw new Exception("This volume doesn't appear to have come from files, which is pretty neat.");
            }

            RadarVolume Cross = null;
            try
            {
                // The try block covers the whole loop, so the first exception, including an
                // out-of-range ray index, stops the loop. Cross sections already added stay in
                // their series.
                for(int i = Begin; i<=End; i++)
                {
                    double Azimuth = volume.Sweeps[0].Rays[i].Azimuth;
                    Program.Print(System.Drawing.Color.SlateGray, "RHI", "Extracting RHI: " + Azimuth.ToString());
                    Cross = volume.ExtractRHI(RenderSurfaces[0].dataBinding.GetDataSeries(), Azimuth);
                    if (Cross != null)
                    {
                        // The eligible series are looked up again on every pass, so each cross
                        // section is added to whatever series the lookup finds at that moment.
                        List<DataSeries> CandidatePlanes = DataManager.GetEligibleAnalysisSeries(Name);
                        DataSeries Retval = null;
                        if (CandidatePlanes.Count == 0)
                            Retval = DataManager.CreateAnalysisDataSeries(Name, this);
                        else
                            Retval = CandidatePlanes[0];

                        Retval.AddDataset(Cross);
                    }
                }
            }
            catch
            {
                MessageBox.Show("Unable to extract pseudo-RHI.");
            }
        }

        private void ExtractTrackedRHI_Click(object sender, RoutedEventArgs e)
        {
            Dataset ViewDataset = ClickedSurface.GetSelectedDataset();
            RadarVolume volume = ViewDataset as RadarVolume;

            // Every elevation group in CutsByAngle must have its first cut marked, or the
            // extraction is refused. An empty CutsByAngle passes the check and gives an empty
            // marker array.
            bool AllMarked = true;
            foreach (var list in volume.CutsByAngle)
                AllMarked &= list[0].Marked;

            if (!AllMarked)
            {
                MessageBox.Show("Unable to extract pseudo-RHI.");
                return;
            }

            // There is one [longitude, latitude] pair per elevation group, in CutsByAngle order,
            // taken from the first cut's marker location.
            double[][] Markers = new double[(volume.CutsByAngle.Count) ][];
            int QQ = 0;
            foreach (var list in volume.CutsByAngle)
            {
                Markers[QQ] = new double[2];
                Markers[QQ][0] = list[0].MarkerLocation.Longitude.Degrees;
                Markers[QQ][1] = list[0].MarkerLocation.Latitude.Degrees;
                QQ++;
            }

            string Name = "";
            if (volume.FileInfo != null)
            {
                Name = volume.FileInfo.SensorName;
                Name = Name.Replace(" (", " RHI (");
            }
            else if (volume.Cuts[0].Sweeps[0].FileInfo != null)
            {
                Name = volume.Cuts[0].Sweeps[0].FileInfo.SensorName;
                Name = Name.Replace(" (", " RHI (");
            }
            else
            {
                throw new Exception("This volume doesn't appear to have come from files, which is pretty neat.");
            }

            RadarVolume Cross = null;
            try
            {
                Cross = volume.ExtractRHI(ClickedSurface.dataBinding.GetDataSeries(), Markers);
            }
            catch
            {
                MessageBox.Show("Unable to extract pseudo-RHI.");
            }
            if (Cross != null)
            {
                List<DataSeries> CandidatePlanes = DataManager.GetEligibleAnalysisSeries(Name);
                DataSeries Retval = null;
                if (CandidatePlanes.Count == 0)
                    Retval = DataManager.CreateAnalysisDataSeries(Name, this);
                else
                    Retval = CandidatePlanes[0];

                Retval.AddDataset(Cross);
            }
        }

        private void ProductSelect_Click(object sender, RoutedEventArgs e)
        {
            MenuItem ClickedItem = sender as MenuItem;
            // Every MenuItem in the product menu is unchecked, and then only the clicked one is
            // checked. Its Tag holds the product name that is passed to the surface.
            for(int a = 0; a<ProductContextMenu.Items.Count; a++)
            {
                var item = (ProductContextMenu.Items.GetItemAt(a) as MenuItem);
                if(item != null)
                    item.IsChecked = false;
            }

            ClickedItem.IsChecked = true;
            ClickedSurface.SelectProduct(ClickedItem.Tag as string);
        }

        private void DataBindingSelect_Click(object sender, RoutedEventArgs e)
        {

            MenuItem ClickedItem = sender as MenuItem;


            DataBinding Bind = ClickedItem.Tag as DataBinding;

            // The binding from the Tag replaces the surface's binding, and every surface is
            // rerendered.
            ClickedSurface.SetDataBinding(Bind);
            Rendering.Renderer.RerenderAll();

        }

        private void ViewportSelect_Click(object sender, RoutedEventArgs e)
        {
            MenuItem ClickedItem = sender as MenuItem;
            Rendering.RenderSurface Surface = ClickedItem.Tag as Rendering.RenderSurface;

            // The "Clone current..." header gives the surface its own copy of its viewport. Any
            // other header must be a 1-based number into ViewportSet.AllSets, so "2" selects
            // AllSets[1]. A header that is not numeric makes Convert.ToInt32 throw.
            if ((string)ClickedItem.Header == "Clone current...")
            {
                Surface.viewport = Surface.viewport.Clone(false);
            }
            else
            {
                Surface.viewport = Rendering.Viewports.ViewportSet.AllSets[Convert.ToInt32((string)ClickedItem.Header) - 1];
            }

            // The surface's size is updated for the new viewport before everything is rerendered.
            UpdateRenderSurfaceSize(Surface);

            Rendering.Renderer.RerenderAll();
        }

        //Custom context menu code

        private void ContextMenu_ShowGrid(object sender, RoutedEventArgs e)
        {


        }
    }

}
