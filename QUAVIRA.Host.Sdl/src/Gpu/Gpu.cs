using System.Runtime.InteropServices;
using SDL;
using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Host.Sdl.Gpu;

using static SDL.SDL3;

/// <summary>
/// An SDL_GPUDevice with its window's swapchain, the samplers and the graphics pipelines the
/// host draws with.
/// </summary>
internal sealed unsafe partial class GpuDevice : IDisposable
{
	/// <summary>Depth format of the targets.</summary>
	public const SDL_GPUTextureFormat DepthFormat = SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_D32_FLOAT;
	/// <summary>Format of the per-pixel triangle-id target.</summary>
	public const SDL_GPUTextureFormat PickFormat = SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_R32_UINT;
	private readonly List<IntPtr> _shaders = [];

	/// <summary>The swapchain's present mode, or "no window".</summary>
	public string PresentMode { get; private init; } = "no window";

	private GpuDevice(SDL_GPUDevice* device, SDL_Window* window, SDL_GPUTextureFormat colour, SDL_GPUSampleCount samples,
		SDL_GPUShaderFormat format)
	{
		Device = device;
		ShaderFormat = format;
		Window = window;
		ColorFormat = colour;
		Samples = samples;
		// "?" stands in when SDL reports no driver name.
		Driver = SDL_GetGPUDeviceDriver(device) ?? "?";
		Repeat = Sampler(SDL_GPUFilter.SDL_GPU_FILTER_LINEAR, SDL_GPUSamplerAddressMode.SDL_GPU_SAMPLERADDRESSMODE_REPEAT, 8);
		Clamp = Sampler(SDL_GPUFilter.SDL_GPU_FILTER_LINEAR, SDL_GPUSamplerAddressMode.SDL_GPU_SAMPLERADDRESSMODE_CLAMP_TO_EDGE, 0);
		Nearest = Sampler(SDL_GPUFilter.SDL_GPU_FILTER_NEAREST, SDL_GPUSamplerAddressMode.SDL_GPU_SAMPLERADDRESSMODE_CLAMP_TO_EDGE, 0);
		const SDL_GPUShaderStage VS = SDL_GPUShaderStage.SDL_GPU_SHADERSTAGE_VERTEX;
		const SDL_GPUShaderStage FS = SDL_GPUShaderStage.SDL_GPU_SHADERSTAGE_FRAGMENT;
		SDL_GPUShader* wideVs = Shader("world", "VSMain", VS, 0, 2), waterVs = Shader("world", "VSWater", VS, 0, 2);
		SDL_GPUShader* wide = Shader("world", "PSMain", FS, 2, 2), water = Shader("world", "PSWater", FS, 0, 2);
		SDL_GPUShader* pick = Shader("world", "PSPick", FS, 1, 2);
		SDL_GPUShader* skyVs = Shader("sky", "VSSky", VS, 0, 0), skyPs = Shader("sky", "PSSky", FS, 5, 1);
		SDL_GPUShader* canvasVs = Shader("canvas", "VSCanvas", VS, 0, 1), canvas = Shader("canvas", "PSCanvas", FS, 1, 0);
		SDL_GPUShader* canvasSharp = Shader("canvas", "PSSharp", FS, 1, 0), canvasFsr = Shader("fsr", "PSFsr", FS, 1, 0);
		var pipelines = new PipelineBuilder(device);
		Opaque = pipelines.Create(wideVs, wide, VertexKind.World, colour, samples, Depth.TestAndWrite, false, false, true, false);
		// The eighth argument is true only when multisampling is on, so at one sample Masked is
		// built with the same arguments as Opaque.
		Masked = pipelines.Create(wideVs, wide, VertexKind.World, colour, samples, Depth.TestAndWrite,
			false, samples != SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_1, true, false);
		Translucent = pipelines.Create(wideVs, wide, VertexKind.World, colour, samples, Depth.Test, true, false, true, false);
		Water = pipelines.Create(waterVs, water, VertexKind.World, colour, samples, Depth.Test, true, false, true, false);
		Sky = pipelines.Create(skyVs, skyPs, VertexKind.None, colour, samples, Depth.None, false, false, true, false);
		// The triangle-id target must be single-sampled PickFormat with a depth attachment,
		// whatever Samples is, because this pipeline is built for exactly that.
		Pick = pipelines.Create(wideVs, pick, VertexKind.World, PickFormat, SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_1, Depth.TestAndWrite, false, false, true, false);
		// Canvas pipelines always use one sample and no depth, so they can only draw into a
		// single-sampled target.
		Canvas = pipelines.Create(canvasVs, canvas, VertexKind.Canvas, colour, SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_1, Depth.None, true, false, false, false);
		CanvasSubtract = pipelines.Create(canvasVs, canvas, VertexKind.Canvas, colour, SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_1, Depth.None, false, false, false, true);
		CanvasSharp = pipelines.Create(canvasVs, canvasSharp, VertexKind.Canvas, colour, SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_1, Depth.None, true, false, false, false);
		CanvasFsr = pipelines.Create(canvasVs, canvasFsr, VertexKind.Canvas, colour, SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_1, Depth.None, true, false, false, false);
		// Pipelines are built from these shaders, so each shader is released only after every
		// Create call is done. This loop leaves the list empty.
		foreach (IntPtr shader in _shaders) SDL_ReleaseGPUShader(device, (SDL_GPUShader*)shader);
		_shaders.Clear();
	}

	/// <summary>The device.</summary>
	public SDL_GPUDevice* Device { get; }
	/// <summary>The window it presents into, null in the headless one.</summary>
	public SDL_Window* Window { get; }
	/// <summary>The live colour target's format (the swapchain's, or BGRA8 headless).</summary>
	public SDL_GPUTextureFormat ColorFormat { get; }
	/// <summary>Hardware MSAA sample count of the scene pipelines (1 when unsupported).</summary>
	public SDL_GPUSampleCount Samples { get; }
	/// <summary>The backend's name, as SDL reports it.</summary>
	public string Driver { get; }
	/// <summary>True for a windowed device presenting with vsync.</summary>
	public bool WaitsForRefresh { get; private init; }
	/// <summary>Format of the embedded shader blobs this device takes (DXIL or SPIR-V).</summary>
	public SDL_GPUShaderFormat ShaderFormat { get; }
	/// <summary>Wrap-repeat, trilinear, 8x anisotropic.</summary>
	public SDL_GPUSampler* Repeat { get; }
	/// <summary>Clamp-to-edge, trilinear, no anisotropy.</summary>
	public SDL_GPUSampler* Clamp { get; }
	/// <summary>Clamp-to-edge, nearest filtering.</summary>
	public SDL_GPUSampler* Nearest { get; }
	/// <summary>Opaque scene surfaces: depth test and write.</summary>
	public SDL_GPUGraphicsPipeline* Opaque { get; }
	/// <summary>Cutout surfaces: depth test and write.</summary>
	public SDL_GPUGraphicsPipeline* Masked { get; }
	/// <summary>The sky, without depth.</summary>
	public SDL_GPUGraphicsPipeline* Sky { get; }
	/// <summary>Blended surfaces: depth test without write.</summary>
	public SDL_GPUGraphicsPipeline* Translucent { get; }
	/// <summary>Blended canvas drawing over the target.</summary>
	public SDL_GPUGraphicsPipeline* Canvas { get; }
	/// <summary>Water: blended, depth test without write.</summary>
	public SDL_GPUGraphicsPipeline* Water { get; }
	/// <summary>The scene into the single-sampled triangle-id target.</summary>
	public SDL_GPUGraphicsPipeline* Pick { get; }
	/// <summary>Blended canvas drawing with the sharp pixel shader.</summary>
	public SDL_GPUGraphicsPipeline* CanvasSharp { get; }
	/// <summary>Blended canvas drawing with the FSR pixel shader.</summary>
	public SDL_GPUGraphicsPipeline* CanvasFsr { get; }
	/// <summary>A canvas pipeline for subtractive drawing.</summary>
	public SDL_GPUGraphicsPipeline* CanvasSubtract { get; }

	/// <summary>Opens the device, preferring Vulkan when no driver is forced by hint and SPIR-V shaders
	/// are embedded; null, with the reason, when that fails.</summary>
	public static GpuDevice? TryCreate(SDL_Window* window, int msaa, bool vsync, out string why)
	{
		// This is a bitmask of the formats whose blobs are embedded. It can be DXIL, SPIR-V or
		// both, and zero means none.
		SDL_GPUShaderFormat builtIn = (Embedded(SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_DXIL) ? SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_DXIL : 0)
			| (Embedded(SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_SPIRV) ? SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_SPIRV : 0);
		if (builtIn == 0) { why = "the host was built without its shaders (no dxc.exe: see QUAVIRA.Host.Sdl.csproj)"; return null; }
		SDL_GPUDevice* device = null;
		// Vulkan first unless a driver is forced by hint.
		if (string.IsNullOrEmpty(SDL_GetHint(SDL_HINT_GPU_DRIVER)) && Embedded(SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_SPIRV))
			unsafe
			{
				// SDL takes a C string, so the UTF-8 literal carries its own terminator.
				fixed (byte* vulkan = "vulkan\0"u8)
					device = SDL_CreateGPUDevice(SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_SPIRV, false, vulkan);
			}
		// This runs when Vulkan was skipped or failed. SDL then picks any backend that accepts one
		// of the embedded formats.
		if (device == null) device = SDL_CreateGPUDevice(builtIn, false, (byte*)null);
		if (device == null) { why = "SDL_CreateGPUDevice: " + SDL_GetError(); return null; }
		// DXIL is used only when both the device and the build have it. Otherwise SPIR-V is used.
		SDL_GPUShaderFormat format = ((int)SDL_GetGPUShaderFormats(device) & (int)SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_DXIL & (int)builtIn) != 0
			? SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_DXIL : SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_SPIRV;
		// This is the headless colour format. A windowed device replaces it with the swapchain's
		// format.
		SDL_GPUTextureFormat colour = SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_B8G8R8A8_UNORM;
		string presentMode = "no window";
		if (window != null)
		{
			// On failure the device is destroyed here, since nothing else owns it yet.
			if (!SDL_ClaimWindowForGPUDevice(device, window))
			{ why = "SDL_ClaimWindowForGPUDevice: " + SDL_GetError(); SDL_DestroyGPUDevice(device); return null; }
			// Without vsync: immediate where the backend offers it, else Mailbox.
			SDL_GPUPresentMode mode = vsync ? SDL_GPUPresentMode.SDL_GPU_PRESENTMODE_VSYNC
				: SDL_WindowSupportsGPUPresentMode(device, window, SDL_GPUPresentMode.SDL_GPU_PRESENTMODE_IMMEDIATE)
					? SDL_GPUPresentMode.SDL_GPU_PRESENTMODE_IMMEDIATE : SDL_GPUPresentMode.SDL_GPU_PRESENTMODE_MAILBOX;
			SDL_SetGPUSwapchainParameters(device, window, SDL_GPUSwapchainComposition.SDL_GPU_SWAPCHAINCOMPOSITION_SDR, mode);
			// For example, SDL_GPU_PRESENTMODE_MAILBOX becomes "mailbox".
			presentMode = mode.ToString().Replace("SDL_GPU_PRESENTMODE_", "", StringComparison.Ordinal).ToLowerInvariant();
			// This is read after the swapchain parameters are set, because the composition decides
			// the swapchain's format.
			colour = SDL_GetGPUSwapchainTextureFormat(device, window);
		}
		// The sample count is checked against the final colour format, so it has to come after the
		// swapchain format is known.
		SDL_GPUSampleCount samples = SampleCount(device, colour, msaa);
		why = string.Empty;
		return new GpuDevice(device, window, colour, samples, format) { PresentMode = presentMode, WaitsForRefresh = window != null && vsync };
	}

	/// <summary>
	/// The presence of one resource, for example "shaders/world.VSMain.spv", is taken to mean the
	/// whole set for that format is embedded.
	/// </summary>
	private static bool Embedded(SDL_GPUShaderFormat format) =>
		System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceInfo("shaders/world.VSMain" + Extension(format)) is not null;

	/// <summary>
	/// Every format other than SPIR-V maps to ".dxil".
	/// </summary>
	private static string Extension(SDL_GPUShaderFormat format) =>
		format == SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_SPIRV ? ".spv" : ".dxil";

	private static SDL_GPUSampleCount SampleCount(SDL_GPUDevice* device, SDL_GPUTextureFormat colour, int asked)
	{
		// The counts are tried from largest to smallest, and a count is kept only if both the
		// colour and the depth format support it. With asked = 6, 8 is skipped and 4 is tried
		// first. With asked at 1 or below, the result is one sample.
		foreach (var (number, count) in new[] { (8, SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_8), (4, SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_4), (2, SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_2) })
			if (number <= asked && SDL_GPUTextureSupportsSampleCount(device, colour, count)
				&& SDL_GPUTextureSupportsSampleCount(device, DepthFormat, count)) return count;
		return SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_1;
	}

	/// <summary>The sample count as a number, 1, 2, 4 or 8.</summary>
	public int SampleNumber => Samples switch
	{
		SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_8 => 8,
		SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_4 => 4,
		SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_2 => 2,
		_ => 1,
	};

	/// <summary>(Acquire, submit+wait) milliseconds of the last frame.</summary>
	public (double Acquire, double SubmitWait) LastWaits { get; private set; }

	/// <summary>Waits for the next free swapchain image; null when none was acquired.</summary>
	public SDL_GPUTexture* AcquireSwapchain(SDL_GPUCommandBuffer* commands, out uint width, out uint height)
	{
		SDL_GPUTexture* texture;
		uint acquiredWidth, acquiredHeight;
		long start = System.Diagnostics.Stopwatch.GetTimestamp();
		// The timing includes any wait for a free image.
		bool ok = SDL_WaitAndAcquireGPUSwapchainTexture(commands, Window, &texture, &acquiredWidth, &acquiredHeight);
		// SubmitWait is reset to 0 so this frame never reports the previous frame's submit time.
		LastWaits = (System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds, 0);
		width = acquiredWidth;
		height = acquiredHeight;
		// The result is null on failure. It can also be null when SDL succeeds without giving an
		// image, so callers must check for null either way.
		return ok ? texture : null;
	}

	/// <summary>Submits the commands and waits on their fence.</summary>
	public void SubmitAndWait(SDL_GPUCommandBuffer* commands)
	{
		SDL_GPUFence* fenceAddress = SDL_SubmitGPUCommandBufferAndAcquireFence(commands);
		// Timing starts after submission, so it measures only the fence wait.
		long start = System.Diagnostics.Stopwatch.GetTimestamp();
		SDL_WaitForGPUFences(Device, true, &fenceAddress, 1);
		// The Acquire time recorded for this frame is kept.
		LastWaits = (LastWaits.Acquire, System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds);
		// The fence is released after the wait and is not used again.
		SDL_ReleaseGPUFence(Device, fenceAddress);
	}

	/// <summary>Creates a 2D texture.</summary>
	public SDL_GPUTexture* Texture(SDL_GPUTextureFormat format, SDL_GPUTextureUsageFlags usage, uint width, uint height,
		uint levels = 1, SDL_GPUSampleCount samples = SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_1)
	{
		var info = new SDL_GPUTextureCreateInfo { type = SDL_GPUTextureType.SDL_GPU_TEXTURETYPE_2D, format = format, usage = usage,
			width = width, height = height, layer_count_or_depth = 1, num_levels = levels, sample_count = samples };
		SDL_GPUTexture* texture = SDL_CreateGPUTexture(Device, &info);
		// Failure throws rather than returning null, so callers never see a null texture.
		if (texture == null) throw new InvalidOperationException("SDL_CreateGPUTexture: " + SDL_GetError());
		return texture;
	}

	/// <summary>Creates a buffer (at least 4 bytes).</summary>
	public SDL_GPUBuffer* Buffer(SDL_GPUBufferUsageFlags usage, uint size)
	{
		// Sizes below 4 are raised to 4. For example, 0 and 2 become 4, while 16 stays 16.
		var info = new SDL_GPUBufferCreateInfo { usage = usage, size = Math.Max(size, 4) };
		SDL_GPUBuffer* buffer = SDL_CreateGPUBuffer(Device, &info);
		if (buffer == null) throw new InvalidOperationException("SDL_CreateGPUBuffer: " + SDL_GetError());
		return buffer;
	}

	private SDL_GPUSampler* Sampler(SDL_GPUFilter filter, SDL_GPUSamplerAddressMode address, float anisotropy)
	{
		// The mip mode follows the filter. Anisotropy is enabled only above 1, so Repeat (8) has
		// it and Clamp and Nearest (0) do not. A max_lod of 1000 leaves every mip level usable.
		var info = new SDL_GPUSamplerCreateInfo
		{
			min_filter = filter, mag_filter = filter,
			mipmap_mode = filter == SDL_GPUFilter.SDL_GPU_FILTER_LINEAR
				? SDL_GPUSamplerMipmapMode.SDL_GPU_SAMPLERMIPMAPMODE_LINEAR : SDL_GPUSamplerMipmapMode.SDL_GPU_SAMPLERMIPMAPMODE_NEAREST,
			address_mode_u = address, address_mode_v = address, address_mode_w = address,
			max_anisotropy = anisotropy, enable_anisotropy = anisotropy > 1,
			min_lod = 0, max_lod = 1000,
		};
		return SDL_CreateGPUSampler(Device, &info);
	}

	/// <summary>Idles the device and releases everything it owns (also the window's claim).</summary>
	public void Dispose()
	{
		// The device is idled first so no submitted work still uses what is released below.
		SDL_WaitForGPUIdle(Device);
		SDL_GPUGraphicsPipeline*[] pipelines = new SDL_GPUGraphicsPipeline*[] { Opaque, Masked, Translucent, Water, Sky, Pick, Canvas, CanvasSubtract, CanvasSharp, CanvasFsr };
		foreach (SDL_GPUGraphicsPipeline* p in pipelines) SDL_ReleaseGPUGraphicsPipeline(Device, p);
		SDL_ReleaseGPUSampler(Device, Repeat);
		SDL_ReleaseGPUSampler(Device, Clamp);
		SDL_ReleaseGPUSampler(Device, Nearest);
		// The window's claim is released before the device is destroyed.
		if (Window != null) SDL_ReleaseWindowFromGPUDevice(Device, Window);
		SDL_DestroyGPUDevice(Device);
	}
}

/// <summary>One drawn part of a <see cref="GpuMesh"/>: its index range and vertex offset, its
/// textures, style and facing, its bounding sphere and its group.</summary>
internal readonly record struct GpuPart(uint FirstIndex, uint IndexCount, int VertexOffset,
	IntPtr Texture, IntPtr Lightmap, MeshStyle Style, Facing Facing, System.Numerics.Vector3 Centre, float Radius,
	int Group);

/// <summary>A mesh's vertex and index buffers and its parts.</summary>
internal sealed record GpuMesh(IntPtr Vertices, IntPtr Indices, GpuPart[] Parts);
