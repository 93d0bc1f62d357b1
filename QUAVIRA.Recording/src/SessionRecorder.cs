using System.Collections.Generic;
using System.Globalization;
using System.Text;
using QUAVIRA.Game;
using QUAVIRA.HostApi;
using QUAVIRA.Runner;
using QUAVIRA.Runner.Flow;

namespace QUAVIRA.Recording;

/// <summary>
/// Records what one session does: everything that could differ between two
/// runs of the same start is kept in one append-only tape, in the order it
/// happened, together with the files the session read.
/// </summary>
public sealed class SessionRecorder : IWalkStartNote
{
    /// <summary>A digest every this many frames, so that opening a recording
    /// near the end of the session does not have to sit through the whole of it.</summary>
    public const int CheckpointEvery = 300;
    /// <summary>
    /// The cap on saves and settings kept, all together: 6 * 1024 * 1024 = 6,291,456 bytes. The L
    /// keeps the product in long.
    /// </summary>
    private const long FilesLimit = 6L * 1024 * 1024;

    private readonly TapeWriter _tape = new();
    private readonly TapeEntryWriter _entries;
    /// <summary>
    /// Every tape write and counter change goes under this one gate, so entries from the clock,
    /// input, output and notes keep a single order.
    /// </summary>
    private readonly System.Threading.Lock _gate = new();
    private readonly string _program;
    private readonly string _commit;
    private readonly Dictionary<string, byte[]> _files = new(StringComparer.Ordinal);
    /// <summary>
    /// Names the program wrote itself. Later readings of these names are never kept.
    /// </summary>
    private readonly HashSet<string> _written = new(StringComparer.Ordinal);
    private long _fileBytes;
    private ulong _combined = 14695981039346656037ul;   // of this walk — restarted at each one
    private long _walkFrames;                           // frames since this walk began
    /// <summary>
    /// Counts across all walks and is never reset. Frames reads it without the gate, so it is read
    /// with Volatile.
    /// </summary>
    private long _frames;
    private int _walks;
    private int _settingsFiles;
    private bool _active;
    private bool _filesCut;
    /// <summary>
    /// Empty while the recording can be replayed from its start.
    /// </summary>
    private string _notReplayable = "";
    /// <summary>
    /// Set by FromSave, and cleared both when a walk begins and by FromElsewhere.
    /// </summary>
    private byte[]? _pendingSave;

    public SessionRecorder(string program, string commit)
    {
        _program = program;
        _commit = commit;
        _entries = new TapeEntryWriter(_tape);
    }

    /// <summary>The packed size of the tape so far.</summary>
    public long TapeBytes => _tape.PackedBytes;

    /// <summary>Every frame since the program started.</summary>
    public long Frames => System.Threading.Volatile.Read(ref _frames);

    /// <summary>The current walk, the frames in it so far and their combined digest.</summary>
    public (int, long, ulong) Position
    {
        get
        {
            // Read together under the gate, so all three describe the same frame.
            lock (_gate) return (_walks, _walkFrames, _combined);
        }
    }

    /// <summary>Wraps the host's clock so that every value it gives is also recorded.</summary>
    public Func<uint> Clock(Func<uint> inner) => () =>
    {
        // The host's clock is called outside the gate. Only recording its value holds it.
        var value = inner();
        lock (_gate) _entries.Clock(value);
        return value;
    };

    /// <summary>Wraps the player's folder so that what is read from and written to it is recorded.</summary>
    public IPlayerFolder Folder(IPlayerFolder inner) => new RecordingPlayerFolder(inner, this);

    /// <summary>
    /// A save the next walk will start from.  Held until the walk begins, and
    /// discarded if the start turns out to come from elsewhere.
    /// </summary>
    public void FromSave(byte[] save)
    {
        lock (_gate) _pendingSave = save;
    }

    /// <summary>
    /// A play-through that starts from something this recording does not hold.
    /// Recorded as the reason it cannot be replayed from its start; the first
    /// such reason is kept.
    /// </summary>
    public void FromElsewhere(string where)
    {
        lock (_gate)
        {
            _pendingSave = null;                        // anything that came with it is theirs too
            // The first reason wins, and later ones are dropped.
            _notReplayable = _notReplayable.Length > 0 ? _notReplayable : where;
        }
    }

    /// <summary>
    /// A new walk starts: the save it starts from, if any, and the settings
    /// file's own bytes as of this start are kept, and the walk's frame count
    /// and digest begin again.
    /// </summary>
    public void WalkBegan(string settingsJson, bool showsLoading)
    {
        lock (_gate)
        {
            // Walks count from 1, so the first walk's save is kept as walk/1.sav.
            _walks++;
            // A save over the files limit comes back as an empty name. The start entry then says
            // no save, which is the same as starting fresh.
            var save = _pendingSave is { } pending ? Keep($"walk/{_walks}.sav", pending) : "";
            // Cleared even when Keep refused it, so it never carries into a later walk.
            _pendingSave = null;
            // The settings counter is shared with SettingsChanged, so every settings file gets a
            // new name and none replaces another.
            _entries.WalkStart(new WalkStartEntry(save, Keep($"settings/{++_settingsFiles}.json", Encoding.UTF8.GetBytes(settingsJson)), showsLoading));
            _walkFrames = 0;
            // Restarted with the walk, so a checkpoint's digest covers only this walk's frames.
            _combined = 14695981039346656037ul;
            _active = true;
        }
    }

    /// <summary>The settings changed during a walk: kept as a new settings file
    /// and noted on the tape.</summary>
    public void SettingsChanged(string settingsJson)
    {
        lock (_gate) _entries.Note("settings:" + Keep($"settings/{++_settingsFiles}.json", Encoding.UTF8.GetBytes(settingsJson)));
    }

    /// <summary>A remark to add to the tape.  The end of a walk also ends the
    /// recorder's active walk.</summary>
    public void Note(string text)
    {
        lock (_gate)
        {
            _entries.Note(text);
            // Only this exact text ends the walk. After it, Snapshot adds no checkpoint.
            if (text == "walk-ended") _active = false;
        }
    }

    public void Input(in FrameInput input)
    {
        lock (_gate) _entries.Frame(in input);
    }

    /// <summary>
    /// One frame's digest, combined into the walk's own; every
    /// <see cref="CheckpointEvery"/> frames the combined digest is written out.
    /// </summary>
    public void Output(ulong hash)
    {
        lock (_gate)
        {
            // Combined before counting, so the checkpoint at walk frame 300 covers frames 1 to
            // 300.
            _combined = FrameHasher.Combine(_combined, hash);
            _frames++;
            ++_walkFrames;
            // Counted within the walk, so each walk checkpoints at its own frames 300, 600 and so
            // on.
            if (_walkFrames % CheckpointEvery == 0)
            {
                _entries.Checkpoint(_walkFrames, _combined);
            }
        }
    }

    /// <summary>
    /// Everything in the recording as it stands — the tape and the files the
    /// session read — so that it can be shared and played back elsewhere.
    /// A walk in progress gets a checkpoint at its current frame first.
    /// </summary>
    public SessionRecording Snapshot()
    {
        lock (_gate)
        {
            // Skipped at a multiple of 300, because Output already wrote that checkpoint. It is
            // also skipped at frame 0 of a fresh walk.
            if (_active && _walkFrames % CheckpointEvery != 0)
            {
                _entries.Checkpoint(_walkFrames, _combined);
            }

            return new SessionRecording
            {
                Header = new RecordingHeader
                {
                    Program = _program,
                    Commit = _commit,
                    Frames = _frames,
                    Walks = _walks,
                    Cut = _tape.Full || _filesCut,
                    NotReplayable = _notReplayable,
                },
                Tape = _tape.Snapshot(),
                Files = new Dictionary<string, byte[]>(_files, StringComparer.Ordinal),
            };
        }
    }

    /// <summary>
    /// What is in the recording: frames, walks and size, and whether anything
    /// was left out or it cannot be replayed from its start.
    /// </summary>
    public string Describe()
        => string.Create(CultureInfo.InvariantCulture,
               $"since the program started: {Frames} frames in {_walks} walk(s), {Math.Max(1L, _tape.PackedBytes / 1024)} KB")
           + (_tape.Full ? "; cut at its limit (the end of the session is not in it)" : "")
           + (_filesCut ? "; a saved game left out (the saves folder is over the limit)" : "")
           + (_notReplayable.Length > 0 ? "; not replayable from its start: " + _notReplayable : "");

    /// <summary>
    /// The file as it was read — keeping the first reading, so that a second one
    /// cannot overwrite it.
    /// </summary>
    internal void Read(string name, byte[]? bytes)
    {
        // A reading with no bytes keeps nothing.
        if (bytes is null) return;
        lock (_gate)
        {
            if (_written.Contains(name)) return;        // loaded from our own write —
            Keep(name, bytes);                          // not what the session started with
        }
    }

    /// <summary>A file the program wrote rather than read: a later reading of
    /// it is only ever what the program already had.</summary>
    internal void Wrote(string name)
    {
        // A name read before it was written keeps that first reading. Keep never replaces a name.
        lock (_gate) _written.Add(name);
    }

    internal void Now(DateTime now)
    {
        // Only the ticks go on the tape. The DateTime's Kind is not recorded.
        lock (_gate) _entries.Now(now.Ticks);
    }

    /// <summary>Keeps a file under its name, once, for a caller holding the gate.
    /// Past the files limit nothing more is kept, and the name returned is empty.</summary>
    private string Keep(string name, byte[] bytes)
    {
        // An already kept name returns at once, so its bytes are neither replaced nor counted
        // twice.
        if (_files.ContainsKey(name)) return name;
        // A file that brings the total exactly to the limit is kept. After one file is refused, a
        // smaller later file can still fit.
        if (_fileBytes + bytes.Length > FilesLimit)
        {
            _filesCut = true;                           // the recording says it is not the whole
            return "";                                  // of what the game had — never a wrong one
        }
        _fileBytes += bytes.Length;
        _files[name] = bytes;
        return name;
    }
}
