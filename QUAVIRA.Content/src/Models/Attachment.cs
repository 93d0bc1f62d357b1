/*
 * Wraps an ordered, read-only list of frames in an immutable record.
 */
using System.Collections.Generic;

namespace QUAVIRA.Content.Models
{
    public sealed record Attachment(IReadOnlyList<AttachmentFrame> Frames);
}
