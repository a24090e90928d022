/*
 * Wraps ADB file operations in static factory methods that take a device serial, a completion
 * handler and user state, and return the result as an AsyncTask. Push and pull each have two
 * overloads: one takes file paths, the other takes a stream source or storage. Both pass their
 * arguments unchanged to a transfer object. Deletion uses a process task that runs a shell command
 * instead of a file transfer.
 */
using System;
using System.Net.Sockets;
using Utility;
using ZALRELIN.Configuration;

namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// Every method here only builds a task for the given device serial number and
    /// returns it.
    /// </summary>
    public static class ADBFileHelper
    {
        //
        // 摘要:
        //     执行推文件到远程目录的异步操作; 
        public static AsyncTask PushFile(string deviceSn, IStreamSource source, string remoteFolder, bool copy_attrs, SyncCompletedHandler completed, Object userState)
        {
            // The file content comes from the supplied stream source rather than from a local
            // path.
            ADBFilePushTransfer transfer = new ADBFilePushTransfer(deviceSn, source, remoteFolder, copy_attrs, completed, userState);
            return transfer;
        }
        //
        // 摘要:
        //     执行推文件到远程目录的异步操作; 
        public static AsyncTask PushFile(string deviceSn, string locaPath, string remotePath, bool copy_attrs, SyncCompletedHandler completed, Object userState)
        {
            ADBFilePushTransfer transfer = new ADBFilePushTransfer(deviceSn, locaPath, remotePath, copy_attrs, completed, userState);
            return transfer;
        }
        //
        // 摘要:
        //     执行拉取远程文件到本地的异步操作;
        public static AsyncTask PullFile(string deviceSn, string remotePath, string localPath, bool copy_attrs, SyncCompletedHandler completed, Object userState)
        {
            // Writes the remote file to localPath; the next overload writes into a storage object
            // instead.
            ADBFilePullTransfer transfer = new ADBFilePullTransfer(deviceSn, remotePath, localPath, copy_attrs, completed, userState);
            return transfer;
        }
        //
        // 摘要:
        //     执行拉取远程文件到本地的异步操作;
        public static AsyncTask PullFile(string deviceSn, string remotePath, IStreamStorage storage, bool copy_attrs, SyncCompletedHandler completed, Object userState)
        {
            ADBFilePullTransfer transfer = new ADBFilePullTransfer(deviceSn, remotePath, storage, copy_attrs, completed, userState);
            return transfer;
        }
        //
        // 摘要:
        //     执行删除远程文件的异步操作
        public static AsyncTask DeleteFile(string deviceSn, string locaPath, string remotePath, bool copy_attrs, SyncCompletedHandler completed, Object userState)
        {
            // The remote path goes through TempFiles.Quote before it is appended to the rm
            // command, and the command runs with the adb executable path from the current
            // AdbConfiguration.
            ADBProcessTask task = new ADBProcessTask(deviceSn, "shell rm " + TempFiles.Quote(remotePath), AdbConfiguration.Current.Tools.AdbPath, completed, userState);
            return task;
        }
    }
}
