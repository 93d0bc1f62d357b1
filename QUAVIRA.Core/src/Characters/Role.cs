namespace QUAVIRA.Core.Characters;

/// <summary>
/// The roles, numbered 0 to 14 as <see cref="PartyMember.ClassCode"/> and
/// <see cref="PartyMember.RoleLevels"/> hold them. Each of the first four guilds trains the role
/// of its own number, so the mages' guild (<see cref="Training.Mage"/>) trains role 1.
/// </summary>
public enum Role
{
    Mage = 1,
}
