using QUAVIRA.Core.Composition;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Screens;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Sweep;

/// <summary>A fight arena beside the level-0 town spawn: the party placed above the spawn's
/// ground, facing north, and a creature dropped `distance` north of it.</summary>
internal sealed class SweepArena
{
    private const int Level = 0, Slot = -1, PickRange = 400_000;
    private const uint CreatureTag = 0x2000_0000;

    /// <summary>How far north of the spawn the creature is dropped by default.</summary>
    public const int Far = 800;

    public WalkGame Game { get; }
    public SweepInput Play { get; }
    public int Creature { get; }
    public int Member => Game.World.Steered;

    public SweepArena(SweepContext sweep, int kind, int distance = Far, bool facesParty = false)
    {
        // Ground is found once per sweep and cached: a game placed at the town gate gives the
        // steered creature's position.
        var ground = sweep.Ground ??= new WalkGame(sweep.Start(Level),
            TownGates.Place(Level, 0, default)).World.Creatures[sweep.Start(Level).Game.Steered].Position;
        // Heading from the spawn toward a point `distance` along +Z, so the party faces where the
        // creature is dropped.
        float heading = CreatureMotion.Heading((int)ground.X, (int)ground.Z,
            (int)ground.X, (int)ground.Z + distance);
        // Placed 200 above the ground, which is why the party needs frames to land.
        Game = new WalkGame(LevelLoader.Placed(sweep.Start(Level),
            [ground.X, ground.Y + 200, ground.Z, heading]));
        Play = new SweepInput(Game);
        Play.Frames(20);  // let the party land
        // A negative kind spawns nothing and leaves Creature at -1.
        Creature = kind < 0 ? -1 : Game.World.MakeCreature(Slot, kind,
            new QUAVIRA.Core.Vec3(ground.X, ground.Y, ground.Z + distance),
            new QUAVIRA.Core.Vec3(0, facesParty
                ? CreatureMotion.Heading((int)ground.X, (int)ground.Z + distance, (int)ground.X, (int)ground.Z)
                : 0, 0), Member, 0);
    }

    /// <summary>The scene pick tagged with the creature, or -1.</summary>
    public int CreaturePick()
    {
        // Creature 5 gives tag 0x2000_0005.
        uint tag = CreatureTag | (uint)Creature;
        // Scans picks 0 to 399,999 in order and returns -1 when no pick carries the tag.
        return Enumerable.Range(0, PickRange).FirstOrDefault(p => Game.Scene.TagOf(p) == tag, -1);
    }
}
