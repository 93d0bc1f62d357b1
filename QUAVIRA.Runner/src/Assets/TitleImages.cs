using System;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Content.Textures;

namespace QUAVIRA.Runner.Assets
{
    /// <summary>A prerendered font: one bitmap holding every accepted character, cut into tinted quads by the 2D pass.</summary>
    public sealed record FontImage(TextureImage Picture, IReadOnlyList<int> Left, IReadOnlyList<int> Widths, int Height, int Spacing)
    {
        /// <summary>
        /// This is optional; if it is not set in an initializer, it stays null.
        /// </summary>
        public TextureImage Shadow { get; init; }

        /// <summary>The string's advance width: each character's cell plus the font's spacing.</summary>
        public int Width(ReadOnlySpan<char> text)
        {
            int width = 0;
            foreach (char character in text)
                width += (character < Widths.Count ? Widths[character] : 0) + Spacing;
            return width;
        }
    }

    /// <summary>A cursor bitmap with its hot spot, frame size and animation steps.</summary>
    public sealed record PointerImage(TextureImage Picture, int HotX, int HotY, int FrameWidth, int FrameHeight, IReadOnlyList<(int Frame, int Steps)> Steps)
    {
        /// <summary>The frame the animation shows <paramref name="ms"/> milliseconds in, cycling at the list's total.</summary>
        public int FrameAt(long ms)
        {
            // Steps below 1 count as 1, but an empty list gives a cycle of 0 and the modulo
            // throws. For example, steps (0,100),(1,50) cycle every 150 ms, and 120 ms shows frame
            // 1.
            int cycle = Steps.Sum(s => Math.Max(1, s.Steps));
            long tick = ms % cycle;
            foreach (var (frame, steps) in Steps)
                if ((tick -= Math.Max(1, steps)) < 0)
                    return frame;
            return Steps[^1].Frame;
        }
    }
}
