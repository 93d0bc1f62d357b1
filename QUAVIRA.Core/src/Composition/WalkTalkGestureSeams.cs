/*
 * Supplies talk gestures: a creature's pose animation comes from the NPC acts when present,
 * otherwise its ready animation.
 */
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Scripts;

namespace QUAVIRA.Core.Composition;

public sealed class WalkTalkGestureSeams(IAnimationSets animations, Func<NpcActs> acts) : ITalkGestureSeams
{
    public IAnimationSets Animations => animations;

    public int PoseAnimation(int mon) => acts() is { } a ? a.PoseAnimation(mon) : animations.ReadyAnimation(mon, 0);
}
