using System;
using System.Collections.Generic;
using QUAVIRA.Core.Characters;

namespace QUAVIRA.Core.Items {
	public sealed partial class Equipment {
		/** What refuses the piece: the restriction flags, and the instrument the member has never learned. */
		public bool MayUse(QUAVIRA.Core.Characters.PartyMember m, int kind) {
			// Alignment 70 gives band 2; 99 gives 3 and is held at 2; a negative alignment gives
			// band 0.
			int band = Math.Clamp(m.Alignment / AlignmentBand, 0, Bands);
			var k = Kind(kind);
			// Shift binds looser than addition, so each test is 1 << (value + base): race from bit
			// 0, class from 10, sex from 25, band from 27.
			if (((int)k.Restrictions & 1 << m.Race + RaceBit) != 0
				|| ((int)k.Restrictions & 1 << m.ClassCode + ClassBit) != 0
				|| ((int)k.Restrictions & 1 << m.Sex + SexBit) != 0
				|| ((int)k.Restrictions & 1 << band + BandBit) != 0) return false;
			return k.Category != 15 || m.SkillPoints[32] > 0 || m.HasTrait(Trait.Musician);
		}

		/** Why a piece may, or may not, be used by this member. */
		public int Restricted(PartyMember m, int kind) {
			if (!MayUse(m, kind)) return 1;
			var k = Kind(kind);
			// Only wand pieces reach the spell rules, so other pieces are judged even outside the
			// world.
			if (k.Category != 10 || k.InvokeKind != WandSpell) return 0;
			var s = spells[(spellRules ?? throw OutsideTheWorld()).ItemSpell(k.InvokeParameter)];
			// Spell slots count from 1, so slot s is bit s - 1 of the word School * SchoolWords +
			// Level. -1 means the member already knows the spell.
			if ((m.SpellsKnown[s.School * SchoolWords + s.Level] & 1 << s.Slot - 1) != 0) return -1;
			return s.Level > (spellSeams ?? throw OutsideTheWorld()).HighestSpellLevel(m, s.School) ? 1 : 0;
		}

		internal static InvalidOperationException OutsideTheWorld()
			=> new InvalidOperationException("this rule needs the fight's rules, and the member is outside the world (party creation)");

		/** Whether this piece may be used at all. */
		public bool Usable(PartyMember m, int kind, int slot) {
			var k = Kind(kind);
			if ((k.StyleB & NotUsable) != 0) return false;
			bool charged = k.UseKind > 0 || m.Items[slot].Spell > 0;
			int why = Restricted(m, kind);
			// A -1 from Restricted, a spell already known, still leaves the piece usable.
			return charged && why <= 0;
		}

		/** The weapon kind of the way in which this slot is ready. */
		public int Resource(PartyMember m, int slot, bool secondMode) {
			short id = m.Items[slot].Id;
			if (id == 0 || Kind(id).Category != 13) return 0;
			int k = Kind(id).WeaponKind + 1;
			// The weapon kind is raised by one so that 0 can mean no weapon; the sign marks the
			// second mode.
			return secondMode ? -k : k;
		}

		/** Whether the piece in this slot may be worn by the member. */
		public bool Wearable(PartyMember m, int slot) {
			short id = m.Items[slot].Id;
			if (Restricted(m, id) > 0) return false;
			int c = Kind(id).Category;
			// "and" binds tighter than "or": categories 1 to 5, or 14.
			return c is >= 1 and <= 5 or 14;
		}

		/** The worn slots open to a piece, one bit per slot counted from the first worn one;
		 *  a piece the member may not use fits none. */
		public int WornSlots(PartyMember m, int kind) {
			if (kind == 0 || !MayUse(m, kind)) return 0;
			var k = Kind(kind);
			// Bit n stands for slot FirstWorn + n. For example, 1920 sets bits 7 to 10, slots 67
			// to 70; 229376 sets bits 15 to 17, the belt slots 75 to 77; the armor bits match
			// ArmorSlots.
			return k.Category switch {
				0 or >= 6 and <= 11 => Small(kind) ? 229376 : 0,
				1 => (k.Flags & 32) != 0 || (k.Flags & short.MinValue) != 0 ? 128
					: k.WeaponKind switch {
						0 => 64,
						1 => 1920,
						_ => 128
					},
				2 => 1792,
				3 => k.WeaponKind switch {
					0 => 4,
					1 => 8,
					2 => 2,
					3 => 32,
					4 => 16,
					5 => 1,
					_ => 0
				},
				4 or 14 => 128,
				5 => k.WeaponKind switch {
					0 => 12288,
					1 => 2048,
					2 => 16384,
					3 => 128,
					_ => 0
				},
				_ => 0
			};
		}

		private bool Small(int kind) {
			var s = icons[Kind(kind).Icon];
			return s.Width <= 1 && s.Height <= 1;
		}

		/** What refuses what is dragged with a choice in hand: -1 refuses, 0 allows. */
		public int MayWear(PartyMember m, int slot, int selected, int dragged) {
			if (selected == -1 || dragged == 0) return 0;
			if (!MayUse(m, dragged)) return -1;
			var d = Kind(dragged);
			return d.Category switch {
				1 => (d.Flags & 32) != 0 || (d.Flags & short.MinValue) != 0
					? slot != WornOther ? -1 : Hands(m, dragged, WornWeapon)
					: d.WeaponKind == 0 ? slot != WornWeapon ? -1 : Hands(m, dragged, WornOther)
					: d.WeaponKind == 1 ? slot == WornOther ? Hands(m, dragged, WornWeapon) : slot is >= FirstPouch and <= LastPouch ? 0 : -1
					: slot != WornOther ? -1 : Hands(m, dragged, WornWeapon),
				2 => slot is >= FirstPouch and <= LastPouch ? 0 : -1,
				3 => d.WeaponKind switch {
					>= 0 and < 6 when slot != Equipment.ArmorSlots[d.WeaponKind] => -1,
					_ => (d.Flags & 0x4000) != 0 && m.Items[RobeSlot].Id != 0 ? -1 : 0
				},
				5 => d.WeaponKind >= 0 && d.WeaponKind < 4 ? slot != JewelrySlots[d.WeaponKind]
					? d.WeaponKind != 0 || slot != SecondRing ? -1 : 0 : 0 : 0,
				4 or 14 => slot != WornOther ? -1 : Hands(m, dragged, WornWeapon),
				0 or >= 6 and <= 11 => slot is >= FirstBelt and <= LastBelt && Small(dragged) ? 0 : -1,
				_ => -1
			};
		}

		/** A piece flagged as needing both hands may not be held beside anything in the other hand. */
		private int Hands(PartyMember m, int dragged, int otherHand) {
			short id = m.Items[otherHand].Id;
			// Refused only when the other hand holds something and either piece carries flag 0x40.
			return id != 0 && ((Kind(dragged).Flags & 0x40) != 0 || (Kind(id).Flags & 0x40) != 0) ? -1 : 0;
		}
	}

	public sealed partial class Equipment {
		public const int PackSlots = 56;
		/// <summary>
		/// Slots 0 to 55 are the pack, 56 to 59 the natural weapons, and 60 to 77 are worn.
		/// </summary>
		public const int FirstNatural = 56;
		public const int FirstWorn = 60;
		public const int Slots = 78;
		public const int WornWeapon = 66;
		public const int WornOther = 67;
		public const int FirstPouch = 68;
		public const int LastPouch = 70;
		public const int FirstBelt = 75;
		public const int LastBelt = 77;
		public const int DressSlot = 62;
		public const int RobeSlot = 63;
		public const int ReadyHand = 0;
		public const int ReadySecond = 1;
		public const int ReadyThrown = 2;
		public const int ReadyAmmunition = 4;
		public const short NoSlot = -1;

		/** The slots one of the six armor parts fits into; its weapon kind indexes them. */
		private static ReadOnlySpan<int> ArmorSlots => [62, 63, 61, 65, 64, 60];
		/** The slots a piece of jewelry fits, per its weapon kind. */
		private static ReadOnlySpan<int> JewelrySlots => [72, 71, 74, 67];
		private const int SecondRing = 73;
		private static ReadOnlySpan<int> PartWeights => [40, 30, 20, 15, 15];
		private const int Parts = 6;
		private const int WeightedParts = 5;
		private const int LegsPart = 2;
		private const int ArmsPart = 5;
		/** The width of an alignment band, and the highest band. */
		private const int AlignmentBand = 33;
		private const int Bands = 2;
		private const int RaceBit = 0;
		private const int ClassBit = 10;
		private const int SexBit = 25;
		private const int BandBit = 27;
		private const short NaturalHand = 56;
		private const short NaturalSecond = 57;
		private const int WandSpell = 4;
		private const int SchoolWords = 7;
		private const int DexterityScore = 3;
		private const int AgilityScore = 4;
		private const byte NotUsable = 32;

		private ItemMaker items;
		private IReadOnlyList<IconSize> icons;
		private IReadOnlyList<SpellPlace> spells;
		/** The index of the spell an item grants, and the rules on the spell levels a member reaches;
		 *  both are missing outside the world. */
		private IItemSpellIndex? spellRules;
		private IItemSpellSeams? spellSeams;

		public Equipment(ItemMaker maker, IReadOnlyList<IconSize> icons, IReadOnlyList<SpellPlace> spells, IItemSpellIndex spellRules, IItemSpellSeams spellSeams) {
			this.items = maker; this.icons = icons; this.spells = spells; this.spellRules = spellRules; this.spellSeams = spellSeams;
		}

		/** The kind record this game keeps of a piece, by its kind. */
		private Fight.ItemKind Kind(int id) => items.Kinds[id];

		private static ReadOnlySpan<short> OrderRobes => [597, 627, 631, 598, 628, 632, 599, 629, 633, 600, 630, 634, 668];
		private static ReadOnlySpan<short> PairedRobes => [44, 624, 543, 669, 547, 670];
		private static ReadOnlySpan<short> PairedDress => [45, 625, 544, 671, 548, 672];

		/** The four natural weapons made over for the member, the first of them ready in hand and
		 *  the other ready places emptied. */
		public void MakeNaturalWeapons(PartyMember m) {
			for (int i = 0; i < 4; i++) items.Make(m.Items[FirstNatural + i], 1 + i, MakeMode.Whole);
			m.Ready[0] = NaturalHand;
			for (int hand = 1; hand < 5; hand++) m.Ready[hand] = -1;
		}

		/** Recomputes the member's armor, ratings, resistances and ready weapons from what is worn. */
		public void Wear(PartyMember m) {
			var pack = m.Items;
			// Bit 0 marks a worn piece: it is cleared through the pack and set on each filled worn
			// slot; empty worn slots lose all flags.
			for (int i = 0; i < PackSlots; i++) pack[i].Flags &= 254;
			for (int i = FirstWorn; i < Slots; i++) {
				if (pack[i].Id == 0) {
					pack[i].Flags = 0;
					pack[i].FlagsHigh = 0;
				} else pack[i].Flags |= 1;
			}
			// Saved before MakeNaturalWeapons clears the ready places, so a hand and thrown pair
			// that comes back swapped can be put back in the member's order at the end.
			short hand = m.Ready[ReadyHand], thrown = m.Ready[ReadyThrown];
			MakeNaturalWeapons(m);
			m.ArmorClass = 0;
			m.ArmorClassFine = 0;
			m.ShieldRating = 0;
			// SetRatings overwrites the hit and parry ratings, so it must run before jewelry and
			// armor add to them; resistances likewise restart from the base before pieces add
			// theirs.
			SetRatings(m);
			m.BaseResistances.CopyTo(m.Resistances, 0);
			int[] armor = new int[Parts], penalty = new int[Parts];
			int[,] resist = new int[Parts, 16];
			int ammunition = -1;
			bool spiritDress = false;
			for (int s = FirstWorn; s < Slots; s++) {
				var it = pack[s];
				if (it.Id == 0) continue;
				var k = Kind(it.Id);
				if (k.Cursed == 1) it.Flags |= 2;
				switch (k.Category) {
					case 1:
						ReadyWeapon(m, k, (short)s);
						// Worn slots are walked upward, so a weapon at 66 or 67 sets the
						// ammunition kind before pouches 68 to 70 are seen; only the first
						// matching pouch is readied.
						if (k.WeaponKind == 2) ammunition = k.AmmunitionKind;
						break;
					case 2:
						if (m.Ready[ReadyAmmunition] == -1 && k.WeaponKind == ammunition) m.Ready[ReadyAmmunition] = (short)s;
						break;
					case 3:
						if (k.WeaponKind is < 0 or >= Parts) break;
						armor[k.WeaponKind] += it.ArmorClass;
						penalty[k.WeaponKind] += it.Penalty;
						for (int r = 0; r < 16; r++) resist[k.WeaponKind, r] += it.Resistances[r];
						spiritDress |= (k.Flags & 0x4000) != 0;
						break;
					case 4:
						m.ShieldRating += it.ArmorClass;
						break;
					case 5:
						m.ArmorClass += it.ArmorClass;
						m.ParryRating += it.Penalty;
						m.HitRating += it.HitBonus;
						for (int r = 0; r < 16; r++) m.Resistances[r] += it.Resistances[r];
						break;
				}
			}
			spiritDress |= InOrderDress(pack[RobeSlot].Id, pack[DressSlot].Id);
			// Only the first five parts are weighted, so the arms part counts as legs. The weights
			// total 120: armor 5 on part 0 and 2 on part 1 give fine 260, two whole points.
			armor[LegsPart] += armor[ArmsPart];
			penalty[LegsPart] += penalty[ArmsPart];
			int fine = 0, hindrance = 0;
			for (int p = 0; p < WeightedParts; p++) {
				fine += armor[p] * PartWeights[p];
				hindrance += penalty[p] * PartWeights[p];
			}
			// Taken before fine / 100 is added, so the hundredths are not counted twice. With
			// jewelry armor 3 and fine 260 this is 560, and the armor becomes 5.
			m.ArmorClassFine = m.ArmorClass * 100 + fine;
			m.ParryRating += (short)(hindrance / 100);
			m.ArmorClass += (short)(fine / 100);
			if (spiritDress && m.HasTrait(Trait.SpiritShield)) {
				m.ArmorClass += 4;
				m.ArmorClassFine += 400;
			}
			for (int r = 0; r < 16; r++) {
				resist[LegsPart, r] += resist[ArmsPart, r];
				int weighted = 0;
				for (int p = 0; p < WeightedParts; p++) weighted += resist[p, r] * PartWeights[p];
				short total = (short)(m.Resistances[r] + weighted / 100);
				// Each resistance stays within 0 to 100, however many pieces add to it.
				m.Resistances[r] = Math.Clamp(total, (short)0, (short)100);
			}
			SecondFist(m);
			if (m.Ready[ReadyHand] == thrown && m.Ready[ReadyThrown] == hand) {
				m.Ready[ReadyHand] = hand;
				m.Ready[ReadyThrown] = thrown;
			}
		}

		private static bool InOrderDress(short robe, short dress)
			=> OrderRobes.Contains(robe) || PairedRobes.Contains(robe) && PairedDress.Contains(dress);

		/** Readies a worn weapon: it takes the hand while only the fist is there, and a second
		 *  one, or a thrown one, waits in the thrown place the hand swaps with when the target
		 *  is out of its reach. */
		private static void ReadyWeapon(PartyMember m, Fight.ItemKind k, short slot) {
			if (k.WeaponKind != Fight.ItemKind.ThrownWeapon && m.Ready[ReadyHand] == FirstNatural) m.Ready[ReadyHand] = slot;
			else m.Ready[ReadyThrown] = slot;
		}

		/** The second fist readied when only the first is in hand and the member has the skill. */
		public static void SecondFist(PartyMember m) {
			// Only when the first natural weapon is in hand, with nothing in the second or thrown
			// places, and skill 10 is above zero.
			if (m.Ready[0] == NaturalHand && m.Ready[1] == -1 && m.Ready[2] == -1 && m.SkillPoints[10] > 0) m.Ready[1] = NaturalSecond;
		}

		private readonly record struct RoleShare(int HitTimes, int HitPer, int ParryPer);

		/** How much a level of this role counts toward the hit and parry ratings. */
		private static RoleShare ShareOf(int role) => role switch {
			0 or 8 => new(1, 1, 4),
			1 or 11 => new(1, 2, 5),
			2 => new(2, 3, 5),
			3 or 4 => new(1, 1, 2),
			5 => new(2, 3, 3),
			6 or 7 or 14 => new(3, 2, 3),
			_ => new(2, 1, 1)
		};

		/** The hit and parry ratings of a member before equipment, from its roles, abilities and body. */
		public static void SetRatings(PartyMember m) {
			const int roles = 15;
			int hitTotal = 0, parryTotal = 0, counted = 0;
			for (int r = 0; r < roles; r++) {
				// The member's own class counts as level 1 at least, even at level 0.
				int level = r == m.ClassCode
					? m.Level >= 1 ? m.Level : 1
					: m.RoleLevels[r];
				if (level <= 0) continue;
				var (hitTimes, hitPer, parryPer) = ShareOf(r);
				// Multiplied before dividing: level 6 in role 2 adds 6 * 2 / 3 = 4 to hit and 6 /
				// 5 = 1 to parry. The totals are averaged over the roles counted.
				hitTotal += level * hitTimes / hitPer;
				parryTotal += level / parryPer;
				counted++;
			}
			if (counted != 0) { hitTotal /= counted; parryTotal /= counted; }
			// An Abilities[3] of 9 adds nothing; 15 adds 2.
			hitTotal += m.Abilities[DexterityScore] / 3 - 3;
			m.HitRating = (short)(hitTotal + 10);
			// A body weight of 250 adds 4; a body size of 120 then adds 2.
			parryTotal += 6 - m.BodyWeight / 100;
			parryTotal += 4 - m.BodySize / 50;
			parryTotal += m.Abilities[AgilityScore] / 3 - 3;
			m.ParryRating = (short)parryTotal;
		}
	}
}
