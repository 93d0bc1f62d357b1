namespace QUAVIRA.Core.Composition;

///<summary>
/// The frame's steps over the world and mind, the simulation seam.
/// </summary>
public sealed class FrameSteps : QUAVIRA.Core.Frame.ISimulationSeams
{
    private WalkWorld _world;
    private QUAVIRA.Core.World.ObjectWorld _objects;
    private QUAVIRA.Core.World.TerrainRegistry _registry;
    /// <summary>
    /// Set by FindEncounterTarget and read by RollRandomEncounter, so the find must run first.
    /// Until then it is 0.
    /// </summary>
    private int _encounterTarget;

    public FrameSteps(WalkWorld w, QUAVIRA.Core.World.ObjectWorld world, QUAVIRA.Core.World.TerrainRegistry registry)
    {
        _world = w;
        _objects = world;
        _registry = registry;
        // Sky is built once here and has no setter; every sky and palette step shares it.
        Sky = new();
    }

    /// <summary>
    /// Called when a frame step is reached; nothing to do here.
    /// </summary>
    public void Reached(Frame.FrameStep step)
    {
    }

    /// <summary>
    /// The frozen clock: the encounter timer holds at its next roll.
    /// </summary>
    public void HoldEncounterTimer()
    {
        QUAVIRA.Core.Encounters.EncounterState state = _world.EncounterState;
        state.Time = state.NextRoll;
    }

    /// <summary>
    /// Finds the target of the coming encounter roll, the member itself when there are no events.
    /// </summary>
    public void FindEncounterTarget(int member)
    {
        // Without events, the member itself is the target.
        _encounterTarget = _world.Events?.FindATarget(member) ?? member;
    }

    /// <summary>
    /// Rolls a random encounter for the found target.
    /// </summary>
    public void RollRandomEncounter()
    {
        _world.Encounters.Roll(_encounterTarget, false, _world.EncounterFacts());
    }

    /// <summary>
    /// Check whether fauna appears near the member.
    /// </summary>
    public void CheckFauna(int member)
    {
        _world.Fauna.Check(member, new(
            _world.FrameMs,
            _world.Spoke,
            (int)_world.Simulation.Clock.Hhmm,
            _world.OwnsTheWorld));
    }

    /// <summary>
    /// Step the noisemakers, the world animation props.
    /// </summary>
    public void PropPhysics()
    {
        _world.Loose.Props();
    }

    /// <summary>
    /// Step the projectile items in flight.
    /// </summary>
    public void ItemPhysics()
    {
        _world.Loose.Items();
    }

    /// <summary>
    /// Decay and animate the held spell, a timed barrier or armor.
    /// </summary>
    public void SpellAccumulation()
    {
        _world.Effects.Accumulation.Run(_world.FrameMs, _world.Spoke);
    }

    /// <summary>
    /// Play the ambient cart sound while a vehicle carries the party.
    /// </summary>
    public void CartSound()
    {
        _world.MoveSound.CartFrame();
    }

    /// <summary>
    /// Continuously reorder the marching characters to follow the leader path.
    /// </summary>
    public void MarchOrder()
    {
        _world.MarchOrder.Update(_objects.Party);
    }

    /// <summary>
    /// Tick the monster textures.
    /// </summary>
    public void MonsterAntagonism()
    {
        _objects.MonsterTextures.Tick(_world.FrameMs);
    }

    /// <summary>
    /// Award the pending experience.
    /// </summary>
    public void AwardExperience()
    {
        _world.Items.Experience.Award();
    }

    /// <summary>
    /// Ramp the fight clock toward its turn pace, or advance it at the idle rate.
    /// </summary>
    public void RampClock(bool ramping)
    {
        _world.Time.Run(ramping, _world.FrameMs, _objects.Party, slot =>
            {
                var member = _world.Party[slot];
                // A missing party member reads as fight jump state 0.
                return member == null ? (byte)0 : member.FightJumpState;
            }, _world.TurnOrder, _world.Steered);
    }

    /// <summary>
    /// Make an NPC that has fallen out of magic range say its farewell.
    /// </summary>
    public void CheckNpcBye()
    {
        _world.Npcs.Farewells();
    }

    /// <summary>
    /// Finish a timed pause when no fight or menu holds it, holding it while one does.
    /// </summary>
    public void RestUp()
    {
        _world.PartyRest.Run(
            _world.FrameMs,
            _world.Simulation.Clock.Speed,
            _world.OwnsTheWorld,
            _world.Simulation.Ramping,
            _objects.Party,
            1);
    }

    /// <summary>
    /// Run every nonparty actor's per-frame update.
    /// </summary>
    public void NpcUpdate() { _world.Npcs.Frame(_world.FrameMs); }
    /// <summary>Run the terrain event blocks — waypoint events and sectors.</summary>
    public void CheckEvents() { _world.Events?.Frame(_world.FrameMs, _world.Simulation.UpdateFrequency, _world.Simulation.Clock.Hhmm); }
    /// <summary>Run the NPC last wish followups.</summary>
    public void CheckTextQueue() { }
    /// <summary>Run the NPC voiced followups.</summary>
    public void CheckTextQuestQueue() { }
    /// <summary>Run the dismiss queue.</summary>
    public void CheckDialogQueue() { _world.Messages?.Frame(_world.FrameMs); }
    /// <summary>Run the voice queue and wave channels.</summary>
    public void CheckSoundQueue() { _world.SpeechDriver.Advance(_world.FrameMs); _world.Speech.Check(); }
    /// <summary>Process the combat queue.</summary>
    public void AttackQueue() { _world.Fight.CheckQueue(); }
    /// <summary>Process the combat queue objects.</summary>
    public void AttackQueueObjects() { _world.Fight.Queue.StepSceneAnimations(_world.FrameMs, _world.Simulation.UpdateFrequency); }
    /// <summary>
    /// Advance the launched projectiles one frame.
    /// </summary>
    public void Missiles()
    {
        _world.Deeds.Launcher.Flight.Update(_world.FrameMs);
    }
    /// <summary>Purge expired encounters.</summary>
    public void PurgeEncounters(int count) { _world.Purges.PurgeEncounters(count, _world.FrameMs); }
    /// <summary>
    /// Age and dissolve expired world items.
    /// </summary>
    public void PurgeWorldItems(int count) { _world.Items.World.Purge(count, _world.Steered); }
    /// <summary>
    /// Place and orient the stereo sound listener to the main camera, once per frame.
    /// </summary>
    public void SoundListener(Frame.FrameView view)
    {
        // Only the main view moves the listener, so other views leave it where it was.
        if (view.IsMain)
        {
            _world.Sounds.Listen(view.Camera.Position, view.Camera.Orientation, _world.FrameMs);
        }
    }

    /// <summary>
    /// The session sky and palette rotation, validated to an area on a change.
    /// </summary>
    public Atmosphere.Sky Sky { get; }

    /// <summary>
    /// Convert the sky to an area's kind.
    /// </summary>
    /// <remarks>
    /// Returns the effective area.
    /// </remarks>
    public int ResetSky(int area)
    {
        return Sky.Reset(
            area,
            _world.Simulation.Underwater,
            _world.Simulation.SkyType,
            _world.Simulation.Clock.Hhmm);
    }

    /// <summary>
    /// Toll the bell the given number of times, keeping the last toll time.
    /// </summary>
    /// <remarks>
    /// Returns the sound the call leaves ringing.
    /// </remarks>
    public int TollBell(int tolls)
    {
        int stamp = _world.Simulation.LastTollTime;
        // Toll may move the stamp, so it is written back for the next toll to see.
        int ringing = _world.Sounds.Toll(tolls, ref stamp, _world.Sounds.BellClock);
        _world.Simulation.LastTollTime = stamp;
        return ringing;
    }

    /// <summary>
    /// Lay the outdoor sky colours from the current time.
    /// </summary>
    public void OutdoorSkyColors()
    {
        Sky.UpdateOutdoors(_world.Simulation.Clock.Hhmm);
    }

    /// <summary>
    /// Rotate every animated palette by one frame.
    /// </summary>
    public void CyclePalette()
    {
        Sky.UpdatePalettes();
    }

    /// <summary>
    /// Keeps one creature's drawn box on its body.
    /// </summary>
    public void SyncCreatureObject(int creature)
    {
        Physics.WorldObject box = _objects.CreatureObjects[creature];
        Physics.Creature body = box.Creature;
        // Creatures flagged KeepLoaded leave their drawn box untouched.
        if ((body.AiFlags & Creatures.CreatureFlags.Gone) != 0)
        {
            return;
        }
        // IgnoreCollision lifts the box by the shadow offset, summed in double, e.g. Y 10 with
        // offset 5 gives 15.
        box.Position = (body.AiFlags & Creatures.CreatureFlags.HasPositionOffset) == 0
            ? body.Position
            : body.Position with { Y = (float)((double)body.Position.Y + body.ShadowOffset) };
        // While the box is turning, pitch and roll are passed as zero; yaw always comes from the
        // body.
        bool turning = box.Turning is not null;
        new QUAVIRA.Core.Missiles.MissileBody(box).Turn(
            turning ? 0f : box.Pitch,
            body.Angles.Y,
            turning ? 0f : box.Roll,
            TrigTables.Game);
        Physics.ModelFrameMotion.Follow(box, body, TrigTables.Game);
        // The registry is moved to the body position, not the lifted box position.
        _registry.Move(box, body.Position);
    }

    /// <summary>
    /// Advance and move the registered persistent spell model effects.
    /// </summary>
    public void SpellEffects()
    {
        _world.Effects.Run(_world.FrameMs, _world.FrameSeconds);
    }

    /// <summary>
    /// Step the trail particles and the burst emitters.
    /// </summary>
    public void ParticleEffects(Frame.FrameView view)
    {
        // The camera is set before the trails run, so they use this view.
        _world.Effects.ViewCamera = view.Camera;
        _world.Effects.Trails.Run(_world.FrameThrottle);
        _world.Effects.Bursts.Run(_world.FrameMs);
    }

    /// <summary>
    /// Finish the turning objects each drawn frame.
    /// </summary>
    public void TurningObjectsDrawn(Frame.FrameView view)
    {
        Physics.DrawnTurning.Run(_world.TurningObjects, view.Camera.Position);
    }

    /// <summary>
    /// Batch and draw the active particle segments, once per drawn frame.
    /// </summary>
    public void ParticleEffectsDrawn(Frame.FrameView view)
    {
        _world.Effects.Trails.DrawAll(view.Camera);
    }

    /// <summary>
    /// Resolve cast storm spells over the world weather.
    /// </summary>
    public void StormSpells()
    {
        _world.Effects.Storms.Run();
    }

    /// <summary>
    /// Advance the spell emitters.
    /// </summary>
    public void Emitters()
    {
        _world.Effects.Emitters.Process(_world.FrameSeconds);
    }

    /// <summary>
    /// Draw the due spell model effects for the current view.
    /// </summary>
    public void SpellEffectsDrawn(Frame.FrameView view)
    {
        _world.Effects.Drawn.Run(new(
            view.Camera.Position,
            view.Camera.Orientation,
            _world.CameraMan,
            _world.OwnCamera));
    }

    /// <summary>
    /// Returns the recorded pick unchanged.
    /// </summary>
    public uint PickAtCheckTarget(uint inputPick)
    {
        return inputPick;
    }
    /// <summary>
    /// Run the weather and the outdoor rain from it.
    /// </summary>
    public void Weather()
    {
        Atmosphere.Weather weather = _world.Weather;
        // Step may return no rain; Draw is called either way.
        Atmosphere.RainCall? rain = weather.Step(new(
            _world.FrameMs,
            _world.FrameSeconds,
            _world.Simulation.Clock.Speed,
            _world.Simulation.Underwater,
            _world.Simulation.CameraArea), _world.Random);
        weather.Rain.Draw(
            rain,
            _world.Camera,
            _world.FrameSeconds,
            Sky.SkyColorPercent,
            _world.Random,
            _world.EffectPool.CrtRandom);
    }
    /// <summary>
    /// Update the automap from the camera's yaw and the member's position.
    /// </summary>
    public void Automap(int member)
    {
        // The automap gets the chopped camera yaw and the member position adjusted to the ground.
        _world.Automap?.Update(
            X87.Chop(_world.Camera.Angles.Y),
            _world.Ground.AdjustBase(_world.Creatures[member].Position, 0f));
    }
    /// <summary>
    /// Read the NPC message slots.
    /// </summary>
    public void NpcMessageQueue()
    {
        _world.Npcs.Messages.Check();
    }
    /// <summary>
    /// Run the ambient sounds.
    /// </summary>
    public void Ambients()
    {
        Sound.WorldSounds sounds = _world.Sounds;
        // The fourth field is true whenever the camera area is not -1.
        Sound.AmbientFrame frame = new(
            _world.FrameMs,
            Sky.AmbientSound,
            _world.Spoke,
            _world.Simulation.CameraArea != -1,
            _world.Camera.Position);
        sounds.Ambients(in frame, _world.Simulation.Underwater, true);
    }
}
