using QUAVIRA.Core.Creatures;
namespace QUAVIRA.Core.Composition;

/// <summary>Walk's regrowth seams over the creature attachments: a place must be empty before an
/// item is hung on it.</summary>
public sealed class WalkRegrowSeams : IRegrowSeams
{
    private CreatureAttachments _attachments;
    public WalkRegrowSeams(CreatureAttachments attachments) { _attachments = attachments; }

    public bool PlaceEmpty(int mon, int place) => _attachments.Empty(mon, place);

    public void Hang(int mon, int place, int item) => _attachments.Hang(mon, place, item);

    /// <summary>
    /// Nothing is reported when an item is attached. The attaching itself happens in Hang.
    /// </summary>
    public void TellAttached(int mon, int item, int place)
    { }
}
