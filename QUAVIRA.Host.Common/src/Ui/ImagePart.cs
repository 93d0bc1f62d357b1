/*
 * Immutable record of a value with a position and size, compared by value.
 */
namespace QUAVIRA.Host.Common.Ui;

internal sealed record ImagePart(string Value, int X, int Y, int Width, int Height);
