/*
 * Four floats per wave: Rest, Amplitude, and speeds along X and Z.
 */
namespace QUAVIRA.HostApi;

public readonly record struct SceneWave(float Rest, float Amplitude, float SpeedX, float SpeedZ);
