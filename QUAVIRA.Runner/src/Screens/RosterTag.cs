/*
 * Pairs a member number with a RosterHint as one immutable value.
 */
using QUAVIRA.Core.Interface;

namespace QUAVIRA.Runner.Screens;

public readonly record struct RosterTag(int Member, RosterHint Hint);
