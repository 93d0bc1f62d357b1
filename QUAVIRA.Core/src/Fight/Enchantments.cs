/*
 * Keeps up to 16 timed enchantments per creature in three parallel arrays (kind, power, time),
 * with EnchantCount as the fill level. Add applies each entry's effect to stats or flags, and
 * Remove undoes it. Add may first evict the entry with the least time through Remove. Remove
 * closes the gap, so entries stay packed from index 0. Add and RemoveAll mark a party member's
 * panel stale and announce the change through Seams.StateTold; Remove on its own does neither.
 */
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Fight;

// The spell-driven enchantments: up to sixteen per monster; when all are taken, the one with the
// least time left gives way. Re-adding a status kind or one of the two hiding kinds only adds the
// time to the existing slot. A member's hit points are copied to his shared record, and the hiding
// kinds fade the sprite on their own.
public sealed class Enchantments(CreatureTable table, ObjectWorld world, SpellWorld spellWorld,
    KillBook book, IFightSeams seams, IFightDeedWorldSeams deeds)
{
    private CreatureTable Table => table;
    private ObjectWorld World => world;
    private SpellWorld SpellWorld => spellWorld;
    private KillBook Book => book;
    private IFightSeams Seams => seams;
    private IFightDeedWorldSeams Deeds { get; } = deeds;

    private const int Most = 16;                                                              // 0x10
    private const int None = -1;                                                              // 0xffffffff

    private const int FadeOut = 0x01;                                                         // 0x01
    private const int FadeIn = -1;                                                            // 0xffffffff
    private const int HiddenFade = 6;                                                         // 0x06
    private const int FadePeriod = 0x1f4;                                                     // 0x1f4
    private const byte LightDimmedBit = 0x08;                                                 // 0x08

    /// <summary>
    /// The status bit for kinds 0x0f to 0x13, indexed by kind minus 0x0f. Example: kind 0x11 sets
    /// 0x08.
    /// </summary>
    private static ReadOnlySpan<byte> StatusBits => [0x80, 0x04, 0x08, 0x20, 0x02];

    /// <summary>
    /// Returns the first index holding the kind, or -1 when none does.
    /// </summary>
    public int Find(int mon, int kind)
    {
        Creature creature = Table[mon];
        for (int index = 0; index < creature.EnchantCount; index++)
            if (creature.EnchantKinds[index] == kind) return index;

        return None;
    }

    public void Add(int mon, int kind, int power, int ms)
    {
        // Enchantments are not added to a creature that is out of use or dead.
        if (mon == None || Table[mon].InUse == 0 || Table[mon].DeathState != 0) return;
        Creature c = Table[mon];
        // Status kinds and kinds 3 and 4 stack in one slot instead of taking a new one.
        bool stack = kind is >= 0x0f and <= 0x13 or 3 or 4;
        if (stack)
        {
            int existing = Find(mon, kind);
            if (existing != None)
            {
                // Only the time grows. Power stays as first given and Apply is not run again, so
                // the effect is not doubled.
                c.EnchantTime[existing] += ms;
                Told(mon);
                return;
            }
        }

        // Times are compared as unsigned, so a negative time counts as the longest. Example: times
        // 500, 200 and -1 evict the 200.
        if (c.EnchantCount == Most)
        {
            int shortest = 0;
            for (int index = 0; index < c.EnchantCount; index++)
                if ((uint)c.EnchantTime[index] < (uint)c.EnchantTime[shortest]) shortest = index;
            Remove(mon, shortest);
        }

        // The new entry goes at the end, which stays below 16 because of the eviction above.
        short slot = c.EnchantCount;
        c.EnchantCount++;
        c.EnchantKinds[slot] = (short)kind;
        c.EnchantPower[slot] = (short)power;
        c.EnchantTime[slot] = ms;
        Apply(mon, c, (short)kind, (short)power);
        Told(mon);
    }

    private void Apply(int mon, Creature c, short kind, short p)
    {
        // Each case is undone in Remove with the opposite sign, using the power kept in the slot.
        if (kind is >= 0x0f and <= 0x13) c.Status |= StatusBits[kind - 0x0f];
        else switch (kind)
        {
        case 1:
            c.Might += p;
            break;
        case 2:
            // Kind 2 lowers three stats by the power, and Remove raises the same three back.
            c.Agility -= p; c.DamageBonus -= p; c.Might -= p;
            break;
        case 3:
            c.AiFlags |= 0x400;
            FadeOutUnlessFixed(mon, c);
            break;
        case 4:
            c.AiFlags |= 0x100;
            FadeOutUnlessFixed(mon, c);
            World.CreatureObjects[mon].LightFlags |= LightDimmedBit;
            break;
        case 5:
            // Raises both current and maximum hit points. Remove lowers only the maximum and caps
            // current at it. Example: 30/30 +10 is 40/40; after 15 damage it is 25/40; removal
            // gives 25/30.
            c.HitPoints += p; c.MaxHitPoints += p;
            MemberHitPoints(mon, c);
            break;
        case 6:
            c.Quickness += p;
            break;
        case 7:
            c.Quickness -= p;
            break;
        case 8:
            c.ArmorBonus += p;
            break;
        case 9:
            c.ArmorBonus -= p;
            break;
        case 10:
            c.Might += p; c.DamageBonus += p;
            break;
        case 11:
            c.Might += p; c.Agility += p; c.ArmorBonus += p; c.DamageBonus += p;
            break;
        case 12:
            c.Agility += p;
            break;
        case 13:
            c.Threat += p;
            break;
        case 14:
            c.Threat -= p;
            break;
        }
    }

    // A body whose look is fixed keeps it; any other fades out.
    private void FadeOutUnlessFixed(int mon, Creature c)
    {
        // A body with AiFlags 0x00200000 keeps its look; any other fades out.
        if ((c.AiFlags & 0x0020_0000) == 0)
            Deeds.Fade(mon, FadeOut, (sbyte)c.FadeLevel, HiddenFade, FadePeriod);
    }

    public void Remove(int mon, int index)
    {
        Creature c = Table[mon];
        short p = c.EnchantPower[index];
        short kind = c.EnchantKinds[index];
        // The index must be below EnchantCount; it is not checked here.
        if (kind is >= 0x0f and <= 0x13) c.Status &= unchecked((byte)~StatusBits[kind - 0x0f]);
        else switch (kind)
        {
        case 1:
            c.Might -= p;
            break;
        case 2:
            c.Might += p; c.Agility += p; c.DamageBonus += p;
            break;
        case 3:
            // Clears 0x80 along with the 0x400 set by kind 3; kind 4 likewise clears 0x80 with its
            // 0x100.
            c.AiFlags &= unchecked((int)~0x480u);
            Reappear(mon, c);
            break;
        case 4:
            c.AiFlags &= unchecked((int)~0x180u);
            Reappear(mon, c);
            break;
        case 5:
            c.MaxHitPoints -= p;
            if (c.HitPoints > c.MaxHitPoints) c.HitPoints = c.MaxHitPoints;
            MemberHitPoints(mon, c);
            break;
        case 6:
            c.Quickness -= p;
            break;
        case 7:
            c.Quickness += p;
            break;
        case 8:
            c.ArmorBonus -= p;
            break;
        case 9:
            c.ArmorBonus += p;
            break;
        case 10:
            c.Might -= p; c.DamageBonus -= p;
            break;
        case 11:
            c.DamageBonus -= p; c.Might -= p; c.Agility -= p; c.ArmorBonus -= p;
            break;
        case 12:
            c.Agility -= p;
            break;
        case 13:
            c.Threat -= p;
            break;
        case 14:
            c.Threat += p;
            break;
        }

        // Moves later entries down one place, so the order is kept and the last slot is left stale
        // but outside the count.
        c.EnchantCount--;
        for (int i = index; i < c.EnchantCount; i++)
        {
            c.EnchantKinds[i] = c.EnchantKinds[i + 1];
            c.EnchantPower[i] = c.EnchantPower[i + 1];
            c.EnchantTime[i] = c.EnchantTime[i + 1];
        }
    }

    private void Reappear(int mon, Creature c)
    {
        if ((c.AiFlags & 0x0020_0000) == 0)
            Deeds.Fade(mon, FadeIn, (sbyte)c.FadeLevel, 0, FadePeriod);
        World.CreatureObjects[mon].LightFlags &= unchecked((byte)~LightDimmedBit);
    }

    // Only the controlling machine of a multiplayer game clears enchantments.
    public void RemoveAll(int mon)
    {
        // Only the controlling machine of a multiplayer game clears enchantments.
        if (Book.MultiPlayer && !Book.Controller) return;
        Creature c = Table[mon];
        bool any = c.EnchantCount > 0;
        while (c.EnchantCount > 0) Remove(mon, 0);
        c.EnchantCount = 0;
        if (mon < 6) Book.PanelStale[mon] = true;
        // StateTold is called only when there was at least one enchantment.
        if (any) Seams.StateTold(mon);
    }

    /// <summary>
    /// For party members, copies the maximum to SpellWorld and the current hit points to the
    /// member's own field.
    /// </summary>
    private void MemberHitPoints(int mon, Creature c)
    {
        if (mon < 6)
        {
            SpellWorld.MemberMaxHitPoints[mon] = c.MaxHitPoints;
            c.MemberHitPoints = c.HitPoints;
        }
    }

    /// <summary>
    /// Party members also get their panel marked stale.
    /// </summary>
    private void Told(int mon)
    {
        if (mon < 6) Book.PanelStale[mon] = true;
        Seams.StateTold(mon);
    }

}
