using System.Diagnostics;
using System.Threading.Tasks;

namespace ZALRELIN.Device
{
    public enum ExecuteWait
    {
        Undefined
    }

    /// <summary>
    /// Runs a process to its end: Result is its standard output, ErrorText its standard error, and
    /// it succeeds on exit code 0. Cancel kills the process.
    /// </summary>
    public class AsyncProcessTask : AsyncTask
    {
        private readonly ProcessStartInfo startInfo;
        private readonly object processLock = new object();
        private Process process;

        public AsyncProcessTask(ProcessStartInfo startInfo, ExecuteWait wait, SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            this.startInfo = startInfo;
        }

        protected override bool OnWork(object userState)
        {
            this.startInfo.RedirectStandardOutput = true;
            this.startInfo.RedirectStandardError = true;
            using (Process p = new Process())
            {
                p.StartInfo = this.startInfo;
                lock (this.processLock)
                {
                    if (this.IsCancelled)
                    {
                        return false;
                    }
                    p.Start();
                    this.process = p;
                }
                // Standard error is read on another thread so that neither pipe fills up.
                Task<string> error = p.StandardError.ReadToEndAsync();
                this.Result = p.StandardOutput.ReadToEnd();
                this.ErrorText = error.Result;
                p.WaitForExit();
                lock (this.processLock)
                {
                    this.process = null;
                }
                return p.ExitCode == 0;
            }
        }

        public override void Cancel()
        {
            base.Cancel();
            lock (this.processLock)
            {
                if (this.process != null)
                {
                    this.process.Kill();
                }
            }
        }
    }
}
