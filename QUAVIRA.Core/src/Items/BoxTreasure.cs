using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Items;

/// <summary>Fills a chest or a crate with the swag of an item-treasure record. Each drawn item may be swapped for a second, dearer draw when the opener's willpower roll or backup trait allows it, and a share line hands out experience divided over the party.</summary>
public sealed class BoxTreasure(
    IReadOnlyList<ItemKind> kinds,
    LevelObjects objects,
    Party party,
    CharacterSheet sheet,
    TreasureRules treasure,
    ItemMaker maker,
    WorldItems world,
    Experience experience,
    GameRandom random,
    ITrapSeams seams)
{
    /// <summary>The placement radius of the items a chest casts off.</summary>
    private const int ChestRadius = 96;

    /// <summary>
    /// The extension value every placed chest or crate item is tagged with.
    /// </summary>
    private const int TreasureExtension = 0;

    /// <summary>Per-roll chance of a second, dearer item (one in three).</summary>
    private const int SecondChance = 3;

    /// <summary>A chest's swag is placed this far above the box.</summary>
    private const double ChestLift = 576;

    /// <summary>Tall chests place their swag higher still.</summary>
    private const double TallChestLift = 336;

    /// <summary>Object data value of the tall chest.</summary>
    private const int TallChest = 168;

    /// <summary>A crate's cast height.</summary>
    private const float CrateLift = 16;

    /// <summary>
    /// Subtracted from the crate model's reach to get the spread radius: a reach of 100 gives 36,
    /// and any reach under 64 clamps to 0.
    /// </summary>
    private const float CrateReachLess = -64f;

    private const short SharesExperience = 4;

    /// <summary>Fill the chest tagged <paramref name="tag"/> with the swag of item-treasure record <paramref name="record"/> (0 or less draws nothing and hides the lid). <paramref name="member"/> is the opener. Missing boxes are quiet no-ops.</summary>
    public void FillChest(int member, int tag, int record)
    {
        var tagRef = ObjectRef.Of(tag);
        int slot = tagRef.Index;
        if (objects[slot] is not { } box)
        {
            return;
        }

        // The animation and sound play before the record check, so an empty record still opens the
        // box visibly.
        seams.OpenAnimation(slot);
        seams.OpenSound(slot);
        if (record <= 0)
        {
            seams.HideLid(slot);
            return;
        }

        Vec3 baseP = box.Place;
        baseP.Y = (float)(box.Place.Y + ChestLift);
        Vec3 at = baseP;
        // A tall chest stacks its lift on the chest lift, putting swag 576 + 336 = 912 above the
        // box.
        if (objects.Data[slot] == TallChest)
        {
            baseP = at;
            baseP.Y = (float)(at.Y + TallChestLift);
            at = baseP;
        }

        Fill(member, record, kind =>
        {
            int placed = world.Box(kind, at, box.Turn, ChestRadius);
            // Only a placed item gets the extension, because -1 means the world placed nothing.
            if (placed != -1)
            {
                seams.AddExtension(slot, placed, TreasureExtension);
            }
        });
    }

    /// <summary>Fill the crate tagged <paramref name="tag"/> with the swag of item-treasure record <paramref name="record"/>: items are put at height 16 within the crate's reach. Missing crates are quiet no-ops.</summary>
    public void FillCrate(int member, int tag, int record)
    {
        int slot = ObjectRef.Of(tag).Index;
        if (objects[slot] is not { } box)
        {
            return;
        }

        int radius = (int)(box.ModelReach + CrateReachLess);
        if (radius < 0)
        {
            radius = 0;
        }

        Vec3 at = box.Place;
        Fill(member, record, kind =>
        {
            int placed = world.Put(kind, at, CrateLift, radius, TreasureExtension, null);
            // Only a placed item gets the extension, because 0 means the world placed nothing.
            if (placed != 0)
            {
                seams.AddExtension(slot, placed, TreasureExtension);
            }
        });
    }

    private void Fill(int member, int record, Action<int> place)
    {
        IReadOnlyList<TreasureEntry> list = seams.TreasureRecord(record);
        // Lucky on a roll of 0-99 below willpower, so willpower 30 gives a 30% chance.
        bool lucky = random.Next(100) < party[member].Willpower;
        // Trait 53 forces the second-prize try whatever the willpower roll gave.
        if (sheet.TraitUsable(member, 53)) // takes backup
        {
            lucky = true; // backup, always tries for a second prize
        }

        foreach (TreasureEntry line in list)
        {
            // Chance is a percentage, so 0 never passes and 100 or more always does. Kind-0 lines
            // are skipped before any roll is spent.
            if (line.Kind == 0 || random.Next(100) >= line.Chance)
            {
                continue;
            }

            switch (line.Kind)
            {
                case 1: // random item
                case 2: // named item
                    Place(Dearer(() => maker.Roll(Dice(line)), lucky), place);
                    break;

                case 3: // treasure lists
                    Place(Dearer(() => treasure.FromLists(line.Values, line.ChanceFirst, line.ChanceSecond), lucky), place);
                    break;

                case 4: // experience share
                    // The rolled amount is experience handed to the party as a share.
                    experience.Share(maker.Roll(Dice(line)), member, true);
                    break;
            }
        }
    }

    private static Dice Dice(TreasureEntry line)
    {
        // Values hold count, sides and bonus in that order.
        return new Dice(line.Values[0], line.Values[1], line.Values[2]);
    }

    private static void Place(int kind, Action<int> place)
    {
        // Kind 0 means the draw produced nothing, so nothing is placed.
        if (kind != 0)
        {
            place(kind);
        }
    }

    /// <summary>The backup path's second chance: a second roll off the same well; kept if it's a real, dearer item.</summary>
    private int Dearer(Func<int> draw, bool lucky)
    {
        int first = draw();
        // The second draw happens on one roll in three and consumes its own randomness.
        if (lucky && random.Next(SecondChance) == 0)
        {
            int second = draw();
            // On equal prices the first draw stays.
            if (second != first && kinds[second].Price > kinds[first].Price) // a real, dearer item
            {
                return second;
            }
        }

        return first;
    }
}
