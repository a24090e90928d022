using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZALRELIN.Tests
{
    // Inside the namespace, so that the class AdbHelper wins over the namespace AdbHelper.
    using ZALRELIN.Device;
    using ZALRELIN.Device.Android;

    [Collection("device")]
    public class AdbHelperTests
    {
        private readonly DeviceFixture fixture;

        public AdbHelperTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void ExecuteStartsATaskWhoseCompletionHoldsAdbOutput()
        {
            object handed = null;
            // Execute builds the task and starts it, unlike GetExecuteTask below, and it hands its
            // last argument back to the callback as the completion's user state.
            IAsyncTask task = AdbHelper.Execute("shell getprop ro.product.model", this.fixture.Serial, (s, e) => handed = e.UserState, "state");

            IAsyncTaskCompletedEventArgs e = task.WaitResult(-1);

            Assert.True(e.IsSuccessCompleted);
            Assert.Equal("StandIn", ((string)e.Result).Trim());
            Assert.Equal("state", handed);

            // A task from GetExecuteTask that was never started has no result, so waiting 100 ms
            // gives null rather than blocking.
            AsyncTask unstarted = AdbHelper.GetExecuteTask("devices", null, null, null);
            Assert.Null(unstarted.WaitResult(100));
        }

        [Fact]
        public void ExecuteWithAndWithoutAParentTaskReturnsTheOutput()
        {
            // A null parent and a ParentTask must both give the same output.
            foreach (IAsyncTaskExecution parent in new IAsyncTaskExecution[] { null, new ParentTask() })
            {
                Assert.True(AdbHelper.Execute(parent, "shell getprop ro.product.name", this.fixture.Serial, out string result));
                Assert.Equal("standin", result.Trim());
            }
        }

        [Fact]
        public void ExecuteOfAFailingCommandGivesFalseWithTheErrorTextAfterTheOutput()
        {
            Assert.False(AdbHelper.Execute(null, "no-such-command", this.fixture.Serial, out string result));
            // On failure the result still holds the command's output, followed by a newline and
            // the error text. TrimEnd drops the trailing newline so that EndsWith can match.
            Assert.EndsWith(Environment.NewLine + "adb: unknown command no-such-command", result.TrimEnd());
        }

        [Fact]
        public void GetDevicesListsTheStandInOnce()
        {
            string[] devices = AdbHelper.GetDevices(null);

            // Single with a predicate requires exactly one entry equal to the serial, so a
            // duplicate listing fails too.
            Assert.Single(devices, d => d == this.fixture.Serial);
        }

        [Fact]
        public void GetDeviceStateOfTheStandInAndOfAnUnlistedSerial()
        {
            Assert.Equal("device", AdbHelper.GetDeviceStateStr(null, this.fixture.Serial));
            Assert.Equal(AndroidDeviceStatus.Device, AdbHelper.GetDeviceState(null, this.fixture.Serial));
            Assert.Equal(string.Empty, AdbHelper.GetDeviceStateStr(null, "127.0.0.1:1"));
            Assert.Equal(AndroidDeviceStatus.None, AdbHelper.GetDeviceState(null, "127.0.0.1:1"));
        }

        [Fact]
        public void PropertiesAreReadFromTheDevice()
        {
            IDictionary<string, string> props = AdbHelper.GetDeviceProps(null, this.fixture.Serial);
            Assert.Equal(6, props.Count);
            Assert.Equal("StandIn", props["ro.product.model"]);

            string value;
            Assert.True(AdbHelper.GetDeviceModel(null, this.fixture.Serial, out value));
            Assert.Equal("StandIn", value);
            Assert.True(AdbHelper.GetDeviceBuildVersion(null, this.fixture.Serial, 20000, out value));
            Assert.Equal("11", value);
            Assert.True(AdbHelper.GetDeviceBuildSdk(new ParentTask(), this.fixture.Serial, 20000, out value));
            Assert.Equal("30", value);
            Assert.True(AdbHelper.GetDeviceSerialNo(null, this.fixture.Serial, -1, out value));
            Assert.Equal("STANDIN0001", value);
        }

        [Fact]
        public void APropertyNameOutsideTheAllowedCharactersIsRefused()
        {
            // With no adb to run, a name that reached adb would fail otherwise.
            Assert.False(AdbHelper.GetDeviceProp(null, this.fixture.Serial, "ro.product.model;ls", -1, out string value));
            // A refused name gives an empty string, not null.
            Assert.Equal(string.Empty, value);
        }

        [Fact]
        public void IsPackageExistMatchesWholeInstalledNamesOnly()
        {
            Assert.True(AdbHelper.IsPackageExist(null, this.fixture.Serial, "com.example.notes"));
            // com.example.no is a prefix of an installed package, so a match on a partial name
            // would wrongly give true here.
            Assert.False(AdbHelper.IsPackageExist(null, this.fixture.Serial, "com.example.no"));
            Assert.False(AdbHelper.IsPackageExist(null, this.fixture.Serial, "com.example.absent"));
            // The ";ls" suffix must not reach the shell as a second command.
            Assert.False(AdbHelper.IsPackageExist(null, this.fixture.Serial, "com.example.notes;ls"));
        }

        [Fact]
        public void GetPackageVersionReadsNameAndCode()
        {
            Assert.True(AdbHelper.GetPackageVersion(null, this.fixture.Serial, "com.example.notes", out string name, out int code));
            // A tuple comparison checks name and code together in one assertion.
            Assert.Equal(("2.4.1", 241), (name, code));
            Assert.True(AdbHelper.GetPackageVersion(null, this.fixture.Serial, "com.example.camera", out name, out code));
            Assert.Equal(("1.0.3", 7), (name, code));
            Assert.False(AdbHelper.GetPackageVersion(null, this.fixture.Serial, "com.example.absent", out name, out code));
        }

        [Fact]
        public void StartUpAndStopAreOkForACommandThatRunsAndErrorForOneThatFails()
        {
            Assert.Equal(StartUpResult.Ok, AdbHelper.StartUp("shell getprop ro.product.model", this.fixture.Serial, null));
            // Stop is also Ok for a command that runs, and it works with a parent task as well as
            // with null.
            Assert.Equal(StartUpResult.Ok, AdbHelper.Stop("shell getprop ro.product.model", this.fixture.Serial, new ParentTask()));
            Assert.Equal(StartUpResult.Error, AdbHelper.StartUp("no-such-command", this.fixture.Serial, null));
            Assert.Equal(StartUpResult.Error, AdbHelper.Stop("no-such-command", this.fixture.Serial, null));
        }

        [Fact]
        public void StartUpStopsACommandThatOutlivesItsTimeout()
        {
            // wait-for-device waits for ever for a serial that adb does not list.
            Assert.Equal(StartUpResult.Error, AdbHelper.StartUp("wait-for-device", "127.0.0.1:2", null));

            // /proc separates a command line's arguments with NUL.
            string command = "127.0.0.1:2\0wait-for-device";
            // Polls for up to 50 × 100 ms = 5 s, giving the adb child time to exit after StartUp
            // stops it, and the final assert fails if it is still running.
            for (int i = 0; i < 50 && DeviceFixture.AdbRunsWith(command); i++)
            {
                Thread.Sleep(100);
            }
            Assert.False(DeviceFixture.AdbRunsWith(command));
        }

        [Fact]
        public void MoreThanOneDeviceWithoutASerialNeedsAuth()
        {
            string second = "LOCALHOST:" + this.fixture.Device.AdbPort;
            DeviceFixture.Adb("connect " + second);
            try
            {
                Assert.Throws<DeviceNeedAuthException>(() => AdbHelper.StartUp("shell getprop", null, null));
                Assert.Throws<DeviceNeedAuthException>(() => AdbHelper.Stop("shell getprop", null, null));
                Assert.Throws<DeviceNeedAuthException>(() => AdbHelper.GetDeviceModel(null, null, out string value));
            }
            finally
            {
                // Disconnecting in finally leaves a single device for the tests that follow.
                DeviceFixture.Adb("disconnect " + second);
            }
        }

        [Fact]
        public void AnOfflineDeviceIsNotFound()
        {
            this.fixture.WithOfflineDevice(serial =>
            {
                // An offline serial shows as Offline in its state, yet commands for it throw
                // DeviceNotFoundException rather than waiting for it.
                Assert.Equal(AndroidDeviceStatus.Offline, AdbHelper.GetDeviceState(null, serial));
                Assert.Throws<DeviceNotFoundException>(() => AdbHelper.StartUp("shell getprop", serial, null));
                Assert.Throws<DeviceNotFoundException>(() => AdbHelper.Stop("shell getprop", serial, null));
                Assert.Throws<DeviceNotFoundException>(() => AdbHelper.GetDeviceModel(null, serial, out string value));
            });
        }

        [Fact]
        public void ForwardTakesAPortReusesItAndUnForwardRemovesIt()
        {
            // Starting at 0 lets Forward choose the local port and write it back through ref, and
            // the test then looks for it in adb's forward list.
            int port = 0;
            Assert.True(AdbHelper.Forward(null, ref port, 5000, this.fixture.Serial));
            string line = this.fixture.Serial + " tcp:" + port + " tcp:5000";
            Assert.Contains(line, DeviceFixture.Adb("forward --list"));

            int again = port;
            // A second Forward to the same remote port on the same serial hands back the port
            // already forwarded instead of taking a new one.
            Assert.True(AdbHelper.Forward(null, ref again, 5000, this.fixture.Serial));
            Assert.Equal(port, again);

            Assert.True(AdbHelper.UnForward(null, port, this.fixture.Serial));
            Assert.DoesNotContain(line, DeviceFixture.Adb("forward --list"));
        }

        [Fact]
        public void ForwardToADeviceThatIsNotThereGivesUp()
        {
            int port = 0;
            // Run on a task so that a Forward that never returns becomes a failed 30-second wait
            // rather than a hung test.
            Task<bool> forward = Task.Run(() => AdbHelper.Forward(null, ref port, 5000, "127.0.0.1:1"));

            Assert.True(forward.Wait(30000));
            Assert.False(forward.Result);
        }

        [Fact]
        public void ForwardReusesThePortOfASerialWithCapitals()
        {
            // The serial has capitals, and the second Forward must still find the forward made by
            // the first and hand back its port.
            string serial = "LOCALHOST:" + this.fixture.Device.AdbPort;
            DeviceFixture.Adb("connect " + serial);
            try
            {
                int port = 0;
                Assert.True(AdbHelper.Forward(null, ref port, 5001, serial));
                int again = port;
                Assert.True(AdbHelper.Forward(null, ref again, 5001, serial));
                Assert.Equal(port, again);
                AdbHelper.UnForward(null, port, serial);
            }
            finally
            {
                DeviceFixture.Adb("disconnect " + serial);
            }
        }

        [Fact]
        public void TheServerStopsAndStartsAgain()
        {
            try
            {
                // Each way of stopping the server drops the loopback connection, so the serial is
                // gone from adb devices and Connect has to add it back before the next step.
                Assert.True(AdbHelper.KillADBServer(null));
                Assert.DoesNotContain(this.fixture.Serial, DeviceFixture.Adb("devices"));
                this.fixture.Connect();

                Assert.True(AdbHelper.RestartADB(null));
                Assert.DoesNotContain(this.fixture.Serial, DeviceFixture.Adb("devices"));
                this.fixture.Connect();

                Assert.True(AdbHelper.RetryAuth(null, this.fixture.Serial));
                Assert.DoesNotContain(this.fixture.Serial, DeviceFixture.Adb("devices"));
                this.fixture.Connect();

                AsyncTask retry = AdbHelper.GetRetryAuthTask(this.fixture.Serial, null, null);
                retry.Start();
                Assert.True(retry.WaitResult(-1).IsSuccessCompleted);
                Assert.DoesNotContain(this.fixture.Serial, DeviceFixture.Adb("devices"));
                this.fixture.Connect();

                // The server that StartADB brings up has no loopback connection, so the serial has
                // an empty state text.
                AdbHelper.KillAllAdbs(null);
                AdbHelper.StartADB(null);
                Assert.Equal(string.Empty, AdbHelper.GetDeviceStateStr(null, this.fixture.Serial));
            }
            finally
            {
                // Reconnecting in finally keeps the device there for later tests even when an
                // assertion above fails.
                this.fixture.Connect();
            }
        }

        [Fact]
        public void GetWaitForDeviceCompletesOnceTheDeviceIsThere()
        {
            AsyncTask task = AdbHelper.GetWaitForDevice(null, this.fixture.Serial, null, null);
            task.Start();

            IAsyncTaskCompletedEventArgs e = task.WaitResult(20000);

            // WaitResult gives null when 20 s pass without completion, so this check also fails on
            // a timeout.
            Assert.True(e != null && e.IsSuccessCompleted);
        }

        [Fact]
        public void WaitForDeviceKeepsRunningUntilItsParentIsCancelled()
        {
            AsyncTask task = AdbHelper.GetWaitForDevice(null, "127.0.0.1:1", null, null);
            ParentTask parent = new ParentTask();

            Assert.False(parent.WaitTaskDone(task, 1000));
            Assert.Null(task.WaitResult(0));
            parent.Cancel();

            IAsyncTaskCompletedEventArgs e = task.WaitResult(5000);
            Assert.NotNull(e);
            Assert.False(e.IsSuccessCompleted);
        }
    }
}
