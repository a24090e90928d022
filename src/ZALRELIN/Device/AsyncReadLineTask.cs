using System;

namespace ZALRELIN.Device
{
    /// <summary>
    /// The base of the app tasks, which work through child tasks and read their output lines.
    /// </summary>
    public abstract class AsyncReadLineTask : AsyncTask
    {
        protected AsyncReadLineTask(SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
        }
    }

    /// <summary>
    /// Carries one line of a task's output.
    /// </summary>
    public class AsyncTaskReadLineEventArgs : EventArgs
    {
        public AsyncTaskReadLineEventArgs(string result)
        {
            this.Result = result;
        }

        public string Result { get; private set; }
    }
}
