using System.Text.RegularExpressions;
using ZALRELIN.Configuration;

namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// Removes a package with `pm uninstall` (adb's own uninstall refuses -k).
    /// </summary>
    internal class UnInstallExecutionTask : ADBProcessTask
    {
        public UnInstallExecutionTask(string deviceSN, string packageName, AndroidAppUninstallOptions options,
                                      SyncCompletedHandler completed, object userState)
            : base(deviceSN, "shell pm uninstall " + ((options & AndroidAppUninstallOptions.KeepData) != 0 ? "-k " : string.Empty) + packageName,
                   AdbConfiguration.Current.Tools.AdbPath, completed, userState)
        {
        }

        /// <summary>
        /// Succeeds only when pm answers Success; throws AdbDeviceOfflineException when adb says
        /// that the device is offline or not found.
        /// </summary>
        protected override bool OnWork(object userState)
        {
            bool ok = base.OnWork(userState);
            if (this.ErrorText != null && Regex.IsMatch(this.ErrorText, "error: device (offline|.*not found)"))
            {
                throw new AdbDeviceOfflineException();
            }
            return ok && InstallExecutionTask.HasSuccessLine(this.Result as string);
        }
    }
}
