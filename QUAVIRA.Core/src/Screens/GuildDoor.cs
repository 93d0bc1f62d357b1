using QUAVIRA.Core.Characters;

namespace QUAVIRA.Core.Screens;

// The guild's door. A steered member who is not in the guild may join it;
// a member of the guild is greeted on entering.
public static class GuildDoor
{
    public const int Operation = 56;

    // labels[0] for a member of the guild, labels[1] when the steered member may
    // join, labels[2] otherwise.
    public static string Label(TownBuilding building, Training training, int guild, IReadOnlyList<string> labels)
    {
        // A rank of zero or below counts as not a member.
        if (building.Steered.GuildRanks[guild] <= 0)
            return training.MayJoin(building.Party.Steered, guild) ? labels[1] : labels[2];
        return labels[0];
    }

    /// <summary>
    /// Line number passed to the talk when joining fails.
    /// </summary>
    private const int NoGold = 900;

    // Returns whether the member entered the guild.
    public static bool Click(TownBuilding building, Training training, int guild, int entered)
    {
        int first = building.Party.Steered;
        // MayJoin is required even of a member, who otherwise enters without a greeting.
        if (!training.MayJoin(first, guild))
            return false;
        // A failed join is answered with the no-gold line.
        if (building.Steered.GuildRanks[guild] == 0 && !training.Join(first, guild))
            building.Talk.Button(first, NoGold);
        // The rank is read again after joining, so a new member is greeted with the entered line
        // in the same click.
        if (building.Steered.GuildRanks[guild] > 0)
        {
            building.Talk.Button(first, entered);
            return true;
        }
        return false;
    }
}
