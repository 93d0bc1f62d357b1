/*
 * Holds the gameplay options as an immutable record whose properties are backed by private
 * readonly fields, set either by the parameterless constructor's defaults or by init accessors.
 * Validated returns a copy where each numeric option is passed through GameSettings.Within, which
 * adds its messages to the caller's problems list. WithOriginalViewDistance builds a new
 * GameSettings around a copied gameplay record. ToString and PrintMembers write the record's text
 * form by hand.
 */
using System.Text;

namespace QUAVIRA.Runner.Menus;

/// <summary>
///     The gameplay settings, with the stricter checks.
/// </summary>
public sealed record GameplaySettings
{
    /// <summary>
    /// Backing field for Preset; record equality compares every instance field, so each field here
    /// affects whether two settings are equal.
    /// </summary>
    private readonly int preset;

    private readonly int encounters;

    /// <summary>The basic preset, 0-2.</summary>
    public int Preset
    {
        get => preset;
        init => preset = value;
    }

    private readonly int difficulty;

    /// <summary>How often encounters happen, 0-2.</summary>
    public int Encounters
    {
        get => encounters;
        init => encounters = value;
    }

    private readonly int safeMode;

    /// <summary>The difficulty, 0-2.</summary>
    public int Difficulty
    {
        get => difficulty;
        init => difficulty = value;
    }

    private readonly bool moveArrows;

    /// <summary>The safe mode, 0-3.</summary>
    public int SafeMode
    {
        get => safeMode;
        init => safeMode = value;
    }

    private readonly bool helpCursors;

    private readonly int fightSpeed;

    private readonly int viewDistance;

    /// <summary>Whether the move arrows are used.</summary>
    public bool MoveArrows
    {
        get => moveArrows;
        init => moveArrows = value;
    }

    /// <summary>Whether the help cursors are shown.</summary>
    public bool HelpCursors
    {
        get => helpCursors;
        init => helpCursors = value;
    }

    /// <summary>The fight speed, 0-10.</summary>
    public int FightSpeed
    {
        get => fightSpeed;
        init => fightSpeed = value;
    }

    /// <summary>How far one sees, 0-100.</summary>
    public int ViewDistance
    {
        get => viewDistance;
        init => viewDistance = value;
    }

    /// <summary>The original view distance.</summary>
    public const int OriginalViewDistance = 50;

    /// <summary>The settings with the gameplay's view distance set to the original one.</summary>
    public static GameSettings WithOriginalViewDistance(GameSettings settings)
    {
        // Two nested with expressions copy both records, so the passed settings and its Gameplay
        // stay unchanged and only ViewDistance becomes 50.
        return settings with {Gameplay = settings.Gameplay with {ViewDistance = OriginalViewDistance}};
    }

    /// <summary>
    /// MoveArrows and HelpCursors are copied without checks. Each Within call gets the range from
    /// the property's summary and, as its fourth argument, the value the constructor sets as
    /// default, e.g. 2 for safe mode and 0 for fight speed.
    /// </summary>
    internal GameplaySettings Validated(List<string> problems)
    {
        return this with
        {
            Preset = GameSettings.Within(Preset, 0, 2, 1, "basic setting", problems),
            Encounters = GameSettings.Within(Encounters, 0, 2, 1, "encounters", problems),
            Difficulty = GameSettings.Within(Difficulty, 0, 2, 1, "difficulty", problems),
            SafeMode = GameSettings.Within(SafeMode, 0, 3, 2, "safe mode", problems),
            FightSpeed = GameSettings.Within(FightSpeed, 0, 10, 0, "fight speed", problems),
            ViewDistance = GameSettings.Within(ViewDistance, 0, 100, 100, "view distance", problems),
        };
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("GameplaySettings");
        builder.Append(" { ");
        // PrintMembers always returns true, so the space before the closing brace is always added,
        // giving e.g. "GameplaySettings { Preset = 1, ..., ViewDistance = 100 }".
        if(PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    /// <inheritdoc cref="Preset"/>
    public GameplaySettings()
    {
        // Fields are set directly; moveArrows and fightSpeed keep false and 0. Values from an
        // object initializer are applied after this and replace these.
        preset = 1;
        encounters = 1;
        difficulty = 1;
        safeMode = 2;
        helpCursors = true;
        viewDistance = 100;
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly used up, rather than
        // letting it overflow.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Preset = ");
        builder.Append(Preset.ToString());
        builder.Append(", Encounters = ");
        builder.Append(Encounters.ToString());
        builder.Append(", Difficulty = ");
        builder.Append(Difficulty.ToString());
        builder.Append(", SafeMode = ");
        builder.Append(SafeMode.ToString());
        builder.Append(", MoveArrows = ");
        // bool.ToString writes "True" or "False".
        builder.Append(MoveArrows.ToString());
        builder.Append(", HelpCursors = ");
        builder.Append(HelpCursors.ToString());
        builder.Append(", FightSpeed = ");
        builder.Append(FightSpeed.ToString());
        builder.Append(", ViewDistance = ");
        builder.Append(ViewDistance.ToString());
        return true;
    }
}
