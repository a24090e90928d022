/*
 * Declares sync subcommand flags, where WriteLine and DataTransfer both equal 0, and an interface
 * carrying a remote file path.
 */
using System;

namespace ZALRELIN.Device
{
    [Flags]
    public enum SendSyncRequestSubCommand
    {
        WriteLine = 0,
        DataTransfer = 0,
        LineTransmit = 1,
    }

    public interface ISyncCommand
    {
        string RemoteFilePath { get; set; }
    }
}
