using System.Text;
using QUAVIRA.Core.Sound;

namespace QUAVIRA.Core.Screens;

/// <summary>
///     A text request: a prompt over an input line with a blinking cursor and
///     two buttons. Typed keys enter the line up to its length; Backspace
///     removes the last letter, Ctrl+L clears the line, Enter and Escape end
///     the request. A name buffer, when given, starts the line and is kept in
///     step with it, zero-terminated.
/// </summary>
public sealed class TextRequest
{
    /// <summary>
    /// ASCII control codes: 13 carriage return, 8 backspace, 27 escape, 12 form feed (Ctrl+L).
    /// </summary>
    private const byte Enter = 13;
    private const byte Backspace = 8;
    private const byte Escape = 27;
    private const byte FormFeed = 12;

    private readonly string _prompt;
    private readonly int _maxLength;
    private readonly IRequestLayout _layout;
    /// <summary>
    /// Edited in place; it must hold MaxLength + 1 bytes for the zero after a full line.
    /// </summary>
    private readonly byte[]? _buffer;
    private readonly SoundCues? _sounds;
    private readonly TextRequestForm _form;

    /// <summary>The word the line holds so far.</summary>
    private readonly List<byte> _text;

    private readonly RequestCursor _cursor;

    private int _pressed;

    public TextRequest(string prompt, string text, int maxLength,
        IRequestLayout layout, byte[]? buffer = null, SoundCues? sounds = null,
        TextRequestForm form = TextRequestForm.Description)
    {
        _prompt = prompt;
        _maxLength = maxLength;
        _layout = layout;
        _buffer = buffer;
        _sounds = sounds;
        _form = form;
        // a name buffer starts the line with what it holds up to its first
        // zero; otherwise the given text does
        _text = _buffer is { } left
            ? left.TakeWhile(b => b != 0).ToList()
            : Encoding.Latin1.GetBytes(text).ToList();
        _cursor = new RequestCursor();
        _pressed = -1;
        Layout = ScreenLayout.Empty;
    }

    /// <summary>The request's prompt.</summary>
    public string Prompt => _prompt;

    /// <summary>The line holds this many letters at the most.</summary>
    public int MaxLength => _maxLength;

    /// <summary>The word as it stands.</summary>
    public string Text
    {
        get
        {
            return Encoding.Latin1.GetString(_text.ToArray());
        }
    }

    /// <summary>
    ///     The answer: 1 for the left button, 0 for the right; from the keys,
    ///     -1 for Escape and for Enter on a name buffer, else 1 for Enter.
    /// </summary>
    public int Answer { get; private set; }

    /// <summary>Millis a pressed button stays lit after the answer, 0 while typing.</summary>
    public int PressLeft { get; private set; }

    /// <summary>The answer is in.</summary>
    public bool Closed { get; private set; }

    /// <summary>The layout drawn this turn.</summary>
    public ScreenLayout Layout { get; private set; }

    /// <summary>The command under the pointer this turn.</summary>
    public RequestCommand LastPick { get; private set; }

    /// <summary>
    ///     Raised each turn once the pointer input has been read -
    ///     see ButtonRequest.InputRead.
    /// </summary>
    public Action? InputRead { get; set; }

    /// <summary>
    ///     What the request does this turn while its window is up: the typed
    ///     keys go in until the request ends, the window is laid out with the
    ///     blinking cursor, and a click on a button lights it before the
    ///     request closes.
    /// </summary>
    public void Turn(ScreenPointer pointer, int elapsedMs, IReadOnlyList<byte> keys)
    {
        // The cursor keeps its time even while a button is lit.
        _cursor.Turn(elapsedMs);
        // Stops at the key that ends the request, so keys after Enter or Escape in the same turn
        // are dropped; no keys are taken while a button is lit.
        foreach (var key in keys.TakeWhile(_ => PressLeft == 0 && !Closed))
        {
            Type(key);
        }

        // Laid out after the keys, so this turn's typing shows at once.
        Layout = _layout.BuildText(_form, _prompt, Text, _cursor.Shown, _pressed);
        LastPick = _layout.Pick(pointer);
        InputRead?.Invoke();

        // No typing goes in here, and the request closes on the turn the lit time runs out.
        if (PressLeft > 0)
        {
            if (PressLeft > elapsedMs)
            {
                PressLeft -= elapsedMs;
                return;
            }

            PressLeft = 0;
            Closed = true;
            return;
        }

        if (!pointer.Clicked || LastPick == RequestCommand.None)
        {
            return;
        }

        _sounds?.Play(24);
        PressLeft = ButtonRequest.PressMs;
        // Left gives 1, any other command 0.
        Answer = (_pressed = LastPick == RequestCommand.Left ? 1 : 0);
    }

    /// <summary>Adds a letter, deletes, or ends the request.</summary>
    private void Type(byte key)
    {
        switch (key)
        {
            case Enter:
                // Enter ends the request: 1 for a plain line, -1 for a name buffer
                Answer = _buffer is null ? 1 : -1;
                Closed = true;
                return;
            case Escape:
                Answer = -1;
                if (_buffer is null)
                {
                    // a plain line drops what was entered
                    _text.Clear();
                }

                Closed = true;
                return;
            case Backspace:
                if (_text.Count > 0)
                {
                    _text.RemoveAt(_text.Count - 1);
                    if (_buffer is not null)
                    {
                        // The zero moves onto the removed letter, keeping the buffer ended at the
                        // line's length.
                        _buffer[_text.Count] = 0;
                    }
                }

                break;
            case FormFeed:
                // Ctrl+L clears the line, and the name buffer with it
                _text.Clear();
                if (_buffer is not null)
                {
                    _buffer[0] = 0;
                }

                break;
            // A zero byte enters nothing. Any other byte not handled above enters while the line
            // has room; keys past MaxLength are dropped.
            case not 0 when _text.Count < _maxLength:
                // a letter key; a full line takes no letter
                if (_buffer is not null)
                {
                    // the name buffer takes the letter and keeps the zero after it
                    _buffer[_text.Count] = key;
                    // At MaxLength - 1 letters this writes index MaxLength, the last byte the
                    // buffer needs.
                    _buffer[_text.Count + 1] = 0;
                }

                _text.Add(key);
                break;
        }
    }
}
