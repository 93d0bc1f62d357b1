/*
 * Runs one world frame in a fixed order and publishes the result. MovementTurn first sets Ramping
 * from the monsters, then steers, then calls Step. Step runs ProcessSystem (encounters, physics
 * and UpdateCreatures) and places the camera, and only then works out the camera area, the water
 * state and the sky, since UpdateSky reads the Underwater value UpdateTerrainState has just set.
 * Ramping is shared state: it holds the encounter timer, keeps the fletch timer full and is passed
 * to RampClock. Host-only work is gated by the frame's NetRole authority, and creature slots below
 * 6 are run as party members, the rest as monsters.
 */
using QUAVIRA.Core;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Frame;

/// <summary>One frame of the world: encounters, physics, creatures and their timers, the queues,
/// terrain water, the sky and the kept target.</summary>
public sealed class Simulation : IMonsterTimers
{
    /// <summary>
    /// A crush tick fires once per 500 ms of frame time, and a fletch tick once a minute outside a
    /// ramp.
    /// </summary>
    private const int CrushPeriodMs = 500;
    private const int FletchPeriodMs = 60000;
    private const int MostTicks = 4;
    private const int PurgeBatch = 4;
    /// <summary>
    /// Together with 1 and 13, these actions never make a monster count toward a fight ramp.
    /// </summary>
    private const short ActionIdleA = 8;
    private const short ActionIdleB = 9;
    private const short ActionNone = -1;
    private const sbyte NotTalking = -1;
    private const int NoMount = -1;
    private const int Outdoors = -1;
    /// <summary>
    /// Leaf contents value that marks an interior leaf as water.
    /// </summary>
    private const int LeafWater = -3;
    private const int DrowningSpoke = 11;
    /// <summary>
    /// A 0.02 s frame gives 10.24 steps before X87.Chop turns it into the int added to WavePhase.
    /// </summary>
    private const double WaveStepsPerSecond = 512.0;
    /// <summary>
    /// Mask of the low six move flag bits that creature objects keep at the end of UpdateCreatures.
    /// </summary>
    private const byte MoveFlagsKept = 63;
    private const int TypeKeepsCursor = 18;
    private const int TargetKeepMs = 100;
    /// <summary>
    /// A creature pick carries its creature slot in the low 16 bits.
    /// </summary>
    private const int PickSlotMask = 0xFFFF;
    private const int HoursOnTheBell = 12;
    private const int SkyOutdoors = 0;
    private const int SkyInside = 1;
    private const int SkyUnderwater = 2;

    private readonly ObjectWorld _world;
    private readonly CreatureTable _creatures;
    private readonly WorldClock _clock;
    private readonly IFrameLevel _level;
    private readonly ISimulationChains _chains;
    private readonly ISimulationSeams _seams;

    public Simulation(ObjectWorld world, CreatureTable table, WorldClock clock, IFrameLevel level,
        ISimulationChains chains, ISimulationSeams seams)
    {
        _world = world;
        _creatures = table;
        _clock = clock;
        _level = level;
        _chains = chains;
        _seams = seams;
        // One creature tick per 50 ms of frame time; this must stay non-zero, because
        // UpdateCreatures divides by it.
        UpdateFrequency = 50;
        CameraArea = Outdoors;
    }

    public WorldClock Clock => _clock;

    public bool Ramping { get; set; }

    public bool CrushTick { get; private set; }

    public int CrushTimer { get; set; }

    public bool FletchTick { get; private set; }

    public int FletchTimer { get; set; }

    public int UpdateFrequency { get; set; }

    public int UpdateRemainder { get; set; }

    public int Ticks { get; private set; }

    public int CameraArea { get; private set; }

    public bool Underwater { get; set; }

    public int WavePhase { get; set; }

    public bool ResetSkyFlag { get; set; }

    public int SkyType { get; set; }

    public int Tolls { get; set; }

    public int Spoke { get; set; }

    public int LastTollTime { get; set; }

    public uint LastTarget { get; set; }

    public int LastTargetTimer { get; set; }

    public uint Target { get; private set; }

    /// <summary>Decides whether a fight is ramping, steers, then runs the frame's step.</summary>
    public WorldFramePublished MovementTurn(in WorldFrameInput input, FrameView view)
    {
        // Must come before Step, because ProcessSystem and UpdateCreatures read Ramping.
        CheckFightRamp();
        _chains.Steer(input.Steered);
        return Step(in input, view);
    }

    /// <summary>The frame's system pass, the camera's area, terrain water, sky, creature objects,
    /// effects, target and queues.</summary>
    public WorldFramePublished Step(in WorldFrameInput input, FrameView view)
    {
        ProcessSystem(in input, view.Member);
        Vec3 cameraAt = _chains.View(view);
        if (!input.SoundsOff)
            _seams.SoundListener(view);
        _seams.Reached(FrameStep.Area);
        // CameraArea feeds UpdateSky, while UpdateTerrainState looks the area up again with
        // AreaAt.
        CameraArea = _level.InteriorOnly(cameraAt);
        _seams.Reached(FrameStep.TerrainState);
        // Runs before UpdateSky, which picks the underwater sky from the Underwater value set
        // here.
        UpdateTerrainState(cameraAt, input.FrameSeconds);
        _seams.Reached(FrameStep.Sky);
        UpdateSky(CameraArea);
        // Objects are synced after ProcessSystem has run this frame's creature turns.
        for (int slot = 0; slot < _creatures.Count; ++slot)
        {
            if (_creatures[slot].InUse != 0)
                _seams.SyncCreatureObject(slot);
        }
        _seams.SpellEffects();
        _seams.ParticleEffects(view);
        _seams.StormSpells();
        _seams.Emitters();
        _seams.TurningObjectsDrawn(view);
        _seams.ParticleEffectsDrawn(view);
        _seams.SpellEffectsDrawn(view);
        CheckTarget(_seams.PickAtCheckTarget(input.Pick), input.FrameMs);
        _seams.Weather();
        _seams.Automap(view.Member);
        if (view.IsMain)
            _seams.NpcMessageQueue();
        _seams.Ambients();
        // Snapshot of this frame's results, taken after every stage has run.
        return new WorldFramePublished(CameraArea, Underwater, WavePhase, SkyType, Tolls, Target);
    }

    /// <summary>Encounters, physics, creatures, NPCs, the queues and the attack queues; the host-only
    /// parts run only with authority.</summary>
    internal void ProcessSystem(in WorldFrameInput input, int member)
    {
        bool authority = input.Net.Authority;
        // A ramping fight holds the encounter timer and rolls no new encounters, even with
        // authority.
        if (Ramping)
            _seams.HoldEncounterTimer();
        else if (authority)
        {
            _seams.FindEncounterTarget(member);
            _seams.RollRandomEncounter();
            _seams.CheckFauna(member);
        }
        if (authority)
        {
            _seams.PropPhysics();
            _seams.ItemPhysics();
            _seams.SpellAccumulation();
        }
        // From here on most steps run on every install; only the attack queue and the purges need
        // authority.
        _chains.PartyFollow();
        _seams.Reached(FrameStep.Creatures);
        UpdateCreatures(in input);
        _chains.NpcTimers(input.FrameMs);
        _seams.NpcUpdate();
        _seams.CheckEvents();
        _seams.CheckTextQueue();
        _seams.CheckTextQuestQueue();
        _seams.CheckDialogQueue();
        _seams.CheckSoundQueue();
        if (authority)
            _seams.AttackQueue();
        _seams.AttackQueueObjects();
        _seams.Missiles();
        if (authority)
        {
            _seams.PurgeEncounters(PurgeBatch);
            _seams.PurgeWorldItems(PurgeBatch);
        }
    }

    /// <summary>A fight is ramping while any active monster outside the party still acts or runs a timer.</summary>
    public void CheckFightRamp()
    {
        bool fighting = false;
        // Starts at 6, so party members never start a fight ramp.
        for (int creature = 6; creature < _creatures.Count; ++creature)
        {
            Physics.Creature c = _creatures[creature];
            short action = (short)c.Action;
            bool counts = c.InUse != 0 && c.DeathState == 0
                && action is not (ActionNone or 1 or (>= ActionIdleA and <= ActionIdleB) or 13);
            // A counting monster must be in the middle of an action or have a running timer.
            if (counts && (action != 0 || c.PhaseClock != 0))
            {
                // For a creature with no Npc record the lifted comparison null != -1 is true, so
                // it counts the same as one whose TalkingTo is set.
                if (c.Species == 0 || c.Npc?.TalkingTo != NotTalking)
                    fighting = true;
            }
        }
        // Worked out from scratch on every call, so the ramp ends on the first frame no monster
        // qualifies.
        Ramping = fighting;
        _seams.RestUp();
    }

    /// <summary>The creature half of the frame: the crush and fletch timers, the tick count, and every
    /// mount, member and creature turn.</summary>
    public void UpdateCreatures(in WorldFrameInput input)
    {
        int frameMs = input.FrameMs;
        _seams.CartSound();
        _seams.MarchOrder();
        CrushTick = false;
        // Any overshoot is dropped: with 10 ms left and a 16 ms frame, the tick fires and the
        // timer restarts at a full 500.
        if (CrushTimer > frameMs)
            CrushTimer -= frameMs;
        else
        {
            CrushTick = true;
            CrushTimer = CrushPeriodMs;
        }
        FletchTick = false;
        // While ramping, the fletch timer is held full, so it fires only after a full minute
        // without a ramp.
        if (Ramping)
            FletchTimer = FletchPeriodMs;
        else if (FletchTimer > frameMs)
            FletchTimer -= frameMs;
        else
        {
            FletchTick = true;
            FletchTimer = FletchPeriodMs;
        }
        _seams.MonsterAntagonism();
        // Leftover time carries to the next frame: 33 ms plus 20 left over, at 50 ms a tick, gives
        // 1 tick and keeps 3 ms.
        int ticks = (frameMs + UpdateRemainder) / UpdateFrequency;
        UpdateRemainder = frameMs + UpdateRemainder - UpdateFrequency * ticks;
        // The cap drops time: a 300 ms frame computes 6 ticks with no remainder, then runs only 4.
        if (ticks > MostTicks)
            ticks = MostTicks;
        Ticks = ticks;
        if (input.Net.Authority)
        {
            _seams.AwardExperience();
            _seams.RampClock(Ramping);
        }
        // Mounted creatures turn first. The next pass skips mounted monsters so that each turns
        // once, but party members run MemberTurn whatever their mount.
        for (int creature = 0; creature < _creatures.Count; ++creature)
        {
            if (_creatures[creature].InUse != 0 && _creatures[creature].Mount != NoMount)
                _chains.CreatureTurn(creature, ticks);
        }
        for (int creature = 0; creature < _creatures.Count; ++creature)
        {
            Physics.Creature c = _creatures[creature];
            if (c.InUse == 0)
                continue;
            if (creature < 6)
                _chains.MemberTurn(creature, ticks);
            else if (c.Action != 13 && c.Mount == NoMount)
                _chains.CreatureTurn(creature, ticks);
        }
        for (int creature = 0; creature < _creatures.Count; ++creature)
        {
            // Only slots with a world object whose Creature is set have their per-frame flags
            // cleared.
            if (!_world.CreatureObjects.TryGetValue(creature, out WorldObject obj) || obj.Creature is not Physics.Creature moved)
                continue;
            // Move flags above the low six bits, and the jump clock AI flag, last for one frame
            // only.
            moved.Flags &= (MoveFlags)MoveFlagsKept;
            moved.AiFlags &= ~CreatureFlags.JumpClock;
        }
        if (input.Net.Authority)
            _seams.CheckNpcBye();
    }

    /// <summary>Whether the camera is under water, and the advance of the wave phase.</summary>
    public void UpdateTerrainState(Vec3 cameraAt, float frameSeconds)
    {
        // Each frame starts dry, and only the matching case below can set the flag.
        Underwater = false;
        int area = _level.AreaAt(cameraAt);
        // The outdoor water test uses the wave phase from before this frame's advance.
        if (area == Outdoors)
            Underwater = _level.IsUnderTerrainWater(cameraAt, WavePhase);
        else if (_level.LeafContents(area, cameraAt) == LeafWater)
            Underwater = true;
        else if (_level.AreaStreamed(area) && Spoke == DrowningSpoke)
            Underwater = _level.IsUnderTerrainWater(cameraAt, WavePhase);
        WavePhase += X87.Chop(frameSeconds * WaveStepsPerSecond);
    }

    /// <summary>Selects the sky for the camera's area: underwater, outdoors with the hourly bell, or inside.</summary>
    public void UpdateSky(int area)
    {
        // A requested reset is applied first and its result becomes the sky type, before the cases
        // below may replace it.
        if (ResetSkyFlag)
        {
            SkyType = _seams.ResetSky(area);
            ResetSkyFlag = false;
        }
        if (Underwater)
        {
            // The sky is reset only on the frame the camera enters water; ResetSky's return value
            // is not used here.
            if (SkyType != SkyUnderwater)
            {
                _seams.ResetSky(area);
                ResetSkyFlag = false;
                SkyType = SkyUnderwater;
            }
        }
        else if (area == Outdoors)
        {
            // The bell tolls the 12-hour count: Hhmm 1530 gives 3 tolls, and 0000 or 1200 gives
            // 12.
            if (_clock.NewHour != 0)
            {
                int hour = (int)(_clock.Hhmm / 100 % 12);
                Tolls = hour != 0 ? hour : HoursOnTheBell;
                _clock.NewHour = 0;
                LastTollTime = 0;
            }
            // Tolls takes TollBell's return value, and tolling goes on over later frames while it
            // stays positive.
            if (Tolls > 0)
                Tolls = _seams.TollBell(Tolls);
            _seams.OutdoorSkyColors();
            SkyType = SkyOutdoors;
        }
        else if (SkyType != SkyInside)
        {
            // Inside, the sky is reset once on entry, as in the underwater case.
            _seams.ResetSky(area);
            ResetSkyFlag = false;
            SkyType = SkyInside;
        }
        _seams.CyclePalette();
    }

    public void ClearTarget()
    {
        Target = 0;
        LastTarget = 0;
        LastTargetTimer = 0;
    }

    /// <summary>A non-zero pick retargets; with no pick, a creature of the cursor-keeping type stays
    /// targeted a little longer.</summary>
    public void CheckTarget(uint pick, int frameMs)
    {
        // Target follows the pick first; only the no-pick branch can bring back the last target.
        Target = pick;
        if (pick != 0)
        {
            LastTarget = pick;
            // A fresh pick restarts the 100 ms keep window.
            LastTargetTimer = TargetKeepMs;
            return;
        }
        ObjectRef last = new(LastTarget);
        if (last.IsCreature)
        {
            // The low 16 bits give the slot, which is checked against the table size before the
            // lookup.
            int slot = (int)LastTarget & PickSlotMask;
            if (slot < _creatures.Count && _creatures[slot].InUse != 0 && _creatures[slot].Type?.TypeId == TypeKeepsCursor)
            {
                Target = LastTarget;
                // The keep window runs down by frame time: 100 ms at 40 ms frames leaves 60, then
                // 20, and the third frame clears LastTarget while still returning it as Target.
                if (LastTargetTimer > frameMs)
                    LastTargetTimer -= frameMs;
                else
                {
                    LastTargetTimer = 0;
                    LastTarget = 0;
                }
                return;
            }
        }
        // Any other last target, or a freed creature or one of another type, is forgotten at once.
        LastTargetTimer = 0;
        LastTarget = 0;
    }
}
