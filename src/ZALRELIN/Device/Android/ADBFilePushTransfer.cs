/*
 * Pushes one file with adb. With a stream source, the source constructor picks a temporary path
 * named after the source and chains to the path constructor. OnWork then writes the source there
 * just before adb runs and removes the temporary folder afterwards, whether or not the push
 * worked. Without a source, the given local path is pushed as it is.
 */
using ZALRELIN.Configuration;

namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// Pushes a local file, or a temporary copy of a stream source, with `adb push`.
    /// </summary>
    internal class ADBFilePushTransfer : ADBProcessTask
    {
        private readonly IStreamSource source;
        private readonly string localPath;

        public ADBFilePushTransfer(string deviceSn, string localPath, string remotePath, bool copy_attrs,
                                   SyncCompletedHandler completed, object userState)
            : base(deviceSn, "push " + TempFiles.Quote(localPath) + " " + TempFiles.Quote(remotePath),
                   AdbConfiguration.Current.Tools.AdbPath, completed, userState)
        {
            this.localPath = localPath;
        }

        /// <summary>
        /// Pushes a copy named like the source into the remote folder.
        /// </summary>
        public ADBFilePushTransfer(string deviceSn, IStreamSource source, string remoteFolder, bool copy_attrs,
                                   SyncCompletedHandler completed, object userState)
            : this(deviceSn, TempFiles.NewPath(source.Name), remoteFolder, copy_attrs, completed, userState)
        {
            this.source = source;
        }

        protected override bool OnWork(object userState)
        {
            if (this.source == null)
            {
                return base.OnWork(userState);
            }
            try
            {
                // The copy is made when the work runs, on the task's thread, not when the task is
                // built.
                TempFiles.Write(this.source, this.localPath);
                return base.OnWork(userState);
            }
            finally
            {
                TempFiles.Delete(this.localPath);
            }
        }
    }
}
