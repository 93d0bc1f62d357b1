/*
 * Answers the fight's world-side calls by passing them to the creature table, world objects,
 * sounds and party, or to optional hooks set after construction. Most hooks are called with ?., so
 * an unwired hook turns the call into nothing. BreakItem records the member and item id in
 * LastBroken, and TakeBrokenArmor reads and resets that pair, so a break must come before the
 * armor check it feeds. Hand-held items are released through LetGo, which detaches the part from
 * the creature's model and adopts it as a world item. LandBlow and LaunchMissile throw, since the
 * fight handles those itself.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The dispatch seam the fight's blow-throwing methods call. Creature sounds
/// are decisions, not sends, and roll here.
/// </summary>
public sealed class WalkFightSeams : IFightWorldSeams, IAttackQueueEffectSeams
{
    private readonly CreatureTable _table;
    private readonly ObjectWorld _objects;
    private readonly IAnimationSets _animations;
    private readonly IGround _ground;
    private readonly ICombatLog _log;
    private readonly GameRandom _random;
    private readonly WorldSounds _sounds;
    private readonly Party _party;

    public WalkFightSeams(
        CreatureTable table, ObjectWorld world, IAnimationSets animations, IGround ground,
        ICombatLog log, GameRandom random, WorldSounds sounds, Party party)
    {
        _table = table;
        _objects = world;
        _animations = animations;
        _ground = ground;
        _log = log;
        _random = random;
        _sounds = sounds;
        _party = party;
        // Starts with member -1 and item 0, so TakeBrokenArmor answers 0 until an item breaks.
        LastBroken = (-1, 0);
        Splatters = new SplatterQueue();
    }

    /// <summary>The creatures' animation sets.</summary>
    public IAnimationSets Animations => _animations;

    public void SceneAnimationTold(WorldObject o, short sequence) { }
    public Action? BlowShown { get; set; }
    public ICombatLog Log => _log;
    /// <summary>
    /// Picks the sound of the given kind from the creature's table entry, rolled on the shared
    /// random source.
    /// </summary>
    public int CreatureSound(int mon, int kind)
        => CreatureSounds.Pick(_table[mon], kind, _random);

    public void Sound(int sound, int mon) => _sounds.Creature(sound, mon);

    // Remembers the broken item for the armor check and takes it from the pack.
    public void BreakItem(int member, int slot)
    {
        var item = _party[member];
        // The id is read before the pack removes the slot; a member without a record records id 0.
        LastBroken = (member, item?.Items[slot].Id ?? 0);
        Pack?.Remove(member, slot);
    }

    public (int Member, int Kind) LastBroken { get; set; }

    /// <summary>
    /// Hands out the last broken item's id only once, because the pair is reset before returning.
    /// After BreakItem(2, slot), TakeBrokenArmor(2) gives the id, but TakeBrokenArmor(3) gives 0
    /// and still clears it.
    /// </summary>
    public int TakeBrokenArmor(int defender)
    {
        var (member, kind) = LastBroken;
        LastBroken = (-1, 0);
        return member == defender ? kind : 0;
    }

    public Inventory? Pack { get; set; }

    public void StateTold(int mon) { }
    public void SkillTold(int member, int skill) { }

    // The red patch appears where the blow landed.
    public void Splatter(int member, int amount) => Splatters.Add(member, amount);

    public SplatterQueue Splatters { get; }

    public CombatEffectStart? HitEffects { get; set; }

    public void CombatEffect(int attacker, int victim, int effect, int argument)
        => HitEffects?.Start(attacker, victim, effect, argument);

    public void LatchTold(int member) => LatchLetGo?.Invoke(member);
    public Action<int>? LatchLetGo { get; set; }
    public void ScoreTold(int member) { }
    public Action<int>? Loot { get; set; }
    public ChargeRules? Charges { get; set; }

    public void DropTreasure(int treasure, int mon) => Loot?.Invoke(mon);

    public IGround Ground => _ground;

    // A member's wound sound, played for that member.
    public void MemberWoundSound(int member, int hurt)
    {
        // Only member indices 0 to 5 are served, and a creature that is not in use plays nothing.
        if (member < 0 || member >= 6 || _table[member].InUse == 0)
        {
            return;
        }

        var record = _party[member];
        if (record is not null)
        {
            _sounds.Creature(CreatureSounds.MemberWound(record, hurt != 0, _random), member);
        }
    }

    // The single local player is index zero.
    public int PlayerIndex(int player) => 0;

    public void RegrowItem(int mon)
    {
        // The kind is read and the thrown word cleared before the hook runs, so the hook gets the
        // kind while the table already shows none.
        int kind = _table[mon].ThrownWord;
        _table[mon].ThrownWord = 0;
        Regrow?.Invoke(mon, kind);
    }

    public Func<int, int, bool>? Regrow { get; set; }

    public bool LandBlow(int attacker, int defender, int mode)
        => throw new InvalidOperationException("the blow is the fight's own (Fight.LandBlow)");

    /// <summary>The world objects the ported methods spawn and attach.</summary>
    public WalkItemObjects? HandObjects { get; set; }

    public void AttachItem(int mon, int item, int part)
        => HandObjects?.Attachments.Hang(mon, part, item);

    private MadeItem? LetGo(int mon, int part, bool missile)
    {
        WorldObject creature = _objects.CreatureObjects[mon];
        // Returns null when there are no hand objects, the part index is outside the creature's
        // parts, the part holds nothing, or the creature has no attachment model.
        if (HandObjects is null || part < 0 || part >= creature.Parts.Length
            || creature.Parts[part] is not { } held || creature.Attachments is not { } model)
        {
            return null;
        }

        // Detaches the part from the creature's model first, then adopts the held object as a
        // world item, flagged as a missile or not.
        model.TakeOff(creature, part);
        return HandObjects.Adopt(held, true, missile);
    }

    public void ShowMessage() => BlowShown?.Invoke();

    public void DropFromHand(int mon, int part)
    {
        // A dropped item joins the world item list only when the drop succeeded and the list
        // source is wired.
        if (LetGo(mon, part, missile: false) is { } made)
        {
            ItemList?.Invoke().AddToList(made.Slot);
        }
    }

    public Func<WorldItems>? ItemList { get; set; }

    /// <summary>
    /// A released missile is adopted but its result is discarded, so unlike a drop it is not added
    /// to the item list.
    /// </summary>
    public void ReleaseMissile(int mon, int part, in MissileEvent missile) => LetGo(mon, part, true);

    public void MissileReleased(int mon) { }

    public void DepleteMemberCharges(int member, int slot, int weapon, int item)
        => Charges?.SpendMember(member, slot, item);

    public void DepleteCreatureCharges(int mon, int item) => Charges?.SpendCreature(mon, item);
    public void LaunchMissile(int mon, in MissileEvent missile, WorldObject? held)
        => throw new InvalidOperationException("the fight's own (MissileLauncher)");

    public bool HasAttach(int mon, int attach)
        => _objects.CreatureObjects[mon].Attachments?.Has(attach) ?? false;

    public QueuedEffectStart? QueuedEffects { get; set; }

    public void StartEffect(in EffectEvent effect, int attach)
        => QueuedEffects?.Start(in effect, attach);

    /// <summary>
    /// The explicit implementations send the effect interface's calls to the public methods of the
    /// same name.
    /// </summary>
    void IAttackQueueEffectSeams.ReleaseMissile(int mon, int part, in MissileEvent missile)
        => ReleaseMissile(mon, part, in missile);

    void IAttackQueueEffectSeams.LaunchMissile(int mon, in MissileEvent missile, WorldObject? held)
        => LaunchMissile(mon, in missile, held);

    void IAttackQueueEffectSeams.StartEffect(in EffectEvent effect, int attach)
        => StartEffect(in effect, attach);
}
