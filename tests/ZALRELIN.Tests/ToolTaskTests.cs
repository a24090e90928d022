/*
 * Checks the helpers that run fastboot and adb as processes against the fixture's device, both
 * with and without a parent task. Some calls return printed output directly, and others hand back
 * AsyncProcessTask jobs that are either already started or left for the caller to start. The
 * asserted values, such as product standin, serial STANDIN0001, model StandIn and SDK level 30,
 * must come back from the fixture's device.
 */
using System;
using System.Threading;
using Xunit;

namespace ZALRELIN.Tests
{
    using ZALRELIN.Device;
    using ZALRELIN.Device.Android;

    [Collection("device")]
    public class ToolTaskTests
    {
        private readonly DeviceFixture fixture;

        public ToolTaskTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void FastbootExecuteReturnsWhatFastbootPrinted()
        {
            // Execute returns fastboot's printed text even on failure, so an unknown variable
            // yields the FAILED line rather than an exception.
            Assert.Contains("product: standin", FastbootHelper.Execute(null, "getvar product", this.fixture.FastbootSerial));
            Assert.Contains("serialno: STANDIN0001", FastbootHelper.Execute(new ParentTask(), "getvar serialno", this.fixture.FastbootSerial));
            Assert.Contains("FAILED (remote: 'GetVar Variable Not found')", FastbootHelper.Execute(null, "getvar nothing", this.fixture.FastbootSerial));
        }

        [Fact]
        public void FastbootExecuteStartsATaskThatHandsBackTheUserState()
        {
            ManualResetEventSlim done = new ManualResetEventSlim();
            object handed = null;

            // This overload starts the job itself and passes the last argument as the user state
            // to the completion handler.
            IAsyncTask task = FastbootHelper.Execute("getvar product", this.fixture.FastbootSerial, (s, e) => { handed = e.UserState; done.Set(); }, "state");

            // Waits up to 20 seconds for the handler before checking the handed state and the
            // result.
            Assert.True(done.Wait(20000));
            Assert.Equal("state", handed);
            Assert.True(task.WaitResult(-1).IsSuccessCompleted);
        }

        [Fact]
        public void FastbootTaskGettersHandBackTasksNotYetStarted()
        {
            string serial = this.fixture.FastbootSerial;
            // Each task is left unstarted, so a null from WaitResult(200) shows that none of these
            // getters started its job.
            foreach (AsyncProcessTask task in new[] {
                FastbootHelper.GetExecuteTask("getvar product", serial, null, null),
                FastbootHelper.GetWaitForDevice(null, serial, null, null),
                FastbootHelper.GetStatusWindowTask(null, serial, null, null) })
            {
                Assert.Null(task.WaitResult(200));
            }
        }

        [Fact]
        public void FastbootWaitForDeviceCompletesOnceTheDeviceIsThere()
        {
            // This task is started by hand, and it must complete within 20 seconds because the
            // device is already listening.
            AsyncProcessTask task = FastbootHelper.GetWaitForDevice(null, this.fixture.FastbootSerial, null, null);
            task.Start();

            IAsyncTaskCompletedEventArgs e = task.WaitResult(20000);

            // e is null when the 20-second wait runs out, so the null check comes first.
            Assert.True(e != null && e.IsSuccessCompleted);
        }

        [Fact]
        public void ADBProcessTaskExecuteWithAnExplicitAdbPath()
        {
            // The fourth argument sets the adb executable path.
            Assert.Equal("StandIn", ADBProcessTask.Execute(null, "shell getprop ro.product.model", this.fixture.Serial, "/usr/bin/adb", null, null).Trim());
            Assert.Equal("StandIn", ADBProcessTask.Execute(new ParentTask(), "shell getprop ro.product.model", this.fixture.Serial, "/usr/bin/adb", null, null).Trim());

            // A path that does not exist makes Execute return text that begins with a newline and
            // names the path, rather than throwing.
            string missing = ADBProcessTask.Execute(null, "devices", null, "/no/such/adb", null, null);
            Assert.StartsWith(Environment.NewLine, missing);
            Assert.Contains("/no/such/adb", missing);
        }

        [Fact]
        public void AdbHostHelperRunsAdbCommands()
        {
            Assert.Equal("StandIn", AdbHostHelper.ExecuteCommand(null, "shell getprop ro.product.model", this.fixture.Serial).Trim());
            Assert.Equal("StandIn", AdbHostHelper.ExecuteCommand(new ParentTask(), "shell getprop ro.product.model", this.fixture.Serial).Trim());
            Assert.Contains(this.fixture.Serial + "\tdevice", AdbHostHelper.ExecuteCommand(null, "devices", null));

            // ExecuteAsync takes the serial first, unlike ExecuteCommand, and returns a started
            // job whose Result is adb's output as a string.
            IAsyncTask started = AdbHostHelper.ExecuteAsync(this.fixture.Serial, "shell getprop ro.build.version.sdk", null, null);
            Assert.Equal("30", ((string)started.WaitResult(-1).Result).Trim());

            // CreateCommandTask hands back an unstarted job; Run must return true, and the output
            // is then read from WaitResult.
            AsyncProcessTask created = AdbHostHelper.CreateCommandTask("shell getprop ro.serialno", this.fixture.Serial, null, null);
            Assert.True(created.Run());
            Assert.Equal("STANDIN0001", ((string)created.WaitResult(-1).Result).Trim());
        }
    }
}
