namespace QUAVIRA.Core.Composition;

/// <summary>
/// The replies an NPC is offering a member, with the resume point and the first answer's slot.
/// </summary>
public sealed record NpcReplies(int Npc, int Member, int Resume, int First, IReadOnlyList<string> Answers);
