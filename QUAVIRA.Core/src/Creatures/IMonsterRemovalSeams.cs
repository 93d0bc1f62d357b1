namespace QUAVIRA.Core.Creatures;

/// <summary>What DeleteMonster reaches outside its module's present boundary (these two files belong to
/// later batches): the party-row half of the mount's dismount, and the initial body's object free with its
/// resident model record called through the interface.
/// </summary>
public interface IMonsterRemovalSeams : ICreatureClearSeams
{
   /// <summary>
   /// Only when the ridden flag is set.
   /// </summary>
   void DismountRider(int mon, int mount);          // Dismount's party-row half (cast.cpp) — only with the ridden flag
   void FreeModel(uint handle);                      // FreeObjectModel — the best-effort free of the cached model record
   /// <summary>
   /// Sweeps the whole enchantment array, for player-shaped slots only.
   /// </summary>
   void RemoveAllEnchantments(int member);           // RemoveAllMemberEnchantments — the player-shaped slot's whole-array sweep
   void FreePartyTalk(int member);                   // ClearPartyTalk — the player-shaped slot's track-1 entry
}
