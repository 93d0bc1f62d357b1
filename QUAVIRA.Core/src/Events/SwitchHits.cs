using System;
using System.Collections.Generic;

namespace QUAVIRA.Core.Events
    {
    // The switch hit logic: a member works the switches carrying a key. A
    // switch toggles once its lock or key allows, unlocks and uses up its
    // key, drives its state or trigger, plays its sound, animates its prop
    // and passes the hit to its link. One quest switch takes a blessed or a
    // cursed item instead and marks a female member's quest flag.
    public sealed class SwitchHits
    {
        private EventWorld _world;
        private EventMachine _machine;
        private QUAVIRA.Core.Characters.Party _party;
        private IReadOnlyList<QUAVIRA.Core.Fight.ItemKind> _items;
        private ISwitchSeams _seams;
        public const uint EntityKey = 0x8000_0000;
        private const int PerBsp = 100000;
        private const int QuestSpoke = 12;
        private const int QuestSwitch = 12;
        private const short BlessedItem = 196;
        private const short CursedItem = 204;
        private const int BlessedState = 74;
        private const int CursedState = 77;
        private const int Female = 1;
        private const int QuestFlag = 21;
        private const int SaysItWorked = 6;
        private const int SaysNothing = 20;
        private const int EntitySound = 11;
        private const int ObjectSound = 10;
        private const float SoundHeight = 24576f;
        private const byte Animates = 0x01;
        private const byte UsesKey = 0x02;
        private const byte GivesKey = 0x04;
        private const byte HidesPolygons = 0x08;
        private const byte KeyStays = 0x10;
        private const byte Relocks = 0x20;
        private const byte FromAfarOk = 0x40;

        public SwitchHits(
            EventWorld w,
            EventMachine machine,
            QUAVIRA.Core.Characters.Party party,
            IReadOnlyList<QUAVIRA.Core.Fight.ItemKind> items,
            ISwitchSeams seams)
        {
            _world = w;
            _machine = machine;
            _party = party;
            _items = items;
            _seams = seams;
        }

        // A member works every switch carrying the key. A disabled switch only
        // says so; a locked one wants its key unless worked from afar where
        // that is allowed. A multiplayer client that is not the controller
        // does nothing.
        public void Hit(int member, uint key, int slot, int fromAfar)
        {
            // Only single play or the controller works switches, so the toggle happens once.
            if (_world.MultiPlayer && !_world.Controller)
            {
                return;
            }

            // The low sixteen bits are the entity index or object tag, bits 16 to 23 the bsp, and
            // the top bit marks an entity switch.
            ushort entity = (ushort)key;
            var isEntity = (key & EntityKey) != 0;
            var kind = isEntity ? 1 : 0;
            var obj = isEntity ? 0 : entity;
            var ent = entity;
            var bsp = (int)((key & 0x00FF_0000U) >> 16);

            // An entity switch names its entity by its bsp and index; an
            // object switch by its tag.
            var packed = (PerBsp * bsp) + ent;

            // Slot zero of the switches is never visited; every matching switch after it is worked
            // in turn.
            for (var spoke = 1; spoke < _world.Switches.Length; spoke++)
            {
                var sw = _world.Switches[spoke];

                if (sw.IsEntity != kind)
                {
                    continue;
                }

                // An entity switch matches only when both halves of its key agree: ObjectId 200007
                // matches bsp 2, index 7.
                var tag = isEntity ?
                    (sw.ObjectId / PerBsp == bsp) && (sw.ObjectId % PerBsp == ent) :
                    (int)key == _world.Ids.Tag(sw.ObjectId);

                if (!tag)
                {
                    continue;
                }

                // The quest item is checked before the enabled and lock checks; once an item is
                // taken the whole hit ends with nothing toggled.
                if ((_world.States.Spoke == QuestSpoke) && (spoke == QuestSwitch) && (slot != -1) && QuestItem(member, slot))
                {
                    return;
                }

                // A disabled switch does not stop the loop; later matching switches are still
                // worked.
                if (sw.Enabled == 0)
                {
                    var name = isEntity ? _seams.EntityName(packed) : _seams.Prop(obj).Name;

                    _seams.Talk(member, SaysNothing, name);
                    continue;
                }

                // A locked switch whose key does not fit ends the whole hit, so later matching
                // switches are not visited.
                if (((sw.On == 0) || ((sw.Flags & Relocks) != 0)) && (sw.Unlocked == 0) && (sw.KeyItem > 0) && ((fromAfar == 0) || ((sw.Flags & FromAfarOk) == 0)) && !_seams.KeyFits(member, sw.KeyItem, slot))
                {
                    return;
                }

                // Toggled first, because the quest flag and the key step both read the new state.
                sw.On ^= 1;

                // The flag is set only on turning on, and only if not already set; only the
                // controller tells the other players.
                if ((_world.States.Spoke == QuestSpoke) && (spoke == QuestSwitch) && (sw.On != 0) && _seams.Gender(member) == Female && _seams.QuestFlag(member, QuestFlag) == 0)
                {
                    _seams.SetQuestFlag(member, QuestFlag, 1);

                    if (_world.MultiPlayer && _world.Controller)
                    {
                        _seams.TellQuestFlag(member, QuestFlag);
                    }
                }

                // Once a switch is unlocked, the key step is skipped, and with it the charge
                // spending and the polygon hiding.
                if ((sw.Unlocked == 0) && !this.Keys(sw, member, slot, kind, obj, fromAfar))
                {
                    return;
                }

                // A target of zero or more is a state index that takes the new on value; a
                // negative one names a trigger by its negation, so -5 runs trigger 5.
                if (sw.Target >= 0)
                {
                    _world.States[sw.Target] = sw.On;
                }
                else
                {
                    var target = _world.Triggers[-sw.Target];

                    _machine.Run(target.Code, member, target.Data);
                }

                // After one working, a one-shot switch is disabled, and later hits only get the
                // nothing line.
                if (sw.OneShot != 0)
                {
                    sw.Enabled = 0;
                }

                this.Sound(sw, kind, bsp, ent, packed, obj);

                if ((kind != 1) && ((sw.Flags & Animates) != 0))
                {
                    this.AnimateProp(sw, obj);
                }

                if (sw.Link != 0)
                {
                    _machine.HitLinkSwitch(spoke, sw.Link, sw.On);
                }

                _seams.Talk(member, SaysItWorked, "");
            }
        }

        // The quest switch takes the blessed or the cursed item from the
        // slot: it sets that item's state, marks the item and gives it new
        // stats.
        private bool QuestItem(int member, int slot)
        {
            // Returning true here ends the hit, so an item that is neither leaves the switch to
            // work normally.
            var item = _party[member].Items[slot];

            if (item.Id == BlessedItem)
            {
                _world.States[BlessedState] = 1;
                item.Flags |= 32;
                _seams.SetItemStats(member, slot, 1013, 4, 6, 8, 5, 5, 25);

                return true;
            }

            if (item.Id == CursedItem)
            {
                _world.States[CursedState] = 1;
                item.Flags |= 32;
                _seams.SetItemStats(member, slot, 105, 2, 9, 8, 4, 4, 25);

                return true;
            }

            return false;
        }

        // The key: a use-key switch that is on or relocking wants a slot and
        // spends a charge of the key held there; a switch turning on keeps a
        // stays-key key as unlocked, one turning off gives a give-key key
        // back. An object switch may hide its polygons.
        private bool Keys(EventSwitch sw, int member, int slot, int kind, int obj, int fromAfar)
        {
            // The key is spent only when the slot really holds it; any other item spends nothing
            // and the switch still works.
            if ((sw.KeyItem != 0) && ((sw.On != 0) || ((sw.Flags & Relocks) != 0)))
            {
                if ((sw.Flags & UsesKey) != 0)
                {
                    if (slot == -1)
                    {
                        return false;
                    }

                    var item = _party[member].Items[slot];

                    if (item.Id == sw.KeyItem)
                    {
                        // A kind with flag 16 loses one charge, never going below zero: 3 becomes
                        // 2, and 0 stays 0. Any other kind drops to zero at once.
                        item.Charges = (_items[sw.KeyItem].Flags & 16) != 0 ? ((item.Charges <= 0) ? 0 : (item.Charges - 1)) : 0;

                        if (item.Charges == 0)
                        {
                            _seams.TellSlotEmptied(member, slot);
                        }
                    }
                }
            }

            if (sw.On != 0)
            {
                // Storing the key in Unlocked makes later hits skip both the lock check and this
                // step.
                if ((sw.KeyItem != 0) && (((sw.Flags & UsesKey) != 0) || ((fromAfar != 0) && ((sw.Flags & FromAfarOk) != 0))) && ((sw.Flags & KeyStays) != 0))
                {
                    sw.Unlocked = (byte)sw.KeyItem;
                }
            }
            else if ((sw.KeyItem != 0) && ((sw.Flags & GivesKey) != 0))
            {
                _seams.GiveItem(member, sw.KeyItem);
            }

            if ((kind != 1) && ((sw.Flags & HidesPolygons) != 0))
            {
                // The hidden polygons follow the switch: shown while on.
                var shown = sw.On != 0 ? 1 : 0;

                _world.Seams.HidePolygons(obj, 1, shown);
                _seams.TellPolygons(obj, 1, shown);
            }

            return true;
        }

        // The sound: the switch's own sound at its entity or its object, else
        // an object's prop sound.
        private void Sound(EventSwitch sw, int kind, int bsp, int entity, int packed, int obj)
        {
            if (sw.Sound != 0)
            {
                // An entity switch sounds at its entity's place; an object switch sounds at a
                // point built from the model height.
                if (kind == 1)
                {
                    _seams.Sound(sw.Sound, EntitySound, packed, _seams.EntityPlace(bsp, entity));
                }
                else
                {
                    _seams.Sound(
                        sw.Sound,
                        ObjectSound,
                        obj,
                        new Vec3(0f, _seams.ModelHeight(obj), SoundHeight));
                }
            }
            else if ((kind == 0) && (_seams.Prop(obj).Sound > 0))
            {
                _seams.Sound(
                    _seams.Prop(obj).Sound,
                    ObjectSound,
                    obj,
                    new Vec3(0f, _seams.ModelHeight(obj), SoundHeight));
            }
        }

        // The prop animation: one when the switch turned off and the
        // animation is loaded, else zero.
        private void AnimateProp(EventSwitch sw, int obj) => _world.Seams.AnimateSwitchProp(obj, sw.On == 0 && _world.Seams.SwitchPropAnimationLoaded(obj) ? 1 : 0);
    }
}
