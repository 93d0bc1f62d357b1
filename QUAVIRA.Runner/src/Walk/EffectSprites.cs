using QUAVIRA.Core;
using QUAVIRA.Core.Camera;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Particles;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.SpellAnimation;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Walk;

/// <summary>The effects put on the screen as sprites: the trails of particles, the bubbles and the explosions.</summary>
public static class EffectSprites
{
	/// <summary>
	/// Trail sprites move 1024 units against the camera's turned +Z axis. Points nearer than depth
	/// 5 are dropped.
	/// </summary>
	private const float PullTowardCamera = 1024f, NearLimit = 5f;
	private const int JitterSteps = 8;

	/// <summary>Whether the effect is drawn as sprites rather than as a model.</summary>
	public static bool Draws(Effect e) => e.Drawing == EffectDrawing.BubblesDraw || ExplosionSprites.Draws(e) || EffectHalfSprites.Draws(e);

	/// <summary>The sprites of the effects: the particle trails, the bubbles, the explosions, the effect halves, the storms
	/// and the particles.</summary>
	public static List<SceneSprite> Of(WalkEffects effects, CameraState camera)
	{
		var sprites = new List<SceneSprite>();
		var context = EffectDrawContext.Of(effects);
		AddTrails(sprites, effects, camera);
		for (int slot = 0; slot < 32; slot++)
		{
			Effect? e = effects.Table[slot];
			if (e is null) continue;
			// Extra indexes the 32 bubble sets, so values outside 0 to 31 are passed over.
			if (e.Animation == EffectAnimation.Bubbles && e.Extra is >= 0 and < 32)
				AddBubbles(sprites, effects.Table.Bubbles[e.Extra]);
			if (ExplosionSprites.Of(e, effects.Seams) is { } explosion) sprites.Add(explosion);
			EffectHalfSprites.AddTo(sprites, slot, e, effects.Seams, camera, context);
		}
		StormSprites.AddTo(sprites, effects.Table, effects.Seams);
		ParticleSprites.AddTo(sprites, effects);
		return sprites;
	}

	/// <summary>The flying trails: for each set still alive, a share of its points by its age, each one a sprite of a
	/// jittered size, pulled toward the camera. Points whose depth is below the near limit are passed over.</summary>
	private static void AddTrails(List<SceneSprite> sprites, WalkEffects effects, CameraState camera)
	{
		Vec3 toward = ModelAttachments.Turned(new Vec3(0f, 0f, 1f), camera.Orientation);
		for (int slot = 0; slot < 8; slot++)
		{
			ParticleTrail trail = effects.Trails.All[slot];
			int pictures = effects.Seams.FrameCount(trail.Pictures);
			// Only look 3 is drawn. A picture count of 0 or less is skipped, which also keeps the
			// modulo below from dividing by zero.
			if (!trail.InUse || trail.Look != 3 || pictures <= 0) continue;
			// Only sets that are drawn advance this offset, so each shown set starts one picture
			// further on.
			int first = 0;
			for (int set = 0; set < trail.SetCount; set++)
			{
				TrailSet s = trail.Sets[set];
				if (s.Age == 0) continue;
				// Example: 20 points over 4 sets at age 1 shows 15, and at age 4 shows none. An
				// age above the set count gives a negative count and draws nothing.
				int shown = (int)(trail.PointCount * ((double)(trail.SetCount - s.Age) / trail.SetCount));
				int frame = (first + trail.PictureFrame) % pictures;
				for (int point = 0; point < shown; point++)
				{
					// Written as a negated comparison so that a NaN depth is skipped too.
					if (!(ParticleTrails.Depth(s.Points[point], camera) >= NearLimit)) continue;
					Vec3 at = s.Points[point];
					// Jitter 1 to 8 scales the size from a quarter to twice SpriteSize: with 16,
					// from 4 to 32.
					float size = trail.SpriteSize * Jitter(slot, set, point) / JitterSteps * 2f;
					sprites.Add(new SceneSprite(
						new SceneVec3(at.X - toward.X * PullTowardCamera, at.Y - toward.Y * PullTowardCamera, at.Z - toward.Z * PullTowardCamera),
						trail.Pictures, frame, size, size, SceneSpriteBlend.IndexWeighted, 1f, SceneSpriteShape.Square, default, 0f));
				}
				first++;
			}
		}
	}

	/// <summary>1 to 8 by a hash of the slot, set and point, so the same point has the same size every frame.</summary>
	private static int Jitter(int slot, int set, int point) => 1 + (int)(SpriteHash.Of(slot, set, point) % JitterSteps);

	private static void AddBubbles(List<SceneSprite> sprites, BubbleSet set)
	{
		for (int slot = 0; slot < 32; slot++)
		{
			if (set.Alive[slot] == 0) continue;
			Vec3 at = set.Places[slot];
			// The stored size is doubled to give the full width. Picture -1 draws the bubble with
			// no picture.
			float size = set.Size[slot] * 2f;
			sprites.Add(new SceneSprite(new SceneVec3(at.X, at.Y, at.Z), -1, 0, size, size, SceneSpriteBlend.Opaque, 1f, SceneSpriteShape.Square, default, 0f));
		}
	}
}
