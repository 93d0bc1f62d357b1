using QUAVIRA.Core.Characters;

namespace QUAVIRA.Core.Items;

/// <summary>Spell-level queries over a hero's items.</summary>
public interface IItemSpellSeams
{
    /// <summary>The highest spell level the hero's items grant.</summary>
    int HighestSpellLevel(PartyMember member);

    /// <summary>The highest spell level for one school; by default the same as <see cref="HighestSpellLevel(PartyMember)"/>.</summary>
    int HighestSpellLevel(PartyMember member, int school) => HighestSpellLevel(member);
}
