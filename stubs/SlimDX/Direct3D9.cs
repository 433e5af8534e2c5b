// Stand-in for SlimDX.Direct3D9: the Direct3D9Ex device and shared texture the WPF interop names.
// No Direct3D 9 exists here; objects hold their descriptions and have no native pointer.
using System;

namespace SlimDX.Direct3D9
{
    public enum DeviceType { Hardware = 1 }
    [Flags] public enum CreateFlags { FpuPreserve = 0x2, Multithreaded = 0x4, HardwareVertexProcessing = 0x40 }
    public enum SwapEffect { Discard = 1 }
    [Flags] public enum PresentInterval { Default = 0 }
    [Flags] public enum Usage { RenderTarget = 1 }
    public enum Format { A8R8G8B8 = 21 }
    public enum Pool { Default = 0 }

    public class Direct3DEx : ComObject
    {
    }

    public class PresentParameters
    {
        public bool Windowed { get; set; }
        public SwapEffect SwapEffect { get; set; }
        public IntPtr DeviceWindowHandle { get; set; }
        public PresentInterval PresentationInterval { get; set; }
    }

    public class DeviceEx : ComObject
    {
        public DeviceEx(Direct3DEx direct3D, int adapter, DeviceType deviceType, IntPtr controlHandle, CreateFlags createFlags, params PresentParameters[] presentParameters)
        {
        }
    }

    public class Surface : ComObject
    {
    }

    public class Texture : ComObject
    {
        public Texture(DeviceEx device, int width, int height, int levelCount, Usage usage, Format format, Pool pool, ref IntPtr sharedHandle)
        {
        }

        public Surface GetSurfaceLevel(int level)
        {
            return new Surface();
        }
    }
}
