namespace QUAVIRA.Core.Events;

/// <summary>One prop's sound: the object, the sound and whether it plays, its radius and its voice.</summary>
public struct PropSound
{
   public int Object;
   public short Sound;
   /// <summary>
   /// A short flag; Voice is what stopping the sound needs.
   /// </summary>
   public short Playing;
   public int Radius;
   public int Voice;
}
