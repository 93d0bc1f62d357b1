namespace QUAVIRA.Core.Screens;

/// <summary>
/// One shelved choice on the character sheet.
/// </summary>
/// <param name="Command">The pick kind.</param>
/// <param name="Argument">The picked object's index, or a sentinel.</param>
/// <param name="Field">The field the pick terminates.</param>
/// <param name="Group">The picker screen the pick rides in with.</param>
public readonly record struct SheetPick(SheetCommand Command, int Argument, int Field, int Group = 0);
