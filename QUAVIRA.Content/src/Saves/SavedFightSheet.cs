namespace QUAVIRA.Content.Saves;

/// <summary>A party member's fight sheet, decoded from his character record.</summary>
/// <param name="Resistances">The 16 resistance words.</param>
/// <param name="HitPoints">The current hit points word.</param>
/// <param name="Willpower">The willpower word.</param>
/// <param name="FatigueLimit">The fatigue limit word.</param>
/// <param name="LifeState">The life state word.</param>
/// <param name="Afflictions">The 16 affliction values.</param>
/// <param name="BeforeItems">The item slot stored ahead of the remaining item slots.</param>
/// <param name="Items">The remaining item slots.</param>
/// <param name="Ready">The 5 turn words.</param>
/// <param name="FinalBlows">Final-blow count.</param>
/// <param name="NpcKills">Kills of creatures outside the party.</param>
/// <param name="MemberKills">Kills of party members.</param>
/// <param name="Assists">Assist count.</param>
/// <param name="CountFlags">Bits set per deed-count category.</param>
/// <param name="Kills">Kill count.</param>
/// <param name="DeedFlags">History deed flags.</param>
public sealed record SavedFightSheet(
  System.Collections.Generic.IReadOnlyList<short> Resistances,
  short HitPoints,
  short Willpower,
  short FatigueLimit,
  short LifeState,
  System.Collections.Generic.IReadOnlyList<int> Afflictions,
  SavedItem BeforeItems,
  System.Collections.Generic.IReadOnlyList<SavedItem> Items,
  System.Collections.Generic.IReadOnlyList<short> Ready,
  int FinalBlows,
  int NpcKills,
  int MemberKills,
  int Assists,
  byte CountFlags,
  int Kills,
  byte DeedFlags)
{
  /// <summary>
  /// Without an init this stays all zeros, but the reader always sets it. Unlike this record's list
  /// members, which compare by reference, these words compare by value.
  /// </summary>
  public SavedCreatureWords CreatureWords { get; init; } = new(0,0,0,0,0,0,0);

  /// <summary>
  /// This is 0 unless set. The reader fills it from the single byte at 10077.
  /// </summary>
  public byte SpellDeedFlags { get; init; }

  /// <summary>
  /// This is 0 unless set. The reader fills it from the single byte at 10080.
  /// </summary>
  public byte SpecialDeedFlags { get; init; }
}

/// <summary>The creature's core combat words as stored on the fight sheet.</summary>
/// <param name="HitPoints">The current hit points word.</param>
/// <param name="MaxHitPoints">The maximum hit points word.</param>
/// <param name="Fatigue">The fatigue word.</param>
/// <param name="Accuracy">The accuracy word.</param>
/// <param name="Defense">The defense word.</param>
/// <param name="ArmorClass">The armor class word.</param>
/// <param name="ShieldValue">The shield value word.</param>
public sealed record SavedCreatureWords(short HitPoints, short MaxHitPoints, short Fatigue, short Accuracy, short Defense, short ArmorClass, short ShieldValue)
{
  /// <summary>The creature's time unit value.</summary>
  public int ActionTime { get; init; }
}
