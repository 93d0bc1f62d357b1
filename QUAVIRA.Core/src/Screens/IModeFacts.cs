/*
 * Declares two seams for member mode handling. IModeFacts reads member records, creatures, use
 * lists and spell facts. IModeSeams opens sheets, shows a mode, reports whether a map is loaded
 * and lets go of a target.
 */
using QUAVIRA.Core.Characters;

using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Screens;

public interface IModeFacts
{
    PartyMember Record(int member);
    Creature Creature(int member);
    IReadOnlyList<int> UseList(PartyMember record, int list);
    int ItemSpell(int id);
    int Targeting(int spell);
    int School(int spell);
    bool HasTrait(int member, int trait);
}

/// <summary>
/// Sheet takes an Action to run when the sheet closes.
/// </summary>
public interface IModeSeams
{
    void Sheet(int member, int book, Action closed);

    void ShowMode(int member);

    bool MapLoaded { get; }

    void LetGoTarget(int member);
}
