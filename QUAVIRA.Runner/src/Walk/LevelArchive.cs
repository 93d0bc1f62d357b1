/*
 * Builds the save segment for the current level by reading the live walk world and laying it over
 * the segment that was loaded. Segment is the entry point; it calls Objects, Creature, Npcs and
 * Events, and each of these starts from the loaded record where one exists and replaces only the
 * fields the world holds, so everything else passes through unchanged. Creature records take their
 * man record from Man, their limb tags from Hanging and their mount bytes from MountRecord.
 * Nothing here writes to the world; it only reads it and the loaded segment.
 */
using QUAVIRA.Content.Saves;
using QUAVIRA.Core;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Physics;
namespace QUAVIRA.Runner.Walk;

/// <summary>Reads the live level back into a <see cref="LevelSegment"/> at save time.</summary>
public static class LevelArchive
{
    /// <summary>
    /// Length that Man pads each creature's enchant-time list out to, with zeros.
    /// </summary>
    const int EnchantTimesInRecord = 16;

    /// <summary>
    /// Bit 3 (value 8) of an object's flags, tested with bit 6 (value 64) when Objects decides
    /// whether a new object is a prop.
    /// </summary>
    const byte PropBit = 1 << 3;
    /// <summary>The brain gives out sixteen handler words.</summary>
    const int NpcHandlers = 16;

    /// <summary>Apply a live level over the loaded round-trip. The event section is the one that
    /// came in when either side has none.</summary>
    public static LevelSegment Segment(WalkWorld world, LevelSegment loaded)
    {
        // Loaded creatures are looked up by slot, so their slots must be distinct or ToDictionary
        // throws.
        var was = loaded.Creatures.ToDictionary(c => c.Slot);
        var creatures = new List<SegmentCreature>();
        // The scan starts at slot 6, so slots 0 to 5 never enter the saved creature list.
        for (var slot = 6; slot < world.Creatures.Count; slot++)
        {
            // A slot is saved only when it is in use and the world holds a body for it.
            if (world.Creatures[slot].InUse == 0 || !world.World.CreatureObjects.TryGetValue(slot, out var body)) continue;
            // A creature with no loaded record gets null here, and Creature then builds a fresh
            // record; the mount bytes are set afterwards from the creature's Mount index.
            creatures.Add(Creature(slot, world.Creatures[slot], body, was.GetValueOrDefault(slot)) with
            {
                MountRecord = MountRecord(world, world.Creatures[slot].Mount),
            });
        }

        // Holds is null when the level has no event world, and then the loaded hold triggers are
        // kept as they are.
        var holds = world.Events?.World.Holds;
        // ObjectCount takes the larger value, so it never drops below the loaded count even when
        // fewer objects are live.
        var result = loaded with
        {
            Objects = Objects(world, loaded),
            ObjectCount = Math.Max(loaded.ObjectCount, world.ItemObjects.Objects.End),
            CreatureCount = world.Creatures.Count,
            HoldTriggers = holds is null ? loaded.HoldTriggers
                : [.. Enumerable.Range(0, holds.Count).Select(i => new HoldTrigger(holds.Creatures[i], holds.Radii[i]))],
        };
        // The live event section replaces the loaded one only when both exist; otherwise the
        // loaded section, which may be null, is returned.
        return result with
        {
            Creatures = creatures,
            Npcs = Npcs(world, loaded),
            MessageIds = new SavedMessageIds(world.Npcs.Local.LastId, [.. world.Npcs.Messages.Ids],
                [.. world.Npcs.Messages.IdNpcs])
            {
                Queued = world.Npcs.Messages.Queue.Count,
                Places = world.Npcs.Messages.Queue.PlacesNow(),
            },
            Events = world.Events is { } events && loaded.Events is { } ev
                ? Events(world, events, ev) : loaded.Events,
        };
    }

    /// <summary>Every dropped object, where it lies now. The place comes off the object's body;
    /// the pitch and roll come off the missile while it is out.</summary>
    static List<SegmentObject> Objects(WalkWorld world, LevelSegment loaded)
    {
        // Objects that came in with the load are kept, but their position and frame are refreshed
        // from their bodies where a body still exists.
        var saved = loaded.Objects.Select(o => Placed(world, o)).ToList();
        // Indices already in the loaded list are skipped by the loop below, so no object is saved
        // twice.
        var heldBack = loaded.Objects.Select(o => o.Index).ToHashSet();
        // Only slots from First up to End minus one are scanned.
        var objects = world.ItemObjects.Objects;
        for (var slot = objects.First; slot < objects.End; slot++)
        {
            if (heldBack.Contains(slot)
                || !objects.Slots.TryGetValue(slot, out var made)
                || !world.World.TerrainObjects.TryGetValue(slot, out var body)) continue;
            // An object is a prop when bit 3 is set and bit 6 is clear: flags 8 make a prop, flags
            // 72 do not.
            var isProp = (made.ObjectFlags & 64) == 0 && (made.ObjectFlags & PropBit) != 0;
            // Missile is null when no made entry has this slot or the entry has no missile.
            var missile = world.ItemObjects.Made.FirstOrDefault(m => m.Slot == slot)?.Missile;
            // Heading always comes from the body; pitch and roll come from the missile when there
            // is one, else from the object's stored turn.
            var turn = new Vec3(missile?.Pitch ?? made.Turn.X, body.Heading, missile?.Roll ?? made.Turn.Z);
            saved.Add(new SegmentObject(slot, objects.Data[slot], isProp,
                body.Position, turn, body.Frame, body.Visible));
        }
        // Loaded and newly found objects are merged into index order.
        return saved.OrderBy(o => o.Index).ToList();
    }

    /// <summary>A body set down where the world last knew it.</summary>
    static SegmentObject Placed(WalkWorld world, SegmentObject o) =>
        !world.World.TerrainObjects.TryGetValue(o.Index, out var body) ? o
        : o with { Position = body.Position, Frame = body.Frame };

    /// <summary>A worn body's limb tags in part order, zero where none hangs.</summary>
    internal static short[] Hanging(WorldObject body)
    {
        // The array always has 28 entries, whatever the body carries.
        var hung = new short[28];
        // The count is bounded by the parts, the attachments and 28: with 30 parts and 5
        // attachments, only the first 5 tags are filled and the rest stay zero. When Attachments
        // is null, every entry is zero.
        var count = Math.Min(28, Math.Min(body.Parts.Length, body.Attachments?.Count ?? 0));
        // A null part also leaves a zero.
        for (var i = 0; i < count; i++) hung[i] = (short)(body.Parts[i]?.ObjectTag ?? 0);
        return hung;
    }

    static SegmentCreature Creature(int slot, Creature c, WorldObject body, SegmentCreature? was)
    {
        // The man record is built first, from the creature and its body frame.
        var man = Man(c, body);
        // X and Z of the offset carry over from the loaded record, or start from default for a new
        // creature; Y is always replaced with the live shadow offset.
        var offset = was?.Offset ?? default;
        offset.Y = c.ShadowOffset;
        // MoveFlags packs Flags into the low byte and Flags2 into the next byte: Flags 5 with
        // Flags2 2 gives 0x0205.
        var kept = new SegmentCreature(slot, (int)c.Kind, c.Position, c.Angles, Hanging(body),
                             c.AiFlags, body.Visible, c.WalkGoal, man, c.LastStep, c.WalkDistance,
                             c.LockedTarget, c.TargetFlag,
                             c.Target, c.CurrentSpell, c.CurrentItem, c.Riding, c.Mount,
                             (ushort)((int)c.Flags | ((int)c.Flags2 << 8)), (byte)body.State, body.FallTime,
                             c.ImpulseDirection, c.ImpulseSpeed, offset, body.Turning?.Saved())
            {
                // Loot is copied element by element into a new list rather than shared with the
                // creature.
                FightWords = new SegmentFightWords([.. c.Equipment], [.. c.Loot.Select(l => l)],
                    c.ThrownWord, c.Damagers),
                Shadow = (sbyte)body.ShadowTexture,
                Height = c.Height,
            };
        // the rest of the saved record stays as it was read; these come out where the world has them
        return was is { } old ? old with
        {
            Slot = kept.Slot, RecordId = kept.RecordId, Position = kept.Position, Angles = kept.Angles,
            AttachedItems = kept.AttachedItems, AiFlags = kept.AiFlags, Visible = kept.Visible,
            WalkGoal = kept.WalkGoal, Man = kept.Man, LastStep = kept.LastStep, WalkDistance = kept.WalkDistance,
            LockedTarget = kept.LockedTarget, TargetFlag = kept.TargetFlag,
            Target = kept.Target, CurrentSpell = kept.CurrentSpell,
            CurrentItem = kept.CurrentItem, Riding = kept.Riding, Mount = kept.Mount,
            MoveFlags = kept.MoveFlags, PhysicsState = kept.PhysicsState, FallTime = kept.FallTime,
            ImpulseDirection = kept.ImpulseDirection, ImpulseSpeed = kept.ImpulseSpeed,
            Offset = kept.Offset, Turning = kept.Turning, FightWords = kept.FightWords,
            Shadow = kept.Shadow, Height = kept.Height,
        } : kept;
    }

    /// <summary>A mounted creature's mount machine, or null when it stands free.</summary>
    public static byte[]? MountRecord(WalkWorld world, short mount) =>
        mount is < 0 or >= 16 ? null : MountRecordReader.ToBytes(world.Mounts.Records[mount]);

    /// <summary>
    /// Exactly 14 afflictions are copied. The enchant times are padded with zeros to 16, so 12
    /// times gain 4 zeros; more than 16 cannot be padded.
    /// </summary>
    public static SavedManRecord Man(Creature c, WorldObject body) => new(
        c.HitPoints, c.MaxHitPoints, c.DeathState,
        [.. c.Afflictions.AsSpan().Slice(0, 14)],
        c.Action, c.ActionArg,
        c.Gait, c.PhaseClock,
        body.Frame, c.AnimSeq, c.AnimSeqBack,
        c.RiseLimit, c.SinkClock, c.FallStart, c.MoveBudget,
        c.EnchantCount,
        [.. c.EnchantTime, .. new int[EnchantTimesInRecord - c.EnchantTime.Length]],
        c.FadeMode, c.FadeLevel, c.FadeDirection, c.FadeTarget, c.FadePeriod, c.FadeClock,
        c.Air, c.AirMax, c.AirClock)
    {
        Fight = new SavedManFight(c.Fatigue, c.Accuracy, c.Defense, c.ArmorClass, c.ShieldValue,
                                      c.ActionTime, c.Might, c.Agility, c.ArmorBonus,
                                      c.DamageBonus, c.Threat, c.Quickness, c.Status, c.Status2,
                                      c.BlowFlags, c.ActionAnimation, [.. c.LaterSequences],
                                      c.CorpseTurn),
        Breath = c.Breath,
        BreathMax = c.BreathMax,
    };

    /// <summary>The whole brain of every active creature with a mind. A saved record whose
    /// creature is no longer active but still in use goes as it came, at the next slot.</summary>
    static List<SegmentNpc> Npcs(WalkWorld world, LevelSegment loaded)
    {
        var npcs = new List<SegmentNpc>();
        var active = world.Npcs.Active;
        // Only the first loaded record for each creature is kept, so duplicate creature entries
        // drop out.
        var saved = loaded.Npcs.GroupBy(n => n.Creature).ToDictionary(g => g.Key, g => g.First());
        // Slot is the position in the active list, and it is stored as ActiveSlot.
        for (var slot = 0; slot < active.Count; slot++)
        {
            // Entries in the active list are creature slots, so they index world.Creatures.
            var c = world.Creatures[active[slot]];
            var mind = c.Mind;
            // An active creature without a mind gets no record, and since it is active its loaded
            // record is not appended below either.
            if (mind is null) continue;
            // Without NPC facts, TalkingTo is -1 and BusyTime is 0.
            var facts = c.Npc ?? new(-1, 0);
            // A creature with no loaded record starts from a fresh one with empty lists, and the
            // fields below then overwrite it.
            var kept = saved.GetValueOrDefault(active[slot])
                ?? new SegmentNpc(active[slot], facts.TalkingTo, facts.BusyTime, [], [], [], 0);
            // The loaded record's remaining fields pass through, while every live brain field is
            // rewritten; only the first 16 handler words are kept.
            npcs.Add(kept with
            {
                Creature = active[slot], TalkingTo = facts.TalkingTo, BusyTime = facts.BusyTime,
                Greeted = [.. c.NpcGreeted], BusyFor = [.. c.NpcBusyFor], Wait = [.. c.NpcWait],
                GreetRange = c.NpcGreetRange, ActiveSlot = slot, Number = (int)c.Species,
                Purse = mind.Purse, Stock = [.. c.NpcStock], Prices = [.. c.NpcPrices],
                SellList = [.. mind.SellList],
                Handlers = new List<short>(mind.Handlers.Take(NpcHandlers)),
                RunState = mind.RunState,
                Trade = mind.Trade, Flags = [.. mind.Flags],
                ByeRange = c.NpcByeRange, YieldMark = mind.YieldMark,
                IdleSeconds = mind.IdleSeconds,
                Acts = new List<SegmentNpcAct>(c.NpcActions.Take(c.NpcActionCount).Select(a => new SegmentNpcAct(a.By, a.Act, a.Resume, a.Argument, a.Extra, a.Talk))),
                Waits = new List<SegmentNpcWait>(mind.Waits.Select(w => new SegmentNpcWait(w.Member, w.Kind, w.Resume, w.MsLeft))),
                WaitEntries = SegmentNpcWaits.Bytes(mind.Waits.EntriesNow()),
            });
        }

        // Loaded records whose creature is not active but still in use are appended unchanged,
        // numbered after the active entries.
        npcs.AddRange(loaded.Npcs.Where(n => !active.Contains(n.Creature) && world.Creatures[n.Creature].InUse != 0)
                      .Select(n => n with { ActiveSlot = npcs.Count }));
        return npcs;
    }

    /// <summary>The live event world over the saved one: the triggers, areas, specials, switches,
    /// and the whole event queue with each event's trigger. Switch and trap props come out where
    /// the world has them; the rest of the section returns as it came.</summary>
    static SegmentEvents Events(WalkWorld world, WalkEvents events, SegmentEvents saved)
    {
        var w = events.World;
        var queue = w.Queue;
        var trigger = new List<SavedQueuedEvent>();
        // The queue is walked as a linked list from Head through Next until -1, and stops after
        // 128 events even if more are linked.
        for (var slot = queue.Head; slot != -1 && trigger.Count < 128; slot = queue.Next[slot])
        {
            var e = queue.Events[slot];
            // The search begins at trigger 1, so trigger 0 is never matched, and the result is -1
            // when no trigger has the same Data.
            var t = Array.FindIndex(w.Triggers, 1, t => t.Data == e.Data);
            trigger.Add(SavedQueuedEvent.Of(slot, e.Code, e.Timer, e.Active, e.TimerStarted, e.Who, t));
        }
        // Each event table skips entry 0, so the saved ids start at 1. Occupied takes a 16-entry
        // window starting at Spoke times 16: Spoke 2 gives entries 32 to 47. Fields not set here,
        // including the rest of Slots, are kept from the loaded section.
        return saved with
        {
            Triggers = new List<SavedTrigger>(Enumerable.Range(1, w.Triggers.Length - 1)
                .Select(i => w.Triggers[i])
                .Select((t, i) => new SavedTrigger(i + 1, t.WatchedState, t.Armed, t.LastSeen, t.OneShot, [.. t.Data]))),
            BoundAreas = new List<SavedBoundArea>(Enumerable.Range(1, w.BoundAreas.Length - 1)
                .Select(i => (i, w.BoundAreas[i]))
                .Select(x => new SavedBoundArea(x.i, x.Item2.State, x.Item2.Armed, x.Item2.Inside, x.Item2.OneShot))),
            Specials = new List<SavedSpecial>(Enumerable.Range(1, w.Specials.Length - 1)
                .Select(i => (i, w.Specials[i]))
                .Select(x => new SavedSpecial(x.i, x.Item2.State, x.Item2.Armed, x.Item2.Unknown8, x.Item2.OneShot))),
            Switches = new List<SavedSwitch>(Enumerable.Range(1, w.Switches.Length - 1)
                .Select(i => (i, w.Switches[i]))
                .Select(x => new SavedSwitch(x.i, x.Item2.Target, x.Item2.Enabled, x.Item2.On, x.Item2.OneShot, x.Item2.Unlocked))),
            Entities = new List<SavedEntity>(events.EntityRecords().Select(e => new SavedEntity(e.Bsp, e.Entity, e.Position, e.NavPoint, e.Blocked))),
            SwitchProps = [.. SegmentProps.Switches(w).ToArray()],
            TrapProps = [.. SegmentProps.Traps(w, world.Items.Traps).ToArray()],
            Occupied = SegmentEvents.OccupiedBytesOf(events.DeedState.Occupied.Skip(world.Items.World.Spoke * NpcHandlers).Take(NpcHandlers)),
            QueueHead = queue.Head, QueueTail = queue.Tail,
            QueuePrevious = [.. queue.Previous], QueueNext = [.. queue.Next],
            Queue = trigger,
            Slots = saved.Slots with
            {
                EncounterIndex = world.EncounterState.PurgeIndex,
                Encounters = [.. world.EncounterState.Creature],
                FaunaIndex = world.FaunaState.Index, Fauna = [.. world.FaunaState.Creature],
                Conjured = [.. world.Conjured.Creature], ConjureTime = [.. world.Conjured.Time],
                ConjureTurn = [.. world.Conjured.Turn],
            },
            WorldItems = SegmentEvents.WorldItemBlock(world.Items.World.PurgeIndex, world.Items.World.List),
        };
    }
}
