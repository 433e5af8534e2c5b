/*
 * Uploads a byte or float array to the GPU as a one-dimensional texture with a single mip level,
 * and creates the view that shaders read it through. Both FromArray overloads pick the format from
 * the element type and pass the array to Create, which sizes the texture to the array length.
 * Renderer.device must exist before either overload is called.
 */
using System;
using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.DXGI;

namespace GURU2.Rendering
{
    /// <summary>One 1-D texture (R8_UInt from bytes, R32_Float from floats) and its shader view.</summary>
    public class TextureObject1D
    {
        private Texture1D Texture;
        public ShaderResourceView TextureSRV;

        public static TextureObject1D FromArray(byte[] Values)
        {
            // R8_UInt makes shaders read whole numbers from 0 to 255, not normalised values.
            return Create(Values, Values.Length, Format.R8_UInt);
        }

        public static TextureObject1D FromArray(float[] Values)
        {
            return Create(Values, Values.Length, Format.R32_Float);
        }

        private static TextureObject1D Create(Array values, int width, Format format)
        {
            Texture1DDescription desc = new Texture1DDescription()
            {
                ArraySize = 1,
                BindFlags = BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = format,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                Usage = ResourceUsage.Default,
                Width = width
            };
            TextureObject1D result = new TextureObject1D();
            // Wraps the array as the texture's initial contents; the stream is only needed while
            // the texture is created.
            using (DataStream stream = new DataStream(values, true, true))
            {
                result.Texture = new Texture1D(Renderer.device, desc, stream);
            }
            result.TextureSRV = new ShaderResourceView(Renderer.device, result.Texture, new ShaderResourceViewDescription
            {
                Format = format,
                Dimension = ShaderResourceViewDimension.Texture1D,
                MipLevels = 1,
                MostDetailedMip = 0
            });
            return result;
        }
    }
}
