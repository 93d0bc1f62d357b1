using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Composition;

/// <summary>One item line: the member it belongs to, the name it
/// gives, and the item's kind.</summary>
public readonly record struct ItemLine(int Member, string What, int Kind);
