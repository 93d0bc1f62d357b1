using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Text;

/// <summary>Where the fight's words come from.</summary>
public interface IFightNames
{
    /// <summary>A party member's name.</summary>
    string MemberName(int member);

    /// <summary>A template's name, or null for an unloaded template record.</summary>
    string? TemplateName(int mon);

    /// <summary>A known kind's name.</summary>
    string KindName(int kind);

    /// <summary>A not-known kind's name.</summary>
    string KindUnknownName(int kind);

    /// <summary>A member's own item name, null if there is none.</summary>
    string? OwnItemName(int member, int slot);

    /// <summary>A property item's name.</summary>
    string PropName(int slot);

    /// <summary>A spell's name.</summary>
    string SpellName(int row);

    /// <summary>The record names summoned things read from, or null.</summary>
    IReadOnlyDictionary<int, string>? RecordNames => null;

    /// <summary>A combat line that replaces the death line, or 0.</summary>
    int DamageSurvivalLine => 0;
}

/// <summary>
/// The fight's words, composed from the combat string table.
/// </summary>
public sealed class FightText(StringTable strings, CreatureTable table, Party party,
    IReadOnlyList<ItemKind> items, IFightNames names)
{
    /// <summary>The article text lines.</summary>
    public const int ArticleBase = 3950;

    /// <summary>A weapon verb's text line base.</summary>
    public const int WeaponVerbBase = 3100;

    /// <summary>A parry word's text line base.</summary>
    public const int ParryWordBase = 3200;

    /// <summary>A shield word's text line base.</summary>
    public const int ShieldWordBase = 3300;

    /// <summary>The creature text line base.</summary>
    public const int CreatureTextBase = 5000;

    private const string Vowels = "AEIOUaeiou";

    // Effect kinds.
    internal const int Stun = 1;
    internal const int Daze = 5;
    internal const int Fear = 6;
    internal const int Poisons = 7;
    internal const int Stone = 8;
    internal const int Slay = 9;
    internal const int ManaDrain = 10;

    /// <summary>The effect that knocks a weapon to the floor.</summary>
    private const int Floor = 15;

    /// <summary>An item whose attacks are bites.</summary>
    private const byte StyleBite = 4;

    /// <summary>Claws.</summary>
    private const byte StyleClaw = 2;

    /// <summary>A stabbing weapon.</summary>
    private const byte StyleStab = 8;

    /// <summary>The bare fist.</summary>
    private const byte StylePunch = 64;

    /// <summary>The bare kick.</summary>
    private const byte StyleKick = 128;

    /// <summary>An own item: its own name.</summary>
    private const byte NamedItem = 12;

    /// <summary>The first stabbing action animation.</summary>
    private const int StabSequence = 56;

    private const int StabVariants = 4;

    /// <summary>A scroll's item category.</summary>
    private const int ScrollCategory = 15;

    /// <summary>The first ability row.</summary>
    private const int FirstAbility = 1000;

    /// <summary>The plain spell-cast line.</summary>
    private const int SpellCastLine = 38;

    /// <summary>The failed and spoiled cast suffixes.</summary>
    private const int FailedCastLine = 166;

    private const int SpoiledCastLine = 51;

    /// <summary>Any other ability's line.</summary>
    private const int OtherAbilityLine = 50;

    /// <summary>The charged cast line.</summary>
    private const int ChargedLine = 191;

    /// <summary>The ability-at-target line.</summary>
    private const int AbilityAtLine = 215;

    // The party's slots.
    private const int Members = 6;

    private string C(int k, params object[] args) => CFormat.Sprintf(strings.Combat(k), args);

    /// <summary>A spell's name.</summary>
    public string SpellName(int row) => names.SpellName(row);

    /// <summary>A creature text line formatted with a name.</summary>
    public string Spoke(int line, int mon) => CFormat.Sprintf(
        strings.Text(CreatureTextBase + line), MyName(mon));

    /// <summary>The creature text line on its own, no name.</summary>
    public string SpokeLine(int line) => strings.Text(CreatureTextBase + line);

    /// <summary>A member's name, else the template's name.</summary>
    public string MyName(int mon)
    {
        if (mon >= Members)
        {
            return names.TemplateName(mon) ?? strings.Combat(214);
        }

        return names.MemberName(mon);
    }

    /// <summary>A kind's name, its own slot's item name for a member.</summary>
    public string ItemName(int who, int kind, int slot)
    {
        if (who >= Members)
        {
            return names.KindName(kind);
        }

        PartyMember? member = party[who];
        // A missing member reads as no flags. Either bit of NamedItem (12) shows the item's own
        // name, falling back to the kind's name; with neither bit set the kind is shown as
        // unknown.
        int flags = member is null ? 0 : member.Items[slot].Flags;
        if ((flags & NamedItem) == 0)
        {
            return names.KindUnknownName(kind);
        }

        return names.OwnItemName(who, slot) ?? names.KindName(kind);
    }

    /// <summary>The article for a name: the first for a consonant-led name, else the second.</summary>
    public string Article(string name) =>
        name.Length != 0 && Vowels.IndexOf(name[0]) < 0 ? strings.Text(ArticleBase) : strings.Text(ArticleBase + 1);

    /// <summary>An attack string formatted with its target, else verbatim.</summary>
    public string AttackString(int target, string itemName)
    {
        // Splits at the last '$'. For "x$y", x fills the line and y follows after a space. "x$"
        // adds nothing, and a name with no '$' comes back unchanged.
        int order = itemName.LastIndexOf('$');
        if (order < 0)
        {
            return itemName;
        }

        string noun = itemName[..order];
        string kind = itemName[(order + 1)..];
        string name = MyName(target);
        string hit = target < Members
            ? C(62, noun, name)
            : C(63, noun, Article(name), name);
        return kind.Length == 0 ? hit : hit + " " + kind;
    }

    /// <summary>
    /// A fight report's lines.
    /// </summary>
    public IReadOnlyList<string> Fight(in FightReport r)
    {
        string name = MyName(r.Mon);
        switch (r.Line)
        {
            case FightLine.NoAmmunition:
                return [C(64, name)];
            case FightLine.Attack:
                return [C(70, name, AttackWords(in r))];
            case FightLine.Spoiled:
                return [C(r.Verb, name, strings.Combat(r.Special == Slay ? 203 : 204))];
            case FightLine.Death:
                return [DeathLine(r.Mon, name)];
            case FightLine.Effect:
                // Known effect kinds have their own lines. Any other kind from 0 to 240 is itself
                // the combat line, and kinds outside that range write nothing.
                return Effect(in r, name);
            case FightLine.Poisoned:
                // These four read the text table, not the combat table.
                return [CFormat.Sprintf(strings.Text(5058), name, r.Special)];
            case FightLine.PoisonKilled:
                return [CFormat.Sprintf(strings.Text(5059), name)];
            case FightLine.Crushed:
                return [CFormat.Sprintf(strings.Text(5060), name, r.Special)];
            case FightLine.Drowning:
                return [CFormat.Sprintf(strings.Text(5057), name, r.Special)];
            default:
                return [];
        }
    }

    /// <summary>
    /// The attack's words: a scroll's, a missile's, a bite, claw or bare-handed attack string,
    /// a special weapon's, or a weapon's verb and name.
    /// </summary>
    private string AttackWords(in FightReport r)
    {
        var item = items[r.Item];
        string noun = ItemName(r.Mon, r.Item, r.Slot);
        // The first match wins. Category 2 reads verbs from 3105 and weapon kind 1 from 3103, both
        // before a negative verb is checked.
        if (item.Category == 2)
        {
            return C(69, strings.Text(WeaponVerbBase + 5 + r.Verb), noun);
        }

        if (item.WeaponKind == 1)
        {
            return C(68, strings.Text(WeaponVerbBase + 3 + r.Verb), noun);
        }

        // Bites and claws are flagged in StyleB, kicks and punches in StyleA. These, or a negative
        // verb, turn the item name into an attack string.
        if (r.Verb < 0 || (item.StyleB & (StyleBite | StyleClaw)) != 0
            || (item.StyleA & (StyleKick | StylePunch)) != 0)
        {
            return AttackString(r.Target, noun);
        }

        if (r.Special != 0)
        {
            return C(161, noun);
        }

        string verb = strings.Text(WeaponVerbBase + r.Verb);
        if ((item.StyleB & StyleStab) == 0)
        {
            return C(67, verb, noun);
        }

        short action = table[r.Mon].ActionAnimation;
        return C(action is >= StabSequence and < StabSequence + StabVariants ? 66 : 65, verb, noun);
    }

    /// <summary>
    /// An effect's line by its kind.
    /// </summary>
    private IReadOnlyList<string> Effect(in FightReport r, string name) => r.Verb switch
    {
        Stun => [C(72, name)],
        Daze => [C(74, name)],
        Fear => [C(24, name)],
        Poisons => [C(71, name)],
        Stone => [C(r.Special != 0 ? 139 : 11, name)],
        ManaDrain => [C(219, name)],
        Floor => [C(210, name)],
        Slay => SlayText((SlayLine)r.Special, name),
        _ => r.Verb is >= 0 and < 241 ? [C(r.Verb, name)] : [],
    };

    /// <summary>
    /// A blow's lines: its outcome, a death line, the effects, a broken armor's line, and a
    /// broken weapon's line. A missile's death line comes before its effects.
    /// </summary>
    public IReadOnlyList<string> Blow(in BlowMessage m, int attacker, int defender,
        int weapon, bool missile, IReadOnlyList<string>? effects = null, bool hurtWroteLine = false,
        int brokenArmor = 0)
    {
        string attack = MyName(attacker);
        string name = MyName(defender);
        // Missile lines sit 11 above melee ones: a hit reads 85 in melee and 96 from a missile.
        int offset = missile ? 11 : 0;
        string line;
        switch (m.Line)
        {
            case BlowLine.OutOfReach:
                return [C(missile ? 89 : 76, attack)];
            case BlowLine.Unhurt:
                return [m.Variant < 0 ? C(85, name, m.Amount)
                    : C(77 + offset, name,
                        strings.Text(ParryWordBase + m.Variant))];
            case BlowLine.AlreadyDead:
                return [C(missile ? 90 : 78, name)];
            case BlowLine.TooClose:
                return [C(79, attack)];
            case BlowLine.Miss:
            case BlowLine.MissedByMode:
                // MissedByMode reads 87 whether or not the blow was a missile.
                return [C(m.Line == BlowLine.MissedByMode ? 87
                    : missile ? 92 : 80, attack)];
            case BlowLine.ShieldBlocks:
                line = C(82 + offset, name,
                    strings.Text(ShieldWordBase + m.Variant));
                break;
            case BlowLine.Parried:
                line = C(83 + offset, name,
                    strings.Text(ParryWordBase + m.Variant));
                break;
            case BlowLine.NoDamage:
                line = C(84 + offset, name);
                break;
            case BlowLine.Hit:
                line = C(85 + offset, name, m.Amount);
                break;
            case BlowLine.HitNothing:
                line = C(86 + offset, name);
                break;
            default:
                return [];
        }

        var lines = new List<string> { line };
        // A death line is written only when hurtWroteLine is set. A missile's death comes straight
        // after the outcome, while a melee death waits until after the effects and the broken
        // armor.
        string? death = hurtWroteLine ? DeathLine(defender, name) : null;
        if (missile && death is not null)
        {
            lines.Add(death);
            death = null;
        }

        lines.AddRange(effects ?? []);
        if (brokenArmor != 0)
        {
            // Broken armor is always named as an unknown kind.
            lines.Add(C(75, name, names.KindUnknownName(brokenArmor)));
        }

        if (death is not null)
        {
            lines.Add(death);
        }

        if (m.WeaponBroke)
        {
            // A member's broken weapon is named as an unknown kind, a creature's by its known
            // name.
            lines.Add(C(81, attack,
                attacker < Members ? names.KindUnknownName(weapon) : names.KindName(weapon)));
        }

        return lines;
    }

    /// <summary>A death line: the survival line if set, else a member's or a monster's.</summary>
    private string DeathLine(int mon, string name) => C(
        names.DamageSurvivalLine != 0 ? names.DamageSurvivalLine
            : mon < Members ? 0 : 1, name);

    /// <summary>
    /// A death line on its own.
    /// </summary>
    public string DamageLine(int mon) => DeathLine(mon, MyName(mon));

    /// <summary>
    /// A stealing or hiding deed's line.
    /// </summary>
    public IReadOnlyList<string> Deed(in DeedReport r)
    {
        string actor = MyName(r.Mon);
        // Noticed and failed steals shift by victim: +0 for a member, +2 for a creature with a
        // species, +4 otherwise. So a noticed steal reads 103, 105 or 107.
        int pair = r.Victim < Members ? 0 : table[r.Victim].Species != 0 ? 2 : 4;
        int line = r.Line switch
        {
            DeedLine.Stealing => 98,
            DeedLine.StealVictimBusy => 99,
            DeedLine.StealVictimDown => 100,
            DeedLine.StealOutOfReach => 101,
            DeedLine.StolenFromMember => 102,
            DeedLine.StealNoticed => 103 + pair,
            DeedLine.StealFailed => 104 + pair,
            DeedLine.Hidden => 167,
            DeedLine.HideFailed => 168,
            _ => -1,
        };
        // Deeds with no line write nothing.
        return line < 0 ? [] : [C(line, actor)];
    }

    /// <summary>Using an item: reading a scroll, a member's line, or a monster's.</summary>
    public IReadOnlyList<string> Use(int mon, int item, int slot, UseLine line)
    {
        string noun = ItemName(mon, item, slot);
        int verb = items[item].Category == ScrollCategory
            ? 224
            : mon < Members ? 52 : 53;
        return [C(verb, MyName(mon), noun)];
    }

    /// <summary>
    /// A member's special deed, resisted or not.
    /// </summary>
    public IReadOnlyList<string> SpecialDeed(int mon, int deed, SpecialDeedLine line)
    {
        if ((uint)deed > 2u)
        {
            return [];
        }

        string name = MyName(mon);
        return [C((line == SpecialDeedLine.Resisted ? 172 : 169) + deed, name)];
    }

    /// <summary>Smashing a property item.</summary>
    public IReadOnlyList<string> Smash(int attacker, int slot) =>
        [C(189, MyName(attacker), names.PropName(slot))];

    /// <summary>
    /// A cast's line, with the failed or spoiled suffix.
    /// </summary>
    public IReadOnlyList<string> Cast(int mon, int target, CastLine line, int spell)
    {
        // Row 1014 reads 191 for a member target (0 to 5) and 192 otherwise. Row 1017 reads 215
        // with any target and 216 with none. Other rows from 1000 are abilities, and unlisted ones
        // read 50. Rows below 1000 read the spell-cast line.
        int verb = CastFormat(spell, target);
        // The spell-cast line names the spell, the charged and ability-at lines name the target,
        // and every other line names only the caster.
        string sentence = verb == SpellCastLine ? C(verb, MyName(mon), names.SpellName(spell))
            : verb is ChargedLine or AbilityAtLine ? C(verb, MyName(mon), MyName(target))
            : C(verb, MyName(mon));
        // The suffix is appended with no space between.
        return line switch
        {
            CastLine.Fizzled => [sentence + strings.Combat(FailedCastLine)],
            CastLine.Spoiled => [sentence + strings.Combat(SpoiledCastLine)],
            _ => [sentence],
        };
    }

    /// <summary>
    /// A cast's line: rows 1014 and 1017 depend on the target, other ability rows have a
    /// line of their own, and spells read the plain spell-cast line.
    /// </summary>
    public static int CastFormat(int spell, int target) => spell switch
    {
        1014 => target >= 0 && target < Members ? ChargedLine : 192,
        1017 => target >= 0 ? AbilityAtLine : 216,
        _ when spell >= FirstAbility => AbilityFormat(spell),
        _ => SpellCastLine,
    };

    /// <summary>
    /// An ability's line, by its row.
    /// </summary>
    private static int AbilityFormat(int spell) => spell switch
    {
        1000 => 39,
        1001 => 40,
        1002 or 1025 => 41,
        1003 or 1018 or 1021 or 1023 or 1024 or 1028 or 1034 => 43,
        1004 => 44,
        1006 => 42,
        1007 => 45,
        1008 => 46,
        1009 => 47,
        1010 => 48,
        1011 => 49,
        1012 => 164,
        1013 => 190,
        1015 or 1029 => 198,
        1016 => 171,
        1022 => 218,
        1031 => 220,
        1032 => 221,
        1035 => 222,
        1036 => 223,
        1040 or 1041 or 1042 => 227,
        1043 => 228,
        1044 => 229,
        1045 => 231,
        1019 or 1020 or 1026 or 1027 or 1030 or 1033 or 1037 or 1038 or 1039 or 1046 => 217,
        _ => OtherAbilityLine,
    };

    /// <summary>
    /// Unknown slay outcomes write nothing.
    /// </summary>
    private IReadOnlyList<string> SlayText(SlayLine line, string name) => line switch
    {
        SlayLine.Resisted => [C(140, name)],
        SlayLine.Struck => [C(141, name)],
        SlayLine.Died => [C(142, name)],
        _ => [],
    };

    /// <summary>
    /// A spell report's lines: a summoning, a text line, a heal, a slay, or an effect's death.
    /// </summary>
    public IReadOnlyList<string> Spell(in SpellReport r)
    {
        if (r.Kind == SpellLineKind.Summoned)
        {
            // The count and the summoned thing's record name.
            return [C(r.Line, r.Amount, RecordName(r.Mon, names.RecordNames,
                strings.Text(5162)))];
        }

        // A negative Mon gives an empty name.
        string name = r.Mon >= 0 ? MyName(r.Mon) : "";
        return r.Kind switch
        {
            SpellLineKind.Text => [C(r.Line, name, r.Amount)],
            SpellLineKind.Heal => (HealLine)r.Line switch
            {
                HealLine.CannotHeal => [C(2, name)],
                HealLine.Healed => [C(4, name, r.Amount)],
                HealLine.VampireHealed => [C(5, name, r.Amount)],
                _ => [],
            },
            SpellLineKind.Slay => SlayText((SlayLine)r.Line, name),
            SpellLineKind.Effect => [DeathLine(r.Mon, name)],
            _ => [],
        };
    }

    /// <summary>A record's name, else the unknown text.</summary>
    public static string RecordName(int id, IReadOnlyDictionary<int, string>? records, string unknown) =>
        records is not null && records.TryGetValue(id, out string? name) ? name : unknown;
}
