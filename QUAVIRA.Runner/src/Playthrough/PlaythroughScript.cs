using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using QUAVIRA.Content;
using QUAVIRA.Content.Saves;
using QUAVIRA.Core;
using QUAVIRA.Core.Atmosphere;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.World;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Screens;
using QUAVIRA.Runner.Walk;
using ScreenElement = QUAVIRA.HostApi.ScreenElement;

namespace QUAVIRA.Runner.Playthrough;

/// <summary>
/// The whole game as frames, for the test of the game from its start to its end.
/// The pointer travels over the shipped screens and the scene, as the player's would.
/// </summary>
public sealed class PlaythroughScript
{
    private const float ViewLeft = 100f;
    private const float ViewRight = 540f;
    private const float ViewBottom = 374f;
    private const float ViewMargin = 24f;
    private const float NearestDepth = 128f;
    private const double FacingAngle = 0.25;
    private const int MostFacingFrames = 200;
    private const float CreatureLift = 500f;
    private const float PropLift = 150f;
    private const float ItemLift = 40f;
    /// <summary>
    /// Every turn advances the clock by 45 ms, so the 6000-turn walk limit is 4.5 minutes of game
    /// time.
    /// </summary>
    public const uint FrameMs = 45u;
    private const int ShowTurns = 40;
    private const PointerButtons Click = PointerButtons.LeftPressed | PointerButtons.LeftHeld;

    /// <summary>The step a driver failure names.</summary>
    public string Step { get; private set; } = "start";

    /// <summary>Every line the driver recorded, in order.</summary>
    public List<string> Log { get; } = [];

    private readonly PlaythroughView _view;
    private readonly IEnumerator<FrameInput> _turns;
    private uint _frame;
    private short _x, _y;

    public const string GateStep = "the gate";
    public const string PartyStep = "the party";
    private const int ViewStep = 6;
    private const int TurnsPerScroll = 3;
    private const int MostScrolls = 70;

    public PlaythroughScript(PlaythroughView view, int members = 6)
    {
        _view = view;
        // Six is the most, because creation reads _made by the member's number and _made holds six
        // members.
        _members = Math.Clamp(members, 1, 6);
        // Nothing of the view is touched here; the first Next starts the main menu.
        _turns = Steps().GetEnumerator();
    }

    /// <summary>True once all the turns are played.</summary>
    public bool Done { get; private set; }

    /// <summary>The next turn of the script, an idle one once all are played.</summary>
    public FrameInput Next()
    {
        // Once Done, MoveNext is never called again, so "done" is noted once and every later call
        // gets an idle turn.
        if (!Done && !_turns.MoveNext())
        {
            Done = true;
            Note("done", "the whole game played");
        }
        return Done ? Idle() : _turns.Current;
    }

    /// <summary>
    /// Each section is an iterator, so its body runs only when the turns reach it; the town, the
    /// walk and the screens it reads are those of that moment, not of the constructor.
    /// </summary>
    private IEnumerable<FrameInput> Steps() =>
        MainMenu().Concat(MakeTheParty())
            .Concat(TheTown()).Concat(OutOfTheGate())
            .Concat(TheWorld()).Concat(SaveQuitAndLoad())
            .Concat(BackToTown());

    /// <summary>Names what the driver is doing and traces it, so a failure can be read.</summary>
    private void Begin(string step)
    {
        Step = step;
        // The step goes to Noted and Began only; Log holds just what Note records.
        Noted?.Invoke($"[{_frame}] {step}");
        Began?.Invoke(step);
    }

    /// <summary>Every step the driver begins.</summary>
    public System.Action<string>? Began { get; set; }

    /// <summary>Records what one step of the driver did, under the step it belongs to.</summary>
    private void Note(string step, string what)
    {
        Log.Add($"{step}: {what}");
        Noted?.Invoke(Log[^1]);
    }

    /// <summary>Every line the driver records, as the driver records it.</summary>
    public System.Action<string>? Noted { get; set; }

    /// <summary>
    /// What failed, under the step that asked, and what the player would have seen at
    /// the moment: the screen's kind, its picture set, and the words the screen shows.
    /// </summary>
    private PlaythroughBreak Break(string what) =>
        new(Step, $"{what} (the {_view.Screen.Kind} screen, picture set {_view.Screen.PictureSet}: {Shown()})");

    /// <summary>The words the current screen's elements show, by their commands.</summary>
    private string Shown()
    {
        ScreenFrame screen = _view.Screen;
        List<string> words = [];
        foreach (ScreenElement element in screen.ElementSpan)
            words.Add($"{ScreenCommandNames.Of(screen.Kind, element.Command)} {element.Argument}");
        return words.Count == 0 ? "no elements" : string.Join(", ", words);
    }

    /// <summary>A turn with nothing pressed, keeping where the cursor stays.</summary>
    private FrameInput Idle() => At(_x, _y, PointerButtons.None);

    /// <summary>The input of one turn at a place, with the frame the running clock advances by.</summary>
    private FrameInput At(short x, short y, PointerButtons buttons,
        string typed = "", WalkButtons held = WalkButtons.None, int pick = -1)
    {
        _x = x;
        _y = y;
        // The frame is counted before the turn is made, so the first turn is frame 1, and _frame
        // always equals the turns handed out. WalkThrough measures its walks by it.
        return new FrameInput(++_frame, FrameMs, (ushort)held, x, y, pick)
        {
            Pointer = buttons,
            Typed = TypedKeys.Of(typed),
        };
    }

    /// <summary>A click: the button down in one turn, open in the next, as the pointer does.</summary>
    private IEnumerable<FrameInput> ClickAt(short x, short y)
    {
        // The down turn carries the left press and hold together; the next turn releases both.
        yield return At(x, y, Click);
        yield return At(x, y, PointerButtons.None);
    }

    /// <summary>Typed words over an idle turn: each key is read once, in the turn it was pressed.</summary>
    private IEnumerable<FrameInput> Type(string text)
    {
        // The keys ride one turn only and an idle turn follows, so the text is not read twice.
        yield return At(_x, _y, PointerButtons.None, typed: text);
        yield return Idle();
    }

    /// <summary>Turns until a condition holds, failing when it never does.</summary>
    private IEnumerable<FrameInput> Until(System.Func<bool> condition, int most, string waitingFor)
    {
        // The condition is checked each time a turn is asked for; where it already holds, no turn
        // is yielded. After `most` idle turns it fails with the step's name.
        for (int waited = 0; !condition(); waited++)
        {
            if (waited >= most)
                throw Break($"{waitingFor} not seen in {most} turns");
            yield return Idle();
        }
    }

    /// <summary>The first element of a screen with a command, by argument when one is wanted.</summary>
    private ScreenElement? Element(string command, int argument = -1)
    {
        ScreenFrame screen = _view.Screen;
        foreach (ScreenElement element in screen.ElementSpan)
            if (ScreenCommandNames.Of(screen.Kind, element.Command) == command
                && (argument < 0 || element.Argument == argument))
                return element;
        return null;
    }

    /// <summary>The arguments of the elements with a command, in the order drawn.</summary>
    private List<int> Arguments(string command)
    {
        ScreenFrame screen = _view.Screen;
        List<int> arguments = [];
        foreach (ScreenElement element in screen.ElementSpan)
            if (ScreenCommandNames.Of(screen.Kind, element.Command) == command)
                arguments.Add(element.Argument);
        return arguments;
    }

    /// <summary>Waits for an element, clicks its middle, then lets the screen settle.</summary>
    private IEnumerable<FrameInput> Press(string command, int argument = -1, int quiet = 2)
    {
        // Up to 40 idle turns for the element to show. An argument of -1 takes the first element
        // of the command.
        for (int waited = 0; Element(command, argument) is null; waited++)
        {
            if (waited >= 40)
                throw Break($"no element {command} {argument} on the {_view.Screen.Kind} screen ({_view.Screen.PictureSet})");
            yield return Idle();
        }
        // Looked up again after the wait, since the element's box is only known on the screen that
        // now shows.
        ScreenElement element = Element(command, argument)!.Value;
        foreach (FrameInput frame in ClickAt((short)((element.Left + element.Right) / 2),
            (short)((element.Top + element.Bottom) / 2))) yield return frame;
        for (int waited = 0; waited < quiet; waited++) yield return Idle();
    }

    /// <summary>Where a tagged thing of the scene stands, lifted to where it is clicked; null where it is gone.</summary>
    private Vec3? PlaceOf(uint tag)
    {
        WalkWorld world = Walk.World;
        if ((tag & EntityTag) != 0)
        {
            // Unpacks ClickSwitch's entity tag: bits 16 to 30 are the bsp, the low 16 bits the
            // entity id.
            int bsp = ((int)tag >>> BspShift) & 0x7FFF;
            if (world.Events?.Doors.TryGetValue(bsp, out BspEntities entities) != true)
                return null;
            // The entity is matched on the low 16 bits only, the same bits the tag carries.
            BspEntity? entity = entities.Entities.FirstOrDefault(e => (e.EntityId & 0xFFFF) == (tag & 0xFFFF));
            if (entity is null || entity.Model >= entities.Models.Length)
                return null;
            PlacedModel model = entities.Models[entity.Model];
            // The clicked point is the middle of the model's box, its bounds scaled by 16 from the
            // bsp's origin.
            return new Vec3(
                entities.Origin.X + (model.Mins.X + model.Maxs.X) / 2f * 16f,
                entities.Origin.Y + (model.Mins.Y + model.Maxs.Y) / 2f * 16f,
                entities.Origin.Z + (model.Mins.Z + model.Maxs.Z) / 2f * 16f);
        }
        ObjectRef reference = ObjectRef.Of((int)tag);
        if (reference.IsItem)
        {
            if (!world.ItemObjects.Exists(reference.Index))
                return null;
            Vec3 place = world.ItemObjects.Objects[reference.Index].Place;
            place.Y = world.ItemObjects.Objects[reference.Index].Place.Y + ItemLift;
            return place;
        }
        WorldObject? thing = reference.IsCreature
            ? world.World.CreatureObjects.GetValueOrDefault(reference.Index)
            : world.World.TerrainObjects.GetValueOrDefault(reference.Index);
        if (thing is null)
            return null;
        Vec3 position = thing.Position;
        position.Y = thing.Position.Y + (reference.IsCreature ? CreatureLift : PropLift);
        return position;
    }

    /// <summary>The screen point a place of the scene is drawn at, null where it is behind or off the view.</summary>
    private (short x, short y)? ScreenPoint(Vec3 at)
    {
        // Null where nearer than 128 or outside the view less its margin: x from 124 to 516, y
        // from 24 to 350.
        Vec3 view = Rain.ToView(Walk.World.Camera, at);
        if (view.Z < NearestDepth)
            return null;
        (float x, float y) = Rain.Project(view);
        if (x < ViewLeft + ViewMargin || x > ViewRight - ViewMargin || y < ViewMargin || y > ViewBottom - ViewMargin)
            return null;
        return ((short)MathF.Round(x), (short)MathF.Round(y));
    }

    /// <summary>The angle of a place off the view's heading.</summary>
    private double AngleTo(Vec3 at)
    {
        Vec3 view = Rain.ToView(Walk.World.Camera, at);
        // Zero is straight ahead; Face and Steer turn right where the angle is positive.
        return Math.Atan2(view.X, view.Z);
    }

    /// <summary>Turns until a place is ahead and shows in the view.</summary>
    private IEnumerable<FrameInput> Face(Vec3 at)
    {
        // The place must be within 0.25 of the heading and also inside the view's margins; 200
        // turns at most.
        for (int turned = 0; Math.Abs(AngleTo(at)) > FacingAngle || ScreenPoint(at) is null; turned++)
        {
            if (turned >= MostFacingFrames)
                throw Break($"the place {at.X:F0}, {at.Y:F0}, {at.Z:F0} does not show in the view (angle {AngleTo(at):F2})");
            yield return At(_x, _y, PointerButtons.None,
                held: AngleTo(at) > 0 ? WalkButtons.TurnRight : WalkButtons.TurnLeft);
        }
    }

    /// <summary>Faces a thing of the scene and uses it where it is drawn.</summary>
    private IEnumerable<FrameInput> ClickOn(int pick)
    {
        uint tag = Walk.Scene.TagOf(pick);
        Vec3 at = PlaceOf(tag) ?? throw Break($"the thing of pick {pick} (tag {tag:X8}) has no place");
        foreach (FrameInput frame in Face(at)) yield return frame;
        (short x, short y) = ScreenPoint(at).Value;
        // The use key is held with the pick, the pointer at the thing's drawn point.
        yield return At(x, y, PointerButtons.None, held: WalkButtons.Use, pick: pick);
        yield return Idle();
    }

    /// <summary>
    /// The steered member is read by its index in the records.
    /// </summary>
    private PartyMember Steered() => Town.Party.Records[Town.Party.Steered];

    private IEnumerable<FrameInput> TheTown()
    {
        Begin("the guide");
        // Read before the wait, since the wait ends with the guide gone.
        bool guided = Town.Guide is not null;
        foreach (FrameInput frame in Until(() => Town.Guide is null, GuideTurns, "the guide's scene's end")) yield return frame;
        Note(Step, guided ? "the guide's scene played to its end" : "no guide's scene");

        foreach (FrameInput frame in Shop()) yield return frame;
    }

    /// <summary>
    /// The pawn shop where the town has one, the armory where it has none: buys an item,
    /// finds it in the steered member's pack, sells it back, then the guild, and leaves.
    /// </summary>
    private IEnumerable<FrameInput> Shop()
    {
        Begin("the shop");
        // The pawn shop is chosen where the current view samples it or any of the town's 64 map
        // frames does.
        bool pawn = SpotPoint(TownSpotKind.Shop, PawnShopSpot) is not null || CanTurnTo(PawnShopSpot);
        ShopBalls balls = pawn ? PawnBalls : ArmoryBalls;

        foreach (FrameInput frame in Enter(TownSpotKind.Shop, pawn ? PawnShopSpot : ArmorySpot,
            () => Town.Building is not null).Concat(Quiet())) yield return frame;
        foreach (FrameInput frame in Until(() => Arguments("Ball").Contains(balls.Exit),
            TalkTurns, "the shop's main screen")) yield return frame;
        // Kept so BackToMain and Guild know the main screen when they see it again.
        _shopMain = _view.Screen.PictureSet;
        Note(Step, pawn ? "the pawn shop" : "the armory (the town has no pawn shop)");

        PartyMember steered = Steered();
        int gold = steered.Gold;
        // The pack's ids slot by slot before the buy; the bought item is the first slot whose id
        // changed to a non-zero one.
        short[] carried = steered.Items.Select(item => item.Id).ToArray();

        // Buy: the shop's buy ball, then the first item of its list.
        foreach (FrameInput frame in Press("Ball", balls.Buy).Concat(Quiet())) yield return frame;
        int ListStart = Arguments("Item").FirstOrDefault(-1);
        if (ListStart < 0) throw Break("the buy screen lists nothing");
        foreach (FrameInput frame in Press("Item", ListStart).Concat(Quiet())) yield return frame;

        int found = Enumerable.Range(0, carried.Length)
            .FirstOrDefault(slot => steered.Items[slot].Id != carried[slot] && steered.Items[slot].Id != 0, -1);
        if (found < 0)
            throw Break($"nothing new in the steered member's pack after the buy ({gold} gold, {steered.Gold} after)");
        short bought = steered.Items[found].Id;
        Note(Step, $"bought item {bought} for {gold - steered.Gold} gold");

        // Sell: the ball back to the main screen, the sell ball, the item just bought.
        foreach (FrameInput frame in Press("Ball", balls.ListDone).Concat(BackToMain())
            .Concat(Press("Ball", balls.Sell)).Concat(Quiet())) yield return frame;
        // The sell element's argument is the item's place in this stock list, not its id.
        int ListPosition = System.Array.IndexOf(Town.Stock.List[3].Ids, bought);
        if (ListPosition < 0) throw Break($"the sell screen does not list item {bought}");
        int beforeSale = steered.Gold;
        foreach (FrameInput frame in Press("Item", ListPosition).Concat(Quiet())) yield return frame;
        // A sale counts where the item left the pack or the gold changed; only both unchanged
        // fails.
        if (Inventory.Find(steered, bought) >= 0 && steered.Gold == beforeSale)
            throw Break($"item {bought} not sold");
        Note(Step, $"sold it back for {steered.Gold - beforeSale} gold");

        foreach (FrameInput frame in Press("Ball", balls.ListDone).Concat(BackToMain())
            .Concat(Guild(balls))) yield return frame;
    }

    /// <summary>Turns until the shop's main screen shows again, and its talk is over.</summary>
    private IEnumerable<FrameInput> BackToMain() =>
        Until(() => _view.Screen.PictureSet == _shopMain, TalkTurns, "the shop's main screen again")
            .Concat(Quiet()).Append(Idle());

    /// <summary>The picture the shop's main screen shows, so a screen that changed comes back to it.</summary>
    private int _shopMain;

    /// <summary>
    /// In both shops ListDone and Exit are the same ball: from a list it goes back to the main
    /// screen, from the main screen out of the shop.
    /// </summary>
    private static readonly ShopBalls PawnBalls = new(0, 1, 5, 3, 5, -1);
    private static readonly ShopBalls ArmoryBalls = new(0, 1, 7, 5, 7, 6);

    /// <param name="Buy">Opens the buy list.</param>
    /// <param name="Sell">Opens the sell list.</param>
    /// <param name="ListDone">Leaves a list for the shop's main screen.</param>
    /// <param name="Guild">Opens the guild.</param>
    /// <param name="Exit">Leaves the building for the hub.</param>
    /// <param name="Pool">The pool's ball, -1 where the shop has none.</param>
    private readonly record struct ShopBalls(int Buy, int Sell, int ListDone, int Guild, int Exit, int Pool);

    /// <summary>
    /// The pool where the shop has one, then the guild from the main screen, back out of
    /// whatever screen it opened, and out of the shop to the hub.
    /// </summary>
    private IEnumerable<FrameInput> Guild(ShopBalls balls)
    {
        Begin("the guild");
        int main = _shopMain;
        PartyMember steered = Steered();
        IEnumerable<FrameInput> pool = balls.Pool < 0
            ? System.Array.Empty<FrameInput>()
            : Press("Ball", balls.Pool).Concat(Quiet());
        foreach (FrameInput frame in pool.Concat(Press("Ball", balls.Guild)).Concat(Quiet()).Append(Idle()))
            yield return frame;

        // The guild refused where its ball left the main screen's picture in place.
        bool refused = _view.Screen.PictureSet == main;
        Note(Step, refused
            ? $"the guild refused the steered member ({steered.Gold} gold)"
            : $"the guild's menu (screen {_view.Screen.PictureSet}), {steered.Gold} gold left");

        // Back out of the guild's screens by their last ball, up to four times.
        for (int tried = 0; tried < 4 && Town.Building is not null && _view.Screen.PictureSet != main; tried++)
            foreach (FrameInput frame in Press("Ball", Arguments("Ball").Max()).Concat(Quiet()).Append(Idle()))
                yield return frame;

        // Out only once the building is gone and the hub is back.
        foreach (FrameInput frame in Press("Ball", balls.Exit).Concat(Until(() => Town.Building is null && Town.Hub is not null,
            TalkTurns, "the hub after the shop"))) yield return frame;
    }

    /// <summary>Through gate 0, into the world.</summary>
    private IEnumerable<FrameInput> OutOfTheGate()
    {
        Begin(GateStep);
        foreach (FrameInput frame in Enter(TownSpotKind.Gate, 0,
            () => _view.Walk is not null || _view.NewGame?.World is not null)) yield return frame;
        Note(Step, $"through gate 0: level {Town.Gate?.Item1 ?? 0}");
    }

    /// <summary>
    /// Turns until a building's talk stopped: nothing queued and nothing blocking.
    /// </summary>
    private IEnumerable<FrameInput> Quiet() => Until(
        () => Town.Building is null or { Talk: { Queued: false, Blocked: <= 0 } }, TalkTurns,
        "the guildmaster's silence");

    /// <summary>
    /// Scrolls the hub until a place shows, points at it, checks that the hub sees the
    /// pointer over it, and clicks it until it is entered.
    /// </summary>
    private IEnumerable<FrameInput> Enter(TownSpotKind kind, int number, System.Func<bool> entered)
    {
        int scrolls = 0;
        // Each scroll is five turns on the right arrow, 70 scrolls at most.
        while (SpotPoint(kind, number) is null)
        {
            if (scrolls >= MostScrolls)
                throw Break($"no {kind} {number} in any view of the town");
            foreach (FrameInput frame in HoldRight()) yield return frame;
            scrolls++;
        }
        (short x, short y) = SpotPoint(kind, number)!.Value;
        // Two still turns over the point let the hub update what is under the pointer before it is
        // checked.
        yield return At(x, y, PointerButtons.None);
        yield return At(x, y, PointerButtons.None);
        // SpotPoint returned a point only with a hub in front.
        TownSpot over = Town.Hub!.Hub.View.Spot;
        if (over.Kind != kind || over.Number != number)
            throw Break($"the pointer at {x},{y} is over {over.Kind} {over.Number}, not {kind} {number}");
        foreach (FrameInput frame in ClickAt(x, y).Concat(Until(entered, ScreenTurns, $"{kind} {number} entered")))
            yield return frame;
    }

    /// <summary>The right arrow held for a few turns, which scrolls the view.</summary>
    private IEnumerable<FrameInput> HoldRight()
    {
        ScreenElement arrow = Element("Scroll", 1) ?? throw Break("the hub has no right arrow");
        short x = (short)((arrow.Left + arrow.Right) / 2), y = (short)((arrow.Top + arrow.Bottom) / 2);
        // Pressed, held three turns, released: five turns to a scroll.
        yield return At(x, y, Click);
        for (int n = 0; n < 3; n++) yield return At(x, y, PointerButtons.LeftHeld);
        yield return At(x, y, PointerButtons.None);
    }

    /// <summary>
    /// The screen point a place is clicked on: of the sampled points that carry it, the
    /// one nearest their centre. Null where the view does not show it.
    /// </summary>
    private (short x, short y)? SpotPoint(TownSpotKind kind, int number)
    {
        TownScreen? hub = Town.Hub;
        if (hub is null) return null;
        TownContent content = Town.HubContent!;
        int frame = hub.Hub.View.MapFrame;
        List<(int x, int y)> cells = [];
        // The map is sampled every 6 pixels; the screen is 100 to the right of it, where the view
        // starts. Taking the sampled cell nearest the cells' average keeps the point on the place
        // even where the average falls off it: cells (6,6), (12,6), (18,6) give (12,6), clicked at
        // (112,6).
        for (int y = ViewStep; y < 368; y += ViewStep)
            for (int x = ViewStep; x < 434; x += ViewStep)
            {
                TownSpot spot = content.Tables.Spot(Town.Town, content.Map.ValueAt(Town.Town, frame, x, y));
                if (spot.Kind == kind && spot.Number == number) cells.Add((x, y));
            }
        if (cells.Count == 0) return null;
        double centreX = cells.Average(p => p.x), centreY = cells.Average(p => p.y);
        (int bestX, int bestY) = cells.MinBy(p => (p.x - centreX) * (p.x - centreX) + (p.y - centreY) * (p.y - centreY));
        return ((short)(bestX + 100), (short)bestY);
    }

    /// <summary>Whether any view of the town shows a shop of this number.</summary>
    private bool CanTurnTo(int number)
    {
        TownContent content = Town.HubContent!;
        // All 64 map frames, on a coarser 24-pixel grid.
        for (int frame = 0; frame <= 63; frame++)
            for (int y = 6; y < 374; y += 24)
                for (int x = 6; x < 440; x += 24)
                {
                    TownSpot spot = content.Tables.Spot(Town.Town, content.Map.ValueAt(Town.Town, frame, x, y));
                    if (spot.Kind == TownSpotKind.Shop && spot.Number == number) return true;
                }
        return false;
    }

    /// <summary>The save bytes the game wrote, read back from the folder.</summary>
    public byte[]? Saved { get; private set; }

    /// <summary>The save the loaded game writes again, after it was loaded.</summary>
    public byte[]? Reloaded { get; private set; }

    /// <summary>The description and the date the game wrote into the slot.</summary>
    public (string description, string date) SavedTexts { get; private set; }

    /// <summary>
    /// The save screen — the description typed over the keyboard — then the quit to the
    /// main menu, and the load screen reading the save back.
    /// </summary>
    private IEnumerable<FrameInput> SaveQuitAndLoad()
    {
        Begin("the save");
        // A slot of -1 would press the first slot listed.
        int slot = -1;
        foreach (FrameInput frame in ClickArea(ClassicInterface.Option(SaveOption))
            .Concat(Until(() => _view.Screen.Kind == ScreenKind.SaveLoad, ScreenTurns, "the save screen")))
            yield return frame;
        slot = Arguments("Slot").FirstOrDefault(-1);
        foreach (FrameInput frame in Press("Slot", slot).Concat(Press("Save"))
            .Concat(Until(() => _view.Screen.Kind == ScreenKind.Request, ScreenTurns, "the description's request")))
            yield return frame;
        // The Return ends the description's request.
        foreach (FrameInput frame in Type("pt\r")
            .Concat(Until(() => WrittenSlot() >= 0 && _view.Screen.Kind == ScreenKind.SaveLoad, ScreenTurns, "the save written")))
            yield return frame;

        // The first slot from 0 to 6 that reads back is taken as the written one; it and the
        // screen's element are both noted.
        int written = WrittenSlot();
        byte[] saved = Walk.SaveFolder!.Read(written)!;
        Saved = saved;
        SaveFile file = SaveFile.Parse(saved);
        SavedTexts = (Text(file.Description), Text(file.Date));
        Note(Step, $"slot {written} (the screen's element {slot}) saved as \"{SavedTexts.description}\" ({saved.Length} bytes) on level {Spoke}");

        foreach (FrameInput frame in Press("Exit")
            .Concat(Until(() => Walk.SaveLoad is null, ScreenTurns, "the world after the save screen")))
            yield return frame;

        foreach (FrameInput frame in Quit()) yield return frame;
        // The load presses the screen's element, not the slot read back.
        foreach (FrameInput frame in Load(slot)) yield return frame;
    }

    /// <summary>
    /// The game menu's quit: out of its save screen, yes to the question, back to the
    /// village's hub, then the hub's own quit to the main menu.
    /// </summary>
    private IEnumerable<FrameInput> Quit()
    {
        Begin("the quit");
        foreach (FrameInput frame in ClickArea(ClassicInterface.Option(QuitOption))
            .Concat(Until(() => _view.Screen.Kind == ScreenKind.SaveLoad, ScreenTurns, "the quit's save screen")))
            yield return frame;
        // On the quit's save screen, Exit brings the question; its left button is the yes.
        foreach (FrameInput frame in Press("Exit").Concat(Yes())
            .Concat(Until(() => Walk.AtHome && Town.Hub is not null, LevelTurns, "the village's hub after the quit")))
            yield return frame;
        Note(Step, $"the hub of town {Town.Town}, {Town.Party.Count} members back");

        foreach (FrameInput frame in Press("ExitGame").Concat(Yes())
            .Concat(Until(() => _view.Front is not null, ScreenTurns, "the main menu after the hub's quit")))
            yield return frame;
        Note(Step, "the main menu");
    }

    /// <summary>Waits for the question and answers it with its left button.</summary>
    private IEnumerable<FrameInput> Yes() =>
        Until(() => _view.Screen.Kind == ScreenKind.Request, ScreenTurns, "the question").Concat(Press("Left"));

    /// <summary>
    /// The main menu's start button, the hub, and the load screen's read of the slot;
    /// the loaded game then writes its save again for comparison.
    /// </summary>
    private IEnumerable<FrameInput> Load(int slot)
    {
        Begin("the load");
        foreach (FrameInput frame in Until(() => _view.Screen.Kind == ScreenKind.Front
                && _view.Screen.PictureSet == 1, ScreenTurns, "the main menu's picture")
            .Concat(Press("Start", quiet: 0))
            .Concat(Until(() => _view.NewGame?.Hub is not null, ScreenTurns, "the hub")))
            yield return frame;
        foreach (FrameInput frame in Press("LoadGame")
            .Concat(Until(() => _view.Load is not null && _view.Screen.Kind == ScreenKind.SaveLoad, ScreenTurns, "the load screen")))
            yield return frame;
        // The loop stops the moment the walk is in front, so no leftover turn of the presses
        // reaches it.
        foreach (FrameInput frame in Press("Slot", slot).Concat(Press("Resume", quiet: 0))
            .Concat(Until(() => _view.Walk is not null, ScreenTurns, "the loaded game")))
        {
            if (_view.Walk is not null) break;
            yield return frame;
        }

        // Written with the same description and date as the save, so the two byte arrays can be
        // set side by side.
        Reloaded = Walk.SaveFileNow(SavedTexts.description, SavedTexts.date);
        Note(Step, $"slot {slot} loaded: level {Spoke}, {Walk.World.World.Party.Count} members");
    }

    /// <summary>The walk home: back along the way in, and the switch on the far side of it.</summary>
    private IEnumerable<FrameInput> BackToTown()
    {
        Begin("back to town");
        // Back through the chamber within 150 of each point, standing through any fight on the
        // way.
        foreach (FrameInput frame in WalkThrough(Back(IntoTheChamber), StairNear, 6000, stand: true)) yield return frame;
        // The second leg runs only where the first did not end in the graveyard.
        if (Town.Graves is null)
            foreach (FrameInput frame in WalkThrough(
                Back(ToChamber).Concat(ToTheGate).ToList(), Near, stand: true)) yield return frame;

        if (Town.Graves is not null)
        {
            WipedOut = true;
            Begin(GraveyardStep);
            foreach (FrameInput frame in Press("Exit")
                .Concat(Until(() => Town.Hub is not null, ScreenTurns, "the hub after the graveyard")))
                yield return frame;
            Note(Step, $"the party wiped out on the way back: the graveyard, the hub of town {Town.Town}");
        }
        else
        {
            foreach (FrameInput frame in ClickSwitch(GateSwitch)
                .Concat(Until(() => Walk.AtHome && Town.Hub is not null, LevelTurns, "the village")))
                yield return frame;
            Note(Step, $"the gate's switch: the hub of town {Town.Town} with {Town.Party.Count} members");
        }
        // Either way home must end in the village.
        if (Town.Town != Village) throw Break($"back in town {Town.Town}, not the village");
    }

    /// <summary>Whether the party left the world by the graveyard dialog rather than the gate's switch.</summary>
    public bool WipedOut { get; private set; }

    /// <summary>The slot the game wrote its file into, by reading each slot back.</summary>
    private int WrittenSlot() => Enumerable.Range(0, 7)
        .FirstOrDefault(n => Walk.SaveFolder?.Read(n) is not null, -1);

    /// <summary>The text of a fixed field, up to its terminator.</summary>
    private static string Text(byte[] field) =>
        System.Text.Encoding.Latin1.GetString(field).Split('\0')[0];

    private const string Description = "pt";
    private const int QuitOption = 0;
    private const int SaveOption = 2;
    private const int ScreenTurns = 400;
    private const int GateSwitch = 5;
    private const int Village = 0;

    /// <summary>The step the graveyard's exit is noted under.</summary>
    public const string GraveyardStep = "the graveyard";

    private const int Valeia = 0;
    private const int InnSpot = 7;
    private const int PawnShopSpot = 14, ArmorySpot = 3;
    private const int CreateTurns = 400, GuideTurns = 8000, TalkTurns = 2000;

    /// <summary>
    /// These throw with the step's name where that part of the game is not in front.
    /// </summary>
    private TownGame Town => _view.Town ?? throw Break("no town in front");
    private NewGame NewGame => _view.NewGame ?? throw Break("no new game");

    private IEnumerable<FrameInput> MainMenu()
    {
        Begin("main menu");
        foreach (FrameInput frame in Until(() => _view.Front is not null || _view.NewGame is not null, ScreenTurns, "the main menu")) yield return frame;
        foreach (FrameInput frame in Until(() => _view.Screen.Kind == ScreenKind.Front
            && _view.Screen.PictureSet == 1, ScreenTurns, "the main menu's picture")) yield return frame;
        foreach (FrameInput frame in Press("Start", quiet: 0)) yield return frame;
        foreach (FrameInput frame in Until(() => _view.NewGame?.Hub is not null, ScreenTurns, "the village's hub")) yield return frame;
        Note(Step, $"START THE GAME: the hub of town {Town.Town}");
    }

    private readonly int _members;

    private IEnumerable<FrameInput> MakeTheParty()
    {
        Begin("the inn");
        // The inn counts as entered once it is open and the hub is gone.
        foreach (FrameInput frame in Enter(TownSpotKind.Shop, InnSpot, () => Town.Inn is not null && Town.Hub is null)) yield return frame;
        for (int made = 0; made < _members; made++)
        {
            Begin($"creation {made + 1}");
            // Ball 0 starts a creation only where none is open already.
            if (Town.Creation is null)
                foreach (FrameInput frame in Press("Ball", 0)) yield return frame;
            foreach (FrameInput frame in Create(_made[made])) yield return frame;
        }

        // The party the roster screen keeps: the listed members, in order.
        Begin(PartyStep);
        // Listed ahead of the presses, since each press changes the roster screen.
        foreach (int listing in RosterRules.Listed(Town.Roster).Take(_members).ToList())
            foreach (FrameInput frame in Press("Roster", listing)) yield return frame;
        if (Town.Party.Count != _members) throw Break($"{Town.Party.Count} members in the party, {_members} made");
        Note(Step, $"{Town.Party.Count} members: {string.Join(", ", Town.Party.Members.Select(p => p.NameText))}");

        foreach (FrameInput frame in Press("Ball", 4)) yield return frame;
        // The wait reuses the 200 of MostFacingFrames.
        foreach (FrameInput frame in Until(() => Town.Hub is not null, MostFacingFrames, "the hub after the inn")) yield return frame;
    }

    /// <summary>Runs creation from where its cover stands: a section at a time, by pictures, points, choices and the typed name.</summary>
    private IEnumerable<FrameInput> Create((int Race, int Class, int Picture, string Name) member)
    {
        foreach (FrameInput frame in Until(() => Town.Creation is { Waiting: false }, CreateTurns, "party creation")) yield return frame;
        // Anything past the known sections is the name, typed with its Return.
        while (Town.Creation is { } creation && creation.Stage != CreationStage.Over)
        {
            CreationStage stage = creation.Stage;
            IEnumerable<FrameInput> act = stage switch
            {
                CreationStage.Race => Picture(member.Race),
                CreationStage.Role => Picture(member.Class),
                CreationStage.Sex => Picture(0),
                CreationStage.Likeness => Picture(member.Picture),
                CreationStage.Abilities => Abilities(creation),
                CreationStage.FirstSpell or CreationStage.SecondSpell => Spell(creation),
                CreationStage.Skills => Choose("Skill"),
                _ => Type(member.Name + "\r"),
            };
            foreach (FrameInput frame in act) yield return frame;
            // A section is over when the stage moved, its request is gone or creation closed; then
            // it waits for the next section to stop waiting.
            foreach (FrameInput frame in Until(
                () => Town.Creation is null || Town.Creation.Stage != stage || Town.Creation.Request is null,
                ScreenTurns, $"the end of {stage}")) yield return frame;
            foreach (FrameInput frame in Until(
                () => Town.Creation is null or { Waiting: false }, ScreenTurns, $"the section after {stage}")) yield return frame;
        }
        foreach (FrameInput frame in Until(
            () => Town.Creation is null && _view.Screen.Kind == ScreenKind.Inn, ScreenTurns, "the inn after creation")) yield return frame;

        // The member just made is the last one listed.
        PartyMember made = Town.Roster.Read(RosterRules.Listed(Town.Roster)[^1]);
        Note(Step, $"{made.NameText} made (race {made.Race}, class {made.ClassCode}, {made.HitPoints} hit points, {made.Gold} gold)");
    }

    /// <summary>The members made: race, class, picture and name.</summary>
    private readonly (int Race, int Class, int Picture, string Name)[] _made =
    [
        (0, 0, 0, "aldo"),
        (1, 1, 1, "bria"),
        (2, 0, 2, "cord"),
        (3, 1, 3, "dana"),
        (4, 0, 1, "egil"),
        (5, 1, 2, "fern"),
    ];

    /// <summary>One picture of a section, the wanted one where it is listed, else one by count.</summary>
    private IEnumerable<FrameInput> Picture(int wanted)
    {
        foreach (FrameInput frame in Until(() => Arguments("Picture").Count > 0, ScreenTurns, "the section's pictures")) yield return frame;
        List<int> ids = Arguments("Picture");
        // Where the wanted id is not listed, one is taken by count: 5 over ids 10, 11, 12 takes
        // 12.
        int picture = ids.Contains(wanted) ? wanted : ids[wanted % ids.Count];
        foreach (FrameInput frame in Press("Picture", picture)) yield return frame;
    }

    private const int AbilityCount = 8;
    private const int ClicksPerAbility = 4;

    /// <summary>Clicks each ability a few times, fails when points are left, then continues.</summary>
    private IEnumerable<FrameInput> Abilities(PartyCreation creation)
    {
        // Eight abilities, four presses each: 32 presses, each followed by two quiet turns.
        AbilityPoints points = (AbilityPoints)creation.Request!;
        for (int ability = 0; ability < AbilityCount; ability++)
            for (int attempt = 0; attempt < ClicksPerAbility; attempt++)
                foreach (FrameInput frame in Press("Ability", ability)) yield return frame;
        if (points.Points > 0) throw Break($"{points.Points} ability points left after {ClicksPerAbility} clicks on each ability");
        foreach (FrameInput frame in Press("Continue")) yield return frame;
    }

    private const short SchoolLeft = 104;
    private const short SchoolTop = 140;
    private const short SchoolRight = 540;
    private const short SchoolBottom = 374;
    private const short SchoolStep = 8;

    /// <summary>
    /// The spell section: the pointer sweeps the schools' cover, clicking where it points
    /// at a school with spells, until one opens; then the spells are chosen.
    /// </summary>
    private IEnumerable<FrameInput> Spell(PartyCreation creation)
    {
        foreach (FrameInput frame in Until(() => creation.Request is SpellChoice, ScreenTurns, "the spell section")) yield return frame;
        SpellChoice choice = (SpellChoice)creation.Request!;
        // The sweep steps 8 pixels over the schools' cover, x 104 to 532, y 140 to 366. Each point
        // gets a still turn first so the choice knows the school pointed at, then a click only
        // where that school has spells.
        for (int y = 140; choice.Open < 0 && y < 374; y += 8)
            for (int x = 104; choice.Open < 0 && x < 540; x += 8)
            {
                yield return At((short)x, (short)y, PointerButtons.None);
                if (choice.PointedSchool >= 0 && choice.Schools[choice.PointedSchool] > 0)
                    foreach (FrameInput frame in ClickAt((short)x, (short)y)) yield return frame;
            }
        if (choice.Open < 0) throw Break("no school of the role's opens on the spell section's cover");
        foreach (FrameInput frame in Choose("Spell")) yield return frame;
    }

    /// <summary>One choice at a time while the screen has no continue, then its continue.</summary>
    private IEnumerable<FrameInput> Choose(string command)
    {
        foreach (FrameInput frame in Until(
            () => Element("Continue") is not null || Arguments(command).Count > 0,
            ScreenTurns, $"the {command} choices")) yield return frame;
        // A refused pick is followed by the list's next one.
        for (int pick = 0; Element("Continue") is null; pick++)
        {
            List<int> options = Arguments(command);
            // Forty picks at most; the options are taken round again by count.
            if (pick >= 40 || options.Count == 0) throw Break($"no {command} left to choose and no continue");
            foreach (FrameInput frame in Press(command, options[pick % options.Count])) yield return frame;
        }
        foreach (FrameInput frame in Press("Continue")) yield return frame;
    }

    private const double TurnOnly = 0.6;
    private const double Straight = 0.12;
    private const int StuckFrames = 40;
    private const int CatchUpFrames = 60;
    private const int EscapeFrames = 12;

    /// <summary>How many times the walk stepped aside, so the sides alternate.</summary>
    private int _escapes;

    private const float StuckDistance = 300f;

    // The trail, as coordinates: from the start of level 0 to the chamber's wall.
    private static readonly IReadOnlyList<(float x, float z)> ToChamber =
    [
        (228864, 83456), (238080, 74240), (247296, 75264), (251392, 79360), (250368, 95744),
        (243200, 102912), (241152, 115200), (241152, 120320), (245248, 123392), (252416, 125440),
        (253440, 126464), (252416, 138752), (251392, 139776), (249344, 143872), (249344, 147968),
        (250368, 148992),
        (265000, 150270),
    ];

    /// <summary>Through the chamber, round its pillar, to the far side.</summary>
    private static readonly IReadOnlyList<(float x, float z)> IntoTheChamber =
    [
        (270000, 150270), (272376, 150294), (274241, 150181), (275400, 150300),
        .. Arc(275400, 152700, 2250, -75, 225),
        (274453, 150566), (275795, 150212), (277669, 150288), (278500, 150270),
        (283000, 149500),
    ];

    private const float StairNear = 150f;

    /// <summary>From the start of the trail to the gate.</summary>
    private static readonly IReadOnlyList<(float x, float z)> ToTheGate =
    [
        (223580, 83459),
        (212000, 83456),
    ];

    /// <summary>The arc from an angle to another, every 7.5 degrees.</summary>
    private static IEnumerable<(float x, float z)> Arc(float x, float z, float radius, float from, float to)
    {
        for (float angle = from; angle <= to; angle += 7.5f)
            yield return (x + radius * System.MathF.Cos(angle * System.MathF.PI / 180), z + radius * System.MathF.Sin(angle * System.MathF.PI / 180));
    }

    /// <summary>The waypoints in reverse.</summary>
    private static (float x, float z)[] Back(IEnumerable<(float x, float z)> route) =>
        route.Reverse().ToArray();

    /// <summary>The route from its waypoint nearest the party on.</summary>
    private (float x, float z)[] FromNearest(IReadOnlyList<(float x, float z)> route)
    {
        Vec3 leader = Leader();
        int at = Enumerable.Range(0, route.Count).MinBy(i =>
            Distance(new Vec3(route[i].x, 0, route[i].z), leader));
        return route.Skip(at).ToArray();
    }

    /// <summary>
    /// Walks the waypoints in order, steering toward each: questions on the way are
    /// answered, a fight in the way is stood where asked, and a party stuck in place
    /// steps back and aside.
    /// </summary>
    private IEnumerable<FrameInput> WalkThrough(IReadOnlyList<(float x, float z)> waypoints,
        float near, int most = 6000, bool stand = false)
    {
        // One frame budget for all the waypoints; a stand restarts it.
        uint start = _frame;
        foreach ((float x, float z) in waypoints)
        {
            var to = new Vec3(x, Leader().Y, z);
            Vec3 mark = Leader();
            uint markAt = _frame;
            // Ground distance only, so the waypoint's height does not matter.
            while (Distance(Leader(), to) > near)
            {
                // A wipe-out ends the walk: the graveyard takes over.
                if (_view.Town?.Graves is not null)
                {
                    Note(Step, $"the walk ended at the graveyard, on the way to {x:F0}, {z:F0}");
                    yield break;
                }
                // A question over the way is answered with its right button.
                if (Walk.Question is { } asked)
                {
                    Note(Step, $"the question \"{asked.Text}\" at {Leader().X:F0}, {Leader().Z:F0}");
                    foreach (FrameInput frame in Press("Right")) yield return frame;
                    // After an answer the loop checks the graveyard and the next question again
                    // before it steers.
                    continue;
                }
                if (_frame - start > most)
                    throw Break($"the walk to {x:F0}, {z:F0} took more than {most} frames (the leader at {Leader().X:F0}, {Leader().Z:F0})");
                // A leader that did not move for a while is held: by a foe, where the
                // walk stands, else by the ground, which a step back and aside gets round.
                if (_frame - markAt > StuckFrames)
                {
                    // Stuck means more than 40 frames since the mark with the leader less than 300
                    // from it. With stand set and a foe in range the party waits out the fight;
                    // otherwise it steps back and aside.
                    if (stand && Distance(Leader(), mark) < StuckDistance && Foe() is { } foe)
                    {
                        Note(Step, $"held at {Leader().X:F0}, {Leader().Z:F0} by creature {foe} ({Walk.World.Creatures[foe].Type?.Name}): the party stands");
                        foreach (FrameInput frame in Stand()) yield return frame;
                        // The frames of a stand do not count against the walk's limit.
                        start = _frame;
                    }
                    else if (Distance(Leader(), mark) < StuckDistance)
                    {
                        Note(Step, $"stuck at {Leader().X:F0}, {Leader().Y:F0}, {Leader().Z:F0} on the way to {x:F0}, {z:F0} (members {string.Join(" ", Walk.World.World.Party.Select(m => $"{Walk.World.Creatures[m].Position.X:F0},{Walk.World.Creatures[m].Position.Y:F0},{Walk.World.Creatures[m].Position.Z:F0}"))}): a step back and to the {(_escapes % 2 == 0 ? "right" : "left")}");
                        // Twelve frames back, then 24 to the side; the side is read before
                        // _escapes rises, so it matches the side just noted, and the next escape
                        // takes the other.
                        foreach (FrameInput frame in Hold(WalkButtons.Back, EscapeFrames)
                            .Concat(Hold(_escapes++ % 2 == 0 ? WalkButtons.StepRight : WalkButtons.StepLeft, 2 * EscapeFrames)))
                            yield return frame;
                    }
                    (markAt, mark) = (_frame, Leader());
                }
                yield return At(_x, _y, PointerButtons.None, held: Steer(to));
            }
        }
        // A few quiet turns let the party settle on the last waypoint.
        foreach (FrameInput frame in Hold(WalkButtons.None, CatchUpFrames)) yield return frame;
        // The count includes the 60 settling frames.
        _walked = (int)(_frame - start);
        Note(Step, $"walked through {waypoints.Count} waypoints in {_walked} frames to {Leader().X:F0}, {Leader().Y:F0}, {Leader().Z:F0}");
    }

    /// <summary>The frames the last walk took.</summary>
    private int _walked;

    private const int StandFrames = 4000;
    private const float FoeRange = 2500f;

    /// <summary>
    /// Waits while a fight or a question holds the way: questions are answered with
    /// their right button, else idle turns pass.
    /// </summary>
    private IEnumerable<FrameInput> Stand()
    {
        // The way stays held while the walk is not in front, a question is open or a foe is in
        // range; the graveyard ends the wait at once.
        for (int waited = 0; _view.Town?.Graves is null
            && (_view.Walk is null || Walk.Question is not null || Foe() is not null); waited++)
        {
            if (waited >= StandFrames)
                throw Break($"the fight in the way not over in {StandFrames} turns");
            // Read through _view so no Break is thrown while the walk is not in front.
            if (_view.Walk?.Question is not null)
            {
                foreach (FrameInput frame in Press("Right")) yield return frame;
                continue;
            }
            yield return Idle();
        }
    }

    /// <summary>The nearest living creature outside the party within range of the leader, null where there is none.</summary>
    private int? Foe()
    {
        WalkWorld world = Walk.World;
        // Creatures are counted from index 6 on; a foe is in use, not dying, with hit points, no
        // Mind, outside the party and within 2500 of the leader over the ground.
        List<int> foes = Enumerable.Range(FirstCreature, Math.Max(0, world.Creatures.Count - FirstCreature))
            .Where(c => !world.World.Party.Contains(c)
                && world.Creatures[c] is { InUse: not 0, DeathState: 0, HitPoints: > 0, Mind: null }
                && Distance(world.Creatures[c].Position, Leader()) < FoeRange)
            .ToList();
        return foes.Count == 0 ? null : foes.MinBy(c => Distance(world.Creatures[c].Position, Leader()));
    }

    /// <summary>The keys that steer toward a place: a turn toward its side, and forward unless it is far off the heading.</summary>
    private WalkButtons Steer(Vec3 to)
    {
        Vec3 local = Rain.ToView(Walk.World.Camera, to);
        double bearing = Math.Atan2(local.X, local.Z);
        // Inside 0.12 of the heading no turn is held; past 0.6 the party turns without walking.
        // 0.05 walks straight, 0.3 turns right while walking, 0.8 only turns right.
        WalkButtons turn = bearing > Straight ? WalkButtons.TurnRight : bearing < -Straight ? WalkButtons.TurnLeft : WalkButtons.None;
        return Math.Abs(bearing) > TurnOnly ? turn : turn | WalkButtons.Forward;
    }

    /// <summary>The walk in front.</summary>
    private QUAVIRA.Runner.Walk.WalkGame Walk => _view.Walk ?? throw Break("no walk");
    /// <summary>
    /// -1 where the world has no events.
    /// </summary>
    private int Spoke => Walk.World.Events?.World.States.Spoke ?? -1;

    /// <summary>Level 0: a first walk, the door, the chamber's lever into the crypt, and the crypt's lever back.</summary>
    private IEnumerable<FrameInput> TheWorld()
    {
        Begin("level 0");
        foreach (FrameInput frame in Until(() => _view.Walk is not null, LevelTurns, "the walk"))
            yield return frame;

        // Thirty still frames to settle, then ninety forward.
        foreach (FrameInput frame in Hold(WalkButtons.None, SettleFrames).Concat(Hold(WalkButtons.Forward, WalkFrames))) yield return frame;
        Vec3 walked = Leader();
        Note(Step, $"level {Spoke}, {Walk.World.World.Party.Count} members, walked to {walked.X:F0}, {walked.Z:F0}; " +
            $"level 1 has {(Walk.Folder.Segment(1) is null ? "no segment" : "a segment")}");

        Begin("the crypt's door");
        // The outer door lever, 120 frames for the door, then into the chamber.
        foreach (FrameInput frame in WalkThrough(ToChamber, Near).Concat(ClickSwitch(OuterDoorLever))
            .Concat(Hold(WalkButtons.None, DoorFrames)).Concat(WalkThrough(IntoTheChamber, StairNear))) yield return frame;
        foreach (FrameInput frame in Hold(WalkButtons.None, SettleFrames).Concat(ClickSwitch(ChamberLever))
            .Concat(Until(() => Spoke == CryptSpoke, LevelTurns, "the crypt"))) yield return frame;
        int foes = Enumerable.Range(FirstCreature, Math.Max(0, Walk.World.Creatures.Count - FirstCreature)).Count(s => Walk.World.Creatures[s].InUse != 0);
        Note(Step, $"the lever: level {Spoke} entered, {foes} creatures in it");

        Begin("the crypt");
        foreach (FrameInput frame in Hold(WalkButtons.None, SettleFrames).Concat(ClickSwitch(CryptLever))
            .Concat(Until(() => Spoke == 0, LevelTurns, "level 0 from the crypt"))) yield return frame;
        Note(Step, $"the crypt's lever: level {Spoke}");
    }

    private const int CryptSpoke = 1;
    private const int ChamberLever = 1;
    private const int CryptLever = 21;
    private const int LevelTurns = 4000;
    private const int FirstCreature = 6;
    private const int WalkFrames = 90;
    private const int SettleFrames = 30;
    private const uint EntityTag = 0x80000000u;
    private const int PerBsp = 100000;
    private const int BspShift = 16;
    private const int MostBsps = 64;
    private const int MostModels = 512;
    private const int MostObjects = 40000;
    private const int OuterDoorLever = 6;
    private const int DoorFrames = 120;
    private const float Near = 400f;

    /// <summary>Where the party's leader stands.</summary>
    private Vec3 Leader() => Walk.World.Creatures[Walk.World.World.Party[0]].Position;

    /// <summary>A click just inside an area of the interface, then an idle turn.</summary>
    private IEnumerable<FrameInput> ClickArea(ScreenArea area)
    {
        // One pixel in from the corner, so the point is inside the area.
        yield return At((short)(area.Left + 1), (short)(area.Top + 1), Click);
        yield return Idle();
    }

    /// <summary>The distance of two places over the ground.</summary>
    private static float Distance(Vec3 a, Vec3 b) =>
        MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));

    /// <summary>Walk keys held for a number of frames.</summary>
    private IEnumerable<FrameInput> Hold(WalkButtons held, int frames)
    {
        for (int n = 0; n < frames; n++)
            yield return At(_x, _y, PointerButtons.None, held: held);
    }

    /// <summary>Finds a switch of the level in the scene and uses it.</summary>
    private IEnumerable<FrameInput> ClickSwitch(int number)
    {
        EventSwitch lever = Walk.World.Events!.World.Switches[number];
        // The entity tag packs bit 31 as the entity flag, the id's bsp (id / 100000) from bit 16
        // and the rest of the id below; id 300042 gives bsp 3, entity 42, tag 8003002A. PlaceOf
        // unpacks the same layout.
        uint tag = lever.IsEntity != 0
            ? EntityTag | (uint)(lever.ObjectId / PerBsp << BspShift | lever.ObjectId % PerBsp)
            : (uint)Walk.World.Events.World.Ids.Tag(lever.ObjectId);
        int pick = PickOf(tag) ?? throw Break($"switch {number} (tag {tag:X8}) is not in the scene");
        return ClickOn(pick);
    }

    /// <summary>The scene's pick that carries a tag, null where none does.</summary>
    private int? PickOf(uint tag)
    {
        WalkScene scene = Walk.Scene;
        if ((tag & EntityTag) != 0)
        {
            // The first pick of 64 bsps by 512 models that carries the tag.
            for (int bsp = 0; bsp < MostBsps; bsp++)
                for (int model = 0; model < MostModels; model++)
                    if (scene.TagOf(ScenePick.BspModel(bsp, model)) == tag)
                        return ScenePick.BspModel(bsp, model);
            return null;
        }
        // The first of 40000 object picks that carries the tag.
        for (int pick = 0; pick < MostObjects; pick++)
            if (scene.TagOf(pick) == tag)
                return pick;
        return null;
    }
}
