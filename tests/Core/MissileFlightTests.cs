using System.Reflection;
using QUAVIRA.Core;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Missiles;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;
using Xunit;

namespace QUAVIRA.Tests.Core;

/// <summary>A missile's flight frame by frame, over a world where nothing is in the way.</summary>
public class MissileFlightTests
{
    [Fact]
    public void A_shot_still_short_of_its_aim_keeps_flying()
    {
        var table = new CreatureTable();
        var world = new ObjectWorld();
        var random = new GameRandom(12345u);
        var seams = Seams.Of<IMissileSeams>();
        var flight = new MissileFlight(new MissileTable(), table, world, [], random, TrigTables.Game,
            new ModelSweep(table, world, random, seams), true, seams);
        // Shooter 6 aims at creature 7, 1000 units ahead along Z.
        var m = new Missile
        {
            Body = new MissileBody(new WorldObject()), Shooter = 6, Target = 7, Active = true,
            Direction = new Vec3(0f, 0f, 1f), AimPlane = 1000f, Speed = 2f,
        };

        flight.Move(m, 0f, 16);

        Assert.Equal(MissileEnd.Flying, m.End);
    }

    /// <summary>Every call gives its type's default, and an interface-typed result is such a stand-in too.</summary>
    public class Seams : DispatchProxy
    {
        public static T Of<T>() where T : class => Create<T, Seams>();

        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.ReturnType.IsInterface
                ? typeof(Seams).GetMethod(nameof(Of))!.MakeGenericMethod(method.ReturnType).Invoke(null, null)
                : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }
}
