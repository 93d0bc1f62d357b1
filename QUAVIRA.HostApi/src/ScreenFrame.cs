/*
 * Bundles one screen's kind, picture, element array and shared text buffer. Each element names its
 * own text by offset and length into Text, and TextOf turns that into a span.
 */
using System;

namespace QUAVIRA.HostApi;

public readonly unsafe struct ScreenFrame(
    ScreenKind kind,
    int pictureSet,
    int picture,
    ScreenElement* elements,
    int elementCount,
    char* text,
    int textLength)
{
    public ScreenKind Kind { get; } = kind;
    public int PictureSet { get; } = pictureSet;
    public int Picture { get; } = picture;
    public ScreenElement* Elements { get; } = elements;
    public int ElementCount { get; } = elementCount;
    public char* Text { get; } = text;
    public int TextLength { get; } = textLength;

    public ReadOnlySpan<ScreenElement> ElementSpan => Elements != null ? new ReadOnlySpan<ScreenElement>(Elements, ElementCount) : default;

    public int WideColumns { get; init; }

    /// <summary>
    /// Gives an empty span when there is no buffer or the element has no text; otherwise TextStart
    /// plus TextLength must lie within the buffer.
    /// </summary>
    public ReadOnlySpan<char> TextOf(in ScreenElement element) => Text != null && element.TextLength != 0
        ? new ReadOnlySpan<char>(Text + element.TextStart, element.TextLength)
        : default;
}
