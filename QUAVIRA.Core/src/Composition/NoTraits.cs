/*
 * Singleton trait queries under which no creature has any trait and none is usable.
 */
using QUAVIRA.Core.Characters;

namespace QUAVIRA.Core.Composition;

public sealed class NoTraits : ITraitQueries
{
    public static NoTraits Instance { get; } = new();
    private NoTraits() { }
    public bool HasTrait(int mon, int trait) => false;
    public bool TraitUsable(int mon, int trait) => false;
}
