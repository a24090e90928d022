/*
 * Runs a fixed version command through AdbCommandTask and counts as successful only when an output
 * line exactly equals one expected table string.
 */
using AdbHelper;
using ZALRELIN.Device.Tasks;


namespace ZALRELIN.Device
{
    internal class VersionTask : AdbCommandTask
    {
        public VersionTask(string connectionId, SyncCompletedHandler eventHandler, object owner)
            : base(null, StringTable.Get(6386), connectionId, eventHandler, owner)
        {
            // Registers each new task with one shared console printer during construction.
            Printers.Dispatch(this);
        }

        static readonly ILogPrinter Printers = new ConsoleLogPrinter();

        protected override void OnReadOutput(AsyncTaskReadLineEventArgs e)
        {
            base.OnReadOutput(e);
            // Each line read sets Success from an exact string comparison and then marks the task
            // completed with that value.
            base.Success = e.Result == StringTable.Get(6381);

            base.SetCompleted(base.Success);
        }
    }
}
