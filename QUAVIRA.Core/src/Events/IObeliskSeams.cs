namespace QUAVIRA.Core.Events;

/// <summary>What the obelisks' beams to the shrine read and start.</summary>
public interface IObeliskSeams
{
   int BspCount { get; }
   bool BspLoaded(int bsp);
   Vec3 ShrineOrigin();
   /// <summary>
   /// Returns the effect that EndBeam and BeamTarget take.
   /// </summary>
   int StartBeam(Vec3 from, Vec3 to);
   void EndBeam(int effect);
   int BeamTarget(int effect);
   void ShrineNotLoaded();
}
