namespace QUAVIRA.Core.Screens;

// Queue of lines for the guild's message window. A queued line waits its turn;
// a null entry stands for the shopkeeper's own line. Lines said while queued
// text is still waiting are held back until it has been written.
internal sealed class GuildCombatLines
{
    private const int Most = 127;
    private readonly List<string> _window;
    private readonly List<string?> _entries = [];
    private readonly List<string> _held = [];
    private bool _written;

    public GuildCombatLines(List<string> window) => _window = window;

    public bool Ahead => _entries.Count > 0 && _entries[0] != null;
    public bool ShopAhead => _entries.Count > 0 && _entries[0] == null;
    /// <summary>
    /// The head line already written to the window no longer counts as waiting.
    /// </summary>
    private int Waiting => _entries.Count(e => e != null) - (_written ? 1 : 0);

    public void Queue(string line)
    {
        // At 127 entries, further lines are dropped without notice.
        if (_entries.Count < Most)
            _entries.Add(line);
    }

    public void ShopQueued() => _entries.Add(null);
    /// <summary>
    /// Only call this when ShopAhead holds, because it removes the head entry whatever it is.
    /// </summary>
    public void ShopDone() => _entries.RemoveAt(0);

    public void Said(string line)
    {
        if (Waiting > 0)
            _held.Add(line);
        else
            _window.Add(line);
    }

    public void Turn()
    {
        // A written head is removed on the next turn, and then the next entry is started.
        if (_written)
        {
            _written = false;
            _entries.RemoveAt(0);
        }
        Start();
    }

    public void Start()
    {
        // A shop entry at the head blocks the queue until ShopDone.
        if (!Ahead)
            return;
        _window.Add(_entries[0]!);
        _written = true;
        // Held lines reach the window only when no queued line is left waiting.
        if (Waiting == 0)
        {
            _window.AddRange(_held);
            _held.Clear();
        }
    }
}
