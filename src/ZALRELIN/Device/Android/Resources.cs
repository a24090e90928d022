namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// Texts of the Android tasks.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The serial selector set before the command, as adb and fastboot take it.
        /// </summary>
        internal const string ADBProcessArguments = "-s {0} ";

        internal const string ModuleName = "ZALRELIN.Device.Android: ";

        internal const string AndroidAppInstallFailedNoMemory = "install failed: not enough memory";

        internal const string AndroidAppInstallFailedPermission = "install failed: permission denied";
    }
}
