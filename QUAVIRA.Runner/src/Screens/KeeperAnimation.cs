using System;
using System.Collections.Generic;
using QUAVIRA.Content.Models;
using QUAVIRA.Core;

namespace QUAVIRA.Runner.Screens;

/// <summary>
/// One Keeper's 3-D idles and talking reels. The sets are played
/// one after another from a short queue; when a reel ends and
/// nothing is queued, the idle may roll into one of the other sets.
/// </summary>
internal sealed class KeeperAnimation
{
    private readonly int _keeper;
    private readonly Model _model;
    private readonly GameRandom _random;
    private readonly int[] _next;
    private int _seq;
    private int _last;
    private int _time;
    private int _frame;
    private string? _talking;

    public KeeperAnimation(int keeper, Model model, GameRandom random)
    {
        _keeper = keeper;
        _model = model;
        _random = random;
        // Queue of up to four sets to play next. A 0 means nothing is queued, so an emptied queue
        // falls back to the idle.
        _next = new int[4];
        _seq = Sets[0];
        _frame = _model.Animations[_seq].First;
    }

    /// <summary>The animation index for each set; set 0 is the idle.</summary>
    private static ReadOnlySpan<int> Sets => [0, 3, 210, 211, 230, 231, 232];

    /// <summary>Facing, by Keeper.</summary>
    private static ReadOnlySpan<int> Turns => [512, 512, 512, 512, 484, 484, 512, 512, 512, 512, 512, 512, 512, 524, 524, 524, 524, 584, 484, 484, 484, 500, 500, 500, 512];

    public void Set(int set)
    {
        // Any set outside 0-6 plays the idle.
        if (set is < 0 or > 6)
            set = 0;
        // Gareth plays set 1 in place of set 3.
        if (_keeper == 24 && set == 3)
            set = 1;
        // If the model lacks the set, the idle plays instead, but _last still records the set that
        // was asked for.
        _seq = Loaded(Sets[set]) ? Sets[set] : Sets[0];
        _last = set;
        _frame = _model.Animations[_seq].First;
    }

    /// <summary>
    /// An animation whose first and last frames are both 0 counts as absent.
    /// </summary>
    private bool Loaded(int seq) => seq < _model.Animations.Count && (_model.Animations[seq].Last > 0 || _model.Animations[seq].First > 0);

    private static int Clamp(int set) => set is >= 0 and <= 6 ? set : 0;

    private void Next(int a, int b, int c, int d)
    {
        // From the idle, the first set starts at once and the rest are queued. Otherwise the
        // current reel finishes first and all four sets wait in the queue.
        if (_seq == Sets[0])
        {
            Set(a);
            (_next[0], _next[1], _next[2], _next[3]) = (b, c, d, 0);
        }
        else
            (_next[0], _next[1], _next[2], _next[3]) = (Clamp(a), Clamp(b), Clamp(c), Clamp(d));
    }

    /// <summary>Start talking about what is shown, once per text:
    /// one to three talking sets in a random order, more of them
    /// the longer the text takes to read.</summary>
    public void Talk(string? showing)
    {
        // Only a new string instance starts talking. The same instance shown again, or null, is
        // just recorded.
        if (showing is null || ReferenceEquals(showing, _talking))
        {
            _talking = showing;
            return;
        }
        _talking = showing;
        var order = RandomOrder(FirstTalk, Talks);
        // Reading time is 25 ms a letter plus 500 ms. 80 letters give 2500 and one set, 81 give
        // 2525 and two sets, and more than 180 letters give three.
        var reading = 25 * showing.Length + 500;
        Next(order[0], reading > 2500 ? order[1] : 0, reading > 5000 ? order[2] : 0, 0);
    }

    /// <summary>A random order of 'n' sets from 'first'.</summary>
    private int[] RandomOrder(int first, int n)
    {
        var range = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(first, n));
        var order = new int[n];
        // k advances only when an unused set is picked, so each set appears once in the order.
        for (var k = 0; k < n;)
        {
            var j = _random.Next(n);
            // The first pick never repeats the last set played.
            if (k == 0 && _last == range[j])
                continue;
            if (range[j] != -1)
            {
                order[k++] = range[j];
                range[j] = -1;
            }
        }
        return order;
    }

    /// <summary>Turns the reel on by the elapsed time; a reel that
    /// ends moves on to the next queued set, or from the idle maybe
    /// to a random one of sets 1-3.</summary>
    public void Advance(uint ms)
    {
        _time += (int)ms;
        // 0.018 frames per ms is 18 frames a second. 100 ms turns one frame and keeps 44 ms for
        // later.
        var frames = _time * 0.018;
        var turns = (int)frames;
        // Less than one frame's time just builds up until a later call.
        if (turns < 1)
            return;
        // The leftover time is cut to whole milliseconds.
        _time = (int)(_time - (turns * MsPerFrame));
        while (turns-- > 0)
        {
            // Set can change _seq inside the loop, so each turn reads it again.
            var seq = _seq;
            _frame++;
            if (_frame > _model.Animations[seq].Last)
            {
                // When the idle ends with nothing queued, half the time it rolls into set 1, 2 or
                // 3.
                if (_next[0] == 0 && seq == Sets[0] && _random.Next(2) != 0)
                    _next[0] = _random.Next(3) + 1;
                if (_keeper == 24 && _next[0] == 3)
                    _next[0] = 1;
                // An empty queue gives Set(0), which returns to the idle.
                Set(_next[0]);
                (_next[0], _next[1], _next[2], _next[3]) = (_next[1], _next[2], _next[3], 0);
            }
        }
    }

    /// <summary>The Keeper's picture through the Keeper's camera;
    /// the Bar Room Keepers (1-3) are clipped at the bottom.</summary>
    public ScreenModel Picture(string name)
    {
        var (x, y, z, picture, light) = Cameras[_keeper];
        var cut = _keeper is > 0 and < 4 ? BarClip : 1f;
        // Turns, Cameras and Files each hold 25 entries indexed by Keeper number, so a Keeper
        // outside 0-24 throws.
        return ScreenModels.Place(name, _model, _frame, Turns[_keeper], (x, y, z), picture, Fov, light) with
        {
            ClipBottom = cut,
        };
    }

    /// <summary>
    /// Index 12 is ship03.mdl in Files.
    /// </summary>
    public const int ShipyardKeeper = 12;
    private const int Gareth = 24;
    private const int FirstTalk = 4;
    private const int Talks = 3;
    private const int MsPerLetter = 25;
    private const int MsBase = 500;
    private const int SecondTalkMs = 2500;
    private const int ThirdTalkMs = 5000;
    private const double FramesPerMs = 0.018;
    /// <summary>
    /// 1000 / 18 is about 55.56 ms a frame, the inverse of 0.018 frames per ms.
    /// </summary>
    private const double MsPerFrame = 1000 / 18d;
    private const float Fov = 0.3f;
    private const float BarClip = 0.56951874f;

    /// <summary>Each Keeper's model file.</summary>
    public static IReadOnlyList<string> Files { get; } = [
        "arena02.mdl",
        "bar01.mdl",
        "bar02.mdl",
        "bar03.mdl",
        "dojo02.mdl",
        "dojo03.mdl",
        "inn01.mdl",
        "inn02.mdl",
        "inn03.mdl",
        "mage01.mdl",
        "mage02.mdl",
        "mage03.mdl",
        "ship03.mdl",
        "temple01.mdl",
        "temple02.mdl",
        "temple03.mdl",
        "thief02.mdl",
        "thief03.mdl",
        "townhall01.mdl",
        "townhall02.mdl",
        "townhall03.mdl",
        "weapon01.mdl",
        "weapon02.mdl",
        "weapon03.mdl",
        "gareth.mdl",
    ];

    /// <summary>Each Keeper's camera position, picture and light.</summary>
    private static IReadOnlyList<(float X, float Y, float Z, int Picture, int Light)> Cameras { get; } = [
        ( 462, 1303, -4088,  -8, -22),
        ( 334,  867, -6688,  -8, -20),
        ( 334,  867, -6688,  -8, -20),
        ( 334,  867, -6688,  -8, -20),
        (1055, 1670, -5800,  -2, -19),
        (1055, 1670, -5800,  -2, -19),
        ( 395, 1330, -4568,  -8, -20),
        ( 395, 1330, -4568,  -8, -20),
        ( 395, 1330, -4568,  -8, -20),
        ( 395, 1330, -4568,  -8, -16),
        ( 395, 1330, -4568,  -8, -16),
        ( 395, 1330, -4568,  -8, -16),
        ( 430, 1090, -4988, -10, -16),
        (  85, 1422, -5544,  -8, -14),
        (  85, 1422, -5544,  -8, -14),
        (  85, 1422, -5544,  -8, -14),
        (-218, 1230, -7647,  -8, -12),
        (-218, 1230, -7647,  -8, -13),
        ( 810, 1499, -3922,  -8, -14),
        ( 810, 1499, -3922,  -8, -14),
        ( 810, 1499, -3922,  -8, -14),
        ( 402, 1178, -4768, -10, -12),
        ( 402, 1178, -4768, -10, -12),
        ( 402, 1178, -4768, -10, -12),
        ( 395, 1330, -4568,  -8, -28),
    ];
}
