using System.Linq;

using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The creature AI seams that reach NPCs: the few that act on NPCs rather than on the convoy walker.
/// </summary>
public sealed class WalkNpcReachSeams : ICreatureAiSeams
{
   private const short LeftAct = 1;
   private const short ReplyAct = 8;
   private const short ResumeAct = 10;
   private const short AllGoneAct = 11;
   private const int MostActs = 16;

   private readonly CreatureTable table;
   private readonly Func<WalkNpcTalk> talk;

   /// <summary>
   /// The seams over the creatures' own table and the talk session's state.
   /// </summary>
   public WalkNpcReachSeams(CreatureTable table, Func<WalkNpcTalk> talk)
   {
      this.table = table;
      this.talk = talk;
      // This is only a default. An init value in an object initializer runs after the constructor
      // and replaces it.
      ItemSpells = NoItemSpells.Instance;
   }
   /// <summary>
   /// The party sits in a single slot.
   /// </summary>
   public int PlayerIndex(int member)
   {
      return 0;
   }
   /// <summary>
   /// The greeting goes to the talk session's conversation register.
   /// </summary>
   public void Greet(int npc, int member)
   {
      // The session is fetched on every call, so the current one is used rather than the one
      // present at construction.
      talk.Invoke().Conversation.Greet(npc, member);
   }
   /// <summary>
   /// The open reply is withdrawn by the talk session's abort seam.
   /// </summary>
   public void AbortReply(int member)
   {
      talk.Invoke().Messages.AbortReply(member);
   }
   /// <summary>
   /// The creature queues its own leave-act; a full queue drops its latest act that is not a leave, reply,
   /// resume or all-gone act.
   /// </summary>
   public void SayGoodbye(int npc, int member)
   {
      Creature c = table[npc];
      // Only a greeted member with no goodbye already pending gets one. The busy mark set below
      // stops repeats.
      if (c.NpcGreeted[member] == 0 || c.NpcBusyFor[member] != 0)
         return;
      int from;
      if (c.NpcActionCount >= MostActs)
      {
         // Searches from the newest act backward. It yields -1 when every queued act is protected,
         // and then no goodbye is queued and the member is not marked busy.
         from = Enumerable.Range(0, c.NpcActionCount).Reverse().FirstOrDefault(i =>
         {
            short act = c.NpcActions[i].Act;
            return act is not (LeftAct or ReplyAct or ResumeAct or AllGoneAct);
         }, -1);
         if (from < 0)
            return;
         // Shifts the later acts down over the removed one, keeping their order.
         for (int i = from; i < c.NpcActionCount - 1; i++)
            c.NpcActions[i] = c.NpcActions[i + 1];
         c.NpcActionCount--;
      }
      c.NpcBusyFor[member] = 1;
      NpcAction[] queue = c.NpcActions;
      int slot = c.NpcActionCount;
      // Reuses the entry at the current count, so the array must extend past it.
      NpcAction action = c.NpcActions[c.NpcActionCount] with { By = (short)member, Act = LeftAct, Talk = null };
      queue[slot] = action;
      c.NpcActionCount++;
   }
   /// <summary>
   /// Nothing to send here.
   /// </summary>
   public void NetState(int mon)
   {
   }
   /// <summary>
   /// Nothing to send here.
   /// </summary>
   public void NetCharges(int member)
   {
   }
   /// <summary>
   /// The item-spell index; none unless set.
   /// </summary>
   public IItemSpellIndex ItemSpells { get; init; }
   /// <summary>
   /// No attacks are held here.
   /// </summary>
   public void ForgetAttacks(int mon)
   {
   }
   /// <summary>
   /// No attachments are held here.
   /// </summary>
   public void FreeAttachments(int mon)
   {
   }
   /// <summary>
   /// Objects do not leave their interior here.
   /// </summary>
   public void LeaveInterior(WorldObject obj)
   {
   }
   /// <summary>
   /// Objects do not leave their tile here.
   /// </summary>
   public void LeaveTile(WorldObject obj)
   {
   }
   /// <summary>
   /// No picked target is held here.
   /// </summary>
   public void ClearPickedTarget()
   {
   }
   /// <summary>
   /// Nothing to send here.
   /// </summary>
   public void NetVanish(int mon)
   {
   }
}
