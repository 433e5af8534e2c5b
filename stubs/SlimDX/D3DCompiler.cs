// Stand-in for SlimDX.D3DCompiler: no HLSL compiler here. Compile returns empty bytecode; bytecode
// wraps the given stream; a shader signature is an empty token for InputLayout.
namespace SlimDX.D3DCompiler
{
    public enum ShaderFlags
    {
        None = 0
    }

    public enum EffectFlags
    {
        None = 0
    }

    public class ShaderBytecode : ComObject
    {
        public ShaderBytecode(DataStream data)
        {
            Data = data;
        }

        public DataStream Data { get; }

        public static ShaderBytecode Compile(string shaderSource, string entryPoint, string profile, ShaderFlags shaderFlags, EffectFlags effectFlags)
        {
            return new ShaderBytecode(new DataStream(0, true, true));
        }
    }

    public class ShaderSignature
    {
    }
}
