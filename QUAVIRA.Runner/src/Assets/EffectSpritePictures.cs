/*
 * Turns effect sprite ids into RGBA texture images, reading picture, shade and glow files through
 * the game file source only when first asked and caching each result, including null for anything
 * missing. Picture is the entry point for ids. Fixed negative ids pick the bubble or master bitmap
 * or one of two weather specks, ids that map to a glow pick a glow pattern, and the rest index a
 * file-name list read from the EXE tables to load an animated set. Bitmap colours a 32 × 32 scene
 * bitmap under one of two shade tables.
 */
using System;
using System.Collections.Generic;
using QUAVIRA.Content;
using QUAVIRA.Content.ExeTables;
using QUAVIRA.Content.Textures;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Assets
{
    /// <summary>Effect sprite pictures: animated sets named in the game's EXE tables, indexed bitmaps, glows and weather specks.</summary>
    public sealed class EffectSpritePictures
    {
        /// <summary>
        /// Indexed by the numeric value of SceneBitmapShades in Bitmap: 0 picks the smoke table and
        /// 1 the blood table, and any other value finds no file and yields null.
        /// </summary>
        static readonly IReadOnlyList<string> BitmapShadeFiles = new[] { "efxgfx/smoke.p16", "efxgfx/blood.p16" };
        const long Bubble = -1;
        const string ExeName = "deep6.exe";
        const string BubblePicture = "efxgfx/bubble.bmp";
        const string BubbleShades = "efxgfx/bubble.p16";
        const string MasterPicture = "efxgfx/tmaster.bmp";
        const string MasterShades = "efxgfx/tmaster.p16";
        const int Master = -42;
        const int FlakePixels = 4;
        const int StreakPixels = 8;
        /// <summary>
        /// Filled lazily by Names, and stays null while the EXE is absent or fails to parse.
        /// </summary>
        IReadOnlyList<string> _names;

        /// <summary>
        /// Nothing is read here; every file is opened on first demand.
        /// </summary>
        public EffectSpritePictures(IGameFiles files)
        {
            _files = files;
        }

        /// <summary>Animation frame <paramref name="frame"/> of the effect sprite <paramref name="item"/>; null when unloadable.</summary>
        public TextureImage Picture(int item, int frame, bool weighted = false)
        {
            // The fixed ids are tested before the glow and weather cases, so -1 and -42 always
            // give the whole indexed bitmaps.
            if (item == Bubble)
                return Indexed(BubblePicture, BubbleShades);
            if (item == Master)
                return Indexed(MasterPicture, MasterShades);
            if (SceneSprite.GlowOf(item) is SceneGlow glow)
                return Glow(glow);
            if (item is -41 or -40)
                return Weather(item, frame);
            var set = Set(item);
            if (set is not { Frames.Count: > 0 })
                return null;
            // Wraps the frame into the set, negative frames included: with 4 frames, frame 5 gives
            // 1, and frame -3 gives -3 % 4 = -3, so index 3.
            int index = Math.Abs(frame % set.Frames.Count);
            // The weighted and plain renderings of one frame are cached under separate keys.
            if (!_pictures.TryGetValue((item, index, weighted), out var image))
                image = _pictures[(item, index, weighted)] = weighted ? Weighted(set, index) : ModelMesh.AnimationImage(set, index);
            return image;
        }

        /// <summary>
        /// Colours each pixel from shade row 31, as Coloured does, but passes the palette index
        /// itself in the slot where Coloured passes its 0 or 255 opacity.
        /// </summary>
        static TextureImage Weighted(AnimatedTextureSet set, int frame)
        {
            var pixels = new byte[set.Width * set.Height * 4];
            var indices = set.Frames[frame];
            for (int i = 0; i < indices.Length; i++)
                Rgb565.Write(set.Shades[7936 + indices[i]], indices[i], pixels, i * 4);  // shade row 31 of 256 entries each
            return new TextureImage(set.Width, set.Height, pixels);
        }

        AnimatedTextureSet Set(int item)
        {
            // A missing name or file caches null for the item, so it is not looked for again.
            if (!_sets.TryGetValue(item, out var set))
            {
                var names = Names();
                // The unsigned compare rejects negative ids and ids past the list in one test, and
                // both fall to the empty name.
                string file = names is not null && (uint)item < (uint)names.Count ? names[item] : "";
                set = _sets[item] = file.Length > 0 && _files.Exists(file) ? AnimatedTextureSet.Read(_files.Read(file)) : null;
            }
            return set;
        }

        IReadOnlyList<string> Names()
        {
            // With no list yet, each call tries the EXE again, so a missing or malformed EXE is
            // retried for every uncached set.
            if (_names is null && _files.Exists(ExeName))
                try { _names = EffectCacheTables.FileNames(ExeImage.Open(_files.Read(ExeName))); }
                catch (ContentFormatException) { _names = null; }
            return _names;
        }

        /// <summary>A whole indexed bitmap under its shade file; shared by the master and the bubble.</summary>
        TextureImage Indexed(string picture, string shadeFile)
        {
            // Keyed by the picture path alone; null is cached when either the bitmap or its shade
            // file is absent.
            if (!_indexed.TryGetValue(picture, out var image))
                image = _indexed[picture] = _files.Exists(picture) && _files.Exists(shadeFile)
                    ? Coloured(IndexedBitmapReader.Parse(_files.Read(picture)), ShadeTableReader.Parse(_files.Read(shadeFile))) : null;
            return image;
        }

        static TextureImage Coloured(IndexedBitmap bitmap, ShadeTable shades) => Coloured(bitmap.Width, bitmap.Height, bitmap.Indices.Span, shades);

        /// <summary>Indexed pixels under shade 31 of the table; index 0 reads as transparent.</summary>
        static TextureImage Coloured(int width, int height, ReadOnlySpan<byte> indices, ShadeTable shades)
        {
            var pixels = new byte[width * height * 4];
            for (int i = 0; i < width * height; i++)
            {
                byte index = indices[i];
                // Index 0 gets opacity 0 and every other index 255, so there is no partial
                // transparency.
                Rgb565.Write(shades.Color(31, index), index == 0 ? (byte)0 : (byte)255, pixels, i * 4);
            }
            return new TextureImage(width, height, pixels);
        }

        /// <summary>A scene sprite bitmap under its shade table, RGBA; null when the shade file is unavailable.</summary>
        public unsafe TextureImage Bitmap(in SceneBitmap bitmap)
        {
            // The shade table is cached per shade kind, null included, so a missing file is
            // checked only once.
            if (!_bitmapShades.TryGetValue(bitmap.Shades, out var shades))
            {
                var file = (uint)(int)bitmap.Shades < (uint)BitmapShadeFiles.Count ? BitmapShadeFiles[(int)bitmap.Shades] : "";
                shades = _bitmapShades[bitmap.Shades] = file.Length > 0 && _files.Exists(file) ? ShadeTableReader.Parse(_files.Read(file)) : null;
            }
            if (shades is null)
                return null;
            // The fixed-size pixel buffer has to be pinned before it can be wrapped in a span of
            // 32 × 32 bytes.
            fixed (byte* pixels = &bitmap.Pixels.FixedElementField)
                return Coloured(32, 32, new ReadOnlySpan<byte>(pixels, 32 * 32), shades);
        }

        // The glows are additive patterns rather than indexed bitmaps, one file per glow.
        static readonly IReadOnlyList<string> GlowFiles = new[] { "efxgfx/fireglow.alf", "efxgfx/mmgo.alf", "efxgfx/dragflare.alf", "efxgfx/lightglow1.alf", "efxgfx/lightglow2.alf",
            "efxgfx/lightglow3.alf", "efxgfx/lightglow4.alf", "efxgfx/fistFlare.alf", "efxgfx/skullglow.alf", "efxgfx/discflare.alf", "efxgfx/sparkflare.alf", "efxgfx/eyeglow.alf",
            "efxgfx/nukeglow.alf", "efxgfx/zapglow.alf", "efxgfx/lightnglow.alf", "efxgfx/lightray.alf", "efxgfx/fireglow2.alf", "efxgfx/blueglow.alf", "efxgfx/greenglow.alf" };

        TextureImage Glow(SceneGlow glow)
        {
            // On a miss the new image is stored and returned at once; a missing file or a failed
            // read caches null.
            if (!_glows.TryGetValue(glow, out var image))
            {
                var file = GlowFiles[(int)glow];
                return _glows[glow] = _files.Exists(file) && GlowPicture.Read(_files.Read(file)) is { } picture ? GlowImage(picture) : null;
            }
            return image;
        }

        /// <summary>The pattern in RGBA; each colour is scaled back up by its coverage.</summary>
        internal static TextureImage GlowImage(GlowPicture picture)
        {
            var pixels = new byte[picture.Width * picture.Height * 4];
            for (int i = 0; i < picture.Colours.Length; i++)
            {
                // Alpha counts transparency from 0 to 31, and larger values clamp to 31, so this
                // value is the coverage: alpha 31 gives 0, and the pixel is left all zero.
                int transparent = 31 - Math.Min((int)picture.Alpha[i], 31);
                if (transparent == 0)
                    continue;
                // Coverage 16 (alpha 15) gives opacity 16 * 255 / 32 = 127 and multiplies each
                // channel by 32 / 16 = 2, capped at 255; coverage 31 gives opacity 247 and scales
                // by 32 / 31.
                Rgb565.Write(picture.Colours[i], (byte)(transparent * 255 / 32), pixels, i * 4);
                for (int c = 0; c < 3; c++)
                    pixels[i * 4 + c] = (byte)Math.Min(255, pixels[i * 4 + c] * 32 / transparent);
            }
            return new TextureImage(picture.Width, picture.Height, pixels);
        }

        /// <summary>A weather speck: -41 an opaque 4 × 4 flake, otherwise an opaque 1 × 8 streak, grey by the frame's level out of 63.</summary>
        TextureImage Weather(int item, int frame)
        {
            // The flake has the single level 0, so it is black; a streak takes its level from the
            // frame, clamped to 0..63, so level 63 gives grey 255 and level 32 gives 129.
            int level = item == -41 ? 0 : Math.Clamp(frame, 0, 63);
            // These keys cannot collide with an animated frame's keys, because Set only loads
            // non-negative ids.
            if (!_pictures.TryGetValue((item, level, false), out var image) || image is null)
            {
                byte grey = (byte)(level * 255 / 63);
                int width = item == -41 ? FlakePixels : 1, height = item == -41 ? FlakePixels : StreakPixels;
                var pixels = new byte[width * height * 4];
                for (int i = 0; i < width * height; i++)
                {
                    pixels[i * 4] = pixels[i * 4 + 1] = pixels[i * 4 + 2] = grey;
                    pixels[i * 4 + 3] = 255;
                }
                image = _pictures[(item, level, false)] = new TextureImage(width, height, pixels);
            }
            return image;
        }

        private readonly IGameFiles _files;
        private readonly Dictionary<int, AnimatedTextureSet> _sets = new();
        /// <summary>
        /// Shared by animated frames, keyed by item, wrapped frame index and weighting, and by
        /// weather specks, keyed by id, level and false.
        /// </summary>
        private readonly Dictionary<(int, int, bool), TextureImage> _pictures = new();
        private readonly Dictionary<string, TextureImage> _indexed = new();
        private readonly Dictionary<SceneBitmapShades, ShadeTable> _bitmapShades = new();
        private readonly Dictionary<SceneGlow, TextureImage> _glows = new();
    }
}
