/*
 * Reports whether the running operating system is Windows, using the runtime check.
 */
using System;

namespace ZALRELIN.Common
{
    public static class OSUtils
    {
        public static bool IsWindows
        {
            get { return OperatingSystem.IsWindows(); }
        }
    }
}
