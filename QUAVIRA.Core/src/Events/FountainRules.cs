/*
 * Applies one randomly chosen effect when a party member drinks from a fountain. Drink turns away
 * creatures that are unused or have a nonzero DeathState, and it skips members whose recharge
 * timer is still running. Effect restarts that timer, gathers the effects allowed by the
 * fountain's bit mask and rolls a strength from its Power. It then picks one allowed effect with
 * equal odds and applies it to both the creature and the party record. A success marks the panel
 * dirty, notifies the member and prints that effect's line. Any refusal prints the shared nothing
 * line.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Events;

/// A drunk fountain's eleven effects (fountain.c:174-297).
public sealed class FountainRules
{
    private CreatureTable creatures;

    private IReadOnlyList<PartyMember> party;

    private IReadOnlyList<Fountain> fountains;

    private bool[] panelDirty;

    private GameRandom random;

    private IFountainSeams seams;

    private const int DiceSides = 6;

    private const int NoHealingTrait = 43;

    private const int DoubleHealingTrait = 50;

    private const int FirstCured = 4;

    private const int LastCured = 10;

    private const int PoisonTime = 30;

    private const int Nobody = -1;

    private const int DazeAffliction = 3;

    private const int MsPerSecond = 1000;

    private const int SleepMs = 3_600_000;

    private const int NothingLine = 129;

    private const int FirstEffectLine = 130;

    public FountainRules(CreatureTable table,
                         IReadOnlyList<PartyMember> members,
                         IReadOnlyList<Fountain> fountains,
                         bool[] panelDirty,
                         GameRandom random,
                         IFountainSeams seams)
    {
        creatures = table;
        party = members;
        this.fountains = fountains;
        this.panelDirty = panelDirty;
        this.random = random;
        this.seams = seams;
    }

    /// <summary>
    /// mon indexes the creature table, the party list and the fountain's six-entry Timer, so it
    /// must be a player slot 0..5.
    /// </summary>
    public void Drink(int mon, int fountain)
    {
        Creature c = creatures[mon];

        if (c.InUse == 0 || c.DeathState != 0)
        {
            return;
        }

        Fountain f = fountains[fountain];

        // A timer above zero short-circuits, so Effect never runs and the timer is left alone. Any
        // false from Effect also ends in the nothing line.
        if (f.Timer[mon] > 0 || !Effect(mon, c, f))
        {
            seams.Message(mon, NothingLine);
        }
    }

    /// fountain.c:181-271.
    private bool Effect(int mon, Creature c, Fountain f)
    {
        // The recharge restarts before any effect is chosen. An empty mask or a refused effect
        // still costs the member a full Rest period.
        f.Timer[mon] = f.Rest;

        Span<int> chosen = stackalloc int[Fountain.Effects];
        int n = 0;

        // Collects the set bits in ascending order. For EffectBits 0b101, chosen holds 0 and 2 and
        // n is 2.
        for (int i = 0; i < Fountain.Effects; i++)
        {
            if ((f.EffectBits & (1 << i)) != 0)
            {
                chosen[n++] = i;
            }
        }

        if (n <= 0)
        {
            return false;
        }

        int f1 = seams.Dice(f.Power, DiceSides, f.Power);
        // Each allowed effect is equally likely. Bit n maps to FountainEffect value n.
        FountainEffect effect = (FountainEffect)chosen[random.Next(n)];
        PartyMember who = party[mon];

        bool healed = false;

        switch (effect)
        {
            case FountainEffect.Rest:
                c.Fatigue = (short)(c.Fatigue - f1);
                // Fatigue is floored at zero and copied to the party record. For Fatigue 3 and f1
                // 7, both end at 0.
                who.Fatigue = c.Fatigue = c.Fatigue < 0 ? (short)0 : c.Fatigue;
                healed = true;
                break;

            case FountainEffect.Heal:
            case FountainEffect.Cure:
            case FountainEffect.HealAndCure:
                // A member with the no-healing trait refuses every heal or cure outright.
                if (seams.Traits.HasTrait(mon, NoHealingTrait))
                {
                    return false;
                }

                // If the double-healing trait is usable, the amount doubles, so f1 5 heals 10.
                HealOrCure(mon, c, effect,
                    seams.Traits.TraitUsable(mon, DoubleHealingTrait)
                        ? f1 + f1
                        : f1);
                healed = true;
                break;

            case FountainEffect.Poison:
                // If the poison seam reports failure, the drink counts as nothing.
                if (!seams.Poison(mon, Nobody, f.Power, PoisonTime))
                {
                    return false;
                }

                break;

            case FountainEffect.Daze:
                // f1 counts as seconds here: the daze and the disable both last f1 * 1000 ms.
                seams.AddAffliction(mon, DazeAffliction, f1 * MsPerSecond);
                seams.Disable(mon, f1 * MsPerSecond);
                break;

            case FountainEffect.Sleep:
                // Sleep sets DeathState 1, petrifies the party record and disables the member for
                // 3,600,000 ms.
                c.DeathState = 1;
                who.Petrified = 1;
                seams.Disable(mon, SleepMs);
                break;

            case FountainEffect.ManaUp:
            case FountainEffect.ManaDown:
                ChangeMana(who, effect == FountainEffect.ManaUp ? f1 : -f1);
                break;

            // Any effect index without a case above ends in the nothing line.
            default:
                return false;
        }

        panelDirty[mon] = true;
        seams.TellMember(mon);

        // Only Rest and the three healing effects reach DropArrows.
        if (healed)
        {
            seams.DropArrows(mon);
        }

        seams.Message(mon, FirstEffectLine + (int)effect);
        return true;
    }

    /// fountain.c:171.
    private static void ChangeMana(PartyMember member, int by)
    {
        // Only mana pools with a positive maximum change. Raising clamps to MaxMana and lowering
        // floors at 0. With Mana 8 and MaxMana 10, by 5 gives 10 and by -9 gives 0.
        for (int i = 0; i < member.Mana.Length; i++)
        {
            if (member.MaxMana[i] > 0)
            {
                short m = (short)(member.Mana[i] + by);
                member.Mana[i] = by > 0
                    ? m > member.MaxMana[i] ? member.MaxMana[i] : m
                    : m < 0 ? (short)0 : m;
            }
        }
    }

    /// fountain.c:299-340.
    private void HealOrCure(int mon, Creature c, FountainEffect effect,
                            int amount)
    {
        // Heal and HealAndCure add hit points capped at MaxHitPoints and mirror them into
        // MemberHitPoints.
        if (effect != FountainEffect.Cure)
        {
            c.HitPoints = (short)(c.HitPoints + amount);

            if (c.HitPoints > c.MaxHitPoints)
            {
                c.HitPoints = c.MaxHitPoints;
            }

            c.MemberHitPoints = c.HitPoints;
        }

        // Cure and HealAndCure clear afflictions 4 through 10 inclusive.
        if (effect != FountainEffect.Heal)
        {
            for (int i = FirstCured; i <= LastCured; i++)
            {
                seams.SetAffliction(mon, i, 0);
            }
        }
    }
}
