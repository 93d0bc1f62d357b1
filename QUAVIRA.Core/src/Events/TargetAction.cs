using System;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Events
    {
    // A click on a target turns into the member's order: a teammate that can
    // be bumped is bumped, a creature gets the creature action, an item is
    // taken, a prop is switched, fed, latched, opened or smashed, and a
    // switch is hit.
    public sealed class TargetAction
    {
        private CreatureTable _creatures;
        private ITargetActionSeams _seams;
        private const int GivePointer = 36;
        private const int LatchTool = 30;
        private const int ChestReach = 1280;
        private const byte SwitchKind = 1;
        private const byte ChestKind = 16;
        private const byte Fountain = 128;
        private const byte Smashable = 64;
        private const byte Rideable = 64;

        public TargetAction(CreatureTable creatures, ITargetActionSeams seams)
        {
            _creatures = creatures;
            _seams = seams;
        }

        private static ReadOnlySpan<int> BusyWeaponModes => new[] { 21, 16, 17, 34, 70, 71 };

        // A click on a target: ignored while locked out or dead, gated by the
        // busy weapon modes while the member is acting, then by the target
        // kind.
        public void Act(int member, uint target, int how)
        {
            if (_seams.ActionLocked(member))
            {
                return;
            }

            var creature = _creatures[member];
            var action = creature.Action;

            // An action above one other than 16 means the member is busy; a busy member's click
            // goes on only for a creature while a busy weapon mode is ready.
            if (((action > 1) && (action != 16)) && ((new ObjectRef(target).IsCreature == false) || (System.MemoryExtensions.IndexOf(
                BusyWeaponModes,
                _seams.ReadyMode(member)) < 0)))
            {
                return;
            }

            // The death check comes after the busy check, so a dead member who is busy returns at
            // either.
            if (creature.DeathState != 0)
            {
                return;
            }

            var mon = new ObjectRef(target).Index;

            // The camera is told about every clicked target, before any branch can return.
            _seams.CameraBehaviour(mon);

            // Bit 0x04000000 marks a teammate. A teammate click always ends here and never reaches
            // the creature action.
            if ((target & 0x0400_0000U) != 0)
            {
                var type = _creatures[mon].Type;

                // Only a teammate whose type has kind flag 0x40 is bumped, and only while the
                // clicker is idle, action one or less.
                if ((type is not null) && ((type.KindFlags & Rideable) != 0) && ((creature.Action <= 1)))
                {
                    _seams.Order(OrderType.Mount, member, ObjectRef.Creature(mon).Value);
                }

                return;
            }

            if (new ObjectRef(target).IsCreature)
            {
                _seams.CreatureAction(member, target, how);

                return;
            }

            var readyMode = _seams.ReadyMode(member);

            if (new ObjectRef(target).IsItem)
            {
                // Any mode but the give pointer takes the item.
                if ((readyMode != GivePointer) && ((target & 0x0200_0000U) == 0))
                {
                    _seams.Order(OrderType.Take, member, target);
                }

                return;
            }

            if (new ObjectRef(target).IsProp)
            {
                if (readyMode != GivePointer)
                {
                    // A prop with no kind is ignored.
                    if (_seams.Prop(mon) is not { } kind)
                    {
                        return;
                    }

                    Prop(member, target, readyMode, kind);
                }

                return;
            }

            // The top bit is the entity-switch bit that SwitchHits.EntityKey also tests.
            if (((target & 0x8000_0000U) != 0) && (readyMode != GivePointer))
            {
                _seams.HitSwitch(member, target);
            }
        }

        // The prop branch: a switch is ordered switched unless a chest spell
        // takes the click; a fountain is fed; the latch tool latches; a chest
        // is inspected within reach, else ordered opened, unless a chest
        // spell takes the click; a smashable prop is smashed.
        private void Prop(int member, uint target, int mode, PropKind kind)
        {
            // Order matters: a switch bit wins over a fountain, a fountain over the latch tool,
            // and the latch tool over a chest or a smashable prop.
            if ((kind.Kind & SwitchKind) != 0)
            {
                if (!_seams.ChestSpell(member, target))
                {
                    _seams.Order(OrderType.Switch, member, target);
                }
            }
            else if ((kind.Kind2 & Fountain) != 0)
            {
                _seams.Order(OrderType.Fountain, member, target);
            }
            else if (mode == LatchTool)
            {
                _seams.Order(OrderType.LatchProp, member, target);
            }
            else if ((kind.Kind & ChestKind) != 0)
            {
                if (_seams.ChestSpell(member, target))
                {
                    return;
                }

                // Within ChestReach the chest is inspected at once; farther away the member is
                // ordered to walk to it.
                if (_seams.InTouch(member, target, ChestReach))
                {
                    _seams.Inspect(member, target);
                }
                else
                {
                    _seams.Order(OrderType.Chest, member, target);
                }
            }
            else if ((kind.Kind2 & Smashable) != 0)
            {
                _seams.Order(OrderType.Smash, member, target);
            }
        }
    }
}
