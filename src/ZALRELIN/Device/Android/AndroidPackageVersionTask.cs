/*
 * Runs dumpsys package for one package through adb. After the task has run, the two properties
 * pull versionName and versionCode out of the text in Result with a regular expression.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using ZALRELIN.Configuration;

namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// Reads a package's version from `dumpsys package`.
    /// </summary>
    internal class AndroidPackageVersionTask : ADBProcessTask
    {
        public AndroidPackageVersionTask(string deviceSn, string package, SyncCompletedHandler completed, object userState)
            : base(deviceSn, "shell dumpsys package " + package, AdbConfiguration.Current.Tools.AdbPath, completed, userState)
        {
        }

        /// <summary>
        /// The output's versionName field; FormatException when the output has none.
        /// </summary>
        public string VersionName
        {
            get { return this.Field("versionName"); }
        }

        public int VersionCode
        {
            get { return int.Parse(this.Field("versionCode"), CultureInfo.InvariantCulture); }
        }

        private string Field(string name)
        {
            // The name must begin a word, and the value runs to the next whitespace, so output
            // "versionCode=42 minSdk=21" yields "42". A null Result is searched as empty text and
            // therefore throws.
            Match m = Regex.Match(this.Result as string ?? string.Empty, "\\b" + name + "=(\\S+)");
            if (!m.Success)
            {
                throw new FormatException(name + " is not in the output");
            }
            return m.Groups[1].Value;
        }
    }
}
