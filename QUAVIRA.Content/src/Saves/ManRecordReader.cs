namespace QUAVIRA.Content.Saves;

/// <summary>A live figure's working record out of a save, 302 bytes.</summary>
public static class ManRecordReader
{
   /// <summary>
   /// The last field, AirClock, ends at 298 + 4 = 302.
   /// </summary>
   public const int Bytes = 302;
   /// <summary>
   /// The fourteen four-byte affliction times run from 20 to 76.
   /// </summary>
   private const int Afflictions = 14;
   private const int EnchantTimes = 16;
   /// <summary>
   /// The three later sequence words fill 254..260, right up to RiseLimit.
   /// </summary>
   private const int LaterSequenceCount = 3;
   private const int HitPoints = 0;
   private const int MaxHitPoints = 2;
   private const int Fatigue = 4;
   private const int Accuracy = 6;
   private const int Defense = 8;
   private const int ArmorClass = 10;
   private const int ShieldValue = 12;
   private const int DeathState = 14;
   private const int ActionTime = 16;
   private const int Affliction = 20;
   private const int EnchantCount = 88;
   private const int EnchantTime = 154;
   private const int Might = 218;
   private const int Agility = 220;
   private const int ArmorBonus = 222;
   private const int DamageBonus = 224;
   private const int Threat = 226;
   private const int Quickness = 228;
   private const int Status = 230;
   private const int Status2 = 231;
   private const int BlowFlags = 232;
   private const int Action = 234;
   private const int ActionArg = 236;
   private const int Gait = 238;
   private const int ActionAnimation = 240;
   private const int PhaseClock = 242;
   private const int ObjectFrame = 246;
   private const int AnimSeq = 250;
   private const int AnimSeqBack = 252;
   private const int LaterSequences = 254;
   private const int RiseLimit = 260;
   private const int SinkClock = 264;
   private const int FallStart = 268;
   private const int CorpseTurn = 272;
   private const int MoveBudget = 274;
   private const int FadeMode = 278;
   private const int FadeLevel = 279;
   private const int FadeDirection = 280;
   private const int FadeTarget = 281;
   private const int FadePeriod = 282;
   private const int FadeClock = 284;
   private const int Breath = 286;
   private const int BreathMax = 288;
   private const int Air = 290;
   private const int AirMax = 294;
   private const int AirClock = 298;

   /// <summary>
   /// Every helper seeks to an absolute offset before reading. The order of the reads below need
   /// not follow the byte layout.
   /// </summary>
   public static SavedManRecord Parse(ReadOnlyMemory<byte> record, string what)
   {
      var reader = new ByteReader(record, what);
      short Word(int at) { reader.Seek(at); return reader.ReadInt16(); }
      int Time(int at) { reader.Seek(at); return reader.ReadInt32(); }
      float Float(int at) { reader.Seek(at); return reader.ReadSingle(); }
      byte Byte(int at) { reader.Seek(at); return reader.ReadByte(); }
      // Count four-byte values at stride 4. Afflictions reads 20, 24, ... 72.
      int[] Times(int at, int count) => Enumerable.Range(0, count).Select(i => Time(at + i * 4)).ToArray();
      // Count two-byte values at stride 2. LaterSequences reads 254, 256 and 258.
      short[] Shorts(int at, int count) => Enumerable.Range(0, count).Select(i => Word(at + i * 2)).ToArray();
      var fight = new SavedManFight(
         Fatigue: Word(Fatigue),
         Accuracy: Word(Accuracy),
         Defense: Word(Defense),
         ArmorClass: Word(ArmorClass),
         ShieldValue: Word(ShieldValue),
         ActionTime: Time(ActionTime),
         Might: Word(Might),
         Agility: Word(Agility),
         ArmorBonus: Word(ArmorBonus),
         DamageBonus: Word(DamageBonus),
         Threat: Word(Threat),
         Quickness: Word(Quickness),
         Status: Byte(Status),
         Status2: Byte(Status2),
         BlowFlags: Byte(BlowFlags),
         ActionAnimation: Word(ActionAnimation),
         LaterSequences: Shorts(LaterSequences, LaterSequenceCount),
         CorpseTurn: Word(CorpseTurn));
      // The casts reinterpret bits: a stored -1 gives Action 65535. PhaseClock reads the same way
      // as an unsigned value. A FadeDirection byte of 255 gives -1.
      return new SavedManRecord(
         HitPoints: Word(HitPoints),
         MaxHitPoints: Word(MaxHitPoints),
         DeathState: Word(DeathState),
         Afflictions: Times(Affliction, Afflictions),
         Action: (ushort)Word(Action),
         ActionArg: Word(ActionArg),
         Gait: Word(Gait),
         PhaseClock: (uint)Time(PhaseClock),
         ObjectFrame: Time(ObjectFrame),
         AnimSeq: Word(AnimSeq),
         AnimSeqBack: Word(AnimSeqBack),
         RiseLimit: Float(RiseLimit),
         SinkClock: Time(SinkClock),
         FallStart: Time(FallStart),
         MoveBudget: Float(MoveBudget),
         EnchantCount: Word(EnchantCount),
         EnchantTime: Times(EnchantTime, EnchantTimes),
         FadeMode: Byte(FadeMode),
         FadeLevel: Byte(FadeLevel),
         FadeDirection: (sbyte)Byte(FadeDirection),
         FadeTarget: Byte(FadeTarget),
         FadePeriod: Word(FadePeriod),
         FadeClock: Word(FadeClock),
         Air: Time(Air),
         AirMax: Time(AirMax),
         AirClock: Time(AirClock))
      {
         Fight = fight,
         Breath = Word(Breath),
         BreathMax = Word(BreathMax),
      };
   }
}
