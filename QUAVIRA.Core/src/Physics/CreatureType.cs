using QUAVIRA.Core.Encounters;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Physics;

/// <summary>
/// Defines a type of simulated creature with all its physical, behavioral, and combat properties.
/// </summary>
public sealed record CreatureType(
    byte KindFlags,
    byte KindFlags2,
    short Class,
    short CruiseHeight,
    short Mass = 0)
{
    /// <summary>Gets whether this creature is stationary.</summary>
    public bool IsStationary => (KindFlags & 0x80) != 0;

    /// <summary>Gets or sets the gender.</summary>
    public short Gender { get; init; }

    /// <summary>Gets or sets the clan.</summary>
    public short Clan { get; init; }

    /// <summary>Gets or sets the role.</summary>
    public short Role { get; init; }

    /// <summary>Gets or sets the alignment.</summary>
    public short Alignment { get; init; }

    /// <summary>Gets or sets the NPC animation A value.</summary>
    public short NpcAnimationA { get; init; }

    /// <summary>Gets or sets the NPC animation B value.</summary>
    public short NpcAnimationB { get; init; }

    /// <summary>Gets whether this creature has a turning body.</summary>
    public bool HasTurningBody => (KindFlags & 0x40) != 0 || (KindFlags2 & 0x01) != 0;

    /// <summary>Gets or sets the fly chance.</summary>
    public byte FlyChance { get; init; }

    /// <summary>Gets or sets the dice expression for how many of this creature may appear.</summary>
    public Dice Appearing { get; init; }

    /// <summary>Gets or sets the creature name.</summary>
    public string Name { get; init; } = "";

    /// <summary>Gets or sets the encounter companions for this creature type.</summary>
    public EncounterCompanions Companions { get; init; }

    /// <summary>Gets or sets the shadow type id.</summary>
    public short Shadow { get; init; }

    /// <summary>Gets or sets the type id.</summary>
    public short TypeId { get; init; }

    /// <summary>Gets or sets the gait flags.</summary>
    public byte GaitFlags { get; init; }

    /// <summary>Gets or sets the maximum mana values per spell group.</summary>
    public short[] MaxMana { get; init; } = new short[6];

    /// <summary>Gets or sets the first item type.</summary>
    public short Item1 { get; init; }

    /// <summary>Gets or sets the second item type.</summary>
    public short Item2 { get; init; }

    /// <summary>Gets or sets the range override.</summary>
    public int RangeOverride { get; init; }

    /// <summary>Gets or sets the melee capability flag.</summary>
    public byte CanMelee { get; init; }

    /// <summary>Gets or sets the spell casting chance.</summary>
    public byte CastChance { get; init; }

    /// <summary>Gets or sets the spell chance for item 1.</summary>
    public byte Item1SpellChance { get; init; }

    /// <summary>Gets or sets the spell chance for item 2.</summary>
    public byte Item2SpellChance { get; init; }

    /// <summary>Gets or sets the steal chance.</summary>
    public byte StealChance { get; init; }

    /// <summary>Gets or sets the creature level.</summary>
    public int Level { get; init; }

    /// <summary>Gets or sets the creature size.</summary>
    public short Size { get; init; }

    /// <summary>Gets or sets the blood level.</summary>
    public short Blood { get; init; }

    /// <summary>Gets or sets the treasure value.</summary>
    public int Treasure { get; init; }

    /// <summary>Gets or sets the spell IDs.</summary>
    public IReadOnlyList<byte> Spells { get; init; } = [];

    /// <summary>Gets or sets the wariness level.</summary>
    public short Wariness { get; init; }

    /// <summary>Gets or sets the combat skill.</summary>
    public short Skill { get; init; }

    /// <summary>Gets or sets the bow delay.</summary>
    public int BowDelay { get; init; }
}
