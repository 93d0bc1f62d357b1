using System;
using System.Collections.Generic;

using QUAVIRA.Core.Fight;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Composition
{
    #region WalkAmmoSeams
    /// <summary>
    /// The ammo check's window onto the loaded game: the game state (ramping), the
    /// item-object → kind classification, the kind registry, the party inventory search
    /// by kind, and the replacement request for a member's item.
    /// </summary>
    public sealed class WalkAmmoSeams : IAmmoSeams
    {
        private readonly Func<bool> ramping;

        private readonly WalkItemObjects objects;

        private readonly IReadOnlyList<ItemKind> kinds;

        private readonly WalkInventory inventory;

        private readonly ItemRequests requests;

        #region Construction
        public WalkAmmoSeams(Func<bool> ramping, WalkItemObjects objects, IReadOnlyList<ItemKind> kinds, WalkInventory inventory, ItemRequests requests)
        {
            this.ramping = ramping;
            this.objects = objects;
            this.kinds = kinds;
            this.inventory = inventory;
            this.requests = requests;
        }
        #endregion
        #region Game state
        /// <summary>
        /// Evaluated on every read, so it reflects the current game state.
        /// </summary>
        public bool Ramping => this.ramping();
        #endregion
        #region Item declarations
        public int KindOf(WorldObject body)
        {
            return this.objects.KindOf(body);
        }

        public ItemKind Kind(int kind)
        {
            // Indexed directly, so kind must be a valid index into the registry.
            return this.kinds[kind];
        }
        #endregion
        #region Party inventory
        public bool Carries(int member, int kind)
        {
            // Find returns -1 when the member carries no item of that kind.
            return this.inventory.Find(member, kind) != -1;
        }

        public void Take(int member, uint tag)
        {
            // The tag is cast unchecked, so tags above int.MaxValue arrive as negative numbers.
            this.requests.RequestItem(member, (int)tag, 0);
        }
        #endregion
    }
    #endregion
}
