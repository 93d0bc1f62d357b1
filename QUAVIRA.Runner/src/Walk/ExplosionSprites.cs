using QUAVIRA.Core.SpellAnimation;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Walk;

/// <summary>An effect drawn as one large picture at the effect's own frame. The static charges sit at the effect itself,
/// and the explosions and bursts are lifted above where the effect was cast.</summary>
public static class ExplosionSprites
{
	/// <summary>Up out of the ground the effect was cast on.</summary>
	private const float Lift = 256f;

	/// <summary>The picture is shown this far each way of its centre.</summary>
	private const float HalfSize = 1024f;

	/// <summary>Whether the effect has a look here.</summary>
	public static bool Draws(Effect e) => LookOf(e) is not null;

	public static SceneSprite? Of(Effect e, IEffectSeams seams)
	{
		// Drawings with no look give no sprite.
		if (LookOf(e) is not var (item, lift, half, blend)) return null;
		int frames = seams.FrameCount(item);
		// A picture with no frames gives no sprite. This also keeps the modulo by frames from
		// dividing by zero.
		if (frames <= 0) return null;
		return new SceneSprite(
			new SceneVec3(e.Position.X, e.Position.Y + lift, e.Position.Z),
			item, e.Frame % frames, half * 2f, half * 2f, blend, 1f, SceneSpriteShape.Square, default, 0f);
	}

	/// <summary>
	/// Kind 76 is drawn at full size and laid in normally. Other dragon impacts use picture 55 at
	/// 1300 across, laid in additively.
	/// </summary>
	private static Look? LookOf(Effect e) => e.Drawing switch
	{
		EffectDrawing.FLExplosionDraw => new Look(34, 0f, HalfSize, SceneSpriteBlend.Opaque),
		EffectDrawing.ERExplosionDraw => new Look(15, 0f, HalfSize, SceneSpriteBlend.Opaque),
		EffectDrawing.FBExplosionDraw or EffectDrawing.StarExplosionDraw or EffectDrawing.RockStormExpDraw or EffectDrawing.IceStormExpDraw
				=> new Look(ItemOf(e.Drawing), Lift, HalfSize, SceneSpriteBlend.IndexWeighted),
		EffectDrawing.BloodBathExpDraw => e.Kind == 76
			? new Look(54, Lift, HalfSize, SceneSpriteBlend.Opaque)
			: new Look(55, Lift, 650f, SceneSpriteBlend.IndexWeighted),
		_ => null,
	};

	/// <summary>
	/// The fireball and star explosions share picture 51.
	/// </summary>
	private static int ItemOf(EffectDrawing drawing) => drawing switch
	{
		EffectDrawing.RockStormExpDraw => 52,
		EffectDrawing.IceStormExpDraw => 53,
		_ => 51,
	};

	/// <summary>The picture, how high above where the effect was cast, how far each way it is shown, and how it is laid in.</summary>
	private readonly record struct Look(int Item, float Lift, float HalfSize, SceneSpriteBlend Blend);
}
