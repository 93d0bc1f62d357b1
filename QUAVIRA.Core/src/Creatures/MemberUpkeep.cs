using System.Collections.Generic;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures
{
	/// <summary>
	/// The character's own per-turn upkeep (creature.cpp 672-720, 2216-2280
	/// and 3368): the vampire boon, arrow fletching, the nudity counters
	/// and the invalid-queue test.
	/// </summary>
	public sealed class MemberUpkeep(
		CreatureTable creatures,
		Party party,
		PartyMovement.PartyMotion motion,
		CharacterSheet sheet,
		IReadOnlyList<ItemKind> kinds,
		IReadOnlyList<SpellFacts> spells,
		ICreatureAiSeams seams)
	{
		private const int PouchSlot = 4;
		private const int MostArrows = 50;

		private const int TimerOn = 1;

		private const int CastDeed = 16;
		private const int UseDeed = 17;
		private const int NoSpell = -1;
		private const int CreatureSpells = 1000;
		private const int RaisesTheDead = 5;

		/// <summary>
		/// One entry per member index, so members 0 to 5 only.
		/// </summary>
		public int[] VampireBoon { get; } = new int[6];

		/// <summary>`update_member_tolerance_against_vampires`.</summary>
		public void Vampire(int member, uint worldClock, bool authority)
		{
			if (!authority || !sheet.HasTrait(member, (int)Trait.Vampirism))
				return;

			// The boon already applied is kept so it can be swapped out. Going from -2 to -4 moves
			// each stat by -2, and going from -4 to 0 moves each by +4.
			int oldBoon = VampireBoon[member];
			VampireBoon[member] = worldClock switch
			{
				< 600 => 3,
				< 700 => 0,
				< 900 => -2,
				< 1700 => -4,
				< 1800 => -2,
				< 2000 => 0,
				_ => 3,
			};
			int boon = VampireBoon[member];
			// An unchanged boon leaves the stats alone and sends nothing.
			if (oldBoon == boon)
				return;

			Creature record = creatures[member];
			record.Might = (short)(record.Might - oldBoon + boon);
			record.Agility = (short)(record.Agility - oldBoon + boon);
			record.DamageBonus = (short)(record.DamageBonus - oldBoon + boon);
			record.Quickness = (short)(record.Quickness - oldBoon + boon);
			seams.NetState(member);
		}

		/// <summary>`fletch_arrows`: the ready arrows regrow one at a time.</summary>
		public void Fletch(int member, bool authority)
		{
			if (!authority)
				return;
			PartyMember record = party[member];
			short place = record.Ready[PouchSlot];
			// -1 here means no pouch item is readied.
			if (place == NoSpell)
				return;
			InventoryItem item = record.Items[place];
			// Only category 2 items regrow, and they stop at 50 charges.
			if (item.Id == 0 || kinds[item.Id].Category != 2
				|| item.Charges >= MostArrows)
				return;
			item.Charges++;
			seams.NetCharges(member);
		}

		/// <summary>`update_member_counters` and the upkeep at its head.</summary>
		public void Run(int member, uint worldClock, bool fletchTick, int secondsElapsed)
		{
			// Run always acts as authority; the caller decides whether to call it.
			Vampire(member, worldClock, true);
			if (fletchTick && sheet.HasTrait(member, (int)Trait.Fletchery))
				Fletch(member, true);

			PartyMember record = party[member];
			// Seconds accumulate only while timer bit 1 is set and nothing is worn.
			if ((record.CountFlags & TimerOn) != 0 && QUAVIRA.Core.Items.Inventory.WearsNothing(record) != 0)
				record.BareCounter += secondsElapsed;
		}

		/// <summary>
		/// `invalid_deed` (creature.cpp 3368): the queue-clearing test.  A
		/// negative result stops the deed at hand; a non-negative result only
		/// says whether the queue may be cleared afterwards.
		/// </summary>
		public int Invalid(int member)
		{
			PartyMovement.QueuedDeed queue = motion.ActionQueue[member];
			Creature target = creatures[queue.Target];
			bool gone = target.InUse == 0 || target.DeathState >= 3 || (target.AiFlags & 2) != 0;

			switch (queue.Action)
			{
				case 21:
				case 25:
				case 29:
				case 34:
				case 70:
					// For these deeds a gone target always stops the deed.
					return gone ? -1 : 0;
			}

			// The spell the member was about to cast, if the deed has one
			// (creature.cpp 3420); item spells resolve through the user's
			// inventory first.
			int spell = -1;
			if (queue.Action == CastDeed)
				spell = queue.Argument;
			else if (queue.Action == UseDeed)
			{
				InventoryItem item = party[member].Items[queue.Argument];
				if (item.Id != 0)
					spell = seams.ItemSpells.ItemSpell(item.Spell);
			}

			// Targeting 5 inverts the test, so the deed stops when the target is still there.
			// Spells of 1000 and over skip the catalogue.
			if (spell != -1 && spell < CreatureSpells && spells[spell].Targeting == RaisesTheDead)
				return gone ? 0 : -1;
			return gone ? -1 : 0;
		}
	}
}
