using QUAVIRA.Core;
using QUAVIRA.Core.SpellAnimation;

namespace QUAVIRA.Runner.Walk;

public static class EffectPieces
{
	public const int PiecesPerSlot = 34;
	public const int SlotsDrawn = 64;
	private const int RavenStep = 3;

	/// <summary>The live effects as model pieces: in each effect slot its body as part 0, drawn in its look (the burn
	/// collapse's model while it collapses), and its own model as part 1; then the storms.</summary>
	public static IReadOnlyList<EffectPiece> Pieces(QUAVIRA.Core.Composition.WalkEffects effects)
	{
		var pieces = new List<EffectPiece>();
		var seams = effects.Seams;
		for (int slot = 0; slot < 32; slot++)
		{
			if (effects.Table[slot] is not { } e) continue;
			// A body the seams never registered, or a hidden one, draws nothing.
			if (e.Body is { Visible: not 0 } body && seams.Bodies.TryGetValue(body, out var look)
				&& (look.Collapsing ? EffectModels.BurnCollapse : EffectModels.Files.GetValueOrDefault(look.Model)) is { } file)
				pieces.Add(new EffectPiece(slot, 0, file, body.Position, body.Orientation, body.Frame, look.SeeThrough,
					WalkScene.Phases(body)));
			if (e.Model is { } model && seams.Models.TryGetValue(model.Handle, out var kind)
				&& EffectModels.Files.TryGetValue(kind, out var modelFile))
				pieces.Add(new EffectPiece(slot, 1, modelFile, model.Position, model.Orientation, model.Frame));
		}
		AddStorms(pieces, effects.Table, seams.StormTicks, (kind, second) => seams.ModelFrames(kind, second), seams.TextureFrames);
		return pieces;
	}

	/// <summary>The live storms become model pieces. A moving storm gives one piece for each of its drawn pieces, and a still
	/// one gives only its first. A model with swapped axes has its side and forward axes turned about.</summary>
	private static void AddStorms(List<EffectPiece> pieces, EffectTable table, long ticks,
		Func<EffectModelKind, bool, (int First, int Last)> frames, IReadOnlyDictionary<EffectModelKind, IReadOnlyList<int>> textureFrames)
	{
		// Storm pieces are keyed 32 plus the slot, so the 32 storm slots take keys 32 to 63,
		// inside SlotsDrawn.
		for (int slot = 0; slot < 32; slot++)
		{
			StormRecord record = table.Storms[slot];
			if (record.InUse == 0) continue;
			// A kind not listed in StormModel gives null, and that storm draws nothing.
			if (StormModel(record.Kind) is not var (kind, file, swapped, moving)) continue;
			(int frame, ulong phases) = Animated(kind, ticks, frames, textureFrames);
			// Negating both side and forward is a half turn about up: two flipped rows keep the
			// determinant's sign, so the model is not mirrored.
			float axial = swapped ? -1f : 1f;
			var orientation = new Mat3(
				axial * record.Side.X, axial * record.Side.Y, axial * record.Side.Z,
				record.Up.X, record.Up.Y, record.Up.Z,
				axial * record.Forward.X, axial * record.Forward.Y, axial * record.Forward.Z);
			int pieceCount = moving ? 32 : 1;
			for (int piece = 0; piece < pieceCount; piece++)
			{
				// Bit 0 of a piece's flags marks it as drawn; the other pieces are passed over.
				if ((record.Pieces[piece].Flags & 1) == 0) continue;
				pieces.Add(new EffectPiece(32 + slot, piece, file, record.Pieces[piece].Position, orientation, frame, 0, phases));
			}
		}
	}

	private static (EffectModelKind? Kind, string File, bool SwappedAxes, bool Moving)? StormModel(int kind) => kind switch
	{
		61 => (EffectModelKind.FireStorm, "models/efx/fireball.mdl", false, true),
		62 => (EffectModelKind.RockStorm, "models/efx/meteor.mdl", true, true),
		63 => (EffectModelKind.IceStorm, "models/efx/iceball.mdl", true, true),
		0 => (EffectModelKind.FireStorm, "models/efx/fireball.mdl", false, false),
		73 => (EffectModelKind.IceStorm, "models/efx/iceball.mdl", true, false),
		74 => (EffectModelKind.RockStorm, "models/efx/meteor.mdl", true, false),
		77 => (null, "models/efx/viper.mdl", false, false),
		8 => (EffectModelKind.IceRaven, "models/efx/gfdrag.mdl", false, false),
		_ => null,
	};

	private static (int Frame, ulong Phases) Animated(EffectModelKind? kind, long ticks,
		Func<EffectModelKind, bool, (int First, int Last)> frames,
		IReadOnlyDictionary<EffectModelKind, IReadOnlyList<int>> textureFrames)
	{
		// Kind 77 has no model kind, so it stays at frame 0 with no texture phases.
		if (kind is not { } model) return (0, 0);
		bool wind = model == EffectModelKind.IceRaven;
		(int first, int last) = frames(model, !wind);
		// Example with step 1, first 2, last 5: ticks 0 to 5 give frames 0 to 5, then ticks 6, 9
		// and 10 give 2, 5 and 2 again. Where last is below first, the frame is held at the
		// clamped value so the loop length is never zero.
		int frame = Stepped(ticks, wind ? RavenStep : 1, first, last);
		ulong phases = 0;
		// At most four texture phases are kept, and a picture count of 0 gives phase 0 rather than
		// a modulo by zero.
		if (!wind && textureFrames.TryGetValue(model, out var pictures))
			for (int texture = 0; texture < Math.Min(pictures.Count, 4); texture++)
				phases = WalkScene.WithPhase(phases, texture, pictures[texture] > 0 ? ticks % pictures[texture] : 0);
		return (frame, phases);
	}

	/// <summary>The model's frame: stepped up to the last frame, then looping over the run from the first to the last.</summary>
	private static int Stepped(long ticks, int step, int first, int last) =>
		ticks * step <= last || last < first ? (int)Math.Min(ticks * step, Math.Max(last, 0))
		: first + step * (int)((ticks - (last / step + 1)) % ((last - first) / step + 1));
}
