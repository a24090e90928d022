/*
 * Exercises AndroidAppHelper's install, uninstall and move jobs against the device that the shared
 * "device" collection fixture starts, and checks each outcome through AdbHelper, raw adb or traced
 * output. Each test instance creates its own temporary folder in the constructor and deletes it
 * with its contents in Dispose, and package files are written there as zero-filled bytes. Jobs
 * from InstallApp and UnInstallApp go through Complete, which starts and awaits them, while
 * MoveAppPlace results are awaited directly. Each test uses its own package names, so packages
 * left on the shared device by one test don't affect another.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ZALRELIN.Tests
{
    // Inside the namespace, so that the class AdbHelper wins over the namespace AdbHelper.
    using ZALRELIN.Device;
    using ZALRELIN.Device.Android;

    /// <summary>
    /// Joins the "device" collection so that all its tests share one DeviceFixture, and with it one
    /// device and adb connection, and xUnit runs them one at a time rather than in parallel.
    /// </summary>
    [Collection("device")]
    public sealed class AndroidAppHelperTests : IDisposable
    {
        private readonly DeviceFixture fixture;
        /// <summary>
        /// A GUID without hyphens under the temp path gives each test instance its own folder, so
        /// package files written by different tests never clash.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public AndroidAppHelperTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
            Directory.CreateDirectory(this.folder);
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// Starts the job, then blocks on WaitResult(-1) and returns the completion arguments that
        /// the asserts read.
        /// </summary>
        private static IAsyncTaskCompletedEventArgs Complete(AsyncTask task)
        {
            task.Start();
            return task.WaitResult(-1);
        }

        private FileSource Package(string package, int length)
        {
            // The file is named after the package, for example com.zalrelin.install.apk, and holds
            // length zero bytes, so a length of 0 gives the empty package used in the failure
            // test.
            string path = Path.Combine(this.folder, package + ".apk");
            File.WriteAllBytes(path, new byte[length]);
            return new FileSource(path);
        }

        [Fact]
        public void InstallAppInstallsANewPackageAndOverwritesOnlyWhenAsked()
        {
            FileSource source = this.Package("com.zalrelin.install", 3000);

            // A first install on Auto media with no options must succeed and leave the package
            // listed on the device.
            Assert.True(Complete(AndroidAppHelper.InstallApp(this.fixture.Serial, source, AndroidAppInstallMedia.Auto,
                AndroidAppInstallOptions.None, null, null)).IsSuccessCompleted);
            Assert.True(AdbHelper.IsPackageExist(null, this.fixture.Serial, "com.zalrelin.install"));

            // The refusal is checked through traced text, so this listener copies everything
            // traced during the second install into a StringWriter.
            StringWriter traced = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(traced);
            Trace.Listeners.Add(listener);
            try
            {
                Assert.False(Complete(AndroidAppHelper.InstallApp(this.fixture.Serial, source, AndroidAppInstallMedia.Memory,
                    AndroidAppInstallOptions.None, null, null)).IsSuccessCompleted);
            }
            finally
            {
                // Removing the listener in finally keeps a failed assertion from leaving it
                // attached to the process-wide Trace.Listeners for later tests.
                Trace.Listeners.Remove(listener);
            }
            Assert.Contains("Failure [INSTALL_FAILED_ALREADY_EXISTS]", traced.ToString());

            // With Overwrite the same package installs again, this time on SD media.
            Assert.True(Complete(AndroidAppHelper.InstallApp(this.fixture.Serial, source, AndroidAppInstallMedia.SD,
                AndroidAppInstallOptions.Overwrite, null, null)).IsSuccessCompleted);
        }

        [Fact]
        public void InstallAppOfAMissingOrEmptySourceFailsWithoutRunningAdb()
        {
            FileSource missing = new FileSource(Path.Combine(this.folder, "com.zalrelin.missing.apk"));
            FileSource empty = this.Package("com.zalrelin.empty", 0);

            // A missing file and a zero-length file must both fail before adb runs, which is why
            // ErrorText stays null instead of carrying adb output.
            foreach (FileSource source in new[] { missing, empty })
            {
                IAsyncTaskCompletedEventArgs e = Complete(AndroidAppHelper.InstallApp(this.fixture.Serial, source,
                    AndroidAppInstallMedia.Auto, AndroidAppInstallOptions.None, null, null));
                Assert.False(e.IsSuccessCompleted);
                Assert.Null(e.ErrorText);
            }
            // Confirms that the empty package never reached the device.
            Assert.False(AdbHelper.IsPackageExist(null, this.fixture.Serial, "com.zalrelin.empty"));
        }

        [Fact]
        public void UnInstallAppRemovesAnInstalledPackageWithOrWithoutItsData()
        {
            // Setup uses raw adb install, so only UnInstallApp is under test here.
            this.fixture.InstallPackage("com.zalrelin.remove");
            this.fixture.InstallPackage("com.zalrelin.keepdata");

            Assert.True(Complete(AndroidAppHelper.UnInstallApp(this.fixture.Serial, "com.zalrelin.remove",
                AndroidAppUninstallOptions.None, null, null)).IsSuccessCompleted);
            // Even with KeepData the package must disappear from the package list, as the asserts
            // below check.
            Assert.True(Complete(AndroidAppHelper.UnInstallApp(this.fixture.Serial, "com.zalrelin.keepdata",
                AndroidAppUninstallOptions.KeepData, null, null)).IsSuccessCompleted);

            Assert.False(AdbHelper.IsPackageExist(null, this.fixture.Serial, "com.zalrelin.remove"));
            Assert.False(AdbHelper.IsPackageExist(null, this.fixture.Serial, "com.zalrelin.keepdata"));
        }

        [Fact]
        public void UnInstallAppOfAPackageThatIsNotInstalledFails()
        {
            Assert.False(Complete(AndroidAppHelper.UnInstallApp(this.fixture.Serial, "com.zalrelin.absent",
                AndroidAppUninstallOptions.None, null, null)).IsSuccessCompleted);
        }

        [Fact]
        public void UnInstallAppOnAnOfflineDeviceFailsAsOffline()
        {
            // The callback receives the serial of a listener that adb lists as offline, and
            // UnInstallApp must then fail with adb's "device offline" text as ErrorText.
            this.fixture.WithOfflineDevice(serial =>
            {
                IAsyncTaskCompletedEventArgs e = Complete(AndroidAppHelper.UnInstallApp(serial, "com.example.notes",
                    AndroidAppUninstallOptions.None, null, null));
                Assert.False(e.IsSuccessCompleted);
                Assert.Equal("device offline", e.ErrorText);
            });
        }

        [Fact]
        public void MoveAppPlaceMovesAnInstalledPackageToSdAndBack()
        {
            // The one-byte file is pushed to this path and installed with pm; MoveAppPlace then
            // takes the same remote path.
            string remote = "/data/app/com.zalrelin.move.apk";
            File.WriteAllBytes(Path.Combine(this.folder, "move.apk"), new byte[] { 1 });
            DeviceFixture.Adb("-s " + this.fixture.Serial + " push " + Path.Combine(this.folder, "move.apk") + " " + remote);
            DeviceFixture.Adb("-s " + this.fixture.Serial + " shell pm install " + remote);

            // MoveAppPlace starts the task itself.
            Assert.True(AndroidAppHelper.MoveAppPlace(this.fixture.Serial, remote, AndroidAppInstallMedia.SD,
                AndroidAppInstallOptions.Overwrite, null, null).WaitResult(-1).IsSuccessCompleted);
            // ForceOverwrite moves the package back to internal memory.
            Assert.True(AndroidAppHelper.MoveAppPlace(this.fixture.Serial, remote, AndroidAppInstallMedia.Memory,
                AndroidAppInstallOptions.ForceOverwrite, null, null).WaitResult(-1).IsSuccessCompleted);

            // Without Overwrite pm refuses the installed package.
            Assert.False(AndroidAppHelper.MoveAppPlace(this.fixture.Serial, remote, AndroidAppInstallMedia.SD,
                AndroidAppInstallOptions.None, null, null).WaitResult(-1).IsSuccessCompleted);
        }
    }
}
