/*
 * Resolves a spell at the moment it reaches what it struck. Hit drops empty targets and negative
 * spell numbers, turns the spell number into a SpellEffect, works out the caster's level and
 * casting skill, and hands both to Cast. Cast's switch routes each effect to a small helper. Most
 * helpers forward damage, afflictions, enchantments or summons to ISpellEffectSeams with fixed
 * reaches, radii and dice, and return null. The rest return a SpellReport, which Hit passes to the
 * seams' log. Indices 0 to 5 are treated as party members throughout, and some effects also write
 * PartyMotion or SpellWorld state directly.
 */
namespace QUAVIRA.Core.Fight;

/// <summary>
/// The collision side of a hit spell — what happens when the
/// projectile reaches a solid creature (xfight.c SpellCollide). It
/// works out the caster's power, maps the spell's effect to its
/// range/damage/gap, runs the damage and claims and returns the
/// Fight-group text. The parts that live in the game are
/// <see cref="ISpellEffectSeams"/>; the combat log is theirs too.
/// </summary>
public sealed class SpellCollide
{
    /// <summary>
    /// Creature slots indexed by the same numbers Hit receives as caster and target; the many `&lt;
    /// 6` checks below treat slots 0 to 5 as the party.
    /// </summary>
    private readonly Creatures.CreatureTable _table;
    private readonly Characters.Party _party;
    /// <summary>
    /// Indexed by a regular spell number below MonsterSpells; the entry's Id is what Hit casts to a
    /// SpellEffect.
    /// </summary>
    private readonly IReadOnlyList<SpellFacts> _spells;
    private readonly World.ObjectWorld _world;
    /// <summary>
    /// Holds the per-member spirit eye, light brightness and light time arrays that the eye and
    /// light spells write in place.
    /// </summary>
    private readonly PartyMovement.PartyMotion _motion;
    /// <summary>
    /// Holds spoke, portal, home town and game state, which CallOfHome and Planted change directly
    /// rather than through the seams.
    /// </summary>
    private readonly SpellWorld _spellWorld;
    private readonly SpellRules _spellRules;
    private readonly SpecialAttacks _specials;
    private readonly Damage _damage;
    private readonly Characters.CharacterSheet _sheet;
    private readonly GameRandom _random;
    /// <summary>
    /// Only Lifesteal uses this, to hurt its own caster and then ask whether that hurt wrote a
    /// line.
    /// </summary>
    private readonly IFightSteps _steps;
    /// <summary>
    /// Every game-side action, and the combat log that Hit and FaceOfDeath write to, is reached
    /// through this.
    /// </summary>
    private readonly ISpellEffectSeams _seams;

    public SpellCollide(
        Creatures.CreatureTable table,
        Characters.Party party,
        IReadOnlyList<SpellFacts> spells,
        World.ObjectWorld world,
        PartyMovement.PartyMotion motion,
        SpellWorld state,
        SpellRules spellRules,
        SpecialAttacks specials,
        Damage damage,
        Characters.CharacterSheet sheet,
        GameRandom random,
        IFightSteps steps,
        ISpellEffectSeams seams)
    {
        _table = table;
        _party = party;
        _spells = spells;
        _world = world;
        _motion = motion;
        // The constructor parameter named state is kept under this field name.
        _spellWorld = state;
        _spellRules = spellRules;
        _specials = specials;
        _damage = damage;
        _sheet = sheet;
        _random = random;
        _steps = steps;
        _seams = seams;
    }

    /// <summary>
    /// Caps on how many creatures Summon may call, indexed by tier. Summon raises the tier to at
    /// least 1 and caps it at the top it is given: 5 with this table, 6 with SummonLimitC. So each
    /// read stays inside its table.
    /// </summary>
    private static ReadOnlySpan<int> SummonLimitA => [9, 7, 5, 4, 3, 2];
    private static ReadOnlySpan<int> SummonLimitC => [7, 6, 4, 3, 2, 1, 1];

    /// <summary>
    /// The target number Hit treats as nothing struck.
    /// </summary>
    private const int NoAttacker = -1;
    /// <summary>
    /// Spell numbers at or above this are cast straight to SpellEffect instead of looked up in
    /// _spells. The same value multiplies rolled dice where a duration is passed on, e.g. a roll of
    /// 12 becomes 12000.
    /// </summary>
    private const int MonsterSpells = 1000;

    // Constants named in xfight.c (SpellCollide).
    private const int MageClass = 1;
    private const int Reach = 1024;
    private const int FullReach = 768;
    /// <summary>
    /// Radial spells use fractions of this as their outer and full-strength radii, e.g. 3 *
    /// PartyRadius / 8 = 3072 and PartyRadius / 4 = 2048.
    /// </summary>
    private const float PartyRadius = 8192f;
    /// <summary>
    /// Passed to Heal where an effect restores a creature fully instead of rolling an amount.
    /// </summary>
    private const int FullHeal = 10000;
    private const int CannotEnchantFlag = 256;
    private const int SpokeNoPortal = 12;
    private const int GameStateGoHome = 14;
    private const int SummonHow = 1;
    private const int SkillSummonHow = 0;
    private const int CompanionHow = 2;
    private const int LevelPlenty = 10;

    // The fight text lines the spell code writes.
    private const int LineNothing = 2;
    private const int LineShadow = 13;
    private const int LineEnfeebleResisted = 14;
    private const int LineEnfeeble = 15;
    private const int LineAwaken = 18;
    private const int LineUnbind = 19;
    private const int LineBloodlust = 27;
    private const int LineArmorplate = 28;
    private const int LineMeltResisted = 29;
    private const int LineMelt = 30;
    private const int LineHaste = 31;
    private const int LineSlowResisted = 32;
    private const int LineSlow = 33;
    private const int LineToughen = 34;
    private const int LineNoShapeCreature = 35;
    private const int LineNoShapeMember = 36;
    private const int LinePolymorphMember = 37;
    private const int LineHeroicMight = 123;
    private const int LineNimble = 125;
    private const int LineLure = 126;
    private const int LineRepel = 127;
    private const int LineVineOfLife = 130;
    private const int LineNegateMagic = 134;
    private const int LineReflectDamage = 136;
    private const int LineShadowRefused = 137;
    private const int LineFrenzy = 143;
    private const int LineMerlinsShield = 146;
    private const int LineMindResisted = 156;
    private const int LineBloodToGold = 157;
    private const int LinePortalSet = 213;
    private const int LineManaFood = 225;
    private const int LineManaFoodNone = 226;
    private const int LineCompanionThere = 230;

    /// <summary>
    /// SpellCollide (xfight.c) — judge a hit spell at the creature it
    /// struck: the caster's power, the effect's range, damage and gap,
    /// then the claim. The text is emitted through the combat log.
    /// </summary>
    public void Hit(int spell, int caster, int target, int at)
    {
        // `if (Thing[target].InUse == NONUSE) return;` — and pry
        // bars / disarm spikes strike prop slots, so a prop
        // target needs the prop terrain registry.
        if (target == NoAttacker || spell < 0)
        {
            // A missing target or a negative spell number ends the hit with no effect and no log
            // line.
            return;
        }
        // A monster spell's number is itself the effect value; a regular spell is looked up by
        // index in _spells, so it must be within that list.
        SpellEffect effect = spell >= MonsterSpells ? (SpellEffect)spell : (SpellEffect)_spells[spell].Id;
        // Pry and Disarm Trap strike a prop, not a creature. The target is read as an object
        // reference and must be a prop registered in the world's terrain objects. Every other
        // effect needs a creature slot that is in use.
        if (effect is SpellEffect.Pry or
            SpellEffect.DisarmTrap)
        {
            World.ObjectRef w = World.ObjectRef.Of(target);
            if (!w.IsProp ||
                !_world.TerrainObjects.ContainsKey(w.Index))
            {
                return;
            }
        }
        else if (_table[target].InUse == 0)
        {
            return;
        }
        // Rule 1000 + the monster spell index; regular spells the
        // same effect on their own list.
        (int caster_level, int casting) = CasterPower(caster);
        // A null from Cast means either nothing happened or the seams already reported it, so the
        // log is only touched when a report comes back.
        if (Cast(effect, caster, target, at, (caster_level, casting)) is
            { } report)
        {
            _seams.Log.Report(report);
        }
        return;
    }

    /// <summary>
    /// SpellCollide (xfight.c) — the caster's level and casting skill;
    /// a monster fights at the creature kind's level and level over 5.
    /// </summary>
    private (int CasterLevel, int Casting) CasterPower(int caster)
    {
        // A negative caster number carries its power in its magnitude, e.g. caster -12 casts at
        // level 12 with skill 12.
        if (caster < 0)
        {
            return (-caster, -caster);
        }
        // Party member: mage class level and Sorcery skill; trait 59 adds 2 to the skill only, not
        // the level.
        if (caster < 6)
        {
            Characters.PartyMember member = _party[caster];
            int caster_level = Characters.CharacterSheet.ClassLevel(
                member,
                MageClass);
            int casting = member.SkillLevel(Characters.Skill.Sorcery);
            if (_sheet.HasTrait(caster, 59))
            {
                casting += 2;
            }
            return (caster_level, casting);
        }
        else
        {
            // A creature with no type falls back to level 1 (the MageClass value) and skill 0.
            Physics.CreatureType? creature_type = _table[caster].Type;
            if (creature_type is null)
            {
                return (MageClass, 0);
            }
            else
            {
                // Skill is the level divided by 5 with integer division, e.g. level 17 gives skill
                // 3 and level 4 gives 0.
                return (creature_type.Level, creature_type.Level / 5);
            }
        }
    }

    /// <summary>
    /// Pairs each effect with its helper and fixed parameters, in one switch. An effect not listed
    /// yields null, so the hit does nothing and logs nothing.
    /// </summary>
    private SpellReport? Cast(
        SpellEffect effect,
        int caster,
        int target,
        int at,
        (int CasterLevel, int Casting) power)
    {
        // One statement per effect, in the C spell order.
        return effect switch
        {
            // Heal: the caster's trait may raise the amount once.
            SpellEffect.Heal => Healed(
                target,
                HealAmount(caster, new Dice(2, 6, 2))),
            SpellEffect.Awaken => Awaken(target),
            SpellEffect.Blessing => PartyEffect(caster, at, 0),
            SpellEffect.Charm => Charm(target, caster),
            SpellEffect.SpiritEye => SpiritEye(target, caster),
            SpellEffect.Remedy => Remedy(target, caster),
            SpellEffect.HeroicMight => HeroicMight(target, caster),
            SpellEffect.Mindleech => Mindleech(target, caster),
            SpellEffect.Resurrect => _seams.Resurrect(target, caster, 3),
            SpellEffect.DustToDust => Radial(
                caster,
                target,
                at,
                3 * PartyRadius / 8,
                PartyRadius / 4,
                new Dice((power.Item2 - 1) / 2 + 3, power.Item2 / 2 + 3, power.Item2),
                1,
                11,
                0),
            SpellEffect.Regeneration => Regeneration(target),
            SpellEffect.HealingRealm => PartyEffect(caster, at, 1),
            SpellEffect.Rebirth => _seams.Resurrect(target, caster, 5),
            SpellEffect.Exorcism => Cure(target, 8, 9, 2),
            SpellEffect.Unsilence => Cure(target, 6),
            SpellEffect.Burn => Strike(
                target,
                caster,
                at,
                Focused(caster, new Dice(1, 6, 3)),
                14,
                1),
            SpellEffect.Torchlight => Torchlight(target, caster),
            SpellEffect.Flash => Afflictions(
                caster,
                target,
                at,
                2280f,
                1256f,
                4,
                new Dice(3, 6, 24),
                LineShadow,
                1),
            SpellEffect.Flamestrike => Radial(
                caster,
                target,
                at,
                PartyRadius / 4,
                1256f,
                new Dice(3, 6, 4),
                0,
                1,
                1),
            SpellEffect.RainbowLights => Afflictions(
                caster,
                target,
                at,
                3 * PartyRadius / 8,
                1520f,
                -1,
                new Dice(3, 8, LineSlowResisted),
                LineShadow,
                1),
            SpellEffect.Illuminate => Illuminate(target, caster),
            SpellEffect.Reveal => Reveal(caster, at),
            SpellEffect.FireBomb => Radial(
                caster,
                target,
                at,
                3 * PartyRadius / 8,
                1256f,
                new Dice(5, 8, LevelPlenty),
                0,
                1,
                1),
            SpellEffect.Firestorm => Radial(
                caster,
                target,
                at,
                3 * PartyRadius / 8,
                1520f,
                new Dice(3, 6, 4),
                0,
                1,
                1),
            SpellEffect.Iceball => Radial(
                caster,
                target,
                at,
                PartyRadius / 4,
                1256f,
                new Dice(3, 8, 6),
                0,
                6,
                2),
            SpellEffect.Sleep => Afflictions(
                caster,
                target,
                at,
                2280f,
                1256f,
                0,
                new Dice(1, 8, 8),
                2,
                1),
            SpellEffect.Shadow => Shadow(target, caster),
            SpellEffect.Frighten => Afflictions(
                caster,
                target,
                at,
                3 * PartyRadius / 8,
                1256f,
                1,
                new Dice(3, 6, 24),
                2,
                1),
            SpellEffect.Nimble => Enchant(
                target,
                caster,
                hexMillis: 300000,
                enchant: 12,
                power: 6,
                line: LineNimble),
            SpellEffect.Silence => Afflictions(
                caster,
                target,
                at,
                PartyRadius / 4,
                1256f,
                2,
                new Dice(3, 7, 21),
                12,
                1),
            SpellEffect.Freeze => Freeze(target, caster, at),
            SpellEffect.Invisibility => PartyEffect(caster, at, 5),
            SpellEffect.SpectralRaven => Radial(
                caster,
                target,
                at,
                3 * PartyRadius / 8,
                1256f,
                new Dice(3, 5, 5),
                0,
                0,
                2),
            SpellEffect.Vanish => Banish(target),
            SpellEffect.Icestorm => Radial(
                caster,
                target,
                at,
                PartyRadius / 4,
                1256f,
                new Dice(3, 8, 6),
                0,
                6,
                2),
            SpellEffect.CallOfHome => CallOfHome(target, caster),
            SpellEffect.CreatePortal => CreatePortal(target, caster),
            SpellEffect.Gate => Gate(target),
            SpellEffect.Stasis => Afflictions(
                caster,
                target,
                at,
                3 * PartyRadius / 4,
                3 * PartyRadius / 4,
                3,
                new Dice(4, 5, 20),
                3,
                1),
            SpellEffect.StinkBomb => Afflict(
                target,
                caster,
                at,
                9,
                _spellRules.Focus(caster, MonsterSpells * _damage.Roll(new Dice(3, 5, 15))),
                9),
            SpellEffect.Slow => ResistedEnchant(
                target,
                caster,
                resistance: 3,
                enchant: 7,
                power: 1,
                resistedLine: LineSlowResisted,
                line: LineSlow),
            SpellEffect.Haste => Enchant(
                target,
                caster,
                hexMillis: 300000,
                enchant: 6,
                power: 1,
                line: LineHaste),
            SpellEffect.Lure => Enchant(
                target,
                caster,
                hexMillis: 300000,
                enchant: 13,
                power: 3,
                line: LineLure),
            SpellEffect.Repel => Enchant(
                target,
                caster,
                hexMillis: 300000,
                enchant: 14,
                power: 3,
                line: LineRepel),
            SpellEffect.Pry => PryTheBox(caster, target, power.Item2, 0),
            SpellEffect.BindingForce => Afflict(
                target,
                caster,
                at,
                3,
                _spellRules.Focus(caster, MonsterSpells * _damage.Roll(new Dice(6, 5, 30))),
                3),
            SpellEffect.Unbind => Unbind(target),
            SpellEffect.VenomBite => VenomBite(target, caster, power.Item2),
            SpellEffect.CurePoison => Cure(target, 3),
            SpellEffect.DisarmTrap => PryTheBox(caster, target, power.Item2, 1),
            SpellEffect.Toughen => Enchant(
                target,
                caster,
                hexMillis: 300000,
                enchant: 5,
                power: 10,
                line: LineToughen),
            SpellEffect.Cure => Cure(target, 3, 1, 5, 4),
            SpellEffect.BreathOfAir => BreathOfAir(caster, at),
            SpellEffect.VineOfLife => Enchant(
                target,
                caster,
                hexMillis: 2 * 300000,
                enchant: 15,
                power: 0,
                line: LineVineOfLife),
            SpellEffect.Shock => Strike(
                target,
                caster,
                at,
                Focused(caster, new Dice(1, 6, 3)),
                14,
                10),
            SpellEffect.Armorplate => Enchant(
                target,
                caster,
                hexMillis: 300000,
                enchant: 8,
                power: 4,
                line: LineArmorplate),
            SpellEffect.Melt => ResistedEnchant(
                target,
                caster,
                resistance: 8,
                enchant: 9,
                power: 8,
                resistedLine: LineMeltResisted,
                line: LineMelt),
            SpellEffect.Meteor => Radial(
                caster,
                target,
                at,
                PartyRadius / 4,
                1256f,
                new Dice(3, 8, 6),
                0,
                8,
                4),
            SpellEffect.ElementalMissile => Radial(
                caster,
                target,
                at,
                PartyRadius / 4,
                1256f,
                new Dice(4, 4, 4),
                0,
                0,
                4),
            SpellEffect.ArmoredRealm => PartyEffect(caster, at, 2),
            SpellEffect.MerlinsShield => ShownEnchant(
                target,
                caster,
                hexMillis: 120000,
                enchant: 19,
                line: LineMerlinsShield),
            SpellEffect.NegateMagic => NegateMagic(target),
            SpellEffect.Petrification => _seams.Petrify(target, caster),
            SpellEffect.StoneToFlesh => _seams.Unstone(target, caster),
            SpellEffect.Lavawalk => PartyEffect(caster, at, 4),
            SpellEffect.ReflectDamage => ShownEnchant(
                target,
                caster,
                hexMillis: 60000,
                enchant: 17,
                line: LineReflectDamage),
            SpellEffect.Meteorstorm => Radial(
                caster,
                target,
                at,
                PartyRadius / 8,
                3 * PartyRadius / 32,
                new Dice(5, 8, 8),
                0,
                8,
                4),
            SpellEffect.Bloodlust => Enchant(
                target,
                caster,
                hexMillis: 300000,
                enchant: 10,
                power: 4,
                line: LineBloodlust),
            SpellEffect.Pain => Strike(
                target,
                caster,
                at,
                Focused(caster, new Dice(2, 4, 4)),
                14,
                0),
            SpellEffect.Enfeeble => ResistedEnchant(
                target,
                caster,
                resistance: 2,
                enchant: 2,
                power: 4,
                resistedLine: LineEnfeebleResisted,
                line: LineEnfeeble),
            SpellEffect.BloodToGold => BloodToGold(caster),
            SpellEffect.SummonCreature => Summon(
                caster,
                SummonCreatureKind,
                5,
                SummonLimitA,
                power.Item2),
            SpellEffect.Dementia => Afflictions(
                caster,
                target,
                at,
                3 * PartyRadius / 8,
                1520f,
                5,
                new Dice(4, 8, LineSlowResisted),
                2,
                1),
            SpellEffect.Frenzy => Enchant(
                target,
                caster,
                hexMillis: 300000,
                enchant: 18,
                power: 0,
                line: LineFrenzy),
            SpellEffect.DemonicFist => Strike(
                target,
                caster,
                at,
                Focused(caster, new Dice(6, 6, 0)),
                14,
                0),
            SpellEffect.VoiceOfTerror => Afflictions(
                caster,
                target,
                at,
                PartyRadius / 4,
                PartyRadius * 3 / 16,
                -2,
                new Dice(3, 5, 15),
                2,
                1),
            SpellEffect.SummonUndead => Summon(
                caster,
                SummonUndeadKind,
                5,
                SummonLimitA,
                power.Item2),
            SpellEffect.FaceOfDeath => FaceOfDeath(target, caster),
            SpellEffect.TwistedMaster => _seams.TwistedMaster(target, caster),
            SpellEffect.SummonFiend => Summon(
                caster,
                SummonFiendKind,
                6,
                SummonLimitC,
                power.Item2),
            SpellEffect.Lifesteal => Lifesteal(caster, target, at),
            SpellEffect.WordOfDeath => Death(caster, target, at),
            SpellEffect.Creature1000 => Afflictions(
                caster,
                target,
                at,
                PartyRadius / 4,
                PartyRadius * 3 / 16,
                -2,
                _damage.Tire(caster, new Dice(2, 8, 16)),
                2,
                1),
            SpellEffect.Creature1001 or SpellEffect.Creature1022 =>
                LevelledAffliction(target, caster, at, power.Item1),
            SpellEffect.Creature1005 => Strike(
                target,
                caster,
                at,
                _damage.Roll(new Dice(1, 6, 2)),
                14,
                1),
            SpellEffect.Creature1007 => ShapeAll(target),
            SpellEffect.Creature1008 => ShapeBack(target),
            SpellEffect.Creature1009 => CreatureShape(caster),
            SpellEffect.Creature1010 => CreatureShapeHeals(caster),
            SpellEffect.Creature1011 => CreatureShapeUnenchanted(caster),
            SpellEffect.Creature1012 => Afflictions(
                caster,
                target,
                at,
                PartyRadius / 2,
                PartyRadius / 4,
                -3,
                new Dice(5, power.Item1 + 5, 25),
                0,
                1),
            SpellEffect.Creature1014 => JoinSpirit(target),
            SpellEffect.Creature1015 => Strike(
                target,
                caster,
                at,
                _damage.Roll(LevelDice(power.Item1)),
                0,
                9),
            SpellEffect.Creature1016 => Afflict(
                target,
                caster,
                at,
                SpokeNoPortal,
                _damage.Roll(_damage.Tire(caster, new Dice(1, 24, 0))),
                4),
            SpellEffect.Creature1018 => Strike(
                target,
                caster,
                at,
                _damage.Roll(_damage.Tire(caster, new Dice(3, 3, 3))),
                14,
                1),
            SpellEffect.Creature1019 => Summoned(caster, 188, 6),
            SpellEffect.Creature1020 => StrongSummon(caster, (74, 3), (1, 2)),
            SpellEffect.Creature1026 => Summoned(caster, 286, 4),
            SpellEffect.Creature1027 => Summoned(caster, 289, 5),
            SpellEffect.Creature1029 => PoisonedStrike(
                target,
                caster,
                at,
                power.Item1),
            SpellEffect.Creature1030 => Summoned(caster, 44, 2),
            SpellEffect.Creature1031 => Summoned(caster, 307, 3),
            SpellEffect.Creature1033 => Summoned(caster, 160, 3),
            SpellEffect.Creature1035 => Afflictions(
                caster,
                target,
                at,
                3 * PartyRadius / 8,
                1520f,
                5,
                _damage.Tire(caster, new Dice(4, 8, 48)),
                2,
                1),
            SpellEffect.Creature1036 => Afflictions(
                caster,
                target,
                at,
                3 * PartyRadius / 8,
                1520f,
                -1,
                _damage.Tire(caster, new Dice(2, 8, 24)),
                13,
                1),
            SpellEffect.Creature1037 => StrongSummon(
                caster,
                (57, 3),
                (329, 2)),
            SpellEffect.Creature1038 => Summoned(caster, 231, 3),
            SpellEffect.Creature1039 => Summoned(caster, 159, 4),
            SpellEffect.Creature1040 => ManaFood(target, 20, LineManaFood),
            SpellEffect.Creature1041 => ManaFood(target, 50, LineManaFood),
            SpellEffect.Creature1042 => ManaFood(target, 0, LineManaFoodNone),
            SpellEffect.Creature1043 => KindAffliction(target, caster),
            SpellEffect.Creature1044 => Companion(target),
            SpellEffect.Creature1046 => Summoned(caster, 298, 4),
            _ => null,
        };
    }

    /// <summary>
    /// Builds a plain text report for the given line, the creature it names, and an optional amount
    /// that ManaFood uses for its percentage.
    /// </summary>
    private static SpellReport Text(int line, int mon, int amount = 0)
    {
        return new SpellReport(SpellLineKind.Text, line, mon, amount);
    }

    /// <summary>
    /// HurtLine (xfight.c) — the effect line left when the hurt wrote
    /// one: the doer Mon_num, Amount zero.
    /// </summary>
    private static SpellReport? HurtLine(bool wrote, int mon)
    {
        return wrote ?
            new SpellReport(SpellLineKind.Effect, 0, mon, 0) :
            null;
    }

    /// <summary>
    /// Rolls the dice first, then passes the roll through SpellRules.Focus for this caster; Burn,
    /// Shock, Pain, Demonic Fist and the heals use this path.
    /// </summary>
    private int Focused(int caster, Dice dice)
    {
        return _spellRules.Focus(caster, _damage.Roll(dice));
    }

    /// <summary>
    /// The strike dice at a level — more and bigger as the level
    /// rises (xfight.c Creature1001 shape).
    /// </summary>
    private static Dice LevelDice(int level)
    {
        // The die count and the third Dice value both equal top_die, and the sides are three more.
        // For example, level 9 gives top_die 4 and Dice(4, 7, 4), and levels 0 to 2 give Dice(1,
        // 4, 1).
        int top_die = level / 3 + 1;
        return new Dice(top_die, top_die + 3, top_die);
    }

    private SpellReport? Strike(
        int target,
        int caster,
        int at,
        int amount,
        int sound,
        int resistance)
    {
        // A single-target hit with the fixed Reach and FullReach. Any text comes from the seam, so
        // this returns null.
        _seams.SpellDamage(
            target,
            amount,
            caster,
            at,
            Reach,
            FullReach,
            sound,
            resistance);
        return null;
    }

    private SpellReport? Afflict(
        int target,
        int caster,
        int at,
        int affliction,
        int ms,
        int resistance)
    {
        // A single-target affliction with the same fixed reaches as Strike; the duration arrives
        // already rolled and, where the caller chose, focused.
        _seams.SpellAffliction(
            target,
            affliction,
            ms,
            caster,
            at,
            Reach,
            FullReach,
            resistance);
        return null;
    }

    private SpellReport? Radial(
        int caster,
        int target,
        int at,
        float radius,
        float fullRadius,
        Dice dice,
        int undeadOnly,
        int resistance,
        int effect)
    {
        // An area hit around the impact. The caller picks both radii, the dice, the undead-only
        // flag, the resistance and the shown effect (Lifesteal passes -1).
        _seams.RadialDamage(
            caster,
            target,
            at,
            radius,
            fullRadius,
            dice,
            undeadOnly,
            resistance,
            effect);
        return null;
    }

    private SpellReport? Afflictions(
        int caster,
        int target,
        int at,
        float radius,
        float fullRadius,
        int affliction,
        Dice seconds,
        int resistance,
        int flags)
    {
        _seams.RadialAffliction(
            caster,
            target,
            at,
            radius,
            fullRadius,
            affliction,
            seconds,
            resistance,
            flags);
        return null;
    }

    private SpellReport? PartyEffect(int caster, int at, int kind)
    {
        // Every party-wide effect uses the full PartyRadius; kind picks which effect, e.g. 0 for
        // Blessing, 1 for Healing Realm and 3 for Breath of Air.
        _seams.RadialParty(caster, at, PartyRadius, kind);
        return null;
    }

    private SpellReport? Death(int caster, int target, int at)
    {
        // Rng_iso_size's 11 * (32 / 24): the 15 feet.
        _seams.RadialDeath(caster, target, at, 2580f);
        return null;
    }

    private SpellReport? Cure(int target, params ReadOnlySpan<int> afflictions)
    {
        // Cures each affliction in the order given; an empty list does nothing. It always returns
        // null, so callers that also heal ignore its result.
        foreach (int affliction in afflictions)
        {
            _seams.Cure(target, affliction);
        }
        return null;
    }

    private int HealAmount(int caster, Dice dice)
    {
        // The focused roll is the base. The trait adds a quarter and then a random part of another
        // quarter, e.g. a roll of 20 becomes 25 plus _random.Next(5).
        int spell = Focused(caster, dice);
        if (_sheet.TraitUsable(
            caster,
            32))
        {
            // The trait adds a quarter of the amount and a random part more.
            int extra = spell / 4;
            spell += _random.Next(extra) + extra;
        }
        return spell;
    }

    private SpellReport? Healed(int target, int amount)
    {
        // Heal says which line applies, and None means no report. The amount shown is read from
        // _spellRules.Healed after the heal, except for CannotHeal, which reports zero.
        HealLine how = _spellRules.Heal(target, amount, true);
        if (how != HealLine.None)
        {
            var kind = how == HealLine.CannotHeal ?
                SpellLineKind.Heal :
                SpellLineKind.Heal;
            return new SpellReport(
                kind,
                (int)how,
                target,
                how == HealLine.CannotHeal ? 0 : _spellRules.Healed);
        }
        return null;
    }

    private SpellReport? Remedy(int target, int caster)
    {
        // Cures first, then heals Roll(4d6)+8.
        Cure(target, 1, 4);
        // The cure runs before the heal dice are rolled, so the target is cured even when the heal
        // itself reports nothing.
        return Healed(target, HealAmount(caster, new Dice(4, 6, 8)));
    }

    private SpellReport? Regeneration(int target)
    {
        // Cures first, then heals in full.
        Cure(target, 1, 4, 2);
        // Uses FullHeal as the amount, so no dice or focus are involved.
        return Healed(target, FullHeal);
    }

    private SpellReport? Awaken(int target)
    {
        Physics.Creature creature = _table[target];
        // Only a sleeping target that is not also paralyzed is woken. An awake or paralyzed target
        // gets no line.
        return creature.Afflictions[Creatures.Affliction.Asleep] == 0 ||
            creature.Afflictions[Creatures.Affliction.Paralyzed] != 0 ?
            null :
            Unbinding(target, LineAwaken);
    }

    private SpellReport? Unbind(int target)
    {
        Physics.Creature creature = _table[target];
        // Unlike Awaken, this acts when either sleep or paralysis is set, and stays silent only
        // when neither is.
        return creature.Afflictions[Creatures.Affliction.Asleep] == 0 &&
            creature.Afflictions[Creatures.Affliction.Paralyzed] == 0 ?
            null :
            Unbinding(target, LineUnbind);
    }

    private SpellReport? Unbinding(int target, int line)
    {
        // Both Awaken and Unbind clear through the same seam and differ only in the line they
        // report.
        _seams.Unbind(target);
        return Text(line, target);
    }

    private SpellReport? Charm(int target, int caster)
    {
        // The rolled dice times MonsterSpells are passed without focus. Whatever report the seam
        // returns goes straight back to Hit.
        return _seams.Charm(
            target,
            caster,
            MonsterSpells * _damage.Roll(new Dice(6, 5, 30)));
    }

    private SpellReport? SpiritEye(int target, int caster)
    {
        // Only party members 0 to 5 have a spirit eye slot; any other target does nothing.
        return target < 0 || target >= 6 ?
            null :
            GainedEye(target, caster);
    }

    private SpellReport? GainedEye(int target, int caster)
    {
        // Adds to the existing time rather than replacing it, so repeated casts stack.
        _motion.SpiritEye[target] += _spellRules.Focus(
            caster,
            300000);
        _seams.SpiritEyeTold(target);
        return null;
    }

    private SpellReport? Torchlight(int target, int caster)
    {
        // A brighter light already burning just gets more time; else
        // a fresh light at 3000.
        if (target < 0 || target >= 6)
        {
            return null;
        }
        // A light brighter than 3000 is kept and only lengthened; a dimmer or absent one is
        // replaced through Lit.
        if (_motion.SpellBrite[target] > 3000)
        {
            // Brightness is left as it is here, so Torchlight cast over Illuminate keeps the 6000
            // brightness.
            _motion.SpellLight[target] += _spellRules.Focus(caster, 180000);
            _seams.LightTold(target);
            return null;
        }
        return Lit(target, caster, 600000, 3000);
    }

    private SpellReport? Illuminate(int target, int caster)
    {
        return target < 0 || target >= 6 ?
            null :
            Lit(target, caster, 900000, 6000);
    }

    private SpellReport? Lit(int target, int caster, int seconds, int light)
    {
        // Brightness is overwritten while the time is added. For example, Illuminate over a
        // Torchlight raises brightness from 3000 to 6000 and keeps the remaining time.
        int ms = _spellRules.Focus(caster, seconds);
        _motion.SpellBrite[target] = (short)light;
        _motion.SpellLight[target] += ms;
        _seams.LightTold(target);
        return null;
    }

    private SpellReport? Reveal(int caster, int at)
    {
        // Reveal ignores the struck target and acts around the impact for a focused 5000.
        _seams.RevealCreatures(at, _spellRules.Focus(caster, 5000));
        return null;
    }

    private SpellReport? HeroicMight(int target, int caster)
    {
        Physics.Creature creature = _table[target];
        // Fear is cleared from the creature and, for a party member, from the member's own copy
        // too, before the enchantment is added.
        creature.Afflictions[Creatures.Affliction.Frightened] = 0;
        if (target < 6)
        {
            creature.MemberAfflictions[Creatures.Affliction.Frightened] = 0;
        }
        _seams.AddEnchant(target, 11, 4, _spellRules.Focus(caster, 300000));
        return Text(LineHeroicMight, target);
    }

    private SpellReport? Mindleech(int target, int caster)
    {
        Physics.Creature creature = _table[target];
        // Only a living creature in use that has an Npc record can be read; anything else gives no
        // line.
        if (creature.InUse == 0 ||
            creature.DeathState != 0 ||
            creature.Npc is null)
        {
            return null;
        }
        // The resisted value acts as a percent chance of success: the mind is read when
        // _random.Next(100) falls below it. Otherwise the resisted line is reported.
        int resist = _specials.Resist(
            target,
            2,
            _spellRules.Focus(
                caster,
                100),
            caster);
        if (_random.Next(100) < resist)
        {
            _seams.ReadMind(caster, target);
            return null;
        }
        return Text(LineMindResisted, target);
    }

    private SpellReport? Enchant(
        int target,
        int caster,
        int hexMillis,
        int enchant,
        int power,
        int line)
    {
        // A dead target gets neither the enchantment nor its line.
        if (_table[target].DeathState != 0)
        {
            return null;
        }
        // The focused duration is the only value Focus changes here; enchant and power pass
        // through as given.
        _seams.AddEnchant(target, enchant, power, _spellRules.Focus(caster, hexMillis));
        return Text(line, target);
    }

    private SpellReport? ShownEnchant(
        int target,
        int caster,
        int hexMillis,
        int enchant,
        int line)
    {
        if (_table[target].DeathState != 0)
        {
            return null;
        }
        // The enchantment show the crowd stands through.
        if (caster >= 0)
        {
            // Only a caster number of zero or more starts the shown effect; a negative caster
            // still gets the enchantment, just without the show.
            _seams.StartEffect(
                caster,
                target,
                66);
        }
        _seams.AddEnchant(target, enchant, 0, _spellRules.Focus(caster, hexMillis));
        return Text(line, target);
    }

    private SpellReport? ResistedEnchant(
        int target,
        int caster,
        int resistance,
        int enchant,
        int power,
        int resistedLine,
        int line)
    {
        // One value serves as both the success test and the enchantment's length. It starts from a
        // focused 180000 and Resist reduces it for the target.
        int resist = _spellRules.Focus(caster, 3 * 60000);
        resist = _specials.Resist(target, resistance, resist, caster);
        // The caster's trait adds a fifth plus 0 or 1, e.g. 100000 becomes 120000 or 120001 if
        // Next(2) yields 0 or 1. The target's trait below then takes a fifth of that result off.
        if (_sheet.HasTrait(caster, 4))
        {
            // The caster's trait: 6/5ths of the time.
            resist += _random.Next(2) + resist / 5;
        }
        if (_sheet.HasTrait(target, 47))
        {
            // The target's trait takes a fifth off.
            resist -= _random.Next(2) + resist / 5;
        }
        // This check comes before the death check, so a dead target can still report the resisted
        // line.
        if (resist <= 0)
        {
            return Text(resistedLine, target);
        }
        if (_table[target].DeathState != 0)
        {
            return null;
        }
        // The enchantment runs for the resisted value, so a strong resistance both lowers the odds
        // of success and shortens the effect.
        _seams.AddEnchant(target, enchant, power, resist);
        return Text(line, target);
    }

    private SpellReport? Shadow(int target, int caster)
    {
        // A creature whose AI flags carry the 256 bit refuses Shadow with its own line instead of
        // being enchanted.
        if ((_table[target].AiFlags & CannotEnchantFlag) != 0)
        {
            return Text(LineShadowRefused, target);
        }
        _seams.AddEnchant(target, 3, 0, _spellRules.Focus(caster, 300000));
        return Text(LineShadow, target);
    }

    private SpellReport? NegateMagic(int target)
    {
        // Strips every enchantment, whoever cast it, and always reports the line.
        _seams.RemoveAllEnchantments(target);
        return Text(LineNegateMagic, target);
    }

    private SpellReport? Freeze(int target, int caster, int at)
    {
        // The damage lands first, then the affliction; only the affliction's result, which is
        // null, is returned.
        Strike(
            target,
            caster,
            at,
            Focused(caster, new Dice(2, 5, 2)),
            11,
            6);
        // The duration is rolled, multiplied by MonsterSpells, then focused, e.g. a roll of 14
        // gives Focus(caster, 14000).
        return Afflict(
            target,
            caster,
            at,
            3,
            _spellRules.Focus(caster, MonsterSpells * _damage.Roll(new Dice(2, 5, 10))),
            3);
    }

    private SpellReport? Banish(int target)
    {
        // Handing the target to the seam is the whole effect; no line is reported here.
        _seams.Banish(target);
        return null;
    }

    private SpellReport? Gate(int target)
    {
        _seams.TeleportToPortal(target);
        return null;
    }

    private SpellReport? PryTheBox(int caster, int target, int skill, int how)
    {
        // The seam gets one more than the casting skill, so skill 0 still pries at 1. how is 0 for
        // Pry and 1 for Disarm Trap.
        _seams.PryTheBox(
            caster,
            target,
            skill + 1,
            how);
        return null;
    }

    private SpellReport? VenomBite(int target, int caster, int skill)
    {
        // The poison strength grows with the caster's focus.
        int poison = _spellRules.Focus(caster, 2);
        // Focus of a base 2 sets the bonus over that base, e.g. skill 3 with Focus returning 5
        // gives strength 3 + 1 + 3 = 7.
        _seams.Poison(target, caster, skill + 1 + (poison - 2), 15);
        return null;
    }

    private SpellReport? CallOfHome(int target, int caster)
    {
        // Only a party member in the caster's group, while Spoke is 0, 3 or 11, is sent home. Any
        // other case reports the nothing line.
        bool away = target >= 0 && target < 6;
        if (away &&
            (_spellWorld.Spoke is 0 or 3 or
            11) &&
            _table[target].Group == _table[caster].Group)
        {
            // The return flag and the member's current position are stored so the trip home can
            // come back here.
            _spellWorld.PortalHomeReturn[target] = 1;
            _spellWorld.PortalHome[target] =
                _table[target].Position;
            // The destination town is read with the caster's index, and switching GameState is
            // what starts the trip.
            _spellWorld.TownNumber = _spellWorld.MemberHomeTown[caster];
            _spellWorld.GameState = GameStateGoHome;
            return null;
        }
        else
        {
            return Text(LineNothing, -1);
        }
    }

    private SpellReport? CreatePortal(int target, int caster)
    {
        // Spoke 12 allows no portal; anywhere else Planted tries to set one.
        return _spellWorld.Spoke == SpokeNoPortal ?
            Text(LineNothing, -1) :
            Planted(target, caster);
    }

    private SpellReport? Planted(int target, int caster)
    {
        // Only a party caster may plant a portal; any other caster gets nothing and no line.
        if (caster < 0 ||
            caster >= 6)
        {
            return null;
        }
        // One portal slot per spoke, indexed by the current Spoke, so a new cast on the same spoke
        // overwrites the old base.
        _spellWorld.PortalBase[_spellWorld.Spoke] = _table[target].Position;
        _spellWorld.PortalFlag[_spellWorld.Spoke] = 1;
        return Text(LinePortalSet, -1);
    }

    private SpellReport? BreathOfAir(int caster, int at)
    {
        // The caster pays half its hit points, e.g. 15 becomes 7. A caster at 1 or less is refused
        // before any cost, so the party effect only follows a payment.
        if (caster < 0 ||
            _table[caster].HitPoints <= 1)
        {
            return null;
        }
        Physics.Creature creature = _table[caster];
        creature.HitPoints = (short)(creature.HitPoints / 2);
        if (creature.HitPoints < 1)
        {
            creature.HitPoints = 1;
        }
        return PartyEffect(caster, at, 3);
    }

    private SpellReport? BloodToGold(int caster)
    {
        // Costs one point of maximum hit points per cast; a caster whose maximum is 1 or less is
        // refused, so the maximum never drops below 1.
        if (caster < 0)
        {
            return Text(LineNothing, -1);
        }
        Physics.Creature creature = _table[caster];
        if (creature.InUse == 0 ||
            creature.DeathState != 0 ||
            creature.MaxHitPoints <= 1)
        {
            return Text(LineNothing, -1);
        }
        // Current hit points are then capped to the new maximum, e.g. 20 of 20 becomes 19 of 19.
        creature.MaxHitPoints--;
        if (creature.HitPoints > creature.MaxHitPoints)
        {
            creature.HitPoints = creature.MaxHitPoints;
        }
        // A party member's stored maximum and member hit points are updated to match the creature
        // slot.
        if (caster < 6)
        {
            _spellWorld.MemberMaxHitPoints[caster] = creature.MaxHitPoints;
            creature.MemberHitPoints = creature.HitPoints;
        }
        // The 50 passed here is the gold granted per cast.
        _seams.GoldTold(caster, 50);
        _seams.StateTold(caster);
        return Text(LineBloodToGold, caster);
    }

    private SpellReport? FaceOfDeath(int target, int caster)
    {
        (SlayLine undead_line, SlayLine life_line) = _spellRules.Slay(target, caster, true);
        // Slay can give an undead line and a life line; each one that is not None is logged here,
        // rather than returned, so both can appear.
        if (undead_line != SlayLine.None)
        {
            _seams.Log.Report(
                new SpellReport(SpellLineKind.Slay, (int)undead_line, target, 0));
        }
        if (life_line != SlayLine.None)
        {
            _seams.Log.Report(new SpellReport(SpellLineKind.Slay, (int)life_line, target, 0));
        }
        // Messages are shown at once and null is returned, so Hit adds nothing after them.
        _seams.Log.ShowMessages();
        return null;
    }

    private SpellReport? Lifesteal(int caster, int target, int at)
    {
        // Zero dice mean no area hit. They stay zero when the caster is missing, unused or dead
        // before casting.
        Dice dice = new Dice(0, 0, 0);
        bool wrote_hurt = false;
        if (caster >= 0 &&
            _table[caster].InUse != 0 &&
            _table[caster].DeathState == 0)
        {
            // Half the caster's current hit points, split into sevens. For example, 20 gives
            // Dice(2, 7, 8), and the caster takes Count * Sides = 14. 5 gives Dice(1, 5, 0) and a
            // hurt of 5.
            int half = _table[caster].HitPoints / 2;
            // The half given in seven-sided dice: sevens at best, or
            // the remainder as one smaller die.
            dice = half <= 7 ?
                new Dice(1, half, 0) :
                new Dice(half / 7, 7, half % 7 + half / 7);
            // A plain, unresisted hit on the caster: HeatHit's own
            // CastHit, so its wound — and anything it kills — lands
            // first (the spell timing).
            _steps.Hurt(
                caster,
                dice.Count * dice.Sides,
                -1,
                4,
                0);
            // Read straight after the hurt, before anything else can write a line, and kept for
            // the effect line returned at the end.
            wrote_hurt = _steps.HurtWroteLine();
            if (_table[caster].DeathState != 0)
            {
                // Nothing to steal from the dead: the radial hurt
                // does not follow (C zeroes its dice fields).
                Dice cleared = dice;
                // Only Count is cleared; that is what the check below tests.
                cleared = cleared with { Count = 0 };
                dice = cleared;
            }
        }
        // The area hit uses the same dice as the caster's loss, centred on the impact with effect
        // -1.
        if (dice.Count > 0)
        {
            // The stolen life struck each other creature in its
            // circle, without the showing.
            Radial(
                caster,
                target,
                at,
                3 * PartyRadius / 8,
                5 * PartyRadius / 16,
                dice,
                0,
                0,
                -1);
        }
        // Reports an effect line naming the caster only if the self-hurt wrote one.
        return HurtLine(wrote_hurt, caster);
    }

    private SpellReport? LevelledAffliction(int target, int caster, int at, int level)
    {
        // A strike at the level's dice, then the level's affliction.
        Strike(
            target,
            caster,
            at,
            _damage.Roll(LevelDice(level)),
            0,
            9);
        // The level sets both the sides and the bonus, e.g. level 4 rolls Dice(5, 9, 8), times
        // MonsterSpells, with no focus.
        return Afflict(
            target,
            caster,
            at,
            9,
            MonsterSpells * _damage.Roll(new Dice(5, level + 5, 2 * level)),
            9);
    }

    private SpellReport? PoisonedStrike(int target, int caster, int at, int level)
    {
        // A strike at the level's dice, then poison.
        Strike(
            target,
            caster,
            at,
            _damage.Roll(LevelDice(level)),
            0,
            9);
        // The poison is fixed at strength 1 and 30, whatever the level.
        _seams.Poison(target, caster, 1, 30);
        return null;
    }

    private SpellReport? ShapeAll(int target)
    {
        // A creature target reports the no-shape line; only a party member starts the chain.
        if (target >= 6)
        {
            return Text(LineNoShapeCreature, target);
        }
        // The struck member is changed unconditionally; the others are checked one by one below.
        _seams.Polymorph(target, 1);
        for (int i = 0; i < _world.Party.Count; i++)
        {
            int member_bad = _world.Party[i];
            // Every other in-use member of the world's party whose WisdomTest is 0 is changed too.
            // The world party entry serves as both the creature slot and the party index.
            if (member_bad != target &&
                _table[member_bad].InUse != 0 &&
                _party[member_bad].WisdomTest == 0)
            {
                _seams.Polymorph(member_bad, 1);
            }
        }
        return null;
    }

    private SpellReport? ShapeBack(int target)
    {
        // Only party members can be turned back; a creature target gets a line instead.
        if (target >= 6)
        {
            return Text(LineNoShapeMember, target);
        }
        // A member whose WisdomTest is 0 is left as it is and gets no line.
        if (_party[target].WisdomTest != 0)
        {
            _seams.Polymorph(target, 0);
        }
        return null;
    }

    /// <summary>
    /// CreatureShape (xfight.c): the casting creature takes the Tile 119
    /// shape.
    /// </summary>
    private SpellReport? CreatureShape(int caster)
    {
        // A negative caster is ignored.
        if (caster < 0)
        {
            return null;
        }
        else if (caster < 6)
        {
            // A party caster gets the member line instead of changing shape.
            return Text(LinePolymorphMember, caster);
        }
        else if (_table[caster].InUse == 0 || _table[caster].DeathState >= 3)
        {
            return null;
        }
        else
        {
            // Only a creature slot in use with DeathState below 3 changes shape.
            _seams.PolymorphTold(caster, 3, 119);
            return null;
        }
    }

    /// <summary>
    /// CreatureShapeHeals (xfight.c): the Tile 71 shape, showing Tile 72's
    /// effect, with Heal for maximum.
    /// </summary>
    private SpellReport? CreatureShapeHeals(int caster)
    {
        // Shows effect 72 on the caster, changes its shape, then heals it in full; Heal's line
        // result is discarded.
        if (caster < 0 || _table[caster].InUse == 0)
        {
            return null;
        }
        else
        {
            // The effect is both started by the caster and aimed at the caster.
            _seams.StartEffect(caster, caster, 72);
            _seams.PolymorphTold(caster, 4, 71);
            _spellRules.Heal(caster, FullHeal, false);
            return null;
        }
    }

    /// <summary>
    /// CreatureShapeUnenchanted (xfight.c): the Tile 71 shape and all
    /// enchantments off.
    /// </summary>
    private SpellReport? CreatureShapeUnenchanted(int caster)
    {
        // Changes the shape first, then strips every enchantment the caster has.
        if (caster < 0 || _table[caster].InUse == 0)
        {
            return null;
        }
        else
        {
            // Same tile as CreatureShapeHeals but a different shape mode, and no heal.
            _seams.PolymorphTold(caster, 5, 71);
            _seams.RemoveAllEnchantments(caster);
            return null;
        }
    }

    private SpellReport? JoinSpirit(int target)
    {
        // Only a target in use joins; both seam calls happen in this order and give no line here.
        if (_table[target].InUse != 0)
        {
            _seams.SpiritJoinTold(target);
            _seams.JoinWithSpirit(target);
        }
        return null;
    }

    private SpellReport? Summoned(int caster, int kind, int count)
    {
        // Fixed kind and count with mode 1. Summon below passes 0, and Companion passes 2.
        return _seams.Summon(caster, kind, count, 1);
    }

    /// <summary>
    /// A caster with no type counts as not above the level, so it gets the weak company. For
    /// example, Creature1020 at level 12 calls 3 of kind 74, otherwise 2 of kind 1.
    /// </summary>
    private SpellReport? StrongSummon(
        int caster,
        (int Kind, int Number) strong,
        (int Kind, int Number) weak)
    {
        // A caster above the plenty level calls the strong company,
        // else the weak one.
        return _table[caster].Type is { } creature_type &&
            creature_type.Level > LevelPlenty ?
            Summoned(caster, strong.Kind, strong.Number) :
            Summoned(caster, weak.Kind, weak.Number);
    }

    private SpellReport? ManaFood(int target, int percent, int line)
    {
        // The percentage is both applied by the seam and shown as the line's amount; 0 uses the
        // separate none line.
        _seams.ManaFood(target, percent);
        return Text(line, target, percent);
    }

    private SpellReport? KindAffliction(int target, int caster)
    {
        Physics.Creature creature = _table[target];
        // Only a living, in-use creature outside the party whose Kind is 23 or 347 is afflicted;
        // every other target gets nothing.
        return creature.InUse == 0 ||
            creature.DeathState != 0 ||
            target < 6 ||
            creature.Kind is not (23 or
            347) ?
            null :
            WickedlyAfflicted(target, caster);
    }

    private SpellReport? WickedlyAfflicted(int target, int caster)
    {
        // Fixed duration of 10 * 60000 with affliction argument 0; no line is reported.
        _seams.Afflict(target, caster, 0, 10 * 60000);
        return null;
    }

    private SpellReport? Companion(int target)
    {
        // Only a party target may call the companion. If kind 147 already exists, a line says so
        // instead of summoning a second one.
        return target < 0 || target >= 6 ?
            null :
            _seams.CreatureExists(147) ?
            Text(LineCompanionThere, target) :
            _seams.Summon(target, 147, 1, 2);
    }

    // Kind tables by tier; some tiers pick among kinds at random.

    private int SummonCreatureKind(int tier)
    {
        // Tier 1 and below, 2, 4 and 5 or more each pick between two kinds on a coin flip; tier 3
        // is fixed.
        return tier switch
        {
            <= 1 => _random.Next(2) != 0 ?
                6 :
                259,
            2 => _random.Next(2) != 0 ?
                188 :
                258,
            3 => 173,
            4 => _random.Next(2) != 0 ?
                143 :
                170,
            _ => _random.Next(2) != 0 ?
                242 :
                283,
        };
    }

    private int SummonUndeadKind(int tier)
    {
        // Tiers 3 and 4 first try a one-in-three pick and otherwise flip between two kinds.
        return tier switch
        {
            <= 1 => 1,
            2 => 329,
            3 => _random.Next(3) == 0 ?
                200 :
                _random.Next(2) != 0 ?
                3 :
                7,
            4 => _random.Next(3) == 0 ?
                163 :
                _random.Next(2) != 0 ?
                281 :
                268,
            _ => _random.Next(2) != 0 ?
                230 :
                228,
        };
    }

    private int SummonFiendKind(int tier)
    {
        // Mostly one kind per tier; only tier 5 flips between two. Tier 6 and above, reachable
        // with top 6, share the last kind.
        return tier switch
        {
            <= 1 => 75,
            2 => 343,
            3 => 279,
            4 => 307,
            5 => _random.Next(2) != 0 ?
                340 :
                350,
            _ => 342,
        };
    }

    private SpellReport? Summon(
        int caster,
        Func<int, int> kindOf,
        int top,
        ReadOnlySpan<int> limits,
        int skill)
    {
        // The tier: skill capped at the strongest and at least one,
        // then down one at a time on a coin flip.
        int tier = Math.Min(skill, top);
        // Skill 0 or less still summons at tier 1.
        if (tier < 1)
        {
            tier = 1;
        }
        // Each flip of 0 drops one tier, so high tiers are progressively rarer, e.g. skill 4 stays
        // at tier 4 only if the first flip is not 0.
        while (tier > 1 && _random.Next(2) == 0)
        {
            tier--;
        }
        // Tiers 1 and 2 start from two creatures; higher tiers start from one.
        int number = tier < 3 ? 2 : 1;
        // Each tier the skill stands above the final tier gives one more coin flip for an extra
        // creature. For example, skill 4 that fell to tier 2 gets two flips, giving 2 to 4.
        for (int i = skill; i > tier; i--)
        {
            if (_random.Next(2) == 0)
            {
                number++;
            }
        }
        // The count is clamped between 1 and the table's cap for the tier, e.g. tier 1 in
        // SummonLimitA is capped at 7.
        number = number < 1 ? 1 : (number > limits[tier] ? limits[tier] : number);
        // The kind is drawn for the final tier only now, so its random pick comes after the tier
        // and count flips.
        return _seams.Summon(caster, kindOf(tier), number, 0);
    }
}
