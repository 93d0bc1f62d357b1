using System;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Fight;

/// <summary>
/// What the fight fires onto the world during a swing: the key frames, sounds,
/// deeds, missiles, effects and scene animations the animations schedule, and
/// <see cref="Check"/> executes as each comes due ([MM8IDA] AttackQueue). The
/// executor is the fight world's <see cref="IAttackQueueDeeds"/>: the queue owns
/// the lists; the deeds own the strikes, the sounds, the missiles and the
/// effects.
/// </summary>
public sealed class AttackQueue
{
    private CreatureTable _table;
    private ObjectWorld _world;

    public AttackQueue(CreatureTable table, ObjectWorld world)
    {
        _table = table;
        _world = world;
        KeyEvents = new KeyEvent[Capacity];
        Sounds = new SoundEvent[Capacity];
        Deeds = new DeedEvent[Capacity];
        Missiles = new MissileEvent[Capacity];
        Effects = new EffectEvent[Capacity];
        SceneAnimations = new SceneAnimation[Capacity];
    }

    /// <summary>
    /// Each list holds at most Capacity - 1 = 127 counted entries. At 127 an Add still writes slot
    /// 127, which is in bounds, but the count stays 127, so that slot lies outside the scanned
    /// range.
    /// </summary>
    public const int Capacity = 128;
    public const int KeyAttachItem = 32;
    public const int DeedSpell = 16;
    public const int DeedBlow = 21;
    public const int DeedSteal = 34;
    public const int DeedDrop = 38;
    public const int DeedSmash = 74;
    public const short EffectAtSceneObject = 32;
    private const int RightHand = 13;
    private const int LeftHand = 14;

    public KeyEvent[] KeyEvents { get; }

    public SoundEvent[] Sounds { get; }

    public DeedEvent[] Deeds { get; }

    public MissileEvent[] Missiles { get; }

    public EffectEvent[] Effects { get; }

    public SceneAnimation[] SceneAnimations { get; }

    public int KeyEventCount { get; set; }

    public int SoundCount { get; set; }

    public int DeedCount { get; set; }

    public int MissileCount { get; set; }

    public int EffectCount { get; set; }

    public int SceneAnimationCount { get; set; }

    /// <summary>
    /// Wipe the queue: no keys, sounds, deeds, effects, missiles or scene
    /// animations pending ([MM8IDA] AttackQueue = 0).
    /// </summary>
    public void Clear()
    {
        // Only the counts reset. Old entries stay in the arrays until later adds overwrite them.
        KeyEventCount = 0;
        SoundCount = 0;
        EffectCount = 0;
        MissileCount = 0;
        DeedCount = 0;
        SceneAnimationCount = 0;
    }

    /// <summary>
    /// Bump a queue count past one more entry; a full queue keeps its count
    /// ([MM8IDA]).
    /// </summary>
    private static int Grow(int count)
        => count + 1 < Capacity ? count + 1 : count;

    /// <summary>
    /// Queue a deed against Monster <paramref name="mon"/> ([MM8IDA] EventFlags
    /// access 1).
    /// </summary>
    public void AddDeed(int mon, int sequence, int target, int kind, int argument)
    {
        Deeds[DeedCount] = new DeedEvent
        {
            Creature = mon,
            Sequence = sequence,
            Seen = 0,
            Target = target,
            Kind = kind,
            Argument = argument
        };

        DeedCount = Grow(DeedCount);
    }

    /// <summary>
    /// Queue a missile ([MM8IDA] EventFlags access 4).
    /// </summary>
    public void AddMissile(in MissileEvent missile)
    {
        // The with expression queues a copy with Seen cleared, so a Seen value on the caller's
        // missile never carries into the queue.
        Missiles[MissileCount] = missile with { Seen = 0 };

        MissileCount = Grow(MissileCount);
    }

    /// <summary>
    /// Queue an effect on Monster <paramref name="mon"/> ([MM8IDA] EventFlags
    /// access 2).
    /// </summary>
    public void AddEffect(int mon, int sequence, int target, int effect,
        int argument, int attach, short flags)
    {
        ref EffectEvent slot = ref Effects[EffectCount];
        slot.Creature = mon;
        slot.Sequence = sequence;
        slot.Target = target;
        slot.Effect = effect;
        slot.Seen = 0;
        slot.Argument = argument;
        slot.Attach = attach;
        slot.Flags = flags;

        EffectCount = Grow(EffectCount);
    }

    /// <summary>
    /// Queue a sound ([MM8IDA] EventFlags access 8).
    /// </summary>
    public void AddSound(int mon, int sequence, int extra, int sound)
    {
        Sounds[SoundCount] = new SoundEvent
        {
            Creature = mon,
            Sequence = sequence,
            Seen = 0,
            Extra = extra,
            Sound = sound
        };

        SoundCount = Grow(SoundCount);
    }

    /// <summary>
    /// Queue a key frame + delay ([MM8IDA] EventFlags access 16).
    /// </summary>
    public void AddKeyEvent(int mon, int sequence, int delay, int extra,
        int kind, int item, int part, int sound)
    {
        KeyEvents[KeyEventCount] = new KeyEvent
        {
            Creature = mon,
            Sequence = sequence,
            Delay = delay,
            Seen = 0,
            Extra = extra,
            Kind = kind,
            Item = item,
            Part = part,
            Sound = sound
        };

        KeyEventCount = Grow(KeyEventCount);
    }

    /// <summary>
    /// Start Scene object <paramref name="o"/>'s <paramref name="sequence"/>;
    /// the controller of a network game tells the others ([MM8IDA]
    /// PlaySceneAnimation).
    /// </summary>
    public void PlaySceneAnimation(WorldObject o, short sequence,
        bool controllerOfNetworkGame, IFightWorldSeams seams)
    {
        int i = 0;
        // Matching is by reference, so one object holds at most one entry. Playing it again
        // restarts that entry in place rather than queueing a second.
        while (i < SceneAnimationCount && !ReferenceEquals(SceneAnimations[i].Object, o))
            i++;

        SceneAnimations[i] = new SceneAnimation
        {
            Object = o,
            Sequence = sequence,
            Pending = 1,
            Time = 0
        };

        // Only a new slot grows the count; a reused slot keeps it.
        if (i == SceneAnimationCount)
            SceneAnimationCount = Grow(SceneAnimationCount);

        if (controllerOfNetworkGame)
            seams.SceneAnimationTold(o, sequence);
    }

    /// <summary>
    /// Rearm Monster <paramref name="mon"/>'s key events; the last reset one's
    /// slot, or <c>-1</c> ([MM8IDA] EventFlags).
    /// </summary>
    public int ResetKeyEvents(int mon)
    {
        int last = -1;

        for (int i = 0; i < KeyEventCount; i++)
        {
            if (KeyEvents[i].Creature == mon)
            {
                last = i;
                // With Seen cleared, an entry whose sequence is no longer playing stays pending
                // until that sequence is seen playing again.
                KeyEvents[i].Seen = 0;
            }
        }

        return last;
    }

    /// <summary>
    /// Rearm Monster <paramref name="mon"/>'s deeds; the last reset one's slot,
    /// or <c>-1</c> ([MM8IDA] EventFlags).
    /// </summary>
    public int ResetDeeds(int mon)
    {
        int last = -1;

        for (int i = 0; i < DeedCount; i++)
        {
            if (Deeds[i].Creature == mon)
            {
                last = i;
                Deeds[i].Seen = 0;
            }
        }

        return last;
    }

    /// <summary>
    /// Rearm Monster <paramref name="mon"/>'s effects; the last reset one's
    /// slot, or <c>-1</c> ([MM8IDA] EventFlags).
    /// </summary>
    public int ResetEffects(int mon)
    {
        int last = -1;

        for (int i = 0; i < EffectCount; i++)
        {
            if (Effects[i].Creature == mon)
            {
                last = i;
                Effects[i].Seen = 0;
            }
        }

        return last;
    }

    /// <summary>
    /// Rearm Monster <paramref name="mon"/>'s missiles; the last reset one's
    /// slot, or <c>-1</c> ([MM8IDA] EventFlags).
    /// </summary>
    public int ResetMissiles(int mon)
    {
        int last = -1;

        for (int i = 0; i < MissileCount; i++)
        {
            if (Missiles[i].Creature == mon)
            {
                last = i;
                Missiles[i].Seen = 0;
            }
        }

        return last;
    }

    /// <summary>
    /// Rearm Monster <paramref name="mon"/>'s sounds; the last reset one's
    /// slot, or <c>-1</c> ([MM8IDA] EventFlags).
    /// </summary>
    public int ResetSounds(int mon)
    {
        int last = -1;

        for (int i = 0; i < SoundCount; i++)
        {
            if (Sounds[i].Creature == mon)
            {
                last = i;
                Sounds[i].Seen = 0;
            }
        }

        return last;
    }

    /// <summary>
    /// Drop queue entry <paramref name="i"/>, compacting the rest up
    /// ([MM8IDA]).
    /// </summary>
    private static void Remove<T>(T[] list, ref int count, int i)
    {
        // Entries after i slide down one, and the old last slot is left as is, outside the count.
        // Callers must not advance i after a removal, since the next entry now sits at i.
        count--;

        for (int k = i; k < count; k++)
            list[k] = list[k + 1];
    }

    /// <summary>
    /// Remove the entries of Monster <paramref name="mon"/> ([MM8IDA]
    /// EventRemoveMonster): its key events, effects and missiles always; its
    /// deeds and sounds all when <paramref name="all"/>, else only its blow,
    /// steal and smash deeds, and not the sounds of its dying or dead-down
    /// animation.
    /// </summary>
    public void RemoveCreature(int mon, bool all, IFightWorldSeams seams)
    {
        // Counts are properties, which cannot be passed by ref, so each loop works on a local and
        // writes it back.
        int count = KeyEventCount;

        for (int i = 0; i < count;)
        {
            if (KeyEvents[i].Creature == mon)
                Remove(KeyEvents, ref count, i);
            else
                i++;
        }

        KeyEventCount = count;

        count = DeedCount;

        for (int i = 0; i < count;)
        {
            DeedEvent e = Deeds[i];
            // Without all, this Monster's spell and drop deeds stay queued.
            bool free = e.Creature == mon
                && (all || e.Kind is DeedBlow or DeedSteal or DeedSmash);

            if (free)
                Remove(Deeds, ref count, i);
            else
                i++;
        }

        DeedCount = count;

        count = EffectCount;

        for (int i = 0; i < count;)
        {
            if (Effects[i].Creature == mon)
                Remove(Effects, ref count, i);
            else
                i++;
        }

        EffectCount = count;

        count = MissileCount;

        for (int i = 0; i < count;)
        {
            if (Missiles[i].Creature == mon)
                Remove(Missiles, ref count, i);
            else
                i++;
        }

        MissileCount = count;

        count = SoundCount;

        for (int i = 0; i < count;)
        {
            SoundEvent e = Sounds[i];
            // The first test makes e.Creature equal mon, so both animation lookups are for the
            // same Monster. Without all, a sound is kept when its sequence is that Monster's death
            // or dead-down animation.
            bool free = e.Creature == mon
                && (all
                    || seams.Animations.DeathAnimation(e.Creature, 25)
                        != e.Sequence)
                && (all
                    || seams.Animations.DeadDownAnimation(mon, 26)
                        != e.Sequence);

            if (free)
                Remove(Sounds, ref count, i);
            else
                i++;
        }

        SoundCount = count;
    }

    /// <summary>
    /// Advance the scene animations one frame ([MM8IDA] CheckSceneItems): a
    /// fresh one starts at its first frame, an old one accrues
    /// <paramref name="frameMs"/>; the whole steps taken are at one
    /// <paramref name="updateMs"/> per frame, toward the last frame (backwards
    /// when the last precedes the first), dropping out at the last one.
    /// </summary>
    public void StepSceneAnimations(int frameMs, int updateMs)
    {
        int count = SceneAnimationCount;
        int i = 0;

        while (i < count)
        {
            ref SceneAnimation entry = ref SceneAnimations[i];
            WorldObject o = entry.Object;
            AnimationSequence sequence = o.Sequences[entry.Sequence];

            // A freshly started entry only jumps to its first frame with Time at 0. It takes no
            // step on this call, and this call's frameMs is not counted.
            if (entry.Pending != 0)
            {
                o.Frame = sequence.First;
                entry.Pending = 0;
                entry.Time = 0;
            }
            else
            {
                entry.Time += frameMs;
            }

            // updateMs must be non-zero. Only whole steps are taken and the remainder carries:
            // Time 250 with updateMs 100 gives 2 steps and leaves 50.
            int steps = entry.Time / updateMs;
            entry.Time -= updateMs * steps;

            bool done = false;

            // Finishing needs a step taken while already on the last frame. With First 3 and Last
            // 5 the steps go 3 to 4, 4 to 5, then the third step ends it. Steps left over once
            // done are dropped.
            for (int step = 0; step < steps && !done; step++)
            {
                // When Last is below First the sequence plays backwards, counting the frame down
                // to Last.
                if (sequence.Last >= sequence.First)
                {
                    if (sequence.Last <= o.Frame)
                        done = true;
                    else
                        o.Frame++;
                }
                else if (sequence.Last >= o.Frame)
                {
                    done = true;
                }
                else
                {
                    o.Frame--;
                }
            }

            if (done)
            {
                // i stays put so the entry that slid into slot i is stepped this call; the count
                // is written back at once.
                Remove(SceneAnimations, ref count, i);
                SceneAnimationCount = count;
            }
            else
            {
                i++;
            }
        }
    }

    /// <summary>
    /// Monster <paramref name="mon"/>'s object with the animation it plays
    /// ([MM8IDA] Playing).
    /// </summary>
    private (WorldObject o, int sequence) Playing(int mon)
        => (_world.CreatureObjects[mon], _table[mon].AnimSeq);

    /// <summary>
    /// <see langword="true"/> when Monster <paramref name="mon"/> plays
    /// <paramref name="sequence"/> - marking <paramref name="seen"/> whilst it
    /// does - at or past its action frame; also when the animation has since
    /// moved on ([MM8IDA] AtAction).
    /// </summary>
    private bool AtAction(int mon, int sequence, ref int seen)
    {
        (WorldObject o, int playing) = Playing(mon);
        // When another sequence is playing, the entry fires only if it saw its own sequence play
        // earlier, so an entry whose sequence never played stays queued.
        if (playing != sequence)
            return seen != 0;

        // Seen is written through the ref into the queued entry itself, which is why callers pass
        // ref e.Seen.
        seen = 1;
        return o.Sequences[playing].Action <= o.Frame;
    }

    /// <summary>
    /// Run what the Monsters' animations have scheduled: key events, sounds,
    /// deeds, missiles and effects, in that order.
    /// </summary>
    public void Check(IAttackQueueDeeds deeds)
    {
        // Each list is scanned in full before the next. Within one call key events therefore fire
        // before sounds, sounds before deeds, and so on.
        FireKeyEvents(deeds);
        FireSounds(deeds);
        FireDeeds(deeds);
        FireMissiles(deeds);
        FireEffects(deeds);
    }

    /// <summary>
    /// The key events whose key frame has arrived ([MM8IDA] CheckEventFlags
    /// access 16): attach a kind-32 event's item, play its sound, drop it.
    /// </summary>
    private void FireKeyEvents(IAttackQueueDeeds deeds)
    {
        int i = 0;

        while (i < KeyEventCount)
        {
            ref KeyEvent e = ref KeyEvents[i];
            int mon = e.Creature;
            (WorldObject o, int sequence) = Playing(mon);

            bool at;

            if (sequence == e.Sequence)
            {
                e.Seen = 1;
                // The delay counts from the sequence's first frame, not its action frame: First 10
                // with Delay 4 fires at frame 14 or later.
                at = o.Sequences[sequence].First + e.Delay <= o.Frame;
            }
            else
            {
                at = e.Seen != 0;
            }

            if (!at)
            {
                i++;
                continue;
            }

            // Key events of any other kind are removed without doing anything.
            if (e.Kind == KeyAttachItem)
            {
                // An Item of 0 attaches nothing and a negative Sound plays nothing; either can
                // happen without the other.
                if (e.Item != 0)
                    deeds.AttachItem(mon, e.Item, e.Part);

                if (e.Sound >= 0)
                    deeds.Sound(e.Sound, mon);
            }

            int count = KeyEventCount;
            Remove(KeyEvents, ref count, i);
            KeyEventCount = count;
        }
    }

    /// <summary>
    /// The sounds whose action frame has come up ([MM8IDA] CheckEventFlags
    /// access 8).
    /// </summary>
    private void FireSounds(IAttackQueueDeeds deeds)
    {
        int i = 0;

        while (i < SoundCount)
        {
            ref SoundEvent e = ref Sounds[i];

            if (!AtAction(e.Creature, e.Sequence, ref e.Seen))
            {
                i++;
                continue;
            }

            deeds.Sound(e.Sound, e.Creature);
            int count = SoundCount;
            Remove(Sounds, ref count, i);
            SoundCount = count;
        }
    }

    /// <summary>
    /// The deeds whose action frame has come up ([MM8IDA] CheckEventFlags
    /// access 1): spells, blows, steals, drops, smashes.
    /// </summary>
    private void FireDeeds(IAttackQueueDeeds deeds)
    {
        int i = 0;

        while (i < DeedCount)
        {
            ref DeedEvent e = ref Deeds[i];
            int mon = e.Creature;

            if (!AtAction(mon, e.Sequence, ref e.Seen))
            {
                i++;
                continue;
            }

            // A kind matching no case is still removed.
            switch (e.Kind)
            {
                case DeedSpell:
                    // A Target of 0 or below makes the caster itself the final argument.
                    deeds.SpellHits(e.Argument, mon, e.Target,
                        e.Target > 0 ? e.Target : mon);
                    break;

                case DeedBlow:
                    if (deeds.LandBlow(mon, e.Target, e.Argument))
                        deeds.ShowMessage();
                    break;

                case DeedSteal:
                    deeds.Steal(mon, e.Target);
                    break;

                case DeedSmash:
                    deeds.Smash(mon, e.Target);
                    break;

                case DeedDrop:
                    // Argument serves as a part slot here. The drop happens only when that slot
                    // holds an object.
                    if (_world.CreatureObjects[mon].Parts[e.Argument] is not null)
                        deeds.DropFromHand(mon, e.Argument);
                    break;
            }

            int count = DeedCount;
            Remove(Deeds, ref count, i);
            DeedCount = count;
        }
    }

    /// <summary>
    /// The missiles whose action frame has come up ([MM8IDA] CheckEventFlags
    /// access 4): a launcher still holding the hand releases the missile and
    /// spends its charges, then a missile with a target is launched.
    /// </summary>
    private void FireMissiles(IAttackQueueDeeds deeds)
    {
        int i = 0;

        while (i < MissileCount)
        {
            ref MissileEvent e = ref Missiles[i];
            int mon = e.Creature;

            if (!AtAction(mon, e.Sequence, ref e.Seen))
            {
                i++;
                continue;
            }

            WorldObject o = _world.CreatureObjects[mon];
            // Hand 0 and 1 map to the right and left part slots. Any other value means no part, so
            // nothing is released or depleted.
            int hand = e.Hand switch
            {
                0 => RightHand,
                1 => LeftHand,
                _ => 0
            };
            WorldObject? part = hand is 0 ? (WorldObject?)null : o.Parts[hand];

            if (part is not null)
            {
                deeds.ReleaseMissile(mon, hand, e);
                // ThrownWord is stored after ReleaseMissile and before MissileReleased.
                _table[mon].ThrownWord = e.ThrownWord;
                deeds.MissileReleased(mon);

                // Monster numbers below 6 spend charges through DepleteMemberCharges with slot and
                // weapon; the rest go through DepleteCreatureCharges with ammunition only.
                if (mon < 6)
                    deeds.DepleteMemberCharges(mon, e.Slot, e.Weapon,
                        e.Ammunition);
                else
                    deeds.DepleteCreatureCharges(mon, e.Ammunition);
            }

            // Launching depends only on Target not being -1, so it runs even when part is null and
            // no release happened.
            if (e.Target != -1)
                deeds.LaunchMissile(mon, e, part);

            int count = MissileCount;
            Remove(Missiles, ref count, i);
            MissileCount = count;
        }
    }

    /// <summary>
    /// The effects whose action frame has come up ([MM8IDA] CheckEventFlags
    /// access 2): an attach the Monster no longer has becomes <c>-1</c>, then
    /// the effect is started.
    /// </summary>
    private void FireEffects(IAttackQueueDeeds deeds)
    {
        int i = 0;

        while (i < EffectCount)
        {
            ref EffectEvent e = ref Effects[i];
            int mon = e.Creature;

            if (!AtAction(mon, e.Sequence, ref e.Seen))
            {
                i++;
                continue;
            }

            int attach = e.Attach;

            // -1 means no attach. An attach the Monster no longer has is downgraded to -1 before
            // StartEffect sees it.
            if (attach != -1 && !deeds.HasAttach(mon, attach))
                attach = -1;

            deeds.StartEffect(e, attach);
            int count = EffectCount;
            Remove(Effects, ref count, i);
            EffectCount = count;
        }
    }
}
