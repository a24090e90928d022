namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// Factory methods for app tasks. Install and uninstall tasks are returned unstarted, while the
    /// move task is started here.
    /// </summary>
    public static class AndroidAppHelper
    {
        /// <summary>
        /// 卸载应用
        /// </summary>
        /// <param name="deviceSN">设备sn号</param>
        /// <param name="packageName">包名</param>
        /// <param name="options">卸载选项</param>
        /// <param name="completed">完成委托</param>
        /// <param name="userState">用户应后数据</param>
        /// <returns>卸载任务</returns>
        public static AppUninstallTask UnInstallApp(string deviceSN, string packageName, AndroidAppUninstallOptions options,
        				                            SyncCompletedHandler completed, object userState)
        {
            // Returned without starting; the caller must start or schedule it.
            AppUninstallTask task = new AppUninstallTask(deviceSN, packageName, options, completed, userState);
            return task;
        }

        /// <summary>
        /// 安装应用
        /// </summary>
        /// <param name="deviceSN">设备sn号</param>
        /// <param name="source">安装包流存储器</param>
        /// <param name="installMedia">安装盘符</param>
        /// <param name="options">安装选项</param>
        /// <param name="completed">完成委托</param>
        /// <param name="userState">用户应后数据</param>
        /// <returns>安装任务</returns>
        public static AppInstallTask InstallApp(string deviceSN, IStreamSource source, AndroidAppInstallMedia installMedia,
        						                AndroidAppInstallOptions options, SyncCompletedHandler completed, object userState)
        {
            // Returned without starting; the caller must start or schedule it.
            AppInstallTask task = new AppInstallTask(deviceSN, source, installMedia, options, completed, userState);
            return task;
        }

        /// <summary>
        /// 移动应用位置
        /// </summary>
        /// <param name="deviceSN">设备sn号</param>
        /// <param name="remotePath">应用路径</param>
        /// <param name="installMedia">安装盘符</param>
        /// <param name="options">安装选项</param>
        /// <param name="completed">完成委托</param>
        /// <param name="userState">用户应后数据</param>
        /// <returns>移动应用任务</returns>
        public static AppMovePlaceTask MoveAppPlace(string deviceSN, string remotePath, AndroidAppInstallMedia installMedia,
        						                    AndroidAppInstallOptions options, SyncCompletedHandler completed, object userState)
        {
            AppMovePlaceTask task = new AppMovePlaceTask(deviceSN, remotePath, installMedia, options, completed, userState);
            // Unlike install and uninstall, this task starts immediately, so the caller receives a
            // task that is already running.
            task.Start();
            return task;
        }
    }
}
