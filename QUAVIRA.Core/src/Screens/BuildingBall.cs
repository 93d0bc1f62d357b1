namespace QUAVIRA.Core.Screens;

/// One ball of a building's ring: its place, the operation it starts and its text.
public sealed record BuildingBall(int Number, int Operation, string Text);
