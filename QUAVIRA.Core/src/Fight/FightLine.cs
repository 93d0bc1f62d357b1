namespace QUAVIRA.Core.Fight;

/// <summary>The single-player deed-happening lines (CALLBACK.CPP) unreachable from
/// <see cref="WW.Core.PartyMovement.MemberActionOutcome"/>: the three fight refusals (Kind.112 383
/// WhyNoAmmunitionMessage, 385/386 the queue-full lines — the ammunition line and the attack order's queue
/// case stay in that queue since the outcome enum grew its idle countdown) and the animation helper's death
/// line (405). Decoded from the remote's UIDs (wwdiff 37bf/CALLBACK.CPP): attack is 383/385/386 (no hurt
/// line here — the member-side hurt message is MessageService.Hurt), the death line is 405, and
/// the queued-deed effect playing (NetFrigName): attack 414/418, spell 422/425, use item 430/410,
/// give 409/412 (the "life points" , "protect my allies" and "starving" teach acks are 437/439/440 —
/// modelled over in the not-yet-ported NPC delegates).</summary>
public enum FightLine { NoAmmunition, Attack, Spoiled, Death, Effect, Poisoned, PoisonKilled, Crushed, Drowning }
