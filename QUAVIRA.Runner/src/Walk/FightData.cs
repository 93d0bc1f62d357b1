using QUAVIRA.Content.Saves;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Runner.Walk;

/// <summary>Fight state from saved games: the fighters of staged creatures and party members, and the fight's progress
/// moved back into a member's record.</summary>
public static class FightData
{
	/// <summary>
	/// A life state of 3 or above counts as dead and starts the fighter in sequence 26.
	/// </summary>
	private const int DeadState = 3;
	private const int DeadSequence = 26;

	/// <summary>A fighter's hands, all empty.</summary>
	private static IReadOnlyList<short> EmptyHands() => [0, 0, 0, 0, 0];

	/// <summary>The model's animation ranges, in the shape the fight drawing consumes; empty for no model.</summary>
	public static IReadOnlyList<AnimationSequence> Sequences(QUAVIRA.Content.Models.Model? model)
	{
		if (model is null) return Array.Empty<AnimationSequence>();
		return [.. model.Animations.Select(a => new AnimationSequence(a.First, a.Last, a.ActionFrame))];
	}

	/// <summary>The fighter a saved creature gives: its own fight state with the template's scores, resistances and
	/// experience, and the creature's inventory as loot. Null where the save holds no fight state.</summary>
	public static StartingFighter? Creature(SegmentCreature saved, QUAVIRA.Content.Records.MonsterRecord template)
	{
		var man = saved.Man;
		var sheet = man.Fight;
		var words = saved.FightWords;
		// Both the fight sheet and the fight words must be present, or there is no fighter.
		if (sheet is null || words is null) return null;
		return Fighter(man, sheet, QUAVIRA.Content.Records.MonsterFightFields.Scores(template),
			QUAVIRA.Content.Records.MonsterFightFields.Resistances(template), words.Equipment,
			words.ThrownWord, words.Damagers, QUAVIRA.Content.Records.MonsterFightFields.Experience(template)) with { Loot = words.Inventory };
	}

	/// <summary>The fight state of a saved member, with the way to move it back into the member's record. A member without
	/// a running fight state gets one from the saved sheet.</summary>
	public static StartingMemberFight? Member(SavedMember m)
	{
		var sheet = m.Sheet;
		if (sheet is null) return null;
		var man = m.Man;
		// A running fight state gets empty hands and no experience, with the abilities standing as
		// its scores.
		StartingFighter fighter = man?.Fight is { } kept
			? Fighter(man, kept, m.Character.Abilities, sheet.Resistances,
				EmptyHands(), m.ThrownWord, m.Damagers, 0)
			: FromRecord(m.Character.Abilities, sheet);
		// The closure holds this sheet and member, and moves them into whatever record it is
		// handed later.
		return new StartingMemberFight(fighter, sheet.HitPoints, sheet.LifeState, sheet.Afflictions,
			record => { FillRecord(record, sheet, m.Character.Gender, m); });
	}

	/// <summary>The fighter of a member whose save holds no running fight state: the sheet's creature words and the
	/// character's abilities, a dead member being put in the dead sequence.</summary>
	private static StartingFighter FromRecord(IReadOnlyList<short> abilities, SavedFightSheet sheet)
	{
		var words = sheet.CreatureWords;
		short dead = (short)(sheet.LifeState >= DeadState ? DeadSequence : 0);
		// The later sequences start cleared for a fighter built from the sheet.
		IReadOnlyList<short> laterZero = [0, 0, 0];
		return new StartingFighter(
			words.HitPoints, words.MaxHitPoints, words.Fatigue, words.Accuracy, words.Defense,
			words.ArmorClass, words.ShieldValue, words.ActionTime, (short)0, (short)0, (short)0, (short)0, (short)0, (short)0, 0, 0, 0, dead, laterZero, (short)0, abilities,
			sheet.Resistances, EmptyHands(), 0, 0, 0);
	}

	/// <summary>A fighter from a saved man record and its fight state.</summary>
	private static StartingFighter Fighter(SavedManRecord man, SavedManFight f, IReadOnlyList<short> scores,
		IReadOnlyList<short> resistances, IReadOnlyList<short> equipment, int thrown, byte damagers, int experience) =>
		new(man.HitPoints, man.MaxHitPoints, f.Fatigue, f.Accuracy, f.Defense, f.ArmorClass, f.ShieldValue, f.ActionTime,
			f.Might, f.Agility, f.ArmorBonus, f.DamageBonus, f.Threat, f.Quickness, f.Status, f.Status2, f.BlowFlags,
			f.ActionAnimation, f.LaterSequences, f.CorpseTurn, scores, resistances, equipment, thrown, damagers, experience);

	/// <summary>Back into the party member: mana, spells, resistances and ratings, the sex, the limits, the items and gold,
	/// the further packet words where the record holds them, the ready hands, and the kill tallies and deed flags.</summary>
	private static void FillRecord(PartyMember p, SavedFightSheet s, short sex, SavedMember m)
	{
		// Only as many slots are copied as both the saved mana and the record hold.
		for (int i = 0; i < m.Mana.Count && i < p.Mana.Length; i++) { p.Mana[i] = m.Mana[i]; p.MaxMana[i] = m.MaxMana[i]; }
		MemberRecordBytes.ReadSpells(m.Record.ToArray(), p);
		MemberRecordBytes.ReadResistances(m.Record.ToArray(), p);
		MemberRecordBytes.ReadRatings(m.Record.ToArray(), p);
		p.Sex = sex;
		p.Willpower = s.Willpower;
		p.FatigueLimit = s.FatigueLimit;
		Fill(p.BeforeItems, s.BeforeItems);
		// 78 item slots are copied, so both lists must hold at least that many.
		for (int i = 0; i < 78; i++) Fill(p.Items[i], s.Items[i]);
		// Gold is worked out from the items, so it must come after they are filled.
		p.Gold = Inventory.GoldIn(p);
		// These blocks are read only when the record is long enough to hold them. Otherwise those
		// fields keep what they had.
		if (MemberItemBytes.Holds(m.Record.Count)) MemberItemBytes.Read(m.Record.ToArray(), p);
		if (MemberLexiconBytes.Holds(m.Record.Count)) MemberLexiconBytes.Read(m.Record.ToArray(), p);
		if (MemberNpcBytes.Holds(m.Record.Count)) MemberNpcBytes.Read(m.Record.ToArray(), p);
		// Five ready hands, the same count as a fighter's hands.
		for (int i = 0; i < 5; i++) p.Ready[i] = s.Ready[i];
		p.FinalBlows = s.FinalBlows;
		p.NpcKills = s.NpcKills;
		p.MemberKills = s.MemberKills;
		p.Assists = s.Assists;
		p.CountFlags = s.CountFlags;
		p.Kills = s.Kills;
		p.DeedFlags = s.DeedFlags;
		p.SpellDeedFlags = s.SpellDeedFlags;
		p.SpecialDeedFlags = s.SpecialDeedFlags;
	}

	/// <summary>One item record from the saved game's own reading to the library structure, the same fields.</summary>
	private static void Fill(InventoryItem to, SavedItem from)
	{
		to.Id = from.Id;
		to.Condition = from.Condition;
		to.Flags = from.Flags;
		to.Charges = from.Charges;
		to.Damage = from.Damage;
		to.Parry = from.Parry;
		to.Heft = from.Heft;
		to.HitBonus = from.HitBonus;
		to.Toughness = from.Toughness;
	}
}
