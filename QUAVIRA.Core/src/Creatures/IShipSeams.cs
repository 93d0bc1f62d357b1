namespace QUAVIRA.Core.Creatures;

/// <summary>The seams ShipControl's doors leaned on; the ordering rule is the port's own (one rotation step
/// per door and turn — the turn's own step does not stack on the doors, pin against .9ba0c) and the
/// adjusted-orientation title never grew a listener.</summary>
public interface IShipSeams
{
   /// <summary>InitMover+PostMover+SetTranslation for one door: true with the steering's step and the new
   /// heading, false when the door is at its end or the push came back stopped (the caller's PlayerStop).</summary>
   bool RotateBody(int slot, float step, out float angle);

   /// <summary>NotifyDoor with creatureAttachment, for both doors that moved this turn.</summary>
   void BodyTurned();
}
