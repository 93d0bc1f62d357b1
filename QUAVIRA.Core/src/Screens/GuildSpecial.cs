namespace QUAVIRA.Core.Screens;

/// <summary>
/// One of a guild's special goods. <c>Town</c> -1 sells in every town; <c>Bit</c> names the member's per-guild
/// purchase bit.
/// </summary>
public readonly record struct GuildSpecial(short Kind, int Guild, int Town, int Bit);
