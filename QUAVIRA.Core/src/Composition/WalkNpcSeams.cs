using System.Text;

using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.Walking;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The NPC script seams over the live session: parameterless verbs that act on the speaker's owned state,
/// carrying their actual arguments per call.
/// </summary>
public sealed class WalkNpcSeams : INpcScriptSeams
{
   /// <summary>
   /// The damage Kill passes to Hurt, with no attacker, no sound and kind -2.
   /// </summary>
   private const int KillDamage = 1000;
   /// <summary>
   /// Also returned by CreaturesNear when no target search is wired.
   /// </summary>
   private const int NoAttacker = -1;
   private const int NoSound = -1;
   private const int NoKind = -2;
   /// <summary>
   /// The unit dose passed with every #poison strength.
   /// </summary>
   private const int PoisonUnit = 30;

   private readonly Party party;
   private readonly Inventory inventory;
   private readonly CharacterSheet sheet;
   /// <summary>
   /// Qualified because the member method Fight hides the type's simple name inside this class.
   /// </summary>
   private readonly Fight.Fight fight;
   private readonly SpellRules spells;
   private readonly CreatureDecisions decisions;
   private readonly Action<string> show;
   private readonly Func<int, string> name;
   private readonly IAnimationSets animations;
   private readonly Levels levels;
   /// <summary>
   /// Resolved on each LearnSpell call rather than at construction.
   /// </summary>
   private readonly Func<ItemUse> itemUse;

   /// <summary>
   /// Wires the verbs over the live objects; the sink carries the authored lines to the host.
   /// </summary>
   public WalkNpcSeams(Party party, Inventory inventory, CharacterSheet sheet, Fight.Fight fight, SpellRules spells, CreatureDecisions decisions,
      Action<string> show, Func<int, string> name, IAnimationSets animations, Levels levels, Func<ItemUse> itemUse)
   {
      this.party = party;
      this.inventory = inventory;
      this.sheet = sheet;
      this.fight = fight;
      this.spells = spells;
      this.decisions = decisions;
      this.show = show;
      this.name = name;
      this.animations = animations;
      this.levels = levels;
      this.itemUse = itemUse;
   }
   /// <summary>
   /// The running talk's reply log, its resume fields, and its scripter session.
   /// </summary>
   public WalkNpcTalk Talk { get; set; }
   /// <summary>
   /// Talk must be set before any verb that reads the running NPC, or those verbs throw.
   /// </summary>
   private NpcTalk Running => Talk.Npc;
   private void Show(string line)
   {
      // Lines are logged before the optional host sink sees them.
      Talk.Lines.Add(line);
      show?.Invoke(line);
   }
   /// <summary>
   /// #say expands the key line with the NPC name and the player name and lands it as the running NPC's
   /// reply.
   /// </summary>
   public void Say(int text, int resume, int replies, int firstAnswer)
   {
      int n = Running.Npc;
      ScriptStrings strings = Running.Mind.Script.Strings;
      // One unsigned compare rejects both negative keys and keys past the end: -1 becomes
      // 4294967295. An out-of-range key says nothing.
      if ((uint)text >= (uint)strings.Count)
         return;
      // Names are encoded one byte per character for the byte-level expansion.
      byte[] npc = Encoding.Latin1.GetBytes(name(n));
      byte[] player = Encoding.Latin1.GetBytes(name(Talk.Dialogue.Member));
      // Each expanded line is logged with the resume point, reply count, key and first answer
      // slot.
      NpcReplyText.Response(npc, player, strings[text], line => Talk.Local.Response(line, n, resume, replies, text, firstAnswer));
   }
   /// <summary>
   /// #response's player-side fire: an answer key out of range is the empty span.
   /// </summary>
   public void ReplyChosen(int member, int answer)
   {
      ReplyLock held = Talk.Messages.Replies[member];
      // The lock is released for the NPC that holds it, which need not be the running one, before
      // the answer is logged.
      Talk.Messages.ReleaseReplyLock(held.Npc, member, held.Response);
      ScriptStrings strings = Running.Mind.Script.Strings;
      byte[] text = answer >= 0 && answer < strings.Count ? strings[answer] : [];
      // The member's answer carries no resume point, no replies and key -1.
      Talk.Local.Response(NpcReplyText.Reply(Encoding.Latin1.GetBytes(name(member)), text), Running.Npc, 0, 0, -1, 0);
   }
   /// <summary>
   /// True while the member has a registered reply.
   /// </summary>
   public bool ReplyPending(int member) => Talk.Messages.Replies[member].Waiting != 0;
   /// <summary>
   /// The prior-talk query over the conversation register.
   /// </summary>
   public bool PriorTalk(int npc, int member, int act) => Talk.Conversation.PriorTalk(npc, member, act);
   /// <summary>
   /// The act goes to the conversation register.
   /// </summary>
   void INpcScriptSeams.Talk(int act) => Talk.Conversation.ProcessTalk(act);
   /// <summary>
   /// The exact script key for the span, or -1.
   /// </summary>
   public int FindKey(byte[] text) => Talk.Lexicon.Find(text);
   /// <summary>
   /// #adios goes to the talk session's local side.
   /// </summary>
   public void Adios(int npc, int member) => Talk.Local.Adios(npc, member);
   /// <summary>
   /// The host opens its trade interface over the panel when this fires.
   /// </summary>
   public Action<int, int> TradeOpened { get; set; }
   /// <summary>
   /// #trade records the open and tells the host.
   /// </summary>
   public void OpenTrade(int member, int npc)
   {
      // Recorded first so the host handler already sees the open trade.
      Talk.Trading = (npc, member);
      TradeOpened?.Invoke(member, npc);
   }
   /// <summary>
   /// #dontanswer purge both halves of the held reply.
   /// </summary>
   public void KillMessages(int npc, int member) => Talk.Messages.Purge(npc, member);
   /// <summary>
   /// #cease_attack releases the NPC's queued text ids.
   /// </summary>
   public void ReleaseMessages(int npc)
   {
      NpcMessages messages = Talk.Messages;
      // Only the ids are zeroed; the owner entries stay. Both arrays must hold at least 256 slots.
      for (int i = 0; i < 256; i++)
         if (messages.IdNpcs[i] == npc)
            messages.Ids[i] = 0;
   }
   /// <summary>
   /// A pending reply from this NPC is withdrawn; whether one was withdrawn.
   /// </summary>
   public bool DropReply(int member, int npc)
   {
      ReplyLock holding = Talk.Messages.Replies[member];
      // Only a waiting reply from this same NPC is withdrawn.
      if (holding.Waiting == 0 || holding.Npc != npc)
         return false;
      holding.Waiting = 0;
      return true;
   }
   /// <summary>
   /// #link references the running talk on the member.
   /// </summary>
   public void Link(int member) => Talk.Conversation.Link(Running.Self, member);
   /// <summary>
   /// #drop_waits abandons the running script's waits.
   /// </summary>
   public void DropWaits(int member) => Talk.Conversation.DropWaits(Running.Mind);
   /// <summary>
   /// #dont_answer_for_now clears the NPC's own wait slots on the member.
   /// </summary>
   public void PurgeWaits(int npc, int member) => Talk.Conversation.PurgeWaits(npc, member);
   /// <summary>
   /// #give: item_give into the party's inventory.
   /// </summary>
   public void GiveItem(int member, int item)
   {
      PartyMember receiver = party[member];
      // An empty party slot gets nothing, and the give's out result is discarded.
      if (receiver != null)
         inventory.Give(receiver, member, item, ItemSource.Whole, null, out _);
   }
   /// <summary>
   /// #take: the removal.
   /// </summary>
   public void TakeItem(int member, int item)
   {
      PartyMember receiver = party[member];
      // An empty party slot loses nothing.
      if (receiver != null)
         inventory.Take(receiver, member, item);
   }
   /// <summary>
   /// #gold: the gold change.
   /// </summary>
   public void Gold(int member, int amount) => inventory.ChangeGold(member, amount);
   /// <summary>
   /// #pocket: the container-slot search.
   /// </summary>
   public int ItemSlot(PartyMember member, int item) => Inventory.Find(member, item);
   /// <summary>
   /// #buy: no operation here.
   /// </summary>
   public void TellStock(int npc, int entry)
   {
   }
   /// <summary>
   /// #potion: no operation here.
   /// </summary>
   public void TellRegisters(int npcNumber, int member)
   {
   }
   /// <summary>
   /// #quest_flag: no operation here.
   /// </summary>
   public void TellQuestFlag(int member, int flag)
   {
   }
   /// <summary>
   /// #walk_send: no operation here.
   /// </summary>
   public void TellWalk(int npc)
   {
   }
   /// <summary>
   /// #shade_kill and the unused miniflag slot: no operation here.
   /// </summary>
   public void TellMember(int member, int what)
   {
   }
   /// <summary>
   /// #change's line: a matching rule speaks its stanza through the line sink, and its sound plays.
   /// </summary>
   public void ChangeLine(int member, int kind, int value)
   {
      // Without a ChangeShown rule nothing is spoken. The line goes straight to the host sink and
      // is not added to the talk's lines.
      string line = ChangeShown?.Invoke(kind, member, value);
      if (line != null)
         show?.Invoke(line);
      int sound = NpcChangeSounds.Of(kind, value);
      // A negative sound means none, and nothing plays until Sounds is wired.
      if (sound >= 0)
         Sounds?.Play(sound);
   }
   /// <summary>
   /// The change-stanza expansion; null when no rule matches.
   /// </summary>
   public Func<int, int, int, string> ChangeShown { get; set; }
   /// <summary>
   /// The sound voice for the change sounds; null before the host wires one.
   /// </summary>
   public WorldSounds Sounds { get; set; }
   /// <summary>
   /// The party's trait queries over the character sheet.
   /// </summary>
   public ITraitQueries Traits => sheet;
   /// <summary>
   /// #take_training's trait grant.
   /// </summary>
   public void GiveTrait(PartyMember member, int trait) => PartyTraits.Give(member, trait);
   /// <summary>
   /// The trait removal.
   /// </summary>
   public void TakeTrait(PartyMember member, int trait) => Levels.TakeTrait(member, trait);
   /// <summary>
   /// #teach / #can_spell's membership test.
   /// </summary>
   public bool HasSpell(PartyMember member, int spell) => levels.Knows(member, spell);
   /// <summary>
   /// #teach: the spell grant.
   /// </summary>
   public void LearnSpell(PartyMember member, int spell) => itemUse().LearnSpell(member, spell);
   /// <summary>
   /// #unteach: the forget.
   /// </summary>
   public void ForgetSpell(PartyMember member, int spell) => levels.Forget(member, spell);
   /// <summary>
   /// #can_spell's level and #mod_skill's read.
   /// </summary>
   public int SkillLevel(PartyMember member, int skill) => member.SkillLevel((Skill)skill);
   /// <summary>
   /// #kill: fighting's fatal hit against the monster index, coming from noone.
   /// </summary>
   public void Kill(int who) => fight.Damage.Hurt(who, KillDamage, NoAttacker, NoSound, NoKind);
   /// <summary>
   /// #poison: the specials' poison with the unit dose; the host is told when it takes.
   /// </summary>
   public void Poison(int who, int strength)
   {
      // The host hears only when the poison takes.
      if (fight.Specials.Poison(who, NoAttacker, strength, PoisonUnit))
         PoisonShown?.Invoke(who);
   }
   /// <summary>
   /// Fires when a poison takes; the host speaks its message.
   /// </summary>
   public Action<int> PoisonShown { get; set; }
   /// <summary>
   /// #suicide_animation's suicide.
   /// </summary>
   public void Suicide(int npc) => fight.Damage.Suicide(npc, true);
   /// <summary>
   /// The item-spell index over the spell rules.
   /// </summary>
   public IItemSpellIndex ItemSpells => spells;
   /// <summary>
   /// #spellcast -> the cast session's start.
   /// </summary>
   public void Cast(int npc, int target) => Casting?.Invoke().StartSpell(npc, target);
   /// <summary>
   /// #spellcast's cast session, built lazily.
   /// </summary>
   public Func<SpellCasting> Casting { get; set; }
   /// <summary>
   /// #hit_set's fight start.
   /// </summary>
   public void Fight(int npc, int target) => fight.Rules.StartBlow(npc, target);
   /// <summary>
   /// #in_weapon_range's distance test.
   /// </summary>
   public int InWeaponRange(int npc, int who) => decisions.InWeaponRange(npc, who) ? 1 : 0;
   /// <summary>
   /// #set_waypoint's anchor query: the stored position, or null.
   /// </summary>
   public Func<int, int, Vec3?> NavPoints { get; set; }
   /// <summary>
   /// The navigation point, or false.
   /// </summary>
   public bool NavPoint(int bsp, int nav, out Vec3 at)
   {
      Vec3? found = NavPoints?.Invoke(bsp, nav);
      // With no lookup wired or no stored point, this gives false and a default position.
      at = found ?? default;
      return found.HasValue;
   }
   /// <summary>
   /// The sense-ring scan's animation catalogs.
   /// </summary>
   public IAnimationSets Animations => animations;
   /// <summary>
   /// #range_detect_dude's index, or -1.
   /// </summary>
   public int CreaturesNear(Vec3 at, float reach) => Targets?.InRadius(at, reach) ?? NoAttacker;
   /// <summary>
   /// The host's creature index; the host sets it once the walk exists.
   /// </summary>
   public TargetSearch Targets { get; set; }
}
