using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Core.Composition;

/// <summary>The mind-write seams of the walk's scripts: a mind's comment and a read textual
/// message, into the window's messages.</summary>
/// <param name="messages">The window's messages; null before they are wired.</param>
public sealed class WalkMindSeams(Func<WalkMessages?> messages) : IMindReadSeams
{
    /// <summary>A read or a mind's comment, a caster NPC in range: `NpcShowText` in the
    /// window's messages.</summary>
    public void Thought(int caster, int npc, byte[] text)
    {
        // Nothing is sent before the messages are wired. The second call assumes the first
        // returned non-null.
        messages()?.Send([messages()!.Say.Thought(npc, System.Text.Encoding.Latin1.GetString(text, 0, DialogLines.CLength(text, 0)))]);
    }

    /// <summary>Nobody there: the original's "Noone home" comment (`FindModelBestOnly` failed).</summary>
    public void NoThought() => messages()?.Send([messages()!.Say.NoThought()]);
}
