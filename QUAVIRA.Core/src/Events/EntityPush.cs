using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Events;

/// <summary>Adjust_bounding_box_for_bsp_entity_offsets of BspScript.c 244-284: the
/// swept point test of one move, carrying the turn and the translation it applied
/// and whether the hit is worth counting.</summary>
public readonly record struct EntityPush(BspEntities Entities, BspEntity Entity,
    Vec3 Min, Vec3 Max, Vec3 Center, float Delta, Mat3 Turn, int Hull);
