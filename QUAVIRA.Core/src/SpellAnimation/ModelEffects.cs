using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// The effects that play a model on a creature:
/// <list type="bullet">
/// <item>BlessCross: the cross over a blessed body, swelling to full size
/// and shrinking away, at the creature's chest, its model frames
/// looping.</item>
/// <item>Circle and Uncircle: the circle model played forward at the
/// creature's feet and held, or played back to its first picture.</item>
/// <item>Collapse: swelling and shrinking at the creature's chest while
/// its model plays through.</item>
/// </list>
/// </summary>
public sealed class ModelEffects
{
    private EffectTable effects;
    private CreatureTable creatures;
    private IEffectSeams seams;

    private const int CircleHold = 1000;
    private const int CircleShort = 3;

    public ModelEffects(
        EffectTable effects,
        CreatureTable creatures,
        IEffectSeams seams)
    {
        this.effects = effects;
        this.creatures = creatures;
        this.seams = seams;
    }

    /// <summary>
    /// BlessCross: grows by a tenth a picture up to its top, then shrinks
    /// by a tenth until it is gone and the effect ends; it follows the
    /// target's chest and loops its model's frames.
    /// </summary>
    public void BlessCross(Effect e)
    {
        // Only Phase 0 acts, and nothing here changes Phase.
        if (e.Phase != 0)
        {
            return;
        }

        for (int i = 0; i < effects.FrameCount; i++)
        {
            double scale = e.Scale;

            // With Extra 0, Scale grows 0.1 a picture, and the picture where it reaches 1.1 only
            // flips Extra. After that it shrinks 0.1 a picture and ends at 0.1 or below.
            if (e.Extra != 0)
            {
                if (X87.Above(scale, 0.1))
                {
                    e.Scale = (float)(scale + -0.1);
                }
                else
                {
                    e.State = 2;
                }
            }
            else if (X87.AboveOrEqual(scale, 1.1))
            {
                e.Extra = 1;
            }
            else
            {
                e.Scale = (float)(scale + 0.1);
            }
        }

        OnChest(e);

        (int first, int limit) = seams.ModelFrames(
            EffectModelKind.BlessCross,
            false);

        for (int i = 0; i < effects.FrameCount; i++)
        {
            e.Model!.Frame += 1;
            // Here limit itself is never shown: reaching it wraps to first.
            if (e.Model.Frame >= limit)
            {
                e.Model.Frame = first;
            }
        }
    }

    /// <summary>
    /// Puts the effect and its model at the target's chest, three quarters
    /// of its height above its place.
    /// </summary>
    private void OnChest(Effect e)
    {
        // Without its creature, the effect and the model keep their last places.
        if (e.Target < 0 || creatures[e.Target].InUse == 0)
        {
            return;
        }

        Creature creature = creatures[e.Target];
        float x = X87.LoadStore(creature.Position.X);

        float chest = (float)(creature.Height * 0.75
            + X87.LoadStore(creature.Position.Y));
        float z = X87.LoadStore(creature.Position.Z);

        e.Position = new Vec3(x, chest, z);
        e.Model!.Position = new Vec3(x, e.Position.Y, e.Position.Z);
    }

    private void AtFeet(Effect e)
    {
        if (e.Target < 0 || creatures[e.Target].InUse == 0)
        {
            return;
        }

        Vec3 feet = creatures[e.Target].Position;
        e.Position = new Vec3(
            X87.LoadStore(feet.X),
            X87.LoadStore(feet.Y),
            X87.LoadStore(feet.Z));
        e.Model!.Position = e.Position;
    }

    /// <summary>
    /// Circle: the model plays forward at the target's feet until three
    /// pictures short of its end, then holds there for a second and ends.
    /// </summary>
    public void Circle(Effect e)
    {
        if (e.Phase == 0)
        {
            AtFeet(e);
            int limit = seams.ModelFrames(EffectModelKind.Circle, false).Item2;

            for (int i = 0; i < effects.FrameCount; i++)
            {
                e.Model!.Frame += 1;
                // Stops one short of limit − 3 and waits 1000 ms. For example, limit 20 holds
                // picture 16.
                if (limit - CircleShort <= e.Model.Frame)
                {
                    e.Model.Frame -= 1;
                    e.Phase = 1;
                    e.Word44 = CircleHold;
                    return;
                }
            }
        }
        else if (e.Phase == 1)
        {
            AtFeet(e);
            e.Word44 -= effects.FrameMs;
            // Ends only once the hold goes below zero, so it lasts a little past a second.
            if (e.Word44 < 0)
            {
                e.State = 2;
            }
        }
    }

    public void Uncircle(Effect e)
    {
        if (e.Phase == 0)
        {
            AtFeet(e);

            for (int i = 0; i < effects.FrameCount; i++)
            {
                e.Model!.Frame -= 1;
                // Backs down to picture 1 and holds there. It ends on the next tick.
                if (e.Model.Frame <= 0)
                {
                    e.Model.Frame += 1;
                    e.Phase = 1;
                    return;
                }
            }
        }
        else if (e.Phase == 1)
        {
            e.State = 2;
        }
    }

    /// <summary>
    /// Collapse: grows to full size, then shrinks down to a tenth, at the
    /// target's chest while the model plays through; after its last
    /// picture the model is left at the effect's place and the effect ends.
    /// </summary>
    public void Collapse(Effect e)
    {
        if (e.Phase == 0)
        {
            OnChest(e);
            int limit = seams.ModelFrames(
                EffectModelKind.Collapse,
                false).Item2;

            for (int i = 0; i < effects.FrameCount; i++)
            {
                if (e.Extra != 0)
                {
                    // Shrinks 0.05 a picture but never below 0.1. Reaching that floor does not end
                    // the effect; the model's last picture does.
                    double size = e.Size + -0.05;
                    e.Size = (float)size;
                    if (!X87.AboveOrEqual(size, 0.1))
                    {
                        e.Size = 0.1f;
                    }
                }
                else
                {
                    // Grows 0.05 a picture, and at 1 Extra flips it to shrinking.
                    e.Size = (float)(e.Size + 0.05);
                    if (!X87.BitsBelow(e.Size, 1f))
                    {
                        e.Size = 1f;
                        e.Extra = 1;
                    }
                }

                e.Model!.Frame += 1;
                // Held at limit − 1. The remaining steps of this tick keep putting it back there.
                if (limit <= e.Model.Frame)
                {
                    e.Model.Frame -= 1;
                    e.Phase = 1;
                }
            }
        }
        else if (e.Phase == 1)
        {
            // On the next tick the model is left at the effect's place and the effect ends.
            e.Model!.Position = e.Position;
            e.State = 2;
        }
    }
}
