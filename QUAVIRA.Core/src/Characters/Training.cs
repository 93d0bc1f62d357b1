/*
 * Builds and sells training to party members at five guilds. Offer fills the shared Offers list
 * for one member from their guild rank and class. Train later takes an entry by its index in that
 * list, so Offer must run for the same member first and the order of the list matters. OfferRoles
 * likewise fills Roles and Shortfalls, which NewRole then reads for the same member. Each purchase
 * checks gold, charges it through the inventory, records a one-time training bit where one is
 * given, and reports back through seams.Answer with a button code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Characters
{
    /// <summary>
    /// One thing a training table can do for a party member: a trait, an
    /// ability to raise, or a skill to raise. Kind says which of these it is.
    /// Value is the trait, ability or skill. Role is the role the offer is
    /// filed under.
    /// </summary>
    public readonly record struct TrainingOffer(byte Kind, short Value, byte Role);

    public sealed class Training
    {
        /// <summary>
        /// Values of TrainingOffer.Kind; Train dispatches on the first three of these.
        /// </summary>
        public const byte TraitOffer = 3;
        public const byte AbilityOffer = 1;
        public const byte SkillOffer = 2;
        public const byte PlainTraitOffer = 0;
        /// <summary>
        /// Guild indexes into GuildRanks. Any other value takes the default arm in AdmitsClass,
        /// MarkRoles and OfferedRoles, and leaves Offers empty in Offer.
        /// </summary>
        public const int Smith = 0;
        public const int Mage = 1;
        public const int Temple = 2;
        public const int Pawn = 3;
        public const int Dojo = 4;
        /// <summary>
        /// Fee to join any guild. It is also the price of roles 4 and 8 and the base price of role
        /// 9.
        /// </summary>
        public const int JoinPrice = 500;
        /// <summary>
        /// An ability at 20 or more, or a skill at level 12 or more, is no longer offered or
        /// trained.
        /// </summary>
        private const int MostAbility = 20;
        private const int MostSkillLevel = 12;
        /// <summary>
        /// Codes passed to seams.Answer. AbilityButton and RoleButton are offset by the ability or
        /// role index, so ability 3 answers 853 and role 10 answers 810.
        /// </summary>
        private const int TrainedButton = 865;
        private const int TooPoorButton = 900;
        private const int AbilityButton = 850;
        private const int RoleButton = 800;
        /// <summary>
        /// Role grades; OfferRoles writes the same numbers as literals, 1, 3, 4 and 5, into Roles.
        /// </summary>
        public const int NotOffered = 0;
        public const int Offered = 1;
        public const int Short = 2;
        public const int Closed = 3;
        public const int Taken = 4;
        public const int Unavailable = 5;

        /// <summary>
        /// Indexed by member number; every purchase changes these records in place.
        /// </summary>
        private readonly IReadOnlyList<PartyMember> records;
        private readonly CharacterTables tables;
        private readonly Inventory inventory;
        private readonly Levels levels;
        private readonly ITrainingSeams seams;

        public Training(
            IReadOnlyList<PartyMember> records,
            CharacterTables tables,
            Inventory inventory,
            Levels levels,
            ITrainingSeams seams)
        {
            this.records = records;
            this.tables = tables;
            this.inventory = inventory;
            this.levels = levels;
            this.seams = seams;
            Offers = new List<TrainingOffer>();
            // Fifteen role slots indexed by role number, reused for each member and guild.
            Roles = new int[15];
            Shortfalls = Enumerable.Range(0, 15)
                .Select(_ => new int[8])
                .ToArray();
        }

        public List<TrainingOffer> Offers { get; }

        public int[] Roles { get; }

        /// <summary>
        /// What the member is short of for each role, eight words per role.
        /// <see cref="Levels.QualifyRoles"/> fills it in.
        /// </summary>
        public int[][] Shortfalls { get; }

        public void AddOffer(int member, byte kind, short value, byte role)
        {
            PartyMember m = records[member];
            // Ability and skill offers already at their cap are dropped. Trait offers are always
            // added here; it is Plain that skips traits the member already has.
            if ((kind == AbilityOffer && m.Abilities[value] >= MostAbility)
                || (kind == SkillOffer && m.BaseSkillLevel(value) >= MostSkillLevel))
            {
                return;
            }

            Offers.Add(new TrainingOffer(kind, value, role));
        }

        // Fills the offers a guild's table has for the member, by their rank
        // in the guild and their class.
        public void Offer(int member, int guild)
        {
            PartyMember m = records[member];
            // The list is rebuilt from empty on each call, so indexes from an earlier call no
            // longer apply.
            Offers.Clear();
            // c is the member's rank in this guild, s is their class code, and cc is that code cut
            // to a byte for use as a role.
            byte c = m.GuildRanks[guild];
            short s = m.ClassCode;
            byte cc = (byte)s;

            void Plain(int trait, int role)
            {
                if (!m.HasTrait((Trait)trait))
                {
                    AddOffer(member, TraitOffer, (short)trait, (byte)role);
                }
            }

            // Offers the trait while the member lacks it; once they have it, the skill that
            // follows from it is offered instead.
            void Master(int trait, int skill, int role)
            {
                bool known = m.HasTrait((Trait)trait);
                AddOffer(member, known ? SkillOffer : TraitOffer, known ? (short)skill : (short)trait, (byte)role);
            }

            // The rank tests add up. Rank 6 passes every c > n test and rank 1 passes none, so
            // higher ranks also see every lower rank's offers. Within a guild the ability offer
            // comes first, then offers from the highest threshold down, then those open at any
            // rank.
            switch (guild)
            {
                case Smith:
                    AddOffer(member, AbilityOffer, 0, 0);
                    if (c > 5)
                    {
                        Plain(45, 0);
                    }

                    if (c > 4)
                    {
                        Plain(2, 0);
                        if (s == 8)
                        {
                            Plain(25, 8);
                        }

                        if (s == 4)
                        {
                            Plain(27, 4);
                        }
                    }

                    if (c > 3)
                    {
                        Master(23, 8, 0);
                    }

                    if (c > 2)
                    {
                        Master(29, 24, 0);
                        AddOffer(member, SkillOffer, 7, 4);
                        AddOffer(member, SkillOffer, 20, 4);
                    }

                    if (c > 1)
                    {
                        AddOffer(member, SkillOffer, 6, 4);
                        AddOffer(member, SkillOffer, 9, 0);
                        AddOffer(member, SkillOffer, 19, 4);
                    }

                    AddOffer(member, SkillOffer, 1, 0);
                    AddOffer(member, SkillOffer, 2, 8);
                    AddOffer(member, SkillOffer, 3, 0);
                    AddOffer(member, SkillOffer, 4, 0);
                    AddOffer(member, SkillOffer, 5, 0);
                    break;

                case Mage:
                    AddOffer(member, AbilityOffer, 1, 1);
                    if (c > 5)
                    {
                        Plain(46, 1);
                    }

                    if (c > 4)
                    {
                        Plain(55, 1);
                        Plain(33, 1);
                    }

                    if (c > 3)
                    {
                        Master(30, 26, 1);
                    }

                    if (c > 2)
                    {
                        Master(28, 25, 1);
                    }

                    if (c > 1)
                    {
                        // Mana-school skills are offered only when the member has a positive
                        // maximum in that school.
                        if (m.MaxMana[2] > 0)
                        {
                            AddOffer(member, SkillOffer, 14, 11);
                        }

                        if (m.MaxMana[5] > 0)
                        {
                            AddOffer(member, SkillOffer, 17, 11);
                        }
                    }

                    if (m.MaxMana[1] > 0)
                    {
                        AddOffer(member, SkillOffer, 13, 1);
                    }

                    if (m.MaxMana[4] > 0)
                    {
                        AddOffer(member, SkillOffer, 16, 1);
                    }

                    break;

                case Temple:
                    AddOffer(member, AbilityOffer, 2, 2);
                    if (c > 5)
                    {
                        Plain(46, 2);
                    }

                    if (c > 4)
                    {
                        if (s == 7)
                        {
                            Plain(44, 7);
                        }

                        if (s == 14)
                        {
                            Plain(44, 14);
                        }

                        Plain(55, 2);
                        Plain(32, 2);
                    }

                    if (c > 3)
                    {
                        Master(31, 27, 2);
                    }

                    if (c > 2)
                    {
                        Master(28, 25, 2);
                    }

                    if (c > 1)
                    {
                        if (m.MaxMana[2] > 0)
                        {
                            AddOffer(member, SkillOffer, 14, 11);
                        }

                        if (m.MaxMana[5] > 0)
                        {
                            AddOffer(member, SkillOffer, 17, 11);
                        }
                    }

                    if (m.MaxMana[0] > 0)
                    {
                        AddOffer(member, SkillOffer, 12, 2);
                    }

                    if (m.MaxMana[3] > 0)
                    {
                        AddOffer(member, SkillOffer, 15, 2);
                    }

                    break;

                case Pawn:
                    AddOffer(member, AbilityOffer, 3, 3);
                    if (c > 5)
                    {
                        Plain(15, 3);
                    }

                    if (c > 4)
                    {
                        if (s == 3 || s == 5 || s == 8)
                        {
                            Plain(37, 5);
                        }

                        // Some Pawn offers are filed under the member's own class instead of a
                        // fixed role.
                        Master(61, 23, cc);
                    }

                    if (c > 3)
                    {
                        if (s == 3 || s == 5)
                        {
                            Plain(8, 5);
                        }

                        Plain(56, cc);
                    }

                    if (c > 2)
                    {
                        if (s == 3 || s == 5 || s == 8)
                        {
                            Master(28, 25, 3);
                        }

                        Plain(34, 3);
                        AddOffer(member, SkillOffer, 20, 3);
                    }

                    if (c > 1)
                    {
                        Plain(6, cc);
                        AddOffer(member, SkillOffer, 21, 3);
                    }

                    if (s == 5)
                    {
                        Master(65, 32, 5);
                    }

                    AddOffer(member, SkillOffer, 5, 3);
                    AddOffer(member, SkillOffer, 6, 3);
                    AddOffer(member, SkillOffer, 7, 3);
                    AddOffer(member, SkillOffer, 22, 3);
                    break;

                case Dojo:
                    // Most Dojo offers, the ability included, are filed under the member's own
                    // class as the role.
                    AddOffer(member, AbilityOffer, 4, cc);
                    if (c > 5)
                    {
                        // Some offers here also need a level above a threshold, on top of rank and
                        // class.
                        if (s == 13 && m.Level > 17)
                        {
                            Plain(16, 13);
                        }

                        AddOffer(member, SkillOffer, 30, cc);
                    }

                    if (c > 4)
                    {
                        if (s == 10)
                        {
                            Plain(15, 10);
                        }

                        if (s == 13 && m.Level > 11)
                        {
                            Plain(59, 13);
                        }

                        if (s == 9)
                        {
                            Plain(13, 9);
                        }
                    }

                    if (c > 3)
                    {
                        Master(23, 8, cc);
                        if (s == 9)
                        {
                            Plain(54, cc);
                        }

                        if (s == 10)
                        {
                            Plain(13, 10);
                        }
                    }

                    if (c > 2)
                    {
                        if (m.HasTrait(Trait.CloakOfNight))
                        {
                            AddOffer(member, SkillOffer, 23, cc);
                        }

                        if (s != 6)
                        {
                            Plain(56, cc);
                        }

                        if (s == 6 || s == 13)
                        {
                            Plain(54, cc);
                        }

                        if (s == 9 || s == 13)
                        {
                            Plain(12, cc);
                        }

                        if (s == 13)
                        {
                            Plain(13, 13);
                        }

                        if (s == 12)
                        {
                            Plain(13, 12);
                        }
                    }

                    if (c > 1 && s != 6)
                    {
                        AddOffer(member, SkillOffer, 10, cc);
                    }

                    if (s == 12)
                    {
                        Plain(61, 12);
                    }

                    if (s != 9)
                    {
                        AddOffer(member, SkillOffer, 1, cc);
                    }

                    AddOffer(member, SkillOffer, 4, cc);
                    AddOffer(member, SkillOffer, 6, cc);
                    AddOffer(member, SkillOffer, 19, cc);
                    break;
            }
        }

        public int AbilityPrice(int member, int ability)
        {
            // Price of the next point: up to 10 it is 100 times the new score, so going from 9 to
            // 10 costs 1000. Going from 10 to 11 costs 1500. Beyond that it is 1000 for each point
            // over 10, so going from 12 to 13 costs 3000.
            int next = records[member].Abilities[ability] + 1;
            if (next > 10)
            {
                return next == 11 ? 1500 : 1000 * (next - 10);
            }

            return 100 * next;
        }

        public int SkillPrice(int member, int skill)
        {
            PartyMember m = records[member];
            int next = m.BaseSkillLevel(skill) + 1;
            // Charges only the points still missing for the next level, at next + 4 gold per
            // point: being 40 points short of level 3 costs 7 times 40, or 280. A member who
            // already holds enough points pays nothing.
            int points = Levels.PointsForLevel(next) - m.SkillPoints[skill];
            return points <= 0 ? 0 : (next + 4) * points;
        }

        public int TraitPrice(int trait) => tables.TraitPrices[trait];

        /// <summary>
        /// Takes one of the offered trainings for the member. Each training
        /// bit can be used only once. The gold is paid through the
        /// inventory.
        /// </summary>
        public bool Train(int member, int offer, int bit)
        {
            // A bad index, such as one from a stale or empty Offers list, or a bit already used,
            // fails without charging.
            if (offer < 0 || offer >= Offers.Count || AlreadyTrained(member, bit))
            {
                return false;
            }

            TrainingOffer o = Offers[offer];
            // Any kind other than the three trained kinds returns false.
            return o.Kind switch
            {
                AbilityOffer => TrainAbility(member, o.Value, bit),
                SkillOffer => TrainSkill(member, o.Value, bit),
                TraitOffer => TrainTrait(member, o.Value, bit),
                _ => false,
            };
        }

        public bool TrainAbility(int member, int ability, int bit)
        {
            PartyMember m = records[member];
            // Pay runs before the bit and the ability change, so a member who cannot pay keeps the
            // bit free and loses nothing.
            if (AlreadyTrained(member, bit) || m.Abilities[ability] >= MostAbility)
            {
                return false;
            }

            int price = AbilityPrice(member, ability);
            if (!Pay(member, price)) return false;

            m.TrainingsTaken |= 1u << bit;
            m.Abilities[ability]++;
            seams.Answer(member, ability + AbilityButton);
            return true;
        }

        public bool TrainSkill(int member, int skill, int bit)
        {
            PartyMember m = records[member];
            if (AlreadyTrained(member, bit) || m.BaseSkillLevel(skill) >= MostSkillLevel)
            {
                return false;
            }

            if (!Pay(member, SkillPrice(member, skill))) return false;

            m.TrainingsTaken |= 1u << bit;
            // Sets the points to exactly what the next level needs, the same target SkillPrice
            // priced against, rather than adding to them.
            m.SkillPoints[skill] = (short)Levels.PointsForLevel(m.BaseSkillLevel(skill) + 1);
            seams.Answer(member, TrainedButton);
            return true;
        }

        public bool TrainTrait(int member, int trait, int bit)
        {
            PartyMember m = records[member];
            if (AlreadyTrained(member, bit) || !Pay(member, TraitPrice(trait)))
            {
                return false;
            }

            m.TrainingsTaken |= 1u << bit;
            // Trait bits are packed 32 to a word: trait 42 goes to word 1, bit 10.
            m.TraitWords[trait >>> 5] |= 1u << (trait & 31);
            seams.Answer(member, TrainedButton);
            return true;
        }

        /// <summary>
        /// C# uses only the low five bits of a shift count on a uint, so bit 32 would test bit 0.
        /// </summary>
        private bool AlreadyTrained(int member, int bit) => (records[member].TrainingsTaken & (1u << bit)) != 0;

        private bool Pay(int member, int price)
        {
            PartyMember m = records[member];
            // A price equal to the gold held is allowed; only a larger price answers with
            // TooPoorButton.
            if (price > m.Gold)
            {
                seams.Answer(member, TooPoorButton);
                return false;
            }

            inventory.TakeGold(m, -1, price);
            return true;
        }

        // A member may join a guild they already rank in, one whose roles
        // they hold a mark for, or one that admits their class.
        public bool MayJoin(int member, int guild)
        {
            PartyMember m = records[member];
            // Any existing rank admits the member at once, before marks or class are checked.
            if (m.GuildRanks[guild] != 0)
            {
                return true;
            }

            foreach (int role in MarkRoles(guild))
            {
                if (m.RoleMarks[role] != 0)
                {
                    return true;
                }
            }

            return AdmitsClass(guild, m.ClassCode);
        }

        /// <summary>
        /// The default arm covers Dojo and any other guild value.
        /// </summary>
        private static bool AdmitsClass(int guild, short cls) => guild switch
        {
            Smith => cls is 0 or 4 or 6 or 7 or 8 or 10 or 12 or 13 or 14,
            Mage => cls is 1 or 5 or 6 or 11 or 12 or 13,
            Temple => cls is 2 or 7 or 9 or 11 or 13 or 14,
            Pawn => cls is 3 or 5 or 8 or 10 or 12,
            _ => cls is 6 or 9 or 10 or 12 or 13,
        };

        // The role marks that admit a member to each guild.
        private static int[] MarkRoles(int guild) => guild switch
        {
            Smith => new[] { 4, 6, 7, 8, 10, 12, 13, 14 },
            Mage => new[] { 5, 6, 11, 12, 13 },
            Temple => new[] { 7, 9, 11, 14, 13 },
            Pawn => new[] { 5, 8, 10, 12 },
            _ => new[] { 6, 9, 10, 12, 13 },
        };

        /// <summary>
        /// Takes the member into a guild at its lowest rank, paying the entry
        /// fee.
        /// </summary>
        public bool Join(int member, int guild)
        {
            PartyMember m = records[member];
            // Only gold is checked here; the rank is set to 1 once the fee is taken.
            if (m.Gold < JoinPrice)
            {
                seams.Answer(member, TooPoorButton);
                return false;
            }

            inventory.TakeGold(m, -1, JoinPrice);
            m.GuildRanks[guild] = 1;
            return true;
        }

        /// <summary>
        /// What the next rank of a role costs. The price depends on the role
        /// and on the member's current mark for it.
        /// </summary>
        public int RolePrice(int member, int role)
        {
            // Role 5 at mark 2 costs 750 times 2 plus 750, or 2250. Role 9 at mark 0 costs 500,
            // and role 10 at mark 1 costs 2000. Roles 12 to 14 cost a flat 25000, and any role not
            // listed costs 250.
            sbyte mark = records[member].RoleMarks[role];
            return role switch
            {
                4 or 8 => JoinPrice,
                5 or 6 or 7 => 750 * mark + 750,
                9 => JoinPrice * mark + JoinPrice,
                10 or 11 => 1000 * mark + 1000,
                12 or 13 or 14 => 25000,
                _ => 250,
            };
        }

        /// <summary>
        /// Grades every role the guild offers the member. A role is 1 when
        /// it is offered, 3 when the member's mark for it is negative, and 4
        /// when it is their class or they already have levels in it. If the
        /// member has any negative mark, every role still at 1 becomes 5.
        /// <see cref="Levels.QualifyRoles"/> fills in the shortfalls.
        /// </summary>
        public void OfferRoles(int member, int guild)
        {
            // Roles and Shortfalls are shared across calls, so both are wiped first; otherwise
            // grades from an earlier member or guild would remain.
            Array.Clear(Roles);
            foreach (int[] shortfall in Shortfalls)
            {
                Array.Clear(shortfall);
            }

            foreach (int role in OfferedRoles(guild))
            {
                Roles[role] = 1;
            }

            PartyMember m = records[member];
            // QualifyRoles runs after offered roles are set to 1 and before grading, so the
            // grading below applies to whatever it leaves positive.
            levels.QualifyRoles(m, Roles, Shortfalls);

            bool clerics = false;
            for (int role = 0; role < Roles.Length; role++)
            {
                // The scan for negative marks covers all fifteen roles, offered or not.
                if (m.RoleMarks[role] < 0)
                {
                    clerics = true;
                }

                if (Roles[role] > 0)
                {
                    if (m.RoleMarks[role] < 0)
                    {
                        Roles[role] = 3;
                    }

                    // Tested after the negative-mark test, so grade 4 wins over 3.
                    if (role == m.ClassCode || m.RoleLevels[role] != 0)
                    {
                        Roles[role] = 4;
                    }
                }
            }

            if (clerics)
            {
                for (int role = 0; role < Roles.Length; role++)
                {
                    if (Roles[role] == 1)
                    {
                        Roles[role] = 5;
                    }
                }
            }
        }

        /// <summary>
        /// Each guild's offered roles are all among the roles whose marks admit to it in MarkRoles.
        /// </summary>
        private static int[] OfferedRoles(int guild) => guild switch
        {
            Smith => new[] { 4, 6, 7, 8, 10 },
            Mage => new[] { 5, 6, 11 },
            Temple => new[] { 7, 9, 11 },
            Pawn => new[] { 5, 10 },
            _ => new[] { 6, 9, 10 },
        };

        /// <summary>
        /// Takes the member into a role at its next rank. The member pays
        /// the price unless their mark for the role is negative or the role
        /// is graded 3. Input is blocked before the role's answer is given.
        /// </summary>
        public bool NewRole(int member, int role)
        {
            PartyMember m = records[member];
            // A negative mark or grade 3 skips every check and the fee, so that role is taken
            // free; otherwise the role must be graded 1.
            if (m.RoleMarks[role] >= 0 && Roles[role] != 3)
            {
                if (Roles[role] != 1)
                {
                    return false;
                }

                int price = RolePrice(member, role);
                // Gold is checked before RoleLock, so a locked member who is short still hears
                // TooPoorButton; a negative RoleLock then refuses without any answer.
                if (price > m.Gold)
                {
                    seams.Answer(member, TooPoorButton);
                    return false;
                }

                if (m.RoleLock < 0)
                {
                    return false;
                }

                inventory.TakeGold(m, -1, price);
            }

            // Input is blocked before the answer on both the paid path and the free path.
            seams.BlockInput();
            seams.Answer(member, role + RoleButton);
            return true;
        }
    }
}
