#nullable enable

using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

public sealed class MonsterPolymorph
{
    private CreatureTable creatures;
    private IPolymorphSeams seams;

    // These kinds are pinned to a fixed height.
    private const int FixedHeightA = 0x3a;
    private const int FixedHeightB = 0x3b;
    private const int FixedHeightC = 0x4b;
    private const float FixedHeight = 1580f;

    public MonsterPolymorph(CreatureTable table, IPolymorphSeams seams)
    {
        creatures = table;
        this.seams = seams;
    }

    // Rows 0-5 forget the requested kind and take the member's own model.
    public void Change(int mon, int kind)
    {
        // Taken before RemoveModel, because the object is replaced afterwards.
        int oldLift = X87.Chop(seams.ObjectOf(mon).ModelLift);
        bool member = mon < MonsterModelLoad.Members;
        // The kind argument is ignored for members.
        if (member) kind = seams.MemberModel(mon);

        seams.RemoveModel(mon);
        seams.ReplaceModel(mon, kind);

        var creature = creatures[mon];
        var body = seams.ObjectOf(mon);
        creature.Height = seams.ModelHeight(body);
        // The fixed height overrides the measured one.
        if (kind is FixedHeightA or FixedHeightB or FixedHeightC)
            creature.Height = FixedHeight;

        // Re-list after the resize, with the new height.
        seams.AddToObjectList(body, creature.Position);
        body.SetCollisionBase(creature.Position);

        // The subtraction stays in doubles.
        creature.WalkGoal = creature.WalkGoal with
        {
            Y = (float)((double)creature.WalkGoal.Y + body.ModelLift - oldLift),
        };

        // Only members are redressed and get a new portrait and card cycle.
        if (member)
        {
            seams.Dress(mon);
            seams.ReadPortrait(mon);
            seams.SnapPicture(mon);
            seams.UpdateCardCycle();
        }

        seams.SetGraphObject(mon);
    }
}
