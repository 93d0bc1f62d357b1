/*
 * Collects buffer and texture uploads during a frame in one growing byte array, then Flush moves
 * all of it to the GPU. Flush writes the whole array into a single upload transfer buffer and
 * records one copy pass on the given command buffer. Buffer and Texture only stage bytes and
 * remember where each lands, so nothing reaches the GPU until Flush runs. Flush then empties both
 * queues and resets the write position, so later uploads belong to the next flush.
 */
using SDL;
using static SDL.SDL3;

namespace QUAVIRA.Host.Sdl.Gpu;

/// Buffer and texture uploads queued during a frame and copied to the GPU in one pass.
internal sealed unsafe class GpuUploads
{
    private readonly GpuDevice _gpu;

    // Uploads are staged in one array and go through one transfer buffer per flush.
    private int _used;
    /// <summary>
    /// Targets are kept as nint because pointer types cannot be tuple elements; Staged is the byte
    /// offset of the data within _staging.
    /// </summary>
    private readonly List<(nint Buffer, uint Offset, int Staged, int Length)> _buffers = [];
    private readonly List<(nint Texture, uint Width, uint Height, int Staged, bool Mipmaps)> _textures = [];
    private byte[] _staging = new byte[1024 * 1024];

    public GpuUploads(GpuDevice gpu) => _gpu = gpu;

    /// The byte count staged for the last flush.
    public int LastBytes { get; private set; }

    public void Buffer(SDL_GPUBuffer* target, uint offset, ReadOnlySpan<byte> data)
        => _buffers.Add(((nint) target, offset, Stage(data), data.Length));
    public void Texture(SDL_GPUTexture* target, uint width, uint height, ReadOnlySpan<byte> pixels, bool mipmaps)
        => _textures.Add(((nint) target, width, height, Stage(pixels), mipmaps));

    private int Stage(ReadOnlySpan<byte> data)
    {
        // Rounds the write position up to a multiple of 16 so each upload starts aligned: with 5
        // bytes used the data goes at 16, with 32 used it stays at 32.
        int staged = (_used + 15) & ~15;
        if (staged + data.Length > _staging.Length)
        {
            // Grows to double the size, or to exactly what is needed if that is more; Array.Resize
            // keeps the contents, so earlier staged offsets stay valid.
            Array.Resize(ref _staging, Math.Max(_staging.Length * 2, staged + data.Length));
        }
        data.CopyTo(_staging.AsSpan(staged));
        _used = staged + data.Length;
        return staged;
    }

    /// The queued copies, in a copy pass of their own on <paramref name="commands"/>, followed by the
    /// mip chains of the textures that asked for them.
    public void Flush(SDL_GPUCommandBuffer* commands)
    {
        // Set before the empty check, so a frame with nothing queued reports 0 and creates no
        // transfer buffer.
        LastBytes = _used;
        if (_used == 0)
        {
            return;
        }
        SDL_GPUDevice* device = _gpu.Device;
        SDL_GPUTransferBufferCreateInfo create = default;
        create.usage = SDL_GPUTransferBufferUsage.SDL_GPU_TRANSFERBUFFERUSAGE_UPLOAD;
        create.size = (uint) _used;
        SDL_GPUTransferBuffer* transfer = SDL_CreateGPUTransferBuffer(device, &create);
        byte* mapped = (byte *) SDL_MapGPUTransferBuffer(device, transfer, false);
        // The staged range is copied from offset 0 including alignment padding, so every Staged
        // offset is also the data's offset in the transfer buffer.
        _staging.AsSpan(0, _used).CopyTo(new Span<byte>(mapped, _used));
        SDL_UnmapGPUTransferBuffer(device, transfer);

        SDL_GPUCopyPass* pass = SDL_BeginGPUCopyPass(commands);
        foreach ((nint target, uint offset, int staged, int length) in _buffers)
        {
            SDL_GPUTransferBufferLocation source;
            source.transfer_buffer = transfer;
            source.offset = (uint) staged;
            SDL_GPUBufferRegion destination;
            destination.buffer = (SDL_GPUBuffer *) target;
            destination.offset = offset;
            destination.size = (uint) length;
            SDL_UploadToGPUBuffer(pass, &source, &destination, false);
        }
        foreach ((nint target, uint width, uint height, int staged, _) in _textures)
        {
            SDL_GPUTextureTransferInfo source = default;
            source.transfer_buffer = transfer;
            source.offset = (uint) staged;
            // Rows are read as tightly packed, width pixels each, with height rows in the single
            // layer.
            source.pixels_per_row = width;
            source.rows_per_layer = height;
            SDL_GPUTextureRegion destination = default;
            destination.texture = (SDL_GPUTexture *) target;
            destination.w = width;
            destination.h = height;
            destination.d = 1;
            SDL_UploadToGPUTexture(pass, &source, &destination, false);
        }
        SDL_EndGPUCopyPass(pass);
        // Mip generation is recorded after the copy pass ends, so each chain is built from the
        // base level uploaded above.
        foreach ((nint target, _, _, _, bool mipmaps) in _textures)
        {
            if (mipmaps)
            {
                SDL_GenerateMipmapsForGPUTexture(commands, (SDL_GPUTexture *) target);
            }
        }
        SDL_ReleaseGPUTransferBuffer(device, transfer);

        // Resets the queues and the write position so the next frame stages from offset 0 again.
        _buffers.Clear();
        _textures.Clear();
        _used = 0;
    }
}
