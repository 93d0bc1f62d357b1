namespace QUAVIRA.Core.Fight;

/// <summary>The body of a fight deed report.</summary>
public readonly record struct DeedReport(DeedLine Line, int Mon, int To, int Victim = -1);
