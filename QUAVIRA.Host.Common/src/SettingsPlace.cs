namespace QUAVIRA.Host.Common;

/// <summary>Where the player's settings are, a file read from once where they move, and what to tell the player about it (spec §4.3).</summary>
internal sealed record SettingsPlace(string Path, string? ReadFrom, string? Notice);
