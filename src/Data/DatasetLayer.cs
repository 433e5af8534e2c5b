/*
 * Abstract base for one loaded dataset that keeps per-product metadata (names, minima, maxima,
 * units, palette mappings) and draws the overlay shared by every dataset type: a colour palette
 * legend, a title label and a product label. Subclasses supply the products, description, time
 * range, extrema, main rendering and disposal. GenerateDescriptionLabel must run before
 * RenderOverlay, because the overlay draws the title geometry it creates without a null check.
 * UpdateProductLabels fills ProductLabels and ProductLabelBGs under the same keys, and
 * RenderOverlay reads both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SlimDX.Direct3D11;
using GURU2.Data.DataSources;
using GURU2.Rendering;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
            
///// GEOREFERENCING
using Gavaghan.Geodesy;
///// GEOREFERENCING

namespace GURU2.Data
{
    public abstract class DatasetLayer : IDisposable
    {
        public bool disposed = false;
        public DatasetLayerType Type;

        public string Name;

        public StaticLabelGeometry DatasetTitleLabel;
        public OverlayPrimitiveGeometry DatasetTitleLabelBG;

        public SafeHandle handle = new Microsoft.Win32.SafeHandles.SafeFileHandle(IntPtr.Zero, false);

        public DataFile FileInfo;

        public string SensorName = "(unset)";
        public int Index = -1;

        public string ReflectivityProduct; // used for identifying storm cells

        public List<string> Products = new List<string>();
        public Dictionary<string, StaticLabelGeometry> ProductLabels = new Dictionary<string, StaticLabelGeometry>();
        public Dictionary<string, OverlayPrimitiveGeometry> ProductLabelBGs = new Dictionary<string, OverlayPrimitiveGeometry>();
        public List<string> MultiChannelProducts = new List<string>();
        /// <summary>
        /// Maps a product name to the name passed to ColorPaletteManager.Get instead of the product
        /// itself; RenderOverlay checks it after Products, so an entry here replaces the palette
        /// chosen by the product name.
        /// </summary>
        public Dictionary<string, string> MCPMap = new Dictionary<string, string>();

        /// <summary>
        /// Minima, Maxima and Units are keyed by product name and are kept in step by
        /// RenameProduct.
        /// </summary>
        public Dictionary<string, float> Minima = new Dictionary<string, float>();
        public Dictionary<string, float> Maxima = new Dictionary<string, float>();
        public Dictionary<string, string> Units = new Dictionary<string, string>();

        public abstract int GetProductCode(string Product);

        public abstract string GetDescription();

        public abstract List<string> GetProducts();
        /// <summary>
        /// Returns the field itself, not a copy, so a caller that changes the list changes this
        /// layer.
        /// </summary>
        public List<string> GetRGBProducts() { return MultiChannelProducts; }

        ///// GEOREFERENCING
        public GURU2.Rendering.GISGeometry SyncOverlay;
        ///// GEOREFERENCING

        public abstract DateTime GetStartTime();
        public abstract DateTime GetEndTime();

        public abstract void UpdateExtrema();

        /// <summary>
        /// Draws Vertices vertices from offset 0 once per pass, using whatever topology, input
        /// layout and vertex buffer the caller bound beforehand.
        /// </summary>
        protected void ExecuteTechnique(EffectTechnique T, int Vertices)
        {
            for (int Pass = 0; Pass < T.Description.PassCount; Pass++)
            {
                T.GetPassByIndex(Pass).Apply(Renderer.device.ImmediateContext);
                Renderer.device.ImmediateContext.Draw(Vertices, 0);
            }
        }

        public abstract void Render(string prod, string filter);

        /// <summary>
        /// Moves the metadata for Product to NewName. Product must already be in Minima, Maxima,
        /// Units and Products, and NewName must be absent from all three dictionaries. Renaming a
        /// product to its own name throws at the first Add, because the key still exists. A missing
        /// key throws from an indexer, and a product missing from Products makes IndexOf return -1
        /// and the assignment throw. ProductLabels and MCPMap still use the old name until they are
        /// rebuilt.
        /// </summary>
        public void RenameProduct(string Product, string NewName)
        {
            // Add a dictionary entry in Minima, Maxima, Units dictionaries for NewName
            float prodMin = Minima[Product];
            Minima.Add(NewName, prodMin);
            Minima.Remove(Product);

            float prodMax = Maxima[Product];
            Maxima.Add(NewName, prodMax);
            Maxima.Remove(Product);

            string prodUnit = Units[Product];
            Units.Add(NewName, prodUnit);
            Units.Remove(Product);

            // Update the Products list
            int index = Products.IndexOf(Product);
            Products[index] = NewName;
        }

        public void GenerateDescriptionLabel()
        {
            float fontSize = Renderer.BaseDatasetLabelFontSize;
            DatasetTitleLabel = Renderer.OpenSans.labelFactory.GenerateStaticLabelVBO(
                new float[2] { 0, 1 }, new float[2] { 0, -2f }, GetDescription(),
                    fontSize, LabelAnchorPoint.TopCenter
                );

            // Generate a background box for the Dataset Title Label
            float Width = (Renderer.OpenSans.labelFactory.GetStringWidth(GetDescription()) + 7) * (fontSize / 12f);

            // The box uses the same anchor {0,1} as the title. An x offset of -Width/2 centres it
            // under the TopCenter label, and a y offset of -fontSize-4 with height fontSize+4
            // places it below the anchor.
            DatasetTitleLabelBG = new OverlayPrimitiveGeometry(
                new float[] { 0, 1 },
                new float[] { Width * -0.5f, (-1f * fontSize) - 4 },
                new float[] { Width + 4, fontSize + 4 },
                new float[2] { 0, 0 },
                new float[4] { 0, 0, 0, (float)0.5 }
                );
        }

        /// <summary>
        /// Builds new label and background dictionaries for the data and RGB products together,
        /// swaps them into the fields, and only then disposes the old geometry, so the fields never
        /// hold disposed buffers. If a name appears in both lists, Add throws before the swap and
        /// the old labels stay in place.
        /// </summary>
        public void UpdateProductLabels()
        {
            Dictionary<string, StaticLabelGeometry> tempLabels = ProductLabels;
            Dictionary<string, OverlayPrimitiveGeometry> tempLabelBGs = ProductLabelBGs;

            Dictionary<string, StaticLabelGeometry> newLabels = new Dictionary<string, StaticLabelGeometry>();
            Dictionary<string, OverlayPrimitiveGeometry> newLabelBGs = new Dictionary<string, OverlayPrimitiveGeometry>();

            List<string> prodList = GetProducts().Concat(GetRGBProducts()).ToList();
            float fontSize = Renderer.BaseProductLabelFontSize;
            float multiplier = fontSize / 12;
            foreach (string s in prodList)
            {
                StaticLabelGeometry LabelGeometry = Renderer.OpenSans.labelFactory.GenerateStaticLabelVBO(new float[2] { 1, 1 }, new float[2] { -3, -2f }, s, fontSize, LabelAnchorPoint.TopRight);
                // The box extends left from the right-hand anchor {1,1}. For example, a PointWidth
                // of 40 at font size 12 gives width and negative x offset 48, and at size 18
                // (multiplier 1.5) both become 72.
                OverlayPrimitiveGeometry OverlayGeometry = new OverlayPrimitiveGeometry(
                    new float[] { 1, 1 },
                    new float[] { -1 * (LabelGeometry.PointWidth + 8) * multiplier, -1 * fontSize - 7 },
                    new float[] { (LabelGeometry.PointWidth + 8) * multiplier, fontSize + 7 },
                    new float[2] { 0, 0 },
                    new float[4] { 0, 0, 0, (float)0.5 }
                    );

                newLabels.Add(s, LabelGeometry);
                newLabelBGs.Add(s, OverlayGeometry);
            }

            ProductLabels = newLabels;
            ProductLabelBGs = newLabelBGs;

            // DISPOSE OF TEMPORARY BUFFERS
            if (tempLabels != null)
            {
                foreach (StaticLabelGeometry geo in tempLabels.Values)
                {
                    geo.Dispose();
                }
            }
            if (tempLabelBGs != null)
            {
                foreach (OverlayPrimitiveGeometry geo in tempLabelBGs.Values)
                {
                    geo.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Picks a palette by product name when prod is in Products, and MCPMap then replaces that
        /// choice if it has an entry. With neither, cpi stays null, and the palette background, bar
        /// and legend are skipped while the title is still drawn.
        /// </summary>
        public virtual void RenderOverlay(string prod)
        {
            Device d = Renderer.device;

            ColorPaletteInstance cpi = null;
            if (Products.Contains(prod)) cpi = ColorPaletteManager.Get(prod);
            string cp;
            if (MCPMap.TryGetValue(prod, out cp))
                cpi = ColorPaletteManager.Get(cp);


            if (cpi != null)
            {
                d.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
                d.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_StaticRectInputLayout;

                // Every draw below binds its own layout and vertex buffer first, because
                // ExecuteTechnique draws whatever is currently bound.
                d.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(cpi.Background.VertexBuffer, cpi.Background.VertexSize, 0));

                ExecuteTechnique(Renderer.TXT_RenderStaticRect, cpi.Background.VertexCount);

                // Render palette background box
                d.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
                d.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_StaticRectInputLayout;

                foreach (OverlayPrimitiveGeometry g in Renderer.ColorBarBG)
                {
                    d.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(g.VertexBuffer, g.VertexSize, 0));
                    ExecuteTechnique(Renderer.TXT_RenderStaticRect, g.VertexCount);
                }

                // Render palette legend
                Renderer.DAT_nSteps.Set(cpi.ColorPalette.Values.Count);

                Renderer.DAT_ColorSteps.SetResource(cpi.ColorPalette.PaletteTexture.TextureSRV);
                Renderer.DAT_FilterActive.Set(0);
                Renderer.DAT_UserOffset.Set(0f);
                Renderer.DAT_UserScaler.Set(1f);
                Renderer.DAT_Offset.Set(0f);
                Renderer.DAT_Scaler.Set(1f);

                d.ImmediateContext.InputAssembler.InputLayout = Renderer.DAT_RectInputLayout;
                d.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(Renderer.ColorBarGeometry.VertexBuffer, Renderer.ColorBarGeometry.VertexSize, 0));

                ExecuteTechnique(Renderer.DAT_RenderPaletteLegendBackground, Renderer.ColorBarGeometry.VertexCount);
                ExecuteTechnique(Renderer.DAT_RenderPaletteLegend, Renderer.ColorBarGeometry.VertexCount);

                if (cpi.Labels != null)
                {
                    // These text restriction settings apply only to the palette labels and are set
                    // back to 0 after the loop, so the title and product labels drawn later are
                    // not affected.
                    Renderer.TXT_RestrictOriginY.Set(1);
                    Renderer.TXT_MinY.Set(10f);
                    Renderer.TXT_MaxY.Set(-10f);

                    for (int i = 0; i < cpi.Labels.Count; i++)
                    {
                        StaticLabelGeometry lg = cpi.Labels[i];

                        d.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;

                        d.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_StaticInputLayout;
                        d.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(lg.VertexBuffer, lg.VertexSize, 0));

                        ExecuteTechnique(Renderer.TXT_RenderStaticText, lg.VertexCount);
                    }

                    Renderer.TXT_RestrictOriginY.Set(0);
                    Renderer.TXT_MinY.Set(0f);
                    Renderer.TXT_MaxY.Set(0f);
                }
            }

            // Render dataset title label
            d.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            d.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_StaticRectInputLayout;

            // Dereferenced without a check, so GenerateDescriptionLabel must already have run for
            // this layer.
            d.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(DatasetTitleLabelBG.VertexBuffer, DatasetTitleLabelBG.VertexSize, 0));

            ExecuteTechnique(Renderer.TXT_RenderStaticRect, DatasetTitleLabelBG.VertexCount);

            d.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;

            d.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_StaticInputLayout;
            d.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(DatasetTitleLabel.VertexBuffer, DatasetTitleLabel.VertexSize, 0));

            ExecuteTechnique(Renderer.TXT_RenderStaticText, DatasetTitleLabel.VertexCount);

            // Render product label
            if (ProductLabels.ContainsKey(prod))
            {
                d.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;

                d.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_StaticRectInputLayout;
                d.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(ProductLabelBGs[prod].VertexBuffer, ProductLabelBGs[prod].VertexSize, 0));

                ExecuteTechnique(Renderer.TXT_RenderStaticRect, ProductLabelBGs[prod].VertexCount);

                d.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;

                d.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_StaticInputLayout;
                d.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(ProductLabels[prod].VertexBuffer, ProductLabels[prod].VertexSize, 0));

                ExecuteTechnique(Renderer.TXT_RenderStaticText, ProductLabels[prod].VertexCount);
            }
        }

        public abstract void Dispose();
    }
}
