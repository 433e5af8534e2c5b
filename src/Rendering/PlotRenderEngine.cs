/*
 * Draws the solar tool's scan lines into the control's multisampled target and resolves the result
 * into the shared texture. The constructor builds the one blend state the engine uses. Render
 * works only while the canvas is invalid and the control has a render view, and it holds a lock on
 * the shared device throughout. It clears the target, uploads the tool's plot limits, draws up to
 * two line buffers, then resolves and flushes. Nothing but the solar tool is drawn, and only while
 * it is the selected tool.
 */
using SlimDX.Direct3D11;
using System;
using System.Windows;
using GURU2.Tools;

namespace GURU2.Rendering
{
    public class PlotRenderEngine : DirectX.RenderEngine
    {
        BlendState bs_pre;

        public PlotRenderEngine(DirectX.D3DControl control, Device d)
        {
            this.Device = d;
            Control = control;


            // Color blends source over destination as src·α + dst·(1−α). Alpha adds both sides
            // with factor one, so alpha accumulates where lines overlap.
            BlendStateDescription BSD = new BlendStateDescription();
            BSD.IndependentBlendEnable = true;
            BSD.RenderTargets[0].BlendEnable = true;
            BSD.RenderTargets[0].RenderTargetWriteMask = ColorWriteMaskFlags.All;
            BSD.RenderTargets[0].SourceBlend = BlendOption.SourceAlpha;
            BSD.RenderTargets[0].DestinationBlend = BlendOption.InverseSourceAlpha;
            BSD.RenderTargets[0].BlendOperation = BlendOperation.Add;
            BSD.RenderTargets[0].BlendOperationAlpha = BlendOperation.Add;
            BSD.RenderTargets[0].SourceBlendAlpha = BlendOption.One;
            BSD.RenderTargets[0].DestinationBlendAlpha = BlendOption.One;
            BSD.AlphaToCoverageEnable = false;
            bs_pre = BlendState.FromDescription(Renderer.device, BSD);
        }

        public System.Windows.DpiScale GetDPIScale()
        {
            // GetDpi needs Control to be a WPF Visual.
            return System.Windows.Media.VisualTreeHelper.GetDpi(Control);
        }

        public override FrameQuerySet Render()
        {
            // The lock keeps other users of the shared device off its immediate context for the
            // whole frame, and every return releases it.
            lock (Renderer.device)
            {
                // A canvas that is still valid is skipped, so the last resolved image stays in the
                // shared texture.
                if (!CanvasInvalid)
                {
                    return null;
                }
                if (Control.RenderView == null) return null;
                Device.ImmediateContext.OutputMerger.SetTargets(Control.DepthView, Control.MSAAView);
                Device.ImmediateContext.ClearDepthStencilView(Control.DepthView, DepthStencilClearFlags.Depth | DepthStencilClearFlags.Stencil, 1.0f, 0);
                Device.ImmediateContext.Rasterizer.SetViewports(new Viewport(0, 0, TextureWidth, TextureHeight, 0.0f, 1.0f));

                // SlimDX's Color4 takes alpha first, so this clears to opaque black.
                Device.ImmediateContext.ClearRenderTargetView(Control.MSAAView, new SlimDX.Color4(1, 0, 0, 0));

                SetupBlend(false);

                var solar_tool = SolarTool.Get() as SolarTool;

                // SolarLock is held across the uniform and buffer uploads, so the tool cannot swap
                // its limits or buffers between setting the constants and drawing.
                if (Tool.SelectedTool == solar_tool)
                    lock (solar_tool.SolarLock)
                    {
                        Renderer.PLT_MinMag.Set((float)solar_tool.MinPower);
                        Renderer.PLT_MaxMag.Set((float)solar_tool.MaxPower);
                        Renderer.PLT_AzCenter.Set((float)solar_tool.CenterAz);
                        Renderer.PLT_HalfAzWindow.Set((float)solar_tool.HalfAzWindow);
                        Renderer.PLT_DetectionThreshold.Set(solar_tool.DetectionThreshold);
                        Device.ImmediateContext.InputAssembler.InputLayout = Renderer.PLT_SolarInputLayout;
                        Device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.LineList;
                        if (solar_tool.CurrentScanBuffers[0] != null)
                        {
                            Device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(solar_tool.CurrentScanBuffers[0], 16, 0));
                            // The stream size caps the vertex count at 16 bytes per vertex: a
                            // 1600-byte stream with 120 reported vertices draws 100.
                            Renderer.ExecuteTechnique(Renderer.PLT_RenderLinesSolar, (int)Math.Min(solar_tool.CurrentScanVertexCounts[0], solar_tool.CurrentScanStreams[0].Length / 16));
                        }
                        if (solar_tool.CurrentScanBuffers[1] != null)
                        {
                            Device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(solar_tool.CurrentScanBuffers[1], 16, 0));
                            Renderer.ExecuteTechnique(Renderer.PLT_RenderLinesSolar, (int)Math.Min(solar_tool.CurrentScanVertexCounts[1], solar_tool.CurrentScanStreams[1].Length / 16));
                        }
                    }
                // This runs even when nothing was drawn, which publishes the cleared frame. Both
                // textures must suit B8G8R8A8_UNorm for the resolve.
                Device.ImmediateContext.ResolveSubresource(Control.MSAATexture, 0, Control.SharedTexture, 0, SlimDX.DXGI.Format.B8G8R8A8_UNorm);

                // Flush submits the queued commands to the GPU now instead of waiting until the
                // context fills.
                Device.ImmediateContext.Flush();
                return null;
            }
        }
        private void SetupBlend(bool AlignState)
        {
            // The parameter is ignored, so every call sets the same blend state.
            Renderer.device.ImmediateContext.OutputMerger.BlendState = bs_pre;
        }

        protected override void DisposeManaged()
        {
            base.DisposeManaged();
        }

        private delegate void EmptyDelegate();
    }
}
