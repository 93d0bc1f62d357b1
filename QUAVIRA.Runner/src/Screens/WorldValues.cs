using System;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Content.Maps;
using QUAVIRA.Core.Automap;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Interface;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.World;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Screens;

// The walk screen's panel values: the readied activity's words and pictures, the target or roster
// entry, the talk input, the party slots' veils and air, and the member panels' icons and bars.
public sealed partial class WorldValues(WalkWorld world, StartingGame start, Func<int, int> special)
{
    private WalkWorld P { get; } = world;
    private StartingGame G { get; } = start;
    private Func<int, int> Special { get; } = special;

    // the afflictions' display order for the status icons.
    private static ReadOnlySpan<int> AfflictionOrder => new int[] { 3, 13, 5, 11, 2, 4, 6, 9, 10, 12, 1 };

    // a slot's party member as asked for first, before the inventory's own.
    public Func<int, PartyMember>? Rising { get; init; }

    // the captured map and its precomputed pictures.
    public (LevelMapFile File, AutomapPictures Pictures) Map { get; init; }

    public const string ReadyMapValue = "ready.map";

    private long _clockMs;
    private readonly Dictionary<int, long> _splatterClock = [];
    private TextureImage? _veil;
    private readonly Dictionary<int, TextureImage> _air = [];

    public const string TalkHeader = "talk.header";
    public const string TalkInput = "talk.input";

    public PanelValues Parchment(int member, uint target = 0, TrapRequest? trap = null,
        RosterTag? roster = null)
    {
        string Word(int id) => G.Texts is { } t ? t.Strings.Text(id) : "";
        Dictionary<string, string> texts = [];
        Dictionary<string, IReadOnlyList<PanelPicture>> pictures = [];
        Dictionary<string, TextureImage> images = [];
        Names(target, roster, texts);
        Veils(images);
        PartyMember? pc = P.Inventory.Members[member];
        int mode = P.Controls.Modes[member], data = P.Controls.Data[member];
        if (G.Texts is { } words)
        {
            TagValues.AddModes(words.Strings, Special(member), texts);
        }
        texts["ready.word"] = ReadyWord(member, mode, texts, pictures, Word);
        DialogSpeakers.Add(texts, G.Texts?.MemberNames.OfType<string>() ?? [], null);
        TrapPanel.Add(trap, G.Texts?.Strings, texts, pictures);
        switch (mode)
        {
            case 21 when pc is not null: // fight: the readied weapon, or the quiver's for a weapon of kind two
            {
                short hand = pc.Ready[0];
                // A hand of 56 shows no item.
                if (hand != 56)
                {
                    // Ready[4] replaces the hand only when it holds a slot, that is, when it is
                    // non-negative.
                    if (hand >= 0 && Kind(pc.Items[hand].Id) is { WeaponKind: 2 } &&
                        pc.Ready[4] >= 0)
                    {
                        hand = pc.Ready[4];
                    }
                    Item(pc, hand, texts, pictures, false);
                }
                break;
            }
            case 17 or 31 when pc is not null: // use; give
                Item(pc, data, texts, pictures, false);
                // A use-list kind of 0 lights the use label, and any other kind lights give.
                texts[pc.UseListKind == 0 ? "ready.use.on" : "ready.use.off"] = Word(5122);
                texts[pc.UseListKind == 0 ? "ready.give.off" : "ready.give.on"] = Word(5123);
                break;
            case 71 when P.Fight.Book.ReplyOpen[member] == 0:
                images[ReadyMapValue] = SmallMap(member); // map, unless a reply is open
                break;
            case 35 when pc is not null:
                ShopParchment(member, pc, texts, pictures, Word);
                break;
            case 34 when pc is not null && P.Controls.StealTime[member] > 0:
                Stolen(member, pc, texts, pictures);
                break;
            case 16 when data >= 0 && data < G.Spells.Count && pc is not null: // spell
            {
                SpellFacts spell = G.Spells[data];
                // Spell id 1 reads text 9000, so ids are one-based against the text range.
                texts[spell.Targeting != 0 ? "ready.kindName" : "ready.name"] = Word(9000 + spell.Id - 1);
                if (spell.School >= 0 && spell.ManaCost > 0)
                {
                    // The number of casts is whole casts only. 25 mana at cost 10 gives "2". A
                    // zero cost is skipped to avoid dividing by zero.
                    texts["ready.casts"] =
                        (pc.Mana[spell.School] / spell.ManaCost).ToString(System.Globalization
                            .CultureInfo.InvariantCulture);
                }
                break;
            }
        }
        // Talk runs after everything else because it strips every "ready." text and picture that
        // the steps above wrote.
        Talk(member, mode, texts, pictures, Word);
        return new() { Texts = texts, Pictures = pictures, Images = images };
    }

    // talking: the ready lines give way to a header and the member's name with the selected or typed
    // words, trimmed from the front to fit, behind a caret blinking every two hundred milliseconds.
    private void Talk(int member, int mode, Dictionary<string, string> texts,
        Dictionary<string, IReadOnlyList<PanelPicture>> pictures, Func<int, string> word)
    {
        bool reply = P.Npcs.Replies is { } r && r.Member == member;
        if (!reply && mode != 33)
        {
            return;
        }
        // The keys are copied into a list first, because removing entries from texts while
        // enumerating its own key collection would throw.
        foreach (string key in texts.Keys.Concat(pictures.Keys)
            .Where(k => k.StartsWith("ready.", StringComparison.Ordinal)).ToList())
        {
            texts.Remove(key);
            pictures.Remove(key);
        }
        texts[TalkHeader] = word(reply ? 5120 : 5119);
        string name = G.Texts is { } t && member < t.MemberNames.Count ? t.MemberNames[member] ?? "" : "";
        MemberLexicon lexicon = P.Lexicon;
        string words = "";
        // A selected lexicon entry wins over typed letters. While a reply is open, neither is
        // shown and the words stay empty.
        if (!reply && lexicon.Selected[member] != -1)
        {
            words = System.Text.Encoding.Latin1.GetString(lexicon.Text(lexicon.Selected[member]));
        }
        else if (!reply && lexicon.Typed.Count > 0)
        {
            words = System.Text.Encoding.Latin1.GetString(lexicon.Typed.ToArray());
            int room = 254 - (G.Texts?.DialogFont.StrWidth(name) ?? 0);
            // Trimming from the front keeps the newest typed letters visible. When there are no
            // texts, the lifted comparison with null is false, so nothing is trimmed.
            while (words.Length > 0 && G.Texts?.DialogFont.StrWidth(words) > room)
            {
                words = words[1..];
            }
        }
        // The clock is set only by Member, so Parchment blinks with the time of the last Member
        // call. At 450 ms, 450 / 200 is 2, which is even, so the caret shows; at 650 ms it is
        // hidden.
        texts[TalkInput] = $"{name}: {words}" + (_clockMs / 200 % 2 == 0 ? "\u007F" : "");
    }

    // a veil over each party slot whose creature is busy, and the lost air drawn up from the slot's
    // bottom; petrified members get neither.
    // the readied map's picture: the automap around the party's view, with the radar's marks while
    // someone in the member's row has spirit sight.
    private TextureImage SmallMap(int member)
    {
        LevelAutomap map = P.Automap;
        IReadOnlyList<RadarDot> dots = map is not null
            && MapRadar.On(member, P.World.Party, m => P.Creatures[m].Group, P.Motion.SpiritEye)
            ? MapRadar.Around(map, P.Camera.Position, ReadyMapValues.MapWidth, ReadyMapValues.MapHeight,
                P.World.Grid, P.Creatures, G.Props)
            : [];
        return ReadyMapValues.Image(map, Map.File, Map.Pictures, P.Camera.Angles.Y, dots);
    }

    private void Veils(Dictionary<string, TextureImage> images)
    {
        for (int i = 0; i < P.World.Party.Count; i++)
        {
            int member = P.World.Party[i];
            Creature c = P.Creatures[member];
            if (P.Inventory.Members[member]?.Petrified >= 3)
            {
                continue;
            }
            if (c.PhaseClock != 0 || c.Action is not (0 or 1 or 16))
            {
                // One veil image is built on first need and then shared by every slot and every
                // later call.
                images[$"veil:{i}"] = _veil ??= Veil(51, 56);
            }
            if (c.AirMax > 0 && c.Air < c.AirMax)
            {
                // The lost air, in rows out of 56. With Air 25 of AirMax 100, 56 * 25 / 100 is 14,
                // so 42 rows are drawn. A negative Air counts as zero and fills all 56 rows.
                int rest = 56 - Math.Clamp(56 * Math.Max(0, c.Air) / c.AirMax, 0, 56);
                if (rest > 0)
                {
                    images[$"air:{i}"] = Air(51, 56, rest);
                }
            }
        }
    }

    private static TextureImage Veil(int width, int height)
    {
        byte[] data = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // A one-pixel opaque black rim surrounds a white interior at alpha 128.
                bool lid = x == 0 || y == 0 || x == width - 1 || y == height - 1;
                int at = (y * width + x) * 4;
                (data[at], data[at + 1], data[at + 2], data[at + 3]) =
                    lid ? ((byte)0, (byte)0, (byte)0, (byte)255) : ((byte)255, (byte)255, (byte)255, (byte)128);
            }
        }
        return new(width, height, data);
    }

    private TextureImage Air(int width, int height, int rest)
    {
        // The cache is keyed by the row count alone, so width and height must stay the same for
        // every call. There are at most 56 distinct images.
        if (!_air.TryGetValue(rest, out TextureImage? image))
        {
            byte[] data = new byte[width * height * 4];
            // Only the bottom rows are written; the rows above keep all-zero bytes.
            for (int y = height - rest; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int at = (y * width + x) * 4;
                    (data[at], data[at + 1], data[at + 2], data[at + 3]) =
                        ((byte)0, (byte)112, (byte)80, (byte)255);
                }
            }
            image = new(width, height, data);
            _air[rest] = image;
        }
        return image;
    }

    // a member panel's role, armour, jewel, level-up mark, status icons, splatter and second bar.
    public MemberPanel Member(MemberPanel panel, int slot, long clockMs)
    {
        _clockMs = clockMs;
        Creature c = P.Creatures[slot];
        // The panel's items come from Rising when it gives a member. The life state below is
        // always read from the inventory.
        PartyMember? pc = Rising?.Invoke(slot) ?? P.Inventory.Members[slot];
        Dictionary<string, string> texts = [];
        Dictionary<string, IReadOnlyList<PanelPicture>> pictures = [];
        if (pc is not null)
        {
            pictures["role"] = [new("role", pc.ClassCode)];
            texts["armour"] = pc.ArmorClass.ToString(System.Globalization.CultureInfo.InvariantCulture);
            pictures["jewel"] = [new("jewel", pc.Group)];
            // A threshold of zero never shows the level-up mark.
            if (pc.Experience >= pc.NextLevelExperience && pc.NextLevelExperience > 0)
            {
                pictures["levelUp"] = [new("levelup", 0)];
            }
        }
        // Life 3 or more selects the dead portrait and also keeps the veil and air off the slot.
        short life = P.Inventory.Members[slot]?.Petrified ?? 0;
        pictures["status"] = Status(c, life);
        if (Splatter(slot) is { } hit)
        {
            texts["damage"] = hit.ToString(System.Globalization.CultureInfo.InvariantCulture);
            pictures["damage"] = [new("splatter", 0)];
        }
        var (second, secondMost) = SecondBar(slot, c, pc);
        return panel with
        {
            SecondBar = second,
            SecondBarMost = secondMost,
            DeadPortrait = life >= 3 && pc is not null ? DeadPortrait(pc) : -1,
            Values = new() { Texts = texts, Pictures = pictures }
        };
    }

    // the status icons: the life state, the afflictions in their display order, the enchantments
    // once each.
    internal static IReadOnlyList<PanelPicture> Status(Creature c, short life)
    {
        List<PanelPicture> icons = [];
        // Only life states 1 to 5 get an icon; 0 and 6 or more get none.
        if (life is > 0 and < 6)
        {
            icons.Add(new("static", life));
        }
        foreach (int affliction in AfflictionOrder)
        {
            if (c.Afflictions[affliction] > 0)
            {
                icons.Add(new("afflic", affliction));
            }
        }
        // Either of the two flag bits gives enchantment icon 3.
        if (((int)c.Flags & 0x480) != 0)
        {
            icons.Add(new("enchic", 3));
        }
        HashSet<int> seen = [];
        // The loop is bounded by both the count and the array length, so a count larger than the
        // array cannot overrun it.
        for (int j = 0; j < c.EnchantCount && j < c.EnchantKinds.Length; j++)
        {
            if (seen.Add(c.EnchantKinds[j]))
            {
                icons.Add(new("enchic", c.EnchantKinds[j]));
            }
        }
        return icons;
    }

    // the dead portrait's index: eight after the wisdom test, races four to nine from two on, races
    // two and three as one, else zero.
    internal static int DeadPortrait(PartyMember pc) => pc.WisdomTest == 1 ? 8
        : pc.Race switch { (>= 4) and (<= 9) => pc.Race - 2, 2 or 3 => 1, _ => 0 };

    // the second bar: the spell school's mana while a spell is readied, else the fatigue left.
    private (int Available, int Most) SecondBar(int slot, Creature c, PartyMember? pc)
    {
        if (pc is null)
        {
            // Without a member, the bar shows full.
            return (1, 1);
        }
        int data = P.Controls.Data[slot];
        if (P.Controls.Modes[slot] == 16 && data >= 0 && data < G.Spells.Count &&
            G.Spells[data].School >= 0 && pc.MaxMana[G.Spells[data].School] > 0)
        {
            return (pc.Mana[G.Spells[data].School], pc.MaxMana[G.Spells[data].School]);
        }
        // A fatigue limit of zero or less shows an empty bar. With limit 40 and fatigue 50, the
        // bar is clamped to 0 of 40.
        return pc.FatigueLimit <= 0 ? (0, 1) : (Math.Max(0, pc.FatigueLimit - c.Fatigue), pc.FatigueLimit);
    }

    // the splatter shown for a slot, given the time since the slot was last asked, at most a second.
    private int? Splatter(int slot)
    {
        // The first ask for a slot passes zero, and a clock that runs backwards also passes zero.
        // Gaps longer than a second count as 1000 ms.
        int elapsed = _splatterClock.TryGetValue(slot, out long last)
            ? (int)Math.Clamp(_clockMs - last, 0L, 1000L) : 0;
        // Each call consumes the elapsed time, so a second call for the same slot at the same
        // clock passes zero.
        _splatterClock[slot] = _clockMs;
        return P.FightSeams.Splatters.Check(slot, elapsed);
    }

    // the readied activity's word; the special mode's by the member's special level.
    private string ReadyWord(int member, int mode, Dictionary<string, string> texts,
        Dictionary<string, IReadOnlyList<PanelPicture>> pictures, Func<int, string> word)
    {
        string ready = mode switch
        {
            21 => word(5023), // fight
            16 => word(5024), // magic
            17 => word(5025), // use
            31 => word(5026), // give
            30 => word(5027), // carry
            34 => word(5028), // steal
            36 => InspectWord(member, texts, pictures, word),
            71 => word(5121), // map
            35 => word(5126), // trade
            _ => ""
        };
        if (mode == 70)
        {
            // The special level is clamped so the word stays within 5097 to 5101.
            ready = word(5097 + Math.Clamp(Special(member), 0, 4));
        }
        return ready;
    }

    // the target's name: a ship's word, a creature's lines, or another thing's name.
    private void Target(uint target, Dictionary<string, string> texts)
    {
        ObjectRef tag = new(target);
        // The ship bit is tested before anything decoded from the tag is used.
        if ((target & 0x4000000) != 0) // a ship
        {
            texts["target.name"] = Word(5007).ToUpperInvariant();
            return;
        }
        if (tag.IsCreature)
        {
            // A creature with no type passes the flag test, since the masked value is then null.
            if (tag.Index < P.Creatures.Count && (P.Creatures[tag.Index].Type?.KindFlags & 64) is null or 0 &&
                CreatureName(tag.Index) is { Length: > 0 } name)
            {
                CreatureLines("target", P.Creatures[tag.Index], name, texts);
            }
        }
        else if (NameOfOther(tag, target) is { Length: > 0 } other)
        {
            texts["target.name"] = other.ToUpperInvariant();
        }
    }

    // a member's own name, else the name of the creature's template.
    private string? CreatureName(int slot)
    {
        Creature c = P.Creatures[slot];
        // The lifted comparison is false without texts, and the template lookup also needs the
        // texts, so the result is then null.
        return slot < G.Texts?.MemberNames.Count ? G.Texts.MemberNames[slot]
            : c.HasTemplate && G.Texts is { } t && t.TemplateNames.TryGetValue((int)c.Kind, out string? n)
                ? n : null;
    }

    // an item's kind name, a crate's own name or an occupant entity's name; empty otherwise.
    private string NameOfOther(ObjectRef tag, uint target)
    {
        if (tag.IsItem)
        {
            WorldObject? body = P.ItemObjects.Body(tag.Index);
            return body is null ? "" : NameOf(P.ItemObjects.KindOf(body));
        }
        if (tag.IsProp)
        {
            // A prop is named only when bit 4 of its kind is set.
            return G.Props.TryGetValue(tag.Index, out StartingProp? prop) &&
                (prop.Kind & 4) != 0
                ? prop.Name : "";
        }
        // Only a target with the high bit set names an occupant entity.
        return (target & 0x80000000) == 0 ? "" :
            BspEntityName.Of(G.EntityNames, G.Spoke, BspEntityName.KeyOf(target));
    }

    // the roster entry when one is given, else the target.
    private void Names(uint target, RosterTag? roster, Dictionary<string, string> texts)
    {
        if (roster is { } tag)
        {
            Roster(tag, texts);
            return;
        }
        Target(target, texts);
    }

    // a creature's name in capitals, its hit bar's width, fill and third, and its state word:
    // 5008 dead, 5009 unconscious, 5010 asleep, 5011 paralysed, else nothing.
    private void CreatureLines(string prefix, Creature c, string name, Dictionary<string, string> texts)
    {
        texts[prefix + ".name"] = name.ToUpperInvariant();
        // A zero maximum counts as 1 so the divisions below cannot divide by zero.
        int most = c.MaxHitPoints is 0 ? 1 : c.MaxHitPoints;
        int width = Math.Clamp(most / 4, 12, 50);
        short health = c.HitPoints;
        // With max 120 and 45 hit points, the width is 30, the fill is 30 * 45 / 120 = 11, and the
        // third is 40, so the bar is "middle". Any positive health shows at least one pixel, and
        // zero or negative health shows none.
        int filled = Math.Clamp(width * health / most, health > 0 ? 1 : 0, width);
        int third = most / 3;
        texts[prefix + ".width"] = width.ToString(System.Globalization.CultureInfo.InvariantCulture);
        texts[prefix + ".filled"] = filled.ToString(System.Globalization.CultureInfo.InvariantCulture);
        texts[prefix + ".third"] = health > 2 * third ? "high" : health > third ? "middle" : "low";
        // Death state takes precedence over sleep, and sleep over paralysis.
        string state = c.DeathState >= 3 ? Word(5008)
            : c.DeathState == 1 ? Word(5009)
            : c.Afflictions[Affliction.Asleep] != 0 ? Word(5010)
            : c.Afflictions[Affliction.Paralyzed] != 0 ? Word(5011) : "";
        if (state.Length > 0)
        {
            texts[prefix + ".state"] = state;
        }
    }

    // a roster entry: the member's lines, else its hit points as the state, and the pointer's
    // hint over the member: the override key, review or select.
    private void Roster(RosterTag tag, Dictionary<string, string> texts)
    {
        Creature c = P.Creatures[tag.Member];
        string? name = tag.Member < G.Texts?.MemberNames.Count ? G.Texts.MemberNames[tag.Member] : null;
        // Without a member name, nothing is written, not even the hint.
        if (name is not { Length: > 0 })
        {
            return;
        }
        CreatureLines("roster", c, name, texts);
        // TryAdd keeps a state word that CreatureLines already set. The hit points show only when
        // there is none.
        texts.TryAdd("roster.state", $"{c.HitPoints}/{c.MaxHitPoints}");
        int hint = tag.Hint switch
        {
            RosterHint.OverrideKey => 5159,
            RosterHint.Review => 5160,
            RosterHint.Select => 5161,
            _ => 0
        };
        if (hint != 0 && G.Texts is { } words)
        {
            texts["roster.hint"] = words.Strings.Text(hint);
            texts["roster.hint.colour"] = tag.Hint == RosterHint.OverrideKey ? "low" : "text";
        }
    }
    private void Item(PartyMember pc, int slot, Dictionary<string, string> texts,
        Dictionary<string, IReadOnlyList<PanelPicture>> pictures, bool kindName)
    {
        // The unsigned cast also rejects negative slots, such as an empty hand.
        if ((uint)slot >= pc.Items.Length || pc.Items[slot] is not { Id: > 0 } item ||
            Kind(item.Id) is not { } kind)
        {
            return;
        }
        pictures["ready.icon"] = [new("item", kind.Icon)];
        // The name goes under the kind-name key when the caller asks for it, or when the item's
        // spell is listed and has a non-zero targeting.
        texts[kindName || item.Spell > 0 && ItemSpellRow(item.Spell) is var spellRow && spellRow >= 0 &&
        spellRow < G.Spells.Count && G.Spells[spellRow].Targeting != 0 ? "ready.kindName" : "ready.name"] = NameOf(item.Id);
        if ((kind.Flags & 0x10) != 0)
        {
            texts["ready.count"] =
                item.Charges.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    // shopping: the buy and sell labels, the one in use lit, and the picked offer.
    private void ShopParchment(int member, PartyMember pc, Dictionary<string, string> texts,
        Dictionary<string, IReadOnlyList<PanelPicture>> pictures, Func<int, string> word)
    {
        bool selling = P.Npcs.TradeList.ListKind(member) != 0;
        texts[selling ? "ready.use.off" : "ready.use.on"] = word(5127);
        texts[selling ? "ready.give.on" : "ready.give.off"] = word(5128);
        ShopItem(member, pc, selling, texts, pictures);
    }

    // inspecting: the prop's name, its icon when trapped, and the difficulty word from the disarm
    // chance, from hardest to easiest, or the no-chance word.
    private string InspectWord(int member, Dictionary<string, string> texts,
        Dictionary<string, IReadOnlyList<PanelPicture>> pictures, Func<int, string> word)
    {
        const int Hardest = 5109, Easiest = 5112;
        ObjectRef tag = new((uint)P.Controls.InspectTag[member]);
        if (tag.IsProp && G.Props.TryGetValue(tag.Index, out StartingProp? prop))
        {
            texts["ready.kindName"] = prop.Name;
            if (P.Controls.InspectTrap[member] != 0)
            {
                pictures["ready.icon"] = [new("drag", prop.DragIcon)];
            }
        }
        int chance = P.Items.Rules.DisarmChance(member, P.Controls.InspectLevel[member]);
        texts["ready.difficulty"] =
            "* " + word(chance <= 0 ? 5113 : Math.Clamp(Easiest - chance / 25, Hardest, Easiest)) + " *";
        return word(5108); // disarm
    }

    private void ShopItem(int member, PartyMember pc, bool selling, Dictionary<string, string> texts,
        Dictionary<string, IReadOnlyList<PanelPicture>> pictures)
    {
        WalkTradeList list = P.Npcs.TradeList;
        // Nothing is shown without a picked offer or a seller with a mind.
        if (list.Count == 0 || list.Picked < 0 || P.Creatures[list.Npc] is not { Mind: { } seller })
        {
            return;
        }
        int id, price;
        if (selling)
        {
            if ((uint)list.Picked >= pc.Items.Length || pc.Items[list.Picked].Id <= 0)
            {
                return;
            }
            id = pc.Items[list.Picked].Id;
            price = P.Npcs.Trade.SellPrice(seller, member, list.Picked);
            texts["ready.name"] = System.Text.Encoding.Latin1.GetString(
                ItemNames.Text(ItemNames.OfInstance(pc.Items[list.Picked], true), Kind(id), pc.Items[list.Picked]));
        }
        else
        {
            id = P.Creatures[list.Npc]!.NpcStock[list.Picked];
            if (id <= 0)
            {
                return;
            }
            price = P.Npcs.Trade.BuyPrice(P.Creatures[list.Npc]!, member, list.Picked);
            // The name is cut at its first NUL byte.
            texts["ready.name"] = System.Text.Encoding.Latin1.GetString(Kind(id).UnknownName).Split('\0')[0];
        }
        if (Kind(id) is { } kind)
        {
            pictures["ready.icon"] = [new("item", kind.Icon)];
        }
        texts["ready.count"] = "$" + price.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    // an item kind's name from the texts, empty when there is none.
    private string NameOf(int kind) => G.Texts?.KindNames is { } names && kind < names.Count ? names[kind] : "";

    // the spell's row in the catalog, or -1 for an unlisted one.
    private int ItemSpellRow(int id)
    {
        for (int i = 0; i < G.Spells.Count; i++)
        {
            if (G.Spells[i].Id == id)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// The unsigned cast rejects negative ids as well as ids past the end.
    /// </summary>
    private ItemKind? Kind(int id) => (uint)id < (uint)G.ItemKinds.Count ? G.ItemKinds[id] : null;

    // stealing: the stolen item's icon and name, with the stolen count for the first slot or the
    // item's charges when it is still where it was.
    private void Stolen(int member, PartyMember pc, Dictionary<string, string> texts, Dictionary<string, IReadOnlyList<PanelPicture>> pictures)
    {
        PartyControls c = P.Controls;
        int slot = c.StealSlot[member], data = c.StealData[member];
        // The item counts as still in place only when a slot above zero holds the same id.
        bool known = slot > 0 && slot < pc.Items.Length && pc.Items[slot].Id == data;
        // For slot 0, data is the stolen count and the id is read from the first slot. Otherwise
        // data is the item id.
        int id = slot == 0 ? pc.Items[0].Id : data;
        if (id <= 0 || Kind(id) is not { } kind)
        {
            return;
        }
        pictures["ready.icon"] = [new("item", kind.Icon)];
        texts["ready.name"] = NameOf(id);
        if (slot == 0)
        {
            texts["ready.count"] = data.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        else if (known && (kind.Flags & 0x10) != 0)
        {
            texts["ready.count"] = pc.Items[slot].Charges.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    // a game text by id, empty without the texts.
    private string Word(int id) => G.Texts?.Strings.Text(id) ?? "";
}
