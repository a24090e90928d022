using System;
using System.Text;
using A;
using ZALRELIN.Device.Android;
using ZALRELIN.Device;
namespace A
{
    /// <summary>
    /// Installs an APK already on the device through a package-manager shell command. The command
    /// line depends on the device SDK level, and the result is read from the command's text output.
    /// </summary>
    internal class SW : JW
    {
        private string apkPath;
        private XW installLocation;
        private NW installOptions;
        public SW(string serial, string path, XW location, NW options, ZALRELIN.Device.SyncCompletedHandler completed, object userState):base(serial, completed, userState)
        {
            apkPath = path;
            installLocation = location;
            installOptions = options;
        }
        /// <summary>
        /// SDK level per device serial, shared by all instances and guarded by locking the
        /// dictionary itself. A failed query or parse leaves no entry, so the next install queries
        /// again.
        /// </summary>
        private readonly static System.Collections.Generic.Dictionary<string, int> sdkVersions = new System.Collections.Generic.Dictionary<string, int>();
        protected override bool I(object state)
        {
            var result = false;
            var allowExtendedFlags = false;
            var allowLocationFlag = false;
            // The SDK level is only queried when an option or location flag might be emitted.
            // Otherwise both flags stay false and no extra device round trip is made.
            if ((installOptions & NW.LL) == NW.LL || (int)installLocation == 0 || installLocation == XW.DL)
            {
                int sdkVersion;
                var syncRoot = sdkVersions;
                System.Threading.Monitor.Enter(syncRoot);
                try
                {
                    // If the query fails or its output is not an integer, sdkVersion stays 0, so
                    // both version checks below come out false.
                    if (!sdkVersions.TryGetValue(this.LL, out sdkVersion))
                    {
                        var query = new Z(au.Serial, NQ.I(2456), null, QB.I);
                        if (base.NB((YMN)query))
                        {
                            try
                            {
                                sdkVersion = System.Convert.ToInt32(query.YV);
                                sdkVersions.Add(this.LL, sdkVersion);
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

                // Extended flags need level 17 or higher and the location flag needs level 8 or
                // higher. For example, level 16 allows the location flag but not the extended
                // flag.
                allowExtendedFlags = sdkVersion >= 17;
                allowLocationFlag = sdkVersion >= 8;
            }
            result = RunInstall(allowExtendedFlags, allowLocationFlag);
            return result;
        }
        private bool RunInstall(bool allowExtendedFlags, bool allowLocationFlag)
        {
            var result = false;
            // The device is selected without checking the server version. The socket is always
            // closed in the finally block, whatever the outcome.
            if (au.I((GJN)this, false, true))
            {
                try
                {
                    base.QB(0.1);
                    var command = new StringBuilder();
                    command.Append(NQ.I(3587));
                    if ((installOptions & NW.DL) == NW.DL)
                    {
                        command.Append(NQ.I(3620));
                    }

                    if (allowExtendedFlags && (installOptions & NW.LL) == NW.LL)
                    {
                        command.Append(NQ.I(3627));
                    }

                    // An explicit location of XW.LL always adds its flag regardless of SDK level.
                    // Any other location gets the alternate flag only on level 8 or higher.
                    if (installLocation == XW.LL)
                    {
                        command.Append(NQ.I(3641));
                    }
                    else if (allowLocationFlag)
                    {
                        command.Append(NQ.I(3634));
                    }

                    command.AppendFormat(NQ.I(3648), apkPath);
                    if (au.Z(command.ToString()))
                    {
                        base.QB(0.1);
                        result = au.I(new ZW(base.BL));
                        base.QB(0.8);
                        var message = new StringBuilder();
                        // The output is lowercased before matching, so the prefix checks below
                        // compare against lowercase text.
                        var output = ((BMN)this).YV.ToLower();
                        var separators = RQ.I(1);
                        separators[0] = Environment.NewLine;
                        var lines = output.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                        string line;
                        var index = 0;
                        while (index < (int)MQ.I(lines))
                        {
                            line = lines[index];
                            // The first success line returns true at once, leaving TW and the
                            // message unchanged.
                            if (line.StartsWith(NQ.I(231), StringComparison.CurrentCultureIgnoreCase))
                            {
                                return result = true;
                            }

                            // A failure line has the form prefix[CODE]. Brackets and a trailing CR
                            // are stripped, and underscores become spaces to build the readable
                            // message.
                            if (line.StartsWith(NQ.I(246)))
                            {
                                var remainder = line.Substring(NQ.I(246).Length);
                                var trimStart = IQ.I(1);
                                trimStart[0] = '[';
                                string trimmed = remainder.TrimStart(trimStart);
                                var trimEnd = IQ.I(2);
                                trimEnd[0] = ']';
                                trimEnd[1] = '\r';
                                string errorName = trimmed.TrimEnd(trimEnd);
                                WL = errorName.Replace('_', ' ');
                                if (!String.IsNullOrEmpty(errorName))
                                {
                                    // Known prefixes are stripped in this fixed order, then the
                                    // remaining separator text is removed, so the name can match
                                    // an AndroidAppInstallErrorCode member, ignoring case.
                                    if (errorName.StartsWith(NQ.I(3661), StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        errorName = errorName.Substring(NQ.I(3661).Length);
                                    }

                                    if (errorName.StartsWith(NQ.I(3704), StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        errorName = errorName.Substring(NQ.I(3704).Length);
                                    }

                                    if (errorName.StartsWith(NQ.I(3735), StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        errorName = errorName.Substring(NQ.I(3735).Length);
                                    }

                                    errorName = errorName.Replace(NQ.I(284), String.Empty);
                                }

                                try
                                {
                                    // If the name matches no enum member, Enum.Parse throws and TW
                                    // becomes 0 rather than failing the install.
                                    var errorCode = (AndroidAppInstallErrorCode)System.Enum.Parse(typeof(AndroidAppInstallErrorCode), errorName, true);
                                    TW = (int)errorCode;
                                }
                                catch
                                {
                                    TW = 0;
                                }

                                message.Append(base.WL);
                                break;
                            }
                            else if (line.StartsWith(NQ.I(3752)))
                            {
                                message.Append(NQ.I(3781));
                                TW = 8;
                                break;
                            }

                            index++;
                        }

                        // This replaces the message set inside the loop. If no line matched, WL
                        // ends up empty.
                        WL = message.ToString();
                    }
                }
                finally
                {
                    au.I();
                }
            }

            return result;
        }
    }
}
