namespace QUAVIRA.Core.Events
    {
    // Walks the event triggers' code and writes the entities its move words
    // place. A move names the entity by its unique key: the bsp's file number
    // times 100000 plus its index there. A move is skipped while its bsp is
    // not loaded.
    public sealed class SegmentEntities
    {
        private EventWorld _world;
        private ISegmentEntitySeams _seams;
        private const int KeysPerBsp = 100000;
        private const int Hull = 1;
        private const int ReadMode = 2;
        private const int EntityOperand = 0;
        private const int SecondEntityOperand = 2;
        private const int NavOperand = 4;
        private const int DoubleNavOperand = 6;

        public SegmentEntities(EventWorld w, ISegmentEntitySeams seams)
        {
            _world = w;
            _seams = seams;
        }

        // Each trigger's code up to its end word: the one-entity and the
        // two-entity moves write their entities, other words are stepped over.
        public void Write()
        {
            // Slot zero of the triggers is never walked; the first trigger is at one.
            for (var spoke = 1; spoke < _world.Triggers.Length; spoke++)
            {
                var trigger = _world.Triggers[spoke];
                var bytecode = _world.Code;
                var instruction = trigger.Code;
                var done = false;

                while (!done)
                {
                    var word = bytecode.Word(instruction);
                    // The high bit flags a trailing datum; the low fifteen bits are the command.
                    var datum = (word & 0x8000) != 0;
                    var command = word & 0x7FFF;
                    var args = instruction + 4;
                    // The signed count at instruction+2 is in two-byte units; a datum adds four
                    // more bytes. Example: instruction 100, count 3, datum set gives args 104 and
                    // next 104 + 6 + 4 = 114.
                    var next = args + (2 * bytecode.Signed(instruction + 2)) + (datum ? 4 : 0);

                    switch (command)
                    {
                        // Only the end word stops the walk, so every trigger's code must carry
                        // one.
                        case Hull:
                            done = true;
                            break;
                        case 3 or 4 or 30 or 43 or 44 or 50 or 51 or 60 or 67 or 81 or 85:
                            // These commands are followed by four more bytes than their count
                            // covers.
                            next += 4;
                            break;
                        case 5 or 6 or 47:
                            One(trigger.Data, args);
                            break;
                        case 35 or 36:
                            Two(trigger.Data, args);
                            break;
                    }

                    instruction = next;
                }
            }
        }

        // One entity, moved and written with its nav point; nothing while its
        // bsp is not loaded.
        private void One(int[] data, int args)
        {
            // Operands hold indexes into the trigger's data, not the values themselves: args names
            // the key, args+4 the nav point.
            var id = data[_world.Code.Signed(args)];
            var (bsp, index) = Split(id);
            var nav = data[_world.Code.Signed(args + NavOperand)];

            if (!_world.Seams.BspLoaded(bsp))
            {
                return;
            }

            var move = _world.Seams.MoveEntity(
                bsp,
                index,
                0f,
                1,
                ReadMode);

            nav = NavOf(bsp, nav, out var blocked);

            _seams.WriteEntity(new(bsp, index, move.Position, nav, blocked));
        }

        // Two entities: the first with its nav point, the second by its index
        // in the first one's bsp.
        private void Two(int[] data, int args)
        {
            var id = data[_world.Code.Signed(args)];
            var (bsp, me) = Split(id);
            // Only the index of the second key is kept, so the second entity is taken from the
            // first one's bsp.
            var target = data[_world.Code.Signed(args + SecondEntityOperand)] % KeysPerBsp;
            var nav = data[_world.Code.Signed(args + DoubleNavOperand)];

            if (!_world.Seams.BspLoaded(bsp))
            {
                return;
            }

            var move = _world.Seams.MoveEntity(
                bsp,
                me,
                0f,
                1,
                ReadMode);

            nav = NavOf(bsp, nav, out var blocked);

            _seams.WriteEntity(new(bsp, me, move.Position, nav, blocked));

            move = _world.Seams.MoveEntity(
                bsp,
                target,
                0f,
                1,
                ReadMode);

            // The second entity is written with no nav point and never as blocked.
            _seams.WriteEntity(new(bsp, target, move.Position, 0, 0));
        }

        // The key's bsp file number and the entity's index there.
        private static (int Bsp, int Index) Split(int key)
            => (key / KeysPerBsp, key % KeysPerBsp);

        // The nav point resolved inside its bsp, and whether it is blocked.
        private int NavOf(int bsp, int nav, out int blocked)
        {
            blocked = 0;

            // A nav point of zero or less is passed through unresolved and never counts as
            // blocked.
            if (nav > 0)
            {
                nav = _world.Seams.NavPointIndex(bsp, nav);
            }

            if (nav > 0 && _seams.NavPointBlocked(bsp, nav))
            {
                blocked = 1;
            }

            return nav;
        }
    }
}
