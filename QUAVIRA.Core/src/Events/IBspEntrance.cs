namespace QUAVIRA.Core.Events;

/// <summary>Moves a creature into another BSP, from one navigation point to another.</summary>
public interface IBspEntrance
{
   /// <summary>
   /// who is the creature moved; bsp is the destination.
   /// </summary>
   void Translate(int who, int bsp, int navFrom, int navTo);
}
