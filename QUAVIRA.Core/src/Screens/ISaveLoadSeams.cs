/*
 * Declares save slot reads, a Save that returns an int, and a date source.
 */
namespace QUAVIRA.Core.Screens;

public interface ISaveLoadSeams
{
    SaveSlot Read(int slot);

    int Save(int slot, string description, string date);

    string Date();
}
