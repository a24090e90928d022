namespace ZALRELIN.Configuration
{
    /// <summary>
    /// Where the library finds adb and fastboot. The plain names are found on PATH; the caller may
    /// set full paths.
    /// </summary>
    public class AdbConfiguration
    {
        private static readonly AdbConfiguration current = new AdbConfiguration();

        public static AdbConfiguration Current
        {
            get { return current; }
        }

        public AdbToolsConfiguration Tools { get; } = new AdbToolsConfiguration();
    }

    public class AdbToolsConfiguration
    {
        public string AdbPath { get; set; } = "adb";

        public string FastbootPath { get; set; } = "fastboot";
    }
}
