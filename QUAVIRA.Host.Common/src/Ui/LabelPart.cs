/*
 * Immutable record of a value, rectangle and TextStyle, with optional Shadow, Over and Beside
 * settings.
 */
namespace QUAVIRA.Host.Common.Ui;

internal sealed record LabelPart(string Value, int X, int Y, int Width, int Height, TextStyle Text, string Shadow = "", bool Over = false, string Beside = "");
