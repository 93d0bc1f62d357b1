namespace QUAVIRA.Runner.Replay;

/// <summary>
/// One held column's comparison against the archive's frame. It gives the tick where
/// the original and the product first differ, if they differ at all, and the diagnosis.
/// </summary>
public sealed record ColumnResult(string Column, int Held, int? FirstDifference, string Original, string Product, string Diagnosis);
