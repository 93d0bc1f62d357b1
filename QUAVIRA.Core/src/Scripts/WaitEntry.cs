namespace QUAVIRA.Core.Scripts;

// A committed script's wait as the saved queue image holds it.
public readonly record struct WaitEntry(short Member, short Kind, short Resume, int MsLeft, int Word10, int Word14);
