/*
 * Declares one member: a readable and writable remote file path.
 */
namespace DeviceCommands {

	public interface ISyncCommand {

		string RemoteFilePath { get; set; }
	}
}
