using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using StandIn;
using Xunit;

namespace ZALRELIN.Tests
{
    /// <summary>
    /// Starts the stand-in device on free loopback ports with a fresh folder and connects adb to it.
    /// </summary>
    public sealed class DeviceFixture : IDisposable
    {
        public DeviceFixture()
        {
            this.Folder = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            this.Device = new StandInDevice(this.Folder, 0, 0);
            this.Device.Start();
            this.Serial = "127.0.0.1:" + this.Device.AdbPort;
            this.FastbootSerial = "tcp:127.0.0.1:" + this.Device.FastbootPort;
            this.Connect();
        }

        public StandInDevice Device { get; }

        public string Folder { get; }

        public string Serial { get; }

        public string FastbootSerial { get; }

        /// <summary>
        /// Connects adb to the stand-in (again, after the adb server has stopped) and waits until
        /// adb lists it as a device.
        /// </summary>
        public void Connect()
        {
            for (int i = 0; i < 100; i++)
            {
                Adb("connect " + this.Serial);
                if (Adb("devices").Contains(this.Serial + "\tdevice"))
                {
                    return;
                }
                Thread.Sleep(200);
            }
            throw new InvalidOperationException("adb does not list " + this.Serial);
        }

        /// <summary>
        /// Runs adb for a test's own setup and checks; returns standard output and error.
        /// </summary>
        public static string Adb(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("adb", arguments);
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process p = Process.Start(info))
            {
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output + error.Result;
            }
        }

        /// <summary>
        /// Whether a process runs whose command line holds the argument (read from /proc).
        /// </summary>
        public static bool AdbRunsWith(string argument)
        {
            foreach (string process in Directory.GetDirectories("/proc"))
            {
                try
                {
                    if (File.ReadAllText(Path.Combine(process, "cmdline")).Contains(argument))
                    {
                        return true;
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Installs an empty package file named after the package, as a test's own setup.
        /// </summary>
        public void InstallPackage(string package)
        {
            string path = Path.Combine(Path.GetTempPath(), package + ".apk");
            File.WriteAllBytes(path, new byte[] { 1 });
            Adb("-s " + this.Serial + " install " + path);
            File.Delete(path);
        }

        /// <summary>
        /// Connects adb to a listener that never answers, so adb lists it as offline, and runs
        /// the check; then disconnects it.
        /// </summary>
        public void WithOfflineDevice(Action<string> check)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            List<TcpClient> held = new List<TcpClient>();
            listener.BeginAcceptTcpClient(Hold, null);
            void Hold(IAsyncResult result)
            {
                try
                {
                    held.Add(listener.EndAcceptTcpClient(result));
                    listener.BeginAcceptTcpClient(Hold, null);
                }
                catch (ObjectDisposedException)
                {
                }
            }
            string serial = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            // adb connect waits for an answer that never comes; the device is listed meanwhile.
            Process.Start(new ProcessStartInfo("adb", "connect " + serial) { RedirectStandardOutput = true });
            try
            {
                for (int i = 0; i < 100 && !Adb("devices").Contains(serial + "\toffline"); i++)
                {
                    Thread.Sleep(100);
                }
                check(serial);
            }
            finally
            {
                Adb("disconnect " + serial);
                listener.Stop();
                held.ForEach(c => c.Close());
            }
        }

        public void Dispose()
        {
            Adb("disconnect " + this.Serial);
            this.Device.Dispose();
            Directory.Delete(this.Folder, true);
        }
    }

    /// <summary>
    /// A parent task for the jobs that take one.
    /// </summary>
    public sealed class ParentTask : ZALRELIN.Device.AsyncTask
    {
        public ParentTask()
            : base(null, null)
        {
        }

        protected override bool OnWork(object userState)
        {
            return true;
        }
    }

    [CollectionDefinition("device")]
    public class DeviceCollection : ICollectionFixture<DeviceFixture>
    {
    }
}
