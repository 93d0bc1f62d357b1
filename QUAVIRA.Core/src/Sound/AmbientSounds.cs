namespace QUAVIRA.Core.Sound;

/// <summary>
/// The two wandering ambient sounds, outdoors by the time of day and the
/// weather, underground by the kind of place: each has its own clock counting
/// down by the frame and, once due and its previous sound ended, plays the
/// next one at a random offset from the camera and waits three to six seconds.
/// </summary>
public sealed class AmbientSounds(GameRandom random, IAmbientSeams seams)
{
    /// <summary>
    /// Waits is both the floor and the random span of a clock, so a drawn wait is 3000 + 0..2999,
    /// giving 3000 to 5999 ms.
    /// </summary>
    private const int Waits = 3000;
    /// <summary>
    /// NoSound marks that nothing has played yet, so Ended lets the first sound through without
    /// asking the seams.
    /// </summary>
    private const int NoSound = -1;

    private const int Grass = 30;

    private const int Birds = 27;
    private const int NightBird = 32;
    private const int Rook = 31;
    private const int Crow = 612;
    private const int Fly = 613;
    private const int Bird = 29;
    private const int OtherBird = 616;
    private const int Drip = 628;

    /// <summary>
    /// An offset per axis is steps × 768 + basis. With 8 steps from 6144 it is 6144 to 11520; with
    /// 4 steps from 3072 it is 3072 to 5376. It is only ever added to the camera.
    /// </summary>
    private const double Spacing = 768;
    private const double Far = 6144;
    private const double Near = 3072;

    private static ReadOnlySpan<int> DungeonA =>
        [37, 38, 617, 618, 41, 628];

    private static ReadOnlySpan<int> DungeonB =>
        [39, 40, 619, 620, 621, 629];

    private static ReadOnlySpan<int> Cave =>
        [41, 626, 627, 628, 629];

    private static ReadOnlySpan<int> Tomb =>
        [622, 623, 624, 625];

    private static ReadOnlySpan<int> Night =>
        [34, 34, 35, 35, 626, 36, 615];

    /// <summary>
    /// The clock, the last sound and its voice, one set for either ambient sound.
    /// </summary>
    public int ClockA { get; set; }
    public int LastA { get; set; } = NoSound;
    public int VoiceA { get; set; }
    public int ClockB { get; set; }
    public int LastB { get; set; } = NoSound;
    public int VoiceB { get; set; }

    /// <summary>
    /// Plays nothing while switched off or under water; underground the
    /// dungeon's sounds, elsewhere the outdoor ones.
    /// </summary>
    public void Step(in AmbientFrame frame, bool on, bool underwater)
    {
        if (!on || underwater)
        {
            return;
        }

        if (frame.InDungeon)
        {
            StepDungeon(in frame);
            return;
        }

        // DueA runs before Ended, so a due clock is redrawn even when the last sound still plays.
        // That pass is then skipped for a whole new wait.
        if (DueA(frame.FrameMs) && Ended(LastA, VoiceA))
        {
            // Any phase outside 0 to 5 replays the last sound.
            LastA = frame.Phase switch
            {
                0 or 1 or 4 => Grass,
                2 or 3 => Birds + random.Next(2),
                5 => NightBird + random.Next(2),
                _ => LastA,
            };
            VoiceA = seams.Play(LastA, Around(frame.Camera, Far));
        }

        if (DueB(frame.FrameMs) && Ended(LastB, VoiceB))
        {
            // Spoke 3 or 11 counts as cloudy: one pass in five plays a fly sound instead of a
            // bird.
            var cloudy = frame.Spoke is 3 or 11;
            LastB = frame.Phase switch
            {
                0 or 1 or 4 => cloudy && random.Next(5) == 0
                    ? Fly + (random.Next(3) == 0 ? 1 : 0)
                    : random.Next(2) != 0 ? Rook : Crow,
                2 or 3 => cloudy && random.Next(5) == 0
                    ? Fly + (random.Next(2) == 0 ? 1 : 0)
                    : random.Next(2) != 0 ? Bird : OtherBird,
                5 => Night[random.Next(7)],
                _ => LastB,
            };
            VoiceB = seams.Play(LastB, Around(frame.Camera, Far));
        }
    }

    private void StepDungeon(in AmbientFrame frame)
    {
        // Underground, Spoke is the kind of place; 5 to 7 are caves.
        var cave = frame.Spoke is 5 or 6 or 7;

        if (DueA(frame.FrameMs) && Ended(LastA, VoiceA))
        {
            LastA = cave
                ? Cave[random.Next(5)]
                : frame.Spoke is not (2 or 8 or 12) || random.Next(10) != 0 // one in ten a tomb sound in these places
                    ? DungeonA[random.Next(6)]
                    : Tomb[random.Next(4)];
            VoiceA = seams.Play(LastA, Around(frame.Camera, Far));
        }

        if (DueB(frame.FrameMs) && Ended(LastB, VoiceB))
        {
            // The far offsets are drawn even when a drip replaces them, so the random sequence
            // moves on either way.
            var offsets = Offsets(8, Far);
            if (cave && random.Next(2) != 0)
            {
                LastB = Drip + random.Next(2); // in caves every other pass there's a drip
                offsets = Offsets(4, Near);    // and it's nearer
            }
            else
            {
                LastB = DungeonB[random.Next(6)];
            }

            VoiceB = seams.Play(LastB, Plus(frame.Camera, offsets));
        }
    }

    private bool DueA(int frameMs)
    {
        var (due, clock) = Run(ClockA, frameMs);
        ClockA = clock;
        return due;
    }

    private bool DueB(int frameMs)
    {
        var (due, clock) = Run(ClockB, frameMs);
        ClockB = clock;
        return due;
    }

    /// <summary>
    /// A clock at or below the frame's length is due; only then is a random wait drawn.
    /// </summary>
    private (bool Due, int Clock) Run(int clock, int frameMs) => clock <= frameMs
        ? (true, Waits + random.Next(Waits)) // three to six seconds
        : (false, clock - frameMs);

    private bool Ended(int sound, int voice) => sound == NoSound || seams.Ended(sound, voice);

    // Eight steps per axis past the basis.
    private Vec3 Around(Vec3 camera, double basis) => Plus(camera, Offsets(8, basis));

    private Vec3 Offsets(int steps, double basis) => new(
        (float)(random.Next(steps) * Spacing + basis),
        (float)(random.Next(steps) * Spacing + basis),
        (float)(random.Next(steps) * Spacing + basis));

    private static Vec3 Plus(Vec3 a, Vec3 b) => new((float)(a.X + b.X), (float)(a.Y + b.Y), (float)(a.Z + b.Z));
}
