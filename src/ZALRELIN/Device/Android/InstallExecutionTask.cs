/*
 * Installs a package with adb. The public constructor chooses a temporary path named after the
 * source and passes it to the private one, which builds the command line from InstallSwitches and
 * the quoted path. OnWork copies the source to that path, runs adb, and counts the install as done
 * only when the output holds a Success line. The temporary folder is removed in every case.
 * InstallSwitches and HasSuccessLine are also used by the move and uninstall tasks.
 */
using System.Text.RegularExpressions;
using ZALRELIN.Configuration;

namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// Installs a package file with `adb install`, from a local copy named like the source.
    /// </summary>
    internal class InstallExecutionTask : ADBProcessTask
    {
        private readonly IStreamSource source;
        private readonly string localPath;

        public InstallExecutionTask(string deviceSN, IStreamSource source, AndroidAppInstallMedia installMedia,
                                    AndroidAppInstallOptions options, SyncCompletedHandler completed, object userState)
            : this(deviceSN, source, TempFiles.NewPath(source.Name), installMedia, options, completed, userState)
        {
        }

        private InstallExecutionTask(string deviceSN, IStreamSource source, string localPath, AndroidAppInstallMedia installMedia,
                                     AndroidAppInstallOptions options, SyncCompletedHandler completed, object userState)
            : base(deviceSN, "install " + InstallSwitches(installMedia, options) + TempFiles.Quote(localPath),
                   AdbConfiguration.Current.Tools.AdbPath, completed, userState)
        {
            this.source = source;
            this.localPath = localPath;
        }

        /// <summary>
        /// adb exits 0 even when pm answers Failure, so only a line "Success" counts.
        /// </summary>
        protected override bool OnWork(object userState)
        {
            try
            {
                TempFiles.Write(this.source, this.localPath);
                return base.OnWork(userState) && HasSuccessLine(this.Result as string);
            }
            finally
            {
                TempFiles.Delete(this.localPath);
            }
        }

        /// <summary>
        /// The switches that adb install and pm install take for the options and the storage.
        /// </summary>
        internal static string InstallSwitches(AndroidAppInstallMedia installMedia, AndroidAppInstallOptions options)
        {
            // Each switch ends with a space so the quoted path can follow directly; Overwrite plus
            // AllowDowngrade on Memory gives "-r -d -f ".
            string switches = string.Empty;
            if ((options & AndroidAppInstallOptions.Overwrite) != 0)
            {
                switches += "-r ";
            }
            if ((options & AndroidAppInstallOptions.AllowDowngrade) != 0)
            {
                switches += "-d ";
            }
            // A medium other than Memory or SD adds no storage switch.
            if (installMedia == AndroidAppInstallMedia.Memory)
            {
                switches += "-f ";
            }
            else if (installMedia == AndroidAppInstallMedia.SD)
            {
                switches += "-s ";
            }
            return switches;
        }

        internal static bool HasSuccessLine(string output)
        {
            // Multiline lets ^ and $ match at every line, and the optional \r admits a Windows
            // line end, so a line Success followed by \r\n passes while "Failure [X]" does not.
            return output != null && Regex.IsMatch(output, "^Success\\r?$", RegexOptions.Multiline);
        }
    }
}
