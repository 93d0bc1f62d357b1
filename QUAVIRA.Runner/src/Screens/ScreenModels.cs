using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using QUAVIRA.Content.Models;
using QUAVIRA.Content.Screens;
using QUAVIRA.Core;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Screens;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Screens;

/// <summary>A model as the host draws it on a screen: its frame, placement, camera and light.</summary>
public sealed record ScreenModel(string Model, int Frame, SceneVec3 Position, SceneMatrix Orientation,
    SceneVec3 Eye, SceneMatrix View, float Spread, float Brightness)
{
    /// <summary>Part groups left out and items hung on a character, as on his world model.</summary>
    public uint HiddenGroups { get; init; }

    public IReadOnlyList<HungItem> Hung { get; init; } = [];

    /// <summary>How far down the picture is drawn; 1 draws it whole.</summary>
    public float ClipBottom { get; init; } = 1f;
}

/// <summary>The figures shown on the town's screens: the member being created, the keeper or guide, and the steered member.</summary>
public sealed class ScreenModels
{
    /// <summary>The figure of a keeper or guide being talked to.</summary>
    public const string Keeper = "keeper";

    /// <summary>The steered member's figure.</summary>
    public const string Body = "body";

    /// <summary>The character on a creation screen.</summary>
    public const string Creation = "creation";

    private const string ModelRoot = "models/";
    private const string KeeperFolder = "shopkeep/";

    private readonly GameRandom _random;
    private readonly MemberDress _dress;
    private KeeperAnimation? _keeper;
    private object? _building;
    private MemberAnimation? _creation;
    private PartyMember? _made;

    /// <summary>Ready to serve <paramref name="files"/>'s models.</summary>
    public ScreenModels(IGameFiles files)
    {
        // The fixed seed makes keeper and creation animations play out the same way on every run.
        _random = new GameRandom(1u);
        _dress = new MemberDress(files);
    }

    public static IReadOnlyList<string> KeeperModels => KeeperAnimation.Files;

    /// <summary>The figures for the town's current screen, animated to <paramref name="ms"/>.</summary>
    public IReadOnlyDictionary<string, ScreenModel> Of(TownGame home, uint ms)
    {
        Dictionary<string, ScreenModel> scene = new();
        // A creation screen shows only the new character. It returns before the keeper state is
        // touched, so that state is kept.
        if (home.Creation is { } creating)
        {
            if (CreationModel(creating.Member, ms) is { } figure)
            {
                scene[Creation] = figure;
            }

            return scene;
        }

        // Leaving creation drops its animation, so the next creation starts over.
        _creation = null;
        _made = null;

        object? talking = null;
        BuildingTalk? talk = null;
        int shown = 0;
        // A building with a keeper takes precedence over a guide, and a guide always shows keeper
        // model 24.
        if (home.Building is { } building && KeeperOf(building, home.Town) is { } act)
        {
            talking = building;
            talk = building.Talk;
            shown = act;
        }
        else if (home.Guide is { } guide)
        {
            talking = guide;
            talk = guide.Talk;
            shown = 24;
        }

        if (talking is not null && talk is not null)
        {
            // This compares references, so a new animation is made only when the one talked to
            // changes. Otherwise the current animation carries on.
            if (_building != talking)
            {
                _keeper = Model(KeeperFolder + KeeperAnimation.Files[shown]) is { } beast
                    ? new KeeperAnimation(shown, beast, _random) : null;
                _keeper?.Set(_random.Next(3) + 4);
                _building = talking;
            }

            if (_keeper is { } animation)
            {
                animation.Talk(talk.Speaker >= 6 ? talk.Showing : null);
                animation.Advance(ms);
                scene[Keeper] = animation.Picture(ModelRoot + KeeperFolder + KeeperAnimation.Files[shown]);
            }
        }
        else
        {
            // With no one talked to, the keeper is cleared, so coming back to the same building
            // builds the animation afresh.
            _keeper = null;
            _building = null;
        }

        // The steered member, whenever the party has anyone.
        if (home.Party.Count > 0 && home.Party.Records[home.Party.Steered] is { } steered)
        {
            if (Snapshot(steered, home.ItemKinds) is { } picture)
            {
                scene[Body] = picture;
            }
        }

        return scene;
    }

    /// <summary>The walk's figure: the member whose sheet is open, or else the steered one.</summary>
    public IReadOnlyDictionary<string, ScreenModel> Walk(WalkGame game)
    {
        WalkWorld world = game.World;
        // An open sheet's member takes precedence over the steered one. An index outside the
        // inventory's members yields no figure.
        int at = game.Sheet?.Sheet is { Closed: false } sheet ? sheet.Current.Member : world.Steered;
        PartyMember? member = at >= 0 && at < world.Inventory.Members.Count ? world.Inventory.Members[at] : null;
        return member is not null && Snapshot(member, world.Inventory.Kinds) is { } figure
            ? new Dictionary<string, ScreenModel> { [Body] = figure } : new Dictionary<string, ScreenModel>();
    }

    /// <summary>The overlay with the walk's figure as its models, away from home and when there is one; unchanged otherwise.</summary>
    public WalkOverlay WithBody(WalkOverlay overlay, WalkGame game)
    {
        // At home, or with no figure, the overlay is returned as it was.
        return !game.AtHome && Walk(game) is { Count: > 0 } body
            ? overlay with { Values = overlay.Values with { Models = body } }
            : overlay;
    }

    /// <summary>Which keeper's model a building's screens show, offset by the town; none where there is no one to serve.</summary>
    private static int? KeeperOf(TownBuilding building, int town)
    {
        // Known screens add the town to their keeper number; for example, a tavern in town 2 gives
        // 17. Gather always gives 12 with no town added, and unlisted screens give none.
        BuildingScreen first = building.FirstScreen;
        int? keeper = first switch
        {
            BuildingScreen.Healer => 1,
            BuildingScreen.Gossipmonger => 3,
            BuildingScreen.Tavern => 15,
            BuildingScreen.Hermit => 18,
            BuildingScreen.Gather => null,
            BuildingScreen.Corner => 9,
            BuildingScreen.Temple => 13,
            BuildingScreen.Abandoned => 21,
            _ => -1,
        };

        if (first == BuildingScreen.Gather)
        {
            return 12;
        }

        return keeper is { } value && value >= 0 ? value + town : null;
    }

    /// <summary>The member's dressed model at its standing frame; <c>null</c> when there is no model for him.</summary>
    public ScreenModel? Snapshot(PartyMember member, IReadOnlyList<ItemKind> kinds)
    {
        if (_dress.Of(member, kinds) is not { } look || _dress.Model(look.File) is not { } model)
        {
            return null;
        }

        int frame = MemberAnimation.FirstOf(model, 47);
        return Dressed(MemberAnimation.Picture(look.Model, model, frame, MemberAnimation.SnapCamera(member), -28),
            look);
    }

    /// <summary>
    /// A model as a screen shows it: standing on the screens' base spot, turned to
    /// <paramref name="turn"/> and then moved and turned as its animation carries it on
    /// <paramref name="frame"/>, seen from <paramref name="camera"/> tilted by
    /// <paramref name="picture"/> (both angles in the game's steps), through a lens
    /// <paramref name="spread"/> wide, at the fixed shading level a negative <paramref name="light"/>
    /// names, as a creature's negative light does.
    /// </summary>
    public static ScreenModel Place(string name, Model model, int frame, int turn,
        (float X, float Y, float Z) camera, int picture, float spread, int light)
    {
        TrigTables trig = TrigTables.Game;
        Mat3 facing = trig.TurnY(turn);
        // A model with no parts has no motion; it stands as turned.
        var (step, orientation) = Motion(model)?.Applied(frame, facing, 0, trig) ?? (default, facing);
        Vec3 at = QUAVIRA.Core.Collision.VectorMath.Sum(Base, step);
        return new ScreenModel(name, frame, new SceneVec3(at.X, at.Y, at.Z), Matrix(orientation),
            new SceneVec3(camera.X, camera.Y, camera.Z), Matrix(trig.TurnX(Mat3.Identity, picture)), spread,
            BspVertexLight.Brightness(-light));
    }

    /// <summary>His look made known on the picture: left-out parts and hung things, as on his world model.</summary>
    private static ScreenModel Dressed(ScreenModel picture, MemberLook look)
        => picture with { HiddenGroups = look.HiddenGroups, Hung = look.Hung };

    /// <summary>The character on a creation screen, animated while he stays the same; <c>null</c> when there is no model for him.</summary>
    private ScreenModel? CreationModel(PartyMember member, uint ms)
    {
        if (_dress.Of(member, []) is not { } look || _dress.Model(look.File) is not { } model)
        {
            _creation = null;
            _made = null;
            return null;
        }

        // A new animation is made when the member is a different object or his model name changed.
        // Otherwise the running one keeps advancing.
        if (_creation is null || (object?)_made != member || _creation.Name != look.Model)
        {
            _creation = new MemberAnimation(look.Model, model, _random);
            _made = member;
        }

        _creation.Advance(member, ms);
        return Dressed(_creation.Picture(MemberAnimation.CreationCamera(member.Race)), look);
    }

    /// <summary>
    /// "models/" is added only when it is missing, and the check ignores case.
    /// </summary>
    private Model? Model(string name) => _dress.Model(name.StartsWith(ModelRoot, StringComparison.OrdinalIgnoreCase) ? name : ModelRoot + name);
    /// <summary>
    /// Motions are cached per model, and an entry goes away when its model is collected.
    /// </summary>
    private static ModelFrameMotion Motion(Model model) => Motions.GetValue(model, m => BodyModel.Motion(m, false));

    private static SceneMatrix Matrix(Mat3 m)
        => new(m.M00, m.M01, m.M02, m.M10, m.M11, m.M12, m.M20, m.M21, m.M22);

    private static readonly Vec3 Base = new(512, 256, 1792);
    private static readonly ConditionalWeakTable<Model, ModelFrameMotion> Motions = new();
}
