namespace QUAVIRA.Core.Screens;

/// <summary>One row of the options screen: its label, the choices, the one
/// chosen and the default.</summary>
public sealed record OptionsRow(string Label, IReadOnlyList<string> Choices, int Choice, int Default);
