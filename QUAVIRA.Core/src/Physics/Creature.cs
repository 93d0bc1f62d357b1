using System;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Scripts;

namespace QUAVIRA.Core.Physics;

/// <summary>
/// The 0x180/0x224 record appended to a <see cref="WorldObject"/>.
/// </summary>
public sealed class Creature
{
    /// <summary>
    /// 0.75 of the creature's height is the slack an attack must
    /// beat before it connects.
    /// </summary>
    public const double ChestShare = 0.75;

    public Vec3 Position;
    public Vec3 Angles;
    public Vec3 LastStep;

    /// <summary>
    /// Local-space rotation matrix (record +0x2C), 48 bytes. Identity on
    /// a fresh creature.
    /// </summary>
    public Mat3 Orientation = Mat3.Identity;

    public int FallStart;
    public float WalkSpeed;
    public float MoveBudget;
    public int PathCost;

    /// <summary>
    /// The six SETPATH words (record +1FC): copied from the command's
    /// dispatch row.
    /// </summary>
    public short[] PathState { get; } = new short[6];

    /// <summary>
    /// Pursuit's remembered target (record +204): the last resolved
    /// creature or party member actually approached, -1 until the
    /// first lock.
    /// </summary>
    public int LockedTarget = -1;

    /// <summary>Combat's current opponent (record +210), -1 when free.</summary>
    public int Target = -1;

    /// <summary>
    /// The affliction words (record +218).
    /// </summary>
    public AfflictionWords Afflictions { get; } = new();

    /// <summary>The last bump's wall id (record +486), -1 clear.</summary>
    public short LastBump = -1;

    public short ActionArg, Gait;

    /// <summary>
    /// Tick phase clock (record +250): a 30 Hz accumulator, advanced
    /// by the frame rate, that the animation frame is derived from.
    /// </summary>
    public uint PhaseClock;

    public short AnimSeq, Kind, Species;

    /// <summary>
    /// The five equipped item ids (record +264): armour on 0..2, a
    /// weapon on 3, a shield on 4.
    /// </summary>
    public short[] Equipment { get; } = new short[5];

    /// <summary>Selected spell index (record +26C), -1 none.</summary>
    public int CurrentSpell = -1;

    /// <summary>Selected use/thrown slot (record +270), -1 none.</summary>
    public int CurrentItem = -1;

    /// <summary>
    /// Queued animation sequences to auto-run in order at completion
    /// (record +274), -1 free.
    /// </summary>
    public short[] LaterSequences { get; } = new short[] { -1, -1, -1 };

    /// <summary>
    /// Sixteen staged spell durations (record +280), seconds.
    /// </summary>
    public int[] EnchantTime { get; } = new int[16];

    public short ActionTimer;
    public byte FadeMode;
    public byte FadeLevel;
    public sbyte FadeDirection;
    public byte FadeTarget;
    public short FadePeriod, FadeClock;
    public int AiFlags, SummonWord258;
    public short BumpCount;
    public short ActionAnimation;
    public short Breath, BreathMax;
    public int Air, AirMax, AirClock, AirDamage;
    public byte Status;
    public byte Status2;
    public int ActionTime;

    /// <summary>
    /// NPC activity timers (record +2E0), per party member.
    /// </summary>
    public byte[] NpcBusyFor { get; } = new byte[6];

    /// <summary>
    /// NPC greet latches (record +2E4), per member.
    /// </summary>
    public byte[] NpcGreeted { get; } = new byte[6];

    /// <summary>
    /// NPC greet timer words (record +2E8).
    /// </summary>
    public int[] NpcWait { get; } = new int[6];

    /// <summary>
    /// Sixteen NPC activity rows (record +400).
    /// </summary>
    public NpcAction[] NpcActions { get; } = new NpcAction[16];

    /// <summary>
    /// Shop stock item ids and prices (records +4A0 and +4B0), 0 free.
    /// </summary>
    public short[] NpcStock { get; } = new short[8];
    /// <summary>
    /// Parallel to NpcStock: both hold eight entries, and the two are read by the same slot index.
    /// </summary>
    public int[] NpcPrices { get; } = new int[8];

    /// <summary>
    /// Four loot item ids (record +4E4), free 0.
    /// </summary>
    public short[] Loot { get; } = new short[4];

    /// <summary>
    /// Seventeen item enchant kind ids.
    /// </summary>
    public short[] EnchantKinds { get; } = new short[17];

    /// <summary>
    /// Sixteen enchant power values (record +428).
    /// </summary>
    public short[] EnchantPower { get; } = new short[16];

    /// <summary>
    /// Two item data words (records +458/+45A).
    /// </summary>
    public short[] ManaTail { get; } = new short[2];

    /// <summary>
    /// The riding creature's tag (record +45C, -1 none).
    /// </summary>
    public short Riding = -1;

    /// <summary>
    /// The mounting creature's tag (record +45E, -1 none): the
    /// counterpart, set on the rider.
    /// </summary>
    public short Mount = -1;

    /// <summary>
    /// Four general ability levels (record +450).
    /// </summary>
    public short[] OtherAbilities { get; } = new short[4];

    /// <summary>
    /// Sixteen per-effect resistances. Entry 13 is <see cref="Skill"/>.
    /// </summary>
    public short[] Resistances { get; } = new short[16];

    /// <summary>
    /// Entry 13 of Resistances, not a separate field: writing Skill changes that resistance, and
    /// clearing Resistances zeroes Skill.
    /// </summary>
    public short Skill
    {
        get => Resistances[13];
        set => Resistances[13] = value;
    }

    /// <summary>
    /// The other defensive state words: defense, armour class, shield
    /// value, quickness.
    /// </summary>
    public short Defense, ArmorClass, ShieldValue, Quickness;

    public short Might, Agility, ArmorBonus, DamageBonus, Fatigue, CorpseTurn;
    public int ExperienceValue;
    public byte Damagers;
    public short Strength, Accuracy;
    public byte BlowFlags;
    public short Composure;

    /// <summary>
    /// Pursuit's current goal, the remaining distance, and the latched
    /// target flag.
    /// </summary>
    public Vec3 WalkGoal;
    public int WalkDistance;
    public int TargetFlag;

    /// <summary>
    /// The queued via-point (record +198) and its width.
    /// </summary>
    public Vec3 Way;
    public float WayWidth;

    /// <summary>
    /// The last successful move target (record +1AC) and its radius.
    /// </summary>
    public Vec3 LastGoal;
    public float LastGoalRadius;

    /// <summary>
    /// The steering point (record +1B8) and its radius.
    /// </summary>
    public Vec3 PathGoal;
    public float GoalRadius;

    /// <summary>
    /// The check emitted for the current goal (record +1DC).
    /// </summary>
    public int PathWait;

    /// <summary>
    /// The destination the destination circuit steers toward (the
    /// radius bit of a move).
    /// </summary>
    public Vec3 RadiusDest;

    /// <summary>
    /// A touchdown snapshot. 0 is none.
    /// </summary>
    public Vec3 SteerPoint;

    public float RiseLimit;
    public int SinkClock;

    public float ShadowOffset;
    public int WeaponReach;
    public short AnimSeqBack;
    public short EnchantCount;
    public short MaxHitPoints;

    public NpcMind? Mind;

    public int NpcGreetRange;

    /// <summary>
    /// NPC BYE range (record +516): the chat radius used after the
    /// member has been addressed.
    /// </summary>
    public int NpcByeRange;

    public int NpcActionCount;
    public short Threat;
    public short Spot;
    public short Sneak;
    public short Level;
    public short HitPoints;
    public short MemberHitPoints;
    public short MemberMass;
    public byte EyeShutShown;
    public byte EyeOpenShown;
    public byte EyeParts;

    /// <summary>
    /// The talk vocal sequence (record +5DC).
    /// </summary>
    public WalkVoice? Voice;

    public int ThrownWord;
    public Vec3 ImpulseDirection;
    public float ImpulseSpeed;
    public int SinkTime;
    public int ExtraActionTime;
    public short InUse;
    public short DeathState;
    public short Sleight;
    public int Player;
    public byte PartyFollow;
    public float WaterY;
    public float Height;
    public ushort Action;
    public MoveFlags Flags;
    public MoveFlags2 Flags2;
    public short TemplateMass;
    public byte Group;
    public short NextInRadius;
    public float RadiusDistance;

    /// <summary>
    /// Bit 29 of AiFlags. Clear zeroes AiFlags, so a cleared creature can be targeted until the bit
    /// is set again.
    /// </summary>
    public bool CannotBeTargeted => (AiFlags & 0x2000_0000) != 0;

    public bool HasTemplate;

    /// <summary>
    /// The creature-type table entry; null elsewhere.
    /// </summary>
    public CreatureType? Type;

    /// <summary>
    /// The world yaw (the y of <see cref="Angles"/>).
    /// </summary>
    public float Angle
    {
        get => Angles.Y;
        // Copies Angles with only Y replaced, so pitch and roll are kept. The Orientation matrix
        // is left as it is.
        set => Angles = Angles with { Y = value };
    }

    /// <summary>
    /// The creature's forward axis: the orientation matrix's +Z row.
    /// </summary>
    public Vec3 Facing
    {
        // Row 2 of Orientation (M20..M22). Rows 0 and 1 play no part in Facing.
        get => new(Orientation.M20, Orientation.M21, Orientation.M22);
        set
        {
            // Copy the matrix, overwrite row 2 and store it back. Rows 0 and 1 keep their values,
            // and the new row is written as given, without normalising.
            var m = Orientation;
            m.M20 = value.X;
            m.M21 = value.Y;
            m.M22 = value.Z;
            Orientation = m;
        }
    }

    /// <summary>
    /// The weapon hand, held in <see cref="Gait"/>.
    /// </summary>
    public short AttackHand
    {
        // Same storage as Gait: setting the attack hand changes Gait, and the reverse.
        get => Gait;
        set => Gait = value;
    }

    /// <summary>
    /// The affliction words of the party member record this creature
    /// shares, so removing a member's afflictions writes through to
    /// the shared party record.
    /// </summary>
    public AfflictionWords MemberAfflictions { get; private set; } = new MemberStatusWords().Afflictions;

    /// <summary>
    /// After this call, MemberAfflictions is the record's own AfflictionWords instance, so changes
    /// made through this creature are seen by the party record. Until then it is a private set that
    /// no record sees.
    /// </summary>
    public void ShareMemberRecord(PartyMember record)
    {
        MemberAfflictions = record.StatusWords.Afflictions;
    }

    /// <summary>
    /// Clears every per-creature field to zero, null or none; the arrays
    /// are cleared in place.
    /// </summary>
    public void Clear()
    {
        Position = Angles = LastStep = WalkGoal = Way = LastGoal = PathGoal = RadiusDest = SteerPoint = ImpulseDirection = default;
        Orientation = default;
        FallStart = PathCost = WalkDistance
            = TargetFlag = PathWait = SinkClock
            = SummonWord258 = Air = AirMax = AirClock = AirDamage = 0;
        LockedTarget = Target = -1;
        ExperienceValue = ActionTime = ExtraActionTime = ThrownWord = CurrentSpell = CurrentItem = WeaponReach = NpcGreetRange = NpcByeRange = NpcActionCount = 0;
        Player = SinkTime = AiFlags = 0;
        WalkSpeed = MoveBudget = WayWidth = LastGoalRadius = GoalRadius = RiseLimit = ShadowOffset = WaterY = Height = ImpulseSpeed = RadiusDistance = 0f;
        ActionArg = Gait = AnimSeq = Kind = Species = FadePeriod = FadeClock = Breath = BreathMax = ActionTimer = LastBump = BumpCount = ActionAnimation = 0;
        Might = Agility = ArmorBonus = DamageBonus = Fatigue = CorpseTurn = Strength = Accuracy = Defense = ArmorClass = ShieldValue = 0;
        Quickness = Composure = AnimSeqBack = EnchantCount = MaxHitPoints = Sleight = DeathState = InUse = TemplateMass = NextInRadius = 0;
        Riding = Mount = -1;
        Threat = Spot = Sneak = Level = HitPoints = MemberHitPoints = MemberMass = 0;
        PhaseClock = 0;
        Action = 0;
        FadeMode = FadeLevel = FadeTarget = Status = Status2 = Damagers = BlowFlags = EyeShutShown = EyeOpenShown = EyeParts = PartyFollow = Group = 0;
        FadeDirection = 0;
        Flags = MoveFlags.None;
        Flags2 = MoveFlags2.None;
        HasTemplate = false;
        Type = null;
        Voice = null;
        Npc = null;
        Mind = null;
        Array.Clear(PathState);
        Afflictions.Clear(16);
        Array.Clear(Equipment);
        Array.Clear(LaterSequences);
        Array.Clear(EnchantTime);
        Array.Clear(NpcBusyFor);
        Array.Clear(NpcGreeted);
        Array.Clear(NpcWait);
        // Resets each row to default: By, Act, Argument, Resume and Extra become 0, and Talk
        // becomes null.
        Array.Clear(NpcActions);
        Array.Clear(NpcStock);
        Array.Clear(NpcPrices);
        Array.Clear(Loot);
        Array.Clear(EnchantKinds);
        Array.Clear(EnchantPower);
        Array.Clear(ManaTail);
        Array.Clear(OtherAbilities);
        Array.Clear(Resistances);
        // Drops the link made by ShareMemberRecord and installs a fresh unshared set. The
        // previously shared party record keeps its words; ShareMemberRecord must be called again
        // to relink.
        MemberAfflictions = new MemberStatusWords().Afflictions;
    }

    /// <summary>
    /// The NPC facts (null on non-NPC objects).
    /// </summary>
    public NpcFacts? Npc;
}

/// <summary>
/// The -1 default applies only when the constructor runs. default(NpcFacts), or an element of a
/// freshly allocated NpcFacts array, has TalkingTo 0.
/// </summary>
public readonly record struct NpcFacts(sbyte TalkingTo = -1, int BusyTime = 0);

/// <summary>
/// One NPC-activity row: the BY, action and argument words, the resume
/// word, the extra/distance word and the talk table.
/// </summary>
public readonly record struct NpcAction(short By, short Act, short Argument)
{
    /// <summary>
    /// Init-only: change a row with a with-expression and write the new row back into the array.
    /// </summary>
    public short Resume { get; init; }
    public short Extra { get; init; }
    /// <summary>
    /// Record struct equality compares this array by reference, so two rows with equal bytes in
    /// separate arrays are not equal.
    /// </summary>
    public byte[]? Talk { get; init; }
}
