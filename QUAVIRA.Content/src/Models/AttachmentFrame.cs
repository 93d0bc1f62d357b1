/*
 * Pairs a Vec3 translation with a Matrix3 rotation as an immutable value.
 */
using QUAVIRA.Core;

namespace QUAVIRA.Content.Models
{
    public readonly record struct AttachmentFrame(Vec3 Translation, Matrix3 Rotation);
}
