using SDL;

namespace QUAVIRA.Host.Sdl.Gpu;

using static SDL.SDL3;

internal sealed unsafe partial class GpuDevice
{
	/// <summary>
	/// One stage of an embedded shader set, "shaders/<paramref name="file"/>.<paramref name="entry"/>" in the
	/// device's format, with the samplers and uniform buffers it binds. It is kept in <c>_shaders</c> until the
	/// pipelines built from it are made.
	/// </summary>
	private SDL_GPUShader* Shader(string file, string entry, SDL_GPUShaderStage stage, uint samplers, uint uniformBuffers)
	{
		string name = "shaders/" + file + "." + entry + Extension(ShaderFormat);
		using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
			?? throw new InvalidOperationException("shader " + name + " is not embedded");
		var code = new byte[stream.Length];
		stream.ReadExactly(code);
		fixed (byte* bytes = code)
		fixed (byte* entryPoint = System.Text.Encoding.UTF8.GetBytes(entry + "\0"))
		{
			var info = new SDL_GPUShaderCreateInfo
			{
				code_size = (nuint)code.Length, code = bytes, entrypoint = entryPoint, format = ShaderFormat, stage = stage,
				num_samplers = samplers, num_uniform_buffers = uniformBuffers,
			};
			SDL_GPUShader* shader = SDL_CreateGPUShader(Device, &info);
			if (shader == null) throw new InvalidOperationException("SDL_CreateGPUShader " + name + ": " + SDL_GetError());
			_shaders.Add((IntPtr)shader);
			return shader;
		}
	}
}
