using System.Collections.Generic;

namespace QUAVIRA.Content.Saves;

/// <summary>One SEQNPC.C trigger's persistent block and its %DATA array.</summary>
public sealed record SavedTrigger(int Trigger, short State, byte Armed, byte LastSeen, byte OneShot,
                 IReadOnlyList<int> Data);
