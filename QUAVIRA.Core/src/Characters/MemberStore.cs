using System.Runtime.InteropServices;
using System.Text;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Characters;

/// <summary>
/// One party member.
/// </summary>
public sealed class PartyMember
{
    /// <summary>AbilityCount.</summary>
    public const int AbilityCount = 8;
    /// <summary>SkillCount.</summary>
    public const int SkillCount = 33;
    /// <summary>TraitWordCount.</summary>
    public const int TraitWordCount = 3;
    private const int FirstLevelPoints = 100;
    /// <summary>
    /// Enlightenment adds this many levels, and only to skills with nonzero points.
    /// </summary>
    private const int SkillBonusLevels = 2;

    // Abilities
    /// <summary>Abilities.</summary>
    public short[] Abilities { get; } = new short[AbilityCount];
    /// <summary>Race.</summary>
    public short Race;
    /// <summary>Sex.</summary>
    public short Sex;
    /// <summary>Class.</summary>
    public short ClassCode;
    /// <summary>Body size.</summary>
    public short BodySize;
    /// <summary>Fight jump state.</summary>
    public byte FightJumpState;
    /// <summary>Portrait.</summary>
    public short Portrait;
    /// <summary>SkillPoints.</summary>
    public short[] SkillPoints { get; } = new short[SkillCount];
    /// <summary>TraitWords.</summary>
    public uint[] TraitWords { get; } = new uint[TraitWordCount];

    // Inventory
    /// <summary>Items.</summary>
    public const int ItemCount = 78;
    public const int ReadyCount = 5;
    /// <summary>Items.</summary>
    public InventoryItem[] Items { get; } = Enumerable.Range(0, ItemCount).Select(_ => new InventoryItem()).ToArray();
    /// <summary>Ready.</summary>
    public short[] Ready { get; } = new short[ReadyCount];

    // Status words, and the fatigue and willpower stores that sit with them
    public short Willpower;
    public short FatigueLimit;
    public short WisdomTest;
    public short Petrified;
    public short Fatigue;

    public int FinalBlows;
    public int NpcKills;
    /// <summary>MemberKills.</summary>
    public int MemberKills;
    /// <summary>Assists.</summary>
    public int Assists;
    /// <summary>Count flags.</summary>
    public byte CountFlags;
    /// <summary>Kills.</summary>
    public int Kills;
    /// <summary>Deed flags.</summary>
    public byte DeedFlags;
    /// <summary>Spell deed flags.</summary>
    public byte SpellDeedFlags;
    /// <summary>Special deed flags.</summary>
    public byte SpecialDeedFlags;
    /// <summary>Level.</summary>
    public short Level;
    /// <summary>RoleCount.</summary>
    public const int RoleCount = 15;
    /// <summary>Role levels.</summary>
    public byte[] RoleLevels { get; } = new byte[RoleCount];
    /// <summary>QuestFlags.</summary>
    public byte[] QuestFlags { get; } = new byte[256];
    /// <summary>Capacity.</summary>
    public short Capacity;
    /// <summary>Carried.</summary>
    public short Carried;
    /// <summary>Player.</summary>
    public int Player;
    /// <summary>Words.</summary>
    public List<short> Words { get; } = new();
    /// <summary>MostWords.</summary>
    public const int MostWords = 720;
    /// <summary>Experience.</summary>
    public int Experience;
    /// <summary>NextLevelExperience.</summary>
    public int NextLevelExperience;
    /// <summary>RampTime.</summary>
    public int RampTime;
    /// <summary>Stamina.</summary>
    public int Stamina;
    /// <summary>TrainingsTaken.</summary>
    public uint TrainingsTaken;
    /// <summary>GuildRankBytes.</summary>
    public const int GuildRankBytes = 8;
    /// <summary>ShopGuilds.</summary>
    public const int ShopGuilds = 5;
    /// <summary>GuildRanks.</summary>
    public byte[] GuildRanks { get; } = new byte[GuildRankBytes];
    /// <summary>GuildPurchases.</summary>
    public int[] GuildPurchases { get; } = new int[ShopGuilds];
    /// <summary>RoleMarks.</summary>
    public sbyte[] RoleMarks { get; } = new sbyte[RoleCount];
    /// <summary>RoleLock.</summary>
    public short RoleLock;
    /// <summary>MostResistances.</summary>
    public const int ResistanceCount = 16;
    /// <summary>NameBytes.</summary>
    public const int NameBytes = 16;
    /// <summary>Name.</summary>
    public byte[] Name { get; } = new byte[NameBytes];
    /// <summary>BaseResistances.</summary>
    public short[] BaseResistances { get; } = new short[ResistanceCount];
    /// <summary>Resistances.</summary>
    public short[] Resistances { get; } = new short[ResistanceCount];
    /// <summary>Readied</summary>
    public InventoryItem BeforeItems { get; } = new InventoryItem();

    /// <summary>SpellWordsPerSchool.</summary>
    public const int SpellWordsPerSchool = 7;
    /// <summary>SpellWords.</summary>
    public const int SpellWords = 43;
    /// <summary>SpellsKnown.</summary>
    public uint[] SpellsKnown { get; } = new uint[SpellWords];
    /// <summary>Mana.</summary>
    public ManaWords Mana => StatusWords.Mana;
    /// <summary>MaxMana.</summary>
    public short[] MaxMana { get; } = new short[6];
    /// <summary>The seventeen status words - sixteen afflictions and the school halves.</summary>
    public MemberStatusWords StatusWords { get; } = new();

    /// <summary>NpcCount.</summary>
    public const int NpcCount = 160;
    /// <summary>NpcRegisterCount.</summary>
    public const int NpcRegisterCount = 192;
    /// <summary>Attitudes.</summary>
    public sbyte[] Attitudes { get; } = new sbyte[NpcCount];
    /// <summary>NpcRegisters.</summary>
    public uint[] NpcRegisters { get; } = new uint[NpcRegisterCount];

    // Body, ratings, gold and roster
    /// <summary>Gold.</summary>
    public int Gold;
    /// <summary>Alignment.</summary>
    public short Alignment;
    /// <summary>BodyWeight.</summary>
    public short BodyWeight;
    /// <summary>HitRating.</summary>
    public short HitRating;
    /// <summary>ParryRating.</summary>
    public short ParryRating;
    /// <summary>ArmorClass.</summary>
    public short ArmorClass;
    /// <summary>ShieldRating.</summary>
    public short ShieldRating;
    /// <summary>ArmorClassFine.</summary>
    public int ArmorClassFine;
    /// <summary>RosterSlot.</summary>
    public int RosterSlot;
    /// <summary>SecondAlignment.</summary>
    public short SecondAlignment;
    /// <summary>Age.</summary>
    public int Age;
    /// <summary>LevelMark.</summary>
    public short LevelMark;
    /// <summary>ModelPicture.</summary>
    public short ModelPicture;
    /// <summary>PortraitChoice.</summary>
    public short PortraitChoice;
    /// <summary>Likeness.</summary>
    public byte Likeness;
    /// <summary>LikenessMark.</summary>
    public byte LikenessMark;
    /// <summary>RoleLock2.</summary>
    public short RoleLock2;
    /// <summary>ModelScale.</summary>
    public int ModelScale;
    /// <summary>HeadItemFlags.</summary>
    public byte HeadItemFlags;
    /// <summary>BlankMark.</summary>
    public byte BlankMark;
    /// <summary>HomeTown.</summary>
    public int HomeTown;
    /// <summary>Dword2768.</summary>
    public int Dword2768;
    /// <summary>HallGold.</summary>
    public int HallGold;
    /// <summary>MaxHitPoints.</summary>
    public short MaxHitPoints;
    /// <summary>HitPoints.</summary>
    public short HitPoints;
    /// <summary>Group.</summary>
    public byte Group;
    /// <summary>UseListKind.</summary>
    public byte UseListKind;
    /// <summary>UseListKindOffset.</summary>
    public const int UseListKindOffset = 10079;
    /// <summary>BareCounter.</summary>
    public int BareCounter;

    /// <summary>NameText.</summary>
    public string NameText
    {
        get
        {
            // The name ends at the first zero byte. A full 16 bytes with no zero is read whole,
            // one Latin-1 character per byte.
            var length = Array.IndexOf(Name, (byte)0);
            return Encoding.Latin1.GetString(Name, 0, length < 0 ? Name.Length : length);
        }
    }

    /// <summary>The item in a slot; slot -1 is the before-items slot.</summary>
    public InventoryItem ItemAt(int slot) => slot == -1 ? BeforeItems : Items[slot];
    /// <summary>The item id in a slot.</summary>
    public short ItemIdAt(int slot) => ItemAt(slot).Id;
    /// <summary>The score an ability check tests.</summary>
    public short Score(Ability ability) => Abilities[(int)ability];
    /// <summary>Whether the member knows a trait.</summary>
    public bool HasTrait(Trait trait) => (TraitWords[(int)trait >> 5] & (1u << ((int)trait & 31))) != 0;

    /// <summary>The level in a skill; a trained skill gains two levels with Enlightenment.</summary>
    public int SkillLevel(Skill skill)
    {
        var points = SkillPoints[(int)skill];
        var level = LevelFromPoints(points);
        // Any nonzero points earn the bonus, even below the first threshold. For example, 50
        // points give level 0 + 2 = 2 with Enlightenment.
        if (points == 0 || !HasTrait(Trait.Enlightenment)) return level;
        return level + SkillBonusLevels;
    }

    /// <summary>Skill level from points without the Enlightenment bonus.</summary>
    public int BaseSkillLevel(int skill) => LevelFromPoints(SkillPoints[skill]);

    /// <summary>100, 150, 225, 337, 505,... - each level needs half as much again, truncated.</summary>
    private static int LevelFromPoints(int points)
    {
        // The thresholds are cumulative: 100, 250, 475, 812 points for levels 1 to 4. For example,
        // 300 points is 100 + 150 with 50 left over, which gives level 2. Zero or negative points
        // give 0.
        var level = 0;
        var needed = FirstLevelPoints;
        if (points >= needed)
            do
            {
                points -= needed;
                // Integer division truncates each step, so 225 is followed by 337, not 337.5.
                needed = needed * 3 / 2;
                level++;
            } while (points >= needed);
        return level;
    }
}

/// <summary>The party's member seats.</summary>
public sealed class Party
{
    /// <summary>Members in the game's fixed order.</summary>
    public const int Size = 6;
    /// <summary>
    /// Seats start null until assigned, and the indexer throws outside 0 to 5.
    /// </summary>
    private readonly PartyMember[] _members = new PartyMember[Size];

    /// <summary>The member in a seat.</summary>
    public PartyMember this[int slot] { get => _members[slot]; set => _members[slot] = value; }
    /// <summary>Words past records.</summary>
    public uint[] WordsPastRecords { get; } = new uint[3];
}

/// <summary>Rest progress: the per-school mana fractions, the time and the minute.</summary>
public sealed class RestState
{
    /// <summary>ManaFraction.</summary>
    public float[] ManaFraction { get; } = new float[6];
    /// <summary>Time.</summary>
    public int Time;
    /// <summary>Minute.</summary>
    public int Minute;
}
