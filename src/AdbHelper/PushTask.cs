/*
 * Pushes a local source to a device path over the sync service. Execute opens an ADB session,
 * sends the sync command and, if the state check reports status 0, calls Push. Push sends QUIT
 * when the source is missing, appends the source's file name when the destination is a directory,
 * and hands off to Sync. Sync sends a SEND request with the path and a mode string, streams the
 * file as DATA frames of at most 65536 bytes, then sends DONE with a timestamp and reads the OKAY
 * or FAIL reply.
 */
namespace AdbHelper
{
    using DeviceHandling;
    using FileSync;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Task to "push" a file from a local storage to a remote device.
    /// </summary>
    class PushTask : SyncSERVICE
    {
        ISourceServer _localPathFile;
        string _destinationPath;
        bool _bDeleteSource;
        
        internal PushTask(string id, string localPath, string devicePath, bool deleteSource, Device.SyncCompletedHandler handler, object state)
            : base(id, handler, state)
        {
            _localPathFile = new LocalSourceFile(localPath);
            _destinationPath = devicePath;
        }
        internal PushTask(string id, ISourceServer localFileReader, string devicePath, bool deleteSource, Device.SyncCompletedHandler handler, object state)
            : base(id, handler, state)
        {
            _localPathFile = localFileReader;
            _destinationPath = devicePath;
            _bDeleteSource = deleteSource;
        }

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
                            bSuccess = Push();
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

        protected bool Push()
        {
            if (!_localPathFile.Exists)
            {
                SendQuitCommand();
                return false;
            }

            RemoteFileMode mode = RemoteFileMode.Regular;
            // The return value of the mode lookup is ignored. On failure, mode comes back as None,
            // so the destination is treated as a file path.
            GetRemoteFileMode(_destinationPath, out mode);

            string devicePath = _destinationPath;
            if ((mode & RemoteFileMode.Directory) == RemoteFileMode.Directory)
            {
                string fileName = SourceNames.GetFileName(_localPathFile);
                if (string.IsNullOrEmpty(fileName))
                {
                    // A directory target needs a file name to append, so a source without one
                    // throws.
                    throw new ArgumentException(StringTable.Get(1041));
                }
                devicePath = DevicePath.Combine(_destinationPath, fileName);
            }
            return Sync(_localPathFile, devicePath);
        }

        bool Sync(ISourceServer localFile, string devicePath)
        {
            Stopwatch sw = Stopwatch.StartNew();

            //Pushing
            SyncRequest request = default(SyncRequest);
            request.id = ID_SEND;
            byte[] pathContent = Encoding.UTF8.GetBytes(devicePath);
            byte[] modeContent = Encoding.UTF8.GetBytes(string.Format(StringTable.Get(1066), 33279));
            // The request length covers the path bytes plus the mode bytes, which are written one
            // after the other after the header.
            request.length = pathContent.Length + modeContent.Length;
            Adb.WriteStruct(request);
            Adb.Write(pathContent, 0, pathContent.Length);
            Adb.Write(modeContent, 0, modeContent.Length);

            bool bSuccess;
            byte[] localData = new byte[65536];
            long totalReadAndWriteSoFar = 0;

            using (Stream sourceStream = localFile.OpenRead(FileOptions.SequentialScan))
            {
                int read;
                long totalSize = localFile.Length;

                try
                {
                    // The stream's own length replaces the source's reported length when it can be
                    // read; if reading it throws, the earlier value is kept.
                    totalSize = sourceStream.Length;
                }
                catch (Exception) { }

                int currentProgress = 0;
                DataHeader dataHeader = default(DataHeader);
                dataHeader.id = ID_DATA;
                bSuccess = true;

                while (!IsCanceled && (read = sourceStream.Read(localData, 0, localData.Length)) > 0)
                {
                    dataHeader.length = read;
                    if (Adb.WriteStruct(dataHeader))
                    {
                        if (Adb.Write(localData, 0, read))
                        {
                            totalReadAndWriteSoFar += read;
                            // Example: after 131072 of 1048576 bytes, progress is 12. Progress is
                            // reported every time while the last report is 0, and after that only
                            // when it is more than 1 above the last reported value.
                            int progress = (int)((double)totalReadAndWriteSoFar / (double)totalSize * 100);
                            if (currentProgress == 0 || progress > currentProgress + 1)
                            {
                                currentProgress = progress;
                                ReportProgress(progress);
                            }
                            continue;
                        }
                    }
                    bSuccess = false;
                    break;
                }

                // A cancel that ends the loop marks the push as failed, so no DONE frame is sent.
                bSuccess &= !IsCanceled;
            }

            if (bSuccess)
            {
                //Done this upload operation success or error.
                DataHeader doneHeader = default(DataHeader);
                doneHeader.id = ID_DONE;
                DateTime timecreated;
                ITimestamped timestamped = localFile as ITimestamped;
                if (timestamped != null)
                {
                    timecreated = timestamped.Timestamp;
                }
                else
                {
                    timecreated = System.DateTime.Now;
                }
                // The DONE frame carries, in its length field, the Unix time of the source's
                // timestamp cast to int. When the source is not ITimestamped, the current local
                // time is used instead.
                doneHeader.length = (int)UnixTime.FromDateTime(timecreated);
                Adb.WriteStruct(doneHeader);
                Adb.Flush();

                StatusResponse status;
                Adb.ReadStruct(out status);
                bSuccess = status.id == ID_OKAY;
                if (status.id == ID_FAIL)
                {
                    // The FAIL length is converted to host byte order and capped at 256 before
                    // that many bytes are read and decoded as UTF-8. Read may return fewer bytes,
                    // and only those are decoded.
                    int fail = ByteOrder.ToHost(status.length);
                    if (fail > 256) { fail = 256; }
                    fail = Adb.Read(localData, 0, fail);

                    FailMessage = Encoding.UTF8.GetString(localData, 0, fail);
                }
            }

            sw.Stop();

            double uploadSpeed = 0;
            double totalElapsedSeconds = sw.Elapsed.TotalSeconds;
            if (totalElapsedSeconds > 0)
            {
                uploadSpeed = totalReadAndWriteSoFar / totalElapsedSeconds;
            }
            // The logged rate is bytes per second divided by 1024, shown with the byte count and
            // elapsed seconds. It is written whether or not the push succeeded.
            Log.Write(string.Format(StringTable.Get(1075), uploadSpeed / 1024.0, totalReadAndWriteSoFar, totalElapsedSeconds), LogLevel.Info);

            return bSuccess;
        }
    }
}
