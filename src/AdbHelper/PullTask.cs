namespace AdbHelper
{
    using DeviceHandling;
    using FileSync;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Task to "pull" a file from a remote device to a local storage.
    /// </summary>         
    internal class PullTask : SyncSERVICE
    {
        /// <summary>
        /// Local target file.
        /// </summary>
        ISinkServer _localpathFile;

        /// <summary>
        /// remote source file.
        /// </summary>
        string _devicepath;

        /// <summary>
        /// A value of true means that the source file should be deleted after the pull.
        /// </summary>
        bool _bAndDelete;

        /// <summary>
        /// ctor that receives a local file path.
        /// </summary>
        internal PullTask(string id, string devicepath, string localpath, bool deleteSource,
            Device.SyncCompletedHandler handler, object state)
            : base(id, handler, state)
        {
            _localpathFile = new LocalSinkFile(localpath);
            _devicepath = devicepath;
            _bAndDelete = deleteSource;
        }

        /// <summary>
        /// ctor that receives an ISinkServer.
        /// </summary>
        internal PullTask(string id, string devicepath, ISinkServer localpath, bool deleteSource,
            Device.SyncCompletedHandler handler, object state)
            : base(id, handler, state)
        {
            _localpathFile = localpath;
            _devicepath = devicepath;
            _bAndDelete = deleteSource;
        }

        /// <summary>
        /// The sync service is entered first; Pull runs only when the device answers with status 0.
        /// </summary>
        protected override bool Execute(object state)
        {
            bool bSuccess = false;

            if (Adb.Begin(this, true, true))
            {
                try
                {
                    if (Adb.SendCommand(StringTable.Get(1030)))
                    {
                        if (Adb.GetState(false).Status == 0)
                        {
                            bSuccess = Pull();
                        }
                    }
                }
                finally
                {
                    Adb.End();
                }
            }
            return bSuccess;
        }

        bool Pull()
        {
            bool bSuccess = false;
            long totalSize = 0;

            StatResponse remote;
            if (GetRemoteFileStats(_devicepath, out remote))
            {
                // The size from stat drives progress; a file the device cannot stat is never
                // requested.
                totalSize = remote.size;
            }
            else
            {
                return false;
            }

            SyncRequest request = default(SyncRequest);
            byte[] remotepathContent = Encoding.UTF8.GetBytes(_devicepath);
            int length = remotepathContent.Length;
            request.id = ID_RECV;
            request.length = length;
            Adb.WriteStruct(request);
            Adb.Write(remotepathContent, 0, length);

            DataHeader remoteData;
            Stopwatch sw = Stopwatch.StartNew();
            long totalReadSoFar = 0;
            Stream localStream = null;
            try
            {
                int currentProgress = 0;
                byte[] dataArray = new byte[65536];
                // The device replies with DATA chunks and ends with DONE; any other id, or a
                // cancel, ends the loop without success.
                while (!IsCanceled && Adb.ReadStruct(out remoteData))
                {
                    if (remoteData.id == ID_DONE)
                    {
                        if (localStream == null)
                        {
                            // An empty file sends no chunk; its local copy is created here.
                            localStream = _localpathFile.OpenWrite(FileOptions.SequentialScan);
                        }
                        bSuccess = true;
                        break;
                    }
                    else if (remoteData.id == ID_DATA)
                    {
                        if (localStream == null)
                        {
                            // The local file is opened only when the first chunk (or DONE) arrives,
                            // so a failure before that creates nothing locally.
                            localStream = _localpathFile.OpenWrite(FileOptions.SequentialScan);
                        }

                        length = remoteData.length;
                        // A chunk longer than the 64 KiB buffer is treated as a protocol error,
                        // not as a reason to grow the buffer.
                        if (length < 0 || length > dataArray.Length)
                        {
                            bSuccess = false;
                            break;
                        }

                        int read = Adb.ReadFully(dataArray, 0, length);
                        if (read == length)
                        {
                            localStream.Write(dataArray, 0, read);
                            totalReadSoFar += read;

                            if (totalSize > 0)
                            {
                                int progress = (int)((double)totalReadSoFar / (double)totalSize * 100);
                                // Progress is reported on the first chunk and then only after it
                                // rises by at least 2 percent, which keeps the callbacks few.
                                if (currentProgress == 0 || progress > currentProgress + 1)
                                {
                                    currentProgress = progress;
                                    ReportProgress(progress);
                                }
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        bSuccess = false;
                        break;
                    }
                }
            }
            finally
            {
                if (localStream != null)
                {
                    localStream.Dispose();
                }

                // A partial or failed pull removes the local target it opened so no truncated file
                // is left behind; an error during delete is only logged. A file it never opened
                // is not its own, and stays.
                if (!bSuccess && localStream != null)
                {
                    try
                    {
                        _localpathFile.Delete();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(StringTable.Get(1152), ex);
                    }
                }
            }

            sw.Stop();

            // Speed is logged only for transfers of 64 KiB or more, since very short timings give
            // misleading rates.
            if (bSuccess && totalReadSoFar >= 65536)
            {
                double downloadSpeed = 0;
                double totalElapsedSeconds = sw.Elapsed.TotalSeconds;

                if (totalElapsedSeconds > 0)
                {
                    downloadSpeed = totalReadSoFar / totalElapsedSeconds;
                }
                // The speed is given in MiB per second: 2097152 bytes in 2 s logs 1.0.
                Log.Write(string.Format(StringTable.Get(1229), totalReadSoFar, downloadSpeed / (1024.0 * 1024.0)), LogLevel.Performance);
            }
            return bSuccess;
        }
    }
}
