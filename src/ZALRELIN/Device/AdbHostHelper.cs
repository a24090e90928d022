/*
 * Builds and runs adb command tasks for one device connection. The helper methods put the command
 * text, the connection id and the adb path from AdbConfiguration.Current into an ADBProcessTask.
 * ExecuteAsync starts such a task and returns it right away. ExecuteCommand runs one to the end
 * and returns its text output. CreateStatusTask and CreateWaitTask only choose fixed command text
 * from StringTable. AdbProcessTask builds a hidden, non-shell ProcessStartInfo for the adb
 * executable, and puts a connection-id prefix in front of the command when an id is given.
 */
using System;
using System.Diagnostics;
using System.IO;
using AdbHelper;
using ZALRELIN.Configuration;
using ZALRELIN.Device.Android;

namespace ZALRELIN.Device
{
    /// <summary>
    /// ADB操作常用类方法
    /// </summary>
    public static class AdbHostHelper
    {
        /// <summary>
        /// The task is started before it is returned, so the caller waits on it or watches it
        /// through the returned IAsyncTask.
        /// </summary>
        public static IAsyncTask ExecuteAsync(string connectionId, string command, SyncCompletedHandler eventHandler, object owner)
        {
            AsyncProcessTask task = CreateCommandTask(command, connectionId, eventHandler, owner);
            task.Start();

            return task;
        }

        public static AsyncProcessTask CreateCommandTask(string command, string connectionId, SyncCompletedHandler eventHandler, object owner)
        {
            return new ADBProcessTask(connectionId, command, AdbConfiguration.Current.Tools.AdbPath, eventHandler, owner);
        }

        public static string ExecuteCommand(IAsyncTaskExecution host, string command, string connectionId)
        {
            // Shorthand for the full overload with no completion handler and no owner.
            return AdbHostHelper.ExecuteCommand(host, command, connectionId, null, null);
        }

        /// <summary>
        /// Runs through host when one is given, otherwise through task.Run, then waits with no time
        /// limit (-1). Returns null when the run fails or gives no result. Otherwise it returns the
        /// output with any error text added after a newline, so output "x" and error "y" give "x",
        /// a newline, then "y". If Result is not a string, output starts as null and only the
        /// newline and the error text come back.
        /// </summary>
        public static string ExecuteCommand(IAsyncTaskExecution host, string command, string connectionId, SyncCompletedHandler eventHandler, object owner)
        {
            ADBProcessTask task = new ADBProcessTask(connectionId, command, AdbConfiguration.Current.Tools.AdbPath, eventHandler, owner);

            bool succeeded;
            if (host != null)
            {
                succeeded = host.ExecuteTask(task);
            }
            else
            {
                succeeded = task.Run();
            }

            if (succeeded)
            {
                IAsyncTaskCompletedEventArgs result = task.WaitResult(-1);

                if (result != null)
                {
                    string output = result.Result as string;

                    if (!string.IsNullOrEmpty(result.ErrorText))
                    {
                        output = output + Environment.NewLine + result.ErrorText;
                    }

                    return output;
                }
            }

            return null;
        }

        public static AsyncProcessTask CreateStatusTask(IAsyncTaskExecution host, string connectionId, SyncCompletedHandler eventHandler, object owner)
        {
            return CreateCommandTask(StringTable.Get(2599), connectionId, eventHandler, owner);
        }

        public static AsyncProcessTask CreateWaitTask(IAsyncTaskExecution host, string connectionId, SyncCompletedHandler eventHandler, object owner)
        {
            return CreateCommandTask(StringTable.Get(2630), connectionId, eventHandler, owner);
        }
    }

    internal class AdbProcessTask : AsyncProcessTask
    {
        public AdbProcessTask(string connectionId, string command, SyncCompletedHandler eventHandler, object owner)
            : base(CreateStartInfo(connectionId, command), ExecuteWait.Undefined, eventHandler, owner)
        {
        }

        /// <summary>
        /// Uses the configured adb path when that file exists. Otherwise it falls back to the bare
        /// file name, for example adb.exe, and the system's usual search for a bare executable name
        /// finds the file.
        /// </summary>
        private static ProcessStartInfo CreateStartInfo(string connectionId, string command)
        {
            string fileName = AdbConfiguration.Current.Tools.AdbPath;

            FileInfo file = new FileInfo(fileName);
            if (!file.Exists)
            {
                fileName = file.Name;
            }

            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, BuildArguments(connectionId, command));
            // The window is hidden and no shell is used, so the file name is started directly as
            // an executable.
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.UseShellExecute = false;

            return startInfo;
        }

        /// <summary>
        /// With a connection id, the id is formatted into a StringTable prefix and the command
        /// follows it directly. With a null or empty id the command is passed on unchanged.
        /// </summary>
        private static string BuildArguments(string connectionId, string command)
        {
            if (!string.IsNullOrEmpty(connectionId))
            {
                return string.Format(StringTable.Get(3822), connectionId) + command;
            }

            return command;
        }
    }
}
