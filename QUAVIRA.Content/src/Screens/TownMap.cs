using QUAVIRA.Core.Screens;

namespace QUAVIRA.Content.Screens;

/// <summary>The three town map palette movies, as <see cref="ITownMap"/>.</summary>
public sealed class TownMap : ITownMap
{
    private const int BytesPerPixel = 3;

    /// <summary>The files, in index order.</summary>
    public static IReadOnlyList<string> Files { get; } =
        ["townavi/townmsk1.avi", "townavi/townmsk2.avi", "townavi/townmsk3.avi"];

    private readonly Movie[] _movies;
    private readonly Func<int, ReadOnlyMemory<byte>> _file;

    public TownMap(Func<int, ReadOnlyMemory<byte>> file)
    {
        _file = file;
        // One slot per file, left null until that town's movie is first asked for.
        _movies = new Movie[Files.Count];
    }

    /// <inheritdoc />
    public ushort ValueAt(int town, int frame, int x, int y)
    {
        // Taking the slot by reference lets the read movie stay cached in the array. A town
        // outside 0 to 2 throws from the array index.
        ref var slot = ref _movies[town];
        var movie = slot ??= Movie.Read(_file(town), Files[town]);
        // The unsigned casts reject negative values along with those too large.
        if ((uint)frame >= (uint)movie.Frames.Count || (uint)x >= (uint)movie.Width || (uint)y >= (uint)movie.Height)
        {
            throw new ContentFormatException(
                $"{Files[town]}: no frame {frame} or no point ({x}, {y}) in a {movie.Width} x {movie.Height} movie of {movie.Frames.Count} frames");
        }

        // A frame is stored bottom-up, each row's bytes padded to a four byte boundary. A point's
        // blue, green and red bytes are packed into a 5-6-5 value, red highest.
        int stride = (movie.Width * BytesPerPixel + 3) & ~3;
        // Rows are stored bottom-up, so row y from the top is stored row Height - 1 - y. With a
        // width of 10, the stride is (30 + 3) & ~3 = 32 bytes.
        var item = movie.File.Span.Slice(movie.Frames[frame] + (movie.Height - 1 - y) * stride + x * BytesPerPixel, 3);
        return (ushort)((item[2] >> 3 << 11) | (item[1] >> 2 << 5) | item[0] >> 3);
    }

    /// <summary>One palette movie: the whole file, its raster and its frames' offsets within it.</summary>
    private sealed record Movie(ReadOnlyMemory<byte> File, int Width, int Height, IReadOnlyList<int> Frames)
    {
        /// <summary>Reads one from a whole file, checking it doesn't extend past its end.</summary>
        public static Movie Read(ReadOnlyMemory<byte> file, string what)
        {
            var index = AviIndex.Read(file.Span, what);
            if (index.Bits != 24 || index.Compression != 0)
                throw new ContentFormatException($"{what}: {index.Bits} bits with compression {index.Compression:X}, not 24 bits uncompressed");

            // Checking every frame here means the slice in ValueAt always stays inside the file.
            int frameSize = ((index.Width * BytesPerPixel + 3) & ~3) * index.Height;
            if (index.Frames.Any(f => f.Offset + frameSize > file.Length))
                throw new ContentFormatException($"{what}: a frame runs past the file's end");

            return new(file, index.Width, index.Height, [.. index.Frames.Select(f => f.Offset)]);
        }
    }
}
