/*
 * Fills the text and picture dictionaries for a party creation panel from the creation's current
 * request. Add always sets the member's jewel picture. Once a role is set it also adds the role
 * icon and armour number. It then hands off to one routine per request kind: picture choice,
 * ability points, skill choice or spell choice. Each routine keys entries by an element's command
 * and top-left corner and looks texts up as a string-table base plus an index. Any other request
 * gets only the shared entries.
 */
using System.Collections.Generic;
using System.Globalization;
using System;
using System.Linq;
using QUAVIRA.Runner.Walk;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Runner.Screens;

internal static class CreationHelp
{
    /// <summary>
    /// String-table bases; an item's line is its base plus its race, role, sex, skill, school or
    /// ability index.
    /// </summary>
    private const int Abilities = 1100;
    private const int Races = 1300;
    private const int Roles = 1400;
    private const int Sexes = 1500;
    private const int Skills = 1800;
    private const int Schools = 2000;
    private const int SexAdjustments = 2500;
    private const int RaceAdjustments = 2600;
    private const int RoleHelp = 5500;
    private const int AbilityHelp = 5600;
    private const int SkillHelp = 5700;
    private const int ChooseAbility = 2712;
    private const int ClickAbility = 2713;
    private const int FirstSpell = 2715;
    private const int SecondSpell = 2716;
    private const int ChooseBook = 2730;
    private const int AddSpell = 2731;
    private const int ImproveSkill = 2733;
    private const int ImproveSkillPercent = 2734;
    private const int SkillAtMost = 2823;
    private const int ChooseRoleOf = 2762;
    private const int ChooseRaceOf = 2763;
    private const int ChooseSexOf = 2764;
    private const int ChooseThisLikeness = 2765;
    private const int ChooseRole = 2766;
    private const int ChooseRace = 2767;
    private const int ChooseSex = 2768;
    private const int ChooseLikeness = 2769;
    private const int GoBack = 2770;
    private const int BackToInn = 2771;
    private const int GoOn = 2772;
    private const int BackTag = 8000;
    private const int ContinueTag = 8174;
    private const int OpenBook = 2773;
    private const int ContinueOrBack = 2774;

    public const string RoleIcons = "roleicon";
    public const string Portraits = "portrait";

    /// <summary>
    /// FirstLevelPoints is both the cost of the first skill level and the 100 that turns progress
    /// into a percentage in SkillLines.
    /// </summary>
    private const int TopSkillLevel = 12;
    private const int FirstLevelPoints = 100;
    /// <summary>
    /// Bonus points scaled by 100, so that dividing by a level's gap gives a percentage: 125 points
    /// with QuickLearner, 100 without.
    /// </summary>
    private const int Learner = 12500;
    private const int Plain = 10000;
    private const int SchoolCount = 6;

    public const string InfoBar = "infobar";
    public const string Hover = ".hover";
    public const string Help = ".help";
    public const string Name = ".name";
    public const string Tag = ".tag";

    public static void Add(PartyCreation creation, StringTable text,
        Dictionary<string, string> texts, Dictionary<string, IReadOnlyList<PanelPicture>> pictures)
    {
        var member = creation.Member;
        pictures["creation.jewel"] = new[] { new PanelPicture("jewel", member.Group) };
        // While ClassCode is -1 the role icon and armour number are left out.
        if (member.ClassCode != -1)
        {
            pictures["creation.role"] = new[] { new PanelPicture("role", member.ClassCode) };
            texts["creation.armour"] = Number(member.ArmorClass);
        }
        switch (creation.Request)
        {
            case PictureChoice choice:
                Pictures(creation, choice, text, texts, pictures);
                break;
            case AbilityPoints points:
                AbilityLines(points, text, texts);
                break;
            case SkillChoice skills:
                SkillLines(creation, skills, text, texts);
                break;
            case SpellChoice picks:
                SpellLines(member, creation.Stage == CreationStage.SecondSpell, picks, text, texts, pictures, Key);
                break;
        }
    }

    private static void Pictures(PartyCreation creation, PictureChoice choice, StringTable text,
        Dictionary<string, string> texts, Dictionary<string, IReadOnlyList<PanelPicture>> pictures)
    {
        var member = creation.Member;
        var tables = creation.Tables;
        // The Race stage's back hover offers a return to the inn and other stages use the plain
        // go-back line; any unlisted stage is handled as the role choice.
        var (help, back) = creation.Stage switch
        {
            CreationStage.Race => (ChooseRace, BackToInn),
            CreationStage.Sex => (ChooseSex, GoBack),
            CreationStage.Likeness => (ChooseLikeness, GoBack),
            _ => (ChooseRole, GoBack),
        };
        texts[InfoBar] = text.Text(help);
        foreach (var element in choice.Layout.Elements)
        {
            var key = Key(element);
            // Command 2 gets the stage-specific back line here instead of going through BallLine,
            // and only command 1 elements carry a pickable option.
            if (element.Command == 2)
            {
                texts[key + Hover] = text.Text(back);
                texts[key + Tag] = text.Text(BackTag);
                continue;
            }
            if (element.Command != 1)
                continue;
            var index = element.Argument;
            // LikenessFirst holds a first portrait number at race * 2 + sex: for race 3, sex 1 and
            // option 2 the likeness stage shows LikenessFirst[7] + 2. The race stage shows each
            // race's sex 0 entry, and roles use the option index as the icon number.
            var (folder, portrait) = creation.Stage switch
            {
                CreationStage.Race => (Portraits, tables.LikenessFirst[index * 2]),
                CreationStage.Sex => (Portraits, tables.LikenessFirst[member.Race * 2 + index]),
                CreationStage.Likeness => (Portraits, tables.LikenessFirst[member.Race * 2 + member.Sex] + index),
                _ => (RoleIcons, (short)index),
            };
            // Picture keys use the option index rather than the element corner.
            pictures["Picture:" + Number(index)] = new[] { new PanelPicture(folder, portrait) };
            switch (creation.Stage)
            {
                case CreationStage.Race:
                    texts[key + Name] = text.Text(Races + index);
                    texts[key + Hover] = Format(text.Text(ChooseRaceOf), text.Text(Races + index));
                    // Each race has two adjustment lines, at 2 * index and 2 * index + 1 past the
                    // base, joined to the name with tildes.
                    texts[key + Help] = text.Text(Races + index)
                        + "~" + text.Text(RaceAdjustments + 2 * index)
                        + "~" + text.Text(RaceAdjustments + 2 * index + 1);
                    break;
                case CreationStage.Sex:
                    texts[key + Name] = text.Text(Sexes + index);
                    texts[key + Hover] = Format(text.Text(ChooseSexOf), text.Text(Sexes + index));
                    texts[key + Help] = text.Text(Sexes + index) + "~"
                        + text.Text(SexAdjustments + index);
                    break;
                case CreationStage.Likeness:
                    texts[key + Hover] = text.Text(ChooseThisLikeness);
                    break;
                default:
                    texts[key + Name] = text.Text(Roles + index);
                    texts[key + Hover] = Format(text.Text(ChooseRoleOf), text.Text(Roles + index));
                    texts[key + Help] = text.Text(RoleHelp + index);
                    break;
            }
        }
    }

    private static void AbilityLines(AbilityPoints points, StringTable text, Dictionary<string, string> texts)
    {
        // Once every point is spent the infobar switches to the continue-or-back line.
        texts[InfoBar] = points.Points == 0 ? text.Text(ContinueOrBack) : Format(text.Text(ChooseAbility), points.Points);
        foreach (var element in points.Layout.Elements)
        {
            var key = Key(element);
            BallLine(element, key, text, texts);
            if (element.Command == 4)
            {
                MoveNumber(texts, element.Argument, key);
                var up = points.Added[element.Argument] > 0;
                // An ability holding added points shows a plus mark and loses its left marker.
                texts[key + ".raised"] = up ? "+" : "";
                texts[key + ".left"] = up ? "" : "\u001E";
                texts[key + ".right"] = "\u001F";
                // Hover and help appear only while points remain.
                if (points.Points > 0)
                {
                    texts[key + Hover] = Format(text.Text(ClickAbility),
                        text.Text(Abilities + element.Argument), points.Points);
                    texts[key + Help] = text.Text(AbilityHelp + element.Argument);
                }
            }
        }
    }

    /// <summary>
    /// Remove takes the level text out of the dictionary, so only the first element for an ability
    /// gets it, and nothing is written when ability.N is absent.
    /// </summary>
    internal static void MoveNumber(Dictionary<string, string> texts, int ability, string key)
    {
        if (texts.Remove("ability." + ability.ToString(CultureInfo.InvariantCulture), out var level))
            texts[key + ".value"] = level;
    }

    private static void SkillLines(PartyCreation creation, SkillChoice skills, StringTable text, Dictionary<string, string> texts)
    {
        var member = creation.Member;
        // After a pick, skill elements get no hover or help.
        texts[InfoBar] = skills.Picked ? text.Text(ContinueOrBack) : creation.SkillPrompt;
        foreach (var element in skills.Layout.Elements)
        {
            var key = Key(element);
            BallLine(element, key, text, texts);
            if (element.Command != 5 || skills.Picked)
                continue;
            var skill = (Skill)element.Argument;
            var name = text.Text(Skills + element.Argument);
            var level = member.SkillLevel(skill);
            if (level >= TopSkillLevel)
            {
                texts[key + Hover] = Format(text.Text(SkillAtMost), name);
                continue;
            }
            // Total points needed for a level: the step starts at 100 and grows by half with
            // integer division, giving 100, 250, 475, 812 for levels 1 to 4.
            static int LevelPoints(int level)
            {
                var points = 0;
                var delta = FirstLevelPoints;
                for (var i = 0; i < level; i++)
                {
                    points += delta;
                    delta = 3 * delta / 2;
                }
                return points;
            }
            var from = LevelPoints(level);
            var delta = LevelPoints(level + 1) - from;
            // Percentage of the next level's gap reached after the bonus. At level 1 with 130
            // points and no QuickLearner the gap is 150, so 30 * 100 / 150 = 20, plus 10000 / 150
            // = 66, gives 86. Each part is floored separately.
            var extra = (member.SkillPoints[element.Argument] - from) * FirstLevelPoints / delta
                + (member.HasTrait(Trait.QuickLearner) ? Learner : Plain) / delta;
            // At 100 or more the hover just names the next level; below that it shows the
            // percentage.
            texts[key + Hover] = extra >= FirstLevelPoints
                ? Format(text.Text(ImproveSkill), name, level + 1)
                : Format(text.Text(ImproveSkillPercent), name, level + 1, extra, '%');
            texts[key + Help] = text.Text(SkillHelp + element.Argument);
        }
    }

    internal static void SpellLines(PartyMember m, bool second, SpellChoice spells, StringTable text,
        Dictionary<string, string> texts, Dictionary<string, IReadOnlyList<PanelPicture>> pictures, Func<ScreenElement, string> key)
    {
        SpellPageValues.Add(m, spells.Open,
            school => spells.Schools[school] > 0, pictures);
        // A picked spell wins first, then no open book (Open below zero), then the first or second
        // spell prompt. Afterwards a pointed school with picks left overrides this unless a spell
        // is picked.
        texts[InfoBar] = spells.Picked ? text.Text(ContinueOrBack)
            : spells.Open < 0 ? text.Text(OpenBook)
            : text.Text(second ? SecondSpell : FirstSpell);
        SpellPageValues.AddOpen(m, spells.Open, spells.Page().Select(p => p.slot), text, texts);
        if (spells.PointedSchool >= 0 && !spells.Picked && spells.Schools[spells.PointedSchool] > 0)
            texts[InfoBar] = Format(text.Text(ChooseBook), text.Text(Schools + spells.PointedSchool));
        foreach (var element in spells.Layout.Elements)
        {
            BallLine(element, key(element), text, texts);
            // Command 6 elements with non-empty text get an add-spell hover built from that text.
            if (element.Command == 6 && element.Text.Length > 0)
                texts[key(element) + Hover] = Format(text.Text(AddSpell), element.Text);
        }
        // All six schools get a choose-book hover whether or not picks remain.
        for (var i = 0; i < SchoolCount; i++)
            texts["school." + Number(i) + Hover] = Format(text.Text(ChooseBook), text.Text(Schools + i));
    }

    /// <summary>
    /// Command 2 gets the go-back hover and tag, command 3 the go-on hover and continue tag; other
    /// commands are untouched.
    /// </summary>
    private static void BallLine(ScreenElement e, string key, StringTable text, Dictionary<string, string> texts)
    {
        if (e.Command == 2)
        {
            texts[key + Hover] = text.Text(GoBack);
            texts[key + Tag] = text.Text(BackTag);
        }
        else if (e.Command == 3)
        {
            texts[key + Hover] = text.Text(GoOn);
            texts[key + Tag] = text.Text(ContinueTag);
        }
    }

    /// <summary>
    /// Key is the command's enum name plus the area's top-left corner, formatted invariantly.
    /// </summary>
    private static string Key(ScreenElement e) => $"{(CreationCommand)e.Command}@{Number(e.Area.Left)},{Number(e.Area.Top)}";

    private static string Number(int n) => n.ToString(CultureInfo.InvariantCulture);

    private static string Format(string format, params object[] args) => ScreenValues.Format(format, args);
}
