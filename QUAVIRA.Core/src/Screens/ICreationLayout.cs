namespace QUAVIRA.Core.Screens;

public interface ICreationLayout
{
    ScreenLayout Pictures(CreationStage stage, int count);

    ScreenLayout Abilities(bool done);

    ScreenLayout Skills(IReadOnlyList<int> skills, bool done, ScrolledList scroll);

    /// <summary>
    /// Each spell entry carries its index and the school line it is grouped by, together with the
    /// name to show and whether it may still be taken.
    /// </summary>
    ScreenLayout Spells(IReadOnlyList<(int Index, int School, string Name, bool Taken)> spells, bool done);

    int SchoolAt(ScreenPointer pointer);
}
