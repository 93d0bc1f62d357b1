namespace QUAVIRA.Core.Screens;

public interface ICreationLayout
{
    ScreenLayout Pictures(CreationStage stage, int count);

    ScreenLayout Abilities(bool done);

    ScreenLayout Skills(IReadOnlyList<int> skills, bool done, ScrolledList scroll);

    /// <summary>
    /// Each spell entry carries its school and slot together with the name to show.
    /// </summary>
    ScreenLayout Spells(IReadOnlyList<(int school, int slot, string name, bool shadow)> spells, bool done);

    int SchoolAt(ScreenPointer pointer);
}
