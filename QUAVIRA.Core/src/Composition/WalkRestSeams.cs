using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
namespace QUAVIRA.Core.Composition;

/// <summary>Walk's out-of-camp seams.</summary>
public sealed class WalkRestSeams : IPartyRestSeams
{
    private Func<Damage> _damage;
    private WalkInventory _inventory;
    private TorchLights _torches;
    private Func<ItemUse> _itemUse;
    private Func<uint> _worldSeconds;

    public WalkRestSeams(Func<Damage> damage, WalkInventory items, TorchLights torches, Func<ItemUse> itemUse,
        Func<uint> worldSeconds)
    {
        _damage = damage;
        _inventory = items;
        _torches = torches;
        _itemUse = itemUse;
        _worldSeconds = worldSeconds;
    }

    public Action? FountainMinute { get; set; }

    /// <summary>
    /// Unset, the fountain tick does nothing.
    /// </summary>
    public void Fountains() => FountainMinute?.Invoke();

    /// <summary>The burned-out torch decrements the carrier's quantity: if the wield tick takes it
    /// the half-burned torch comes out of the pack and the carried total follows.</summary>
    public void DrainTorches(int member)
    {
        // This assumes the member has a record. A null entry throws here.
        var carrier = _inventory.Members[member]!;
        var torch = carrier.Items[67];
        // An empty slot (Id 0) is not looked up in Kinds and passes category 0.
        short category = torch.Id == 0 ? (short)0 : _inventory.Kinds[torch.Id].Category;
        // Removal and the recount are callbacks that run at Drain's choice. The carried total is
        // recomputed from the pack after the removal.
        _torches.Drain(member, torch, category, () => _inventory.Inventory.Remove(member, 67),
            () => carrier.Carried = (short)_inventory.Inventory.Load(carrier));
    }

    /// <summary>
    /// The world clock is read on every call.
    /// </summary>
    public int WornItems(int member, int minute) => _itemUse().WornTick(member, minute, _worldSeconds());

    private const int BleedOutDamage = 1000, NoOne = -1;

    /// <summary>BleedOut: damage of 1000, far past any hit point.</summary>
    public void BleedOut(int member) => _damage().Hurt(member, BleedOutDamage, NoOne, NoOne, NoOne);

    public WalkMessages? Messages { get; set; }

    /// <summary>Says the vampire line for a member, dead or not.</summary>
    public void VampireLine(int member, bool dead)
        => Messages?.Send([Messages.Say.Vampire(member, dead)]);

    public void Told(int member, bool localPlayers)
    { }
}
