using System;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Walking;

/// <summary>
/// The outside inputs the search reads: the session's don't-chase settings for species 72 and 73, the
/// party's marching places and the party members.
/// </summary>
public sealed class TargetFacts
{
    /// <summary>The session record's <c>dontChaseDontKill48</c> — species 72 may be chased and killed only
    /// when it is on.</summary>
    public bool Species48Allowed { get; set; }

    /// <summary>The session record's <c>dontChaseDontKill49</c> — species 73 is never valid while off.</summary>
    public bool Species49Allowed { get; set; }

    /// <summary>The game's <c>marching_spot</c>, one entry per party slot.</summary>
    public int[] MarchingPlace { get; } = new int[6];

    /// <summary>The party members by slot; the search reads each one's traits, class and skills.</summary>
    public PartyMember[] Members { get; } = new PartyMember[7];
}

/// <summary>
/// Picks what a creature attacks. Candidates come from a radius search around it and are weighed by
/// distance, by whether they stand in front of or behind it, by whether it can see them, and by a threat
/// score built from their level, traits and hiding.
///
/// A monster searches a fixed radius and may keep its current target; a creature that fights on the
/// party's side searches the radius it is given and only considers non-party creatures. The best
/// candidate in front wins; failing that, the best one behind.
/// </summary>
public class TargetSearch
{
    private readonly ObjectWorld _world;
    private readonly IWalkSeams _seams;
    private readonly GameRandom _random;
    private readonly TargetFacts _facts;

    /// <summary>The radius of a monster's search.</summary>
    private const int MonsterRadius = 10240;

    /// <summary>How much nearer than its walk distance another candidate must be to replace a current
    /// target.</summary>
    private const int StickyMargin = 256;

    /// <summary>The height above the search point the vertical distance is measured from in
    /// <see cref="InRadius"/>.</summary>
    private const float ProbeHeight = 16f;

    /// <summary>The kind the "do not target the invulnerable" test exempts.</summary>
    private const int InvulnerableKind = 15;

    /// <summary>The game's <c>MDONT_CHASE_DONT_KILL_48</c> monster species.</summary>
    private const short SpeciesGuarded = 72;

    /// <summary>The game's <c>MDONT_CHASE_DONT_KILL_49</c> monster species.</summary>
    private const short SpeciesProtected = 73;

    /// <summary>What a 72-species creature is restored to when the "guarded" setting is on but it is hurt
    /// below this many hit points.</summary>
    private const short GuardHitPoints = 1000;

    /// <summary>The monster class that still searches while flagged as a closer.</summary>
    private const short ClassHunterPacifist = 14;

    /// <summary>The class whose unviolated creatures stay targetable for <see cref="InvulnerableKind"/>.</summary>
    private const short ClassSpecialTarget = 12;

    /// <summary>A monster class that trait 38 makes a member less threatening to.</summary>
    private const short ClassFoolA = 2;

    /// <summary>A monster class that trait 38 makes a member less threatening to.</summary>
    private const short ClassFoolB = 3;

    /// <summary>The monster class that trait 39 makes a member less threatening to.</summary>
    private const short ClassNovice = 0;

    /// <summary>The member classes whose level bonus turns into a marching-place penalty.</summary>
    private const short ClassOverlookedA = 9;
    private const short ClassOverlookedB = 10;
    private const short ClassOverlookedC = 13;

    /// <summary>The die the keep-or-drop rolls use.</summary>
    private const int ChanceDie = 100;

    /// <summary>What a resisting target adds to the monster's skill in its roll.</summary>
    private const int UnseenBonus = 5;

    /// <summary>What a hiding target adds to the monster's skill in its roll.</summary>
    private const int HidingBonus = 50;

    /// <summary>The starting reach for candidates behind the creature.</summary>
    private const int RearRange = 4096;

    /// <summary>How far to either side of "straight ahead" a target can be — past this it is behind.</summary>
    private const int FrontCone = 288;

    /// <summary>The distance one point of threat adds to a candidate's reach.</summary>
    private const double ThreatUnit = 1024.0;

    private const int AiCloser = 1;
    private const int AiSneakInvisible = 2;
    private const int AiUnviolated = 4;
    private const int AiSneakRadars = 128;
    private const int AiStickyResists = 256;
    private const int AiKeepStation = 8192;
    private const int AiTargetGrudge = 65536;
    private const int AiSneakStealth = 536870912;

    /// <summary>The best front and rear candidates of one search so far.</summary>
    private struct SearchRun
    {
        /// <summary>
        /// Front and Rear are slot indices, -1 for none.
        /// </summary>
        public int Front, FrontDistance, FrontLimit, Rear, RearDistance;
        public SearchRun(int frontDistance, int frontLimit)
        { Front = -1; FrontDistance = frontDistance; FrontLimit = frontLimit; Rear = -1;
            RearDistance = RearRange; }
    }

    public TargetSearch(ObjectWorld world, IWalkSeams seams, GameRandom random, TargetFacts facts)
    { _world = world; _seams = seams; _random = random; _facts = facts; }

    /// <summary>Picks a target for <paramref name="mon"/>, either the way a monster does or the way a
    /// creature on the party's side does, within <paramref name="radius"/>.</summary>
    public virtual void Find(int mon, bool likeAMember, int radius)
    { if (likeAMember) FindLikeMember(mon, radius); else FindLikeMonster(mon); }

    private Creature Slot(int slot) => _world.CreatureObjects[slot].Creature;
    private Vec3 Center(int slot) => _world.CreatureObjects[slot].CollisionBase;

    private bool InUse(int slot)
        => _world.CreatureObjects.TryGetValue(slot, out WorldObject o) && o.Creature.InUse != 0;

    private bool HasCondition(int slot)
    {
        if (!_world.CreatureObjects.TryGetValue(slot, out WorldObject o)) return false;
        Creature c = o.Creature;
        return c.InUse != 0 && c.DeathState == 0;
    }

    private static int Heading(Creature c) => X87.Chop(c.Angles.Y);

    private float DistanceBetween(int a, int b) => PartyOrders.Distance(Center(b), Center(a));

    /// <summary>The angle between where <c>from</c> faces and the direction to <c>to</c>.</summary>
    private static int AngleTo(Creature from, Creature to)
        => CreatureMotion.AngleDifference(Heading(from),
            CreatureMotion.Heading(X87.Chop(from.Position.X), X87.Chop(from.Position.Z),
                                    X87.Chop(to.Position.X), X87.Chop(to.Position.Z)));

    /// <summary>The distance of a candidate from a point: the larger of the horizontal distance and the
    /// vertical gap between the candidate's feet-to-head span and the probe height above the point.</summary>
    public static float MeanRadialDistance(Vec3 pos, float height, Vec3 at, float probe)
    {
        // Each gap counts only when the candidate is wholly above the probe height or wholly below
        // the point; negative gaps clamp to zero. Example: feet at 100, height 50, point at 0: dy
        // is 84, dh clamps to 0, so a horizontal distance of 60 gives 84.
        float dy = (float)(pos.Y - ((double)at.Y + probe));
        if (X87.Above(0.0, dy)) dy = 0f;
        float dh = (float)(at.Y - ((double)pos.Y + height));
        if (X87.Above(0.0, dh)) dh = 0f;
        float vertical = X87.Above(dh, dy) ? dh : dy;
        double dxyz = VectorMath.Magnitude(new Vec3(at.X - pos.X, at.Y - at.Y, at.Z - pos.Z));
        return X87.Above(dxyz, vertical) ? (float)dxyz : vertical;
    }

    /// <summary>Collects the living creatures within <paramref name="radius"/> of a point, searching the
    /// grid cell of the point and its eight neighbours. The result is a list threaded through each
    /// creature's <c>NextInRadius</c>; the head is returned, -1 when empty, and each creature's distance
    /// is stored in its <c>RadiusDistance</c>.</summary>
    public virtual int InRadius(Vec3 at, float radius)
    {
        // The grid is 96 by 96 cells; neighbours off its edge are skipped.
        var (cx, cz) = ObjectGrid.CellOf(at);
        int head = -1;
        for (int sz = cz - 1; sz <= cz + 1; sz++)
        {
            if (sz is < 0 or >= 96) continue;
            for (int sx = cx - 1; sx <= cx + 1; sx++)
            {
                if (sx is < 0 or >= 96) continue;
                WorldObject o = _world.Grid.Head(sx, sz);
                while (o is not null)
                {
                    var target = new ObjectRef(o.ObjectTag);
                    if (target.IsCreature)
                    {
                        int index = target.Index;
                        Creature c = Slot(index);
                        // The distance is truncated before the radius test and stored that way.
                        float distance = (float)X87.Truncate(MeanRadialDistance(
                            c.Position, c.Height, at, ProbeHeight));
                        if (X87.Below(distance, radius) && c.InUse != 0 && c.DeathState == 0)
                        { // Inserted at the head; the list runs through the creature's own link, not
                          // through the object's grid link.
                            c.NextInRadius = (short)head;
                            // Each search relinks NextInRadius, so a second InRadius call while a
                            // list is being walked breaks the first. Head insertion means the list
                            // comes out in reverse scan order.
                            head = index;
                            c.RadiusDistance = distance;
                        }
                    }
                    o = o.GridNext;
                }
            }
        }
        return head;
    }

    /// <summary>Whether the candidate may not be targeted: species 73 while its setting is off, species 72
    /// while its setting is off, or an unviolated creature unless it is of the special class and the test
    /// is of <see cref="InvulnerableKind"/>. With species 72 allowed, a creature of it below the minimum
    /// hit points is restored in place.</summary>
    public virtual bool Invulnerable(int slot, int kind)
    {
        Creature cand = Slot(slot);
        if (cand.Species == SpeciesProtected && !_facts.Species49Allowed)
            return true;
        if (cand.Species == SpeciesGuarded)
        {
            if (!_facts.Species48Allowed)
                return true;
            // With species 72 allowed, testing such a creature revives it and tops it up to
            // GuardHitPoints. Both searches skip dead candidates before calling, so there it only
            // heals.
            if (cand.HitPoints < GuardHitPoints)
            {
                cand.DeathState = 0;
                cand.HitPoints = GuardHitPoints;
            }
        }
        // Both searches pass InvulnerableKind, so there an unviolated class-12 creature stays
        // targetable.
        return (cand.AiFlags & AiUnviolated) != 0
            && !(cand.HasTemplate && cand.Type.Class == ClassSpecialTarget
                && kind == InvulnerableKind);
    }

    /// <summary>Whether the party member in this slot, if the slot is in use, has the trait.</summary>
    private bool HasTrait(int slot, int trait)
        => slot >= 0 && slot <= 6 && InUse(slot)
            && _facts.Members[slot]?.HasTrait((Trait)trait) == true;

    /// <summary>Whether the party member in this slot, if it is in use and alive, has the trait.</summary>
    private bool OkHasTrait(int slot, int trait)
        => slot >= 0 && slot <= 6 && HasCondition(slot) && _facts.Members[slot]?.HasTrait((Trait)trait) == true;

    /// <summary>Whether the two creatures can see each other: creatures in two different areas cannot,
    /// creatures outside every area always can, and otherwise the area's own sight test decides, with the
    /// line clipped to the area's bounds when only one of them stands in it.</summary>
    public virtual bool Visible(int mon, int target)
    {
        Vec3 from = Center(mon);
        Vec3 to = Center(target);
        int area1 = _seams.AreaAt(from), area2 = _seams.AreaAt(to);
        Vec3 eye, end;
        int index;
        if (area1 != -1)
        {
            // Creatures in two different areas never see each other. When only one is inside an
            // area, the sight line starts from that one.
            if (area2 != -1 && area2 != area1) return false;
            eye = from;
            end = to;
            index = area1;
        }
        else
        {
            if (area2 == -1) return true;
            eye = to;
            end = from;
            index = area2;
        }
        // The far end is clipped only when the other creature stands outside every area and the
        // index is below MapBuildings.
        if (index < _seams.MapBuildings && area1 != area2)
            end = _seams.ClipToBounds(index, eye, end);
        return _seams.CanSeeOpen(index, eye, end);
    }

    private static void DropTarget(Creature c) { c.Target = -1; c.TargetFlag = 0; }

    /// <summary>The search for a creature that aims as a monster.</summary>
    private void FindLikeMonster(int mon)
    {
        Creature me = Slot(mon);
        // A dead, stationed, hidden or calmed monster keeps whatever target it had and searches
        // nothing.
        if (me.DeathState != 0 || (me.AiFlags & (AiKeepStation | AiSneakInvisible)) != 0
            || me.Afflictions[Affliction.Calmed] != 0) return;
        // A closer stops aiming unless it is of the hunter class, which goes on searching.
        if ((me.AiFlags & AiCloser) != 0
            && (!me.HasTemplate || me.Type.Class != ClassHunterPacifist))
        { DropTarget(me); return; }
        if (me.Target == mon) DropTarget(me);
        // KeepSightOfTarget looks up the target's slot, so a target no longer in use is dropped
        // first.
        if (me.Target != -1 && !InUse(me.Target)) DropTarget(me);

        KeepSightOfTarget(me);

        bool unoccupied = false;
        if (me.Species != 0 && me.Npc is { } facts && facts.TalkingTo == -1)
        {
            // A busy NPC skips the search and keeps its target. An idle one searches as
            // unoccupied.
            if (facts.BusyTime > 0) return;
            unoccupied = true;
        }

        var search = new SearchRun(MonsterRadius, MonsterRadius);
        for (int candidate = InRadius(me.Position, MonsterRadius); candidate != -1;
             candidate = Slot(candidate).NextInRadius)
            ConsiderForMonster(mon, me, candidate, unoccupied, ref search);

        Finish(mon, me, ref search);
    }

    /// <summary>A monster may lose its current target when that target resists or hides: a skill roll
    /// decides, and a hiding target is lost less often than a resisting one.</summary>
    private void KeepSightOfTarget(Creature me)
    {
        if (me.Target == -1) return;
        int flags = Slot(me.Target).AiFlags;
        // A resisting target is lost when the roll exceeds skill plus 5, a hiding one only past
        // skill plus 50, so hiders are kept far more often.
        if ((flags & AiStickyResists) != 0)
        { if (_random.Next(ChanceDie) > me.Skill + UnseenBonus) DropTarget(me); }
        else if ((flags & AiSneakRadars) != 0)
        { if (_random.Next(ChanceDie) > me.Skill + HidingBonus) DropTarget(me); }
    }

    /// <summary>Filters and rates one candidate of a monster's search: the terminal tests, the resist roll,
    /// the non-member filter, the marching-place roll, the threat adjustments by trait, the hiding test
    /// and finally the rating.</summary>
    private void ConsiderForMonster(int mon, Creature me, int candidate, bool peaceful, ref SearchRun search)
    {
        Creature cand = Slot(candidate);
        if (cand.InUse == 0 || cand.DeathState != 0 || (cand.AiFlags & AiSneakInvisible) != 0
            || (cand.AiFlags & AiSneakStealth) != 0 || candidate == mon
            || Invulnerable(candidate, InvulnerableKind)) return;

        // A resisting candidate is skipped when the monster's skill roll fails.
        if ((cand.AiFlags & AiStickyResists) != 0
            && _random.Next(ChanceDie) > me.Skill + UnseenBonus) return;

        // Slots 0 to 5 hold the party members.
        bool isMember = candidate < 6;
        // Outside the party, only charmed creatures are candidates, and an unoccupied NPC
        // considers party members alone.
        if (!isMember && (peaceful || !IsCharmed(cand))) return;
        int place = isMember ? _facts.MarchingPlace[candidate] : 0;

        // Example: level 15 gives score 2, and a random amount is taken off place. For the
        // overlooked classes the sign flips, so level 15 adds 2 to place, while level 6 (score -1,
        // flipped to 1) subtracts a roll instead.
        int score = cand.Level / 3 - 3;
        if (isMember && _facts.Members[candidate].ClassCode is ClassOverlookedA or ClassOverlookedB or ClassOverlookedC)
        { score = -score; if (score < 0) place += -score; }
        if (score > 0) place -= _random.Next(score + 1);
        if (isMember)
            place -= _facts.Members[candidate].SkillLevel(Skill.Leadership) / 3;
        // Members far back in the marching order are often passed over once a front candidate
        // exists. The roll applies only while place stays above zero.
        if (place > 0 && _random.Next(place) > 0 && search.Front != -1) return;

        float length = DistanceBetween(mon, candidate);
        int distance = X87.Chop(length);

        // An unoccupied NPC's current target is measured from zero, so it passes the reach test
        // unless its threat is negative. If it is chosen, the front limit drops to zero.
        if (peaceful && candidate == me.Target) length = 0.0f;
        int threat = cand.Threat;
        if (HasTrait(candidate, 38) && me.HasTemplate
            && me.Type.Class is ClassFoolA or ClassFoolB) threat -= 3;
        if (HasTrait(candidate, 39) && me.HasTemplate && me.Type.Class == ClassNovice) threat -= 3;
        if (OkHasTrait(candidate, 6)) threat -= 2;

        // Any threat taken off for hiding carries into the rating.
        if (HidesFrom(me, cand, ref threat, in search)) return;
        Rate(mon, me, candidate, cand, distance, length, threat, ref search);
    }

    /// <summary>A hiding candidate loses 3 threat and is passed over once a front candidate has been
    /// chosen, or when the monster's spot roll falls below its sneak. Returns <c>true</c> when it is
    /// passed over.</summary>
    private bool HidesFrom(Creature me, Creature c, ref int threat, in SearchRun search)
    {
        if ((c.AiFlags & AiSneakRadars) == 0) return false;
        threat -= 3;
        // Once a front choice exists, a hiding candidate is passed over without a roll.
        return search.Front != -1 || _random.Next(me.Spot) < c.Sneak;
    }

    /// <summary>The rating both searches share: a candidate out of reach is dropped; one behind becomes the
    /// rear choice when nearer and visible; one in front becomes the front choice when visible and, with a
    /// current target, near enough to replace it.</summary>
    private void Rate(int mon, Creature me, int candidate, Creature c, int distance,
        float length, int threat, ref SearchRun search)
    {
        int reach = X87.Chop(threat * ThreatUnit);
        // FrontLimit starts at the radius and shrinks to the length of each front choice, so a
        // later candidate must lie within that length plus its threat reach. With threat 2 the
        // reach is 2048: against a front choice at 3000, a candidate at 5000 stays in play and one
        // at 5100 is dropped.
        if (X87.Below(reach + search.FrontLimit, length)) return;

        // The current target always counts as straight ahead, so it never becomes the rear choice.
        int theta = candidate == me.Target ? 0 : AngleTo(me, c);
        if (System.Math.Abs(theta) >= FrontCone)
        {
            // RearDistance starts at RearRange, so the first rear choice must be within 4096 plus
            // its reach, and each later one must be nearer than the last. Negative threat never
            // qualifies.
            if (reach + search.RearDistance > distance && Visible(mon, candidate) && threat >= 0)
            { search.Rear = candidate; search.RearDistance = distance; }
            return;
        }

        if (me.Target == -1)
        {
            if (!Visible(mon, candidate)) return;
            // Cutting this candidate's link ends the walk over the radius list, so with no current
            // target the first visible front candidate with positive threat stops the whole
            // search.
            if (threat > 0) c.NextInRadius = -1;
        }
        else
        {
            // Another candidate replaces the current target only when it is nearer than the walk
            // distance plus its reach, less StickyMargin. The current target itself skips this
            // test.
            if (candidate != me.Target && reach + me.WalkDistance - StickyMargin <= distance) return;
            if (!Visible(mon, candidate)) return;
            // With a current target, the search ends after this candidate only when the threat
            // roll comes up non-zero.
            if (threat > 0 && _random.Next(threat) > 0) c.NextInRadius = -1;
            // Once a front choice exists, a negative-threat candidate never displaces it.
            if (search.Front != -1 && threat < 0) return;
        }
        search.Front = candidate;
        search.FrontLimit = X87.Chop(length);
        search.FrontDistance = distance;
    }

    /// <summary>Concludes a search: with nothing chosen in front, a creature whose target flag is set falls
    /// back to its old target if that one is still valid; otherwise the rear choice is taken. The choice
    /// becomes the target and its distance the walk distance.</summary>
    private void Finish(int mon, Creature me, ref SearchRun search)
    {
        // Only a creature whose target flag is set falls back to its old target. Otherwise the
        // target is cleared before the rear choice is tried, so it ends as -1 when nothing
        // qualified.
        if (me.TargetFlag != 0)
        {
            if (search.Front == -1)
            {
                search.Front = me.Target;
                if (search.Front != -1)
                {
                    Creature c = Slot(search.Front);
                    if (c.InUse == 0 || c.DeathState != 0 || (c.AiFlags & AiSneakInvisible) != 0)
                    {
                        search.Front = -1;
                        DropTarget(me);
                    }
                    else
                    {
                        search.FrontDistance = X87.Chop(DistanceBetween(mon, search.Front));
                        // A fallback target that is out of sight is kept but marked with the
                        // grudge flag.
                        if (!Visible(mon, search.Front)) me.AiFlags |= AiTargetGrudge;
                    }
                }
            }
        }
        else me.Target = -1;

        if (search.Front == -1)
        {
            search.Front = search.Rear;
            search.FrontDistance = search.RearDistance;
        }
        // With neither choice, the target and walk distance stay as set above.
        if (search.Front != -1)
        {
            me.Target = search.Front;
            me.WalkDistance = search.FrontDistance;
        }
    }

    /// <summary>Whether a creature is charmed, with a charm level from 1 to 6.</summary>
    private static bool IsCharmed(Creature c)
    {
        int charmed = c.Afflictions[Affliction.Charmed];
        // A charm level above 6 does not count.
        return charmed > 0 && !(charmed > 6);
    }

    /// <summary>The search for a creature that aims as a party member, within the given radius.</summary>
    private void FindLikeMember(int mon, int radius)
    {
        Creature me = Slot(mon);
        // A dead or hidden creature keeps its state; a stationed, closer or calmed one loses its
        // target.
        if (me.DeathState != 0 || (me.AiFlags & AiSneakInvisible) != 0) return;
        if ((me.AiFlags & (AiKeepStation | AiCloser)) != 0
            || me.Afflictions[Affliction.Calmed] != 0)
        { DropTarget(me); return; }
        // A party member as target is always dropped. This also runs with no target, which clears
        // the target flag.
        if (me.Target < 6) DropTarget(me);
        if (me.Target != -1 && !InUse(me.Target)) DropTarget(me);

        var search = new SearchRun(radius, radius);
        for (int candidate = InRadius(me.Position, radius); candidate != -1;
             candidate = Slot(candidate).NextInRadius)
            ConsiderForMember(mon, me, candidate, ref search);

        Finish(mon, me, ref search);
    }

    /// <summary>Filters and rates one candidate of a party-side search: party members, hidden, dead and
    /// self are skipped, as are NPCs not in a conversation, invulnerable, resisting and charmed creatures;
    /// the rest get a random level bonus to their threat, the hiding test and the shared rating.</summary>
    private void ConsiderForMember(int mon, Creature me, int candidate, ref SearchRun search)
    {
        Creature cand = Slot(candidate);
        if (cand.InUse == 0 || (cand.AiFlags & AiSneakInvisible) != 0
            || (cand.AiFlags & AiSneakStealth) != 0 || candidate < 6 || cand.DeathState != 0
            || candidate == mon) return;
        // NPCs are candidates only while in a conversation.
        if (cand.Npc is { TalkingTo: -1 }) return;
        if (Invulnerable(candidate, InvulnerableKind) || (cand.AiFlags & AiStickyResists) != 0 || IsCharmed(cand)) return;

        float length = DistanceBetween(mon, candidate);
        int distance = X87.Chop(length);
        int threat = cand.Threat;
        // Creatures below level 12 get no bonus; from level 12 on, a random amount is rolled on
        // Level / 3 - 3.
        int reduce = cand.Level / 3 - 3;
        if (reduce > 0) threat += _random.Next(reduce);

        if (HidesFrom(me, cand, ref threat, in search)) return;
        Rate(mon, me, candidate, cand, distance, length, threat, ref search);
    }
}
