using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Interface;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Sound;
using static QUAVIRA.Core.Characters.Ability;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The world interface's party source: the roster the walk runs, and the
/// order seam. Selection, the mode switches, and the turn all answer
/// locally.
/// </summary>
public sealed class WalkInterface : IWorldParty, IWorldInterfaceSeams, IModeFacts, IModeSeams, ITalkSeams,
    ITrapScreenSeams, IRosterActionSeams
{
    private const int RosterHow = 1;
    /// <summary>
    /// Bits of the level line that mean the two positions are separated by a floor.
    /// </summary>
    private const int SightFlags = 12;
    private const int QuitQuestionText = 5003;
    private readonly WalkWorld _world;
    private readonly StartingGame _start;
    private readonly ItemUse _use;

    public WalkInterface(WalkWorld world, StartingGame start, IWorldLayout layout)
    {
        _world = world;
        _start = start;
        _use = world.ItemUse;
        // This object is passed as both the facts and the seams. Modes must exist before Screen
        // and the chests' clicker use it.
        Modes = new ModeBalls(world.Controls, world.Motion.PanelDirty, this, this);
        if (world.Clicks is { } clicker)
        {
            clicker.Chests.Modes = Modes;
        }

        Screen = new WorldInterface(this, world.Controls.Modes, start.Steered, this, layout, world.SoundCues)
        {
            Arrows = world.MoveArrows,
            Pitch = (int member) => world.Motion.CameraRotation[member].X,
            ArrowPressed = (int arrow) => world.Mouse.ArrowPressed(arrow),
            SafeModeOverride = () => world.Controls.SafeModeOverride,
            LookHolds = () => world.Mouse.Frozen,
        };
        // Talk and Trap take the screen, so they are made only after Screen exists.
        Screen.Talk = new TalkRequest(Screen, world.Lexicon, world.Controls, world.Motion.PanelDirty, this);
        Screen.Trap = new TrapRequest(Screen, world.Controls, world.Motion.PanelDirty, world.Random, this);
    }

    /// <summary>Option picks run in the engine when wired; nothing asks otherwise.</summary>
    public ISystemOptionSeams? Options { get; set; }

    /// <summary>The square's click target, for the escape view's click.</summary>
    public uint ViewTarget { get; set; }

    public WorldInterface Screen { get; }
    public ModeBalls Modes { get; }

    /// <summary>
    /// Opens a character book; without one, the ask lands in
    /// <see cref="Asked"/>.
    /// </summary>
    public Action<int, int, Action?>? SheetOpened { get; set; }

    /// <summary>One line per ask left unanswered.</summary>
    public List<string> Asked { get; } = [];
    public int Count => _world.World.Party.Count;
    public int Member(int place) => _world.World.Party[place];
    public bool InPlay(int member) => _world.Creatures[member].InUse != 0;

    /// <summary>
    /// Whether this member may be steered; the refusal line is
    /// <see cref="SelectRefusal"/>'s.
    /// </summary>
    public bool CanStepTo(int member)
    {
        Creature creature = _world.Creatures[member];
        // Steerable only when in use, alive, neither charmed nor insane, and with an action of at
        // most 1.
        return creature.InUse != 0
            && creature.DeathState == 0
            && creature.Afflictions[Affliction.Charmed] == 0
            && creature.Afflictions[Affliction.Insane] == 0
            && creature.Action <= 1;
    }

    /// <summary>
    /// The refusal spoken for a steer that is not taken; nonzero names the
    /// line (2: charmed, 3: insane).
    /// </summary>
    public int SelectRefusal(int member)
    {
        Creature creature = _world.Creatures[member];
        // Charmed wins when the member is both charmed and insane. Without a message sink the line
        // is still returned, but nothing is said.
        int line = creature.Afflictions[Affliction.Charmed] != 0 ? 2
            : creature.Afflictions[Affliction.Insane] != 0 ? 3
            : 0;
        if (line != 0)
        {
            _world.Messages?.Send([_world.Messages.Say.Refusal(member, line == 2)]);
        }

        return line;
    }

    /// <summary>
    /// Any nonzero creature kind counts as transformed.
    /// </summary>
    public bool Transformed(int member) => _world.Creatures[member].Kind != 0;

    /// <summary>Whether the member has any mana.</summary>
    public bool HasSorcery(int member)
    {
        PartyMember? record = _world.Inventory.Members[member];
        // True when any school's maximum mana is above zero.
        return record is not null && record.MaxMana.Any(mana => mana > 0);
    }

    /// <summary>
    /// The open keyword dialog's reply rows. Null when the member is not in
    /// a dialog.
    /// </summary>
    public IReadOnlyList<string>? Answers(int member)
    {
        NpcReplies? replies = _world.Npcs.Replies;
        // Only the member holding the dialog gets its replies.
        return replies is not null && replies.Member == member ? replies.Answers : null;
    }
    public void Mode(int member, int mode) => Modes.Press(member, mode);

    /// <summary>
    /// Scrolls a member's side list: a dialog's other keywords, or by mode a
    /// weapon swap, spell memory's page, the use list, or the trade list.
    /// </summary>
    public void ScrollList(int member, int step)
    {
        NpcReplies? replies = _world.Npcs.Replies;
        // An open dialog takes precedence over the mode. Only the sign of step counts, and a step
        // of 0 moves back one keyword.
        if (replies is not null && replies.Member == member)
        {
            _world.Lexicon.Advance(member, step > 0 ? 1 : -1);
            return;
        }

        // Modes not listed ignore the scroll.
        switch (_world.Controls.Modes[member])
        {
            case 21:
                _world.Deeds.Weapons.RequestSwap(member);
                break;
            case 16:
                Modes.AdvanceSpellMemory(member, step);
                break;
            case 17 or 31:
                Modes.ScrollUse(member, step);
                break;
            case 35:
                _world.Npcs.TradeList.Scroll(member, step);
                _world.Controls.PanelClear = 1;
                break;
        }
    }

    /// <summary>A get list's or trade's chosen kind.</summary>
    public void PickList(int member, int list)
    {
        // In mode 35 the pick goes to the trade list, never to the mode balls.
        if (_world.Controls.Modes[member] == 35)
        {
            _world.Npcs.TradeList.Choose(member, list);
            _world.Controls.PanelClear = 1;
            return;
        }

        Modes.PickList(member, list);
    }

    /// <inheritdoc/>
    public void Option(int member, int value)
    {
        ISystemOptionSeams? seams = Options;
        if (seams != null)
        {
            // The leave question is the text table's line.
            SystemOptions.Run(value, _start.Texts?.Strings.Text(QuitQuestionText) ?? "", seams);
            return;
        }

        // Without option seams the request is only recorded.
        Asked.Add($"option {value}");
    }

    public void Steer(int member)
    {
        // Both the walk world and the lexicon track the steered member and must agree.
        _world.SetSteered(member);
        _world.LexiconWorld.Steered = member;
    }

    /// <summary>
    /// Set to pass the turn on at the next end of turn.
    /// </summary>
    public bool PassAsked { get; set; }

    private int SteerAndTell(int member)
    {
        Screen.SteerTo(member);
        return _world.Steered;
    }

    public void EndTurn()
    {
        // The flag is cleared before passing, so one request passes once. Passing runs first, so
        // the checks below see the newly steered member.
        if (PassAsked)
        {
            PassAsked = false;
            _world.TurnOrder.Pass(
                _world.Steered, _world.World.Party, _world.Creatures,
                _world.Simulation.Ramping, _world.Motion, SteerAndTell);
        }

        int steered = _world.Steered;
        Creature current = _world.Creatures[steered];
        // A dead member, or one at action 12 while ramping, hands steering to the next member. A
        // next of -1 leaves steering unchanged.
        if ((_world.Simulation.Ramping && current.Action == 12) || current.DeathState != 0)
        {
            int next = _world.TurnOrder.NextToSteer(steered, Count, _world.Creatures);
            if (next >= 0)
            {
                Screen.SteerTo(next);
            }
        }

        // A pending hotkey mode takes effect now.
        TakeHotKeyMode();
        TrapRequest? trap = Screen.Trap;
        // The trap screen opens for mode 36 only when it is not already open.
        if (trap is not null && !trap.Open && _world.Controls.Modes[_world.Steered] == 36)
        {
            trap.Enter(_world.Steered);
        }
    }

    /// <summary>
    /// The pending out-of-panel mode request, taken into the steered member
    /// at the end of the turn.
    /// </summary>
    public int HotKeyMode { get; set; } = NoHotKeyMode;

    /// <summary>The "no out-of-panel mode request pending" value ("keymode == -1").</summary>
    public const int NoHotKeyMode = -1;

    private const int MageLine = 8;

    private void TakeHotKeyMode()
    {
        if (HotKeyMode == NoHotKeyMode)
        {
            return;
        }

        int mode = HotKeyMode;
        // Cleared before the check, so a request the member cannot take is dropped, not retried.
        HotKeyMode = NoHotKeyMode;
        if (CanTakeMode(_world.Steered))
        {
            Modes.Press(_world.Steered, mode);
        }
    }

    public void ClearActions(int member) => _world.ClearActions(member);
    /// <summary>
    /// The cast selects the three-argument overload with no close callback.
    /// </summary>
    public void Sheet(int member, int book) => Sheet(member, book, (Action?)null);

    public void MoveMember(int from, int to) => _world.ReorderParty(from, to);

    /// <summary>A picked dialog reply's talk pick.</summary>
    public void Answer(int member, int answer) => _world.Npcs.Pick(answer);

    public void TiltCamera(int member)
    {
        _world.Mouse.LetGoForSlider();
        Screen.Arrows.Take(member, Screen.LastPointer.Y);
    }

    public void ClearTarget() => _world.Simulation.ClearTarget();

    /// <summary>The roster faces' right-click pointer facts.</summary>
    public IPointerFacts? PointerFacts { get; set; }

    /// <summary>
    /// The roster face's right-click: the roster action over the pointer
    /// facts, when there are any.
    /// </summary>
    public void RosterAction(int member, int target)
    {
        IPointerFacts? facts = PointerFacts;
        if (facts is not null)
        {
            // Fully qualified, because this class's own RosterAction method shadows the type name.
            QUAVIRA.Core.Events.RosterAction.Act(facts, this, member, target);
        }
    }

    /// <summary>The creature's party group.</summary>
    public int Group(int member) => _world.Creatures[member].Group;

    public (float, bool) Apart(int from, int to)
    {
        // Distance uses the creature positions, while the floor test uses the world objects'
        // positions. A delta of (3, 4, 0) gives 5.
        Vec3 delta = VectorMath.Delta(_world.Creatures[from].Position, _world.Creatures[to].Position);
        int line = _world.LevelLine(_world.World.CreatureObjects[from].Position,
            _world.World.CreatureObjects[to].Position);
        return ((float)X87.Sqrt(VectorMath.Dot(delta, delta)), (line & SightFlags) != 0);
    }

    /// <summary>A roster click on a target.</summary>
    public void Click(int member, uint target) => _world.Clicks?.Click(member, target, RosterHow);

    public void TiltTurn(ScreenPointer pointer, int frameMs)
    {
        // When no arrow drag is under way, the steered member's camera tilts.
        int tilting = Screen.Arrows.Tilting ?? Screen.Steered;
        _world.LoopTurn(frameMs);
        // The target is cleared before the drag, and cleared again once no drag is held.
        _world.Simulation.ClearTarget();

        float pitch = Screen.Arrows.Drag(
            pointer.Y, (pointer.Buttons & ScreenButtons.LeftHeld) != 0);
        // Only the pitch component is replaced. The other rotation components are kept.
        _world.Motion.CameraRotation[tilting] = _world.Motion.CameraRotation[tilting] with { X = pitch };

        Screen.Register();
        if (!Screen.Arrows.Tilting.HasValue)
        {
            _world.Simulation.ClearTarget();
        }
    }

    public void Refuse()
    {
        // The wrong-target sound cue.
        _world.SoundCues.Play(22);
    }

    public void Say(int member) => _world.Npcs.SendTalk(member, _world.Lexicon, -1);

    /// <summary>
    /// The escape view's close: on a square to click, the left button's
    /// click. No square, no click.
    /// </summary>
    public void ClickView(int member)
    {
        // A ViewTarget of 0 means there is no square, so no click is made.
        if (ViewTarget != 0)
        {
            _world.Clicks?.Click(ViewTarget);
        }
    }

    public bool CanAct(int member) => _world.Creatures[member].DeathState == 0;

    /// <summary>
    /// Unlike CanAct, taking a mode also requires the creature to be in use.
    /// </summary>
    public bool CanTakeMode(int member)
        => _world.Creatures[member].InUse != 0 && _world.Creatures[member].DeathState == 0;

    /// <summary>
    /// Sets the member's disarm wait for <paramref name="sequence"/>.
    /// </summary>
    public void EndDisarming(int member, int sequence) => _world.Fight.Rules.SetDisarmWait(member, sequence);

    /// <summary>
    /// The trap screen's disarm chance, from the item rules.
    /// </summary>
    public int DisarmChance(int member, int level) => _world.Items.Rules.DisarmChance(member, level);

    /// <summary>The member's strength, class and trap skill level; zeros without a record.</summary>
    public (int, int, int) Basher(int member)
    {
        PartyMember? record = _world.Inventory.Members[member];
        return record is null
            ? (0, 0, 0)
            : ((int)record.Score(Strength), (int)record.ClassCode,
               CharacterSheet.ClassLevel(record, 8));
    }

    public void Send(int member, int tag, int practice, int flags)
        => _world.Requests.Disarm(member, tag, practice, flags);

    public void Sound(int sound, int member) => _world.Sounds.Creature(sound, member);

    public PartyMember Record(int member)
        => _world.Inventory.Members[member] ?? throw new InvalidOperationException($"member {member} has no record");

    public Creature Creature(int member) => _world.Creatures[member];
    public IReadOnlyList<int> UseList(PartyMember record, int list) => _use.UseList(record, list);
    public int ItemSpell(int id) => _world.Deeds.Spells.ItemSpell(id);

    /// <summary>Whether the spell needs a target; zero out of range.</summary>
    public int Targeting(int spell)
        => spell < 0 || spell >= _start.Spells.Count ? 0 : _start.Spells[spell].NeedsTarget;

    public int School(int spell) => _start.Spells[spell].School;
    public bool HasTrait(int member, int trait) => _world.Deeds.Sheet.HasTrait(member, trait);

    /// <summary>The character book's entry. With a sheet opener, the page opens and answers locally.</summary>
    public void Sheet(int member, int book, Action? closed)
    {
        if (SheetOpened is { } open)
        {
            open(member, book, closed);
            return;
        }

        Asked.Add($"sheet {member} book {book}");
        // The close callback runs at once, so a caller waiting on it still continues.
        closed?.Invoke();
    }

    public void ShowMode(int member) { }

    /// <summary>The level is always loaded.</summary>
    public bool MapLoaded => true;

    public void LetGoTarget(int member) => _world.LetGoTarget(member);
}
