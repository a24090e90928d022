using System.Diagnostics;

namespace ZALRELIN.Common
{
    public static class Win32
    {
        /// <summary>
        /// Ends the process and the processes it started.
        /// </summary>
        public static void KillProcess(Process process, string argument)
        {
            process.Kill(true);
        }
    }
}
