namespace QUAVIRA.Runner.Flow;

using System;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Menus;
using QUAVIRA.Runner.Screens;
using QUAVIRA.Runner.Walk;

/// <summary>
/// The whole-program flow from the front screen: new game, load, walk and back. It composes the screens rather
/// than restating them: a new game is a NewGame, a game's walk is a WalkGame, and each screen reports back with
/// its outcome.
/// </summary>
public sealed class ProgramFlow
{
	public ProgramFlow(IGameFiles files, IPlayerFolder folder, Func<uint> clock, FrontScreen front)
	{
		_files = files;
		_folder = folder;
		_clock = clock;
		// The runner may assign Settings afterwards; walks and new games read it when they start.
		Settings = new GameSettings(); // defaults until the player opens the settings
		Front = front;
	}

	/// <summary>Which screen the app is on: no game, its creation, the loader, or the game itself.</summary>
	public ProgramStage Stage { get; private set; }

	/// <summary>
	/// Optionally notes where a walk starts from (a save, or a new game's gate); null notes nothing.
	/// </summary>
	public IWalkStartNote? StartNote { get; init; }

	/// <summary>The settings the game starts with: defaults, or what the settings file held when the runner put it in place.</summary>
	public GameSettings Settings { get; set; }

	/// <summary>
	/// The front screen this flow serves, reopened when a screen backs out to it; null when no runner drives it.
	/// </summary>
	public FrontScreen? Front { get; }

	/// <summary>The new-game screens while a new game is being made; null otherwise.</summary>
	public NewGame? NewGame { get; private set; }

	/// <summary>The load screen while it is open; null otherwise.</summary>
	public MenuLoadScreen? Load { get; private set; }

	/// <summary>The walk being played; null otherwise.</summary>
	public WalkGame? Walk { get; private set; }

	/// <summary>The town in use: the new game's, or else the walk's home; null with neither.</summary>
	public TownGame? Town => NewGame?.Town ?? this.Walk?.Home;

	/// <summary>The player folder this flow saves to.</summary>
	public IPlayerFolder Folder => _folder;

	/// <summary>Back to the start: what the front screen shows when no game is played; reopens its menu if shown.</summary>
	public void ToFront()
	{
		Front?.Reopen();
		Stage = ProgramStage.Front;
	}

	/// <summary>
	/// Opens the new-game screens on the roster kept in the player folder; atHub opens them at the character hub
	/// (NewGame.Start) rather than at the beginning (NewGame.Begin).
	/// </summary>
	public void BeginNewGame(bool atHub)
	{
		byte[] heart = _folder.ReadFile(RosterName); // the roster the player left off with in this folder, if any
		Action<byte[]> write = bytes => _folder.WriteFile(RosterName, bytes);
		NewGame game = atHub
			? NewGame.Start(_files, heart, write, _clock())
			: NewGame.Begin(_files, heart, write, _clock());
		game.Town.ShopFiles = ShopFiles(game.Town);
		game.Town.Messages = ProgramMessages(game.Town);
		// A lambda, so settings applied after this screen opened still reach the walk.
		game.Difficulty = () => Settings.Gameplay.Difficulty; // the difficulty the settings hold, read when a walk starts
		NewGame = game;
		Stage = ProgramStage.NewGame;
	}

	/// <summary>
	/// Call after stepping the new-game screen: an entered game starts its walk; LoadAsked opens the loader, which
	/// comes back to these screens when escaped; a quit (the screen's or quitAsked) returns to the front screen.
	/// </summary>
	public void NewGameTurned(bool quitAsked = false)
	{
		// Only valid while a new game is open, that is, after BeginNewGame and before it ends.
		NewGame game = NewGame!;

		if (game.World is not null)
		{
			// The local game outlives this reset, so its Walk can still be taken below.
			EndNewGame();
			ToFront();
			StartNote?.FromElsewhere("the walk from a new game's gate (its party was made on the creation screens)");
			// StartWalk runs after ToFront, so the stage ends as Walk.
			StartWalk(() => game.Walk!);
		}
		else if (game.LoadAsked)
		{
			// NewGame stays open, so escaping the loader returns to it.
			this.OpenLoad(true);
		}
		else if (game.Quit || quitAsked)
		{
			EndNewGame(); // the guild written before the screen closes
			ToFront();
		}
	}

	/// <summary>
	/// The load screen, from the front screen or the new-game screens (fromHub); call LoadTurned after stepping it.
	/// </summary>
	public void OpenLoad(bool fromHub = false)
	{
		Load = new MenuLoadScreen(_folder, _files);
		_loadFromHub = fromHub;
		Stage = ProgramStage.Load;
	}

	/// <summary>Call after stepping the load screen: Enter plays the chosen save, Escape comes back (to the new game when opened from it).</summary>
	public void LoadTurned()
	{
		MenuLoadScreen? loadScreen = Load;

		// Safe to call on every step; nothing happens until the loader has closed.
		if (loadScreen is null || !loadScreen.Closed)
			return;

		Load = null;

		// Only an escape from a loader opened by the new game returns there; everything else goes
		// to the front.
		if (_loadFromHub && loadScreen.Chosen is null && NewGame is { } game) // escaped from the new game's load
		{
			game.Town.LoadRefused(); // the notice line, so the player is not left wondering which key did nothing
			Stage = ProgramStage.NewGame;
			return;
		}

		// Also runs when a save is chosen from the new game, so its guild is written before that
		// save is played.
		EndNewGame(); // the new game's guild written before it closes
		ToFront();

		if (loadScreen.Chosen is { } save) // Escape carried none; leave to the front
			StartFromSave(save);
	}

	/// <summary>
	/// Front screen Continue: plays the folder's most recently written save, doing nothing when there is none
	/// (Newest); false tells the front screen to say so on its notice line.
	/// </summary>
	public bool Continue()
	{
		// Both a newest number and a readable save are required; if either is missing, nothing
		// starts.
		if (_folder.Newest() is { } number && _folder.Read(number) is { } save)
		{
			StartFromSave(save);
			return true;
		}

		return false;
	}

	/// <summary>Loads this save and makes a game of it in this folder.</summary>
	public void StartFromSave(byte[] save)
	{
		StartNote?.FromSave(save);
		// Difficulty is read from Settings now, and the seed is never zero.
		StartWalk(() => new WalkGame(LevelLoader.WithDifficulty(LevelLoader.LoadSave(save, _files, ClockSeed()), Settings.Gameplay.Difficulty))
		{
			Home = OpenTown() // the town whose guild the walk returns to
		});
	}

	/// <summary>Plays a walk made elsewhere; StartFromSave above does that for a save.</summary>
	public void Play(WalkGame walk) => (this.Walk, Stage) = (walk, ProgramStage.Walk);

	/// <summary>Back from a walk to the front screen: its town's guild is written back and its world kept for the next walk.</summary>
	public void WalkEnded()
	{
		this.Walk?.Home?.SaveGuild();
		// With no walk, the previous world is kept.
		worldBefore = this.Walk?.World ?? worldBefore; // carried into the next walk
		this.Walk = null;
		ToFront();
	}

	/// <summary>Quits the app: no screen left to step, so the runner's drive loop ends.</summary>
	public void End()
	{
		EndNewGame();
		// Quitting during a walk writes its guild, just as WalkEnded does.
		this.Walk?.Home?.SaveGuild();
		this.Walk = null;
		Load = null;
		Stage = ProgramStage.Done;
	}

	/// <summary>Makes a walk for this program's folder and starts it, carrying the previous walk's world across loads.</summary>
	private void StartWalk(Func<WalkGame> make)
	{
		WalkGame walk = make();

		if (worldBefore is { } previous)
			walk.World.KeepAcrossTheLoad(previous);

		// Set after make, so walks from saves and from new games get the same folder and settings.
		walk.SaveFolder = _folder;
		SettingsToWalk.ApplyTo(Settings, walk); // what the walk uses of the settings
		this.Walk = walk;
		Stage = ProgramStage.Walk;
	}

	/// <summary>Writes this new game's guild back before it closes.</summary>
	private void EndNewGame()
	{
		NewGame?.Town.SaveGuild();
		NewGame = null;
	}

	public const string RosterName = "ROSTER.DAT";

	/// <summary>A seed from the clock, never zero.</summary>
	private uint ClockSeed()
	{
		uint seed = _clock();
		// A clock reading of 0 becomes 1; any other value passes unchanged.
		return seed == 0 ? 1 : seed;
	}

	/// <summary>
	/// The town for a walk from a save: the guild roster in this folder, with its shop files and talk tables.
	/// </summary>
	private TownGame OpenTown()
	{
		TownGame town = TownGame.Open(_files, _folder.ReadFile(RosterName), bytes => _folder.WriteFile(RosterName, bytes), _clock());
		town.ShopFiles = ShopFiles(town);
		town.Messages = ProgramMessages(town);
		return town;
	}

	/// <summary>
	/// The talk tables: those of the world kept from the last walk, or else the town's own.
	/// </summary>
	private MessageTables? ProgramMessages(TownGame town) =>
		worldBefore?.Npcs.Messages.Tables ?? town.Messages;

	private TownFiles ShopFiles(TownGame town) =>
		new(_files, () => town.Folder.Files, _folder.ReadFile, _folder.WriteFile);

	private readonly IGameFiles _files;
	private readonly IPlayerFolder _folder;
	private readonly Func<uint> _clock;
	private bool _loadFromHub;
	private WalkWorld? worldBefore;
}
