using System.Collections.Generic;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Events;

namespace QUAVIRA.Core.Scripts;

/// <summary>
/// Everything the cursor can reach from outside: the five dialogue globals and the script data
/// segment's block.
///
/// The state layer holds <see cref="Events.WorldStates"/> and the coordinator holds the member
/// the talk opened on.
///
/// Live characters stand in for the block's record copies; each read resolves to the party's
/// record this opening last wrote back at its own event op. The differences the script could
/// see are the writes outside the window — the inventory setup and the public display, both
/// folded in elsewhere — and the note: the write-back fills only fields the dialogue state
/// already held, where setup function 93D copies paper dolls whole.
/// </summary>
public sealed class DialogueTalk(
    Party members,
    WorldStates states,
    short[] npcStatus,
    GuildFlags? guild = null)
{
    /// <summary>One player decision.</summary>
    public const int Branches = 32;

    /// <summary>The play cursor over the running script.</summary>
    public ScriptCursor Cursor { get; } = new();

    /// <summary>
    /// 135f.4e99:10d2 — the member the opening created the instance for.
    ///
    /// The NPCREG, QFLAG, ROLE, GUILDRANK and ROLEINIT opcodes read the play cursor's own
    /// record: the character card event (CharacterCard); an action written back from a
    /// member's own sheet lands beside Yes/No/Cancel on the same step — dialogue-time char
    /// sheet viewing + Keep<->Sheet revert; the Unequip pass runs on the sheet's way out (OnClosed) and
    /// UImm — behind Okay, and body and button don't overlap.
    /// </summary>
    public int Member { get; set; }

    /// <summary>
    /// 1.0.1 4E99:92C2 and :92C6 — the item and the gold the party gave the talked-to member.
    ///
    /// Both selectors land behind Okay, so one cell per quantity holds; the verdict's clearing
    /// pass runs on the far side of the body, which resets both.
    /// </summary>
    public int ActItem { get; set; }

    /// <summary>See <see cref="ActItem"/>.</summary>
    public int ActGold { get; set; }

    /// <summary>
    /// 1.0.1 13A3:0000 — the action that brings the screen in: the index of the button whose
    /// body ran, so two calls down one branch share a keyword list.
    /// </summary>
    public int ActButton { get; set; }

    /// <summary>
    /// 1.0.1 4E99:A656 — the aggregate the keyboard pass left behind: its function return, or
    /// the selection it armed the four-way verdict with.
    /// </summary>
    public int Reply { get; set; } = -1;

    /// <summary>1.0.1 4E99:922C — the records the pass counted as conforming.</summary>
    public int ReplyCount { get; set; }

    /// <summary>
    /// 1.0.1 4D3F:02B1, slot = branch * 2.
    /// </summary>
    public short[] Branch { get; } = new short[Branches];

    /// <summary>
    /// 1.0.1 4E99:48E2 — a journal page is pending.
    ///
    /// Editor partition; member ops 0CF and 0CC materialise it (Journal.Collect).
    /// </summary>
    public bool Journal { get; set; }

    /// <summary>
    /// 1.0.1 0BE8:5040 — the shop flag a JRIJ command sets (leave the display up).
    ///
    /// Member ops 0CF and 0CC read it, once each, when they return at the editor's wheel: it
    /// marks the page added and leaves the front as carries it, so the page opens on the one
    /// member alone. A JRI without it tails at once and returns to it. Words after 0xE5E don't
    /// touch it.
    /// </summary>
    public int JournalAll { get; set; }

    /// <summary>
    /// 1.0.1 0BE8:505C — the uniques the niha awarded, one bit each below 1E0.
    ///
    /// The load's clear is Restart's; only UAWw binds (UniqueBit).
    /// </summary>
    public uint UniqueBits
    {
        // UniqueBits has no storage of its own; every read goes to the guild flags, so changes
        // made through that object show up here.
        get => _guild.Unique;
        // Writes land in the guild flags themselves, not in a copy, so every holder of that
        // instance sees them.
        set => _guild.Unique = value;
    }

    /// <summary>
    /// GuildFlags is a class, so a passed-in instance is shared with the caller. Without one, a
    /// private instance starts with every unique bit clear.
    /// </summary>
    private readonly GuildFlags _guild = guild ?? new GuildFlags();

    /// <summary>Raised by ops 0CF, 0D0 and 0CC on return, unconditionally.</summary>
    public bool SheetsChanged { get; set; }

    /// <summary>
    /// 1.0.1 4E99:9DDC — the local party conversation's selected members, as a sequence
    /// position rather than a party slot.
    ///
    /// A 4E99 cell, so Restart clears it like the rest of them; the talk opening appends the
    /// player — the leader, 1.0.1 0BE8:1D2A; member ops 0CF and 0CC read it through
    /// LOCALQFLAG and LOCALHASITEM.
    /// </summary>
    public List<int> Local { get; } = new();

    /// <summary>Through this one, never Party's list: missing slots are normal.</summary>
    public PartyMember Record(int slot)
        => members[slot] ?? throw new ScriptFault($"no party record in slot {slot}");

    /// <summary>
    /// The live party — the party's characters standing in for the block's copies.
    /// </summary>
    public Party Members => members;

    /// <summary>
    /// 1.0.1 9B9C/9BC6 — the historical events the cursor and the dialogue strings read.
    /// </summary>
    public WorldStates States => states;

    /// <summary>
    /// 1.0.1 9A92 — the NPC status records (00277A residents;
    /// interactables follow).
    ///
    /// After the clear; the GUILDRANK error record never follows it.
    /// </summary>
    public short[] NpcStatus => npcStatus;
}
