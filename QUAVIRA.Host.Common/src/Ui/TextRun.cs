using System.Numerics;
using QUAVIRA.HostApi;
using QUAVIRA.Recording;

namespace QUAVIRA.Host.Common.Ui;

/// <summary>
/// One contiguous piece of laid-out text, every glyph of it in one face at one size and in one
/// paint. It holds the glyphs as placed, the pen position at each step, and the clip the text was
/// measured within.
/// </summary>
internal sealed record TextRun(string Text, TextFace Face, float Size,
    (float X, float Y) Baseline, IReadOnlyList<int> Glyphs, IReadOnlyList<float> Pens,
    TextPaint Paint, (float Left, float Top, float Right, float Bottom) Clip, float Squeeze = 1f);
