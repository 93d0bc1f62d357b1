using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

/// <summary>
/// cNewCreature: populates one creature slot from a parsed template —
/// movement, actions, the attribute scores, the hit-point roll, difficulty
/// scaling, the flag mapping, the enchant arrays, the mana halves and the
/// initial move budget. The attachments and the look record arrive as
/// optional collaborators.
/// </summary>
public sealed class CreatureEntry
{
    /// <summary>
    /// The table is the only creature store; every method reads and writes slots through it by
    /// index.
    /// </summary>
    private readonly CreatureTable _table;
    private readonly AirSupply _air;
    private readonly Damage _dice;
    private readonly TreasureRules _treasure;
    private readonly IReadOnlyList<ItemKind> _items;
    private readonly GameRandom _random;
    private readonly CreatureAttachments? _attachments;
    private readonly IBodyLookSeams? _look;

    public CreatureEntry(
        CreatureTable table,
        AirSupply air,
        Damage dice,
        TreasureRules treasure,
        IReadOnlyList<ItemKind> items,
        GameRandom random,
        CreatureAttachments? attachments = null,
        IBodyLookSeams? look = null)
    {
        _table = table;
        _air = air;
        _dice = dice;
        _treasure = treasure;
        _items = items;
        _random = random;
        _attachments = attachments;
        _look = look;
    }

    /// <summary>
    /// Caller-maintained difficulty: 0 easy, 1 normal, 2 hard.
    /// </summary>
    public int Difficulty { get; set; } = Normal;

    /// <summary>Easy difficulty.</summary>
    public const int Easy = 0;

    /// <summary>Normal difficulty.</summary>
    public const int Normal = 1;

    /// <summary>Hard difficulty.</summary>
    public const int Hard = 2;

    // ---- cClearMonster ----

    /// <summary>cClearMonster: cCreatureInit on the slot.</summary>
    public void Clear(int mon) => _table[mon].Clear();

    // ---- cLootMonster ----

    /// <summary>
    /// cLootMonster: hands the template's kind and size arrays to the
    /// treasure rules, writing the creature's treasure fields.
    /// </summary>
    public void Loot(int mon, CreatureTemplate t) => _treasure.MakeLoot(_table[mon], t.Kinds, t.Sizes);

    // ---- cSetMemberAir ----

    /// <summary>
    /// cSetMemberAir: sets the member's air maximum from the score, then
    /// refreshes the air supply.
    /// </summary>
    public void MemberAir(int mon, int score)
    {
        // The maximum is stored before Refresh runs, so the refresh works from the new maximum.
        _table[mon].AirMax = _air.Max(mon, score);
        _air.Refresh(mon);
    }

    // ---- cNewCreature ----

    // Class heights by the per-type switch: 35, 58, 59, 75 are the
    // 1400-unit tall folk with a 700-unit lift, 76 the 256-unit creeping
    // thing; every other id height/lift come from the model header.
    private const short TallA = 35;
    private const short TallB = 58;
    private const short TallC = 59;
    private const short TallD = 75;
    private const short Small = 76;
    private const float TallHeight = 1400f;
    private const float TallLift = 700f;
    private const float SmallHeight = 256f;

    /// <summary>
    /// The per-type height switch: typeId 35/58/59/75 force (1400, 700),
    /// typeId 76 forces (256, model lift), else the model header height
    /// and lift.
    /// </summary>
    public static (float Height, float Lift) Heights(
        short typeId,
        float modelHeight,
        float modelLift)
    {
        // Types 35/58/59/75 ignore both model values, so their height and lift do not depend on
        // the model header.
        switch (typeId)
        {
            case TallA:
            case TallB:
            case TallC:
            case TallD:
                return (TallHeight, TallLift);
            case Small:
                // Type 76 overrides only the height and keeps the model lift, which Ready adds to
                // the spawn goal.
                return (SmallHeight, modelLift);
            default:
                return (modelHeight, modelLift);
        }
    }

    // The run speed is walkSpeed * 16 table-units/sec; the move budget is
    // twice that; the difficulty-2 walkSpeed scale is (4d) * (1/3).
    private const double RunScale = 16.0;
    private const double RunDouble = 2.0;
    private const double HardSpeedUp = 4.0;
    /// <summary>
    /// This is the single-precision value of one third widened to double, so the hard scale is
    /// slightly above 4/3 rather than exactly 4/3.
    /// </summary>
    private const double HardSpeedThird = 0.3333333432674408;

    // The template score whose double sets the air maximum.
    private const int AirScore = 5;

    // Template flag bytes: special flags Harmless/Raft/BigFlierA/BigFlierB,
    // movement flags Flier/Mount/Ship/Wreck.
    private const byte Harmless = 0x10;
    private const byte Raft = 0x01;
    private const byte BigFlierA = 0x02;
    private const byte BigFlierB = 0x04;
    private const byte Flier = 0x01;
    private const byte Mount = 0x02;
    private const byte Ship = 0x40;
    private const byte Wreck = 0x80;

    // Creature-class discriminants read by the flag mapping.
    private const short Seats = 15;
    private const short Invulnerable = 12;
    private const short Construct = 13;
    private const short Spirit = 14;

    // The enchant kind entries cleared on a new creature.
    private const int EnchantWords = 16;

    // The afflictions cleared on a new creature.
    private const int ClearedAfflictions = 14;

    // cCleanupPlace: the 7 place slots select the 28 attached-object slots.
    private const int Places = 7;
    private const int Worn = 28;

    // The 1-in-100 attach roll.
    private const int Percent = 100;

    // getEquip: weapon kinds 1/2/6 fill hands 0/1/2, 4 the quiver;
    // getWeaponType maps roll place 1/2/6 back to hand 0/1/2.
    private const short Fist = 1;
    private const short NoItem = -1;
    private const short Helmet = 5;
    private const short Plain = 0;

    // The held item category.
    private const short Held = 9;

    // The quiver equipment slot.
    private const int QuiverSlot = 4;

    /// <summary>
    /// The cNewCreature fill: sets up a creature slot from its template at
    /// the given position and angles.
    /// </summary>
    public void Init(int mon, int kind, CreatureTemplate t, Vec3 at, Vec3 angles)
    {
        Creature c = _table[mon];
        // Flags only ORs bits in, so AiFlags must start from zero here or earlier bits would
        // survive.
        c.AiFlags = 0;
        c.LastStep = default;
        c.CorpseTurn = 0;
        c.ShadowOffset = 0f;
        c.Kind = (short)kind;
        (c.Height, float lift) = Heights(t.TypeId, t.ModelHeight, t.ModelLift);
        c.RiseLimit = 0f;
        c.SinkClock = 0;
        c.FallStart = 0;
        c.FadeDirection = 0;
        c.FadeLevel = 0;
        c.FadeClock = 0;
        c.FadePeriod = 0;
        c.Riding = -1;
        c.Mount = -1;
        // This must come before Toughness, which scales WalkSpeed on hard, and before Ready, which
        // derives the move budget from it.
        c.WalkSpeed = t.Speed;
        c.EnchantCount = 0;
        // Only the first 16 enchant kinds are cleared; entries beyond that keep their previous
        // values.
        System.Array.Clear(c.EnchantKinds, 0, EnchantWords);
        System.Array.Clear(c.EnchantPower);
        System.Array.Clear(c.EnchantTime);
        c.ActionTimer = 0;
        c.Might = c.Agility = c.Quickness = c.ArmorBonus = c.DamageBonus = c.Threat = 0;
        c.Status = 0;
        c.Status2 = 0;
        SetScores(c, t.Scores);
        // The template must hold at least as many resistances as the creature array, or indexing
        // throws.
        for (int i = 0; i < c.Resistances.Length; i++)
        {
            c.Resistances[i] = t.Resistances[i];
        }
        // HitPoints and Toughness run before Flags, and Scaled decides from the template alone, so
        // this order does not change their results.
        HitPoints(c, t);
        Toughness(c, t);
        // Score 5 is doubled before the lookup, so a score of 7 passes 14.
        c.AirMax = _air.Max(mon, 2 * t.Scores[AirScore]);
        _air.Refresh(mon);
        c.FadeMode = 0;
        // Flags reads DeathState to decide bit 0x800, so it has to be reset before Flags runs.
        c.DeathState = 0;
        Flags(c, t);
        c.Afflictions.Clear(ClearedAfflictions);
        c.Npc = null;
        c.Mind = null;
        c.Species = t.NpcId;
        // CopyMana writes into Afflictions, so it stays after the affliction clear above.
        CopyMana(c, t.Mana);
        c.Position = at;
        c.Angles = angles;
        // The matrix is built from the position and angles set just above.
        QUAVIRA.Core.PartyMovement.CreatureMotion.UpdateMatrix(c);
        // Ready needs the final position and the hard-scaled WalkSpeed, so it must follow both.
        Ready(c, lift);
        // Ready resets Flags to None, so Hover has to be set after it.
        if ((t.MovementFlags & Flier) != 0)
        {
            c.Flags |= MoveFlags.Hover;
        }
    }

    private static void SetScores(Creature c, IReadOnlyList<short> s)
    {
        for (int i = 0; i < CreatureScores.Count; i++)
        {
            CreatureScores.Set(c, i, s[i]);
        }
    }

    // ---- save restore ----

    /// <summary>
    /// Runs the hit-point roll and its difficulty scaling for the template
    /// against a scratch creature, advancing the dice as a fresh creature
    /// would.
    /// </summary>
    public void RestoredDraws(CreatureTemplate t) => HitPoints(new Creature(), t);

    // cRollHitPoints: the hit dice roll; a roll of 32500 or more is replaced
    // by a direct [32000,32499] roll, then scaled down on easy and up on
    // hard.
    private const int HitPointCap = 32500;
    private const int CapBase = 32000;
    private const int CapRange = 500;
    private const int SmallestScaled = 3;

    // The smallest experience kept by the easy scaling, and the toughness
    // step per difficulty.
    private const int LeastPace = 6;
    private const int ToughnessStep = 2;

    /// <summary>
    /// This makes one dice roll, then a random draw only when the roll is capped, and another only
    /// when the hard result reaches the cap. RestoredDraws relies on this same draw sequence.
    /// </summary>
    private void HitPoints(Creature c, CreatureTemplate t)
    {
        int roll = _dice.Roll(t.HitDice);
        // A roll of 40000 becomes 32000 plus a draw below 500, which keeps the value inside the
        // short range.
        c.MaxHitPoints = (short)(roll >= HitPointCap ? _random.Next(CapRange) + CapBase : roll);
        // Only maxima above 3 are scaled on easy, so 10 becomes 7 and 4 becomes 3.
        if (Scaled(t) && Difficulty == Easy && c.MaxHitPoints > SmallestScaled)
        {
            // 3*maxhp/4: a zero result leaves the cap unchanged.
            int easy = 3 * c.MaxHitPoints / 4;
            if (easy > 0)
            {
                c.MaxHitPoints = (short)easy;
            }
        }
        else if (Scaled(t) && Difficulty == Hard)
        {
            // 3*maxhp/2: below the cap it is taken as is, otherwise the
            // maximum is raised to a [32000,32499] roll when lower.
            int hard = 3 * c.MaxHitPoints / 2;
            if (hard < HitPointCap)
            {
                c.MaxHitPoints = (short)hard;
            }
            else
            {
                int raised = _random.Next(CapRange) + CapBase;
                if (c.MaxHitPoints < raised)
                {
                    c.MaxHitPoints = (short)raised;
                }
            }
        }
        c.HitPoints = c.MaxHitPoints;
    }

    /// <summary>
    /// Templates with SpecialFlags bit 0x10 set or a nonzero NpcId skip every difficulty change.
    /// </summary>
    private static bool Scaled(CreatureTemplate t)
        => (t.SpecialFlags & EnchantWords) == 0 && t.NpcId == 0;

    /// <summary>
    /// The difficulty scaling of experienceValue applied to a restored
    /// record: scaled templates only, the template value otherwise.
    /// </summary>
    public void ScaleRestoredExperience(Creature c, CreatureTemplate t)
        => c.ExperienceValue = Scaled(t) ? ScaledExperience(t.Experience) : t.Experience;

    private int ScaledExperience(int experience)
    {
        if (Difficulty == Easy)
        {
            int easy = 4 * experience / 5;
            // On easy, 10 becomes 8. For 8, the result 6 is not above 6, so 8 is kept.
            return easy > 6 ? easy : experience;
        }

        // On hard, 100 becomes 125. Normal and any other difficulty value return the input
        // unchanged.
        return Difficulty == Hard ? 5 * experience / 4 : experience;
    }

    private void Toughness(Creature c, CreatureTemplate t)
    {
        c.Fatigue = 0;
        c.Accuracy = t.Accuracy;
        c.Defense = t.Defense;
        c.ArmorClass = t.ArmorClass;
        c.ShieldValue = 0;
        c.ActionTime = t.ActionTime;
        c.ExtraActionTime = 0;
        c.ExperienceValue = t.Experience;
        // Scaled templates only; special and speaking folk skip the
        // difficulty pass.
        if (!Scaled(t))
        {
            return;
        }

        if (Difficulty == Easy)
        {
            c.Accuracy -= 2;
            c.Defense -= 2;
            // Integer division: on easy 30 becomes 40, and on hard (below) 30 becomes 22.
            c.ActionTime = 4 * c.ActionTime / 3;
            c.ArmorClass -= 2;
            // This scales the template experience copied above, so it is applied exactly once.
            c.ExperienceValue = ScaledExperience(c.ExperienceValue);
        }
        else if (Difficulty == Hard)
        {
            c.ArmorClass += 2;
            c.ActionTime = 3 * c.ActionTime / 4;
            c.ExperienceValue = ScaledExperience(c.ExperienceValue);
            // A walk speed of 3 becomes about 4.0.
            c.WalkSpeed = (float)(c.WalkSpeed * HardSpeedUp * HardSpeedThird);
            c.Accuracy += 2;
            c.Defense += 2;
        }
    }

    // The movement- and special-flag mapping onto AiFlags and the death
    // state.
    private static void Flags(Creature c, CreatureTemplate t)
    {
        if ((t.SpecialFlags & EnchantWords) != 0)
        {
            // This sets bit 0 and bit 29 together.
            c.AiFlags |= 536870913;
        }

        if (t.CreatureClass == Seats)
        {
            c.DeathState = 2;
            c.AiFlags |= 1 | 4;
        }

        if (t.CreatureClass == Invulnerable)
        {
            c.AiFlags |= 4;
        }

        if (t.CreatureClass == Construct)
        {
            c.DeathState = 2;
            c.AiFlags |= 4;
        }

        if ((t.MovementFlags & (Mount | Ship | Wreck)) != 0
            || (t.SpecialFlags & Raft) != 0
            || t.CreatureClass == Spirit)
        {
            c.AiFlags |= 1 | 4;
        }

        // This depends on the Seats or Construct branches having set DeathState 2 above, so it
        // must stay after them.
        if (c.DeathState == 2 && (t.MovementFlags & Mount) != 0)
        {
            c.AiFlags |= 0x800;
        }

        if ((t.SpecialFlags & BigFlierA) != 0)
        {
            c.AiFlags |= 1 << 26;
        }

        if ((t.SpecialFlags & BigFlierB) != 0)
        {
            c.AiFlags |= 1 << 27;
        }
    }

    // The two-word halves of the template mana, then the mana tail.
    private static void CopyMana(Creature c, IReadOnlyList<short> mana)
    {
        // The cast stops a negative low word from sign-extending over the high half: mana[0] = -1
        // with mana[1] = 0 gives 0xFFFF.
        c.Afflictions[Affliction.ManaLow] = (ushort)mana[0] | mana[1] << 16;
        c.Afflictions[Affliction.ManaHigh] = (ushort)mana[2] | mana[3] << 16;
        c.ManaTail[0] = mana[4];
        c.ManaTail[1] = mana[5];
    }

    private static void Ready(Creature c, float lift)
    {
        c.Action = 0;
        c.ActionArg = 0;
        c.Gait = 0;
        c.ActionAnimation = 0;
        c.PhaseClock = 0u;
        c.Target = -1;
        c.TargetFlag = 0;
        c.ThrownWord = 0;
        c.LastBump = -1;
        c.BumpCount = 0;
        c.PathCost = 0;
        c.PathWait = 0;
        System.Array.Clear(c.PathState);
        // The first move budget is walkSpeed * 16 * 2.
        c.MoveBudget = (float)(c.WalkSpeed * RunScale * RunDouble);
        // The spawn goal lifted by the model lift.
        c.WalkGoal = new Vec3(c.Position.X, (float)((double)c.Position.Y + lift), c.Position.Z);
        c.Flags = MoveFlags.None;
        c.Flags2 = MoveFlags2.None;
    }

    /// <summary>
    /// The per-marker attach sequence: each template roll with a place passes
    /// a 1-in-100 chance test, the seven place slots keep one attached slot
    /// each, other rolls take fresh slots in order. Returns the attached item
    /// kinds by slot for the caller's Equip.
    /// </summary>
    public short[] AttachList(CreatureTemplate t)
    {
        short[] worn = new short[Worn];
        Span<int> slotForPlace = stackalloc int[Places];
        slotForPlace.Fill(-1);
        int assigned = 0;
        foreach (TemplateRoll e in t.Rolls)
        {
            // Place 0 is never attached. Otherwise the roll attaches only when the draw below 100
            // is under Chance, and every roll with a place consumes one draw.
            if (e.Place == 0 || _random.Next(Percent) >= e.Chance)
            {
                continue;
            }

            // Places 1 to 7 keep one slot, so a later success for the same place overwrites the
            // earlier item. Higher places take a new slot each time.
            bool fixedSlot = e.Place <= Places;
            int slot = fixedSlot ? slotForPlace[e.Place - 1] : -1;
            if (slot == -1)
            {
                // Slots are handed out in order of first success; a 29th assignment runs past the
                // 28-entry array and throws.
                slot = assigned++;
            }

            worn[slot] = e.Item;
            if (fixedSlot)
            {
                slotForPlace[e.Place - 1] = slot;
            }
        }

        return worn;
    }

    /// <summary>
    /// The fresh-creature cEquipCreature dispatch over the attached list:
    /// weapons fill their hands, a hung helmet hangs and picks the hair type,
    /// quivers fill the quiver slot, shields add to the shield value, and
    /// held items hang at slot 13 while it is empty. Ships only hang their
    /// wheel.
    /// </summary>
    public void Equip(int mon, CreatureTemplate t, short[] worn)
    {
        Creature c = _table[mon];
        // Earlier attachments are freed before any new hang, so a re-equip does not stack items.
        _attachments?.Free(mon);
        c.Equipment[0] = Fist;
        for (int i = 1; i < c.Equipment.Length; i++)
        {
            c.Equipment[i] = NoItem;
        }

        c.ShieldValue = 0;
        // A ship ignores the worn list entirely; Arm still sets its reach from the fist.
        if ((t.MovementFlags & Ship) != 0)
        {
            _attachments?.HangWheel(mon);
            Arm(c);
            return;
        }

        bool hungHelmet = false;
        int quiverByte = 2;
        foreach (short kind in worn)
        {
            // Zero marks an empty slot, which is the default value of the array from AttachList.
            if (kind == 0)
            {
                continue;
            }

            ItemKind gizmo = _items[kind];
            bool hang = (gizmo.Flags & 0x200) != 0;
            switch (gizmo.Category)
            {
                case 5:
                case 6:
                case 7:
                case 8:
                    break;
                case 3:
                    if (!IsHungHelmet(gizmo))
                    {
                        break;
                    }

                    Hang(mon, 8, kind);
                    // A null hair pick keeps the previous quiver byte, which starts at 2.
                    quiverByte = _look?.HelmHair(mon, t.TypeId, gizmo.Reach) ?? quiverByte;
                    hungHelmet = true;
                    break;
                case 1:
                {
                    // The hand comes from the first template roll carrying this kind, or hand 0
                    // when no roll carries it.
                    int hand = WeaponType(t, kind);
                    c.Equipment[hand] = kind;
                    // Hangable items with flag 0x20 hang at place 13. Other hangable weapons hang
                    // at place 14, but only from hand 0.
                    if ((gizmo.Flags & 0x20) != 0)
                    {
                        if (hang)
                        {
                            Hang(mon, 13, kind);
                        }
                    }
                    else if (hang && hand == 0)
                    {
                        Hang(mon, 14, kind);
                    }

                    break;
                }
                case 2:
                    c.Equipment[QuiverSlot] = kind;
                    break;
                case 4:
                    c.ShieldValue += gizmo.ArmorValue;
                    if (hang)
                    {
                        Hang(mon, 12, kind);
                    }

                    break;
                case 0:
                case 9:
                case 14:
                    // Place 13 is filled only while empty, so the first such item wins. With no
                    // attachments the check yields null and nothing hangs.
                    if (_attachments?.Empty(mon, 13) == true)
                    {
                        Hang(mon, 13, kind);
                    }

                    break;
                default:
                    break;
            }
        }

        // Arm runs last, so the reach reflects any hand-0 weapon set in the loop.
        Arm(c);
        if (_look != null)
        {
            // The look is applied after the loop so it sees the final helmet and quiver byte.
            CreatureDressing.Look(_look, mon, t.Look, hungHelmet, quiverByte);
        }
    }

    private void Hang(int mon, int place, short kind) => _attachments?.Hang(mon, place, kind);

    /// <summary>
    /// The helmet re-gear on body restore: a surviving hung helmet at index 8
    /// of the restored kinds re-runs the hair type pick, then the look is
    /// applied. Ships and creatures without a look collaborator are skipped.
    /// </summary>
    public void LookRestored(int mon, CreatureTemplate t, IReadOnlyList<short> kinds)
    {
        if (_look == null || (t.MovementFlags & Ship) != 0)
        {
            return;
        }

        bool hungHelmet = false;
        int quiverByte = 2;
        const int HelmetIndex = 8;
        if (kinds.Count > HelmetIndex)
        {
            short kind = kinds[HelmetIndex];
            // Kind 0, negative kinds and kinds outside the item list are skipped rather than
            // indexed.
            if (kind > 0 && kind < _items.Count && IsHungHelmet(_items[kind]))
            {
                quiverByte = _look.HelmHair(mon, t.TypeId, _items[kind].Reach) ?? quiverByte;
                hungHelmet = true;
            }
        }

        CreatureDressing.Look(_look, mon, t.Look, hungHelmet, quiverByte);
    }

    private static bool IsHungHelmet(ItemKind item)
        => item.Category == 3 && item.WeaponKind == 5 && (item.Flags & 0x200) != 0;

    /// <summary>
    /// cMakeCreatureWeapons' fist reset: the hands are reset, then every
    /// template roll for a hand whose item does not hang fills that hand.
    /// </summary>
    public void ResetWeapons(int mon, CreatureTemplate? t)
    {
        // Party slots 0 to 5 keep their hands.
        if (mon < 6)
        {
            return;
        }

        Creature c = _table[mon];
        c.Equipment[0] = Fist;
        c.Equipment[1] = NoItem;
        c.Equipment[2] = NoItem;
        if (t == null)
        {
            return;
        }

        foreach (TemplateRoll roll in t.Rolls)
        {
            int hand = HandOf(roll.Place);
            // Hangable items never fill a hand. A later roll for the same hand overwrites an
            // earlier one.
            if (hand != -1 && roll.Item != 0 && (_items[roll.Item].Flags & 0x200) == 0)
            {
                c.Equipment[hand] = roll.Item;
            }
        }
    }

    // The final Equip fold: the weapon reach of equipment slot 0.
    private void Arm(Creature c)
    {
        short weapon = c.Equipment[0];
        // NoItem and any kind outside the item list give reach 0.
        c.WeaponReach = weapon >= 0 && weapon < _items.Count ? _items[weapon].Reach : 0;
    }

    /// <summary>
    /// getWeaponType: the hand a template weapon roll belongs to by its
    /// place, hand 0 when no roll carries the kind.
    /// </summary>
    public static int WeaponType(CreatureTemplate t, int kind)
    {
        foreach (TemplateRoll roll in t.Rolls)
        {
            int hand = HandOf(roll.Place);
            if (hand != -1 && roll.Item == kind)
            {
                return hand;
            }
        }

        return 0;
    }

    /// <summary>
    /// Only places 1, 2 and 6 map to hands 0, 1 and 2; every other place is not a hand.
    /// </summary>
    private static int HandOf(int place) => place switch
    {
        1 => 0,
        2 => 1,
        6 => 2,
        _ => -1,
    };
}
