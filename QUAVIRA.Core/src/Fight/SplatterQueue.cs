using System;

namespace QUAVIRA.Core.Fight;

/// <summary>
/// The numbers each party member's panel can be floating - up to four waiting, one after the
/// next, a second apiece.
/// </summary>
public sealed class SplatterQueue
{
    public const int Members = 6;     // every panel has its own pile
    public const int Longest = 4;         // and a pile is never longer than this
    public const int ShownMs = 1000; // a second apiece
    /// <summary>
    /// One pile per member, six in all, the same as Members.
    /// </summary>
    private readonly int[][] _numbers = new[]{new int[Longest],new int[Longest],new int[Longest],new int[Longest],new int[Longest],new int[Longest]}; // [mon][place]
    private readonly int[] _count    = new int[Members]; // [mon]
    private readonly int[] _timeLeft = new int[Members]; // [mon]

    // games11's game_splatter_text (line 14257) - add one
    public void Add(int slot, int amount)
    {
        // The unsigned cast turns away negative slots too.
        if ((uint)slot >= Members) return;
        // A full pile drops its oldest number to make room for the new one.
        if (_count[slot] >= Longest) Pop(slot);
        _numbers[slot][_count[slot]++] = amount;
        // Only a number reaching an empty pile starts a fresh second.
        if (_count[slot] == 1) _timeLeft[slot] = ShownMs;
    }

    // game_check_splatter (line 14286), once for a member every frame
    // The number on the panel this spin, or nothing when nothing on it is due.
    public int? Check(int slot, int frameMs)
    {
        if ((uint)slot >= Members || _count[slot] == 0) return null;
        if (_count[slot] > 1) _timeLeft[slot] = 0; // the one behind has its full second coming
        // With a backlog the front number goes this frame, so each waits one frame and only the
        // last stays its full second.
        if (_timeLeft[slot] > frameMs) _timeLeft[slot] -= frameMs;
        else
        {
            Pop(slot);
            if (_count[slot] < 1) return null;
            _timeLeft[slot] = ShownMs;
        }
        return _numbers[slot][0];
    }

    // games11's game_pop_text (line 14247) - the top one is used up
    private void Pop(int slot)
    {
        if (_count[slot] > 0)
        {
            _count[slot]--;
            // The rest move down a place, the next one to the front.
            Array.Copy(_numbers[slot], 1, _numbers[slot], 0, _count[slot]);
        }
    }
}
