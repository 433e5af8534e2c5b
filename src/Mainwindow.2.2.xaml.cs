/*
 * Turns touch, pinch and mouse input on render surfaces into viewport panning and zooming, and
 * rebuilds the right-click menus of whichever surface is stored in ClickedSurface. The touch-down
 * and touch-up handlers keep a shared finger count under TouchMutex. The move and manipulation
 * handlers share LastTouchPositionAverage and LastTouchDistance, where -1 marks "no previous
 * sample", so each event pans or zooms relative to the one before it. UpdateContextMenu clears
 * every submenu and fills it again from the surface's binding, dataset, mode and viewport.
 * Clearing first means old items and their handlers are dropped rather than piling up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GURU2.Data;
using GURU2.GIS;
using GURU2.Rendering;
using GURU2.Rendering.Viewports;
using GURU2.Tools;
using GURU.Core;
using Color = System.Drawing.Color;

namespace GURU2
{
    public partial class MainWindow : Window, GURUApplication
    {
        #region Misc
        #region Menu handlers
        #region Context Menu handlers
        /// <summary>
        /// Counts a new finger on the surface. The count is shared with the touch-up and touch-move
        /// handlers, so it changes only inside the lock.
        /// </summary>
        private void RenderSurface_TouchDown(object sender, TouchEventArgs e)
        {
            RenderSurface rs = (sender as DirectX.D3DControl).HostSurface;

            // Takes a copy of the count inside the lock, so the log line shows the value this
            // event produced.
            int c = 0;
            lock (TouchMutex)
            {
                TouchPointsCount++;
                c = TouchPointsCount;
            }

            Program.Print(Color.Goldenrod, "Touch", rs.ID.ToString() + ": " + c.ToString() + " DOWN");
        }

        private void RenderSurface_TouchUp(object sender, TouchEventArgs e)
        {
            RenderSurface rs = (sender as DirectX.D3DControl).HostSurface;

            int c = 0;
            lock (TouchMutex)
            {
                TouchPointsCount--;
                c = TouchPointsCount;
            }

            // When the last finger lifts, touch capture is released. When one finger is left, the
            // pinch distance is reset, so the next two-finger gesture starts a new baseline
            // instead of zooming against a stale spacing.
            if (TouchPointsCount == 0)
                rs.control.ReleaseTouchCapture(e.TouchDevice);
            else if (TouchPointsCount == 1)
                LastTouchDistance = -1;

            Program.Print(Color.Goldenrod, "Touch", rs.ID.ToString() + ": " + c.ToString() + " UP");
        }

        /// <summary>
        /// Pans with a single finger. The start point is the previous sample, and the current
        /// position becomes the next start point.
        /// </summary>
        private void RenderSurface_TouchMove(object sender, TouchEventArgs e)
        {
            RenderSurface rs = (sender as DirectX.D3DControl).HostSurface;

            int c = 0;
            lock (TouchMutex)
            {
                c = TouchPointsCount;
            }

            // The position is taken relative to the surface's control, so it uses the same client
            // space that GetClientSize describes.
            TouchPoint tp = e.GetTouchPoint(rs.control);

            Point pos = tp.Position;

            // An X of -1 means no earlier sample exists yet, so the first move only records its
            // position. Panning also needs the active tool to allow dragging and exactly one
            // finger down.
            if (LastTouchPositionAverage.X != -1 && Tool.AllowDrag() && TouchPointsCount == 1)
            {
                rs.viewport.Move(rs.GetSelectedDatasetType(), rs.GetClientSize(), LastTouchPositionAverage, pos);
            }
            
            LastTouchPositionAverage = pos;
            Program.Print(Color.Goldenrod, "Touch", rs.ID.ToString() + ": " + c.ToString() + " MOVE");
        }

        /// <summary>
        /// Handles one- and two-finger manipulation. One finger only re-seeds the pan origin. Two
        /// fingers pan by the movement of their midpoint and zoom by the change in their spacing.
        /// Any other finger count only refreshes the timestamp.
        /// </summary>
        private void RenderSurface_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            // Events closer than 15 ms to the last handled one are dropped. The timestamp is set
            // only at the end, so dropped events don't extend the wait.
            if ((DateTime.Now - lastmanipulationdelta).TotalMilliseconds < 15)
                return;

            RenderSurface rs = (sender as DirectX.D3DControl).HostSurface;

            int c = e.Manipulators.Count();
            // A single finger clears the pinch baseline and stores its own position. That way,
            // when a second finger arrives, the first two-finger event pans from here but does not
            // zoom.
            if (c == 1)
            {
                LastTouchDistance = -1;
                LastTouchPositionAverage = e.Manipulators.Select(x => x.GetPosition(rs.control)).ToList()[0];
            }

            if (c == 2)
            {
                List<Point> ms = e.Manipulators.Select(x => x.GetPosition(rs.control)).ToList();

                double dx = ms[1].X - ms[0].X;
                double dy = ms[1].Y - ms[0].Y;

                // Straight-line distance between the two fingers. For example, points (0,0) and
                // (30,40) give 50.
                double ed = Math.Sqrt(dx * dx + dy * dy);
                // Half the offset from ms[0] lands between the fingers, so zooming is anchored at
                // the midpoint, as panning is.
                double ex = ms[0].X + dx / 2.0;
                double ey = ms[0].Y + dy / 2.0;
                // With two points the average equals the midpoint computed above; this value is
                // used as the pan target and the next pan origin.
                Point center = new Point(ms.Select(x => x.X).Average(), ms.Select(x => x.Y).Average());

                if (LastTouchPositionAverage.X != -1 && Tool.AllowDrag())
                {
                    rs.viewport.Move(rs.GetSelectedDatasetType(), rs.GetClientSize(), LastTouchPositionAverage, center);
                }

                // Zooming needs the spacing from an earlier two-finger event, so the first event
                // of a pinch only sets the baseline.
                if (LastTouchDistance != -1)
                {
                    Point p = new Point(ex, ey);

                    double amount = 0;

                    // Fingers closing gives a positive amount of 1 - new/old, and spreading gives
                    // a negative amount of 1 - old/new. This makes equal ratios symmetric: 100 to
                    // 80 gives 0.2, and 100 to 125 gives -0.2.
                    if (ed < LastTouchDistance)
                    {
                        amount = 1.0 - (ed / LastTouchDistance);
                    }
                    else
                    {
                        amount = 1.0 - (LastTouchDistance / ed);
                        amount *= -1.0;
                    }

                    // Limits the step to a magnitude of 0.5 and keeps the sign. For example, 0.8
                    // becomes 0.8 × (1 / 1.6) = 0.5, and -0.7 becomes -0.5.
                    if (Math.Abs(amount) > 0.5)
                    {
                        amount = amount * (1.0 / (Math.Abs(amount) / 0.5));
                    }

                    // Zooming obeys the tool's mouse-wheel permission, but the attached views are
                    // re-rendered either way, so a pan made in this event is still drawn.
                    if (Tool.AllowMouseWheel())
                        rs.viewport.Zoom(rs.GetSelectedDatasetType(), rs.GetClientSize(), p, amount);

                    rs.viewport.RerenderAttached();
                }

                // Stores this spacing and midpoint as the baseline for the next two-finger event.
                LastTouchDistance = ed;
                LastTouchPositionAverage = center;
            }

            lastmanipulationdelta = DateTime.Now;
        }

        /// <summary>
        /// Double-clicking selects the binding of the surface stored in ClickedSurface, not the
        /// sender. A surface with no binding changes nothing.
        /// </summary>
        private void RenderSurface_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ClickedSurface.dataBinding != null)
                DataManager.SetSelectedDataBinding(ClickedSurface.dataBinding);
        }
        #endregion
        #endregion
        #endregion
        
        /// <summary>
        /// The panel menu is shown only while the surface's context menu is open, and hidden again
        /// when it closes.
        /// </summary>
        private void RenderSurface_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            PanelContextMenu.Visibility = Visibility.Visible;
        }

        private void RenderSurface_ContextMenuClosing(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            PanelContextMenu.Visibility = Visibility.Hidden;
        }
        
        /// <summary>
        /// Rebuilds every context submenu for ClickedSurface. Check marks mirror the surface's
        /// current settings. Each submenu is enabled only when it has something to offer.
        /// </summary>
        private void UpdateContextMenu()
        {
            // Frame options exist only for a clicked surface. The enable check below therefore
            // turns this menu off when none is set.
            FrameOptions.Items.Clear();
            if (ClickedSurface != null)
            {
                MenuItem mi = new MenuItem();
                mi.Header = "Smoothe";
                mi.Click += Smoothing_Click;
                if (ClickedSurface.Smoothe)
                    mi.IsChecked = true;
                else
                    mi.IsChecked = false;

                FrameOptions.Items.Add(mi);

                mi = new MenuItem();
                mi.Header = "Dock Chat";
                mi.Click += DockChat_Click;

                FrameOptions.Items.Add(mi);

                mi = new MenuItem();
                mi.Header = "OpenStreetMap Lookup" ;
                mi.Click += OpenStreetMapLookup_Click;

                // The lookup entry is checked when this surface's position in RenderSurfaces
                // matches the panel index held by OpenStreetMap.SamplingPanel.
                if (RenderSurfaces.IndexOf(ClickedSurface) == OpenStreetMap.SamplingPanel)
                    mi.IsChecked = true;

                FrameOptions.Items.Add(mi);
            }

            if (FrameOptions.Items.Count > 0)
            {
                FrameOptions.IsEnabled = true;
            }
            else
            {
                FrameOptions.IsEnabled = false;
            }

            DataBindingOptions.Items.Clear();
            if (ClickedSurface != null)
            {
                if (ClickedSurface.dataBinding != null)
                {
                    MenuItem mi = new MenuItem();
                    mi.Header = "Select Binding";
                    mi.Click += SelectDataBinding_Click;
                    mi.Tag = ClickedSurface.dataBinding;


                    // Bindings are matched by Name, not by reference. With no selected binding,
                    // the item keeps its default unchecked state.
                    DataBinding selectedBinding = DataManager.GetSelectedDataBinding();
                    if (selectedBinding != null)
                    {
                        if (ClickedSurface.dataBinding.Name.Equals(selectedBinding.Name))
                            mi.IsChecked = true;
                        else
                            mi.IsChecked = false;
                    }

                    DataBindingOptions.Items.Add(mi);

                    mi = new MenuItem();
                    mi.Header = "Synchronize Low";
                    mi.Click += SynchronizeLow_Click;

                    if (ClickedSurface.dataBinding.SynchronizeLow)
                        mi.IsChecked = true;
                    else
                        mi.IsChecked = false;

                    DataBindingOptions.Items.Add(mi);

                    mi = new MenuItem();
                    mi.Header = "Restrict Topology";
                    // Offers one restriction choice per layer type in the binding's data series.
                    // When there are no layer types, the entry is disabled.
                    List<DatasetLayerType> dltypes = ClickedSurface.dataBinding.GetDataSeries().GetDatasetLayerTypes();
                    if (dltypes.Count > 0)
                    {
                        foreach (DatasetLayerType dlt in dltypes)
                        {
                            MenuItem m2 = new MenuItem();
                            m2.Header = dlt.ToString();
                            // The tag pairs the binding with the layer type, so the shared click
                            // handler knows both from the sender alone.
                            m2.Tag = new object[] { ClickedSurface.dataBinding, dlt };
                            m2.Click += Topology_Click;

                            if (dlt == ClickedSurface.dataBinding.TopologyRestriction)
                                m2.IsChecked = true;

                            mi.Items.Add(m2);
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
            }
            else
            {
                DataBindingOptions.IsEnabled = false;
            }

            // Unlike the sections above, this section and the ones after it read ClickedSurface
            // members without a null check, so the method expects a clicked surface to be set.
            ViewportContextMenu.Items.Clear();
            foreach (ViewportSet vs in ViewportSet.AllSets)
            {
                MenuItem mi = new MenuItem();
                mi.Header = vs.ID.ToString();
                mi.Tag = ClickedSurface;
                mi.Click += ViewportSelect_Click;

                // The surface's current viewport set is checked, matched by ID.
                if (ClickedSurface.viewport.ID == vs.ID)
                    mi.IsChecked = true;

                ViewportContextMenu.Items.Add(mi);
            }

            // The clone entry uses the same handler and the same surface tag as the set entries.
            MenuItem dp = new MenuItem();
            dp.Header = "Clone current...";
            dp.Tag = ClickedSurface;
            dp.Click += ViewportSelect_Click;
            ViewportContextMenu.Items.Add(dp);

            // Binding names are refreshed before they are used as headers and compared below.
            DataManager.UpdateBindingNames();
            DataBindingContextMenu.Items.Clear();

            List<DataSeries> ds = DataManager.GetAllSeries();
            foreach (DataSeries d in ds)
            {
                bool op = d.Bindings.Count > 1;

                for (int i = 0; i < d.Bindings.Count; i++)
                {
                    DataBinding db = d.Bindings[i];
                    MenuItem m = new MenuItem();
                    m.Header = db.Name;
                    m.Tag = db;
                    m.Click += DataBindingSelect_Click;

                    if (ClickedSurface != null)
                    {
                        if (ClickedSurface.dataBinding != null)
                        {
                            // A binding is shown as checked only while the surface is not showing
                            // a mosaic. In mosaic mode, the mosaic entry carries the check
                            // instead.
                            if (ClickedSurface.dataBinding.Name.Equals(db.Name) && ClickedSurface.Mosaic == null)
                                m.IsChecked = true;
                            else
                                m.IsChecked = false;
                        }
                        else
                        {
                            m.IsChecked = false;
                        }
                    }
                    else
                    {
                        m.IsChecked = false;
                    }

                    DataBindingContextMenu.Items.Add(m);
                }
            }

            // Mosaics are listed after a separator and named by their index, for example "Mosaic
            // 0". Their check state is set only in radar-mosaic mode.
            if (DataManager.Mosaics.Count > 0)
            {
                DataBindingContextMenu.Items.Add(new Separator());
                for (int i = 0; i < DataManager.Mosaics.Count; i++)
                {
                    MosaicBinding mosaic = DataManager.Mosaics[i];
                    MenuItem m = new MenuItem();
                    m.Header = "Mosaic " + i.ToString();
                    m.Tag = mosaic;
                    m.Click += MosaicBindingAssign_Click;

                    if (ClickedSurface.RenderMode == RenderMode.RadarMosaic)
                        if (ClickedSurface.Mosaic == mosaic)
                            m.IsChecked = true;
                        else
                            m.IsChecked = false;

                    DataBindingContextMenu.Items.Add(m);
                }
            }

            // Enablement depends only on the number of series, so mosaics alone don't enable this
            // menu.
            if (ds.Count > 0)
            {
                DataBindingContextMenu.IsEnabled = true;
            }
            else
            {
                DataBindingContextMenu.IsEnabled = false;
            }

            
            SynchronizationContextMenu.Items.Clear();
            List<DataBinding> dbs = DataManager.GetBindings();

            // Lists every other binding, excluded by name, as a synchronization target, checked
            // when already synchronized. The menu is disabled with no binding or with no other
            // bindings.
            if (ClickedSurface.dataBinding != null)
            {
                SynchronizationContextMenu.IsEnabled = true;
                //Binding is selected
                dbs = dbs.Where(x => x.Name != ClickedSurface.dataBinding.Name).ToList();

                if (dbs.Count > 0)
                {
                    foreach (DataBinding db in dbs)
                    {
                        MenuItem m = new MenuItem();
                        m.Header = db.Name;
                        m.Tag = db;
                        m.Click += SynchronizeBinding_Click;

                        if (ClickedSurface.dataBinding.isSynchronized(db))
                            m.IsChecked = true;

                        SynchronizationContextMenu.Items.Add(m);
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

            ProductContextMenu.Items.Clear();
            // In single-layer mode the products of the selected layer group are listed. In
            // radar-mosaic mode each mosaic member gets its own submenu. In any other case the
            // menu is disabled.
            if (ClickedSurface.dataBinding != null && ClickedSurface.dataBinding.GetSelectedDataset() != null && ClickedSurface.RenderMode == RenderMode.SingleLayer)
            {
                ProductContextMenu.IsEnabled = true;

                Dataset d = ClickedSurface.dataBinding.GetSelectedDataset();
                DatasetLayerGroup dlg = ClickedSurface.dataBinding.GetSelectedDatasetLayerGroup();

                List<List<string>> Products = dlg.GetProducts();
                List<List<string>> Prod_RGB = dlg.GetRGBProducts();
                List<List<string>> Prod_Void = dlg.GetNonDataProducts();

                // RGB products are merged into the product group with the same index. Non-data
                // products are added as groups of their own after them.
                for (int i = 0; i < Prod_RGB.Count; i++)
                    Products[i] = Products[i].Concat(Prod_RGB[i]).ToList();

                Prod_Void.ForEach(x => Products.Add(x));

                // For a radar volume, each analysis sweep adds one more group, made of its
                // products followed by its multi-channel products.
                RadarVolume rv = d as RadarVolume;

                if (rv != null)
                {
                    //Add Analysis products
                    for (int i = 0; i < rv.AnalysisSweeps.Count; i++)
                    {
                        Products.Add(rv.AnalysisSweeps[i].Products.Concat(rv.AnalysisSweeps[i].MultiChannelProducts).ToList());
                    }
                }

                for (int i = 0; i < Products.Count; i++)
                {
                    List<string> prods = Products[i];
                    foreach (string prod in prods)
                    {
                        MenuItem m = new MenuItem();
                        m.Header = prod.Replace("_", "__"); //Someone might want to have a `_` next to an `R` (making an underlined accelerator) 
                        // The tag keeps the raw product name, so the handler receives the name
                        // without the doubled underscores used in the header.
                        m.Tag = prod;
                        m.Click += ProductSelect_Click;
                        // The menu stays open after a click, so several products can be tried in a
                        // row.
                        m.StaysOpenOnClick = true;

                        if (prod == ClickedSurface.Product)
                            m.IsChecked = true;

                        ProductContextMenu.Items.Add(m);
                    }

                    // Separators go between groups only, never after the last one.
                    if (i < Products.Count - 1)
                        ProductContextMenu.Items.Add(new Separator());
                }
            }
            else if (ClickedSurface.Mosaic != null && ClickedSurface.RenderMode == RenderMode.RadarMosaic)
            {
                // Mosaic mode: one top-level item per member, each holding that member's product
                // groups.
                ProductContextMenu.IsEnabled = true;
                var rdm = ClickedSurface.Mosaic;
                if (rdm != null)
                {
                    int iterator = 0;
                    foreach (var db in rdm.Members)
                    {
                        // Each member's products come from its first binding. A member with no
                        // selected layer group gets no submenu.
                        DatasetLayerGroup dlg = db.Bindings[0].GetSelectedDatasetLayerGroup();
                        if (dlg != null)
                        {
                            List<List<string>> Products = dlg.GetProducts();
                            List<List<string>> Prod_RGB = dlg.GetRGBProducts();
                            List<List<string>> Prod_Void = dlg.GetNonDataProducts();

                            for (int i = 0; i < Prod_RGB.Count; i++)
                                Products[i] = Products[i].Concat(Prod_RGB[i]).ToList();

                            Prod_Void.ForEach(x => Products.Add(x));
                            
                            MenuItem top = new MenuItem();
                            // The member name is read from MemberNames at the same index as its
                            // position in Members.
                            top.Header = rdm.MemberNames[iterator];
                            ProductContextMenu.Items.Add(top);

                            for (int i = 0; i < Products.Count; i++)
                            {
                                List<string> prods = Products[i];
                                foreach (string prod in prods)
                                {
                                    MenuItem m = new MenuItem();
                                    m.Header = prod.Replace("_", "__"); //Someone might want to have a `_` next to an `R` (making an underlined accelerator) 
                                    // The tag carries the mosaic, the member name, the product and
                                    // the member's top item, so one shared handler can apply the
                                    // choice to the right member.
                                    m.Tag = new object[] { rdm, rdm.MemberNames[iterator], prod, top };
                                    m.Click += MosaicProductSelect_Click;
                                    m.StaysOpenOnClick = true;

                                    // Checked when the product is the one currently selected for
                                    // this member in SelectedProducts.
                                    if (prod == rdm.SelectedProducts[rdm.MemberNames[iterator]])
                                        m.IsChecked = true;

                                    top.Items.Add(m);
                                }

                                if (i < Products.Count - 1)
                                    top.Items.Add(new Separator());
                            }
                        }

                        // The counter advances even for skipped members, which keeps it aligned
                        // with MemberNames.
                        iterator++;
                    }
                }
            }
            else
            {
                ProductContextMenu.IsEnabled = false;
            }

            // The filter menu holds a single templated item that contains a product chooser, a
            // comparison chooser and a value slider.
            FilterContextMenu.Items.Clear();
            if (ClickedSurface.dataBinding != null && ClickedSurface.dataBinding.GetSelectedDataset() != null)
            {
                FilterContextMenu.IsEnabled = true;

                MenuItem custom = new MenuItem();

                ControlTemplate ct = this.FindResource("FilterDefinition") as ControlTemplate;
                custom.Template = ct;
                // The template has to be applied before FindName can locate its named parts below.
                custom.ApplyTemplate();
                custom.StaysOpenOnClick = true;

                FilterContextMenu.Items.Add(custom);

                Rectangle r = (Rectangle)custom.Template.FindName("BackgroundRectangle", custom);
                r.Fill = SystemColors.MenuBrush;

                ComboBox products = (ComboBox)custom.Template.FindName("ProductsComboBox", custom);
                List<string> op = ClickedSurface.dataBinding.GetSelectedDatasetLayerGroup().GetAllProducts();
                int opi = 0;
                // Index 0 of the combo box is "[none]", so product positions shift by one. For
                // example, with products A, B, C and filter product B, the selected index is 2. A
                // filter product not in the list selects "[none]".
                if (op.Contains(ClickedSurface.dataBinding.FilterProduct))
                    opi = op.IndexOf(ClickedSurface.dataBinding.FilterProduct) + 1;

                products.Items.Add("[none]");
                for (int i = 0; i < op.Count; i++)
                    products.Items.Add(op[i]);

                // The selection is set before the change handler is attached, so this initial
                // value doesn't trigger the handler.
                products.SelectedIndex = opi;

                // The combo box's tag is the slider, so the selection handler can reach it
                // directly.
                products.Tag = custom.Template.FindName("FilterSlider", custom);
                products.SelectionChanged += FilterProduct_SelectionChanged;
                
                ComboBox operation = (ComboBox)custom.Template.FindName("OperationComboBox", custom);
                operation.SelectedIndex = ClickedSurface.dataBinding.FilterOperation;
                operation.SelectionChanged += ComparisonSelector_SelectionChanged;

                Slider slider = (Slider)custom.Template.FindName("FilterSlider", custom);
                slider.ValueChanged += FilterSlider_ValueChanged;
                // The slider's tag is the value label, which its change handler updates.
                slider.Tag = custom.Template.FindName("ValueLabel", custom);

                string prod = ClickedSurface.dataBinding.FilterProduct;
                DatasetLayer dl = ClickedSurface.GetSelectedDatasetLayer(prod);

                float sval = (float)((slider.Value - slider.Minimum) / (slider.Maximum - slider.Minimum));

                if (dl != null && prod != "[none]")
                {
                    float min = dl.Minima[prod];
                    float max = dl.Maxima[prod];

                    // Equal minimum and maximum are pulled apart slightly, so the division below
                    // never divides by zero.
                    if (min == max)
                        max += 0.000001f;

                    float val = ClickedSurface.dataBinding.FilterValue;
                    // A filter value of negative infinity is shown at the layer's minimum.
                    if (float.IsNegativeInfinity(val))
                        val = min;

                    // Maps the filter value linearly onto the slider's span. For example, a layer
                    // range of 0 to 60, a value of 15 and a slider from 0 to 100 give 25.
                    double lval = ((val - min) / (max - min)) * (slider.Maximum - slider.Minimum);
                    // Any result that is not finite falls back to the slider's minimum.
                    if (double.IsNegativeInfinity(lval) || double.IsNaN(lval))
                        lval = slider.Minimum;

                    slider.Value = lval;
                }
                else
                {
                    slider.Value = slider.Minimum;
                }

                (slider.Tag as Label).Content = ClickedSurface.dataBinding.FilterValue.ToString("0.00");
            }
            else
            {
                FilterContextMenu.IsEnabled = false;
            }

            // The palette menu holds one templated item with offset and scale controls for the
            // palette of the surface's product.
            PaletteContextMenu.Items.Clear();
            if (ClickedSurface.dataBinding != null && ClickedSurface.dataBinding.GetSelectedDataset() != null)
            {
                DatasetLayer dl = ClickedSurface.dataBinding.GetSelectedDatasetLayer(ClickedSurface.Product);
                string prod = ClickedSurface.Product;
                // A plain product uses its own palette. A multi-channel product uses the palette
                // of the product it maps to in MCPMap. Anything else, or a missing layer, leaves
                // the menu disabled.
                if (dl != null)
                {
                    if (dl.Products.Contains(prod))
                    {
                        
                    }
                    else if (dl.MultiChannelProducts.Contains(prod) && dl.MCPMap.ContainsKey(ClickedSurface.Product))
                    {
                        prod = dl.MCPMap[ClickedSurface.Product];
                    }
                    else
                    {
                        prod = null;
                    }
                }
                else
                {
                    prod = null;
                }

                if (prod != null)
                {
                    PaletteContextMenu.IsEnabled = true;

                    MenuItem custom = new MenuItem();

                    ControlTemplate ct = this.FindResource("PaletteDefinition") as ControlTemplate;
                    custom.Template = ct;
                    custom.ApplyTemplate();
                    custom.StaysOpenOnClick = true;

                    PaletteContextMenu.Items.Add(custom);

                    Rectangle r = (Rectangle)custom.Template.FindName("BackgroundRectangle", custom);
                    r.Fill = SystemColors.MenuBrush;
                    
                    // Palettes are looked up by the product name resolved above.
                    ColorPaletteInstance cur = ColorPaletteManager.Get(prod);

                    // The offset slider spans from -MaxUserOffset to +MaxUserOffset.
                    double min = cur.MaxUserOffset * -1.0;
                    double max = cur.MaxUserOffset;

                    double uao = 0;
                    double offset = cur.UserOffset * cur.UserScaler;
                    // The effective offset is UserOffset times UserScaler, taken as a fraction of
                    // the offset span. For example, MaxUserOffset 10, offset 2 and scaler 1.5 give
                    // (3 + 10) / 20 = 0.65.
                    double fval = (uao + offset - min) / (max - min);

                    Slider OffsetSlider = (Slider)custom.Template.FindName("OffsetSlider", custom);
                    TextBox OffsetTextBox = (TextBox)custom.Template.FindName("OffsetTextBox", custom);

                    // The fraction is scaled by the slider's maximum. Handlers are attached after
                    // the initial value is set, so filling in the menu doesn't fire them.
                    OffsetSlider.Value = fval * OffsetSlider.Maximum;
                    OffsetSlider.ValueChanged += OffsetSlider_ValueChanged;
                    OffsetSlider.MouseDoubleClick += OffsetSlider_MouseDoubleClick;
                    // Each control's tag is the templated item, so its handler can find the
                    // sibling controls in the same template.
                    OffsetSlider.Tag = custom;

                    OffsetTextBox.Text = (cur.UserOffset * cur.UserScaler).ToString("0.00");
                    OffsetTextBox.TextChanged += OffsetTextBox_TextChanged;
                    OffsetTextBox.Tag = custom;

                    Slider ScalerSlider = (Slider)custom.Template.FindName("ScalerSlider", custom);
                    TextBox ScalerTextBox = (TextBox)custom.Template.FindName("ScalerTextBox", custom);

                    double cv = cur.UserScaler;
                    // The scaler slider is logarithmic, and a scaler of 1 sits at the middle of
                    // its range. For example, with base 2, divisor 10 and a 0 to 100 slider, a
                    // scaler of 4 gives 50 + 2 × 10 = 70.
                    double dv = Math.Log(cv, ScalerBase);
                    dv *= SliderDivisor;
                    double ev = (ScalerSlider.Maximum - ScalerSlider.Minimum) / 2 + dv;

                    // Scalers beyond the slider's reach are clamped to its ends.
                    if (ev < ScalerSlider.Minimum)
                        ev = ScalerSlider.Minimum;

                    if (ev > ScalerSlider.Maximum)
                        ev = ScalerSlider.Maximum;

                    ScalerSlider.Value = ev;
                    ScalerSlider.ValueChanged += ScalerSlider_ValueChanged;
                    ScalerSlider.MouseDoubleClick += ScalerSlider_MouseDoubleClick;
                    ScalerSlider.Tag = custom;

                    ScalerTextBox.Text = cur.UserScaler.ToString("0.00");
                    ScalerTextBox.TextChanged += ScalerTextBox_TextChanged;
                    ScalerTextBox.Tag = custom;

                    Button AutoButton = (Button)custom.Template.FindName("AutoRangeButton", custom);
                    AutoButton.Tag = custom;
                    AutoButton.Click += AutorangeButton_Click;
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

            // Tools depend on the selected dataset and layer. The Copy Coordinates entry is added
            // for any clicked surface, with or without a binding.
            ToolsContextMenu.Items.Clear();
            if (ClickedSurface != null)
            {
                if (ClickedSurface.dataBinding != null)
                {
                    Dataset d = ClickedSurface.dataBinding.GetSelectedDataset();
                    DatasetLayer dl = ClickedSurface.GetSelectedDatasetLayer();
                    if (d != null)
                    {
                        // Marker tools appear for GeoPPI layers or 3-D grid datasets. Remove
                        // Marker is disabled while the layer group holds no marker.
                        if (ClickedSurface.GetSelectedDatasetLayer() != null && (dl.Type == DatasetLayerType.GeoPPI || d.Type == DatasetType.Grid3D))
                        {
                            DatasetLayerGroup dlg = ClickedSurface.dataBinding.GetSelectedDatasetLayerGroup();
                            MenuItem m = new MenuItem();
                            m.Header = "Place Marker";
                            m.Tag = dlg;
                            m.Click += PlaceMarker_Click;

                            ToolsContextMenu.Items.Add(m);
                            m = new MenuItem();
                            m.Header = "Remove Marker";
                            m.Tag = dlg;
                            m.Click += RemoveMarker_Click;
                            if (!dlg.Marked)
                                m.IsEnabled = false;
                            ToolsContextMenu.Items.Add(m);
                        }

                        // Adding to a deployment is offered only for GeoPPI layers.
                        if (ClickedSurface.GetSelectedDatasetLayer() != null && (dl.Type == DatasetLayerType.GeoPPI ))
                        {
                            DatasetLayerGroup dlg = ClickedSurface.dataBinding.GetSelectedDatasetLayerGroup();
                            MenuItem m = new MenuItem();
                            m.Header = "Add to Deployment";
                            m.Tag = dlg;
                            m.Click += AddToDeployment_Click;

                            ToolsContextMenu.Items.Add(m);
                        }

                        // Msg31 export is offered whenever the dataset reports that it supports
                        // it.
                        if (d.CanExportMsg31())
                        {
                            MenuItem m = new MenuItem();
                            m.Header = "Export to Msg31 (RadarScope)";
                            m.Click += LegacyExport_Click;

                            ToolsContextMenu.Items.Add(m);
                        }

                        // Grid tools apply only to conformal grid types. Dual-Doppler grids get
                        // both file export and wind recalculation.
                        if (dl != null && dl.Type == DatasetLayerType.GeoGrid)
                        {
                            DataGridLayer dgl = dl as DataGridLayer;
                            if (dgl.GridType == GridType.ConformalGrid || dgl.GridType == GridType.ConformalDualDopplerGrid)
                            {
                                MenuItem m = new MenuItem();
                                m.Header = "Export to file...";
                                m.Click += ExportGridToFile_Click;

                                ToolsContextMenu.Items.Add(m);
                            }

                            if (dgl.GridType == GridType.ConformalDualDopplerGrid)
                            {
                                MenuItem m = new MenuItem();
                                m.Header = "Recalculate Winds";
                                m.Click += RecalculateWinds_Click;

                                ToolsContextMenu.Items.Add(m);
                            }
                        }
                    }
                }

                DatasetLayerType rm = ClickedSurface.GetSelectedDatasetType();

                // The last click is read in the coordinate space of the selected layer type, and
                // the text is fixed now, when the menu is built.
                double[] cc = ClickedSurface.viewport.GetLastClick(rm);
                string ucc = "";
                // For GeoGrid and GeoPPI layers the two values are written second element first.
                // All other types keep their stored order.
                if (rm == DatasetLayerType.GeoGrid || rm == DatasetLayerType.GeoPPI)
                    ucc = cc[1].ToString() + " " + cc[0].ToString();
                else
                    ucc = cc[0].ToString() + " " + cc[1].ToString();

                MenuItem mh = new MenuItem();
                mh.Header = "Copy Coordinates";
                mh.Click += CopyCoordinates_Click;
                mh.Tag = ucc;
                ToolsContextMenu.Items.Add(mh);
            }

            // The Tools menu is disabled when no tool applies.
            if (ToolsContextMenu.Items.Count == 0)
                ToolsContextMenu.IsEnabled = false;
            else
                ToolsContextMenu.IsEnabled = true;
        }

        #region Other stuff
        private void CopyCoordinates_Click(object sender, RoutedEventArgs e)
        {
            // Copies the coordinate text stored in the tag when the menu was built, not the
            // current click position.
            System.Windows.Forms.Clipboard.SetText((sender as MenuItem).Tag as string);
        }
        #endregion
    }
}
