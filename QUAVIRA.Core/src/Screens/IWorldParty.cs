/*
 * Declares the party queries the world screen uses, from the count and member by place to
 * per-member state and answers.
 */
namespace QUAVIRA.Core.Screens;

public interface IWorldParty
{
    int Count { get; }

    int Member(int place);

    bool InPlay(int member);

    bool CanStepTo(int member);

    int SelectRefusal(int member);

    bool Transformed(int member);

    bool HasSorcery(int member);

    IReadOnlyList<string> Answers(int member);
}
