/*
 * Immutable record of a value, a string-keyed map and placement numbers that default to zero or
 * false.
 */
using System.Collections.Generic;

namespace QUAVIRA.Host.Common.Ui;

internal sealed record IconPart(string Value, Dictionary<string, string> Sets, int X = 0, int Y = 0, int StepX = 0, int StepY = 0, int PerRow = 0, int Most = 0, bool Centre = false, bool Shade = false);
