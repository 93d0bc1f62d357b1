/*
 * Decides which animation data sets and attach points a monster model needs, builds its sequence
 * table from those sets, then fills gaps by copying or slicing sequences. Load runs DataSets,
 * ModelAnimations.Read and FixUps in that order, because the fix-ups' IsLoaded tests depend on the
 * flags Read raises. Every copy, split or make flags its destination loaded, so later IsLoaded
 * tests in the same pass see the earlier fix-ups. The plain Read path stops after the table read.
 */
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

public readonly record struct ModelTemplate(
    short Model,
    short NpcId,
    short NpcSetA,
    short NpcSetB,
    byte MovementFlags,
    byte SpecialFlags);

public static class MonsterModelLoad
{
    /// <summary>
    /// Rows below this count are members, and DataSets gives them the detail value for the detail
    /// sets.
    /// </summary>
    public const int Members = 6;
    /// <summary>
    /// Also used as an attach point index, so every template raises point 17.
    /// </summary>
    private const int FirstMonsterKind = 17;

    private const short Kind1F = 0x1f;
    private const short Kind20 = 0x20;
    private const short Kind21 = 0x21;
    private const short Kind2D = 0x2d;
    private const short Kind30 = 0x30;
    private const short Kind35 = 0x35;
    private const short Kind36 = 0x36;
    private const short Kind38 = 0x38;
    private const short Kind3F = 0x3f;
    private const short Kind42 = 0x42;
    private const short Kind44 = 0x44;
    private const short Kind45 = 0x45;
    private const short Kind47 = 0x47;
    private const short Kind48 = 0x48;
    private const short Kind4B = 0x4b;
    private const short Kind4D = 0x4d;
    private const short Kind50 = 0x50;
    private const short Kind5A = 0x5a;
    private const short Kind5C = 0x5c;
    private const short Kind5D = 0x5d;
    private const short Kind5E = 0x5e;
    private const short Kind67 = 0x67;
    private const short Kind74 = 0x74;
    private const short Kind75 = 0x75;

    private const int RobedKindA = 0x3a;
    private const int RobedKindB = 0x3b;
    private const short NpcWithReadyCopy = 0x4c;

    private const byte MoveFlag02 = 0x02;
    private const byte MoveFlag40 = 0x40;
    private const byte SpecialFlag01 = 0x01;
    private const byte OneSequence = 0x10;

    private static ReadOnlySpan<byte> FlierSets => [
        130, 131, 135, 136, 140, 142, 143, 145, 146, 147, 175, 180];

    private static ReadOnlySpan<byte> Kind47Sets => [
        130, 131, 135, 136, 140, 142, 143, 146, 147, 149, 63, 214];

    private static ReadOnlySpan<byte> Kind3FSets => [
        130, 131, 135, 136, 140, 142, 143, 146];

    /// <summary>
    /// These are the only sets a one-sequence model keeps, and 0, 6, 25 and 26 are exactly the
    /// sequences OneSequenceMoves reads.
    /// </summary>
    private static ReadOnlySpan<byte> OneSequenceSets => [0, 6, 25, 26];

    // Returns the data sets and whether the model flies.
    public static (ModelDataSets Sets, bool Flier) DataSets(int mon, ModelTemplate? template)
    {
        // Member rows start from the detail defaults. With no template the defaults are returned
        // unchanged and the model is not a flier.
        var s = ModelDataSets.Defaults(mon < Members);
        if (template is not { } t)
            return (s, false);

        var sets = s.Sets;
        // For every template, both NPC sets and points 17 and 18 are raised before the per-model
        // extras.
        sets[NpcSet(t.NpcSetA)] = 1;
        s.Points[FirstMonsterKind] = 1;
        sets[NpcSet(t.NpcSetB)] = 1;
        s.Points[18] = 1;

        bool flier = false;
        switch (t.Model)
        {
            case Kind44:
                Want(sets, 32, 210);
                // 251 is a default set, so clearing it keeps its frames out. ByTemplate later
                // fills sequence 251 with a copy of 250.
                sets[251] = 0;
                Want(sets, 30);
                break;
            case Kind5A:
                Want(sets, 30);
                break;
            case Kind30:
                Want(sets, 200);
                break;
            case Kind4B:
                Want(sets, 28);
                break;
            case Kind48:
                Want(sets, 135);
                break;
            case Kind1F:
            case Kind67:
                Want(sets, 29, 28);
                break;
            case Kind21:
                Want(sets, 145);
                break;
            case Kind38:
                Want(sets, 225);
                s.Points[21] = 1;
                s.Points[22] = 1;
                Want(sets, 220);
                break;
            case Kind42:
                Want(sets, 175);
                break;
            case Kind20:
            case Kind5D:
                Want(sets, FlierSets);
                Want(sets, 109);
                flier = true;
                break;
            case Kind35:
            case Kind75:
                Want(sets, FlierSets);
                flier = true;
                break;
            case Kind47:
                Want(sets, Kind47Sets);
                flier = true;
                break;
            case Kind3F:
                Want(sets, Kind3FSets);
                flier = true;
                break;
        }

        // Any of the three flags raises point 24. The Kind2D line then drops default point 6 and
        // raises point 2.
        if ((t.MovementFlags & MoveFlag02) != 0) s.Points[24] = 1;
        if ((t.MovementFlags & MoveFlag40) != 0) { s.Points[24] = 1; s.Points[8] = 1; }
        if ((t.SpecialFlags & SpecialFlag01) != 0) s.Points[24] = 1;
        if (t.Model == Kind2D) { s.Points[2] = 1; s.Points[6] = 0; }

        // A one-sequence model keeps only its own short set list.
        if ((t.SpecialFlags & OneSequence) != 0)
        {
            // Clearing here discards the defaults, both NPC sets and the per-model extras. The
            // attach points and the flier result stay as computed.
            Array.Clear(sets);
            Want(sets, OneSequenceSets);
        }

        return (s, flier);
    }

    // Unchecked in the source and indexes past _gDataSetFlag on a bad value.
    private static int NpcSet(short set)
    {
        // Accepts 0 through 255. A value such as -1 or 256 throws, which aborts the whole load.
        if (set is < 0 or >= ModelDataSets.SetCount)
            throw new InvalidOperationException($"NPC animation set {set} is past _gDataSetFlag");
        return set;
    }

    private static void Want(byte[] sets, params ReadOnlySpan<byte> wanted)
    {
        foreach (byte s in wanted) sets[s] = 1;
    }

    public static ModelAnimations Load(int mon, int kind, ModelTemplate? template,
        IReadOnlyList<AnimationSequence> read)
    {
        var (sets, flier) = DataSets(mon, template);
        var model = new ModelAnimations(read);
        model.Read(sets.Sets, filtered: true);
        FixUps(model, kind, template, flier);
        return model;
    }

    // The reader of last resort reads the same table with no template and no fix-ups.
    public static ModelAnimations Read(int mon, IReadOnlyList<AnimationSequence> read)
    {
        var model = new ModelAnimations(read);
        model.Read(DataSets(mon, null).Sets.Sets, filtered: true);
        return model;
    }

    public static void FixUps(ModelAnimations model, int kind, ModelTemplate? template, bool flier)
    {
        if (kind < FirstMonsterKind)
        {
            // These two copies are unconditional: 80 and 33 are flagged loaded whether or not 103
            // and 31 were.
            model.Copy(80, 103);
            model.Copy(33, 31);
            if (model.IsLoaded(171))
            {
                // Carves 171, whose original first frame is F, into three parts and sets each
                // action word to 0. 172 gets F+5 to F+19, 173 gets F+20 to the old last frame, and
                // 171 keeps F to F+4. The shrink of 171 must come last because the first two
                // splits read its original First. For a range of 100-130 the result is 100-104,
                // 105-119 and 120-130.
                model.Split(172, 171, 5, 15);
                model.Split(173, 171, 20, -1);
                model.Split(171, 171, -1, 5);
            }

            if (model.IsLoaded(159))
                model.Make(168, 159, 1);
        }

        if (kind == RobedKindA)
        {
            // Both robed kinds reuse 85 as 70, then replace only the action word and keep its
            // frames.
            model.Copy(70, 85);
            model.SetWords(70, action: 180);
        }

        if (kind == RobedKindB)
        {
            model.Copy(70, 85);
            model.SetWords(70, action: 0x119);
        }

        if (template is { } t)
            ByTemplate(model, t);

        // This test runs after ByTemplate, so template copies into 31 count here. Kinds 0x20, 0x5d
        // and 0x3f load 31 from 135, so as fliers they also copy 135 into 33. When 31 is still not
        // loaded, a flier with 135 loaded fills both 31 and 33 from it.
        if (model.IsLoaded(31))
        {
            if (flier)
                model.Copy(33, 135);
        }
        else if (flier && model.IsLoaded(135))
        {
            model.Copy(33, 135);
            model.Copy(31, 135);
        }

        if (model.IsLoaded(181))
        {
            // Sequences 193-194 and 196-197 are set only when their source was read or set by an
            // earlier fix-up.
            model.Copy(193, 181);
            model.Copy(194, 181);
        }

        if (model.IsLoaded(195))
        {
            model.Copy(196, 195);
            model.Copy(197, 195);
        }
    }

    private static void ByTemplate(ModelAnimations model, ModelTemplate t)
    {
        // Copies here flag each destination loaded even when the source sequence was never read.
        switch (t.Model)
        {
            case Kind50:
                // Drops the last frame of 231, so a sequence ending at 40 now ends at 39.
                model.SetWords(231, last: (ushort)(model.Sequences[231].Last - 1));
                break;
            case Kind5E:
                model.SetWords(0, last: 0);
                break;
            case Kind74:
                model.SetWords(49, action: 0xc3);
                model.SetWords(50, action: 0xdc);
                model.SetWords(90, action: 0xdc);
                model.SetWords(91, action: 0xab);
                model.SetWords(100, action: 0xf1);
                model.SetWords(110, action: 0xf1);
                model.SetWords(150, action: 0x10b);
                break;
            case Kind47:
                model.Copy(147, 149);
                model.Copy(51, 63);
                model.SetWords(100, action: 0xea);
                break;
            case Kind30:
                model.Copy(93, 200);
                break;
            case Kind48:
                if (t.NpcId == NpcWithReadyCopy) model.Copy(0, 135);
                break;
            case Kind4D:
            case Kind5C:
                model.Copy(85, 20);
                break;
            case Kind45:
                model.Copy(33, 0);
                model.Copy(6, 31);
                model.Copy(11, 31);
                model.Copy(50, 100);
                model.Copy(80, 100);
                model.Copy(110, 100);
                break;
            case Kind36:
                model.Copy(33, 0);
                model.Copy(85, 20);
                break;
            case Kind44:
                model.Copy(33, 31);
                model.Copy(150, 210);
                model.Copy(125, 102);
                model.Copy(251, 250);
                break;
            case Kind5A:
                model.Copy(250, 30);
                model.Copy(33, 0);
                break;
            case Kind1F:
            case Kind67:
                model.Copy(25, 28);
                model.Copy(26, 29);
                break;
            case Kind42:
                model.Copy(150, 175);
                break;
            case Kind20:
            case Kind5D:
                model.Copy(103, 109);
                model.Copy(80, 109);
                model.Copy(50, 109);
                model.Copy(31, 135);
                model.Copy(136, 135);
                model.Copy(180, 147);
                break;
            case Kind3F:
                model.Copy(175, 136);
                model.Copy(145, 136);
                model.Copy(147, 136);
                model.Copy(31, 135);
                model.Copy(180, 146);
                break;
            case Kind21:
                model.Copy(85, 20);
                // Sequence 250 becomes the first 24 frames of 145, F to F+23, with action 0.
                model.Split(250, 145, 0, 24);
                break;
        }

        // Runs after the switch, so its copies override any kind-specific copy into 0, 6, 11, 20,
        // 25, 26, 50 or 85.
        if ((t.SpecialFlags & OneSequence) != 0)
            OneSequenceMoves(model);
    }

    /// <summary>
    /// Sequence 0 is the source for every other index here. An empty 0 first takes 6's range, and 6
    /// is overwritten from 0 only at the end. 25 and 26 are filled only when their first frame is
    /// 0. In that case 26 keeps 0's action word but is narrowed to frame 1 alone.
    /// </summary>
    private static void OneSequenceMoves(ModelAnimations model)
    {
        if (model.Sequences[0].First == 0 && model.Sequences[0].Last == 0)
            model.Copy(0, 6);

        model.Copy(20, 0);
        model.Copy(85, 0);

        if (model.Sequences[25].First == 0)
            model.Copy(25, 0);

        if (model.Sequences[26].First == 0)
        {
            model.Copy(26, 0);
            model.SetWords(26, first: 1, last: 1);
        }

        model.Copy(6, 0);
        model.Copy(11, 0);
        model.Copy(50, 0);
    }
}
