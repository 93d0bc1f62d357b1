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
        private CreatureTable bvf;
        private ITargetActionSeams bvg;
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
            bvf = creatures;
            bvg = seams;
        }

        private static ReadOnlySpan<int> BusyWeaponModes => new[] { 21, 16, 17, 34, 70, 71 };

        // A click on a target: ignored while locked out or dead, gated by the
        // busy weapon modes while the member is acting, then by the target
        // kind.
        public void Act(int member, uint target, int how)
        {
            if (bvg.ActionLocked(member))
            {
                return;
            }

            var creature = bvf[member];
            var action = creature.Action;

            // An action above one other than 16 means the member is busy; a busy member's click
            // goes on only for a creature while a busy weapon mode is ready.
            if (((action > 1) && (action != 16)) && ((new ObjectRef(target).IsCreature == false) || (System.MemoryExtensions.IndexOf(
                BusyWeaponModes,
                bvg.ReadyMode(member)) < 0)))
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
            bvg.CameraBehaviour(mon);

            // Bit 0x04000000 marks a teammate. A teammate click always ends here and never reaches
            // the creature action.
            if ((target & 0x0400_0000U) != 0)
            {
                var type = bvf[mon].Type;

                // Only a teammate whose type has kind flag 0x40 is bumped, and only while the
                // clicker is idle, action one or less.
                if ((type is not null) && ((type.KindFlags & 0x40) != 0) && ((creature.Action <= 1)))
                {
                    bvg.Order(OrderType.Mount, member, ObjectRef.Creature(mon).Value);
                }

                return;
            }

            if (new ObjectRef(target).IsCreature)
            {
                bvg.CreatureAction(member, target, how);

                return;
            }

            var mode2 = bvg.ReadyMode(member);

            if (new ObjectRef(target).IsItem)
            {
                // Any mode but the give pointer takes the item.
                if ((mode2 != GivePointer) && ((target & 0x0200_0000U) == 0))
                {
                    bvg.Order(OrderType.Take, member, target);
                }

                return;
            }

            if (new ObjectRef(target).IsProp)
            {
                if (mode2 != GivePointer)
                {
                    // A prop with no kind is ignored.
                    if (bvg.Prop(mon) is not { } kind)
                    {
                        return;
                    }

                    Prop(member, target, mode2, kind);
                }

                return;
            }

            // The top bit is the entity-switch bit that SwitchHits.EntityKey also tests.
            if (((target & 0x8000_0000U) != 0) && (mode2 != GivePointer))
            {
                bvg.HitSwitch(member, target);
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
                if (!bvg.ChestSpell(member, target))
                {
                    bvg.Order(OrderType.Switch, member, target);
                }
            }
            else if ((kind.Kind2 & Fountain) != 0)
            {
                bvg.Order(OrderType.Fountain, member, target);
            }
            else if (mode == LatchTool)
            {
                bvg.Order(OrderType.LatchProp, member, target);
            }
            else if ((kind.Kind & ChestKind) != 0)
            {
                if (bvg.ChestSpell(member, target))
                {
                    return;
                }

                // Within ChestReach the chest is inspected at once; farther away the member is
                // ordered to walk to it.
                if (bvg.InTouch(member, target, ChestReach))
                {
                    bvg.Inspect(member, target);
                }
                else
                {
                    bvg.Order(OrderType.Chest, member, target);
                }
            }
            else if ((kind.Kind2 & Smashable) != 0)
            {
                bvg.Order(OrderType.Smash, member, target);
            }
        }
    }
}
