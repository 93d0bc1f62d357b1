/*
 * Turns the party on screen into one panel per member, in party order: name, hit points and
 * whether the member is steered for the layout, and a values block whose texts hold the armour and
 * whose pictures hold the role, jewel, status and level-up images by slot name.
 */
using System.Globalization;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Host.Common;

/// <summary>The town's party panels, built once and carried every frame - the names for the layout, the values for the slots (specs §8.3, §9.1).</summary>
internal static class TownPanels
{
    public static IReadOnlyList<MemberPanel> Of(in ScreenParty party)
    {
        var panels = new List<MemberPanel>(party.Count);
        foreach (ref readonly var member in party.MemberSpan)
        {
            // A member whose LifeIcon is zero or below still gets a status slot, but an empty one,
            // so nothing is drawn there.
            var pictures = new Dictionary<string, IReadOnlyList<PanelPicture>>(StringComparer.Ordinal)
            {
                ["role"] = [new PanelPicture("role", member.Role)],
                ["jewel"] = [new PanelPicture("jewel", member.Jewel)],
                ["status"] = member.LifeIcon > 0
                    ? [new PanelPicture("static", member.LifeIcon)] : [],
            };
            // The level-up slot exists only while LevelUp is nonzero; otherwise it is left out of
            // the dictionary.
            if (member.LevelUp != 0)
                pictures["levelUp"] = [new PanelPicture("levelup", 0)];
            // The armour is formatted with the invariant culture, so its digits read the same
            // whatever the player's locale.
            panels.Add(new MemberPanel(party.NameOf(in member).ToString(),
                member.HitPoints, member.MostHitPoints, false, member.Steered != 0, "")
            {
                Portrait = member.Portrait, DeadPortrait = member.DeadPortrait,
                SecondBar = member.SecondBar, SecondBarMost = member.MostSecondBar,
                Values = new PanelValues
                {
                    Texts = new Dictionary<string, string>(StringComparer.Ordinal) { ["armour"] = member.Armour.ToString(CultureInfo.InvariantCulture) },
                    Pictures = pictures,
                },
            });
        }
        return panels;
    }
}
