namespace QUAVIRA.Host.Common.Shots;

/// <summary>A page's mark in three segments and the whole.</summary>
/// <remarks>Top is what the title bar shows; the page's own score is the whole.</remarks>
internal readonly record struct ShotScore(double Top, double Middle, double Bottom, double Overall)
{
  /// <summary>The most demanding band.</summary>
  /// <remarks>What the index sorts by; the worst row is the one with the highest.</remarks>
  public double Max => Math.Max(Top, Math.Max(Middle, Bottom));

  /// <summary>
  /// Invariant keeps the dot as decimal separator under any culture, as in "3.2 / 0.8 / 1.5 (2.1)".
  /// </summary>
  public override string ToString() => FormattableString.Invariant($"{Top:0.0} / {Middle:0.0} / {Bottom:0.0} ({Overall:0.0})");
}
