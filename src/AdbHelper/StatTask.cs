/*
 * Holds a device path and exposes last-modified seconds, size and nanosecond values as doubles.
 * ConvertK scales a size string that ends in a unit suffix into bytes, using powers of 1024.
 */
namespace AdbHelper
{
    using DeviceHandling;
    using System;

    /// <summary>
    /// Task to get the stats of a file (size, time and permissions).
    /// </summary>   
    class StatTask : ProcessTask
    {
        string _strDevicePath;
        double _mtime_secs;
        double _size;
        double _kern_mtime_nsecs;
        
        internal StatTask(string id, string devicePath, Device.SyncCompletedHandler handler, object state)
            : base(id, handler, state)
        {
            _strDevicePath = devicePath;
        }

        /// <summary>
        /// Returns oldValue unchanged when no suffix matches or the number before it does not
        /// parse. The four suffixes scale by 1024 squared, 1024, 1024 cubed and 1024 to the fourth
        /// power, in the order they are tested. Exactly one character is dropped before parsing, so
        /// 1.5 followed by the suffix scaled by 1024 gives 1536.
        /// </summary>
        double ConvertK(string str, long oldValue)
        {
            double newValue = oldValue;
            double parsed;
            if (str.EndsWith(StringTable.Get(65), StringComparison.OrdinalIgnoreCase))
            {
                if (double.TryParse(str.Substring(0, str.Length - 1), out parsed))
                {
                    newValue = parsed * 1024.0 * 1024.0;
                }
            }
            else if (str.EndsWith(StringTable.Get(68), StringComparison.OrdinalIgnoreCase))
            {
                if (double.TryParse(str.Substring(0, str.Length - 1), out parsed))
                {
                    newValue = parsed * 1024.0;
                }
            }
            else if (str.EndsWith(StringTable.Get(71), StringComparison.OrdinalIgnoreCase))
            {
                if (double.TryParse(str.Substring(0, str.Length - 1), out parsed))
                {
                    newValue = parsed * 1024.0 * 1024.0 * 1024.0;
                }
            }
            else if (str.EndsWith(StringTable.Get(74), StringComparison.OrdinalIgnoreCase))
            {
                if (double.TryParse(str.Substring(0, str.Length - 1), out parsed))
                {
                    newValue = parsed * 1024.0 * 1024.0 * 1024.0 * 1024.0;
                }
            }
            return newValue;
        }
        
        public double LastModified { get { return _mtime_secs; } }
        public double Size { get { return _size; } }
        public double NanoSeconds { get { return _kern_mtime_nsecs; } }
    }
}
