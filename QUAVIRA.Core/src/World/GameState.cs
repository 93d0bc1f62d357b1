using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.World;

/// <summary>
/// The running session's game state in one bundle: creature table, object world,
/// party, motion state, and random stream.
/// </summary>
public sealed record class GameState(
    CreatureTable Creatures,
    ObjectWorld World,
    Characters.Party Party,
    PartyMotion Motion,
    GameRandom Random);
