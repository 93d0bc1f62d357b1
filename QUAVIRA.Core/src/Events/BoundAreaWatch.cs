namespace QUAVIRA.Core.Events;

/// <summary>Who a bound area watches for.</summary>
public enum BoundAreaWatch : byte
{
   /// <summary>
   /// Byte-backed, and the order is the value, so keep it.
   /// </summary>
   Players,
   Party,
   Creatures,
   Others,
   OneObject,
   All
}
