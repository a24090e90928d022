/*
 * Launches the adb executable for one command, optionally aimed at one device serial, and hands
 * the process to AsyncProcessTask with the caller's callback and state.
 */
namespace DeviceCommands {
	using System.Diagnostics;
	using Tasks;
	using ZALRELIN.Configuration;
	using ZALRELIN.Device;

	internal class AdbProcessTask : AsyncProcessTask {

		private static readonly string adbPath;

		public AdbProcessTask(string serial, string arguments, SyncCompletedHandler callback, object state)
			: base(CreateStartInfo(serial, arguments), callback, state) {
		}

		static AdbProcessTask() {
			// Runs once, before the type is first used, so every instance shares one path read
			// from configuration.
			adbPath = AdbConfiguration.Current.Tools.AdbPath;
		}

		private static ProcessStartInfo CreateStartInfo(string serial, string arguments) {
			ProcessStartInfo startInfo = new ProcessStartInfo(adbPath, BuildArguments(serial, arguments));
			startInfo.CreateNoWindow = true;
			startInfo.WindowStyle = ProcessWindowStyle.Hidden;
			startInfo.UseShellExecute = false;
			return startInfo;
		}

		private static string BuildArguments(string serial, string arguments) {
			if (!string.IsNullOrEmpty(serial)) {
				// The formatted serial part and the arguments are joined with nothing added
				// between them.
				return string.Format(StringTable.Get(3783), serial) + arguments;
			}

			return arguments;
		}
	}
}
