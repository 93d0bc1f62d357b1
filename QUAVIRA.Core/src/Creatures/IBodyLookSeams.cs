namespace QUAVIRA.Core.Creatures;

/// <summary>The picture-cycle writes the static model's look through (procedur.cpp MangleObject): the eye
/// graph frame, the hair loop's slot visibility, a body group re-shown, and the helmet's free-rotation
/// object — the model is produced with the player representing itself and then changed while the frame
/// mutex is held, mirroring the in-game access (the header record bundles eyes+hair per costume block).</summary>
public interface IBodyLookSeams
{
   /// <summary>
   /// frame is a frame of the creature's own eye graph.
   /// </summary>
   void Eyes(int mon, int frame);

   /// <summary>
   /// Only styles 0, 1 and 2 have a slot; each style shows a different hair slot.
   /// </summary>
   void Hair(int mon, int style);   // 0 Bad (slot 10), 1 Good (9), 2 Fuzz (11 — three members' records, 06FB48E4)

   /// <summary>
   /// Re-shows a group; hiding is HidePolygons on the body.
   /// </summary>
   void ShowGroup(int mon, int group);

   /// <summary>The helmet data object's model for the picture's cars. Across all LVLs data there is
   /// exactly one member record with a real helm (member 7, model 41: a treasure chest) and every
   /// detonation wear is a scaled sphere or plain -1, so in practice this never adds hair here — not
   /// merely a no-op but a finding: the static cycle would borrow <see cref="Creature.TurnOrigin"/> for
   /// the mangle (procedur.cpp MangleObject) where the body is straightened, so tree and rotor land
   /// where the legacy goes too. Null when the helm's model is -1.</summary>
   short? HelmHair(int mon, int model, int helm);
}
