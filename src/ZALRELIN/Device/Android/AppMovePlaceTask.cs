/*
 * Moves an installed app to other storage by running a MovePlaceExecutionTask as a child and
 * reading its output. AndroidAppHelper.MoveAppPlace builds this task and starts it at once.
 * Success requires the child to run and its lowercased output to lack "failed". A device-not-found
 * message throws an exception instead.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// 应用移动项目操作
    /// </summary>
    public class AppMovePlaceTask : AsyncReadLineTask
    {
        private string deviceSN;
        private AndroidAppInstallMedia installMedia;
        private AndroidAppInstallOptions options;
        private string remotePath;

        /// <summary>
        /// 移动应用构造
        /// </summary>
        /// <param name="deviceSN">设备sn号</param>
        /// <param name="remotePath">应用路径</param>
        /// <param name="installMedia">安装盘符</param>
        /// <param name="options">安装选项</param>
        /// <param name="completed">完成委托</param>
        /// <param name="userState">用户应后数据</param>
        internal AppMovePlaceTask(string deviceSN, string remotePath, AndroidAppInstallMedia installMedia,
                                  AndroidAppInstallOptions options, SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            this.options = options;
            this.remotePath = remotePath;
            this.installMedia = installMedia;
            this.deviceSN = deviceSN;
        }

        /// <summary>
        /// 异步线程运行方法
        /// </summary>
        /// <param name="userState">用户状态应用数据</param>
        /// <returns>任务执行状态</returns>
        protected override bool OnWork(object userState)
        {
            // success stays false unless the child ran and its output passed the checks.
            bool success = false;

            StringBuilder outputBuilder = new StringBuilder();
            string output = string.Empty;

            MovePlaceExecutionTask task = new MovePlaceExecutionTask(
            					this.deviceSN, this.remotePath, this.installMedia, this.options, null, null);

            // When the child task reports false, its output is not read and OnWork returns false.
            if (this.ExecuteTask(task))
            {
                output = (task.Result as string) + Environment.NewLine + task.ErrorText; // Combined output
                Trace.WriteLine(Resources.ModuleName + output);
                if (output != null)
                {
                    // Lowercased output makes the tests below case-insensitive, including the
                    // "package: " prefix match.
                    output = output.ToLower();

                    if (output.Contains("error: device not found"))
                    {
                        // The exception propagates out of OnWork instead of a false return.
                        throw new AdbDeviceOfflineException();
                    }
                    else if (!output.Contains("failed"))
                    {
                        // A move succeeds only when pm reports no failure.
                        success = true;
                    }

                    // Split uses Environment.NewLine, so lines joined by another line ending stay
                    // in one entry. The first "package: " line is unwrapped: "package:
                    // [com.example]" gives "com.example", because TrimStart and TrimEnd remove
                    // every leading "[" and trailing "]".
                    string[] lines = output.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string line in lines)
                    {
                        if (line.StartsWith("package: "))
                        {
                            outputBuilder.Append(line.Substring("package: ".Length).TrimStart('[').TrimEnd(']'));
                            break;
                        }
                    }
                    if (outputBuilder.Length > 0)
                    {
                        output = outputBuilder.ToString();
                    }
                }
            }
            return success;
        }

    }
}
