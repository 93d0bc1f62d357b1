/*
 * An immutable record of integer position, step and size values, with separate position and size
 * fields for the name.
 */
namespace QUAVIRA.Host.Common.Ui;

internal sealed record PartyColumn(int X, int Y, int Step, int Width, int Height, int NameX, int NameY, int NameWidth, int NameHeight);
