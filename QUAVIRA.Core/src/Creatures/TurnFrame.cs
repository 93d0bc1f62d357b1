using System;
using System.Collections.Generic;
using QUAVIRA.Core.Walking;

namespace QUAVIRA.Core.Creatures
{
	/// <summary>
	/// One mind's turn, the inputs the original recomputes from globals that
	/// vary per shell.  `Walk` is the only mind-dependent walker input; the
	/// rest is per game mode, settled once a turn.
	/// </summary>
	public readonly record struct TurnFrame(WalkFrame Walk, int GameMs, float PhaseMultiplier, bool CreaturesStopped, int NpcStopMs, int ViewDistance, bool MultiPlayer, bool Controller, IReadOnlyList<short> NpcsStopped, IReadOnlyList<int> BannerLeader, bool SwimRollEnabled, IReadOnlyList<float> SwimRoll)
	{
		/// <summary>Single player, or the host of a multi-player game.</summary>
		public bool Authority => !MultiPlayer || Controller;
	}

	/// <summary>
	/// One member's turn: the shared frame plus the facts read off that
	/// member's own state.
	/// </summary>
	public readonly record struct MemberFrame(TurnFrame Turn, bool OwnedHere, IReadOnlyList<int> ReadyMode, IReadOnlyList<int> PlayerAop);
}
