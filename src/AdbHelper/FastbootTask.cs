/*
 * Flashes a package file on a device as one multi-step task. Each attempt picks a device folder
 * with enough room, pushes the package there under a random name, runs the fastboot command on it
 * and removes the pushed file. Run retries for up to three rounds and may move from internal to
 * external storage. Depending on StateCode, it can also prompt the user to wait for the device.
 * ParseArguments turns an argument array into the package name, mode and state flags that this
 * task is built from.
 */
using System;
using Utility;
using Tasks;

namespace AdbHelper
{
	/// <summary>
	/// Run can switch _mode to Sdcard, so after a run it reflects the storage last used.
	/// </summary>
	internal class FastbootTask : WaitableTask
    {
        /// <summary>
        /// The package is pushed into one of these two folders under a unique name.
        /// </summary>
        private const string DOWNLOAD_PATH = @"/data/local/tmp/";
        private const string DOWNLOAD_PATH_ALT = @"/sdcard/tmp/";
        private string _serial;
        private PackageFile _package;
        private FastbootMode _mode;
        private FastbootState _state;

        public FastbootTask(string serial, PackageFile package, FastbootMode mode, FastbootState state, AdbTaskCallback callback, object data):base(callback, data)
        {
            _serial = serial;
            _package = package;
            _mode = mode;
            _state = state;
        }

        /// <summary>
        /// Returns true only when a flash command succeeded. A folder is chosen when the Size
        /// reported by AdbLsTask is at least twice the package size.
        /// </summary>
        protected override bool Run(object data)
        {
            bool flashed = false;

            Guid guid = Guid.NewGuid();
            // A GUID in 'N' format, 32 hex digits without dashes, is placed before
            // Defaults.FileName. The same name is reused across rounds and folder switches.
            string guidFileName = string.Concat(guid.ToString(@"N"), Defaults.FileName);

            bool first = true;
            string path = string.Empty;
            int round = 0;

            // The loop ends on cancel, on success, after three rounds, or at the break below when
            // no wait state is set.
            while (CancellationPending == false && (flashed == false && round < 3))
            {
                AdbLsTask task = new AdbLsTask(_serial, Defaults.InternalStorage, null, AdbTaskCallback.Task);

                // Internal storage is checked only in round 0; later rounds go straight to the
                // external check. For example, a package Size of 100 needs a reported Size of at
                // least 200.
                if (round == 0 && RunAndWait(task, 0d) && (task.Size >= _package.Size * 2L))
                {
                    path = DOWNLOAD_PATH;
                }
                else
                {
                    if (task.IsSuccess)
                    {
                        OutputScreen.Trace("Busybox error, results '{0}'", MessageType.Error);
                    }

                    task = new AdbLsTask(_serial, Defaults.ExternalStorage, null, AdbTaskCallback.Task);
                    if (RunAndWait(task) && task.Size >= _package.Size * 2L)
                    {
                        path = DOWNLOAD_PATH_ALT;
                        _mode = FastbootMode.Sdcard;
                    }
                    else
                    {
                        if (task.IsSuccess)
                        {
                            OutputScreen.Trace("Busybox error, results '{0}'", MessageType.Error);
                        }

                        // When neither folder has room, the internal path is still used and
                        // StateCode is set to 8. The first-round check below uses that code.
                        path = DOWNLOAD_PATH;
                        StateCode = 8;
                    }
                }

                if (string.IsNullOrEmpty(path) == false)
                {
                    string dest = StringUtils.SafeConcat(path, guidFileName);

                    ETaskCommandLineAdbPushPackageFile push = new ETaskCommandLineAdbPushPackageFile(_serial, _package, dest, false, null, AdbTaskCallback.Task);
                    // The push and the flash carry progress weights of 0.9 and 0.1.
                    if (RunAndWait(push, Resources.PushTitle, StepKind.Normal, 0.9))
                    {
                        FastbootCommandTask command = new FastbootCommandTask(_serial, dest, _mode, _state, null, AdbTaskCallback.Task);
                        flashed = RunAndWait(command, Resources.FlashTitle, StepKind.Normal, 0.1);

                        // Removal runs whatever the flash outcome, so a failed flash does not
                        // leave the file behind. A failed removal is only traced.
                        AdbRmTask rmtask = new AdbRmTask(_serial, dest, null, AdbTaskCallback.Task);

                        bool removed = RunAndWait(rmtask);

                        if (!removed)
                        {
                            OutputScreen.Trace(string.Format("Remove file error. {0}", rmtask.ResultText), MessageType.Error);
                        }

                        if (!flashed)
                        {
                            OutputScreen.Trace(string.Format("Fastboot command error. {0}", command.ResultText), MessageType.Error);

                            // A failed flash outside Sdcard mode is retried once from the external
                            // folder, unless StateCode is 5.
                            if (_mode != FastbootMode.Sdcard && StateCode != 5)
                            {
                                path = DOWNLOAD_PATH_ALT;
                                _mode = FastbootMode.Sdcard;

                                dest = StringUtils.SafeConcat(path, guidFileName);

                                push = new ETaskCommandLineAdbPushPackageFile(_serial, _package, dest, false, null, AdbTaskCallback.Task);
                                // The flash runs only on a file that reached the device.
                                if (RunAndWait(push, Resources.PushTitle, StepKind.Normal, 0.9))
                                {
                                    command = new FastbootCommandTask(_serial, dest, _mode, _state, null, AdbTaskCallback.Task);
                                    flashed = RunAndWait(command, Resources.FlashTitle, StepKind.Normal, 0.1);
                                }

                                if (!flashed)
                                {
                                    OutputScreen.Trace(string.Format("Fastboot command retry error. {0}", command.ResultText), MessageType.Error);
                                }

                                rmtask = new AdbRmTask(_serial, dest, null, AdbTaskCallback.Task);
                                removed = RunAndWait(rmtask);

                                if (!removed)
                                {
                                    OutputScreen.Trace(string.Format("Remove file error. {0}", rmtask.ResultText), MessageType.Error);
                                }
                            }
                        }
                    }
                }

                // Only the first round can take this path. With StateCode 8 it runs
                // Resources.FolderCommand for path and starts the next round.
                if (first && flashed == false)
                {
                    if (StateCode == 8)
                    {
                        round++;
                        first = false;

                        TaskCommandLine task1 = new TaskCommandLine(_serial, string.Format(Resources.FolderCommand, path), null, AdbTaskCallback.Task);

                        RunAndWait(task1);

                        continue;
                    }
                }

                // With StateCode 31 or 4 the user is asked to wait. Declining uses up a round and
                // sleeps 3000 before retrying; confirming retries without using up a round. Any
                // other code ends the loop.
                if (StateCode == 31 || StateCode == 4)
                {
                    TaskMessage message = new TaskMessage(this, null, Resources.WaitDeviceMessage, StepKind.Prompt, null, PromptOptions.None);
                    ShowMessage(message);

                    if (!message.Confirmed)
                    {
                        round++;
                        if (!CancellationPending)
                        {
                            ProcessSleep(3000);
                        }
                    }
                }
                else
                {
                    break;
                }
            }

            return flashed;
        }

        /// <summary>
        /// Reads from index 1, so the first element is skipped. '-r' and '-s' set the mode, and the
        /// last one wins.
        /// </summary>
        public static void ParseArguments(string[] packageNameAndArgs, out string packageName, out FastbootMode mode, out FastbootState state)
        {
            mode = FastbootMode.Invalid;
            state = FastbootState.Unknow;
            packageName = string.Empty;

            for (int i = 1; i < packageNameAndArgs.Length; i++)
            {
                string key = packageNameAndArgs[i];

                switch (key.ToLower())
                {
                    case "-r":
                        mode = FastbootMode.Reinstall;
                        break;
                    case "-s":
                        mode = FastbootMode.Sdcard;
                        break;
                    case "android":
                        // Flags are combined with OR, so passing both 'android' and 'fastboot'
                        // sets both.
                        state = state | FastbootState.system;
                        break;
                    case "fastboot":
                        state = state | FastbootState.fastboot;
                        break;
                    default:
                        {
                            // Quotes are stripped only when the argument is longer than 2
                            // characters and both starts and ends with '"'. For example, '"a.x"'
                            // becomes 'a.x'. The last argument ending in Defaults.FileName,
                            // ignoring case, becomes packageName.
                            if (key.Length > 2 && key[0] == '"')
                            {
                                if (key[key.Length - 1] == '"')
                                {
                                    key = key.Substring(1, key.Length - 2);
                                }
                            }

                            if (key.EndsWith(Defaults.FileName, StringComparison.OrdinalIgnoreCase))
                            {
                                packageName = key;
                            }
                        }
                        break;
                }
            }
        }
    }
}
