/*
 * Names device commands; None, the first member, is zero.
 */
namespace DeviceCommands {
	public enum DeviceCommand {
		None,
		StartServer,
		Push,
		Pull,
		Uninstall,
		Version,
		Shell,
		Reboot
	}
}
