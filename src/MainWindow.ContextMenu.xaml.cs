/*
 * Turns touch input on the render surfaces into viewport panning and pinch zooming, and rebuilds
 * the render-surface context menu from the state of the surface that was last clicked
 * (ClickedSurface). The touch handlers share LastTouchPositionAverage and LastTouchDistance, which
 * use -1 to mean "no previous value", a TouchPointsCount guarded by TouchMutex, and the
 * lastmanipulationdelta timestamp. UpdateContextMenu clears and refills each submenu on every
 * call. Each new item carries in its Tag the object its click handler will act on, such as a
 * binding, a layer group, a product name or a template host. The click handlers at the end of the
 * file read those tags, change binding or viewer state, and in some cases persist the choice
 * through App.WriteGeneralSettings.
 */
using GURU.Core;
using GURU2.Data;
using GURU2.GIS;
using GURU2.Rendering;
using GURU2.Rendering.Viewports;
using GURU2.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GURU2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, GURUApplication
    {
        /// <summary>
        /// Pans and zooms the clicked surface's viewport from manipulation deltas. One finger only
        /// records its position. Two fingers pan by the movement of their midpoint and zoom by the
        /// change in their separation. Three or more fingers change nothing except the throttle
        /// timestamp.
        /// </summary>
        private void RenderSurface_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            // Events arriving less than 15 ms after the last handled one are dropped, and the
            // timestamp is not refreshed for them.
            if ((DateTime.Now - lastmanipulationdelta).TotalMilliseconds < 15.00)
            {
                return;
            }
            // The sender is expected to be a D3DControl, and its HostSurface supplies the viewport
            // and the control that touch positions are measured against.
            RenderSurface rs = (sender as DirectX.D3DControl).HostSurface;
            int ct = e.Manipulators.Count();
            // Setting LastTouchDistance to -1 means that when a second finger lands, the first
            // two-finger event only records a separation and does not zoom against a stale value.
            if (ct == 1) // handle dragging- reset any state
            {
                LastTouchDistance = -1;
                LastTouchPositionAverage = e.Manipulators.Select(x => x.GetPosition(rs.control)).ToList()[0];
            }
            if (ct == 2) // multi-touch of 2
            {
                // Only the first two manipulators are used. Positions are relative to the
                // surface's control, so they share the same space as the viewport's client size.
                var ps = e.Manipulators.Select(x => x.GetPosition(rs.control)).ToList();
                double dx = ps[1].X - ps[0].X;
                double dy = ps[1].Y - ps[0].Y;
                double dist = Math.Sqrt(dx * dx + dy * dy);

                // ps[0] plus half the offset lands between the touch points, so zoom anchors
                // at the midpoint, as panning does.
                double pinchX = ps[0].X + dx / 2.0;
                double pinchY = ps[0].Y + dy / 2.0;
                // For exactly two points the average equals the midpoint computed above. It is
                // stored below as the anchor for the next pan delta.
                Point pinchCenter = new Point(ps.Average(x => x.X), ps.Average(x => x.Y));

                // An X of -1 means there is no earlier anchor, so the first event after a reset
                // records the anchor without moving the view.
                if (LastTouchPositionAverage.X != -1 && Tool.AllowDrag())
                {
                    // Moves the view by the shift of the midpoint between the previous event and
                    // this one. The active tool can veto this through AllowDrag.
                    rs.viewport.Move(rs.GetSelectedDatasetType(), rs.GetClientSize(), LastTouchPositionAverage, pinchCenter);
                }
                if (LastTouchDistance != -1)
                {
                    Point zoomCenter = new Point(pinchX, pinchY);

                    // Scale is positive when the fingers close and negative when they spread. For
                    // example, 200 to 100 pixels gives 1 - 100/200 = 0.5, and 100 to 200 gives -(1
                    // - 100/200) = -0.5.
                    double scale = 0;
                    if (dist < LastTouchDistance)
                    {
                        scale = 1 - (dist / LastTouchDistance);
                    }
                    else
                    {
                        scale = (1 - (LastTouchDistance / dist)) * -1;
                    }

                    // Multiplying by 0.5/|scale| caps the magnitude at 0.5 and keeps the sign. For
                    // example, 400 to 100 gives 0.75, which becomes 0.5, so one throttled step
                    // never zooms by more than half.
                    if (Math.Abs(scale) > 0.5)
                    {
                        scale *= 1 / (Math.Abs(scale) / 0.5);
                    }

                    // Zooming is gated by the tool's mouse-wheel permission, because pinching
                    // stands in for the wheel here.
                    if (Tool.AllowMouseWheel())
                    {
                        rs.viewport.Zoom(rs.GetSelectedDatasetType(), rs.GetClientSize(), zoomCenter, scale);
                    }

                    // Runs after every two-finger event that has a previous distance, so a pan
                    // alone is redrawn even when zoom is not allowed.
                    rs.viewport.RerenderAttached();
                }

                // Both values become the baseline for the next event's pan and zoom deltas.
                LastTouchDistance = dist;
                LastTouchPositionAverage = pinchCenter;
            }


            lastmanipulationdelta = DateTime.Now;
        }

        /// <summary>
        /// Pans with a single finger using raw touch-move positions, and logs the move with the
        /// current touch count.
        /// </summary>
        private void RenderSurface_TouchMove(object sender, TouchEventArgs e)
        {
            RenderSurface rs = (sender as DirectX.D3DControl).HostSurface;
            int cnt = 0;
            lock(TouchMutex)
            {
                cnt = TouchPointsCount;
            }

            Point newTouchPosition = e.GetTouchPoint(rs.control).Position;
            // Panning happens only when exactly one touch point is down, so moves during a pinch
            // are left to the manipulation handler.
            if (LastTouchPositionAverage.X != -1 && Tool.AllowDrag() && TouchPointsCount == 1)
            {
                rs.viewport.Move(rs.GetSelectedDatasetType(), rs.GetClientSize(), LastTouchPositionAverage, newTouchPosition);
            }

            // Stored even when no pan happens, so the next single-finger move measures from here
            // and does not jump.
            LastTouchPositionAverage = newTouchPosition;
            Program.Print(System.Drawing.Color.Goldenrod, "Touch", rs.ID + ": " + cnt + " MOVE");

        }

        /// <summary>
        /// Counts a finger lifting. Releases touch capture when none remain and clears the pinch
        /// baseline when one remains.
        /// </summary>
        private void RenderSurface_TouchUp(object sender, TouchEventArgs e)
        {
            RenderSurface rs = (sender as DirectX.D3DControl).HostSurface;
            int cnt = 0;
            lock(TouchMutex)
            {
                // The count is changed under TouchMutex, matching TouchDown, so paired up/down
                // events keep it consistent.
                TouchPointsCount -= 1;
                cnt = TouchPointsCount;
            }

            // Capture is released for the device that raised this event once the count reaches
            // zero.
            if (TouchPointsCount == 0)
            {
                rs.control.ReleaseTouchCapture(e.TouchDevice);
            }
            // Going from two fingers to one invalidates the pinch separation. A later second
            // finger then starts a fresh zoom baseline.
            if (TouchPointsCount == 1)
            {
                LastTouchDistance = -1;
            }

            Program.Print(System.Drawing.Color.Goldenrod, "Touch", rs.ID + ": " + cnt + " UP");
        }

        /// <summary>
        /// Only counts the new finger and logs it. Panning and zooming are driven by the move and
        /// manipulation handlers.
        /// </summary>
        private void RenderSurface_TouchDown(object sender, TouchEventArgs e)
        {
            RenderSurface rs = (sender as DirectX.D3DControl).HostSurface;
            int cnt = 0;
            lock (TouchMutex)
            {
                TouchPointsCount+=1;
                cnt = TouchPointsCount;
            }

            Program.Print(System.Drawing.Color.Goldenrod, "Touch", rs.ID + ": "+cnt+" DOWN");
        }

        /// <summary>
        /// A double click makes the clicked surface's binding the selected binding. Nothing happens
        /// when no binding is attached.
        /// </summary>
        private void RenderSurface_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ClickedSurface.dataBinding != null)
            {
                DataManager.SetSelectedDataBinding(ClickedSurface.dataBinding);
            }
        }

        /// <summary>
        /// The panel context menu is shown only while the surface's context menu is open. The
        /// opening handler below sets it visible again.
        /// </summary>
        private void RenderSurface_ContextMenuClosing(object sender, ContextMenuEventArgs e)
        {
            PanelContextMenu.Visibility = Visibility.Hidden;
        }

        private void RenderSurface_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            PanelContextMenu.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Rebuilds every submenu from ClickedSurface in a fixed order: frame options, binding
        /// options, viewports, bindings and mosaics, synchronization, products, filter, palette and
        /// tools. Each section clears its items first, so repeated calls do not stack duplicate
        /// entries or handlers. Each section also sets its own enabled state.
        /// </summary>
        private void UpdateContextMenu()
        {
            // Frame options are rebuilt from scratch. This section is empty, and therefore
            // disabled, only when no surface was clicked.
            FrameOptions.Items.Clear();

            if (ClickedSurface != null)
            {
                // Check marks mirror the current surface flags. Smoothing_Click toggles the flag
                // on ClickedSurface.
                MenuItem mi = new MenuItem();
                mi.Header = "Smoothe";
                mi.Click += Smoothing_Click;
                if (ClickedSurface.Smoothe) { mi.IsChecked = true; } else { mi.IsChecked = false; }
                FrameOptions.Items.Add(mi);

                // The wind-overlay submenu is offered only when the selected layer is a
                // dual-Doppler grid layer.
                if (ClickedSurface.GetSelectedDatasetLayer() is DualDopplerGridLayer)
                {
                    FrameOptions.Items.Add(BuildWindOverlayMenu(ClickedSurface));
                }

                mi = new MenuItem();
                mi.Header = "Dock Chat";
                mi.Click += DockChat_Click;
                FrameOptions.Items.Add(mi);

                mi = new MenuItem();
                mi.Header = "OpenStreetMap Lookup";
                mi.Click += OpenStreetMapLookup_Click;
                // The item is checked when this surface's index in RenderSurfaces is the panel
                // that the OpenStreetMap sampler reads from.
                if (RenderSurfaces.IndexOf(ClickedSurface) == OpenStreetMap.SamplingPanel) { mi.IsChecked = true; }
                FrameOptions.Items.Add(mi);
            }

            if (FrameOptions.Items.Count == 0)
            {
                FrameOptions.IsEnabled = false;
            }
            else
            {
                FrameOptions.IsEnabled = true;
            }

            ////////////////////////////////////////

            DataBindingOptions.Items.Clear();

            if (ClickedSurface != null && ClickedSurface.dataBinding != null)
            {
                // The item's Tag carries the binding, so SelectDataBinding_Click knows which
                // binding to select.
                MenuItem mi = new MenuItem();
                mi.Header = "Select Binding";
                mi.Click += SelectDataBinding_Click;
                mi.Tag = ClickedSurface.dataBinding;
                var selectedBinding = DataManager.GetSelectedDataBinding();
                if (selectedBinding != null)
                {
                    // Bindings are compared by Name rather than by reference. When nothing is
                    // selected, IsChecked keeps its default value.
                    if (ClickedSurface.dataBinding.Name.Equals(selectedBinding.Name))
                    {
                        mi.IsChecked = true;
                    }
                    else
                    {
                        mi.IsChecked = false;
                    }
                }

                DataBindingOptions.Items.Add(mi);

                mi = new MenuItem();
                mi.Header = "Synchronize Low";
                mi.Click += SynchronizeLow_Click;
                if (ClickedSurface.dataBinding.SynchronizeLow) { mi.IsChecked = true; } else { mi.IsChecked = false; }
                DataBindingOptions.Items.Add(mi);

                mi = new MenuItem();
                // Restrict Topology has one child for each layer type present in the binding's
                // data series. With no types, the parent is shown disabled.
                mi.Header = "Restrict Topology";
                var tls = ClickedSurface.dataBinding.GetDataSeries().GetDatasetLayerTypes();
                if (tls.Count > 0)
                {
                    foreach (DatasetLayerType tl in tls)
                    {
                        MenuItem tmi = new MenuItem();
                        tmi.Header = tl.ToString();
                        // The Tag pairs the binding with the layer type, and Topology_Click
                        // unpacks that pair.
                        tmi.Tag = new object[] { ClickedSurface.dataBinding, tl };
                        tmi.Click += Topology_Click;
                        if (tl == ClickedSurface.dataBinding.TopologyRestriction) { tmi.IsChecked = true; }
                        mi.Items.Add(tmi);
                    }
                    mi.IsEnabled = true;
                }
                else
                {
                    mi.IsEnabled = false;
                }
                DataBindingOptions.Items.Add(mi);

                DataBindingOptions.IsEnabled = true;
            }
            else
            {
                DataBindingOptions.IsEnabled = false;
            }

            ////////////////////////////////////////

            ViewportContextMenu.Items.Clear();
            // One entry per viewport set, headed by its ID and checked when the clicked surface
            // already uses that set.
            foreach (var viewportSet in ViewportSet.AllSets)
            {
                MenuItem mi = new MenuItem();
                mi.Header = viewportSet.ID + "";
                mi.Tag = ClickedSurface;
                mi.Click += ViewportSelect_Click;
                if (ClickedSurface.viewport.ID == viewportSet.ID)
                {
                    mi.IsChecked = true;
                }
                ViewportContextMenu.Items.Add(mi);
            }


            // The clone entry shares ViewportSelect_Click and the same Tag as the set entries.
            var mix = new MenuItem();
            mix.Header = "Clone current...";
            mix.Tag = ClickedSurface;
            mix.Click += ViewportSelect_Click;

            ViewportContextMenu.Items.Add(mix);

            ////////////////////////////////////////
            
            DataManager.UpdateBindingNames();
            // Binding names are refreshed before the list is built, because the check marks below
            // and in later sections compare bindings by Name.
            DataBindingContextMenu.Items.Clear();
            List<DataSeries> dss = DataManager.GetAllSeries();
            foreach (DataSeries ds in dss)
            {
                for (int i = 0; i < ds.Bindings.Count; i++)
                {
                    DataBinding db = ds.Bindings[i];
                    MenuItem mi = new MenuItem();
                    mi.Header = db.Name;
                    mi.Tag = db;
                    mi.Click += DataBindingSelect_Click;
                    // A binding is checked only while the surface is not showing a mosaic, so a
                    // surface never shows a binding and a mosaic as both active.
                    if (ClickedSurface != null && ClickedSurface.dataBinding != null && ClickedSurface.dataBinding.Name.Equals(db.Name) && ClickedSurface.Mosaic == null)
                    {
                        mi.IsChecked = true;
                    }
                    else
                    {
                        mi.IsChecked = false;
                    }
                    DataBindingContextMenu.Items.Add(mi);
                }
            }

            // Mosaics follow a separator and are headed by their index in DataManager.Mosaics, for
            // example "Mosaic 0".
            if (DataManager.Mosaics.Count > 0)
            {
                var sep = new Separator();
                DataBindingContextMenu.Items.Add(sep);
                for (int i = 0; i < DataManager.Mosaics.Count; i++)
                {
                    var m = DataManager.Mosaics[i];
                    MenuItem mi = new MenuItem();
                    mi.Header = "Mosaic " + i;
                    mi.Tag = m;
                    mi.Click += MosaicBindingAssign_Click;
                    // Mosaics are matched by reference, and only while the surface is in
                    // RadarMosaic mode.
                    if (ClickedSurface.RenderMode == RenderMode.RadarMosaic && ClickedSurface.Mosaic == m)
                    {
                        mi.IsChecked = true;
                    }else
                    {
                        mi.IsChecked = false;
                    }
                        DataBindingContextMenu.Items.Add(mi);
                }
            }

            // The enabled state follows the number of data series only. Mosaic entries do not
            // affect it.
            if (dss.Count == 0)
            {
                DataBindingContextMenu.IsEnabled = false;
            }
            else
            {
                DataBindingContextMenu.IsEnabled = true;
            }

            ////////////////////////////////////////// 

            SynchronizationContextMenu.Items.Clear();
            // Synchronization targets are every binding except the clicked surface's own, matched
            // by Name.
            List<DataBinding> dbs = DataManager.GetBindings();
            if (ClickedSurface.dataBinding != null) // a binding is bound
            {
                SynchronizationContextMenu.IsEnabled = true;
                // When this filter leaves no bindings, the menu is disabled instead of shown
                // empty.
                dbs = dbs.Where(x => x.Name != ClickedSurface.dataBinding.Name).ToList();
                if (dbs.Count > 0) // other bindings are aviable for synchronization
                {
                    foreach (DataBinding db in dbs)
                    {
                        MenuItem mi = new MenuItem();
                        mi.Header = db.Name;
                        mi.Tag = db;
                        mi.Click += SynchronizeBinding_Click;
                        // The check state comes from the bound binding's own isSynchronized test
                        // against each candidate.
                        if (ClickedSurface.dataBinding.isSynchronized(db))
                        {
                            mi.IsChecked = true;
                        }
                        SynchronizationContextMenu.Items.Add(mi);
                    }
                }
                else
                {
                    SynchronizationContextMenu.IsEnabled = false;
                }
            }
            else
            {
                SynchronizationContextMenu.IsEnabled = false;
            }

            ////////////////////////////////////////// 

            ProductContextMenu.Items.Clear();
            // Products are listed from the selected dataset in Normal render mode, or from the
            // mosaic in RadarMosaic mode. Otherwise the menu is disabled.
            if (ClickedSurface.dataBinding != null && ClickedSurface.dataBinding.GetSelectedDataset() != null && ClickedSurface.RenderMode == RenderMode.Normal)
            {
                ProductContextMenu.IsEnabled = true;
                Dataset d = ClickedSurface.dataBinding.GetSelectedDataset();
                // Each inner list is one group of products. Separators are placed between groups
                // below.
                List<List<String>> products = ClickedSurface.dataBinding.GetSelectedDatasetLayerGroup().GetMenuProductGroups();
                RadarVolume rv = d as RadarVolume;
                // For a radar volume, each analysis sweep adds one extra group: its products
                // followed by its multi-channel products.
                if (rv != null) // add anaylsis products
                {
                    for (int i = 0; i < rv.AnalysisSweeps.Count; i++)
                    {
                        products.Add(rv.AnalysisSweeps[i].Products.Concat(rv.AnalysisSweeps[i].MultiChannelProducts).ToList());
                    }
                }
                for (int i = 0; i < products.Count; i++)
                {
                    foreach (string product in products[i])
                    {
                        MenuItem mi = new MenuItem();
                        // WPF menu headers treat a single underscore as an access-key marker.
                        // Doubling it shows the name literally, while the Tag keeps the real
                        // product name for ProductSelect_Click.
                        mi.Header = product.Replace("_", "__");
                        mi.Tag = product;
                        mi.Click += ProductSelect_Click;
                        // The menu stays open after a pick, so several products can be tried in a
                        // row.
                        mi.StaysOpenOnClick = true;
                        if (product == ClickedSurface.Product)
                        {
                            mi.IsChecked = true;
                        }
                        ProductContextMenu.Items.Add(mi);
                    }
                    // A separator is added after every group except the last.
                    if (i < products.Count - 1)
                    {
                        ProductContextMenu.Items.Add(new Separator());
                    }
                }
            }
            else if(ClickedSurface.Mosaic!=null&&ClickedSurface.RenderMode==RenderMode.RadarMosaic)
            {
                // Mosaic products come from the mosaic's available groups. The member count is
                // used to detect products that only some radars provide.
                MosaicBinding mosaicBinding = ClickedSurface.Mosaic;
                List<List<String>> availableProductGroups = mosaicBinding.GetAvailableProductGroups();
                int mbct = mosaicBinding.Members.Count;
                ProductContextMenu.IsEnabled = availableProductGroups.Count>0;
                for(int i=0;i<availableProductGroups.Count;i++)
                {
                    foreach(string product in availableProductGroups[i])
                    {
                        MenuItem mi = new MenuItem();
                        mi.Header = product.Replace("_", "__");
                        mi.Tag = product;
                        mi.Click += ProductSelect_Click;
                        mi.StaysOpenOnClick = true;
                        if (product == ClickedSurface.Product)
                        {
                            mi.IsChecked = true;
                        }
                        // A tooltip is added only for partial coverage. For example, with 3
                        // members and a product found in 2, it reads "Available from: " followed
                        // by those two members.
                        List<string> pms = mosaicBinding.GetMembersWithProduct(product);
                        if (pms.Count < mbct)
                        {
                            mi.ToolTip = "Available from: " + String.Join(", ", pms);
                        }

                        ProductContextMenu.Items.Add(mi);
                    }
                    if (i < availableProductGroups.Count - 1)
                    {
                        ProductContextMenu.Items.Add(new Separator());
                    }
                }
            }
            else
            {
                ProductContextMenu.IsEnabled = false;
            }

            ////////////////////////////////////////// 

            FilterContextMenu.Items.Clear();
            // The filter editor is a single menu item whose template holds the controls, looked up
            // by name below.
            if (ClickedSurface.dataBinding != null && ClickedSurface.dataBinding.GetSelectedDataset() != null)
            {
                FilterContextMenu.IsEnabled = true;

                MenuItem filterDefinitionMenuItem = new MenuItem();
                // FindResource throws if the FilterDefinition template resource cannot be found.
                ControlTemplate filterDefinitionTemplate = (ControlTemplate)FindResource("FilterDefinition");
                filterDefinitionMenuItem.Template = filterDefinitionTemplate;
                // ApplyTemplate builds the template's visual tree now, which Template.FindName
                // needs before the item is ever displayed.
                filterDefinitionMenuItem.ApplyTemplate();
                filterDefinitionMenuItem.StaysOpenOnClick = true;

                FilterContextMenu.Items.Add(filterDefinitionMenuItem);

                ((System.Windows.Shapes.Rectangle)filterDefinitionMenuItem.Template.FindName("BackgroundRectangle", filterDefinitionMenuItem)).Fill = SystemColors.MenuBrush;


                // The named parts ProductsComboBox, OperationComboBox, FilterSlider, ValueLabel
                // and BackgroundRectangle must exist in the template, because each lookup is cast
                // directly.
                ComboBox productsBox = (ComboBox)filterDefinitionMenuItem.Template.FindName("ProductsComboBox", filterDefinitionMenuItem);

                List<String> dps = ClickedSurface.dataBinding.GetSelectedDatasetLayerGroup().GetAllProducts();
                // Index 0 is reserved for "[none]", so a known filter product sits one past its
                // list index. For example, with products [A, B, C] and filter product B, ss is 2.
                // An unknown product falls back to 0.
                int ss = 0;
                if (dps.Contains(ClickedSurface.dataBinding.FilterProduct))
                {
                    ss = dps.IndexOf(ClickedSurface.dataBinding.FilterProduct) + 1;
                }
                productsBox.Items.Add("[none]");
                for (int i = 0; i < dps.Count; i++)
                {
                    productsBox.Items.Add(dps[i]);
                }
                productsBox.SelectedIndex = ss;

                // The combo box's Tag holds the slider, so FilterProduct_SelectionChanged can
                // reach it.
                productsBox.Tag = filterDefinitionMenuItem.Template.FindName("FilterSlider", filterDefinitionMenuItem);
                productsBox.SelectionChanged += FilterProduct_SelectionChanged;

                ////////

                ComboBox opBox = (ComboBox)filterDefinitionMenuItem.Template.FindName("OperationComboBox", filterDefinitionMenuItem);
                // FilterOperation is used directly as the index of the comparison in the
                // template's combo box. Both combo handlers are attached after their initial
                // selection is set.
                opBox.SelectedIndex = ClickedSurface.dataBinding.FilterOperation;
                opBox.SelectionChanged += ComparisonSelector_SelectionChanged;

                ////////

                var filterSlider = (Slider)filterDefinitionMenuItem.Template.FindName("FilterSlider", filterDefinitionMenuItem);
                // This handler is attached before the slider's Value is set below, so setting the
                // initial position can raise it. The slider's Tag holds the value label.
                filterSlider.ValueChanged += FilterSlider_ValueChanged;
                filterSlider.Tag = filterDefinitionMenuItem.Template.FindName("ValueLabel", filterDefinitionMenuItem);


                String prod = ClickedSurface.dataBinding.FilterProduct;
                DatasetLayer dl = ClickedSurface.GetSelectedDatasetLayer(prod);

                // The slider position is the filter value's fraction of the layer's min to max
                // range, times the slider span. For example, with a range of 0 to 70, a value of
                // 35 and a slider of 0 to 100, the slider is set to 50.
                if (dl != null && prod != "[none]")
                {
                    float min = dl.Minima[prod];
                    float max = dl.Maxima[prod];
                    // Equal extrema would make the denominator zero, so max is nudged up by 1e-6.
                    if(min==max)
                    {
                        max = max + 0.000001f;
                    }
                    // A filter value of negative infinity is mapped to the layer minimum, which
                    // puts the slider at the start of its span.
                    float fv = ClickedSurface.dataBinding.FilterValue;
                    if (float.IsNegativeInfinity(fv))
                    {
                        fv = min;
                    }
                    double v = ((fv - min) / (max - min)) * (filterSlider.Maximum - filterSlider.Minimum);
                    // Any remaining infinite or undefined result falls back to the slider's
                    // minimum.
                    if (double.IsNegativeInfinity(v) || double.IsNaN(v))
                    {
                        v = filterSlider.Minimum;
                    }
                    filterSlider.Value = v;
                }
                else
                {
                    filterSlider.Value = filterSlider.Minimum;
                }
                

                (filterSlider.Tag as Label).Content = ClickedSurface.dataBinding.FilterValue.ToString("0.00");
            }
            else
            {
                FilterContextMenu.IsEnabled = false;
            }

            ////////////////////////////////////////// 

            PaletteContextMenu.Items.Clear();
            if (ClickedSurface.dataBinding != null && ClickedSurface.dataBinding.GetSelectedDataset() != null)
            {
                // The palette applies to the surface's displayed product. A multi-channel product
                // is first mapped through MCPMap to the product whose palette it uses.
                DatasetLayer dl = ClickedSurface.GetSelectedDatasetLayer(ClickedSurface.Product);
                String prod = ClickedSurface.Product;
                if (dl != null)
                {
                    // If the product is neither a plain product nor a mapped multi-channel one,
                    // prod becomes null and the palette menu is disabled.
                    if (!dl.Products.Contains(prod))
                    {
                        if (dl.MultiChannelProducts.Contains(prod) && dl.MCPMap.ContainsKey(ClickedSurface.Product))
                        {
                            prod = dl.MCPMap[ClickedSurface.Product];
                        }
                        else
                        {
                            prod = null;
                        }
                    }
                }
                else
                {
                    prod = null;
                }

                if (prod != null)
                {
                    PaletteContextMenu.IsEnabled = true;

                    MenuItem paletteDefinitionItem = new MenuItem();
                    ControlTemplate paletteDefinitionTemplate = (ControlTemplate)FindResource("PaletteDefinition");
                    paletteDefinitionItem.Template = paletteDefinitionTemplate;
                    paletteDefinitionItem.ApplyTemplate();
                    paletteDefinitionItem.StaysOpenOnClick = true;

                    PaletteContextMenu.Items.Add(paletteDefinitionItem);

                    ((System.Windows.Shapes.Rectangle)paletteDefinitionItem.Template.FindName("BackgroundRectangle", paletteDefinitionItem)).Fill = SystemColors.MenuBrush;

                    ////////
                    var cpi = ColorPaletteManager.Get(prod);
                    // The offset slider spans -MaxUserOffset (held in max) to +MaxUserOffset (held
                    // in min).
                    var colorMap = cpi;
                    var max = colorMap.MaxUserOffset * -1;
                    var min = colorMap.MaxUserOffset;
                    var value = 0;
                    // The fraction is (offset × scaler - max) / (min - max). For example, with
                    // MaxUserOffset 10 and offset × scaler 5, (5 + 10) / 20 = 0.75, so the slider
                    // sits at 75% of its Maximum.
                    var valueIndex = ((value + colorMap.UserOffset * colorMap.UserScaler) - max) / (min - max);
                    Slider offsetSlider = (Slider)paletteDefinitionItem.Template.FindName("OffsetSlider", paletteDefinitionItem);
                    TextBox offsetTextBox = (TextBox)paletteDefinitionItem.Template.FindName("OffsetTextBox", paletteDefinitionItem);
                    offsetSlider.Value = valueIndex * offsetSlider.Maximum;
                    // Handlers are attached after the initial Value is set, so loading the current
                    // palette does not trigger them. Each control's Tag holds the template host,
                    // so a handler can find its sibling controls.
                    offsetSlider.ValueChanged += this.OffsetSlider_ValueChanged;
                    offsetSlider.MouseDoubleClick += OffsetSlider_MouseDoubleClick;
                    offsetSlider.Tag = paletteDefinitionItem;
                    offsetTextBox.Text = (colorMap.UserOffset * colorMap.UserScaler).ToString("0.00");
                    offsetTextBox.TextChanged += OffsetTextBox_TextChanged;
                    offsetTextBox.Tag = paletteDefinitionItem;
                    Slider scalerSlider = (Slider)paletteDefinitionItem.Template.FindName("ScalerSlider", paletteDefinitionItem);
                    TextBox scalerTextBox = (TextBox)paletteDefinitionItem.Template.FindName("ScalerTextBox", paletteDefinitionItem);
                    // The scaler slider is logarithmic. It sits at half the span plus log base
                    // ScalerBase of the scaler, times SliderDivisor, so a scaler of 1 lands at the
                    // midpoint. For example, with base 2 and divisor 10, a scaler of 4 gives
                    // midpoint + 20.
                    var stp = Math.Log(colorMap.UserScaler, ScalerBase);
                    stp *= SliderDivisor;
                    var pos = ((scalerSlider.Maximum - scalerSlider.Minimum) / 2.0) + stp;
                    // The result is clamped to the slider's bounds, so extreme scalers show at an
                    // end of the slider.
                    if (pos < scalerSlider.Minimum)
                    {
                        pos = scalerSlider.Minimum;
                    }
                    if (pos > scalerSlider.Maximum)
                    {
                        pos = scalerSlider.Maximum;
                    }

                    scalerSlider.Value = pos;
                    scalerSlider.ValueChanged += this.ScalerSlider_ValueChanged;
                    scalerSlider.MouseDoubleClick += ScalerSlider_MouseDoubleClick;
                    scalerSlider.Tag = paletteDefinitionItem;
                    scalerTextBox.Text = (colorMap.UserScaler).ToString("0.00");
                    scalerTextBox.TextChanged += this.ScalerTextBox_TextChanged;
                    scalerTextBox.Tag = paletteDefinitionItem;
                    // The auto-range button also carries the template host in its Tag for its
                    // click handler.
                    Button ARB = (Button)paletteDefinitionItem.Template.FindName("AutoRangeButton", paletteDefinitionItem);
                    ARB.Tag = paletteDefinitionItem;
                    ARB.Click += this.AutorangeButton_Click;
                }
                else
                {
                    PaletteContextMenu.IsEnabled = false;
                }
            }
            else
            {
                PaletteContextMenu.IsEnabled = false;
            }

            ////////////////////////////////////////// 

            ToolsContextMenu.Items.Clear();
            // Copy Coordinates is added for every clicked surface, so the tools menu is disabled
            // only when no surface was clicked.
            if (ClickedSurface != null)
            {
                if(ClickedSurface.dataBinding!=null)
                {
                    var ds = ClickedSurface.dataBinding.GetSelectedDataset();
                    var dly = ClickedSurface.GetSelectedDatasetLayer();
                    if(ds!=null)
                    {
                        if (ClickedSurface.GetSelectedDatasetLayer() != null)
                        {
                            // Markers apply to geo PPI layers and to 3D grid datasets. Both items
                            // are tagged with the selected layer group.
                            if (dly.Type == DatasetLayerType.GeoPPI || ds.Type == DatasetType.Grid3D)
                            {
                                var g = ClickedSurface.dataBinding.GetSelectedDatasetLayerGroup();
                                MenuItem markerMenuItem = new MenuItem();
                                markerMenuItem.Header = "Place Marker";
                                markerMenuItem.Tag = g;
                                markerMenuItem.Click += PlaceMarker_Click;
                                ToolsContextMenu.Items.Add(markerMenuItem);

                                markerMenuItem = new MenuItem();
                                markerMenuItem.Header = "Remove Marker";
                                markerMenuItem.Tag = g;
                                markerMenuItem.Click += RemoveMarker_Click;
                                // Remove Marker is disabled while the group has no marker.
                                if (g.Marked == false)
                                {
                                    markerMenuItem.IsEnabled = false;
                                }
                                ToolsContextMenu.Items.Add(markerMenuItem);
                            }
                        }

                        // Adding to a deployment needs a geo PPI layer. RHI extraction
                        // additionally needs the dataset to be a radar volume.
                        if (ClickedSurface.GetSelectedDatasetLayer()!=null&&dly.Type==DatasetLayerType.GeoPPI)
                        {
                            var g = ClickedSurface.dataBinding.GetSelectedDatasetLayerGroup();
                            // add to deployment
                            MenuItem deploymentMenuItem = new MenuItem();
                            deploymentMenuItem.Header = "Add to Deployment";
                            deploymentMenuItem.Tag = g;
                            deploymentMenuItem.Click += AddToDeployment_Click;
                            ToolsContextMenu.Items.Add(deploymentMenuItem);

                            // Pseudo-RHIs: through the clicked point, or through the sweeps' markers.
                            if (ds is GURU2.Data.RadarVolume)
                            {
                                // The two RHI items have no Tag. Their handlers act on whatever
                                // surface state they read when clicked.
                                MenuItem rhiMenuItem = new MenuItem();
                                rhiMenuItem.Header = "Extract RHI here";
                                rhiMenuItem.Click += ExtractRHI_Click;
                                ToolsContextMenu.Items.Add(rhiMenuItem);

                                rhiMenuItem = new MenuItem();
                                rhiMenuItem.Header = "Extract RHI through markers";
                                rhiMenuItem.Click += ExtractTrackedRHI_Click;
                                ToolsContextMenu.Items.Add(rhiMenuItem);
                            }
                        }

                        // legacy export
                        if (ds.CanExportMsg31())
                        {
                            // The legacy Msg31 export is offered only when the dataset reports
                            // that it supports it.
                            var dmi = new MenuItem();
                            dmi.Header = "Export to Msg31 (RadarScope)";
                            dmi.Click += this.LegacyExport_Click;
                            ToolsContextMenu.Items.Add(dmi);
                        }

                        // add digital grid output menus
                        if (dly != null && dly.Type == DatasetLayerType.GeoGrid)
                        {
                            // For a geo grid layer, the layer is cast to DataGridLayer and used
                            // directly, so that cast must succeed for this layer type.
                            var gly = dly as DataGridLayer;


                            // File export is limited to the two conformal grid types. Wind
                            // recalculation is limited to the dual-Doppler one.
                            if (gly.GridType == GridType.ConformalGrid || gly.GridType == GridType.ConformalDualDopplerGrid)
                            {
                                var dmi = new MenuItem();
                                dmi.Header = "Export to file...";
                                dmi.Click += this.ExportGridToFile_Click;
                                ToolsContextMenu.Items.Add(dmi);
                            }

                            if (gly.GridType == GridType.ConformalDualDopplerGrid)
                            {
                                var dmi = new MenuItem();
                                dmi.Header = "Recalculate Winds";
                                dmi.Click += this.RecalculateWinds_Click;
                                ToolsContextMenu.Items.Add(dmi);
                            }

                            
                        }
                    }
                }

                // The coordinate text is fixed when the menu is built, from the viewport's last
                // click in the selected layer type's space.
                var selectedDatasetType = ClickedSurface.GetSelectedDatasetType();
                var clickLocation = ClickedSurface.viewport.GetLastClick(selectedDatasetType);
                var textToCopyToClipboard = "";
                // For geo grid and geo PPI layers the two components are written in reverse order,
                // index 1 then index 0. Other layer types use index 0 then index 1, each pair
                // separated by a space.
                if (selectedDatasetType == DatasetLayerType.GeoGrid || selectedDatasetType == DatasetLayerType.GeoPPI)
                {
                    textToCopyToClipboard = clickLocation[1] + " " + clickLocation[0];
                }
                else
                {
                    textToCopyToClipboard = clickLocation[0] + " " + clickLocation[1];
                }

                var copyCoordinatesMenuItem = new MenuItem();
                copyCoordinatesMenuItem.Header = "Copy Coordinates";
                copyCoordinatesMenuItem.Click += CopyCoordinates_Click;
                copyCoordinatesMenuItem.Tag = textToCopyToClipboard;
                ToolsContextMenu.Items.Add(copyCoordinatesMenuItem);
            }

            // The tools menu is disabled when nothing was added to it.
            if (ToolsContextMenu.Items.Count == 0)
            {
                ToolsContextMenu.IsEnabled = false;
            }
            else
            {
                ToolsContextMenu.IsEnabled = true;
            }

        }


        /// <summary>
        /// Copies the coordinate string prepared in UpdateContextMenu, using the Windows Forms
        /// clipboard.
        /// </summary>
        private void CopyCoordinates_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.Clipboard.SetText((sender as MenuItem).Tag as string);
        }

        /// <summary>
        /// Makes the clicked surface's index the OpenStreetMap sampling panel, starts a sample, and
        /// saves the index to the general settings.
        /// </summary>
        private void OpenStreetMapLookup_Click(object sender, RoutedEventArgs e)
        {
            if (ClickedSurface != null)
            {
                int location = RenderSurfaces.IndexOf(ClickedSurface);
                // Surfaces are identified by their index in RenderSurfaces, which matches the
                // check mark logic in UpdateContextMenu.
                OpenStreetMap.SamplingPanel = location;
                OpenStreetMap.TriggerSampling();
                App.OSM_SamplePanel = location;
                App.WriteGeneralSettings();
            }
        }

        /// <summary>
        /// Toggles a topology restriction. Clicking the active type clears it to Unset, and
        /// clicking any other type makes that type the restriction.
        /// </summary>
        private void Topology_Click(object sender, RoutedEventArgs e)
        {
            var pm = (sender as MenuItem);
            object[] args = pm.Tag as object[];
            DataBinding db = args[0] as DataBinding;
            DatasetLayerType type = (DatasetLayerType)args[1];

            // Types are compared by value, so choosing the checked entry again turns the
            // restriction off.
            if (db.TopologyRestriction == type)
            {
                db.TopologyRestriction = DatasetLayerType.Unset;
            }
            else
            {
                db.TopologyRestriction = type;
            }
            // The selection is redone only when the first layer of the selected group differs from
            // the new restriction. It is re-selected at the group's start time, so the binding can
            // move to a group that matches.
            DatasetLayerGroup dlg = db.GetSelectedDatasetLayerGroup();
            if (dlg != null)
            {
                // This reads the first element of GetAllLayers, so the selected group is assumed
                // to have at least one layer.
                if (dlg.GetAllLayers()[0].Type != db.TopologyRestriction)
                {
                    db.SelectByTime(dlg.GetStartTime(), false);
                }
            }
        }

        /// <summary>
        /// Docks the chat into the clicked surface's slot and saves both the docked flag and the
        /// slot index.
        /// </summary>
        private void DockChat_Click(object sender, RoutedEventArgs e)
        {
            if (ClickedSurface != null)
            {
                int location = RenderSurfaces.IndexOf(ClickedSurface);
                DockChat(location);
                // DockChat = 1 records the docked state and DockChatFrame records the slot. Both
                // are written out by WriteGeneralSettings.
                App.DockChat = 1;
                App.DockChatFrame = location;
                App.WriteGeneralSettings();
            }


        }
    }
}
