using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Text;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Screens;

/// <summary>
/// The walk's party behind the town window: the creatures in order, from the world the movement waits in.
/// </summary>
internal sealed class WalkTownParty(WalkWorld world, StartingGame start, bool warship) : ITownParty
{
    public int Count => world.World.Party.Count;

    public bool HasWarship => warship;

    public int Member(int place) => world.World.Party[place];

    public string Name(int member)
    {
        IReadOnlyList<string>? names = start.Texts?.MemberNames;

        // Members past the name list get a placeholder name; a null entry gives an empty name.
        return names != null && member < names.Count ? names[member] ?? "" : $"member {member}";
    }

    /// <summary>
    /// Only a creature whose death state is 0 may lead.
    /// </summary>
    public bool CanLead(int member) => world.Creatures[member].DeathState == 0;
}

/// <summary>
/// The party of a town window whose party is not there: the windows that answer the current one without
/// occupying it have nothing to list, and nothing may change behind them.
/// </summary>
internal sealed class NoTownParty : ITownParty
{
    public int Count => 0;

    public bool HasWarship => false;

    /// <summary>
    /// With Count at 0, every place is out of range.
    /// </summary>
    public int Member(int place) => throw new ArgumentOutOfRangeException(nameof(place), "the party is empty");

    public string Name(int member) => "";

    public bool CanLead(int member) => false;
}
