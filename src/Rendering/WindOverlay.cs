/*
 * Draws dual-Doppler wind vectors as GPU arrows or barbs over the map and a reference legend in
 * the palette strip. WindPointGeometry builds one point per grid cell, holding that cell's
 * geographic position and indices, and shares it by reference count between layers with the same
 * projection and grid. The layer's U and V textures are bound beside those points. Initialize must
 * set Available before anything draws. A caller sets the layer's projection uniforms with
 * SetProjection, then DrawWinds draws and returns a WindLegendInfo that DrawLegend later uses.
 * Automatic reference speeds are computed once per motion mode and stored on the layers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using SlimDX;
using SlimDX.D3DCompiler;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using GURU2.Data;
using GURU2.GIS.Projections;
using Buffer = SlimDX.Direct3D11.Buffer;
using Device = SlimDX.Direct3D11.Device;

namespace GURU2.Rendering
{
    /// <summary>Information about the drawn wind glyphs, used for the palette-side legend.</summary>
    public sealed class WindLegendInfo
    {
        internal WindGlyph Glyph;
        internal bool StormRelative;
        internal bool Outline;
        internal bool MapLength;
        /// <summary>
        /// Kilometres on the map that one reference speed spans; it affects lengths only when
        /// MapLength is set.
        /// </summary>
        internal double MapKmPerReference;
        internal double RefSpeed;       // m/s
        internal double RefLengthPt;
        internal double MaxLengthPt;
        /// <summary>
        /// Motion subtracted from each wind vector: the storm motion when StormRelative is set,
        /// otherwise zero.
        /// </summary>
        internal double MotionU, MotionV;
        internal Color4 Fill, Halo;
    }

    /// <summary>
    /// Per-cell geographic positions (longitude, latitude and cell indices) at full grid resolution,
    /// shared between layers with the same projection and grid.
    /// </summary>
    public sealed class WindPointGeometry : IDisposable
    {
        public const int VertexSize = 16;   // int longitude + int latitude + int cellX + int cellY
        public readonly Buffer VertexBuffer;
        public readonly int VertexCount;

        private WindPointGeometry(Buffer vb, int count)
        {
            VertexBuffer = vb;
            VertexCount = count;
        }

        public void Dispose()
        {
            if (VertexBuffer != null) VertexBuffer.Dispose();
        }

        /// <summary>
        /// Entries may hold meshes already released by every user; Acquire detects that through
        /// AddRef and rebuilds them.
        /// </summary>
        static readonly Dictionary<string, SharedMesh<WindPointGeometry>> Cache =
            new Dictionary<string, SharedMesh<WindPointGeometry>>();

        /// <summary>
        /// Shared-mesh acquire, keyed by projection, origin, grid shape and cell size. The mesh holds
        /// the centre of every cell of the full grid and is reference-counted.
        /// </summary>
        public static SharedMesh<WindPointGeometry> Acquire(ProjectedSquareGrid g)
        {
            // The "R" format round-trips doubles, so grids share a key only when origin and cell
            // sizes match exactly.
            string Key = g.GeographicProjection.GetPRJ() + "|" +
                         g.OriginCoordinates[0].ToString("R") + "|" +
                         g.OriginCoordinates[1].ToString("R") + "|" +
                         g.X_Dimension.ToString() + "|" + g.Y_Dimension.ToString() + "|" +
                         g.X_CellSize.ToString("R") + "|" + g.Y_CellSize.ToString("R");

            // The lock covers building too, so two callers with the same key cannot build two
            // meshes.
            lock (Cache)
            {
                SharedMesh<WindPointGeometry> m;
                if (Cache.TryGetValue(Key, out m))
                {
                    // AddRef throws ObjectDisposedException once the mesh has been fully released;
                    // the stale entry is removed and the mesh is rebuilt below.
                    try { return m.AddRef(); }
                    catch (ObjectDisposedException) { Cache.Remove(Key); }
                }

                m = new SharedMesh<WindPointGeometry>(Build(g));
                Cache[Key] = m;
                return m;
            }
        }

        private static WindPointGeometry Build(ProjectedSquareGrid g)
        {
            // The stream is sized for every cell, but only cells whose inverse projection succeeds
            // are written, so Count can be less than X_Dimension * Y_Dimension.
            using (DataStream DS = new DataStream(g.X_Dimension * g.Y_Dimension * VertexSize, true, true))
            {
                int Count = 0;
                // Points are ordered with i outer and j inner; each carries its own (i, j), so the
                // shader does not rely on this order.
                for (int i = 0; i < g.X_Dimension; i++)
                {
                    for (int j = 0; j < g.Y_Dimension; j++)
                    {
                        // Cell centre in projected coordinates: origin plus (index + 0.5) cell
                        // sizes, e.g. origin 0, size 500 and i = 2 give 1250.
                        double xx = g.OriginCoordinates[0] + (i + 0.5) * g.X_CellSize;
                        double yy = g.OriginCoordinates[1] + (j + 0.5) * g.Y_CellSize;

                        double Lat, Lon;
                        g.GeographicProjection.Inverse(xx, yy, out Lon, out Lat);

                        // Cells outside the projection's domain are left out altogether.
                        if (double.IsNaN(Lat) || double.IsNaN(Lon)) continue;

                        // Latitude and longitude are stored as fixed-point ints to match the
                        // R32G32_SInt LATLON layout element.
                        int LatI = (int)(Lat * 23860929.422222223);
                        int LonI = (int)(Lon * 11930464.711111112);

                        // If the cast result has the opposite sign to Lon, the scaled value left
                        // the int range, so it is pinned to the end of the range that has Lon's
                        // sign.
                        if (LonI < 0 && Lon > 0) LonI = int.MaxValue;   // clamp on overflow
                        if (LonI > 0 && Lon < 0) LonI = int.MinValue;

                        // Write order longitude, latitude, i, j matches the input layout: LATLON
                        // at byte offset 0, CELL at byte offset 8.
                        DS.Write(LonI);
                        DS.Write(LatI);
                        DS.Write(i);
                        DS.Write(j);
                        Count++;
                    }
                }

                // Rewinds so the Buffer constructor reads from the start of the stream.
                DS.Position = 0;

                BufferDescription BD = new BufferDescription
                {
                    BindFlags = BindFlags.VertexBuffer,
                    Usage = ResourceUsage.Default,
                    CpuAccessFlags = CpuAccessFlags.None,
                    OptionFlags = ResourceOptionFlags.None,
                    SizeInBytes = Math.Max(1, Count) * VertexSize,
                    StructureByteStride = VertexSize
                };

                return new WindPointGeometry(new Buffer(Renderer.device, DS, BD), Count);
            }
        }
    }

    /// <summary>
    /// Effect variables are looked up once in Initialize and stay null if it fails, which is why
    /// each public method checks Available first.
    /// </summary>
    public static class WindOverlay
    {
        /// <summary>
        /// Upper limit on the reference glyph length when lengths follow glyph spacing rather than
        /// map distance.
        /// </summary>
        private const double MaxRefLengthPt = 120.0;
        /// <summary>
        /// Metres per second in one knot; it is set as BarbUnit when barbs count in knots.
        /// </summary>
        private const float KnotToMs = 0.514444f;

        private static Effect Fx;
        private static InputLayout Layout;
        private static EffectTechnique TArrows, TBarbs, TLegend;
        private static EffectScalarVariable vInvHalfW, vInvHalfH, vSP0, vRLon, vp0, vF, vn;
        private static LocalProjectionVars vLocal;
        private static EffectScalarVariable vPtScaleX, vPtScaleY, vStride, vMotionU, vMotionV, vRefSpeed,
            vRefLength, vMaxLength, vLineWidth, vHeadLength, vHeadWidth, vBarbUnit, vStaff, vGrow, vLegendSpeed;
        private static EffectVectorVariable vColor, vLegendCentre;
        private static EffectResourceVariable vU, vV;

        public static bool Available { get; private set; }

        public static void Initialize(Device device)
        {
            Available = false;

            try
            {
                // Compiles from embedded source first and uses the precompiled effect blob only
                // when no source is embedded or compiling fails.
                ShaderBytecode Compiled = null;

                string Src = Program.GetResourceFileText("GURU2.Rendering.Shaders.WindShader.fx");
                if (Src != null)
                {
                    try
                    {
                        // ShaderIncludes.Resolve expands includes before compiling, since the
                        // compiler is given no include handler.
                        Compiled = ShaderBytecode.Compile(
                            ShaderIncludes.Resolve(Src),
                            null, "fx_5_0", ShaderFlags.None, EffectFlags.None);
                    }
                    catch (Exception CompileEx)
                    {
                        Program.Print(Color.Orange, "D3D", "Wind shader did not compile at runtime; trying the precompiled Wind.fxo." +
                            "\n" + CompileEx.Message);
                    }
                }

                if (Compiled == null)
                {
                    byte[] Blob = null;
                    try { Blob = Program.GetResourceFileBytes("GURU2.Rendering.Shaders.Wind.fxo"); } catch { }

                    if (Blob == null)
                    {
                        Program.Print(Color.Orange, "D3D", "Wind overlay is off: no WindShader.fx source or Wind.fxo blob is embedded.");
                        // Neither form is embedded, so Available stays false and every drawing
                        // method does nothing.
                        return;
                    }

                    Compiled = new ShaderBytecode(new DataStream(Blob, true, false));
                }

                Fx = new Effect(device, Compiled);

                TArrows = Fx.GetTechniqueByName("RenderArrows");
                TBarbs = Fx.GetTechniqueByName("RenderBarbs");
                TLegend = Fx.GetTechniqueByName("RenderLegendArrow");

                vInvHalfW = Fx.GetVariableByName("InverseCanvasHalfWidth").AsScalar();
                vInvHalfH = Fx.GetVariableByName("InverseCanvasHalfHeight").AsScalar();
                vSP0 = Fx.GetVariableByName("SP0").AsScalar();
                vRLon = Fx.GetVariableByName("RLon").AsScalar();
                vp0 = Fx.GetVariableByName("p0").AsScalar();
                vF = Fx.GetVariableByName("F").AsScalar();
                vn = Fx.GetVariableByName("n").AsScalar();
                // Adds the extra projection variables that SetProjection fills through
                // LocalProjectionUniforms.
                vLocal = new LocalProjectionVars(Fx, "Wind");

                vPtScaleX = Fx.GetVariableByName("PtScaleX").AsScalar();
                vPtScaleY = Fx.GetVariableByName("PtScaleY").AsScalar();
                vStride = Fx.GetVariableByName("Stride").AsScalar();
                vMotionU = Fx.GetVariableByName("MotionU").AsScalar();
                vMotionV = Fx.GetVariableByName("MotionV").AsScalar();
                vRefSpeed = Fx.GetVariableByName("RefSpeed").AsScalar();
                vRefLength = Fx.GetVariableByName("RefLengthPt").AsScalar();
                vMaxLength = Fx.GetVariableByName("MaxLengthPt").AsScalar();
                vLineWidth = Fx.GetVariableByName("LineWidthPt").AsScalar();
                vHeadLength = Fx.GetVariableByName("HeadLengthPt").AsScalar();
                vHeadWidth = Fx.GetVariableByName("HeadWidthPt").AsScalar();
                vBarbUnit = Fx.GetVariableByName("BarbUnit").AsScalar();
                vStaff = Fx.GetVariableByName("StaffPt").AsScalar();
                vGrow = Fx.GetVariableByName("Grow").AsScalar();
                vLegendSpeed = Fx.GetVariableByName("LegendSpeed").AsScalar();
                vColor = Fx.GetVariableByName("GlyphColor").AsVector();
                vLegendCentre = Fx.GetVariableByName("LegendCentreNDC").AsVector();

                vU = Fx.GetVariableByName("UData").AsResource();
                vV = Fx.GetVariableByName("VData").AsResource();

                InputElement[] LayoutElements =
                {
                    new InputElement("LATLON", 0, Format.R32G32_SInt, 0, 0),
                    new InputElement("CELL", 0, Format.R32G32_SInt, 8, 0)
                };

                // The layout is validated against the arrow technique's first pass; barbs use the
                // same layout, so that pass must declare the same inputs.
                Layout = new InputLayout(device, TArrows.GetPassByIndex(0).Description.Signature, LayoutElements);

                // All three techniques have to be valid, because DrawWinds picks arrows or barbs
                // and DrawLegend uses the legend technique.
                Available = TArrows.IsValid && TBarbs.IsValid && TLegend.IsValid;
                Program.Print(Color.LawnGreen, "D3D",
                    Available ? "Wind overlay ready." : "Wind overlay is off: WindShader techniques missing.");
            }
            catch (Exception ex)
            {
                Available = false;
                Program.Print(Color.Orange, "D3D", "Wind overlay is off: " + ex.Message);
            }
        }

        /// <summary>Projection uniforms must match the handling of the layer being drawn.</summary>
        public static void SetProjection(Lambert lp, int rlon, LocalProjectionUniforms local)
        {
            // Must be called before DrawWinds for the layer being drawn; the uniforms stay set
            // until the next call.
            if (!Available) return;

            vSP0.Set((float)lp.SP0);
            vRLon.Set(rlon);
            vp0.Set((float)lp.p0);
            vn.Set((float)lp.n);
            vF.Set((float)lp.F);
            vLocal.Set(local);
        }

        /// <summary>
        /// Draws wind glyphs over a Dual-Doppler solution. Returns legend info (null when nothing
        /// was drawn).
        /// </summary>
        public static WindLegendInfo DrawWinds(RenderSurface rs, DualDopplerGridLayer Layer,
            int TextureWidth, int TextureHeight,
            double InvCanvasHalfWidth, double InvCanvasHalfHeight, double MetresPerPt)
        {
            WindOverlaySettings W = rs.Wind;

            // Returns null, and so gives DrawLegend nothing, when there is no glyph, no layer, a
            // missing U or V product, or no texture for either product.
            if (!Available || W.Glyph == WindGlyph.None || Layer == null) return null;
            if (Layer.UProd < 0 || Layer.VProd < 0) return null;
            if (Layer.TextureData.Count <= Math.Max(Layer.UProd, Layer.VProd)) return null;

            // Acquired once and kept on the layer, so later frames reuse the shared mesh.
            if (Layer.WindPoints == null) Layer.WindPoints = WindPointGeometry.Acquire(Layer);
            WindPointGeometry Pts = Layer.WindPoints.Mesh;
            if (Pts.VertexCount == 0) return null;

            double MotionU = W.StormRelative ? Layer.SynthesisParameters.StormU : 0;
            double MotionV = W.StormRelative ? Layer.SynthesisParameters.StormV : 0;

            // NativePt is the on-screen size in points of one grid cell along its shorter side.
            // The 1e-9 floor prevents division by zero.
            double NativePt = Math.Min(Layer.X_CellSize, Layer.Y_CellSize) / Math.Max(MetresPerPt, 1e-9);

            // Double the stride until the glyph spacing reaches the requested spacing.
            int Stride = 1;
            while (Stride * NativePt < W.EffectiveSpacingPt && Stride < 1 << 20) Stride <<= 1;

            double SpacingPt = Stride * NativePt;

            // A positive configured speed wins; otherwise the speed comes from the data and is
            // stored on the layers.
            double RefSpeed = W.ReferenceSpeed > 0 ? W.ReferenceSpeed : AutomaticReference(rs, Layer, MotionU, MotionV);

            // In map mode the reference length is a real distance, e.g. 10 km at 100 m/pt gives
            // 100 pt. Otherwise it is 0.9 of the spacing capped at 120 pt, e.g. a 40 pt spacing
            // gives 36 pt. The longest glyph is 4 or 2 reference lengths respectively.
            double RefLengthPt = W.MapLength
                ? W.MapKmPerReference * 1000.0 / Math.Max(MetresPerPt, 1e-9)
                : Math.Min(0.9 * SpacingPt, MaxRefLengthPt);
            double MaxLengthPt = W.MapLength ? 4.0 * RefLengthPt : 2.0 * RefLengthPt;

            DeviceContext DC = Renderer.device.ImmediateContext;
            // Saved here and restored after drawing, because technique passes may change the
            // rasterizer state.
            RasterizerState OriginalState = DC.Rasterizer.State;

            vInvHalfW.Set((float)InvCanvasHalfWidth);
            vInvHalfH.Set((float)InvCanvasHalfHeight);
            vStride.Set(Stride);
            // BarbUnit is the size in m/s of one barb unit: a knot for knot barbs, otherwise 1.
            vBarbUnit.Set(W.Glyph == WindGlyph.BarbsKnots ? KnotToMs : 1.0f);
            // Staff length is 0.6 of the spacing but at most 30 pt.
            vStaff.Set((float)Math.Min(0.6 * SpacingPt, 30.0));

            // U/V products of the solution.
            vU.SetResource(Layer.TextureData[Layer.UProd].TextureSRV);
            vV.SetResource(Layer.TextureData[Layer.VProd].TextureSRV);

            Color4 Fill = W.Color;
            // A light fill (RGB sum above 1.5) gets a black halo and a darker fill gets a white
            // one, so the outline contrasts with the glyph.
            Color4 Halo = (Fill.Red + Fill.Green + Fill.Blue) > 1.5f ? new Color4(1f, 0f, 0f, 0f) : new Color4(1f, 1f, 1f, 1f);

            // The same values drive the glyphs and, through the returned info, the legend, so both
            // use one scale.
            WindLegendInfo Info = new WindLegendInfo
            {
                Glyph = W.Glyph,
                StormRelative = W.StormRelative,
                Outline = W.Outline,
                MapLength = W.MapLength,
                MapKmPerReference = W.MapKmPerReference,
                RefSpeed = RefSpeed,
                RefLengthPt = RefLengthPt,
                MaxLengthPt = MaxLengthPt,
                MotionU = MotionU,
                MotionV = MotionV,
                Fill = Fill,
                Halo = Halo
            };

            SetGlyphVariables(Info, TextureWidth, TextureHeight);

            EffectTechnique T = (W.Glyph == WindGlyph.Arrows) ? TArrows : TBarbs;

            DC.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
            DC.InputAssembler.InputLayout = Layout;
            DC.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(Pts.VertexBuffer, WindPointGeometry.VertexSize, 0));

            // The halo pass goes first with Grow 1 so the fill pass drawn on top, with Grow 0,
            // leaves only an outline showing.
            if (W.Outline)
            {
                vGrow.Set(1f);
                vColor.Set(new Vector4(Halo.Red, Halo.Green, Halo.Blue, Halo.Alpha));
                Renderer.ExecuteTechnique(T, Pts.VertexCount);
            }

            vGrow.Set(0f);
            vColor.Set(new Vector4(Fill.Red, Fill.Green, Fill.Blue, Fill.Alpha));
            Renderer.ExecuteTechnique(T, Pts.VertexCount);

            DC.Rasterizer.State = OriginalState;

            return Info;
        }

        /// <summary>
        /// Size and position of the cached legend background; LegendBG is rebuilt only when one of
        /// them changes.
        /// </summary>
        private static float LegendBGLeft = -1, LegendBGWidth = -1, LegendBGHeight = -1;

        private static void DrawLegendBackground(float Left, float Width, float Height)
        {
            // Round the panel size up to the next half unit.
            Width  = (float)Math.Ceiling(Width  * 2.0f) / 2.0f;
            // Rounding up to half units (e.g. 37.3 becomes 37.5) lets slightly different text
            // widths reuse the same background geometry.
            Height = (float)Math.Ceiling(Height * 2.0f) / 2.0f;

            if (LegendBG == null || Left != LegendBGLeft || Width != LegendBGWidth || Height != LegendBGHeight)
            {
                // The previous geometry is disposed before it is replaced, so it does not leak on
                // each rebuild.
                if (LegendBG != null) LegendBG.Dispose();

                LegendBG = new OverlayPrimitiveGeometry(
                    new float[] { -1f, -1f },
                    new float[] { Left, 0f },
                    new float[] { Width, Height },
                    new float[] { 0f, 0f },
                    new float[] { 0f, 0f, 0f, 0.5f });

                LegendBGLeft = Left;
                LegendBGWidth = Width;
                LegendBGHeight = Height;
            }

            DeviceContext DC = Renderer.device.ImmediateContext;
            DC.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
            DC.InputAssembler.InputLayout = Renderer.TXT_StaticRectInputLayout;
            DC.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(LegendBG.VertexBuffer, LegendBG.VertexSize, 0));
            Renderer.ExecuteTechnique(Renderer.TXT_RenderStaticRect, LegendBG.VertexCount);
        }

        /// <summary>
        /// Draws the reference legend in the palette strip beside the colour bar.
        /// </summary>
        public static void DrawLegend(WindLegendInfo L, int TextureWidth, int TextureHeight, float PaletteWidth)
        {
            // L is the value DrawWinds returned, so nothing is drawn when no winds were.
            if (!Available || L == null) return;

            DeviceContext DC = Renderer.device.ImmediateContext;
            RasterizerState OriginalState = DC.Rasterizer.State;

            // Legend layout scales with the place-label font size, relative to a base of 12.
            float FontScale = App.BasePlaceLabelFontSize / 12f;

            if (L.Glyph == WindGlyph.Arrows)
            {
                SetGlyphVariables(L, TextureWidth, TextureHeight);

                // Converts points to NDC, where two NDC units span the texture; DPIScale gives
                // points per pixel scaling.
                float RenderScale = (float)(Renderer.DPIScale * 2.0) / TextureWidth;
                float QuarterNDCYScale = (float)(Renderer.DPIScale * 2.0) / TextureHeight;

                // The legend arrow is drawn at reference length, but never longer than the longest
                // glyph.
                double ArrowLength = Math.Min(L.RefLengthPt, L.MaxLengthPt);
                float BgCentrePx = 18f * FontScale + 8f;
                // The arrow centre sits 12 pt plus half its length to the right of the palette
                // strip and is placed from the bottom-left corner of NDC.
                float CentreX = -1f + (float)(12 + 0.5 * ArrowLength + PaletteWidth) * RenderScale;
                float CentreY = -1f + BgCentrePx * QuarterNDCYScale;

                string Text = L.RefSpeed.ToString("0.#") + " m/s" +
                    (L.StormRelative ? " (storm-relative)" : "") +
                    (L.MapLength ? " = " + L.MapKmPerReference.ToString("0.#") + " km" : "");

                // The background is wide enough for the text or the arrow, whichever is wider,
                // plus 4 pt padding.
                float BGWidth  = 5.0f + (2 + Renderer.OpenSans.labelFactory.GetStringWidth(Text)) * FontScale;
                float ArrowWidth = (float)(12 + ArrowLength) + 2f;
                float BGHeight = BgCentrePx + (float)Math.Min(5.5, 0.2 * L.RefLengthPt) + 2f;

                DrawLegendBackground(PaletteWidth, Math.Max(BGWidth, ArrowWidth) + 4.0f, BGHeight + 4.0f);

                DC.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                // The legend technique draws one point with no vertex buffer, so its position
                // comes from LegendCentre rather than vertex input.
                DC.InputAssembler.InputLayout = null;

                vLegendSpeed.Set((float)L.RefSpeed);
                vLegendCentre.Set(new Vector2(CentreX, CentreY));

                // Halo-then-fill order matches the order DrawWinds uses for the map glyphs.
                if (L.Outline)
                {
                    vGrow.Set(1f);
                    vColor.Set(new Vector4(L.Halo.Red, L.Halo.Green, L.Halo.Blue, L.Halo.Alpha));
                    Renderer.ExecuteTechnique(TLegend, 1);
                }

                vGrow.Set(0f);
                vColor.Set(new Vector4(L.Fill.Red, L.Fill.Green, L.Fill.Blue, L.Fill.Alpha));
                Renderer.ExecuteTechnique(TLegend, 1);

                DrawLegendText(Text, PaletteWidth, 5, 5);
            }
            else
            {
                // Barbs have no reference length, so the legend shows only units and mode as text.
                string Text = "Barbs: " + (L.Glyph == WindGlyph.BarbsKnots ? "kt" : "m/s") +
                    (L.StormRelative ? ", storm-relative" : "");

                float BGLeft = 2;
                float BGWidth = BGLeft + (2 + Renderer.OpenSans.labelFactory.GetStringWidth(Text)) * FontScale;

                DrawLegendBackground(PaletteWidth, BGWidth + 4.0f, 18f * FontScale + 3);
                DrawLegendText(Text, PaletteWidth, 2, 5);
            }

            DC.Rasterizer.State = OriginalState;
        }

        private static StaticLabelGeometry LegendLabel = null;
        private static string LegendText;
        private static float PaletteWidth;
        static OverlayPrimitiveGeometry LegendBG;

        /// <summary>
        /// Sets uniforms shared by map glyphs and the legend arrow. Head length and width are 0.30
        /// and 0.20 of the reference length, capped at 8 and 5.5 pt.
        /// </summary>
        private static void SetGlyphVariables(WindLegendInfo L, int TextureWidth, int TextureHeight)
        {
            vPtScaleX.Set((float)(Renderer.DPIScale * 2.0) / TextureWidth);
            vPtScaleY.Set((float)(Renderer.DPIScale * 2.0) / TextureHeight);
            vMotionU.Set((float)L.MotionU);
            vMotionV.Set((float)L.MotionV);
            vRefSpeed.Set((float)L.RefSpeed);
            vRefLength.Set((float)L.RefLengthPt);
            vMaxLength.Set((float)L.MaxLengthPt);
            vLineWidth.Set(1.2f);
            vHeadLength.Set((float)Math.Min(8.0, 0.30 * L.RefLengthPt));
            vHeadWidth.Set((float)Math.Min(5.5, 0.20 * L.RefLengthPt));
        }

        private static void DrawLegendText(string Text, float PaletteWidth, float XOff = 0, float YOff = 0)
        {
            // The label is rebuilt on every call, and the previous one is disposed first.
            if (LegendLabel != null) LegendLabel.Dispose();

            float FontScale = App.BasePlaceLabelFontSize / 12f;

            LegendLabel = Renderer.OpenSans.labelFactory.GenerateStaticLabelVBO(
                new float[] { -1.0f, -1.0f },
                new float[] { (PaletteWidth + XOff) / FontScale + 2, YOff },
                Text, App.BasePlaceLabelFontSize, LabelAnchorPoint.BottomLeft);

            LegendText = Text;

            DeviceContext DC = Renderer.device.ImmediateContext;
            DC.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
            DC.InputAssembler.InputLayout = Renderer.TXT_StaticInputLayout;
            DC.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(LegendLabel.VertexBuffer, LegendLabel.VertexSize, 0));
            Renderer.ExecuteTechnique(Renderer.TXT_RenderStaticText, LegendLabel.VertexCount);
        }

        private static double AutomaticReference(RenderSurface rs, DualDopplerGridLayer Layer, double MotionU, double MotionV)
        {
            // Index 0 stores the reference for ground-relative winds, index 1 for storm-relative;
            // NaN means not yet computed.
            int MotionIndex = (MotionU == 0 && MotionV == 0) ? 0 : 1;
            if (!double.IsNaN(Layer.WindReference[MotionIndex])) return Layer.WindReference[MotionIndex];

            List<DualDopplerGridLayer> Scope = new List<DualDopplerGridLayer> { Layer };
            // When the layer belongs to the selected dataset, every dual-Doppler layer in it is
            // sampled, so all of them share one reference speed.
            if ((rs.GetSelectedDataset() as GriddedDataset) is GriddedDataset GD && GD.Layers.Contains(Layer))
                Scope = GD.Layers.OfType<DualDopplerGridLayer>().ToList();

            List<float> Magnitudes = new List<float>();

            foreach (DualDopplerGridLayer L in Scope)
            {
                if (L.UProd < 0 || L.VProd < 0) continue;

                float[,] U = L.Data[L.UProd];
                float[,] V = L.Data[L.VProd];

                for (int i = 0; i < L.X_Dimension; i++)
                {
                    for (int j = 0; j < L.Y_Dimension; j++)
                    {
                        float u = U[i, j];
                        float v = V[i, j];
                        // Skips NaN or infinite components, so empty cells do not affect the
                        // percentile.
                        if (float.IsNaN(u) || float.IsInfinity(u) || float.IsNaN(v) || float.IsInfinity(v)) continue;

                        double du = u - MotionU;
                        double dv = v - MotionV;
                        Magnitudes.Add((float)Math.Sqrt(du * du + dv * dv));
                    }
                }
            }

            double Nice = 20.0;
            if (Magnitudes.Count > 0)
            {
                Magnitudes.Sort();
                // Takes the 95th percentile by index, e.g. 101 magnitudes use sorted index
                // (int)(0.95 * 100) = 95.
                double P95 = (double)Magnitudes[(int)(0.95 * (Magnitudes.Count - 1))];

                double[] NiceValues = { 2, 5, 10, 15, 20, 25, 30, 40, 50, 60, 75, 100 };
                // Rounds up to the first value in the list at or above P95, e.g. 12.3 becomes 15.
                // Above 100, FirstOrDefault returns 0, which becomes 100. With no valid magnitudes
                // the speed stays 20.
                Nice = NiceValues.FirstOrDefault(x => x >= P95);
                if (Nice == 0) Nice = 100;
            }

            // Stored on every layer in scope, so each later draw of these layers skips the scan.
            foreach (DualDopplerGridLayer L in Scope) L.WindReference[MotionIndex] = Nice;
            return Nice;
        }
    }
}
