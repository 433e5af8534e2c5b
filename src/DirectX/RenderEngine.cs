/*
 * Abstract base for engines that draw for D3DControl: subclasses implement Render and return a
 * FrameQuerySet, or null when no frame completed, and Reinitialize records the target pixel size.
 * Disposal follows the standard pattern: Dispose(true) releases the Device, the finalizer runs
 * only DisposeUnmanaged, and Disposed makes repeated calls do nothing.
 */
using System;

using Device = SlimDX.Direct3D11.Device;


namespace GURU2.DirectX
{
    public abstract class RenderEngine : IDisposable
    {
        /// <summary>
        /// D3DControl sets this when a frame is requested and clears it once Render returns a
        /// query.
        /// </summary>
        public bool CanvasInvalid = false;

        private bool Disposed;

        public Device Device { get; set; }
        public int TextureWidth { get; set; }
        public int TextureHeight { get; set; }

        protected D3DControl Control { get; set; }

        public virtual void Reinitialize(int width, int height)
        {
            // Zero or negative sizes throw, so callers must filter them out first.
            if (width <= 0) throw new ArgumentOutOfRangeException();
            if (height <= 0) throw new ArgumentOutOfRangeException();

            TextureWidth = width;
            TextureHeight = height;
        }
        public abstract GURU2.Rendering.FrameQuerySet Render();

        protected virtual void DisposeManaged()
        {
            if (Device != null)
            {
                Device.Dispose();
                Device = null;
            }
        }

        protected virtual void DisposeUnmanaged() { }

        ~RenderEngine()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (Disposed)
                return;

            if (disposing)
            {
                DisposeManaged();
            }

            DisposeUnmanaged();

            Disposed = true;
        }
    }
}
