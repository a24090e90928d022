using System;
using System.Diagnostics;
using System.IO;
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

        public void Dispose()
        {
            Adb("disconnect " + this.Serial);
            this.Device.Dispose();
            Directory.Delete(this.Folder, true);
        }
    }

    [CollectionDefinition("device")]
    public class DeviceCollection : ICollectionFixture<DeviceFixture>
    {
    }
}
