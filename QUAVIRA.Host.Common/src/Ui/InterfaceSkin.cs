using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Menus;

namespace QUAVIRA.Host.Common.Ui;

internal static class InterfaceSkin
{
    public const string Plain = "plain";

    /// Attach the drawing's interface skin: its own picture choice, or plain when the
    /// skin is taken away, and the two interface settings that drawing alone uses.
    public static IWalkDrawing Attach(
        IWalkDrawing drawing, IGameFiles files, string skinFile, DisplaySettings display,
        Func<double>? effectsClockMs = null)
    {
        // Plain takes the skin away entirely, so the drawing is left with no skin painter.
        if (skinFile == Plain)
        {
            drawing.Skin = null;
            return drawing;
        }

        // A null name takes the classic skin without loading any file.
        Skin skin = skinFile is null ? Skin.Classic : Skin.Load(skinFile, Skin.Classic);
        drawing.Skin = new SkinPainter(new SkinPictures(skin, new InterfaceAssets(files)))
        {
            // Only scaling and text mode are set here; the other interface settings keep the
            // painter's own values until Apply runs.
            Scaling = ScalingOf(display.UiScaling),
            TextMode = TextModeOf(display.Text),
            EffectsClockMs = effectsClockMs,
        };
        return drawing;
    }

    /// The painter's interface settings, read afresh: the picture quality and the text
    /// appearance, so the next screen shown uses them.
    public static void Apply(SkinPainter? painter, GameSettings settings)
    {
        // Nothing to update when no painter is attached.
        if (painter is null)
        {
            return;
        }

        painter.Scaling = ScalingOf(settings.Display.UiScaling);
        painter.TextMode = TextModeOf(settings.Display.Text);
        // Only the exact values "edges" and "blurred" switch these on; any other string leaves
        // them off.
        painter.WideTown = settings.Display.TownView == "edges";
        painter.BlurredBands = settings.Display.SideBands == "blurred";
        painter.Tooltips = settings.Interface.Tooltips;
        painter.TooltipDelayMs = settings.Interface.TooltipDelay;
        painter.HelpCursors = settings.Gameplay.HelpCursors;
    }

    /// <summary>
    /// Unknown or empty values fall back to Hd.
    /// </summary>
    public static TextMode TextModeOf(string value) => value switch
    {
        "original" => TextMode.Original,
        "hdOriginal" => TextMode.HdOriginal,
        _ => TextMode.Hd,
    };

    /// <summary>
    /// Unknown or empty values fall back to Sharp.
    /// </summary>
    public static UiScaling ScalingOf(string value) => value switch
    {
        "smooth" => UiScaling.Smooth,
        "integer" => UiScaling.Integer,
        "fsr" => UiScaling.Fsr,
        _ => UiScaling.Sharp,
    };
}
