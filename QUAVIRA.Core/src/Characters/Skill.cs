namespace QUAVIRA.Core.Characters;

/// <summary>The player skills, weapons first, then the magic schools, then the rest.</summary>
public enum Skill
{
   /// <summary>
   /// None is zero, so a default Skill means no skill. Sorcery through Fiendcraft are the magic
   /// schools; inserting a value shifts every later number.
   /// </summary>
   None,
   Sword,
   Axe,
   Mace,
   PoleAndStaff,
   Dagger,
   Bow,
   Throwing,
   SecondWeapon,
   Shield,
   KungFu,
   /// <summary>
   /// First magic school. Weapons sit before it and the other skills after Fiendcraft.
   /// </summary>
   Sorcery,
   Spiritcraft,
   Suncraft,
   Mooncraft,
   Vinecraft,
   Stonecraft,
   Fiendcraft,
   Leadership,
   Athletics,
   Scout,
   TrapsAndLocks,
   Pickpocket,
   Stealth,
   Forge,
   Artifacts,
   Enchants,
   Blessings,
   Gallantry,
   Prowess,
   Deathstrike,
   Incantation,
   Music
}
