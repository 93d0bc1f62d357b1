/*
 * Collects one screen's drawing as textured quads in CPU memory and then hands them to the GPU.
 * Begin sets the scale and clears the frame. Each drawing call appends six vertices, and through
 * Use it starts a new batch only when the texture, sampler or pipeline differs from the last
 * batch. Upload must run before Draw: it refreshes changed glyph pages, grows the vertex buffer if
 * needed and copies the vertices, and Draw then issues one draw call per batch. Named offscreen
 * pictures outlive frames and are rebuilt only when their pixel size changes.
 */
using System.Runtime.InteropServices;
using SDL;
using QUAVIRA.Host.Common;
using QUAVIRA.Host.Common.Ui;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Screens;

namespace QUAVIRA.Host.Sdl.Gpu;

/// <summary>Everything one screen draws on the GPU.</summary>
/// <remarks>
/// The CPU presenter's 8x8 sheet becomes a 128x48 texture of the same cells.
/// </remarks>
sealed internal unsafe class GpuCanvas : ICanvas, IDisposable
{
    /// <summary>
    /// Cells are 8 pixels square, 16 to a row. Cell 0 holds the space character (code 32), and the
    /// 95 printable characters fill cells 0 to 94, so the all-white cell comes right after them at
    /// index 95.
    /// </summary>
    const int Cell = 8, CellsAcross = 16, FirstLetter = 32, LetterCount = 95, WhiteCell = LetterCount;
    /// <summary>
    /// Pack turns this into an alpha byte of 191.
    /// </summary>
    const float ShadeAlpha = 0.75f;

    readonly GpuDevice _gpu;
    readonly GpuTextures _textures;
    /// <summary>
    /// Six vertices per quad, two triangles each, with no index buffer.
    /// </summary>
    readonly List<CanvasVertex> _vertices = [];
    /// <summary>
    /// A batch owns the vertices from its First up to the next batch's First, or to the end of the
    /// list.
    /// </summary>
    readonly List<Batch> _batches = [];
    SDL_GPUBuffer* _buffer;
    /// <summary>
    /// Counted in vertices, not bytes.
    /// </summary>
    int _capacity;

    public GpuCanvas(GpuDevice gpu, GpuTextures textures)
    {
        _gpu = gpu;
        _textures = textures;
        // The 96 cells at 16 across make 6 rows, so the sheet is 16×8 = 128 pixels wide and 6×8 =
        // 48 pixels tall.
        Letters = textures.Make(128, 48, FontPicture(), mipmaps: false);
    }

    public SDL_GPUTexture* Letters { get; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public int Scale { get; private set; } = 1;

    public void Begin(int pictureWidth, int pictureHeight)
    {
        // A 1920×1080 picture gives Scale 2 and a 960×540 canvas; any height under 960 stays at
        // Scale 1.
        Scale = Math.Max(1, pictureHeight / 480);
        Width = pictureWidth / Scale;
        Height = pictureHeight / Scale;
        _vertices.Clear();
        _batches.Clear();
        // Textures are kept, but each picture must be asked again this frame before Target returns
        // it.
        foreach (var picture in _offscreen.Values)
            picture.Asked = false;
    }

    // `view:`'s offscreen picture, seen through the rectangle it is asked at.
    public SDL_GPUTexture* ViewTarget => Target(ViewPicture);
    public (int W, int H) ViewSize => SizeOf(ViewPicture);
    public void View(float x0, float y0, float x1, float y1) => Ask(ViewPicture, null, x0, y0, x1, y1);

    // `body:`'s own offscreen, kept apart from `view:`'s so each is handed over
    // at its own size.
    public bool WantsScene => BodyTarget != null || ViewTarget != null;
    public SDL_GPUTexture* BodyTarget => Target(BodyPicture);
    public (int W, int H) BodySize => SizeOf(BodyPicture);
    public void Body(float x0, float y0, float x1, float y1) => Ask(BodyPicture, null, x0, y0, x1, y1);

    // The models asked for this frame, with the names they were asked under.
    public IEnumerable<(string Name, ScreenModel Model)> AskedModels =>
        _offscreen.Where(p => p.Value.Asked && p.Value.Model is not null)
                  .Select(p => (p.Key, p.Value.Model!));

    /// <summary>
    /// Returns null for a picture that was not asked since the last Begin, even though its texture
    /// still exists.
    /// </summary>
    public SDL_GPUTexture* Target(string name) =>
        _offscreen.TryGetValue(name, out var picture) && picture.Asked ? picture.Texture : null;

    /// <summary>
    /// Gives the last size asked for, whether or not it was asked this frame, and (0, 0) if the
    /// name was never asked.
    /// </summary>
    public (int W, int H) SizeOf(string name) =>
        _offscreen.TryGetValue(name, out var picture) ? picture.Size : (0, 0);

    public void Model(string name, ScreenModel model, float x0, float y0, float x1, float y1) =>
        Ask(name, model, x0, y0, x1, y1);

    void Ask(string name, ScreenModel? model, float x0, float y0, float x1, float y1)
    {
        // The rectangle is in canvas units and the texture is in pixels. At Scale 2, x0 = 10 and
        // x1 = 330 give w = 640.
        int w = (int)MathF.Round((x1 - x0) * Scale), h = (int)MathF.Round((y1 - y0) * Scale);
        // An empty rectangle leaves the picture unasked, so its Target stays null.
        if (w <= 0 || h <= 0)
            return;
        if (!_offscreen.TryGetValue(name, out var picture))
            _offscreen[name] = picture = new();
        // A new picture starts at size (0, 0), so its first ask always creates a texture.
        if (picture.Size != (w, h))
        {
            Release(picture);
            picture.Texture = _gpu.Texture(_gpu.ColorFormat, SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER | SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_COLOR_TARGET, (uint)w, (uint)h);
            picture.Size = (w, h);
        }
        picture.Asked = true;
        picture.Model = model;
        Use(picture.Texture, _gpu.Clamp);
        // Full UV range with a white tint shows the offscreen picture unchanged in its rectangle.
        Add(x0, y0, x1, y1, 0, 0, 1, 1, Pack((255, 255, 255), 1));
    }

    void Release(OffscreenPicture picture)
    {
        if (picture.Texture != null)
        {
            SDL3.SDL_ReleaseGPUTexture(_gpu.Device, picture.Texture);
            picture.Texture = null;
        }
        // Resetting the size makes the next Ask create the texture afresh.
        picture.Size = default;
    }

    public bool IsEmpty => _vertices.Count == 0;

    /// <summary>
    /// Throws away everything drawn so far, then covers the whole canvas. Width - 1 becomes Width
    /// in Fill because its corners are inclusive.
    /// </summary>
    public void Clear((byte R, byte G, byte B) colour) { _vertices.Clear(); _batches.Clear(); Fill(0, 0, Width - 1, Height - 1, colour); }

    /// <summary>
    /// The corners are inclusive, so Fill(0, 0, 9, 9) covers 10×10 units.
    /// </summary>
    public void Fill(int x0, int y0, int x1, int y1, (byte R, byte G, byte B) colour) =>
        Quad(x0, y0, x1 + 1, y1 + 1, WhiteCell, Pack(colour, 1));

    // A fill that lets a little of what is under it show through.
    public void Shade(int x, int y, int width, int height, (byte R, byte G, byte B) colour) =>
        Quad(x, y, x + width, y + height, WhiteCell, Pack(colour, ShadeAlpha));

    // The same rectangle, taken off with the subtracting pipeline.
    public void Subtract(int x0, int y0, int x1, int y1, (byte R, byte G, byte B) amount) =>
        Quad(x0, y0, x1 + 1, y1 + 1, WhiteCell, Pack(amount, 1), subtract: true);

    // `keep` is how much of what is under it is kept.
    public void Dim(int x0, int y0, int x1, int y1, float keep) =>
        Quad(x0, y0, x1 + 1, y1 + 1, WhiteCell, Pack((0, 0, 0), 1 - keep));

    public void Write(string text, int x, int y, (byte R, byte G, byte B) colour)
    {
        // A letter outside the sheet is written as a question mark.
        uint pixel = Pack(colour, 1);
        foreach (char ch in text)
        {
            // Control characters and codes from 127 up fall outside the sheet's 95 letters.
            char letter = ch is < ' ' or >= (char)127 ? '?' : ch;
            // Spaces, and letters starting at or beyond Width, add no quad but still move x on.
            if (letter != ' ' && x < Width)
                Quad(x, y, x + Cell, y + Cell, letter - FirstLetter, pixel);
            // The next letter begins six pixels further on, not eight.
            x += 6;
        }
    }

    public void Image(TextureImage image, int sx, int sy, int sw, int sh, float x0, float y0, float x1, float y1, (byte R, byte G, byte B) tint, Sampling sampling)
    {
        if (sw <= 0 || sh <= 0)
            return;
        var texture = _textures.Flat(image);
        // For sx = 16 and sw = 32 on a 64-pixel-wide image, u runs from 0.25 to 0.75.
        float u0 = (float)sx / image.Width, v0 = (float)sy / image.Height;
        float u1 = (float)(sx + sw) / image.Width, v1 = (float)(sy + sh) / image.Height;
        Use(texture, sampling);
        // The part of the picture it comes from, in pixels.
        Add(x0, y0, x1, y1, u0, v0, u1, v1, Pack(tint, 1), (sx, sy, sx + sw, sy + sh));
    }

    public void Frame(TextureImage picture, float x0, float y0, float x1, float y1, Sampling sampling)
    {
        // Always samples layer 0 of the changing texture, across its full size.
        Use(_textures.Changing(picture, 0), sampling);
        Add(x0, y0, x1, y1, 0, 0, 1, 1, Pack((255, 255, 255), 1), (0, 0, picture.Width, picture.Height));
    }

    public float Density => Scale;

    public void Text(TextRun run)
    {
        // The atlas gets Scale, so glyphs are laid out at the output's pixel density.
        foreach (var q in GlyphAtlas.Shared.Quads(run, Scale))
        {
            var image = q.Page.Image;
            // A page seen for the first time is uploaded whole at once, and its Version is
            // recorded so Upload can tell later growth apart.
            if (!_glyphPages.TryGetValue(q.Page, out var uploaded))
            {
                _glyphPages[q.Page] = uploaded =
                    ((nint)_textures.Make(image.Width, image.Height, image.Rgba, mipmaps: false), q.Page.Version);
            }
            Use((SDL_GPUTexture*)uploaded.Texture, _gpu.Nearest, _gpu.Canvas);
            Add(q.X0, q.Y0, q.X1, q.Y1, (float)q.SX / image.Width, (float)q.SY / image.Height,
                (float)(q.SX + q.SW) / image.Width, (float)(q.SY + q.SH) / image.Height, Pack(q.Colour, 1));
        }
    }

    /// <summary>
    /// Keyed by page object identity, not by any equality the page type defines.
    /// </summary>
    readonly Dictionary<GlyphPage, (nint Texture, int Version)> _glyphPages = new(ReferenceEqualityComparer.Instance);

    public void Upload(GpuUploads uploads)
    {
        // A page that gained glyphs since it was uploaded is uploaded again.
        foreach (var (page, (texture, version)) in _glyphPages.ToList())
        {
            // Pages are read from a ToList copy, so writing the new version back does not alter
            // the dictionary being enumerated.
            if (version != page.Version)
            {
                uploads.Texture((SDL_GPUTexture*)texture, (uint)page.Image.Width, (uint)page.Image.Height, page.Image.Rgba, false);
                _glyphPages[page] = (texture, page.Version);
            }
        }
        // Glyph pages are refreshed even when there are no vertices.
        if (_vertices.Count == 0)
            return;
        if (_vertices.Count > _capacity)
        {
            // A buffer too small for this screen's vertices is replaced by a
            // larger one.
            if (_buffer != null)
                SDL3.SDL_ReleaseGPUBuffer(_gpu.Device, _buffer);
            // The buffer only grows. 10,000 vertices against a capacity of 6,144 replace it with
            // room for 20,000.
            _capacity = Math.Max(_vertices.Count * 2, 6 * 1024);
            _buffer = _gpu.Buffer(SDL_GPUBufferUsageFlags.SDL_GPU_BUFFERUSAGE_VERTEX, (uint)(_capacity * sizeof(CanvasVertex)));
        }
        // The span views the list's own storage. Fixed pins it while its bytes are handed to the
        // upload.
        var span = CollectionsMarshal.AsSpan(_vertices);
        fixed (CanvasVertex* first = &span[0])
            uploads.Buffer(_buffer, 0, new ReadOnlySpan<byte>(first, span.Length * sizeof(CanvasVertex)));
    }

    public void Draw(SDL_GPUCommandBuffer* commands, SDL_GPURenderPass* pass)
    {
        if (_vertices.Count == 0)
            return;
        // The screen's size in its own units, for the vertex shader.
        float* u = stackalloc float[4] { Width, Height, 0, 0 };
        // Four floats make 16 bytes in vertex uniform slot 0. Only the first two carry values.
        SDL3.SDL_PushGPUVertexUniformData(commands, 0, (nint)u, 16);
        var binding = new SDL_GPUBufferBinding { buffer = _buffer };
        SDL3.SDL_BindGPUVertexBuffers(pass, 0, &binding, 1);
        for (int b = 0; b < _batches.Count; b++)
        {
            var batch = _batches[b];
            // With batches starting at 0, 12 and 30 out of 42 vertices, the draws cover 12, 18 and
            // 12 vertices.
            int end = b + 1 < _batches.Count ? _batches[b + 1].First : _vertices.Count;
            // The pipeline is bound again only where it changes.
            if (b == 0 || batch.Pipeline != _batches[b - 1].Pipeline)
                SDL3.SDL_BindGPUGraphicsPipeline(pass, (SDL_GPUGraphicsPipeline*)batch.Pipeline);
            // Texture and sampler are rebound for every batch, unlike the pipeline.
            var sampler = new SDL_GPUTextureSamplerBinding { texture = (SDL_GPUTexture*)batch.Texture, sampler = (SDL_GPUSampler*)batch.Sampler };
            SDL3.SDL_BindGPUFragmentSamplers(pass, 0, &sampler, 1);
            SDL3.SDL_DrawGPUPrimitives(pass, (uint)(end - batch.First), 1, (uint)batch.First, 0);
        }
    }

    /// <summary>
    /// Equals the number of draw calls Draw issues.
    /// </summary>
    public int Draws => _batches.Count;

    void Use(SDL_GPUTexture* texture, SDL_GPUSampler* sampler, bool subtract = false) =>
        Use(texture, sampler, subtract ? _gpu.CanvasSubtract : _gpu.Canvas);

    /// <summary>
    /// Nearest sampling uses the nearest sampler and every other mode uses the clamp sampler. Sharp
    /// and Fsr also get their own pipelines, while the rest use the plain canvas pipeline.
    /// </summary>
    void Use(SDL_GPUTexture* texture, Sampling sampling) =>
        Use(texture, sampling == Sampling.Nearest ? _gpu.Nearest : _gpu.Clamp,
            sampling switch { Sampling.Sharp => _gpu.CanvasSharp, Sampling.Fsr => _gpu.CanvasFsr, _ => _gpu.Canvas });

    void Use(SDL_GPUTexture* texture, SDL_GPUSampler* sampler, SDL_GPUGraphicsPipeline* pipeline)
    {
        // Calls with the same texture, sampler and pipeline as the last batch extend it. Any
        // change starts a new batch at the current vertex count.
        if (_batches.Count == 0 || _batches[^1].Texture != (nint)texture || _batches[^1].Sampler != (nint)sampler || _batches[^1].Pipeline != (nint)pipeline)
            _batches.Add(new((nint)texture, (nint)sampler, _vertices.Count, (nint)pipeline));
    }

    void Quad(float x0, float y0, float x1, float y1, int cell, uint colour, bool subtract = false)
    {
        const float sheetWidth = CellsAcross * Cell, sheetHeight = 48;
        // 'A' (code 65) is cell 33, which is column 1, row 2, giving u0 = 8/128 and v0 = 16/48.
        float u0 = cell % CellsAcross * Cell / sheetWidth, v0 = cell / CellsAcross * Cell / sheetHeight;
        float u1 = u0 + Cell / sheetWidth, v1 = v0 + Cell / sheetHeight;
        // The white cell is drawn at its middle, away from its edge.
        if (cell == WhiteCell)
        {
            // Both corners land on one texel in the middle of cell 95, at u = 124/128 and v =
            // 44/48, so a fill never samples neighbouring cells.
            u0 = u1 = u0 + 4 / sheetWidth;
            v0 = v1 = v0 + 4 / sheetHeight;
        }
        Use(Letters, _gpu.Nearest, subtract);
        Add(x0, y0, x1, y1, u0, v0, u1, v1, colour);
    }

    void Add(float x0, float y0, float x1, float y1, float u0, float v0, float u1, float v1, uint colour, (float X0, float Y0, float X1, float Y1) part = default)
    {
        // Triangles are (x0,y0)(x1,y0)(x1,y1) and (x0,y0)(x1,y1)(x0,y1). The part rectangle is
        // copied to all six vertices and is all zeros when not given.
        _vertices.Add(new(x0, y0, u0, v0, colour, part.X0, part.Y0, part.X1, part.Y1));
        _vertices.Add(new(x1, y0, u1, v0, colour, part.X0, part.Y0, part.X1, part.Y1));
        _vertices.Add(new(x1, y1, u1, v1, colour, part.X0, part.Y0, part.X1, part.Y1));
        _vertices.Add(new(x0, y0, u0, v0, colour, part.X0, part.Y0, part.X1, part.Y1));
        _vertices.Add(new(x1, y1, u1, v1, colour, part.X0, part.Y0, part.X1, part.Y1));
        _vertices.Add(new(x0, y1, u0, v1, colour, part.X0, part.Y0, part.X1, part.Y1));
    }

    /// <summary>
    /// Red goes in the low byte and alpha in the high byte. Alpha is truncated, so 0.75 gives 191.
    /// </summary>
    static uint Pack((byte R, byte G, byte B) c, float alpha) =>
        c.R | ((uint)c.G << 8) | ((uint)c.B << 16) | ((uint)(alpha * 255) << 24);

    // The sheet itself: the same eight-by-eight cells the presenter's sits on.
    static byte[] FontPicture()
    {
        const int width = CellsAcross * Cell, height = 48;
        var pixels = new byte[width * height * 4];
        // The `<=` includes the white cell, whose 64 pixels are all set.
        for (int cell = 0; cell <= LetterCount; cell++)
        {
            int ox = cell % CellsAcross * Cell, oy = cell / CellsAcross * Cell;
            for (int row = 0; row < Cell; row++)
                for (int col = 0; col < Cell; col++)
                {
                    // Only letter cells are masked: an entry index of 5 or more, a bit of 7 or
                    // more, or a clear glyph bit leaves a pixel transparent.
                    if (cell < WhiteCell && (row >= 5 || col >= 7 || (Fonts.PixelFont.Glyph((char)(FirstLetter + cell))[row] >> col & 1) == 0))
                        continue;
                    // The glyph's entry index becomes the x offset and its bit becomes the y
                    // offset, so each letter is at most 5 wide and 7 tall, which fits the 6-pixel
                    // advance in Write.
                    int i = ((oy + col) * width + ox + row) * 4;
                    pixels[i] = pixels[i + 1] = pixels[i + 2] = pixels[i + 3] = 255;
                }
        }
        return pixels;
    }

    public void Dispose()
    {
        // Releases every offscreen texture and the vertex buffer.
        foreach (var picture in _offscreen.Values)
            Release(picture);
        if (_buffer != null)
            SDL3.SDL_ReleaseGPUBuffer(_gpu.Device, _buffer);
    }

    /// <summary>A picture drawn apart from the screen's own geometry, kept at the
    /// size it was last asked for.</summary>
    sealed class OffscreenPicture
    {
        public SDL_GPUTexture* Texture;
        public (int W, int H) Size;
        /// <summary>
        /// Cleared by Begin and set by Ask, so it marks a picture asked since the last Begin.
        /// </summary>
        public bool Asked;
        public ScreenModel? Model;
    }

    /// <summary>
    /// Dictionary keys for the `body:` and `view:` pictures. Model names share the same dictionary.
    /// </summary>
    public const string BodyPicture = "body", ViewPicture = "view";
    readonly Dictionary<string, OffscreenPicture> _offscreen = [];

    /// <summary>
    /// Pointers are held as nint so batches can be stored in the list and compared for changes.
    /// </summary>
    readonly record struct Batch(nint Texture, nint Sampler, int First, nint Pipeline);
}
