using QUAVIRA.Core.Composition;

namespace QUAVIRA.Core.Characters
{
    /// <summary>
    /// What the beast shape costs a member's own record while they hold it,
    /// and what they get back when they stop. The shape takes away the
    /// member's clan trait and gives the beast trait in its place. It also
    /// changes the ramp time and the maximum hit points, and the member
    /// keeps the same share of hit points as before.
    /// </summary>
    public static class ShapeSheets
    {
        private const int BeastShape = 1;
        private const int BeastTrait = 42;
        private const int NoTrait = -1;
        private const int RampChange = 1000;
        private const int StoneMark = 3;
        private const short HitPointChange = 100;
        private const short LeastHitPoints = 1;

        public static void Take(PartyMember m, int shape)
        {
            if (shape != BeastShape)
            {
                return;
            }

            // The clan trait goes before the beast trait comes, and Leave undoes these steps in
            // reverse order.
            int clan = Levels.ClanTrait(m);
            if (clan != NoTrait)
            {
                Levels.TakeTrait(m, clan);
            }

            PartyTraits.Give(m, BeastTrait);

            // 30 hit points of 60 give 0.5, so with the maximum raised to 160 the member keeps 80.
            float share = Share(m);
            m.RampTime += RampChange;
            m.MaxHitPoints = (short)(m.MaxHitPoints + HitPointChange);
            KeepShare(m, share);
        }

        public static void Leave(PartyMember m, int shape)
        {
            if (shape != BeastShape)
            {
                return;
            }

            Levels.TakeTrait(m, BeastTrait);
            int clan = Levels.ClanTrait(m);
            if (clan != NoTrait)
            {
                PartyTraits.Give(m, clan);
            }

            float share = Share(m);
            m.RampTime -= RampChange;
            m.MaxHitPoints = (short)(m.MaxHitPoints - HitPointChange);
            // The maximum stays at least 1. A maximum of 80 would otherwise fall to -20.
            if (m.MaxHitPoints < LeastHitPoints)
            {
                m.MaxHitPoints = LeastHitPoints;
            }

            KeepShare(m, share);
        }

        // The share is kept as a single and is taken before the maximum moves.
        private static float Share(PartyMember m)
        {
            // A maximum of zero gives infinity or NaN here, not an exception.
            return (float)((double)m.HitPoints / m.MaxHitPoints);
        }

        private static void KeepShare(PartyMember m, float share)
        {
            // Members petrified at mark 3 or more keep their hit points while the maximum changes.
            if (m.Petrified >= StoneMark)
            {
                return;
            }

            m.HitPoints = (short)X87.Chop((double)m.MaxHitPoints * share);
            if (m.HitPoints < LeastHitPoints)
            {
                m.HitPoints = LeastHitPoints;
            }
        }
    }
}
