using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Missiles;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Walking;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Fight;

/// <summary>
/// The fight's deeds wired as one piece. It holds what the spells and deeds touch - the
/// party, the sheet, the weapon choice, the bookkeeping, the fight's spell rules, the
/// enchantments - so they all reach the same table.
/// </summary>
public sealed class FightDeeds
{
    public SpellLineWorld LineWorld { get; } = new();
    public Enchantments Enchantments { get; }
    public CastSpellQueue CastQueue { get; }
    public Party Party { get; }
    public Summoning Summons { get; }
    public CharacterSheet Sheet { get; }
    public WeaponChoice Weapons { get; }
    public KillBookkeeping Bookkeeping { get; }
    public SpellRules Spells { get; }
    public SpellCasting Casting { get; }
    public Deeds Theft { get; }
    public UseDeeds Use { get; }
    public AirSupply Air { get; }
    public ChargeRules? Charges { get; }
    public SpellEffects Effects { get; }
    public SpellLines Lines { get; }
    public SpellCollide Collide { get; }
    /// <summary>Launches flown missiles.</summary>
    public MissileLauncher Launcher { get; }
    private readonly PortedSpellEffects _placed;

    public FightDeeds(Fight fight, CreatureTable table, ObjectWorld world, Party party,
        IReadOnlyList<ItemKind> items, IReadOnlyList<SpellFacts> spells, WorldStates states,
        FightSounds sounds, CreatureDecisions decisions, PartyMotion motion, SpellWorld spellWorld,
        GameRandom random, IFightSeams seams, IFightDeedWorldSeams deedSeams,
        ISpellWorldSeams effectSeams, QUAVIRA.Core.Walking.TargetSearch targets,
        ISpellHelperWorldSeams helpers, ISpellLineSeams lineSeams,
        MissileParts? missiles = null, ChargeParts? charges = null,
        SummonParts? summons = null)
    {
        Party = party;
        Enchantments = new Enchantments(table, world, spellWorld, fight.Book, seams, deedSeams);
        CastQueue = new CastSpellQueue(table, spells, fight.Queue, fight.Rules);
        // This wraps CastQueue and Enchantments, so both must exist first; the inventory is null
        // when no charge parts are given.
        PortedDeedSeams deedPorts = new(deedSeams, CastQueue, Enchantments, charges?.Inventory);
        Sheet = new(table, party);
        Air = new(table, party, Sheet);
        Weapons = new(table, world, party, items, deedPorts);
        Bookkeeping = new(table, world, party, fight.Book, states, deedPorts);
        // Spells must be built before Casting, Use, Lines, Effects and Collide, which all take it.
        Spells = new(table, party, spells, fight.Rules, fight.Specials, fight.Landing,
            Sheet, fight.Flags, fight.Book, sounds, random, seams, deedPorts, fight);
        Casting = new(table, party, spells, fight.Rules, fight.Queue, Spells, states,
            random, seams, deedPorts);
        Theft = new(table, world, party, items, fight.Rules, fight.Queue, fight.Landing,
            Sheet, fight.Book, Bookkeeping, decisions, random, seams, deedPorts);
        Use = new(table, world, party, items, spells, fight.Rules, fight.Queue,
            Sheet, Bookkeeping, Spells, random, seams, deedPorts);
        // Summons stays unset without summon parts; only then are the line seams wrapped to reach
        // the summoning.
        if (summons is not null)
        {
            Summons = new Summoning(table, world, summons.Terrain, summons.State, summons.Trig,
                fight.Damage, summons.RulesHere, summons.Seams);
            // The seams are swapped before Lines is built, so the spell lines see the summoning.
            lineSeams = new PortedLineSeams(lineSeams, Summons);
        }
        Lines = new SpellLines(table, party, world, spellWorld, LineWorld, fight.Book, fight.Rules,
            Spells, fight.Specials, fight.Landing, decisions, Sheet, random, seams, lineSeams);
        Effects = new SpellEffects(table, world, party, targets, spellWorld, Spells,
            fight.Specials, fight.Landing, fight.Damage, Sheet, decisions, Enchantments,
            fight.Book, sounds, random, seams, fight, deedPorts, effectSeams,
            new PortedSpellHelperSeams(helpers, Air));
        // This needs Effects, Enchantments and Lines built first, and must exist before Collide,
        // which is handed it.
        _placed = new PortedSpellEffects(effectSeams, world, Effects, Enchantments, Lines);
        Collide = new SpellCollide(table, party, spells, world, motion, spellWorld, Spells,
            fight.Specials, fight.Damage, Sheet, random, fight, _placed);
        // Launcher stays unset without missile parts.
        if (missiles is not null)
        {
            // An object sweep exists only when a collider is supplied.
            LevelObjectSweep? sweep = missiles.Collider is { } collider ? new(table, world, collider) : null;
            // Missile hits are routed back through SpellHitsAt, so they resolve at the point where
            // they land.
            PortedMissileSeams missileSeams = new(missiles.Seams, fight, Spells, sweep, missiles.ItemDeeds, SpellHitsAt);
            MissileFlight flight = new(missiles.Table, table, world, items, random,
                missiles.Trig, new ModelSweep(table, world, random, missileSeams), missiles.RulesHere,
                missileSeams);
            Launcher = new MissileLauncher(table, flight);
        }
        // Charges stays null without charge parts; it needs Weapons built first.
        if (charges is not null)
            Charges = new ChargeRules(items, table, charges.Party, charges.Inventory, Weapons,
                random, charges.Seams);
    }

    /// <summary>Resolves one spell's effects at a given hit point.</summary>
    public void SpellHitsAt(int spell, int caster, int target, Vec3 place)
    {
        // Collide was built around _placed, so the point must be stored before Hit runs. It is
        // never cleared and stays until the next call.
        _placed.Landing = place;
        Collide.Hit(spell, caster, target, -2);
    }

    /// <summary>Resolves one spell landing on a target.</summary>
    public void SpellHits(int spell, int caster, int target, int at) => Collide.Hit(spell, caster, target, at);
}

/// <summary>
/// The parts a missile flight is assembled of - the missile table, the trig tables, the
/// missile world's seams and an optional object collider and item deeds.
/// </summary>
public sealed record MissileParts(MissileTable Table, TrigTables Trig, bool RulesHere,
    IMissileWorldSeams Seams, ObjectCollider? Collider = null, ItemDeeds? ItemDeeds = null);

/// <summary>
/// The parts the charge rules are assembled of - the party members, an inventory and the
/// charge seams.
/// </summary>
public sealed record ChargeParts(IReadOnlyList<PartyMember> Party, Inventory Inventory,
    IChargeSeams Seams);

/// <summary>
/// The parts the summoning is assembled of - the terrain, the conjure state, the trig
/// tables and the summon seams.
/// </summary>
public sealed record SummonParts(Func<TerrainTiles?> Terrain, ConjureState State, TrigTables Trig,
    bool RulesHere, ISummonSeams Seams);
