using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// Who each live effect is aimed at, worked out again every frame: a
/// breath follows its target, a cloud follows wherever it is cast.
/// </summary>
public sealed class StormAiming
{
    private readonly CreatureTable _creatures;
    private readonly IEffectSeams _client;

    /// <summary>
    /// Where a breath starts, and where a body is aimed at.
    /// </summary>
    private const double ChestShare = 0.75;

    private const double BodyShare = 0.4;
    private const float AheadOfTheChest = 128f;
    private const float FarAhead = 8192f;

    /// <summary>
    /// A direction this close to straight down has no usable side to it.
    /// </summary>
    private const double SteepWay = 0.96875;

    private const int None = -1;

    public StormAiming(CreatureTable creatures, IEffectSeams seams)
    {
        _creatures = creatures;
        _client = seams;
    }

    /// <summary>
    /// Where a breath starts and is aimed, and which way across counts
    /// as aside of it.
    /// </summary>
    public void Breath(StormRecord r)
    {
        // InPlay turns a slot whose creature is no longer in use into None. A negative slot passes
        // through unchanged.
        int owner = InPlay(r.Owner);
        int target = InPlay(r.Target);
        if (owner == None && target == None)
        {
            return; // Who threw it is gone; nothing left to say where it comes from.
        }

        Ends(r, owner, target);
        var normal = VectorMath.Normalized(VectorMath.Delta(r.Start, r.End));
        // (Z, 0, -X) is level and square to the breath's way. Near vertical that vector shrinks
        // toward zero, so the X axis stands in.
        r.Across = X87.Below(X87.Abs(normal.Y), SteepWay)
            ? new Vec3(normal.Z, 0f, -normal.X)
            : new Vec3(1f, 0f, 0f);
    }

    /// <summary>
    /// A cloud is wherever its owner and target are this frame.
    /// </summary>
    public void Cloud(StormRecord r)
    {
        Ends(r, InPlay(r.Owner), InPlay(r.Target));
    }

    /// <summary>
    /// One end of an effect, from a body if there is one, out ahead of a
    /// live caster if anything was aimed, else a long way out of one
    /// that has gone.
    /// </summary>
    private void Ends(StormRecord r, int owner, int target)
    {
        // When a side is gone, its end keeps last frame's value.
        if (owner >= 0)
        {
            if (r.Attach != -1
                && _client.HasAttach(owner, r.Attach))
            {
                _client.AttachPoint(owner, r.Attach, ref r.Start);
            }
            else
            {
                var o = _creatures[owner];
                // With height 200 the breath starts 150 up and 128 ahead, turned to the caster's
                // facing.
                r.Start = VectorMath.Sum(
                    o.Position,
                    ModelAttachments.Turned(
                        new Vec3(0f, (float)(o.Height * ChestShare), AheadOfTheChest),
                        o.Orientation));
            }
        }

        if (target >= 0)
        {
            var t = _creatures[target];
            // With height 200 the aim is 80 up the body.
            r.End = new Vec3(t.Position.X, (float)(t.Height * BodyShare + t.Position.Y), t.Position.Z);
            return;
        }

        if (owner < 0)
        {
            return;
        }

        var caster = _creatures[owner];
        r.End = VectorMath.Sum(caster.Position, ModelAttachments.Turned(new Vec3(0f, 0f, FarAhead), caster.Orientation));
    }

    private int InPlay(int slot) => slot < 0 || _creatures[slot].InUse != 0 ? slot : None;
}
