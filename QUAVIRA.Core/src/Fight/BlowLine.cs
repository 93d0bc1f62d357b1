namespace QUAVIRA.Core.Fight;

/// <summary>The Kind.112 experience lines' decoded verdicts (CommandLineSeams.md): 383 — 387, one per source
/// function — and the button variants (389 — 391) fold into the same table. Decoded from Win32 1.13 via wwdiff
/// (WwProtocolBridge).</summary>
public enum BlowLine
{
   /// <summary>
   /// None and Miss share message 1114, so a message number alone cannot tell them apart. ApplyBlow
   /// substitutes None as a sentinel.
   /// </summary>
   None,             // 1114 (the sentinel ApplyBlow substitutes, the same message as Miss)
   OutOfReach,       // 1106 (EXPERENCEMENTS.CPP:383 — GenerateHit out-of-range fold)
   Unhurt,           // 1105 (:384 — already on the floor)
   AlreadyDead,      // 1104 (:385 — stone/mount/dead target)
   TooClose,         // 1107 (:386 — execute distance fold)
   Miss,             // 1114 (:387 — r4btn2 spell gate fold)
   ShieldBlocks,     // 1108 (:390 — r4, GenerateHit -2/-3 result)
   /// <summary>
   /// Only for indirect-weapon wording.
   /// </summary>
   Parried,          // 1109 (:388 — r2btn1, a->lr1 result, indirect-weapon wording only)
   NoDamage,         // 1110 (:389 — r4, damage below the amount taken)
   /// <summary>
   /// The line for a victim that died.
   /// </summary>
   Hit,              // 1111 (:390 — r4, the victim died: 390 at 61b14246)
   HitNothing,       // 1112 (:391 — r4, miss, door path, or other recipient)
   MissedByMode      // 1113 (:391 — r4btn2 only, the failure-mode branch)
}
