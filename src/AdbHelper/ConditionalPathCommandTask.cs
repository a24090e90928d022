/*
 * Runs one formatted shell command against an escaped device path, but only when the task was
 * built with enabled set to true. Execute escapes the path, and Run puts it into a table format
 * string. RunCommand then opens an ADB session, sends the command, reads the output through a
 * DeviceOutputReceiver and ends the session.
 */
namespace AdbHelper
{
    using DeviceHandling;

    /// <summary>
    /// Task to run a shell command on a device path, only when enabled.
    /// </summary>
    class ConditionalPathCommandTask : ProcessTask
    {
        string _devicePath;
        bool _enabled;

        /// <summary>
        /// This overload sets enabled to false, so a task built through it sends nothing and
        /// reports failure.
        /// </summary>
        internal ConditionalPathCommandTask(string id, string devicePath, Device.SyncCompletedHandler handler, object state)
            : this(id, devicePath, false, handler, state)
        {
        }

        internal ConditionalPathCommandTask(string id, string devicePath, bool enabled, Device.SyncCompletedHandler handler, object state)
            : base(id, handler, state)
        {
            _devicePath = devicePath;
            _enabled = enabled;
        }

        protected override bool Execute(object state)
        {
            return Run(EscapePath(_devicePath));
        }

        private bool Run(string path)
        {
            bool bSuccess = false;
            if (_enabled)
            {
                bSuccess = RunCommand(string.Format(StringTable.Get(1388), path));
            }
            else
            {
                return false;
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
