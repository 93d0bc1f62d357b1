namespace QUAVIRA.Core.Events;

/// <summary>The special conditions an event can wait on.</summary>
public enum SpecialKind : byte
{
   None,
   TimeOfDay,
   ObjectsDead,
   PartyHasItem
}
