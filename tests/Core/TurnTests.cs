using QUAVIRA.Core;
using QUAVIRA.Core.Camera;
using QUAVIRA.Core.Particles;
using QUAVIRA.Core.Physics;
using Xunit;

namespace QUAVIRA.Tests.Core;

/// <summary>The angle tables (1024 steps to the turn) and the turns built on them.</summary>
public class TurnTests
{
    private static readonly TrigTables Trig = TrigTables.Game;

    [Fact]
    public void The_tables_read_a_quarter_turn_at_256_and_wrap_any_angle()
    {
        Assert.Equal(1f, Trig.Sine(256));
        Assert.Equal(-1f, Trig.Cosine(512));
        Assert.Equal(Trig.Sine(1014), Trig.Sine(-10));
        Assert.Equal(Trig.Cosine(6), Trig.Cosine(1030));
    }

    [Fact]
    public void Heading_then_roll_then_pitch_come_back_out_of_the_matrix_as_the_same_angles()
    {
        // The order every caller builds a body's turn in: heading about Y, roll about Z, pitch
        // about X.
        Mat3 m = Trig.TurnX(Trig.TurnZ(Trig.TurnY(Mat3.Identity, 100), 20), 40);
        (float pitch, float heading, float roll) = ModelAttachments.Rotations(m);
        const double Step = Math.PI / 512;
        Assert.Equal(40 * Step, pitch, 4);
        Assert.Equal(100 * Step, heading, 4);
        Assert.Equal(20 * Step, roll, 4);
    }

    [Fact]
    public void A_point_ahead_of_the_camera_has_its_distance_as_depth()
    {
        Mat3 turn = Trig.TurnX(Trig.TurnY(Mat3.Identity, 256), 0);
        var camera = new CameraState { Position = new Vec3(100f, 50f, 200f), Orientation = turn, View = turn.Transposed() };
        // Facing +X, a point 1000 along X is 1000 deep; one off to the side is not deeper.
        Assert.Equal(1000f, ParticleTrails.Depth(new Vec3(1100f, 50f, 200f), camera), 3);
        Assert.Equal(0f, ParticleTrails.Depth(new Vec3(100f, 50f, 1200f), camera), 3);
    }
}
