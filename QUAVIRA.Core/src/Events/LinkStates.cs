/*
 * Propagates a switch change along a chain of linked switches and keeps triggers in step with
 * world states. SetSwitch writes the state into the first switch's world state and refreshes armed
 * triggers watching it. It then follows each switch's Link, updating its On value and prop, until
 * a Link is 0 or leads back to the first switch.
 */
namespace QUAVIRA.Core.Events;

/// SET_OPPOSED_TRIGGERS and SET_SWITCHES (scenarios.c:1826-1989).
public sealed class LinkStates
{
    private EventWorld w;

    private const int OnSequence = 0;

    private const int OffSequence = 1;

    private const byte Animates = 1;

    private const byte HidesPolygons = 8;

    private const byte KeyStays = 16;

    public LinkStates(EventWorld w)
    {
        this.w = w;
    }

    /// SET_OPPOSED_TRIGGERS (scenarios.c:1826-1839).
    public void SetOpposed(int state)
    {
        // Index 0 is skipped. Each armed trigger on this state records the opposite of its current
        // value, so a state of 0 gives LastSeen 1.
        for (int i = 1; i < w.Triggers.Length; i++)
        {
            EventTrigger t = w.Triggers[i];

            if (t.Armed != 0 && t.WatchedState == state)
            {
                t.LastSeen = (byte)(w.States[state] == 0 ? 1 : 0);
            }
        }
    }

    /// SET_SWITCHES (scenarios.c:1842-1989).
    public void SetSwitch(int first, int sw, int state)
    {
        // Calling with first set to -1 makes the first visited switch the stop mark, so a circular
        // chain ends when it comes back around.
        while (sw != first)
        {
            EventSwitch s = w.Switches[sw];

            if (first == -1)
            {
                first = sw;

                // A switch without a world state has a negative target.
                if (s.Target >= 0)
                {
                    w.States[s.Target] = (byte)state;
                    SetOpposed(s.Target);
                }
            }

            // Only a switch whose On differs is changed. A one-shot switch is disabled on that
            // change, and IsEntity 1 skips the prop.
            if (s.On != state)
            {
                s.On = (byte)state;

                if (s.OneShot != 0)
                {
                    s.Enabled = 0;
                }

                if (s.IsEntity != 1)
                {
                    ShowProp(s);
                }
            }

            if (s.Link == 0)
            {
                return;
            }

            sw = s.Link;
            // Each next switch receives the state the previous one now holds.
            state = s.On;
        }
    }

    private void ShowProp(EventSwitch s)
    {
        int slot = w.Ids.Slot(s.ObjectId);

        // Turning on can play sequence 0, hide polygons and copy KeyItem into Unlocked. Turning
        // off plays sequence 1 only if that animation is loaded, and calls HidePolygons with 0.
        if (s.On != 0)
        {
            if ((s.Flags & Animates) != 0)
            {
                w.Seams.ShowSwitchPropEnd(slot, OnSequence);
            }

            if ((s.Flags & HidesPolygons) != 0)
            {
                w.Seams.HidePolygons(slot, 1, 1);
            }

            if ((s.Flags & KeyStays) != 0)
            {
                s.Unlocked = (byte)s.KeyItem;
            }
        }
        else
        {
            if ((s.Flags & Animates) != 0 && w.Seams.SwitchPropAnimationLoaded(slot))
            {
                w.Seams.ShowSwitchPropEnd(slot, OffSequence);
            }

            if ((s.Flags & HidesPolygons) != 0)
            {
                w.Seams.HidePolygons(slot, 1, 0);
            }
        }
    }
}
