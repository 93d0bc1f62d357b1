using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Encounters;

namespace QUAVIRA.Core.Composition;

/// <summary>The fauna list's one outside door on a walking level - the creature clearing's kill.</summary>
public sealed class WalkFaunaSeams(CreatureClearing clearing) : IFaunaSeams
{
    /// <summary>
    /// Hands the monster number straight to the creature clearing.
    /// </summary>
    public void Clear(int mon) => clearing.Clear(mon);
}
