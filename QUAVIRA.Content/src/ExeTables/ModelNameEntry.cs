namespace QUAVIRA.Content.ExeTables;

/// <summary>
/// One model-name entry (20 bytes in the executable).
/// </summary>
public sealed record ModelNameEntry(string FileName, byte FirstExtension);
