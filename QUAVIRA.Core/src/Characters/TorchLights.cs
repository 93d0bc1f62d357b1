using System;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Characters
{
    /// <summary>
    /// The torch light of each member. A lit torch sets a fixed radius and
    /// brightness. When the torch is spent or put away, the member has no
    /// light, and the values are only written when they are not zero
    /// already.
    /// </summary>
    public sealed class TorchLights
    {
        private const int TorchCategory = 14;
        private const int TorchRadius = 1000;
        private const int TorchBrightness = 3000;

        public TorchLights(int[] radius, int[] brightness)
        {
            Radius = radius;
            Brightness = brightness;
        }

        public int[] Radius { get; }

        public int[] Brightness { get; }

        public TorchLights()
            : this(new int[6], new int[6])
        {
        }

        public TorchLights Copy()
        {
            // The copy gets its own arrays, so a change to one does not reach the other.
            return new TorchLights((int[])Radius.Clone(), (int[])Brightness.Clone());
        }

        /// <summary>
        /// Sets the member's light to match the torch in hand. A lit torch
        /// with more than one charge gives light and uses a charge. A torch
        /// with no charges left burns out at once. Anything else gives no
        /// light.
        /// </summary>
        public void Drain(int member, InventoryItem held, short category, Action empty, Action reweigh)
        {
            if (held.Id != 0 && category == TorchCategory)
            {
                // The last charge is never burned. A torch at 1 charge goes to empty, and its
                // light is cleared.
                if (held.Charges > 1)
                {
                    // Light is written only when it differs, and a radius above 1000 set elsewhere
                    // is kept.
                    if (Radius[member] < TorchRadius || Brightness[member] != TorchBrightness)
                    {
                        Radius[member] = TorchRadius;
                        Brightness[member] = TorchBrightness;
                    }

                    held.Charges--;
                    reweigh();
                    return;
                }

                empty();
            }

            // Reached by a spent torch, by an item that is not a torch, or by an empty hand.
            if (Radius[member] != 0)
            {
                Radius[member] = 0;
                Brightness[member] = 0;
            }
        }
    }
}
