namespace QUAVIRA.Core.Characters;

/// <summary>
/// What awarding experience needs from outside the party.
/// </summary>
public interface IExperienceSeams
{
    int PlayerIndex(int player);

    bool LocalPlayerInWorld();

    void SendAward(int member, int amount);

    void AwardLine(int member, int amount);
}

/// <summary>
/// What gaining a level needs from outside the party.
/// </summary>
public interface ILevelSeams
{
    int StatusFlag { get; }

    /// <summary>
    /// SendHitPoints takes the member, while HitPointsLine takes only the gain.
    /// </summary>
    void SendHitPoints(int member, int gain);

    void HitPointsLine(int gain);
}

/// <summary>
/// The screens and steps a level-up goes through.
/// </summary>
public interface ILevelUpSeams
{
    void LeaveShape(PartyMember member, int form);

    void TakeShape(PartyMember member, int form);

    void Begin();

    void ShowLevel(PartyMember member, int level);

    void ShowHitPoints(PartyMember member);

    void ChooseAbilities(PartyMember member, int points);

    void ChooseSkills(PartyMember member, int picks);

    /// <summary>
    /// gains is an array, so an implementation can change the caller's values.
    /// </summary>
    void ChooseSpells(PartyMember member, int[] gains);

    void Finish();

    void End();

    /// <summary>
    /// Takes the member's index, where the steps above take the PartyMember itself.
    /// </summary>
    void CopyToCreature(int member);
}

/// <summary>
/// What resting the party needs from outside it.
/// </summary>
public interface IPartyRestSeams
{
    void Fountains();

    void DrainTorches(int member);

    int WornItems(int member, int minute);

    void BleedOut(int member);

    void VampireLine(int member, bool dead);

    void Told(int member, bool localPlayers);
}
