using System;
using System.Collections.Generic;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Walking;

namespace QUAVIRA.Core.Creatures
{
	/// <summary>
	/// The party's marching positions (creature.cpp 1185-1262 and 2639-2664):
	/// each standing member's place among its group's standing members.
	/// </summary>
	public sealed class MarchOrder(CreatureTable creatures, TargetFacts facts)
	{
		/// <summary>Before the host turn (creature.cpp 2639).</summary>
		public void Update(IReadOnlyList<int> party)
		{
			// Every entry is cleared first, so ids that have left the party read place zero
			// instead of a stale place.
			Array.Clear(facts.MarchingPlace);
			foreach (int id in party)
				facts.MarchingPlace[id] = PlaceOf(id, party);
		}

		public int PlaceOf(int member, IReadOnlyList<int> party)
		{
			byte group = creatures[member].Group;
			// Counts the standing members of the same group listed before this one, whatever this
			// member's own state. For example, in party [3, 7, 9] with all standing in one group,
			// member 9 gets place 2. An id not in the list counts every standing member of its
			// group.
			int place = 0;
			foreach (int other in party)
			{
				if (other == member)
					break;
				Creature record = creatures[other];
				if (record.InUse != 0 && record.DeathState == 0 && record.Group == group)
					place++;
			}
			return place;
		}
	}
}
