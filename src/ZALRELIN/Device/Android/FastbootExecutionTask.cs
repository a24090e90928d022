using ZALRELIN.Configuration;

namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// Runs fastboot as ADBProcessTask runs adb, with the same serial selector.
    /// </summary>
    internal class FastbootExecutionTask : ADBProcessTask
    {
        public FastbootExecutionTask(string deviceSn, string cmd, SyncCompletedHandler completed, object userState)
            : base(deviceSn, cmd, AdbConfiguration.Current.Tools.FastbootPath, completed, userState)
        {
        }
    }
}
