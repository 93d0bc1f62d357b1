using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Encounters
    {
    // One row of the encounter area table: the creature spoke whose row this
    // is, the area, its encounter table, and whether a bounding box given by
    // its minimum and maximum corners bounds it.
    public readonly record struct EncounterArea(int Spoke, int Area, int Table, bool HasBox, Vec3 Min, Vec3 Max);
}
