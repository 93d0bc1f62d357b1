namespace QUAVIRA.Core.Fight;

/// <summary>Spell-use experience lines.</summary>
public enum CastLine
{
   Cast,       // 1119
   Fizzled,    // 1120
   /// <summary>
   /// One of two messages, chosen by the result.
   /// </summary>
   Spoiled     // 1117/1118 result-dependent
}
