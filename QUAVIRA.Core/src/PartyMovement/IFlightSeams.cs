namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// The play queries, messages and body animations the flight reaches through.
/// </summary>
public interface IFlightSeams
{
    /// <summary>Every party member.</summary>
    System.Collections.Generic.IReadOnlyList<int> Party { get; }

    /// <summary>A member's player.</summary>
    int PlayerOf(int member);

    /// <summary>The member has the trait.</summary>
    bool HasTrait(int member, QUAVIRA.Core.Characters.Trait trait);

    /// <summary>The member's name.</summary>
    string Name(int member);

    /// <summary>The line's text.</summary>
    string Text(int line);

    /// <summary>A member's ready animation.</summary>
    int ReadyAnimation(int member);

    /// <summary>Start an animation at a member.</summary>
    void PlayAnimation(int member, int sequence);

    /// <summary>Say a text line.</summary>
    void Say(string line);
}
