/*
 * Declares keyed journal lookups: a presence test, the entry's paragraphs and its name.
 */
namespace QUAVIRA.Core.Screens;

public interface IJournalSource
{
    bool Has(int key);
    IReadOnlyList<string> Paragraphs(int key);
    string Name(int key);
}
