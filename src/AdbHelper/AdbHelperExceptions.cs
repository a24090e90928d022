/*
 * Defines an exception hierarchy rooted in AdbHelperException, which derives from AdbException and
 * passes on either a message alone or a message plus a native error number.
 * SettingFailureException takes a setting name; every other derived class takes no arguments. Each
 * one gets its fixed message from StringTable.Get at a set offset, so the text is stored in the
 * embedded string resource.
 */
namespace AdbHelper
{
    using DeviceHandling;

    /// <summary>
    /// Base class for exceptions related to ADB Helper library.
    /// </summary>
    public class AdbHelperException : AdbException
    {
        public AdbHelperException(string error, int nativeError) : base(error, nativeError) { }
        public AdbHelperException(string error) : base(error) { }
    }

    public class SecurityException : AdbHelperException
    {
        public SecurityException() : base(StringTable.Get(393)) { }
    }

    public class NotRootedException : AdbHelperException
    {
        public NotRootedException() : base(StringTable.Get(430)) { }
    }

    /// <summary>
    /// This class has no access modifier, so unlike its siblings it is internal and cannot be
    /// caught by its own type outside this assembly.
    /// </summary>
    class ImportantFileException : AdbHelperException
    {
        public ImportantFileException() : base(StringTable.Get(491)) { }
    }

    public class VersionException : AdbHelperException
    {
        public VersionException() : base(StringTable.Get(570)) { }
    }

    public class SettingFailureException : AdbHelperException
    {
        /// <summary>
        /// The setting name is appended straight after the table string with no separator added
        /// here, so any spacing has to come from the stored text.
        /// </summary>
        public SettingFailureException(string setting) : base(StringTable.Get(615) + setting) { }
    }

	public class UnavailableException : AdbHelperException
	{
	    public UnavailableException() : base(StringTable.Get(692)) { }
	}

    public class ConnectionFailureException : AdbHelperException
    {
        public ConnectionFailureException() : base(StringTable.Get(747)) { }
    }

    public class DeviceFailureException : AdbHelperException
    {
        public DeviceFailureException() : base(StringTable.Get(794)) { }
    }

    public class CommandFailureException : AdbHelperException
    {
        public CommandFailureException() : base(StringTable.Get(851)) { }
    }

    public class ResponseFailureException : AdbHelperException
    {
        public ResponseFailureException() : base(StringTable.Get(898)) { }
    }

    public class TransferFailureException : AdbHelperException
    {
        public TransferFailureException() : base(StringTable.Get(923)) { }
    }

    public class ServiceFailureException : AdbHelperException
    {
        public ServiceFailureException() : base(StringTable.Get(966)) { }
    }
}
