using ZALRELIN.Configuration;

namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// Reinstalls the package file that is on the device onto the chosen storage.
    /// </summary>
    internal class MovePlaceExecutionTask : ADBProcessTask
    {
        public MovePlaceExecutionTask(string deviceSN, string remotePath, AndroidAppInstallMedia installMedia,
                                      AndroidAppInstallOptions options, SyncCompletedHandler completed, object userState)
            : base(deviceSN, "shell pm install " + InstallExecutionTask.InstallSwitches(installMedia, options) + remotePath,
                   AdbConfiguration.Current.Tools.AdbPath, completed, userState)
        {
        }
    }
}
