/*
 * Represents one rendering panel in the main window's grid: its position and span, its WPF overlay
 * elements, its viewport, its data binding and the product it shows. Binding changes go through
 * SetDataBinding or SetMosaic, which pick a product and then call Renderer.RerenderAll. In mosaic
 * mode, lookups go to the mosaic's reference binding for the current product and fall back to the
 * plain data binding.
 */
using System;
using System.Linq;
using GURU2.DirectX;
using GURU2.Data;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Controls;

namespace GURU2.Rendering
{
	public class RenderSurface
	{
		public int ID;
		public int Row;
		public int Col;
		public int RowSpan;
		public int ColSpan;

		public MainWindow Parent;
		public D3DControl control;
		public RenderEngine engine { get; set; }
		public Rectangle rect;
		public Rectangle ToolTip;
		public Ellipse MouseIndicator;
		public Label ToolTipLabel;

		public Label FrameTimeLabel;
		public Label ScaleLabel;

		public bool Smoothe = false;
		public string Product = "<none>";
		/// <summary>
		/// The client size is 1 by 1 until SetClientSize is called.
		/// </summary>
		private double Width = 1;
		private double Height = 1;
		public WindOverlaySettings Wind = new WindOverlaySettings();
        
        public RenderMode RenderMode = RenderMode.SingleLayer;
        public Data.MosaicBinding Mosaic;

		private Viewports.ViewportSet ViewPort;
		/// <summary>
		/// Setting detaches this surface from the previous viewport set and attaches it to the new
		/// one; the new value must not be null, because AttachRenderSurface is called on it.
		/// </summary>
		public Viewports.ViewportSet viewport
		{
			get { return ViewPort; }
			set
			{
                if (ViewPort != null)
                {
                    ViewPort.DetachRenderSurface(this);
                }
			    ViewPort = value;
                ViewPort.AttachRenderSurface(this);
			}
		}
		public DataBinding dataBinding;

		public Viewports.ViewportSet prevViewport;
		public DataBinding prevDataBinding;

        public GeometricRenderEngine render_geo;
        public FrameMonitor FrameDaemon;
        public StaticLabelGeometry ProductMissingLabel;

		public RenderSurface(MainWindow winMain, D3DControl ctl, Rectangle r)
		{
			this.Parent = winMain;
			this.control = ctl;
			this.rect = r;
			// The geometric engine shares Renderer.device and gets a back-reference to this
			// surface; the "set product" label is built once here.
			this.render_geo = new GeometricRenderEngine(ctl,Renderer.device);
            render_geo.rs = this;
            ProductMissingLabel = Renderer.OpenSans.labelFactory.GenerateStaticLabelVBO(new float[2],new float[] { 0, 12 },"set product",20,LabelAnchorPoint.MiddleCenter);
		}
		
		public void SetFPSLabelText(string text)
		{
			// Label updates are skipped until the label exists.
			if (FrameTimeLabel == null)
				return;

			Parent.UpdateLabel(FrameTimeLabel, text);
		}

		public void SetScaleLabelText(string text)
		{
			if (ScaleLabel == null)
				return;

			Parent.UpdateLabel(ScaleLabel, text);
		}

		/// <summary>
		/// Every rebind leaves mosaic mode: the mode returns to single layer and Mosaic is cleared
		/// before the new binding is attached.
		/// </summary>
		public void SetDataBinding(DataBinding db)
		{
			if (dataBinding != null)
			{
				dataBinding.DetachSurface(this);
				dataBinding = null;
			}
            RenderMode = Rendering.RenderMode.SingleLayer;
            Mosaic = null;
			dataBinding = db;
			dataBinding.AttachSurface(this);
			OnDataBindingChange();
		}

		public void DataBindingSizeChanged()
		{
		}

		public void OnDataBindingChange()
		{
			if (this.dataBinding != null)
			{
                var dataset = dataBinding.GetSelectedDatasetLayerGroup();
                if (dataset != null)
                {
                    // A product is chosen when none is set, or when the current one is missing
                    // from the dataset and the series is not live; for a live series, a missing
                    // product is kept.
                    if (Product.Equals("<none>"))
                    {
                        Product = dataset.SelectUniqueProduct();
                    }
                    if (!dataset.GetAllProducts().Contains(Product) && dataBinding.GetDataSeries().Type != DataSeriesType.Live)
                    {
                        Product = dataset.SelectUniqueProduct();
                    }
                }
			}
			Renderer.RerenderAll();
		}

		public void SelectProduct(string Product)
		{
			this.Product = Product;
			Renderer.RerenderAll();
		}
		public void SetClientSize(double Width, double Height)
		{
			this.Width = Width;
			this.Height = Height;
		}
		public Size GetClientSize()
		{
			return new Size(this.Width, this.Height);
		}
		/// <summary>
		/// Resolved through GetEffectiveBinding, so in mosaic mode this reads the reference
		/// binding.
		/// </summary>
		public Dataset GetSelectedDataset()
		{
			var db = GetEffectiveBinding();
            if (db != null)
            {
                return db.GetSelectedDataset();
            }
            return null;
		}
		public DatasetLayer GetSelectedDatasetLayer()
		{
			return GetSelectedDatasetLayer(this.Product);
		}
		public DatasetLayer GetSelectedDatasetLayer(string Product)
		{
			// In mosaic mode, a product with no reference binding falls through to the surface's
			// own binding.
			if (this.RenderMode == RenderMode.RadarMosaic)
			{
				if (Mosaic != null)
				{
					var bind = Mosaic.GetReferenceBinding(Product);
					if (bind != null)
					{
						return bind.GetSelectedDatasetLayer(Product);
					}
				}
			}
			if (this.dataBinding != null)
			{
				return this.dataBinding.GetSelectedDatasetLayer(Product);
			}
			return null;
		}

		public DatasetLayerType GetSelectedDatasetType()
		{
			var layer = GetSelectedDatasetLayer(Product);
			if (layer != null)
			{
				return layer.Type;
			}
			// Without a layer, the type defaults to GeoPPI.
			return Data.DatasetLayerType.GeoPPI;
		}

        public void SetMosaic(MosaicBinding mb)
		{
            // The product is captured before SetDataBinding, which may replace it, so the user's
            // choice survives when the mosaic offers it. SetDataBinding also clears Mosaic and
            // resets the mode, so both are set after that call.
            var oldProduct = Product;
			this.SetDataBinding(mb.Members[0].Bindings[0]);
            RenderMode = Rendering.RenderMode.RadarMosaic;
			this.Mosaic = mb;

            var prods = mb.GetAvailableProducts();
            if (prods.Contains(oldProduct))
            {
                Product = oldProduct;
            }
            else if (!prods.Contains(Product) && prods.Count > 0)
            {
                Product = prods[0];
            }

            Renderer.RerenderAll();
		}

        //The effective databinding for the render surface.
		public DataBinding GetEffectiveBinding()
		{
			if (this.RenderMode == RenderMode.RadarMosaic)
			{
				if (Mosaic != null)
				{
					var bind = Mosaic.GetReferenceBinding(Product);
					if (bind != null)
					{
						return bind;
					}
				}
			}
			return this.dataBinding;
		}
	}
}
