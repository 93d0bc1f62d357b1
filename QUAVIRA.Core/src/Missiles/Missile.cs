using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Missiles;

/// <summary>
/// A thrown missile's state. The shooter, target, and last-hit refs are
/// creature slots (-1 none).
/// </summary>
public sealed class Missile
{
    /// <summary>
    /// The object and attitude the missile lives on while aloft.
    /// </summary>
    public MissileBody? Body;

    /// <summary>
    /// Captured launch orientation.
    /// </summary>
    public Mat3 Orientation;

    /// <summary>
    /// Speed in units per second.
    /// </summary>
    public float Speed;

    /// <summary>
    /// The shooting creature's slot (-1 none).
    /// </summary>
    public short Shooter;

    /// <summary>
    /// The target creature's slot (-1 none).
    /// </summary>
    public short Target;

    /// <summary>
    /// The last hit creature's slot (-1 none).
    /// </summary>
    public short LastHit;

    /// <summary>
    /// The launch word.
    /// </summary>
    public short LaunchWord;

    /// <summary>
    /// The missile's aim point.
    /// </summary>
    public byte AimPoint;

    /// <summary>
    /// Resolved terminal state.
    /// </summary>
    public MissileEnd End;

    /// <summary>
    /// The item driving the missile.
    /// </summary>
    public int Item;

    public int SpecialItem;

    /// <summary>
    /// The target's parry value.
    /// </summary>
    public int Parry;

    /// <summary>
    /// The accuracy bonus.
    /// </summary>
    public int AccuracyBonus;

    /// <summary>
    /// The missile's heft.
    /// </summary>
    public int Heft;

    /// <summary>
    /// The damage dice.
    /// </summary>
    public Dice Damage;

    /// <summary>
    /// Captured missile direction.
    /// </summary>
    public Vec3 Direction;

    /// <summary>
    /// The aim plane's distance.
    /// </summary>
    public float AimPlane;

    /// <summary>
    /// Whether the missile is in flight.
    /// </summary>
    public bool Active;

    /// <summary>
    /// The contact answer.
    /// </summary>
    public MissileContact Contact;

    /// <summary>
    /// The flight stage.
    /// </summary>
    public byte Stage;

    /// <summary>
    /// Whether the missile tracks its target.
    /// </summary>
    public bool Tracking;

    /// <summary>
    /// The launch pitch.
    /// </summary>
    public int LaunchPitch;

    /// <summary>
    /// The launch heading.
    /// </summary>
    public int LaunchHeading;
}
