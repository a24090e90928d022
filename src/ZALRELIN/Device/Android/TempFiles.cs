using System;
using System.IO;

namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// Local temporary copies that the install and transfer tasks hand to adb under the name of
    /// their source. Each copy lies in a folder of its own, which is deleted with it.
    /// </summary>
    internal static class TempFiles
    {
        internal static string NewPath(string name)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), Path.GetFileName(name));
        }

        internal static void Write(IStreamSource source, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (Stream from = source.OpenRead())
            using (Stream to = File.Create(path))
            {
                from.CopyTo(to);
            }
        }

        internal static void Delete(string path)
        {
            string folder = Path.GetDirectoryName(path);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        internal static string Quote(string path)
        {
            return "\"" + path + "\"";
        }
    }
}
