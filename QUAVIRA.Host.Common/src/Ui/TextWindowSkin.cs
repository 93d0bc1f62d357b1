/*
 * Immutable record of a font, colour, centre and width, plus a list of row integers.
 */
using System.Collections.Generic;

namespace QUAVIRA.Host.Common.Ui;

internal sealed record TextWindowSkin(string Font, string Colour, int Centre, List<int> Rows, int Width);
