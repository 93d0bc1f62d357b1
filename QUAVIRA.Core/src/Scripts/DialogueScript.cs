namespace QUAVIRA.Core.Scripts;

/// <summary>
/// A dialogue record's decoded script.
///
/// The two pools the load step makes, keyed the way the interpreter reads them: by nominal
/// index over the pool the string operators index, by the disc's slot 2 over the pool the
/// keyboard search walks.
///
/// The pools are the two the record's script pointers reach after the nulls are dropped.
/// </summary>
public sealed record DialogueScript(
    /// <summary>The stored bytes, its length zero-extended for the reader.</summary>
    byte[] Code,
    /// <summary>Nominal index; a hole stays a hole.</summary>
    ScriptStrings Strings,
    /// <summary>Disc slot 2; a hole stays a hole.</summary>
    ScriptStrings Keywords);
