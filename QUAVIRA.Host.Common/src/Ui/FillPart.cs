/*
 * Immutable record of a value, rectangle and colour; Over defaults to false.
 */
namespace QUAVIRA.Host.Common.Ui;

internal sealed record FillPart(string Value, int X, int Y, int Width, int Height, string Colour, bool Over = false);
