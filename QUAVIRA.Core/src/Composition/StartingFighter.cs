/*
 * Keeps a fighter's stats and arrays as they were at fight start, and Restore writes them back
 * onto a Creature. Restore overwrites the listed fields and copies each list element by element
 * into the creature's existing arrays.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// Snapshot of a group fighter at fight start.
/// </summary>
public sealed record StartingFighter(
    short HitPoints,
    short MaxHitPoints,
    short Fatigue,
    short Accuracy,
    short Defense,
    short ArmorClass,
    short ShieldValue,
    int ActionTime,
    short Might,
    short Agility,
    short ArmorBonus,
    short DamageBonus,
    short Threat,
    short Quickness,
    byte Status,
    byte Status2,
    byte BlowFlags,
    short ActionAnimation,
    IReadOnlyList<short> LaterSequences,
    short CorpseTurn,
    IReadOnlyList<short> Scores,
    IReadOnlyList<short> Resistances,
    IReadOnlyList<short> Equipment,
    int ThrownWord,
    byte Damagers,
    int ExperienceValue)
{
    /// <summary>
    /// Defaults to empty, so a snapshot built without loot leaves the creature's loot slots
    /// unchanged.
    /// </summary>
    public IReadOnlyList<short> Loot { get; init; } = [];

    public void Restore(Creature c)
    {
        c.HitPoints = HitPoints;
        c.MaxHitPoints = MaxHitPoints;
        c.Fatigue = Fatigue;
        c.Accuracy = Accuracy;
        c.Defense = Defense;
        c.ArmorClass = ArmorClass;
        c.ShieldValue = ShieldValue;
        c.ActionTime = ActionTime;
        // Extra action time is not part of the snapshot and is always reset to zero.
        c.ExtraActionTime = 0;
        c.Might = Might;
        c.Agility = Agility;
        c.ArmorBonus = ArmorBonus;
        c.DamageBonus = DamageBonus;
        c.Threat = Threat;
        c.Quickness = Quickness;
        c.Status = Status;
        c.Status2 = Status2;
        c.BlowFlags = BlowFlags;
        c.ActionAnimation = ActionAnimation;
        // This loop and those below run to the creature's array length, so each snapshot list must
        // be at least that long.
        for (var i = 0; i < c.LaterSequences.Length; i++)
        {
            c.LaterSequences[i] = LaterSequences[i];
        }

        c.CorpseTurn = CorpseTurn;
        // Scores go through CreatureScores.Set for indices 0 to 7, so Scores needs at least eight
        // entries.
        for (var i = 0; i < 8; i++)
        {
            CreatureScores.Set(c, i, Scores[i]);
        }

        for (var i = 0; i < c.Resistances.Length; i++)
        {
            c.Resistances[i] = Resistances[i];
        }

        for (var i = 0; i < c.Equipment.Length; i++)
        {
            c.Equipment[i] = Equipment[i];
        }

        c.ThrownWord = ThrownWord;
        // Only loot is bounded by both lengths, so a list of any size is accepted and slots past
        // Loot.Count keep their values.
        for (var i = 0; i < c.Loot.Length && i < Loot.Count; i++)
        {
            c.Loot[i] = Loot[i];
        }

        c.Damagers = Damagers;
        c.ExperienceValue = ExperienceValue;
    }
}
