using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Creatures;

/// <summary>
/// The engine's decision layer: the half of the creature AI that is not step and not pursuit.
/// This class decides what a body does about what it has found. It picks which target to hold
/// and which act to choose, and how a body reacts to being bumped. It also runs out the times
/// on a body's afflictions and brings the rest of the party along behind the one somebody is
/// driving (the 0x0044B5A0 / 0x0044FBD0 / 0x0044B7A0 / 0x0044BDA0 / 0x0044F3A0 / 0x0044F470 /
/// 0x0044FB90 group).
///
/// The turn-time behaviours that live elsewhere are reached through <see cref="ICreatureTurnSeams"/>.
/// </summary>
public sealed class CreatureDecisions
{
    private readonly CreatureTable _table;
    private readonly ObjectWorld _world;
    private readonly GameRandom _random;
    private readonly ICreatureTurnSeams _seams;

    private const int SpeciesGone = 76;
    private const int KindMustRun = 26;
    private const int BumpsBeforeFight = 16;
    private const int NoAct = 22;
    private const int ActSpell = 16;
    private const int ActFight = 21;
    private const int ActSteal = 34;
    private const int FirstRealSpell = 1000;
    private const float StealRange = 1536f;
    private const float SpellRange = 8192f;
    private const short FlyingAnim1 = 33;
    private const short FlyingAnim2 = 31;
    private const short LandingAnim = 32;
    private const byte FadeModeNoSpells = 3;
    private const int ModelRadiusFloor = 512;
    private const float Tenth1000 = 0.0001f;
    private const float FollowDistance = 3072f;

    /// <param name="world">The creature objects, for the distances and for the bodies.</param>
    /// <param name="random">
    /// The engine's own generator for the game's pseudo-random behaviour, not the host's random.
    /// </param>
    /// <param name="seams">The turn-time behaviours that have not yet been drawn.</param>
    public CreatureDecisions(CreatureTable table, ObjectWorld world, GameRandom random, ICreatureTurnSeams seams)
    {
        _table = table;
        _world = world;
        _random = random;
        _seams = seams;
    }

    /// <summary>
    /// Looks at the body's target and lets it go if it is no longer in use (sub_44B5A0, 0x44B5A0).
    /// </summary>
    public void ValidateTarget(int mon)
    {
        Creature c = _table[mon];
        // SetTarget(-1) also zeroes TargetFlag. The locked target below is cleared on its own and
        // leaves TargetFlag alone.
        if (c.Target >= 0 && _table[c.Target].InUse == 0)
        {
            SetTarget(mon, -1, 0);
        }
        if (c.LockedTarget >= 0 && _table[c.LockedTarget].InUse == 0)
        {
            c.LockedTarget = -1;
        }
        // The change is written back through c.Npc rather than made on npc, so it also holds if
        // Npc is a value type.
        if (c.Species == SpeciesGone && c.InUse != 0) // A body that is gone but not taken off the lists.
        {
            SetTarget(mon, -1, 0);
            if (c.Npc is { } npc)
            {
                var fixedNpc = npc;
                fixedNpc = fixedNpc with { TalkingTo = -1 };
                c.Npc = fixedNpc;
            }
        }
        // Every other kind stops here. From here on, a kind-26 body is stripped of its target and
        // gets flag 0x2000 on every call, and ChooseAction returns early under that flag, so such
        // a body never acts.
        if (c.Kind != KindMustRun) // Kind 26 is a must-run body.
        {
            return;
        }
        // The walk goal and path cost are reset only when the body had a target or did not yet
        // carry 0x2000. Otherwise a body already standing keeps its goal.
        if (c.Target != -1 || (c.AiFlags & 8192) == 0)
        {
            // Walk back to where the body stands now.
            Vec3 at = _world.CreatureObjects[mon].CollisionBase;
            c.WalkGoal = new Vec3(X87.LoadStore(at.X), X87.LoadStore(at.Y), at.Z);
            unchecked { c.PathCost = 0; }
        }

        SetTarget(mon, -1, 0);
        c.AiFlags |= 0x2000;
    }

    /// <summary>
    /// Clears the target on -1 or holds <paramref name="target"/> (sub_44FBD0, 0x44FBD0): stores
    /// the distance between the two models as the body's walk distance, or lets go if that
    /// target is not in use or carries AI flag 2.
    /// </summary>
    public void SetTarget(int mon, int target, int flag)
    {
        Creature c = _table[mon];
        if (target == -1)
        {
            c.Target = -1;
            c.TargetFlag = 0;
            return;
        }

        Creature t = _table[target];
        // A rejected target leaves the body with no target rather than the old one.
        if (t.InUse == 0 || (t.AiFlags & 2) != 0)
        {
            c.Target = -1;
            c.TargetFlag = 0;
            return;
        }

        c.Target = target;
        c.TargetFlag = flag;
        // WalkDistance is the distance between collision bases, stored as an int through Chop. A
        // delta of (300, 0, 400) gives 500.
        Vec3 distance = VectorMath.Delta(_world.CreatureObjects[mon].CollisionBase, _world.CreatureObjects[target].CollisionBase);
        c.WalkDistance = X87.Chop((float)X87.Sqrt(VectorMath.Dot(distance, distance)));
    }

    /// <summary>Whether the distance between the two bodies is below <paramref name="range"/> (sub_44FB90, 0x44FB90).</summary>
    public bool InRange(int mon, int target, float range)
    {
        if (target == -1)
        {
            return false;
        }
        // This measures table Positions, not the collision bases SetTarget uses, so the two
        // distances can differ.
        Vec3 distance = VectorMath.Delta(_table[mon].Position, _table[target].Position);
        return X87.Below((float)X87.Sqrt(VectorMath.Dot(distance, distance)), range);
    }

    /// <summary>
    /// Whether this body's weapon reaches the target: the heights must overlap within a part of
    /// the reach, and the flat distance must be below the reach widened by both model radii.
    /// </summary>
    public bool InWeaponRange(int mon, int target)
    {
        if (target == -1)
        {
            return false;
        }
        Creature me = _table[mon];
        Creature them = _table[target];
        int reach = me.WeaponReach;
        // The vertical overlap is lopsided and uses integer division. A reach of 100 allows 33
        // above my top and 25 above theirs.
        if (!X87.AboveOrEqual(me.Position.Y + me.Height + reach / 3, them.Position.Y))
        {
            return false;
        }
        if (!X87.AboveOrEqual(them.Position.Y + them.Height + reach / 4, me.Position.Y))
        {
            return false;
        }
        int myRadius = AtLeastFloor(X87.Chop(_world.CreatureObjects[mon].ModelRadius));
        int theirRadius = AtLeastFloor(X87.Chop(_world.CreatureObjects[target].ModelRadius));
        // Only radius beyond 512 widens the range. Reach 200 with radii 700 and 300 gives 200 +
        // 188 + 0 = 388.
        int weaponRange = reach + myRadius - ModelRadiusFloor + theirRadius - ModelRadiusFloor;
        Vec3 from = me.Position;
        Vec3 to = them.Position;
        // The Y is flattened so only the horizontal gap is compared.
        to.Y = me.Position.Y;
        Vec3 distance = VectorMath.Delta(from, to);
        return X87.Above(weaponRange, (float)X87.Sqrt(VectorMath.Dot(distance, distance)));
    }

    /// <summary>Each model never counts as smaller than the original's radius floor.</summary>
    private static int AtLeastFloor(int radius)
    {
        return radius < ModelRadiusFloor ? ModelRadiusFloor : radius;
    }

    /// <summary>
    /// Decides what a body does on its AI clock (sub_44BDA0, 0x44BDA0).
    /// </summary>
    public void ChooseAction(int mon)
    {
        var c = _table[mon];
        CreatureType tp = c.Type;
        if (tp is null)
        {
            // With no type, nothing is touched, not even the current item and spell.
            return;
        }
        // These are cleared every turn before any early return, so a spell from an earlier turn
        // never carries over.
        c.CurrentItem = -1;
        c.CurrentSpell = -1;
        int act = NoAct;
        // The out-of-range flag is raised again only by Act, when no act was chosen.
        c.AiFlags &= ~0x10000;
        if (c.Target == -1)
        {
            c.TargetFlag = 0;
            return;
        }

        Creature target = _table[c.Target];
        if (target.InUse == 0 || target.DeathState != 0 || (target.AiFlags & 2) != 0)
        {
            c.Target = -1;
            c.TargetFlag = 0;
            return;
        }

        // A busy or calmed body keeps its target but neither acts nor updates LockedTarget.
        if ((c.AiFlags & 1) != 0 || (c.AiFlags & 0x2000) != 0)
        {
            return;
        }
        if (c.Afflictions[Affliction.Calmed] != 0)
        {
            return;
        }

        // Short-circuiting decides how many numbers are drawn. The roll is skipped under flag
        // 0x2000000, and the range is checked only after the roll passes. Reordering these changes
        // the random sequence.
        if ((c.AiFlags & 0x2000000) == 0 && _random.Next(100) < tp.StealChance
            && InRange(mon, c.Target, tp.RangeOverride != 0 ? tp.RangeOverride : StealRange))
        {
            act = ActSteal; // Steal.
        }

        // Each later attempt runs only while act is still 22. That makes the priority steal, then
        // item spells, then a cast, then a fight, and a later roll is drawn only if the earlier
        // ones failed.
        act = TryItemSpell(mon, c, act, tp.Item1SpellChance, tp.Item1);
        act = TryItemSpell(mon, c, act, tp.Item2SpellChance, tp.Item2);

        if (act == NoAct && c.Target != -1 && c.FadeMode != FadeModeNoSpells && _random.Next(100) < tp.CastChance
            && InRange(mon, c.Target, SpellRange))
        {
            // A -1 from ChooseSpell leaves act at 22.
            c.CurrentSpell = _seams.ChooseSpell(mon);
            if (c.CurrentSpell != -1)
            {
                act = ActSpell;
            }
        }

        if (act == NoAct && c.Target != -1 && tp.CanMelee != 0)
        {
            // The weapon is equipped before measuring, since InWeaponRange reads WeaponReach.
            _seams.EquipWeapon(mon, c.Target);
            if (InWeaponRange(mon, c.Target))
            {
                act = ActFight;
            }
        }

        // This is set once the early checks pass, even when no act is chosen.
        c.LockedTarget = c.Target;

        // A flier that chose an act first lands, and loses this turn's act to do so. While the
        // landing animation plays it waits.
        if (act != NoAct && (tp.KindFlags & 1) == 0 && (c.AiFlags & 0x4000000) == 0 && tp.FlyChance != 0)
        {
            short anim = c.AnimSeq;
            if (anim == FlyingAnim2 || anim == FlyingAnim1) // One of the flying animations.
            {
                c.Gait = 0;
                _seams.Land(mon);
                return;
            }
            if (c.AnimSeq == LandingAnim) // The landing animation.
            {
                return;
            }
        }

        Act(mon, c, act);
    }

    private int TryItemSpell(int mon, Creature c, int act, byte chance, short item)
    {
        if (act != NoAct || c.Target == -1 || _random.Next(100) >= chance)
        {
            return act;
        }
        // RangeOverride replaces the spell range here, as it replaces the steal range.
        float range = c.Type.RangeOverride != 0 ? c.Type.RangeOverride : SpellRange;
        if (!InRange(mon, c.Target, range))
        {
            return act;
        }
        c.CurrentSpell = item;
        if (c.CurrentSpell < FirstRealSpell) // An item-spell index, not a real spell.
        {
            c.CurrentSpell = _seams.ItemSpells.ItemSpell(c.CurrentSpell);
        }
        // TestForSummoning may swap the spell or veto it with -1, which leaves act at 22.
        c.CurrentSpell = _seams.TestForSummoning(mon, c.CurrentSpell);
        if (c.CurrentSpell == -1)
        {
            return act;
        }
        return ActSpell;
    }

    private void Act(int mon, Creature c, int act)
    {
        switch (act)
        {
            case ActFight:
                _seams.Fight(mon, c.Target);
                break;
            case ActSpell:
                _seams.CastSpell(mon, c.Target);
                break;
            case ActSteal:
                _seams.Steal(mon, c.Target);
                break;
            // When nothing is chosen, TargetFlag is left as it was and only the out-of-range flag
            // can be set.
            default:
                if (!InWeaponRange(mon, c.Target))
                {
                    c.AiFlags |= 0x10000; // Out of range.
                }
                return;
        }
        // An insane body drops its target after every act, so it picks anew each turn.
        c.TargetFlag = 1;
        if (c.Afflictions[Affliction.Insane] != 0)
        {
            c.TargetFlag = 0;
            c.Target = -1;
        }
    }

    /// <summary>
    /// A body bumped into us (sub_44B7A0, 0x44B7A0): count the bumps against the same body and,
    /// once enough have come in a row, take up a target or share a goal with the other body.
    /// </summary>
    public void Bumped(int me, int other)
    {
        Creature c = _table[me];
        // A bump from a different body only records that body. The count then climbs from 0 to 16,
        // so the 18th bump in a row from one body acts. Every later bump from that body also acts,
        // because the count is not reset.
        if (c.LastBump != other)
        {
            c.BumpCount = 0;
            c.LastBump = (short)other;
            return;
        }
        if (c.BumpCount < BumpsBeforeFight)
        {
            c.BumpCount++;
            return;
        }
        bool myOrders = Busy(c);
        // Indices below 6 are party members, as in SetAffliction. Only an idle body of species 0
        // takes a member as its target.
        if (other < 6) // A member is bumping.
        {
            if (c.Species != 0 || myOrders)
            {
                return;
            }
            if (other != c.Target)
            {
                c.PathCost = 0;
            }
            SetTarget(me, other, 1);
            return;
        }
        Creature them = _table[other];
        // This applies when both bodies are busy or both are idle and their targets differ. The
        // one with no target takes the other's. If both have targets, the farther one switches,
        // and on a tie nothing changes.
        if (myOrders == Busy(them) && c.Target != them.Target)
        {
            if (c.Target == -1)
            {
                SetTarget(me, them.Target, 1);
                c.PathCost = 0;
                return;
            }
            if (them.Target == -1)
            {
                SetTarget(other, c.Target, 1);
                them.PathCost = 0;
                return;
            }
            if (c.WalkDistance > them.WalkDistance) // The nearer of the two stays the goal.
            {
                SetTarget(me, them.Target, 1);
                c.PathCost = 0;
            }
            return;
        }
        // ShareGoal returns unless neither body has a target.
        ShareGoal(me, other, c, them);
    }

    private static bool Busy(Creature c)
    {
        return (c.AiFlags & 1) != 0 || (c.AiFlags & 0x2000) != 0 || c.Afflictions[Affliction.Charmed] != 0
            || c.Afflictions[Affliction.Insane] != 0 || c.Afflictions[Affliction.Calmed] != 0;
    }

    /// <summary>
    /// Two bodies with no target: if their walk goals differ, the lower-numbered one takes the
    /// other's goal and path; otherwise a path step both share is cleared on the first.
    /// </summary>
    private void ShareGoal(int me, int other, Creature a, Creature b)
    {
        if (a.Target != -1 || b.Target != -1 || (a.AiFlags & 0x4000) != 0)
        {
            return;
        }
        // Only X and Z are compared. The lower index takes the goal, and the Y is shifted by the
        // difference in model lifts: goal Y 100, my lift 40 and theirs 10 give 130.
        if ((!X87.Equal(a.WalkGoal.X, b.WalkGoal.X) || !X87.Equal(a.WalkGoal.Z, b.WalkGoal.Z)) && me < other)
        {
            double height = (double)b.WalkGoal.Y + (double)_world.CreatureObjects[me].ModelLift - _world.CreatureObjects[other].ModelLift;
            a.WalkGoal = new Vec3(X87.LoadStore(b.WalkGoal.X), (float)height, b.WalkGoal.Z);
            for (int i = 0; i < 4; i++)
            {
                a.PathState[i] = b.PathState[i];
            }
            _seams.PathDropped(me);
            return;
        }
        // Path slots pair as (0,1) and (2,3). At most one shared pair is cleared per bump.
        if (a.PathState[0] != 0 && a.PathState[0] == b.PathState[0])
        {
            a.PathState[0] = 0;
            a.PathState[1] = 0;
            _seams.PathDropped(me);
            return;
        }
        if (a.PathState[2] != 0 && a.PathState[2] == b.PathState[2])
        {
            a.PathState[2] = 0;
            a.PathState[3] = 0;
            _seams.PathDropped(me);
        }
    }

    /// <summary>
    /// Clears the afflictions whose time has run out and counts down the rest (sub_44F3A0, 0x44F3A0).
    /// </summary>
    public void WearOffAfflictions(int mon, int gameMs, float phaseMultiplier)
    {
        Creature c = _table[mon];
        bool clearNetwork = false;
        ReadOnlySpan<int> timed = TimedAfflictions;
        for (int i = 0; i < timed.Length; i++)
        {
            int index = timed[i];
            int value = c.Afflictions[index];
            if (value == 0)
            {
                continue;
            }
            // Example: with a multiplier of 1, perMillisecond is 0.0001. A value of 50,000,000
            // becomes 5000 ms, and after 1000 ms it is stored back as 4000 / 0.0001 = 40,000,000.
            float perMillisecond = (float)(phaseMultiplier * (double)Tenth1000);
            // The value is read as unsigned before scaling.
            int remaining = X87.Chop((double)unchecked((uint)value) * perMillisecond);
            if (gameMs >= remaining)
            {
                SetAffliction(mon, index, 0);
                clearNetwork = true;
            }
            else
            {
                SetAffliction(mon, index, X87.Chop((double)(remaining - gameMs) / perMillisecond));
            }
        }
        // This slot holds the caster index plus one, and 0 means none.
        if (c.Afflictions[Affliction.Charmed] != 0) // The caster dies or is taken.
        {
            Creature caster = _table[c.Afflictions[Affliction.Charmed] - 1];
            if (caster.InUse == 0 || caster.DeathState != 0)
            {
                SetAffliction(mon, 13, 0);
                clearNetwork = true;
            }
        }
        // The network is told once, and only when something was cleared, not when times were
        // merely counted down.
        if (clearNetwork)
        {
            _seams.NetAfflictions(mon);
        }
    }

    /// <param name="value">Copied into <c>MemberAfflictions</c> for the first six bodies too.</param>
    public void SetAffliction(int mon, int index, int value)
    {
        Creature c = _table[mon];
        c.Afflictions[index] = value;
        if (mon < 6)
        {
            c.MemberAfflictions[index] = value;
        }
    }

    /// <summary>
    /// Only these indices count down. The charm is ended separately, by its caster's state.
    /// </summary>
    private static ReadOnlySpan<int> TimedAfflictions => new[] { 1, 2, 4, 9, 11 };

    /// <summary>
    /// The rest of the party comes along behind -- skipped under the network game, where each
    /// client walks its own party.
    /// </summary>
    public void Follow(PartyMotion party, int steered, bool multiPlayer)
    {
        if (multiPlayer)
        {
            return;
        }
        WorldObject driver = _world.CreatureObjects.GetValueOrDefault(steered);
        foreach (int i in _world.Party)
        {
            Creature c = _table[i];
            if (c.InUse == 0 || party.OrderType[i] != 0)
            {
                continue;
            }
            bool followed = false;
            float distance = 0;
            // Only a group's banner leader follows, never the steered body, and only when
            // PartyFollow is set or it is charmed or insane.
            if (i != steered && i == party.BannerLeader[c.Group])
            {
                if (c.PartyFollow != 0 || c.Afflictions[Affliction.Charmed] != 0 || c.Afflictions[Affliction.Insane] != 0)
                {
                    Vec3 gap = VectorMath.Delta(driver.CollisionBase, _world.CreatureObjects[i].CollisionBase);
                    distance = (float)X87.Sqrt(VectorMath.Dot(gap, gap));
                    // It walks only once the gap exceeds FollowDistance. Nearer than that, it
                    // stops where it stands.
                    followed = X87.BitsAbove(distance, FollowDistance);
                }
            }
            if (followed)
            {
                c.WalkDistance = X87.Chop(distance);
                c.WalkGoal = driver.CollisionBase;
            }
            else
            {
                // A body holding a target keeps its walk distance but still loses its goal and
                // path slots 0 and 2.
                if (c.Target == -1)
                {
                    c.WalkDistance = 0;
                }
                Vec3 at = _world.CreatureObjects[i].CollisionBase;
                c.WalkGoal = new Vec3(X87.LoadStore(at.X), X87.LoadStore(at.Y), X87.LoadStore(at.Z));
                c.PathState[0] = 0;
                c.PathState[2] = 0;
            }
        }
    }
}
