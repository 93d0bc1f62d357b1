/*
 * Carries one frame's inputs into Simulation, which reads them through in parameters.
 */
namespace QUAVIRA.Core.Frame;

/// <summary>Everything one frame of the world reads from the frame's input.</summary>
public readonly record struct WorldFrameInput
{
    public WorldFrameInput(int FrameMs, float FrameSeconds, uint Pick, int Steered, NetRole Net, bool SoundsOff)
    {
        this.FrameMs = FrameMs;
        this.FrameSeconds = FrameSeconds;
        this.Pick = Pick;
        this.Steered = Steered;
        this.Net = Net;
        this.SoundsOff = SoundsOff;
    }

    public int FrameMs { get; init; }
    public float FrameSeconds { get; init; }

    /// <summary>
    /// Sent through PickAtCheckTarget to CheckTarget, where a zero result means nothing is picked.
    /// </summary>
    public uint Pick { get; init; }

    public int Steered { get; init; }

    /// <summary>
    /// Its Authority gates the host-only encounter, physics, attack and purge steps.
    /// </summary>
    public NetRole Net { get; init; }

    /// <summary>
    /// When set, Step skips the sound listener update.
    /// </summary>
    public bool SoundsOff { get; init; }

    public void Deconstruct(out int FrameMs, out float FrameSeconds, out uint Pick, out int Steered, out NetRole Net, out bool SoundsOff)
    {
        FrameMs = this.FrameMs;
        FrameSeconds = this.FrameSeconds;
        Pick = this.Pick;
        Steered = this.Steered;
        Net = this.Net;
        SoundsOff = this.SoundsOff;
    }
}
