using QUAVIRA.Core;
using QUAVIRA.Core.Physics;
using QUAVIRA.Content.Models;

namespace QUAVIRA.Runner.Walk;

public static class BodyAttachments
{
    /// <summary>The model's attachment points, each frame's translation and rotation, with a map from model frame to attachment frame. A point not kept carries no frames; with no list every point is kept.</summary>
    public static ModelAttachments? Of(Model? model, IReadOnlyList<byte>? kept = null)
    {
        if (model is null) return null;
        var frames = Enumerable.Range(0, model.Attachments.Count)
            .Select(i => kept is not null && (i >= kept.Count || kept[i] == 0) ? [] : model.Attachments[i].Frames).ToArray();
        var mapLength = frames.FirstOrDefault(f => f.Count > 0)?.Count ?? 0;
        var attachments = frames.Select(point => point.Count == 0 ? new AttachPoint(0, [], [])
            : new AttachPoint((ushort)point.Count, [.. Frames(mapLength, point, f => f.Translation)],
                [.. Frames(mapLength, point, f => Turn(f.Rotation))])).ToArray();
        var last = (short)Math.Max(0, mapLength - 1);
        // The map covers every model frame, and frames past the attachment frames reuse the last
        // one: 8 model frames over 5 attachment frames give 0,1,2,3,4,4,4,4.
        var map = Enumerable.Range(0, Math.Max(model.FrameCount, mapLength)).Select(f => f < mapLength ? (short)f : last).ToArray();
        return new ModelAttachments(attachments, map);
    }

    private static IEnumerable<T> Frames<T>(int count, IReadOnlyList<AttachmentFrame> frames, Func<AttachmentFrame, T> value) =>
        Enumerable.Range(0, Math.Max(count, frames.Count)).Select(f => value(frames[Math.Min(f, frames.Count - 1)]));

    private static Mat3 Turn(Matrix3 m) => new(m.M11, m.M12, m.M13, m.M21, m.M22, m.M23, m.M31, m.M32, m.M33);
}
