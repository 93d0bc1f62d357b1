/*
 * Names the integer instruction codes of the level event script that the port reads, so a script
 * runner can compare an instruction's code against a named constant instead of a bare number.
 */
namespace QUAVIRA.Core.Events;

/// <summary>The event script's instruction codes the port reads.</summary>
public static class EventOp
{
   public const int End = 1;
   public const int End2 = 2;
   public const int Goto = 3;
   public const int IfState = 4;
   public const int OpenDoor = 5;
   public const int CloseDoor = 6;
   public const int Delay = 7;
   public const int SetState = 8;
   public const int ToggleState = 9;
   public const int SetSwitch = 10;
   public const int ToggleSwitch = 11;
   public const int EnableTrigger = 12;
   public const int DisableTrigger = 13;
   public const int EnableBound = 14;
   public const int DisableBound = 15;
   public const int EnableSwitch = 16;
   public const int DisableSwitch = 17;
   public const int CreateItem = 18;
   public const int PcBlessing = 23;
   public const int SetWeather = 25;
   public const int GenMonster = 27;
   public const int TextMessage = 28;
   public const int IfHasItem = 30;
   public const int GotoBsp = 33;
   public const int GotoBspTerrain = 34;
   public const int OpenDouble = 35;
   public const int CloseDouble = 36;
   public const int ReleaseMonsters = 37;
   public const int LoadSegment = 42;
   public const int IfAllInBound = 43;
   public const int MoveEntity = 47;
   public const int CallEvent = 55;
   public const int SetNotState = 56;
   public const int EnterTown = 79;
   /// <summary>
   /// The values are the script's own codes and are not consecutive, so they must not be renumbered
   /// or packed; Last, at 86, is the largest value listed here.
   /// </summary>
   public const int Last = 86;
}
