/*
 * Turns a LevelSegment into its byte form. It first writes a 25-int header of zeros as a
 * placeholder. It then writes the object, creature, NPC, message-queue, entity, prop and event
 * blocks in that order, and each block stores its start position and record count in a shared
 * header array. At the end it seeks back to the start and overwrites the placeholder with that
 * array. Where the segment kept bytes from reading (its Unread data), they are copied back so
 * fields this code does not model are kept; otherwise zeros or -1 stand in. WriteOver fills each
 * creature's 302-byte stats record, and can also patch an existing record in place.
 */
using QUAVIRA.Core;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Scripts;

namespace QUAVIRA.Content.Saves;

/// <summary>
/// Writes a level segment's saved state back
/// into its bytes — the objects, creatures,
/// villagers and their trades, and the events.
/// </summary>
public static class SegmentWriter
{
    /// <summary>
    /// The header is 25 ints, so 100 bytes, and every offset the blocks record counts from the
    /// start of the buffer, header included.
    /// </summary>
    const int HeaderWords = 25;
    /// <summary>
    /// These are indexes into the header array, not byte offsets: each block has an offset word and
    /// a count word, apart from the message queue, which has only an offset.
    /// </summary>
    const int SwitchPropOffsetWord = 0;
    const int SwitchPropCountWord = 1;
    const int TrapPropOffsetWord = 2;
    const int TrapPropCountWord = 3;
    const int EntityOffsetWord = 4;
    const int EntityCountWord = 5;
    const int ObjectOffsetWord = 6;
    const int ObjectCountWord = 7;
    const int NpcOffsetWord = 8;
    const int NpcCountWord = 9;
    const int MonsterOffsetWord = 10;
    const int MonsterCountWord = 11;
    const int SpokeDataWord = 12;
    const int SpokeCountWord = 13;
    const int TriggerOffsetWord = 14;
    const int TriggerCountWord = 15;
    const int BoundOffsetWord = 16;
    const int BoundCountWord = 17;
    const int SpecialOffsetWord = 18;
    const int SpecialCountWord = 19;
    const int SwitchOffsetWord = 20;
    const int SwitchCountWord = 21;
    const int TrapOffsetWord = 22;
    const int TrapCountWord = 23;
    const int MessageQueueWord = 24;
    const int BspObjectFirstWords = 16;
    /// <summary>
    /// ObjectTags is written as exactly 5360 ints, padded with zeros when shorter and cut when
    /// longer.
    /// </summary>
    const int ObjectTagWords = 5360;
    /// <summary>
    /// At most 32 hold triggers fit; Creatures throws before writing them if there are more.
    /// </summary>
    const int HoldSlots = 32;
    const int AttachSlots = 28;
    const int EquipmentWords = 5;
    const int InventoryWords = 4;
    /// <summary>
    /// The active-NPC table has 128 int slots, each holding a creature value indexed by an NPC's
    /// ActiveSlot.
    /// </summary>
    const int ActiveNpcSlots = 128;
    const int StockEntries = 8;
    const int ScriptFlags = 32;
    const int Handlers = 16;
    const int UnknownBlockBytes = 224;
    const int MostActs = 16;
    const int MostWaits = 16;
    /// <summary>
    /// The wait table is 16 entries of 18 bytes, 288 bytes in all, and an earlier copy is reused
    /// only when it has exactly that length.
    /// </summary>
    const int WaitEntryBytes = 18;
    const int PartyMembers = 6;
    const int MountRecordBytes = 18;

    // Object kinds.

    const byte PropKind = 80;
    const byte ItemKind = 73;

    // A trigger's data.

    const int TriggerDataWords = 32;

    // A trap's run time's layout.

    const int TrapRunTimeBytes = 6;
    const int HiddenGroups = 4;

    // The scratch map.

    const int OccupiedBytes = 64;

    // World items.

    const int WorldItemBytes = 2048;
    const int GenEncounterBytes = 40;
    const int FaunaBytes = 20;
    const int ConjureSlotWords = 10;

    // The queue.

    const int QueueSlots = 128;
    const int QueueRecordBytes = 28;

    // The message queue's id tables.

    const int MessageQueueIdBytes = 1024;

    // The value of a stat that is unset.

    const int Unset = -1;

    // The man record's byte offsets.

    const int HitPoints = 0;
    /// <summary>
    /// These are byte offsets into the 302-byte stats record; each write seeks to its own offset,
    /// so the order of the writes does not decide where fields land.
    /// </summary>
    const int MaxHitPoints = 2;
    const int Fatigue = 4;
    const int Accuracy = 6;
    const int Defense = 8;
    const int ArmorClass = 10;
    const int ShieldValue = 12;
    const int DeathState = 14;
    const int ActionTime = 16;
    const int Affliction = 20;
    const int EnchantCount = 88;
    const int EnchantTime = 154;
    const int Might = 218;
    const int Agility = 220;
    const int ArmorBonus = 222;
    const int DamageBonus = 224;
    const int Threat = 226;
    const int Quickness = 228;
    const int Status = 230;
    const int Status2 = 231;
    const int BlowFlags = 232;
    const int Action = 234;
    const int ActionArg = 236;
    const int Gait = 238;
    const int ActionAnimation = 240;
    const int PhaseClock = 242;
    const int ObjectFrame = 246;
    const int AnimSeq = 250;
    const int AnimSeqBack = 252;
    const int LaterSequences = 254;
    const int RiseLimit = 260;
    const int SinkClock = 264;
    const int FallStart = 268;
    const int CorpseTurn = 272;
    const int MoveBudget = 274;
    const int FadeMode = 278;
    const int FadeLevel = 279;
    const int FadeDirection = 280;
    const int FadeTarget = 281;
    const int FadePeriod = 282;
    const int FadeClock = 284;
    const int Breath = 286;
    const int BreathMax = 288;
    const int Air = 290;
    const int AirMax = 294;
    const int AirClock = 298;

    // The walk-place texts' tables.

    const int MessageTables = 7;

    /// <summary>
    /// This stands in when a segment has no events, so the trigger, area, special, switch, trap,
    /// entity and prop blocks get zero counts and the queue's head and tail are -1.
    /// </summary>
    static readonly SegmentEvents EmptyEvents = new(
        Triggers: [],
        BoundAreas: [],
        Specials: [],
        Switches: [],
        Traps: [],
        Occupied: new byte[OccupiedBytes],
        QueueHead: -1,
        QueueTail: -1,
        QueuePrevious: [],
        QueueNext: [],
        Queue: [],
        Entities: [],
        SwitchProps: [],
        TrapProps: []);

    /// <summary>The segment's bytes.</summary>
    public static byte[] Write(LevelSegment segment)
    {
        // Each block helper fills its own words of this array while writing, so it is complete
        // only after every block has run.
        int[] header = new int[HeaderWords];
        using MemoryStream buffer = new();
        using BinaryWriter w = new(buffer);

        // Zeros are written first to reserve the 100 header bytes, so the positions the blocks
        // record already allow for the header.
        Ints(w, new int[HeaderWords], HeaderWords);
        // Missing events fall back to EmptyEvents, so the entity, prop and event blocks are
        // written in every case.
        SegmentEvents events = segment.Events ?? EmptyEvents;
        // The calls below must stay in this order: each block records the stream position at its
        // start, and a reader looking up those offsets sees the blocks in this sequence.
        Objects(w, segment, header);
        Creatures(w, segment, header);

        // The NPC block gets the earlier active-NPC table, if any, so slots no NPC claims keep
        // their old values.
        Npcs(
            w,
            segment.Npcs,
            header,
            segment.Unread?.ActiveNpcs);

        // The message queue falls back to its earlier bytes when the segment holds no parsed ids.
        MessageQueue(w, header, segment.MessageIds,
            segment.Unread?.MessageQueue);

        // The event data following monsters.

        Block(w, header, EntityOffsetWord,
            EntityCountWord, events.Entities, entity =>
        {
            // Entity records are written one after another with no count word of their own; their
            // count lives only in the header.
            w.Write(entity.Bsp);
            w.Write(entity.Entity);
            w.Write(entity.Position);
            w.Write(entity.NavPoint);
            w.Write(entity.NavBlocked);
        });

        // Each switch prop ends with exactly four hidden-group bytes, zero-filled when fewer are
        // held.
        Block(w, header, SwitchPropOffsetWord,
            SwitchPropCountWord, events.SwitchProps, prop =>
        {
            w.Write(prop.ObjectId);
            w.Write(prop.HidesPolygons);
            w.Write(prop.Frame);
            Bytes(w, prop.Hidden, HiddenGroups);
        });

        Block(w, header, TrapPropOffsetWord,
            TrapPropCountWord, events.TrapProps, prop =>
        {
            w.Write(prop.ObjectId);
            w.Write(prop.Frame);
            w.Write(prop.Hidden);
        });

        // A segment with no Unread data writes 0 as its spoke number.
        EventData(w, events, header,
            segment.Unread?.SpokeNumber ?? 0);

        // The header last — the counts and
        // offsets are only known once the
        // data's been written.

        w.Flush();
        // Rewinding and writing the same 25 ints overwrites the placeholder in place, without
        // changing the stream's length.
        buffer.Position = 0;
        Ints(w, header, HeaderWords);
        w.Flush();

        // ToArray copies the whole stream no matter where the position now stands, so the rewind
        // to the header does not cut the output.
        return buffer.ToArray();
    }

    /// <summary>The man record's bytes.</summary>
    public static byte[] Write(SavedManRecord man)
    {
        // The record starts zero-filled, so any byte WriteOver does not touch, including all the
        // fight fields when Fight is null, stays zero.
        byte[] record = new byte[302];
        WriteOver(man, record);
        return record;
    }

    /// <summary>Writes the man record into a creature's 302 bytes.</summary>
    public static void WriteOver(SavedManRecord man, byte[] record)
    {
        using MemoryStream stream = new(record);
        // Every field is placed by seeking, so fields can be written in any order.
        void at(int offset) => stream.Position = offset;
        using BinaryWriter w = new(stream);

        at(HitPoints); w.Write(man.HitPoints);
        at(MaxHitPoints); w.Write(man.MaxHitPoints);
        at(DeathState); w.Write(man.DeathState);

        // Afflictions are written as consecutive ints starting at byte 20, as many as the list
        // holds, with no padding.
        at(Affliction);
        Ints(w, man.Afflictions, man.Afflictions.Count);

        at(Action); w.Write(man.Action);
        at(ActionArg); w.Write(man.ActionArg);
        at(Gait); w.Write(man.Gait);
        at(PhaseClock); w.Write(man.PhaseClock);
        at(ObjectFrame); w.Write(man.ObjectFrame);
        at(AnimSeq); w.Write(man.AnimSeq);
        at(AnimSeqBack); w.Write(man.AnimSeqBack);
        at(RiseLimit); w.Write(man.RiseLimit);
        at(SinkClock); w.Write(man.SinkClock);
        at(FallStart); w.Write(man.FallStart);
        at(MoveBudget); w.Write(man.MoveBudget);

        at(EnchantCount); w.Write(man.EnchantCount);

        at(EnchantTime);
        Ints(w, man.EnchantTime, man.EnchantTime.Count);

        at(FadeMode); w.Write(man.FadeMode);
        at(FadeLevel); w.Write(man.FadeLevel);
        at(FadeDirection); w.Write(man.FadeDirection);
        at(FadeTarget); w.Write(man.FadeTarget);
        at(FadePeriod); w.Write(man.FadePeriod);
        at(FadeClock); w.Write(man.FadeClock);
        at(Breath); w.Write(man.Breath);
        at(BreathMax); w.Write(man.BreathMax);
        at(Air); w.Write(man.Air);
        at(AirMax); w.Write(man.AirMax);
        at(AirClock); w.Write(man.AirClock);

        SavedManFight fight = man.Fight;

        // With no fight data, the fatigue, combat, status and corpse fields keep whatever bytes
        // the record already had.
        if (fight is not null)
        {
            at(Fatigue); w.Write(fight.Fatigue);
            at(Accuracy); w.Write(fight.Accuracy);
            at(Defense); w.Write(fight.Defense);
            at(ArmorClass); w.Write(fight.ArmorClass);
            at(ShieldValue); w.Write(fight.ShieldValue);
            at(ActionTime); w.Write(fight.ActionTime);
            at(Might); w.Write(fight.Might);
            at(Agility); w.Write(fight.Agility);
            at(ArmorBonus); w.Write(fight.ArmorBonus);
            at(DamageBonus); w.Write(fight.DamageBonus);
            at(Threat); w.Write(fight.Threat);
            at(Quickness); w.Write(fight.Quickness);
            at(Status); w.Write(fight.Status);
            at(Status2); w.Write(fight.Status2);
            at(BlowFlags); w.Write(fight.BlowFlags);
            at(ActionAnimation);
            w.Write(fight.ActionAnimation);

            // LaterSequences is written as consecutive shorts from byte 254, as many as the list
            // holds.
            at(LaterSequences);
            Shorts(w, fight.LaterSequences,
                fight.LaterSequences.Count);

            at(CorpseTurn); w.Write(fight.CorpseTurn);
        }

        // This pushes any buffered bytes into the caller's array before the stream is disposed.
        w.Flush();
    }

    /// <summary>The object block.</summary>
    static void Objects(BinaryWriter w, LevelSegment s, int[] header)
    {
        // The object block's header count is the number of object records, while the separate
        // ObjectCount value is written into the block itself.
        header[ObjectOffsetWord] = (int)w.BaseStream.Position;
        header[ObjectCountWord] = s.Objects.Count;

        w.Write(s.ObjectCount);
        w.Write(s.FirstObject);
        // Without Unread data the BSP next-object value is written as zero.
        w.Write(s.Unread?.BspObjectNext ?? 0);
        Ints(w, s.BspObjectFirst, BspObjectFirstWords);
        Ints(w, s.ObjectTags, ObjectTagWords);

        foreach (SegmentObject o in s.Objects)
        {
            w.Write(o.Index);
            w.Write(o.RecordId);
            // The kind byte is PropKind for props and ItemKind for everything else.
            w.Write(o.IsProp ? PropKind : ItemKind);
            Vector(w, o.Position);
            Vector(w, o.Angles);
            w.Write(o.Frame);
            w.Write(o.Visible);

            // A missing Extension writes 0 for its first part and no bytes for its second; the
            // second part's bytes go out raw with no length in front.
            w.Write(
                o.Extension is var e && e.HasValue
                    ? e.Value.Item1
                    : 0);

            w.Write(
                (o.Extension is var f && f.HasValue
                    ? f.Value.Item2
                    : null) ?? []);
        }
    }

    /// <summary>The monster block.</summary>
    static void Creatures(BinaryWriter w, LevelSegment s, int[] header)
    {
        // The monster block records its start before the hold-trigger table, so its offset points
        // at the hold count, not at the first creature.
        header[MonsterOffsetWord] = (int)w.BaseStream.Position;
        header[MonsterCountWord] = s.Creatures.Count;

        if (s.HoldTriggers.Count > HoldSlots)
        {
            throw new ArgumentException(
                $"{s.HoldTriggers.Count} hold " +
                $"triggers, at most {HoldSlots} fit");
        }

        w.Write(s.HoldTriggers.Count);

        // The 32 creature slots are filled from HoldTriggers first; slots past its count take the
        // earlier read values, or 0 when there is no Unread data.
        for (int i = 0; i < HoldSlots; i++)
        {
            w.Write(i < s.HoldTriggers.Count
                ? s.HoldTriggers[i].Creature
                : s.Unread?.HoldCreatures[i] ?? 0);
        }

        // Radii use the same rule as the creature slots, falling back to 0f for unused slots when
        // nothing was read.
        for (int i = 0; i < HoldSlots; i++)
        {
            w.Write(i < s.HoldTriggers.Count
                ? s.HoldTriggers[i].Radius
                : s.Unread?.HoldRadii[i] ?? 0f);
        }

        w.Write(s.CreatureCount);

        foreach (SegmentCreature c in s.Creatures)
            Creature(w, c);
    }

    /// <summary>One creature's record.</summary>
    static void Creature(BinaryWriter w, SegmentCreature c)
    {
        // Either of these may be null; each field that depends on them falls back to zeros or to a
        // fresh empty array.
        SegmentFightWords f = c.FightWords;
        SegmentCreatureBytes u = c.Unread;

        w.Write(c.Slot);
        // RecordId is cast to short, so only its low 16 bits are stored.
        w.Write((short)c.RecordId);
        w.Write(c.Man.FadeMode);
        Vector(w, c.Position);
        Vector(w, c.Angles);
        Shorts(w, c.AttachedItems, AttachSlots);
        // Attach flags default to 28 zero bytes, one per attach slot; attach extensions default to
        // nothing.
        w.Write(u?.AttachFlags ?? new byte[AttachSlots]);
        w.Write(u?.AttachExtensions ?? []);
        w.Write(c.Shadow);

        // Equipment is exactly five shorts, and all five are zero when the creature has no fight
        // words.
        Shorts(w, f?.Equipment ?? [], EquipmentWords);

        w.Write(c.AiFlags);
        w.Write((int)c.Visible);
        Shorts(w, f?.Inventory ?? [], InventoryWords);
        Vector(w, c.WalkGoal);
        // The 302-byte stats record goes inline, built by Man from the live stats patched over any
        // earlier copy.
        w.Write(Man(c.Man, u?.Man));
        Vector(w, c.LastStep);
        w.Write(c.Height);
        w.Write(c.WalkDistance);
        w.Write(c.LockedTarget);
        w.Write(c.TargetFlag);
        w.Write(c.Target);
        w.Write(c.CurrentSpell);
        w.Write(c.CurrentItem);
        w.Write(f?.ThrownWord ?? 0);
        w.Write(f?.Damagers ?? (byte)0);
        w.Write(c.Riding);
        w.Write(c.Mount);

        // A mount record follows only when Mount is not -1; it comes from the creature, then the
        // earlier read copy, then 18 zero bytes.
        if (c.Mount != -1)
            w.Write(c.MountRecord ?? u?.MountRecord ??
                new byte[MountRecordBytes]);

        w.Write(c.MoveFlags);
        w.Write(c.PhysicsState);
        w.Write(c.FallTime);
        Vector(w, c.ImpulseDirection);
        w.Write(c.ImpulseSpeed);
        Vector(w, c.Offset);

        // The reserved word, as it was read.

        w.Write(u?.Word294 ?? 0);
        // A 1 or 0 presence word comes first, so a reader knows whether a turning object follows.
        w.Write(c.Turning is not null ? 1 : 0);

        if (c.Turning is { } t)
            TurningObject(w, t);
    }

    /// <summary>A creature's turning object.</summary>
    static void TurningObject(BinaryWriter w, SavedTurning t)
    {
        // The flags come first.

        w.Write(t.Flags);

        // Without ship data only the flags are written, so the record is then just the flags.
        if (t.Ship is not { } ship) return;

        w.Write(ship.Heave);
        Profile(w, ship.First);
        w.Write(ship.Roll);
        Profile(w, ship.Second);
        w.Write(ship.Pitch);
        Profile(w, ship.Third);
        w.Write(ship.TurnDirection);
    }

    /// <summary>One of a ship's turn profiles.</summary>
    static void Profile(BinaryWriter w, MotionProfile p)
    {
        // A profile is always seven floats in this fixed order, 28 bytes in all.
        float[] fields =
        [
            p.From, p.To, p.Distance, p.Acceleration,
            p.Time, p.Direction, p.Speed
        ];

        foreach (float field in fields) w.Write(field);
    }

    /// <summary>
    /// The stats record, from the live man or kept over.
    /// </summary>
    static byte[] Man(SavedManRecord man, byte[]? read)
    {
        // When there is no earlier copy, or it is not 302 bytes long, a fresh zero-based record is
        // built instead.
        if (read is null || read.Length != 302)
            return Write(man);

        // The copy keeps the read bytes intact, and WriteOver then replaces only the fields it
        // knows, so unmodelled bytes carry over.
        byte[] over = [.. read];
        WriteOver(man, over);
        return over;
    }

    /// <summary>The NPC block.</summary>
    static void Npcs(
        BinaryWriter w,
        IReadOnlyList<SegmentNpc> npcs,
        int[] header,
        int[]? read)
    {
        header[NpcOffsetWord] = (int)w.BaseStream.Position;
        header[NpcCountWord] = npcs.Count;

        w.Write(npcs.Count);

        // The active-NPC slots over from the
        // file — a slot the segment holds no
        // NPC for stays as it was.

        int[] slots = read?.Length == ActiveNpcSlots
            ? [.. read]
            : new int[ActiveNpcSlots];

        // NPCs with a slot outside 0 to 127, such as -1, do not touch the table; if two NPCs share
        // a slot, the later one in the list wins.
        foreach (SegmentNpc n in npcs.Where(n =>
            n.ActiveSlot >= 0 &&
            n.ActiveSlot < ActiveNpcSlots))
        {
            slots[n.ActiveSlot] = n.Creature;
        }

        Ints(w, slots, ActiveNpcSlots);

        foreach (SegmentNpc n in npcs)
        {
            w.Write(n.ActiveSlot);
            w.Write(n.Creature);
            w.Write(n.Number);
            w.Write(n.Purse);
            // Stock and SellList are eight shorts each and Prices eight ints, padded with zeros or
            // cut to fit.
            Shorts(w, n.Stock, StockEntries);
            Ints(w, n.Prices, StockEntries);
            Shorts(w, n.SellList, StockEntries);
            w.Write(n.RunState);
            // TalkingTo is cut to a byte, so for example 300 would be stored as 44.
            w.Write((byte)n.TalkingTo);
            w.Write(n.Trade);
            Shorts(w, n.Flags, ScriptFlags);
            // HiddenGroups * PartyMembers / 4 works out to 4 * 6 / 4, so six greeted bytes are
            // written.
            Bytes(w, n.Greeted, HiddenGroups * PartyMembers / 4);
            w.Write(n.BusyTime);
            Bytes(w, n.BusyFor, PartyMembers);
            Ints(w, n.Wait, PartyMembers);
            w.Write(n.GreetRange);
            w.Write(n.ByeRange);
            w.Write(n.IdleSeconds);
            Shorts(w, n.Handlers, Handlers);
            w.Write(n.YieldMark);
            // With no kept block, 224 zero bytes hold its place.
            w.Write(n.Unread292 ?? new byte[UnknownBlockBytes]);
            Acts(w, n.Acts);
            Waits(w, n.Waits, n.WaitEntries);
        }
    }

    /// <summary>An NPC's waiting acts.</summary>
    static void Acts(
        BinaryWriter w, IReadOnlyList<SegmentNpcAct> acts)
    {
        // More than 16 acts throws, though earlier blocks have already been written to the stream.
        if (acts.Count > MostActs)
        {
            throw new ArgumentException(
                $"{acts.Count} NPC acts, at most " +
                $"{MostActs} fit");
        }

        w.Write(acts.Count);

        foreach (SegmentNpcAct a in acts)
        {
            w.Write(a.By);
            w.Write(a.Act);
            w.Write(a.Resume);
            w.Write(a.Argument);
            w.Write(a.Extra);
            // The text length is written even when it is zero; the text bytes follow only when
            // there are any.
            w.Write(a.Text?.Length ?? 0);

            if (a.Text is { Length: > 0 } t)
                w.Write(a.Text);
        }
    }

    /// <summary>An NPC's wait table.</summary>
    static void Waits(
        BinaryWriter w,
        IReadOnlyList<SegmentNpcWait> waits,
        byte[]? read)
    {
        if (waits.Count > MostWaits)
        {
            throw new ArgumentException(
                $"{waits.Count} NPC waits, at most " +
                $"{MostWaits} fit");
        }

        w.Write(waits.Count);

        // All 16 entries are written whatever the count, so the table is always 288 bytes after
        // its count word.
        for (int i = 0; i < MostWaits; i++)
        {
            // Each entry starts from its own copy of the earlier 18 bytes, or from zeros, so the
            // read array itself is never changed.
            byte[] entry = read?.Length ==
                MostWaits * WaitEntryBytes
                    ? read.AsSpan(
                        i * WaitEntryBytes, WaitEntryBytes)
                        .ToArray()
                    : new byte[WaitEntryBytes];

            // Only the first waits.Count entries are patched, at byte offsets 0, 2, 4 and 6; the
            // rest of each entry, and every later entry, keeps the earlier bytes.
            if (i < waits.Count)
            {
                SegmentNpcWait t = waits[i];

                BitConverter.TryWriteBytes(
                    entry.AsSpan(0), t.Member);

                BitConverter.TryWriteBytes(
                    entry.AsSpan(2), t.Kind);

                BitConverter.TryWriteBytes(
                    entry.AsSpan(4), t.Resume);

                BitConverter.TryWriteBytes(
                    entry.AsSpan(6), t.MsLeft);
            }

            w.Write(entry);
        }
    }

    /// <summary>
    /// The message queue's bytes.
    /// </summary>
    static void MessageQueue(
        BinaryWriter w,
        int[] header,
        SavedMessageIds? ids,
        byte[]? read)
    {
        // This block's offset is recorded, but the header has no count for it.
        header[MessageQueueWord] = (int)w.BaseStream.Position;

        // With no parsed ids, earlier bytes are written back unchanged; with none of those either,
        // 2056 zero bytes are written, that is 4 + 1024 * 2 + 4.
        if (ids is null)
        {
            // Over from the file as it stood.

            w.Write(read is { Length: > 0 } r
                ? r
                : new byte[
                    4 +
                    MessageQueueIdBytes * 2 +
                    4]);

            return;
        }

        w.Write(ids.Last);
        // Ids and Npcs are each 1024 / 4 = 256 ints, padded or cut.
        Ints(w, ids.Ids, MessageQueueIdBytes / 4);
        Ints(w, ids.Npcs, MessageQueueIdBytes / 4);

        // The walk-place texts, when the
        // segment holds them.

        if (ids.Places is { } places)
        {
            Messages(w, ids.Queued, places);
            return;
        }

        // Without parsed places, whatever followed the first 2052 bytes of the earlier copy is
        // written back; for example, a 2060-byte copy gives its last 8 bytes. With no such tail,
        // four bytes are written.
        w.Write(read is { Length: > 4 + MessageQueueIdBytes * 2 }
            ? read.AsSpan(4 + MessageQueueIdBytes * 2)
            : stackalloc byte[4]);
    }

    /// <summary>
    /// The walk-place texts and their seven tables.
    /// </summary>
    static void Messages(
        BinaryWriter w,
        int queued,
        IReadOnlyList<NpcMessage> places)
    {
        // Messages are read by index up to queued, so places must hold at least that many entries.
        w.Write(queued);

        for (int i = 0; i < queued; i++)
        {
            // A null text is written as empty, so its length word is 2.
            byte[] text = places[i].Text ?? [];

            // The length counts the terminator and
            // the flag byte after the text.

            w.Write(text.Length + 2);
            w.Write(text);
            w.Write((byte)0);
            w.Write(places[i].TextTail);

            // The seven tables, each one field
            // of every queued message.

            for (int table = 0; table < MessageTables; table++)
            {
                // Each table is 129 ints built from every entry in places, not only the queued
                // ones, padded with zeros; for example, three places give three values and 126
                // zeros. These tables follow each queued text.
                Ints(w,
                    [.. places.Select(m => Field(m, table))],
                    129);
            }
        }
    }

    /// <summary>One of a walk-place text's tables.</summary>
    static int Field(NpcMessage m, int table) => table switch
    {
        0 => m.Npc,
        1 => m.Resume,
        2 => m.Member,
        3 => m.Answers,
        4 => m.Line,
        5 => m.Response,
        _ => m.Id,
    };

    /// <summary>The event data after the head words.</summary>
    static void EventData(
        BinaryWriter w,
        SegmentEvents e,
        int[] header,
        int spoke)
    {
        // Unlike Block, Counted also writes the count into the stream, so each offset here points
        // at that count word.
        Counted(w, header, TriggerOffsetWord,
            TriggerCountWord, e.Triggers,
            t =>
            {
                w.Write(t.Trigger);
                w.Write(t.State);
                w.Write(t.Armed);
                w.Write(t.LastSeen);
                w.Write(t.OneShot);
                // Trigger data is exactly 32 ints, zero-padded.
                Ints(w, t.Data, TriggerDataWords);
            });

        Counted(w, header, BoundOffsetWord,
            BoundCountWord, e.BoundAreas,
            b =>
            {
                w.Write(b.Area);
                w.Write(b.State);
                w.Write(b.Armed);
                w.Write(b.Inside);
                w.Write(b.OneShot);
            });

        Counted(w, header, SpecialOffsetWord,
            SpecialCountWord, e.Specials,
            p =>
            {
                w.Write(p.Special);
                w.Write(p.State);
                w.Write(p.Armed);
                w.Write(p.Unknown8);
                w.Write(p.OneShot);
            });

        Counted(w, header, SwitchOffsetWord,
            SwitchCountWord, e.Switches,
            x =>
            {
                w.Write(x.Switch);
                w.Write(x.Target);
                w.Write(x.Enabled);
                w.Write(x.On);
                w.Write(x.OneShot);
                w.Write(x.Unlocked);
            });

        Counted(w, header, TrapOffsetWord,
            TrapCountWord, e.Traps,
            t =>
            {
                w.Write(t.Trap);
                w.Write(t.Mask);
                w.Write(t.Type);
                w.Write(t.Locked);
                w.Write(t.Difficulty);
                w.Write(t.Attempts);
                Bytes(w, t.RunTime, TrapRunTimeBytes);
            });

        // The general events block.

        header[SpokeDataWord] = (int)w.BaseStream.Position;
        // The spoke count word is set to 1, with no input involved, and one spoke number follows.
        header[SpokeCountWord] = 1;
        w.Write(spoke);
        Bytes(w, e.Occupied, OccupiedBytes);

        // World items are kept only when they hold exactly 2052 bytes; any other length is
        // replaced by 2052 zero bytes.
        w.Write(e.WorldItems.Count == WorldItemBytes + 4
            ? e.WorldItems.ToArray()
            : new byte[WorldItemBytes + 4]);

        // The slot arrays.

        SavedSpokeSlots s = e.Slots;

        w.Write(s.EncounterIndex);
        // Empty encounter, fauna and conjure slots are padded with -1, not 0: 20, 10 and 10
        // shorts.
        Shorts(w, s.Encounters, GenEncounterBytes / 2, -1);
        w.Write(s.FaunaIndex);
        Shorts(w, s.Fauna, FaunaBytes / 2, -1);
        w.Write(s.ConjureIndex);
        Shorts(w, s.Conjured, ConjureSlotWords, -1);

        // Conjure times are written in full first, then conjure turns, ten values each, with zeros
        // for missing ones.
        foreach (var array in
            new[] { s.ConjureTime, s.ConjureTurn })
        {
            for (int i = 0; i < ConjureSlotWords; i++)
            {
                w.Write(i < array.Count ? array[i] : 0);
            }
        }

        w.Write(e.QueueHead);
        w.Write(e.QueueTail);
        // Both link arrays are 128 shorts, and unused links are padded with -1.
        Shorts(w, e.QueuePrevious, QueueSlots, -1);
        Shorts(w, e.QueueNext, QueueSlots, -1);

        // Queue records carry no count word in this block; each is a slot, 28 record bytes and a
        // trigger.
        foreach (SavedQueuedEvent q in e.Queue)
        {
            w.Write(q.Slot);
            Bytes(w, q.Record, QueueRecordBytes);
            w.Write(q.Trigger);
        }
    }

    /// <summary>
    /// A whole block of counted records, whose offset
    /// and count go in the header.
    /// </summary>
    static void Counted<T>(
        BinaryWriter w,
        int[] header,
        int offsetWord,
        int countWord,
        IReadOnlyList<T> records,
        Action<T> write)
    {
        header[offsetWord] = (int)w.BaseStream.Position;
        header[countWord] = records.Count;
        w.Write(records.Count);
        foreach (T r in records) write(r);
    }

    /// <summary>
    /// A block whose count the header carries on its own.
    /// </summary>
    static void Block<T>(
        BinaryWriter w,
        int[] header,
        int offsetWord,
        int countWord,
        IReadOnlyList<T> records,
        Action<T> write)
    {
        header[offsetWord] = (int)w.BaseStream.Position;
        header[countWord] = records.Count;
        // No count is written here, so a reader gets the record count only from the header.
        foreach (T r in records) write(r);
    }

    static void Vector(BinaryWriter w, Vec3 v)
    {
        w.Write(v.X);
        w.Write(v.Y);
        w.Write(v.Z);
    }

    static void Ints(
        BinaryWriter w, IReadOnlyList<int> values, int n)
    {
        for (int i = 0; i < n; i++)
        {
            // This writes exactly n ints: for example, three values with n = 5 write the three,
            // then 0, 0. Values past n are dropped.
            w.Write(i < values.Count ? values[i] : 0);
        }
    }

    static void Shorts(
        BinaryWriter w,
        IReadOnlyList<short> values,
        int n,
        short fill = 0)
    {
        for (int i = 0; i < n; i++)
        {
            // The fill value lets callers pad with -1 where an empty slot must not read as 0.
            w.Write(i < values.Count ? values[i] : fill);
        }
    }

    static void Bytes(
        BinaryWriter w, IReadOnlyList<byte> values, int n)
    {
        for (int i = 0; i < n; i++)
        {
            w.Write(i < values.Count ? values[i] : (byte)0);
        }
    }
}
