/*
 * An immutable record of item box strings, positions and TextStyle values, where Page defaults to
 * empty and PageText to null, so callers may leave both out.
 */
namespace QUAVIRA.Host.Common.Ui;

internal sealed record ItemBoxSkin(string Box, string Left, string Top, string Right, string Bottom, int X, int Y, string Icon, string Shade, TextStyle Name, TextStyle Line, string LineShadow, string Restricted, TextStyle Price, string PriceShadow, string Page = "", TextStyle PageText = null);
