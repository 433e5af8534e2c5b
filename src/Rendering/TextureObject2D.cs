using System;
using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using Device = SlimDX.Direct3D11.Device;

namespace GURU2.Rendering
{
    /// <summary>
    /// One 2-D float texture and its shader view. A float[,] is laid out with its first index as
    /// x (the texture width) and its second as y (the rows).
    /// </summary>
    public class TextureObject2D : IDisposable
    {
        public Device Device;
        public Texture2D Texture;
        public ShaderResourceView TextureSRV;
        public DataStream TextureStream;
        public DataRectangle TextureRectangle;
        public int RayLength;

        public TextureObject2D()
        {
        }

        /// <summary>Single-channel R32_Float texture.</summary>
        public TextureObject2D(float[,] Data)
            : this(1, Data)
        {
        }

        /// <summary>Four channels packed into one RGBA float texture; all arrays have the same size.</summary>
        public TextureObject2D(float[,] R, float[,] G, float[,] B, float[,] A)
            : this(4, R, G, B, A)
        {
        }

        private TextureObject2D(int Channels, params float[][,] Planes)
        {
            int width = Planes[0].GetLength(0);
            int height = Planes[0].GetLength(1);
            float[] values = new float[width * height * Channels];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    for (int c = 0; c < Channels; c++)
                        values[(y * width + x) * Channels + c] = Planes[c][x, y];
            Create(Renderer.device, values, width, height, Channels == 4 ? Format.R32G32B32A32_Float : Format.R32_Float);
        }

        /// <summary>Rays rows of Gates values each, row-major.</summary>
        public static TextureObject2D FromSweepData(float[] Data, int Rays, int Gates)
        {
            TextureObject2D result = new TextureObject2D();
            result.Create(Renderer.device, Data, Gates, Rays, Format.R32_Float);
            return result;
        }

        private void Create(Device device, float[] values, int width, int height, Format format)
        {
            Texture2DDescription desc = new Texture2DDescription()
            {
                ArraySize = 1,
                BindFlags = BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = format,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                Usage = ResourceUsage.Default,
                Width = width,
                Height = height,
                SampleDescription = new SampleDescription(1, 0)
            };
            Device = device;
            RayLength = width;
            // The values are copied when the texture is created.
            using (DataStream stream = new DataStream(values, true, true))
            {
                Texture = new Texture2D(device, desc, new DataRectangle(values.Length / height * sizeof(float), stream));
            }
            TextureSRV = CreateView(device, Texture);
        }

        private static ShaderResourceView CreateView(Device device, Texture2D texture)
        {
            return new ShaderResourceView(device, texture, new ShaderResourceViewDescription
            {
                Format = texture.Description.Format,
                Dimension = ShaderResourceViewDimension.Texture2D,
                MipLevels = texture.Description.MipLevels,
                MostDetailedMip = 0
            });
        }

        /// <summary>A copy on the GPU with its own texture and view, so disposing either leaves the other intact.</summary>
        public TextureObject2D Clone()
        {
            Texture2D copy = new Texture2D(Device, Texture.Description);
            Device.ImmediateContext.CopyResource(Texture, copy);
            return new TextureObject2D() { Device = Device, Texture = copy, TextureSRV = CreateView(Device, copy), RayLength = RayLength };
        }

        public long GetMemoryUsageBytes()
        {
            Texture2DDescription d = Texture.Description;
            return (long)d.Width * d.Height * (d.Format == Format.R32G32B32A32_Float ? 16 : 4);
        }

        public void Dispose()
        {
            TextureSRV?.Dispose();
            Texture?.Dispose();
            TextureStream?.Dispose();
        }
    }
}
