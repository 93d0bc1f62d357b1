namespace QUAVIRA.Core.Frame;

/// <summary>
/// The snapshot the world publishes each frame: what it decided the screen shall show.
/// The five flat fields - area, underwater, wave phase, sky, tolls - are the world's
/// own render inputs. <see cref="Target"/> is the cursor the world picked under the
/// mouse.
/// </summary>
public readonly record struct WorldFramePublished(int CameraArea,
    bool Underwater, int WavePhase, int SkyType, int Tolls, uint Target);
