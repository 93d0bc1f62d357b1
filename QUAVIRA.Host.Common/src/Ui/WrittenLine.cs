using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Host.Common.Ui;

/// <summary>
/// One line of text that was set — what of it was set, and where the window drew it.
/// </summary>
internal sealed record WrittenLine(string Kind, string Text, string Shown, (int X, int Y, int W, int H) Box,
    (float X, float Y, float W, float H) Rect, float Shrink, float Squeeze, IReadOnlyList<TextRun> Runs,
    bool Outline, bool OriginalCuts);
