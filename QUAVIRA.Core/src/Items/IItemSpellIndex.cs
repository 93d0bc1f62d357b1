namespace QUAVIRA.Core.Items;

/// <summary>
/// The spell an item carries.
/// </summary>
public interface IItemSpellIndex
{
    /// <summary>
    /// Maps an item id to the spell it carries.
    /// </summary>
    int ItemSpell(int id);
}
