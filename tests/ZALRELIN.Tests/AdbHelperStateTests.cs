/*
 * Pins down how AdbHelper.GetDeviceState turns adb's state text into AndroidDeviceStatus, where
 * several texts share one status and upper-case DEVICE maps as device does.
 */
using Xunit;

namespace ZALRELIN.Tests
{
    // Inside the namespace, so that the class AdbHelper wins over the namespace AdbHelper.
    using ZALRELIN.Device.Android;

    public class AdbHelperStateTests
    {
        /// <summary>
        /// The text unknown and an unlisted word such as sideload both give Unknown, while only
        /// empty and null give None, so None means no text at all rather than an unrecognised one.
        /// </summary>
        [Theory]
        [InlineData("device", AndroidDeviceStatus.Device)]
        [InlineData("DEVICE", AndroidDeviceStatus.Device)]
        [InlineData("unauthorized", AndroidDeviceStatus.Auth)]
        [InlineData("auth", AndroidDeviceStatus.Auth)]
        [InlineData("offline:wait_for_authorization", AndroidDeviceStatus.Auth)]
        [InlineData("recovery", AndroidDeviceStatus.Recovery)]
        [InlineData("fastboot", AndroidDeviceStatus.Fastboot)]
        [InlineData("bootloader", AndroidDeviceStatus.Fastboot)]
        [InlineData("offline", AndroidDeviceStatus.Offline)]
        [InlineData("download", AndroidDeviceStatus.Download)]
        [InlineData("unknown", AndroidDeviceStatus.Unknown)]
        [InlineData("sideload", AndroidDeviceStatus.Unknown)]
        [InlineData("", AndroidDeviceStatus.None)]
        [InlineData(null, AndroidDeviceStatus.None)]
        public void GetDeviceStateMapsEachStateText(string state, AndroidDeviceStatus expected)
        {
            Assert.Equal(expected, AdbHelper.GetDeviceState(state));
        }
    }
}
