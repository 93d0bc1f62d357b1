namespace QUAVIRA.Core.Screens;

/// <summary>
/// The single-call joints the books take out of the host.
/// </summary>
public interface ISheetSeams
{
    /// <summary>
    /// Puts the gained levels' ready modes back before the current sheet closes.
    /// </summary>
    /// <param name="member">The member whose sheet closes.</param>
    void LevelUp(int member);

    /// <summary>
    /// Gives a <c>NO</c> answer back to the caller.
    /// </summary>
    void Refuse();

    /// <summary>
    /// Renames the given member.
    /// </summary>
    /// <param name="member">The member whose name line was picked.</param>
    void Rename(int member) { }

    /// <summary>
    /// Runs the confirmed delete of the given member.
    /// </summary>
    /// <param name="member">The member to remove.</param>
    void Delete(int member) { }

    /// <summary>
    /// Opens in-town banking of the given member's gold.
    /// </summary>
    /// <param name="member">The member whose gold line was picked.</param>
    void PoolGold(int member) { }

    /// <summary>
    /// Loads the model choice of the given member's race and gender.
    /// </summary>
    /// <param name="member">The member showing.</param>
    /// <returns>The loaded models.</returns>
    MemberModelAnimation? LoadModel(int member) => default;

    /// <summary>
    /// Draws the chosen model back into the member's slot.
    /// </summary>
    /// <param name="member">The member showing.</param>
    void ChangeModel(int member) { }
}
