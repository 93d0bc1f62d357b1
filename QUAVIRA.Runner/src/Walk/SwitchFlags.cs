namespace QUAVIRA.Runner.Walk;

/// <summary>The switch record's flag bits a switch's prop reads, the same bits the event rules test.</summary>
public static class SwitchFlags
{
    /// <summary>The prop animates: a switch that starts on stands at the end of its on sequence.</summary>
    public const byte AtLast = 0x01;

    /// <summary>The prop hides its polygon group 1 while the switch is on.</summary>
    public const byte GroupsHiding = 0x08;
}
