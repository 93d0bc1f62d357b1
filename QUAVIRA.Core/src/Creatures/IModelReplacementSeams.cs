using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

/// <summary>What swapping a creature's model reaches for: the model and its rotation objects loaded, a
/// body made from a model handle, and the slot's object read, freed and set.</summary>
public interface IModelReplacementSeams
{
   void LoadModel(int mon, int slot);
   void LoadRotationObjects(int mon);
   /// <summary>
   /// Takes a model handle rather than a slot. The body it makes is only attached through
   /// SetObject.
   /// </summary>
   WorldObject CreateBody(uint model);
   WorldObject ObjectOf(int mon);
   void FreeObject(int mon);
   void SetObject(int mon, WorldObject body);
}
