using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Creatures;

/// <summary>
/// The animating half of creature control: queueing movements on the
/// body, and the per-monster sequence selection — swing, throw, bow,
/// death, wound, block, steal, use, plus the walk, run, take-off and
/// landing choices. Reaches the world's creature objects and the
/// creature store, and draws variants with the game's random.
/// </summary>
public sealed class AnimationSets : IAnimationSets
{
    private readonly CreatureTable _table;
    private readonly ObjectWorld _world;
    private readonly GameRandom _random;
    /// <summary>
    /// Marks an empty queue slot. Queue never stores it and skips it as an argument.
    /// </summary>
    private const short NoSequence = -1;

    public AnimationSets(CreatureTable table, ObjectWorld world,
        GameRandom random) =>
        (_table, _world, _random) = (table, world, random);

    // ── loaded and ready ──────────────────────────────────────────────

    /// <summary>
    /// Whether a monster's model has the animation loaded.
    /// </summary>
    public bool HasAnimation(int mon, int sequence) =>
        Model(mon)?.IsLoaded(sequence) == true;

    /// <summary>
    /// The ready movement a creature should get for the asked sequence.
    /// </summary>
    public int ReadyAnimation(int mon, int sequence) =>
        AnimationChoices.Ready(_table[mon], Model(mon), sequence);

    /// <summary>
    /// A null Animations reads as nothing loaded through HasAnimation.
    /// </summary>
    private ModelAnimations Model(int mon) =>
        _world.CreatureObjects[mon].Animations;

    // ── the fight movements ───────────────────────────────────────────

    public int SwingAnimation(int mon, int sequence) =>
        ActionChoices.Swing(_table[mon], Model(mon), sequence);

    public int ThrowAnimation(int mon, int sequence) =>
        ActionChoices.Throw(_table[mon], Model(mon), sequence);

    public int BowAnimation(int mon, int sequence) =>
        ActionChoices.Bow(_table[mon], Model(mon), sequence);

    public int DeathAnimation(int mon, int sequence) =>
        ActionChoices.Death(_table[mon], Model(mon), sequence);

    public int DeadDownAnimation(int mon, int sequence) =>
        ActionChoices.DeadDown(_table[mon], Model(mon), sequence);

    public int WoundAnimation(int mon, int sequence) =>
        ActionChoices.Wound(_table[mon], Model(mon), sequence);

    public int BlockAnimation(int mon, int sequence) =>
        ActionChoices.Block(_table[mon], Model(mon), sequence);

    public int StealAnimation(int mon, int sequence) =>
        ActionChoices.Steal(_table[mon], sequence);

    public int UseAnimation(int mon, int sequence) =>
        ActionChoices.UseItem(_table[mon], Model(mon), sequence);

    /// <summary>
    /// A counted family the way every fight table draws them: dead
    /// creatures play 0; otherwise random over the count, with forward
    /// search for the first loaded member of the family.
    /// </summary>
    public int AnimationVariant(int mon, int first, int count)
    {
        var bd = _table[mon];
        if ((bd.AiFlags & CreatureFlags.Rider) != 0) return 0;
        // Clamped so Next gets a positive bound and the modulo below never divides by zero.
        count = count < 1 ? 1 : count;
        // Starts at a random member and walks forward with wrap-around, trying each member once.
        // It returns the offset, not the sequence: first 40, count 3, draw 2, 42 missing and 40
        // loaded gives 0. When no member is loaded it also gives 0.
        var i = _random.Next(count);
        for (var k = 0; k < count; k++)
        {
            if (HasAnimation(mon, first + i)) return i;
            i = (i + 1) % count;
        }
        return 0;
    }

    // ── walking, running and taking off ───────────────────────────────

    /// <summary>
    /// The walking movement the body is drawn with — sequence 6 off the
    /// table, dead 193, swimming 196, flying and mounted 31.
    /// </summary>
    public int WalkSequence(int mon) =>
        AnimationChoices.WalkSequence(_table[mon], Model(mon), AnimationChoices.Walk);

    /// <summary>
    /// The running movement — sequence 11 off the table, dead 194,
    /// swimming 197, flying and mounted 31.
    /// </summary>
    public int RunSequence(int mon) =>
        AnimationChoices.RunSequence(_table[mon], Model(mon), AnimationChoices.Run);

    /// <summary>
    /// Taking off — 30, and 130 aboard; the walk when this model has
    /// neither loaded.
    /// </summary>
    public int TakeOffSequence(int mon) =>
        AnimationChoices.TakeOffSequence(_table[mon], Model(mon));

    /// <summary>Landing — 32 and 131, 159 instead, and the ready stance.</summary>
    public int LandingSequence(int mon) =>
        AnimationChoices.LandingSequence(_table[mon], Model(mon));

    /// <summary>The movements that are ready stances.</summary>
    public bool IsReadyStance(int sequence) =>
        AnimationChoices.IsReadyStance(sequence);

    // ── queueing ──────────────────────────────────────────────────────

    /// <summary>
    /// Back to ready — the walker at the end of its route.
    /// </summary>
    public void EndWalk(int mon) =>
        PlayAnimation(mon, ReadyAnimation(mon, 0), NoSequence, NoSequence, NoSequence);

    /// <summary>
    /// PlayAnimation: the first sequence only if the model has it; the
    /// queue is emptied, then the following ones are queued in turn,
    /// each only if the model has it.
    /// </summary>
    public void PlayAnimation(
        int mon, int sequence, int next, int third, int fourth)
    {
        var c = _table[mon];
        var body = _world.CreatureObjects[mon];
        // An unloaded first sequence leaves the current sequence and frame as they were; the queue
        // is still replaced below.
        if (HasAnimation(mon, sequence))
        {
            c.AnimSeq = (short)sequence;
            // Set to the sequence's first frame so the new movement begins from its start.
            body.Frame = body.Sequences[sequence].First;
        }

        // There are four slots: AnimSeqBack plays next, then LaterSequences 0 to 2. All are
        // cleared before refilling, so nothing from the old queue survives.
        c.AnimSeqBack = c.LaterSequences[0] =
            c.LaterSequences[1] = c.LaterSequences[2] = NoSequence;
        // Counts filled slots, so skipped sequences leave no gaps. If next is missing and third is
        // loaded, third goes in AnimSeqBack.
        var n = 0;
        Queue(mon, c, next, ref n);
        Queue(mon, c, third, ref n);
        Queue(mon, c, fourth, ref n);
    }

    /// <summary>
    /// AddAnimations: up to four queued, whatever the current sequence;
    /// the queue is emptied first, and a sequence the model lacks is
    /// skipped.
    /// </summary>
    public void QueueAnimations(
        int mon, int second, int third, int fourth, int fifth)
    {
        // Unlike PlayAnimation, the current sequence and frame are left alone; only the queue is
        // replaced.
        var c = _table[mon];
        c.AnimSeqBack = c.LaterSequences[0] =
            c.LaterSequences[1] = c.LaterSequences[2] = NoSequence;
        var n = 0;
        Queue(mon, c, second, ref n);
        Queue(mon, c, third, ref n);
        Queue(mon, c, fourth, ref n);
        Queue(mon, c, fifth, ref n);
    }

    private void Queue(int mon, Creature c, int sequence, ref int n)
    {
        if (sequence == NoSequence || !HasAnimation(mon, sequence)) return;
        // Slot 0 is AnimSeqBack and later ones go to LaterSequences[n - 1], so four stored
        // sequences fill all four slots.
        if (n == 0) c.AnimSeqBack = (short)sequence;
        else c.LaterSequences[n - 1] = (short)sequence;
        n++;
    }
}
