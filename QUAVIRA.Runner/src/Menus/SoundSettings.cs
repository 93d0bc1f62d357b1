using System.Text;

namespace QUAVIRA.Runner.Menus;

/// <summary>
///     The sound settings, with the stricter checks: five volumes, each 0-100.
/// </summary>
public sealed record SoundSettings
{
    /// <summary>The five volumes, 0-100: master, music, speech, effects and ambient; by default 100, 75, 100, 100 and 100.</summary>
    public IReadOnlyList<int> Volumes
    {
        get => volumeLevels;
        init => volumeLevels = value;
    }

    /// <summary>Every volume limited to 0-100, the defaults if there are not five.</summary>
    internal SoundSettings Validated(List<string> problems)
    {
        // Built fresh on each call, so the defaults come only from the constructor.
        IReadOnlyList<int> defaults = new SoundSettings().Volumes;
        // A null list is taken as the defaults and reports no problem.
        IReadOnlyList<int> volumes = Volumes ?? defaults;
        // A wrong count replaces the whole list rather than padding or cutting it. Four saved
        // volumes give 100, 75, 100, 100, 100 and one problem.
        if(volumes.Count != Count)
        {
            problems.Add($"sound has {volumes.Count} volumes, not {Count}: the defaults are used");
            return this with {Volumes = defaults};
        }

        // Each volume falls back to the default at its own index, 75 for music. Problems name the
        // index, as "volume 1", not the row name.
        return this with {Volumes = [.. volumes.Select((v, i) => GameSettings.Within(v, 0, 100, defaults[i], $"volume {i}", problems))]};
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("SoundSettings");
        builder.Append(" { ");
        if(PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    /// <summary>The number of volumes.</summary>
    public const int Count = 5;

    /// <inheritdoc cref="Volumes"/>
    public SoundSettings()
    {
        volumeLevels = [100, 75, 100, 100, 100];
    }

    private bool PrintMembers(StringBuilder builder)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Volumes = ");
        builder.Append((object)(Volumes));
        return true;
    }

    /// <summary>The names of the volumes' rows.</summary>
    public static IReadOnlyList<string> Names { get; } = ["Master volume", "Music volume", "Speech volume", "Effects volume", "Ambient volume"];

    /// <summary>The master volume's index.</summary>
    public const int Master = 0;

    /// <summary>The music volume's index.</summary>
    public const int Music = 1;

    /// <summary>The speech volume's index.</summary>
    public const int Speech = 2;

    /// <summary>The effects volume's index.</summary>
    public const int Effects = 3;

    /// <summary>The ambient volume's index.</summary>
    public const int Ambient = 4;

    private readonly IReadOnlyList<int> volumeLevels;
}
