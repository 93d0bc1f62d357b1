using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// One live effect.
/// </summary>
public sealed class Effect
{
    public Vec3 Position;
    public Vec3 Direction;
    public float Travel;
    public float Speed;
    public int Kind;
    public int Phase;
    public Vec3 LaunchDirection;
    public float OwnerRise;
    public float OwnerDistance;
    public int Word3C;

    public int Word40;

    public int Word44;
    public EffectAnimation Animation;
    public EffectDrawing Drawing;
    public float Scale;
    public float Size;
    public float Length;
    public int Frame;
    /// <summary>
    /// For bubbles, Extra holds the set index from BubbleEffects.Create. For plasma, it is negative
    /// once none is left.
    /// </summary>
    public int Extra;

    public int Aux0;

    public int Aux1;

    /// <summary>
    /// The bubble animation sets this to 0 or 2, and drawing sets EffectState.Remove.
    /// </summary>
    public int State;

    /// <summary>The model it draws with, if any.</summary>
    public EffectModel? Model;

    public float Range;

    public float VortexAge;

    public Vec3 VortexSwing;

    /// <summary>Four words of per-animation state.</summary>
    public int[] Aux { get; } = new int[4];
    public short Blink;
    public int Owner;
    public int Target;
    public int Spell;
    public int Flags;
    /// <summary>
    /// Sphere drawing reads this object's frame, so it must be set for spheres.
    /// </summary>
    public WorldObject? Body;

    /// <summary>Where the bolt is: the caster's end plus the travel along the way.</summary>
    public Vec3 Tip => VectorMath.Sum(VectorMath.Scale(Direction, Travel), Position);
}
