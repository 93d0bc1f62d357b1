namespace QUAVIRA.Core.Events;

/// <summary>Pushes what stands in a moving entity's way.</summary>
public interface IEntityPushSeams
{
   /// <summary>
   /// One outcome per push.
   /// </summary>
   PushOutcome Push(EntityPush push);
}
