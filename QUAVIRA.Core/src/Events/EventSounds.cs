using System;
using System.Collections.Generic;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Sound;

namespace QUAVIRA.Core.Events;

/// <summary>
/// The start and end sounds of the entity sound records
/// (eventsc.c:5277).
/// </summary>
public sealed class EventSoundRecords
{
    /// <summary>
    /// Three words per record: the start sound first, the end sound
    /// two words on.
    /// </summary>
    private readonly IReadOnlyList<short> _words;

    /// <summary>
    /// Wraps the loaded record words.
    /// </summary>
    public EventSoundRecords(IReadOnlyList<short> words) =>
        this._words = words;

    /// <summary>
    /// OFFSET_ENTITY_SOUND_START.
    /// </summary>
    public short Start(int record) => this.Word(3 * record);

    /// <summary>
    /// The end sound, two words into the record.
    /// </summary>
    public short End(int record) => this.Word(3 * record + 2);

    /// <summary>
    /// One word of the loaded record, a zero past the end.
    /// </summary>
    private short Word(int at) =>
        at >= 0 && at < this._words.Count ? this._words[at] : (short)0;

    /// <summary>
    /// No records: every read is zero.
    /// </summary>
    public static EventSoundRecords None { get; } =
        new(Array.Empty<short>());
}

/// <summary>
/// EventEntitySound (eventsc.c:5230).
/// </summary>
/// <remarks>
/// <para>
/// Mode 0 plays the entity's start sound unless it is started
/// already; mode 1 stops that voice, plays the end sound if there is
/// one and clears the started mark. The sound and the voice are kept
/// in the event's own data words.
/// </para>
/// <para>
/// The voice plays where the entity's middle is, and only if the
/// camera creature is near enough to hear it (eventsc.c:5406-5450).
/// </para>
/// </remarks>
public sealed class EntitySounds
{
    private readonly EventWorld _w;
    private readonly EventSoundRecords _records;
    private readonly IEntitySoundSeams _seams;

    // SOUND_WORD/VOICE_WORD/STARTED_WORD, the event's reserved
    // data words (eventsc.h:432).
    private const int SoundWord = 28;
    private const int VoiceWord = 29;
    private const int StartedWord = 30;

    // key = bsp id · 100000 + entity id, eventsc.c:5352
    private const int KeysPerBsp = 100000;
    private const int NoVoice = -1;

    // the hearing distance, eventsc.c:5409
    private const float Far = 24576f;

    /// <summary>
    /// Builds the entity-sound semantics over the loaded event pool.
    /// </summary>
    /// <param name="w">The state the sound command's words live in.</param>
    /// <param name="records">The sound effect bank the entity names.</param>
    /// <param name="seams">The sound sink and the entity placement.</param>
    public EntitySounds(EventWorld w, EventSoundRecords records, IEntitySoundSeams seams)
    {
        this._w = w;
        this._records = records;
        this._seams = seams;
    }

    /// <summary>
    /// Runs one half of a Create Entity Sound.
    /// </summary>
    public void Run(int bsp, int entity, int record, int mode, int slot)
    {
        // The sound, the voice and the started mark live in this event's data words 28-30, so each
        // event tracks its own voice.
        int[] data = this._w.Queue.Events[slot].Data;

        // Modes other than 0 and 1 change nothing.
        switch (mode)
        {
            case 0:
                // Already started: a second start plays nothing, so voices do not stack.
                if (data[EntitySounds.StartedWord] != 0)
                {
                    break;
                }

                // The voice is cleared first, so a record with no start sound leaves nothing for
                // mode 1 to stop, yet the started mark is still set.
                data[EntitySounds.VoiceWord] = EntitySounds.NoVoice;
                if (record != 0 && this._records.Start(record) != 0)
                {
                    data[EntitySounds.SoundWord] = this._records.Start(record);
                    data[EntitySounds.VoiceWord] =
                        this.Play(bsp, entity, this._records.Start(record));
                }
                data[EntitySounds.StartedWord] = 1;
                break;

            case 1:
                // Record 0, or a record with no end sound, leaves the start voice playing; only
                // the started mark is cleared.
                if (record != 0 && this._records.End(record) != 0)
                {
                    if (data[EntitySounds.VoiceWord] != EntitySounds.NoVoice)
                    {
                        this._seams.Stop(
                            data[EntitySounds.SoundWord],
                            data[EntitySounds.VoiceWord]);
                    }
                    data[EntitySounds.SoundWord] = this._records.End(record);
                    data[EntitySounds.VoiceWord] =
                        this.Play(bsp, entity, this._records.End(record));
                }
                data[EntitySounds.StartedWord] = 0;
                break;
        }
    }

    /// <summary>
    /// A voice played where its entity is, or none if the camera
    /// creature is too far from it (eventsc.c:5406-5450).
    /// </summary>
    public int Play(int bsp, int entity, int sound)
    {
        Vec3 place = this._seams.EntityPlace(bsp, entity);
        double distance = PartyMovement.PartyOrders.Distance(
            place, this._w.Objects.CreatureObjects[this._w.CameraMan].CollisionBase);

        // The negated compare makes a NaN distance count as too far; beyond 24576 no voice plays.
        if (!(distance <= EntitySounds.Far))
        {
            return EntitySounds.NoVoice;
        }

        // The key is the bsp id times 100000 plus the entity: bsp 2, entity 37 gives 200037. Keys
        // stay distinct only while entity ids stay below 100000.
        return this._seams.Play(
            sound, 0, SoundPlace.Entity,
            EntitySounds.KeysPerBsp * bsp + entity,
            place);
    }
}
