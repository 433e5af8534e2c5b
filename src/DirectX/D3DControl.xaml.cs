/*
 * Hosts Direct3D 11 rendering inside a WPF control by drawing into a shared texture that a
 * D3DImage wrapper shows in x_image. On each size change it measures the control in screen pixels,
 * passes the DPI scale to the renderer and resizes the render engine. It then rebuilds the shared,
 * multisampled and depth textures and their views, and hands the shared texture to the image as
 * its back buffer. Loading creates the image, and frames are drawn from the WPF per-frame
 * Rendering event only while the image's front buffer is available. Callers ask for frames through
 * Rerender or ForceRerender, and RenderEngine must be assigned before the control loads.
 */
using GURU2.Data;
using GURU2.Rendering;
using SlimDX;
using SlimDX.Direct3D11;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Drawing.Color;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace GURU2.DirectX
{
    public partial class D3DControl : ContentControl
    {
        /// <summary>
        /// Recreated on every Loaded and disposed on dispatcher shutdown; until the first Loaded it
        /// is null, so size changes before then build textures without presenting them.
        /// </summary>
        private ManagedDX9Image DX9Image;

        /// <summary>
        /// Assigned from outside; SizeChanged calls into it without a null check, and Loaded throws
        /// if it is still null.
        /// </summary>
        public RenderEngine RenderEngine;

        public RenderSurface HostSurface;
        public int PixelWidth, PixelHeight;
        /// <summary>
        /// Keeps negative infinity until the first size change reads the real scale.
        /// </summary>
        public double DPIScale = double.NegativeInfinity;

        /// <summary>
        /// Only OnRendering takes this lock, so frame work never overlaps itself.
        /// </summary>
        private object Locker = new object();

        /// <summary>
        /// UTC tick time of the newest request; a frame is drawn while it is newer than LastRender.
        /// </summary>
        private long RenderRequest;
        /// <summary>
        /// Makes the next frame draw even when no newer request exists.
        /// </summary>
        private bool ForceRepaint;
        private FrameQuerySet LastFrameQuery;
        private long LastRender;

        /// <summary>
        /// These six resources are always disposed and recreated together in
        /// SlimDXControl_SizeChanged.
        /// </summary>
        public SlimDX.Direct3D11.Texture2D SharedTexture { get; set; }
        public SlimDX.Direct3D11.Texture2D MSAATexture { get; set; }
        public SlimDX.Direct3D11.RenderTargetView RenderView { get; set; }
        public SlimDX.Direct3D11.RenderTargetView MSAAView { get; set; }
        public SlimDX.Direct3D11.DepthStencilView DepthView { get; set; }
        public SlimDX.Direct3D11.Texture2D DepthTexture { get; set; }

        public D3DControl()
        {
            Loaded += SlimDXControl_Loaded;
            SizeChanged += SlimDXControl_SizeChanged;
            Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;

            // The handlers are attached before InitializeComponent, so events raised while the
            // markup is applied already reach them.
            InitializeComponent();
        }

        private void ShutdownD3D()
        {
            if (DX9Image != null)
            {
                DX9Image.Dispose();
                DX9Image = null;
            }

            RenderEngine = null;
        }

        private void SlimDXControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            if (HostSurface != null)
                HostSurface.viewport.GeoVP.Refresh(RenderSize);

            int width = -1, height = -1;
            try
            {
                // Mapping both corners through PointToScreen yields device pixels, so the DPI
                // scale is included: a 400 by 300 control at scale 1.5 gives 600 by 450.
                Point A = PointToScreen(new Point(0, 0));
                Point B = PointToScreen(new Point(ActualWidth, ActualHeight));
                width = (int)(B.X - A.X);
                height = (int)(B.Y - A.Y);
            }
            catch { /* Silent catch in case of an uninitialized WPF Control. */ }

            // Only the horizontal scale is used; App.OverrideDPI replaces the value passed to the
            // renderer but not this control's own DPIScale.
            double[] dpi = GetDPIScale(x_image);
            DPIScale = dpi[0];
            Rendering.Renderer.DPIScale = DPIScale;
            if (App.OverrideDPI != 0)
                Rendering.Renderer.DPIScale = App.OverrideDPI;

            // A zero size returns before anything is rebuilt, so the previous textures stay in
            // use.
            if (width == 0 || height == 0)
                return;

            // The engine is resized to the same pixel size as the textures created below.
            RenderEngine.Reinitialize(width, height);

            int textureWidth = width;
            int textureHeight = height;

            // The presented texture is single-sample and must carry the Shared flag that
            // ManagedDX9Image checks. The MSAA colour and depth targets use App.Renderer_MSAA
            // samples, and depth is 32-bit float with 8-bit stencil.
            Texture2DDescription text2desc = new Texture2DDescription { BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource, Format = SlimDX.DXGI.Format.B8G8R8A8_UNorm, Width = textureWidth, Height = textureHeight, MipLevels = 1, SampleDescription = new SlimDX.DXGI.SampleDescription(1, 0), Usage = ResourceUsage.Default, OptionFlags = ResourceOptionFlags.Shared, CpuAccessFlags = 0, ArraySize = 1 };
            Texture2DDescription text2desc_msaa = new Texture2DDescription { BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource, Format = SlimDX.DXGI.Format.B8G8R8A8_UNorm, Width = textureWidth, Height = textureHeight, MipLevels = 1, SampleDescription = new SlimDX.DXGI.SampleDescription(App.Renderer_MSAA, 0), Usage = ResourceUsage.Default, OptionFlags = ResourceOptionFlags.Shared, CpuAccessFlags = 0, ArraySize = 1 };
            Texture2DDescription depthTextDescription = new Texture2DDescription { BindFlags = BindFlags.DepthStencil, Format = SlimDX.DXGI.Format.D32_Float_S8X24_UInt, Width = textureWidth, Height = textureHeight, MipLevels = 1, SampleDescription = new SlimDX.DXGI.SampleDescription(App.Renderer_MSAA, 0), Usage = ResourceUsage.Default, OptionFlags = ResourceOptionFlags.None, CpuAccessFlags = 0, ArraySize = 1 };

            // All six resources are created together below, so a non-null SharedTexture stands for
            // the whole set.
            if (SharedTexture != null)
            {
                SharedTexture.Dispose();
                MSAATexture.Dispose();
                DepthTexture.Dispose();
                RenderView.Dispose();
                MSAAView.Dispose();
                DepthView.Dispose();
            }

            SharedTexture = new Texture2D(Renderer.device, text2desc);
            MSAATexture = new Texture2D(Renderer.device, text2desc_msaa);
            DepthTexture = new Texture2D(Renderer.device, depthTextDescription);

            RenderView = new SlimDX.Direct3D11.RenderTargetView(Renderer.device, SharedTexture);
            MSAAView = new RenderTargetView(Renderer.device, MSAATexture);
            DepthView = new DepthStencilView(Renderer.device, DepthTexture);

            // The new SharedTexture is presented at once; the textures it replaced were disposed
            // above.
            if (DX9Image != null)
            {
                DX9Image.SetBackBuffer(SharedTexture);
            }
        }

        /// <summary>
        /// Returns the x and y device scale from the presentation source, 1.0 at 96 DPI, or 0 and 0
        /// while the element is not connected to a source.
        /// </summary>
        public static double[] GetDPIScale(System.Windows.UIElement element)
        {
            PresentationSource source = PresentationSource.FromVisual(element);
            double scaleX = 0f;
            double scaleY = 0f;

            if (source != null)
            {
                scaleX = source.CompositionTarget.TransformToDevice.M11;
                scaleY = source.CompositionTarget.TransformToDevice.M22;
            }

            return new double[] { scaleX, scaleY };
        }

        /// <summary>
        /// Same as GetDPIScale times 96, so a scale of 1.25 gives 120 DPI.
        /// </summary>
        public static double[] GetDPI(System.Windows.UIElement element)
        {
            PresentationSource source = PresentationSource.FromVisual(element);
            double scaleX = 0f;
            double scaleY = 0f;

            if (source != null)
            {
                scaleX = source.CompositionTarget.TransformToDevice.M11 * 96;
                scaleY = source.CompositionTarget.TransformToDevice.M22 * 96;
            }

            return new double[] { scaleX, scaleY };
        }

        /// <summary>
        /// Converts the element's desired size to device pixels. Without a presentation source it
        /// uses the transform of a temporary HwndSource that is disposed at once, and it measures
        /// the element with unlimited space if it has no desired size yet.
        /// </summary>
        public Size GetElementPixelSize(System.Windows.UIElement element)
        {
            PresentationSource source = PresentationSource.FromVisual(element);

            System.Windows.Media.Matrix? matrix;

            if (source != null)
            {
                matrix = source.CompositionTarget.TransformToDevice;
            }
            else
            {
                using (var source1 = new HwndSource(new HwndSourceParameters()))
                    matrix = source1.CompositionTarget.TransformToDevice;
            }

            if (element.DesiredSize == default(Size))
                element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            return (Size)matrix.Value.Transform((Vector)element.DesiredSize);
        }

        /// <summary>
        /// Same conversion as above, applied to the given size instead of the element's desired
        /// size.
        /// </summary>
        public Size GetElementPixelSize(System.Windows.UIElement element, Size inSize)
        {
            PresentationSource source = PresentationSource.FromVisual(element);

            System.Windows.Media.Matrix? matrix;

            if (source != null)
            {
                matrix = source.CompositionTarget.TransformToDevice;
            }
            else
            {
                using (var source1 = new HwndSource(new HwndSourceParameters()))
                    matrix = source1.CompositionTarget.TransformToDevice;
            }

            if (inSize == default(Size))
                element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            return (Size)matrix.Value.Transform((Vector)inSize);
        }

        // When the parent window closes, shut down Direct3D.
        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            ShutdownD3D();
        }

        /// <summary>
        /// Loaded can fire more than once, so any earlier image is stopped, unsubscribed and
        /// disposed before a new one replaces it.
        /// </summary>
        private void SlimDXControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            if (DX9Image != null)
            {
                EndRendering();
                DX9Image.IsFrontBufferAvailableChanged -= OnIsFrontBufferAvailableChanged;
                DX9Image.Dispose();
            }

            DX9Image = new ManagedDX9Image();
            DX9Image.IsFrontBufferAvailableChanged += OnIsFrontBufferAvailableChanged;
            x_image.Source = DX9Image;

            if (RenderEngine == null)
            {
                throw new InvalidOperationException("unable to initialize D3D control");
            }

            // Presents whatever SharedTexture the size handler last built; this is null if no size
            // change has created it yet.
            DX9Image.SetBackBuffer(SharedTexture);

            BeginRendering();
        }

        /// <summary>
        /// Only marks a request; the drawing itself happens on the next frame event.
        /// </summary>
        public void Rerender()
        {
            if(RenderEngine != null)
                RenderEngine.CanvasInvalid = true;
            RenderRequest = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Unlike Rerender, this makes OnRendering draw even without a newer request and then queue
        /// one more frame.
        /// </summary>
        public void ForceRerender()
        {
            if (RenderEngine != null)
                RenderEngine.CanvasInvalid = true;
            RenderRequest = DateTime.UtcNow.Ticks;
            ForceRepaint = true;
        }

        /// <summary>
        /// Polls CanvasInvalid every 10 ms until OnRendering clears it or the timeout passes. It
        /// returns true at once when there is no engine and false when the control is hidden.
        /// OnRendering runs on the dispatcher, so a call from that thread blocks it until the
        /// timeout.
        /// </summary>
        public bool AwaitRerender(int timeoutMs = 5000)
        {
            if (RenderEngine == null) return true;
            if (!IsVisible) return false;

            Stopwatch sw = Stopwatch.StartNew();
            while (RenderEngine.CanvasInvalid)
            {
                if (sw.ElapsedMilliseconds > timeoutMs)
                    return false;
                Thread.Sleep(10);
            }
            Thread.Sleep(10);   // Ensure full render
            return true;
        }

        /// <summary>
        /// Runs once per WPF frame while subscribed by BeginRendering.
        /// </summary>
        private void OnRendering(object sender, EventArgs e)
        {
            try
            {
                // Checks only the Visibility property, not whether an ancestor is hidden.
                if (Visibility != Visibility.Visible) return;
                lock (Locker)
                {
                    // With RenderRequest at 1000 and LastRender at 900 a frame is drawn; once
                    // LastRender becomes 1000, frames stop until a newer request arrives.
                    if (RenderRequest > LastRender || ForceRepaint)
                    {
                        // Try-Launch off a frame rendering request if current control is visible
                        LastFrameQuery = RenderEngine.Render();
                        // Invalidate the presentation source, using dirty rectangles
                        if (LastFrameQuery != null)
                        {
                            // A returned query means the frame is done, so the image is marked
                            // dirty, the canvas counted as valid and the request recorded as
                            // drawn.
                            LastFrameQuery.TryFetchResult();
                            DX9Image.Invalidate();
                            RenderEngine.CanvasInvalid = false;
                            LastFrameQuery = null;

                            LastRender = RenderRequest;
                            // Rerender stamps a fresh request, so a forced repaint yields this
                            // frame plus one more before the flag is cleared.
                            if (ForceRepaint)
                            {
                                Rerender();
                                ForceRepaint = false;
                            }
                        }
                        else
                        {
                            // Without a query, LastRender and CanvasInvalid stay unchanged, so the
                            // same request is tried again on the next frame.
                            DX9Image.Invalidate();
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Errors are logged rather than rethrown, so the per-frame handler keeps running
                // after a failed frame.
                Program.Print(Color.Red, "SlimDX", ex.Message + '\n' + ex.StackTrace);
            }
        }

        private void BeginRendering()
        {
            // Subscribes only while the front buffer is available; otherwise
            // OnIsFrontBufferAvailableChanged starts rendering later.
            if (DX9Image.IsFrontBufferAvailable)
            {
                DX9Image.SetBackBuffer(SharedTexture);

                //For non-WPF-handled rendering engine
                CompositionTarget.Rendering += OnRendering;
            }
        }

        private void EndRendering()
        {
            // Removing a handler that was never added has no effect, so this is safe to call
            // repeatedly.
            CompositionTarget.Rendering -= OnRendering;
        }

        private void OnIsFrontBufferAvailableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DX9Image.IsFrontBufferAvailable)
            {
                BeginRendering();
            }
            else
            {
                EndRendering();
            }
        }
    }
}
