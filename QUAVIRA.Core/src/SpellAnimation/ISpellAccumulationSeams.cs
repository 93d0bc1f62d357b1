using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// What a spell's accumulation pass reaches outside its own tables and per-target
/// records: the dice, the focus multiplier, the monster health calls,
/// petrification, and the vampire spell — and, at the end, the line the casting
/// publishes, what the NPCs and monsters around it are told, and the explosions and
/// sounds it shows.
/// </summary>
public interface ISpellAccumulationSeams
{
	/// <summary>Roll the die for the turn; the reading is the rolled value.</summary>
	int Roll(Dice dice);

	/// <summary>Roll a die for group member <paramref name="member"/>.</summary>
	Dice Tire(int member, Dice dice);

	/// <summary>Multiply a point by the focus factor.</summary>
	int Focus(int mon, int value);

	/// <summary>
	/// Deal spell damage to a target: the amount, the caster, where it struck, the reach
	/// limits, the sound, and the resistance that adjusts the amount.
	/// </summary>
	void SpellDamage(int target, int amount, int caster, int at, int reach, int fullReach, int sound, int resistance);

	/// <summary>
	/// Put an affliction on a target for a time, with the caster, where it struck, the
	/// reach limits, and a resistance.
	/// </summary>
	void SpellAffliction(int target, int affliction, int ms, int caster, int at, int reach, int fullReach, int resistance);

	/// <summary>Poison the target, its strength taken off by the resistance.</summary>
	void Poison(int target, int caster, int strength, int resistance);

	/// <summary>Petrify the target, or turn it back to flesh.</summary>
	bool Petrify(int target, int by, int how);

	/// <summary>Give a vampire its damage's worth of health back.</summary>
	bool VampireHeal(int mon, int amount);

	/// <summary>Publish the casting's line.</summary>
	void SendLine();

	/// <summary>Say that the spell did nothing to the target.</summary>
	void NothingLine(int target);

	/// <summary>Tell an NPC what was done to it, by whom, and with what.</summary>
	void NpcReacts(int npc, int by, int act, int argument);

	/// <summary>Set a monster's target.</summary>
	void SetTarget(int mon, int target, int flag);

	/// <summary>Show an explosion of a kind at a point.</summary>
	void Explosion(int kind, Vec3 at);

	/// <summary>Play a sound of a kind at a point.</summary>
	void Sound(int sound, int kind, Vec3 at);
}

/// <summary>What a sphere leaves behind it.</summary>
public enum PlasmaKind
{
	/// <summary>Smoke.</summary>
	Smoke,
	/// <summary>Blood.</summary>
	Blood,
}
