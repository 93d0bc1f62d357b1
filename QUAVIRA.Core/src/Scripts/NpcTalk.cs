using System.Collections.Generic;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

using Creature = QUAVIRA.Core.Physics.Creature;
using CreatureTable = QUAVIRA.Core.Creatures.CreatureTable;

namespace QUAVIRA.Core.Scripts;

// What every outcome hangs off: the dialogue, the creature table, the object world, the party, and the talk
// state this module owns.
public sealed class NpcTalk
{
    public const int NpcCount = 160;

    public NpcTalk(DialogueTalk dialogue, CreatureTable creatures, QUAVIRA.Core.World.ObjectWorld world,
                   Party members, int[] experienceOwed)
    {
        Dialogue = dialogue; Creatures = creatures; World = world; Members = members; ExperienceOwed = experienceOwed;
        // One MindBits entry per npc slot; TalkKey starts at -1.
        TalkKey = -1; MindBits = new uint[NpcCount]; PartyOrder = new List<int>();
    }

    public DialogueTalk Dialogue { get; }
    public int Npc { get; set; }                 // the committed presence
    public int NpcNumber { get; set; }
    public byte[] TalkString { get; set; }
    public int TalkKey { get; set; }
    public int Answering { get; set; }
    public uint[] MindBits { get; }
    public int StopTime { get; set; }
    public List<int> PartyOrder { get; }
    public bool MultiPlayer { get; set; }
    public bool Controller { get; set; }

    public CreatureTable Creatures { get; }
    public QUAVIRA.Core.World.ObjectWorld World { get; }
    public Party Members { get; }
    public int[] ExperienceOwed { get; }

    /// <summary>
    /// The creature at the slot held in Npc.
    /// </summary>
    public Creature Self => Creatures[Npc];

    /// <summary>The committed presence's record.</summary>
    public NpcMind Mind => Self.Mind ?? throw new ScriptFault($"creature {Npc} has no NPC record");

    /// <summary>
    /// An empty party slot throws instead of returning null.
    /// </summary>
    public PartyMember Record(int slot)
        => Members[slot] ?? throw new ScriptFault($"no party record in slot {slot}");

    public bool Linked(int member) => Self.NpcGreeted[member] != 0;

    public void Attend(int member)
    {
        // Npc is a nullable value, so it is changed on a copy and written back; an absent one
        // becomes a default value with only TalkingTo set.
        var s = Self; var f = s.Npc.GetValueOrDefault(); f = f with { TalkingTo = (sbyte)member }; s.Npc = f;
    }
}

/// <summary>
/// The talk's Answering word: the opcodes that answer put it back to Clear (0).
/// </summary>
public static class TriState
{
    public const int Clear = 0;
    public const int Set = 1;
}
