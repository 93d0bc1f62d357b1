namespace QUAVIRA.Core.Encounters;

/// <summary>The Bugfix 5.8 kind check's removal half that left the services — the member-talk ghost ports
/// (SOUNDANIMS.CPP's 257-entry present-status clear).</summary>
public interface IFaunaSeams
{
   /// <summary>
   /// Clears a destroyed creature's talk row, so no entry outlives it.
   /// </summary>
   void Clear(int mon);                          // RemoveMonsterFromMemberTalk: wipe a destroyed fish's row (kind 0x79-0x83)
}
