namespace QUAVIRA.Content.Saves;

/// <summary>
/// A level's hold trigger: a creature-table index followed by the entry's
/// radius.
/// </summary>
public readonly record struct HoldTrigger(int Creature, float Radius);
