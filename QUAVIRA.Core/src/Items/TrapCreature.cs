using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Items;

// mon0t.cpp:963-980 `CreateJumpInCreature(type)` stripped to the leap: the sequence is played from the
// ready animation, the action and its argument become "come out", and the phase clock restarts.
public sealed class TrapCreature(CreatureTable table, IAnimationSets animations)
{
    private const ushort ComeOut = 14;          // MA_COMEOUT

    public void Ready(int mon, int sequence)
    {
        animations.PlayAnimation(mon, sequence, animations.ReadyAnimation(mon, 0), -1, -1);
        var creature = table[mon];
        creature.Action = ComeOut;
        creature.ActionArg = (short)ComeOut;
        creature.Gait = 0;
        // Taken after PlayAnimation, so it records the sequence as it stands once the leap has
        // been started.
        creature.ActionAnimation = creature.AnimSeq;
        creature.PhaseClock = 0;                // NextSequencePhase: the leap lasts from now
    }
}
