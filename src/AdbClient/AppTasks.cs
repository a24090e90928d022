/*
 * Defines the three app tasks that AndroidAppHelper runs: uninstall, install and move. Each
 * derives from BMN and hands its settings to an inner execution task run through base.ExecuteTask.
 * It then turns that task's outcome or text output into its own result, ErrorText and ErrorCode.
 * Defining TRACE keeps this file's Trace.WriteLine calls compiled in.
 */
#define TRACE
using System;
using System.Diagnostics;
using AdbHelper;
using ZALRELIN.Device;
using ZALRELIN.Device.Android;
namespace AdbClient
{
    /// <summary>
    /// Uninstalls one package from the device named by target and reports the result. An empty
    /// target reports the base state without running anything.
    /// </summary>
    public class AppUninstallTask : BMN
    {
        private string target;
        private string argument;
        private AndroidAppUninstallOptions mode;
        public AppUninstallTask(string target, string argument, AndroidAppUninstallOptions mode, ZALRELIN.Device.SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            this.target = target;
            this.argument = argument;
            this.mode = mode;
        }
        protected override bool OnWork(object state)
        {
            // Only a non-empty target runs UnInstallExecutionTask, and that task's success is
            // returned as is.
            if (!string.IsNullOrEmpty(target))
            {
                try
                {
                    var command = new UnInstallExecutionTask(target, argument, mode, null, null);
                    return base.ExecuteTask((AsyncTask)command, (string)null, (IAN)0, 1d);
                }
                catch (AdbDeviceOfflineException exception)
                {
                    // An offline device is passed to DoComplete with (PRN)2 and the exception, and
                    // execution then falls through to return base.EV.
                    DoComplete((PRN)2, exception);
                }
            }

            return base.EV;
        }
        protected void OnCompleted(PRN result)
        {
            DoComplete(result, null);
        }
        private void DoComplete(PRN result, System.Exception error)
        {
            // Only (PRN)1 reaches YV as true; any other value, including the (PRN)2 used for an
            // offline device, passes false.
            base.YV(result == (PRN)1, error);
        }
    }
    /// <summary>
    /// Installs a package object on a device. Returns false when the package reports Exists as
    /// false or has a Length of zero.
    /// </summary>
    public class AppInstallTask : BMN
    {
        private string serial;
        private AndroidAppInstallMedia installLocation;
        private AndroidAppInstallOptions installOptions;
        private IStreamSource package;
        internal AppInstallTask(string serial, IStreamSource package, AndroidAppInstallMedia location, AndroidAppInstallOptions options, ZALRELIN.Device.SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            installOptions = options;
            this.package = package;
            installLocation = location;
            this.serial = serial;
        }
        protected override bool OnWork(object state)
        {
            JKN.I(StringTable.Get(5043) + IDN.I(package), (MKN)4);
            // A null serial skips all work and returns base.EV.
            if (serial != null)
            {
                if (!package.Exists || package.Length == 0L)
                {
                    return false;
                }

                var errorText = new System.Text.StringBuilder();
                var output = string.Empty;
                // Every path through the body returns or breaks, so it runs at most once. If the
                // task is already cancelled it does not run at all, and base.EV is returned.
                while (!base.IsCancelled)
                {
                    errorText.Length = 0;
                    var command = new InstallExecutionTask(serial, package, installLocation, installOptions, null, null);
                    // If InstallExecutionTask succeeds, true is returned at once. Otherwise its
                    // result and error text, joined by a line break, are traced and matched below.
                    if (base.ExecuteTask((AsyncTask)command, (string)null, (IAN)0, 1d))
                    {
                        return true;
                    }

                    output = (((KMN)command).Result as string) + Environment.NewLine + ((KMN)command).ErrorText;
                    Trace.WriteLine(StringTable.Get(5078) + output);
                    if (output != null)
                    {
                        // Output is trimmed and lowercased before matching, so each marker check
                        // is a lowercase substring test. The checks go in priority order, and each
                        // matched marker sets ErrorText and ErrorCode.
                        output = output.Trim().ToLower();
                        if (output.Contains(StringTable.Get(169)))
                        {
                            ErrorText = StringTable.Get(169);
                            ErrorCode = 2;
                            return false;
                        }
                        else if (output.Contains(StringTable.Get(198)))
                        {
                            ErrorText = StringTable.Get(198);
                            ErrorCode = 3;
                            return false;
                        }
                        else if (output.Contains(StringTable.Get(3840)))
                        {
                            // This marker sets an ErrorText different from the one matched and
                            // leaves ErrorCode unchanged.
                            ErrorText = StringTable.Get(5113);
                            return false;
                        }
                        else if (output.Contains(StringTable.Get(3752)))
                        {
                            // An output with the outer marker but neither inner marker still
                            // returns false, leaving ErrorText and ErrorCode unchanged.
                            if (output.Contains(StringTable.Get(5146)))
                            {
                                ErrorText = StringTable.Get(5146);
                                ErrorCode = 30;
                            }
                            else if (output.Contains(StringTable.Get(5181)))
                            {
                                ErrorText = StringTable.Get(5228);
                                ErrorCode = 8;
                            }

                            return false;
                        }
                        else if (errorText.Length > 0)
                        {
                            output = errorText.ToString();
                            break;
                        }
                        else if (!output.Contains(StringTable.Get(4729)))
                        {
                            output = string.Empty;
                        }
                    }

                    return false;
                }
            }

            return base.EV;
        }
        /// <summary>
        /// Cancels the task when e.Result, trimmed, equals StringTable 5281.
        /// </summary>
        private void OnReadLine(object sender, ZALRELIN.Device.AsyncTaskReadLineEventArgs e)
        {
            if (e.Result.Trim() == StringTable.Get(5281))
            {
                Cancel();
            }
        }
    }
    public class AppMovePlaceTask : BMN
    {
        private string serial;
        private AndroidAppInstallMedia installLocation;
        private AndroidAppInstallOptions installOptions;
        private string apkPath;
        internal AppMovePlaceTask(string serial, string apkPath, AndroidAppInstallMedia location, AndroidAppInstallOptions options, ZALRELIN.Device.SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            installOptions = options;
            this.apkPath = apkPath;
            installLocation = location;
            this.serial = serial;
        }
        /// <summary>
        /// Runs MovePlaceExecutionTask. Success requires both that task's success and StringTable
        /// 231 in its lowercased output; StringTable 169 throws AdbDeviceOfflineException out of
        /// OnWork instead.
        /// </summary>
        protected override bool OnWork(object state)
        {
            bool succeeded = false;
            var errorText = new System.Text.StringBuilder();
            var output = string.Empty;
            var command = new MovePlaceExecutionTask(serial, apkPath, installLocation, installOptions, null, null);
            if (base.ExecuteTask((YMN)command))
            {
                output = (((KMN)command).Result as string) + Environment.NewLine + ((KMN)command).ErrorText;
                Trace.WriteLine(StringTable.Get(5326) + output);
                if (output != null)
                {
                    output = output.ToLower();
                    if (output.Contains(StringTable.Get(169)))
                    {
                        // The offline marker is checked first, so output containing both markers
                        // throws rather than succeeding.
                        throw new AdbDeviceOfflineException();
                    }
                    else if (output.Contains(StringTable.Get(231)))
                    {
                        succeeded = true;
                    }

                    var separators = new string[1];
                    separators[0] = Environment.NewLine;
                    // Lines are split on Environment.NewLine with empty entries dropped. The first
                    // line starting with StringTable 246 has leading [ and trailing ] removed from
                    // its remainder, so [abc_def] becomes abc_def.
                    var lines = output.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                    string line;
                    var index = 0;
                    while (index < lines.Length)
                    {
                        line = lines[index];
                        if (line.StartsWith(StringTable.Get(246)))
                        {
                            var remainder = line.Substring(StringTable.Get(246).Length);
                            var trimStart = new char[1];
                            trimStart[0] = '[';
                            var trimmed = remainder.TrimStart(trimStart);
                            var trimEnd = new char[1];
                            trimEnd[0] = ']';
                            errorText.Append(trimmed.TrimEnd(trimEnd));
                            break;
                        }

                        index++;
                    }

                    if (errorText.Length > 0)
                    {
                        output = errorText.ToString();
                    }
                }
            }

            return succeeded;
        }
    }
}
