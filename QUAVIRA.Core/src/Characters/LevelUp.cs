using QUAVIRA.Core.Items;
using QUAVIRA.Core.Sound;

namespace QUAVIRA.Core.Characters;

/// <summary>
/// One member's rise by a level, as the steps the screens stop at (<see cref="LevelUpPause"/>):
/// the level and its line, the hit points and their line, the ability points, the skill picks,
/// and, for the roles that start with spell schools, the spells. The level is gained in the
/// member's own form; a shape held is put away first and taken again at the end.
/// </summary>
public sealed class LevelUp
{
    private const int NoShape = 0;
    private const int SkillPicks = 1;

    private readonly Levels levels;
    private readonly Equipment equipment;
    private readonly GameRandom random;
    private readonly ILevelUpSeams steps;
    private readonly ILevelSeams seams;
    private readonly SoundCues sounds;

    public LevelUp(Levels levels, Equipment equipment, GameRandom random, ILevelUpSeams steps,
        ILevelSeams seams, SoundCues sounds)
    {
        this.levels = levels;
        this.equipment = equipment;
        this.random = random;
        this.steps = steps;
        this.seams = seams;
        this.sounds = sounds;
    }

    /// <summary>
    /// The rise, one step per stop: each stop's values are handed to the steps' seams before the
    /// stop is yielded, and the closing steps run once the last stop is passed.
    /// </summary>
    public IEnumerable<LevelUpPause> Steps(PartyMember m, int member)
    {
        steps.Begin();
        // WisdomTest holds the shape the member is in; 0 is the member's own.
        int shape = m.WisdomTest;
        if (shape != NoShape) steps.LeaveShape(m, shape);

        m.Level++;
        levels.ReachedLevel(m, settled: false);
        sounds.Play(InterfaceSounds.Done);
        steps.ShowLevel(m, m.Level);
        yield return LevelUpPause.Level;

        int gain = levels.GainHitPoints(m, member);
        steps.ShowHitPoints(m);
        seams.HitPointsLine(gain);
        yield return LevelUpPause.HitPoints;

        // One or two points, drawn off the game's stream.
        steps.ChooseAbilities(m, 1 + random.Next(2));
        yield return LevelUpPause.Abilities;

        // A quick learner takes a second skill.
        steps.ChooseSkills(m, m.HasTrait(Trait.QuickLearner) ? SkillPicks + 1 : SkillPicks);
        yield return LevelUpPause.Skills;

        if (NewMember.SpellSchools(m.ClassCode) is not null)
        {
            steps.ChooseSpells(m, levels.SpellGains(m));
            yield return LevelUpPause.Spells;
        }

        // The ratings follow the new level, with the worn pieces on top.
        equipment.Wear(m);
        if (shape != NoShape) steps.TakeShape(m, shape);
        steps.Finish();
        steps.CopyToCreature(member);
        steps.End();
    }
}
