namespace QUAVIRA.Core;

/// <summary>
/// A 3×3 turn in single precision, kept as the original keeps it: one row per axis, row 2 the
/// forward (+Z) axis, so a point is carried out of the turned frame as the row vector times the
/// matrix (<see cref="Collision.VectorMath.Rotate"/>). Each product is formed in double and
/// rounded to single precision.
/// </summary>
public record struct Mat3(float M00, float M01, float M02,
    float M10, float M11, float M12,
    float M20, float M21, float M22)
{
    /// <summary>The unturned frame.</summary>
    public static Mat3 Identity => new(1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f);

    /// <summary>Rows and columns swapped; for a turn, the turn back.</summary>
    public readonly Mat3 Transposed() => new(M00, M10, M20, M01, M11, M21, M02, M12, M22);

    /// <summary>
    /// The turn <paramref name="a"/> taken inside the frame <paramref name="b"/>: the rows of
    /// <paramref name="a"/> times <paramref name="b"/>, each element summed in double.
    /// </summary>
    public static Mat3 Product(Mat3 a, Mat3 b) => new(
        Element(a.M00, a.M01, a.M02, b.M00, b.M10, b.M20),
        Element(a.M00, a.M01, a.M02, b.M01, b.M11, b.M21),
        Element(a.M00, a.M01, a.M02, b.M02, b.M12, b.M22),
        Element(a.M10, a.M11, a.M12, b.M00, b.M10, b.M20),
        Element(a.M10, a.M11, a.M12, b.M01, b.M11, b.M21),
        Element(a.M10, a.M11, a.M12, b.M02, b.M12, b.M22),
        Element(a.M20, a.M21, a.M22, b.M00, b.M10, b.M20),
        Element(a.M20, a.M21, a.M22, b.M01, b.M11, b.M21),
        Element(a.M20, a.M21, a.M22, b.M02, b.M12, b.M22));

    /// <summary>
    /// A pitch of <paramref name="angle"/> turn steps (1024 to the turn, fractions kept) about the
    /// frame's own X axis, its sine and cosine computed rather than read off the tables.
    /// </summary>
    public static Mat3 TurnXComputed(Mat3 m, float angle)
    {
        (double cos, double sin) = X87.CosSinOfTurn(angle * TrigTables.RadiansPerStep);
        return TurnX(m, cos, sin);
    }

    /// <summary>A heading of <paramref name="angle"/> turn steps about the frame's own Y axis,
    /// computed.</summary>
    public static Mat3 TurnYComputed(Mat3 m, float angle)
    {
        (double cos, double sin) = X87.CosSinOfTurn(angle * TrigTables.RadiansPerStep);
        return TurnY(m, cos, sin);
    }

    /// <summary>A roll of <paramref name="angle"/> turn steps about the frame's own Z axis,
    /// computed.</summary>
    public static Mat3 TurnZComputed(Mat3 m, float angle)
    {
        (double cos, double sin) = X87.CosSinOfTurn(angle * TrigTables.RadiansPerStep);
        return TurnZ(m, cos, sin);
    }

    /// <summary>
    /// Pitch: the up and forward rows turn into each other. A positive angle tips the forward row
    /// down (a quarter turn from the identity gives forward (0, -1, 0)).
    /// </summary>
    internal static Mat3 TurnX(Mat3 m, double cos, double sin) => m with
    {
        M10 = (float)(cos * m.M10 + sin * m.M20),
        M11 = (float)(cos * m.M11 + sin * m.M21),
        M12 = (float)(cos * m.M12 + sin * m.M22),
        M20 = (float)(cos * m.M20 - sin * m.M10),
        M21 = (float)(cos * m.M21 - sin * m.M11),
        M22 = (float)(cos * m.M22 - sin * m.M12),
    };

    /// <summary>
    /// Heading: the right and forward rows turn into each other. Heading 0 faces +Z and a quarter
    /// turn (256) faces +X, so the forward row is (sine, 0, cosine), as the callers place points
    /// along a heading.
    /// </summary>
    internal static Mat3 TurnY(Mat3 m, double cos, double sin) => m with
    {
        M00 = (float)(cos * m.M00 - sin * m.M20),
        M01 = (float)(cos * m.M01 - sin * m.M21),
        M02 = (float)(cos * m.M02 - sin * m.M22),
        M20 = (float)(sin * m.M00 + cos * m.M20),
        M21 = (float)(sin * m.M01 + cos * m.M21),
        M22 = (float)(sin * m.M02 + cos * m.M22),
    };

    /// <summary>Roll: the right and up rows turn into each other; the right row's Y becomes the
    /// roll's sine.</summary>
    internal static Mat3 TurnZ(Mat3 m, double cos, double sin) => m with
    {
        M00 = (float)(cos * m.M00 + sin * m.M10),
        M01 = (float)(cos * m.M01 + sin * m.M11),
        M02 = (float)(cos * m.M02 + sin * m.M12),
        M10 = (float)(cos * m.M10 - sin * m.M00),
        M11 = (float)(cos * m.M11 - sin * m.M01),
        M12 = (float)(cos * m.M12 - sin * m.M02),
    };

    // The three products are summed in order, in double.
    private static float Element(float a0, float a1, float a2, float b0, float b1, float b2) =>
        (float)((double)a0 * b0 + (double)a1 * b1 + (double)a2 * b2);
}
