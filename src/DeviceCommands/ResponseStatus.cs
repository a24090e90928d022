/*
 * Outcomes of a device request, starting with Okay at zero.
 */
namespace DeviceCommands {

	public enum ResponseStatus {
		Okay,
		Failed,
		Timeout,
		Offline,
		NotFound,
		Unauthorized
	}
}
