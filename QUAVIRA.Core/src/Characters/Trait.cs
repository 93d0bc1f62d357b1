namespace QUAVIRA.Core.Characters;

/// <summary>The player traits (structures.h PC_WARCRY … PC_PIRATE_POWER). They live in two of the party
/// arrays — the counters (PcTrait) and the learnt-flags (PcLearnt, 0/255) — indexed alike.</summary>
public enum Trait
{
   /// <summary>
   /// Each value indexes both PcTrait and PcLearnt, so the order must match the structures.h list
   /// one for one. WarCry is 0.
   /// </summary>
   WarCry,            // PC_WARCRY
   /// <summary>
   /// The names do not follow the PC_ constants; the trailing comment is what ties each value to
   /// its slot.
   /// </summary>
   GiantStrike,       // PC_PUNCH
   Ironmight,         // PC_MUSCLE
   Fury,              // PC_ATTACK
   Spellfire,         // PC_COMBAT_MAGIC
   GuardianWard,      // PC_DEFENCE
   Sneak,             // PC_STEALTH
   HawksBrow,         // PC_FIND
   Trickery,          // PC_TRICKS
   AncestralGuide,    // PC_SENSE
   NobleCause,        // PC_NOBILITY
   Berserk,           // PC_BERSERK
   SpiritShield,      // PC_PROTECTION
   LethalFist,        // PC_KARATE
   ManaSeed,          // PC_MANA
   Backstab,          // PC_BACKSTAB
   Enlightenment,     // PC_WISDOM
   SoulBane,          // PC_HUNTER
   Firebrand,         // PC_FIRE_MAGIC
   Mindspeak,         // PC_THINKER
   Snakeskin,         // PC_SKIN
   InvincibleWill,    // PC_ENDURANCE

   /// <summary>
   /// The blank lines only group the list. Numbering runs on, so InvincibleWill is 21 and
   /// DivineAura is 22.
   /// </summary>
   DivineAura,        // PC_CURSE
   DoubleStrike,      // PC_FLURRY
   MercurysHeel,      // PC_MOVEMENT
   StunningBlow,      // PC_STUNNING_ATTACK
   Dodge,             // PC_DODGE
   Fletchery,         // PC_STRING
   AncientLore,       // PC_LORE
   Blacksmith,        // PC_FORGE
   Occultist,         // PC_WIZARDRY
   Cabalist,          // PC_MAGIC
   Healer,            // PC_HEALER
   ScrollLore,        // PC_SCROLL_LORE
   Merchant,          // PC_TRADING
   QuickLearner,      // PC_RECEPTIVE
   SoulDrain,         // PC_LIFE_DRAIN
   IronLung,          // PC_LIFE_REGEN
   GraveBind,         // PC_FEAR_RESIST
   NaturesKeeper,     // PC_ANIMAL_FRIEND
   FaeryWings,        // PC_FAERY_FLY
   ArmOfArgus,        // PC_SEE_INVISIBLE
   Boogreism,         // PC_BOOGREISM
   Vampirism,         // PC_VAMPIRE

   /// <summary>
   /// Vampirism is 43 and Crusade 44.
   /// </summary>
   Crusade,           // PC_CRUSADE
   OathOfSwords,      // PC_DISENCHANT
   OathOfScrolls,     // PC_SILENCE
   ArcaneVoid,        // PC_MANA_ENVY
   Bloodscent,        // PC_NOSE
   BloodRealm,        // PC_DRAFT
   Regeneration,      // PC_GRAVITY
   NightVision,       // PC_NIGHT_VISION
   LuckyCharm,        // PC_LUCK
   GoldDigger,        // PC_GOLD
   TigerStrike,       // PC_TIGER
   Quickspeak,        // PC_REFLEX
   Deadfall,          // PC_SWEEP
   HeroicLegacy,      // PC_REVENGE
   GuardianAngel,     // PC_PROTECTED
   ChiMaster,         // PC_PRESTIGE
   DragonFire,        // PC_DRAGON_FIRE
   CloakOfNight,      // PC_SHADOW_FORM
   EvilEye,           // PC_WILL_O_WISP
   VampireBreath,     // PC_FOG_FORM
   NaturalLeader,     // PC_NATURAL_LEADER
   /// <summary>
   /// Musician is 65, the last value, so each of the two arrays needs 66 slots. Adding a trait
   /// means growing both arrays together.
   /// </summary>
   Musician           // PC_PIRATE_POWER
}
