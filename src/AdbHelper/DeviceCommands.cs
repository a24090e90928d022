namespace AdbHelper
{
    using DeviceHandling;
    using FileSync;

    /// <summary>
    /// Factory functions for the tasks that run on a device.
    /// </summary>
    public static class DeviceCommands
    {
        /// <summary>
        /// create a task to copy a file from local PC to device.
        /// call Task.BeginExecute() to run the task.
        /// </summary>
        /// <param name="deviceId">device id</param>
        /// <param name="localPath">local path to read file from</param>
        /// <param name="devicePath">absolute path on device to write to</param>
        /// <param name="deleteSource">True to delete the local file.</param>
        /// <param name="callback">sync completion callback to notify back completion.</param>
        /// <param name="state"></param>
        /// <returns></returns>
        public static Task CreatePushTask(string deviceId, string localPath, string devicePath, bool deleteSource, Device.SyncCompletedHandler callback, object state)
        {
            // The task is only constructed here; nothing runs until the caller starts it, so the
            // callback fires later.
            return new PushTask(deviceId, localPath, devicePath, deleteSource, callback, state);
        }

        /// <summary>
        /// create a task to copy a file from local PC to device.
        /// call Task.BeginExecute() to run the task.
        /// </summary>
        /// <param name="deviceId">device id</param>
        /// <param name="localFileReader"></param>
        /// <param name="devicePath">absolute path on device to write to</param>
        /// <param name="deleteSource">True to delete the local file.</param>
        /// <param name="callback">sync completion callback to notify back completion.</param>
        /// <param name="state"></param>
        /// <returns></returns>
        public static Task CreatePushTask(string deviceId, ISourceServer localFileReader, string devicePath, bool deleteSource, Device.SyncCompletedHandler callback, object state)
        {
            // Same as the path overload, but the caller supplies the reader, so the data can come
            // from any ISourceServer, not only a file on disk.
            return new PushTask(deviceId, localFileReader, devicePath, deleteSource, callback, state);
        }

        /// <summary>
        /// create a task to copy a file from device to local PC.
        /// call Task.BeginExecute() to run the task.
        /// </summary>
        /// <param name="deviceId">device id</param>
        /// <param name="devicePath">absolute path on device to read from</param>
        /// <param name="localPath">local path to write file to</param>
        /// <param name="deleteSource">True to delete the remote file.</param>
        /// <param name="callback">sync completion callback to notify back 
        /// completion.</param>
        /// <param name="state"></param>
        /// <returns></returns>
        public static Task CreatePullTask(string deviceId, string devicePath, string localPath, bool deleteSource, Device.SyncCompletedHandler callback, object state)
        {
            // The task is only constructed here; the callback reports completion once the task has
            // been run.
            return new PullTask(deviceId, devicePath, localPath, deleteSource, callback, state);
        }

        /// <summary>
        /// create a task to copy a file from device to local PC.
        /// call Task.BeginExecute() to run the task.
        /// </summary>
        /// <param name="deviceId">device id</param>
        /// <param name="devicePath">absolute path on device to read from</param>
        /// <param name="localPath">local sink to write file to</param>
        /// <param name="deleteSource">True to delete the remote file.</param>
        /// <param name="callback">sync completion callback to notify back 
        /// completion.</param>
        /// <param name="state"></param>
        /// <returns></returns>
        public static Task CreatePullTask(string deviceId, string devicePath, ISinkServer localPath, bool deleteSource, Device.SyncCompletedHandler callback, object state)
        {
            // The caller-supplied sink receives the bytes; on a failed pull the task calls Delete
            // on this sink.
            return new PullTask(deviceId, devicePath, localPath, deleteSource, callback, state);
        }

        /// <summary>
        /// create a task to run a shell command on a device path.
        /// call Task.BeginExecute() to run the task.
        /// </summary>
        /// <param name="deviceId">device id</param>
        /// <param name="devicePath">absolute path on device</param>
        /// <param name="handler"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public static Task CreatePathCommandTask(string deviceId, string devicePath, Device.SyncCompletedHandler handler, object state)
        {
            // Passing false selects the plain form of the command in PathCommandTask.Run.
            return new PathCommandTask(deviceId, devicePath, false, handler, state);
        }

        /// <summary>
        /// create a task to run the optional form of the shell command on a device path.
        /// call Task.BeginExecute() to run the task.
        /// </summary>
        /// <param name="deviceId">device id</param>
        /// <param name="devicePath">absolute path on device</param>
        /// <param name="handler"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public static Task CreatePathCommandTaskWithOption(string deviceId, string devicePath, Device.SyncCompletedHandler handler, object state)
        {
            // Passing true selects the optional form of the command in PathCommandTask.Run.
            return new PathCommandTask(deviceId, devicePath, true, handler, state);
        }

        /// <summary>
        /// create a task to run a conditional shell command on a device path.
        /// call Task.BeginExecute() to run the task.
        /// </summary>
        /// <param name="deviceId">device id</param>
        /// <param name="devicePath">absolute path on device</param>
        /// <param name="handler"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public static Task CreateConditionalPathCommandTask(string deviceId, string devicePath, Device.SyncCompletedHandler handler, object state)
        {
            // The task is created enabled; a disabled ConditionalPathCommandTask returns false
            // without contacting the device.
            return new ConditionalPathCommandTask(deviceId, devicePath, true, handler, state);
        }
    }
}
