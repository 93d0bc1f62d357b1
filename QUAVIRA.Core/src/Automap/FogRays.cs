namespace QUAVIRA.Core.Automap;

/// <summary>
/// The vision rays walked around the figure: a fixed set of rays over a quarter circle, each with its precomputed
/// block steps.
/// </summary>
public sealed class FogRays
{
    /// <summary>The radius of the game's table.</summary>
    public const double Radius = 32;

    private readonly byte[][] _rays;

    private FogRays(byte[][] rays) => _rays = rays;

    public int Count => _rays.Length;

    /// <summary>Block steps of one ray; the value 2, an exact corner crossing, steps both ways.</summary>
    public IReadOnlyList<byte> this[int ray] => _rays[ray];

    /// <summary>The table, ray i at i * pi / 2 / count.</summary>
    public static FogRays Build(double radius)
    {
        // At radius 32 this is ceiling(201.06 * 0.25) = 51 rays per quarter, or 204 all round.
        int count = (int)X87.Ceiling((radius * Math.PI * 2) * 0.25);
        // Ray i sits at i * interval, so the last ray stops short of the quarter and the next
        // quarter's ray 0 is not repeated.
        double interval = (Math.PI / 2) / count;
        var rays = new byte[count][];
        double angle = 0;
        for (int i = 0; i < count; i++)
        {
            var (across, along) = Crossings(angle, radius);
            rays[i] = Merged(across, along);
            angle += interval;
        }
        return new FogRays(rays);
    }

    /// <summary>The table at the game's radius.</summary>
    public static FogRays Game { get; } = Build(Radius);

    /// <summary>
    /// Distances along the ray at which it crosses the grid lines of each direction, short of the radius.
    /// </summary>
    public static (List<double> Across, List<double> Along) Crossings(double angle, double radius)
    {
        var across = new List<double>();
        var along = new List<double>();
        double sine = X87.Sin(angle);
        double cosine = X87.Cos(angle);
        // At angle 0 the ray runs along one axis. It only crosses lines of the second direction,
        // at 1 to 31, and gets no crossings of the first.
        if (sine == 0)
        {
            for (double x = 1; x < radius; x++)
                along.Add(x);
            return (across, along);
        }
        double across_line = cosine / sine;
        for (double x = 1; ; x += 1)
        {
            // This is x / sine, the distance at which the ray meets its x-th line. Crossings at or
            // beyond the radius are dropped, so each list holds at most 31 entries.
            double height = X87.Sqrt(x * across_line * (x * across_line) + x * x);
            if (height >= radius)
                break;
            across.Add(height);
        }
        // Angles stay below a quarter turn, so cosine is never zero here.
        double along_line = sine / cosine;
        for (double x = 1; ; x += 1)
        {
            double width = X87.Sqrt(x * x + along_line * x * (along_line * x));
            if (width >= radius)
                break;
            along.Add(width);
        }
        return (across, along);
    }

    /// <summary>
    /// Sorts the crossings into one sequence of steps: a 0 when the next one is the horizontal crossing, a 1 for the
    /// vertical, and a 2 for an exact corner that steps both ways.
    /// </summary>
    private static byte[] Merged(List<double> across, List<double> along)
    {
        var steps = new List<byte>();
        int a = 0, v = 0;
        while (a < across.Count && v < along.Count)
        {
            if (along[v] < across[a])
            {
                steps.Add(1);
                v++;
            }
            else if (across[a] < along[v])
            {
                steps.Add(0);
                a++;
            }
            else
            {
                // Equal distances mean the ray passes a grid corner. One step of 2 moves along
                // both axes at once.
                steps.Add(2);
                a++;
                v++;
            }
        }
        // Once one list runs out, its rest is the other direction alone.
        while (a < across.Count)
        {
            steps.Add(0);
            a++;
        }
        while (v < along.Count)
        {
            steps.Add(1);
            v++;
        }
        return [.. steps];
    }
}
