namespace DeviceCommands {
	using System;

	using Tasks;

	using ZALRELIN.Device;
	using ZALRELIN.Device.Android;

	public static class ZC {

		/// <summary>
		/// FB is called on the task before it is returned.
		/// </summary>
		public static MMK I(string serial, string arguments, BKK callback, object state) {
			HMK task = co(arguments, serial, callback, state);

			task.FB();

			return task;
		}

		public static string I(WMK owner, string arguments, string serial) {
			return ZC.I(owner, arguments, serial, null, null);
		}

		/// <summary>
		/// With an owner the task goes through owner.KE, otherwise through GE. It then waits with
		/// RE(-1). KB is appended on a new line only when not empty. Returns null if starting fails
		/// or there is no result.
		/// </summary>
		public static string I(WMK owner, string arguments, string serial, BKK callback, object state) {
			AdbProcessTask task = new AdbProcessTask(serial, arguments, callback, state);

			if (owner != null) {
				if (owner.KE(task)) {
					PNK result = task.RE(-1);

					if (result != null) {
						string output = result.IB as string;

						if (!string.IsNullOrEmpty(result.KB)) {
							output = output + Environment.NewLine + result.KB;
						}

						return output;
					}
				}
			} else {
				if (task.GE()) {
					PNK result = task.RE(-1);

					if (result != null) {
						string output = result.IB as string;

						if (!string.IsNullOrEmpty(result.KB)) {
							output = output + Environment.NewLine + result.KB;
						}

						return output;
					}
				}
			}

			return null;
		}

		public static HMK I(WMK owner, string serial, BKK callback, object state) {
			return ZC.co(GD.I(2560), serial, callback, state);
		}

		public static HMK Z(WMK owner, string serial, BKK callback, object state) {
			return ZC.co(GD.I(2591), serial, callback, state);
		}

		public static HMK co(string arguments, string serial, BKK callback, object state) {
			AdbProcessTask task = new AdbProcessTask(serial, arguments, callback, state);
			return task;
		}
	}
}
