using QUAVIRA.Core.Interface;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Events;

/// <summary>UseMode's dispatch (sub_41E57B): GiveMode's reach, and the give/spell/use click.</summary>
public static class RosterAction
{
    private const int SpellMode = 16;
    private const int UseMode = 17;
    private const int UseAllMode = 31;
    private const int SpecialMode = 70;
    private const int Hide = 4;
    private const float GiveReach = 2048f;
    private const float SpellReach = 6144f; // spell and item use alike

    /// <summary>
    /// UseMode's one dispatch (sub_41E57B): the right choice on the target, and only that, acted on -
    /// when the pair is close enough and the chosen item a kind the row may use (ready mode 16/17/31).
    /// </summary>
    public static void Act(IPointerFacts facts, IRosterActionSeams seams, int actor, int target)
    {
        float distance = 0f;
        // Distance stays 0 when both share a group, so every reach test passes.
        bool Near(float reach) => !X87.AboveOrEqual(distance, reach);

        if (seams.Group(actor) != seams.Group(target))
        {
            // Too far refuses before the mode is read.
            var (apart, tooFar) = seams.Apart(actor, target);
            distance = apart;
            if (tooFar) { seams.Refuse(); return; }
        }

        uint id = ObjectRef.Creature(target).Value;
        switch (facts.ReadyMode(actor))
        {
            // Spell and item use reach 6144, give-all reaches 2048. All three end in the actor's
            // click.
            case SpellMode when Near(SpellReach) && Kind(PointerRules.GoodBadMagic(facts, facts.ReadySpellRow(actor))):
            // The ready slot must hold a positive item id.
            case UseMode when Near(SpellReach) && facts.Item(actor, facts.ReadyItemSlot(actor)).Item2 is int item
                && item > 0 && Kind(PointerRules.GoodBadMagic(facts, facts.ItemSpellRow(item))):
            case UseAllMode when Near(GiveReach):
                seams.Click(actor, id); return;
            // Hide works only on oneself.
            case SpecialMode when facts.SpecialOperation(actor) == Hide && actor == target:
                seams.Click(target, id); return;
            default:
                // Any other mode, or a failed guard, refuses.
                seams.Refuse(); return;
        }
    }

    /// <summary>StateModeCheck's read of the magic kind: 1 to 5, or 7.</summary>
    private static bool Kind(int magic) => magic is (>= 1 and <= 5) or 7;
}
