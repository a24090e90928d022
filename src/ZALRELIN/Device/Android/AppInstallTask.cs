/*
 * Installs a package from a stream source on one device by running an InstallExecutionTask as a
 * child task. OnWork first checks the serial and the source, then runs the child. If the child
 * reports failure, its result and error text are merged, lowercased and matched against known adb
 * messages. The matches set ErrorText and, in some cases, ErrorCode.
 */
using System;
using System.Text;
using System.Diagnostics;

namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// 安装应用任务
    /// </summary>
    public class AppInstallTask : AsyncReadLineTask
    {
        private string deviceSN;
        private AndroidAppInstallMedia installMedia;
        private AndroidAppInstallOptions options;
        private IStreamSource source;

        /// <summary>
        /// 安装应用构造
        /// </summary>
        /// <param name="deviceSN">设备sn号</param>
        /// <param name="source">安装包流存储器</param>
        /// <param name="installMedia">安装盘符</param>
        /// <param name="options">安装选项</param>
        /// <param name="completed">完成委托</param>
        /// <param name="userState">用户应后数据</param>
        internal AppInstallTask(string deviceSN, IStreamSource source, AndroidAppInstallMedia installMedia,
        						AndroidAppInstallOptions options, SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            this.options = options;
            this.source = source;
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
            string output;

            // A null serial skips all work and returns the base IsSuccess; an empty serial still
            // proceeds.
            if (this.deviceSN != null)
            {
                // 检查要被安装文件是否存在
                if (!this.source.Exists || this.source.Length == 0)
                {
                    // A missing or zero-length source fails with no ErrorText or ErrorCode set.
                    return false;
                }

                StringBuilder sb = new StringBuilder();

                output = string.Empty;
                while (!this.IsCancelled) {
                	sb.Length = 0;
					// A fresh child task is built on each pass, with no completion handler or user
					// state of its own. If the child succeeds, OnWork ends with true.
					InstallExecutionTask task = new InstallExecutionTask(this.deviceSN, this.source,
                	                                                     this.installMedia, this.options, null, null);
                    if (this.ExecuteTask(task))
                    {
                        return true;
                    }
                    
                    // A null or non-string Result adds nothing, so output holds at least a newline
                    // plus ErrorText.
                    output = (task.Result as string) + Environment.NewLine + task.ErrorText; // Combined output 
                    Trace.WriteLine(Resources.ModuleName + output);
                    if (output != null)
                    {
                        // Lowercasing makes the matches below case-insensitive. For example,
                        // "Error: Device Offline" becomes "error: device offline", hits the second
                        // test and sets ErrorCode 3.
                        output = output.Trim().ToLower();

                        // Order matters: the device checks come first, and "pkg: " is tested
                        // before "failure". Text containing both gets the no-memory resource
                        // message, with ErrorCode left unchanged.
                        if (output.Contains("error: device not found"))
                        {
                            this.ErrorText = "error: device not found";
                            this.ErrorCode = 2;
                            return false;
                        }
                        else if (output.Contains("error: device offline"))
                        {
                            this.ErrorText = "error: device offline";
                            this.ErrorCode = 3;
                            return false;
                        }
                        else if (output.Contains("pkg: "))
                        {
                            this.ErrorText = Resources.AndroidAppInstallFailedNoMemory;
                            return false;
                        }
                        else if (output.Contains("failure"))
                        {
                            // Any "failure" fails the task, but only the no-space and
                            // permission-denied texts set ErrorText and ErrorCode; otherwise both
                            // keep their earlier values.
                            if (output.Contains("no space left on device"))
                            {
                                this.ErrorText = "no space left on device";
                                this.ErrorCode = 30;
                            }
                            else if (output.Contains("permission denied"))
                            {
                                this.ErrorText = Resources.AndroidAppInstallFailedPermission;
                                this.ErrorCode = 8;
                            }
                            return false;
                        }
                        else if (sb.Length > 0)
                        {
                            output = sb.ToString();
                            break;
                        }
                        else if(!output.Contains("success"))
                        {
                            output = string.Empty;
                        }
                    }
                    return false;
                }
            }

            // Reached when the serial is null or the task was already cancelled before the first
            // pass.
            return this.IsSuccess;
        }

        /// <summary>
        /// Cancels this task when a line, once trimmed, equals "Success" exactly; the comparison is
        /// case-sensitive.
        /// </summary>
        private void task_OnData(object sender, AsyncTaskReadLineEventArgs e)
        {
            if (e.Result.Trim() == "Success")
            {
                this.Cancel();
            }
        }
    }
}
