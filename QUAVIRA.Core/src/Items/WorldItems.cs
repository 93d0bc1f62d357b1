using QUAVIRA.Core.Fight;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.World;
namespace QUAVIRA.Core.Items;

// The ground pile and the dropping engine: laying items down, dropping
// a dead creature's items or clearing the dropped ones away (WW #59)
public sealed class WorldItems
{
    // kind 196 is marked as not solid when dropped; kind 850 is never
    // cleared from the ground
    private const int NotSolidKind = 196;
    private const int StatueKind = 850;

    // kind 118 stays off the ground list while spoke two is set
    private const int SpokeTwoKind = 118;
    private const int SpokeTwo = 2;
    // the kind flag of a quest item, never listed on the ground nor cleared from it
    private const short QuestFlag = 0x0001;
    public const int ListSize = 512;
    public const int NotBoxed = -1;
    private const int FreeEntry = -1;
    private const int Angles = 1024;
    private const int AngleMask = 1023;
    private const int DropMode = 2;
    private const int DropRadius = 512;
    private const float DropLift = 256f;
    private const float GroundLift = 128f;
    private const float LeaveDistance = 18432f;
    public int PurgeIndex;
    public int Spoke;
    private const int FirstBag = 50;

    // the highest attach place an arrow drop empties
    private const int LastArrowPlace = 6;
    private readonly IReadOnlyList<ItemKind> kinds;
    private readonly LevelObjects objects;
    private readonly Creatures.CreatureTable creatures;
    private readonly Characters.Party party;
    private readonly ObjectWorld world;
    private readonly TrigTables trig;
    private readonly GameRandom random;
    private readonly IWorldItemSeams seams;

    public WorldItems(IReadOnlyList<ItemKind> kinds, LevelObjects objects, Creatures.CreatureTable table, Characters.Party party, ObjectWorld world, TrigTables trig, GameRandom random, IWorldItemSeams seams)
    {
        this.kinds = kinds;
        this.objects = objects;
        creatures = table;
        this.party = party;
        this.world = world;
        this.trig = trig;
        this.random = random;
        this.seams = seams;
        // Every one of the 512 entries starts free, and the list never grows past that size.
        List = [.. Enumerable.Repeat(FreeEntry, ListSize)];
    }

    // the loaded map's ground pile: 512 level array slots, each holding
    // a dropped item's slot or FreeEntry (WW_AddItemListLevel)
    public int[] List { get; }

    // (WW_DelItemListLevel + WW_SetupLevel's fill)
    public void ClearList()
    {
        Array.Fill(List, FreeEntry);
        PurgeIndex = 0;
    }

    // a dropped item goes to the first empty slot, unless it is a quest
    // item or kind 118 while spoke two is set (WW_AddItemListLevel)
    public void AddToList(int slot)
    {
        int kind = objects.Data[slot];
        // && binds tighter than ||, so the spoke test only limits kind 118, and quest items are
        // refused at any spoke. Quest items dropped by DropRequired therefore never reach the
        // list.
        if ((kinds[kind].Flags & QuestFlag) != 0 || kind == SpokeTwoKind && Spoke == 2)
        {
            return;
        }
        // When all 512 entries are taken, the item still lies in the world but is not listed, so
        // Purge never clears it.
        int free = Array.IndexOf(List, FreeEntry);
        if (free >= 0)
        {
            List[free] = slot;
        }
    }

    public void RemoveFromList(int slot)
    {
        // The scan goes on after a match, so every entry holding the slot is freed.
        for (int i = 0; i < ListSize; i++)
        {
            if (List[i] == slot)
            {
                List[i] = FreeEntry;
            }
        }
    }

    // clear up to count dropped items, round robin over the list; a
    // quest item or the statue kind only leaves the list, and an item
    // close to a living or the active party member stays (WW #59)
    public void Purge(int count, int activeMember)
    {
        // Runs exactly count times. With 3 the count goes 2, 1, 0, and -1 ends the loop; with 0
        // nothing is tested.
        while ((count -= 1) != -1)
        {
            // The index moves before the read, so after ClearList entry 1 is tested first and
            // entry 0 last of each round. The position carries over between calls.
            PurgeIndex = (PurgeIndex + 1) % ListSize;
            int slot = List[PurgeIndex];
            // A free entry, or one whose object is gone, uses up one of the count and is left as
            // it is.
            if (slot == FreeEntry || objects[slot] is null)
            {
                continue;
            }
            bool clear = true;
            int kind = objects.Data[slot];
            if ((kinds[kind].Flags & QuestFlag) != 0 || kind == StatueKind)
            {
                RemoveFromList(slot);
                clear = false;
            }
            // Only creature slots 0 through 5 are tested. Once one member keeps the item, the rest
            // are skipped.
            for (int member = 0; clear && member < LastArrowPlace; member++)
            {
                Physics.Creature creature = creatures[member];
                if (creature.InUse == 0)
                {
                    continue;
                }
                // The active member keeps nearby items even while dead; other members keep them
                // only while their death state is 0. A member not in use keeps nothing.
                if ((member == activeMember || creature.DeathState == 0)
                    && X87.BitsBelow(PartyOrders.Distance(creature.Position, objects[slot].Place), LeaveDistance))
                {
                    clear = false;
                }
            }
            if (clear)
            {
                seams.RemoveObject(slot);
            }
        }
    }

    // lays an item at a random point in the outer half of the radius,
    // lifted over the spot; inside an area it collides and may float on
    // lava, elsewhere it rests no lower than the ground
    public int Put(int kind, Vec3 at, float lift, int radius, int mode, Fight.InventoryItem instance)
    {
        // A result of 0 means nothing was placed, and Drop tests for it before listing.
        if (!seams.MayPlace() || kinds[kind].Model <= 0)
        {
            return 0;
        }
        // The mask keeps the angle inside the 1024 steps of the trig tables.
        int angle = random.Next(Angles) & AngleMask;
        int half = radius / 2;
        // With the 512 drop radius, half is 256, so the spread starts at 256 and a dropped item
        // never lands right on the spot.
        int spread = random.Next(half) + half;
        Vec3 position = new(
            (float)((double)spread * trig.Sine(angle) + at.X),
            (float)((double)at.Y + lift),
            (float)((double)spread * trig.Cosine(angle) + at.Z));
        bool lava = false;
        // The area is looked up at the drop spot, not at the scattered point; Collide then runs
        // from the spot to the point.
        int area = seams.Areas.AreaAt(at);
        if (area != -1)
        {
            position = seams.Collide(at, position);
            lava = seams.FloatsOnLava(area, ref position);
        }
        else
        {
            float ground = seams.GroundHeight(position, GroundLift);
            // Written as a negation so that a NaN height also snaps to the ground.
            if (!(position.Y >= ground))
            {
                position = position with { Y = ground };
            }
        }
        Vec3 turn = new(0f, random.Next(Angles), 0f);
        int slot = seams.CreateItemObject(kind, position, turn, mode);
        if (kind == NotSolidKind || lava)
        {
            seams.MarkDropped(slot, kind == NotSolidKind, lava);
        }
        // Coins, stock, loot and quest drops pass null here and keep no instance.
        if (instance is not null)
        {
            seams.KeepInstance(slot, instance);
        }
        seams.NewItem(slot);
        return slot;
    }

    // Put + lift + drop list + instance (WW op 7C mode 2)
    public int Drop(int kind, Vec3 at, int radius, Fight.InventoryItem instance)
    {
        int slot = Put(kind, at, DropLift, radius, DropMode, instance);
        if (slot != 0)
        {
            AddToList(slot);
        }
        return slot;
    }

    // an item scattered around a box with random turns, settled a
    // quarter turn to either side of the box's yaw (WW op 7C mode 1)
    public int Box(int kind, Vec3 at, Vec3 boxTurn, int radius)
    {
        // Unlike Put, a refusal here returns NotBoxed (-1), not 0.
        if (!seams.MayPlace() || kinds[kind].Model <= 0)
        {
            return NotBoxed;
        }
        int angle = random.Next(Angles) & AngleMask;
        // The spread covers the full radius from zero, so a boxed item may land right on the spot.
        int spread = random.Next(radius);
        // A height of exactly 0 is raised to 1.
        float y = at.Y == 0 ? 1 : at.Y;
        Vec3 position = new((float)((double)spread * trig.Sine(angle) + at.X), y, (float)((double)spread * trig.Cosine(angle) + at.Z));
        float twist = random.Next(256) - 128;
        // 256 of the 1024 steps is a quarter turn, so the item faces the box's yaw plus 256 or
        // plus 768. With a yaw of 100 that is 356 or 868, before the jitter below.
        double turned = random.Next(2) != 0 ? boxTurn.Y + 256d : boxTurn.Y + 768d;
        float yaw = (float)(random.Next(128) + turned - 64);
        float roll = random.Next(128) - 64;
        Vec3 finalTurn = new(twist, yaw, roll);
        int slot = seams.CreateItemObject(kind, position, finalTurn, 0);
        seams.SettleBoxed(slot, position, finalTurn);
        // Boxed items are never put on the ground list, so Purge never clears them.
        seams.NewItem(slot);
        return slot;
    }

    // the dead monster's coins, each bag the tier above the highest
    // floor the purse passes, one bag at a time until the purse is empty
    // (WW_NpcGoldItem)
    public void NpcGold(int mon)
    {
        int gold = seams.NpcGold(mon);
        if (gold <= 0)
        {
            return;
        }
        do
        {
            // Floor i means the purse is over BagFloors[i] and at most the next floor. The bag
            // takes BagTakes[i + 1], which equals that next floor, so one bag empties any purse up
            // to 5000. For example, 40 passes 15 and 25, drops kind 52 and takes 50. Only purses
            // over 5000 need more bags, at 10000 each: 12000 drops kind 59, and the 2000 left
            // drops kind 57.
            int floor = LastFloorPassed(gold);
            int kind, take;
            if (floor >= 0)
            {
                kind = FirstBag + floor + 1;
                take = BagTakes[floor + 1];
            }
            else
            {
                // A purse of 15 or less passes no floor and drops kind 50 for 15.
                kind = FirstBag;
                take = BagTakes[0];
            }
            gold -= take;
            if (gold < 0)
            {
                gold = 0;
            }
            // The purse is lowered before the drop, so it shrinks even when Drop places nothing.
            seams.SetNpcGold(mon, gold);
            Drop(kind, FeetAndHeight(mon), DropRadius, null);
        }
        while (gold > 0);
    }

    private static int LastFloorPassed(int gold)
    {
        int floor = -1;
        for (int i = 0; i < BagFloors.Length; i++)
        {
            // The floors rise, so the last one passed is the highest.
            if (gold > BagFloors[i])
            {
                floor = i;
            }
        }
        return floor;
    }

    private static ReadOnlySpan<int> BagFloors => [15, 25, 50, 100, 250, 500, 1000, 2500, 5000];
    private static ReadOnlySpan<int> BagTakes => [15, 25, 50, 100, 250, 500, 1000, 2500, 5000, 10000];

    private Vec3 FeetAndHeight(int mon)
    {
        Vec3 feet = creatures[mon].Position;
        return feet with { Y = feet.Y + seams.ModelHeight(mon) };
    }

    // the dead creature's own items out, attachments first, then an
    // npc's gold and stock or a monster's loot, then the weapon reset
    // (WW_DefaultDie6)
    public void CreatureTreasure(int mon)
    {
        if (!seams.MayPlace())
        {
            return;
        }
        // Every attach place drops here, not only places 0 through 6 as in DropArrows.
        for (int place = 0; place < seams.AttachPlaces(mon); place++)
        {
            DropAttached(mon, place);
        }
        // The point is read once, after the attachments drop, so all stock or loot scatters around
        // the same spot.
        Vec3 at = FeetAndHeight(mon);
        Physics.Creature creature = creatures[mon];
        // A nonzero species marks an npc.
        if (creature.Species != 0)
        {
            NpcGold(mon);
            for (int i = 0; i < creature.NpcStock.Length; i++)
            {
                if (creature.NpcStock[i] > 0)
                {
                    Drop(creature.NpcStock[i], at, DropRadius, null);
                    // Clearing the entry keeps a later call from dropping the item again.
                    creature.NpcStock[i] = 0;
                    creature.NpcPrices[i] = 0;
                }
            }
        }
        else
        {
            for (int i = 0; i < creature.Loot.Length; i++)
            {
                if (creature.Loot[i] > 0)
                {
                    Drop(creature.Loot[i], at, DropRadius, null);
                    creature.Loot[i] = 0;
                }
            }
        }
        seams.ResetWeapon(mon);
    }

    // an item attached to a creature at a place drops at a random angle
    // and goes on the ground list (WW_DropArrow)
    private void DropAttached(int mon, int place)
    {
        if (seams.Attached(mon, place))
        {
            int flying = seams.DropAttached(mon, place, random.Next(Angles));
            AddToList(flying);
            seams.Detached(mon, place, flying);
        }
    }

    // drops what a creature has attached at places 0 through 6
    // (WW_OF_6F0)
    public void DropArrows(int mon)
    {
        for (int place = 0; place < seams.AttachPlaces(mon) && place <= LastArrowPlace; place++)
        {
            DropAttached(mon, place);
        }
    }

    // drops only the quest items out of a creature's stock or loot
    // (WW_DropMapReqObj)
    public void DropRequired(int mon)
    {
        if (!seams.MayPlace())
        {
            return;
        }
        Vec3 at = FeetAndHeight(mon);
        Physics.Creature creature = creatures[mon];
        bool npc = creature.Species != 0;
        // The creature's own array is written, so dropped entries are cleared in the creature
        // itself.
        short[] source = npc ? creature.NpcStock : creature.Loot;
        for (int i = 0; i < source.Length; i++)
        {
            short kind = source[i];
            if (kind > 0 && (kinds[kind].Flags & QuestFlag) != 0)
            {
                Drop(kind, at, DropRadius, null);
                source[i] = 0;
                if (npc)
                {
                    // Only npcs have a price array to clear.
                    creature.NpcPrices[i] = 0;
                }
            }
        }
    }

    // is an item held by a party member in use or lying among the
    // level's objects (WW_CheckItem)
    public bool Exists(int kind)
    {
        foreach (int member in world.Party)
        {
            // Party members not in use are skipped even if they carry the kind.
            if (creatures[member].InUse != 0 && Inventory.Find(party[member], kind) >= 0)
            {
                return true;
            }
        }
        for (int slot = objects.First; slot < objects.End; slot++)
        {
            LevelObject obj = objects[slot];
            if (obj is not null && obj.IsItem && objects.Data[slot] == kind)
            {
                return true;
            }
        }
        return false;
    }
}
