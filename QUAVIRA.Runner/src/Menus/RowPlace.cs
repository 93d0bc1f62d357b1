namespace QUAVIRA.Runner.Menus;

/// <summary>Where a settings row shows: on the settings menu, on the launcher only, or nowhere.</summary>
public enum RowPlace
{
    /// <summary>On the settings menu and the launcher.</summary>
    Shown,
    /// <summary>On the launcher only, after the shown rows.</summary>
    Advanced,
    /// <summary>On neither.</summary>
    Hidden,
}
