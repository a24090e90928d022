/*
 * Uninstall outcome codes; Unknown and Default share zero, Confirm is 2.
 */
namespace ZALRELIN.Device.Android {

	public enum AndroidAppUninstallErrorCode {
		Unknown,
		Default = 0,
		Confirm = 2,
		DeviceOffline,
		DeviceNotExists,
		SystemAppNoRoot,
		SystemAppDeleteApkFailed,
		RemountBlockFailed
	}
}
