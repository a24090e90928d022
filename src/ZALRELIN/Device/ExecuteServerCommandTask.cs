/*
 * Turns one typed command line into an adb server request and runs it as a task. OnExecute first
 * calls ParseCommand. ParseCommand splits the line into the words field, looks up the lowercased
 * first word in a table of command words, and picks the request text, a CommandKind and whether
 * the whole reply is read. OnExecute then passes the request to the runner for that kind. Most
 * runners open an Adb connection, send the text, copy the reply to output line by line and close
 * again. File transfer and install parse the stored words and run a child task, so parsing must
 * come before any runner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using AdbHelper;
using ZALRELIN.Device.Tasks;


namespace ZALRELIN.Device
{
    /// <summary>
    /// Each instance carries one command string that is fixed at construction. The parsed words and
    /// the read-all flag are instance state that each parse sets again.
    /// </summary>
    internal class ExecuteServerCommandTask : ActionBase
    {
        private readonly string cmdString;

        /// <summary>
        /// The line split on spaces with empty entries dropped. TransferFile and InstallPackage
        /// read their arguments from here, not from their command parameter.
        /// </summary>
        private string[] words;

        /// <summary>
        /// Passed to Adb.ReadResponse. Cases 15 and default do not set it, so it keeps its earlier
        /// value.
        /// </summary>
        private bool readAllOutput;

        /// <summary>
        /// Shared by all instances and built on first use through CommandIndexes.
        /// </summary>
        private static Dictionary<string, int> commandIndexes;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="connectionId">连接ID（adb devices中的设备ID）</param>
        /// <param name="cmdString">请求的指令</param>
        public ExecuteServerCommandTask(string connectionId, string cmdString, SyncCompletedHandler eventHandler, object owner)
            : base(connectionId, eventHandler, owner)
        {
            this.cmdString = cmdString;
        }

        /// <summary>
        /// Builds, on first access, the map from command word to case index used by ParseCommand.
        /// Several words share an index: two for 9, seven for 13 and two for 14, so they act as
        /// aliases. Add throws on a duplicate key, so every table word must be distinct. The
        /// capacity of 27 equals the number of entries added.
        /// </summary>
        private static Dictionary<string, int> CommandIndexes
        {
            get
            {
                if (commandIndexes == null)
                {
                    Dictionary<string, int> indexes = new Dictionary<string, int>(27);
                    indexes.Add(StringTable.Get(5369), 0);
                    indexes.Add(StringTable.Get(1425), 1);
                    indexes.Add(StringTable.Get(2599), 2);
                    indexes.Add(StringTable.Get(2630), 3);
                    indexes.Add(StringTable.Get(5384), 4);
                    indexes.Add(StringTable.Get(2530), 5);
                    indexes.Add(StringTable.Get(5403), 6);
                    indexes.Add(StringTable.Get(2574), 7);
                    indexes.Add(StringTable.Get(2551), 8);
                    indexes.Add(StringTable.Get(5426), 9);
                    indexes.Add(StringTable.Get(5441), 9);
                    indexes.Add(StringTable.Get(5456), 10);
                    indexes.Add(StringTable.Get(5467), 11);
                    indexes.Add(StringTable.Get(5502), 12);
                    indexes.Add(StringTable.Get(5533), 13);
                    indexes.Add(StringTable.Get(5546), 13);
                    indexes.Add(StringTable.Get(5561), 13);
                    indexes.Add(StringTable.Get(5572), 13);
                    indexes.Add(StringTable.Get(5579), 13);
                    indexes.Add(StringTable.Get(5588), 13);
                    indexes.Add(StringTable.Get(5617), 13);
                    indexes.Add(StringTable.Get(5644), 14);
                    indexes.Add(StringTable.Get(1011), 14);
                    indexes.Add(StringTable.Get(5653), 15);
                    indexes.Add(StringTable.Get(5668), 16);
                    indexes.Add(StringTable.Get(5687), 17);
                    indexes.Add(StringTable.Get(5708), 18);
                    // The field is assigned only after every entry is added, so the field never
                    // exposes a partly filled map.
                    commandIndexes = indexes;
                }

                return commandIndexes;
            }
        }

        /// <summary>
        /// Returns false only in the restart case, where the work is done here and result carries
        /// the outcome. Every other path returns true and leaves result unchanged. Keys are
        /// compared with the dictionary's default ordinal comparer against the lowercased first
        /// word, so table words must be lowercase to match.
        /// </summary>
        private bool ParseCommand(string commandLine, out string adbCommand, out CommandKind kind, ref bool result)
        {
            kind = CommandKind.None;
            adbCommand = string.Empty;

            words = commandLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // A blank line leaves kind at None, and nothing runs.
            if (words.Length == 0)
                return true;

            string command = words[0].ToLower();

            int index;
            // An unknown word gets -1, which falls to the default case and is only logged.
            if (!CommandIndexes.TryGetValue(command, out index))
            {
                index = -1;
            }

            switch (index)
            {
                case 0:
                    adbCommand = StringTable.Get(3908);
                    kind = CommandKind.Simple;
                    readAllOutput = false;
                    break;
                case 1:
                    adbCommand = StringTable.Get(5723);
                    kind = CommandKind.Simple;
                    readAllOutput = true;
                    break;
                case 2:
                    readAllOutput = true;
                    kind = CommandKind.Simple;
                    adbCommand = FormatDeviceCommand(StringTable.Get(5748));
                    break;
                case 3:
                    readAllOutput = true;
                    kind = CommandKind.WaitState;
                    adbCommand = FormatDeviceCommand(StringTable.Get(5384));
                    break;
                case 4:
                    readAllOutput = true;
                    kind = CommandKind.Simple;
                    // Sends the whole original command line, first word included, under the device
                    // prefix.
                    adbCommand = FormatDeviceCommand(cmdString);
                    break;
                case 5:
                    readAllOutput = false;
                    kind = CommandKind.Recoverable;
                    // The connection id is formatted in directly rather than through
                    // FormatDeviceCommand, so an empty id still produces the fixed text around it
                    // instead of the no-id prefix.
                    adbCommand = string.Format(StringTable.Get(5773), this.ConnectionId);
                    break;
                case 6:
                    readAllOutput = false;
                    kind = CommandKind.Simple;
                    // Restarts the server here instead of sending a request. Returning false makes
                    // OnExecute skip dispatch and return this outcome.
                    result = ServerControl.Restart(this);
                    return false;
                case 7:
                    adbCommand = StringTable.Get(5812);
                    kind = CommandKind.StartServer;
                    readAllOutput = false;
                    break;
                case 8:
                    adbCommand = StringTable.Get(4349);
                    kind = CommandKind.KillServer;
                    readAllOutput = false;
                    break;
                case 9:
                    kind = CommandKind.Simple;
                    readAllOutput = true;
                    // A second word starting with '-' selects an option form. Otherwise words[1]
                    // and words[2] fill the format as two plain arguments. A form without the
                    // words it needs is reported as the default case reports it, and nothing runs.
                    if (words.Length > 1 && words[1][0] == '-')
                    {
                        string option = words[1].ToLower();

                        if (option == StringTable.Get(5847))
                        {
                            adbCommand = FormatDeviceCommand(StringTable.Get(5925));
                        }
                        else if (option == StringTable.Get(5860) && words.Length > 2)
                        {
                            // words[2] supplies the value for this option.
                            adbCommand = string.Format(StringTable.Get(5950), FormatDeviceCommand(StringTable.Get(5965)), words[2]);
                        }
                        else if (option == StringTable.Get(5877))
                        {
                            adbCommand = FormatDeviceCommand(StringTable.Get(5988));
                        }
                        else if (option == StringTable.Get(5902) && words.Length > 2)
                        {
                            // This form passes both the option word itself and words[2].
                            adbCommand = string.Format(StringTable.Get(6019), FormatDeviceCommand(StringTable.Get(6042)), words[1], words[2]);
                        }
                    }
                    else if (words.Length > 2)
                    {
                        adbCommand = string.Format(StringTable.Get(6019), FormatDeviceCommand(StringTable.Get(5426)), words[1], words[2]);
                    }
                    // An unknown option also leaves the request empty and ends here.
                    if (adbCommand.Length == 0)
                    {
                        kind = CommandKind.None;
                        // kind was set back to None, so OnExecute runs nothing for this line.
                        goto default;
                    }
                    break;
                case 10:
                    // Without words[1] the line is reported as the default case reports it.
                    if (words.Length < 2)
                    {
                        goto default;
                    }
                    readAllOutput = true;
                    kind = CommandKind.Streaming;
                    // words[0] is replaced by the table text, words[1] goes into the formatted
                    // head, and words[2] onward follow after spaces. For example, words [w, a, b,
                    // c] give the formatted text with a, then " b c".
                    adbCommand = JoinArguments(StringTable.Get(5456), words);
                    break;
                case 11:
                    adbCommand = StringTable.Get(6075);
                    kind = CommandKind.Streaming;
                    readAllOutput = true;
                    break;
                case 12:
                    adbCommand = StringTable.Get(6110);
                    kind = CommandKind.Streaming;
                    readAllOutput = true;
                    break;
                case 13:
                    kind = CommandKind.Streaming;
                    // The lowercased command word is formatted in, and only words[1] is added,
                    // with no separator. For example, words [w, a, b] send the formatted w
                    // followed directly by a, and b is dropped.
                    adbCommand = string.Format(StringTable.Get(6141), command);
                    if (words.Length > 1)
                    {
                        adbCommand += words[1];
                    }
                    readAllOutput = true;
                    break;
                case 14:
                    kind = CommandKind.FileTransfer;
                    readAllOutput = true;
                    // TransferFile does not use this request text. It reads the words field
                    // instead.
                    adbCommand = StringTable.Get(1030);
                    break;
                case 15:
                    kind = CommandKind.Package;
                    // InstallPackage ignores the empty request text and parses the words field.
                    adbCommand = string.Empty;
                    break;
                case 16:
                    kind = CommandKind.Streaming;
                    // The whole word list, including the first word, is joined after the shell
                    // prefix.
                    adbCommand = BuildShellCommand(words);
                    readAllOutput = true;
                    break;
                case 17:
                    kind = CommandKind.Simple;
                    adbCommand = string.Format(StringTable.Get(6150), command);
                    if (words.Length > 1)
                    {
                        adbCommand += words[1];
                    }
                    readAllOutput = true;
                    break;
                case 18:
                    // Same request text as case 17, but RunCheckedCommand also checks how the
                    // reply text begins.
                    kind = CommandKind.Checked;
                    adbCommand = string.Format(StringTable.Get(6150), command);
                    if (words.Length > 1)
                    {
                        adbCommand += words[1];
                    }
                    readAllOutput = true;
                    break;
                default:
                    // Only logs. kind stays None, so OnExecute's switch matches no case and the
                    // task result is false.
                    JLogger.Log(string.Format(StringTable.Get(6169), commandLine), LogLevel.ERR);
                    break;
            }

            return true;
        }

        /// <summary>
        /// Dispatch happens only when ParseCommand returns true and the task is neither canceled
        /// nor completed. Otherwise result stays false, or keeps the restart outcome from
        /// ParseCommand.
        /// </summary>
        protected override bool OnExecute(object state)
        {
            bool result = false;
            string adbCommand;
            CommandKind kind;

            if (ParseCommand(cmdString, out adbCommand, out kind, ref result) && !this.IsCanceled && !this.IsCompleted)
            {
                switch (kind)
                {
                    case CommandKind.Simple:
                        result = RunCommand(adbCommand);
                        break;
                    case CommandKind.WaitState:
                        result = MonitorState(adbCommand);
                        break;
                    case CommandKind.Streaming:
                        result = RunStreamingCommand(adbCommand);
                        break;
                    case CommandKind.FileTransfer:
                        result = TransferFile(adbCommand);
                        break;
                    case CommandKind.Package:
                        result = InstallPackage(adbCommand);
                        break;
                    case CommandKind.Recoverable:
                        result = RunWithRecovery(adbCommand);
                        break;
                    case CommandKind.StartServer:
                        result = StartServer(adbCommand);
                        break;
                    case CommandKind.KillServer:
                        result = KillServer(adbCommand);
                        break;
                    case CommandKind.Checked:
                        result = RunCheckedCommand(adbCommand);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// The third Open argument is false when the request begins with a table prefix. A request
        /// equal to the start-server text counts as success once Open succeeds, and nothing is
        /// sent. Otherwise one reply is read, written out, and only status Okay gives true. Close
        /// runs whenever Open succeeded, even after a failed Send.
        /// </summary>
        private bool RunCommand(string command)
        {
            bool result = false;

            if (Adb.Open(this, true, !command.StartsWith(StringTable.Get(6218), StringComparison.OrdinalIgnoreCase)))
            {
                if (string.Equals(command, StringTable.Get(5812), StringComparison.OrdinalIgnoreCase))
                {
                    result = true;
                }
                else if (Adb.Send(command))
                {
                    AdbResponse response = Adb.ReadResponse(readAllOutput);
                    WriteResponse(response);
                    result = response.Status == ResponseStatus.Okay;
                }

                Adb.Close();
            }

            return result;
        }

        /// <summary>
        /// Success means only that Open, with its second argument true, succeeded. The command text
        /// is never sent.
        /// </summary>
        private bool StartServer(string command)
        {
            bool result = false;

            if (Adb.Open(this, true, false))
            {
                result = true;
                Adb.Close();
            }

            return result;
        }

        /// <summary>
        /// Delegates to Adb.KillServer. The command text is not used.
        /// </summary>
        private bool KillServer(string command)
        {
            return Adb.KillServer();
        }

        /// <summary>
        /// Works like RunCommand, but a reply whose text equals one table string also counts as
        /// success when the status is not Okay. On failure it kills the server and, only if that
        /// succeeds, starts it again. The start outcome then becomes the result, so the result
        /// reflects whether the server came back rather than the request.
        /// </summary>
        private bool RunWithRecovery(string command)
        {
            bool result = false;

            if (Adb.Open(this, true, !command.StartsWith(StringTable.Get(6218), StringComparison.OrdinalIgnoreCase)))
            {
                if (string.Equals(command, StringTable.Get(5812), StringComparison.OrdinalIgnoreCase))
                {
                    result = true;
                }
                else if (Adb.Send(command))
                {
                    AdbResponse response = Adb.ReadResponse(readAllOutput);
                    WriteResponse(response);
                    result = response.Status == ResponseStatus.Okay
                        || string.Equals(response.Text, StringTable.Get(231), StringComparison.OrdinalIgnoreCase);
                }

                Adb.Close();
            }

            if (!result && KillServer(StringTable.Get(4349)))
            {
                result = StartServer(StringTable.Get(5812));
            }

            return result;
        }

        /// <summary>
        /// Instead of reading one reply, every line read is passed to WriteOutput as it arrives.
        /// The result is what Adb.ReadLines returns.
        /// </summary>
        private bool RunStreamingCommand(string command)
        {
            bool result = false;

            if (Adb.Open(this, true, !command.StartsWith(StringTable.Get(6218), StringComparison.OrdinalIgnoreCase)))
            {
                if (Adb.Send(command))
                {
                    result = Adb.ReadLines(new LineReceivedHandler(WriteOutput));
                }

                Adb.Close();
            }

            return result;
        }

        /// <summary>
        /// Direction, paths and timestamp option come from the parsed words. If either path is
        /// missing, nothing runs and the result is false. The child runs with no handler or owner,
        /// and its RunChild outcome is the result.
        /// </summary>
        private bool TransferFile(string command)
        {
            bool result = false;
            bool isPush, quiet, preserveTimestamps;
            string source, destination;

            FileTransferParser.Parse(words, out source, out destination, out isPush, out quiet, out preserveTimestamps);

            if (!string.IsNullOrEmpty(source) && !string.IsNullOrEmpty(destination))
            {
                if (isPush)
                {
                    result = RunChild(new PushFileTask(this.ConnectionId, source, destination, preserveTimestamps, null, null));
                }
                else
                {
                    result = RunChild(new PullFileTask(this.ConnectionId, source, destination, preserveTimestamps, null, null));
                }
            }

            return result;
        }

        /// <summary>
        /// The package path, install location and flags come from the parsed words. An empty path
        /// gives false without starting a child task.
        /// </summary>
        private bool InstallPackage(string command)
        {
            bool result = false;
            string packagePath;
            InstallLocation location;
            InstallFlags flags;

            InstallApplicationTask.ParseArguments(words, out packagePath, out location, out flags);

            if (!string.IsNullOrEmpty(packagePath))
            {
                result = RunChild(new InstallApplicationTask(this.ConnectionId, new AndroidPackage(packagePath), location, flags, null, null));
            }

            return result;
        }

        /// <summary>
        /// True needs status Okay and reply text that begins with either of two table strings,
        /// compared ignoring case. Null text gives false.
        /// </summary>
        private bool RunCheckedCommand(string command)
        {
            bool result = false;

            if (Adb.Open(this, true, !command.StartsWith(StringTable.Get(6218), StringComparison.OrdinalIgnoreCase)))
            {
                if (Adb.Send(command))
                {
                    AdbResponse response = Adb.ReadResponse(readAllOutput);
                    WriteResponse(response);
                    result = response.Status == ResponseStatus.Okay
                        && response.Text != null
                        && (response.Text.StartsWith(StringTable.Get(6227), StringComparison.OrdinalIgnoreCase)
                            || response.Text.StartsWith(StringTable.Get(6252), StringComparison.OrdinalIgnoreCase));
                }

                Adb.Close();
            }

            return result;
        }

        /// <summary>
        /// Polls the device state every 250 ms until the task is canceled or completed. It writes a
        /// line when the reported state changes, and again after 20 seconds with no change.
        /// AutoComplete is turned off so the task keeps running after a successful poll. Success
        /// turns true on the first Okay reply and is never reset here. The command is rebuilt on
        /// every pass, so the value passed in is not used.
        /// </summary>
        private bool MonitorState(string command)
        {
            bool startServer = true;
            string lastState = string.Empty;
            bool initialStateSkipped = false;
            bool canRecover = true;

            AutoComplete = false;

            Stopwatch watch = Stopwatch.StartNew();

            while (!this.IsCanceled && !this.IsCompleted)
            {
                Adb.Reset();
                command = FormatDeviceCommand(StringTable.Get(5384));

                if (!Adb.Open(this, startServer, !command.StartsWith(StringTable.Get(6218), StringComparison.OrdinalIgnoreCase)))
                {
                    // A failed Open ends the loop, and the method returns Success as it stands.
                    break;
                }

                // Only the first Open asks for the server to be started.
                startServer = false;

                if (Adb.Send(command))
                {
                    AdbResponse response = Adb.ReadResponse(readAllOutput);

                    switch (response.Status)
                    {
                        case ResponseStatus.Okay:
                            Success = true;
                            break;
                        case ResponseStatus.Offline:
                        case ResponseStatus.NotFound:
                        case ResponseStatus.Unauthorized:
                            // One recovery per call. The first Offline, NotFound or Unauthorized
                            // status restarts the device state and retries at once, without the
                            // sleep. Later ones fall through to the state handling.
                            if (canRecover)
                            {
                                canRecover = false;
                                DeviceState.Restart(this);
                                continue;
                            }
                            break;
                    }

                    string state = response.Text;
                    // Unknown or offline reply text triggers a direct query, and the answer
                    // replaces the text.
                    bool isUnknown = string.Equals(state, StringTable.Get(2102), StringComparison.OrdinalIgnoreCase);
                    bool isOffline = string.Equals(state, StringTable.Get(2070), StringComparison.OrdinalIgnoreCase);

                    if (isUnknown || isOffline)
                    {
                        state = DeviceState.Query(this, this.ConnectionId);
                    }

                    // A change restarts the 20-second timer. If the first change matches the table
                    // state, it is skipped without output and lastState stays empty. So when the
                    // next poll gives the same state, it still differs from the empty lastState
                    // and is printed then.
                    if (!string.Equals(state, lastState))
                    {
                        watch = Stopwatch.StartNew();

                        if (!initialStateSkipped && state == StringTable.Get(1920))
                        {
                            initialStateSkipped = true;
                        }
                        else
                        {
                            lastState = state;

                            // An empty state is printed as the unknown text, while lastState keeps
                            // the empty value.
                            if (string.IsNullOrEmpty(state))
                            {
                                state = StringTable.Get(2102);
                            }

                            WriteOutput(string.Format(StringTable.Get(6293), state));
                        }
                    }
                    else if (watch.Elapsed.TotalSeconds >= 20d)
                    {
                        // No change for 20 seconds or more, so the current state is repeated and
                        // the timer restarts.
                        lastState = state;
                        watch = Stopwatch.StartNew();

                        // isOffline can be true here only if the reply said offline and the query
                        // returned empty. In that case the offline text is printed instead of
                        // unknown.
                        if (string.IsNullOrEmpty(state) && isOffline)
                        {
                            state = StringTable.Get(2070);
                        }

                        if (string.IsNullOrEmpty(state))
                        {
                            state = StringTable.Get(2102);
                        }

                        WriteOutput(string.Format(StringTable.Get(6293), state));
                    }
                }

                // Waits 250 ms between polls. The recovery path above skips this wait.
                Sleep(250);
            }

            return Success;
        }

        /// <summary>
        /// Joins every argument, including the command word, with single spaces after the table
        /// prefix and a space. For example, [a, b] gives prefix + " a b".
        /// </summary>
        private string BuildShellCommand(string[] arguments)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(StringTable.Get(6314));
            builder.Append(' ');

            for (int i = 0; i < arguments.Length; i++)
            {
                builder.Append(arguments[i]);

                if (i < arguments.Length - 1)
                {
                    builder.Append(' ');
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Needs at least two arguments because arguments[1] is read without a check, and case 10
        /// makes sure of this. With exactly two arguments the result ends in a space.
        /// </summary>
        private string JoinArguments(string command, string[] arguments)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat(StringTable.Get(5950), command, arguments[1]);
            builder.Append(' ');

            for (int i = 2; i < arguments.Length; i++)
            {
                builder.Append(arguments[i]);

                if (i < arguments.Length - 1)
                {
                    builder.Append(' ');
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// With a connection id, the id and the command fill a table format. Without one, the
        /// command follows a fixed table prefix.
        /// </summary>
        private string FormatDeviceCommand(string command)
        {
            string connectionId = this.ConnectionId;

            if (!string.IsNullOrEmpty(connectionId))
            {
                return string.Format(StringTable.Get(6331), connectionId, command);
            }

            return StringTable.Get(6370) + command;
        }

        /// <summary>
        /// Writes the reply text line by line. It does nothing for null or empty text and stops
        /// early once the task is no longer running.
        /// </summary>
        private void WriteResponse(AdbResponse response)
        {
            if (string.IsNullOrEmpty(response.Text))
                return;

            using (StringReader reader = new StringReader(response.Text))
            {
                string line;

                while (this.IsRunning && (line = reader.ReadLine()) != null)
                {
                    WriteOutput(line);
                }
            }
        }

        /// <summary>
        /// Chooses the runner in OnExecute. None runs nothing.
        /// </summary>
        private enum CommandKind
        {
            None = 0,
            Simple = 1,
            WaitState = 2,
            Streaming = 3,
            FileTransfer = 4,
            Package = 5,
            Recoverable = 6,
            StartServer = 7,
            KillServer = 8,
            Checked = 9,
        }
    }
}
