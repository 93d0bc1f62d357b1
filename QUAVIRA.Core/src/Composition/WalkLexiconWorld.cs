using QUAVIRA.Core.Characters;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.Screens;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The keystroke lexicon's reads of the live world
/// (<see cref="ILexiconWorld"/>): the place's member, the record behind it, the member's row, the
/// row's leader (Wolf's <c>attitude_banner_leader</c>), and the live NPCs with their keywords.
/// </summary>
public sealed class WalkLexiconWorld : ILexiconWorld
{
    /// <summary>
    /// Every read goes through the world at call time; nothing is cached here.
    /// </summary>
    readonly WalkWorld _world;

    /// <summary>Project the lexicon's reads off a booted world.</summary>
    public WalkLexiconWorld(WalkWorld world) => _world = world;

    /// <inheritdoc />
    public int PartyCount => _world.World.Party.Count;

    /// <inheritdoc />
    public int Member(int place) => _world.World.Party[place];

    /// <inheritdoc />
    public PartyMember Record(int member) =>
        _world.Inventory.Members[member] ?? throw new InvalidOperationException($"member {member} has no record");

    /// <inheritdoc />
    public int Row(int member) => _world.Creatures[member].Group;

    /// <inheritdoc />
    public int RowLeader(int row) => _world.Motion.BannerLeader[row];

    /// <inheritdoc />
    public IReadOnlyList<int> ActiveNpcs => _world.Npcs.Active;

    /// <inheritdoc />
    public bool InUse(int creature) => _world.Creatures[creature].InUse != 0;

    /// <inheritdoc />
    public ScriptStrings? Keywords(int npc) => _world.Creatures[npc].Mind?.Script.Keywords;

    /// <inheritdoc />
    public bool TalksWith(int npc, int member) =>
        member >= 0 && member < 6 && _world.Creatures[npc].NpcGreeted[member] != 0;

    /// <inheritdoc />
    public int LocalPlayer => _world.Npcs.Messages.LocalPlayer;

    /// <inheritdoc />
    public int Steered { get; set; }
}
