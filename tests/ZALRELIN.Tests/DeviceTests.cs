using Xunit;

namespace ZALRELIN.Tests
{
    // Inside the namespace, so that the class AdbHelper wins over the namespace AdbHelper.
    using ZALRELIN.Device.Android;

    [Collection("device")]
    public class DeviceTests
    {
        private readonly DeviceFixture fixture;

        public DeviceTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void GetDevicesListsTheStandInOnce()
        {
            string[] devices = AdbHelper.GetDevices(null);

            Assert.Single(devices, d => d == this.fixture.Serial);
        }
    }
}
