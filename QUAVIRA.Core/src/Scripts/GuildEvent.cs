namespace QUAVIRA.Core.Scripts;

/// <summary>
/// One queued script trigger: the member it concerns, its type, where to
/// resume, and the choice and item it carries.
/// </summary>
public readonly record struct GuildEvent(short Member, short Type, short Resume, short Choice, short Item);
