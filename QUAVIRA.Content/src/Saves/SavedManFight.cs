namespace QUAVIRA.Content.Saves;

/// <summary>The fight laws' own working fields out of a live figure's record.</summary>
public sealed record SavedManFight(
   short Fatigue,
   short Accuracy,
   short Defense,
   short ArmorClass,
   short ShieldValue,
   int ActionTime,
   short Might,
   short Agility,
   short ArmorBonus,
   short DamageBonus,
   short Threat,
   short Quickness,
   byte Status,
   byte Status2,
   byte BlowFlags,
   short ActionAnimation,
   IReadOnlyList<short> LaterSequences,
   short CorpseTurn);
