using System.IO;

namespace ZALRELIN.Device
{
    /// <summary>
    /// Where a file to install or push comes from; the library's caller hands it in.
    /// </summary>
    public interface IStreamSource
    {
        bool Exists { get; }

        long Length { get; }

        string Name { get; }

        Stream OpenRead();
    }

    /// <summary>
    /// Where a pulled file goes; the library's caller hands it in.
    /// </summary>
    public interface IStreamStorage
    {
        Stream OpenWrite();
    }
}
