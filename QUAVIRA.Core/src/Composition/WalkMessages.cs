using System.Linq;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.Speech;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Core.Composition;

/// <summary>Message-state substances: what the play-time message code's feeds are in the port.
/// All inputs to the fight's message rules flow through here, and the finished lines come out
/// in the gamer's window order.</summary>
public sealed class WalkMessages : ICombatLog, IDialogSeams
{
    /// <summary>The per-member broken-armour count; zero before the party is materialized.</summary>
    private readonly Func<int, int> _brokenArmor;

    /// <summary>
    /// Fields below are set once in the constructor.
    /// </summary>
    private readonly SpeechQueue _speech;
    private readonly TalkGestures _gestures;
    private readonly CreatureTable _table;
    private readonly Party _party;
    private readonly Func<int, string> _message;
    private readonly Func<BlowMessage> _blowMessage;
    private readonly Func<bool> _damageWroteLine;
    /// <summary>
    /// Spell status lines wait here until ShowMessages posts them as one batch.
    /// </summary>
    private readonly List<string> _spellLines = [];
    /// <summary>
    /// Fight reports posted while a blow is open, in posting order.
    /// </summary>
    private readonly List<FightReport> _heldInBlow = [];
    /// <summary>What the current charm blow's facts mean, until the deed that carries them posts.</summary>
    private (int Attacker, int Defender, int Weapon)? _blow;

    /// <param name="texts">Messages, InterfaceP/RaceP/TraitP, StringP, the records' name annex.</param>
    /// <param name="table">The living creatures (`MonsterP[size]`), for the name split, the
    /// species, and the free slots.</param>
    /// <param name="party">The party's names and boxes, for the gamer's effects by name.</param>
    /// <param name="items">The fight's item kinds, for weapon and item names.</param>
    /// <param name="spells">The available spells' facts (their ids and which names to pick).</param>
    /// <param name="blowMessage">The blow message the two-deed sequence carries.</param>
    /// <param name="damageWroteLine">Whether damage wrote its own line.</param>
    /// <param name="brokenArmor">Broken armour counts by runtime member slot.</param>
    public WalkMessages(
        StartingTexts texts, CreatureTable table, Party party,
        IReadOnlyList<ItemKind> items, IReadOnlyList<SpellFacts> spells,
        Func<BlowMessage> blowMessage, Func<bool> damageWroteLine,
        SpeechQueue speech, TalkGestures gestures, Func<int, int>? brokenArmor = null, Func<int, string>? propName = null,
        Func<int>? damageSurvivalLine = null)
    {
        _speech = speech;
        _gestures = gestures;
        _damageWroteLine = damageWroteLine;
        // Without a counter, every member reads zero broken armour.
        _brokenArmor = brokenArmor ?? (_ => 0);
        _message = texts.Messages.Message;
        _table = table;
        _party = party;
        _blowMessage = blowMessage;
        // Rows are measured with the dialog font on the text's C string.
        Lines = new DialogLines((text, start, width) => texts.DialogFont.StrMax(StringTable.CString(text, 0), start, width));
        // The queue shares the window's lines and uses this object for its dialog seams.
        Queue = new DialogQueue(Lines, this, texts.Messages.Message);
        // Missing feeds default to an empty property name and a survival line of 0.
        Text = new FightText(texts.Strings, table, party, items,
            new Names(texts, table, spells, party, propName ?? (_ => string.Empty), damageSurvivalLine ?? (() => 0)));
        Say = new GameLines(texts.Strings, Text);
    }

    /// <summary>Every line sent, in the order it was sent.</summary>
    public List<string> Sent { get; } = [];
    /// <summary>The dialog lines the window and the queue share.</summary>
    public DialogLines Lines { get; }
    /// <summary>The queue behind a dialog: `AdvanceLine` over the same overflow buffer the
    /// messages share, with the fight's action lines crossing it (`CRFightComment`).</summary>
    public DialogQueue Queue { get; }
    /// <summary>The fight's text, in gamer order: the deeds' lines, the attacks, `CCastSpell`.</summary>
    public FightText Text { get; }
    /// <summary>NPC dialog, the signs, and the minds' answers, in gamer order.</summary>
    public GameLines Say { get; }
    /// <summary>The loaded lines, for reading what the bars show: newest first, the lines the
    /// window frame draws up there.</summary>
    public IReadOnlyList<string> Shown => Window(0, 4);

    /// <summary>The window frame's lines: the line index space the discriminated view speaks
    /// in, <paramref name="first"/> being the topmost: newest going up.</summary>
    public IReadOnlyList<string> Window(int first, int count) =>
        [.. Enumerable.Range(first, count).Reverse().Select(Lines.Text)];

    /// <summary>The lines as the discriminated view draws them: window runs and colour runs.</summary>
    public IReadOnlyList<IReadOnlyList<(byte Font, string Text)>> WindowParts(int first, int count) =>
        [.. Enumerable.Range(first, count).Reverse().Select(Lines.Parts)];

    /// <summary>The gamer's message lines, dialog's sized rows.</summary>
    public IReadOnlyList<IReadOnlyList<(byte Font, string Text)>> WindowMessages(int first, int rows) =>
        Lines.Messages(first, 2 * rows);

    /// <summary>Across a game Cycle: the queue advances its own frame count.</summary>
    public void Frame(int frameMs) => Queue.Check(frameMs);

    /// <summary>A gamer textual message by number (`CShowTextMessage`).</summary>
    public void TextMessage(int number) => Queue.QueueText(number);

    /// <summary>An NPC dialog line by its text (`CShowNPCTextMessage`): the message-box line.
    /// A NUL-leading line is never added to the sent lines.</summary>
    public void NpcLine(byte[] text)
    {
        // Only a non-empty line whose first byte is non-zero is recorded in Sent. An empty or
        // NUL-leading line is still queued below.
        if (text is [> 0, ..])
        {
            // Decoded as Latin-1 over the length CLength gives, not the whole array.
            Sent.Add(System.Text.Encoding.Latin1.GetString(text, 0, DialogLines.CLength(text, 0)));
        }
        Queue.QueueNpc(text, 0);
    }

    /// <summary>A numbered message by number (`CShowTextLine`).</summary>
    public void TextLine(int number) => Send([_message(number)]);

    /// <summary>Fight lines in (`CRFightComment`): the fight's own `LineDelay` paces them, so
    /// the window's queue adds the gamer's visual delay on top.</summary>
    public void Send(IEnumerable<string> lines)
    {
        // Each line goes to Sent before the queue, so Sent keeps the same order the window gets.
        foreach (var line in lines)
        {
            Sent.Add(line);
            Queue.QueueLine(line);
        }
    }

    /// <summary>A deed's two-message NPC sequence: park the charm (the original closes the
    /// stack around the generation, so anything posted during belongs to neither side).</summary>
    public void BlowStarts(int attacker, int defender, int weapon)
    {
        // Reports held by an earlier blow that never reached BlowShown are dropped here.
        _heldInBlow.Clear();
        // While this is set, every FightReport is held in _heldInBlow instead of sent.
        _blow = (attacker, defender, weapon);
    }

    /// <summary>The second beat's message (the result): the attack's line, the red messages the
    /// attack put behind it, and the attacks the result sent (the ricochets), behind the
    /// effects.</summary>
    public void BlowShown()
    {
        // With no open blow this does nothing, so a second call for the same blow sends nothing.
        if (_blow is not { } b) { return; }
        // Cleared before sending, so any report posted while the lines go out is sent directly and
        // not held.
        _blow = null;
        // Held effect reports become the blow's effect lines, in the order they were held.
        var effects = _heldInBlow
            .Where(r => r.Line == FightLine.Effect)
            .SelectMany(r => Text.Fight(r))
            .ToArray();
        var message = _blowMessage();
        // The attack counts as shown if a held report has the defender attacking the attacker
        // back. It also counts if the message is NoDamage or Hit and damage already wrote its own
        // line.
        var attackShown = _heldInBlow.Any(r => r.Line == FightLine.Attack && r.Mon == b.Defender && r.Target == b.Attacker)
            || (message.Line is BlowLine.NoDamage or BlowLine.Hit && _damageWroteLine());
        // Everything else, minus the effects and that return attack, follows the blow line in held
        // order.
        var others = _heldInBlow.Where(r => r.Line != FightLine.Effect
            && !(r.Line == FightLine.Attack && r.Mon == b.Defender && r.Target == b.Attacker)).ToArray();
        // Emptied before Send, so nothing held in this blow is sent twice.
        _heldInBlow.Clear();
        // The blow's own line goes first, then the other reports on the next line.
        Send(Text.Blow(message, b.Attacker, b.Defender, b.Weapon, missile: false, effects, attackShown, _brokenArmor(b.Defender)));
        foreach (var line in others) { Send(Text.Fight(line)); }
    }

    /// <summary>A missile's message: the attack's line.</summary>
    public void MissileShown()
    {
        // A missile has no open blow. Attacker and defender come from the message itself, with
        // weapon 0, no effects and no broken-armour count.
        var message = _blowMessage();
        Send(Text.Blow(message, message.Attacker, message.Defender, 0, missile: true, null, hurtWroteLine: false, 0));
    }

    /// <summary>A memorized dialog line (a creature's own line or `<monster name>'s`, in the
    /// split text `ILoadAStringForMonster` joins).</summary>
    public void Spoke(int mon, int line) =>
        Send([Text.Spoke(line, mon)]);

    /// <summary>A finished line, sent as it is.</summary>
    public void Line(string line) => Send([line]);

    /// <summary>A stand-in line, sent as it is.</summary>
    public void StandIn(string line) => Send([line]);

    /// <summary>A fight report for the line the original would post it on, or held inside a blow.</summary>
    public void Report(in FightReport report)
    {
        // Reports are held only between BlowStarts and BlowShown. Otherwise each is sent at once.
        if (_blow is not null) { _heldInBlow.Add(report); } else { Send(Text.Fight(report)); }
    }

    /// <summary>A deed's usage or monster-usage report.</summary>
    public void Report(in DeedReport report) => Send(Text.Deed(report));

    /// <summary>An item's self-use outcome line.</summary>
    public void UseReport(int mon, int item, int slot, UseLine line) =>
        Send(Text.Use(mon, item, slot, line));

    /// <summary>Light's effect-switch line (`CRSpecialDeedComment`).</summary>
    public void SpecialDeedReport(int mon, int deed, SpecialDeedLine line) =>
        Send(Text.SpecialDeed(mon, deed, line));

    /// <summary>A smash's line.</summary>
    public void SmashReport(int attacker, int slot) => Send(Text.Smash(attacker, slot));

    /// <summary>A casting's own line (`CCastSpell` / `CCastSpellOnMonster`).</summary>
    public void CastReport(int mon, int target, CastLine line, int spell) => Send(Text.Cast(mon, target, line, spell));

    /// <summary>A spell's status line, held while the current castings resolution runs
    /// (`CCastSpell`'s push/pop/update).</summary>
    public void Report(in SpellReport report) => _spellLines.AddRange(Text.Spell(report));

    /// <summary>The current castings resolution's messages posted (`Post_GMS_Messages`).</summary>
    public void ShowMessages()
    {
        // Copied and cleared before sending, so a spell report made during Send starts the next
        // batch.
        var lines = _spellLines.ToArray();
        _spellLines.Clear();
        Send(lines);
    }

    /// <summary>A caster NPC's dialog message code: nothing unless the seam is wired.</summary>
    public QUAVIRA.Core.Scripts.NpcMessages? Npc { get; set; }

    /// <summary>The caster NPC's answer to the gamer's speech; −1 without an NPC.</summary>
    public int NpcTalker(int message) => Npc?.Talker(message) ?? -1;

    /// <summary>The NPC's dialog ends.</summary>
    public void NpcTerminate(int message) => Npc?.Terminate(message);

    /// <summary>The NPC's own dialog opening; 0 without an NPC.</summary>
    public int NpcStartDialog(int message) => Npc?.StartDialog(message) ?? 0;

    /// <summary>No shop seam is wired: always −1.</summary>
    public int ShopTalker(int message) => -1;

    /// <summary>No shop seam is wired: nothing to end.</summary>
    public void ShopTerminate(int message)
    {
    }

    /// <summary>No shop seam is wired: always 0.</summary>
    public int ShopStartDialog(int message) => 0;

    /// <summary>A "gesture" line's talk animation (`MonsterTalking`).</summary>
    public void NpcTalkAnim(int mon, int argument) => _gestures.Talk(mon, argument != 0);

    /// <summary>...or ends (`SpeakToMonster` → `MonsterTalking(0)`).</summary>
    public void NpcTalkAnimEnd(int mon) => _gestures.End(mon);

    /// <summary>Posts a creature's speech sample on its box (`PlayTalkSound`).</summary>
    public void PlayTalk(int who, int message, int kind) => _speech.Queue(who, (short)message, (short)kind);

    /// <summary>The mouth-movement clock's lookup (`GetTalkingBit`).</summary>
    public sbyte TalkBit(int who) => _speech.TalkBit(who);

    /// <summary>The talk-sample text's page id (`Talk.sampleTextPage`).</summary>
    public int NarratorPage => _speech.NarratorPage;

    /// <summary>A living monster's species; 0 past the table's end.</summary>
    public int Species(int mon) => mon < _table.Count ? _table[mon].Species : 0;

    /// <summary>A living monster's flag set (`MONSTER_FLAGS_POINTER`); 0 past the table's end.</summary>
    public int Flags(int mon) => mon < _table.Count ? _table[mon].AiFlags : 0;

    /// <summary>The fight's text seams: memorized strings behind the message feeds, the living
    /// and recorded creatures' names behind the look-ups, the party's names and boxes behind
    /// a gamer's effects and items.</summary>
    private sealed class Names(StartingTexts texts, CreatureTable table, IReadOnlyList<SpellFacts> spells, Party party, Func<int, string> propName, Func<int> survivalLine) : IFightNames
    {
        /// <summary>
        /// The primary constructor's arguments are kept as fields for the look-ups below.
        /// </summary>
        private readonly StartingTexts _data = texts;
        private readonly CreatureTable _table = table;
        private readonly IReadOnlyList<SpellFacts> _spells = spells;
        private readonly Party _party = party;
        private readonly Func<int, string> _propName = propName;
        private readonly Func<int> _survivalLine = survivalLine;

        /// <summary>The SPELLS' names take their ids from card 9000.</summary>
        private const int SpellNames = 9000;

        /// <summary>A spell's name (card 9000, its reserved id).</summary>
        public string SpellName(int row) =>
            (uint)row < (uint)_spells.Count ? _data.Strings.Text(SpellNames + _spells[row].Id - 1) : string.Empty;
        public IReadOnlyDictionary<int, string> RecordNames => _data.TemplateNames;
        /// <summary>A party member's name; never null.</summary>
        public string MemberName(int member) => _data.MemberNames[member] ?? string.Empty;

        /// <summary>
        /// Null when the creature has no template or its kind has no recorded name.
        /// </summary>
        public string? TemplateName(int mon)
        {
            var creature = _table[mon];
            return creature is { HasTemplate: true } && _data.TemplateNames.TryGetValue((int)creature.Kind, out var name) ? name : null;
        }

        /// <summary>
        /// Out-of-range kinds, negative ones included, give an empty name.
        /// </summary>
        public string KindName(int kind) => (uint)kind < (uint)_data.KindNames.Count ? _data.KindNames[kind] : string.Empty;

        /// <summary>The self-item and the taste classes' unknown names: kind fact and unknown
        /// name are two arrays, row for row.</summary>
        public string KindUnknownName(int kind) => (uint)kind < (uint)_data.KindUnknownNames.Count ? _data.KindUnknownNames[kind] : string.Empty;

        /// <summary>A property's name.</summary>
        public string PropName(int slot) => _propName(slot);

        /// <summary>The damage tracker's record count (`wall_damage.c` injury-line selector).</summary>
        public int DamageSurvivalLine => _survivalLine();

        /// <summary>A slot's carried item's name, from its <i>own</i> member's item (`GetPlayerItemName`
        /// on a peer: the remote member's items, not the listening one's); null without a member.</summary>
        public string? OwnItemName(int member, int slot) => _party[member] is { } m
            ? System.Text.Encoding.Latin1.GetString(QUAVIRA.Core.Items.ItemNames.Text(QUAVIRA.Core.Items.ShownName.Instance, new ItemKind(), m.Items[slot]))
            : null;
    }
}
