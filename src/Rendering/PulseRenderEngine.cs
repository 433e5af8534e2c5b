/*
 * Renders IQ burst data as oscilloscope-style lines into a control's multisampled target, resolves
 * the result into a shared texture, and returns GPU timing queries for the frame. The constructor
 * builds the alpha blend state that Render applies before drawing. Render works under the device
 * lock and first checks CanvasInvalid and the control's render view. It then reads the burst
 * vertex buffer and its counters from IQProcessor under BurstRenderLock, passes them to the shader
 * and draws.
 */
using GURU2.DirectX;
using SlimDX.Direct3D11;

using SlimDX;

using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace GURU2.Rendering
{
    public class PulseRenderEngine : RenderEngine
    {
        /// <summary>
        /// Alpha blend state built once in the constructor and applied by SetupBlend on each frame.
        /// </summary>
        BlendState bs_pre;
        public PulseRenderEngine(D3DControl control, Device d)
        {
            Device = d;
            Control = control;

            BlendStateDescription blendStateDescription = new BlendStateDescription();
            blendStateDescription.IndependentBlendEnable = true;
            blendStateDescription.RenderTargets[0].BlendEnable = true;
            blendStateDescription.RenderTargets[0].RenderTargetWriteMask = ColorWriteMaskFlags.All;
            blendStateDescription.RenderTargets[0].SourceBlend = BlendOption.SourceAlpha;
            blendStateDescription.RenderTargets[0].DestinationBlend = BlendOption.InverseSourceAlpha;
            blendStateDescription.RenderTargets[0].BlendOperation = BlendOperation.Add;
            blendStateDescription.RenderTargets[0].BlendOperationAlpha = BlendOperation.Add;
            // Colour blends as source times source alpha plus destination times one minus source
            // alpha, while alpha adds source and destination at full weight.
            blendStateDescription.RenderTargets[0].SourceBlendAlpha = BlendOption.One;
            blendStateDescription.RenderTargets[0].DestinationBlendAlpha = BlendOption.One;
            blendStateDescription.AlphaToCoverageEnable = false;

            bs_pre = BlendState.FromDescription(Renderer.device, blendStateDescription);
        }

        public DpiScale GetDPIScale()
        {
            return VisualTreeHelper.GetDpi(Control);
        }

        FrameQuerySet LastFrameQuery;

        /// <summary>
        /// Returns null when nothing needs drawing or the control has no render view; otherwise it
        /// returns the queries that bracket this frame.
        /// </summary>
        public override FrameQuerySet Render()
        {
            lock (Renderer.device)
            {
                if (!CanvasInvalid)
                {
                    return null;
                }

                if (Control.RenderView == null)
                {
                    return null;
                }

                // The disjoint query brackets the whole frame, and the two timestamps mark its
                // start and the point after the multisample resolve.
                QueryDescription query_description_flip = new QueryDescription(QueryType.TimestampDisjoint, QueryFlags.None);
                Query query_flip = new Query(Device, query_description_flip);

                QueryDescription query_description_event = new QueryDescription(QueryType.Timestamp, QueryFlags.None);
                Query query_enqueue = new Query(Device, query_description_event);
                Query query_resolvemsaa = new Query(Device, query_description_event);

                Device.ImmediateContext.Begin(query_flip);
                Device.ImmediateContext.End(query_enqueue);

                Device.ImmediateContext.OutputMerger.SetTargets(Control.DepthView, Control.MSAAView);
                Device.ImmediateContext.ClearDepthStencilView(Control.DepthView, DepthStencilClearFlags.Depth | DepthStencilClearFlags.Stencil, 1.0f, 0);
                Device.ImmediateContext.Rasterizer.SetViewports(new Viewport(0, 0, TextureWidth, TextureHeight, 0, 1));

                // SlimDX Color4 takes alpha first, so this clears to an opaque dark grey.
                Device.ImmediateContext.ClearRenderTargetView(Control.MSAAView, new Color4(1, 0.1f, 0.1f, 0.1f));

                SetupBlend(false);

                // The burst buffer and its counters are read under BurstRenderLock, and drawing is
                // skipped while the buffer is null.
                lock (Data.IQProcessor.BurstRenderLock)
                {
                    if (Data.IQProcessor.Burst_VertexBuffer != null)
                    {
                        // Magnitudes are shown in a fixed range from -50 to 10.
                        Renderer.PLT_MinMag.Set(-50.0f);
                        Renderer.PLT_MaxMag.Set(10.0f);
                        Renderer.PLT_Samples.Set((float)Data.IQProcessor.BurstSamples);
                        Renderer.PLT_LatestBurst0.Set(Data.IQProcessor.BufferSequenceNumber0);
                        Renderer.PLT_LatestBurst1.Set(Data.IQProcessor.BufferSequenceNumber1);
                        Renderer.PLT_BurstCount.Set((float)Data.IQProcessor.BufferBurstCount);
                        Renderer.PLT_FirstBurst.Set(Data.IQProcessor.BufferFirstBurst);

                        Device.ImmediateContext.InputAssembler.InputLayout = Renderer.PLT_PulseInputLayout;
                        Device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.LineList;
                        // Each vertex is 16 bytes.
                        Device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(Data.IQProcessor.Burst_VertexBuffer, 16, 0));

                        // LineList uses two vertices per segment, so each sample slot of each
                        // burst yields one segment; 8 bursts of 1024 samples draw 16384 vertices.
                        Renderer.ExecuteTechnique(Renderer.PLT_RenderLinesOscilloscope, Data.IQProcessor.BufferBurstCapacity * Data.IQProcessor.BurstSamples * 2);
                    }
                }

                // Copies the multisampled image into the single-sample shared texture in B8G8R8A8
                // format.
                Device.ImmediateContext.ResolveSubresource(Control.MSAATexture, 0, Control.SharedTexture, 0, SlimDX.DXGI.Format.B8G8R8A8_UNorm);

                Device.ImmediateContext.End(query_resolvemsaa);
                Device.ImmediateContext.End(query_flip);

                LastFrameQuery = new FrameQuerySet(null, query_flip, query_enqueue, query_resolvemsaa);

                // Submits the queued commands to the GPU without waiting for them.
                Device.ImmediateContext.Flush();

                return LastFrameQuery;
            }
        }

        /// <summary>
        /// Applies bs_pre; the AlignState argument does not change the result.
        /// </summary>
        private void SetupBlend(bool AlignState)
        {
            Renderer.device.ImmediateContext.OutputMerger.BlendState = this.bs_pre;
        }

        protected override void DisposeManaged()
        {
            base.DisposeManaged();
        }

        private delegate void EmptyDelegate();
    }
}
