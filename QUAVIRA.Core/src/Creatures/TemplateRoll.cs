namespace QUAVIRA.Core.Creatures;

/// <summary>
/// One of a monster-gen template's item rolls: a place on the body and a chance out of a
/// hundred.
/// </summary>
/// <param name="Place">Where the rolled item goes.</param>
/// <param name="Chance">Out of a hundred.</param>
/// <param name="Item">The item index rolled for.</param>
public readonly record struct TemplateRoll(byte Place, byte Chance, short Item);
