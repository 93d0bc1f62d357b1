/*
 * A choice among three text modes, kept as plain named values.
 */
namespace QUAVIRA.Host.Common.Ui;

internal enum TextMode
{
    Hd,
    HdOriginal,
    Original,
}
