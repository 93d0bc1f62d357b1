namespace QUAVIRA.Core.Events;

/// <summary>The party's slots, each one's life state and its place in the marching order.</summary>
public interface IPartyRoster
{
   /// <summary>
   /// LifeState and MarchOrder take one of these slot numbers.
   /// </summary>
   System.Collections.Generic.IReadOnlyList<int> Slots { get; }
   int LifeState(int slot);
   int MarchOrder(int slot);
}
