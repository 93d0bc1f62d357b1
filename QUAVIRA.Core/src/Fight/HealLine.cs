namespace QUAVIRA.Core.Fight;

/// <summary>The healing verdicts' interface lines (both calls reach the network layer: MESS_MEMBER_SPEAKS on
/// 1031/1077 with the subject member's uid, MESS_NPC_SPEAKS on 1147/1325 without — the same indexed
/// ack-table storages, one writer per (code, field) class across interface.cpp/SPEAKING.CPP).</summary>
public enum HealLine { None, CannotHeal, Healed, VampireHealed }
