/*
 * Declares the enums and the line callback delegate that the device code shares: install options,
 * device commands, connection and response states, transfer direction and install location.
 */
using System;

namespace ZALRELIN.Device
{
    /// <summary>
    /// Values combine bitwise: ReplaceAndDowngrade is 3, the same as Replace | AllowDowngrade, and
    /// Default equals None at 0.
    /// </summary>
    [Flags]
    public enum InstallFlags
    {
        None = 0,
        Default = 0,
        Replace = 1,
        AllowDowngrade = 2,
        ReplaceAndDowngrade = 3,
    }

    public enum DeviceCommand
    {
        None = 0,
        StartServer = 1,
        Push = 2,
        Pull = 3,
        Uninstall = 4,
        Version = 5,
        Shell = 6,
        Reboot = 7,
    }

    public enum ConnectionState
    {
        Unknown = 0,
        Offline = 1,
        Online = 2,
        Unauthorized = 3,
    }

    public enum TransferDirection
    {
        None = 0,
        Push = 1,
        Pull = 2,
    }

    public enum InstallLocation
    {
        /// <summary>
        /// Unspecified is -1 so that it stays apart from Auto, which is 0.
        /// </summary>
        Unspecified = -1,
        Auto = 0,
        Internal = 1,
        External = 2,
    }

    public enum ResponseStatus
    {
        Okay = 0,
        Failed = 1,
        Timeout = 2,
        Offline = 3,
        NotFound = 4,
        Unauthorized = 5,
    }

    internal delegate void LineReceivedHandler(string line);
}
