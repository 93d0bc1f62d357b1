#nullable enable

using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Creatures;

public sealed class MonsterModelReplacement
{
    private CreatureTable creatures;
    private ModelTable models;
    private MonsterAppearance appearance;
    private IModelReplacementSeams seams;

    // Creature's state bit 1.
    private const byte CreatureObjectState = 2;

    public MonsterModelReplacement(CreatureTable table, ModelTable models,
        MonsterAppearance appearance, IModelReplacementSeams seams)
    {
        creatures = table;
        this.models = models;
        this.appearance = appearance;
        this.seams = seams;
    }

    // Members load from their member slot and kinds from theirs, so a second NPC sharing the
    // kind does not re-read the record.
    public void Replace(int mon, int kind)
    {
        int slot = mon < MonsterModelLoad.Members
            ? ModelTable.MemberSlot(mon)
            : kind;
        // A handle of 0 means the record is not read yet, so only the first creature on the slot
        // loads it.
        if (models[slot] == 0)
            seams.LoadModel(mon, slot);

        seams.LoadRotationObjects(mon);

        var body = seams.CreateBody(models[slot]);

        // This throws before FreeObject, so the old object is left in place.
        var old = seams.ObjectOf(mon) ?? throw new InvalidOperationException($"creature {mon} has no object to replace");
        // These must be copied before FreeObject releases the old object.
        body.ObjectFlags = old.ObjectFlags;
        body.Visible = old.Visible;
        body.State = old.State;

        seams.FreeObject(mon);
        seams.SetObject(mon, body);
        appearance.SetShadow(mon, body);

        body.Flags108 = CreatureObjectState;
        body.ObjectTag = ObjectRef.Creature(mon).Value;

        // Zero the anim index if the new model does not have the sequence; then reset to the
        // sequence's first frame.
        var creature = creatures[mon];
        // A body with no animation table is treated as lacking the sequence and falls back to
        // sequence 0.
        if (body.Animations?.IsLoaded(creature.AnimSeq) != true)
            creature.AnimSeq = 0;
        body.Frame = body.Sequences[creature.AnimSeq].First;
    }
}
