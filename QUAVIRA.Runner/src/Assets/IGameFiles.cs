using System.IO;

namespace QUAVIRA.Runner.Assets
{
    /// <summary>Read access to game data files.</summary>
    public interface IGameFiles
    {
        /// <summary>
        /// The loaders here test Exists before each Read and treat a missing file as no asset.
        /// </summary>
        bool Exists(string path);

        byte[] Read(string path);

        /// <summary>A read stream over the file; by default buffered through <see cref="Read"/>.</summary>
        Stream Open(string path) => new MemoryStream(Read(path), writable: false);
    }
}
