/*
 * Applies restoration pools and fire or lava to party members standing in them. Each entry point
 * raises a per-member flag in EventWorld. It then counts that member's cooldown down by the frame
 * time and acts only once the cooldown runs out, restarting it from the hazard's Period. Pools
 * restore or poison. Fires burn or heal, and lava also burns members with a nonzero DeathState
 * below the downed value. A set protection bit blocks both fire and lava burns. After acting, each
 * method marks the member's panel dirty and tells the member seam.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Events;

/// Pools of restoration and fire-storms (deed.c:2834-2928).
public sealed class Hazards
{
    private EventWorld w;

    private EventDeedState state;

    private Party party;

    private GameRandom random;

    private IEventDeedSeams seams;

    private const short PoolRestores = 0;

    private const short PoolPoisons = 2;

    private const short PoolRestoresAtACost = 3;

    private const short FireBurns = 0;

    private const short FireHeals = 1;

    private const short Lava = 2;

    private const int HealSound = 10;

    private const int PoisonSound = 65;

    private const int MemberSound = 1;

    private const int BurnSound = 13;

    private const int LavaSound = 11;

    private const int BurnKind = 1;

    private const int Players = 6;

    private const int MaxHitPointsLost = 3;

    private const int Downed = 3;

    private const int FireProtectedBit = 4;

    public Hazards(EventWorld w,
                   EventDeedState state,
                   Party party,
                   GameRandom random,
                   IEventDeedSeams seams)
    {
        this.w = w;
        this.state = state;
        this.party = party;
        this.random = random;
        this.seams = seams;
    }

    /// INPOOL (deed.c:2834-2883).
    public void InPool(int pool, int who)
    {
        // Only player slots 0..5 with an in-use creature are affected. This check also keeps the
        // six-entry per-member arrays in range.
        if (who < 0 || who >= Players || w.Creatures[who].InUse == 0)
        {
            return;
        }

        // The flag is raised on every call, even while the cooldown is still running.
        w.PoolFlag[who] = 1;

        // The cooldown is in ms. With PoolTime 120 and FrameMs 50 the call leaves 70 and returns.
        // At 50 or less the pool acts and PoolTime restarts at Period.
        if (w.PoolTime[who] > w.FrameMs)
        {
            w.PoolTime[who] -= w.FrameMs;
            return;
        }

        HazardKind p = state.Pools[pool];
        w.PoolTime[who] = p.Period;

        Creature c = w.Creatures[who];
        PartyMember member = Member(who);

        switch (p.Kind)
        {
            case PoolRestores:
            case PoolRestoresAtACost:
                // The costly pool lowers MaxHitPoints by random.Next(3), which is 0 to 2. It does
                // so only while MaxHitPoints is above 2, and never below 1.
                if (p.Kind == PoolRestoresAtACost && c.MaxHitPoints > 2)
                {
                    c.MaxHitPoints =
                        (short)(c.MaxHitPoints - random.Next(MaxHitPointsLost));

                    if (c.MaxHitPoints < 1)
                    {
                        c.MaxHitPoints = 1;
                    }

                    member.MaxHitPoints = c.MaxHitPoints;
                }

                // Restoration revives the member: hit points go to full, DeathState and
                // petrification are cleared and every mana pool is refilled.
                c.HitPoints = c.MaxHitPoints;
                member.HitPoints = member.MaxHitPoints;
                c.DeathState = 0;
                member.Petrified = 0;

                for (int i = 0; i < member.MaxMana.Length; i++)
                {
                    member.Mana[i] = member.MaxMana[i];
                }

                seams.SoundAt(HealSound, MemberSound, who, null);
                seams.Line(EventLine.PoolRestores, who, 0);
                break;

            case PoolPoisons:
                // The pool entry's A and B go straight to the poison seam.
                seams.Poison(who, p.A, p.B);
                seams.SoundAt(PoisonSound, MemberSound, who, null);
                seams.Line(EventLine.PoolPoisons, who, 0);
                break;
        }

        // Every pool kind reaches this, including kinds with no case above.
        seams.TellMember(who, 0);
        state.PanelDirty[who] = true;
    }

    /// INFIRE (deed.c:2885-2928).
    public void InFire(int fire, int who)
    {
        if (who < 0 || who >= Players || w.Creatures[who].InUse == 0)
        {
            return;
        }

        Creature c = w.Creatures[who];
        w.FireFlag[who] = 1;

        // A creature that is already down takes no lava.
        bool living = c.DeathState < Downed;

        HazardKind f = state.Fires[fire];

        // Non-lava fire ignores anyone with a nonzero DeathState, and returns before the cooldown
        // is touched.
        if (f.Kind != Lava && c.DeathState != 0)
        {
            return;
        }

        if (w.FireTime[who] > w.FrameMs)
        {
            w.FireTime[who] -= w.FrameMs;
            return;
        }

        w.FireTime[who] = f.Period;

        // Lava spares members at or past DeathState 3, but only after their cooldown has been
        // restarted.
        if (f.Kind == Lava && !living)
        {
            return;
        }

        switch (f.Kind)
        {
            case FireBurns:
                // False from Burn means protection blocked the burn, so the panel refresh below is
                // skipped.
                if (!Burn(who, c, f, EventLine.FireBurns, BurnSound))
                {
                    return;
                }

                break;

            case FireHeals:
                if (c.DeathState == 0)
                {
                    // The heal is a dice roll on the fire's A, B and C, capped at MaxHitPoints.
                    c.HitPoints = (short)(c.HitPoints +
                        seams.DiceRoll(f.A, f.B, f.C));

                    if (c.HitPoints > c.MaxHitPoints)
                    {
                        c.HitPoints = c.MaxHitPoints;
                    }

                    Member(who).HitPoints = c.HitPoints;
                    seams.SoundAt(HealSound, MemberSound, who, null);
                    seams.Line(EventLine.FireHeals, who, 0);
                }

                break;

            case Lava:
                if (!Burn(who, c, f, EventLine.LavaBurns, LavaSound))
                {
                    return;
                }

                break;
        }

        // living was taken before any damage, so a member downed by this burn is still refreshed.
        if (living)
        {
            state.PanelDirty[who] = true;
            seams.TellMember(who, 0);
        }
    }

    private bool Burn(int who, Creature c, HazardKind k, EventLine line,
                      int sound)
    {
        // Status bit 4 marks fire protection. Once the protection line has printed, LavaProtection
        // stays 1 here.
        if ((c.Status & FireProtectedBit) != 0)
        {
            if (w.LavaProtection == 0)
            {
                seams.Line(EventLine.FireProtected, who, 0);
                w.LavaProtection = 1;
            }

            return false;
        }

        // Damage is rolled from A, B and C and passed to Hurt with burn kind 1. An extra callee
        // line follows when Hurt reports one.
        int damage = seams.DiceRoll(k.A, k.B, k.C);
        EventHurt h = seams.Hurt(who, damage, sound, BurnKind);

        seams.Line(line, who, damage);

        if (h.MadeLine)
        {
            seams.Line(EventLine.CalleeLine, who, damage);
        }

        return true;
    }

    private PartyMember Member(int who)
    {
        // Throws rather than returning null when the party has no record in that slot.
        return party[who] ??
            throw new InvalidOperationException($"no party record in slot {who}");
    }
}
