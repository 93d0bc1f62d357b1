namespace QUAVIRA.Core.Speech;

/// <summary>
/// The queue of lines being spoken, ported from the speech module of the source
/// (ALLSPEECH.C between 1005 and 1466). Each line's sound file name is built from its kind,
/// speaker, line and segment.
/// </summary>
public sealed class SpeechQueue
{
    private ISpeechDriver _driver;
    private Func<int, short> _species;
    private SpeechFolders _folders;

    /// <summary>
    /// The line kinds whose names the queue knows (DEFS.H:2900).
    /// </summary>
    public const short Npc = 67;
    public const short Guildmaster = 75;
    public const short Narrator = 78;
    public const short Member = 80;

    public const sbyte Silent = 0;
    public const sbyte Playing = 1;
    public const sbyte BetweenSegments = -2;
    public const sbyte NoFile = -1;

    /// <summary>
    /// The table index the narrator's opening line speaks over (ALLSPEECH.C:1423).
    /// </summary>
    public const int NarratorSpeaker = 240;

    /// <summary>
    /// Places in the queue (DEFS.H:2926).
    /// </summary>
    public const int Places = 32;

    /// <summary>
    /// <c>MASTER_SPEECH_ARRAY</c> (DEFS.H:2916): one byte per speaker.
    /// </summary>
    private const int Speakers = 241;

    /// <summary>
    /// The states an entry goes through (ALLSPEECH.C:1110/1173/1190/1343).
    /// </summary>
    private const short ToStart = 0;
    private const short OnePlaying = 1;
    private const short NextSegment = 2;
    private const short SegmentPlaying = 3;

    /// <summary>
    /// The first guildmaster's place in the speakers' table (ALLSPEECH.C:1400).
    /// </summary>
    private const int GuildmasterBase = 6;

    /// <summary>
    /// The language letter the file names start with (ALLSPEECH.C:1051; DEFS.H:2890).
    /// </summary>
    private const char LanguagePrefix = 'E';

    /// <summary>
    /// The handle of an entry with no file open (ALLFIL.C:4925).
    /// </summary>
    private const int NoHandle = -1;

    /// <summary>
    /// species maps a speaker to the number that picks an NPC's directory and file suffix.
    /// </summary>
    public SpeechQueue(ISpeechDriver driver, Func<int, short> species, SpeechFolders folders)
    {
        _driver = driver;
        _species = species;
        _folders = folders;

        _entries = new Entry[Places];
        // Speakers index this table directly, so a speaker must be from 0 to 240; 240 is the
        // narrator's place.
        _talk = new sbyte[Speakers];

        // InitSpeechVariables (ALLSPEECH.C:1511).
        NarratorPage = -1;
    }

    /// <summary>
    /// The number of entries in the queue. The internal set is for a session's restore.
    /// </summary>
    public int Count { get; internal set; }

    /// <summary>
    /// The segment the narrator is on; <c>-1</c> when there is none. The internal set is
    /// for a session's restore.
    /// </summary>
    public int NarratorPage { get; internal set; }

    /// <summary>
    /// The line at place <paramref name="place"/>.
    /// </summary>
    public Entry this[int place] => _entries[place];

    /// <summary>
    /// One speaker's talk bit.
    /// </summary>
    public sbyte TalkBit(int who) => _talk[who];

    /// <summary>
    /// Marks one speaker's talk bit as having no file, ported from <c>TimeSpeaker</c>.
    /// </summary>
    public void TimeIt(int who) => _talk[who] = -1;

    /// <summary>
    /// Sets one speaker's talk bit, after a session's restore.
    /// </summary>
    public void SetTalkBit(int who, sbyte bit) => _talk[who] = bit;

    /// <summary>
    /// Adds a line to the queue, ported from <c>Queue_Speech_To_Speak</c> (ALLSPEECH.C:188):
    /// one that has nobody to speak it, or finds the queue full, is simply dropped.
    /// </summary>
    public void Queue(int who, short line, short kind)
    {
        // Only -1 is refused here; any other negative speaker is queued and then dropped by Check.
        if (who == -1 || Count >= Places)
        {
            return;
        }

        // New lines go on the end, behind every line already queued.
        _entries[Count++] = new Entry { Kind = kind, Line = line, Speaker = (short)who, Op = ToStart, Segment = 0, Handle = NoHandle, Instance = 0 };
    }

    /// <summary>
    /// <c>Zero_Speech_Queue</c> (ALLSPEECH.C:163): every open member file is closed before
    /// the queue is emptied and the talk bits cleared.
    /// </summary>
    public void Clear()
    {
        for (int i = 0; i < Count; i++)
        {
            // Only entries in the member state are closed here.
            if (_entries[i].Op == OnePlaying)
            {
                _driver.Close(_entries[i].Handle);
            }
        }

        Count = 0;
        // Zeroing every bit sets all speakers Silent, including those marked NoFile.
        Array.Clear(_talk);
    }

    /// <summary>
    /// <c>Check_Speech</c> (ALLSPEECH.C:1466): one turn over every entry; a finished entry
    /// is taken out of the queue (ALLSPEECH.C:1448-1460).
    /// </summary>
    public void Check()
    {
        int i = 0;
        while (i < Count)
        {
            ref Entry e = ref _entries[i];
            bool done;
            if (e.Speaker < 0)
            {
                // An entry with no speaker is dropped (ALLSPEECH.C:1452).
                done = true;
            }
            else
            {
                // An op outside the four states never finishes and stays queued.
                done = e.Op switch
                {
                    ToStart or NextSegment => Start(ref e),
                    SegmentPlaying => SegmentDone(ref e),
                    OnePlaying => MemberFileDone(ref e),
                    _ => false,
                };
            }

            if (!done)
            {
                // i only advances when nothing was removed, so the entry shifted into place i is
                // checked in the same turn.
                i++;
                continue;
            }

            Count--;
            // Count has already dropped, so Count - i is the number of entries after i. Example:
            // with five entries and i = 1, Count becomes 4 and places 2 to 4 move to 1 to 3.
            Array.Copy(_entries, i + 1, _entries, i, Count - i);
        }
    }

    /// <summary>
    /// <c>Start_Playing</c> (ALLSPEECH.C:1110/1130): the line's file is opened and played;
    /// a line whose file cannot be opened is finished (ALLSPEECH.C:1134-).
    /// </summary>
    private bool Start(ref Entry e)
    {
        // Only Playing (1) holds a line back. NoFile and BetweenSegments are negative, so the
        // entry's own next segment still starts, and so does another line for a speaker without a
        // file.
        if (_talk[e.Speaker] > 0)
        {
            return false;
        }

        string name;
        short operation;
        switch (e.Kind)
        {
            case Narrator:
                name = $"{_folders.Narrator}000-1611wav/{LanguagePrefix}N{Pad(e.Line, 6)}_{Pad(e.Segment, 3)}.wav";
                operation = SegmentPlaying;
                break;

            case Npc: (name, operation) = (_folders.Speech + NpcFile(_species(e.Speaker), 'C', e.Line, e.Segment), SegmentPlaying); break;
            case Guildmaster: (name, operation) = (_folders.Speech + GuildmasterFile(e.Speaker - GuildmasterBase, e.Line, e.Segment), SegmentPlaying); break;

            // A member line is one file (ALLSPEECH.C:1155/80).
            case Member: (name, operation) = ($"pctalk/wav/pct{Pad(e.Line, 5)}.wav", OnePlaying); break;
            // The exception leaves Check mid-turn with the entry still queued.
            default: throw new InvalidOperationException($"speech kind {e.Kind} has no file name");
        }

        // NarratorPage is set before the open, so a first segment that fails leaves this value in
        // place; a later segment that fails resets it to NoFile below.
        if (e.Kind == Narrator)
        {
            NarratorPage = e.Segment;
        }

        // A negative handle means the open failed.
        e.Handle = _driver.Open(name);
        if (e.Handle < 0)
        {
            if (e.Op == ToStart)
            {
                // The file could not be found: the speaker is marked as having no file
                // (ALLSPEECH.C:1134-1146).
                _talk[e.Speaker] = NoFile;
            }
            else
            {
                // The next segment could not be found, so the line has ended.
                _talk[e.Speaker] = Silent;
                if (e.Kind == Narrator)
                {
                    NarratorPage = NoFile;
                }
            }

            // Returning true removes the entry.
            return true;
        }

        // The op and talk bit are set before Play, so the next turn already waits on the file.
        e.Op = operation;
        _talk[e.Speaker] = Playing;
        // The instance that Play returns is what Stopped is asked about.
        e.Instance = _driver.Play(e.Handle, e.Kind, e.Speaker);
        return false;
    }

    /// <summary>
    /// <c>Narrator_Segment_Playing</c> (ALLSPEECH.C:1190): once the segment has stopped
    /// playing, its file is closed and the entry moved on to the next segment
    /// (ALLSPEECH.C:1205-1226).
    /// </summary>
    private bool SegmentDone(ref Entry e)
    {
        if (!_driver.Stopped(e.Handle, e.Instance))
        {
            return false;
        }

        // The segment's file is closed here. Start opens the next one only on a later turn, and
        // the line ends when that open fails.
        _driver.Close(e.Handle);
        e.Handle = NoHandle;
        e.Instance = 0;

        // SPEECH_BETWEEN_SEGMENT_PAUSE (ALLSPEECH.C:1209/1212).
        _talk[e.Speaker] = BetweenSegments;
        e.Segment++;
        e.Op = NextSegment;
        if (e.Kind == Narrator)
        {
            NarratorPage = e.Segment;
        }

        // The entry stays queued so it can open its next segment.
        return false;
    }

    /// <summary>
    /// The member's single file, once it has stopped: closed and the talk bit
    /// cleared (ALLSPEECH.C:1343/1360-1377).
    /// </summary>
    private bool MemberFileDone(ref Entry e)
    {
        if (!_driver.Stopped(e.Handle, e.Instance))
        {
            return false;
        }

        _driver.Close(e.Handle);
        e.Handle = NoHandle;
        // Unlike a segment, the member file ends the entry outright.
        _talk[e.Speaker] = Silent;
        return true;
    }

    /// <summary>
    /// The width-<paramref name="width"/> zero-padded decimal the file names are built from
    /// (ALLSPEECH.C:1276/1417).
    /// </summary>
    private static string Pad(int value, int width)
    {
        if (value >= 0)
        {
            // Values wider than width are not cut: Pad(1234, 3) gives 1234.
            return value.ToString().PadLeft(width, '0');
        }

        // The minus sign takes one place of the width: Pad(-5, 3) gives -05.
        return "-" + (-value).ToString().PadLeft(width - 1, '0');
    }

    /// <summary>
    /// <c>GenerateNPC_WavName</c> (ALLSPEECH.C:1423): NPC names carry the species' own
    /// directory.
    /// </summary>
    private static string NpcFile(int number, char kind, short line, short segment)
        => $"{Pad(number, 3)}-1611wav/{LanguagePrefix}{kind}{Pad(line, 4)}{Pad(segment, 2)}_{Pad(number, 3)}.wav";

    /// <summary>
    /// <c>GenerateGuildMaster_WavName</c> (ALLSPEECH.C:1410): the guildmasters have
    /// directories of their own.
    /// </summary>
    private static string GuildmasterFile(int number, short line, short segment)
        => $"K{Pad(number, 2)}-1611wav/{LanguagePrefix}K{Pad(line, 4)}{Pad(segment, 2)}_{Pad(number, 3)}.wav";

    /// <summary>
    /// One place of the queue, after <c>SPEECH_INFO</c> (DEFS.H:2328).
    /// </summary>
    public struct Entry
    {
        /// <summary>
        /// Which segment is being played.
        /// </summary>
        public short Segment;
        public short Kind;
        public short Speaker;
        public int Instance;
        public short Op;
        public int Handle;
        public short Line;
    }

    /// <summary>
    /// <c>MASTER_SPEECH_ARRAY</c> (ALLSPEECH.C:1024): one talk bit per speaker.
    /// </summary>
    private readonly sbyte[] _talk;

    /// <summary>
    /// <c>MASTER_SPEAKING_ARRAY</c> (DEFS.H:2925): the queue proper.
    /// </summary>
    internal readonly Entry[] _entries;
}
