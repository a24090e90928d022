using System;
using System.Threading;

namespace ZALRELIN.Device
{
    /// <summary>
    /// Called once when a task completes; e carries the task's userState.
    /// </summary>
    public delegate void SyncCompletedHandler(object sender, IAsyncTaskCompletedEventArgs e);

    /// <summary>
    /// What a completed task hands to its caller.
    /// </summary>
    public interface IAsyncTaskCompletedEventArgs
    {
        object Result { get; }

        string ErrorText { get; }

        bool IsSuccessCompleted { get; }

        object UserState { get; }
    }

    /// <summary>
    /// A task that has been handed back to the caller.
    /// </summary>
    public interface IAsyncTask
    {
        /// <summary>
        /// Waits at most milliseconds (-1: no limit); null when the task has not completed by then.
        /// </summary>
        IAsyncTaskCompletedEventArgs WaitResult(int milliseconds);

        void Cancel();
    }

    /// <summary>
    /// A parent task that runs child tasks.
    /// </summary>
    public interface IAsyncTaskExecution
    {
        /// <summary>
        /// Runs the child on the caller's thread and returns its success. An exception from the
        /// child's work reaches the caller.
        /// </summary>
        bool ExecuteTask(AsyncTask task);

        /// <summary>
        /// Starts the child and waits at most milliseconds; true when it completed successfully.
        /// </summary>
        bool WaitTaskDone(AsyncTask task, int milliseconds);

        bool IsCancelled { get; }
    }

    public enum SyncResult
    {
        Success,
        Exception
    }

    /// <summary>
    /// A unit of work that runs once, on the caller's thread (Run) or on its own (Start), and then
    /// completes: the completion is kept for WaitResult and handed to the completed handler.
    /// </summary>
    public abstract class AsyncTask : IAsyncTask, IAsyncTaskExecution
    {
        private readonly SyncCompletedHandler completed;
        private readonly object userState;
        private readonly ManualResetEvent doneEvent = new ManualResetEvent(false);
        private readonly object syncRoot = new object();
        private IAsyncTaskCompletedEventArgs completion;
        private AsyncTask runningChild;
        private bool started;
        private volatile bool cancelled;

        protected AsyncTask(SyncCompletedHandler completed, object userState)
        {
            this.completed = completed;
            this.userState = userState;
        }

        /// <summary>
        /// The task's work; its return value is the task's success.
        /// </summary>
        protected abstract bool OnWork(object userState);

        public object Result { get; protected set; }

        public string ErrorText { get; protected set; }

        public int ErrorCode { get; protected set; }

        public bool IsCancelled
        {
            get { return this.cancelled; }
        }

        public bool IsSuccess { get; private set; }

        public bool IsSuccessCompleted
        {
            get { return this.completion != null && this.completion.IsSuccessCompleted; }
        }

        /// <summary>
        /// Works on the caller's thread and completes. False when the task had already been run
        /// or started; the outcome is read from the completion.
        /// </summary>
        public bool Run()
        {
            if (!this.Begin())
            {
                return false;
            }
            this.Work(false);
            return true;
        }

        public bool Start()
        {
            return this.Start(true);
        }

        /// <summary>
        /// Works on a new thread and returns once it is started.
        /// </summary>
        public bool Start(bool isBackground)
        {
            if (!this.Begin())
            {
                return false;
            }
            Thread thread = new Thread(() => this.Work(false));
            thread.IsBackground = isBackground;
            thread.Start();
            return true;
        }

        /// <summary>
        /// Runs the task and returns whether it completed successfully.
        /// </summary>
        public bool WaitDone()
        {
            this.Run();
            return this.IsSuccessCompleted;
        }

        public IAsyncTaskCompletedEventArgs WaitResult(int milliseconds)
        {
            return this.doneEvent.WaitOne(milliseconds) ? this.completion : null;
        }

        /// <summary>
        /// Cancels the task and the child it is running.
        /// </summary>
        public virtual void Cancel()
        {
            AsyncTask child;
            lock (this.syncRoot)
            {
                this.cancelled = true;
                child = this.runningChild;
            }
            if (child != null)
            {
                child.Cancel();
            }
        }

        public bool ExecuteTask(AsyncTask task)
        {
            this.Adopt(task);
            if (!task.Begin())
            {
                return false;
            }
            task.Work(true);
            return task.IsSuccessCompleted;
        }

        public bool WaitTaskDone(AsyncTask task, int milliseconds)
        {
            this.Adopt(task);
            task.Start();
            IAsyncTaskCompletedEventArgs e = task.WaitResult(milliseconds);
            return e != null && e.IsSuccessCompleted;
        }

        /// <summary>
        /// Completes the task at once; later completions are ignored. An exception's message
        /// becomes the error text.
        /// </summary>
        protected void DoComplete(bool success, Exception ex)
        {
            lock (this.syncRoot)
            {
                if (this.completion != null)
                {
                    return;
                }
                if (ex != null)
                {
                    this.ErrorText = ex.Message;
                }
                this.IsSuccess = success;
                this.completion = new CompletedEventArgs(this.Result, this.ErrorText, success, this.userState);
            }
            try
            {
                if (this.completed != null)
                {
                    this.completed(this, this.completion);
                }
            }
            finally
            {
                // Set after the handler, so that a waiter sees what the handler did.
                this.doneEvent.Set();
            }
        }

        private bool Begin()
        {
            lock (this.syncRoot)
            {
                if (this.started)
                {
                    return false;
                }
                this.started = true;
                return true;
            }
        }

        private void Adopt(AsyncTask task)
        {
            lock (this.syncRoot)
            {
                this.runningChild = task;
            }
            if (this.cancelled)
            {
                task.Cancel();
            }
        }

        /// <summary>
        /// An exception from the work completes the task as failed; it is passed on only to a
        /// parent that runs this task as its child.
        /// </summary>
        private void Work(bool rethrow)
        {
            bool ok;
            try
            {
                ok = !this.cancelled && this.OnWork(this.userState);
            }
            catch (Exception ex)
            {
                this.DoComplete(false, ex);
                if (rethrow)
                {
                    throw;
                }
                return;
            }
            this.DoComplete(ok, null);
        }

        private class CompletedEventArgs : EventArgs, IAsyncTaskCompletedEventArgs
        {
            public CompletedEventArgs(object result, string errorText, bool success, object userState)
            {
                this.Result = result;
                this.ErrorText = errorText;
                this.IsSuccessCompleted = success;
                this.UserState = userState;
            }

            public object Result { get; private set; }

            public string ErrorText { get; private set; }

            public bool IsSuccessCompleted { get; private set; }

            public object UserState { get; private set; }
        }
    }
}
