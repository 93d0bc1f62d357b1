using System;

namespace QUAVIRA.Core.Scripts;

/// <summary>The shipped code's fatal stop, transcribed at its call site rather than modelled as data.</summary>
public sealed class ScriptFault : Exception
{
    /// <summary>
    /// Thrown for a non-zero message index or a missing record.
    /// </summary>
    public ScriptFault(string message) : base(message) { }
}
