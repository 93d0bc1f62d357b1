using System;
using System.Collections.Generic;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Encounters
    {
    // The far purge: each call sweeps a window of the encounter slots and
    // drops the monsters every member stands far from, and lets conjured
    // creatures go. A conjured one far from every member and without a
    // target, or at a one-in-sixteen chance, starts its clock; it leaves when
    // the clock runs out or when it dies, and on its turns an untargeted one
    // may lose its charm. Persistent creatures are cleared.
    public sealed class CreaturePurges
    {
        private CreatureTable _creatures;
        private IReadOnlyList<int> _party;
        private EncounterState _encounters;
        private ConjureState _conjured;
        private GameRandom _random;
        private ICreaturePurgeSeams _seams;
        private const float EncounterFar = 28672f;
        private const float ConjuredFar = 18432f;
        private const int TypeKeepsItBit = 0x00000040;
        private const int ForGood = -1;
        private const int NoTarget = -1;
        private const int LetGoRange = 16;
        private const int ForgetRange = 10;
        private const int ForgetRoll = 7;
        private const int TurnTime = 10000;

        public CreaturePurges(
            CreatureTable creatures,
            IReadOnlyList<int> party,
            EncounterState encounters,
            ConjureState conjured,
            GameRandom random,
            ICreaturePurgeSeams seams)
        {
            _creatures = creatures;
            _party = party;
            _encounters = encounters;
            _conjured = conjured;
            _random = random;
            _seams = seams;
        }

        // Advances the sweep index by count mod twenty, purges the conjured,
        // then drops the encounters in the sweep window.
        public void PurgeEncounters(int count, int frameMs)
        {
            // The window uses the new index: 18 plus 5 gives 3, so entries 3 to 7 are swept. It
            // does not wrap, so an index of 17 with a count of 5 sweeps only 17 to 19.
            _encounters.PurgeIndex = (_encounters.PurgeIndex + count) % 20;

            // Conjured creatures are checked on every call, whatever the window.
            this.PurgeConjured(frameMs);

            for (var entry = 0; entry < 20; entry++)
            {
                var mon = _encounters.Creature[entry];

                // ForGood marks an empty slot; it is tested before the table is read.
                if (mon != ForGood && _creatures[mon].InUse != 0)
                {
                    var c = _creatures[mon];

                    // A creature with AiFlags bit 2 is cleared from any slot, inside the window or
                    // not.
                    if ((c.AiFlags & 2) != 0)
                    {
                        _seams.Clear(mon);
                    }
                    else if (
                        (c.AiFlags & 0x0100_0000) == 0
                        && entry >= _encounters.PurgeIndex
                        && (_encounters.PurgeIndex + count) > entry
                        && (c.Type.KindFlags2 & TypeKeepsItBit) == 0
                        && this.EveryMemberBeyond(c.Position, EncounterFar))
                    {
                        _seams.DropRequired(mon);
                        _seams.Clear(mon);
                    }
                }
            }
        }

        public void PurgeConjured(int frameMs)
        {
            for (var slot = 0; slot < 10; slot++)
            {
                var mon = _conjured.Creature[slot];

                if (mon != ForGood && _creatures[mon].InUse != 0)
                {
                    var c = _creatures[mon];

                    if ((c.AiFlags & 2) != 0)
                    {
                        _seams.Clear(mon);
                    }
                    else if ((c.AiFlags & 0x0100_0000) == 0)
                    {
                        if (c.DeathState != 0)
                        {
                            this.Leave(mon, c);
                        }
                        else
                        {
                            var time = _conjured.Time[slot];

                            // NoTarget here means the clock has not started yet.
                            if (time == NoTarget)
                            {
                                if (this.EveryMemberBeyond(c.Position, ConjuredFar) && (c.Target == NoTarget || _random.Next(LetGoRange) == 0))
                                {
                                    // A clock of zero is at or below any non-negative frame time,
                                    // so the creature leaves on the next call.
                                    _conjured.Time[slot] = 0;
                                }
                            }
                            else if (time <= frameMs)
                            {
                                this.Leave(mon, c);
                            }
                            else
                            {
                                // Example: 500 ms left and a 16 ms frame leave 484.
                                _conjured.Time[slot] = time - frameMs;

                                // Every TurnTime ms an untargeted creature may lose its charm,
                                // when the roll comes up ForgetRoll.
                                if (_conjured.Turn[slot] > frameMs)
                                {
                                    _conjured.Turn[slot] -= frameMs;
                                }
                                else
                                {
                                    _conjured.Turn[slot] = TurnTime;

                                    if (c.Target == NoTarget && _random.Next(ForgetRange) == ForgetRoll)
                                    {
                                        c.Afflictions[Affliction.Charmed] = 0;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // The leave: drop a required thing, send the monster away, and mark
        // it dropped.
        private void Leave(int mon, Creature c)
        {
            _seams.DropRequired(mon);
            _seams.Vanish(mon);
            c.AiFlags |= 0x0100_0000;
        }

        // Every member at least the given distance away.
        private bool EveryMemberBeyond(Vec3 place, float far)
        {
            // With no members the loop never runs, so every place counts as far.
            foreach (var who in _party)
            {
                var delta = VectorMath.Delta(_creatures[who].Position, place);

                if (X87.BitsBelow((float)X87.Sqrt(VectorMath.Dot(delta, delta)), far))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
