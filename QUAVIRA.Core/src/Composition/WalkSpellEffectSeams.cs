using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.Sound;
namespace QUAVIRA.Core.Composition;

/// <summary>The spell seams over the walk's own world and creatures: effects start on the walk's
/// effects, reports go to the combat log, sounds to the world sounds.</summary>
public sealed class WalkSpellEffectSeams : ISpellWorldSeams, ISpellHelperWorldSeams
{
    private ICombatLog _reports;
    private WorldSounds _sounds;
    public WalkSpellEffectSeams(ICombatLog reports, WorldSounds sounds) { _reports = reports; _sounds = sounds; }
    public WalkEffects? Effects { get; set; }

    /// <summary>PryTheBox: through <see cref="WalkItemsInWorld"/>.Rules.Pry.</summary>
    public void PryTheBox(int caster, int target, int skill, int how)
        => Items?.Rules.Pry(caster, target, skill, how != 0);

    public WalkItemsInWorld? Items { get; set; }

    public MindReading? Minds { get; set; }

    public void ReadMind(int caster, int target) => Minds?.Read(caster, target);

    /// <summary>Any live creature of the kind from slot 6 up, not dead and not flagged out.</summary>
    public bool CreatureExists(int kind)
    {
        // Slots below 6 are skipped. Without Creatures the answer is false.
        for (int slot = 6; Creatures is { } table && slot < table.Count; slot++)
        {
            var c = table[slot];
            // A creature counts as live with DeathState below 3 and bit 0x2 of AiFlags clear.
            if (c is { InUse: not 0, DeathState: < 3, AiFlags: var ai } && c.Kind == kind && (ai & 0x2) == 0)
                return true;
        }
        return false;
    }

    public CreatureTable? Creatures { get; set; }

    /// <summary>
    /// Without Effects, nothing starts.
    /// </summary>
    public void StartEffect(int caster, int target, int effect) => Effects?.Making.Start(caster, target, effect);

    public void SoundAt(int sound, Vec3 place) => _sounds.Point(sound, place);

    // Spell results with no sink in the walk.
    public void PolymorphTold(int mon, int kind, int effect) { }

    public void SpiritJoinTold(int mon) { }

    public void LightTold(int member) { }

    public void SpiritEyeTold(int member) { }

    public void GoldTold(int member, int amount) { }

    public void StateTold(int mon) { }

    public ICombatLog Log => _reports;
}
