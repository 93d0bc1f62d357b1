/*
 * Carries out special spell effects on creatures and party members: charming, stoning, mastery,
 * unbinding, unstoning, raising, banishment, portal travel, shape change and summoning. Most
 * methods first check the target, then draw against resistances or abilities through GameRandom
 * and SpecialAttacks. They change the Creature in CreatureTable and the party records, mark member
 * panels stale, and tell IFightSeams of the new state. Results come back as a SpellReport built by
 * Line, or go straight to the ISpellLineSeams log when a method returns nothing. Unstone,
 * Resurrect and JoinWithSpirit all end in the shared StandUp, and indices from MemberCount up are
 * treated as monsters.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Fight;

/// <summary>
/// Special spell effects on creatures - charm, stoning, mastery, unbinding, unstoning, raising,
/// banishment, portal travel, polymorph and summoning. Each gives back or logs one combat message.
/// </summary>
public sealed class SpellLines
{
    /// <summary>
    /// Message numbers placed in each SpellReport; Line pairs one with the creature it names.
    /// </summary>
    private const int LineNothing = 2;
    private const int LineRaised = 3, LineShapeBack = 6, LineShapeTaken = 7, LineCharmResisted = 11;
    private const int LineUnstoned = 138, LineStoned = 139, LineMasterFailed = 147, LineMastered = 148,
                      LineCharmed = 153, LineSummoned = 158, LineNoneSummoned = 159, LineFailed = 193,
                      LineSinksDeeper = 194, LineSinksDeepest = 195, LineBanished = 211,
                      LineThroughPortal = 212;
    // The resistances the charm asks, their draws and their abilities.
    private const int ResistAllegiance = 2, ResistCharm = 14;
    /// <summary>
    /// A charm lands when Next(CharmDraw) falls under the resistance, and mastery does the same
    /// against MasterDraw, so a resistance of 40 charms 40 times in 100 but masters only 40 times
    /// in 125.
    /// </summary>
    private const int CharmDraw = 100, MasterDraw = 125, StoneDraw = 8, StoneAbility = 5;
    /// <summary>
    /// Both charm and mastery test resistance against Focus(caster, 25) plus 75.
    /// </summary>
    private const int CharmFocusBase = 25, CharmFocusBonus = 75;
    // The points of regard a charm turns; the most a being may think of anyone by.
    private const int RegardMost = 100, RegardDraw = 4;
    // The effect started on a mastered target, and the affliction that marks its master.
    private const int MasterEffect = 72;
    /// <summary>
    /// Mastery stores caster + 1 under this affliction, so caster 0 is stored as 1 and a stored 0
    /// matches no caster.
    /// </summary>
    private const int AfflictionMastered = 13;
    /// <summary>
    /// The two afflictions that Unbind clears.
    /// </summary>
    private const int AfflictionAsleep = 0, AfflictionParalyzed = 3;
    // The party's size; indices below it are members.
    private const int MemberCount = 6;
    // The death marks a raising works on, the mark a failed raising sinks to first, and the deepest.
    private const short BonesDeath = 3, DeeperDeath = 4;
    private const short DeepestDeath = 5;
    /// <summary>
    /// Floor for a member raised with the low-resurrection trait; the floor is itself capped at
    /// MaxHitPoints.
    /// </summary>
    private const int LeastRaisedHitPoints = 5;
    private const int LowResurrectTrait = 43;
    /// <summary>
    /// Pose asked of the animation seam when a being stands back up.
    /// </summary>
    private const int StandAnimation = 47;
    /// <summary>
    /// Shape values kept in the member's WisdomTest field.
    /// </summary>
    private const int ShapeHuman = 0, ShapeBear = 1, ShapeWater = 2;
    /// <summary>
    /// Movement flags that a raising or a spirit joining strips from the body.
    /// </summary>
    private const MoveFlags2 SinkingOrLanded = MoveFlags2.Sinking | MoveFlags2.Landed;
    private const float RiseScale = 0.0001f;
    // The hang height above the portal's place, and the room wanted around the being.
    private const double PortalLift = 512, PortalRoom = 32;

    /// <summary>
    /// Collaborators set once by the constructor and not reassigned in this class.
    /// </summary>
    private CreatureTable _creatures;
    private Party _party;
    private ObjectWorld _world;
    private SpellWorld _portals;
    private SpellLineWorld _state;
    private KillBook _book;
    private FightRules _rules;
    private SpellRules _spellRules;
    private SpecialAttacks _specials;
    private BlowLanding _landing;
    private CreatureDecisions _decisions;
    private CharacterSheet _sheet;
    private GameRandom _random;
    private IFightSeams _seams;
    private ISpellLineSeams _lines;

    public SpellLines(CreatureTable table, Party party, ObjectWorld world, SpellWorld portals,
        SpellLineWorld state, KillBook book, FightRules rules, SpellRules spellRules, SpecialAttacks specials,
        BlowLanding landing, CreatureDecisions decisions, CharacterSheet sheet, GameRandom random,
        IFightSeams seams, ISpellLineSeams lines)
    {
        _creatures = table;
        _party = party;
        _world = world;
        _portals = portals;
        _state = state;
        _book = book;
        _rules = rules;
        _spellRules = spellRules;
        _specials = specials;
        _landing = landing;
        _decisions = decisions;
        _sheet = sheet;
        _random = random;
        _seams = seams;
        _lines = lines;
    }

    /// <summary>
    /// Builds a plain text report: message number, the creature it names (-1 for none) and a zero
    /// last value.
    /// </summary>
    private static SpellReport Line(int line, int mon) => new(SpellLineKind.Text, line, mon, 0);

    public SpellReport? Charm(int target, int caster, int ms)
    {
        // A missing, unused, dead or invulnerable target gets no report at all.
        if (target == -1 || _creatures[target].InUse == 0 || _creatures[target].DeathState != 0 ||
            _landing.Invulnerable(target, 0))
        {
            return null;
        }
        int resistance = _specials.Resist(target, ResistCharm, _spellRules.Focus(caster, CharmFocusBase)
            + CharmFocusBonus, caster);
        // First check: against Next(100), the charm resistance works as a percent chance.
        if (_random.Next(CharmDraw) >= resistance)
        {
            return Line(LineCharmResisted, target);
        }
        // Second check: the allegiance resistance against the spell's power gives the hold, and a
        // hold of zero or less still counts as resisted.
        int hold = _specials.Resist(target, ResistAllegiance, _spellRules.Focus(caster, ms), caster);
        if (hold <= 0)
        {
            return Line(LineCharmResisted, target);
        }
        Creature me = _creatures[target];
        // The value set is the current calmed count plus the hold.
        _decisions.SetAffliction(target, LineCharmResisted, me.Afflictions[Affliction.Calmed] + hold);
        // A charmed NPC stops talking to anyone.
        if (me.Npc is { } npc)
        {
            me.Npc = npc with { TalkingTo = -1 };
            if (caster is >= 0 and < MemberCount)
            {
                // The casting member's regard for the NPC's species rises by 1 to 4 and is clamped
                // to plus or minus RegardMost; 98 plus a draw of 3 gives 102, stored as 100.
                int regard = _state.NpcRegard[caster][(int)me.Species] + _random.Next(RegardDraw) + 1;
                _state.NpcRegard[caster][(int)me.Species] = (sbyte)(regard > RegardMost ? RegardMost : regard < -RegardMost ? -RegardMost : regard);
                _lines.RegardTold(me.Species, caster);
            }
        }
        me.Target = -1;
        me.TargetFlag = 0;
        _seams.StateTold(target);
        return Line(LineCharmed, target);
    }

    public SpellReport? Petrify(int target, int caster)
    {
        if (!_spellRules.Petrify(target, caster, focused: true))
        {
            return null;
        }
        // Only when SpellRules.Petrify reports true is there a message: stoned when the death
        // state is now 1, resisted otherwise.
        return Line(_creatures[target].DeathState == 1 ? LineStoned : LineCharmResisted, target);
    }

    public SpellReport? TwistedMaster(int target, int caster)
    {
        // A living, unmarked, vulnerable target is required, otherwise no report.
        if (target == -1 || _creatures[target].HitPoints <= 0 || _creatures[target].DeathState != 0 ||
            _landing.Invulnerable(target, 0))
        {
            return null;
        }
        // Mastery needs a caster, and one member cannot master another.
        if (caster < 0 || (target < MemberCount && caster < MemberCount))
        {
            return Line(LineMasterFailed, target);
        }
        int resistance = _specials.Resist(target, ResistAllegiance,
            _spellRules.Focus(caster, CharmFocusBase) + CharmFocusBonus, caster);
        // A party member also can't be mastered in a multiplayer game, whatever the draw.
        if (_random.Next(MasterDraw) >= resistance || (target < MemberCount && _book.MultiPlayer))
        {
            return Line(LineMasterFailed, target);
        }
        // On success the effect starts from caster to target, the caster is recorded under the
        // mastered affliction, and the target's own target is cleared.
        _lines.StartEffect(caster, target, MasterEffect);
        _decisions.SetAffliction(target, AfflictionMastered, caster + 1);
        _decisions.SetTarget(target, -1, 0);
        _seams.StateTold(target);
        return Line(LineMastered, target);
    }

    public SpellReport? Unbind(int target)
    {
        // Unbind reports nothing when it works; the Nothing line comes only for a missing, unused
        // or dead target.
        if (target == -1 || _creatures[target].InUse == 0 || _creatures[target].DeathState != 0)
        {
            return Line(LineNothing, -1);
        }
        Creature me = _creatures[target];
        // A sleeper or a paralyzed one gets its phase clock cut down to its normal action time.
        if (me.Afflictions[Affliction.Asleep] != 0 || me.Afflictions[Affliction.Paralyzed] != 0)
        {
            // The clock is only ever shortened: with an action time of 200 and a PhaseMultiplier
            // of 10000, restored is 200, and a clock already at 150 is kept.
            uint restored = (uint)X87.Chop(_rules.ActionTimeOf(target) * (_rules.PhaseMultiplier * 0.0001f));
            if (restored < me.PhaseClock)
            {
                me.PhaseClock = restored;
            }
        }
        _decisions.SetAffliction(target, AfflictionAsleep, 0);
        _decisions.SetAffliction(target, AfflictionParalyzed, 0);
        if (target < MemberCount)
        {
            // Member panels are marked for redrawing whenever a member's state changes.
            _book.PanelStale[target] = true;
        }
        _seams.StateTold(target);
        return null;
    }

    public SpellReport? Unstone(int target, int caster)
    {
        // Only a petrified being will do; a monster unstoned by a member may resist.
        if (target == -1 || _creatures[target].InUse == 0 || _creatures[target].DeathState != 1)
        {
            return Line(LineNothing, -1);
        }
        // The draw falls below StoneDraw whenever it can, so an ability of 1 to 8 always fails and
        // an ability of 20 succeeds 12 times in 20.
        if (target >= MemberCount && caster is >= 0 and < MemberCount
            && _random.Next(_party[caster].Abilities[StoneAbility]) < StoneDraw)
        {
            return Line(LineNothing, -1);
        }
        Creature me = _creatures[target];
        me.DeathState = 0;
        // A stone body comes back with at least one hit point.
        if (me.HitPoints < 1)
        {
            me.HitPoints = 1;
        }
        if (target < MemberCount)
        {
            me.MemberHitPoints = me.HitPoints;
            _book.PanelStale[target] = true;
            _party[target].Petrified = 0;
        }
        else if (me.Species != 0)
        {
            // DeathState is 0 by now, so the species' recorded status becomes 0.
            _book.NpcStatus[(int)me.Species] = me.DeathState;
        }
        StandUp(target, 12, timed: true);
        return Line(LineUnstoned, target);
    }

    public SpellReport? Resurrect(int target, int strength)
    {
        // Only members can be raised, and only from a death mark between BonesDeath and strength,
        // so a deeper mark needs a stronger raising.
        if (target >= MemberCount || target == -1 || _creatures[target].InUse == 0 || _creatures[target].DeathState < BonesDeath
            || _creatures[target].DeathState > strength)
        {
            return Line(LineNothing, -1);
        }
        Creature me = _creatures[target];
        // A deeper death, or the weakest raising, may fail and sink the body one mark deeper.
        if (me.DeathState > BonesDeath || strength == BonesDeath)
        {
            // The failure chance is one in RaiseDraw[target]; with 10, only a draw of 0 out of 0
            // to 9 fails.
            if (_random.Next(_state.RaiseDraw[target]) == 0)
            {
                SpellReport report = Line(LineFailed, -1);
                // A body already at DeepestDeath returns only the plain failure; otherwise the
                // failure is logged and the report names the new mark, sinks deeper at 4 or sinks
                // deepest at 5.
                if (me.DeathState < DeepestDeath)
                {
                    me.DeathState++;
                    _lines.Log.Report(in report);
                    report = Line(me.DeathState == DeeperDeath ? LineSinksDeeper : LineSinksDeepest, target);
                }
                // The party record mirrors the death mark whether or not the body sank.
                _party[target].Petrified = me.DeathState;
                _book.PanelStale[target] = true;
                _seams.StateTold(target);
                return report;
            }
        }
        me.DeathState = 0;
        // The trait gives a tenth of MaxHitPoints, raised to 5 but never above the maximum: 120
        // gives 12, 30 gives 5, and 4 gives 4.
        if (_sheet.HasTrait(target, LowResurrectTrait))
        {
            me.HitPoints = (short)(me.MaxHitPoints / 10);
            if (me.HitPoints < LeastRaisedHitPoints)
            {
                me.HitPoints = LeastRaisedHitPoints;
                if (me.HitPoints > me.MaxHitPoints)
                {
                    me.HitPoints = me.MaxHitPoints;
                }
            }
        }
        else
        {
            me.HitPoints = me.MaxHitPoints;
        }
        me.Flags2 &= unchecked((MoveFlags2)~SinkingOrLanded);
        // For members, MemberHitPoints is kept equal to HitPoints.
        me.MemberHitPoints = me.HitPoints;
        _book.PanelStale[target] = true;
        _party[target].Petrified = 0;
        StandUp(target, 12, timed: true);
        return Line(LineRaised, target);
    }

    public void JoinWithSpirit(int mon)
    {
        // Fully restores a member: maximum hit points, no death mark, thirteen afflictions zeroed,
        // then stood up with an untimed clock; out-of-range or unused indices are ignored.
        if (mon < 0 || mon >= MemberCount || _creatures[mon].InUse == 0)
        {
            return;
        }
        Creature me = _creatures[mon];
        me.HitPoints = me.MaxHitPoints;
        me.DeathState = 0;
        foreach (int affliction in new[] { 0, 3, 4, 5, 6, 7, 8, 9, 10, 2, 1, 13, 12 })
        {
            _decisions.SetAffliction(mon, affliction, 0);
        }
        me.Flags2 &= unchecked((MoveFlags2)~SinkingOrLanded);
        me.MemberHitPoints = me.HitPoints;
        _book.PanelStale[mon] = true;
        _party[mon].Petrified = 0;
        StandUp(mon, 0, timed: false);
    }

    // Stands the being back up - the ready pose started, the phase clock set from its action time
    // when timed, and its sinking and falling cleared.
    private void StandUp(int mon, short action, bool timed)
    {
        Creature me = _creatures[mon];
        me.AiFlags &= ~0x10000000;
        me.Action = (ushort)action;
        me.ActionArg = action;
        me.Gait = 0;
        me.ActionAnimation = (short)_seams.Animations.ReadyAnimation(mon, StandAnimation);
        // Timed: action time times PhaseMultiplier / 10000, truncated; untimed: 0.
        me.PhaseClock = timed ? (uint)(long)X87.Truncate(_rules.ActionTimeOf(mon) * (_rules.PhaseMultiplier * 0.0001f)) : 0;
        _seams.Animations.PlayAnimation(mon, me.ActionAnimation, -1, -1, -1);
        _lines.ShadowRestored(mon);
        me.RiseLimit = 0f;
        me.SinkClock = 0;
        me.FallStart = 0;
        _seams.StateTold(mon);
    }

    // Sends the target to a banishment place, unless it is invulnerable or no place is found.
    public void Banish(int target)
    {
        if (target < 0)
        {
            return;
        }
        // Both success and failure are written to the log rather than returned.
        Vec3? place = _landing.Invulnerable(target, 0) ? null : _lines.BanishPlace(target);
        if (place is { } p)
        {
            _lines.TeleportGroup(target, p);
            _lines.Log.Report(Line(LineBanished, target));
            return;
        }
        _lines.Log.Report(Line(LineFailed, -1));
    }

    public void TeleportToPortal(int target)
    {
        // The portal slot is picked by Spoke; an unset flag there gives the Nothing line.
        if (_portals.PortalFlag[_portals.Spoke] == 0)
        {
            _lines.Log.Report(Line(LineNothing, -1));
            return;
        }
        if (_creatures[target].InUse == 0 || _landing.Invulnerable(target, 0))
        {
            _lines.Log.Report(Line(LineFailed, -1));
            return;
        }
        // The point starts PortalLift above the portal base and then takes whatever height the
        // ground seam gives for it.
        Vec3 origin = _portals.PortalBase[_portals.Spoke]; origin.Y += (float)PortalLift;
        origin.Y = _seams.Ground.AdjustBase(origin, 0f).Y;
        int area = _lines.Areas.AreaAt(origin);
        // Room is the being's model radius plus 32, and the group is moved only if that much space
        // is free in the area at the point.
        float room = _world.CreatureObjects[target].ModelRadius + (float)PortalRoom;
        if (!_lines.SpaceFree(origin, room, area))
        {
            _lines.Log.Report(Line(LineFailed, -1));
            return;
        }
        _lines.TeleportGroup(target, origin);
        _lines.Log.Report(Line(LineThroughPortal, target));
    }

    public void Polymorph(int member, int shape)
    {
        // Out-of-range members and a shape already held do nothing.
        if (member is < 0 or >= MemberCount || _party[member].WisdomTest == shape)
        {
            return;
        }
        // The old shape is put away before the new one is taken on.
        short old = _party[member].WisdomTest;
        // The new shape is recorded first, then the old one is undone and the new one applied, and
        // ApplyShape's vitals replace the creature's action time and hit points.
        _party[member].WisdomTest = (short)shape;
        _lines.ReverseShape(member, old);
        MemberVitals taken = _lines.ApplyShape(member, shape);
        _creatures[member].ActionTime = taken.ActionTime;
        _creatures[member].MaxHitPoints = taken.MaxHitPoints;
        _creatures[member].HitPoints = taken.HitPoints;
        // Only changes between human and bear or water are told: turning human gives shape back,
        // turning bear or water gives shape taken, and any other pairing logs nothing.
        if (shape == ShapeHuman ? old is ShapeBear or ShapeWater
            : shape is ShapeBear or ShapeWater)
        {
            _lines.Log.Report(Line(shape == ShapeHuman ? LineShapeBack : LineShapeTaken, member));
        }
        _lines.ShapeTold(member);
        _lines.ShapeModel(member, _lines.MemberModel(member));
        _book.PanelStale[member] = true;
    }

    public SpellReport Summon(int caster, int kind, int count, int how)
    {
        int brought = _lines.SummonCreatures(caster, kind, count, how);
        // A Summoned report carries the kind and the number brought; zero or fewer brought gives
        // the none-summoned line.
        return brought <= 0
            ? Line(LineNoneSummoned, -1)
            : new SpellReport(SpellLineKind.Summoned, LineSummoned, kind, brought);
    }
}
