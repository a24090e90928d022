namespace DeviceCommands {
	using System;

	using Tasks;

	using ZALRELIN.Device;
	using ZALRELIN.Device.Android;

	public static class AdbHostHelper {

		/// <summary>
		/// Start is called on the task before it is returned.
		/// </summary>
		public static IAsyncTask ExecuteAsync(string serial, string arguments, SyncCompletedHandler callback, object state) {
			AsyncProcessTask task = CreateCommandTask(arguments, serial, callback, state);

			task.Start();

			return task;
		}

		public static string ExecuteCommand(IAsyncTaskExecution owner, string arguments, string serial) {
			return AdbHostHelper.ExecuteCommand(owner, arguments, serial, null, null);
		}

		/// <summary>
		/// With an owner the task goes through owner.ExecuteTask, otherwise through Run. It then
		/// waits with WaitResult(-1). ErrorText is appended on a new line only when not empty.
		/// Returns null if starting fails or there is no result.
		/// </summary>
		public static string ExecuteCommand(IAsyncTaskExecution owner, string arguments, string serial, SyncCompletedHandler callback, object state) {
			AdbProcessTask task = new AdbProcessTask(serial, arguments, callback, state);

			if (owner != null) {
				if (owner.ExecuteTask(task)) {
					IAsyncTaskCompletedEventArgs result = task.WaitResult(-1);

					if (result != null) {
						string output = result.Result as string;

						if (!string.IsNullOrEmpty(result.ErrorText)) {
							output = output + Environment.NewLine + result.ErrorText;
						}

						return output;
					}
				}
			} else {
				if (task.Run()) {
					IAsyncTaskCompletedEventArgs result = task.WaitResult(-1);

					if (result != null) {
						string output = result.Result as string;

						if (!string.IsNullOrEmpty(result.ErrorText)) {
							output = output + Environment.NewLine + result.ErrorText;
						}

						return output;
					}
				}
			}

			return null;
		}

		public static AsyncProcessTask CreateStatusTask(IAsyncTaskExecution owner, string serial, SyncCompletedHandler callback, object state) {
			return AdbHostHelper.CreateCommandTask(StringTable.Get(2560), serial, callback, state);
		}

		public static AsyncProcessTask CreateWaitTask(IAsyncTaskExecution owner, string serial, SyncCompletedHandler callback, object state) {
			return AdbHostHelper.CreateCommandTask(StringTable.Get(2591), serial, callback, state);
		}

		public static AsyncProcessTask CreateCommandTask(string arguments, string serial, SyncCompletedHandler callback, object state) {
			AdbProcessTask task = new AdbProcessTask(serial, arguments, callback, state);
			return task;
		}
	}
}
