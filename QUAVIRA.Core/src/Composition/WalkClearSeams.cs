/*
 * Implements both the clearing and the purge seam interfaces over the object world and the terrain
 * registry, the two collaborators fixed at construction. The other collaborators are settable
 * properties filled in afterwards. Each seam that uses one of them does nothing, or returns a
 * default, while it is unset. Clear is the exception: its null-forgiving access needs Clearing set
 * before any call.
 */
using System.Collections.Generic;

using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Encounters;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Frame;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition
{
    #region WalkClearSeams
    /// <summary>
    /// The creature clearing's effect seams wired to the walk's pieces: the object grid
    /// and terrain registry removals, hold trigger deletion (HoldTriggers), the NPC
    /// message purge and active-NPC list, the attack queue, the attachments' free, the
    /// creature object's release, the simulation target, and the composite clearing,
    /// drop and vanish rules.
    /// </summary>
    public sealed class WalkClearSeams : ICreatureClearSeams, ICreaturePurgeSeams
    {
        private readonly ObjectWorld world;

        private readonly TerrainRegistry registry;

        /// <summary>
        /// Empty list handed out by ActiveNpcs while Npcs is unset, so callers get a list rather
        /// than null.
        /// </summary>
        private readonly List<int> _noNpcs;

        #region Construction
        public WalkClearSeams(ObjectWorld world, TerrainRegistry registry)
        {
            this.world = world;
            this.registry = registry;
            this._noNpcs = new List<int>();
        }
        #endregion
        #region Triggers
        public HoldTriggers? Holds { get; set; }

        public void DeleteHoldTriggers(int mon)
        {
            Holds?.Remove(mon);
        }
        #endregion
        #region NPCs
        public WalkNpcTalk? Npcs { get; set; }

        public void NpcDone(int mon)
        {
            Npcs?.Messages.Purge(mon, -1);
        }

        public List<int> ActiveNpcs => Npcs?.ActiveList ?? _noNpcs;
        #endregion
        #region Attacks
        public System.Action<int>? AttackQueue { get; set; }

        public void ClearAttackQueue(int mon)
        {
            AttackQueue?.Invoke(mon);
        }
        #endregion
        #region Attachments
        public CreatureAttachments? Attachments { get; set; }

        public void FreeAttachments(int mon)
        {
            Attachments?.Free(mon);
        }
        #endregion
        #region Removal
        public void RemoveFromObjectList(WorldObject body, Vec3 place)
        {
            this.world.Grid.Remove(body, place);
        }

        public void RemoveFromRegistry(WorldObject body)
        {
            this.registry.Remove(body);
        }

        /// <summary>
        /// Null when the creature has no object.
        /// </summary>
        public WorldObject? ObjectOf(int mon)
        {
            return this.world.CreatureObjects.GetValueOrDefault(mon);
        }

        public void FreeObject(int mon)
        {
            // The texture entry is removed only when the creature had an object; an unknown mon
            // changes neither map.
            if(this.world.CreatureObjects.Remove(mon, out var body))
                this.world.MonsterTextures.Remove(body);
        }

        public Simulation? Simulation { get; set; }

        /// <summary>
        /// 0 while no Simulation is set.
        /// </summary>
        public uint Target => Simulation?.Target ?? 0;

        public void ClearTarget()
        {
            Simulation?.ClearTarget();
        }
        #endregion
        #region Composite
        public CreatureClearing? Clearing { get; set; }

        public System.Action<int>? DropRequiredRule { get; set; }

        public System.Action<int>? VanishRule { get; set; }

        /// <summary>
        /// Unlike the other seams here, this throws NullReferenceException if Clearing is still
        /// null.
        /// </summary>
        public void Clear(int mon)
        {
            Clearing!.Clear(mon);
        }

        public void DropRequired(int mon)
        {
            DropRequiredRule?.Invoke(mon);
        }

        public void Vanish(int mon)
        {
            VanishRule?.Invoke(mon);
        }
        #endregion
    }
    #endregion
}
