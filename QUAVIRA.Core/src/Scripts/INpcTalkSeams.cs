/*
 * Declares the talk output an NPC conversation drives: speech and member lines as raw byte text,
 * lexicon and key updates, and talk animations. It also covers journal entries, view checks,
 * targeting, leaving and vanishing, reply locking and replies, and key, quest flag and farewell
 * reports.
 */
namespace QUAVIRA.Core.Scripts;

public interface INpcTalkSeams
{
    /// <summary>
    /// DialogTimer can be both read and written through this seam.
    /// </summary>
    int DialogTimer { get; set; }
    void Speak(byte[] text);
    void MemberSays(int npc, int member, byte[] text);
    void LexiconChanged();
    void PlayLine(int npc, int line);
    void TimeMemberLine(int member);
    void AddKeys(byte[] text, int npc, int member);
    void TalkAnimation(int npc, bool start);
    void JournalEntry(int npc, int member, int line, byte[] text);
    bool ViewBlocked(int from, int to);
    void SetTarget(int creature, int target);
    void LeaveAll(int npc);
    void Vanish(int creature);
    /// <summary>
    /// LockReply and Reply both carry npc, member and response numbers.
    /// </summary>
    void LockReply(int npc, int member, int resume, int answers, int response);
    void Reply(int npc, int member, int extra, int answer, int response);
    void MessageDone(int npc, int member, int resume, int id);
    void TellKey(int npc, int member, int key);
    void TellQuestFlag(int member, int flag);
    void Adios(int npc, int member);
}
