/*
 * Pulls one remote file with adb, either straight to a local path or, when a storage is given,
 * into a temporary file whose bytes are then copied into that storage. The storage constructor
 * picks a fresh temporary path named after the remote file and chains to the path constructor, so
 * the command line always names a local file. OnWork tells the two cases apart by whether storage
 * is set.
 */
using System.IO;
using ZALRELIN.Configuration;

namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// Pulls a remote file to a local path, or through a temporary file into a storage, with
    /// `adb pull` (-a keeps the file's attributes).
    /// </summary>
    internal class ADBFilePullTransfer : ADBProcessTask
    {
        private readonly IStreamStorage storage;
        private readonly string localPath;

        public ADBFilePullTransfer(string deviceSn, string remotePath, string localPath, bool copy_attrs,
                                   SyncCompletedHandler completed, object userState)
            : base(deviceSn, "pull " + (copy_attrs ? "-a " : string.Empty) + TempFiles.Quote(remotePath) + " " + TempFiles.Quote(localPath),
                   AdbConfiguration.Current.Tools.AdbPath, completed, userState)
        {
            this.localPath = localPath;
        }

        public ADBFilePullTransfer(string deviceSn, string remotePath, IStreamStorage storage, bool copy_attrs,
                                   SyncCompletedHandler completed, object userState)
            : this(deviceSn, remotePath, TempFiles.NewPath(Path.GetFileName(remotePath)), copy_attrs, completed, userState)
        {
            this.storage = storage;
        }

        protected override bool OnWork(object userState)
        {
            if (this.storage == null)
            {
                return base.OnWork(userState);
            }
            try
            {
                // The temporary path lies in a new, uniquely named folder that does not exist yet,
                // so the folder is created before adb writes into it.
                Directory.CreateDirectory(Path.GetDirectoryName(this.localPath));
                if (!base.OnWork(userState))
                {
                    return false;
                }
                using (Stream from = File.OpenRead(this.localPath))
                using (Stream to = this.storage.OpenWrite())
                {
                    from.CopyTo(to);
                }
                return true;
            }
            finally
            {
                // Removes the whole folder of the temporary copy, also when the pull failed or the
                // copy into the storage threw.
                TempFiles.Delete(this.localPath);
            }
        }
    }
}
