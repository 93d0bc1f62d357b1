using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// Spells that build up on a creature over time and land on it once a
/// second.
/// </summary>
public sealed class SpellAccumulation
{
    private readonly CreatureTable _creatures;
    private readonly ObjectWorld _world;
    private readonly IReadOnlyList<SpellFacts> _spells;
    private readonly GameRandom _random;
    private readonly ISpellAccumulationSeams _client;

    /// <summary>
    /// How many can be active at once. When the list is full, a new
    /// spell simply does not take hold.
    /// </summary>
    public const int Capacity = 128;

    /// <summary>
    /// Spell numbers from here up are effect numbers themselves.
    /// </summary>
    private const int CreatureSpells = 1000;

    /// <summary>
    /// Builds land this often, whatever the frame rate.
    /// </summary>
    private const int LandEveryMs = 1000;

    /// <summary>
    /// A spell nothing has answered for this long lets go of the
    /// creature.
    /// </summary>
    private const int IdleLimitMs = 500;

    /// <summary>
    /// A builder's first landing comes half a second in, not a second.
    /// </summary>
    private const int StartClock = 500;

    /// <summary>
    /// The death state a fallen creature is put into.
    /// </summary>
    private const int Tomb = 5;

    /// <summary>
    /// Reach and full-strength reach passed along with a landing.
    /// </summary>
    private const int Reach = 1024;

    private const int FullReach = 768;

    /// <summary>
    /// The spoke on which death bursts go off.
    /// </summary>
    private const int BeastSpoke = 12;

    /// <summary>
    /// The resistance class of the last landing, and the blast.
    /// </summary>
    private int _resistance;
    private const int Charm = 17;
    private const int Vampiric = 103;
    private const int PoisonResistance = 30;
    private const int DeathBlast = 38;
    private const int GreatBlast = 71;
    private const int BlastSound = 14;
    private const int BlastKind = 4;

    public SpellAccumulation(
        CreatureTable creatures,
        ObjectWorld world,
        IReadOnlyList<SpellFacts> spells,
        GameRandom random,
        ISpellAccumulationSeams seams)
    {
        _creatures = creatures;
        _world = world;
        _spells = spells;
        _random = random;
        _client = seams;
        Records = System.Linq.Enumerable.Range(0, Capacity)
            .Select(_ => new AccumulatedSpell())
            .ToArray();
    }

    public AccumulatedSpell[] Records { get; }

    public int Count { get; set; }

    /// <summary>
    /// The last burst of a death spell may still have blasts left in it
    /// after the spell is gone.
    /// </summary>
    public int BlastsLeft { get; set; }

    public int BlastTimer { get; set; }

    public Vec3 BlastBase { get; set; }

    public void Start()
    {
        BlastsLeft = 0;
        BlastTimer = 0;
        Count = 0;
    }

    /// <summary>
    /// Clears the list and leaves a death burst already under way.
    /// </summary>
    public void Stop() => Count = 0;

    /// <summary>
    /// One record per owner, target and spell.
    /// </summary>
    public int Find(int owner, int target, int spell)
    {
        for (int i = 0; i < Count; i++)
        {
            var existing = Records[i];
            if (existing.Owner == owner && existing.Target == target && existing.Spell == spell)
            {
                return i;
            }
        }

        // The free slot is filled before the capacity check. Count is never left at Capacity, so
        // the slot at Count is always in range, and at most Capacity - 1 records are live at once.
        var record = Records[Count];
        record.Owner = owner;
        record.Target = target;
        record.Spell = spell;
        record.Amount = 0f;
        record.Afflictions = 0;
        record.Clock = StartClock;
        record.Idle = 0;
        Count++;
        if (Count >= Capacity)
        {
            Count--;
            return -1;
        }

        return Count - 1;
    }

    /// <summary>
    /// A spell hit a creature and builds up on it.
    /// </summary>
    public void Collide(int spell, int owner, int target, float reach, float strength, int frameMs)
    {
        if (target < 0 || _creatures[target].InUse == 0 || spell < 0)
        {
            return;
        }

        int effect = EffectOf(spell);
        // A charm on a creature whose type class is not 2 or 3, or which has no type, builds
        // nothing. The record is still made or kept, and emptied.
        bool disbelieved = effect == Charm
            && _creatures[target].Type is not ({ Class: 2 } or { Class: 3 });
        int index = Find(owner, target, spell);
        if (index == -1)
        {
            return;
        }

        var record = Records[index];
        // Any hit keeps the record from going idle, even one that builds nothing.
        record.Idle = 0;
        if (disbelieved)
        {
            record.Amount = 0f;
            record.Afflictions = 0;
            return;
        }

        (int rate, float near, float far, int afflictions) = Buildup(effect);
        // An effect with no build mode still holds a record. That record lands with nothing in it
        // and takes the CameToNothing path.
        switch (Mode(effect))
        {
            case BuildMode.Rate:
                // Strength zero is never used.
                if (strength != 0f)
                {
                    Add(record, rate, strength, frameMs, afflictions);
                }

                break;
            case BuildMode.Ratio:
                if (strength != 0f)
                {
                    // Ratio builds once per hit, not per millisecond: rate 36, reach 512 and
                    // strength 256 add 72.
                    float ratio = (float)((double)reach / (double)strength);
                    if (ratio != 0f)
                    {
                        record.Amount = (float)((double)rate * (double)ratio + record.Amount);
                        record.Afflictions |= afflictions;
                    }
                }

                break;
            case BuildMode.Fading:
                Fade(record, rate, near, far, reach, strength, frameMs, afflictions);
                break;
        }
    }

    /// <summary>
    /// Far away the spell counts for nothing; near, for all of it.
    /// </summary>
    private static void Fade(
        AccumulatedSpell r,
        int rate,
        float near,
        float far,
        float reach,
        float strength,
        int frameMs,
        int afflictions)
    {
        // Beyond far nothing builds. Inside near, fromNear is clamped to 0 so the full rate
        // applies.
        if (X87.AboveOrEqual(reach, far))
        {
            return;
        }

        float span = far - near;
        float fromNear = reach - near;
        if (X87.Above(0d, fromNear))
        {
            fromNear = 0f;
        }

        // Between near and far the rate falls in a straight line. Effect 27 (rate 60, near 512,
        // far 1024) at reach 768 gets ratio 0.5 and rate 30.
        float ratio = (span - fromNear) / span;
        if (ratio == 0f)
        {
            return;
        }

        int fadedRate = X87.Chop((double)rate * (double)ratio);
        if (strength != 0f)
        {
            Add(r, fadedRate, strength, frameMs, afflictions);
        }
    }

    private static void Add(AccumulatedSpell r, int rate, float strength, int frameMs, int afflictions)
    {
        // The rate is per second, divided by strength. frameMs 50, rate 20 and strength 1 add 1.0,
        // so a full second of contact adds 20.
        double amount = frameMs * rate / (strength * 1000d);
        r.Afflictions |= afflictions;
        r.Amount = (float)(amount + r.Amount);
    }

    private static BuildMode Mode(int effect)
    {
        return effect switch
        {
            9 or 17 or 30 or 76 or 82 or 103 or 1002 or 1006 or 1013 or 1025 or 1032 or 1045
                => BuildMode.Rate,
            25 or 43 or 71 or 1003 or 1004 or 1021 or 1028
                => BuildMode.Ratio,
            23 or 27 or 32 or 46 or 65 or 66 or 1023 or 1024
                => BuildMode.Fading,
            _ => BuildMode.None,
        };
    }

    /// <summary>
    /// Per second, over how much reach, and which afflictions it adds.
    /// </summary>
    private static (int Rate, float Near, float Far, int Afflictions) Buildup(int effect)
    {
        // Named constants here stand only for their numbers (BlastSound 14, BeastSpoke 12,
        // Capacity 128), so changing those constants changes these rows. Affliction masks are bit
        // sets read by Afflict; 576, for example, is bits 6 and 9.
        return effect switch
        {
            9 => (20, 0f, 0f, 0),
            17 => (250, 0f, 0f, 0),
            23 => (15, 512f, 1024f, 0),
            25 => (36, 0f, 0f, 0),
            27 => (60, 512f, 1024f, 0),
            30 => (80, 0f, 0f, 0),
            32 => (32, 1024f, 2548f, 0),
            43 => (32, 0f, 0f, 8),
            46 => (5, 1024f, 2048f, 0),
            65 => (15, 1520f, 2548f, 0),
            66 => (24, 1024f, 2548f, 576),
            71 => (18, 0f, 0f, 576),
            76 => (BlastSound, 0f, 0f, 0),
            82 => (48, 0f, 0f, 0),
            103 => (36, 0f, 0f, 0),
            1002 => (BeastSpoke, 0f, 0f, 0),
            1003 => (32, 0f, 0f, 8),
            1004 => (36, 0f, 0f, 0),
            1006 => (BlastSound, 0f, 0f, 264),
            1013 => (52, 0f, 0f, 0),
            1021 => (18, 0f, 0f, 576),
            1023 => (9, 1524f, 3072f, 513),
            1024 => (24, 1524f, 3072f, 584),
            1025 => (18, 0f, 0f, 256),
            1028 => (24, 0f, 0f, 8),
            1032 => (24, 0f, 0f, 0),
            1045 => (10000, 0f, 0f, Capacity),
            _ => (6, 0f, 0f, 0),
        };
    }

    /// <summary>
    /// A spell number below CreatureSpells indexes _spells and must be within its range.
    /// </summary>
    private int EffectOf(int spell) => spell < CreatureSpells ? _spells[spell].Id : spell;

    public void AddAffliction(int mon, int index, int amount)
    {
        var c = _creatures[mon];
        c.Afflictions[index] = c.Afflictions[index] + amount;
        // Slots below 6 are party members, whose counts are mirrored.
        if (mon < 6)
        {
            c.MemberAfflictions[index] = c.Afflictions[index];
        }
    }

    public void Run(int frameMs, int spoke)
    {
        // This is reset on each Run. A landing whose effect gives no resistance class reuses the
        // class set by an earlier landing in the same Run, or 0 if there was none.
        _resistance = 0;
        if (BlastsLeft >= 0)
        {
            Blasts(frameMs, spoke);
        }

        int i = 0;
        while (i < Count)
        {
            var record = Records[i];
            int flag = 0;
            record.Clock = record.Clock + frameMs;
            record.Idle = record.Idle + frameMs;
            // A record lands on the first frame its clock passes LandEveryMs. It starts at
            // StartClock, so the first landing comes just over half a second after the first hit.
            if (record.Clock > LandEveryMs)
            {
                flag = 1;
                record.Clock = 0;
            }

            if (record.Idle > IdleLimitMs)
            {
                flag = 3;
            }

            // This check comes last and overwrites flag 3, so a record whose creature is gone is
            // dropped without a final landing.
            if (_creatures[record.Target].InUse == 0)
            {
                flag = 2;
            }

            if ((flag & 1) != 0)
            {
                // Flag 3 (idle) lands one last time, with damage class 0, before the record is
                // removed.
                Land(record, (flag & 2) != 0);
            }

            if ((flag & 2) != 0)
            {
                // i stays put because Remove shifts the next record into this slot.
                Remove(i);
            }
            else
            {
                i++;
            }
        }
    }

    private void Remove(int index)
    {
        // Later records move down by value and keep their order. An index held across this call
        // may name a different record.
        Count--;
        for (int i = index; i < Count; i++)
        {
            Records[i].CopyFrom(Records[i + 1]);
        }
    }

    /// <summary>
    /// What a builder does when a second passes on its creature.
    /// </summary>
    private void Land(AccumulatedSpell r, bool last)
    {
        int owner = r.Owner;
        int target = r.Target;
        int effect = EffectOf(r.Spell);
        var c = _creatures[target];
        // Nothing above zero built up, so there is no damage, only the no-effect path.
        if (!X87.Below(0d, r.Amount))
        {
            CameToNothing(owner, target);
            return;
        }

        // The whole amount lands and the remainder carries over to the next second. A remainder
        // below zero, from rounding up, is dropped rather than owed.
        int n = X87.Chop(r.Amount + 0.5);
        r.Amount = (float)((double)r.Amount - (double)n);
        if (X87.Above(0d, r.Amount))
        {
            r.Amount = 0f;
        }

        // n 20 gives Dice(3, 6, 5); n 5 gives Dice(1, 3, 2).
        var dice = n > 6
            ? new Dice(n / 6, 6, (n / 6) + (n % 6))
            : new Dice(1, n - (n / 2), n / 2);
        (int damageClass, int? resistance, bool focus, bool tire) = Landing(effect);
        if (resistance is { } resistanceClass)
        {
            _resistance = resistanceClass;
        }

        if (tire)
        {
            dice = _client.Tire(owner, dice);
        }

        int full = _client.Roll(dice);
        // This is read before the damage so Drain can tell how much the hit took.
        int hpBefore = c.HitPoints;
        if (focus)
        {
            full = _client.Focus(owner, full);
        }

        _client.SpellDamage(target, full, owner, target, Reach, FullReach, last ? 0 : damageClass, _resistance);
        Afflict(r, owner, target);
        // Afflictions are cleared at each landing, so each second's collected set gets only one
        // chance.
        r.Afflictions = 0;
        if (effect == Vampiric)
        {
            Drain(owner, target, hpBefore);
        }
    }

    /// <summary>
    /// Nothing built up. A living creature not yet talking to anyone
    /// turns to the party member who cast the spell.
    /// </summary>
    private void CameToNothing(int owner, int target)
    {
        var c = _creatures[target];
        if (c.DeathState >= 3)
        {
            return;
        }

        _client.NothingLine(target);
        // Only a party caster (slot 0 to 5) facing a living non-party creature with a species sets
        // that creature talking. If such a creature has no NPC record, this throws.
        if (owner is < 0 or >= 6 || target < 6 || c.Species == 0 || c.DeathState != 0)
        {
            return;
        }

        var brain = c.Npc
            ?? throw new InvalidOperationException($"creature {target} of species {c.Species} has no NPC record");
        if (brain.TalkingTo != -1)
        {
            return;
        }

        _client.NpcReacts(target, owner, 0, 0);
        brain = brain with { TalkingTo = (sbyte)owner };
        c.Npc = brain;
        _client.SetTarget(target, owner, 1);
    }

    private static (int DamageClass, int? Resistance, bool Focus, bool Tire) Landing(int effect)
    {
        return effect switch
        {
            9 => (59, 2, true, false),
            17 => (67, 11, true, false),
            23 or 25 or 27 or 32 => (11, 1, true, false),
            30 => (67, 1, true, false),
            43 => (59, 6, true, false),
            46 => (608, 7, true, false),
            65 => (66, 7, true, false),
            66 => (59, 9, true, false),
            71 => (59, 9, true, false),
            76 => (67, 10, true, false),
            82 => (60, 10, true, false),
            Vampiric => (60, 0, true, false),
            1002 => (59, 0, true, false),
            1003 => (59, 6, true, true),
            1004 => (11, 1, true, true),
            1006 => (59, 3, true, true),
            1013 => (60, 15, false, false),
            1021 => (59, 9, true, true),
            1023 => (64, 7, true, true),
            1024 => (64, 7, true, true),
            1025 => (59, 5, true, false),
            1028 => (59, 6, true, true),
            1032 => (13, 10, true, false),
            1045 => (60, 15, false, false),
            _ => (0, null, true, false),
        };
    }

    /// <summary>
    /// Ailments the builder collected in its last second each get a
    /// chance to take hold.
    /// </summary>
    private void Afflict(AccumulatedSpell r, int owner, int target)
    {
        int bits = r.Afflictions;
        for (int i = 0; i < 14; i++)
        {
            if ((bits & (1 << i)) == 0)
            {
                continue;
            }

            // Each collected bit has a 20 in 100 chance, except bit 7, which always applies. Bits
            // with no case below do nothing.
            if (_random.Next(100) >= 20 && i != 7)
            {
                continue;
            }

            switch (i)
            {
                case 0:
                    Affliction(owner, target, 0, new Dice(2, 5, 10), 2);
                    break;
                case 3:
                    Affliction(owner, target, 3, new Dice(1, 5, 5), 3);
                    break;
                case 9:
                    Affliction(owner, target, 9, new Dice(2, 5, 10), 9);
                    break;
                case 6:
                    _client.Poison(target, owner, _client.Focus(owner, 2) - 1, PoisonResistance);
                    break;
                case 7:
                    if (_creatures[target].DeathState >= 3)
                    {
                        _creatures[target].DeathState = Tomb;
                    }

                    break;
                case 8:
                    // Bit 8 needs a further 1 in 4 on top of the 20 in 100.
                    if (_random.Next(4) == 0
                        && _client.Petrify(target, owner, 0))
                    {
                        _client.SendLine();
                    }

                    break;
            }
        }
    }

    private void Affliction(int owner, int target, int affliction, Dice seconds, int resistance)
    {
        int duration = _client.Focus(owner, _client.Roll(seconds) * 1000);
        _client.SpellAffliction(target, affliction, duration, owner, target, Reach, FullReach, resistance);
    }

    /// <summary>
    /// The caster gets back the life the hit took, if it is still alive
    /// and not the target itself.
    /// </summary>
    private void Drain(int owner, int target, int hitPointsBefore)
    {
        int taken = hitPointsBefore - _creatures[target].HitPoints;
        if (taken <= 0 || owner < 0 || target == owner
            || _creatures[owner].InUse == 0 || _creatures[owner].DeathState != 0)
        {
            return;
        }

        if (_client.VampireHeal(owner, taken))
        {
            _client.SendLine();
        }
    }

    /// <summary>
    /// The blasts a final burst still owes.
    /// </summary>
    public void Blasts(int frameMs, int spoke)
    {
        // Blasts go off only on the beast spoke. On any other spoke the timer does not count down.
        if (BlastsLeft <= 0 || spoke != BeastSpoke)
        {
            return;
        }

        // The timer counts down across frames. FinalBlast sets it to 0, so the first follow-up
        // blast fires on the next Run, and each later one waits a fresh Next(100) + 100 ms.
        if (BlastTimer > frameMs)
        {
            BlastTimer -= frameMs;
            return;
        }

        BlastTimer = _random.Next(100) + 100;
        var at = BlastBase;
        float x = Spread(at.X);
        // Height spreads evenly around the base, unlike X and Z, which never land within 512 of
        // it.
        float y = (float)(at.Y + -512d + _random.Next(1024));
        float z = Spread(at.Z);
        var burst = new Vec3(x, y, z);
        _client.Explosion(DeathBlast, burst);
        _client.Sound(BlastSound, BlastKind, burst);
        BlastsLeft--;
        if (BlastsLeft < 0)
        {
            BlastsLeft = 0;
        }
    }

    /// <summary>
    /// A blast lands between 512 and 1023 to either side of where it was
    /// aimed.
    /// </summary>
    private float Spread(float coordinate)
    {
        return _random.Next(2) == 0
            ? (float)(coordinate + 512d + _random.Next(512))
            : (float)(coordinate + -512d - _random.Next(512));
    }

    /// <summary>
    /// A dying beast sets off a last burst of its own, seven to nine of
    /// them around where it fell.
    /// </summary>
    public void FinalBlast(int mon, int spoke)
    {
        if (spoke != BeastSpoke)
        {
            return;
        }

        // A new final blast replaces any burst still under way, both its count and its base.
        BlastsLeft = _random.Next(3) + 7;
        BlastTimer = 0;
        var at = _world.CreatureObjects[mon].CollisionBase;
        BlastBase = new Vec3(X87.LoadStore(at.X), X87.LoadStore(at.Y), X87.LoadStore(at.Z));
        _client.Explosion(GreatBlast, BlastBase);
        _client.Sound(BlastSound, BlastKind, BlastBase);
    }

    private enum BuildMode
    {
        None,
        Rate,
        Ratio,
        Fading,
    }
}
