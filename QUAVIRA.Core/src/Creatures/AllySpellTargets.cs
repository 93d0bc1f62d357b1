using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

/// <summary>
/// The party's ally-spell aim: the neediest visible ally inside the caster's front cone,
/// or its current target or itself, and failing that the neediest visible ally elsewhere
/// within range.
/// </summary>
public sealed class AllySpellTargets
{
    private CreatureTable _creatures;
    private QUAVIRA.Core.World.ObjectWorld _world;
    private QUAVIRA.Core.Walking.TargetSearch _search;

    public AllySpellTargets(CreatureTable creatures, QUAVIRA.Core.World.ObjectWorld world, QUAVIRA.Core.Walking.TargetSearch search)
    {
        _creatures = creatures;
        _world = world;
        _search = search;
    }

    private const int Heal = 2;
    private const int Cure = 3;
    private const int Protect = 4;
    private const int Raise = 5;

    /// <summary>The distance the fallback pick starts with.</summary>
    private const int FarStart = 4096;

    /// <summary>Half the front cone, about 101 degrees off the caster's facing either way.</summary>
    private const int FrontCone = 288;

    /// <summary>The spell a target must not be invulnerable to.</summary>
    private const int SpellHarm = 15;

    private const int CurePoison = 62;
    private const int Awaken = 3;
    private const int CureParalysis = 60;
    private const int CureAll = 67;
    private const int Exorcism = 18;
    private const int WaterBreathing = 69;
    private const int Restore = 84;

    /// <summary>Lets a walking party member's spell find its ally target.</summary>
    public void Choose(int mon, int range, int spell, int targeting)
    {
        Creature c = _creatures[mon];
        // A dead or disabled caster returns before its target is cleared, so it keeps the old one.
        if (c.DeathState != 0 || (c.AiFlags & CreatureFlags.Gone) != 0)
        {
            return;
        }
        int angle = X87.Chop(c.Angle);

        // Neediest candidate in the front cone so far, and the neediest one elsewhere.
        (int Target, int Distance, float Score) best = (-1, range, 0);
        (int Target, int Distance, float Score) ahead = (-1, FarStart, 0);

        // Walks the radius chain until an index of -1.
        for (int s = _search.InRadius(c.Position, range); s != -1; s = _creatures[s].NextInRadius)
        {
            if (!Wanted(mon, s, spell, targeting))
            {
                continue;
            }
            float score = Need(_creatures[s], spell, targeting);
            // A score of zero or less is never chosen. Every candidate must also beat the best
            // front-cone score so far, including those outside the cone.
            if (X87.AboveOrEqual(0d, score) || X87.BelowOrEqual(score, best.Score))
            {
                continue;
            }

            Creature t = _creatures[s];
            Vec3 between = QUAVIRA.Core.Collision.VectorMath.Delta(_world.CreatureObjects[s].CollisionBase, _world.CreatureObjects[mon].CollisionBase);
            int distance = X87.Chop((float)X87.Sqrt(QUAVIRA.Core.Collision.VectorMath.Dot(between, between)));
            int heading = QUAVIRA.Core.PartyMovement.CreatureMotion.Heading(
                X87.Chop(c.Position.X), X87.Chop(c.Position.Z),
                X87.Chop(t.Position.X), X87.Chop(t.Position.Z));
            // The current target and the caster itself count as dead ahead, so they always fall in
            // the cone.
            int off = s == c.Target || s == mon ? 0 : QUAVIRA.Core.PartyMovement.CreatureMotion.AngleDifference(angle, heading);

            // The cone spans strictly within ±288 of the 1024-step circle.
            if (off > -FrontCone && off < FrontCone)
            {
                // A hidden candidate in the cone is dropped outright and never considered for the
                // pick outside.
                if (_search.Visible(mon, s))
                {
                    best = (s, distance, score);
                }
                continue;
            }
            if (X87.Above(score, ahead.Score) && _search.Visible(mon, s))
            {
                ahead = (s, distance, score);
            }
        }

        // Cleared before the choice, so finding no one leaves no target.
        c.Target = -1;
        c.TargetFlag = 0;
        // Anyone in the cone wins; the outside pick is used only when the cone is empty.
        if (best.Target == -1)
        {
            best = ahead;
        }
        if (best.Target != -1)
        {
            c.Target = best.Target;
            c.WalkDistance = best.Distance;
        }
    }

    /// <summary>
    /// Whether a creature is a fit ally target: in use, free to be targeted and not
    /// invulnerable; on the caster's side (party against creatures); not an NPC unless a
    /// non-party caster finds it talking; and alive, or dead enough for raising.
    /// </summary>
    private bool Wanted(int mon, int s, int spell, int targeting)
    {
        Creature t = _creatures[s];
        if (t.InUse == 0
            || (t.AiFlags & CreatureFlags.Gone) != 0
            || t.CannotBeTargeted
            || _search.Invulnerable(s, SpellHarm)
            || (t.AiFlags & CreatureFlags.RiderGone) != 0
            || (t.AiFlags & CreatureFlags.Unseen) != 0)
        {
            return false;
        }
        // Indices 0 to 5 form one side and all others the other, and a caster only aids its own
        // side.
        if ((mon < 6) != (s < 6))
        {
            return false;
        }
        // A party caster never targets an NPC. Others do so only while the NPC is talking to
        // someone.
        if (t.Npc is { } npc && (mon < 6 || npc.TalkingTo == -1))
        {
            return false;
        }
        // Raising needs a death state of 3 or more; every other targeting needs a death state of
        // 0, or 1 for Restore.
        return targeting == Raise
            ? t.DeathState >= 3
            : t.DeathState == (spell == Restore ? 1 : 0);
    }

    /// <summary>
    /// How badly a wanted ally needs the spell, by its targeting: healing by the share
    /// of its health missing, cures by the strength of what it carries, protection by
    /// how little it has of the listed stats, raising at a flat score.
    /// </summary>
    private static float Need(Creature t, int spell, int targeting)
    {
        return targeting switch
        {
            Heal => Shortfall(t.HitPoints, t.MaxHitPoints),
            Cure => spell switch
            {
                CurePoison => t.Afflictions[Affliction.PoisonStrength],
                Awaken => t.Afflictions[Affliction.Asleep],
                CureParalysis => t.Afflictions[Affliction.Paralyzed],
                CureAll => t.Afflictions[Affliction.PoisonStrength] + t.Afflictions[Affliction.Blinded]
                    + t.Afflictions[Affliction.Diseased] + t.Afflictions[Affliction.Nauseous],
                Exorcism => t.Afflictions[Affliction.Cursed],
                WaterBreathing => (t.Flags & MoveFlags.HeadUnder) != 0 ? Shortfall(t.Air, t.AirMax) : 0,
                Restore => 100,
                _ => 0,
            },
            Protect => 100 - t.Might - t.Agility - t.ArmorBonus - t.DamageBonus - t.Quickness,
            Raise => 100,
            _ => 0,
        };
    }

    /// <summary>
    /// Lower health scores higher. For 20 of 50, integer 100 / 20 = 5 plus 2.5 gives 7.5; for 3 of
    /// 50, 33 + 16.67 gives about 49.7. Zero or full health scores 0.
    /// </summary>
    private static float Shortfall(int part, int whole) =>
        part > 0 && part < whole ? 100 / part + (float)((double)whole / part) : 0;
}
