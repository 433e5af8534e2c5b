// Stand-in for SlimDX.DXGI: the formats, sample description and resource view the renderer names; no DXGI
// behind them, so no resource has a shared handle.
namespace SlimDX.DXGI
{
    public enum Format
    {
        R32G32B32A32_Float = 2,
        R32G32_Float = 16,
        R32G32_SInt = 18,
        D32_Float_S8X24_UInt = 20,
        R32_Float = 41,
        R32_UInt = 42,
        R32_SInt = 43,
        R16_UInt = 57,
        R16_SInt = 59,
        R8_UInt = 62,
        B8G8R8A8_UNorm = 87
    }

    public struct SampleDescription
    {
        public SampleDescription(int count, int quality)
        {
        }
    }

    public class Resource : ComObject
    {
        public Resource(ComObject resource)
        {
        }

        public System.IntPtr SharedHandle => System.IntPtr.Zero;
    }
}
