/*
 * Names a transfer direction, push or pull, with None as zero.
 */
namespace DeviceCommands {
	public enum TransferDirection {
		None,
		Push,
		Pull
	}
}
