namespace QUAVIRA.Core;

/// <summary>
/// The x87 floating-point operations the managed port reproduces explicitly: flag-style
/// compares, chops to integers, rounding, single load/store round trips, and the trig
/// functions with the instructions' out-of-range behavior.
/// </summary>
public static class X87
{
    /// <summary>The integer-indefinite value a chop operation (<c>fistp</c> under the
    /// default control word) substitutes for out-of-range operands.</summary>
    public const int IntegerIndefinite = int.MinValue;

    /// <summary>
    /// The difference between pi/2 and the double nearest it, taken off acos results.
    /// </summary>
    private const double HalfPiShortfall = 6.1232339957367660e-17;

    /// <summary>
    /// The magnitude of the negative value <c>acos</c> yields for an argument of exactly 1.
    /// </summary>
    private const double FpatanHalfPiExcess = 6.1257422745431001e-17;

    /// <summary>
    /// The magnitude of the negative value the <c>cos(asin v)</c> pair yields for an
    /// argument of ±1.
    /// </summary>
    private const double FpatanHalfPiBeyondTrue = 2.5082788063341660e-20;

    /// <summary>
    /// The double nearest pi/2: the high part of the two-part pi/2 the quadrant reduction
    /// uses.
    /// </summary>
    private const double X87HalfPiHigh = 1.5707963267948966;

    /// <summary>
    /// Low part of that pi/2.
    /// </summary>
    private const double X87HalfPiLow = 6.1230317691118863e-17;

    // ----- Flag-derived comparisons -----

    /// <summary>The left operand is above the right one.</summary>
    public static bool Above(this double a, double b) => a > b;

    /// <summary>The left operand is above or equal to the right one.</summary>
    public static bool AboveOrEqual(this double a, double b) => a >= b;

    /// <summary>The left operand is below the right one.</summary>
    public static bool Below(this double a, double b) => !(a >= b);

    /// <summary>The left operand is below or equal to the right one.</summary>
    public static bool BelowOrEqual(double a, double b) => !(a > b);

    /// <summary>The operands are equal (unordered operands compare equal, as the replaced
    /// code did).</summary>
    public static bool Equal(double a, double b) => !(a < b) && !(a > b);

    /// <summary>Truncates <paramref name="value"/> toward zero and narrows like the x87
    /// store chop.</summary>
    public static int Chop(double value) => ToInt32(Math.Truncate(value));

    /// <summary>
    /// Chops through a 64-bit intermediate and keeps its low DWORD: NaN and magnitudes at
    /// or above 9.2e18 come out 0, finite values below that truncate to the low word.
    /// </summary>
    public static int ChopLowWord(double value) => double.IsNaN(value) || Math.Abs(value) >= 9.2e18
        ? 0
        : unchecked((int)(long)Math.Truncate(value));

    // ----- Routed intermediates -----

    /// <summary>Truncates toward zero, still in double (the widths that do not narrow).</summary>
    public static double Truncate(double value) => Math.Truncate(value);

    /// <summary>Rounds toward negative infinity, still in double.</summary>
    public static double Floor(double value) => Math.Floor(value);

    /// <summary>Rounds toward positive infinity, still in double.</summary>
    public static double Ceiling(double value) => Math.Ceiling(value);

    /// <summary>Rounds to nearest, ties to even (fistp's rounding mode), chopped like a DWORD.</summary>
    public static int RoundToInt(double value) => ToInt32(Math.Round(value, MidpointRounding.ToEven));

    /// <summary>
    /// fld/fstp of a 32-bit single: a signaling NaN comes back quieted, everything else
    /// round-trips exactly.
    /// </summary>
    public static float LoadStore(float value) => float.IsNaN(value) ? value + 0.0f : value;

    /// <summary>
    /// Sign-bit test: true for a value with its sign bit set, or for an ordered value below
    /// <paramref name="positiveLimit"/>.
    /// </summary>
    public static bool BitsBelow(this float value, float positiveLimit)
    {
        // float.IsNegative reads the sign bit, so -0 and a NaN with its sign set count as below
        // any limit. A NaN with a clear sign bit never does.
        return float.IsNegative(value) || (!float.IsNaN(value) && value < positiveLimit);
    }

    /// <summary>Sign-bit test: true for a value with its sign bit clear that is NaN or above
    /// <paramref name="positiveLimit"/>.</summary>
    public static bool BitsAbove(float value, float positiveLimit)
    {
        // This mirrors BitsBelow: -0 and sign-set NaNs are never above, while a sign-clear NaN
        // always is.
        return !float.IsNegative(value) && (float.IsNaN(value) || value > positiveLimit);
    }

    /// <summary>fabs.</summary>
    public static double Abs(double value) => Math.Abs(value);

    /// <summary>fsqrt.</summary>
    public static double Sqrt(double value) => Math.Sqrt(value);

    /// <summary>asin.</summary>
    public static double Asin(double value) => Math.Asin(value);

    /// <summary>acos, less the pi/2 shortfall, with the fixed excess value at 1.</summary>
    public static double Acos(double value)
    {
        // Math.Acos(1) is 0, so the general path would give -6.1232e-17. The fixed excess replaces
        // that at exactly 1 only.
        return value == 1.0
            ? -X87.FpatanHalfPiExcess
            : Math.Acos(value) - X87.HalfPiShortfall;
    }

    /// <summary>
    /// The <c>cos(asin v)</c> pair: a small negative residual rather than 0 at ±1.
    /// </summary>
    public static double CosOfAsin(double value)
    {
        // Both +1 and -1 take the fixed residual, and every other input goes through Cos.
        return Math.Abs(value) == 1.0 ? -X87.FpatanHalfPiBeyondTrue : Cos(X87.Asin(value));
    }

    /// <summary>fsin, with fsin(x) = x past ±2^63 (the distance fsin returns outside the
    /// range reduction instruction's operand window).</summary>
    public static double Sin(double radians) => IsOutOfTrigRange(radians) ? radians : Math.Sin(radians);

    // ----- x87 simultaneous sine and cosine (fsincos) -----
    /// <summary>
    /// fsincos: reduces the operand by a two-part pi/2 to the nearest quadrant, takes the
    /// cosine and sine of the remainder, and swaps and negates them per the quadrant.
    /// </summary>
    public static (double Cos, double Sin) CosSinOfTurn(double radians)
    {
        // Picks the nearest quadrant, with ties going to even. Example: 3.0 / 1.5708 = 1.91, so k
        // = 2 and the remainder is about -0.1416.
        double k = Math.Round(radians / X87.X87HalfPiHigh);
        double hi = k * X87.X87HalfPiHigh;
        // The FMA recovers the rounding error of k * high exactly, so subtracting hi and then loHi
        // removes the exact product before the low part is taken off.
        double loHi = Math.FusedMultiplyAdd(k, X87.X87HalfPiHigh, -hi);
        double r = radians - hi - loHi - (k * X87.X87HalfPiLow);
        double cosR = Math.Cos(r);
        double sinR = Math.Sin(r);
        // The low two bits pick the quadrant, and two's complement keeps this right for negative k
        // (k = -1 gives 3). For 3.0, quadrant 2 returns (-cos r, -sin r) = (-0.98999, 0.14112).
        return ((int)k & 3) switch
        {
            0 => (cosR, sinR),
            1 => (-sinR, cosR),
            2 => (-cosR, -sinR),
            _ => (sinR, -cosR),
        };
    }

    /// <summary>
    /// fcos, with fcos(x) = x past ±2^63 (the distance fcos returns outside its operand
    /// range).
    /// </summary>
    public static double Cos(double radians) => IsOutOfTrigRange(radians) ? radians : Math.Cos(radians);

    private static bool IsOutOfTrigRange(double radians)
    {
        // The threshold is 2^63. NaN and infinities are not finite, so they fall through to
        // Math.Sin or Math.Cos and come back NaN.
        return double.IsFinite(radians) && Math.Abs(radians) >= 9.223372036854776E18;
    }

    /// <summary>
    /// fpatan(y, x).
    /// </summary>
    public static double Atan2(double y, double x)
    {
        return Math.Atan2(y, x);
    }

    /// <summary>
    /// NaN fails both comparisons and also lands on the indefinite value. For example, 3e9 chops to
    /// int.MinValue.
    /// </summary>
    private static int ToInt32(double whole) => whole >= int.MinValue && whole <= int.MaxValue
        ? (int)whole
        : IntegerIndefinite;
}

/// <summary>
/// The flag-style compares and the chop written on a single-precision value
/// (<c>distance.Below(nearest)</c>, <c>radius.Chop()</c>): the value is widened to double as the
/// x87 load does. Kept apart from <see cref="X87"/> so its static calls keep resolving to the
/// double forms.
/// </summary>
public static class X87Single
{
    /// <summary>The widened left operand is above the right one.</summary>
    public static bool Above(this float a, double b) => X87.Above(a, b);

    /// <summary>The widened left operand is above or equal to the right one.</summary>
    public static bool AboveOrEqual(this float a, double b) => X87.AboveOrEqual(a, b);

    /// <summary>The widened left operand is below the right one.</summary>
    public static bool Below(this float a, double b) => X87.Below(a, b);

    /// <summary>The value chopped toward zero like the x87 store (<see cref="X87.Chop"/>).</summary>
    public static int Chop(this float value) => X87.Chop(value);
}
