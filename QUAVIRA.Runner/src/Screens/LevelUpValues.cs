/*
 * Turns the level-up layout into screen elements and fills its texts. Elements maps each layout
 * command to a button or a label, and Key and the loop in Add name an element by its top-left
 * corner. Add writes the recap lines and then, for the ability step or else the skill step, the
 * info bar, along with each ability's markers and help.
 */
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Runner.Screens;

/// <summary>What the level-up screen holds.</summary>
internal static class LevelUpValues
{
    private const int ChooseAbility = 2712, ClickAbility = 2713, ContinueOrBack = 2774, Abilities = 1100, AbilityHelp = 5600;

    /// What each command of the layout becomes: abilities and the chosen skill
    /// can be picked, the recap lines up, and the rest are labels; plain text
    /// drops out.
    public static IReadOnlyList<ScreenElement> Elements(LevelUpScreen rise) =>
        [.. rise.Layout.Elements.Where(e => e.Command != (int)CreationCommand.None)
            .Select(e => e.Command switch
            {
                (int)CreationCommand.Ability => new ScreenElement((int)SheetCommand.BookElement, e.Argument, e.Area, ScreenElementKind.Button, $"ability {e.Argument}") { Group = 2 },
                (int)CreationCommand.Skill => new ScreenElement((int)SheetCommand.BookElement, e.Argument, e.Area, ScreenElementKind.Button, $"skill {e.Argument}"),
                (int)CreationCommand.None or (int)CreationCommand.Spell
                    => new ScreenElement((int)SheetCommand.BookElement, e.Argument, e.Area, ScreenElementKind.Button, e.Text) { Group = 3 },
                (int)CreationCommand.Continue => new ScreenElement((int)CreationCommand.Continue, e.Argument, e.Area, ScreenElementKind.Text, e.Text, e.Pressed),
                _ => new ScreenElement((int)SheetCommand.BookElement, e.Argument, e.Area, ScreenElementKind.Text, e.Text) { Group = 9 },
            })];

    /// An element's key: its place on the screen.
    public static string Key(ScreenElement e) => $"BookElement@{N(e.Area.Left)},{N(e.Area.Top)}";

    public static void Add(LevelUpScreen rise, StringTable s, Dictionary<string, string> texts)
    {
        for (int i = 0; i < rise.Lines.Length; i++) texts[$"levelup.text.{N(i)}"] = rise.Lines[i];
        if (rise.Abilities is { } abilities)
        {
            // With no points left, the bar says to continue or go back; otherwise it shows the
            // remaining points in the choose prompt.
            texts["infobar"] = abilities.Points == 0 ? s.Text(ContinueOrBack) : CFormat.Sprintf(s.Text(ChooseAbility), abilities.Points);
            foreach (var e in Elements(rise).Where(e => e.Group == 2))
            {
                // This is the same key that Key builds, so an element at 40,120 gets
                // BookElement@40,120 and its suffixed entries.
                string key = $"BookElement@{N(e.Area.Left)},{N(e.Area.Top)}";
                CreationHelp.MoveNumber(texts, e.Argument, key);
                bool taken = abilities.Added[e.Argument] > 0;
                texts[$"{key}.raised"] = taken ? "+" : "";
                // The left marker is cleared once points have been added to the ability; the right
                // one is always set.
                texts[$"{key}.left"] = taken ? "" : "\x1e";
                texts[$"{key}.right"] = "\x1f";
                // Hover and help text are set only while points remain to spend.
                if (abilities.Points > 0)
                {
                    texts[$"{key}.hover"] = CFormat.Sprintf(s.Text(ClickAbility), s.Text(Abilities + e.Argument), abilities.Points);
                    texts[$"{key}.help"] = s.Text(AbilityHelp + e.Argument);
                }
            }
            // The ability step takes precedence: the skill branch is not reached when both are
            // present.
            return;
        }
        // With neither step present, the info bar is left as it was.
        if (rise.Skill is { } skill) texts["infobar"] = skill.Picked ? s.Text(ContinueOrBack) : rise.SkillPrompt;
    }

    private static string N(int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
