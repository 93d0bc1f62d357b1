using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The inventory use consequences (item.cpp) the walk carries in text: teaching, curse lines and
/// damage, ability copies onto the party-table creature and item notices, each noted in
/// <see cref="Lines"/> for the route's reading.
/// </summary>
public sealed class WalkItemUse : IItemUseSeams, IItemNoticeSeams
{
    /// <summary>
    /// The sheet only serves the trait reads; the consequences themselves go to Lines.
    /// </summary>
    readonly CharacterSheet _sheet;

    /// <summary>Bind the use consequences to the character sheet.</summary>
    public WalkItemUse(CharacterSheet sheet) => _sheet = sheet;

    /// <summary>The consequences, in the order they occur - for the route's reading.</summary>
    public List<string> Lines { get; } = new();

    /// <inheritdoc />
    public void Taught(int kind, Teaching how) => Lines.Add($"taught {kind}");

    /// <inheritdoc />
    public void RedrawWornSlot(PartyMember member, int slot) { }

    /// <summary>
    /// The reader's line for a curse's consequence, or null or empty for none. Null where the walk
    /// has no reader attached.
    /// </summary>
    public System.Func<CurseLine, int, int, string?>? CurseText { get; set; }

    /// <summary>Print a curse's consequence through <see cref="Show"/>.</summary>
    public System.Action<string>? Show { get; set; }

    /// <inheritdoc />
    public void CurseLine(int member, CurseLine line, int value)
    {
        // The record is written first. A null or empty reader line shows nothing, unlike the item
        // lines, which always call Show.
        Lines.Add($"curse {member} {line}");
        // How a curse shows - the reader's localised row, when it gives one.
        if (CurseText is { } text && text(line, member, value) is { Length: > 0 } localised)
        {
            Show?.Invoke(localised);
        }
    }

    /// <summary>Deal curse damage through the shared hurt (Wolf's <c>kill(member, mon, 1, 1000)</c>).</summary>
    public System.Action<int, int>? Hurt { get; set; }

    /// <inheritdoc />
    public void CurseKills(int member)
    {
        // The record is kept even when Hurt is unset and no damage is dealt.
        Lines.Add($"curse kills {member}");
        // This is the fixed amount of the curse kill, passed as the damage.
        const int CurseDamage = 1000;
        Hurt?.Invoke(member, CurseDamage);
    }

    /// <inheritdoc />
    public void TellSheet(int member) { }

    /// <summary>Copy a member's ability score onto its party-table creature, when it has one.</summary>
    public void CopyAbilityToCreature(int member, int ability, short score)
    {
        // With no lookup wired, or no creature for the member, the score is not copied.
        if (Creatures?.Invoke(member) is { } body)
        {
            QUAVIRA.Core.Creatures.CreatureScores.Set(body, ability, score);
        }
    }

    /// <summary>The party-table creature a member's abilities live on - wired by the composition.</summary>
    public System.Func<int, Creature?>? Creatures { get; set; }

    /// <summary>The ability reads, off the character sheet.</summary>
    public ITraitQueries Traits => _sheet;

    /// <summary>Note an item notice.</summary>
    public void Notice(ItemNotice notice) => Lines.Add($"notice {notice}");
}
