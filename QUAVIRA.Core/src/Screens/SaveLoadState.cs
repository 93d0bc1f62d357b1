namespace QUAVIRA.Core.Screens;

/// <summary>What the save/load screen remembers between visits.</summary>
public sealed class SaveLoadState
{
	/// <summary>The slot to save into or resume from.</summary>
	public int Slot { get; set; }
}

/// <summary>The common logic of the saveload screen: seven slots, descriptions of up to 28 letters, and a
/// confirmation before replacing and before deleting. The archive format, the date stamp and the window are
/// the host's.</summary>
public sealed class SaveLoadScreen
{
	public const int Slots = 7;
	public const int PressMs = 200;
	public const int DescriptionLength = 28;

	const int Buttons = 11;

	readonly ISaveLoadSeams _seams;
	readonly ISaveLoadLayout _layout;
	readonly IRequestLayout _requests;
	readonly SaveLoadTexts _texts;
	readonly Sound.SoundCues? _sounds;
	Action? _afterRequest;
	int _turns;

	public SaveLoadScreen(bool restore, SaveLoadState state, ISaveLoadSeams seams,
		ISaveLoadLayout layout, IRequestLayout requests, SaveLoadTexts texts, Sound.SoundCues? sounds = null)
	{
		Restore = restore;
		State = state;
		_seams = seams;
		_layout = layout;
		_requests = requests;
		_texts = texts;
		_sounds = sounds;
		// Headers are read once here and afterwards only for the slot just saved.
		for (int slot = 0; slot < Slots; slot++) SlotHeaders[slot] = seams.Read(slot);
	}

	public bool Restore { get; }
	public SaveLoadState State { get; }
	public bool Closed { get; private set; }

	/// <summary>True on a save screen until its first turn has been taken.</summary>
	public bool WorldFrameDue => !Restore && _turns == 0;
	public ButtonRequest? Question { get; private set; }
	public TextRequest? Description { get; private set; }
	public SaveSlot?[] SlotHeaders { get; } = new SaveSlot?[Slots];
	public int[] Press { get; } = new int[Buttons];
	/// <summary>
	/// Stays 1 until a resume sets 0 or a save stores what the host returns.
	/// </summary>
	public int Result { get; private set; } = 1;
	public int Chosen { get; private set; } = -1;
	public ScreenLayout Layout { get; private set; } = ScreenLayout.Empty;
	public Action? InputRead { get; set; }

	public void Turn(ScreenPointer pointer, int elapsedMs, IReadOnlyList<byte> keys)
	{
		// While a question or a description is open it takes all the input, and the screen's own
		// turn does not run.
		if (Question is not null)
		{
			Question.Turn(pointer, elapsedMs);
			if (Question.Closed) Continue();
			return;
		}
		if (Description is not null)
		{
			Description.Turn(pointer, elapsedMs, keys);
			if (Description.Closed) Continue();
			return;
		}

		// Counted only on the screen's own turns, so WorldFrameDue stays true while a request
		// opened in the first turn is showing.
		_turns++;
		// Rebuilt before Pick so that the hit areas match the current headers, the chosen slot and
		// the pressed buttons.
		Layout = _layout.Build(this);
		(SaveLoadCommand Command, int Argument)? element = _layout.Pick(pointer);
		InputRead?.Invoke();
		for (int button = 0; button < Buttons; button++)
			Press[button] = Press[button] > elapsedMs ? Press[button] - elapsedMs : 0;
		// The click comes after the countdown so that a new press keeps its full 200 ms.
		if (pointer.Clicked && element is var (command, argument)) Click(command, argument);
	}

	void Continue()
	{
		// Cleared before the call because the continuation can store a new one, as the overwrite
		// answer does by opening the description.
		Action? then = _afterRequest;
		_afterRequest = null;
		then?.Invoke();
	}

	void Click(SaveLoadCommand command, int argument)
	{
		_sounds?.Play(23);
		switch (command)
		{
			case SaveLoadCommand.Save:
				Press[(int)command] = PressMs;
				SaveSelected();
				break;
			case SaveLoadCommand.Resume:
				Press[(int)command] = PressMs;
				Closed = ResumeSelected();
				break;
			case SaveLoadCommand.Exit:
				Press[(int)command] = PressMs;
				Closed = true;
				break;
			case SaveLoadCommand.Delete:
				Press[(int)command] = PressMs;
				Ask(_texts.DeleteQuestion, () => { });
				break;
			case SaveLoadCommand.Slot:
				// Slot buttons take Press entries 4 to 10, after the four command buttons.
				Press[4 + argument] = 0;
				State.Slot = argument;
				break;
		}
	}

	void SaveSelected()
	{
		int slot = State.Slot;
		SaveSlot? header = SlotHeaders[slot];
		if (header is not null)
			Ask(_texts.Overwrite, () => { if (Question!.Answer != 0) { Question = null; Describe(slot, header.Description); } });
		else
			Describe(slot, "");
	}

	void Describe(int slot, string start)
	{
		Question = null;
		_sounds?.Play(25);
		Description = new TextRequest(_texts.DescriptionPrompt, start, DescriptionLength, _requests,
			sounds: _sounds, form: TextRequestForm.Description);
		_afterRequest = () =>
		{
			TextRequest request = Description!;
			Description = null;
			// A cancel or an empty description saves nothing and leaves Result as it was.
			if (request.Answer != 1 || request.Text.Length == 0) return;
			Result = _seams.Save(slot, request.Text, _seams.Date());
			// Read back so the box shows the stored description and date.
			SlotHeaders[slot] = _seams.Read(slot);
		};
	}

	bool ResumeSelected()
	{
		// An empty slot cannot be resumed; the screen stays open.
		if (SlotHeaders[State.Slot] is null) return false;
		Chosen = State.Slot;
		Result = 0;
		return true;
	}

	/// <summary>Opens a yes/no question and remembers what to do with the answer; <see cref="Continue"/> runs
	/// <paramref name="then"/> once it has been given and closes the question unless a description is being
	/// asked for.</summary>
	void Ask(string text, Action then)
	{
		Question = new ButtonRequest(text, _requests, sounds: _sounds);
		_afterRequest = () => { then(); if (Description is null) Question = null; };
	}
}
