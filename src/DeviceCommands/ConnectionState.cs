/*
 * Lists device connection states, with Unknown as the zero value.
 */
namespace DeviceCommands {

	public enum ConnectionState {
		Unknown,
		Offline,
		Online,
		Unauthorized
	}
}
