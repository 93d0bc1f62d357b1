using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Core.Fight;

/// <summary>
/// The special attacks a landed blow carries, the poison they and the other poisoners give, and
/// the resistance every spell and special is cut by. A weapon's special (its item kind's
/// <see cref="ItemKind.Specials"/>) fires on its chance in a hundred; its kind is one of the
/// effect kinds the combat text names, and each fired special is reported as an Effect line.
/// </summary>
public sealed class SpecialAttacks
{
    // The effect kinds of a weapon special are the ones the Effect lines read (FightText's). Kind 0
    // is an empty entry; the kinds not named there do nothing.
    private const int NoSpecial = 0;

    // A special's chance is out of a hundred, and its durations are in seconds.
    private const int ChanceDie = 100;
    private const int MsPerSecond = 1000;

    /// <summary>The poison period every poisoner passes: 30 seconds.</summary>
    private const int PoisonUnit = 30;

    /// <summary>The poison clock runs in ten-thousandths of a second (Mgc_Poison's tick).</summary>
    private const int PoisonClockPerSecond = 10000;

    /// <summary>A resistance of this or more turns the whole amount away.</summary>
    private const int FullResistance = 100;

    private readonly CreatureTable _table;
    private readonly Party _party;
    private readonly IReadOnlyList<ItemKind> _items;
    private readonly BlowLanding _landing;
    private readonly CreatureDecisions _decisions;
    private readonly GameRandom _random;
    private readonly IFightSeams _seams;

    public SpecialAttacks(CreatureTable table, Party party, IReadOnlyList<ItemKind> items,
        BlowLanding landing, CreatureDecisions decisions, FightFlags flags, GameRandom random,
        IFightSeams seams)
    {
        _table = table;
        _party = party;
        _items = items;
        _landing = landing;
        _decisions = decisions;
        _random = random;
        _seams = seams;
    }

    /// <summary>
    /// The protection a member holds beyond the resistances of its record: a member with the
    /// fear-resisting trait turns every fear away.
    /// </summary>
    public static int MemberResist(PartyMember member, int kind) =>
        kind == FightText.Fear && member.HasTrait(Trait.GraveBind)
            ? FullResistance - member.Resistances[kind]
            : 0;

    /// <summary>
    /// An amount (damage, a duration or a chance) cut by the victim's resistance of the kind, in
    /// percent: a member's record and its own protection, a creature's own resistances. A kind
    /// outside the sixteen resistances is not resisted.
    /// </summary>
    public int Resist(int victim, int kind, int amount, int by)
    {
        if (kind < 0 || kind >= InventoryItem.ResistanceCount)
            return amount;
        int resistance = victim < Party.Size && _party[victim] is PartyMember member
            ? member.Resistances[kind] + MemberResist(member, kind)
            : _table[victim].Resistances[kind];
        if (resistance >= FullResistance)
            return 0;
        if (resistance <= 0)
            return amount;
        // 60 against 30 percent leaves 60 - 18 = 42.
        return amount - amount * resistance / FullResistance;
    }

    /// <summary>
    /// Poisons a living victim: a stronger poison replaces a weaker one, and the period, in
    /// seconds, restarts the poison clock. <c>false</c> when nothing took.
    /// </summary>
    public bool Poison(int victim, int by, int strength, int unit)
    {
        Creature c = _table[victim];
        if (c.InUse == 0 || c.DeathState != 0 || strength <= 0)
            return false;
        if (strength > c.Afflictions[Affliction.PoisonStrength])
            _decisions.SetAffliction(victim, (int)Affliction.PoisonStrength, strength);
        int period = unit * PoisonClockPerSecond;
        _decisions.SetAffliction(victim, (int)Affliction.PoisonPeriod, period);
        _decisions.SetAffliction(victim, (int)Affliction.PoisonClock, period);
        _seams.StateTold(victim);
        return true;
    }

    /// <summary>
    /// A landed blow's specials: each one of the weapon's (or, from a missile, the ammunition's)
    /// fires on its chance against a victim still standing, and takes a base plus a random span
    /// of seconds.
    /// </summary>
    public void Strike(int victim, int attacker, int weapon, bool missile)
    {
        if (weapon < 0 || weapon >= _items.Count)
            return;
        foreach (WeaponSpecial special in _items[weapon].Specials)
        {
            Creature c = _table[victim];
            // A special that killed or stoned the victim stops the ones after it.
            if (c.InUse == 0 || c.DeathState != 0 || c.HitPoints <= 0 || _landing.Invulnerable(victim, 0))
                return;
            if (special.Kind == NoSpecial || _random.Next(ChanceDie) >= special.Chance)
                continue;
            int amount = special.Bonus + _random.Next(special.Amount);
            Fire(victim, attacker, special.Kind, amount);
        }
    }

    private void Fire(int victim, int attacker, int kind, int amount)
    {
        Creature c = _table[victim];
        int report = 0;
        switch (kind)
        {
            case FightText.Stun:
            case FightText.Daze:
            {
                // Stunned is held fast, dazed put to sleep; both stand still for the time.
                int ms = Resist(victim, kind, amount * MsPerSecond, attacker);
                if (ms <= 0) return;
                Affliction held = kind == FightText.Stun ? Affliction.Paralyzed : Affliction.Asleep;
                _decisions.SetAffliction(victim, (int)held, c.Afflictions[held] + ms);
                _seams.Disable(victim, ms);
                break;
            }
            case FightText.Fear:
            {
                int ms = Resist(victim, kind, amount * MsPerSecond, attacker);
                if (ms <= 0) return;
                _decisions.SetAffliction(victim, (int)Affliction.Frightened,
                    c.Afflictions[Affliction.Frightened] + ms);
                break;
            }
            case FightText.Poisons:
                if (!Poison(victim, attacker, Resist(victim, kind, amount, attacker), PoisonUnit)) return;
                break;
            case FightText.Stone:
                if (!_seams.Petrify(victim, attacker, 0)) return;
                // The line tells a stoned victim from one that resisted.
                report = c.DeathState == DeathStates.Stone ? 1 : 0;
                break;
            case FightText.Slay:
                (SlayLine struck, _) = _seams.Slay(victim, attacker, 0);
                if (struck == SlayLine.None) return;
                report = (int)struck;
                break;
            case FightText.ManaDrain:
                _seams.DrainMana(victim, Resist(victim, kind, amount, attacker));
                break;
            default:
                return;
        }
        _seams.StateTold(victim);
        _seams.Log.Report(new FightReport(FightLine.Effect, victim, attacker, 0, 0, kind, report));
    }
}
