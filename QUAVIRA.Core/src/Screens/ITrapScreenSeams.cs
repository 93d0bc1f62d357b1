/*
 * Declares the trap screen's calls: a disarm chance by member and level, a triple of basher
 * values, and practice sending. It also covers sound, act checks and ending a disarm sequence.
 */
namespace QUAVIRA.Core.Screens;

public interface ITrapScreenSeams
{
    int DisarmChance(int member, int level);

    (int, int, int) Basher(int member);

    void Send(int member, int tag, int practice, int flags);

    void Sound(int sound, int member);

    bool CanAct(int member);

    bool CanTakeMode(int member);

    void EndDisarming(int member, int sequence);
}
