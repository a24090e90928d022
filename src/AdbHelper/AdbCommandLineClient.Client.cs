/*
 * Wraps the adb command-line tool. Each query builds a TaskCommandLine for a serial and an
 * argument string, runs it either under a parent WaitableTask or on its own, and parses the text
 * collected from the task result. Device listing, state lookup, package listing, pulls and
 * forwards all go through the private core Run, which merges the tool output with any error
 * description and returns the task's success. Error words in that output are turned into specific
 * exceptions such as NotRootDeviceException, DeviceNotFoundException and DeviceOfflineException.
 * Picking a local port for forwarding is serialized by a shared lock. Server restart and cleanup
 * kill adb and aapt processes by name.
 */
using DeviceHelper;
using DeviceInfo;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Tasks;
using Utility;

namespace AdbHelper
{
    public static partial class AdbCommandLineClient
    {
        private const string ADB_FORK_SERVER = @"adb fork-server server";
        /// <summary>
        /// Matches one line of the device listing. Group 1 captures the serial, which may have one
        /// space-separated second part and a ':port' suffix. Group 2 captures the state word, and
        /// groups 3 to 5 capture the optional product, model and device fields. GetDevices reads
        /// only group 1.
        /// </summary>
        private const string REGEX_DEVICE_LIST = @"^([\?A-Za-z0-9_-]+(?:\s?[\?\.A-Za-z0-9_-]+)?(?:\:\d{1,})?)\s+(device|offline|unknown|unauthorized|auth|offline:wait_for_authorization|bootloader|fastboot|recovery|download)(?:\s+product:([\S]+)\s+model\:([\S]+)\s+device\:([\S]+))?$";
        /// <summary>
        /// Held for the whole of the public FindFreePort, so two callers cannot pick and forward
        /// the same local port at the same time.
        /// </summary>
        private static readonly object _lockPort = new object();

        #region hidden

        /// <summary>
        /// Creates the command task and starts it at once. The caller reads the outcome from the
        /// returned task, since there is no return value to check.
        /// </summary>
        public static ITask Run(string arguments, string serial, AdbTaskCallback callback, object data)
        {
            RunnableTask p = RunAsync(arguments, serial, callback, data);

            p.Run();

            return p;
        }

        public static ITask Run(string arguments, string serial, bool wait, AdbTaskCallback callback, object data)
        {
            RunnableTask p = RunAsync(arguments, serial, callback, data);

            p.Run();

            return p;
        }

        /// <summary>
        /// Builds the command task without starting it, so the caller decides when to run or queue
        /// it. Uninstall and both StartServerAndRun methods hand back this unstarted task.
        /// </summary>
        public static RunnableTask RunAsync(string arguments, string serial, AdbTaskCallback callback, object data)
        {
            TaskCommandLine p = new TaskCommandLine(serial, arguments, callback, data);

            return p;
        }

        #endregion

        #region run
        /// <summary>
        /// A timeout of -1 makes the core overload wait through the root or the task itself instead
        /// of doing a timed wait.
        /// </summary>
        public static bool Run(WaitableTask root, string arguments, string serial, out string output)
        {
            return Run(root, arguments, serial, -1, out output);
        }
        private static bool Run(WaitableTask root, string arguments, string serial, int timeout, out string output)
        {
            return Run(root, arguments, serial, null, null, timeout, out output);
        }

        private static bool Run(WaitableTask root, string arguments, string serial, AdbTaskCallback callback, object data, out string output)
        {
            return Run(root, arguments, serial, -1, out output);
        }

        /// <summary>
        /// Core runner behind every blocking query here. With a root, the task is attached and
        /// waited on: AddTaskWait is used when timeout is positive and RunAndWait otherwise.
        /// Without a root, a positive timeout only starts the task, while no timeout waits for it.
        /// The value returned is the task's IsSuccess, not the wait result.
        /// </summary>
        private static bool Run(WaitableTask root, string arguments, string serial, AdbTaskCallback callback, object data, int timeout, out string output)
        {
            // Output is never null on return, so callers can lowercase or search it directly.
            output = string.Empty;

            TaskCommandLine task = new TaskCommandLine(serial, arguments, callback, data);

            bool result;

            if (root != null)
            {
                if (timeout > 0)
                {
                    result = root.AddTaskWait(task, timeout, 0d);
                }
                else
                {
                    result = root.RunAndWait(task, 0d);
                }
            }
            else
            {
                if (timeout > 0)
                {
                    result = task.Run();
                }
                else
                {
                    result = task.Wait();
                }
            }

            // The result is read with the same timeout. A null result leaves output empty.
            ITaskResult error = task.GetResult(timeout);

            if (error != null)
            {
                output = error.Output.ToString();

                // The description is appended after a newline only on failure, so callers that
                // search for error words see both the tool output and the description.
                if (!error.Success)
                {
                    if (!string.IsNullOrEmpty(error.Description))
                    {
                        output = StringUtils.SafeAppend(output, Environment.NewLine, error.Description);
                    }
                }
            }

            if ((!result || error == null) && timeout > 0)
            {
                // Cancels only when a timeout was given and the wait did not succeed, so a
                // timed-out command is not left running. Without a root, Run only tells that the
                // task started, so a missing result is what shows it did not finish.
                task.Cancel();
            }

            // The return value comes from the task's own state, read after any cancel above, and
            // not from the wait result.
            result = task.IsSuccess;

            return result;
        }
        #endregion

        /// <summary>
        /// Returns the distinct serials found in the listing, or an empty array when the command
        /// fails. Lines that do not match the device regex, such as a header line, are skipped.
        /// </summary>
        public static string[] GetDevices(WaitableTask root)
        {
            Dictionary<string, string> serials = new Dictionary<string, string>();

            string output;

            if (!Run(root, AdbCommandLineClient.GET_DEVICES, string.Empty, null, null, -1, out output))
            {
                return new string[0];
            }

            string[] lines = output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string line in lines)
            {
                // IgnoreCase lets state words in other cases, such as 'DEVICE', still match the
                // pattern.
                Regex r = new Regex(REGEX_DEVICE_LIST, RegexOptions.IgnoreCase | RegexOptions.Compiled);

                Match m = r.Match(line);

                if (m.Success)
                {
                    string serial = m.Groups[1].Value;

                    // A serial listed twice is kept once.
                    if (!serials.ContainsKey(serial))
                    {
                        serials.Add(serial, null);
                    }
                }
            }

            string[] result = new String[serials.Count];

            serials.Keys.CopyTo(result, 0);

            return result;
        }

        /// <summary>
        /// Finds the row whose first tab-separated column equals serial, ignoring case, and returns
        /// its second column lowercased. For example, the row 'ABC123\tDevice' with serial 'abc123'
        /// gives 'device'. Rows without exactly two columns are skipped. An empty string comes back
        /// when the command fails, the output is empty or no row matches.
        /// </summary>
        public static string GetStateText(WaitableTask root, string serial)
        {
            string output;

            bool result = Run(root, AdbCommandLineClient.GET_DEVICES, string.Empty, null, null, out output);

            if (result)
            {
                if (!string.IsNullOrEmpty(output))
                {
                    string[] rows = output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string row in rows)
                    {
                        string[] cols = row.Split(new[] { "\t" }, StringSplitOptions.RemoveEmptyEntries);

                        if (cols.Length == 2)
                        {
                            string val0 = cols[0];
                            string val1 = cols[1];

                            if (string.Equals(val0, serial, StringComparison.CurrentCultureIgnoreCase))
                            {
                                return val1.ToLower();
                            }
                        }
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Empty state text, which GetStateText returns when the device is not listed, maps to
        /// UserState.Invalid. FindFreePort relies on this to stop its port scan.
        /// </summary>
        public static UserState GetState(WaitableTask root, string serial)
        {
            string userState = GetStateText(root, serial);

            return userStateFromString(userState);
        }

        /// <summary>
        /// Lowercases the text and maps it through the DeviceState constants. Null or empty text
        /// yields Invalid, and any other unmatched text yields unknown.
        /// </summary>
        public static UserState userStateFromString(string userState)
        {
            if (string.IsNullOrEmpty(userState))
            {
                return UserState.Invalid;
            }

            switch (userState.ToLower())
            {
                case DeviceState.DEVICE:
                    return UserState.system;
                case DeviceState.API14:
                case DeviceState.ONLINE:
                    return UserState.online;
                case DeviceState.RECOVERY:
                    return UserState.recovery;
                case DeviceState.OFFLINE:
                    return UserState.offline;
                case DeviceState.BOOTLOADER:
                    // When AdbSettings.Mode is 31, a bootloader state is reported as online
                    // instead of bootloader.
                    if (AdbSettings.Mode == 31)
                    {
                        return UserState.online;
                    }
                    return UserState.bootloader;
                case DeviceState.FASTBOOT:
                    return UserState.fastboot;
            }

            return UserState.unknown;
        }

        /// <summary>
        /// True when a row of the formatted listing has exactly one ':', its first part is serial
        /// and its second part equals state exactly, case-sensitive.
        /// </summary>
        public static bool CheckState(WaitableTask root, string serial, string state)
        {
            // The command runs with an empty serial rather than the one being checked; the serial
            // is matched in the output instead.
            string cmd = string.Format(AdbCommandLineClient.GET_DEVICE_LIST, state);

            string res;

            bool result = Run(root, cmd, string.Empty, null, null, out res);

            if (result)
            {
                if (!string.IsNullOrEmpty(res))
                {
                    string[] rows = res.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string row in rows)
                    {
                        // RemoveEmptyEntries means a row such as 'abc:' gives one column and is
                        // skipped.
                        string[] cols = row.Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries);

                        if (cols.Length == 2)
                        {
                            if (cols[0].Equals(serial) && cols[1].Equals(state))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Runs ETaskCommandLineAdbRootOrShell on its own through Execute, not under root. Output
        /// and resultCode are set only when Execute succeeds; otherwise they stay empty and 0, and
        /// false is returned.
        /// </summary>
        public static bool RunRootOrShell(WaitableTask root, string serial, string command, out string output, out int resultCode)
        {
            resultCode = 0;
            output = string.Empty;

            ETaskCommandLineAdbRootOrShell adbTask = new ETaskCommandLineAdbRootOrShell(serial, command, null, AdbTaskCallback.Task);
            bool ok = adbTask.Execute();

            if (ok)
            {
                // An exception while reading Output or ResultCode is swallowed and turns into a
                // false return.
                try
                {
                    output = adbTask.Output;
                    resultCode = adbTask.ResultCode;
                    return true;
                }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// Builds a name-to-path map from rows split on '\n' and then on ':'. Each row needs
        /// exactly one ':' with a non-empty part on each side. For example,
        /// '[com.example:/data/app/base.apk]\r' gives name 'com.example' and path
        /// '/data/app/base.apk'. The first path seen for a name is kept. A failed command gives an
        /// empty map, and an exception returns the map as filled so far.
        /// </summary>
        public static IDictionary<string, string> ListPackages(WaitableTask root, string serial)
        {
            Dictionary<string, string> packages = new Dictionary<string, string>();

            try
            {
                string output;
                bool result = Run(root, AdbCommandLineClient.LIST_PACKAGES, serial, out output);
                if (result)
                {
                    if (!string.IsNullOrEmpty(output))
                    {
                        string[] rows = output.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string row in rows)
                        {
                            // StringSplitOptions.None keeps empty parts, so a path that holds
                            // another ':' gives three columns and that row is dropped.
                            string[] cols = row.Split(new[] { ":" }, StringSplitOptions.None);

                            if (cols.Length == 2)
                            {
                                string name = cols[0].TrimStart(new[] { '[' });
                                string path = cols[1].TrimEnd(new[] { '\r', ']' });

                                if (!string.IsNullOrEmpty(name))
                                {
                                    if (!string.IsNullOrEmpty(path))
                                    {
                                        if (!packages.ContainsKey(name))
                                        {
                                            packages.Add(name, path);
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("ListPackages exception. {0}", e.Message));
            }

            return packages;
        }

        /// <summary>
        /// Pulls src with the PULL format and returns the command output in dest. A failed first
        /// run whose output mentions 'no such file' is run once more with the same command. The
        /// error checks below then apply whether or not the run succeeded.
        /// </summary>
        public static bool PullFile(WaitableTask root, string serial, string src, int timeout, out string dest)
        {
            string command = string.Format(AdbCommandLineClient.PULL, src);

            bool result = Run(root, command, serial, timeout, out dest);

            string lowered = dest.ToLower();
            if (!result)
            {
                if (lowered.Contains(@"no such file"))
                {
                    result = Run(root, command, serial, timeout, out dest);
                }
            }

            lowered = dest.ToLower();
            if (lowered != null)
            {
                // These matches use dest as returned, not the lowered copy, so their case must
                // agree with the error constants. Permission or mapping errors are tested before
                // 'offline'.
                if (dest.Contains(AdbCommandLineClient.ErrorPermissionDeniedAlt))
                {
                    throw new NotRootDeviceException();
                }
                if (dest.Contains(AdbCommandLineClient.ErrorMappingSrcAlt))
                {
                    throw new NotRootDeviceException();
                }
                else if (dest.Contains(@"offline"))
                {
                    throw new DeviceNotFoundException();
                }
            }

            // Only '\r' and '\n' at either end are removed; inner line breaks stay.
            dest = dest.Trim(new[] { '\r', '\n' });

            return result;
        }

        /// <summary>
        /// A timeout of -1 lets the pull wait without a time limit.
        /// </summary>
        public static bool PullSystemFile(WaitableTask root, string serial, out string output)
        {
            return PullSystemFile(root, serial, -1, out output);
        }

        public static bool PullSystemFile(WaitableTask root, string serial, int timeout, out string output)
        {
            return PullFile(root, serial, AdbCommandLineClient.SYSTEM_FILE, timeout, out output);
        }

        public static bool PullConfigFile(WaitableTask root, string serial, int timeout, out string output)
        {
            return PullFile(root, serial, AdbCommandLineClient.CONFIG_FILE, timeout, out output);
        }

        public static bool PullInfoFile(WaitableTask root, string serial, int timeout, out string output)
        {
            return PullFile(root, serial, AdbCommandLineClient.INFO_FILE, timeout, out output);
        }

        public static bool PullStatusFile(WaitableTask root, string serial, int timeout, out string output)
        {
            return PullFile(root, serial, AdbCommandLineClient.STATUS_FILE, timeout, out output);
        }

        /// <summary>
        /// Returns the uninstall task unstarted; the caller must run it.
        /// </summary>
        public static RunnableTask Uninstall(string serial, AdbTaskCallback callback, object data)
        {
            return RunAsync(AdbCommandLineClient.UNINSTALL, serial, callback, data);
        }

        /// <summary>
        /// Blocks until the uninstall finishes and returns its success, discarding the output.
        /// </summary>
        public static bool UninstallApplication(WaitableTask root, string serial)
        {
            string output;

            return Run(root, AdbCommandLineClient.UNINSTALL, serial, null, null, out output);
        }

        /// <summary>
        /// Runs KILL and then START_SERVER in that order, and returns true whatever either command
        /// produced.
        /// </summary>
        public static bool RestartServer(WaitableTask root)
        {
            string result;

            Run(root, AdbCommandLineClient.KILL, null, out result);

            StartServer(root);

            return true;
        }

        public static void StartServer(WaitableTask root)
        {
            string result;

            Run(root, AdbCommandLineClient.START_SERVER, null, null, null, out result);
        }

        /// <summary>
        /// The start command has finished before the SERVER_COMMAND task is built, and that task is
        /// returned unstarted.
        /// </summary>
        public static RunnableTask StartServerAndRun(WaitableTask root, string serial, AdbTaskCallback callback, object data)
        {
            StartServer(root);

            return RunAsync(AdbCommandLineClient.SERVER_COMMAND, serial, callback, data);
        }

        /// <summary>
        /// Same order as StartServerAndRun, but the returned task uses SERVER_COMMAND_ALT.
        /// </summary>
        public static RunnableTask StartServerAndRunAlt(WaitableTask root, string serial, AdbTaskCallback callback, object data)
        {
            StartServer(root);

            return RunAsync(AdbCommandLineClient.SERVER_COMMAND_ALT, serial, callback, data);
        }

        /// <summary>
        /// Runs with a timeout of 20000 and classifies the lowercased output. A failed run, or
        /// ErrorFailureAlt in the output even after success, leads to checks in this order:
        /// permission or mapping text throws NotRootDeviceException; 'offline' kills adb and aapt
        /// processes, then throws DeviceNotFoundException; ErrorUnknownAlt throws
        /// AdbCommandException; anything else returns Failed.
        /// </summary>
        public static AdbCommandResult ExecuteCommand(string arguments, string serial, WaitableTask root)
        {
            string output;

            bool result = Run(root, arguments, serial, 20000, out output);

            output = output.ToLower();

            if (!result || output.Contains(AdbCommandLineClient.ErrorFailureAlt))
            {
                if (output.Contains(AdbCommandLineClient.ErrorPermissionDeniedAlt))
                {
                    throw new NotRootDeviceException();
                }
                if (output.Contains(AdbCommandLineClient.ErrorMappingSrcAlt))
                {
                    throw new NotRootDeviceException();
                }
                // Because of the order, output that has both a permission error and 'offline'
                // throws NotRootDeviceException, and no processes are killed.
                if (output.Contains(@"offline"))
                {
                    CloseEmulators();
                    throw new DeviceNotFoundException();
                }
                if (output.Contains(AdbCommandLineClient.ErrorUnknownAlt))
                {
                    throw new AdbCommandException();
                }
                return AdbCommandResult.Failed;
            }

            return AdbCommandResult.Success;
        }

        /// <summary>
        /// Same classification as ExecuteCommand, except that ErrorStorageAlt is checked first. It
        /// throws InsufficientStorageException before any other error text is considered.
        /// </summary>
        public static AdbCommandResult ExecuteInstall(string arguments, string serial, WaitableTask root)
        {
            string output;

            bool result = Run(root, arguments, serial, 20000, out output);

            output = output.ToLower();

            if (!result || output.Contains(AdbCommandLineClient.ErrorFailureAlt))
            {
                if (output.Contains(AdbCommandLineClient.ErrorStorageAlt))
                {
                    throw new InsufficientStorageException();
                }
                if (output.Contains(AdbCommandLineClient.ErrorPermissionDeniedAlt))
                {
                    throw new NotRootDeviceException();
                }
                if (output.Contains(AdbCommandLineClient.ErrorMappingSrcAlt))
                {
                    throw new NotRootDeviceException();
                }
                if (output.Contains(@"offline"))
                {
                    CloseEmulators();
                    throw new DeviceNotFoundException();
                }
                if (output.Contains(AdbCommandLineClient.ErrorUnknownAlt))
                {
                    throw new AdbCommandException();
                }
                return AdbCommandResult.Failed;
            }

            return AdbCommandResult.Success;
        }

        /// <summary>
        /// Scans start up to but not including end, and throws when no port in that range is free. Each
        /// probe takes a fresh snapshot of system ports.
        /// </summary>
        private static int FindFreePort(int start, int end)
        {
            // With start 7767 and end 65535, ports 7767 to 65534 are tried. A start at or above
            // end throws at once.
            for (int port = start; port < end; port++)
            {
                if (IsFreePort(port))
                {
                    return port;
                }
            }
            throw new ArgumentOutOfRangeException(@"Next port not found.");
        }

        /// <summary>
        /// Gathers every local port in use: TCP and UDP listener ports plus the local ports of
        /// active TCP connections. A port may appear more than once.
        /// </summary>
        private static System.Collections.IList FindPorts()
        {
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            System.Net.IPEndPoint[] tcpListenerEndpoints = properties.GetActiveTcpListeners();
            System.Net.IPEndPoint[] udpListenerEndpoints = properties.GetActiveUdpListeners();
            TcpConnectionInformation[] tcpConnections = properties.GetActiveTcpConnections();

            System.Collections.IList result = new System.Collections.ArrayList();

            foreach (System.Net.IPEndPoint endpoint in tcpListenerEndpoints)
            {
                result.Add(endpoint.Port);
            }

            foreach (System.Net.IPEndPoint endpoint in udpListenerEndpoints)
            {
                result.Add(endpoint.Port);
            }

            foreach (TcpConnectionInformation information in tcpConnections)
            {
                result.Add(information.LocalEndPoint.Port);
            }
            return result;
        }

        /// <summary>
        /// A port counts as taken if any TCP or UDP listener, or any TCP connection, uses it on any
        /// address.
        /// </summary>
        private static bool IsFreePort(int port)
        {
            bool free = true;

            var netListeners = AdbCommandLineClient.FindPorts();

            foreach (int listener in netListeners)
            {
                if (listener == port)
                {
                    free = false;
                    break;
                }
            }

            return free;
        }

        /// <summary>
        /// Find unique free port for specified device.
        /// </summary>
        /// <param name="port">specified port.</param>
        /// <param name="serial">device serial.</param>
        /// <returns>Return TRUE if successfully created port forwarding.</returns>
        public static bool FindFreePort(WaitableTask root, ref int port, int remotePort, string serial)
        {
            bool result = false;

            lock (_lockPort)
            {
                // A port of 0 starts the search at 7767.
                if (port == 0)
                {
                    port = 7767;
                }

                string output;
                // First step: if adb already lists a forward for this serial from port to
                // remotePort, ForwardPort is run for it again. On success true is returned with
                // port unchanged.
                if (Run(root, AdbCommandLineClient.FORWARD_LIST, serial, out output))
                {
                    output = output.ToLower();

                    // Rows are lowercased, so the prefix below is lowered too.
                    string[] rows = output.Split(new[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string row in rows)
                    {
                        if (root != null)
                        {
                            // Cancellation while scanning rows returns false without trying any
                            // other port.
                            if (root.CancellationPending)
                            {
                                return false;
                            }
                        }

                        // For serial 'ABC', port 7767 and remotePort 8000, the prefix is 'abc
                        // tcp:7767 tcp:8000'. Only the first matching row is used.
                        if (row.StartsWith(string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, @"{0} tcp:{1} tcp:{2}", serial, port, remotePort).ToLower()))
                        {
                            if (ForwardPort(root, port, remotePort, serial))
                            {
                                return true;
                            }
                            // A failed re-forward stops the row scan and falls through to probing
                            // a new port.
                            break;
                        }
                    }
                }

                int nextPort = port;

                int attempts = 0;
                // Second step: up to 3 attempts to bind a loopback TCP socket and forward the
                // bound port. After the first attempt nextPort is reset to 0, so later attempts
                // bind port 0 and the system picks the port, which is read back from
                // LocalEndPoint.
                while (attempts < 3 && (root == null || !root.CancellationPending))
                {
                    using (System.Net.Sockets.Socket testSocket = new System.Net.Sockets.Socket(
                        System.Net.Sockets.AddressFamily.InterNetwork,
                        System.Net.Sockets.SocketType.Stream,
                        System.Net.Sockets.ProtocolType.Tcp))
                    {
                        try
                        {
                            testSocket.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, nextPort));
                            System.Net.IPEndPoint ep = (System.Net.IPEndPoint)testSocket.LocalEndPoint;
                            nextPort = ep.Port;

                        }
                        catch (Exception)
                        {
                            // A failed bind makes this attempt unusable, and nothing is forwarded
                            // for it.
                            nextPort = 0;
                        }
                        testSocket.Close();
                    }

                    if (nextPort != 0)
                    {
                        result = ForwardPort(root, nextPort, remotePort, serial);

                        if (result)
                        {
                            // port changes only when a forward succeeded, so the caller learns
                            // which local port was forwarded.
                            port = nextPort;
                            break;
                        }
                    }

                    nextPort = 0;
                    ++attempts;
                }

                // Last resort: walk upward from the requested port until a forward succeeds, the
                // work is cancelled or the device is gone.
                if (!result)
                {
                    // port still holds the starting value here, because the probing loop changes
                    // it only on success.
                    nextPort = port;
                    do
                    {
                        // Throws ArgumentOutOfRangeException if no free port remains below 65535.
                        // That exception leaves this method, and the lock is released.
                        nextPort = FindFreePort(nextPort, 65535);

                        result = ForwardPort(root, nextPort, remotePort, serial);

                        if (result)
                        {
                            port = nextPort;
                        }
                        else if (GetState(root, serial) == UserState.Invalid)
                        {
                            // The device is no longer listed, so no other port would do.
                            break;
                        }
                        else
                        {
                            // Moves past a port whose forward failed; without this the next scan
                            // would find the same port again.
                            ++nextPort;
                        }

                    } while (!result && (root == null || !root.CancellationPending));
                }
            }

            // False means every step failed, the device stopped being listed or the work was
            // cancelled.
            return result;
        }

        /// <summary>
        /// Forwards a local port to the same port number on the device.
        /// </summary>
        public static bool ForwardPort(WaitableTask root, int port, string serial)
        {
            return ForwardPort(root, port, port, serial);
        }

        /// <summary>
        /// Formats FORWARD with both ports and runs it for serial. On failure, output that contains
        /// 'device offline' throws DeviceOfflineException. Any other failure, including 'device not
        /// found', returns false.
        /// </summary>
        public static bool ForwardPort(WaitableTask root, int portSrc, int portDst, string serial)
        {
            string command = string.Format(AdbCommandLineClient.FORWARD, portSrc, portDst);
            string res;

            bool result = Run(root, command, serial, out res);

            string lowered = res.ToLower();

            System.Diagnostics.Trace.WriteLine("ForwardPort " + portDst + " result = " + lowered);

            if (!result)
            {
                if (lowered != null)
                {
                    if (lowered.Contains("device offline"))
                    {
                        throw new DeviceOfflineException();
                    }
                }

                if (lowered == null || lowered.Contains(@"device not found") && !lowered.Contains(@"offline"))
                {
                    return false;
                }
            }

            return result;
        }

        /// <summary>
        /// Runs FORWARD_REMOVE followed by the port, formatted with invariant culture. 'device
        /// offline' in a failed run's output throws DeviceOfflineException, and 'device not found'
        /// returns false. Every other outcome, including other failures, returns true.
        /// </summary>
        public static bool RemoveForward(WaitableTask root, int port, string serial)
        {
            string cmd = string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, @"{0} {1}", AdbCommandLineClient.FORWARD_REMOVE, port);

            string result;

            bool ok = Run(root, cmd, serial, out result);

            System.Diagnostics.Trace.WriteLine(string.Format(@"RemoveForward {0} result = {1}", port, result));

            if (!ok)
            {
                result = result.ToLower();

                if (result != null)
                {
                    if (result.Contains(@"device offline"))
                    {
                        throw new DeviceOfflineException();
                    }
                }
                if (result == null || result.Contains(@"device not found"))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs KILL with an empty serial and returns the command's success.
        /// </summary>
        public static bool KillServer(WaitableTask root)
        {
            string result;

            return Run(root, AdbCommandLineClient.KILL, string.Empty, null, null, out result);
        }

        /// <summary>
        /// Asks the server to stop first, then kills remaining adb processes by force, whatever the
        /// first step returned.
        /// </summary>
        public static void KillServerNoWindow(WaitableTask root)
        {
            KillServer(root);

            ForceKillServer();
        }

        /// <summary>
        /// Kills every process named adb, then every process named aapt. An exception from Kill is
        /// not caught here and leaves the method.
        /// </summary>
        private static void CloseEmulators()
        {
            Process[] myProcess = System.Diagnostics.Process.GetProcessesByName(@"adb");

            // Iterate all pocesses.
            foreach (Process process in myProcess)
            {
                Kill(process, string.Empty);
            }

            myProcess = System.Diagnostics.Process.GetProcessesByName(@"aapt");

            // Iterate all pocesses.
            foreach (Process process in myProcess)
            {
                Kill(process, string.Empty);
            }
        }

        /// <summary>
        /// On Unix the kill goes to UnixDependentAPICaller; elsewhere Process.Kill is used.
        /// </summary>
        private static void Kill(Process process, string reason)
        {
            if (RuntimeData.IsUnix)
            {
                UnixDependentAPICaller.Kill(process, string.Empty);
                return;
            }

            process.Kill();
        }

        /// <summary>
        /// Closes adb and aapt, then kills every adb process left. Process ids of 10 and below are
        /// never touched.
        /// </summary>
        internal static void ForceKillServer()
        {
            CloseEmulators();

            // After the by-name pass, every process on the system is checked again.
            Process[] myProcess = System.Diagnostics.Process.GetProcesses();

            // Iterate all pocesses.
            foreach (Process process in myProcess)
            {

                string processName = string.Empty;

                // Each process is handled in its own try, so one that exits or cannot be read does
                // not stop the loop.
                try
                {
                    processName = process.ProcessName;

                    if (process.Id > 10)
                    {
                        if (!process.HasExited)
                        {
                            // Names are compared ignoring case, so 'ADB' matches too.
                            // IsForeignAdbProcess adds no matches, since it returns false.
                            if (string.Equals(processName, @"adb", StringComparison.OrdinalIgnoreCase) || IsForeignAdbProcess(process))
                            {
                                Kill(process, string.Empty);
                            }
                        }
                    }
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    // Win32 error code 5 is not traced; other Win32 errors and all other
                    // exceptions are traced, and the loop goes on.
                    if (ex.NativeErrorCode != 5)
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format(@"Force Kill {0} process", processName) + ex.Message);
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format(@"Force Kill {0} process", processName) + e.Message);
                }
            }
        }

        private static bool IsForeignAdbProcess(Process process)
        {
            return false;
        }
    }
}
