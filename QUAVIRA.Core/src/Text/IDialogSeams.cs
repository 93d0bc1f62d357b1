namespace QUAVIRA.Core.Text;

/// <summary>
/// What the dialog player asks of the ruleset and the scene: the NPC talk and shop
/// talkers, the talk animations, the speech playback, and the narrator's page and
/// substitutions.
/// </summary>
public interface IDialogSeams
{
	/// <summary>The NPC's talker for a message.</summary>
	int NpcTalker(int message);

	/// <summary>Give a message back to the talker.</summary>
	void NpcTerminate(int message);

	/// <summary>Create the page an NPC talker's line points at.</summary>
	int NpcStartDialog(int message);

	/// <summary>The shop talker for a message.</summary>
	int ShopTalker(int message);

	/// <summary>Give a shop message back to its talker.</summary>
	void ShopTerminate(int message);

	/// <summary>Create the page a shop talker's line points at.</summary>
	int ShopStartDialog(int message);

	/// <summary>Start an NPC's talk animation when a line's argument names one.</summary>
	void NpcTalkAnim(int mon, int argument);

	/// <summary>Stop an NPC's talk animation.</summary>
	void NpcTalkAnimEnd(int mon);

	/// <summary>Run the line's sound and start the speech.</summary>
	void PlayTalk(int who, int message, int kind);

	/// <summary>The talking bit's value for a speaker.</summary>
	sbyte TalkBit(int who);

	/// <summary>The page reserved for the narrator's lines.</summary>
	int NarratorPage { get; }

	/// <summary>A monster's species, for the narrator's <c>[SPECIES]</c> substitution.</summary>
	int Species(int mon);

	/// <summary>A monster's flags, for the narrator's <c>[FLAGS]</c> substitution.</summary>
	int Flags(int mon);
}
