using System;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Content.Screens;
using QUAVIRA.Core.Screens;
using QUAVIRA.HostApi;
using ScreenElement = QUAVIRA.HostApi.ScreenElement;
using ScreenElementKind = QUAVIRA.HostApi.ScreenElementKind;

namespace QUAVIRA.Runner.Screens;

/// <summary>Copies a screen's elements and their text into pinned buffers handed to the host.</summary>
public sealed class ScreenFrameBuffer
{
    private readonly ScreenElement[] _elements;
    private readonly char[] _text;

    /// <summary>Room kept ahead, rather than allocated at every screen met with.</summary>
    public ScreenFrameBuffer(int mostElements = 160, int mostText = 4096)
    {
        // The arrays are pinned, so the pointers handed out in Frame stay valid after the fixed
        // block ends. The same arrays are reused on every call, so each frame overwrites the last
        // one.
        _elements = GC.AllocateArray<ScreenElement>(mostElements, true);
        _text = GC.AllocateArray<char>(mostText, true);
    }

    /// <summary>The screen copied into the buffers; what would not fit is left out.</summary>
    public unsafe ScreenFrame Frame(ScreenKind kind, int pictureSet, int picture,
        IEnumerable<QUAVIRA.Core.Screens.ScreenElement> elements)
    {
        int at = 0, used = 0;
        // At most mostElements elements are taken, and the rest are dropped.
        foreach (QUAVIRA.Core.Screens.ScreenElement element in elements.Take(_elements.Length))
        {
            // Text is cut to the room left. For example, with 4096 chars of room and 4090 used, a
            // 10-char text keeps 6. Once the room is full, later elements get length 0 at the end
            // offset.
            ReadOnlySpan<char> text = element.Text.AsSpan(0, Math.Min(element.Text.Length, _text.Length - used));
            text.CopyTo(_text.AsSpan(used));
            _elements[at++] = new ScreenElement(element.Command, element.Argument, (short)element.Area.Left,
                (short)element.Area.Top, (short)element.Area.Right, (short)element.Area.Bottom,
                (ScreenElementKind)element.Kind, element.Pressed, used, text.Length)
            {
                Variant = element.Variant,
            };
            used += text.Length;
        }

        fixed (ScreenElement* ptr = _elements)
        fixed (char* text = _text)
        {
            return new ScreenFrame(kind, pictureSet, picture, ptr, at, text, used);
        }
    }
}
