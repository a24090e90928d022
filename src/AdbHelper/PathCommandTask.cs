/*
 * Runs a shell command against an escaped device path, choosing one of two table format strings
 * according to the option flag. Execute escapes the path, and Run picks and formats the command.
 * RunCommand then opens an ADB session, sends the command, reads the output through a
 * DeviceOutputReceiver and ends the session.
 */
namespace AdbHelper
{
    using DeviceHandling;

    /// <summary>
    /// Task to run a shell command on a device path, in one of two forms.
    /// </summary>
    class PathCommandTask : ProcessTask
    {
        string _devicePath;
        bool _option;

        /// <summary>
        /// This overload gives the form chosen when option is false.
        /// </summary>
        internal PathCommandTask(string id, string devicePath, Device.SyncCompletedHandler handler, object state)
            : this(id, devicePath, false, handler, state)
        {
        }

        internal PathCommandTask(string id, string devicePath, bool option, Device.SyncCompletedHandler handler, object state)
            : base(id, handler, state)
        {
            _devicePath = devicePath;
            _option = option;
        }

        protected override bool Execute(object state)
        {
            return Run(EscapePath(_devicePath));
        }

        private bool Run(string path)
        {
            bool bSuccess = false;
            // An option of true picks the first format string and false picks the second; both put
            // the escaped path in as argument 0.
            if (_option)
            {
                bSuccess = RunCommand(string.Format(StringTable.Get(1316), path));
            }
            else
            {
                bSuccess = RunCommand(string.Format(StringTable.Get(1357), path));
            }
            return bSuccess;
        }

        private bool RunCommand(string command)
        {
            bool bSuccess = false;
            if (Adb.Begin(this, false, true))
            {
                if (Adb.SendCommand(command))
                {
                    bSuccess = Adb.ReadOutput(new DeviceOutputReceiver(Id));
                }
                Adb.End();
            }
            return bSuccess;
        }
    }
}
