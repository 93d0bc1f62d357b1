using System;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Particles
{
    /// <summary>The activation options for one emitter.</summary>
    /// <param name="Type">The emitter kind, index into the catalog.</param>
    /// <param name="Texture0">Texture0 out of the type's set of three (-1: the type's own).</param>
    /// <param name="Texture1">Texture1 out of the type's set of three (-1: the type's own).</param>
    /// <param name="Texture2">Texture2 out of the type's set of three (-1: the type's own).</param>
    /// <param name="Flags">The caller's additional flags.</param>
    /// <param name="Scale">The scale applied to speed, spread, size and scatter.</param>
    public readonly record struct EmitterStart(int Type,
                                               int Texture0 = -1,
                                               int Texture1 = -1,
                                               int Texture2 = -1,
                                               EmitterFlags Flags = EmitterFlags.None,
                                               float Scale = 1f);
}
