/*
 * Runs an executable as a hidden child process through the AsyncProcessTask base and returns its
 * text output. CreateStartInfo and BuildArguments shape the ProcessStartInfo, adding a
 * serial-specific part in front of the arguments when a serial is given. Execute then starts the
 * task through an owner or on its own, collects the result, and joins the result text with any
 * error text.
 */
using System;
using System.Diagnostics;
using AdbHelper;
using ZALRELIN.Device;
namespace AdbClient
{
    public class ADBProcessTask : AsyncProcessTask
    {
        public ADBProcessTask(string serial, string arguments, string executablePath, ZALRELIN.Device.SyncCompletedHandler completed, object userState):base(CreateStartInfo(serial, arguments, executablePath), ExecuteWait.Undefined, completed, userState)
        {
        }
        private static ProcessStartInfo CreateStartInfo(string serial, string arguments, string executablePath)
        {
            var startInfo = new ProcessStartInfo(executablePath, BuildArguments(serial, arguments));
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.UseShellExecute = false;
            return startInfo;
        }
        private static string BuildArguments(string serial, string arguments)
        {
            if (!String.IsNullOrEmpty(serial))
            {
                // The formatted serial part is joined directly to arguments, with no separator
                // added here.
                return String.Format(StringTable.Get(3822), serial) + arguments;
            }

            return arguments;
        }
        public static string Execute(IAsyncTaskExecution owner, string arguments, string serial, string executablePath, ZALRELIN.Device.SyncCompletedHandler completed, object userState)
        {
            var command = new ADBProcessTask(serial, arguments, executablePath, completed, userState);
            bool succeeded;
            if (owner != null)
            {
                succeeded = owner.ExecuteTask(command);
            }
            else
            {
                succeeded = command.Start(true);
            }

            if (succeeded)
            {
                // A Result that is not a string becomes null, so if ErrorText is set the returned
                // text is then just a line break followed by the error text.
                var output = command.WaitResult(-1);
                if (output != null)
                {
                    var text = output.Result as string;
                    if (!String.IsNullOrEmpty(output.ErrorText))
                    {
                        text = text + Environment.NewLine + output.ErrorText;
                    }

                    return text;
                }
            }

            // Null comes back both when the task could not be started and when WaitResult gives no
            // output.
            return null;
        }
    }
}
