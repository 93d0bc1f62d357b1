namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// Facts the account walk gathers before deciding what footstep cue to issue.
/// </summary>
public readonly record struct MovementSoundFacts(
  int Member,
  int Host,
  int Water,
  float WaterY,
  int Area,
  float Length,
  float FlatLength,
  bool Running,
  bool AnimalMount,
  bool Ship,
  float FeetY,
  int HeadDepth);
