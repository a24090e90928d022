using System.IO;
using ZALRELIN.Device;

namespace ZALRELIN.Tests
{
    /// <summary>
    /// A stream source over a local file, as a caller hands one in.
    /// </summary>
    public sealed class FileSource : IStreamSource
    {
        private readonly string path;

        public FileSource(string path)
        {
            this.path = path;
        }

        public bool Exists => File.Exists(this.path);

        public long Length => new FileInfo(this.path).Length;

        public string Name => Path.GetFileName(this.path);

        public Stream OpenRead() => File.OpenRead(this.path);
    }

    /// <summary>
    /// A stream storage over a local file.
    /// </summary>
    public sealed class FileStorage : IStreamStorage
    {
        private readonly string path;

        public FileStorage(string path)
        {
            this.path = path;
        }

        public Stream OpenWrite() => File.Create(this.path);
    }
}
