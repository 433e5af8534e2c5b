/*
 * Handles the render-surface context menu and the controls inside it, acting on the surface held
 * in ClickedSurface and usually ending with a redraw of that surface or, through
 * Renderer.RerenderAll, of every surface. Handlers reach their partner controls through each
 * control's Tag and, for the palette menu, by name in the menu item's template. The palette scaler
 * and offset each have a text box and a slider: the text handlers write the ColorPaletteInstance
 * and then move the slider, setting IgnoreScalerChange or IgnoreOffsetChange so that the slider
 * handler skips writing the text back once. Wind overlay items are closures over the surface's
 * WindOverlaySettings, and each RHI extraction adds its output volume to an analysis series named
 * after the sensor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.ComponentModel.Design;
using System.Globalization;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using Image = System.Windows.Controls.Image;
using GURU2.Data;
using GURU2.Rendering;
using GURU2.Tools;
using GURU2.Utilities;
using GURU2.Rendering.Viewports;
using Application = System.Windows.Application;
using Newtonsoft.Json;
using System.Net.Http;
using System.Windows.Threading;
using GURU2.Operations;

namespace GURU2
{
    public partial class MainWindow : Window, GURU.Core.GURUApplication
    {
        /// <summary>
        /// Assigns the mosaic carried in the clicked item's Tag to the surface the menu was opened
        /// on; does nothing when no surface was clicked.
        /// </summary>
        private void MosaicBindingAssign_Click(object sender, RoutedEventArgs e)
        {
            if (ClickedSurface == null)
                return;

            MosaicBinding Binding = (sender as MenuItem).Tag as MosaicBinding;

            ClickedSurface.SetMosaic(Binding);
        }

        /// <summary>
        /// Adds a radar deployment annotation at the radar's name and position, taken from the
        /// first layer of the group in the Tag, and only when that layer is a GeoreferencedPPI.
        /// </summary>
        private void AddToDeployment_Click(object sender, RoutedEventArgs e)
        {
            GeoreferencedPPI gPPI;

            if ((gPPI = (object)((sender as MenuItem).Tag as DatasetLayerGroup).GetAllLayers()[0] as GeoreferencedPPI) != null)
            {
                GURU2.Operations.Deployment.AddItem(AnnotationCreationType.Radar,
                                                       gPPI.RadarInfo.Name, gPPI.RadarInfo.Latitude, gPPI.RadarInfo.Longitude);
            }
        }

        /// <summary>
        /// The combo box's selected index is stored directly as the filter operation, so the order
        /// of its items decides which operation each index selects.
        /// </summary>
        private void ComparisonSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ClickedSurface.dataBinding.FilterOperation = (sender as ComboBox).SelectedIndex;
        }

        /// <summary>
        /// Flips smoothing and redraws only this surface's control, not every surface.
        /// </summary>
        private void Smoothing_Click(object sender, RoutedEventArgs e)
        {
            if (ClickedSurface != null)
            {
                ClickedSurface.Smoothe = !ClickedSurface.Smoothe;
                ClickedSurface.control.Rerender();
            }
        }

        /// <summary>
        /// Builds the wind submenu from the surface's current settings: each item's check mark is
        /// read now, and its closure writes the same WindOverlaySettings object that rendering
        /// reads. When the wind shader isn't available, a single disabled item with a tooltip is
        /// returned instead.
        /// </summary>
        private MenuItem BuildWindOverlayMenu(RenderSurface rs)
        {
            WindOverlaySettings ws = rs.Wind;
            MenuItem root = new MenuItem { Header = "Wind Overlay" };

            if (!WindOverlay.Available)
            {
                root.IsEnabled = false;
                root.ToolTip = "The wind shader did not load (see the console).";
                return root;
            }

            // The four glyph choices are exclusive: each one sets ws.Glyph, so exactly one of them
            // shows checked.
            AddWindItem(root, rs, "Off", ws.Glyph == WindGlyph.Off, () => ws.Glyph = WindGlyph.Off);
            AddWindItem(root, rs, "Vectors", ws.Glyph == WindGlyph.Arrows, () => ws.Glyph = WindGlyph.Arrows);
            AddWindItem(root, rs, "Barbs (kt)", ws.Glyph == WindGlyph.BarbsKnots, () => ws.Glyph = WindGlyph.BarbsKnots);
            AddWindItem(root, rs, "Barbs (m/s)", ws.Glyph == WindGlyph.BarbsMetresPerSecond, () => ws.Glyph = WindGlyph.BarbsMetresPerSecond);

            root.Items.Add(new Separator());

            // Spacing presets: "Normal" stores 0 rather than a fixed spacing, and only a spacing
            // of exactly 64, 0 or 20 shows a check mark.
            AddWindItem(root, rs, "Sparse", ws.SpacingPt == 64, () => ws.SpacingPt = 64);
            AddWindItem(root, rs, "Normal", ws.SpacingPt == 0, () => ws.SpacingPt = 0);
            AddWindItem(root, rs, "Dense", ws.SpacingPt == 20, () => ws.SpacingPt = 20);

            root.Items.Add(new Separator());

            AddWindItem(root, rs, "Storm-relative", ws.StormRelative, () => ws.StormRelative = !ws.StormRelative);
            AddWindItem(root, rs, "Outline", ws.Outline, () => ws.Outline = !ws.Outline);

            // Colour is read as white when its red channel is above one half; the item toggles
            // between opaque black (alpha, red, green, blue = 1, 0, 0, 0) and opaque white (1, 1,
            // 1, 1).
            bool White = ws.Color.Red > 0.5f;
            AddWindItem(root, rs, "White glyphs", White,
                        () => ws.Color = White ? new SlimDX.Color4(1f, 0f, 0f, 0f) : new SlimDX.Color4(1f, 1f, 1f, 1f));

            root.Items.Add(new Separator());

            // Entered values must be non-negative (0 = automatic / off).
            AddWindItem(root, rs, ws.ReferenceSpeed > 0 ? "Reference speed: " + ws.ReferenceSpeed.ToString("0.#") + " m/s..." : "Reference speed: automatic...",
                        false, () => { if (PromptNumber("Reference speed (m/s; 0 = automatic)", out double v) && v >= 0) ws.ReferenceSpeed = v; });
            // The prompt takes a distance in km: for example 25 sets MapLength on and
            // MapKmPerReference to 25, while 0 turns MapLength off and keeps the last km value. A
            // negative entry, a cancel or text that doesn't parse leaves both settings as they
            // were.
            AddWindItem(root, rs, "Length by map distance" + (ws.MapLength ? " (" + ws.MapKmPerReference.ToString("0.#") + " km)..." : "..."),
                        ws.MapLength, () =>
                        {
                            if (PromptNumber("Map length of the reference speed (km; 0 = off, follow the glyph spacing)", out double v) && v >= 0)
                            {
                                ws.MapLength = v > 0;
                                if (v > 0)
                                    ws.MapKmPerReference = v;
                            }
                        });

            return root;
        }

        /// <summary>
        /// Adds one wind-overlay item: apply the setting, redraw, and refresh the check marks.
        /// </summary>
        private void AddWindItem(MenuItem Parent, RenderSurface rs, string Header, bool Checked, Action Apply)
        {
            // The item isn't made checkable, so a click runs Apply and rerenders the surface but
            // doesn't change the check mark itself; the mark shows the state at the time the menu
            // was built.
            MenuItem item = new MenuItem { Header = Header, IsChecked = Checked };
            item.Click += (o, e) => { Apply(); rs.control.Rerender(); };
            Parent.Items.Add(item);
        }

        /// <summary>
        /// Asks for a number with the shared prompt. Returns false if it was canceled or didn't parse.
        /// </summary>
        /// <param name="Title">The prompt title, which also names the setting being entered.</param>
        /// <param name="Value">The entered number.</param>
        private static bool PromptNumber(string Title, out double Value)
        {
            // Value is 0 whenever the method returns false, including when the prompt is canceled
            // before parsing is tried.
            Value = 0;
            TextPromptWindow prompt = new TextPromptWindow(Title);
            prompt.ShowDialog();
            // Parses with the invariant culture, so "2.5" is read the same way on every system
            // locale and a comma decimal doesn't parse.
            return prompt.Result != null && !prompt.Canceled
                   && double.TryParse(prompt.Result, NumberStyles.Float, CultureInfo.InvariantCulture, out Value);
        }

        private void SynchronizeLow_Click(object sender, RoutedEventArgs e)
        {
            // Toggles SynchronizeLow only when the clicked surface has a data binding.
            if (ClickedSurface.dataBinding != null)
                ClickedSurface.dataBinding.SynchronizeLow = !ClickedSurface.dataBinding.SynchronizeLow;
        }

        /// <summary>
        /// The item's check mark is taken as the current state: a checked item ends the tagged
        /// binding's synchronization, and an unchecked one starts synchronizing it from the clicked
        /// surface's binding.
        /// </summary>
        private void SynchronizeBinding_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = sender as MenuItem;
            DataBinding BindingToSync = item.Tag as DataBinding;
            DataBinding BaseBinding = ClickedSurface.dataBinding;

            if (item.IsChecked)
                BindingToSync.EndSynchronization();
            else
                BaseBinding.BeginSynchronization(BindingToSync);
        }

        private void LegacyExport_Click(object sender, RoutedEventArgs e)
        {
            Dataset Dataset;

            // Exports only when a dataset is selected, passing it on as a RadarVolume.
            if ((Dataset = ClickedSurface.GetSelectedDataset()) != null)
                GURU2.Utilities.Legacy.ExportToMsg31_RadarScope(Dataset as RadarVolume);
        }

        private void ExportGridToFile_Click(object sender, RoutedEventArgs e)
        {
            DatasetLayer Layer;
            DataGridLayer Grid;

            // Only conformal and conformal dual-Doppler grids pass this test. The file then gets
            // every layer of the selected dataset, each cast to ProjectedSquareGrid, not just the
            // selected layer.
            if ((Layer = ClickedSurface.GetSelectedDatasetLayer()) != null &&
                Layer.Type == DatasetLayerType.GeoGrid &&
                ((Grid = Layer as DataGridLayer).GridType == GridType.ConformalGrid ||
                Grid.GridType == GridType.ConformalDualDopplerGrid))
            {
                ProjectedSquareGrid.WriteGridFile((from x in (ClickedSurface.GetSelectedDataset() as GriddedDataset).Layers
                                                   select x as ProjectedSquareGrid).ToList());
            }
        }

        private void RecalculateWinds_Click(object sender, RoutedEventArgs e)
        {
            // Works only when the selected layer is a conformal dual-Doppler grid that belongs to
            // a GriddedDataset; otherwise it returns without a redraw.
            DataGridLayer Layer = ClickedSurface.GetSelectedDatasetLayer() as DataGridLayer;

            if (Layer == null || Layer.GridType != GridType.ConformalDualDopplerGrid)
                return;

            GriddedDataset griddedDataset = ClickedSurface.GetSelectedDataset() as GriddedDataset;

            if (griddedDataset == null)
                return;

            // Synthesis receives the dual-Doppler layers sorted by ascending altitude above mean
            // sea level.
            List<DualDopplerGridLayer> Layers = griddedDataset.Layers.OfType<DualDopplerGridLayer>().OrderBy(x => x.AltitudeMSL).ToList();

            GURU2.Tools.GriddingTool GT = GURU2.Tools.GriddingTool.Get() as GURU2.Tools.GriddingTool;

            // The Dual-Doppler tool's settings.
            GURU2.Tools.DualDopplerTool DDT = GURU2.Tools.DualDopplerTool.Get() as GURU2.Tools.DualDopplerTool;

            // Parameters for this product, copied from the tool's settings, with the storm motion carried from the gridding tool.
            GURU2.Analysis.DualDoppler.DualDopplerParameters Parameters = DDT.SynthesisParameters.Clone();

            // The storm motion is written onto the clone, so the dual-Doppler tool's own
            // parameters keep their values.
            Parameters.StormU = GT.MotionU;
            Parameters.StormV = GT.MotionV;

            try
            {
                // Synthesis returns one message string per result; these are joined with spaces
                // after the thresholds used.
                List<string> Results = DualDopplerGridLayer.Synthesize(Layers, Parameters);

                Program.Print(System.Drawing.Color.LightSkyBlue, "DualDoppler",
                              "Winds recalculated (beam crossing >= " + Parameters.MinBeamCrossingDeg + "°, elevation <= " + Parameters.MaxElevationDeg + "°). " +
                              string.Join(" ", Results));
            }
            catch (Exception ex)
            {
                // A failed synthesis is reported in the console rather than raised, and the
                // surface is still rerendered below.
                Program.Print(System.Drawing.Color.OrangeRed, "DualDoppler", "Recalculate Winds failed: " + ex.Message);
            }

            // Rerenders whether synthesis succeeded or failed.
            ClickedSurface.control.Rerender();
        }

        private void PlaceMarker_Click(object sender, RoutedEventArgs e)
        {
            // The marker goes where the menu was opened; GetLastClick gives longitude, latitude.
            double[] Coords = ClickedSurface.viewport.GetLastClick(DatasetLayerType.GeoPPI);
            // The group to mark comes from the item's Tag.
            DatasetLayerGroup Group = (sender as MenuItem).Tag as DatasetLayerGroup;
            // GlobalCoordinates takes latitude first, so the click's pair is swapped: Coords[1] is
            // the latitude and Coords[0] the longitude.
            Group.MarkerLocation = new Gavaghan.Geodesy.GlobalCoordinates(new Gavaghan.Geodesy.Angle(Coords[1]), new Gavaghan.Geodesy.Angle(Coords[0]));
            Group.Marked = true;

            // Every surface is redrawn, since the marker belongs to the layer group and not to
            // this one surface.
            Renderer.RerenderAll();
        }

        private void RemoveMarker_Click(object sender, RoutedEventArgs e)
        {
            ((sender as MenuItem).Tag as DatasetLayerGroup).Marked = false;

            Renderer.RerenderAll();
        }

        private void AutorangeButton_Click(object sender, RoutedEventArgs e)
        {
            // Fits the palette's scaled range to the selected layer's data. Example with palette
            // Min 0, Max 100, Scaler 1, Offset 0 and data from 20 to 60: the centre is 40, the
            // scaled height 100 and the data height 40, so newScaler is 2.5; the rescaled range
            // becomes 0 to 40, whose midpoint 20 gives newOffset of 20 - 40 = -20, and the text
            // boxes read "2.50" and "-50.00".
            MenuItem ScalerMenu = (sender as Button).Tag as MenuItem;
            TextBox ScalerTextBox = (TextBox)ScalerMenu.Template.FindName("ScalerTextBox", ScalerMenu);
            TextBox OffsetTextBox = (TextBox)ScalerMenu.Template.FindName("OffsetTextBox", ScalerMenu);

            DatasetLayer Layer = ClickedSurface.GetSelectedDatasetLayer(ClickedSurface.Product);
            string Product = ClickedSurface.Product;

            // When the product isn't a direct product of the layer, a multi-channel product is
            // mapped to its source product through MCPMap; any other product stops here without
            // changes.
            if (!Layer.Products.Contains(Product))
            {
                if (Layer.MultiChannelProducts.Contains(Product) && Layer.MCPMap.ContainsKey(Product))
                    Product = Layer.MCPMap[ClickedSurface.Product];
                else
                    Product = null;
            }

            if (Product != null)
            {
                ColorPaletteInstance cpi;

                cpi = ColorPaletteManager.Get(Product);

                double min = cpi.Min;
                double max = cpi.Max;
                DatasetLayer select = ClickedSurface.GetSelectedDatasetLayer();
                double datamin = select.Minima[Product];
                double datamax = select.Maxima[Product];

                // Infinite data limits, such as those of a layer with no valid values, are
                // replaced by 0 to 100 so that the arithmetic stays finite.
                if (double.IsInfinity(datamin) || double.IsInfinity(datamax))
                {
                    datamin = 0;
                    datamax = 100;
                }

                double datacenter = datamin + (datamax - datamin) / 2;

                double ScaledMax = max / cpi.Scaler - cpi.Offset;
                double ScaledMin = min / cpi.Scaler - cpi.Offset;

                double ScaledCenter = (ScaledMax - ScaledMin) / 2;

                double ScaledHeight = ScaledMax - ScaledMin;

                double DataHeight = datamax - datamin;

                // A layer with a single value would have zero height; 0.01 avoids dividing by zero
                // and yields a very large scaler.
                if (DataHeight == 0)
                    DataHeight += 0.01;

                double newScaler = ScaledHeight / DataHeight;

                ScaledMax = max / (cpi.Scaler * newScaler) - cpi.Offset;
                ScaledMin = min / (cpi.Scaler * newScaler) - cpi.Offset;

                double newOffset = (ScaledMin + (ScaledMax - ScaledMin) / 2) - datacenter;

                // The scaler text is written before the offset text. Each assignment raises its
                // TextChanged handler, and the offset handler divides by UserScaler, so the new
                // scaler must already be stored when the offset is parsed: in the example, -50 /
                // 2.5 gives back -20.
                ScalerTextBox.Text = newScaler.ToString("0.00");
                OffsetTextBox.Text = (newOffset * newScaler).ToString("0.00");

                Renderer.RerenderAll();
            }
        }

        /// <summary>
        /// Stores a typed scaler and moves the slider to match. Text that doesn't parse leaves
        /// UserScaler as it was, because the exception is caught, but the slider and offset text
        /// are still refreshed from the stored values.
        /// </summary>
        private void ScalerTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox ScalerTextBox = sender as TextBox;
            MenuItem ScalerMenu = ScalerTextBox.Tag as MenuItem;
            Slider ScalerSlider = (Slider)ScalerMenu.Template.FindName("ScalerSlider", ScalerMenu);
            TextBox OffsetTextBox = (TextBox)ScalerMenu.Template.FindName("OffsetTextBox", ScalerMenu);

            DatasetLayer Layer = ClickedSurface.GetSelectedDatasetLayer(ClickedSurface.Product);
            string Product = ClickedSurface.Product;

            if (!Layer.Products.Contains(Product))
            {
                if (Layer.MultiChannelProducts.Contains(Product) && Layer.MCPMap.ContainsKey(Product))
                    Product = Layer.MCPMap[ClickedSurface.Product];
                else
                    Product = null;
            }

            if (Product != null)
            {
                ColorPaletteInstance cpi;

                double newScaler = 1;

                cpi = ColorPaletteManager.Get(Product);

                try
                {
                    // PadLeft(1, '1') turns empty text into "1", so clearing the box resets the
                    // scaler to 1 rather than failing.
                    newScaler = Convert.ToDouble(ScalerTextBox.Text.PadLeft(1, '1'), CultureInfo.InvariantCulture);

                    // A zero or negative scaler keeps the previous one, since the log below needs a
                    // positive value and the offset division a non-zero one.
                    if (newScaler <= 0)
                        newScaler = cpi.UserScaler;

                    cpi.UserScaler = newScaler;
                }
                catch { }

                // Stops ScalerSlider_ValueChanged from writing rounded text back into this box
                // when the slider moves below.
                IgnoreScalerChange = true;

                // The slider is logarithmic: its position is half its span plus log base
                // ScalerBase of the scaler times SliderDivisor, clamped to the slider's limits. A
                // scaler of 1 gives a log of 0 and so the position at half the span.
                double v = Math.Log(cpi.UserScaler, ScalerBase);

                v *= SliderDivisor;

                double dh = ((ScalerSlider.Maximum - ScalerSlider.Minimum) / 2) + v;

                if (dh < ScalerSlider.Minimum)
                    dh = ScalerSlider.Minimum;

                if (dh > ScalerSlider.Maximum)
                    dh = ScalerSlider.Maximum;

                ScalerSlider.Value = dh;
                // The offset is shown as UserOffset times UserScaler, so a new scaler rewrites the
                // displayed offset. The offset handler then divides by the same scaler, which
                // leaves UserOffset itself unchanged.
                OffsetTextBox.Text = (cpi.UserOffset * cpi.UserScaler).ToString("0.00");

                cpi.UpdateLegend();

                Renderer.RerenderAll();
            }
        }

        /// <summary>
        /// Stores a typed offset in palette units by dividing the displayed value by UserScaler,
        /// then moves the offset slider to match.
        /// </summary>
        private void OffsetTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox OffsetTextBox = sender as TextBox;
            MenuItem ScalerMenu = OffsetTextBox.Tag as MenuItem;
            Slider OffsetSlider = (Slider)ScalerMenu.Template.FindName("OffsetSlider", ScalerMenu);

            DatasetLayer Layer = ClickedSurface.GetSelectedDatasetLayer(ClickedSurface.Product);
            string Product = ClickedSurface.Product;

            if (!Layer.Products.Contains(Product))
            {
                if (Layer.MultiChannelProducts.Contains(Product) && Layer.MCPMap.ContainsKey(Product))
                    Product = Layer.MCPMap[ClickedSurface.Product];
                else
                    Product = null;
            }

            if (Product != null)
            {
                ColorPaletteInstance cpi;

                double newOffset = 1;

                cpi = ColorPaletteManager.Get(Product);

                try
                {
                    newOffset = Convert.ToDouble(OffsetTextBox.Text, CultureInfo.InvariantCulture);

                    // With a UserScaler of 2, entering "10" stores a UserOffset of 5. Text that
                    // doesn't parse is caught and keeps the previous offset.
                    cpi.UserOffset = (newOffset / cpi.UserScaler);
                }
                catch { }

                // Stops OffsetSlider_ValueChanged from writing text back when the slider moves
                // below.
                IgnoreOffsetChange = true;

                double max = cpi.MaxUserOffset * -1;
                double min = cpi.MaxUserOffset;

                double rawVal = 0;

                rawVal += cpi.UserOffset;

                // Maps UserOffset linearly from the range -MaxUserOffset to +MaxUserOffset onto 0
                // to 1. With MaxUserOffset 50, an offset of 0 gives 0.5 and -50 gives 0. Values
                // outside the range are clamped, and a MaxUserOffset of 0 gives 0/0, a NaN that is
                // set to 0.
                double p = (rawVal - max) / (min - max);

                if (p > 1) p = 1;
                if (p < 0) p = 0;

                if (double.IsNaN(p)) p = 0;

                OffsetSlider.Value = p * OffsetSlider.Maximum;

                cpi.UpdateLegend();

                Renderer.RerenderAll();
            }
        }

        /// <summary>
        /// Double-clicking the slider resets the offset text; the offset TextChanged handler then
        /// stores the zero offset and recentres the slider.
        /// </summary>
        private void OffsetSlider_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MenuItem OffsetMenu = (sender as Slider).Tag as MenuItem;
            TextBox OffsetTextBox = (TextBox)OffsetMenu.Template.FindName("OffsetTextBox", OffsetMenu);

            OffsetTextBox.Text = "0.00";
        }

        /// <summary>
        /// Resetting the text to "1.00" goes through ScalerTextBox_TextChanged, which stores the
        /// scaler and puts the slider at half its span.
        /// </summary>
        private void ScalerSlider_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MenuItem ScalerMenu = (sender as Slider).Tag as MenuItem;
            TextBox ScalerTextBox = (TextBox)ScalerMenu.Template.FindName("ScalerTextBox", ScalerMenu);

            ScalerTextBox.Text = "1.00";
        }

        /// <summary>
        /// Converts a slider move back into a scaler: the inverse of the mapping in
        /// ScalerTextBox_TextChanged, raising ScalerBase to the offset from half the span divided
        /// by SliderDivisor.
        /// </summary>
        private void ScalerSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider ScalerSlider = sender as Slider;
            MenuItem ScalerMenu = ScalerSlider.Tag as MenuItem;
            TextBox ScalerTextBox = (TextBox)ScalerMenu.Template.FindName("ScalerTextBox", ScalerMenu);

            DatasetLayer Layer = ClickedSurface.GetSelectedDatasetLayer(ClickedSurface.Product);

            if (Layer == null)
                return;

            string Product = ClickedSurface.Product;

            if (!Layer.Products.Contains(Product))
            {
                if (Layer.MultiChannelProducts.Contains(Product) && Layer.MCPMap.ContainsKey(Product))
                    Product = Layer.MCPMap[ClickedSurface.Product];
                else
                    Product = null;
            }

            if (Product != null)
            {
                ColorPaletteInstance cpi;

                cpi = ColorPaletteManager.Get(Product);

                double v = ScalerSlider.Value - ((ScalerSlider.Maximum - ScalerSlider.Minimum) / 2);

                v /= SliderDivisor;

                double newScaler = Math.Pow(ScalerBase, v);

                // When the move came from the text box, the text isn't rewritten; the flag is
                // cleared afterwards either way, so it covers only one move.
                if (!IgnoreScalerChange)
                    ScalerTextBox.Text = newScaler.ToString("0.00");

                IgnoreScalerChange = false;
            }
        }

        private void OffsetSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider OffsetSlider = sender as Slider;
            MenuItem ScalerMenu = OffsetSlider.Tag as MenuItem;
            TextBox OffsetTextBox = (TextBox)ScalerMenu.Template.FindName("OffsetTextBox", ScalerMenu);

            DatasetLayer Layer = ClickedSurface.GetSelectedDatasetLayer(ClickedSurface.Product);

            if (Layer == null)
                return;

            string Product = ClickedSurface.Product;

            if (!Layer.Products.Contains(Product))
            {
                if (Layer.MultiChannelProducts.Contains(Product) && Layer.MCPMap.ContainsKey(Product))
                    Product = Layer.MCPMap[ClickedSurface.Product];
                else
                    Product = null;
            }

            if (Product != null)
            {
                ColorPaletteInstance cpi;

                cpi = ColorPaletteManager.Get(Product);

                // Maps the slider position linearly from its Minimum..Maximum onto -1..1; three
                // quarters of the way along gives 0.5.
                double p = ((OffsetSlider.Value - OffsetSlider.Minimum) / (OffsetSlider.Maximum - OffsetSlider.Minimum) - 0.5) * 2;

                double max = cpi.MaxUserOffset * -1;
                double min = cpi.MaxUserOffset;

                double range = 0 - max;

                // The text receives p times MaxUserOffset. With p = 0.5 and MaxUserOffset 50 it
                // reads "25.00", whatever the scaler, since the division and the multiplication by
                // UserScaler cancel.
                double newVal = p * range / cpi.UserScaler;

                if (!IgnoreOffsetChange)
                    OffsetTextBox.Text = (newVal * cpi.UserScaler).ToString("0.00");

                // Clears the flag set by OffsetTextBox_TextChanged, so that only the one move it
                // caused is skipped.
                IgnoreOffsetChange = false;
            }
        }

        /// <summary>
        /// Sets the filter threshold from the slider's position within the data range of the filter
        /// product; "[none]" means no filter product and changes nothing.
        /// </summary>
        private void FilterSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (ClickedSurface.dataBinding.FilterProduct == "[none]")
                return;

            Slider FilterSlider = sender as Slider;
            Label FilterLabel = FilterSlider.Tag as Label;

            string Product = ClickedSurface.dataBinding.FilterProduct;
            DatasetLayer Layer = ClickedSurface.GetSelectedDatasetLayer(Product);
            
            if (Layer == null)
                return;

            // Example: with data from -10 to 70 and the slider at 25% of its travel, the threshold
            // is -10 + 80 × 0.25 = 10.
            float newValue = (float)((FilterSlider.Value - FilterSlider.Minimum) / (FilterSlider.Maximum - FilterSlider.Minimum));

            float dataMin = Layer.Minima[Product];
            float dataMax = Layer.Maxima[Product];

            // If either data limit is NaN or negative infinity, the threshold and label stay as
            // they were, but surfaces are still redrawn.
            if (!float.IsNaN(dataMin) && !float.IsNegativeInfinity(dataMin) &&
                !float.IsNaN(dataMax) && !float.IsNegativeInfinity(dataMax))
            {
                float newFilterValue = float.NegativeInfinity;

                // A slider within 0.001 of its minimum stores negative infinity instead of the
                // data minimum.
                if (FilterSlider.Value - FilterSlider.Minimum > 0.001)
                    newFilterValue = dataMin + ((dataMax - dataMin) * newValue);

                ClickedSurface.dataBinding.FilterValue = newFilterValue;
                FilterLabel.Content = newFilterValue.ToString("0.00");
            }

            Renderer.RerenderAll();
        }

        /// <summary>
        /// Changing the filter product resets the threshold to negative infinity first, so that a
        /// threshold set for the previous product never carries over when the new product's layer
        /// or limits are missing.
        /// </summary>
        private void FilterProduct_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox FilterBox = sender as ComboBox;
            Slider FilterSlider = FilterBox.Tag as Slider;
            Label FilterLabel = FilterSlider.Tag as Label;

            ClickedSurface.dataBinding.FilterProduct = FilterBox.SelectedItem.ToString();
            ClickedSurface.dataBinding.FilterValue = float.NegativeInfinity;

            string Product = ClickedSurface.dataBinding.FilterProduct;
            DatasetLayer Layer = ClickedSurface.GetSelectedDatasetLayer(Product);

            if (Layer == null)
                return;

            // The slider keeps its position, and the threshold is recomputed for the new product's
            // data range, as in FilterSlider_ValueChanged.
            float newValue = (float)((FilterSlider.Value - FilterSlider.Minimum) / (FilterSlider.Maximum - FilterSlider.Minimum));

            float dataMin = Layer.Minima[Product];
            float dataMax = Layer.Maxima[Product];

            if (!float.IsNaN(dataMin) && !float.IsNegativeInfinity(dataMin) &&
                !float.IsNaN(dataMax) && !float.IsNegativeInfinity(dataMax))
            {
                float newFilterValue = float.NegativeInfinity;

                if (FilterSlider.Value - FilterSlider.Minimum > 0.001)
                    newFilterValue = dataMin + ((dataMax - dataMin) * newValue);

                ClickedSurface.dataBinding.FilterValue = newFilterValue;
                FilterLabel.Content = newFilterValue.ToString("0.00");
            }

            Renderer.RerenderAll();
        }

        private void GetTerrain_Click(object sender, RoutedEventArgs e)
        {
            if (ClickedSurface.dataBinding.GetSelectedDataset() != null)
            {
                DatasetLayerGroup Layers = ClickedSurface.dataBinding.GetSelectedDatasetLayerGroup();
                List<List<string>> Products = Layers.GetProducts();

                if (Layers.GetLayer(Products[0][0]).Type == DatasetLayerType.GeoRHI)
                {
                    for (int i = 0; i < Products.Count; i++)
                    {
                        DatasetLayerType DLT = Layers.GetLayer(Products[i][0]).Type;
                    }
                }
            }
            return;
        }

        private void ExtractRHI_Click(object sender, RoutedEventArgs e)
        {
            // GetLastClick returns longitude then latitude, and this pair is passed on to
            // ExtractRHI unchanged.
            double[] Coords = ClickedSurface.viewport.GetLastClick(DatasetLayerType.GeoPPI);

            GURU2.Data.RadarVolume RadarVolume = ClickedSurface.GetSelectedDataset() as RadarVolume;

            string SiteName = ClickedSurface.dataBinding.GetDataSeries().SensorName;

            // Inserts " RHI" before the first " (" in the sensor name, so "NAME (A)" becomes "NAME
            // RHI (A)"; a name without " (" is left as it is.
            SiteName = SiteName.Replace(" (", " RHI (");

            GURU2.Data.RadarVolume Output = null;
            try
            {

                Program.Print(System.Drawing.Color.SlateGray, "RHI", "Extracting RHI: " + Coords[0] + " " + Coords[1]);
                Output = RadarVolume.ExtractRHI(ClickedSurface.dataBinding.GetDataSeries(), Coords);
            }
            catch
            {
                // A failed extraction leaves Output null, so nothing below is added.
                MessageBox.Show("Unable to extract pseudo-RHI.");
            }

            if (Output != null)
            {
                // The output joins the first eligible analysis series with this name; a new series
                // is created only when none exists.
                List<DataSeries> CompareSeries = DataManager.GetEligibleAnalysisSeries(SiteName);
                DataSeries Series = null;

                if (CompareSeries.Count == 0)
                    Series = DataManager.CreateAnalysisDataSeries(SiteName, this);
                else
                    Series = CompareSeries[0];

                Series.AddDataset(Output);
            }
        }

        /// <summary>
        /// Console version of ExtractRHI_Click: it takes latitude and longitude as arguments,
        /// reorders them into the longitude-then-latitude pair ExtractRHI receives, and works on
        /// the first render surface instead of the clicked one.
        /// </summary>
        public void ExtractRHIConsole(double Latitude, double Longitude)
        {
            double[] Coords = new double[2]; Coords[0] = Longitude; Coords[1] = Latitude;

            GURU2.Data.RadarVolume RadarVolume = RenderSurfaces[0].GetSelectedDataset() as RadarVolume;

            string SiteName = "";

            // The site name comes from the volume's file info or, failing that, from the first
            // sweep of the first cut; a volume with neither throws before any extraction.
            if (RadarVolume.FileInfo != null)
                SiteName = RadarVolume.FileInfo.SensorName.Replace(" (", " RHI (");
            else if (RadarVolume.Cuts[0].Sweeps[0].FileInfo != null)
                SiteName = RadarVolume.Cuts[0].Sweeps[0].FileInfo.SensorName.Replace(" (", " RHI (");
            else
                throw (new Exception("This volume doesn't appear to have come from files, which is pretty neat."));

            GURU2.Data.RadarVolume Output = null;

            try
            {
                Program.Print(System.Drawing.Color.SlateGray, "RHI", "Extracting RHI manually: " + Coords[0] + " " + Coords[1]);
                Output = RadarVolume.ExtractRHI(RenderSurfaces[0].dataBinding.GetDataSeries(), Coords);
            }
            catch
            {
                MessageBox.Show("Unable to extract pseudo-RHI.");
            }

            if (Output != null)
            {
                List<DataSeries> CompareSeries = DataManager.GetEligibleAnalysisSeries(SiteName);
                DataSeries Series = null;

                if (CompareSeries.Count == 0)
                    Series = DataManager.CreateAnalysisDataSeries(SiteName, this);
                else
                    Series = CompareSeries[0];

                Series.AddDataset(Output);
            }
        }

        /// <summary>
        /// Extracts one RHI per ray of the first sweep, for ray indexes Begin to End inclusive,
        /// each at that ray's azimuth. The dataset comes from the selected data binding, and the
        /// data series from the first render surface.
        /// </summary>
        public void ExtractMultiRHIConsole(int Begin, int End)
        {
            if (DataManager.GetSelectedDataBinding() == null)
                return;

            Dataset dataset = DataManager.GetSelectedDataBinding().GetSelectedDataset();

            if (dataset == null)
                return;


            GURU2.Data.RadarVolume RadarVolume = dataset as RadarVolume;

            string SiteName = "";

            if (RadarVolume.FileInfo != null)
                SiteName = RadarVolume.FileInfo.SensorName.Replace(" (", " RHI (");
            else if (RadarVolume.Cuts[0].Sweeps[0].FileInfo != null)
                SiteName = RadarVolume.Cuts[0].Sweeps[0].FileInfo.SensorName.Replace(" (", " RHI (");
            else
                throw (new Exception("This volume doesn't appear to have come from files, which is pretty neat."));

            GURU2.Data.RadarVolume Output = null;

            try
            {
                // Any exception ends the loop and shows one message; RHIs already added to their
                // series stay there.
                for (int sw = Begin; sw <= End; sw++)
                {
                    double angle = RadarVolume.Sweeps[0].Rays[sw].Azimuth;

                    Program.Print(System.Drawing.Color.SlateGray, "RHI", "Extracting RHI: " + angle);

                    Output = RadarVolume.ExtractRHI(RenderSurfaces[0].dataBinding.GetDataSeries(), angle);

                    if (Output != null)
                    {
                        // The analysis series is looked up again for each angle before the output
                        // is added.
                        List<DataSeries> CompareSeries = DataManager.GetEligibleAnalysisSeries(SiteName);
                        DataSeries Series = null;

                        if (CompareSeries.Count == 0)
                            Series = DataManager.CreateAnalysisDataSeries(SiteName, this);
                        else
                            Series = CompareSeries[0];

                        Series.AddDataset(Output);
                    }
                }
            }
            catch
            {
                MessageBox.Show("Unable to extract pseudo-RHI.");
            }
        }

        /// <summary>
        /// Builds an RHI that follows one marked point per elevation angle, so a marker must be on
        /// the first cut of every group in CutsByAngle.
        /// </summary>
        private void ExtractTrackedRHI_Click(object sender, RoutedEventArgs e)
        {
            GURU2.Data.RadarVolume RadarVolume = ClickedSurface.GetSelectedDataset() as RadarVolume;

            // Check that all sweeps have a marker
            bool Proceed = true;

            foreach (List<Cut> Sweeps in RadarVolume.CutsByAngle)
            {
                // Every group is checked, and a single unmarked one blocks extraction.
                Proceed &= Sweeps[0].Marked;
            }

            if (!Proceed)
            {
                MessageBox.Show("Place a marker on every elevation angle first.");
                return;
            }

            // One longitude-latitude pair per elevation group, in the order of CutsByAngle.
            double[][] Coords = new double[RadarVolume.CutsByAngle.Count][];

            int index = 0;

            foreach (List<Cut> Sweeps in RadarVolume.CutsByAngle)
            {
                Coords[index] = new double[2];

                Coords[index][0] = Sweeps[0].MarkerLocation.Longitude.Degrees;
                Coords[index][1] = Sweeps[0].MarkerLocation.Latitude.Degrees;

                index++;
            }

            string SiteName = "";

            if (RadarVolume.FileInfo != null)
                SiteName = RadarVolume.FileInfo.SensorName.Replace(" (", " RHI (");
            else if (RadarVolume.Cuts[0].Sweeps[0].FileInfo != null)
                SiteName = RadarVolume.Cuts[0].Sweeps[0].FileInfo.SensorName.Replace(" (", " RHI (");
            else
                throw (new Exception("This volume doesn't appear to have come from files, which is pretty neat."));

            GURU2.Data.RadarVolume Output = null;

            try
            {
                Output = RadarVolume.ExtractRHI(ClickedSurface.dataBinding.GetDataSeries(), Coords);
            }
            catch
            {
                MessageBox.Show("Unable to extract pseudo-RHI.");
            }

            if (Output != null)
            {
                List<DataSeries> CompareSeries = DataManager.GetEligibleAnalysisSeries(SiteName);
                DataSeries Series = null;

                if (CompareSeries.Count == 0)
                    Series = DataManager.CreateAnalysisDataSeries(SiteName, this);
                else
                    Series = CompareSeries[0];

                Series.AddDataset(Output);
            }
        }

        #region Event handlers

        #region Context menu

        /// <summary>
        /// Clears the check from every MenuItem in the product menu (entries that aren't MenuItems
        /// are skipped) and checks the clicked one, so exactly one product shows selected.
        /// </summary>
        private void ProductSelect_Click(object sender, RoutedEventArgs e)
        {
            MenuItem Product = sender as MenuItem;

            for (int i = 0; i < ProductContextMenu.Items.Count; i++)
            {
                MenuItem menu;

                if ((menu = ProductContextMenu.Items.GetItemAt(i) as MenuItem) != null)
                    menu.IsChecked = false;
            }

            Product.IsChecked = true;

            // The product's name is carried in the item's Tag.
            ClickedSurface.SelectProduct(Product.Tag as string);
        }

        private void DataBindingSelect_Click(object sender, RoutedEventArgs e)
        {
            MenuItem Row = sender as MenuItem;
            DataBinding Binding = Row.Tag as DataBinding;

            // Points the clicked surface at the binding in the Tag, then redraws every surface.
            ClickedSurface.SetDataBinding(Binding);

            Renderer.RerenderAll();
        }

        private void ViewportSelect_Click(object sender, RoutedEventArgs e)
        {
            MenuItem Row = sender as MenuItem;
            RenderSurface Target = Row.Tag as RenderSurface;

            // The "Clone current..." item gives the surface its own copy of its viewport; any
            // other header is a 1-based number into ViewportSet.AllSets, so "3" selects
            // AllSets[2].
            if ((string)Row.Header == "Clone current...")
                Target.viewport = Target.viewport.Clone(false);
            else
                Target.viewport = ViewportSet.AllSets[Convert.ToInt32((string)Row.Header) - 1];

            // The surface is resized for its new viewport before everything is redrawn.
            UpdateRenderSurfaceSize(Target);
            Renderer.RerenderAll();
        }

        private void ContextMenu_ShowGrid(object sender, RoutedEventArgs e)
        {
        }

        #endregion

        #endregion
    }
}
