/*
 * An immutable record of dialog text layout values, where Colour defaults to "FFFFFF" and Width to
 * 0 when omitted.
 */
namespace QUAVIRA.Host.Common.Ui;

internal sealed record DialogSkin(string Font, int X, int Bottom, int Step, int Lines, string Colour = "FFFFFF", int Width = 0);
