using System.Globalization;
using QUAVIRA.Content;
using QUAVIRA.Content.Models;

namespace QUAVIRA.Runner.Assets;

/// <summary>Costume encoding and the dressing of a model's textures.</summary>
public static class ModelCostume
{
    #region This class

    private const char Mark = '#';
    private const char Separator = '.';

    /// <summary>The overlay whose colours, when it is asked for, are handed to every texture as its base colours.</summary>
    public const int BaseOverlay = 30;

    /// <summary>One model with these colours laid over it.</summary>
    /// <param name="file">The model's file.</param>
    /// <param name="overlays">Painted over the model's textures, in this order.</param>
    /// <returns>One name for the model together with its overlays.</returns>
    public static string Name(string file, IReadOnlyList<int> overlays) => overlays.Count == 0
        ? file
        : file + Mark + string.Join(Separator, overlays.Select(o => o.ToString(CultureInfo.InvariantCulture)));

    /// <summary>Undoes <see cref="Name"/>.</summary>
    /// <param name="name">One name for a model with its overlays.</param>
    /// <returns>The model's file and the overlays to lay over it.</returns>
    public static (string File, IReadOnlyList<int> Overlays) Split(string name)
    {
        // Only the first mark splits the name, so a file name that itself holds the mark does not
        // come back whole.
        int i = name.IndexOf(Mark, StringComparison.Ordinal);
        if (i < 0) return (name, Array.Empty<int>());
        string file = name[..i];
        List<int> overlays = new();
        // For example "a.mdl#30.5" gives ("a.mdl", [30, 5]). An empty or non-numeric piece, such
        // as from "a.mdl#", throws; Name never writes one because it gives the bare file when
        // there are no overlays.
        overlays.AddRange(name[(i + 1)..].Split(Separator).Select(s => int.Parse(s, CultureInfo.InvariantCulture)));
        return (file, overlays.AsReadOnly());
    }

    /// <summary>Its textures with the given overlays laid over them, one after another going forward.</summary>
    /// <param name="model">The model.</param>
    /// <param name="overlays">Painted over the textures, in this order.</param>
    /// <param name="image">How a texture becomes pixels.</param>
    public static TextureImage[] Dress(Model model, IReadOnlyList<int> overlays, Func<ModelTexture, IReadOnlyList<byte>, TextureImage> image)
    {
        // Only the first part's textures are dressed.
        ModelPart part = model.Parts[0];
        // Overlays that Of gives null for are dropped, so the rest keep their order.
        List<ModelOverlay> applied =
            overlays.Select(n => ModelOverlay.Of(part, model.Palette.Kind, n)).OfType<ModelOverlay>().ToList();
        // When the base overlay is asked for, its colours are what every texture is drawn in.
        ModelOverlay? basic = overlays.Contains(BaseOverlay) ? ModelOverlay.Of(part, model.Palette.Kind, BaseOverlay) : null;
        // A base overlay with an empty palette counts as no base colours.
        IReadOnlyList<byte>? baseColours = basic is { Palette.Count: > 0 } ? basic.Palette : null;
        TextureImage[] images = part.Textures.Select(t => image(t, baseColours)).ToArray();
        byte[] rgba = new byte[4];
        foreach (ModelOverlay overlay in applied)
        foreach (OverlayPiece piece in overlay.Pieces)
        {
            // Pieces that name a texture the part lacks are skipped.
            if (piece.Texture >= images.Length) continue;
            TextureImage texture = images[piece.Texture];
            // Pieces are clipped at the texture's right and bottom edges.
            for (int y = 0; y < piece.Height && piece.Y + y < texture.Height; y++)
            for (int x = 0; x < piece.Width && piece.X + x < texture.Width; x++)
            {
                // Piece pixels are row-major, with Width bytes per row.
                byte index = piece.Pixels[y * piece.Width + x];
                if (index == 0) continue; // None is transparency.
                // Later overlays overwrite earlier ones wherever they overlap.
                Colour(model.Palette, overlay.Palette, index, rgba);
                // Four bytes per pixel: a piece at X=2, Y=1 on a 64-wide texture starts at byte
                // (1*64+2)*4 = 264.
                rgba.CopyTo(texture.Rgba, ((piece.Y + y) * texture.Width + piece.X + x) * 4);
            }
        }
        return images;
    }

    /// <summary>One colour index, put down in the colours the overlay carries; or, when it carries none, in the ones the
    /// model already had.</summary>
    private static void Colour(ModelPalette palette, IReadOnlyList<byte> own, byte index, byte[] rgba)
    {
        if (own.Count > 0)
        {
            // The overlay's own palette holds three bytes per index, so index 255 reads bytes 765
            // to 767. Alpha is always opaque.
            rgba[0] = own[index * 3];
            rgba[1] = own[index * 3 + 1];
            rgba[2] = own[index * 3 + 2];
            rgba[3] = 255;
        }
        else if (palette.Shades.Count > 0)
        {
            Rgb565.Write(palette.Shades[7936 + index], 255, rgba, 0);
        }
    }

    #endregion
}
