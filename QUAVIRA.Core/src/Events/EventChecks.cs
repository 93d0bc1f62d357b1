using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Events;

// The per-frame event pass.
//
//   Frame           pool/fire upkeep, the watch tables, the queue.
//   States          state watches.
//   Bounds          bound areas.
//   Specials        time of day, deaths, carried items.
public sealed class EventChecks
{
    private EventWorld world;
    private EventMachine vm;
    private EventQueueRunner queue;

    // the time a switch pool is reset to.
    private const int PoolResetMs = 5000;
    // the spoke on which the obelisks act.
    private const int ObeliskSpoke = 10;

    public EventChecks(EventWorld w, EventMachine machine, EventQueueRunner queue)
    {
        world = w;
        vm = machine;
        this.queue = queue;
    }

    // Sound and animation run before the MultiPlayer early-out; the
    // pool and fire upkeep and the watches run after it.
    public void Frame()
    {
        world.Seams.PropSounds(world.CameraMan);
        world.Seams.PropAnimation();
        // In multiplayer the checks below run only on the controller.
        if (world.MultiPlayer && !world.Controller)
        {
            return;
        }
        // a pool whose flag is clear has its timer reset; a fire that was
        // not hit has its timer cleared. Both flags are cleared here.
        for (int i = 0; i < 6; i++)
        {
            if (world.PoolFlag[i] == 0)
            {
                world.PoolTime[i] = PoolResetMs;
            }
            int hit = world.FireFlag[i];
            world.PoolFlag[i] = 0;
            if (hit == 0)
            {
                world.FireTime[i] = 0;
            }
            world.FireFlag[i] = 0;
        }
        Bounds();
        Specials();
        // States runs after Bounds and Specials, so a state they set this frame is seen by the
        // watches in the same frame.
        States();
        queue.Frame();
        if (world.States.Spoke == ObeliskSpoke)
        {
            world.Seams.Obelisks();
        }
        // The fire flags were cleared in the loop above, so protection stays on only if a fire
        // flag was set again during this frame's checks, queue or obelisk step.
        if (world.LavaProtection != 0)
        {
            world.LavaProtection = 0;
            for (int i = 0; i < 6; i++)
            {
                if (world.FireFlag[i] != 0)
                {
                    world.LavaProtection = 1;
                }
            }
        }
    }

    // the state watches that are armed: a state that moved since the
    // last look fires its work when it matches the mode.
    public void States()
    {
        // Slot 0 is never checked, here or in the bound and special tables.
        for (int i = 1; i < world.Triggers.Length; i++)
        {
            EventTrigger trigger = world.Triggers[i];
            if (trigger.Armed == 0)
            {
                continue;
            }
            byte v = world.States[trigger.WatchedState];
            if (v == trigger.LastSeen)
            {
                continue;
            }
            // LastSeen moves on every change, even one the mode rejects, so a watch fires on the
            // change itself and never on a value that merely persists.
            trigger.LastSeen = v;
            bool go = trigger.Mode switch
            {
                0 => true,
                1 => v != 0,
                2 => v == 0,
                _ => false,
            };
            if (go)
            {
                vm.Run(trigger.Code, -1, trigger.Data);
                // A one-shot watch disarms after its first firing.
                if (trigger.OneShot != 0)
                {
                    trigger.Armed = 0;
                }
            }
        }
    }

    // the bound areas that are armed.
    public void Bounds()
    {
        for (int i = 1; i < world.BoundAreas.Length; i++)
        {
            BoundArea bound = world.BoundAreas[i];
            if (bound.Armed == 0)
            {
                continue;
            }
            // Inside also fills InsideBound, which FireForEachInside reads, so it must run first.
            bool inside = Inside(bound);
            if (bound.Trigger <= 0)
            {
                world.States[bound.State] = (byte)(inside ? 1 : 0);
                if (inside && bound.OneShot != 0)
                {
                    bound.Armed = 0;
                }
            }
            else if (inside)
            {
                FireForEachInside(bound);
            }
            else
            {
                // Clearing the bits on leaving lets a returning player fire a mode-1 trigger
                // again.
                bound.Inside = 0;
            }
        }
    }

    // do the watched objects sit in it; the slots found are left in
    // InsideBound.
    private bool Inside(BoundArea b)
    {
        bool any = false;
        // InsideBound is shared and each call starts it over, so it holds only the latest bound's
        // slots.
        world.InsideBoundCount = 0;
        int first = 0;
        int limit = 0;
        bool perCreature = false;

        // An unknown Watch leaves limit at 0, so nothing is inside.
        switch (b.Watch)
        {
            case BoundAreaWatch.Players:
                for (int i = 0; i < 6; i++)
                {
                    // Players are found through the slot they steer and are not subject to the
                    // AI-flag skip used below.
                    if (world.PlayerIds[i] <= 0)
                    {
                        continue;
                    }
                    int slot = world.PlayerSteered[i];
                    Creature c = world.Creatures[slot];
                    if (c.InUse != 0 && c.DeathState == 0 && b.Contains(c.Position))
                    {
                        any = true;
                        world.InsideBound[world.InsideBoundCount++] = slot;
                    }
                }
                return any;

            case BoundAreaWatch.Party:
                limit = 6;
                break;
            case BoundAreaWatch.Creatures:
                limit = world.Creatures.Count;
                break;
            case BoundAreaWatch.Others:
                limit = world.Creatures.Count;
                first = 6;
                break;
            case BoundAreaWatch.OneObject:
                first = world.Ids.Slot(b.ObjectId);
                limit = first + 1;
                break;
            case BoundAreaWatch.All:
                limit = world.Creatures.Count;
                perCreature = true;
                break;
        }

        for (int i = first; i < limit; i++)
        {
            Creature c = world.Creatures[i];
            // an 'All' bound passes everything; the others skip objects
            // with the 0x20000000 AI flag.
            if (!perCreature && (c.AiFlags & 0x20000000) != 0)
            {
                continue;
            }
            // Only death states 0 and 2 count as present here; the Players case above accepts 0
            // alone.
            if (c.InUse == 0 || (c.DeathState != 0 && c.DeathState != 2))
            {
                continue;
            }
            if (!b.Contains(c.Position))
            {
                continue;
            }
            any = true;
            world.InsideBound[world.InsideBoundCount++] = i;
        }
        return any;
    }

    // for every object now inside that has not been fired for, run the
    // trigger's work and disarm as the one-shot modes ask.
    private void FireForEachInside(BoundArea b)
    {
        EventTrigger trigger = world.Triggers[b.Trigger];
        int now = 0;
        for (int i = 0; i < world.InsideBoundCount; i++)
        {
            int who = world.InsideBound[i];
            // In mode 2 the trigger's Armed value serves as a bitmask of players.
            if (ActiveForPlayer(world, who, trigger.Armed, trigger.OneShot) == 0)
            {
                continue;
            }
            bool newMember = true;
            // Mode 1 tracks players through the Inside bitmask; a slot with no player (-1) fires
            // every frame like a creature.
            if (trigger.Mode == 1 && who < 6)
            {
                int player = world.Seams.PlayerOf(who);
                if (player != -1)
                {
                    int bit = 1 << player;
                    now |= bit;
                    newMember = (bit & b.Inside) == 0;
                }
            }
            if (newMember)
            {
                vm.Run(trigger.Code, who, trigger.Data);
                // Disarming happens inside the loop, so later objects in the same pass are checked
                // against the new mask.
                trigger.Armed = (byte)DisableForPlayer(world, who, trigger.OneShot,
                    trigger.Armed);
                b.Armed = (byte)DisableForPlayer(world, who, b.OneShot, b.Armed);
            }
        }
        // Only mode-1 player bits are kept. A mode-1 trigger fires once per entry for a player,
        // while creatures and other modes fire every frame they are inside.
        b.Inside = (byte)now;
    }

    // the specials that are armed. One without a trigger settles its
    // state; one that names a trigger fires it.
    public void Specials()
    {
        for (int i = 1; i < world.Specials.Length; i++)
        {
            EventSpecial s = world.Specials[i];
            if (s.Armed == 0)
            {
                continue;
            }
            // An unknown kind counts as false, so a special without a trigger settles its state to
            // 0.
            bool now = s.Kind switch
            {
                SpecialKind.TimeOfDay => TimeOfDay(s.Arguments[0], s.Arguments[1]),
                SpecialKind.ObjectsDead => ObjectsDead(s.Arguments),
                SpecialKind.PartyHasItem => PartyHasItem(s.Arguments[0]),
                _ => false,
            };
            // Unlike the state watches, a special that names a trigger fires every frame its
            // condition holds, until a one-shot disarms it.
            if (s.Trigger <= 0)
            {
                world.States[s.State] = (byte)(now ? 1 : 0);
                if (now && s.OneShot != 0)
                {
                    s.Armed = 0;
                }
            }
            else if (now)
            {
                EventTrigger trigger = world.Triggers[s.Trigger];
                // If the trigger is disarmed, the special stays armed, even when it is a one-shot.
                if (trigger.Armed != 0)
                {
                    vm.Run(trigger.Code, -1, trigger.Data);
                    if (trigger.OneShot != 0)
                    {
                        trigger.Armed = 0;
                    }
                    if (s.OneShot != 0)
                    {
                        s.Armed = 0;
                    }
                }
            }
        }
    }

    // whether the in-game time is inside the window; the window may
    // wrap midnight.
    private bool TimeOfDay(int start, int end)
    {
        uint now = world.TimeOfDay;
        if (end >= start)
        {
            // Example: start 1800 and end 600 wrap, so 2000 and 300 are inside and 1200 is not.
            // Equal start and end give an empty window.
            return now >= (uint)start && now < (uint)end;
        }
        return now >= (uint)start || now < (uint)end;
    }

    // every watched creature gone.
    private bool ObjectsDead(int[] ids)
    {
        foreach (int id in ids)
        {
            // Ids of zero or below are skipped and non-creatures never block, so an empty list, or
            // one with no live creature, gives true.
            if (id <= 0)
            {
                continue;
            }
            int tag = world.Ids.Tag(id);
            if (ObjectRef.Of(tag).IsCreature)
            {
                Creature c = world.Creatures[ObjectRef.Of(tag).Index];
                // A creature counts as gone once it is out of use or its death state reaches 3.
                if (c.InUse != 0 && c.DeathState < 3)
                {
                    return false;
                }
            }
        }
        return true;
    }

    // whether any party member carries the item.
    private bool PartyHasItem(int item)
    {
        foreach (int member in world.Party)
        {
            // Any non-negative result counts as carried; an empty party gives false.
            if (world.Seams.MemberHasItem(member, item) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    // in mode 2 a trigger is active only for the player's own bit.
    public static int ActiveForPlayer(EventWorld w, int who, int mask, int mode)
    {
        if (mode != 2)
        {
            return mask;
        }
        if (who >= 6)
        {
            return 0;
        }
        int player = w.Seams.PlayerOf(who);
        // Example: mask 5 with player 2 gives 4, and with player 1 gives 0.
        return player == -1 ? 0 : mask & (1 << player);
    }

    // mode 1 disarms for all, mode 2 for the player alone.
    public static int DisableForPlayer(EventWorld w, int who, int mode, int mask)
    {
        if (mode == 0)
        {
            return mask;
        }
        if (mode == 1)
        {
            return 0;
        }
        // Any mode other than 0 and 1 acts as the per-player mode here. Example: mask 7 with
        // player 1 gives 5.
        if (who >= 6)
        {
            return mask;
        }
        int player = w.Seams.PlayerOf(who);
        return player == -1 ? mask : mask & ~(1 << player);
    }
}
