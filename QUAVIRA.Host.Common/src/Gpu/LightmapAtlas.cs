using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Host.Common.Gpu;

/// <summary>Packs a level's lightmaps into atlas pages, shelf by shelf, with a white block in each
/// page's corner for faces that have no lightmap.</summary>
internal sealed class LightmapAtlas
{
    /// <summary>The width of a page, in pixels.</summary>
    public const int PageWidth = 1024;

    /// <summary>The most rows a page is filled to before another is begun.</summary>
    public const int MostRows = 4096;

    /// <summary>The block in a page's corner, opaque white -- the fill of a face without a lightmap.</summary>
    private const int WhiteBlock = 4;

    /// <param name="lightmaps">Indexed by each face's lightmap number; an entry may be null.</param>
    public LightmapAtlas(IReadOnlyList<TextureImage> lightmaps)
    {
        // Pack fills places as it lays the lightmaps out, so Pages and Places both come from the
        // one pass.
        Place[] places = new Place[lightmaps.Count];
        Pages = Pack(lightmaps, places);
        Places = places;
    }

    /// <summary>The pages the lightmaps are packed into, each as tall as the next power of two over its rows.</summary>
    public IReadOnlyList<TextureImage> Pages { get; }

    /// <summary>Where each lightmap is put, indexed like the lightmaps.</summary>
    public IReadOnlyList<Place> Places { get; }

    /// <summary>The texture coordinates a face samples its lightmap at -- the white block when it has none.</summary>
    public (float U, float V) Map(int face, TextureImage? lightmap, float u, float v)
    {
        // The face number indexes the lightmaps, so it must be below the count given. For a null
        // lightmap, (X + 1, Y + 1) is (2, 2), the seam between texels 1 and 2 of the white block,
        // so filtering there blends only white.
        Place place = Places[face];
        TextureImage page = Pages[place.Page];
        return lightmap is null
            ? ((place.X + 1f) / page.Width, (place.Y + 1f) / page.Height)
            : ((place.X + u * lightmap.Width) / page.Width, (place.Y + v * lightmap.Height) / page.Height);
    }

    /// <summary>The smallest power of two that is at least n.</summary>
    private static int NextPowerOfTwo(int n)
    {
        int power = 1;
        for (; power < n; power <<= 1)
        {
        }
        return power;
    }

    /// <summary>Copies the colour at each coordinate into its block of the page, opaque.</summary>
    private static void Blit(TextureImage page, int x0, int y0, int w, int h,
        Func<int, int, (byte R, byte G, byte B)> colour)
    {
        for (int cy = 0; cy < h; cy++)
        {
            for (int cx = 0; cx < w; cx++)
            {
                (byte r, byte g, byte b) = colour(cx, cy);
                int o = ((y0 + cy) * page.Width + x0 + cx) * 4;
                (page.Rgba[o], page.Rgba[o + 1], page.Rgba[o + 2], page.Rgba[o + 3]) = (r, g, b, 255);
            }
        }
    }

    /// <summary>Where a lightmap is put -- its page and its upper left pixel, inside a one-pixel border.</summary>
    public readonly record struct Place(int Page, int X, int Y);

    /// <summary>Lays the lightmaps out on shelves across as many pages as they need, records where each
    /// is put, and draws the pages.</summary>
    private static List<TextureImage> Pack(IReadOnlyList<TextureImage> lightmaps, Place[] places)
    {
        // The tallest lightmaps first, then the widest, so each shelf holds lightmaps of like height.
        List<int> order = [..Enumerable.Range(0, lightmaps.Count).Where(i => lightmaps[i] is not null)
            .OrderByDescending(i => lightmaps[i].Height).ThenByDescending(i => lightmaps[i].Width)];
        List<int> heights = [WhiteBlock];
        int page = 0;
        int x = WhiteBlock, y = 0, shelfHeight = WhiteBlock;
        foreach (int i in order)
        {
            // Two extra pixels each way hold the one-pixel border, so a 16 by 8 lightmap takes an
            // 18 by 10 slot.
            int width = lightmaps[i].Width + 2, height = lightmaps[i].Height + 2;
            if (x + width > PageWidth)
            {
                // The next shelf starts below the tallest slot of this one. The first shelf's
                // height starts at WhiteBlock, so the next shelf stays clear of the corner block
                // even when every lightmap on it is shorter.
                y += shelfHeight;
                shelfHeight = 0;
                x = 0;
            }
            // A new page's first shelf begins right of its own white block, as on page 0.
            if (y + height > MostRows)
            {
                // A lightmap would carry this page past the most rows it may have -- it begins another.
                page++;
                heights.Add(WhiteBlock);
                x = WhiteBlock;
                y = 0;
                shelfHeight = WhiteBlock;
            }
            // The place points inside the border, one pixel past the slot's corner.
            places[i] = new(page, x + 1, y + 1);
            // A page only needs rows down to its lowest slot.
            heights[page] = Math.Max(heights[page], y + height);
            x += width;
            shelfHeight = Math.Max(shelfHeight, height);
        }
        // Each page's height is rounded up to a power of two: 700 used rows give 1024. The rows
        // past the last slot stay zeroed.
        List<TextureImage> pages = [.. heights.Select(rows
            => new TextureImage(PageWidth, NextPowerOfTwo(rows), new byte[PageWidth * NextPowerOfTwo(rows) * 4]))];
        // The white block in each page's corner, which faces without a lightmap sample.
        foreach (TextureImage image in pages)
        {
            Blit(image, 0, 0, WhiteBlock, WhiteBlock, (_, _) => (255, 255, 255));
        }
        // Each lightmap is copied with a one-pixel border of its own edge colours, so filtering at its
        // edges blends in none of its neighbours'.
        for (int i = 0; i < lightmaps.Count; i++)
        {
            TextureImage lightmap = lightmaps[i];
            if (lightmap is null)
            {
                // Null entries get page 0's white block, the same place Map samples for a face
                // without a lightmap.
                places[i] = new(0, 1, 1);
            }
            else
            {
                Place where = places[i];
                Blit(pages[where.Page], where.X - 1, where.Y - 1, lightmap.Width + 2, lightmap.Height + 2, (cx, cy) =>
                {
                    // Clamping repeats the edge. Border column cx = 0 reads source column 0, and
                    // cx = Width + 1 reads column Width - 1.
                    int src = (Math.Clamp(cy - 1, 0, lightmap.Height - 1) * lightmap.Width
                        + Math.Clamp(cx - 1, 0, lightmap.Width - 1)) * 4;
                    return (lightmap.Rgba[src], lightmap.Rgba[src + 1], lightmap.Rgba[src + 2]);
                });
            }
        }
        return pages;
    }
}
