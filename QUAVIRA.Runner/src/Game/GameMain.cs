using QUAVIRA.HostApi;

namespace QUAVIRA.Game;

/// <summary>
/// A game's whole run: it starts on the first input and hands out each frame through the
/// exchange, which gives back the next input; returning ends the game.
/// </summary>
public delegate void GameMain(FrameInput first, IFrameExchange exchange);
