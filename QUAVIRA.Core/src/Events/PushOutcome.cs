namespace QUAVIRA.Core.Events;

/// <summary>How a push came out.</summary>
public enum PushOutcome
{
   Clear,
   Stopped,
   Held,
   MovesAndStops
}
