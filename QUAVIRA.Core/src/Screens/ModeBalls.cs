using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The mode-ball board engine. The ball presses, the use list, the spell picker, the spell
/// memory, and the special operations, while the thing that runs the picker screens and the
/// sheet books stays behind the seams.
/// </summary>
public sealed class ModeBalls
{
    /// <summary>
    /// The spell ready mode.
    /// </summary>
    public const int SpellMode = 16;

    /// <summary>
    /// The use ready mode.
    /// </summary>
    public const int UseMode = 17;

    /// <summary>
    /// The fight ready mode.
    /// </summary>
    public const int FightMode = 21;

    /// <summary>
    /// The use-all ready mode.
    /// </summary>
    public const int UseAllMode = 31;

    /// <summary>
    /// The talk ready mode.
    /// </summary>
    public const int TalkMode = 33;

    /// <summary>
    /// The steal ready mode.
    /// </summary>
    public const int StealMode = 34;

    /// <summary>
    /// The shop ready mode.
    /// </summary>
    public const int ShopMode = 35;

    /// <summary>
    /// The guard ready mode.
    /// </summary>
    public const int GuardMode = 30;

    /// <summary>
    /// The special ready mode.
    /// </summary>
    public const int SpecialMode = 70;

    /// <summary>
    /// The map ready mode.
    /// </summary>
    public const int MapMode = 71;

    /// <summary>
    /// The number of remembered spells per member.
    /// </summary>
    private const int Remembered = 5;

    /// <summary>
    /// The empty spell slot.
    /// </summary>
    private const int NoSpell = -1;

    /// <summary>
    /// The first creature spell.
    /// </summary>
    private const int CreatureSpells = 1000;

    /// <summary>
    /// The spell scroll's spell.
    /// </summary>
    private const int SpellScroll = 1044;

    /// <summary>
    /// The sheet book.
    /// </summary>
    private const int Sheet = 2;

    /// <summary>
    /// The spell book.
    /// </summary>
    private const int SpellBook = 3;

    /// <summary>
    /// The map book.
    /// </summary>
    private const int MapBook = 6;

    /// <summary>
    /// The ready-mode controls the balls set.
    /// </summary>
    private readonly PartyControls _controls;

    /// <summary>
    /// The dirty flags a mode pick raises.
    /// </summary>
    private readonly bool[] _panelDirty;

    /// <summary>
    /// The game-state reads the board asks for.
    /// </summary>
    private readonly IModeFacts _facts;

    /// <summary>
    /// The host work the board reaches into but does not own.
    /// </summary>
    private readonly IModeSeams _seams;

    /// <summary>
    /// Initializes a new instance of the <see cref="ModeBalls"/> class.
    /// </summary>
    /// <param name="controls">The observable ready-mode controls.</param>
    /// <param name="panelDirty">The dirty flags to raise on a mode pick.</param>
    /// <param name="facts">The game-state reads.</param>
    /// <param name="seams">The host work.</param>
    public ModeBalls(PartyControls controls, bool[] panelDirty, IModeFacts facts, IModeSeams seams)
    {
        _controls = controls;
        _panelDirty = panelDirty;
        _facts = facts;
        _seams = seams;
    }

    /// <summary>
    /// The traits the five special operations need, in operation order.
    /// </summary>
    private static ReadOnlySpan<int> SpecialTraits => [60, 62, 63, 43, 61];

    /// <summary>
    /// Gets the observable kept spells, one slot per member.
    /// </summary>
    public int[] KeptSpell => _controls.KeptSpell;

    /// <summary>
    /// Gets the observable spell memory, five slots per member.
    /// </summary>
    public int[][] SpellMemory => _controls.SpellMemory;

    /// <summary>
    /// Gets the observable special operations, one slot per member.
    /// </summary>
    public int[] SpecialOperation => _controls.SpecialOperations;

    /// <summary>
    /// Gets the current use-list index.
    /// </summary>
    public int UseIndex { get; internal set; }

    /// <summary>
    /// Gets or sets a value indicating whether the use list is open.
    /// </summary>
    public bool UseListOpen { get; set; }

    /// <summary>
    /// Sets the member's ready mode and marks the member's panel dirty.
    /// </summary>
    /// <param name="member">The member.</param>
    /// <param name="mode">The ready mode.</param>
    /// <param name="data">The mode's data.</param>
    /// <param name="target">The mode's target.</param>
    private void SetMode(int member, int mode, int data, int target)
    {
        _controls.SetReadyMode(member, mode, data, target);
        _panelDirty[member] = true;
    }

    /// <summary>
    /// Presses one mode ball: the use, spell, steal, talk, guard, special, and map picks.
    /// Any ball lets go of the member's target first.
    /// </summary>
    /// <param name="member">The touched member.</param>
    /// <param name="ball">The ball.</param>
    public void Press(int member, int ball)
    {
        // set shows the mode once the press is done. A case clears it when nothing was readied or
        // a later callback shows the mode, and the sheet cases hand it over instead of running it.
        Action? set = () => _seams.ShowMode(member);
        // Only balls zero to eight let go of the target; any other value falls to the default and
        // does nothing.
        if (ball is >= 0 and <= 8)
        {
            _seams.LetGoTarget(member);
        }

        switch (ball)
        {
            // Fight, reaching the sheet when fight is already picked.
            case 0 when _controls.Modes[member] != FightMode || UseListOpen:
                // With the use list open, fight is readied again rather than opening the sheet.
                SetMode(member, FightMode, 0, 1);
                break;

            case 0:
                // Returns so set goes to the sheet and is not run here.
                _seams.Sheet(member, Sheet, set);
                return;

            // Spell.
            case 1:
                // SpellOption returns false when it opened the spell book, whose own callback
                // shows the mode.
                if (!SpellOption(member) || _controls.Modes[member] != SpellMode)
                {
                    set = null;
                }

                break;

            // Steal.
            case 2:
                SetMode(member, StealMode, 0, 1);
                break;

            // Use, from either ball.
            case 3 or 8:
                UseOption(member);
                if (_controls.Modes[member] is not (UseMode or UseAllMode))
                {
                    set = null;
                }

                break;

            // Talk.
            case 4:
                SetMode(member, TalkMode, 0, 1);
                // Already shown here, so set is cleared to avoid showing twice.
                _seams.ShowMode(member);
                set = null;
                break;

            // Guard.
            case 5:
                SetMode(member, GuardMode, 0, 0);
                break;

            // Special.
            case 6:
                SpecialOption(member);
                if (_controls.Modes[member] != SpecialMode)
                {
                    set = null;
                }

                break;

            // Map, reaching the book when map is already picked.
            case 7 when _controls.Modes[member] != MapMode || UseListOpen:
                SetMode(member, MapMode, 0, 1);
                break;

            case 7:
                // Without a loaded map the press falls through and only shows the map mode.
                if (_seams.MapLoaded)
                {
                    _seams.Sheet(member, MapBook, set);
                    return;
                }

                break;

            default:
                set = null;
                break;
        }

        set?.Invoke();
    }

    /// <summary>
    /// Opens the use list of the current list kind: the sheet when a use mode is already picked,
    /// otherwise the ready mode on the first item of the list.
    /// </summary>
    /// <param name="member">The member picking.</param>
    public void UseOption(int member)
    {
        UseIndex = 0;
        PartyMember record = _facts.Record(member);
        // A nonzero kind reads list one and readies the use-all mode, whose target is always one.
        bool kindAll = record.UseListKind != 0;
        IReadOnlyList<int> list = _facts.UseList(record, kindAll ? 1 : 0);
        Creature creature = _facts.Creature(member);
        int mode = _controls.Modes[member];
        // Cleared before the mode check, so the sheet path also leaves no current item.
        creature.CurrentItem = -1;
        if (mode is UseMode or UseAllMode)
        {
            _seams.Sheet(member, Sheet, () => _seams.ShowMode(member));
            return;
        }

        // An empty list still readies the mode, with data -1 and target zero.
        if (list.Count == 0)
        {
            SetMode(member, kindAll ? UseAllMode : UseMode, -1, 0);
            _seams.ShowMode(member);
            return;
        }

        int item = list[UseIndex];
        creature.CurrentItem = item;
        // The scroll rules are off here but on in ScrollUse: an item whose spell is 1044 gets
        // target two here and one after a scroll.
        SetMode(member, kindAll ? UseAllMode : UseMode, item, kindAll ? 1 : UseTarget(record, item, false));
        _seams.ShowMode(member);
    }

    /// <summary>
    /// Turns the current list kind one step, from the chosen item's place in the list, and
    /// readies the same typed mode on the new slot.
    /// </summary>
    /// <param name="member">The member picking.</param>
    /// <param name="step">The direction.</param>
    public void ScrollUse(int member, int step)
    {
        PartyMember record = _facts.Record(member);
        bool kindAll = record.UseListKind != 0;
        IReadOnlyList<int> list = _facts.UseList(record, kindAll ? 1 : 0);
        Creature creature = _facts.Creature(member);
        // Finds the current item's place in the list; an item no longer listed restarts at zero.
        // With no current item the old index is kept.
        if (creature.CurrentItem != -1)
        {
            UseIndex = 0;
            while (UseIndex < list.Count && list[UseIndex] != creature.CurrentItem)
            {
                UseIndex++;
            }

            if (UseIndex >= list.Count)
            {
                UseIndex = 0;
            }
        }

        creature.CurrentItem = -1;
        if (list.Count <= 0)
        {
            UseIndex = 0;
            SetMode(member, kindAll ? UseAllMode : UseMode, -1, 0);
            return;
        }

        // Adding the count keeps the sum from going negative when stepping back from zero: three
        // items, index zero, step -1 gives (3 - 1 + 0) % 3 = 2. This holds only for steps no lower
        // than minus the count.
        UseIndex = (list.Count + step + UseIndex) % list.Count;
        int item = list[UseIndex];
        creature.CurrentItem = item;
        SetMode(member, kindAll ? UseAllMode : UseMode, item, kindAll ? 1 : UseTarget(record, item));
    }

    /// <summary>
    /// One slot's ready target: none without a spell, the spell's own targeting below the
    /// creature spells; above them one under the scroll rules, otherwise two for the spell
    /// scroll, zero for the three spells just before it, and one for the rest.
    /// </summary>
    /// <param name="record">The record.</param>
    /// <param name="slot">The slot.</param>
    /// <param name="scrollRules">Whether the scroll rules apply.</param>
    /// <returns>The target.</returns>
    private int UseTarget(PartyMember record, int slot, bool scrollRules = true)
    {
        InventoryItem entry = record.Items[slot];
        // A zero or negative item spell, or a looked-up -1, means no spell and target zero.
        int spell = entry.Spell > 0 ? _facts.ItemSpell(entry.Spell) : -1;
        if (spell == -1)
        {
            return 0;
        }

        if (spell < CreatureSpells)
        {
            return _facts.Targeting(spell);
        }

        if (scrollRules)
        {
            return 1;
        }

        if (spell == SpellScroll)
        {
            return 2;
        }

        // Spells 1040 to 1042 take zero; every other creature spell, 1043 included, takes one.
        return spell is >= 1040 and <= 1042 ? 0 : 1;
    }

    /// <summary>
    /// Opens one picker list, a use or spell list reading its member.
    /// </summary>
    /// <param name="member">The member.</param>
    /// <param name="list">The list.</param>
    public void PickList(int member, int list)
    {
        int mode = _controls.Modes[member];
        if (mode is UseMode or UseAllMode)
        {
            // The kind is stored on the record, where UseOption and ScrollUse read it; the cast
            // keeps only the low byte.
            _facts.Record(member).UseListKind = (byte)list;
            _facts.Creature(member).CurrentItem = -1;

            // Starts again on the first item of the new kind.
            UseIndex = 0;
            // With no current item the index stays zero, so a zero step readies slot (count + 0 +
            // 0) % count = 0.
            ScrollUse(member, 0);
        }

        // Set whatever the mode, so a spell list pick also clears the panel.
        _controls.PanelClear = 1;
    }

    /// <summary>
    /// Presses the spell ball: opens the spell book when spell is already picked or no spell is
    /// kept, otherwise readies the kept spell.
    /// </summary>
    /// <param name="member">The member.</param>
    /// <returns><see langword="true"/> when the kept spell was readied without the book.</returns>
    public bool SpellOption(int member)
    {
        Creature creature = _facts.Creature(member);
        // A second press while spell is readied, or no kept spell, opens the book; an open use
        // list turns that second press into a plain ready.
        if ((_controls.Modes[member] == SpellMode && !UseListOpen) || KeptSpell[member] == NoSpell)
        {
            // Cleared so the book's callback can tell whether a spell was chosen.
            creature.CurrentSpell = NoSpell;
            _seams.Sheet(member, SpellBook, () =>
            {
                if (creature.CurrentSpell != NoSpell)
                {
                    AddSpellMemory(member, creature.CurrentSpell);
                    KeptSpell[member] = creature.CurrentSpell;
                    SetMode(member, SpellMode, creature.CurrentSpell, _facts.Targeting(creature.CurrentSpell));
                }

                // With nothing chosen, the spell mode still gets a spell from the kept slot or its
                // data.
                SpellTail(member, creature);
                if (_controls.Modes[member] == SpellMode)
                {
                    _seams.ShowMode(member);
                }
            });
            return false;
        }

        creature.CurrentSpell = KeptSpell[member];
        SetMode(member, SpellMode, KeptSpell[member], _facts.Targeting(KeptSpell[member]));
        SpellTail(member, creature);
        return true;
    }

    /// <summary>
    /// Fills an empty spell of the spell mode from the kept spell, or from the mode's data.
    /// </summary>
    /// <param name="member">The member.</param>
    /// <param name="creature">The member's creature.</param>
    private void SpellTail(int member, Creature creature)
    {
        if (_controls.Modes[member] != SpellMode || creature.CurrentSpell != NoSpell)
        {
            return;
        }

        // The kept spell wins; only without one does the mode's data fill in, and it then becomes
        // the kept spell.
        int spell = KeptSpell[member] == NoSpell ? _controls.Data[member] : KeptSpell[member];
        creature.CurrentSpell = spell;
        KeptSpell[member] = spell;
        SetMode(member, SpellMode, spell, _facts.Targeting(spell));
    }

    /// <summary>
    /// Puts a spell at the front of the member's spell memory, dropping its older place.
    /// </summary>
    /// <param name="member">The member.</param>
    /// <param name="spell">The spell.</param>
    public void AddSpellMemory(int member, int spell)
    {
        int[] memory = SpellMemory[member];
        // Every copy is cleared, so a spell is remembered once.
        for (int slot = 0; slot < Remembered; slot++)
        {
            if (memory[slot] == spell)
            {
                memory[slot] = NoSpell;
            }
        }

        // Condensing first moves the freed slot to the end, so the shift below drops an empty slot
        // rather than a distinct spell: [7,9,-1,-1,-1] plus 9 gives [9,7,-1,-1,-1]. With five
        // distinct spells the last is dropped: [1,2,3,4,5] plus 6 gives [6,1,2,3,4].
        CondenseSpellMemory(member);
        for (int back = 4; back > 0; back--)
        {
            memory[back] = memory[back - 1];
            memory[back - 1] = NoSpell;
        }

        memory[0] = spell;
        CondenseSpellMemory(member);
    }

    /// <summary>
    /// Moves the member's remembered spells forward over empty slots.
    /// </summary>
    /// <param name="member">The member.</param>
    public void CondenseSpellMemory(int member)
    {
        int[] memory = SpellMemory[member];
        // Each empty slot met pulls every later slot one place forward and leaves -1 at the end:
        // [4,-1,6,7,-1] becomes [4,6,7,-1,-1].
        for (int slot = 0; slot < 4; slot++)
        {
            if (memory[slot] == NoSpell)
            {
                for (int next = slot; next < 4; next++)
                {
                    memory[next] = memory[next + 1];
                    memory[next + 1] = NoSpell;
                }
            }
        }
    }

    /// <summary>
    /// Turns the spell memory one step, skipping empty slots and spells the caster has no
    /// mana for, then shows and readies the front spell.
    /// </summary>
    /// <param name="member">The member.</param>
    /// <param name="step">One forward, minus one back.</param>
    public void AdvanceSpellMemory(int member, int step)
    {
        int[] memory = SpellMemory[member];
        PartyMember record = _facts.Record(member);
        // The starting front spell stops the loop when the rotation returns to it, so a memory
        // with nothing castable ends back on its first spell.
        int first = memory[0];
        if (step != 0)
        {
            int spell;
            // Repeats while the front is empty or its school has no mana; the empty check comes
            // first, so School never sees -1.
            do
            {
                CondenseSpellMemory(member);
                if (step > 0)
                {
                    // Forward: the front spell moves to the last slot, [a,b,c,d,e] becoming
                    // [b,c,d,e,a].
                    spell = memory[0];
                    memory[0] = -1;
                    for (int slot = 0; slot < 4; slot++)
                    {
                        memory[slot] = memory[slot + 1];
                        memory[slot + 1] = -1;
                    }

                    memory[4] = spell;
                }
                else
                {
                    // Back: the last filled slot moves to the front.
                    int slot = 4;
                    while (slot > 0 && memory[slot] == -1)
                    {
                        slot--;
                    }

                    spell = memory[slot];
                    memory[slot] = -1;
                    for (int back = 4; back > 0; back--)
                    {
                        memory[back] = memory[back - 1];
                        memory[back - 1] = -1;
                    }

                    memory[0] = spell;
                }

                CondenseSpellMemory(member);
                spell = memory[0];
            }
            while ((spell == NoSpell || record.Mana[_facts.School(spell)] <= 0) && spell != first);
        }

        // Unlike SetMode, this leaves the ready mode unchanged and writes only the kept spell,
        // data and target.
        _controls.PanelClear = 1;
        _panelDirty[member] = true;
        _facts.Creature(member).CurrentSpell = memory[0];
        KeptSpell[member] = memory[0];
        _controls.Data[member] = memory[0];
        // An empty front gets target zero without asking Targeting.
        _controls.Targets[member] = memory[0] == -1 ? 0 : _facts.Targeting(memory[0]);
    }

    /// <summary>
    /// Gets a value indicating whether the member may perform the given special operation.
    /// </summary>
    /// <param name="member">The member.</param>
    /// <param name="operation">The operation index, zero to four.</param>
    /// <returns><see langword="true"/> when the operation is known.</returns>
    public bool HasSpecialOperation(int member, int operation)
    {
        // Guards the index into SpecialTraits; an out-of-range operation is never known.
        if (operation is < 0 or > 4)
        {
            return false;
        }

        return _facts.HasTrait(member, SpecialTraits[operation]);
    }

    /// <summary>
    /// Gives the member the default special operation: the first known of operations
    /// three, zero, one, two, and four.
    /// </summary>
    /// <param name="member">The member.</param>
    public void DefaultSpecialOperation(int member)
    {
        // Zero stays when nothing is known, and SpecialOption then readies nothing.
        SpecialOperation[member] = 0;
        ReadOnlySpan<int> order = [3, 0, 1, 2, 4];
        foreach (int operation in order)
        {
            if (HasSpecialOperation(member, operation))
            {
                SpecialOperation[member] = operation;
                return;
            }
        }
    }

    /// <summary>
    /// Presses the special ball: from the special mode steps to the next known operation
    /// and readies it, otherwise readies the chosen one, defaulted first when unknown.
    /// </summary>
    /// <param name="member">The member.</param>
    public void SpecialOption(int member)
    {
        // When even the default is unknown, no special mode is readied and nothing is shown.
        if (!HasSpecialOperation(member, SpecialOperation[member]))
        {
            DefaultSpecialOperation(member);
            if (!HasSpecialOperation(member, SpecialOperation[member]))
            {
                return;
            }
        }

        // The current operation is known here, so the loop stops within five steps on the next
        // known one, or back on itself: with {0, 3} known, 3 steps past 4 to 0.
        if (_controls.Modes[member] == SpecialMode)
        {
            int operation = SpecialOperation[member];
            do
            {
                operation = (operation + 1) % 5;
                if (HasSpecialOperation(member, operation))
                {
                    SpecialOperation[member] = operation;
                }
            }
            while (operation != SpecialOperation[member]);
        }

        // Operation four readies target zero; the rest target one.
        SetMode(member, SpecialMode, SpecialOperation[member], SpecialOperation[member] != 4 ? 1 : 0);
        _seams.ShowMode(member);
    }
}
