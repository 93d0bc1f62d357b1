using QUAVIRA.Content.Replay;
using QUAVIRA.Core;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Screens;
using QUAVIRA.Content.Saves;

namespace QUAVIRA.Runner.Walk;

/// <summary>The walk's slot-file seam for the save screen: reads a slot's header and writes the save
/// with the description and date the player typed.</summary>
internal sealed class WalkSave(
	ISaveFolder? folder, SaveLoadTexts texts, Func<string, string, byte[]> saveFile) : ISaveLoadSeams
{
	private ISaveFolder? folder = folder;
	private SaveLoadTexts texts = texts;
	private Func<string, string, byte[]> saveFile = saveFile;

	public SaveSlot? Read(int slot)
	{
		byte[]? file = folder?.Read(slot);
		return file == null ? null : SaveSlotReader.Read(file);
	}

	public int Save(int slot, string description, string date)
	{
		// A walk without a save folder writes nothing and reports -1; a written save reports 0.
		if (folder == null)
			return -1;
		// The slot is read before it is overwritten so that the typed description and date are
		// laid over that slot's existing field bytes.
		folder.Write(slot, InSlotFields(saveFile(description, date), folder.Read(slot), description, date));
		return 0;
	}

	/// <summary>The live save with the typed description and date laid into the fields the slot file
	/// already held; an empty slot starts from blank fields.</summary>
	internal static byte[] InSlotFields(byte[] save, byte[]? slotFile, string description, string date)
	{
		SaveFile parsed = SaveFile.Parse(save);
		SaveFile? disk = slotFile == null ? null : SaveFile.Parse(slotFile);
		// An empty slot starts from blank fields: 80 bytes for the description and 64 for the
		// date.
		parsed.Description = SaveGameWriter.Field(disk?.Description ?? new byte[80], description);
		parsed.Date = SaveGameWriter.Field(disk?.Date ?? new byte[64], date);
		return parsed.Bytes();
	}

	/// <summary>SaveGameWriter.Lay over what the walk knows of its own: a game started fresh lays its
	/// block images first.</summary>
	public static byte[] Write(SaveGame game, byte[] loadedBytes, WorkingFiles? files, Func<int, string>? statusText)
	{
		// A game started fresh lays its block images first; a loaded game keeps the parsed file's own blocks.
		SaveFile save = loadedBytes.Length == 0
			? NewSave.Blocks(game, files?.World(), statusText ?? (_ => ""))
			: SaveFile.Parse(loadedBytes);
		if (files != null)
		{
			save.Warship = files.Files.Warship;
			save.UniqueBits = files.Files.UniqueBits;
			save.Archive = files.Pack(null);
			byte[]? adventure = files.Adventure;
			// An empty adventure archive is stored as null, so the save gets no adventure archive.
			save.AdventureArchive = adventure is { Length: > 0 } ? adventure : null;
		}
		return SaveGameWriter.Lay(save, game).Bytes();
	}

	public string Date()
	{
		// With no folder the date comes from a default DateTime.
		System.DateTime now = folder?.Now ?? default;
		return texts.Date(now.Year, now.Month, now.Day, now.Hour, now.Minute);
	}

	/// <summary>The live world as a save game: the loaded game with the walk's motion, turn order, NPC,
	/// control and fountain state, and each party member refreshed from its creature.</summary>
	public static SaveGame Of(WalkWorld world, int steered, SaveGame loaded, LevelSegment? segment, string description, string date)
	{
		SaveGame baseGame = loaded with
		{
			Description = description,
			DateText = date,
			Steered = steered,
			BannerLeaders = world.Motion.BannerLeader.ToArray(),
			NextOrder = world.TurnOrder.Next.ToArray(),
			NpcStopTime = world.Npcs.Npc.StopTime,
			CameraMan = world.CameraMan,
			CameraRotation = world.Motion.CameraRotation.ToArray(),
			WorldClockSeconds = world.Simulation.Clock.Seconds,
		};
		List<SavedMember> members = [];
		// Members keep the loaded game's order, not the live party order; each one is refreshed
		// from its creature.
		members.AddRange(loaded.Members.Select(m => Member(world, m)));
		return baseGame with
		{
			Members = members,
			Segment = segment == null ? loaded.Segment! : LevelArchive.Segment(world, segment),
			WorldStates = world.Events?.World.States.All is { } states ? states.ToArray() : loaded.WorldStates,
			NpcMindBits = world.Npcs.Npc.MindBits.ToArray(),
			NpcStatus = world.Fight.Book.NpcStatus.ToArray(),
			SpellLights = new TorchLights(world.Motion.SpellLight.ToArray(), world.Motion.SpellBrite.ToArray()),
			SpiritEye = world.Motion.SpiritEye.ToArray(),
			CombatIds = world.Motion.CombatId.ToArray(),
			LatchedProps = world.Motion.LatchedProp.ToArray(),
			InspectLevels = world.Controls.InspectLevel.ToArray(),
			InspectTraps = world.Controls.InspectTrap.ToArray(),
			Portals = world.Portals,
			ReadyModes = world.Controls.Modes.ToArray(),
			ReadyData = world.Controls.Data.ToArray(),
			ReadyTargets = world.Controls.Targets.ToArray(),
			Torches = world.Torches.Copy(),
			FountainTimers = world.Fountains.Count > 0
				? [.. world.Fountains.SelectMany(f => f.Timer)]
				: loaded.FountainTimers,
		};
	}

	private static SavedMember Member(WalkWorld world, SavedMember m)
	{
		Creature creature = world.Creatures[m.Slot];
		// A member whose creature has no world object is returned exactly as it was loaded.
		if (!world.World.CreatureObjects.TryGetValue(m.Slot, out WorldObject obj))
			return m;
		// The record is copied so that LayMember writes into the new save and never into the
		// loaded game's record. An empty record is left untouched.
		byte[] rec = m.Record.ToArray();
		if (rec.Length > 0)
			OriginalColumns.LayMember(rec, creature, world.Inventory.Members[m.Slot]);
		return m with
		{
			Position = creature.Position,
			Angles = creature.Angles,
			AiFlags = creature.AiFlags,
			Visible = obj.Visible != 0,
			WalkGoal = creature.WalkGoal,
			LastStep = creature.LastStep,
			Height = creature.Height,
			Target = creature.Target,
			Riding = creature.Riding,
			MoveFlags = (ushort)((int)creature.Flags | (int)creature.Flags2 << 8),
			PhysicsState = (byte)obj.State,
			FallTime = obj.FallTime,
			ImpulseDirection = creature.ImpulseDirection,
			ImpulseSpeed = creature.ImpulseSpeed,
			Man = LevelArchive.Man(creature, obj),
			ThrownWord = creature.ThrownWord,
			Damagers = creature.Damagers,
			WalkDistance = creature.WalkDistance,
			LockedTarget = creature.LockedTarget,
			TargetFlag = creature.TargetFlag,
			CurrentSpell = creature.CurrentSpell,
			CurrentItem = creature.CurrentItem,
			Mana = world.Inventory.Members[m.Slot] is { } mag
				? [.. Enumerable.Range(0, mag.Mana.Length).Select(s => mag.Mana[s])]
				: m.Mana,
			Record = rec,
			Mount = creature.Mount,
			MountRecord = LevelArchive.MountRecord(world, creature.Mount),
			AttachedItems = LevelArchive.Hanging(obj),
			SpellMemory = world.Controls.SpellMemory[m.Slot].ToArray(),
			VampireBoon = world.VampireBoon(m.Slot),
			SpecialOperation = world.Controls.SpecialOperations[m.Slot],
		};
	}

	/// <summary>Each party member's raw save record, in party order, refreshed from the live world.</summary>
	public static System.Collections.Generic.IReadOnlyList<byte[]> PartyRecords(WalkWorld world, SaveGame loaded) =>
		world.World.Party.Select(slot =>
		{
			// First throws if a party slot has no loaded member.
			SavedMember member = loaded.Members.First(m => m.Slot == slot);
			return Member(world, member).Record.ToArray();
		}).ToList();
}
