/*
 * Declares how a mind read reports: a thought as raw bytes from caster to npc, or no thought.
 */
namespace QUAVIRA.Core.Scripts;

public interface IMindReadSeams
{
    void Thought(int caster, int npc, byte[] text);
    void NoThought();
}
