/*
 * Builds and runs fastboot commands as FastbootExecutionTask objects. GetExecuteTask only
 * constructs a task. The asynchronous Execute starts the task and returns at once. The synchronous
 * Execute runs it under a parent or by itself, waits, and returns the output text.
 * GetWaitForDevice and GetStatusWindowTask are GetExecuteTask calls with fixed commands.
 */
using System;

namespace ZALRELIN.Device.Android
{
    public static class FastbootHelper
    {
        /// <summary>
        /// 异步执行 Fastboot 命令
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="completed">用户自定义异步任务完成的通知事件</param>
        /// <param name="userState">用户自定义的附加参数，在完成通知事件时作为参数附加信息带回</param>
        /// <returns>发送给外部的事件收发器</returns>
        public static IAsyncTask Execute(string cmd, string deviceSn, SyncCompletedHandler completed, object userState)
        {
            // Unlike GetExecuteTask, this overload starts the task before returning it.
            AsyncProcessTask asyncExecuteTask = GetExecuteTask(cmd, deviceSn, completed, userState);
            asyncExecuteTask.Start();
            return asyncExecuteTask;
        }

        public static AsyncProcessTask GetExecuteTask(string cmd, string deviceSn, SyncCompletedHandler completed, object userState)
        {
            FastbootExecutionTask task = new FastbootExecutionTask(deviceSn, cmd, completed, userState);
            return task;
        }

        /// <summary>
        /// 执行Fastboot命令
        /// </summary>
        /// <param name="cmd">Fastboot命令</param>
        /// <returns>返回命令输出文本</returns>
        public static string Execute(IAsyncTaskExecution parentTask, string cmd, string deviceSn)
        {
            // Passes no completion handler or user state.
            return Execute(parentTask, cmd, deviceSn, null, null);
        }

        /// <summary>
        /// 执行Fastboot命令
        /// </summary>
        /// <param name="cmd">Fastboot命令</param>
        /// <returns>返回命令输出文本</returns>
        public static string Execute(IAsyncTaskExecution parentTask, string cmd, string deviceSn,
                                    SyncCompletedHandler completed, object userState)
        {
            FastbootExecutionTask task = new FastbootExecutionTask(deviceSn, cmd, completed, userState);
            bool ran;
            // With a parent, the parent's ExecuteTask runs the child; without one, the task runs
            // through its own Run.
            if (parentTask != null)
                ran = parentTask.ExecuteTask(task);
            else
                ran = task.Run();
            // Returns null when the task did not run or gave no completion arguments. Otherwise
            // ErrorText, when present, is appended after a newline, so Result "a" and ErrorText
            // "b" give "a", a newline, then "b".
            if (ran)
            {
                IAsyncTaskCompletedEventArgs completeArgs = task.WaitResult(-1);
                if (completeArgs != null)
                {
                    string result = completeArgs.Result as string;
                    if (!string.IsNullOrEmpty(completeArgs.ErrorText))
                        result += Environment.NewLine + completeArgs.ErrorText;
                    return result;
                }
            }
            return null;
        }

        public static AsyncProcessTask GetWaitForDevice(IAsyncTaskExecution parentTask, string deviceSN,
                                                        SyncCompletedHandler completed, object userState)
        {
            // parentTask is not used; the task is only built, not run. fastboot has no wait
            // command: any command waits until the device is there, and getvar changes nothing.
            return GetExecuteTask("getvar product", deviceSN, completed, userState);
        }

        /// <summary>
        /// Builds a task for the "devices" command without starting it; parentTask is not used here
        /// either.
        /// </summary>
        public static AsyncProcessTask GetStatusWindowTask(IAsyncTaskExecution parentTask, string deviceSN,
                                                        SyncCompletedHandler completed, object userState)
        {
            return GetExecuteTask("devices", deviceSN, completed, userState);
        }
    }
}
