/*
 * Declares clip, move and push-list calls for loose objects; PushedExtensions takes the list it
 * works on.
 */
namespace QUAVIRA.Core.Physics;

public interface ILooseObjectSeams
{
    Vec3 Clip(Vec3 from, Vec3 to);
    void Move(MoveRequest request);
    void PushedExtensions(List<WorldObject> pushList);
}
