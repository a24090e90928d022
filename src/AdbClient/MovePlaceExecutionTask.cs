/*
 * Builds one install command from the options and location, sends it over the action's AdbSocket,
 * and parses the reply into a result, ErrorText and ErrorCode. OnWork first decides whether two
 * optional flags may be added, using a device SDK level cached per serial. RunInstall then opens
 * the socket with device selection, sends the command, reads every reply line and closes the
 * socket in a finally block.
 */
using System;
using System.Text;
using AdbHelper;
using ZALRELIN.Device.Android;
using ZALRELIN.Device;
namespace AdbClient
{
    internal class MovePlaceExecutionTask : ActionBase
    {
        private string apkPath;
        private AndroidAppInstallMedia installLocation;
        private AndroidAppInstallOptions installOptions;
        public MovePlaceExecutionTask(string serial, string path, AndroidAppInstallMedia location, AndroidAppInstallOptions options, ZALRELIN.Device.SyncCompletedHandler completed, object userState):base(serial, completed, userState)
        {
            apkPath = path;
            installLocation = location;
            installOptions = options;
        }
        /// <summary>
        /// Shared by all instances and keyed by ConnectionId, which is Adb.Serial. All access goes
        /// through a Monitor on the dictionary itself. Only parsed levels are stored, so a failed
        /// query is tried again on the next install.
        /// </summary>
        private readonly static System.Collections.Generic.Dictionary<string, int> sdkVersions = new System.Collections.Generic.Dictionary<string, int>();
        protected override bool OnWork(object state)
        {
            var result = false;
            var allowExtendedFlags = false;
            var allowLocationFlag = false;
            // The SDK level is looked up only for AllowDowngrade or for an Auto or Memory
            // location. An SD install without AllowDowngrade skips the query and leaves both flags
            // false.
            if ((installOptions & AndroidAppInstallOptions.AllowDowngrade) == AndroidAppInstallOptions.AllowDowngrade || installLocation == AndroidAppInstallMedia.Auto || installLocation == AndroidAppInstallMedia.Memory)
            {
                int sdkVersion;
                var syncRoot = sdkVersions;
                // The lock is held across the query itself, so concurrent installs wait for it
                // even when they target other devices.
                System.Threading.Monitor.Enter(syncRoot);
                try
                {
                    if (!sdkVersions.TryGetValue(this.ConnectionId, out sdkVersion))
                    {
                        var query = new Z(Adb.Serial, StringTable.Get(2456), null, null);
                        if (base.ExecuteTask((YMN)query))
                        {
                            try
                            {
                                // A value Convert.ToInt32 rejects is swallowed. sdkVersion then
                                // keeps the 0 that the missed TryGetValue set, as it also does
                                // when the query fails, so both flags stay false.
                                sdkVersion = System.Convert.ToInt32(query.YV);
                                sdkVersions.Add(this.ConnectionId, sdkVersion);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(syncRoot);
                }

                // Level 17 or higher allows the downgrade flag and 8 or higher the location flag;
                // for example, level 16 gives false and true.
                allowExtendedFlags = sdkVersion >= 17;
                allowLocationFlag = sdkVersion >= 8;
            }
            result = RunInstall(allowExtendedFlags, allowLocationFlag);
            return result;
        }
        private bool RunInstall(bool allowExtendedFlags, bool allowLocationFlag)
        {
            var result = false;
            // The socket is opened without a version check but with device selection; a failed
            // open skips the command and returns false.
            if (Adb.Open((IAsyncTaskExecution)this, false, true))
            {
                try
                {
                    // The three progress increments add up to 1.0 over a full run.
                    base.IncrementProgress(0.1);
                    var command = new StringBuilder();
                    command.Append(StringTable.Get(3587));
                    if ((installOptions & AndroidAppInstallOptions.Overwrite) == AndroidAppInstallOptions.Overwrite)
                    {
                        command.Append(StringTable.Get(3620));
                    }

                    if (allowExtendedFlags && (installOptions & AndroidAppInstallOptions.AllowDowngrade) == AndroidAppInstallOptions.AllowDowngrade)
                    {
                        command.Append(StringTable.Get(3627));
                    }

                    // An explicit location of AndroidAppInstallMedia.SD always adds its flag
                    // regardless of SDK level. Any other location gets the alternate flag only on
                    // level 8 or higher.
                    if (installLocation == AndroidAppInstallMedia.SD)
                    {
                        command.Append(StringTable.Get(3641));
                    }
                    else if (allowLocationFlag)
                    {
                        command.Append(StringTable.Get(3634));
                    }

                    command.AppendFormat(StringTable.Get(3648), apkPath);
                    if (Adb.Send(command.ToString()))
                    {
                        base.IncrementProgress(0.1);
                        // ReadLines passes each line to WriteOutput, and its result becomes the
                        // return value unless a success line below sets it to true. The error
                        // branches leave it as it is.
                        result = Adb.ReadLines(new LineReceivedHandler(base.WriteOutput));
                        base.IncrementProgress(0.8);
                        var message = new StringBuilder();
                        // The text from YV is lowercased, so the case-sensitive prefix checks
                        // against StringTable 246 and 3752 match only lowercase prefixes.
                        var output = ((BMN)this).YV.ToLower();
                        var separators = new string[1];
                        separators[0] = Environment.NewLine;
                        var lines = output.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                        string line;
                        var index = 0;
                        while (index < lines.Length)
                        {
                            line = lines[index];
                            // The first success line returns true at once, leaving ErrorCode and
                            // the message unchanged.
                            if (line.StartsWith(StringTable.Get(231), StringComparison.CurrentCultureIgnoreCase))
                            {
                                return result = true;
                            }

                            if (line.StartsWith(StringTable.Get(246)))
                            {
                                var remainder = line.Substring(StringTable.Get(246).Length);
                                var trimStart = new char[1];
                                trimStart[0] = '[';
                                string trimmed = remainder.TrimStart(trimStart);
                                var trimEnd = new char[2];
                                trimEnd[0] = ']';
                                trimEnd[1] = '\r';
                                // Both ']' and '\r' are trimmed from the end, so [abc_def]
                                // followed by a carriage return yields abc_def and an ErrorText of
                                // abc def.
                                string errorName = trimmed.TrimEnd(trimEnd);
                                ErrorText = errorName.Replace('_', ' ');
                                if (!String.IsNullOrEmpty(errorName))
                                {
                                    // Up to three StringTable prefixes are removed in this fixed
                                    // order, each only if present. Every occurrence of StringTable
                                    // 284 is then removed, and the rest is left for Enum.Parse to
                                    // match without regard to case.
                                    if (errorName.StartsWith(StringTable.Get(3661), StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        errorName = errorName.Substring(StringTable.Get(3661).Length);
                                    }

                                    if (errorName.StartsWith(StringTable.Get(3704), StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        errorName = errorName.Substring(StringTable.Get(3704).Length);
                                    }

                                    if (errorName.StartsWith(StringTable.Get(3735), StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        errorName = errorName.Substring(StringTable.Get(3735).Length);
                                    }

                                    errorName = errorName.Replace(StringTable.Get(284), String.Empty);
                                }

                                try
                                {
                                    // If the name matches no enum member, Enum.Parse throws and
                                    // ErrorCode becomes 0 rather than failing the install.
                                    var errorCode = (AndroidAppInstallErrorCode)System.Enum.Parse(typeof(AndroidAppInstallErrorCode), errorName, true);
                                    ErrorCode = (int)errorCode;
                                }
                                catch
                                {
                                    ErrorCode = 0;
                                }

                                // base.ErrorText here is ActionBase's getter, so the message holds
                                // the spaced error name followed by the socket log when there is
                                // one.
                                message.Append(base.ErrorText);
                                break;
                            }
                            else if (line.StartsWith(StringTable.Get(3752)))
                            {
                                message.Append(StringTable.Get(3781));
                                // This prefix gets a fixed StringTable message and ErrorCode 8.
                                ErrorCode = 8;
                                break;
                            }

                            index++;
                        }

                        // This replaces the message set inside the loop. If no line matched,
                        // ErrorText ends up empty.
                        ErrorText = message.ToString();
                    }
                }
                finally
                {
                    // Runs on every exit from the try, including the early return on a success
                    // line, so the socket is closed after every successful open.
                    Adb.Close();
                }
            }

            return result;
        }
    }
}
