/*
 * Install storage choices, with Unspecified at -1 below Auto at 0.
 */
namespace DeviceCommands {
	public enum InstallLocation {
		Unspecified = -1,
		Auto,
		Internal,
		External
	}
}
