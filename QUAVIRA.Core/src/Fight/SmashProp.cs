/*
 * Readonly record struct of four values, compared field by field for equality.
 */
namespace QUAVIRA.Core.Fight;

public readonly record struct SmashProp(int Number, bool Smashable, short Replacement, short Effect);
