using System;
using QUAVIRA.Core.PartyMovement;

namespace QUAVIRA.Core.Atmosphere;

/// <summary>
/// What the weather hands the renderer to draw rain with.
/// </summary>
public readonly record struct RainCall(
    int Direction, int Speed, int Drops, int Temperature,
    int DropSpeed, int DropLength);

/// <summary>
/// What one frame hands the weather: the frame's milliseconds and seconds,
/// how fast the clock runs, and whether the view is underwater or in an
/// area other than outdoors.
/// </summary>
public readonly record struct WeatherFrame(
    int FrameMs,
    float FrameSeconds,
    int ClockSpeed,
    bool Underwater,
    int Area);

/// <summary>
/// The weather: a clear spell that once in a while gives way to a storm,
/// which builds up, dies down, turns the wind and sizes the rain.
/// </summary>
public sealed class Weather
{
    public const int Clear = 0;
    public const int Storm = 1;
    public const int ForcedSnow = 2;
    public const int ForcedRain = 3;

    private const int Outdoors = -1;
    private const int TickMs = 1000;   // the second the weather steps on

    private const int Turn = 1024;             // a full circle of facing
    private const int TurnMask = Turn - 1;
    private const int StrengthRange = 80;
    private const int LeastStrength = 20;
    /// <summary>
    /// StormMax 50 gives a storm of 14400 * 50 / 100 = 7200 in StormTime's units.
    /// </summary>
    private const int StormSecondsAtFull = 14400;
    private const int Percent = 100;
    private const int NextStormRange = 57600;
    private const int LeastNextStorm = 28800;
    private const int BuildingUp = 1;
    private const int DyingDown = 2;
    private const int StepRange = 4;
    private const int FadeRange = 2;
    private const int LeastWhileDue = 10;
    private const int MostWindVelocity = 64;
    private const int StormDropSpeed = 44;
    private const int Freezing = 32;
    private const int BelowFreezing = 31;
    private const int ForcedDirection = 100;
    private const int ForcedSpeed = 10;
    private const int ForcedDrops = 128;

    private const int WaterPhaseStep = 64;
    private const float WindScale = .01f;
    private const double WindGain = 1.66;

    private const int Stars = 1024;

    /// <summary>Clear, Storm, ForcedSnow or ForcedRain</summary>
    public int Kind;

    public int WaterPhase;

    /// <summary>milliseconds left to the next second's step</summary>
    public int StepTimer;

    /// <summary>how long the current spell has run</summary>
    public int StormTime;

    /// <summary>the storm's current strength</summary>
    public int StormValue;

    /// <summary>the strength the storm builds up to</summary>
    public int StormMax;

    /// <summary>how long the current spell lasts</summary>
    public int StormDuration;

    /// <summary>the direction the wind turns toward</summary>
    public int StormDirection;

    /// <summary>0 none, BuildingUp or DyingDown</summary>
    public int StormPhase;

    public float WindSpeed;

    public float WindMaxSpeed;

    public int Temperature = 72;

    public int WindDirection = 100;

    public int WindVelocity = 10;

    public int Drops = 64;

    public int DropSpeed = 48;

    public int DropLength = 64;

    public Rain Rain { get; } = new Rain(TrigTables.Game);

    /// <summary>Starts a clear spell, with the next storm a random time
    /// away, and draws the random numbers the stars take.</summary>
    public void Init(GameRandom random, Func<int> crt)
    {
        Kind = Clear;
        Temperature = 72;
        StepTimer = 0;
        WindDirection = 100;
        WindVelocity = 5;
        DropSpeed = 48;
        StormTime = 0;
        DropLength = 64;

        StormPhase = 0;
        // In a clear spell StormDuration holds the wait until the next storm, not a storm's
        // length.
        StormDuration = random.Next(NextStormRange) + LeastNextStorm;
        WaterPhase = 0;

        // The draws are thrown away. Their count keeps random and crt in step, so changing it
        // shifts everything drawn afterwards.
        for(int i = 0; i < Stars; i++)
        {
            random.Next(Stars);
            random.Next(Stars);
            crt();
        }

        Rain.Init(crt);
    }

    /// <summary>One frame's weather. Indoors and underwater nothing
    /// turns. A clear spell counts its seconds toward the next storm; a
    /// storm steps each second, turns the wind and sizes the rain, and
    /// hands back what to rain with.</summary>
    public RainCall? Step(in WeatherFrame frame, GameRandom random)
    {
        // Runs before the indoor check, so the phase keeps turning everywhere and wraps at 1024
        // every 16 frames.
        WaterPhase = (WaterPhase + WaterPhaseStep) & TurnMask;

        if(frame.Underwater || frame.Area != Outdoors)
        {
            return null;
        }

        // StormTime grows by the clock speed, not by milliseconds, once per elapsed second.
        int storedClock = StormTime + frame.ClockSpeed;
        int newStepTimer = StepTimer - frame.FrameMs;

        if(Kind == Clear)
        {
            if(frame.FrameMs < StepTimer)
            {
                StepTimer = newStepTimer;
                return null;
            }

            StormTime = storedClock;
            // Reset to a full second; the frame's overshoot is not carried over.
            StepTimer = TickMs;
            if(StormTime > StormDuration)
            {
                // The frame that starts a storm still returns null.
                StartStorm(random);
            }
            return null;
        }

        // Forced snow and rain take this path too, since only Clear is handled above.
        if(frame.FrameMs < StepTimer)
        {
            StepTimer = newStepTimer;
        }
        else
        {
            StormTime = storedClock;
            StepTimer = TickMs;
            StepStorm(random);
        }

        // Wind and rain are sized every frame, including the frame on which StepStorm ends the
        // storm. RainNow then returns null.
        TurnWind(frame.FrameSeconds);
        SizeTheRain();
        return RainNow();
    }

    /// <summary>
    /// Copies every field, and Rain through its own CopyFrom. A new field needs a line here to
    /// survive a copy.
    /// </summary>
    public void CopyFrom(Weather other)
    {
        Kind = other.Kind;
        Temperature = other.Temperature;
        WaterPhase = other.WaterPhase;
        StepTimer = other.StepTimer;
        WindDirection = other.WindDirection;
        WindVelocity = other.WindVelocity;
        Drops = other.Drops;
        StormTime = other.StormTime;
        StormValue = other.StormValue;
        StormMax = other.StormMax;
        StormDuration = other.StormDuration;
        StormDirection = other.StormDirection;
        StormPhase = other.StormPhase;
        DropSpeed = other.DropSpeed;
        DropLength = other.DropLength;
        WindSpeed = other.WindSpeed;
        WindMaxSpeed = other.WindMaxSpeed;
        Rain.CopyFrom(other.Rain);
    }

    /// <summary>
    /// Starts a storm with a random strength, a duration that grows with
    /// it, and a random direction for the wind to turn toward.
    /// </summary>
    private void StartStorm(GameRandom random)
    {
        Kind = Storm;
        StormPhase = BuildingUp;
        StormTime = 0;
        StormValue = 0;
        StormMax = random.Next(StrengthRange) + LeastStrength;
        StormDuration = StormSecondsAtFull * StormMax / Percent;
        StormDirection = random.Next(Turn);
        WindSpeed = 1f;
        DropSpeed = StormDropSpeed;
        DropLength = 64;
    }

    /// <summary>
    /// A second's stepping: building up the storm grows toward its top
    /// strength until half its time is gone; dying down it wanders, held
    /// at least at LeastWhileDue while its time lasts; once its time is out
    /// it weakens until it is gone and a clear spell begins. Now and then
    /// the wind picks a new direction.
    /// </summary>
    private void StepStorm(GameRandom random)
    {
        if(StormPhase == DyingDown)
        {
            // Subtracting 2 rather than the 1 used while building tips the wander downward.
            StormValue = StormValue + random.Next(StepRange) - 2;
            if(StormTime < StormDuration && StormValue < LeastWhileDue)
            {
                StormValue = LeastWhileDue;
            }
        }
        else
        {
            StormValue = StormValue + random.Next(StepRange) - 1;
            if(StormValue > StormMax)
            {
                StormValue = StormMax;
            }
            if(StormDuration / 2 < StormTime)
            {
                StormPhase = DyingDown;
            }
        }

        // Past its time the storm weakens each second. Below 1 it becomes a clear spell, and
        // StormDuration turns into the wait until the next storm.
        if(StormDuration < StormTime)
        {
            StormValue -= random.Next(FadeRange);
            if(StormValue < 1)
            {
                StormPhase = 0;
                StormTime = 0;
                StormDuration = random.Next(NextStormRange) + LeastNextStorm;
                Kind = Clear;
            }
        }

        // The stronger the storm, the likelier a new wind direction each second.
        if(random.Next(Percent) < StormMax)
        {
            StormDirection = random.Next(Turn);
            WindSpeed = 1f;
        }
    }

    /// <summary>Turns the wind toward the storm's direction, faster the
    /// stronger the storm.</summary>
    private void TurnWind(float frameSeconds)
    {
        // StormValue 50 gives 17800, so at 0.016 frame seconds WindMaxSpeed is about 2.85.
        int strength = (2 * StormValue + 256) * StormValue;
        WindMaxSpeed = (float)((double)strength * frameSeconds * WindScale);
        if(X87.BitsBelow(WindMaxSpeed, 1f))
        {
            WindMaxSpeed = 1f;
        }
        if(X87.BitsBelow(WindSpeed, 1f))
        {
            WindSpeed = 1f;
        }
        if(X87.Below(WindSpeed, WindMaxSpeed))
        {
            // Grows 1.66-fold each frame until it is held at WindMaxSpeed.
            WindSpeed = (float)(WindSpeed * WindGain);
        }
        if(X87.Above(WindSpeed, WindMaxSpeed))
        {
            WindSpeed = WindMaxSpeed;
        }

        int direction = CreatureMotion.AngleDifference(WindDirection, StormDirection) > 0
            ? X87.Chop((double)WindDirection + WindSpeed)
            : X87.Chop((double)WindDirection - WindSpeed);
        // C#'s % keeps the sign, so -3 stays -3 here and becomes 1021 below.
        WindDirection = direction % Turn;
        if(WindDirection < 0)
        {
            WindDirection += Turn;
        }
    }

    /// <summary>Sizes the drops by the storm's strength: WindVelocity is
    /// the strength capped at 64, DropSpeed and DropLength grow with it,
    /// and Drops is the strength doubled plus the wind, at least one.</summary>
    private void SizeTheRain()
    {
        // StormValue 50 gives WindVelocity 50, DropSpeed 56, DropLength 80 and 150 drops. At 99,
        // WindVelocity is capped at 64 and there are 262 drops.
        WindVelocity = Math.Clamp(StormValue, 0, MostWindVelocity);
        DropSpeed = StormValue * 16 / Percent + 48;
        DropLength = StormValue * 32 / Percent + 64;
        Drops = 2 * StormValue + WindVelocity;
        if(Drops < 1)
        {
            Drops = 1;
        }
    }

    /// <summary>What to rain with: the storm's own drops and wind, the
    /// fixed ones for forced snow and rain, nothing in a clear spell.</summary>
    private RainCall? RainNow()
    {
        if(Kind == Storm)
        {
            // This clamp changes Temperature itself, not only the value handed out. A storm lifts
            // it to at least 32, and forced snow lowers it to at most 31.
            if(Temperature < Freezing)
            {
                Temperature = Freezing;
            }

            return new RainCall(WindDirection, WindVelocity, Drops,
                Temperature, DropSpeed, DropLength);
        }

        if(Kind == ForcedSnow || Kind == ForcedRain)
        {
            if(Kind == ForcedSnow && Temperature > BelowFreezing)
            {
                Temperature = BelowFreezing;
            }
            return new RainCall(
                ForcedDirection, ForcedSpeed, ForcedDrops,
                Temperature, DropSpeed, DropLength);
        }

        return null;
    }
}
