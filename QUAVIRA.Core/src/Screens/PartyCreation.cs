using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.Sound;

namespace QUAVIRA.Core.Screens;

/// <summary>
///     Makes a new party member through a fixed order of requests: race, sex,
///     likeness (skipped when there is only one), role, the ability points,
///     the spells when the role has any, the skill picks and the name. Each
///     request can back out to an earlier one; the finished member is
///     completed into the slot.
/// </summary>
public sealed class PartyCreation
{
    /// <summary>The chosen picture sits lit here before the next request.</summary>
    public const int PressMs = 300;

    /// <summary>
    /// The name line takes at most this many letters, and TextRequest writes a zero after the last
    /// one, so Member.Name must hold at least NameLength + 1 bytes.
    /// </summary>
    private const int NameLength = 14;

    private readonly NewMember _rules;
    private readonly ICreationLayout _layout;
    private readonly IRequestLayout _requests;
    private readonly CreationTexts _texts;
    private readonly SpellIndex _index;
    private readonly IReadOnlyList<SpellPlace> _spells;
    private readonly Func<int, string> _spellName;
    private readonly int _town;

    // passed on to the requests; also plays the name prompt's cue
    private readonly SoundCues? _sounds;

    private int _picks;                                  // starting skill count
    private int _left;                                  // skills still to choose
    private short[] _skillsBefore = [];                 // skill points before the picks

    public PartyCreation(NewMember rules, ICreationLayout layout, IRequestLayout requests,
        CreationTexts texts, SpellIndex index, IReadOnlyList<SpellPlace> spells,
        Func<int, string> spellName, int slot, int town, SoundCues? sounds = null)
    {
        _sounds = sounds;
        _rules = rules;
        _layout = layout;
        _requests = requests;
        _texts = texts;
        _index = index;
        _spells = spells;
        _spellName = spellName;
        Slot = slot;
        _town = town;
        Member = NewMember.Blank();
        // The scores are dealt once per creation; every return to the abilities assigns the same
        // rolls again.
        Rolls = rules.Roll();
        // The race request opens inside the constructor, so a RequestMade handler set afterwards
        // is not raised for it.
        Enter(CreationStage.Race);
    }

    /// <summary>The member being made.</summary>
    public PartyMember Member { get; }

    /// <summary>The dealt ability scores.</summary>
    public AbilityRolls Rolls { get; }

    /// <summary>The creation tables the requests draw on.</summary>
    public CreationTables Tables => _rules.Tables;

    /// <summary>The save slot the member is completed into.</summary>
    public int Slot { get; }

    /// <summary>The stage whose request is up (or <see cref="CreationStage.Over"/>).</summary>
    public CreationStage Stage { get; private set; }

    /// <summary>
    ///     The open request: PictureChoice, AbilityPoints, SpellChoice, SkillChoice,
    ///     TextRequest or ButtonRequest.
    /// </summary>
    public object? Request { get; private set; }

    /// <summary>Millis the chosen picture stays lit: > 0 while it does.</summary>
    public int PressLeft { get; private set; }

    /// <summary>Raised as each request opens (becoming <see cref="Request"/>).</summary>
    public Action<object?>? RequestMade { get; set; }

    /// <summary>True while the chosen picture stays lit.</summary>
    public bool Waiting => PressLeft > 0;

    /// <summary>True once the member was completed into the slot.</summary>
    public bool Created { get; private set; }

    /// <summary>The skill request's prompt for the picks still to come.</summary>
    public string SkillPrompt =>
        (_left > 1 ? _texts.Skills : _texts.OneSkill).Replace(
            "%d", _left.ToString(System.Globalization.CultureInfo.InvariantCulture),
            StringComparison.Ordinal);

    private bool HasSpells => NewMember.SpellSchools(Member.ClassCode) is not null;

    /// <summary>
    ///     Runs the open request for this turn; while the chosen picture stays
    ///     lit only its time runs down.
    /// </summary>
    public void Turn(ScreenPointer pointer, int elapsedMs, IReadOnlyList<byte> keys)
    {
        if (Stage == CreationStage.Over)
        {
            return;
        }

        // While the picture stays lit, Request is null, so no input reaches a request; leftover
        // millis are not passed on to the next one.
        if (PressLeft > 0)
        {
            PressLeft -= elapsedMs;
            if (PressLeft <= 0)
            {
                PressLeft = 0;
                // Cleared before AfterPress so the request it opens is not drawn with the old pick
                // lit.
                PressedPicture = -1;
                AfterPress();
            }

            return;
        }

        switch (Request)
        {
            case PictureChoice picture:
                picture.Turn(pointer, elapsedMs);
                if (picture.Closed)
                {
                    Chosen(picture.Result);
                }

                break;
            case AbilityPoints points:
                points.Turn(pointer, elapsedMs);
                if (points.Closed)
                {
                    AbilitiesDone(points.Result);
                }

                break;
            case SpellChoice spell:
                spell.Turn(pointer, elapsedMs);
                if (spell.Closed)
                {
                    SpellDone(spell.Result);
                }

                break;
            case SkillChoice skill:
                skill.Turn(pointer, elapsedMs);
                if (skill.Closed)
                {
                    SkillDone(skill.Result);
                }

                break;
            case TextRequest text:
                text.Turn(pointer, elapsedMs, keys);
                if (text.Closed)
                {
                    Named(text.Answer);
                }

                break;
            case ButtonRequest buttons:
                buttons.Turn(pointer, elapsedMs);
                if (buttons.Closed)
                {
                    BlankName(buttons.Answer);
                }

                break;
        }
    }

    /// <summary>
    /// Entering a stage resets the choices that come after it, so backing out never leaves a stale
    /// later pick on the member.
    /// </summary>
    private void Enter(CreationStage stage)
    {
        Stage = stage;
        var member = Member;
        switch (stage)
        {
            case CreationStage.Race:
                member.Race = member.ClassCode = member.Sex = -1;
                Make(new PictureChoice(stage, 10, _layout, _sounds));
                break;
            case CreationStage.Sex:
                member.Sex = member.ClassCode = -1;
                Make(new PictureChoice(stage, 2, _layout, _sounds));
                break;
            case CreationStage.Likeness:
                member.ClassCode = -1;
                member.Likeness = 0;
                // Portraits for each race and sex pair run in a block starting at
                // LikenessFirst[race * 2 + sex]; race 3, sex 1 reads entry 7 and adds the
                // likeness. Race and Sex must both be chosen here, since -1 would give a bad
                // index.
                member.PortraitChoice = (short)(_rules.Tables.LikenessFirst
                                                    [member.Race * 2 + member.Sex]
                                                + member.Likeness);
                if (_rules.Tables.Likenesses(member.Race, member.Sex) == 1)
                {
                    // a single portrait skips the picker
                    member.LikenessMark = 0;
                    // The skip goes straight on, without the lit-picture wait.
                    Enter(CreationStage.Role);
                }
                else
                {
                    Make(new PictureChoice(stage,
                        _rules.Tables.Likenesses(member.Race, member.Sex), _layout, _sounds));
                }

                break;
            case CreationStage.Role:
                member.ClassCode = -1;
                Make(new PictureChoice(stage, 4, _layout, _sounds));
                break;
            case CreationStage.Abilities:
                Make(new AbilityPoints(member, _rules.Assign(member, Rolls), _layout, _sounds));
                break;
            case CreationStage.FirstSpell:
                // Cleared on every entry, including a repeat after an empty pick or a back-out
                // from the second spell, so spell picks always start from none.
                NewMember.ClearSpellsAndSkills(member);
                if (HasSpells)
                {
                    Make(new SpellChoice(member, NewMember.SpellSchools(member.ClassCode)!, _index,
                        _spells, _spellName, _layout, _sounds));
                }
                else
                {
                    StartSkills();
                }

                break;
            case CreationStage.SecondSpell:
                // Only reached from a pick in the first spell request, which opens only when the
                // role has spells, so the schools are not null.
                Make(new SpellChoice(member, NewMember.SpellSchools(member.ClassCode)!, _index,
                    _spells, _spellName, _layout, _sounds));
                break;
            case CreationStage.Skills:
                // Puts the skill points back to their state before the picks, so a restart does
                // not keep earlier picks.
                _skillsBefore.CopyTo(member.SkillPoints.AsSpan());
                _left = _picks;
                NextSkill();
                break;
            case CreationStage.Name:
                // The name starts empty each time this stage opens.
                member.Name[0] = 0;
                AskName();
                break;
        }
    }

    private void Make(object request)
    {
        Request = request;
        RequestMade?.Invoke(request);
    }

    /// <summary>The chosen picture while it stays lit; -1 otherwise.</summary>
    public int PressedPicture { get; private set; } = -1;

    private void Chosen(int result)
    {
        var member = Member;
        switch (Stage)
        {
            case CreationStage.Race:
                member.Race = (short)result;
                break;
            case CreationStage.Sex:
                member.Sex = (short)result;
                break;
            // Likeness is a byte, so the -1 of a back-out is kept out of it and out of the
            // portrait.
            case CreationStage.Likeness when result != -1:
                member.Likeness = (byte)result;
                member.PortraitChoice = (short)(_rules.Tables.LikenessFirst
                                                    [member.Race * 2 + member.Sex]
                                                + result);
                break;
            case CreationStage.Role:
                member.ClassCode = (short)result;
                break;
        }

        // -1 means back out; Back either enters an earlier stage, which resets the -1 just stored,
        // or ends the creation from the race.
        if (result == -1)
        {
            // back one request
            Back();
            return;
        }

        // No request is open until AfterPress runs, once PressLeft is used up.
        Request = null;
        PressedPicture = result;
        PressLeft = PressMs;
    }

    private void Back()
    {
        switch (Stage)
        {
            case CreationStage.Race:
                // Backing out of the first request ends the creation with nothing made.
                Over(false);
                break;
            case CreationStage.Sex:
                Enter(CreationStage.Race);
                break;
            case CreationStage.Likeness:
                Enter(CreationStage.Sex);
                break;
            case CreationStage.Role:
                // a single portrait skipped the likeness pick
                Enter(_rules.Tables.Likenesses(Member.Race, Member.Sex) > 1
                    ? CreationStage.Likeness : CreationStage.Sex);
                break;
        }
    }

    private void AfterPress()
    {
        switch (Stage)
        {
            case CreationStage.Race:
                Enter(CreationStage.Sex);
                break;
            case CreationStage.Sex:
                Enter(CreationStage.Likeness);
                break;
            case CreationStage.Likeness:
                Member.LikenessMark = 0;
                Enter(CreationStage.Role);
                break;
            case CreationStage.Role:
                Member.ModelPicture = 0;
                NewMember.SetPicture(Member);
                Enter(CreationStage.Abilities);
                break;
        }
    }

    private void AbilitiesDone(int result)
    {
        if (result == -1)
        {
            Enter(CreationStage.Role);
            return;
        }

        // Grow runs only on the way forward; a back-out goes to the role request, not the
        // likeness.
        _rules.Grow(Member);
        Enter(CreationStage.FirstSpell);
    }

    private void SpellDone(int result)
    {
        if (Stage == CreationStage.FirstSpell)
        {
            // no pick asks again, a back-out returns to the abilities,
            // a pick goes on to the second spell
            Enter(result switch
            {
                0 => CreationStage.FirstSpell,
                -1 => CreationStage.Abilities,
                _ => CreationStage.SecondSpell,
            });
            return;
        }

        // Only answer 1 from the second spell goes on; any other answer starts both spell picks
        // over.
        if (result == 1)
        {
            StartSkills();
        }
        else
        {
            Enter(CreationStage.FirstSpell);
        }
    }

    private void StartSkills()
    {
        _picks = _rules.StartSkills(Member);
        _skillsBefore = Member.SkillPoints.ToArray(); // restored whenever the skill picks start over
        Enter(CreationStage.Skills);
    }

    private void NextSkill()
    {
        // Set here as well because a counted pick reaches this method without Enter.
        Stage = CreationStage.Skills;
        // When the role gets no picks, the finish runs at once and no skill request opens.
        if (_left <= 0)
        {
            Finish();
            return;
        }

        // The second argument marks the last pick.
        Make(new SkillChoice(Member, _left <= 1, _rules.Tables, _layout, _sounds));
    }

    private void SkillDone(int result)
    {
        switch (result)
        {
            case 0:
                Enter(CreationStage.Skills); // that skill does not count
                break;
            case -1:
                // back out: once a skill was picked the picks start over,
                // before that back to the spells (or the abilities)
                if (_left != _picks)
                {
                    Enter(CreationStage.Skills);
                }
                else
                {
                    Enter(HasSpells ? CreationStage.FirstSpell : CreationStage.Abilities);
                }

                break;
            default:
                // Any result other than 0 and -1 counts as one pick.
                _left--;
                NextSkill();
                break;
        }
    }

    private void Finish()
    {
        // Backing out of the name and coming forward again runs this a second time for the same
        // member.
        _rules.Finish(Member, _town);
        Enter(CreationStage.Name);
    }

    private void AskName()
    {
        // Cue 25 is the same one a ButtonRequest plays as its window comes up.
        _sounds?.Play(25);
        // The layout splits the prompt at '~'. The name is edited in place in Member.Name, so the
        // empty text argument is not used.
        Make(new TextRequest(
            _texts.NamePrompt + "~" + _texts.NameHint, "", NameLength, _requests,
            Member.Name, form: TextRequestForm.NewName));
    }

    private void Named(int answer)
    {
        // Only the right button (0) goes back. Any other answer, including the -1 from Enter or
        // Escape, takes the name in Member.Name as it stands.
        if (answer == 0)
        {
            // back from the name: to the skills, else the spells or the abilities
            Enter(_picks > 0 ? CreationStage.Skills
                : HasSpells ? CreationStage.FirstSpell : CreationStage.Abilities);
            return;
        }

        if (Member.Name[0] == 0)
        {
            // a blank name asks whether to give the member up
            Make(new ButtonRequest(_texts.DeleteQuestion, _requests));
            return;
        }

        NpcReplyText.UpperCaseName(Member.Name);
        _rules.Complete(Member, Slot);
        Over(true);
    }

    private void BlankName(int answer)
    {
        // 1 is the left (yes) button. No asks again without clearing, so the line reopens blank.
        if (answer == 1)
        {
            Over(false);
        }
        else
        {
            AskName();
        }
    }

    private void Over(bool created)
    {
        Created = created;
        Request = null;
        Stage = CreationStage.Over;
    }
}
