/*
 * Installs an APK on the device by sending a shell command built from table strings, with an
 * optional reinstall part, and then sorts the captured output into success or failure. Progress
 * moves by 0.1, 0.1 and 0.8 around sending the command and reading the reply. Two substrings in
 * the lowercased output map to error codes 3 and 4. Otherwise the output is scanned line by line
 * for a success prefix, or for a failure prefix whose bracketed code is parsed into
 * InstallFailure. The session is ended in a finally block whenever Begin succeeded.
 */
namespace AdbHelper
{
    using DeviceHandling;
    using System;
    using System.Text;

    /// <summary>
    /// Task to install apk package on the device.
    /// </summary>
    class InstallTask : ProcessTask
    {
        string _apkFilePath;
        InstallOptions _options;

        internal InstallTask(string id, string apkPath, InstallOptions options, Device.SyncCompletedHandler handler, object state)
            : base(id, handler, state)
        {
            _apkFilePath = apkPath;
            _options = options;
        }

        protected override bool Execute(object state)
        {
            bool bSuccess = false;
            if (Adb.Begin(this, false, true))
            {
                try
                {
                    IncrementProgress(0.1);
                    StringBuilder command = new StringBuilder();
                    command.Append(StringTable.Get(77));
                    // Reinstall is tested as a bit flag, so it is still applied when it is
                    // combined with other options.
                    if ((_options & InstallOptions.Reinstall) == InstallOptions.Reinstall)
                    {
                        command.Append(StringTable.Get(114));
                    }
                    command.AppendFormat(StringTable.Get(121), _apkFilePath);
                    if (Adb.SendCommand(command.ToString()))
                    {
                        IncrementProgress(0.1);
                        bSuccess = Adb.ReadOutput(new DeviceOutputReceiver(Id));
                        IncrementProgress(0.8);
                        // The read result is overwritten here, so from this point success comes
                        // only from finding the success line below.
                        bSuccess = false;

                        string output = Output.ToLower();
                        if (output != null)
                        {
                            Log.Write(StringTable.Get(130) + output, LogLevel.Debug);
                            output = output.ToLower();
                            if (output.Contains(StringTable.Get(169)))
                            {
                                ErrorCode = 3;
                                FailMessage = StringTable.Get(169);
                                return false;
                            }
                            if (output.Contains(StringTable.Get(198)))
                            {
                                ErrorCode = 4;
                                FailMessage = StringTable.Get(198);
                                return false;
                            }
                        }

                        string[] lines = output.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string line in lines)
                        {
                            if (line.StartsWith(StringTable.Get(231), StringComparison.CurrentCultureIgnoreCase))
                            {
                                return true;
                            }
                            if (line.StartsWith(StringTable.Get(246)))
                            {
                                // Example: a failure line whose text after the prefix is [X_Y]
                                // becomes X_Y once the brackets and any trailing '\r' are trimmed.
                                // FailMessage then gets X Y with underscores turned into spaces.
                                // After that, an optional leading table prefix and every
                                // occurrence of another table string are removed before parsing.
                                string code = line.Substring(StringTable.Get(246).Length).TrimStart('[').TrimEnd(']', '\r');
                                FailMessage = code.Replace('_', ' ');
                                if (!string.IsNullOrEmpty(code))
                                {
                                    if (code.StartsWith(StringTable.Get(263), StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        code = code.Substring(StringTable.Get(263).Length);
                                    }
                                    code = code.Replace(StringTable.Get(284), string.Empty);
                                }
                                try
                                {
                                    // Enum.Parse ignores case here. A name that matches no
                                    // InstallFailure member throws and is recorded as 0. If no
                                    // success or failure line is found, the method returns false
                                    // and leaves ErrorCode as it was.
                                    ErrorCode = (int)Enum.Parse(typeof(InstallFailure), code, true);
                                }
                                catch
                                {
                                    ErrorCode = 0;
                                }
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    Adb.End();
                }
            }
            return bSuccess;
        }
    }
}
