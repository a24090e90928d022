/*
 * Runs one fixed adb query for a device and reports true only for one exact reply line.
 */
namespace DeviceCommands.DeviceWideCommands {
	using Tasks;
	using ZALRELIN.Device;

	internal class BooleanQueryTask : AdbCommandTask {

		private static readonly ILogPrinter printers = new ConsoleLogPrinter();

		public BooleanQueryTask(string serial, SyncCompletedHandler callback, object state)
			: base(null, StringTable.Get(6315), serial, callback, state) {
			BooleanQueryTask.printers.Dispatch(this);
		}

		/// <summary>
		/// For each output line, base handling runs first, then the task is marked completed with
		/// the comparison's outcome.
		/// </summary>
		protected override void OnReadOutput(AsyncTaskReadLineEventArgs e) {
			base.OnReadOutput(e);

			// Success is true only when e.Result exactly equals StringTable.Get(6310),
			// case-sensitive.
			base.Success = e.Result == StringTable.Get(6310);
			base.SetCompleted(base.Success);
		}
	}
}
