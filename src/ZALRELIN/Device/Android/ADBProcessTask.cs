/*
 * Runs one adb command as an asynchronous process task. The constructor builds its
 * ProcessStartInfo through static helpers, because they are called inside the base constructor
 * call, and it prefixes the command with a serial selector when a serial is given. Execute creates
 * such a task and runs it under a parent task or on its own. It then waits for completion and
 * returns the result text with any error text appended.
 */
using System;
using System.Diagnostics;

namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// 异步执行adb命令
    /// </summary>
    public class ADBProcessTask : AsyncProcessTask
    {
        /// <summary>
        /// 构造异步执行adb命令对象
        /// </summary>
        /// <param name="deviceSN">设备sn号</param>
        /// <param name="arguments">命令及参数</param>
        /// <param name="adbPath">adb程序路径</param>
        /// <param name="completed">完成委托</param>
        /// <param name="userState">用户应后数据</param>
        public ADBProcessTask(string deviceSN, string arguments, string adbPath, SyncCompletedHandler completed, object userState)
            : base(AdbProcessTaskStartInfo(deviceSN, arguments, adbPath), ExecuteWait.Undefined, completed, userState)
        {
        }

        private static ProcessStartInfo AdbProcessTaskStartInfo(string deviceSN, string arguments, string adbPath)
        {
            // The device prefix from Resources.ADBProcessArguments is placed before the command
            // text, so the serial selector comes ahead of the adb subcommand.
            var startInfo = new ProcessStartInfo(adbPath, AdbArguments(deviceSN, arguments));
            // CreateNoWindow only takes effect when UseShellExecute is false; that setting also
            // makes adbPath start directly as an executable rather than through the shell.
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.UseShellExecute = false;
            return startInfo;
        }

        private static string AdbArguments(string deviceSN, string arguments)
        {
            // With a null or empty serial the command goes out unchanged, which leaves adb to
            // choose the device. No separator is added after the formatted prefix, so any space
            // before the command must come from the resource text.
            if (!string.IsNullOrEmpty(deviceSN)) {
                return string.Format(Resources.ADBProcessArguments, deviceSN) + arguments;
            }
            return arguments;
        }

        /// <summary>
        /// 执行adb命令
        /// </summary>
        /// <param name="parentTask"></param>
        /// <param name="cmd">命令及参数</param>
        /// <returns>输出结果</returns>
        public static string Execute(IAsyncTaskExecution parentTask, string cmd, string deviceSn, string adbPath,
		                            SyncCompletedHandler completed, object userState)
        {
            ADBProcessTask task = new ADBProcessTask(deviceSn, cmd, adbPath, completed, userState);
            bool started;
            if (parentTask != null)
                started = parentTask.ExecuteTask(task);
            else
                started = task.Start(true);
            // Execute returns null when the task did not start or yields no completion arguments.
            if (started)
            {
                IAsyncTaskCompletedEventArgs completeArgs = task.WaitResult(-1);
                if (completeArgs != null)
                {
                    // A non-string Result becomes null, which concatenation treats as empty. For
                    // example, Result null with ErrorText "e" returns a newline followed by "e".
                    string result = completeArgs.Result as string;
                    if (!string.IsNullOrEmpty(completeArgs.ErrorText))
                        result += Environment.NewLine + completeArgs.ErrorText;
                    return result;
                }
            }
            return null;
        }
        
    }
}
