/*
 * Draws one frame of a map view into a multisampled color target, copies or resolves it into a
 * shared texture, and returns GPU timestamp queries that bracket the frame's work. Render holds a
 * lock on the device, clears the targets and sets screen-scale shader constants. It then draws
 * back to front: GIS layers below, the selected dataset layer or a mosaic of member layers,
 * annotations, GIS layers above, OpenStreetMap, overlays and labels, and finally tool overlays,
 * the distance scale, the dataset title and the wind legend. Shader inputs are global effect
 * variables on Renderer, so each draw uses whatever values the earlier steps left behind, and the
 * order of the steps matters.
 */
using GURU2.Data;
using GURU2.DirectX;
using GURU2.GIS;
using GURU2.Operations;
using GURU2.Rendering.Viewports;
using GURU2.Utilities;
using GURU2.Tools;
using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Collections.Concurrent;
using Viewport = GURU2.Rendering.Viewports.Viewport;

namespace GURU2.Rendering
{
    /// <summary>
    /// Render engine for map views whose frame is built only while CanvasInvalid is set. Every draw
    /// goes through Device.ImmediateContext inside a lock on Renderer.device.
    /// </summary>
    public class GeometricRenderEngine : RenderEngine
    {
        /// <summary>
        /// Hides the base member of the same name. It supplies the control's targets and textures,
        /// the viewport, the data binding, the product and the render mode. Render and GetDPIScale
        /// dereference it without a null check, so it must be assigned before either is called.
        /// </summary>
        public new RenderSurface rs;
        /// <summary>
        /// Alpha blend state built once in the constructor and bound by SetupBlend at the start of
        /// each frame.
        /// </summary>
        BlendState bs_pre;
        /// <summary>
        /// Query set from the most recent frame that was drawn, replaced each time Render does its
        /// work.
        /// </summary>
        FrameQuerySet LastFrameQuery = null;

        /// <summary>
        /// A nonzero App.OverrideDPI wins on both axes. For example, OverrideDPI 2 gives
        /// DpiScale(2, 2) whatever the monitor reports. Otherwise WPF is asked for the DPI of the
        /// surface's control.
        /// </summary>
        public DpiScale GetDPIScale()
        {
            if (App.OverrideDPI != 0)
            {
                return new DpiScale((double)App.OverrideDPI, (double)App.OverrideDPI);
            }
            return VisualTreeHelper.GetDpi(rs.control); 
        }
        /// <summary>
        /// Stores the device and control and builds the blend state. The blend state is created on
        /// Renderer.device, the same object Render locks on, rather than on d.
        /// </summary>
        public GeometricRenderEngine(D3DControl control, Device d)
            : base()
        {
            Device = d;
            Control = control;

            // Standard "over" blending for target 0: the output color is src * srcAlpha + dst * (1
            // - srcAlpha), while alpha is the sum of source and destination alpha. For example, a
            // half-transparent red drawn over opaque blue gives an even mix of red and blue.
            BlendStateDescription bsd = new BlendStateDescription();
            // With independent blending enabled, only RenderTargets[0] takes the settings below.
            // Any other target keeps its default description.
            bsd.IndependentBlendEnable = true;
            bsd.RenderTargets[0].BlendEnable = true;
            bsd.RenderTargets[0].RenderTargetWriteMask = ColorWriteMaskFlags.All;
            bsd.RenderTargets[0].SourceBlend = BlendOption.SourceAlpha;
            bsd.RenderTargets[0].DestinationBlend = BlendOption.InverseSourceAlpha;
            bsd.RenderTargets[0].BlendOperation = BlendOperation.Add;
            bsd.RenderTargets[0].SourceBlendAlpha = BlendOption.One;
            bsd.RenderTargets[0].DestinationBlendAlpha = BlendOption.One;
            bsd.RenderTargets[0].BlendOperationAlpha = BlendOperation.Add;
            bsd.AlphaToCoverageEnable = false;
            bs_pre = BlendState.FromDescription(Renderer.device, bsd);
            
        }

        /// <summary>
        /// Returns null when the canvas is not invalid, so callers must read null as "no new
        /// frame". Otherwise it draws the full frame and returns the timing queries. The lock
        /// serializes this use of the immediate context with other code that locks Renderer.device.
        /// </summary>
        public override FrameQuerySet Render()
        {
            lock (Renderer.device)
            {
                if (!CanvasInvalid)
                {
                    return null;
                }

                // The TimestampDisjoint query must begin before the first timestamp and end after
                // the last one. The frequency it reports then applies to the interval between
                // q_frameAtloadStart and q_frameStop.
                QueryDescription qd_frame = new QueryDescription(QueryType.TimestampDisjoint, QueryFlags.None);
                Query q_frameStart = new Query(Device, qd_frame);

                QueryDescription qd_timestamp = new QueryDescription(QueryType.Timestamp, QueryFlags.None);
                Query q_frameAtloadStart = new Query(Device, qd_timestamp);
                Query q_frameStop = new Query(Device, qd_timestamp);

                Device.ImmediateContext.Begin(q_frameStart);
                // Timestamp queries take only End, which records the GPU time at this point in the
                // command stream.
                Device.ImmediateContext.End(q_frameAtloadStart);

                // Everything draws into the MSAA view. At the end of the frame it is resolved or
                // copied into SharedTexture.
                RenderTargetView colorView = rs.control.MSAAView;
                Device.ImmediateContext.OutputMerger.SetTargets(rs.control.DepthView, colorView);
                // Depth is cleared to 1.0, the far end of the 0..1 range set on the viewport next,
                // and stencil is cleared to 0.
                Device.ImmediateContext.ClearDepthStencilView(
                    rs.control.DepthView, DepthStencilClearFlags.Depth | DepthStencilClearFlags.Stencil, 1.0f, 0);
                // The viewport covers the whole render texture, TextureWidth by TextureHeight
                // pixels.
                Device.ImmediateContext.Rasterizer.SetViewports(new SlimDX.Direct3D11.Viewport(0, 0, TextureWidth, TextureHeight, 0.0f, 1.0f)); 
                
                // SlimDX Color4 takes alpha first, so the background is opaque. The RGB settings
                // are 0..255 bytes scaled to 0..1; for example, 128 becomes about 0.502.
                Device.ImmediateContext.ClearRenderTargetView(colorView, new Color4(1f, App.Renderer_MapBG_R / 255f, App.Renderer_MapBG_G / 255f, App.Renderer_MapBG_B / 255f));

                // Stays GeoPPI when nothing is bound or selected, so the geographic base map and
                // overlays still draw.
                DatasetLayerType dlt = DatasetLayerType.GeoPPI;
                // SetupBlend ignores its argument and always binds bs_pre.
                SetupBlend(false);

                DatasetLayer dl = null;
                if (rs.dataBinding != null)
                {
                    dl = rs.GetSelectedDatasetLayer();
                    if (dl != null)
                    {
                        dlt = dl.Type;
                    }
                }

                Size window = rs.GetClientSize();

                // A zero or infinite width is replaced by 1x1 so the inverse half extents below
                // stay finite. Only the width is tested.
                if (window.Width == 0 || double.IsInfinity(window.Width))
                {
                    window.Width = 1;
                    window.Height = 1;
                }

                // Scale times the window size gives the canvas extent in viewport units. The
                // inverse half extents map an offset from the origin into -1..1. For example,
                // width 800 with scale 100 gives 80000 wide, half 40000 and inverse 2.5e-5, so an
                // offset of 40000 reaches x = 1.
                double scale = rs.viewport.GetScale(dlt);

                double ScaledWidth = (window.Width * scale);
                double ScaledHeight = (window.Height * scale);
                double ScaledWidthHalf = ScaledWidth / 2;
                double ScaledHeightHalf = ScaledHeight / 2;

                double InverseCanvasHalfWidth = 1 / ScaledWidthHalf;
                double InverseCanvasHalfHeight = 1 / ScaledHeightHalf;

                // The shape (SHP) and text (TXT) effect variables get the same factors so their
                // geometry lines up.
                Renderer.SHP_InverseCanvasHalfWidth.Set((float)InverseCanvasHalfWidth);
                Renderer.SHP_InverseCanvasHalfHeight.Set((float)InverseCanvasHalfHeight);
                Renderer.TXT_InverseCanvasHalfWidth.Set((float)InverseCanvasHalfWidth);
                Renderer.TXT_InverseCanvasHalfHeight.Set((float)InverseCanvasHalfHeight);

                // The projection always comes from the GeoPPI viewport, whatever dlt is.
                Renderer.SetProjectionUniforms((rs.viewport.Viewports[DatasetLayerType.GeoPPI] as LambertViewport).projection);

                // This scale denominator drives the min/max scale tests for shapefile feature
                // layers and the label thinning in RenderShapefile.
                double gscale = rs.viewport.GeoVP.GetScaleDenominator();

                // Uses the data loop cursor when a binding exists and its year is 1970 or later;
                // otherwise it uses the current UTC time.
                DateTime Now = DateTime.UtcNow;
                if (rs.dataBinding != null && rs.dataBinding.DataLooper.CursorTime.Year >= 1970)
                {
                    Now = rs.dataBinding.DataLooper.CursorTime;
                }
                // Whole seconds since the Unix epoch, truncated to int. This is the time argument
                // passed to the monitor and overlay draws.
                int TimeArg = (int)(Now - new DateTime(1970, 1, 1)).TotalSeconds;

                // GIS layers below the data are drawn only in the geographic modes.
                if (dlt == DatasetLayerType.GeoPPI || dlt == DatasetLayerType.GeoGrid)
                {
                    // Runs from last to first, so the layer at index 0 is drawn last.
                    for (int k = Geographer.LayersBelow.Count - 1; k >= 0; k--)
                    {
                        GISLayerMetadata h = Geographer.LayersBelow[k];

                        if (h.Render)
                        {
                            RenderGISLayer(h, gscale);
                        }
                    }
                }

                // Background width of the product's palette, passed to DrawLegend. It stays 0 when
                // no layer is selected.
                float edge = 0;
                WindLegendInfo wli = null;

                if (dl != null)
                {
                    edge = ColorPaletteManager.Get(rs.Product).BGWidth;

                    // Data-layer constants: draw depth 0.5, and the centre taken from the viewport
                    // of dl's own type, so non-geographic layers use their own origin.
                    Renderer.DAT_InverseCanvasHalfWidth.Set((float)InverseCanvasHalfWidth);
                    Renderer.DAT_InverseCanvasHalfHeight.Set((float)InverseCanvasHalfHeight);
                    Renderer.DAT_DrawDepth.Set(0.5f);
                    Renderer.DAT_CenterX.Set((float)rs.viewport.Viewports[dl.Type].Origin.X);
                    Renderer.DAT_CenterY.Set((float)rs.viewport.Viewports[dl.Type].Origin.Y);

                    if (rs.dataBinding.FilterProduct != "[none]" && rs.RenderMode == RenderMode.Normal)
                    {
                        Renderer.DAT_FilterActive.Set(1);
                        Renderer.DAT_FilterValue.Set((float)rs.dataBinding.FilterValue);
                        Renderer.DAT_FilterComparison.Set(rs.dataBinding.FilterOperation);
                    }
                    else
                    {
                        Renderer.DAT_FilterActive.Set(0);
                    }

                    // Smoothing is turned on only for grid layer types, even when rs.Smoothe is
                    // set.
                    if (rs.Smoothe && (dl.Type == DatasetLayerType.GeoGrid || dl.Type == DatasetLayerType.Grid))
                    {
                        Renderer.DAT_Smooth.Set(1);
                    }
                    else
                    {
                        Renderer.DAT_Smooth.Set(0);
                    }

                    // Normal mode draws the one selected layer with the binding's filter product.
                    // The else branch draws every mosaic member.
                    if (rs.RenderMode == RenderMode.Normal)
                    {
                        dl.Render(rs.Product, rs.dataBinding.FilterProduct);
                    }
                    else
                    {
                        // Unbinding the depth view means the GPU skips depth tests here, so each
                        // mosaic member blends over the ones drawn before it.
                        Device.ImmediateContext.OutputMerger.SetTargets(colorView);
                        string UseProduct = rs.Product;

                        // A member is skipped when it has no layer for the product. It is also
                        // skipped when its restrictor table has no entry for the layer's start
                        // time, because TryGetValue then leaves tobj null.
                        for (int i = 0; i < rs.Mosaic.Members.Count; i++)
                        {
                            DatasetLayer sdl = rs.Mosaic.GetMemberLayer(i, UseProduct);

                            if (sdl == null)
                            {
                                continue;
                            }

                            DateTime StartTime = sdl.GetStartTime();
                            TextureObject1D tobj;
                            rs.Mosaic.GateRestrictors[rs.Mosaic.MemberNames[i]].TryGetValue(StartTime, out tobj);
                            if (tobj != null)
                            {
                                // The restrictor's max-gates texture limits which gates of this
                                // member are drawn.
                                Renderer.DAT_MosaicRestrict.Set(1);
                                Renderer.DAT_MosaicMaxGates.SetResource(tobj.TextureSRV);
                                sdl.Render(UseProduct, "<none>");
                            }
                        }

                        // Turns restriction off and rebinds depth so later draws are unaffected by
                        // the mosaic pass.
                        Renderer.DAT_MosaicRestrict.Set(0);

                        Device.ImmediateContext.OutputMerger.SetTargets(rs.control.DepthView, colorView);
                    }
                }

                // Defaults for text: white fill, black border, draw depth 0, and an outside border
                // of 2.
                Vector4 fcol = new Vector4(1, 1, 1, 1);
                Vector4 bcol = new Vector4(0, 0, 0, 1);
                Renderer.TXT_DrawDepth.Set(0.0f);

                Renderer.TXT_FillColor.Set(fcol);
                Renderer.TXT_BorderColor.Set(bcol);
                Renderer.TXT_EdgeThreshold.Set(0);
                Renderer.TXT_OutsideBorder.Set(2);

                // Clip space spans 2 units across the texture, so one pixel is 2 / TextureWidth,
                // and this is then scaled by DPI. For example, width 1000 with DPIScale 1.5 gives
                // 0.003 per point.
                Renderer.TXT_PtScaleX.Set((float)(Renderer.DPIScale * 2) / TextureWidth);
                Renderer.TXT_PtScaleY.Set((float)(Renderer.DPIScale * 2) / TextureHeight);
                Renderer.TXT_VertexOffsets.SetResource(Renderer.OpenSans.VTex.TextureSRV);
                Renderer.TXT_TextureCoordinates.SetResource(Renderer.OpenSans.TTex.TextureSRV);
                Renderer.TXT_SDFData.SetResource(Renderer.OpenSans.DTex.TextureSRV);

                // Dots are 5 pixels at DPI scale 1, converted to clip-space units per axis.
                Renderer.TXT_DotSizeX.Set(5f / TextureWidth * (float)Renderer.DPIScale);
                Renderer.TXT_DotSizeY.Set(5f / TextureHeight * (float)Renderer.DPIScale);

                // All restriction bounds and origins are zeroed before any overlay text is drawn.
                Renderer.TXT_RestrictOriginX.Set(0);
                Renderer.TXT_RestrictOriginY.Set(0);
                Renderer.TXT_MinX.Set(0);
                Renderer.TXT_MaxX.Set(0);
                Renderer.TXT_MinY.Set(0);
                Renderer.TXT_MaxY.Set(0);

                // The geographic branch draws annotations, GIS layers above, the OpenStreetMap
                // layer, the overlays and the labels.
                if (dlt == DatasetLayerType.GeoPPI || dlt == DatasetLayerType.GeoGrid)
                {
                    Renderer.SHP_DisableMembership.Set(1f); //disable membership testing
                    Renderer.SHP_FilterVisibility.Set(0f); //disable visibility testing
                    Renderer.TXT_FilterVisibility.Set(0f); //disable visibility testing
                    // Shapes draw at depth 0.499, just below the 0.5 used for dataset layers.
                    Renderer.SHP_DrawDepth.Set(0.499f);

                    for (int m = 0; m < Annotation.All.Count; m++)
                    {
                        Annotation.All[m].Render(rs, true, false, false);
                    }

                    // GIS layers above the data, also drawn last to first.
                    for (int k = Geographer.LayersAbove.Count - 1; k >= 0; k--)
                    {
                        GISLayerMetadata h = Geographer.LayersAbove[k];

                        if (h.Render)
                        {
                            RenderGISLayer(h, gscale);
                        }
                    }

                    RenderOpenStreetMap(gscale);

                    // From here on there is no depth target, so the overlays that follow are
                    // layered purely in draw order.
                    Device.ImmediateContext.OutputMerger.SetTargets(colorView);

                    // Resets label thinning to 1, because RenderShapefile may have raised it for
                    // shapefile labels.
                    Renderer.TXT_ReductionDivisor.Set(1);
                    // Winds are drawn only in Normal mode with a glyph chosen and a
                    // DualDopplerGridLayer selected. A non-null wli is what later triggers the
                    // legend.
                    if (rs.RenderMode == RenderMode.Normal && rs.Wind.Glyph != WindGlyph.None)
                    {
                        DualDopplerGridLayer ddgl = dl as DualDopplerGridLayer;

                        if (ddgl != null)
                        {
                            wli = WindOverlay.DrawWinds(rs, ddgl, TextureWidth, TextureHeight, InverseCanvasHalfWidth, InverseCanvasHalfHeight, scale);
                        }
                    }

                    WatchMonitor.Draw(TextureWidth, TextureHeight, TimeArg, rs);
                    WarningMonitor.Draw(TextureWidth, TextureHeight, TimeArg, rs);

                    for(int tt = 0; tt < OverlayManager.TestOverlays.Count; tt++)
                    {
                        OverlayManager.TestOverlays[tt].Draw(TextureWidth, TextureHeight, TimeArg, rs);
                    }

                    // false means high-resolution overlays of every type are drawn, not only the
                    // LMA types.
                    DrawHighResolutionOverlays(Now, false);

                    if (rs.viewport.GeoVP.VisibilityTextures_PLC != null)
                    {
                        TextureObject2D lto = rs.viewport.GeoVP.VisibilityTextures_PLC[0];
                        //filter placefile icons with LOS
                        Renderer.TXT_FilterVisibility.Set(1f);
                        Renderer.TXT_Visibility.SetResource(lto.TextureSRV);
                    }

                    //Geographical text
                    if (App.ShowCities > 0)
                    {
                        // City labels from the first placemark set, drawn as point sprites through
                        // the geographical text technique.
                        Device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                        Device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalInputLayout;
                        Device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(Geographer.PlacemarkSets[0].LabelGeometry.VertexBuffer, Geographer.PlacemarkSets[0].LabelGeometry.VertexSize, 0));
                        Renderer.ExecuteTechnique(Renderer.TXT_RenderGeographicalText, Geographer.PlacemarkSets[0].LabelGeometry.VertexCount);
                    }

                    // Turns membership and visibility filtering off before the deployment overlay
                    // and everything after it.
                    Renderer.SHP_DisableMembership.Set(1f); //disable membership testing
                    Renderer.SHP_FilterVisibility.Set(0f); //disable visibility testing
                    Renderer.TXT_FilterVisibility.Set(0f); //disable visibility testing
                    
                    Deployment.DrawOverlay(rs);

                    // Draws the placemark indicator only when it is enabled and its geometry has
                    // been built.
                    if (Placemark.Render && Placemark.PlacemarkGeometry != null)
                    {
                        //Placemark indicator

                        Device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                        Device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalInputLayout;
                        Renderer.TXT_FilterVisibility.Set(0f);
                        Device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(Placemark.PlacemarkGeometry.VertexBuffer, Placemark.PlacemarkGeometry.VertexSize, 0));
                        Renderer.ExecuteTechnique(Renderer.TXT_RenderGeographicalText, Placemark.PlacemarkGeometry.VertexCount);

                    }

                    // Iterates over a copy made by ToArray rather than over the live collection.
                    Overlay[] oa = OverlayManager.ALPACASCellOverlays.ToArray();
                    for (int tt = 0; tt < oa.Length; tt++)
                    {
                        oa[tt].Draw(TextureWidth, TextureHeight, TimeArg, rs);
                    }

                    oa = null;

                    //Annotations
                    for (int m = 0; m < Annotation.All.Count; m++)
                    {
                        Annotation.All[m].Render(rs, false, true, false);
                    }

                    //Sync Overlays
                    if(rs.dataBinding != null)
                    {
                        // For each synchronized binding, takes the first layer of its selected
                        // group. An outline is drawn only for non-geographic layers that have a
                        // SyncOverlay.
                        List<DataBinding> sb = rs.dataBinding.GetSynchronizedBindings();
                        if (sb.Count > 0)
                        {
                            for(int m = 0; m < sb.Count; m++)
                            {
                                DatasetLayerGroup gsb = sb[m].GetSelectedDatasetLayerGroup();
                                if (gsb != null)
                                {
                                    DatasetLayer gl = gsb.GetAllLayers()[0];
                                    if(gl != null)
                                    {
                                        if(gl.Type != DatasetLayerType.GeoGrid && gl.Type != DatasetLayerType.GeoPPI && gl.SyncOverlay != null)
                                        {
                                            RenderSyncOverlay(gl.SyncOverlay, TextureWidth, TextureHeight, rs);
                                        }
                                    }
                                }
                                
                            }
                        }
                    }

                    WinsondMonitor.Draw(TextureWidth, TextureHeight, TimeArg, rs);
                    LSRMonitor.Draw(TextureWidth, TextureHeight, TimeArg, rs);
                    LocalGNSS.Draw(TextureWidth, TextureHeight, TimeArg, rs);
                    VehicleTracker.Draw(rs, null);

                    // Road labels need the OpenStreetMap layer shown, label geometry present, and
                    // lookup mode on.
                    if (App.OSM_ShowLayer > 0 && OpenStreetMap.OSM_RoadLabel != null && App.OSM_LookupDataFrame > 0)
                    {
                        Device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                        Device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalInputLayout;
                        Renderer.TXT_FilterVisibility.Set(0f);
                        Renderer.TXT_DrawDepth.Set(0f);
                        Device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(OpenStreetMap.OSM_RoadLabel.VertexBuffer, OpenStreetMap.OSM_RoadLabel.VertexSize, 0));
                        Renderer.ExecuteTechnique(Renderer.TXT_RenderGeographicalText, OpenStreetMap.OSM_RoadLabel.VertexCount);
                    }

                    //Alert Text
                    var ats = Annotation.All.Where(x => x.AlertText != "");
                    Annotation at = null;

                    if (ats.Count() > 0)
                    {
                        at = ats.Last();
                    }

                    if(at != null)
                    {
                        at.Render(rs, false, false, true);
                    }
                }
                else if (dlt == DatasetLayerType.GeoRHI)
                {
                    Device.ImmediateContext.OutputMerger.SetTargets(colorView);

                    for(int tt = 0; tt < OverlayManager.TestOverlays.Count; tt++)
                    {
                        if(OverlayManager.TestOverlays[tt] is LMAOverlay || OverlayManager.TestOverlays[tt] is LMAFlashOverlay)
                        {
                            OverlayManager.TestOverlays[tt].Draw(TextureWidth, TextureHeight, TimeArg, rs);
                        }
                    }

                    DrawHighResolutionOverlays(Now, true);
                }

                // The selected tool's overlay is drawn in every layer mode.
                if (Tool.SelectedTool != null)
                {
                    Tool.SelectedTool.DrawOverlay(rs);
                }

                if(App.ShowDistanceScale > 0)
                {
                    Device.ImmediateContext.OutputMerger.SetTargets(colorView);

                    Vector4 tick_color = new Vector4(1, 1, 1, 1);
                    Device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                    Device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_TickLayout;
                    Device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(Renderer.TIX_Vertices, 8, 0));

                    double inv_scale = rs.viewport.GetScale(dlt);
                    double needed_tick_resolution = 1 / ((Viewport.PreferredTicksPerInch / 72d) / inv_scale);

                    if (Viewport.UseImperialUnits)
                    {
                        needed_tick_resolution *= 0.000621371;
                    }

                    // Picks the table entry nearest to the needed resolution. Each table index
                    // also selects the matching label set below, so the spacing and label tables
                    // must stay parallel.
                    int use_spacing_index = 0;
                    if (!Viewport.UseImperialUnits)
                    {
                        use_spacing_index = Utilities.Statistics.GetClosestIndex(Viewport.TickSpacings, needed_tick_resolution);
                    }
                    else
                    {
                        use_spacing_index = Utilities.Statistics.GetClosestIndex(Viewport.ImperialTickSpacings, needed_tick_resolution);
                    }

                    if (!Viewport.UseImperialUnits)
                    {
                        // Converts the chosen spacing back to screen units. For example, a spacing
                        // of 5000 at scale 100 gives 50.
                        Renderer.TXT_TickSpacing.Set((float)(Viewport.TickSpacings[use_spacing_index] / inv_scale));
                    }
                    else
                    {
                        Renderer.TXT_TickSpacing.Set((float)(Viewport.ImperialTickSpacings[use_spacing_index] / 0.000621371 / inv_scale));
                    }

                    Renderer.TXT_TickSize.Set(6);
                    Renderer.TXT_TickWeight.Set(1);
                    Renderer.TXT_TickColor.Set(tick_color);
                    // Tick vertices come from TIX_Vertices with an 8-byte stride, and TickCount
                    // sets how many are drawn.
                    Renderer.ExecuteTechnique(Renderer.TXT_RenderTicks, Renderer.TickCount);

                    var use_labels = Viewport.TickLabels[use_spacing_index];
                    var use_bg_labels = Viewport.TickLabelBackgrounds[use_spacing_index];

                    if (Viewport.UseImperialUnits)
                    {
                        use_labels = Viewport.ImperialTickLabels[use_spacing_index];
                        use_bg_labels = Viewport.ImperialTickLabelBackgrounds[use_spacing_index];
                    }

                    // Label backgrounds are drawn before the label text so the text sits on top of
                    // them.
                    Device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                    Device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_StaticRectInputLayout;
                    Device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(use_bg_labels.VertexBuffer, use_bg_labels.VertexSize, 0));
                    Renderer.ExecuteTechnique(Renderer.TXT_RenderStaticRect, use_bg_labels.VertexCount);

                    Device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                    Device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_StaticInputLayout;
                    Device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(use_labels.VertexBuffer, use_labels.VertexSize, 0));
                    Renderer.ExecuteTechnique(Renderer.TXT_RenderStaticText, use_labels.VertexCount);
                }

                // The dataset's overlay is drawn only when it has a title label, after setting the
                // DAT point scale the same way as the TXT one.
                if (dl != null)
                {
                    if (dl.DatasetTitleLabel != null)
                    {
                        Device.ImmediateContext.OutputMerger.SetTargets(colorView);

                        Renderer.DAT_PtScaleX.Set((float)(Renderer.DPIScale * 2) / TextureWidth);
                        Renderer.DAT_PtScaleY.Set((float)(Renderer.DPIScale * 2) / TextureHeight);

                        dl.RenderOverlay(rs.Product);
                    }
                }

                // Places the wind legend using the palette's background width.
                if (wli != null)
                {
                    Device.ImmediateContext.OutputMerger.SetTargets(colorView);
                    WindOverlay.DrawLegend(wli, TextureWidth, TextureHeight, edge);
                }

                //draw missing product label
                if (dl == null && rs.dataBinding != null && rs.dataBinding.GetSelectedDatasetLayerGroup() != null)
                {
                    Vector4 fcol_m = new Vector4(1, 0, 0, 1);
                    Renderer.TXT_FillColor.Set(fcol_m);
                    Renderer.TXT_BorderColor.Set(fcol);

                    Device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                    Device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_StaticInputLayout;
                    Device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(rs.ProductMissingLabel.VertexBuffer, rs.ProductMissingLabel.VertexSize, 0));
                    Renderer.ExecuteTechnique(Renderer.TXT_RenderStaticText, rs.ProductMissingLabel.VertexCount);

                    Renderer.TXT_FillColor.Set(fcol);
                    Renderer.TXT_BorderColor.Set(bcol);
                }

                // With MSAA above 1 the samples are resolved into the shared B8G8R8A8 texture;
                // otherwise the single-sample texture is copied directly.
                if (App.Renderer_MSAA > 1)
                {
                    Device.ImmediateContext.ResolveSubresource(rs.control.MSAATexture, 0, rs.control.SharedTexture, 0, Format.B8G8R8A8_UNorm);
                }
                else
                {
                    Device.ImmediateContext.CopyResource(rs.control.MSAATexture, rs.control.SharedTexture);
                }

                // Stop timestamp first, then the end of the disjoint query, so the interval it
                // covers is closed. Flush submits the commands without waiting for them.
                Device.ImmediateContext.End(q_frameStop);
                Device.ImmediateContext.End(q_frameStart);

                LastFrameQuery = new FrameQuerySet(rs.FrameDaemon, q_frameStart, q_frameAtloadStart, q_frameStop);

                Device.ImmediateContext.Flush();

                return LastFrameQuery;
            }
        }

		private delegate void EmptyDelegate();

        /// <summary>
        /// Draws the outline twice from the same line geometry: a black pass 3.5 (line plus halo)
        /// wide, then a white pass 1.5 wide on top, both at depth 0. For example, WindowWidth 1000
        /// at DPI 1 gives a black half width of 0.0035 and a white one of 0.0015.
        /// </summary>
        void RenderSyncOverlay(GISGeometry geometry, float WindowWidth, float WindowHeight, RenderSurface rs)
        {
            // Turns off membership and visibility filtering so every line in the geometry is
            // drawn.
            Renderer.SHP_DisableMembership.Set(1f);
            Renderer.SHP_FilterVisibility.Set(0f);

            Renderer.SHP_DrawDepth.Set(0);

            const float haloLineWidth = 2f;
            const float lineWidth = 1.5f;

            Renderer.SHP_SelectedIndex.Set(-1);
            Renderer.SHP_CurrentTime.Set(0);

            Renderer.SHP_A.Set(1);
            Renderer.SHP_R.Set(0);
            Renderer.SHP_G.Set(0);
            Renderer.SHP_B.Set(0);

            Renderer.SHP_XHalfLineWidth.Set((lineWidth + haloLineWidth) / WindowWidth * (float)Renderer.DPIScale);
            Renderer.SHP_YHalfLineWidth.Set((lineWidth + haloLineWidth) / WindowHeight * (float)Renderer.DPIScale);

            Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayout;
            Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.LineList;
            Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(geometry.VertexBuffer, geometry.VertexSize, 0));
            Renderer.device.ImmediateContext.InputAssembler.SetIndexBuffer(geometry.IndexBuffer, geometry.IndexBufferFormat, 0);
            // A line list uses two indices per primitive, which is why the count is doubled.
            Renderer.ExecuteTechniqueIndexed(Renderer.SHP_RenderLines, geometry.PrimitiveCount * 2);

            Renderer.SHP_SelectedIndex.Set(-1);
            Renderer.SHP_CurrentTime.Set(0);

            Renderer.SHP_A.Set(1);
            Renderer.SHP_R.Set(1);
            Renderer.SHP_G.Set(1);
            Renderer.SHP_B.Set(1);

            Renderer.SHP_XHalfLineWidth.Set(lineWidth / WindowWidth * (float)Renderer.DPIScale);
            Renderer.SHP_YHalfLineWidth.Set(lineWidth / WindowHeight * (float)Renderer.DPIScale);

            Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayout;
            Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.LineList;
            Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(geometry.VertexBuffer, geometry.VertexSize, 0));
            Renderer.device.ImmediateContext.InputAssembler.SetIndexBuffer(geometry.IndexBuffer, geometry.IndexBufferFormat, 0);
            Renderer.ExecuteTechniqueIndexed(Renderer.SHP_RenderLines, geometry.PrimitiveCount * 2);
        }

        /// <summary>
        /// Draws each feature layer of one shapefile, from last to first, as foreground lines, then
        /// background lines, fill and labels. It returns at once when the shapefile has no
        /// vertices.
        /// </summary>
        void RenderShapefile(ShapefileMetadata sm, double Scale)
        {
            if (sm.Vertices == null)
            {
                return;
            }

            for (int z = sm.FeatureLayers.Count - 1; z >= 0; z--)
            {
                FeatureLayerMetadata flm = sm.FeatureLayers[z];

                if (flm == null)
                {
                    continue;
                }

                // A nonzero MinScale hides the layer when Scale exceeds it, and a nonzero MaxScale
                // hides it when Scale is below it; zero disables either bound. For example, with
                // MinScale 500000 and MaxScale 0, the layer draws at 250000 but not at 1000000.
                if (flm.MinScale < Scale && flm.MinScale > 0)
                {
                    continue;
                }

                if (flm.MaxScale > Scale && flm.MaxScale > 0)
                {
                    continue;
                }

                if (!flm.Render)
                {
                    continue;
                }

                //always select membership texture
                Renderer.SHP_DisableMembership.Set(0f);
                Renderer.SHP_Membership.SetResource(flm.MembershipTexture.TextureSRV);
                
                //
                //Render calls on these layers
                //

                //Render fgcolor
                if (flm.EnableFG)
                {
                    Renderer.SHP_DrawDepth.Set(flm.DrawDepth);
                    Renderer.SHP_SelectedIndex.Set(-1);

                    // Colors are stored as 0..255 bytes and scaled to 0..1 for the shader.
                    Renderer.SHP_A.Set(flm.ForeColor.A / 255f);
                    Renderer.SHP_R.Set(flm.ForeColor.R / 255f);
                    Renderer.SHP_G.Set(flm.ForeColor.G / 255f);
                    Renderer.SHP_B.Set(flm.ForeColor.B / 255f);

                    // Thickness in pixels is converted to clip space per axis and scaled by DPI,
                    // the same way as in RenderSyncOverlay.
                    Renderer.SHP_XHalfLineWidth.Set((float)flm.ThicknessFG / TextureWidth * (float)Renderer.DPIScale);
                    Renderer.SHP_YHalfLineWidth.Set((float)flm.ThicknessFG / TextureHeight * (float)Renderer.DPIScale);

                    Device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayout;
                    Device.ImmediateContext.InputAssembler.PrimitiveTopology = sm.Vertices.PrimitiveTopology;
                    Device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(sm.Vertices.VertexBuffer, sm.Vertices.VertexSize, 0));
                    Device.ImmediateContext.InputAssembler.SetIndexBuffer(sm.Vertices.IndexBuffer, sm.Vertices.IndexBufferFormat, 0);

                    // Point geometry is drawn non-indexed with one vertex per primitive. Line
                    // geometry is drawn indexed with two indices per primitive.
                    if (sm.Vertices.PrimitiveTopology == PrimitiveTopology.PointList)
                    {
                        Renderer.ExecuteTechnique(Renderer.SHP_RenderPoints2D, sm.Vertices.PrimitiveCount);
                    }
                    else
                    {
                        Renderer.ExecuteTechniqueIndexed(Renderer.SHP_RenderLines, sm.Vertices.PrimitiveCount * 2);
                    }
                }

                //Render bgcolor
                if (flm.EnableBG)
                {
                    // Background strokes draw one ComponentSeparation beyond the foreground depth,
                    // and fill draws two beyond. This keeps the three passes of a feature layer at
                    // distinct depths.
                    Renderer.SHP_DrawDepth.Set(flm.DrawDepth + Geographer.ComponentSeparation);
                    Renderer.SHP_SelectedIndex.Set(-1);

                    Renderer.SHP_A.Set(flm.BgndColor.A / 255f);
                    Renderer.SHP_R.Set(flm.BgndColor.R / 255f);
                    Renderer.SHP_G.Set(flm.BgndColor.G / 255f);
                    Renderer.SHP_B.Set(flm.BgndColor.B / 255f);
                    Renderer.SHP_XHalfLineWidth.Set((float)flm.ThicknessBG / TextureWidth * (float)Renderer.DPIScale);
                    Renderer.SHP_YHalfLineWidth.Set((float)flm.ThicknessBG / TextureHeight * (float)Renderer.DPIScale);

                    Device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayout;
                    Device.ImmediateContext.InputAssembler.PrimitiveTopology = sm.Vertices.PrimitiveTopology;
                    Device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(sm.Vertices.VertexBuffer, sm.Vertices.VertexSize, 0));
                    Device.ImmediateContext.InputAssembler.SetIndexBuffer(sm.Vertices.IndexBuffer, sm.Vertices.IndexBufferFormat, 0);

                    if (sm.Vertices.PrimitiveTopology == PrimitiveTopology.PointList)
                    {
                        Renderer.ExecuteTechnique(Renderer.SHP_RenderPoints2D, sm.Vertices.PrimitiveCount);
                    }
                    else
                    {
                        Renderer.ExecuteTechniqueIndexed(Renderer.SHP_RenderLines, sm.Vertices.PrimitiveCount * 2);
                    }
                }
                
                //Render fill color
                if (flm.EnableFill && sm.Fill != null)
                {
                    Renderer.SHP_DrawDepth.Set(flm.DrawDepth + Geographer.ComponentSeparation * 2);
                    Renderer.SHP_SelectedIndex.Set(-1);

                    Renderer.SHP_A.Set(flm.FillColor.A / 255f);
                    Renderer.SHP_R.Set(flm.FillColor.R / 255f);
                    Renderer.SHP_G.Set(flm.FillColor.G / 255f);
                    Renderer.SHP_B.Set(flm.FillColor.B / 255f);

                    if (sm.Fill != null)
                    {
                        Device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayout;
                        Device.ImmediateContext.InputAssembler.PrimitiveTopology = sm.Fill.PrimitiveTopology;
                        Device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(sm.Fill.VertexBuffer, sm.Fill.VertexSize, 0));
                        Device.ImmediateContext.InputAssembler.SetIndexBuffer(sm.Fill.IndexBuffer, sm.Fill.IndexBufferFormat, 0);
                        Renderer.ExecuteTechniqueIndexed(Renderer.SHP_RenderFill, sm.Fill.PrimitiveCount * 3);
                    }
                }

                //Render labels
                if (sm.Labels != null)
                {
                    Renderer.SHP_DisableMembership.Set(1f);
                    Renderer.SHP_FilterVisibility.Set(0f);
                    Renderer.TXT_FilterVisibility.Set(0f);
                    // Thins labels as the scale grows: one divisor step per 2000 of scale, never
                    // below 1. For example, Scale 10000 gives 5 and Scale 1500 gives 1.
                    Renderer.TXT_ReductionDivisor.Set(Math.Max(1, (int)(Scale / 2000)));
                    // Labels draw without a depth target, and the depth target is rebound after
                    // them for the next feature layer.
                    Device.ImmediateContext.OutputMerger.SetTargets(rs.control.MSAAView);

                    Device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                    Device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalInputLayout;
                    Device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(sm.Labels.VertexBuffer, sm.Labels.VertexSize, 0));
                    Renderer.ExecuteTechnique(Renderer.TXT_RenderGeographicalText, sm.Labels.VertexCount);

                    Device.ImmediateContext.OutputMerger.SetTargets(rs.control.DepthView, rs.control.MSAAView);
                }
            }
        }

        /// <summary>
        /// Takes a snapshot of the high-resolution overlay sets. Each set converts the frame time
        /// with its own TimeBase, and a set whose conversion fails is skipped entirely. RHIOnly
        /// keeps only LMA and LMA flash overlays.
        /// </summary>
        void DrawHighResolutionOverlays(DateTime FrameTime, bool RHIOnly)
        {
            HighResolutionOverlaySet[] hrs = OverlayManager.GetHighResolutionSnapshot();

            for(int z = 0; z < hrs.Length; z++)
            {
                if(hrs[z].TimeBase.TryGetGpuFrameTime(FrameTime, out int GPUTime))
                {
                    foreach(Overlay o in hrs[z].Overlays)
                    {
                        if (RHIOnly && (!(o is LMAOverlay) && !(o is LMAFlashOverlay)))
                        {
                            continue;
                        }

                        o.Draw(TextureWidth, TextureHeight, GPUTime, rs);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the shapefiles of one GIS layer from last to first, skipping any without vertices
        /// or with rendering off. Before each one, visibility filtering is turned on only when a
        /// visibility texture is keyed by that shapefile's name.
        /// </summary>
        void RenderGISLayer(GISLayerMetadata gisl, double Scale)
        {
            for (int j = gisl.SHPMetadata.Count - 1; j >= 0; j--)
            {
                ShapefileMetadata j3 = gisl.SHPMetadata[j];

                if (j3.Vertices == null || !j3.Render)
                {
                    continue;
                }

                if (rs.viewport.GeoVP.VisibilityTextures_SHP != null)
                {
                    if (rs.viewport.GeoVP.VisibilityTextures_SHP.TryGetValue(j3.Name, out TextureObject2D lto))
                    {
                        Renderer.SHP_FilterVisibility.Set(1f);
                        Renderer.SHP_Visibility.SetResource(lto.TextureSRV);
                    }
                    else
                    {
                        Renderer.SHP_FilterVisibility.Set(0f); 
                    }
                }
                else
                {
                    Renderer.SHP_FilterVisibility.Set(0f); 
                }

                if (j3 != null)
                {
                    if (j3.Vertices != null)
                    {
                        RenderShapefile(j3, Scale);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the styled OpenStreetMap geometry. It returns early when the geometry or style is
        /// missing or the layer is switched off, so road labels may still be drawn later without
        /// these lines.
        /// </summary>
        void RenderOpenStreetMap(double Scale)
        {
            if (OpenStreetMap.geometry == null || OpenStreetMap.style == null || App.OSM_ShowLayer == 0)
            {
                return;
            }

            // The styled shader receives the texture size, DPI scale and map scale to size its
            // strokes.
            Renderer.SHP_TextureWidth.Set(TextureWidth);
            Renderer.SHP_TextureHeight.Set(TextureHeight);
            Renderer.SHP_DPIScale.Set((float)Renderer.DPIScale);
            Renderer.SHP_GeographicScale.Set((float)rs.viewport.GeoVP.GetScaleDenominator());

            // Highlights the selected road only in lookup mode; -1 means no road is highlighted.
            if (App.OSM_LookupDataFrame > 0)
            {
                Renderer.SHP_SelectedIndex.Set(OpenStreetMap.OSM_SelectedRoad);
            }
            else
            {
                Renderer.SHP_SelectedIndex.Set(-1);
            }

            Renderer.SHP_StyleData.SetResource(OpenStreetMap.style.TextureSRV);

            Device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutStyled;
            Device.ImmediateContext.InputAssembler.PrimitiveTopology = OpenStreetMap.geometry.PrimitiveTopology;
            Device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(OpenStreetMap.geometry.VertexBuffer, OpenStreetMap.geometry.VertexSize, 0));
            Device.ImmediateContext.InputAssembler.SetIndexBuffer(OpenStreetMap.geometry.IndexBuffer, OpenStreetMap.geometry.IndexBufferFormat, 0);
            Renderer.ExecuteTechniqueIndexed(Renderer.SHP_RenderLinesStyled, OpenStreetMap.geometry.PrimitiveCount * 2);
        }

        /// <summary>
        /// Always binds bs_pre; AlignState has no effect.
        /// </summary>
        void SetupBlend(bool AlignState)
        {
            Renderer.device.ImmediateContext.OutputMerger.BlendState = bs_pre;
        }

        protected override void DisposeManaged()
        {
            base.DisposeManaged();
        }
    }
}
