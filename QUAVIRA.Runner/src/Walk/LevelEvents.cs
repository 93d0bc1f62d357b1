/*
 * Builds the starting event state for one level from the game files and a save. Load reads the
 * event declarations and compiled event code, takes the save's world state table, and turns the
 * current spoke's trigger, bound area, special and switch tables into arrays indexed by record Id.
 * Switches that start on seed the state table, and areas in one-shot mode 2 get per-player arming.
 * When fromSegment is set, the saved segment's run-time rows are then laid over these tables. The
 * tables are returned together with object ids, doors, hold triggers and the saved event queue.
 */
using QUAVIRA.Content;
using QUAVIRA.Content.Events;
using QUAVIRA.Content.Records;
using QUAVIRA.Content.Saves;
using QUAVIRA.Content.Triggers;
using QUAVIRA.Core;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Events;
using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Runner.Walk;

public static class LevelEvents
{
    const int perPlayer = 0x3f;
    const int obeliskSpoke = 10;
    const int obeliskTrigger = 97;
    public static StartingEvents Load(
        SaveGame save, LevelSegment segment, IGameFiles files,
        IReadOnlyList<Vec3> bspOrigins, IReadOnlyDictionary<int, BspEntities> doors,
        bool fromSegment = true)
    {
        // The spoke number picks the per-world files, formatted as two digits, so spoke 7 reads
        // D6TRIG07.DAT.
        int world = save.Spoke;
        var declarations = EventDeclarations.Parse(files.Read("EVENTS.DCL"));
        var code = new EventCode(EventCodeWords.Read(files.Read("EVENTS.COD")));
        // The table holds 16 slices of 256 bytes. The save's copy is used only when its size is
        // exactly 4096; any other size starts from an all-zero table.
        var states = save.WorldStates.Count == 256 * 16 ? save.WorldStates.ToArray() : new byte[256 * 16];
        var triggers = Triggers(TriggerTable.Parse(files.Read($"D6TRIG{world:00}.DAT")), declarations, world);
        var bounds = Bounds(BoundAreaTable.Parse(files.Read($"D6BOUN{world:00}.DAT")), bspOrigins);
        var specials = Specials(SpecialTable.Parse(files.Read($"D6SPEC{world:00}.DAT")));
        // This must run before Overlay, so the state bytes come from the records' starting on
        // flags. Overlay changes switch rows but never writes to this table.
        var switches = Switches(SwitchTable.Parse(files.Read($"D6SWIT{world:00}.DAT")), states, world);
        // This runs before Overlay, so saved Armed values replace the mask on every row the save
        // lists.
        PerPlayerArming(bounds, triggers);
        // The segment's event blocks are needed even when fromSegment is false, because the doors
        // and the event queue are always read from them.
        var saved = segment.Events ?? throw new ContentFormatException("the save's segment has no event blocks");
        if (fromSegment) Overlay(saved, triggers, bounds, specials, switches, world);
        return new StartingEvents(
            code, states, triggers, bounds, specials, switches,
            new ObjectIds(segment.BspObjectFirst.ToArray(), segment.ObjectTags.ToArray()), doors,
            saved.Entities.Select(e => new StartingDoor(e.Bsp, e.Entity, e.Position, e.NavPoint, e.NavBlocked)).ToArray(),
            segment.HoldTriggers.Select(h => (h.Creature, h.Radius)).ToArray(),
            saved.QueueHead, saved.QueueTail,
            saved.QueuePrevious, saved.QueueNext,
            saved.Queue.Select(Queued).ToArray()) { Occupied = saved.OccupiedSlots() };
    }

    // Each record's event name is matched by prefix against the declarations in EVENTS.DCL.
    static EventTrigger[] Triggers(RecordTable<TriggerRecord> table, EventDeclarations declarations, int spoke)
    {
        // Slot 0 is a default placeholder and records land at their own Id. An Id above the record
        // count throws, and any Id that no record uses stays at its default.
        var result = new EventTrigger[table.Records.Count + 1];
        result[0] = new EventTrigger();
        foreach (var record in table.Records)
        {
            string name = record.EventName.ToUpperInvariant();
            // The first declaration, in file order, whose name is a prefix of the upper-cased
            // event name wins. With declarations OPEN then OPENDOOR, the event OpenDoor1 links to
            // OPEN. The comparison is ordinal, so a declaration name that is not upper case never
            // matches.
            var declaration = declarations.Events.FirstOrDefault(d => name.StartsWith(d.Name, StringComparison.Ordinal))
                ?? throw new ContentFormatException($"DEEP6: Trigger Link Error On Event <{record.EventName}>");
            var trigger = new EventTrigger
            {
                Code = declaration.CodeOffset, WatchedState = record.State, Armed = record.Enabled, LastSeen = record.LastState, OneShot = record.OneShot, Mode = (byte)record.Mode,
            };
            // Parameters fill the data words from index 0. Words 30 and 31 are then overwritten
            // with the queue pair read from the raw record bytes.
            for (int i = 0; i < record.Parameters.Count; i++) trigger.Data[i] = record.Parameters[i];
            (trigger.Data[30], trigger.Data[31]) = EventCodeWords.TriggerQueue(record.RecordBytes);
            result[record.Id] = trigger;
        }

        // On the obelisk spoke, trigger 97 is forced armed and repeatable whenever the table
        // reaches that index.
        if (spoke == obeliskSpoke && result.Length > obeliskTrigger) { result[obeliskTrigger].Armed = 1; result[obeliskTrigger].OneShot = 0; }
        return result;
    }

    // Trigger boxes translated by their BSP origin.
    static BoundArea[] Bounds(RecordTable<BoundAreaRecord> table, IReadOnlyList<Vec3> origins)
    {
        var result = new BoundArea[table.Records.Count + 1];
        result[0] = new BoundArea();
        foreach (var record in table.Records)
        {
            var min = new Vec3(record.Min.X, record.Min.Y, record.Min.Z);
            var max = new Vec3(record.Max.X, record.Max.Y, record.Max.Z);
            // A Bsp of -1, or an index past the known origins, leaves the box in its raw
            // coordinates. With origin (100,0,-20) and Min (-8,0,4), Min becomes (92,0,-16).
            if (record.Bsp != -1 && record.Bsp < origins.Count)
            {
                var o = origins[record.Bsp];
                min = new Vec3(o.X + min.X, o.Y + min.Y, o.Z + min.Z);
                max = new Vec3(o.X + max.X, o.Y + max.Y, o.Z + max.Z);
            }

            result[record.Id] = new BoundArea
            {
                State = record.State, Trigger = record.Trigger, Armed = record.Enabled, Inside = record.HandledMask, OneShot = record.OneShot,
                Watch = (BoundAreaWatch)record.Actors, Min = min, Max = max, ObjectId = record.ObjectId,
            };
        }

        return result;
    }

    static EventSpecial[] Specials(RecordTable<SpecialRecord> table)
    {
        var result = new EventSpecial[table.Records.Count + 1];
        result[0] = new EventSpecial();
        foreach (var record in table.Records)
        {
            var special = new EventSpecial
            {
                State = record.State, Trigger = record.Trigger, Kind = (SpecialKind)record.Condition, Armed = record.Enabled, Unknown8 = record.Reserved08, OneShot = record.OneShot,
            };
            // Copies up to the shorter of the two lengths: extra record arguments are dropped and
            // missing ones keep their defaults.
            for (int i = 0; i < special.Arguments.Length && i < record.Arguments.Count; i++) special.Arguments[i] = record.Arguments[i];
            result[record.Id] = special;
        }

        return result;
    }

    // A switch that starts on writes its state into the shared state table at its target.
    static EventSwitch[] Switches(RecordTable<SwitchRecord> table, byte[] states, int spoke)
    {
        var result = new EventSwitch[table.Records.Count + 1];
        result[0] = new EventSwitch();
        foreach (var record in table.Records)
        {
            var switchRow = new EventSwitch
            {
                ObjectId = record.ObjectId, Link = record.LinkedSwitch, Target = record.Target, Sound = record.Sound, KeyItem = record.KeyItem,
                IsEntity = (byte)(record.IsBspEntity ? 1 : 0), Flags = record.Flags, Enabled = (byte)(record.Enabled ? 1 : 0), On = (byte)(record.On ? 1 : 0),
                OneShot = (byte)(record.OneShot ? 1 : 0), Unlocked = 0,
            };
            // Keeps the record's starting flag, while On can later be replaced by the saved value
            // in Overlay.
            switchRow.InitiallyOn = record.On;
            // The state byte sits at 256 * spoke + Target, so spoke 3 with target 5 writes index
            // 773. Switches that start off leave the existing byte as it is.
            if (switchRow.On != 0) states[256 * spoke + switchRow.Target] = switchRow.On;
            result[record.Id] = switchRow;
        }

        return result;
    }

    // Areas in one-shot mode 2 are armed per player: the area and its armed trigger take the 0x3f mask.
    static void PerPlayerArming(BoundArea[] bounds, EventTrigger[] triggers)
    {
        // Starts at 1 to skip the placeholder row.
        for (int i = 1; i < bounds.Length; i++)
        {
            var bound = bounds[i];
            if (bound.OneShot == 2)
            {
                // Only areas that are already armed take the mask, and the linked trigger is
                // changed only when it is non-zero and armed.
                if (bound.Armed != 0) bound.Armed = perPlayer;
                if (bound.Trigger > 0 && triggers[bound.Trigger].Armed != 0) triggers[bound.Trigger].Armed = perPlayer;
            }
        }
    }

    // The save's run-time rows applied onto the segment's starting tables: triggers with all their data words,
    // bound areas, specials and switches. Spoke 10 keeps its armed obelisk trigger.
    static void Overlay(SegmentEvents e, EventTrigger[] triggers, BoundArea[] bounds, EventSpecial[] specials, EventSwitch[] switches, int spoke)
    {
        foreach (var t in e.Triggers)
        {
            var row = triggers[t.Trigger];
            row.WatchedState = t.State; row.Armed = t.Armed; row.LastSeen = t.LastSeen; row.OneShot = t.OneShot;
            // All 32 words are replaced, including the queue pair in words 30 and 31, so the saved
            // values win over those read from the record bytes.
            for (int i = 0; i < 32; i++) row.Data[i] = t.Data[i];
        }

        // Repeated here because the saved rows above would otherwise restore the obelisk trigger's
        // saved Armed and OneShot values.
        if (spoke == obeliskSpoke && triggers.Length > obeliskTrigger) { triggers[obeliskTrigger].Armed = 1; triggers[obeliskTrigger].OneShot = 0; }
        foreach (var b in e.BoundAreas)
        {
            var row = bounds[b.Area];
            // Only run-time fields come from the save; the box, the trigger link and the watch set
            // stay as built from the files.
            row.State = b.State; row.Armed = b.Armed; row.Inside = b.Inside; row.OneShot = b.OneShot;
        }

        foreach (var s in e.Specials)
        {
            var row = specials[s.Special];
            row.State = s.State; row.Armed = s.Armed; row.Unknown8 = s.Unknown8; row.OneShot = s.OneShot;
        }

        foreach (var s in e.Switches)
        {
            var row = switches[s.Switch];
            row.Target = s.Target; row.Enabled = s.Enabled; row.On = s.On; row.OneShot = s.OneShot; row.Unlocked = s.Unlocked;
        }
    }

    static StartingQueuedEvent Queued(SavedQueuedEvent q)
        => new StartingQueuedEvent(q.Slot, q.Code, q.Timer, q.Active, q.TimerStarted, q.Who, q.Trigger);
}
