/*
 * Steers and moves spell projectile effects. It turns them toward target creatures, advances their
 * positions and tests each move against level, liquid and model geometry through IEffectSeams.
 * Tracking and reaiming write Effect.Direction and Position from creature positions in
 * CreatureTable. Step applies Direction times Travel and zeroes Travel. LineHit, MoveHit and
 * BounceHit clip a move and settle the effect at its stop point. Flag value 1 makes Reaim and the
 * hit tests return at once, and flag value 2 ends tracking. NewTarget, Accelerate and RadialSpell
 * scan the 3×3 grid cells around a point for creature objects.
 */
using System;
using System.Collections.Generic;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// Aiming and movement for the projectile effects.
/// </summary>
public sealed class EffectSteering
{
    private readonly CreatureTable _creatures;

    private readonly ObjectWorld _world;

    private readonly EffectTable _effects;

    private readonly IEffectSeams _seams;

    /// <summary>
    /// Smallest dot product between the launch direction and the direction to the target that still
    /// lets tracking steer; 0.9 allows about 26 degrees off the launch line.
    /// </summary>
    public const float DefaultCone = 0.9f;

    /// <summary>
    /// Sentinel that Track and TrackFromBody replace with DefaultCone; any other value is used as
    /// the cone itself.
    /// </summary>
    public const float UseDefaultCone = -1f;

    /// <summary>
    /// With FineStepsPerStep and TurnSteps, a full turn of 2π radians comes to about 65536 fine
    /// steps, which is 1024 steps of 64; Heading relies on this scale.
    /// </summary>
    private const double RadiansToFineSteps = 10430.37835047045;

    private const int FineStepsPerStep = 64;

    private const int TurnSteps = 1024;

    private const int QuarterTurn = 256;

    /// <summary>
    /// Starting best distance for NewTarget and Accelerate, so the first eligible creature within
    /// the other limits replaces it.
    /// </summary>
    private const float NoDistance = 9.999999e+06f;

    private const float ReachLimit = 3000f;

    private const double HeightLimit = 2048d;

    /// <summary>
    /// Accelerate sets Speed to Length × (0.2 + 0.8 × distance / 3000), so a creature at ReachLimit
    /// gives the full Length.
    /// </summary>
    private const float NearnessScale = 0.00033333333f;

    private const float NearnessShare = 0.8f;

    private const float BaseShare = 0.2f;

    private const int DyingAim = 1000;

    /// <summary>
    /// BounceHit only bounces off faces whose normal has an absolute Y below this, that is,
    /// near-vertical faces.
    /// </summary>
    private const double UprightLimit = 0.03;

    private const float BounceScale = 2f;

    private const float RadialReach = 1200f;

    private const int RadialVerticalLimit = 1200;

    /// <summary>
    /// LineHit reports this bit together with 1, as 0x10000001, when a liquid-reacting kind stops
    /// in liquid.
    /// </summary>
    public const int LiquidHit = 0x10000000;

    private const double MsToSeconds = 0.001;

    /// <summary>
    /// RadialSpell treats center.Y plus this as the top of its vertical band.
    /// </summary>
    private const double RadialFloor = 1200d;

    private const float HalfTurnRadians = 3.14159f;

    public EffectSteering(CreatureTable creatures, ObjectWorld world, EffectTable effects, IEffectSeams seams)
    {
        _creatures = creatures;
        _world = world;
        _effects = effects;
        _seams = seams;
    }

    /// <summary>
    /// Steers from the body object's position toward the target's base position, not the raised
    /// point Track uses. Nothing happens once flag 2 is set, without a body, or when the target
    /// slot is negative or unused.
    /// </summary>
    public void TrackFromBody(Effect effect, float cone)
    {
        if ((effect.Flags & 2) != 0)
        {
            return;
        }

        if (X87.Equal(cone, UseDefaultCone))
        {
            cone = DefaultCone;
        }

        WorldObject worldObject = effect.Body;
        if (worldObject == null || effect.Target < 0 || _creatures[effect.Target].InUse == 0)
        {
            return;
        }

        Steer(effect, worldObject.Position, _creatures[effect.Target].Position, cone);
    }

    /// <summary>
    /// Steers from the effect's own position toward a point three quarters up the target; a target
    /// of height 80 standing at Y 10 is aimed at Y 70.
    /// </summary>
    public void Track(Effect effect, float cone = UseDefaultCone)
    {
        if ((effect.Flags & 2) != 0)
        {
            return;
        }

        if (X87.Equal(cone, UseDefaultCone))
        {
            cone = DefaultCone;
        }

        if (effect.Target < 0 || _creatures[effect.Target].InUse == 0)
        {
            return;
        }

        Creature victim = _creatures[effect.Target];
        Vec3 targetPoint = victim.Position;
        targetPoint.Y = (float)((victim.Height * 0.75) + victim.Position.Y);

        Steer(effect, effect.Position, targetPoint, cone);
    }

    /// <summary>
    /// The dot product is taken with LaunchDirection, not the current Direction, so the allowed
    /// cone stays fixed around the launch line however far the effect has turned. Outside the cone,
    /// flag 2 is set and Direction is left as it was, so Track and TrackFromBody return early while
    /// that flag stays set.
    /// </summary>
    private static void Steer(Effect effect, Vec3 from, Vec3 to, float cone)
    {
        Vec3 toVictim = VectorMath.NormalizedByInverse(VectorMath.Delta(from, to));

        if (!X87.AboveOrEqual(VectorMath.Dot(effect.LaunchDirection, toVictim), cone))
        {
            effect.Flags |= 2;
            return;
        }

        effect.Direction = toVictim;
    }

    /// <summary>
    /// The effect and its body move by the same offset, so their relative placement holds. Zeroing
    /// Travel makes a second call move nothing until Travel is set again.
    /// </summary>
    public static void Step(Effect effect)
    {
        Vec3 changeInPosition = VectorMath.Scale(effect.Direction, effect.Travel);
        effect.Position = VectorMath.Sum(changeInPosition, effect.Position);
        WorldObject worldObject = effect.Body;
        if (worldObject != null)
        {
            worldObject.Position = VectorMath.Sum(changeInPosition, worldObject.Position);
        }

        effect.Travel = 0f;
    }

    /// <summary>
    /// Owner or target slots whose creature is not in use are treated as -1. With both present,
    /// ReaimBetween places the effect in front of the caster and aims it at the victim. With only
    /// the owner, the effect is put OwnerDistance along its current Direction from the caster
    /// raised by OwnerRise. With only the target and Word40 at -1, Direction alone turns to the
    /// target's three-quarter-height point.
    /// </summary>
    public void Reaim(Effect effect)
    {
        if ((effect.Flags & 1) != 0)
        {
            return;
        }

        int owner = (effect.Owner >= 0 && _creatures[effect.Owner].InUse == 0) ? (-1) : effect.Owner;
        int target = (effect.Target >= 0 && _creatures[effect.Target].InUse == 0) ? (-1) : effect.Target;
        if (owner >= 0 && target >= 0)
        {
            ReaimBetween(effect, _creatures[owner], _creatures[target]);
            return;
        }

        if (owner >= 0)
        {
            Vec3 casterPoint = _creatures[owner].Position;
            Vec3 tmp = casterPoint;
            tmp.Y = (float)(casterPoint.Y + effect.OwnerRise);
            casterPoint = tmp;
            effect.Position = VectorMath.Sum(casterPoint, VectorMath.Scale(effect.Direction, effect.OwnerDistance));
        }
        else if (target >= 0 && effect.Word40 == -1)
        {
            Creature victim = _creatures[target];
            Vec3 targetPoint = victim.Position;
            targetPoint.Y = (float)((victim.Height * 0.75) + victim.Position.Y);
            effect.Direction = VectorMath.NormalizedByInverse(VectorMath.Delta(effect.Position, targetPoint));
        }
    }

    private void ReaimBetween(Effect effect, Creature caster, Creature victim)
    {
        // This call still goes on with the victim passed in, unless Word3C is not -1.
        if (caster.DeathState == 3)
        {
            effect.Word44 = DyingAim;
            effect.Target = -1;
        }

        if (effect.Word3C != -1)
        {
            return;
        }

        Vec3 casterPoint = caster.Position;
        Vec3 targetPoint = victim.Position;
        // The heading uses X and Z only, so OwnerDistance offsets the muzzle horizontally toward
        // the victim while OwnerRise lifts it.
        double dx = targetPoint.X - casterPoint.X;
        double dz = targetPoint.Z - casterPoint.Z;
        double flatDistance = X87.Sqrt((dx * dx) + (dz * dz));
        double inverseDistance = 1.0 / flatDistance;
        double headingX = dx * inverseDistance;
        double headingZ = dz * inverseDistance;
        float aimHeight = (float)((victim.Height * 0.75) + targetPoint.Y);
        Vec3 muzzle = new Vec3((float)(casterPoint.X + (headingX * effect.OwnerDistance)), (float)(casterPoint.Y + effect.OwnerRise), (float)(casterPoint.Z + (headingZ * effect.OwnerDistance)));
        effect.Position = muzzle;
        Vec3 previous = muzzle;
        Vec3 delta = targetPoint;
        delta.Y = aimHeight;
        // Travel becomes the full muzzle-to-aim distance, so one Step carries the effect to the
        // aim point; a muzzle at (0,50,0) and an aim at (30,50,40) give Travel 50.
        delta = VectorMath.Delta(previous, delta);
        effect.Travel = (float)VectorMath.Magnitude(delta);
        effect.Direction = VectorMath.NormalizedByInverse(delta);
    }

    /// <summary>
    /// Tests the segment the next Step would cover; LevelHit may pull end back to where the segment
    /// stops. Returns 0 for no hit and 1 for a level hit. It returns 0x10000001 when a
    /// liquid-reacting kind ends in liquid and the level test hit or the water test set bit 4.
    /// Position is not changed; only Travel shrinks.
    /// </summary>
    public int LineHit(Effect effect)
    {
        if ((effect.Flags & 1) != 0)
        {
            return 0;
        }

        Vec3 start = effect.Position;
        Vec3 end = VectorMath.Sum(VectorMath.Scale(effect.Direction, effect.Travel), start);
        Vec3 destination = end;

        int levelHit = (_seams.LevelHit(start, ref end) != 0) ? 1 : 0;
        int result = levelHit;

        // A reacting kind that ends in liquid is then tried against water at its first stop and
        // also reports the liquid bit.
        if (ReactsToLiquid(effect.Kind) && _seams.IsLiquid(end))
        {
            result = (levelHit | (_seams.WaterHit(start, ref end) & 4)) != 0 ? 0x10000001 : 0;
        }

        if (result == 0)
        {
            return 0;
        }

        // The distance the search moved the point short of the requested one is given back.
        Vec3 reach = VectorMath.Delta(destination, end);
        // With Travel 100 and the stop 30 short of the destination, Travel becomes 70; it is never
        // left below zero.
        effect.Travel -= (float)VectorMath.Magnitude(reach);
        if (!X87.BelowOrEqual(0.0, effect.Travel))
        {
            effect.Travel = 0f;
        }

        return result;
    }

    /// <summary>
    /// Returns 1 at once when the effect is farther than Range from its owner's raised point.
    /// Otherwise it tests from one frame's reach behind Position up to Position; with FrameMs 50
    /// and Speed 400 that reach is 20. Kind 0 uses the water test and other kinds the level test,
    /// keeping only bit 4.
    /// </summary>
    public int MoveHit(Effect effect)
    {
        if ((effect.Flags & 1) != 0)
        {
            return 0;
        }

        if (BeyondRange(effect))
        {
            return 1;
        }

        Vec3 end = effect.Position;
        float reach = (float)(_effects.FrameMs * MsToSeconds * effect.Speed);
        Vec3 destination = VectorMath.Delta(VectorMath.Scale(effect.Direction, reach), end);

        int result = (effect.Kind == 0 ? _seams.WaterHit(destination, ref end) : _seams.LevelHit(destination, ref end)) & 4;

        // The splash fires whenever the combined result is nonzero, so it fires for a hit from the
        // first test alone.
        if (ReactsToLiquid(effect.Kind) && _seams.IsLiquid(end))
        {
            result |= _seams.WaterHit(destination, ref end) & 4;
            if (result != 0)
            {
                _seams.Splash(end);
            }
        }

        if (result != 0)
        {
            Settle(effect, end);
        }

        // The model test runs even after a level hit, using the possibly clipped end, and a model
        // hit turns the result into 1.
        if (HitModel(effect, destination, end))
        {
            return 1;
        }

        return result;
    }

    /// <summary>
    /// Works like MoveHit, but the segment runs from the caller's previous position to Position,
    /// and the level test also returns the face normal used for bouncing.
    /// </summary>
    public int BounceHit(Effect effect, Vec3 previous)
    {
        if ((effect.Flags & 1) != 0)
        {
            return 0;
        }

        if (BeyondRange(effect))
        {
            return 1;
        }

        Vec3 unclipped = effect.Position;
        Vec3 end = unclipped;

        int result = _seams.LevelHitWithNormal(previous, ref end, out Vec3 normal) & 4;
        if (result != 0)
        {
            Settle(effect, end);

            // A face that points up or down offers nothing to bounce off.
            if (!X87.AboveOrEqual(X87.Abs(normal.Y), UprightLimit))
            {
                Bounce(effect, unclipped, normal);
            }
        }

        if (HitModel(effect, previous, end))
        {
            return 1;
        }

        return result;
    }

    /// <summary>
    /// Mirrors the overshoot. If the unclipped point lies d past the settled point along the
    /// normal, the effect moves −2d along the normal. With normal (1,0,0), settled X 10 and
    /// unclipped X 13, d is 3 and the new X is 4. Direction becomes the unit vector of that move,
    /// here (−1,0,0).
    /// </summary>
    private static void Bounce(Effect effect, Vec3 unclipped, Vec3 normal)
    {
        // The distances are taken along the normal in double precision.
        double unclippedAlongNormal = (unclipped.Y * (double)normal.Y) + (unclipped.X * (double)normal.X) + (unclipped.Z * (double)normal.Z);
        double settledAlongNormal = (effect.Position.Y * (double)normal.Y) + (effect.Position.X * (double)normal.X) + (effect.Position.Z * (double)normal.Z);

        Vec3 movedAlongNormal = VectorMath.Scale(normal, (float)(-(unclippedAlongNormal - settledAlongNormal) * BounceScale));
        Vec3 origin = effect.Position;
        Vec3 end = new Vec3((float)(origin.X + movedAlongNormal.X), (float)(origin.Y + movedAlongNormal.Y), (float)(origin.Z + movedAlongNormal.Z));
        effect.Position = end;
        effect.Direction = VectorMath.Normalized(new Vec3((float)(end.X - origin.X), (float)(end.Y - origin.Y), (float)(end.Z - origin.Z)));

        effect.Target = -1;
        effect.Aux[3] = 0;

        effect.Size = 0f;
        effect.Aux[2] = 0;
        effect.Aux[1] = 0;
        effect.VortexSwing = default;
    }

    /// <summary>
    /// Always false when the owner slot is negative or unused, so effects without a live owner are
    /// never cut off by range. Otherwise the 3D distance to the owner's position raised by
    /// OwnerRise is compared with Range.
    /// </summary>
    private bool BeyondRange(Effect effect)
    {
        if (effect.Owner < 0 || _creatures[effect.Owner].InUse == 0)
        {
            return false;
        }

        Vec3 position = _creatures[effect.Owner].Position;
        Vec3 tmp = position;
        tmp.Y = (float)(position.Y + effect.OwnerRise);
        position = tmp;

        return X87.Above(VectorMath.Magnitude(VectorMath.Delta(effect.Position, position)), effect.Range);
    }

    /// <summary>
    /// Unlike Step, which offsets both, this puts the effect and its body on the very same point.
    /// </summary>
    private static void Settle(Effect effect, Vec3 at)
    {
        effect.Position = at;

        WorldObject worldObject = effect.Body;
        if (worldObject != null)
        {
            worldObject.Position = at;
        }
    }

    // The test against the models. The movement step and the bounce step are the only callers,
    // the line test does not consult the models at all.
    private bool HitModel(Effect effect, Vec3 from, Vec3 to)
    {
        // A non-negative result is a creature slot and becomes Target. −2 also counts as a hit but
        // clears Target. Any other value means no hit.
        int victim = _seams.ModelHit(effect.Body, from, ref to, effect.Owner, effect.Target, (short)effect.Flags, out bool struck);

        if (victim >= 0)
        {
            effect.Target = victim;
            return true;
        }

        if (victim == -2)
        {
            effect.Target = -1;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The slot skipped is the current Target, despite the local name. Picks the nearest creature
    /// object with slot 6 or higher that is in use, has death state below 3, can be targeted, lies
    /// within 200 heading steps of Direction and is within 2048 in height. On equal distances the
    /// later object wins. On success Direction points at the creature's base; otherwise −1 is
    /// returned and Direction is unchanged.
    /// </summary>
    public int NewTarget(Effect effect)
    {
        int owner = effect.Target;
        int victim = -1;
        float best = NoDistance;

        foreach (WorldObject obj in Around(effect.Position))
        {
            if (!IsCreatureObject(obj, out int slot) || slot == owner || slot < 6)
            {
                continue;
            }

            Creature creature = _creatures[slot];
            if (creature.InUse == 0 || creature.DeathState >= 3 || creature.CannotBeTargeted)
            {
                continue;
            }

            Vec3 offset = VectorMath.Delta(effect.Position, creature.Position);
            // Both vectors become headings of 0..1023 steps; ±200 steps is about ±70 degrees.
            int angle = QUAVIRA.Core.PartyMovement.CreatureMotion.AngleDifference(Heading(effect.Direction), Heading(offset));
            if (!(angle >= -200 && angle <= 200))
            {
                continue;
            }

            double dist = VectorMath.Magnitude(offset);
            float remembered = (float)dist;
            if (X87.Above(dist, best) || X87.Above(X87.Abs(offset.Y), HeightLimit))
            {
                continue;
            }

            victim = slot;
            best = remembered;
        }

        if (victim != -1)
        {
            effect.Direction = VectorMath.Normalized(VectorMath.Delta(effect.Position, _creatures[victim].Position));
        }

        return victim;
    }

    /// <summary>
    /// Uses the nearest in-use, targetable creature object within 3000 units and 2048 in height,
    /// skipping the effect's own body. Unlike NewTarget, dying creatures are not excluded. At 1500
    /// units Speed is 0.6 × Length; with none in reach it is Length.
    /// </summary>
    public void Accelerate(Effect effect)
    {
        int victim = -1;
        float best = NoDistance;

        foreach (WorldObject obj in Around(effect.Position))
        {
            if (!IsCreatureObject(obj, out int slot) || ReferenceEquals(obj, effect.Body) || slot < 6)
            {
                continue;
            }

            Creature creature = _creatures[slot];
            if (creature.InUse == 0 || creature.CannotBeTargeted)
            {
                continue;
            }

            Vec3 offset = VectorMath.Delta(effect.Position, creature.Position);
            double dist = VectorMath.Magnitude(offset);
            float remembered = (float)dist;
            if (X87.Above(dist, best) || X87.BitsAbove(remembered, ReachLimit) || X87.Above(X87.Abs(offset.Y), HeightLimit))
            {
                continue;
            }

            best = remembered;
            victim = slot;
        }

        if (victim == -1)
        {
            effect.Speed = effect.Length;
            return;
        }

        float floor = (float)(effect.Length * (double)BaseShare);
        effect.Speed = (float)(((best * (double)NearnessScale) * (double)NearnessShare * effect.Length) + floor);
    }

    /// <summary>
    /// Does nothing for spell −1 or without authority. Low slots are not skipped here, unlike in
    /// the targeting scans. Each live creature object gets AccumulateSpell when it is under 1200
    /// away in X-Z and its vertical gap is under 1200. The distance passed is the larger of those
    /// two values.
    /// </summary>
    public void RadialSpell(int owner, int spell, Vec3 center, float strength, bool authority)
    {
        if (spell == -1 || !authority)
        {
            return;
        }

        foreach (WorldObject obj in Around(center))
        {
            if (!IsCreatureObject(obj, out int slot))
            {
                continue;
            }

            Creature creature = _creatures[slot];
            if (creature.InUse == 0 || creature.DeathState >= 3)
            {
                continue;
            }

            // The gap between the effect's height and the top and bottom of the creature, taken
            // through the integer converter and clamped at zero.
            int gapAbove = NotBelowZero(X87.Chop(creature.Position.Y - (center.Y + RadialFloor)));
            // With the center at Y 0 and a creature standing at Y 1500, gapAbove is 300 and gapBelow is 0,
            // so the vertical gap is 300.
            int gapBelow = NotBelowZero(X87.Chop(center.Y - (creature.Position.Y + (double)creature.Height)));
            int verticalGap = (gapBelow > gapAbove) ? gapBelow : gapAbove;

            float horizontalDistance = (float)VectorMath.Magnitude(new Vec3(center.X - creature.Position.X, center.Y - center.Y, center.Z - creature.Position.Z));

            if (!X87.BitsBelow(horizontalDistance, RadialReach) || verticalGap >= RadialVerticalLimit)
            {
                continue;
            }

            // A horizontal distance of 400 and a gap of 300 pass a distance of 400.
            float distance = X87.Above(horizontalDistance, verticalGap) ? horizontalDistance : verticalGap;
            _seams.AccumulateSpell(spell, owner, slot, center, distance, strength);
        }
    }

    private static int NotBelowZero(int v)
    {
        if (v >= 0)
        {
            return v;
        }

        return 0;
    }

    /// <summary>
    /// Collects every object linked in the cell holding the point and its eight neighbours,
    /// dropping rows and columns outside 0..95, so a corner cell reads only four cells. The list is
    /// new on each call.
    /// </summary>
    private List<WorldObject> Around(Vec3 at)
    {
        List<WorldObject> gatherer = new List<WorldObject>();
        var (cellX, cellZ) = ObjectGrid.CellOf(at);
        for (int j = cellZ - 1; j <= cellZ + 1; j++)
        {
            bool flag;
            if (j < 0 || j >= 96)
            {
                flag = true;
            }
            else
            {
                flag = false;
            }

            if (!flag)
            {
                for (int i = cellX - 1; i <= cellX + 1; i++)
                {
                    if (i < 0 || i >= 96)
                    {
                        flag = true;
                    }
                    else
                    {
                        flag = false;
                    }

                    if (!flag)
                    {
                        for (WorldObject worldObject = _world.Grid.Head(i, j); worldObject != null; worldObject = worldObject.GridNext)
                        {
                            gatherer.Add(worldObject);
                        }
                    }
                }
            }
        }

        return gatherer;
    }

    /// <summary>
    /// Slot is written for every object, but only creature objects without a turning object count.
    /// </summary>
    private static bool IsCreatureObject(WorldObject obj, out int slot)
    {
        slot = obj.Slot;
        return obj.Kind == ObjectKind.Creature && !obj.HasTurningObject;
    }

    /// <summary>
    /// The atan2 angle in fine steps is cut to whole steps, subtracted from a full turn, shifted a
    /// quarter turn and masked to 0..1023. A zero X-Z vector gives 0, and (1,0,0) gives (1024 +
    /// 256) &amp; 1023 = 256.
    /// </summary>
    public static int Heading(Vec3 v)
    {
        if (IsZero(v.X) && IsZero(v.Z))
        {
            return 0;
        }

        return (TurnSteps - (X87.Chop(X87.Atan2(v.Z, v.X) * RadiansToFineSteps) / FineStepsPerStep) + QuarterTurn) & 1023;
    }

    /// <summary>
    /// Gives an angle in radians from X and Z. π is added to atan(Z/X) for negative X, and 2π for
    /// positive X with negative Z. X exactly zero gives 0 for positive Z and π otherwise. For
    /// (−1,0,1) the result is −π/4 + π, about 2.356.
    /// </summary>
    public static float RadianHeading(Vec3 v)
    {
        if (IsZero(v.X))
        {
            if (!X87.AboveOrEqual(0.0, v.Z))
            {
                return 0f;
            }

            return HalfTurnRadians;
        }

        float angle = (float)X87.Atan2(v.Z / (double)v.X, 1.0);
        if (X87.Above(0.0, v.X))
        {
            return (float)(angle + 3.14159);
        }

        if (!X87.Above(0.0, v.Z))
        {
            return angle;
        }

        return (float)(angle + 6.2832);
    }

    private static bool IsZero(float f)
    {
        return f == 0f;
    }

    /// <summary>
    /// LineHit and MoveHit run a liquid test only for these kinds; every other kind passes through
    /// liquid.
    /// </summary>
    public static bool ReactsToLiquid(int kind) => kind switch
    {
        0 or 1 or 2 or 4 or 6 or 7 or 8 or 9 or 10 or 11 or 13 or 14 or 20 or 22 or 24 or 25 or 26 or 41 or 46 or 61 or 62 or 63 or 69 or 73 or 74 or 77 or 89 or 90 or 91 or 92 or 93 or 95 => true,
        _ => false,
    };
}
