// Stand-in for SlimDX.Direct3D11: a device that draws nothing. Every call returns a real object
// (context, effects, techniques, passes, variables, buffers, views, states, textures, queries) and
// accepts its input without drawing. Timestamp queries take Stopwatch time when ended; mapping a
// texture or buffer gives a zero-filled stream of its size.
using System.Diagnostics;
using SlimDX.D3DCompiler;
using SlimDX.DXGI;

namespace SlimDX.Direct3D11
{
    public enum DriverType { Hardware = 1 }
    public enum FeatureLevel { Level_11_0 = 0xb000 }
    public enum DeviceCreationFlags { BgraSupport = 32 }
    public enum Feature { Doubles = 0, ComputeShaders = 4 }
    [System.Flags] public enum FormatSupport { None = 0 }
    [System.Flags] public enum BindFlags { None = 0, VertexBuffer = 1, IndexBuffer = 2, ShaderResource = 8, StreamOutput = 16, RenderTarget = 32, DepthStencil = 128 }
    [System.Flags] public enum CpuAccessFlags { None = 0, Write = 0x10000, Read = 0x20000 }
    [System.Flags] public enum ResourceOptionFlags { None = 0, Shared = 2 }
    public enum ResourceUsage { Default = 0, Staging = 3 }
    [System.Flags] public enum DepthStencilClearFlags { Depth = 1, Stencil = 2 }
    public enum PrimitiveTopology { PointList = 1, LineList = 2, TriangleList = 4, LineListWithAdjacency = 10 }
    public enum QueryType { Timestamp = 2, TimestampDisjoint = 3 }
    [System.Flags] public enum QueryFlags { None = 0 }
    public enum MapMode { Read = 1 }
    [System.Flags] public enum MapFlags { None = 0 }
    public enum CullMode { None = 1 }
    public enum FillMode { Solid = 3 }
    public enum BlendOption { Zero = 1, One = 2, SourceAlpha = 5, InverseSourceAlpha = 6 }
    public enum BlendOperation { Add = 1 }
    [System.Flags] public enum ColorWriteMaskFlags { All = 15 }
    public enum ShaderResourceViewDimension { Texture1D = 2, Texture2D = 4 }

    public class Device : ComObject
    {
        public Device(DriverType driverType, DeviceCreationFlags flags, params FeatureLevel[] featureLevels)
        {
            FeatureLevel = featureLevels[0];
            ImmediateContext = new DeviceContext();
        }

        public DeviceContext ImmediateContext { get; }
        public FeatureLevel FeatureLevel { get; }

        public FormatSupport CheckFormatSupport(Format format)
        {
            return FormatSupport.None;
        }

        public int CheckMultisampleQualityLevels(Format format, int sampleCount)
        {
            return 1;
        }

        public bool CheckFeatureSupport(Feature feature)
        {
            return false;
        }

        public Result CheckThreadingSupport(out bool supportsConcurrentResources, out bool supportsCommandLists)
        {
            supportsConcurrentResources = false;
            supportsCommandLists = false;
            return new Result();
        }
    }

    public class DeviceContext : ComObject
    {
        public InputAssemblerWrapper InputAssembler { get; } = new InputAssemblerWrapper();
        public OutputMergerWrapper OutputMerger { get; } = new OutputMergerWrapper();
        public RasterizerWrapper Rasterizer { get; } = new RasterizerWrapper();
        public StreamOutputWrapper StreamOutput { get; } = new StreamOutputWrapper();

        public void ClearRenderTargetView(RenderTargetView view, Color4 color) { }
        public void ClearDepthStencilView(DepthStencilView view, DepthStencilClearFlags flags, float depth, byte stencil) { }
        public void Draw(int vertexCount, int startVertexLocation) { }
        public void DrawIndexed(int indexCount, int startIndexLocation, int baseVertexLocation) { }
        public void DrawAuto() { }
        public void Flush() { }
        public void CopyResource(Resource source, Resource destination) { }
        public void ResolveSubresource(Resource source, int sourceSubresource, Resource destination, int destinationSubresource, Format format) { }
        public void UnmapSubresource(Resource resource, int subresource) { }
        public void Begin(Query query) { }

        // A timestamp query holds the tick count, a disjoint query the tick frequency (not disjoint).
        public void End(Query query)
        {
            long ticks = query.Description.Type == QueryType.Timestamp ? Stopwatch.GetTimestamp() : Stopwatch.Frequency;
            System.BitConverter.TryWriteBytes(query.Data, ticks);
        }

        public T GetData<T>(Query query) where T : struct
        {
            return System.Runtime.InteropServices.MemoryMarshal.Read<T>(query.Data);
        }

        public DataStream GetData(Query query)
        {
            return new DataStream((byte[])query.Data.Clone(), true, false);
        }

        public DataBox MapSubresource(Resource resource, int subresource, MapMode mode, MapFlags flags)
        {
            if (resource is Buffer buffer)
                return new DataBox(buffer.Description.SizeInBytes, new DataStream(buffer.Description.SizeInBytes, true, true));
            Texture2DDescription d = ((Texture2D)resource).Description;
            int rowPitch = d.Width * FormatSize(d.Format);
            return new DataBox(rowPitch, new DataStream((long)rowPitch * d.Height, true, true));
        }

        private static int FormatSize(Format format)
        {
            switch (format)
            {
                case Format.R32G32B32A32_Float: return 16;
                case Format.R32G32_Float: case Format.R32G32_SInt: case Format.D32_Float_S8X24_UInt: return 8;
                case Format.R16_UInt: case Format.R16_SInt: return 2;
                case Format.R8_UInt: return 1;
                default: return 4;
            }
        }
    }

    public class InputAssemblerWrapper
    {
        public InputLayout InputLayout { get; set; }
        public PrimitiveTopology PrimitiveTopology { get; set; }
        public void SetVertexBuffers(int slot, params VertexBufferBinding[] vertexBufferBindings) { }
        public void SetIndexBuffer(Buffer indexBuffer, Format format, int offset) { }
    }

    public class OutputMergerWrapper
    {
        public BlendState BlendState { get; set; }
        public void SetTargets(params RenderTargetView[] renderTargets) { }
        public void SetTargets(DepthStencilView depthStencilView, params RenderTargetView[] renderTargets) { }
    }

    public class RasterizerWrapper
    {
        public RasterizerState State { get; set; }
        public void SetViewports(params Viewport[] viewports) { }
    }

    public class StreamOutputWrapper
    {
        public void SetTargets(params StreamOutputBufferBinding[] bufferBindings) { }
    }

    public struct QueryDescription
    {
        public QueryDescription(QueryType type, QueryFlags flags)
        {
            Type = type;
        }

        public QueryType Type { get; }
    }

    public class Query : ComObject
    {
        public Query(Device device, QueryDescription description)
        {
            Description = description;
            Data = new byte[description.Type == QueryType.Timestamp ? 8 : 16];
        }

        public QueryDescription Description { get; }
        internal byte[] Data { get; }
    }

    public class Resource : ComObject
    {
    }

    public struct BufferDescription
    {
        public BufferDescription(int sizeInBytes, ResourceUsage usage, BindFlags bindFlags, CpuAccessFlags cpuAccessFlags, ResourceOptionFlags optionFlags, int structureByteStride)
        {
            SizeInBytes = sizeInBytes;
            Usage = usage;
            BindFlags = bindFlags;
            CpuAccessFlags = cpuAccessFlags;
            OptionFlags = optionFlags;
            StructureByteStride = structureByteStride;
        }

        public int SizeInBytes { get; set; }
        public ResourceUsage Usage { get; set; }
        public BindFlags BindFlags { get; set; }
        public CpuAccessFlags CpuAccessFlags { get; set; }
        public ResourceOptionFlags OptionFlags { get; set; }
        public int StructureByteStride { get; set; }
    }

    public class Buffer : Resource
    {
        public Buffer(Device device, BufferDescription description)
        {
            Description = description;
        }

        public Buffer(Device device, DataStream data, BufferDescription description)
        {
            Description = description;
        }

        public Buffer(Device device, int sizeInBytes, ResourceUsage usage, BindFlags bindFlags, CpuAccessFlags accessFlags, ResourceOptionFlags optionFlags, int structureByteStride)
            : this(device, new BufferDescription(sizeInBytes, usage, bindFlags, accessFlags, optionFlags, structureByteStride))
        {
        }

        public Buffer(Device device, DataStream data, int sizeInBytes, ResourceUsage usage, BindFlags bindFlags, CpuAccessFlags accessFlags, ResourceOptionFlags optionFlags, int structureByteStride)
            : this(device, new BufferDescription(sizeInBytes, usage, bindFlags, accessFlags, optionFlags, structureByteStride))
        {
        }

        public BufferDescription Description { get; }
    }

    public struct Texture2DDescription
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int MipLevels { get; set; }
        public int ArraySize { get; set; }
        public Format Format { get; set; }
        public SampleDescription SampleDescription { get; set; }
        public ResourceUsage Usage { get; set; }
        public BindFlags BindFlags { get; set; }
        public CpuAccessFlags CpuAccessFlags { get; set; }
        public ResourceOptionFlags OptionFlags { get; set; }
    }

    public class Texture2D : Resource
    {
        public Texture2D(Device device, Texture2DDescription description)
        {
            Description = description;
        }

        public Texture2D(Device device, Texture2DDescription description, DataRectangle data)
        {
            Description = description;
        }

        public Texture2DDescription Description { get; }
    }

    public struct Texture1DDescription
    {
        public int Width { get; set; }
        public int MipLevels { get; set; }
        public int ArraySize { get; set; }
        public Format Format { get; set; }
        public ResourceUsage Usage { get; set; }
        public BindFlags BindFlags { get; set; }
        public CpuAccessFlags CpuAccessFlags { get; set; }
        public ResourceOptionFlags OptionFlags { get; set; }
    }

    public class Texture1D : Resource
    {
        public Texture1D(Device device, Texture1DDescription description, DataStream data)
        {
            Description = description;
        }

        public Texture1DDescription Description { get; }
    }

    public struct ShaderResourceViewDescription
    {
        public Format Format { get; set; }
        public ShaderResourceViewDimension Dimension { get; set; }
        public int MipLevels { get; set; }
        public int MostDetailedMip { get; set; }
    }

    public class ShaderResourceView : ComObject
    {
        public ShaderResourceView(Device device, Resource resource, ShaderResourceViewDescription description) { }
    }

    public class RenderTargetView : ComObject
    {
        public RenderTargetView(Device device, Resource resource) { }
    }

    public class DepthStencilView : ComObject
    {
        public DepthStencilView(Device device, Resource resource) { }
    }

    public struct RenderTargetBlendDescription
    {
        public bool BlendEnable { get; set; }
        public BlendOption SourceBlend { get; set; }
        public BlendOption DestinationBlend { get; set; }
        public BlendOperation BlendOperation { get; set; }
        public BlendOption SourceBlendAlpha { get; set; }
        public BlendOption DestinationBlendAlpha { get; set; }
        public BlendOperation BlendOperationAlpha { get; set; }
        public ColorWriteMaskFlags RenderTargetWriteMask { get; set; }
    }

    public struct BlendStateDescription
    {
        private RenderTargetBlendDescription[] renderTargets;

        public bool AlphaToCoverageEnable { get; set; }
        public bool IndependentBlendEnable { get; set; }
        public RenderTargetBlendDescription[] RenderTargets => renderTargets ??= new RenderTargetBlendDescription[8];
    }

    public class BlendState : ComObject
    {
        public static BlendState FromDescription(Device device, BlendStateDescription description)
        {
            return new BlendState();
        }
    }

    public struct RasterizerStateDescription
    {
        public CullMode CullMode { get; set; }
        public FillMode FillMode { get; set; }
    }

    public class RasterizerState : ComObject
    {
        public static RasterizerState FromDescription(Device device, RasterizerStateDescription description)
        {
            return new RasterizerState();
        }
    }

    public struct Viewport
    {
        public Viewport(float x, float y, float width, float height, float minZ, float maxZ) { }
    }

    public struct VertexBufferBinding
    {
        public VertexBufferBinding(Buffer vertexBuffer, int stride, int offset) { }
    }

    public struct StreamOutputBufferBinding
    {
        public StreamOutputBufferBinding(Buffer streamOutputBuffer, int offset) { }
    }

    public struct InputElement
    {
        public InputElement(string name, int index, Format format, int offset, int slot) { }
    }

    public class InputLayout : ComObject
    {
        public InputLayout(Device device, ShaderSignature shaderSignature, InputElement[] elements) { }
    }

    public class PixelShader : ComObject
    {
    }

    // Every technique has one pass and every variable is valid, so the callers' loops and checks run.
    public class Effect : ComObject
    {
        public Effect(Device device, ShaderBytecode data) { }

        public EffectTechnique GetTechniqueByName(string name)
        {
            return new EffectTechnique();
        }

        public EffectVariable GetVariableByName(string name)
        {
            return new EffectVariable();
        }
    }

    public struct EffectTechniqueDescription
    {
        public int PassCount { get; set; }
    }

    public class EffectTechnique
    {
        public bool IsValid => true;
        public EffectTechniqueDescription Description => new EffectTechniqueDescription { PassCount = 1 };

        public EffectPass GetPassByIndex(int index)
        {
            return new EffectPass();
        }
    }

    public struct EffectPassDescription
    {
        public ShaderSignature Signature { get; set; }
    }

    public class EffectPass
    {
        public EffectPassDescription Description => new EffectPassDescription { Signature = new ShaderSignature() };

        public Result Apply(DeviceContext context)
        {
            return new Result();
        }
    }

    public class EffectVariable
    {
        public bool IsValid => true;
        public EffectScalarVariable AsScalar() => new EffectScalarVariable();
        public EffectVectorVariable AsVector() => new EffectVectorVariable();
        public EffectResourceVariable AsResource() => new EffectResourceVariable();
    }

    public class EffectScalarVariable : EffectVariable
    {
        public Result Set(float value) => new Result();
        public Result Set(int value) => new Result();
    }

    public class EffectVectorVariable : EffectVariable
    {
        public Result Set(Vector2 value) => new Result();
        public Result Set(Vector4 value) => new Result();
        public Result Set(Color4 value) => new Result();
    }

    public class EffectResourceVariable : EffectVariable
    {
        public Result SetResource(ShaderResourceView view) => new Result();
    }
}
