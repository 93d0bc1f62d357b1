using System;
using System.Collections.Generic;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

/// <summary>
/// Creature attachments: the body objects' attachment lists and what
/// hangs on them — helmet, shield, weapon, the carried item, the wheel
/// — keyed by the object tags the renderers read. Reaches the world's
/// body through the seam, the item catalog, and the model parts, so
/// the hang-and-tag logic tests against a body part without an engine.
/// </summary>
public sealed class CreatureAttachments
{
    private readonly IReadOnlyList<ItemKind> _items;
    private readonly IAttachedObjectSeams _seams;

    /// <summary>
    /// Added to the item index to tag hung items, so item 5 gives 0x10000005. The wheel uses
    /// another base plus the creature index.
    /// </summary>
    public const uint HangingTag = 0x10000000u;
    public const int HeadPlace = 8, ShieldPlace = 12, HeldPlace = 13, WeaponPlace = 14;
    public const int WheelModel = 140;
    private const int ItemModels = 240, SavedPlaces = 28;
    private const int LastStuckPlace = 6, WheelPlace = 8;
    private const byte NotCarried = 1, ItemObject = 3;

    public CreatureAttachments(
        IReadOnlyList<ItemKind> items, IAttachedObjectSeams seams) =>
        (_items, _seams) = (items, seams);

    /// <summary>
    /// LoadAttachedCreature.
    /// </summary>
    public void Load(int model, int mon, int place, int item)
    {
        // Models from 240 up are not hung, and the call is dropped without notice.
        if (model >= ItemModels)
        {
            return;
        }
        var body = _seams.CreatureBody(mon);
        // The object is only made after the body and the place check out.
        if (body == null || body.Attachments == null || !body.Attachments.Has(place))
        {
            return;
        }
        var obj = _seams.MakeObject(model);
        obj.ObjectTag = HangingTag + (uint)item;
        // OR'd, so any flags already on the object stay; Flags108 is overwritten.
        obj.ObjectFlags |= NotCarried;
        obj.Flags108 = ItemObject;
        body.Attachments.Hang(body, place, obj);
    }

    /// <summary>
    /// LoadAttachedCreatureWheel — the wheel, hung at place 8.
    /// </summary>
    public void HangWheel(int mon)
    {
        var body = _seams.CreatureBody(mon);
        if (body == null || body.Attachments == null) return;
        // Unlike Load, there is no place check and no NotCarried flag. The tag is 67108864 plus
        // the creature index, not the item.
        var obj = _seams.MakeBareObject(WheelModel);
        obj.ObjectTag = (uint)(67108864 + mon);
        obj.Flags108 = ItemObject;
        body.Attachments.Hang(body, WheelPlace, obj);
    }

    public void Hang(int mon, int place, int item) =>
        Load(_items[item].Model, mon, place, item);

    /// <summary>
    /// FreeAttachedObjects.
    /// </summary>
    public void Free(int mon)
    {
        var body = _seams.CreatureBody(mon);
        if (body == null) return;
        // Cleared even when there is no attachment list.
        body.HelmData = null;
        var att = body.Attachments;
        if (att == null) return;
        // Parts is indexed by attachment index, so it must be at least Count long. Each part is
        // taken off before being freed and its slot nulled, so a repeated Free frees nothing
        // twice.
        for (var i = 0; i < att.Count; i++)
        {
            var part = body.Parts[i];
            if (part == null) continue;
            att.TakeOff(body, i);
            _seams.FreeObject(part);
            body.Parts[i] = null;
        }
    }

    /// <summary>
    /// CreatureSeemsEmtpty.
    /// </summary>
    public bool Empty(int mon, int place)
    {
        var body = _seams.CreatureBody(mon);
        // No body, or a place past the parts array, counts as empty.
        return body == null || place >= body.Parts.Length || body.Parts[place] == null;
    }

    /// <summary>
    /// ResetSecondaryCreatureWeapon.
    /// </summary>
    public void ResetWeapon(int mon, int item)
    {
        var body = _seams.CreatureBody(mon);
        if (body == null) return;
        if (WeaponPlace < body.Parts.Length)
        {
            var old = body.Parts[WeaponPlace];
            if (old != null)
            {
                // The old weapon is freed and its slot cleared even when there is no attachment
                // list to take it off.
                body.Attachments?.TakeOff(body, WeaponPlace);
                _seams.FreeObject(old);
                body.Parts[WeaponPlace] = null;
            }
        }
        // An item of 0 or below only removes. Only kinds with the 512 flag are hung, and the
        // category is not checked.
        if (item > 0 && (_items[item].Flags & 512) != 0)
        {
            Hang(mon, WeaponPlace, item);
        }
    }

    /// <summary>
    /// CalcSavedCreaturePlaces' reader: hang what was carried, then
    /// realign the places up to six in parent-local space.
    /// </summary>
    public void Restore(int mon, IReadOnlyList<short> kinds)
    {
        // At most 28 places and never past the list; 0 means nothing was carried at that place.
        for (var place = 0; place < SavedPlaces && place < kinds.Count; place++)
        {
            var item = kinds[place];
            if (item == 0) continue;
            Hang(mon, place, item);
            if (place > LastStuckPlace) continue;
            // Read after Hang so the new part is seen. If Hang dropped the item, the part is null
            // and nothing is realigned.
            var body = _seams.CreatureBody(mon);
            var part = body?.Parts[place];
            var att = part?.Attachments;
            if (att != null) att.SetOrigin(part, 0);
        }
    }
}
