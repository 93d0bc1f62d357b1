namespace QUAVIRA.Core.Missiles;

/// <summary>Everything a launch hands to <see cref="MissileFlight.Launch"/>, in the same order.</summary>
public readonly record struct MissileLaunch(int Shooter, int Target, int ObjectKind,
    MissileBody? Held, byte Stage, Vec3 From, short LaunchWord, float Speed, bool Tracking,
    Fight.BlowLanding.MissileHit Hit);
