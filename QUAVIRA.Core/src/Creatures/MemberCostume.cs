/*
 * Dresses the body of the creature that shows a party member: Dress clears the slot's textures and
 * the creature's attachments, hangs the head item's helm if its flag is set, then walks the worn
 * strip, hanging weapons, shields and held items and recording one armour overlay code per body
 * part. Fit settles which hair the helm shows. Look then picks hair and likeness overlays, fills
 * defaults into empty parts and adds the overlay stack. Every AddOverlay call falls between
 * ResetTextures and DoneOverlays, which ends each Dress.
 */
using System;
using System.Collections.Generic;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures
{
	/// <summary>
	/// What the member is wearing on its own body (creature.cpp 1865-2100):
	/// the attachments and the body overlay stack.  The character's inventory
	/// and the kind catalogue stand in for the original's globals.
	/// </summary>
	public sealed class MemberCostume(IReadOnlyList<ItemKind> items, MonsterAppearance appearance, ICostumeSeams seams)
	{
		public const int HeadItem = 317;

		// The worn strip in bag space.
		private const int FirstWorn = 60;
		/// <summary>
		/// EndWorn is exclusive, so the loop covers bag places 60 through 77, eighteen places.
		/// </summary>
		private const int EndWorn = 78;

		// The hand slots on the body, inventory.h 104-107.
		private const int HelmPlace = 8;
		private const int ShieldPlace = 12;
		private const int HeldPlace = 13;
		private const int WeaponPlace = 14;

		private const byte HeadItemBit = 0x02;
		private const int HelmBodyPart = 5;
		private const int BodyParts = 5;
		private const int Eyes = 5;
		// The polygons a helmet replaces the shown hair with.
		private const int DefaultHairFirst = 2;
		// The worn likeness silhouettes, drawn at a base of thirty past the
		// likeness code.
		private const int LikenessBase = 30;
		private const int MaleBeard = 29;
		private const int RobedKind = 41;

		// Race numbers, race.h.
		private const int RaceHuman = 0;
		private const int RaceSecond = 1;
		private const int RaceFifth = 5;
		private const int RaceSixth = 6;
		private const int RaceSeventh = 7;
		private const int RaceEighth = 8;

		// body < legs < skin < head < eyes, the overlays' `dress_order`
		// (monster.cpp 220).
		private static ReadOnlySpan<byte> OverlayOrder => new byte[] { 1, 4, 2, 0, 3 };

		/// <summary>set_creature_head and set_creature_overlay.</summary>
		public void Dress(PartyMember member, int mon, int slot)
		{
			// Indexed by the armour's WeaponKind; zero means nothing is worn there, and Look later
			// fills some empty parts with defaults.
			var overlay = new byte[BodyParts];
			seams.ResetTextures(slot);
			seams.FreeAttachments(mon);
			WorldObject body = seams.BodyOf(mon);
			bool helmed = false;
			// Stays at DefaultHairFirst unless FitHelm returns a hair value.
			int helmHair = DefaultHairFirst;

			// The head item's helm is hung first, so worn helmets met in the loop are skipped once
			// helmed is true.
			if ((member.HeadItemFlags & HeadItemBit) != 0)
			{
				seams.HangItem(mon, HelmPlace, HeadItem);
				helmed = Fit(body, mon, items[HeadItem].Reach, ref helmHair);
			}

			for (int place = FirstWorn; place < EndWorn; place++)
			{
				InventoryItem item = member.Items[place];
				// Empty places and items with flag bit 1 clear are not shown.
				if (item.Id == 0 || (item.Flags & 1) == 0)
					continue;
				ItemKind kind = items[item.Id];
				switch (kind.Category)
				{
					case 3:
						if (kind.WeaponKind == HelmBodyPart)
						{
							if (helmed || (kind.Flags & 512) == 0)
								continue;
							seams.HangItem(mon, HelmPlace, item.Id);
							helmed = Fit(body, mon, kind.Reach, ref helmHair);
						}
						else
						{
							// The body part indexes the five-entry overlay array, so a value
							// outside 0 to 4 throws rather than writing out of range.
							if (kind.WeaponKind < 0 || kind.WeaponKind >= BodyParts)
								throw new System.InvalidOperationException($"armour body part {kind.WeaponKind}");
							overlay[kind.WeaponKind] = (byte)kind.Costume;
						}
						break;
					case 1:
						if ((kind.Flags & 512) == 0)
							continue;
						// Flag 32 items go to the held place; otherwise only the item in the first
						// ready slot is hung as the weapon.
						if ((kind.Flags & 32) != 0)
						{
							seams.HangItem(mon, HeldPlace, item.Id);
						}
						else if (member.Ready[0] == place)
						{
							seams.HangItem(mon, WeaponPlace, item.Id);
						}
						break;
					case 4:
						if ((kind.Flags & 512) == 0)
							continue;
						seams.HangItem(mon, ShieldPlace, item.Id);
						break;
					case 14:
						if ((kind.Flags & 512) == 0)
							continue;
						// `attach_creature_magic_item`: worn in the holder place.
						seams.HangItem(mon, HeldPlace, item.Id);
						break;
				}
			}

			// Attachments are hung whatever WisdomTest is, but face, hair and overlays are only
			// built when it is zero; DoneOverlays runs either way.
			if (member.WisdomTest == 0)
				Look(member, body, slot, overlay, helmed, helmHair);

			seams.DoneOverlays(slot);
		}

		private bool Fit(WorldObject body, int mon, int helm, ref int hairShown)
		{
			// Always reports a fitted helm; hairShown keeps its prior value when FitHelm returns
			// null.
			if (seams.FitHelm(body, mon, helm) is { } shown)
				hairShown = shown;
			return true;
		}

		/// <summary>set_creature_face and the overlay stack's assembly.</summary>
		private void Look(PartyMember member, WorldObject body, int slot, byte[] overlay, bool helmed, int helmHair)
		{
			seams.Eyes(body, Eyes);
			short race = member.Race;
			// For example, race 1 with Sex 1, no helm and LikenessMark 0 gets hair 3, and with a
			// non-zero mark gets hair 2.
			if (race >= RaceHuman && race <= 4)
			{
				if (overlay[HeadItemBit] != 0)
					appearance.Hair(body, 1);
				else if (helmed)
					appearance.Hair(body, member.LikenessMark != 0 ? 1 : helmHair);
				else if (race == RaceSecond && member.Sex == 1)
					appearance.Hair(body, (member.LikenessMark == 0 ? 1 : 0) + 2);
				else
					appearance.Hair(body, member.LikenessMark != 0 ? 2 : 4);
			}
			else if (race is RaceSixth or RaceSeventh or RaceEighth)
			{
				if (helmed)
				{
					appearance.Hair(body, 0);
					appearance.Hair(body, helmHair);
				}
				else
				{
					appearance.Hair(body, 4);
					if (race == RaceSeventh)
						seams.HidePolygons(body, 3, true);
				}
			}

			Likeness(member, slot);
			// For example, race 7 with nothing on parts 4 and 0 gets overlay 1 on part 4 and
			// MaleBeard on part 0, whatever its sex.
			if (overlay[4] == 0 && (race >= RaceHuman && (race <= 4 || race == RaceSeventh)))
				overlay[4] = 1;
			if (overlay[0] == 0 && (member.Sex == 1 || race == RaceSeventh) && (race >= RaceHuman && (race <= 4 || race == RaceSeventh)))
				overlay[0] = MaleBeard;
			if (overlay[0] == 0 && race == RaceFifth)
				overlay[0] = RobedKind;

			// The likeness overlays are already added, and parts follow OverlayOrder rather than
			// index order.
			foreach (byte part in OverlayOrder)
				if (overlay[part] != 0)
					seams.AddOverlay(slot, overlay[part]);
		}

		private void Likeness(PartyMember member, int slot)
		{
			byte mark = member.Likeness;
			if (member.Race == RaceHuman)
			{
				// A human with mark 7 and Sex 1 gets overlays 30 and 37, with other Sex values
				// only 30; mark 8 gets 30 and 38 either way; another race with mark 3 gets 33.
				if (mark is 7 or 8)
				{
					seams.AddOverlay(slot, LikenessBase);
					if (member.Sex == 1 || mark == 8)
						seams.AddOverlay(slot, (byte)(mark + LikenessBase));
				}
				else if (mark > 0)
				{
					seams.AddOverlay(slot, (byte)(mark + LikenessBase));
				}
			}
			else if (mark > 0)
			{
				seams.AddOverlay(slot, (byte)(mark + LikenessBase));
			}
		}
	}
}
