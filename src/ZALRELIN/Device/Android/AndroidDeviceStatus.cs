namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// 安卓设备状态
    /// </summary>
    public enum AndroidDeviceStatus
    {
        /// <summary>
        /// None (0) is kept separate from Unknown (1), which means no device.
        /// </summary>
        None = 0,

        /// <summary>
        /// 没有设备
        /// </summary>
        Unknown = 1,

        /// <summary>
        /// 离线设备
        /// </summary>
        Offline = 2,

        /// <summary>
        /// 验证模式
        /// </summary>
        Auth = 3,

        /// <summary>
        /// 在线设备
        /// </summary>
        Device = 4,

        /// <summary>
        /// 恢复模式
        /// </summary>
        Recovery = 5,

        /// <summary>
        /// 引导模式
        /// </summary>

        Fastboot = 6,

        /// <summary>
        /// 下载模式
        /// </summary>

        Download = 7
    }
}
