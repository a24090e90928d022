/*
 * Uninstalls a package on one device by running an UnInstallExecutionTask as a child task and
 * returning whether it succeeded. A device-offline exception from the child is turned into a
 * failed completion through DoComplete.
 */
using System;

namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// 应用卸载任务
    /// </summary>
    public class AppUninstallTask : AsyncReadLineTask
    {
        
        private string deviceSN;
        private string packageName;
        private AndroidAppUninstallOptions options;

        /// <summary>
        /// 卸载应用构造
        /// </summary>
        /// <param name="deviceSN">设备sn号</param>
        /// <param name="packageName">包名</param>
        /// <param name="options">卸载选项</param>
        /// <param name="completed">完成委托</param>
        /// <param name="userState">用户应后数据</param>
        public AppUninstallTask(string deviceSN, string packageName, AndroidAppUninstallOptions options,
        						SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            this.deviceSN = deviceSN;
            this.packageName = packageName;
            this.options = options;
        }

        /// <summary>
        /// 执行卸载
        /// </summary>
        /// <param name="userState">用户状态应用数据</param>
        /// <returns>任务执行状态</returns>
        protected override bool OnWork(object userState)
        {
            // A null or empty serial skips the uninstall and returns the base IsSuccess.
            if (!string.IsNullOrEmpty(this.deviceSN))
            {
                // 开始执行
                try
                {
                    UnInstallExecutionTask task = new UnInstallExecutionTask(this.deviceSN, this.packageName, this.options, null, null);

                    return this.ExecuteTask(task);
                }
                catch (AdbDeviceOfflineException ex) {
                	// Completes with SyncResult.Exception, which DoComplete maps to false, and
                	// carries the exception along; OnWork then returns IsSuccess.
                	this.DoComplete(SyncResult.Exception, ex);
                }
            }
            return this.IsSuccess;
        }


        /// <summary>
        /// Forwards a SyncResult with no exception.
        /// </summary>
        protected void OnCompleted(SyncResult syncState)
        {
            this.DoComplete(syncState, null);
        }

        /// <summary>
        /// Maps a SyncResult to the base bool form. Only SyncResult.Success counts as success, so
        /// Exception becomes false.
        /// </summary>
        private void DoComplete(SyncResult syncState, Exception ex)
        {
            this.DoComplete(syncState == SyncResult.Success, ex);
        }

    }
}
