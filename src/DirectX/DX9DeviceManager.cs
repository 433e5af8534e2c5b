using System;
using System.Runtime.InteropServices;
using SlimDX.Direct3D9;

namespace GURU2.DirectX
{
    /// <summary>
    /// The one Direct3D9Ex device that the WPF images share, created by the first Create and freed
    /// by the last Free, and the Direct3D 9 view of the current shared Direct3D 11 back buffer.
    /// </summary>
    internal static class DX9DeviceManager
    {
        private static Direct3DEx Context;
        private static DeviceEx Device;
        private static int Users;

        public static Texture SharedTexture { get; private set; }

        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();

        public static void Create()
        {
            if (Users++ > 0) return;
            Context = new Direct3DEx();
            PresentParameters pp = new PresentParameters()
            {
                Windowed = true,
                SwapEffect = SwapEffect.Discard,
                DeviceWindowHandle = GetDesktopWindow(),
                PresentationInterval = PresentInterval.Default
            };
            Device = new DeviceEx(Context, 0, DeviceType.Hardware, IntPtr.Zero,
                CreateFlags.HardwareVertexProcessing | CreateFlags.Multithreaded | CreateFlags.FpuPreserve, pp);
        }

        public static void Free()
        {
            if (Users == 0 || --Users > 0) return;
            DisposeSharedTexture();
            Device.Dispose();
            Context.Dispose();
            Device = null;
            Context = null;
        }

        /// <summary>Opens the texture (created with the Shared option) through its shared handle.</summary>
        public static void CreateSharedTexture(SlimDX.Direct3D11.Texture2D Texture)
        {
            IntPtr handle;
            using (SlimDX.DXGI.Resource resource = new SlimDX.DXGI.Resource(Texture))
            {
                handle = resource.SharedHandle;
            }
            // A zero handle would make Direct3D 9 create a new, unshared texture, so none is opened
            // and SharedTexture stays null.
            if (handle == IntPtr.Zero)
                return;
            SharedTexture = new Texture(Device, Texture.Description.Width, Texture.Description.Height, 1,
                Usage.RenderTarget, Format.A8R8G8B8, Pool.Default, ref handle);
        }

        public static void DisposeSharedTexture()
        {
            SharedTexture?.Dispose();
            SharedTexture = null;
        }
    }
}
