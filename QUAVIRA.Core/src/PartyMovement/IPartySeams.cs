namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// The world state, queries and the other roles the party movement reaches through.
/// </summary>
public interface IPartySeams : QUAVIRA.Core.Creatures.IWaterQueries
{
    /// <summary>The level ground.</summary>
    QUAVIRA.Core.Physics.IGround Ground { get; }

    /// <summary>Run a move.</summary>
    void Move(QUAVIRA.Core.Physics.MoveRequest request);

    /// <summary>Turn a member towards a heading.</summary>
    int TurnTowards(int slot, int heading);

    /// <summary>Steer the ship a member rides.</summary>
    void SteerShip(int host, float heading);

    /// <summary>Work after a move.</summary>
    void AfterMove(int member, int host);

    /// <summary>Forward a move's facts to the movement sound.</summary>
    void MovementSound(MovementSoundFacts facts);

    /// <summary>The falling sound.</summary>
    void FallSound(int sound, int kind, int member, Vec3? where);

    /// <summary>Fall damage to a member.</summary>
    void FallDamage(int member, int drop, int area);

    /// <summary>The animation table.</summary>
    QUAVIRA.Core.Creatures.IAnimationSets Animations { get; }

    /// <summary>A random encounter.</summary>
    void RandomEncounter(int member);

    /// <summary>The member's orders were cleared.</summary>
    void OrdersCleared(int member);
}
